/*
 * Harmony patches on the player controller that gate the local player's item input. Each prefix
 * returns false to skip the game's handler while the wheel blocks input, and primary use is also
 * stopped while Patchwork holds the player with a knife or shovel in hand. Scroll and utility-slot
 * presses are offered to the bag first, which can claim them, and every footstep is handed to the
 * pocket dimension.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BagOfHolding
{
    // Keeps the local player's item input still while the wheel blocks it. Lets the bag
    // take over item switching from the scroll wheel and the utility slot. Passes each
    // footstep on to the pocket dimension.
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerPatches
    {
        // While Patchwork holds the local player, a knife or shovel in hand can't be used.
        [HarmonyPostfix]
        [HarmonyPatch("CanUseItem")]
        private static void CanUseItem(PlayerControllerB __instance, ref bool __result)
        {
            // This only ever forces false, so a refusal from the game itself is never turned into
            // a yes.
            if (Blocked(__instance) || SwingBlocked(__instance))
                __result = false;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the game's handler, so the press is dropped;
        /// returning true lets it run as usual.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("ActivateItem_performed")]
        private static bool ActivateItem(PlayerControllerB __instance) =>
            !Blocked(__instance) && !SwingBlocked(__instance);

        /// <summary>
        /// Secondary use, tertiary use and interact check only the wheel block, so a knife or
        /// shovel held while Patchwork has you loses just its main use.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("ItemSecondaryUse_performed")]
        private static bool ItemSecondaryUse(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("ItemTertiaryUse_performed")]
        private static bool ItemTertiaryUse(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("Interact_performed")]
        private static bool Interact(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPostfix]
        [HarmonyPatch("PlayFootstepSound")]
        private static void Footstep(PlayerControllerB __instance)
        {
            // This runs after the game's own footstep for every player, and does nothing while no
            // pocket dimension instance exists.
            PocketDimension.Instance?.Footstep(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("ScrollMouse_performed")]
        private static bool ScrollMouse(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            if (Blocked(__instance))
                return false;
            // Other players, the terminal, or no bag hands at all leave scrolling to the game.
            if (__instance != WheelController.LocalPlayer || __instance.inTerminalMenu ||
                BagHands.Instance == null)
                return true;
            // A positive scroll value reads as StepUp; zero or negative falls to StepDown.
            SwitchIntent intent = context.ReadValue<float>() > 0
                ? SwitchIntent.StepUp
                : SwitchIntent.StepDown;
            // When the bag takes the switch, returning false keeps the game from also changing
            // slot.
            return !BagHands.Instance.InterceptSwitch(__instance, intent);
        }

        [HarmonyPrefix]
        [HarmonyPatch("UseUtilitySlot_performed")]
        private static bool UseUtilitySlot(PlayerControllerB __instance)
        {
            if (Blocked(__instance))
                return false;
            if (__instance != WheelController.LocalPlayer || BagHands.Instance == null)
                return true;
            return !BagHands.Instance.InterceptSwitch(__instance, SwitchIntent.UtilitySlot);
        }

        private static bool SwingBlocked(PlayerControllerB player) =>
            player == WheelController.LocalPlayer && PocketDimension.HeldByPatchwork &&
            (player.currentlyHeldObjectServer is KnifeItem || player.currentlyHeldObjectServer is Shovel);

        private static bool Blocked(PlayerControllerB player) =>
            player == WheelController.LocalPlayer && WheelController.BlocksItemInput;
    }
}
