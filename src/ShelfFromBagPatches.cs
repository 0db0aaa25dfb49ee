using System;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// Taking something out of the belt bag while in the pocket dimension puts it
    /// on the shelf of the bag you're in: once the game has taken it out, this
    /// moves it the rest of the way. Where it can't go there, it's refused with a
    /// tip and left in the bag.
    /// </summary>
    internal static class ShelfFromBagPatches
    {
        // what's in hand between the row being chosen and the game having taken it out
        static (BeltBagItem bag, GrabbableObject item, BeltBagItem onto)? moving;

        [HarmonyPrefix, HarmonyPatch(typeof(BeltBagInventoryUI), nameof(BeltBagInventoryUI.RemoveItemFromUI))]
        static bool OntoTheShelf(BeltBagInventoryUI __instance, int __0)
        {
            // This is cleared first, so a move from an earlier call can't run in this call's
            // postfix.
            moving = null;
            var slot = __0;
            var local = WheelController.LocalPlayer;
            var bag = __instance.currentBeltBag;
            if (local == null || bag == null || slot < 0 || slot >= bag.objectsInBag.Count) return true;
            // Outside the pocket dimension it's the game's own taking out.
            if (PocketDimension.CellAt(local.transform.position) < 0) return true;
            // While the bag is still taking something in, the game handles it.
            if (bag.tryingAddToBag) return true;
            var item = bag.objectsInBag[slot];
            if (item == null) return true;
            var shelfBag = PocketDimension.BagYoureIn(local);
            var why = shelfBag == null ? "There's nowhere to put that here."
                : shelfBag == bag ? "That's already on the shelf."
                : BagRetrieval.CannotStore(item, false) ?? (shelfBag.objectsInBag.Count >= 15 ? "The shelf is full." : null);
            if (why != null)
            {
                Refuse(__instance, slot, why);
                // Returning false skips the game's taking out, so the item stays in the bag.
                return false;
            }
            moving = (bag, item, shelfBag);
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BeltBagInventoryUI), nameof(BeltBagInventoryUI.RemoveItemFromUI))]
        static void OntoTheShelfAfter()
        {
            if (!moving.HasValue) return;
            var (bag, item, onto) = moving.Value;
            // This is cleared before moving, so the move runs once even if it throws.
            moving = null;
            if (BagHands.Instance != null) BagHands.Instance.MoveToShelf(bag, item, onto);
        }

        // The row's been drawn and the game's let go of it by the time this runs,
        // so the icon and the cursor get set the way they were before it.
        static void Refuse(BeltBagInventoryUI ui, int slot, string why)
        {
            if (ui.inventorySlotIcons != null && slot < ui.inventorySlotIcons.Length && ui.inventorySlotIcons[slot] != null)
                ui.inventorySlotIcons[slot].enabled = true;
            var hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.SetMouseCursorSprite(hud.handOpenCursorTex, default(Vector2));
                hud.DisplayTip("Belt Bag", why, isWarning: false, useSave: false, "LC_Tip1");
            }
            ui.grabbingItemSlot = -1;
        }
    }
}
