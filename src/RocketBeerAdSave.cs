using HarmonyLib;

namespace BagOfHolding
{
    // Whether this save's heard Rocket Beer's commercial yet: once, no matter how often
    // you drink. Kept with the save.
    internal static class RocketBeerAdSave
    {
        private const string Key = "BagOfHolding_RocketBeerAdHeard";

        /// <summary>
        /// Cached per save name, so switching saves makes Heard read the file again.
        /// </summary>
        private static string heardIn; // the save it's been confirmed for this session

        private static string SaveFile =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

        public static bool Heard()
        {
            string file = SaveFile;
            if (string.IsNullOrEmpty(file)) return false;
            if (heardIn == file) return true;
            // A missing key, or a read that throws, counts as not heard.
            try { return ES3.KeyExists(Key, file) && ES3.Load(Key, file, false); }
            catch { return false; }
        }

        /// <summary>
        /// This only marks it in memory. It reaches the file on the host's next save.
        /// </summary>
        public static void Hear() { heardIn = SaveFile; }

        public static void Save()
        {
            string file = SaveFile;
            // Only a save already marked as heard is written. Nothing ever writes false.
            if (string.IsNullOrEmpty(file) || heardIn != file) return;
            try { ES3.Save(Key, true, file); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't save that Rocket Beer's commercial has played: " + e.Message); }
        }

        // A new file starts empty, and anything this session heard belongs to the old one
        public static void Reset()
        {
            string file = SaveFile;
            if (heardIn == file) heardIn = null;   // only if what's loaded is the file being deleted
            if (string.IsNullOrEmpty(file)) return;
            try { ES3.DeleteKey(Key, file); }
            catch { }
        }
    }

    internal static class RocketBeerAdPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
        private static void Saved()
        {
            // Only the host writes the flag, right after the game has saved its own values.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame)
                RocketBeerAdSave.Save();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        private static void Reset() => RocketBeerAdSave.Reset();
    }
}
