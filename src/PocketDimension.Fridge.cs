using UnityEngine;

namespace BagOfHolding
{
    /// <summary>Client-side pocket-dimension experience, one room per bag owner.</summary>
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>Swing each fridge door toward open or shut. The inside light follows the
        /// door; a door that has just shut thumps, and its taken can is shown again.</summary>
        private void UpdateFridges()
        {
            foreach (var pair in fridges)
            {
                var fridge = pair.Value;
                if (fridge.Door == null) continue;
                // Any positive Openers count holds the door open.
                float target = fridge.Openers > 0 ? DoorOpenAngle : 0f;
                if (Mathf.Approximately(fridge.Angle, target)) continue;
                float was = fridge.Angle;
                // MoveTowards never overshoots the target.
                fridge.Angle = Mathf.MoveTowards(fridge.Angle, target, DoorSpeed * Time.deltaTime);
                fridge.Door.localRotation = Quaternion.Euler(0f, -fridge.Angle, 0f);
                if (fridge.InsideLight != null) fridge.InsideLight.enabled = fridge.Angle > 4f;
                // Only the frame that brings a moving door down to zero thumps and shows the can
                // again.
                if (was > 0f && fridge.Angle <= 0f)
                {
                    PlayAt(fridge.Door.position, ThumpClip(), 0.7f, 1f);
                    if (fridge.TakenCan != null) fridge.TakenCan.SetActive(true);
                }
            }
        }

        /// <summary>The game's TZP item, looked up once in the item list.</summary>
        private static Item FindTzp()
        {
            if (tzpLooked) return tzpItem;
            var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items == null) return null;
            // This is set only once the item list exists, so an early call tries again later.
            // After that a null result is kept and the list is not searched again.
            tzpLooked = true;
            foreach (var item in items)
            {
                if (item != null && item.spawnPrefab != null
                    && item.spawnPrefab.GetComponent<TetraChemicalItem>() != null)
                    return tzpItem = item;
            }
            return null;
        }
    }
}
