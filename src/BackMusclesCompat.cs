using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// Keeps the bag's weight counted when "Lategame Upgrades: More Ship Upgrades" is
    /// installed. Item weights go through its Back Muscles reduction, and after its own weight
    /// recount the utility slot item and the bag's share are added back onto the carry weight.
    /// Nothing runs unless that mod is loaded.
    /// </summary>
    internal static class BackMusclesCompat
    {
        private const string TypeName =
            "MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.BackMuscles";

        /// <summary>
        /// Setup does its lookup and patch only once. A second call would add another postfix and
        /// count the bag's weight twice.
        /// </summary>
        private static bool looked;
        private static Func<float, float> decrease;

        /// <summary>An item's extra weight as Back Muscles reduces it, or unchanged if it can't
        /// be asked.</summary>
        public static float Reduce(float extra)
        {
            // Items weighing 1 or less add nothing and skip the call. A null delegate means the
            // method was never found or has already thrown once.
            if (extra <= 0f || decrease == null)
                return extra;
            try
            {
                return decrease.Invoke(extra);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Lategame Upgrades' Back Muscles failed to work out a weight, so it's left " +
                    "alone from now on: " + e.Message);
                // With the delegate cleared, a failing reduction is logged only once. Every later
                // call returns the weight unreduced.
                decrease = null;
                return extra;
            }
        }

        public static void Setup()
        {
            if (looked)
                return;
            looked = true;

            Type bm = AccessTools.TypeByName(TypeName);
            if (bm == null)
                return; // Lategame Upgrades isn't installed, nothing special needed

            MethodInfo d = AccessTools.Method(bm, "DecreasePossibleWeight",
                new[] { typeof(float) });
            // Only a static float(float) method binds to Func<float, float>. Any other shape
            // leaves decrease null, so Reduce passes weights through unchanged.
            if (d != null && d.IsStatic && d.ReturnType == typeof(float))
                decrease = (Func<float, float>)Delegate.CreateDelegate(typeof(Func<float, float>), d);

            MethodInfo recompute = AccessTools.Method(bm, "UpdatePlayerWeight");
            if (recompute != null && recompute.IsStatic)
            {
                try
                {
                    new Harmony("fenvalio.betterbeltbag.backmuscles").Patch(
                        recompute,
                        postfix: new HarmonyMethod(typeof(BackMusclesCompat),
                            nameof(AfterRecompute)));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        "Couldn't hook Lategame Upgrades' Back Muscles weight recount: " + e.Message);
                }
            }

            Plugin.Log.LogInfo("Lategame Upgrades found: bag weights go through Back Muscles" +
                (decrease == null ? " (but its weight reduction wasn't found)" : "") + ".");
        }

        /// <summary>After Back Muscles' recount: add the utility slot item's reduced weight and
        /// the bag's share back onto the local player's carry weight, clamped to [1,10].</summary>
        private static void AfterRecompute()
        {
            try
            {
                var player = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
                if (player == null)
                    return;

                float addBack = 0f;
                // Only the part of the weight above 1 is added. A weight of 1.25 adds 0.25 before
                // the reduction, kept within 0 to 10.
                if (player.ItemOnlySlot != null && player.ItemOnlySlot.itemProperties != null)
                    addBack += Mathf.Clamp(
                        Reduce(player.ItemOnlySlot.itemProperties.weight - 1f), 0f, 10f);
                addBack += BagWeights.Applied(player);
                // With nothing to add back, the recount is left as it is and no weight event is
                // sent.
                if (addBack <= 0f)
                    return; // nothing to add back

                // The same 1 to 10 clamp that Grab applies when it adds an item.
                player.carryWeight = Mathf.Clamp(player.carryWeight + addBack, 1f, 10f);
                if (StartOfRound.Instance != null)
                    StartOfRound.Instance.SendChangedWeightEvent();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Couldn't put the bag's weight back after Back Muscles: " + e.Message);
            }
        }
    }
}
