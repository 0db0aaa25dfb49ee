using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BagOfHolding
{
    // Rocket Beer's buff. For a minute after each drink, the local player's sprint drains
    // slower and comes back faster, and a shovel or knife hits harder. Every beer still
    // going adds to the visor's glow. With two or more going at once, the player gets a
    // light sway.
    internal static class BeerBuff
    {
        private const float Duration = 60f;
        private const float GlowIn = 1f;  // seconds it takes to come on
        private const float GlowOut = 6f; // and go off
        private const float StaminaLasts = 1.5f;  // sprint drains this many times slower
        private const float StaminaComesBack = 1.5f; // and comes back this many times faster
        private static float sprintBefore;

        private const int TipsyAt = 2;            // at two or more beers going, the room learns how to sway
        private const float TipsyDrunkness = 0.35f; // the drunkness the sway is held at
        private const float TipsyComesOn = 0.12f; // per second, so it eases on instead of snapping there

        private static float until = -1f;
        private static readonly List<float> glowEnds = new List<float>(); // every beer in reach lights you
        private static StartOfRound round; // the game they're drunk in

        /// <summary>
        /// Both the clock and the game must match. A buff begun in one StartOfRound dies when that
        /// instance is replaced.
        /// </summary>
        private static bool Active => Time.time < until && InSameGame;
        private static bool InSameGame => round != null && round == StartOfRound.Instance;

        // How brightly the visor glows right now. Each beer still going fades in over
        // GlowIn seconds and out over its last GlowOut seconds, and the beers add up.
        internal static float Glow
        {
            get
            {
                if (!InSameGame) return 0f;
                float glow = 0f, now = Time.time;
                foreach (float end in glowEnds)
                {
                    // Example: 0.5s after drinking, remaining is 59.5 and lit is 0.5, giving 0.5 ×
                    // 1 = 0.5. With 3s left it gives 1 × 0.5 = 0.5. Two fresh beers at full
                    // strength give 2, since the sum is never clamped.
                    float remaining = end - now, lit = Duration - remaining;
                    if (remaining > 0) glow += Mathf.Clamp01(lit / GlowIn) * Mathf.Clamp01(remaining / GlowOut);
                }
                return glow;
            }
        }

        // How many of the drinks are still going right now
        private static int BeersGoing
        {
            get
            {
                if (!InSameGame) return 0;
                int going = 0;
                foreach (float end in glowEnds) if (end > Time.time) going++;
                return going;
            }
        }

        internal static void Begin(PlayerControllerB player)
        {
            BeerVisor.Ensure();
            if (!InSameGame) glowEnds.Clear(); // a new game starts the count over

            // Each beer has its own 60s clock, and the glow is the sum of all of them
            // still running, so it shines brighter for as long as you keep drinking.
            glowEnds.RemoveAll(end => end <= Time.time);

            // Drinking again restarts the buff to a full minute from now rather than adding to
            // what was left.
            until = Time.time + Duration;
            glowEnds.Add(until);
            round = StartOfRound.Instance;
            // Each drink also clears the player's insanity outright.
            player.insanityLevel = 0f;
        }

        internal static void End()
        {
            until = -1f;
            glowEnds.Clear();
            round = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        private static void EndOnDisconnect() { End(); TeaBuff.End(); }

        private static bool IsLocal(PlayerControllerB player) =>
            player != null && player == WheelController.LocalPlayer && !player.isPlayerDead;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void BeforeUpdate(PlayerControllerB __instance)
        {
            // One static holds the meter for one player. Only the local player writes it, and the
            // postfix reads it back in the same Update.
            if (IsLocal(__instance)) sprintBefore = __instance.sprintMeter;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void AfterUpdate(PlayerControllerB __instance)
        {
            // Sway depends only on how many beers are going, so it is checked before the Active
            // test below.
            if (IsLocal(__instance) && BeersGoing >= TipsyAt) Tipsy(__instance);

            bool beer = Active, tea = TeaBuff.Active;
            if (!beer && !tea || !IsLocal(__instance)) return;

            // Update has just changed the sprint meter. While the beer's going, slow the
            // drain; the recovery is sped up by the beer and by the tea.
            float spent = __instance.sprintMeter - sprintBefore;
            if (spent < 0 && beer)
                __instance.sprintMeter = Mathf.Clamp01(sprintBefore + spent / StaminaLasts);
            else if (spent > 0)
                __instance.sprintMeter = Mathf.Clamp01(
                    sprintBefore + spent * (beer ? StaminaComesBack : 1f) * TeaBuff.Regen);
        }

        // Eases the player's drunkness up to a light sway and holds it there.
        private static void Tipsy(PlayerControllerB player)
        {
            if (player.drunkness < TipsyDrunkness)
                player.drunkness = Mathf.MoveTowards(player.drunkness, TipsyDrunkness,
                    TipsyComesOn * Time.deltaTime);

            // Once it's at that level, keep the inertia from taking it back down.
            if (player.drunkness <= TipsyDrunkness + 0.02f && player.drunknessInertia < 0)
                player.drunknessInertia = 0;
        }

        // A shovel or knife swung by the local player while the beer's going hits one harder
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        private static void ShovelHarder(Shovel __instance, out bool __state)
        {
            // __state records whether the force was raised, so the postfix lowers it only then,
            // even if the buff ends mid-hit.
            __state = Active && IsLocal(__instance.playerHeldBy);
            if (__state) __instance.shovelHitForce++;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        private static void ShovelBack(Shovel __instance, bool __state)
        {
            if (__state) __instance.shovelHitForce--;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        private static void KnifeHarder(KnifeItem __instance, out bool __state)
        {
            // Same pairing as the shovel: raise before HitKnife, lower after only if raised.
            __state = Active && IsLocal(__instance.playerHeldBy);
            if (__state) __instance.knifeHitForce++;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        private static void KnifeBack(KnifeItem __instance, bool __state)
        {
            if (__state) __instance.knifeHitForce--;
        }
    }
}
