using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    // Before a dead body spawns, the pocket dimension gets to change where it goes.
    internal static class BodyToBagPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
        private static void IntoTheBag(PlayerControllerB deadPlayerController, ref Vector3 positionOffset)
        {
            // positionOffset is passed by ref, so PlaceBody can move where the game spawns the
            // body.
            PocketDimension.PlaceBody(deadPlayerController, ref positionOffset);
        }
    }
}
