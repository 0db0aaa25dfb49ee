/*
 * Keeps a layout seed per save file through ES3, loading it on first read and again whenever the
 * current save name changes. Zero means no seed: when the seed is missing, unreadable or zero, a
 * new non-zero seed is rolled and saved. When the host's saved game values are reset, a new seed
 * is rolled for the current save.
 */
using System;
using HarmonyLib;

namespace BagOfHolding;

/// <summary>Keeps a seed per save file for the layout of the bag's hidden places.</summary>
internal static class LayoutSave
{
    private const string Key = "BagOfHolding_ZoneLayout";
    /// <summary>
    /// The save name that the cached seed belongs to. When it differs from the current save, the
    /// seed is loaded again.
    /// </summary>
    private static string? loadedFor;
    private static int seed;

    private static string? SaveFile
    {
        get
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        }
    }

    public static int Seed
    {
        get
        {
            var saveFile = SaveFile;
            if (loadedFor != saveFile)
            {
                loadedFor = saveFile;
                seed = 0;
                if (!string.IsNullOrEmpty(saveFile))
                {
                    try
                    {
                        if (ES3.KeyExists(Key, saveFile))
                        {
                            seed = ES3.Load<int>(Key, saveFile, 0);
                        }
                    }
                    catch
                    {
                        seed = 0;
                    }

                    // A missing key, a failed load and a stored 0 all end here and get a new seed.
                    if (seed == 0)
                    {
                        Roll(saveFile!, "a new save");
                    }
                }
            }

            return seed;
        }
    }

    private static void Roll(string path, string why)
    {
        // Rolls again on 0, since 0 means no seed. Random.Next never returns a negative number.
        do
        {
            seed = new Random().Next();
        }
        while (seed == 0);

        // If saving fails, the seed is still used in memory.
        try
        {
            ES3.Save<int>(Key, seed, path);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't save the bag's layout: {e.Message}");
        }

        Plugin.Log.LogInfo($"The bag's hidden places have a new layout ({why}).");
    }

    public static void Reset()
    {
        // Only the host rolls a new seed.
        if (GameNetworkManager.Instance == null || !GameNetworkManager.Instance.isHostingGame)
        {
            return;
        }

        var saveFile = SaveFile;
        // Setting loadedFor stops the Seed getter from loading the old stored value back in.
        loadedFor = saveFile;
        if (string.IsNullOrEmpty(saveFile))
        {
            seed = 0;
            return;
        }

        Roll(saveFile!, "the crew's been fired");
    }
}

internal static class LayoutSavePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    private static void Reset() => LayoutSave.Reset();
}
