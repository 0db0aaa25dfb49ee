using System.Collections.Generic;
using HarmonyLib;

namespace BagOfHolding;

/// <summary>
/// The storm leaves items inside the factory alone. For the duration of its Update,
/// every metal object it looks at that lies in the pocket dimension has isInFactory
/// switched on, and it is switched back off straight afterwards.
/// </summary>
internal static class StormPatches
{
    /// <summary>
    /// Shared by the prefix and postfix of the same Update call.
    /// </summary>
    private static readonly List<GrabbableObject> marked = new List<GrabbableObject>();

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StormyWeather), "Update")]
    static void IndoorsInTheBag(StormyWeather __instance)
    {
        // Starts empty on each Update, so the postfix only reverts this call's marks.
        marked.Clear();
        var worldside = __instance.metalObjects;
        if (worldside != null)
        {
            foreach (var item in worldside) Mark(item);
        }
        Mark(__instance.targetingMetalObject);
        Mark(__instance.setStaticGrabbableObject);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StormyWeather), "Update")]
    static void PutBack()
    {
        foreach (var item in marked)
        {
            if (item != null) item.isInFactory = false;
        }
        marked.Clear();
    }

    private static void Mark(GrabbableObject item)
    {
        // Items already flagged are skipped and not recorded, so the postfix never clears a flag
        // it didn't set. An item met twice is recorded once.
        if (item == null || item.isInFactory) return;
        // A negative cell means the item is outside the pocket dimension.
        if (PocketDimension.CellAt(item.transform.position) < 0) return; // a real one out in the world
        item.isInFactory = true;
        marked.Add(item);
    }
}
