using GameNetcodeStuff;
using HarmonyLib;

namespace BagOfHolding;

/// <summary>
/// Drops a player's applied bag weight whenever they go somewhere their equipment doesn't
/// follow - being killed, or dropping everything - so the next change is evaluated against
/// a clean number rather than stacking on top of the old one.
///
/// Reviving resets every player's carry weight at once, so what's stored is wiped for
/// everyone there.
/// </summary>
internal static class WeightPatches
{
    /// <summary>
    /// These are postfixes, so the game has already reset the carry weight when Forget checks it
    /// for 1. As a prefix, the record would stay.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    static void KillPlayer(PlayerControllerB __instance) => BagWeights.Forget(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
    static void DropAllHeldItems(PlayerControllerB __instance) => BagWeights.Forget(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    static void ReviveDeadPlayers() => BagWeights.ForgetAll();
}
