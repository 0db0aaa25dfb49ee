/*
 * Harmony patches that route the local player's interact, knife swing and drop input to the pocket
 * room, and that keep the game from moving a player out of it. Also holds a component that makes a
 * can ask its owner to clink on hard impacts.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BagOfHolding
{
    internal static class PocketDimensionPatches
    {
        // The room lies outside the ship's bounds, so don't pull a player inside the bag back.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
        private static bool KeepInBag()
        {
            // Returning false skips the game's out-of-bounds teleport while PocketDimension
            // reports Inside.
            return PocketDimension.Instance == null || !PocketDimension.Instance.Inside;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        private static bool Interact(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            // Only the performed phase of the input is handled, and only for the local player.
            if (!context.performed || __instance != WheelController.LocalPlayer ||
                PocketDimension.Instance == null) return true;

            // HandleInteract returning true means the room used the press, so the game's own
            // interact is skipped.
            return !PocketDimension.Instance.HandleInteract(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        private static void KnifeSwung(KnifeItem __instance, bool cancel)
        {
            PlayerControllerB player = __instance.playerHeldBy;
            // Cancelled swings and other players' knives are ignored.
            if (cancel || player == null || player != WheelController.LocalPlayer ||
                PocketDimension.Instance == null) return;

            PocketDimension.Instance.KnifeSwung(player);
        }

        // Nothing gets dropped inside the room.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
        private static bool Discard(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            if (!context.performed || __instance != WheelController.LocalPlayer ||
                PocketDimension.Instance == null || !PocketDimension.Instance.Inside) return true;

            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Inside the belt bag", "There's nowhere to put that down in here.");
            return false;
        }
    }

    /// A can that clinks when it knocks into something hard enough.
    internal sealed class CanClatter : MonoBehaviour
    {
        public PocketDimension Owner;
        private float quietUntil;

        private void OnCollisionEnter(Collision collision)
        {
            float speed = collision.relativeVelocity.magnitude;
            // Impacts below 0.6 relative speed, or within 0.08 s of the last clink, make no sound.
            if (Owner == null || speed < 0.6f || Time.time < quietUntil) return;
            quietUntil = Time.time + 0.08f;
            // Passes a quarter of the impact speed; e.g. a speed of 2 gives 0.5.
            Owner.Clink(transform.position, speed / 4f);
        }
    }
}
