using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BagOfHolding
{
    /// <summary>
    /// Each prefix returns false to skip the game's handler. Only the local player is affected, and
    /// only while the wheel blocks item input.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerPatches
    {
        // Opening the wheel counts as an interaction, so don't let it also trigger actions.
        private static bool Blocked(PlayerControllerB player)
        {
            return player == WheelController.LocalPlayer && WheelController.BlocksItemInput;
        }

        [HarmonyPostfix]
        [HarmonyPatch("CanUseItem")]
        private static void CanUseItem(PlayerControllerB __instance, ref bool __result)
        {
            // As a postfix this overrides whatever the game decided, but only ever toward false.
            if (Blocked(__instance)) __result = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("ActivateItem_performed")]
        private static bool ActivateItem(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("ItemSecondaryUse_performed")]
        private static bool ItemSecondaryUse(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("ItemTertiaryUse_performed")]
        private static bool ItemTertiaryUse(PlayerControllerB __instance) => !Blocked(__instance);

        // Opening the door / picking items up also use the interact button, so let the wheel
        // win while it's open.
        [HarmonyPrefix]
        [HarmonyPatch("Interact_performed")]
        private static bool Interact(PlayerControllerB __instance) => !Blocked(__instance);

        [HarmonyPostfix]
        [HarmonyPatch("PlayFootstepSound")]
        private static void Footstep(PlayerControllerB __instance)
        {
            // With no room instance this does nothing.
            PocketDimension.Instance?.Footstep(__instance);
        }

        // The mouse wheel usually steps inventory slots, so let it step the bag's items
        // instead when the bag takes the switch.
        [HarmonyPrefix]
        [HarmonyPatch("ScrollMouse_performed")]
        private static bool ScrollMouse(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            // Checked first so that scrolling with the wheel open does nothing at all, not even a
            // bag step.
            if (Blocked(__instance)) return false;
            if (__instance != WheelController.LocalPlayer ||
                __instance.inTerminalMenu || BagHands.Instance == null) return true;

            // Any positive value counts as up. Zero and negative values both count as down.
            SwitchIntent intent = context.ReadValue<float>() > 0f
                ? SwitchIntent.ScrollUp
                : SwitchIntent.ScrollDown;
            // The game's own slot switch runs only when the bag didn't take the scroll.
            return !BagHands.Instance.InterceptSwitch(__instance, intent);
        }

        [HarmonyPrefix]
        [HarmonyPatch("UseUtilitySlot_performed")]
        private static bool UseUtilitySlot(PlayerControllerB __instance)
        {
            if (Blocked(__instance)) return false;
            // Other players and a missing BagHands fall through to the game unchanged.
            if (__instance != WheelController.LocalPlayer || BagHands.Instance == null) return true;

            return !BagHands.Instance.InterceptSwitch(__instance, SwitchIntent.UtilitySlot);
        }
    }
}
