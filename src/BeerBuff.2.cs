/*
 * Applies a timed drink effect to the local player: each Begin restarts a 60-second window and
 * records that drink's own end time. Patches around the player's Update reshape the sprint meter
 * during the window, and while two drinks are still running they ease drunkness upward; shovel and
 * knife hits get one extra force for that call only. All state is static and counts only for the
 * StartOfRound instance current at the last Begin; End, which also runs on disconnect, clears it.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    /// The drink effect: stamina recovers faster, tools hit harder. It stacks one minute
    /// per drink over whatever is already running.
    internal static class BeerBuff
    {
        private const float Duration = 60f;
        private const float GlowIn = 1f;
        private const float GlowOut = 6f;
        private const float StaminaLasts = 1.5f;     // 50% more sprint out of every point drunk
        private const float StaminaComesBack = 1.5f; // and half again as fast to get back
        private static float sprintBefore;
        /// <summary>
        /// Time the effect stops; -1 means no effect, since Time.time is never below it.
        /// </summary>
        private static float until = -1f;
        /// <summary>
        /// One entry per drink, holding its end time; expired entries stay until the next Begin
        /// prunes them.
        /// </summary>
        private static readonly List<float> glowEnds = new List<float>();

        // ── After two drinks: tipsy enough to feel it on the controls ────
        private const int TipsyAt = 2;
        private const float TipsyDrunkness = 0.35f;
        /// <summary>
        /// Drunkness added per second while easing in, so going from 0 to 0.35 takes about 2.9 s.
        /// </summary>
        private const float TipsyComesOn = 0.12f;

        /// <summary>
        /// StartOfRound instance at the last Begin; every read of the effect compares it with the
        /// current one.
        /// </summary>
        private static StartOfRound round;
        private static bool Active => Time.time < until && InSameGame;
        private static bool InSameGame => round != null && round == StartOfRound.Instance;

        internal static float Glow
        {
            get
            {
                if (!InSameGame) return 0f;
                float amount = 0f;
                float now = Time.time;
                foreach (float end in glowEnds)
                {
                    float left = end - now;
                    float strength = Duration - left; // this beer's own fade-in
                    // Sums each running drink's fade-in times its fade-out, so overlapping drinks
                    // can add up above 1. For example, a drink 0.5 s old gives 0.5 × 1 = 0.5, and
                    // one with 3 s left gives 1 × 0.5 = 0.5.
                    if (left > 0) amount += Mathf.Clamp01(strength / GlowIn) * Mathf.Clamp01(left / GlowOut);
                }
                return amount;
            }
        }

        private static int BeersGoing
        {
            get
            {
                if (!InSameGame) return 0;
                int n = 0;
                foreach (float end in glowEnds) if (end > Time.time) n++;
                return n;
            }
        }

        internal static void Begin(PlayerControllerB player)
        {
            BeerVisor.Ensure();
            if (!InSameGame) glowEnds.Clear();
            glowEnds.RemoveAll(end => end <= Time.time);
            // The window restarts from now rather than extending the old end, while earlier drinks
            // keep their own entries for glow and count.
            until = Time.time + Duration;
            glowEnds.Add(until);
            round = StartOfRound.Instance;
            player.insanityLevel = 0; // a beer steadies the nerves
        }

        internal static void End()
        {
            until = -1f;
            glowEnds.Clear();
            round = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        private static void EndOnDisconnect() => End();

        private static bool IsLocal(PlayerControllerB player)
        {
            return player != null && player == WheelController.LocalPlayer && !player.isPlayerDead;
        }

        // Measure this frame's stamina change before the game's sprint code runs, then
        // reshape it: drain slower and refill faster.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void BeforeUpdate(PlayerControllerB __instance)
        {
            if (IsLocal(__instance)) sprintBefore = __instance.sprintMeter;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void AfterUpdate(PlayerControllerB __instance)
        {
            // Tipsiness depends on the drink count, not on Active, so it is checked before the
            // early return.
            if (IsLocal(__instance) && BeersGoing >= TipsyAt) Tipsy(__instance);

            if (!Active || !IsLocal(__instance)) return;
            float change = __instance.sprintMeter - sprintBefore;
            if (change < 0)
            {
                // Drain is divided by 1.5: from 0.80, a drop of 0.03 becomes 0.02, leaving 0.78.
                __instance.sprintMeter = Mathf.Clamp01(sprintBefore + change / StaminaLasts);
            }
            else if (change > 0)
            {
                // Refill is multiplied by 1.5: a gain of 0.02 becomes 0.03, and the result is
                // clamped to 0–1.
                __instance.sprintMeter = Mathf.Clamp01(sprintBefore + change * StaminaComesBack);
            }
        }

        private static void Tipsy(PlayerControllerB player)
        {
            // Ease towards the tipsy drunkness, so each beer arrives smoothly.
            if (player.drunkness < TipsyDrunkness) player.drunkness =
                Mathf.MoveTowards(player.drunkness, TipsyDrunkness, TipsyComesOn * Time.deltaTime);
            // The 0.37 limit sits 0.02 above the target, so this reset still applies once
            // drunkness has settled at 0.35.
            if (player.drunkness <= 0.37f && player.drunknessInertia < 0) player.drunknessInertia = 0f;
        }

        // ── Harder tool hits: the game's hit force, lifted for the swing while it runs.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        private static void ShovelHarder(Shovel __instance, out bool __state)
        {
            // __state records whether force was raised, so the postfix undoes exactly that even if
            // Active changes during the hit.
            __state = Active && IsLocal(__instance.playerHeldBy);
            if (__state) __instance.shovelHitForce += 1;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        private static void ShovelBack(Shovel __instance, bool __state)
        {
            if (__state) __instance.shovelHitForce -= 1;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        private static void KnifeHarder(KnifeItem __instance, out bool __state)
        {
            // Same pattern as the shovel: +1 knife force only for this call, taken back in
            // KnifeBack when __state is true.
            __state = Active && IsLocal(__instance.playerHeldBy);
            if (__state) __instance.knifeHitForce += 1;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        private static void KnifeBack(KnifeItem __instance, bool __state)
        {
            if (__state) __instance.knifeHitForce -= 1;
        }
    }
}
