// Stand-in for the game: weapons and tools (KnifeItem, Shovel, ShotgunItem, GunAmmo,
// StunGrenadeItem, FlashlightItem, TetraChemicalItem, PatcherTool). A swing hits what is in front
// of the holder; the zap gun (PatcherTool) shocks it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown)
        {
            HitKnife();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        if (!cancel)
        {
            Swing.Hit(this, knifeHitForce, 0.3f, 0.75f);
        }
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown)
        {
            HitShovel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (!cancel)
        {
            Swing.Hit(this, shovelHitForce, 0.8f, 1.5f);
        }
    }
}

public class ShotgunItem : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && playerHeldBy != null && playerHeldBy.gameplayCamera != null)
        {
            Transform eye = playerHeldBy.gameplayCamera.transform;
            ShootGun(eye.position, eye.forward);
        }
    }

    /// <summary>
    /// ShootGun has an empty body in this stub, so firing hits nothing, unlike the game's shotgun,
    /// which damages what is in front of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
    }
}

public class GunAmmo : GrabbableObject
{
}

public class StunGrenadeItem : GrabbableObject
{
    // Thrown, it goes off where its holder stands.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && playerHeldBy != null)
        {
            Vector3 at = playerHeldBy.transform.position + playerHeldBy.transform.forward * 2f + Vector3.up;
            playerHeldBy.DiscardHeldObject(true, null, at);
            StunExplosion(at);
        }
    }

    /// <summary>
    /// StunExplosion does nothing in this stub, so the grenade stuns no one; in the game it makes
    /// the flash and bang that stun players and enemies nearby.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio = true, float flashSeverityMultiplier = 1f, float enemyStunTime = 7.5f)
    {
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public int flashlightTypeID;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown)
        {
            return;
        }
        isBeingUsed = !isBeingUsed;
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = isBeingUsed;
        }
    }

    public override void UseUpBatteries()
    {
        base.UseUpBatteries();
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = false;
        }
    }
}

public class TetraChemicalItem : GrabbableObject
{
}

// The zap gun: held down, it shocks the nearest shockable thing in front of its holder until let go.
public class PatcherTool : GrabbableObject
{
    private IShockableWithGun shocking;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (shocking != null)
        {
            shocking.StopShockingWithGun();
            shocking = null;
        }
        if (!buttonDown || playerHeldBy == null || playerHeldBy.gameplayCamera == null)
        {
            return;
        }
        Transform eye = playerHeldBy.gameplayCamera.transform;
        foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(Physics.SphereCastAll(eye.position, 0.5f, eye.forward, 10f, ~(1 << 3), QueryTriggerInteraction.Collide), h => h.distance))
        {
            IShockableWithGun target = hit.collider.GetComponent<IShockableWithGun>();
            if (target != null && target.CanBeShocked())
            {
                shocking = target;
                target.ShockWithGun(playerHeldBy);
                return;
            }
        }
    }
}

// A melee swing: everything hittable within reach in front of the holder's camera is hit once.
internal static class Swing
{
    public static void Hit(GrabbableObject weapon, int force, float radius, float reach)
    {
        if (weapon.playerHeldBy == null || weapon.playerHeldBy.gameplayCamera == null)
        {
            return;
        }
        Transform eye = weapon.playerHeldBy.gameplayCamera.transform;
        var done = new System.Collections.Generic.HashSet<IHittable>();
        foreach (RaycastHit hit in Physics.SphereCastAll(eye.position, radius, eye.forward, reach, ~(1 << 3), QueryTriggerInteraction.Collide))
        {
            IHittable target = hit.collider.GetComponent<IHittable>();
            if (target != null && done.Add(target))
            {
                target.Hit(force, eye.forward, weapon.playerHeldBy, true, 1);
            }
        }
    }
}
