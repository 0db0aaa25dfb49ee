using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BagOfHolding.Tests
{
    public sealed class LoadingTests : SessionTest
    {
        // Job 1: the loader adds Plugin; its settings (25 in Plugin.Awake) are written to its config file, the patches
        // are applied, the six components are created and the load is logged.
        [Fact]
        public void LoadBindsSettingsAppliesPatchesAndAddsComponents()
        {
            var session = Start();
            var lines = File.ReadAllLines(Path.Combine(Folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg"));
            Assert.Equal(25, lines.Count(l => l.Contains(" = ") && !l.TrimStart().StartsWith("#")));
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).ToList();
            Assert.Contains(patched, m => m.DeclaringType == typeof(BeltBagItem) && m.Name == "PutObjectInBagLocalClient");
            Assert.Contains(patched, m => m.DeclaringType == typeof(StormyWeather) && m.Name == "Update");
            foreach (var name in new[] { "WheelController", "BagHands", "HostSync", "BagWeights", "BagCharger", "PocketDimension" })
                Assert.NotNull(UnityEngine.Object.FindObjectOfType(PluginType(name)));
            Assert.Contains(session.TakeLog(), l => l.Contains("Bag of Holding 1.2.1 loaded."));
        }
    }
}
