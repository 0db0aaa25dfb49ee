using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

// Typed accessors for the game-internal members the mod reads and drives. Private members are bound through
// Harmony once, at class-init time: a copy of the game class lacking one of them fails here, the first time
// this class is used. A field reads and writes like one; a method is the delegate itself, so its arguments
// call like one.
internal static class GameAccess
{
    // The PlayerControllerB.currentItemSlot value of the utility bar slot.
    public const int UtilitySlot = 50;

    /// <summary>
    /// T lists the method's parameters with the player first, and the lookup is by name only. Each
    /// delegate is built once, when its field is initialized.
    /// </summary>
    private static T Bind<T>(string method) where T : Delegate =>
        AccessTools.MethodDelegate<T>(AccessTools.Method(typeof(PlayerControllerB), method))!;

    // Whether the item is in one of the player's pockets or in the utility bar slot.
    public static bool InInventory(PlayerControllerB player, GrabbableObject item)
    {
        // The utility bar slot isn't one of ItemSlots, so it is checked on its own.
        if (player.ItemOnlySlot == item)
            return true;
        foreach (GrabbableObject slot in player.ItemSlots)
            if (slot == item)
                return true;
        return false;
    }

    // The item in the player's hand, or null when there isn't one.
    public static GrabbableObject? Held(PlayerControllerB player) =>
        player.currentItemSlot == UtilitySlot ? player.ItemOnlySlot :
        player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length ? player.ItemSlots[player.currentItemSlot] :
        null;

    // Where an item would go if the hand were emptied first: the utility bar slot when it is free (or held)
    // and the item fits there, the held pocket otherwise, the first free pocket when the bar slot was held,
    // -1 when nothing would take it.
    public static int SlotAfterEmptyingHeld(PlayerControllerB player, GrabbableObject item) =>
        (player.ItemOnlySlot == null || player.currentItemSlot == UtilitySlot) &&
        !item.itemProperties.isScrap && !item.itemProperties.twoHanded && !item.itemProperties.disallowUtilitySlot
            ? UtilitySlot
            : player.currentItemSlot != UtilitySlot ? player.currentItemSlot :
              Array.FindIndex(player.ItemSlots, slot => slot == null);

    // PlayerControllerB's private members the mod reads and drives. Each is the game's; the methods take the
    // player as their first argument in place of `this`.
    public static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject?> CurrentlyGrabbing =
        AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject?>("currentlyGrabbingObject");           // pickup target
    public static readonly AccessTools.FieldRef<PlayerControllerB, Coroutine?> GrabCoroutine =
        AccessTools.FieldRefAccess<PlayerControllerB, Coroutine?>("grabObjectCoroutine");      // grab animation
    public static readonly AccessTools.FieldRef<PlayerControllerB, bool> GrabInvalidated =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabInvalidated");               // grab cancel gate
    public static readonly AccessTools.FieldRef<PlayerControllerB, bool> ThrowingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");                // throw animation
    public static readonly AccessTools.FieldRef<PlayerControllerB, float> TimeSinceSwitchingSlots =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("timeSinceSwitchingSlots");
    public static readonly Func<PlayerControllerB, GrabbableObject, int> FirstEmptyItemSlot =
        Bind<Func<PlayerControllerB, GrabbableObject, int>>("FirstEmptyItemSlot");
    public static readonly Func<PlayerControllerB, bool, int> NextItemSlot =
        Bind<Func<PlayerControllerB, bool, int>>("NextItemSlot");
    public static readonly Action<PlayerControllerB, int, GrabbableObject?> SwitchToItemSlot =
        Bind<Action<PlayerControllerB, int, GrabbableObject?>>("SwitchToItemSlot");
    public static readonly Action<PlayerControllerB, int> SwitchToSlotServerRpc =
        Bind<Action<PlayerControllerB, int>>("SwitchToSlotServerRpc");
    public static readonly Action<PlayerControllerB, bool> SwitchItemSlotsServerRpc =
        Bind<Action<PlayerControllerB, bool>>("SwitchItemSlotsServerRpc");
    public static readonly Func<PlayerControllerB, IEnumerator> GrabObject =
        Bind<Func<PlayerControllerB, IEnumerator>>("GrabObject");
    public static readonly Action<PlayerControllerB, NetworkObjectReference> GrabObjectServerRpc =
        Bind<Action<PlayerControllerB, NetworkObjectReference>>("GrabObjectServerRpc");
    public static readonly Action<PlayerControllerB, bool, GrabbableObject?> SetSpecialGrabAnimationBool =
        Bind<Action<PlayerControllerB, bool, GrabbableObject?>>("SetSpecialGrabAnimationBool");
}
