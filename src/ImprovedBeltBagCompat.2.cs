using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// Optional integration with the "Improved Belt Bag" mod. Its server-side check
/// (<c>EnforceOnServer</c>) refuses to put away an item that isn't close to the bag.
///
/// Items coming off the shelf in the pocket room are exactly that case, since the room is far
/// away from the bag. For items inside the bag's own pocket room the check is skipped and
/// accepted.
///
/// Nothing is patched when the other mod or its method isn't there.
/// </summary>
internal static class ImprovedBeltBagCompat
{
    private const string PatchType = "ImprovedBeltBag.Patches.BeltBagPatch";
    private const string PatchMethod = "EnforceOnServer";

    /// <summary>
    /// Apply runs from every GameNetworkManager.Start. The flag limits it to one attempt, so the
    /// prefix is never added twice.
    /// </summary>
    private static bool tried;

    /// <summary>
    /// Patches the other mod's check. Called from a late start-up hook rather than from this
    /// mod's own load, so the other mod is loaded whichever order the loader picked.
    /// </summary>
    internal static void Apply()
    {
        if (tried)
        {
            return;
        }
        tried = true;
        var patched = AccessTools.TypeByName(PatchType);
        if (patched == null)
        {
            return; // not installed
        }
        MethodInfo original = AccessTools.Method(patched, PatchMethod);
        if (original == null || original.ReturnType != typeof(bool))
        {
            // A missing or changed method must not be patched with a prefix that sets a
            // bool result, so warn instead.
            Plugin.Log.LogWarning("ImprovedBeltBag is installed but its item check wasn't found; items from the pocket room's shelf may be refused.");
            return;
        }
        // A failing patch is logged and not thrown out of the game's Start.
        try
        {
            new Harmony("fenvalio.betterbeltbag.improvedbeltbag").Patch(original,
                prefix: new HarmonyMethod(typeof(ImprovedBeltBagCompat)
                    .GetMethod(nameof(SkipForPocketRoom), BindingFlags.NonPublic | BindingFlags.Static)));
            Plugin.Log.LogInfo("ImprovedBeltBag found: items put away from a pocket room's shelf skip its range check.");
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't patch ImprovedBeltBag's item check: " + exception.Message);
        }
    }

    /// <summary>
    /// Reads __args rather than named parameters, so the prefix doesn't depend on the other
    /// method's parameter names. It expects the bag first and the item's reference second.
    /// </summary>
    private static bool SkipForPocketRoom(object[] __args, ref bool __result)
    {
        // Anything unexpected returns true, which lets the other mod's check run as usual.
        if (__args.Length < 2 || __args[0] is not BeltBagItem bag || __args[1] is not NetworkObjectReference reference
            || !reference.TryGet(out NetworkObject networkObject)
            || !networkObject.TryGetComponent(out GrabbableObject grabbable))
        {
            return true;
        }
        PocketDimension pocket = PocketDimension.Instance;
        // With no pocket dimension, or the item outside this bag's room, the normal range check
        // applies.
        if (pocket == null || !pocket.IsInRoomOf(bag, grabbable.transform.position))
        {
            return true;
        }
        // Setting the result and returning false skips the original method and accepts the item.
        __result = true;
        return false;
    }
}

/// <summary>
/// Applies the compatibility patch once every mod has finished loading, on the game's
/// network manager start-up.
/// </summary>
[HarmonyPatch]
internal static class ImprovedBeltBagCompatPatches
{
    /// <summary>
    /// A postfix, so it runs after the game's Start has finished.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    private static void ApplyCompat() => ImprovedBeltBagCompat.Apply();
}
