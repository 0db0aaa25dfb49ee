using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>A bag and one of its items, so a page can list them across bags.</summary>
    internal readonly struct BagEntry
    {
        public readonly BeltBagItem Bag;
        public readonly GrabbableObject Item;

        public BagEntry(BeltBagItem bag, GrabbableObject item)
        {
            Bag = bag;
            Item = item;
        }
    }

    /// <summary>
    /// Taking an item out of a belt bag: find the bags, refuse what can't be grabbed or
    /// stored, and replay the grab the way a normal pickup does it. Whether the server
    /// accepts the grab is its call, as with any other pickup.
    /// </summary>
    internal static class BagRetrieval
    {
        /// <summary>
        /// The same capacity is checked in BagFor, StoreInto, ReturnPulled and the weapon patch.
        /// </summary>
        public const int BagCapacity = 15;

        /// <summary>Item ids that never go in a bag.</summary>
        private const int VanillaBlockedIdA = 123984;
        /// <summary>
        /// These ids are refused in CannotStore whatever allowScrap says.
        /// </summary>
        private const int VanillaBlockedIdB = 819501;

        /// <summary>Everything in the carried belt bags, across all of them (the held one and
        /// the utility slot included, and none twice), leaving out <paramref name="hidden"/>.</summary>
        public static void Collect(GameNetcodeStuff.PlayerControllerB player, List<BagEntry> into,
            GrabbableObject hidden)
        {
            into.Clear();
            // A bag that is both held and in an item slot is listed once, and the held bag's items
            // come first.
            var seen = new HashSet<BeltBagItem>();
            AddBag(player.currentlyHeldObjectServer as BeltBagItem, seen, into, hidden);
            AddBag(player.ItemOnlySlot as BeltBagItem, seen, into, hidden);
            foreach (GrabbableObject item in player.ItemSlots)
                AddBag(item as BeltBagItem, seen, into, hidden);
        }

        /// <summary>True while a belt bag is among the carried items.</summary>
        public static bool HasBag(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player.ItemOnlySlot is BeltBagItem)
                return true;
            foreach (GrabbableObject item in player.ItemSlots)
            {
                if (item is BeltBagItem)
                    return true;
            }
            return false;
        }

        private static void AddBag(BeltBagItem bag, HashSet<BeltBagItem> seen, List<BagEntry> into,
            GrabbableObject hidden)
        {
            if (bag == null || !seen.Add(bag) || bag.objectsInBag == null)
                return;
            foreach (GrabbableObject item in bag.objectsInBag)
            {
                // The item stashed by a swap is left out so it can't be picked from the list while
                // the swap still owns it.
                if (item != null && item != hidden)
                    into.Add(new BagEntry(bag, item));
            }
        }

        /// <summary>A carried belt bag with room for one more, other than <paramref name="item"/>;
        /// the utility slot first.</summary>
        public static BeltBagItem BagFor(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            // The utility slot bag is tried first. A bag is never offered as a place for itself.
            if (player.ItemOnlySlot is BeltBagItem pinned && pinned != item &&
                pinned.objectsInBag.Count < BagCapacity)
                return pinned;
            foreach (GrabbableObject slot in player.ItemSlots)
            {
                if (slot is BeltBagItem bag && bag != item && bag.objectsInBag.Count < BagCapacity)
                    return bag;
            }
            return null;
        }

        /// <summary>Why an item can't go in a bag, or null. Scrap is refused unless
        /// <paramref name="allowScrap"/> is set or it's an allowed weapon.</summary>
        public static string CannotStore(GrabbableObject item, bool allowScrap)
        {
            Item properties = item.itemProperties;
            if (properties == null)
                return "That can't go in the bag.";
            // The weapon exemption only matters for scrap. Blocked ids and items held by enemies
            // are refused either way.
            if (properties.isScrap && !allowScrap && !BagStoragePatches.IsAllowedWeapon(item))
                return "Scrap doesn't fit in the belt bag.";
            if (properties.itemId == VanillaBlockedIdA || properties.itemId == VanillaBlockedIdB)
                return ItemName(item) + " can't go in the bag.";
            if (item.isHeldByEnemy)
                return "That can't go in the bag.";
            return null;
        }

        public static string CannotGrab(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            if (player.isPlayerDead || !player.isPlayerControlled)
                return "You can't do that right now.";
            if (player.isGrabbingObjectAnimation || player.inSpecialInteractAnimation ||
                player.isClimbingLadder || GameAccess.ThrowingObject.Invoke(player) ||
                player.activatingItem)
                return "You're busy.";
            if (player.jetpackControls || player.disablingJetpackControls)
                return "Not while flying.";
            if (player.sinkingValue > 0.73f)
                return "You're sinking!";
            if (!item.grabbable)
                return ItemName(item) + " can't be picked up right now.";
            NetworkObject net = item.NetworkObject;
            if (net == null || !net.IsSpawned)
                return "That item isn't ready yet.";
            return null;
        }

        /// <summary>Take the item out and grab it now; does nothing if it's no longer in the
        /// bag.</summary>
        public static void TakeOutAndGrab(GameNetcodeStuff.PlayerControllerB player,
            BeltBagItem bag, GrabbableObject item)
        {
            // IndexOf returns -1 once another path has taken the item out, and then nothing is
            // grabbed.
            int slot = bag.objectsInBag.IndexOf(item);
            if (slot < 0)
                return;

            bag.GrabItemInBag();
            bag.RemoveObjectFromBag(slot);
            Grab(player, item);
        }

        /// <summary>Replays a normal pickup: set up the grab animation, add the item's weight,
        /// ask the server and start the game's own grab coroutine.</summary>
        public static void Grab(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            NetworkObject net = item.NetworkObject;
            if (net == null || !net.IsSpawned)
                return;

            GameAccess.CurrentlyGrabbing.Invoke(player) = item;
            GameAccess.GrabInvalidated.Invoke(player) = false;
            item.InteractItem();
            Animator anim = player.playerBodyAnimator;
            anim.SetBool("GrabInvalidated", false);
            anim.SetBool("GrabValidated", false);
            anim.SetBool("cancelHolding", false);
            anim.ResetTrigger("Throw");
            GameAccess.SetSpecialGrabAnimationBool.Invoke(player, true, null);
            player.isGrabbingObjectAnimation = true;
            player.cursorIcon.enabled = false;
            player.cursorTip.text = "";
            player.twoHanded = item.itemProperties.twoHanded;
            // Weight 1.5 adds 0.5, reduced by Back Muscles, kept within 0..10, and the total carry
            // weight is clamped to 1..10.
            player.carryWeight = Mathf.Clamp(player.carryWeight +
                                             Mathf.Clamp(BackMusclesCompat.Reduce(item.itemProperties.weight - 1f), 0f, 10f), 1f, 10f);
            StartOfRound.Instance.SendChangedWeightEvent();
            // A zero or negative grab time falls back to 0.4 s.
            player.grabObjectAnimationTime = item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;
            GameAccess.GrabObjectServerRpc.Invoke(player, net);
            Coroutine running = GameAccess.GrabCoroutine.Invoke(player);
            // A grab coroutine already running is stopped first, so two never drive the same grab.
            if (running != null)
                player.StopCoroutine(running);
            GameAccess.GrabCoroutine.Invoke(player) = player.StartCoroutine(GameAccess.GrabObject.Invoke(player));
        }

        public static string ItemName(GrabbableObject item)
        {
            string name = item.itemProperties != null ? item.itemProperties.itemName : null;
            // When itemName is empty or whitespace, the GameObject's name is used.
            return string.IsNullOrWhiteSpace(name) ? item.name : name;
        }
    }
}
