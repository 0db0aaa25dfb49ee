using System;
using System.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// Access to the vanilla player controller's non-public members, kept in one place.
///
/// The methods are bound once at load with HarmonyLib's AccessTools, so a method that
/// changes or disappears fails at load time instead of later during play.
/// </summary>
internal static class GameAccess
{
    /// <summary>
    /// The slot index the controller uses for its utility (item-only) slot.
    /// </summary>
    public const int UtilitySlot = 50;

    /// <summary>
    /// Each reference reads or writes the private field in place, so assigning through it changes
    /// the controller's own state.
    /// </summary>
    public static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> CurrentlyGrabbing =
        AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("currentlyGrabbingObject");
    public static readonly AccessTools.FieldRef<PlayerControllerB, Coroutine> GrabCoroutine =
        AccessTools.FieldRefAccess<PlayerControllerB, Coroutine>("grabObjectCoroutine");
    public static readonly AccessTools.FieldRef<PlayerControllerB, bool> GrabInvalidated =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabInvalidated");
    public static readonly AccessTools.FieldRef<PlayerControllerB, bool> ThrowingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");
    public static readonly AccessTools.FieldRef<PlayerControllerB, float> TimeSinceSwitchingSlots =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("timeSinceSwitchingSlots");

    public static readonly Func<PlayerControllerB, GrabbableObject, int> FirstEmptyItemSlot =
        Bind<Func<PlayerControllerB, GrabbableObject, int>>("FirstEmptyItemSlot");
    public static readonly Func<PlayerControllerB, bool, int> NextItemSlot =
        Bind<Func<PlayerControllerB, bool, int>>("NextItemSlot");
    public static readonly Action<PlayerControllerB, int, GrabbableObject> SwitchToItemSlot =
        Bind<Action<PlayerControllerB, int, GrabbableObject>>("SwitchToItemSlot");
    public static readonly Action<PlayerControllerB, int> SwitchToSlotServerRpc =
        Bind<Action<PlayerControllerB, int>>("SwitchToSlotServerRpc");
    public static readonly Action<PlayerControllerB, bool> SwitchItemSlotsServerRpc =
        Bind<Action<PlayerControllerB, bool>>("SwitchItemSlotsServerRpc");
    public static readonly Func<PlayerControllerB, IEnumerator> GrabObject =
        Bind<Func<PlayerControllerB, IEnumerator>>("GrabObject");
    public static readonly Action<PlayerControllerB, NetworkObjectReference> GrabObjectServerRpc =
        Bind<Action<PlayerControllerB, NetworkObjectReference>>("GrabObjectServerRpc");
    public static readonly Action<PlayerControllerB, bool, GrabbableObject> SetSpecialGrabAnimationBool =
        Bind<Action<PlayerControllerB, bool, GrabbableObject>>("SetSpecialGrabAnimationBool");

    /// <summary>
    /// The delegate's first parameter takes the controller instance and the rest follow the
    /// method's parameters in order, so each delegate type above has to match its method's
    /// signature.
    /// </summary>
    private static T Bind<T>(string method) where T : Delegate =>
        AccessTools.MethodDelegate<T>(AccessTools.Method(typeof(PlayerControllerB), method));

    /// <summary>
    /// True when <paramref name="item"/> is in the utility slot or in one of the
    /// controller's inventory slots.
    /// </summary>
    public static bool InInventory(PlayerControllerB player, GrabbableObject item)
    {
        // The utility slot is held apart from ItemSlots, so it is checked on its own. A null item
        // matches any empty slot here, so it returns true whenever one is free.
        if (player.ItemOnlySlot == item)
        {
            return true;
        }
        foreach (GrabbableObject held in player.ItemSlots)
        {
            if (held == item)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The object in the player's current slot, the utility slot included; null when the
    /// current slot index is out of range.
    /// </summary>
    public static GrabbableObject Held(PlayerControllerB player) =>
        player.currentItemSlot == UtilitySlot
            ? player.ItemOnlySlot
            : player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length
                ? player.ItemSlots[player.currentItemSlot]
                : null;

    /// <summary>
    /// Slot index the item lands in once the held object is put away (-1 when everything is
    /// full): the utility slot when it is free and the item is neither scrap, two-handed nor
    /// barred from it; otherwise the current slot; otherwise the first empty inventory slot.
    /// </summary>
    public static int SlotAfterEmptyingHeld(PlayerControllerB player, GrabbableObject item)
    {
        // Holding the utility-slot object counts as free, because that object is the one being put
        // away and its slot empties.
        bool utilityIsFree = player.ItemOnlySlot == null || player.currentItemSlot == UtilitySlot;
        // Scrap, two-handed items and items barred from it can never take the utility slot.
        if (utilityIsFree && item.itemProperties is var properties
            && !properties.isScrap && !properties.twoHanded && !properties.disallowUtilitySlot)
        {
            return UtilitySlot;
        }
        // A regular slot empties when its object is put away, so the item takes that slot.
        if (player.currentItemSlot != UtilitySlot)
        {
            return player.currentItemSlot;
        }
        // Only reached when the utility slot is current and the item can't use it. For example, a
        // scrap item picked up while holding the utility object lands in the first empty inventory
        // slot.
        for (int i = 0; i < player.ItemSlots.Length; i++)
        {
            if (player.ItemSlots[i] == null)
            {
                return i;
            }
        }
        return -1;
    }
}
