/*
 * Declares nested helper types of PocketDimension: enums for areas, wall gaps and move kinds,
 * integer constants for crawl directions, a pit record, a placement delegate and the RoomMessage
 * codes. It also patches JesterAI so that, for the length of each Update and DoAIInterval call,
 * players standing in a pocket-dimension cell are marked as outside the facility. The prefix hands
 * the list of changed players to the finalizer through Harmony's __state, and the finalizer puts
 * their flags back.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem.UI;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Byte-backed with explicit values, so each member keeps its number if members are reordered.
    /// </summary>
    private enum Area : byte
    {
        Lining = 0,
        Pools = 1,
        Home = 2,
        Cabin = 3,
        Pocket = 4,
    }

    private enum GapKind
    {
        Door = 0,
        Arch = 1,
        Window = 2,
        Front = 3,
        Slide = 4,
    }

    private enum MoveKind : byte
    {
        Snap = 0,
        Grow = 1,
        Shrink = 2,
        Unshrink = 3,
    }

    private static class CrawlWay
    {
        public const int LinerOut = 1;
        public const int Back = 2;
        public const int Deeper = 3;
        public const int Shallower = 4;
    }

    private struct Pit
    {
        public Vector2 Centre;
        public float Radius;
        public float Phase;
    }

    private delegate bool PocketPlace(float radius, float edge, out float x, out float z, float wallBias);

    /// <summary>
    /// Every code is numbered explicitly, so a new member must take a new number rather than shift
    /// the existing ones.
    /// </summary>
    private enum RoomMessage : byte
    {
        Table = 0,
        Request = 1,
        Full = 2,
        WantTable = 3,
        Radio = 4,
        Light = 5,
        Secret = 6,
        UnusedDrink = 7,
        Station = 8,
        WantBeer = 9,
        FridgeOpen = 10,
        GiveBeer = 11,
        NoBeer = 12,
        Tape = 13,
        Bed = 14,
        Tunnel = 15,
        PoolZip = 16,
        HomeDoor = 17,
        Eject = 18,
        Curtain = 19,
        GlobeStore = 20,
        GlobeTake = 21,
        GlobeState = 22,
        GlobeGiven = 23,
        PocketZip = 24,
        PatchworkHit = 25,
        PatchworkDeath = 26,
        PowerPlug = 27,
        PowerState = 28,
        ApparatusGone = 29,
        PatchworkStab = 30,
        PatchworkRescue = 31,
        BeerAd = 32,
    }
}

[HarmonyPatch(typeof(JesterAI))]
internal static class JesterPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(JesterAI.Update))]
    private static void BeforeUpdate(out List<PlayerControllerB> __state) => __state = HideBagPlayers();

    /// <summary>
    /// A finalizer runs even when Update throws, so hidden players get their flag back either way.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(nameof(JesterAI.Update))]
    private static void AfterUpdate(List<PlayerControllerB> __state) => Restore(__state);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(JesterAI.DoAIInterval))]
    private static void BeforeInterval(out List<PlayerControllerB> __state) => __state = HideBagPlayers();

    [HarmonyFinalizer]
    [HarmonyPatch(nameof(JesterAI.DoAIInterval))]
    private static void AfterInterval(List<PlayerControllerB> __state) => Restore(__state);

    /// <summary>
    /// Clears isInsideFactory only for players who had it set and whose position CellAt maps to a
    /// non-negative cell. It returns null when nobody matched, so nothing is allocated in that
    /// case.
    /// </summary>
    private static List<PlayerControllerB> HideBagPlayers()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }
        List<PlayerControllerB> hidden = null;
        foreach (var player in players)
        {
            if (player == null || !player.isInsideFactory
                || PocketDimension.CellAt(player.transform.position) < 0)
            {
                continue;
            }
            player.isInsideFactory = false;
            (hidden ??= new List<PlayerControllerB>()).Add(player);
        }
        return hidden;
    }

    private static void Restore(List<PlayerControllerB> hidden)
    {
        if (hidden == null)
        {
            return;
        }
        foreach (var player in hidden)
        {
            if (player != null)
            {
                // Only players this pass cleared are set back to true, so players who were already
                // outside stay untouched.
                player.isInsideFactory = true;
            }
        }
    }
}
