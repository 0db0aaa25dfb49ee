using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

// ImprovedBeltBag's server-side item check can refuse an item that isn't near the player. An item that sits
// in the pocket room of the bag it is put into skips that check.
internal static class ImprovedBeltBagCompat
{
    private const string PatchType = "ImprovedBeltBag.Patches.BeltBagPatch";
    private const string PatchMethod = "EnforceOnServer";
    private static bool tried;

    internal static void Apply()
    {
        if (tried)
            return;
        // Set before the lookup, so a missing type or a failed patch isn't tried again on a later
        // call.
        tried = true;
        Type? patch = AccessTools.TypeByName(PatchType);
        if (patch == null)
            return;
        System.Reflection.MethodInfo? target = AccessTools.Method(patch, PatchMethod);
        // The prefix writes a bool __result, so a check that doesn't return bool is left alone.
        if (target == null || target.ReturnType != typeof(bool))
        {
            Plugin.Log.LogWarning("ImprovedBeltBag is installed but its item check wasn't found; items from the pocket room's shelf may be refused.");
            return;
        }
        try
        {
            new Harmony("fenvalio.betterbeltbag.improvedbeltbag").Patch(target,
                prefix: new HarmonyMethod(typeof(ImprovedBeltBagCompat).GetMethod(nameof(SkipForPocketRoom), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            Plugin.Log.LogInfo("ImprovedBeltBag found: items put away from a pocket room's shelf skip its range check.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Couldn't patch ImprovedBeltBag's item check: {ex.Message}");
        }
    }

    // The check's first two arguments are the belt bag and the item's reference. A prefix returning false
    // skips the check, and `__result` becomes what it returns.
    private static bool SkipForPocketRoom(object[] __args, ref bool __result)
    {
        // Arguments are taken by position from __args, so parameter names don't matter. Any shape
        // this doesn't recognize lets the check run as usual.
        if (__args.Length < 2 || __args[0] is not BeltBagItem beltBag ||
            __args[1] is not NetworkObjectReference item || !item.TryGet(out NetworkObject? netObj, null))
            return true;
        PocketDimension? dimension = PocketDimension.Instance;
        if (dimension == null || !netObj.TryGetComponent(out GrabbableObject grabbable))
            return true;
        // The room test takes this bag, so an item sitting in another bag's room still goes
        // through the check.
        if (!dimension.IsInRoomOf(beltBag, grabbable.transform.position))
            return true;
        __result = true;
        return false;
    }
}

[HarmonyPatch]
internal static class ImprovedBeltBagCompatPatches
{
    // Applies the compatibility patch once the game's network manager has started.
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void ApplyCompat() => ImprovedBeltBagCompat.Apply();
}
