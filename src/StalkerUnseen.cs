using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// Whether a player is hidden from enemies. That is the case when EnemyAI.PlayerIsTargetable
/// (which other mods hook) says no, when the player is in Imperium's invisible or untargetable
/// sets, or when DramaMask hides them. The optional mods are reached by Type.GetType and
/// reflection, and each check just says no when its mod isn't around.
/// </summary>
internal static class StalkerUnseen
{
    /// <summary>
    /// Created lazily on first use and shared by every call.
    /// </summary>
    private static StandIn standIn;
    /// <summary>
    /// Once set, the targetability check is skipped for good.
    /// </summary>
    private static bool standInBroken;

    public static bool Hidden(PlayerControllerB player)
    {
        if (player == null) return false;
        // The checks run in this order, so a player already untargetable never costs the Imperium
        // or DramaMask reflection calls.
        return NotTargetable(player) || InImperiumSet(player) || BehindDramaMask(player);
    }

    private static bool NotTargetable(PlayerControllerB player)
    {
        if (!player.isPlayerControlled || player.isPlayerDead || player.inAnimationWithEnemy != null || player.sinkingValue >= 0.73f)
            return false;
        if (standInBroken) return false;
        try
        {
            if (standIn == null)
            {
                var go = new GameObject("BagPatchworkStandIn");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                standIn = go.AddComponent<StandIn>();
            }

            // Hidden means the inherited PlayerIsTargetable answered false.
            return !standIn.PlayerIsTargetable(player, false, true, false);
        }
        catch (Exception e)
        {
            // The failure is remembered, so the exception and warning happen only once.
            standInBroken = true;
            Plugin.Log.LogWarning("Couldn't ask whether players are targetable (other mods' untargetable players won't be left alone by Patchwork): " + e.Message);
            return false;
        }
    }

    // Imperium's invisible and untargetable players.
    private static bool imperiumLooked;
    private static object imperiumManager;
    private static FieldInfo imperiumInvisible, imperiumUntargetable;
    private static MemberInfo imperiumManagerMember;   // PlayerManager, either a property or a field
    private static Type bindingType;
    private static PropertyInfo bindingValue;          // the binding's Value holds the client ids

    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    private static bool InImperiumSet(PlayerControllerB player)
    {
        try
        {
            if (!imperiumLooked)
            {
                // Set before any lookup, so a failed or partial lookup is never retried.
                imperiumLooked = true;
                var impType = Type.GetType("Imperium.Imperium, giosuel.Imperium", false);
                if (impType == null) return false;
                MemberInfo managerMember = impType.GetProperty("PlayerManager", AnyMember) ?? (MemberInfo)impType.GetField("PlayerManager", AnyMember);
                if (managerMember == null) return false;

                // The manager's type comes from whichever kind of member was found, property or
                // field.
                var managerType = (managerMember as PropertyInfo)?.PropertyType ?? ((FieldInfo)managerMember).FieldType;
                imperiumInvisible = managerType.GetField("invisiblePlayers", AnyMember);
                imperiumUntargetable = managerType.GetField("untargetablePlayers", AnyMember);
                imperiumManagerMember = managerMember;
            }

            if (imperiumManagerMember == null) return false;
            var managerProperty = imperiumManagerMember as PropertyInfo;
            // Only the member is cached. The manager object itself is read fresh on every call,
            // because it may be null or replaced later.
            imperiumManager = managerProperty != null ? managerProperty.GetValue(null) : ((FieldInfo)imperiumManagerMember).GetValue(null);
            if (imperiumManager == null) return false;

            return InBinding(imperiumInvisible, player) || InBinding(imperiumUntargetable, player);
        }
        catch
        {
            // Because imperiumLooked stays true, clearing the member disables the Imperium check
            // from now on.
            imperiumManagerMember = null;
            return false;
        }
    }

    private static bool InBinding(FieldInfo field, PlayerControllerB player)
    {
        var binding = field == null ? null : field.GetValue(imperiumManager);
        if (binding == null) return false;

        var bt = binding.GetType();
        // The Value property is cached per runtime type and looked up again whenever the binding's
        // type differs from the last one seen.
        if (bt != bindingType)
        {
            bindingType = bt;
            bindingValue = bt.GetProperty("Value");
        }
        if (!(bindingValue?.GetValue(binding) is IEnumerable set)) return false;

        foreach (var id in set)
        {
            // Elements that aren't ulong are ignored. A match on either client id counts.
            if (id is ulong clientId && (clientId == player.actualClientId || clientId == player.playerClientId)) return true;
        }
        return false;
    }

    /// <summary>
    /// A single argument array is reused for every Invoke call.
    /// </summary>
    private static readonly object[] dramaArgs = new object[1];
    private static bool dramaLooked;
    private static MethodInfo dramaIsHidden;
    private static PropertyInfo dramaHandler;

    private static bool BehindDramaMask(PlayerControllerB player)
    {
        try
        {
            if (!dramaLooked)
            {
                dramaLooked = true;
                var extensions = Type.GetType("DramaMask.Extensions.PlayerControllerBExtensions, DramaMask", false);
                var network = Type.GetType("DramaMask.Network.NetworkHandler, DramaMask", false);
                dramaIsHidden = extensions?.GetMethod("IsHidden", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(PlayerControllerB) }, null);
                dramaHandler = network?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            }
            // NetworkHandler.Instance is checked on every call, so DramaMask is consulted only
            // while its handler exists.
            if (dramaIsHidden == null || dramaHandler == null || dramaHandler.GetValue(null) == null) return false;

            dramaArgs[0] = player;
            var hidden = dramaIsHidden.Invoke(null, dramaArgs);
            // Clears the slot so the shared array doesn't keep a reference to the player.
            dramaArgs[0] = null;
            return hidden is bool b && b;
        }
        catch
        {
            // With the method cleared, the guard above makes every later call return false.
            dramaIsHidden = null;
            return false;
        }
    }

    /// <summary>Only for borrowing PlayerIsTargetable; its object is never activated.</summary>
    private sealed class StandIn : EnemyAI
    {
    }
}
