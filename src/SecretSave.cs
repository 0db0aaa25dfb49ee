/*
 * Keeps two per-save flags, for the secret room and its tunnel, cached in statics for the save
 * file named in loadedFor. Load re-reads both flags from ES3 whenever the current save file name
 * differs. The Cut methods set flags in memory only; Save writes them when the host saves, through
 * the Harmony postfix, which also saves TapeSave. Reset clears memory and deletes the keys.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding;

// whether the secret room and its tunnel are open, kept per save file (a reset closes them again)
internal static class SecretSave
{
    private const string SecretKey = "BagOfHolding_SecretRoomOpen";
    private const string TunnelKey = "BagOfHolding_SecretTunnelOpen";
    private static string? loadedFor;
    private static bool secret;
    private static bool tunnel;

    private static string? SaveFile =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

    private static void Load()
    {
        string? file = SaveFile;
        // The flags are read once per save file name; switching saves reloads them.
        if (loadedFor == file) return;
        loadedFor = file;
        secret = Read(SecretKey, file);
        tunnel = Read(TunnelKey, file);
    }

    private static bool Read(string key, string? file)
    {
        if (string.IsNullOrEmpty(file)) return false;
        // A missing file name, a missing key or a read error gives false.
        try { return ES3.KeyExists(key, file) && ES3.Load<bool>(key, file, false); }
        catch { return false; }
    }

    public static bool SecretCut { get { Load(); return secret; } }
    public static bool TunnelCut { get { Load(); return tunnel; } }

    public static void CutSecret()
    {
        Load();
        // The message is logged only when the room wasn't already open.
        if (!secret) Plugin.Log.LogInfo("The secret room's been cut open: it stays open in every bag, this save.");
        secret = true;
    }

    public static void CutTunnel()
    {
        Load();
        tunnel = true;
    }

    public static void Save()
    {
        Load();
        string? file = SaveFile;
        if (string.IsNullOrEmpty(file)) return;
        try
        {
            // Only true is written, so a flag is cleared only by Reset deleting its key.
            if (secret) ES3.Save(SecretKey, true, file);
            if (tunnel) ES3.Save(TunnelKey, true, file);
        }
        catch (Exception error) { Plugin.Log.LogWarning($"Couldn't save the secret room being open: {error.Message}"); }
    }

    public static void Reset()
    {
        string? file = SaveFile;
        // Marking the file as loaded stops the next Load from re-reading the keys about to be
        // deleted.
        loadedFor = file;
        secret = tunnel = false;
        if (string.IsNullOrEmpty(file)) return;
        try { ES3.DeleteKey(SecretKey, file); ES3.DeleteKey(TunnelKey, file); } catch { }
    }
}

[HarmonyPatch]
internal static class SecretSavePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    private static void Saved()
    {
        // Clients skip this; only the host writes the save.
        if (GameNetworkManager.Instance == null || !GameNetworkManager.Instance.isHostingGame) return;
        SecretSave.Save();
        TapeSave.Save();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    private static void Reset()
    {
        SecretSave.Reset();
        TapeSave.Reset();
    }
}
