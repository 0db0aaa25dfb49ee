using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// Charges battery items while they sit in a belt bag, at ChargeRate percent a second.
    /// Each item is charged once a frame however many bags hold it; fractions accumulate per
    /// item and only whole percents are sent through the item's battery sync. An item that is
    /// no longer in any bag loses what it banked.
    ///
    /// Host only, and only once networking is up.
    /// </summary>
    internal sealed class BagCharger : MonoBehaviour
    {
        /// <summary>
        /// FindObjectsOfType is only run every 2 s, so a newly spawned bag can wait up to that long
        /// before its items charge.
        /// </summary>
        private const float BagRescanInterval = 2f;

        private readonly List<BeltBagItem> bags = new List<BeltBagItem>();

        /// <summary>Fractional charge not yet made whole, per item.</summary>
        private readonly Dictionary<GrabbableObject, float> pending =
            new Dictionary<GrabbableObject, float>();

        private readonly HashSet<GrabbableObject> seenThisFrame = new HashSet<GrabbableObject>();
        private readonly List<GrabbableObject> stale = new List<GrabbableObject>();
        private float nextRescan;

        private void Update()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer || !Plugin.PortableCharger.Value)
            {
                // Both lists are cleared whenever charging is off or this isn't the host, so
                // banked fractions never carry into a later session.
                pending.Clear();
                bags.Clear();
                return;
            }

            if (Time.unscaledTime >= nextRescan)
            {
                nextRescan = Time.unscaledTime + BagRescanInterval;
                bags.Clear();
                bags.AddRange(FindObjectsOfType<BeltBagItem>());
            }

            // The rate is clamped to 0.1..10 and rounded to one decimal, so 2.34 becomes 2.3. At
            // 60 fps that is about 0.038 percent per frame.
            float gained = Mathf.Round(
                               Mathf.Clamp(Plugin.ChargeRate.Value, 0.1f, 10f) * 10f) / 10f
                           * Time.deltaTime;

            seenThisFrame.Clear();
            foreach (BeltBagItem bag in bags)
            {
                if (bag == null || bag.objectsInBag == null)
                    continue;
                foreach (GrabbableObject item in bag.objectsInBag)
                {
                    // HashSet.Add returns false for an item already seen, which is how an item in
                    // two bags is charged only once.
                    if (item == null || !seenThisFrame.Add(item))
                        continue; // null, or already charged this frame
                    Charge(item, gained);
                }
            }

            stale.Clear();
            // Banks are collected first and removed after, because a Dictionary can't be changed
            // while its keys are enumerated.
            foreach (GrabbableObject item in pending.Keys)
            {
                if (!seenThisFrame.Contains(item))
                    stale.Add(item);
            }

            foreach (GrabbableObject item in stale)
                pending.Remove(item);
        }

        private void Charge(GrabbableObject item, float gained)
        {
            if (item.itemProperties == null || !item.itemProperties.requiresBattery ||
                item.insertedBattery == null)
                return;
            if (item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                return;

            // The 0.001 absorbs float error. A charge stored as 0.29999998 gives 29.999998, which
            // floors to 30 rather than 29.
            int whole = Mathf.FloorToInt(item.insertedBattery.charge * 100f + 0.001f);
            if (whole >= 100)
            {
                // A full battery drops its bank, so leftover fractions don't carry over after it
                // drains.
                pending.Remove(item);
                return;
            }

            pending.TryGetValue(item, out float bank);
            bank += gained;

            // A bank of 1.7 sends 1 whole percent and keeps 0.7 for later frames.
            int add = Mathf.FloorToInt(bank);
            if (add <= 0)
            {
                pending[item] = bank;
                return;
            }

            pending[item] = bank - add;
            // Capped at 100 so a large bank can't push the synced value past full.
            item.SyncBatteryClientRpc(Mathf.Min(100, whole + add));
        }
    }
}
