using HarmonyLib;

namespace BagOfHolding;

/// <summary>
/// Keeps a belt bag drawn open, checked every frame after its late update.
/// </summary>
internal static class BagOpeningPatches
{
    /// <summary>
    /// Postfix, so it overrides whatever the game's LateUpdate set this frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BeltBagItem), "LateUpdate")]
    private static void KeepOpen(BeltBagItem __instance) => PocketDimension.HoldBagOpen(__instance);
}
