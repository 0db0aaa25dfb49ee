using GameNetcodeStuff;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// The patchwork's hitbox: a knife provokes and hurts it a little, shotgun
    /// hits are left to the shot patch, and anything else strikes it.
    /// </summary>
    internal sealed class StalkerHitbox : MonoBehaviour, IHittable
    {
        public PatchworkBody Walk;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (Walk == null || Walk.Dying) return false;
            var held = playerWhoHit != null ? playerWhoHit.currentlyHeldObjectServer : null;
            // a shot is handled once, after it's fired
            if (held is ShotgunItem) return true;
            if (held is KnifeItem)
            {
                Walk.Provoked(playerWhoHit);
                // Only the knife-holder's own client deals the damage, so it's dealt once.
                if (playerWhoHit == WheelController.LocalPlayer) PocketDimension.Instance?.PatchworkHurt(Walk, 1);
                // A stab also makes him drop whoever he carries; the stabber's client passes it on.
                if (playerWhoHit == WheelController.LocalPlayer) PocketDimension.Instance?.PatchworkStabbed(playerWhoHit);
                return false;
            }
            Walk.Struck(playerWhoHit, false);
            // Only the striker's own client reports the strike.
            if (playerWhoHit != null && playerWhoHit == WheelController.LocalPlayer)
                PocketDimension.Instance?.PatchworkStruck(playerWhoHit);
            return true;
        }
    }
}
