using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

// Lets the shocking stick lock onto a stalking Patchwork, aiming at its chest, and keeps it
// stunned while it is being shocked.
internal sealed class PatchworkZapTarget : MonoBehaviour, IShockableWithGun
{
    /// <summary>
    /// Stun is renewed every frame for this long, so it ends at most a second after shocking stops.
    /// </summary>
    internal const float AfterZap = 1f;

    public PatchworkBody Walk;
    private PlayerControllerB zapper;

    /// <summary>
    /// Only a stalking, living Patchwork can be locked onto.
    /// </summary>
    public bool CanBeShocked() => Walk != null && !Walk.Dying && Walk.Stalks;
    public float GetDifficultyMultiplier() => 1f;

    public NetworkObject GetNetworkObject()
    {
        // whoever is shocking it, else the local player
        var by = zapper != null ? zapper : WheelController.LocalPlayer;
        return by != null ? by.NetworkObject : null;
    }

    public Vector3 GetShockablePosition() =>
        Walk != null ? Walk.ChestPoint : transform.position;

    public Transform GetShockableTransform() =>
        Walk != null ? Walk.transform : transform;

    public void ShockWithGun(PlayerControllerB shockedByPlayer) => zapper = shockedByPlayer;
    public void StopShockingWithGun() => zapper = null;

    // Keeps the Patchwork stunned while the shock lasts.
    private void Update()
    {
        if (zapper == null || Walk == null) return;
        if (Walk.Dying) { zapper = null; return; }
        // This renews each frame rather than stunning once.
        Walk.StunFor(zapper, AfterZap);
    }
}

// Sits on each player. When it is shocked it picks the nearest Patchwork in front of the
// shocking player, within reach, and keeps that one stunned while the shock lasts.
internal sealed class PatchworkZapProxy : MonoBehaviour, IShockableWithGun
{
    private PlayerControllerB zapper;
    private PatchworkBody held;

    /// <summary>
    /// The proxy never offers itself as a target.
    /// </summary>
    public bool CanBeShocked() => false;
    public float GetDifficultyMultiplier() => 1f;

    public NetworkObject GetNetworkObject() => GetComponent<NetworkObject>();

    public Vector3 GetShockablePosition() =>
        held != null ? held.ChestPoint : transform.position + transform.forward * 3f + Vector3.up;

    public Transform GetShockableTransform() => held != null ? held.transform : transform;
    public void ShockWithGun(PlayerControllerB shockedByPlayer)
    {
        zapper = shockedByPlayer;
        // The target is chosen afresh on each new shock.
        held = null;
        if (shockedByPlayer == null) return;
        var eye = shockedByPlayer.gameplayCamera != null
            ? shockedByPlayer.gameplayCamera.transform : shockedByPlayer.transform;
        float best = float.MaxValue;
        foreach (var b in PatchworkBody.All)
        {
            if (b == null || b.Dying) continue;
            var to = b.ChestPoint - eye.position;
            float d = to.magnitude;
            // Reach scales with size, so at Bigness 2 it is 30 units. A target must be within 70
            // degrees of the view, and the nearest one wins.
            if (d > 15f * b.Bigness || Vector3.Angle(eye.forward, to) > 70f || d >= best) continue;
            best = d;
            held = b;
        }
    }

    public void StopShockingWithGun() { zapper = null; held = null; }


    private void Update()
    {
        if (zapper == null || held == null) return;
        // A body that starts dying is let go, and stunning it stops.
        if (held.Dying) { held = null; return; }
        held.StunFor(zapper, PatchworkZapTarget.AfterZap);
    }
}

[HarmonyPatch]
internal static class PatchworkStunPatches
{
    private const float GrenadeReach = 12f;       // ray length
    private const float GrenadeStun = 4f;         // seconds

    [HarmonyPostfix, HarmonyPatch(typeof(StunGrenadeItem), "StunExplosion")]
    private static void Flash(Vector3 explosionPosition)
    {
        // The nearer of chest and feet has to be in reach; the flash dazes unless both that
        // point and the chest are blocked.
        foreach (var walk in PatchworkBody.All.ToArray())
        {
            if (walk == null || walk.Dying) continue;
            var chest = walk.ChestPoint;
            // The feet point is lifted by Bigness so the ray doesn't start at the floor.
            var feet = walk.transform.position + Vector3.up * walk.Bigness;
            var point = Vector3.Distance(explosionPosition, chest) <
                        Vector3.Distance(explosionPosition, feet) ? chest : feet;
            // Reach grows with the square root of size. For example, Bigness 4 gives 24 units.
            if (Vector3.Distance(explosionPosition, point) > GrenadeReach * Mathf.Sqrt(walk.Bigness)) continue;
            if (Physics.Linecast(explosionPosition, point, 2305,
                QueryTriggerInteraction.Ignore) &&
                Physics.Linecast(explosionPosition, chest, 2305,
                QueryTriggerInteraction.Ignore)) continue;
            // A flash has no player behind the stun.
            walk.StunFor(null, GrenadeStun);
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "Start")]
    private static void AddZapProxy(PlayerControllerB __instance)
    {
        // The proxy goes on the player's NetworkObject so its own GetComponent<NetworkObject>
        // finds it.
        var go = __instance.NetworkObject != null ? __instance.NetworkObject.gameObject : __instance.gameObject;
        // Start can run more than once, so an existing proxy isn't doubled.
        if (go.GetComponent<PatchworkZapProxy>() == null) go.AddComponent<PatchworkZapProxy>();
    }
}
