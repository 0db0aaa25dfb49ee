// Stand-in for other plug-ins the compat code finds by reflection: ImprovedBeltBag (its server
// range check `ImprovedBeltBag.Patches.BeltBagPatch.EnforceOnServer`) and Lategame Upgrades' Back
// Muscles (`DecreasePossibleWeight(float)`, static `UpdatePlayerWeight()`), plus LethalConfig's
// presence. None of these types exists until the example loads the plug-in by name:
// OtherPlugins.Load defines the type then (Reflection.Emit), each method handing on to the plain
// code below, and lists the plug-in in Chainloader.PluginInfos. A type can't be unloaded, so in a
// later session where the plug-in is no longer listed there, it does nothing (no range check, no
// weight reduction).
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Stubs
{
    public static class OtherPlugins
    {
        public const string ImprovedBeltBagGuid = "ImprovedBeltBag";
        public const string LategameUpgradesGuid = "MoreShipUpgrades";
        public const string LethalConfigGuid = "ainavt.lc.lethalconfig";

        /// <summary>How far (metres) ImprovedBeltBag's check lets an item be from the bag.</summary>
        private const float ImprovedBeltBagRange = 5f;

        /// <summary>The share of an item's extra weight Back Muscles takes off (0 to 1).</summary>
        private const float BackMusclesReduction = 0.5f;

        private static MethodInfo enforceOnServer;
        private static MethodInfo decreasePossibleWeight;
        private static MethodInfo updatePlayerWeight;

        /// <summary>
        /// Loads a plug-in by name: "ImprovedBeltBag", "LategameUpgrades" (or "MoreShipUpgrades",
        /// "BackMuscles") or "LethalConfig". Its types stay for the rest of the process; a second
        /// load only lists it in Chainloader.PluginInfos again.
        /// </summary>
        public static void Load(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "improvedbeltbag":
                    if (enforceOnServer == null)
                    {
                        var check = Define("ImprovedBeltBag.Patches.BeltBagPatch");
                        Forward(check, "EnforceOnServer", typeof(bool), new[] { typeof(BeltBagItem), typeof(NetworkObjectReference) },
                            nameof(EnforceOnServer));
                        enforceOnServer = check.CreateType().GetMethod("EnforceOnServer");
                        HookBag();
                    }
                    List(ImprovedBeltBagGuid, "ImprovedBeltBag");
                    break;
                case "lategameupgrades":
                case "moreshipupgrades":
                case "backmuscles":
                    if (updatePlayerWeight == null)
                    {
                        var muscles = Define("MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.BackMuscles");
                        Forward(muscles, "DecreasePossibleWeight", typeof(float), new[] { typeof(float) }, nameof(DecreasePossibleWeight));
                        Forward(muscles, "UpdatePlayerWeight", typeof(void), Type.EmptyTypes, nameof(UpdatePlayerWeight));
                        var type = muscles.CreateType();
                        decreasePossibleWeight = type.GetMethod("DecreasePossibleWeight");
                        updatePlayerWeight = type.GetMethod("UpdatePlayerWeight");
                        HookWeights();
                    }
                    List(LategameUpgradesGuid, "Lategame Upgrades");
                    break;
                case "lethalconfig":
                    List(LethalConfigGuid, "LethalConfig");
                    break;
                default:
                    throw new ArgumentException($"No plug-in called \"{name}\" (ImprovedBeltBag, LategameUpgrades, LethalConfig).");
            }
        }

        /// <summary>Back Muscles' weight recount, through its (possibly patched) method.</summary>
        public static void RecountWeight()
        {
            if (Listed(LategameUpgradesGuid))
                updatePlayerWeight?.Invoke(null, null);
        }

        private static bool Listed(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        private static TypeBuilder Define(string fullName)
        {
            string assembly = fullName.Substring(0, fullName.IndexOf('.'));
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(assembly), AssemblyBuilderAccess.Run)
                .DefineDynamicModule(assembly);
            return module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        }

        /// <summary>Adds a public static method whose body calls the method of this class named by target.</summary>
        private static void Forward(TypeBuilder type, string name, Type returns, Type[] parameters, string target)
        {
            var il = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, returns, parameters).GetILGenerator();
            for (short i = 0; i < parameters.Length; i++)
                il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, typeof(OtherPlugins).GetMethod(target, BindingFlags.Public | BindingFlags.Static));
            il.Emit(OpCodes.Ret);
        }

        private static void List(string guid, string name) =>
            Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, name, "1.0.0"));

        /// <summary>ImprovedBeltBag's check: the item is spawned and within range of the bag.</summary>
        public static bool EnforceOnServer(BeltBagItem bag, NetworkObjectReference item) =>
            bag != null && item.TryGet(out NetworkObject networkObject) &&
            Vector3.Distance(bag.transform.position, networkObject.transform.position) <= ImprovedBeltBagRange;

        /// <summary>Back Muscles' reduction of an item's extra weight.</summary>
        public static float DecreasePossibleWeight(float weight) =>
            Listed(LategameUpgradesGuid) ? weight * (1f - BackMusclesReduction) : weight;

        /// <summary>Back Muscles' recount: the local player's carry weight from the items in their slots.</summary>
        public static void UpdatePlayerWeight()
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null)
                return;
            float weight = 1f;
            foreach (var item in player.ItemSlots)
                if (item != null && item.itemProperties != null)
                    weight += Mathf.Clamp((float)decreasePossibleWeight.Invoke(null, new object[] { item.itemProperties.weight - 1f }), 0f, 10f);
            player.carryWeight = Mathf.Clamp(weight, 1f, 10f);
        }

        /// <summary>ImprovedBeltBag checks on the server each item a client asks to put in a bag.</summary>
        private static void HookBag()
        {
            var harmony = new Harmony("stubs.improvedbeltbag");
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(BeltBagItem)))
            {
                var parameters = method.GetParameters();
                if (method.Name.EndsWith("ServerRpc") && parameters.Length > 0 && parameters[0].ParameterType == typeof(NetworkObjectReference))
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(OtherPlugins), nameof(BeforeBagServerRpc)));
            }
        }

        private static bool BeforeBagServerRpc(BeltBagItem __instance, object[] __args) =>
            !Listed(ImprovedBeltBagGuid) || !__instance.IsServer || (bool)enforceOnServer.Invoke(null, new[] { __instance, __args[0] });

        /// <summary>Back Muscles recounts after the game fills a slot (a pickup) or empties one.</summary>
        private static void HookWeights()
        {
            var harmony = new Harmony("stubs.backmuscles");
            foreach (var name in new[] { "SwitchToItemSlot", "DiscardHeldObject", "DestroyItemInSlot", "DropAllHeldItems" })
            {
                var method = AccessTools.GetDeclaredMethods(typeof(PlayerControllerB)).FirstOrDefault(m => m.Name == name);
                if (method != null)
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(OtherPlugins), nameof(RecountWeight)));
            }
        }
    }
}
