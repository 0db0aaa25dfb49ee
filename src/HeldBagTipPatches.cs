/*
 * Appends the held item's pocket-room tip to the control tip lines the HUD receives, swapping in a
 * copy one entry longer.
 */
using System;
using HarmonyLib;

namespace BagOfHolding
{
    /// Adds the pocket room's tip to the control tips while a bag is held.
    internal static class HeldBagTipPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(HUDManager), "ChangeControlTipMultiple")]
        private static void AddEnterTip(ref string[] allLines, bool holdingItem, Item itemProperties)
        {
            if (!holdingItem || allLines == null) return;
            string tip = PocketDimension.HeldBagTip(itemProperties);
            // When there is no tip for this item, or it is already listed, the lines pass through
            // unchanged.
            if (tip == null || Array.IndexOf(allLines, tip) >= 0) return;

            string[] lines = new string[allLines.Length + 1];
            allLines.CopyTo(lines, 0);
            lines[allLines.Length] = tip;
            allLines = lines;
        }
    }
}
