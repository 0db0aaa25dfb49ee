using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// Lets knives, shotguns and shotgun ammo go in a belt bag when the host allows weapons,
    /// even though they would otherwise be refused as scrap.
    /// </summary>
    internal static class BagStoragePatches
    {
        private const float Reach = 4f;

        // Layers the bag's grabbing ray can hit.
        private const int ItemMask = (1 << 6) | (1 << 8) | (1 << 30);

        public static bool IsAllowedWeapon(GrabbableObject item)
        {
            // Weapons are only allowed while host settings are active and permit them.
            return HostSync.Active && HostSync.Current.AllowWeapons &&
                   (item is KnifeItem || item is ShotgunItem || item is GunAmmo);
        }

        /// <summary>Left-clicking with a held bag stows an allowed weapon under the crosshair
        /// directly (replaces the vanilla refusal for the configured weapons).</summary>
        [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.ItemInteractLeftRight))]
        [HarmonyPrefix]
        private static bool ItemInteractLeftRight(BeltBagItem __instance, bool right)
        {
            // Returning true runs the vanilla handler. Right-clicks, disabled weapons and
            // non-owners keep vanilla behaviour.
            if (right || !HostSync.Active || !HostSync.Current.AllowWeapons || !__instance.IsOwner)
                return true;
            GameNetcodeStuff.PlayerControllerB owner = __instance.playerHeldBy;
            // A full bag, or one with an add already in flight, is left to vanilla so nothing is
            // sent twice.
            if (owner == null || __instance.tryingAddToBag || __instance.objectsInBag.Count >= BagRetrieval.BagCapacity)
                return true;

            Transform eye = owner.gameplayCamera.transform;
            // Trigger colliders are ignored, and the ray reaches 4 units from the camera.
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, Reach, ItemMask,
                    QueryTriggerInteraction.Ignore))
                return true;
            GrabbableObject item = hit.collider.gameObject.GetComponent<GrabbableObject>();
            if (item == null || item == __instance || !IsAllowedWeapon(item) || item.isHeld || item.isHeldByEnemy)
                return true; // vanilla message / other targets unchanged

            __instance.TryAddObjectToBag(item);
            // Returning false skips the vanilla handler, so its scrap refusal doesn't run after
            // the add.
            return false;
        }
    }
}
