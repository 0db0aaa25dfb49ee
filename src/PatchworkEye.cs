/*
 * Defines a scrap item built entirely in code. Register makes an inactive, persistent holder with
 * a prefab carrying a NetworkObject, a collider, an AudioSource and this component, then adds it
 * to the network manager. AddToItems clones another item's settings into the eye's and adds them
 * to the round's item list. It needs Register to have succeeded first; the Harmony postfixes on
 * GameNetworkManager.Start and StartOfRound.Awake call them. PatchworkEyeSave keeps, for each save
 * file and zone, whether an eye was given, and writes it when the host saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

internal sealed class PatchworkEyeItem : GrabbableObject
{
    /// <summary>
    /// A fixed GlobalObjectIdHash means every game running this code registers the prefab under the
    /// same id.
    /// </summary>
    private const uint PrefabHash = 0xB0A5E7E5;
    private const int EyeItemId = 0xB0A5E7;

    internal const string EyeName = "Patchwork's eye";
    internal const int MinValue = 120;
    internal const int MaxValue = 160;
    internal const float Radius = 0.07f;

    internal static GameObject? Prefab;
    internal static Item? Properties;

    private bool built;

    internal static void Register()
    {
        NetworkManager? networkManager = NetworkManager.Singleton;
        // Returns once a prefab exists. After a failed registration Prefab stays null, so a later
        // call tries again.
        if (Prefab != null || networkManager == null) return;

        GameObject holder = new("BagOfHoldingPatchworkEyePrefab");
        holder.hideFlags = HideFlags.HideAndDontSave;
        // The holder is inactive, so the prefab beneath it stays an idle template. HideAndDontSave
        // keeps it out of the scene hierarchy and out of saves.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        GameObject prefab = new("BagOfHoldingPatchworkEye");
        prefab.transform.SetParent(holder.transform, false);
        int layer = LayerMask.NameToLayer("Props");
        // Falls back to layer 6 when no "Props" layer is found.
        prefab.layer = layer >= 0 ? layer : 6;
        prefab.tag = "PhysicsProp";

        NetworkObject network = prefab.AddComponent<NetworkObject>();
        // The hash field is set through reflection rather than through a public member.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", HarmonyLib.AccessTools.all).SetValue(network, PrefabHash);

        BoxCollider box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.02f, 0f);
        box.size = new Vector3(0.182f, 0.04f, 0.182f);

        prefab.AddComponent<AudioSource>();
        prefab.AddComponent<PatchworkEyeItem>().grabbable = true;

        try
        {
            networkManager.AddNetworkPrefab(prefab);
            Prefab = prefab;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Couldn't register Patchwork's eye: {error.Message}");
            // Destroying the holder takes the prefab with it.
            UnityEngine.Object.Destroy(holder);
        }
    }

    // Cloned off a coffee mug; any one-handed scrap does when it isn't there.
    internal static void AddToItems(StartOfRound round)
    {
        if (round == null || round.allItemsList == null || Prefab == null) return;
        List<Item>? items = round.allItemsList.itemsList;
        if (items == null) return;

        if (Properties == null)
        {
            // Prefers the coffee mug; otherwise it takes the first one-handed scrap item that has
            // a prefab.
            Item source = items.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.itemName == "Coffee mug")
                          ?? items.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.isScrap && !i.twoHanded);
            // With no usable source, Properties stays null and the next call tries again.
            if (source == null) return;
            // any loose piece of scrap's icon will do, or the list shows us without one
            Sprite? icon = items.FirstOrDefault(i => i != null && i.isScrap && i.itemIcon != null)?.itemIcon;

            // Instantiating the ScriptableObject gives a separate copy, so the source item's
            // settings are left as they were.
            Item item = UnityEngine.Object.Instantiate(source);
            item.name = "BagOfHoldingPatchworkEye";
            item.itemName = EyeName;
            item.itemId = EyeItemId;
            item.spawnPrefab = Prefab;
            item.isScrap = true;
            item.minValue = MinValue;
            item.maxValue = MaxValue;
            item.creditsWorth = 0;
            item.weight = 1.02f;
            item.requiresBattery = false;
            item.isConductiveMetal = false;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.saveItemVariable = false;
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.restingRotation = Vector3.zero;
            item.verticalOffset = 0.005f;
            item.toolTips = Array.Empty<string>();
            if (icon != null) item.itemIcon = icon;
            // kept out of the normal scrap spawning
            item.spawnPositionTypes = new List<ItemGroup>();

            Properties = item;
            // The template carries the settings, so spawned eyes receive them.
            Prefab.GetComponent<PatchworkEyeItem>().itemProperties = item;
            // Passes the source prefab's AudioSource and the eye's to BeerItem.CopyAudio.
            BeerItem.CopyAudio(source.spawnPrefab.GetComponent<AudioSource>(), Prefab.GetComponent<AudioSource>());
        }

        // The Contains check stops repeated round setups from adding the eye twice.
        if (!items.Contains(Properties)) items.Add(Properties);
    }

    public override void Start()
    {
        if (itemProperties == null && Properties != null) itemProperties = Properties;
        if (itemProperties == null)
        {
            Plugin.Log.LogWarning("Patchwork's eye has no item settings; removing it.");
            // Only the server despawns; clients just return.
            if (IsServer) NetworkObject.Despawn(true);
            return;
        }
        // Runs before base.Start so that mainObjectRenderer is already set.
        BuildLooks();
        base.Start();
    }

    // its model comes from the pocket dimension, so the looks wait until that exists
    private void BuildLooks()
    {
        // built is set only once the pocket dimension is found. Within this file, Start is the
        // only caller.
        if (built || PocketDimension.Instance == null) return;
        built = true;

        GameObject model = PocketDimension.Instance.MakePatchworkEyeModel(gameObject, gameObject.layer);
        mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

        int layer = LayerMask.NameToLayer("ScanNode");
        // Falls back to layer 22 when no "ScanNode" layer is found.
        GameObject scanner = new("ScanNode") { layer = layer >= 0 ? layer : 22 };
        scanner.transform.SetParent(transform, false);
        scanner.transform.localPosition = new Vector3(0f, 0.02f, 0f);
        BoxCollider collider = scanner.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = UnityEngine.Vector3.one * 0.1f;
        ScanNodeProperties node = scanner.AddComponent<ScanNodeProperties>();
        node.headerText = EyeName;
        // The value text uses scrapValue as it stands at the moment the looks are built.
        node.subText = $"Value: ${scrapValue}";
        node.nodeType = 2;
        node.minRange = 1;
        node.maxRange = 13;
        node.requiresLineOfSight = true;
        node.creatureScanID = -1;
    }

    // While held, it's tilted toward its holder's view.
    public override void LateUpdate()
    {
        base.LateUpdate();
        PlayerControllerB? holder = playerHeldBy;
        if (parentObject == null || holder == null || isPocketed || !isHeld) return;
        // The local player's camera gives the true view; for other holders their body transform
        // stands in.
        Transform look = holder == WheelController.LocalPlayer && holder.gameplayCamera != null ? holder.gameplayCamera.transform : holder.transform;
        // This is the view's up vector turned 55 degrees about its right axis.
        Vector3 toward = Quaternion.AngleAxis(-55f, look.right) * look.up;
        // Applies the smallest rotation that brings the item's current up onto that direction,
        // keeping its twist about that axis.
        transform.rotation = Quaternion.FromToRotation(transform.up, toward) * transform.rotation;
    }
}

// Per save and per zone: whether an eye was given.
internal static class PatchworkEyeSave
{
    /// <summary>
    /// Zones 1 and 2 have their own keys, and every other zone shares the default key.
    /// </summary>
    private static string Key(int zone) => zone switch
    {
        1 => "BagOfHolding_GiantPatchworkEyeGiven",
        2 => "BagOfHolding_FacilityPatchworkEyeGiven",
        _ => "BagOfHolding_PatchworkEyeGiven",
    };

    private static readonly HashSet<string> givenNow = new();

    private static string? File => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

    public static bool Given(int zone)
    {
        string? file = File;
        if (string.IsNullOrEmpty(file)) return false;
        // An eye given this session counts even before it is saved.
        if (givenNow.Contains(file + "|" + zone)) return true;
        // A missing key or a read error counts as not given.
        try { return ES3.KeyExists(Key(zone), file) && ES3.Load<bool>(Key(zone), file, false); }
        catch { return false; }
    }

    public static void Give(int zone)
    {
        string? file = File;
        if (!string.IsNullOrEmpty(file)) givenNow.Add(file + "|" + zone);
    }

    public static void Save()
    {
        string? file = File;
        if (string.IsNullOrEmpty(file)) return;
        for (int zone = 0; zone <= 2; zone++)
        {
            // Only zones 0 to 2 are checked, and only true is ever written.
            if (!givenNow.Contains(file + "|" + zone)) continue;
            try { ES3.Save(Key(zone), true, file); }
            catch (Exception error) { Plugin.Log.LogWarning($"Couldn't save that Patchwork's eye was left: {error.Message}"); }
        }
    }

    public static void Reset()
    {
        string? file = File;
        if (string.IsNullOrEmpty(file)) return;
        for (int zone = 0; zone <= 2; zone++)
        {
            givenNow.Remove(file + "|" + zone);
            // Deletion errors are ignored.
            try { ES3.DeleteKey(Key(zone), file); } catch { }
        }
    }
}

internal static class PatchworkEyePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    private static void RegisterPrefab()
    {
        PatchworkEyeItem.Register();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    private static void AddToItems(StartOfRound __instance)
    {
        PatchworkEyeItem.AddToItems(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    private static void Saved()
    {
        // Only the hosting game writes.
        if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame) PatchworkEyeSave.Save();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    private static void Reset()
    {
        PatchworkEyeSave.Reset();
    }
}
