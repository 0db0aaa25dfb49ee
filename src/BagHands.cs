using System.Collections;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// Taking items out of belt bags with the hands, swapping them with what's held, and putting
    /// held items back.
    ///
    /// Owner-only: each sequence runs the same drop/grab/store steps a normal pickup does and
    /// waits for each step to settle before the next. An item taken out in exchange for the
    /// held one is remembered, and the exchanged item is taken out again once the pulled one
    /// is put away.
    /// </summary>
    internal sealed class BagHands : MonoBehaviour
    {
        /// <summary>
        /// Each wait gives up after this long and the sequence carries on regardless.
        /// </summary>
        private const float StepTimeout = 3f;

        /// <summary>The one live instance.</summary>
        internal static BagHands Instance;

        /// <summary>An item pulled out with the hands in the way, the one it displaced, and the
        /// bags they came from and went to.</summary>
        private Swap swap;
        private bool busy;
        private float busySince;
        /// <summary>
        /// This bounds the whole sequence and is longer than several step timeouts together, so it
        /// only trips when a sequence has stalled.
        /// </summary>
        private const float BusyWatchdog = 15f;
        /// <summary>
        /// Set by WaitForGrab and read by RestoreStashed to decide whether to replay the asked-for
        /// switch.
        /// </summary>
        private bool lastGrabSucceeded;

        /// <summary>The item stashed in a bag by a swap right now, or null.</summary>
        public GrabbableObject HiddenItem
        {
            get { return swap?.Stashed; }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // A sequence that never finishes would leave us busy forever; give up rather than
            // lock the character up.
            if (busy && Time.realtimeSinceStartup - busySince > BusyWatchdog)
            {
                Plugin.Log.LogWarning("Belt bag action timed out; resetting.");
                // Stopping Run skips its own busy = false, so busy and swap are reset here by
                // hand.
                StopAllCoroutines();
                busy = false;
                swap = null;
            }

            // Housekeeping while idle: if the pulled item is gone, take the stashed one back
            // out; if the pulled item is no longer held, just forget about the swap.
            if (swap == null || busy)
                return;
            var player = WheelController.LocalPlayer;
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                swap = null;
                return;
            }

            // If the stashed item or its bag is no longer carried, there is nothing to restore and
            // the swap is dropped.
            if (swap.Stashed == null || swap.StashBag == null ||
                !GameAccess.InInventory(player, swap.StashBag) ||
                !swap.StashBag.objectsInBag.Contains(swap.Stashed))
            {
                swap = null;
                return;
            }

            bool pulledGone = swap.Pulled == null || !GameAccess.InInventory(player, swap.Pulled);
            // StartCoroutine runs Run up to its first yield at once, so busy is already set and
            // the next Update won't start a second restore.
            if (pulledGone)
                StartCoroutine(Run(RestoreStashed(player, SwitchIntent.None)));
            else if (player.currentlyHeldObjectServer != swap.Pulled && !player.isGrabbingObjectAnimation)
                swap = null;
        }

        /// <summary>Take one item out of a bag: straight into a free slot when there is one,
        /// otherwise in exchange for the held item. Returns an error to show, null if
        /// accepted.</summary>
        public string TakeOut(GameNetcodeStuff.PlayerControllerB player, BagEntry entry)
        {
            // While a sequence runs, requests are ignored without an error message.
            if (busy)
                return null;
            BeltBagItem bag = entry.Bag;
            GrabbableObject item = entry.Item;
            if (bag == null || item == null || !bag.objectsInBag.Contains(item))
                return "That item is no longer in the bag.";
            if (bag.tryingAddToBag)
                return null;

            string reason = BagRetrieval.CannotGrab(player, item);
            if (reason != null)
                return reason;

            GrabbableObject held = player.currentlyHeldObjectServer;
            // If the item from an earlier swap is held, the new pick takes its place. The pulled
            // item goes into the new item's bag, and the original stashed item stays put.
            if (swap != null && held != null && held == swap.Pulled)
            {
                if (GameAccess.SlotAfterEmptyingHeld(player, item) == -1)
                    return "No free inventory slot.";
                StartCoroutine(Run(Exchange(player, entry)));
                return null;
            }

            // With a free slot and one hand free, nothing is dropped and no swap is recorded.
            if (!player.twoHanded && GameAccess.FirstEmptyItemSlot.Invoke(player, item) != -1)
            {
                BagRetrieval.TakeOutAndGrab(player, bag, item);
                return null;
            }

            // Only one swap is tracked at a time.
            if (swap != null)
                return "Put away the other item first.";
            if (held == null)
                return "No free inventory slot.";
            if (held == bag)
                return "Inventory full. Switch off the bag first.";
            // allowScrap is true here, so held scrap may be stashed by a swap even though
            // StoreInto and PutBack refuse it.
            if (BagRetrieval.CannotStore(held, allowScrap: true) != null)
                return "No free inventory slot.";
            if (GameAccess.SlotAfterEmptyingHeld(player, item) == -1)
                return "No free inventory slot.";

            StartCoroutine(Run(SwapIn(player, entry, held)));
            return null;
        }

        /// <summary>Put the held item into the given bag. Returns an error to show, or
        /// null if accepted.</summary>
        public string StoreInto(GameNetcodeStuff.PlayerControllerB player, BeltBagItem bag)
        {
            if (busy)
                return null;
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null || bag == null)
                return null;
            if (item == bag)
                return "The bag can't go inside itself.";
            if (player.isGrabbingObjectAnimation || GameAccess.ThrowingObject.Invoke(player) ||
                player.activatingItem || player.inSpecialInteractAnimation)
                return null;

            // A pulled item always returns through ReturnPulled, to its own bag, which also brings
            // the stashed item back. The chosen bag is ignored in that case.
            if (swap != null && item == swap.Pulled)
            {
                StartCoroutine(Run(ReturnPulled(player, SwitchIntent.None)));
                return null;
            }

            string reason = BagRetrieval.CannotStore(item, allowScrap: false);
            if (reason != null)
                return reason;
            if (bag.objectsInBag.Count >= BagRetrieval.BagCapacity)
                return "The bag is full.";

            StartCoroutine(Run(StoreHeld(player, item, bag)));
            return null;
        }

        /// <summary>Put the held (non-bag) item back into a belt bag: pulled items return to the
        /// pouch they came from (or any other with room), anything else goes in the first bag
        /// with space. Returns an error to show, or null if accepted.</summary>
        public string PutBack(GameNetcodeStuff.PlayerControllerB player)
        {
            if (busy)
                return null;
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null || item is BeltBagItem)
                return null;
            if (player.isGrabbingObjectAnimation || GameAccess.ThrowingObject.Invoke(player) ||
                player.activatingItem || player.inSpecialInteractAnimation)
                return null;

            if (swap != null && item == swap.Pulled)
            {
                StartCoroutine(Run(ReturnPulled(player, SwitchIntent.None)));
                return null;
            }

            string reason = BagRetrieval.CannotStore(item, allowScrap: false);
            if (reason != null)
                return reason;

            BeltBagItem bag = BagRetrieval.BagFor(player, item);
            if (bag == null)
                return "Your belt bag is full.";
            StartCoroutine(Run(StoreHeld(player, item, bag)));
            return null;
        }

        /// <summary>Once the game has taken the item out of a bag inside a pocket room, store it
        /// into <paramref name="onto"/>, the room's bag, whose contents stand on the shelf. Where
        /// that can't be done, the item stays where the game dropped it.</summary>
        public void MoveToShelf(BeltBagItem bag, GrabbableObject item, BeltBagItem onto)
        {
            if (busy || item == null || onto == null)
                return;
            if (onto.objectsInBag.Count >= BagRetrieval.BagCapacity)
                return;
            StartCoroutine(Run(OntoShelf(bag, item, onto)));
        }

        private static IEnumerator OntoShelf(BeltBagItem bag, GrabbableObject item, BeltBagItem onto)
        {
            // The take-out goes through the server, so the item may still be in its bag for a
            // moment.
            float until = Time.realtimeSinceStartup + StepTimeout;
            while (bag != null && bag.objectsInBag.Contains(item) && Time.realtimeSinceStartup < until)
                yield return null;
            yield return Store(onto, item);
        }

        /// <summary>With an exchanged item held: give the pulled item back before the switch
        /// happens. Returns true to cancel the switch (the return runs instead and replays the
        /// switch afterwards) or while busy; false to let a normal switch through.</summary>
        public bool InterceptSwitch(GameNetcodeStuff.PlayerControllerB player, SwitchIntent intent)
        {
            // Returning true while busy swallows slot switches until the sequence ends.
            if (busy)
                return true;
            if (swap == null || player.currentlyHeldObjectServer != swap.Pulled)
                return false;
            // Under these conditions the switch goes through normally. Update then forgets the
            // swap once the pulled item is no longer held.
            if (GameAccess.TimeSinceSwitchingSlots.Invoke(player) < 0.3f ||
                player.isGrabbingObjectAnimation || GameAccess.ThrowingObject.Invoke(player) ||
                player.activatingItem || player.inSpecialInteractAnimation ||
                player.twoHanded || player.isTypingChat || player.quickMenuManager.isMenuOpen)
                return false;
            StartCoroutine(Run(ReturnPulled(player, intent)));
            return true;
        }

        private IEnumerator Run(IEnumerator sequence)
        {
            busy = true;
            busySince = Time.realtimeSinceStartup;
            // C# doesn't allow yield return inside a try with a catch, so the sequence is stepped
            // by hand to log its exceptions.
            for (;;)
            {
                bool more;
                try
                {
                    more = sequence.MoveNext();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"Belt bag action failed: {e}");
                    // A failed sequence forgets the swap, so Update doesn't act on a half-finished
                    // exchange.
                    swap = null;
                    more = false;
                }
                if (!more)
                    break;
                yield return sequence.Current;
            }
            busy = false;
        }

        private IEnumerator SwapIn(GameNetcodeStuff.PlayerControllerB player, BagEntry entry, GrabbableObject held)
        {
            yield return DropHeld(player);
            if (!CanStillTakeOut(player, entry))
            {
                // The item moved on while we dropped it: put the previous one back in our hands.
                BagRetrieval.Grab(player, held);
                yield break;
            }

            BagRetrieval.TakeOutAndGrab(player, entry.Bag, entry.Item);
            // The stash bag is the source bag, so the held item takes the pulled item's place.
            // Taking out before storing keeps a bag at 15 within its capacity.
            swap = new Swap { Pulled = entry.Item, PulledFrom = entry.Bag, Stashed = held, StashBag = entry.Bag };
            yield return Store(entry.Bag, held);
            yield return WaitForGrab(player, entry.Item);
        }

        private IEnumerator Exchange(GameNetcodeStuff.PlayerControllerB player, BagEntry entry)
        {
            GrabbableObject old = swap.Pulled;
            yield return DropHeld(player);
            if (!CanStillTakeOut(player, entry))
            {
                // The item can't be taken out after all, so the dropped pulled item is returned
                // and the stashed one brought back, which ends the swap.
                yield return Store(swap.PulledFrom, old);
                yield return RestoreStashed(player, SwitchIntent.None);
                yield break;
            }

            BagRetrieval.TakeOutAndGrab(player, entry.Bag, entry.Item);
            swap.Pulled = entry.Item;
            swap.PulledFrom = entry.Bag;
            // The displaced item goes into the bag the new one came out of.
            yield return Store(entry.Bag, old);
            yield return WaitForGrab(player, entry.Item);
        }

        private IEnumerator ReturnPulled(GameNetcodeStuff.PlayerControllerB player, SwitchIntent intent)
        {
            GrabbableObject pulled = swap.Pulled;
            yield return DropHeld(player);

            // The source bag is preferred if it is still carried and has room, otherwise any
            // carried bag. With neither, the pulled item stays dropped, but the stashed one is
            // still restored.
            BeltBagItem target = swap.PulledFrom != null && GameAccess.InInventory(player, swap.PulledFrom) &&
                                 swap.PulledFrom.objectsInBag.Count < BagRetrieval.BagCapacity
                ? swap.PulledFrom
                : BagRetrieval.BagFor(player, pulled);
            if (target != null)
                yield return Store(target, pulled);

            yield return RestoreStashed(player, intent);
        }

        private IEnumerator RestoreStashed(GameNetcodeStuff.PlayerControllerB player, SwitchIntent intent)
        {
            Swap s = swap;
            // The swap is cleared before the first yield, so Update can't start a second restore
            // while this one waits.
            swap = null;
            if (s == null)
                yield break;

            // Whatever triggered this needs its hand to finish first.
            yield return WaitUntilFree(player);

            // If any check fails, the stashed item stays in its bag and the swap is already gone.
            if (s.StashBag == null || !s.StashBag.objectsInBag.Contains(s.Stashed) ||
                !GameAccess.InInventory(player, s.StashBag) ||
                BagRetrieval.CannotGrab(player, s.Stashed) != null ||
                GameAccess.FirstEmptyItemSlot.Invoke(player, s.Stashed) == -1)
                yield break;

            BagRetrieval.TakeOutAndGrab(player, s.StashBag, s.Stashed);
            yield return WaitForGrab(player, s.Stashed);

            // The switch is replayed only if the stashed item actually reached the hands.
            if (intent != SwitchIntent.None && lastGrabSucceeded)
                DoSwitch(player, intent);
        }

        private IEnumerator StoreHeld(GameNetcodeStuff.PlayerControllerB player, GrabbableObject held, BeltBagItem bag)
        {
            yield return DropHeld(player);
            yield return Store(bag, held);
        }

        /// <summary>DiscardHeldObject() at the end of the frame, then wait (up to three seconds)
        /// until the throw has finished.</summary>
        private static IEnumerator DropHeld(GameNetcodeStuff.PlayerControllerB player)
        {
            yield return new WaitForEndOfFrame();
            player.DiscardHeldObject(false, null, default, true);
            float until = Time.realtimeSinceStartup + StepTimeout;
            while (GameAccess.ThrowingObject.Invoke(player) && Time.realtimeSinceStartup < until)
                yield return null;
        }

        /// <summary>Wait out any bag add already in flight, start ours, and wait it out too.
        /// Waiting out a previous add stops an item being sent twice.</summary>
        private static IEnumerator Store(BeltBagItem bag, GrabbableObject item)
        {
            if (bag == null || item == null)
                yield break;
            float until = Time.realtimeSinceStartup + StepTimeout;
            while (bag.tryingAddToBag && Time.realtimeSinceStartup < until)
                yield return null;

            // Another path may already have bagged the item, or someone may have picked it up
            // while we waited.
            if (item.isHeld || item.isHeldByEnemy || bag.objectsInBag.Contains(item))
                yield break; // already stored (or someone's holding it) by another path.
            bag.TryAddObjectToBag(item);

            until = Time.realtimeSinceStartup + StepTimeout;
            while (bag.tryingAddToBag && Time.realtimeSinceStartup < until)
                yield return null;
        }

        /// <summary>Wait until <paramref name="item"/> really is held (and the grab animation
        /// is over). Gives up if the grab never started or on timeout.</summary>
        private IEnumerator WaitForGrab(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            lastGrabSucceeded = false;
            float until = Time.realtimeSinceStartup + StepTimeout;
            while (Time.realtimeSinceStartup < until)
            {
                if (player.currentlyHeldObjectServer == item && !player.isGrabbingObjectAnimation)
                {
                    lastGrabSucceeded = true;
                    yield break;
                }
                // Not held, not animating and nothing being grabbed means the grab request came to
                // nothing.
                if (!player.isGrabbingObjectAnimation && GameAccess.CurrentlyGrabbing.Invoke(player) == null)
                {
                    yield break; // the request fell through without starting an animation
                }
                yield return null;
            }
        }

        private static IEnumerator WaitUntilFree(GameNetcodeStuff.PlayerControllerB player)
        {
            float until = Time.realtimeSinceStartup + StepTimeout;
            while ((GameAccess.ThrowingObject.Invoke(player) || player.isGrabbingObjectAnimation) &&
                   Time.realtimeSinceStartup < until)
                yield return null;
        }

        private static bool CanStillTakeOut(GameNetcodeStuff.PlayerControllerB player, BagEntry entry)
        {
            return entry.Bag != null && entry.Item != null && entry.Bag.objectsInBag.Contains(entry.Item) &&
                   BagRetrieval.CannotGrab(player, entry.Item) == null &&
                   GameAccess.FirstEmptyItemSlot.Invoke(player, entry.Item) != -1;
        }

        /// <summary>The switch the player asked for, replayed after the return, with the grab
        /// sound of the newly held item.</summary>
        private static void DoSwitch(GameNetcodeStuff.PlayerControllerB player, SwitchIntent intent)
        {
            if (player.twoHanded)
                return;
            player.playerBodyAnimator.SetBool("GrabValidated", false);
            if (intent == SwitchIntent.UtilitySlot)
            {
                // A UtilitySlot intent switches to slot 50. If slot 50 is already current, it goes
                // to the first empty slot, or slot 0 when there is none.
                int target = GameAccess.UtilitySlot;
                if (player.currentItemSlot == GameAccess.UtilitySlot)
                {
                    target = GameAccess.FirstEmptyItemSlot.Invoke(player, null);
                    if (target == -1)
                        target = 0;
                }
                GameAccess.SwitchToItemSlot.Invoke(player, target, null);
                GameAccess.SwitchToSlotServerRpc.Invoke(player, target);
            }
            else
            {
                bool forward = intent == SwitchIntent.ScrollForward;
                GameAccess.SwitchToItemSlot.Invoke(player, GameAccess.NextItemSlot.Invoke(player, forward), null);
                GameAccess.SwitchItemSlotsServerRpc.Invoke(player, forward);
            }

            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held != null && held.itemProperties.grabSFX != null)
                held.gameObject.GetComponent<AudioSource>()?.PlayOneShot(held.itemProperties.grabSFX, 0.6f);
            // Resetting the timer makes the 0.3 s gate in InterceptSwitch apply to the replayed
            // switch too.
            GameAccess.TimeSinceSwitchingSlots.Invoke(player) = 0f;
        }

        private sealed class Swap
        {
            public GrabbableObject Pulled;
            public BeltBagItem PulledFrom;
            public GrabbableObject Stashed;
            public BeltBagItem StashBag;
        }
    }
}
