/*
 * Holds PocketDimension's nested enums and a set of Harmony patches on JesterAI. The patches hide
 * players who stand inside a bag cell from the Jester. Before its Update or DoAIInterval runs, a
 * prefix clears isInsideFactory on those players and hands the list to the finalizer through
 * __state. The finalizer then sets the flag back, and finalizers run even if the original method
 * throws.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    enum GapKind
    {
        Door,
        Arch,
        Window,
        Front
    }

    /// <summary>
    /// Backed by byte, and values are numbered from 0 in declaration order, so inserting a member
    /// renumbers every member after it.
    /// </summary>
    enum MoveKind : byte
    {
        Snap,
        Grow,
        Shrink,
        Unshrink
    }

    /// <summary>
    /// Also byte-backed and numbered by position, so new members must go at the end to keep
    /// existing values.
    /// </summary>
    enum RoomMessage : byte
    {
        Table,
        Request,
        Full,
        WantTable,
        Radio,
        Light,
        Secret,
        UnusedDrink,
        Station,
        WantBeer,
        FridgeOpen,
        GiveBeer,
        NoBeer,
        Tape,
        Bed,
        Tunnel,
        PoolZip,
        HomeDoor
    }
}

[HarmonyLib.HarmonyPatch(typeof(JesterAI))]
internal static class JesterPatches
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch("Update")]
    static void BeforeUpdate(out List<PlayerControllerB> __state) => __state = HideBagPlayers();

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch("Update")]
    static void AfterUpdate(List<PlayerControllerB> __state) => Restore(__state);

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch("DoAIInterval")]
    static void BeforeInterval(out List<PlayerControllerB> __state) => __state = HideBagPlayers();

    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch("DoAIInterval")]
    static void AfterInterval(List<PlayerControllerB> __state) => Restore(__state);

    // Players standing in a bag cell are hidden from the Jester by clearing
    // isInsideFactory for the length of its Update and AI interval; Restore
    // sets the flag back afterwards.
    static List<PlayerControllerB> HideBagPlayers()
    {
        // Returns null when there is no round yet, and Restore then does nothing.
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
            return null;
        List<PlayerControllerB> hidden = null;
        foreach (var player in players)
        {
            if (player == null) continue;
            // Skips players already outside, so Restore only sets back flags that were true. A
            // CellAt result below 0 means the player is not in a cell.
            if (!player.isInsideFactory || PocketDimension.CellAt(player.transform.position) < 0)
                continue;
            player.isInsideFactory = false;
            (hidden ?? (hidden = new List<PlayerControllerB>())).Add(player);
        }
        // The list is created only for the first hidden player, so this is null when nobody was
        // hidden.
        return hidden;
    }

    static void Restore(List<PlayerControllerB> hidden)
    {
        if (hidden == null)
            return;
        foreach (var player in hidden)
        {
            if (player != null)
                player.isInsideFactory = true;
        }
    }
}
