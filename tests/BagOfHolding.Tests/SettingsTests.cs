using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BagOfHolding.Example;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 2 to 4: carry-over of old settings, the LethalConfig menu, host sync. A second player is a
    // child process running the example (Example.dll from this build's output) fed commands on stdin;
    // the player in this process is started by the example's host code as a host or a client.
    public sealed class SettingsTests : SessionTest, IDisposable
    {
        private const string Locked = "The host's settings are used in this lobby.";
        private readonly List<Peer> peers = new List<Peer>();
        private Session networked;

        private string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg");

        private static T Setting<T>(string name) => Traverse.Create(typeof(Plugin)).Field(name).Property("Value").GetValue<T>();

        private static SyncedSettingsView Current => new SyncedSettingsView(Traverse.Create(PluginType("HostSync")).Property("Current").GetValue());

        private static bool Active => Traverse.Create(PluginType("HostSync")).Property("Active").GetValue<bool>();

        // Job 2: values under the old section names move to the new sections, once.
        [Fact]
        public void OldSectionsMoveToTheNewOnesOnce()
        {
            var session = Start(beforeStart: folder => WriteConfig(folder,
                "[5. Controls]", "OpenWheelBinding = <Keyboard>/v", "HoldTime = 0.5",
                "[6. Display]", "WheelScale = 1.5",
                "[5. Belt bag zones]", "Lining only on moons = true",
                "[4. Weight]", "BagWeight = 30"));
            Assert.Equal("<Keyboard>/v", Setting<string>("OpenBinding"));
            Assert.Equal(0.5f, Setting<float>("HoldTime"));
            Assert.Equal(1.5f, Setting<float>("WheelScale"));
            Assert.True(Setting<bool>("LiningOnlyOnMoons"));
            Assert.Equal(30, Setting<int>("BagWeight"));
            string file = File.ReadAllText(ConfigPath);
            Assert.DoesNotContain("[5. Controls]", file);
            Assert.DoesNotContain("[6. Display]", file);
            Assert.DoesNotContain("[5. Belt bag zones]", file);
            Assert.Contains("[7. Controls]", file);
            Assert.Contains("Carried your settings over to the config's new sections.", string.Join("\n", session.TakeLog()));

            // The next start finds nothing left to carry and keeps the moved values.
            var again = Start();
            Assert.DoesNotContain(again.TakeLog(), l => l.Contains("Carried your settings over"));
            Assert.Equal("<Keyboard>/v", Setting<string>("OpenBinding"));
            Assert.Equal(1.5f, Setting<float>("WheelScale"));
        }

        // Job 2's rule: an old "7. Lore" Disable lore = true also disables mod progression; the same
        // switch from "5. Belt bag zones" (already beside Disable mod progression) doesn't.
        [Theory]
        [InlineData("7. Lore", true, true)]
        [InlineData("7. Lore", false, false)]
        [InlineData("5. Belt bag zones", true, false)]
        public void OldLoreSwitchAlsoDisablesProgression(string section, bool lore, bool progressionOff)
        {
            Start(beforeStart: folder => WriteConfig(folder, $"[{section}]", "Disable lore = " + (lore ? "true" : "false")));
            Assert.Equal(lore, Setting<bool>("DisableLore"));
            Assert.Equal(progressionOff, Setting<bool>("DisableProgression"));
        }

        // Job 3: with LethalConfig loaded every setting has an entry; a slider that depends on a
        // toggle is locked until the toggle is saved on.
        [Fact]
        public void MenuHasEverySettingAndLocksDependentSliders()
        {
            Start(new[] { "lethalconfig" });
            string menu = Run("menu");
            Assert.Equal(25, menu.Split('\n').Length);
            Assert.Contains("4. Weight / ContentsWeightReduction = 50 (locked: Turn on CountContentsWeight (and save) to use this.)", menu);
            Assert.Contains("6. Monster / Patchwork facility rarity = 5 (locked: Turn on Patchwork in facilities (and save) to use this.)", menu);

            Assert.StartsWith("ContentsWeightReduction is locked", Run("set ContentsWeightReduction 30"));
            Assert.Equal("CountContentsWeight = true", Run("set CountContentsWeight true"));
            Assert.Equal("ContentsWeightReduction = 30", Run("set ContentsWeightReduction 30"));
            Assert.Equal(30, Setting<int>("ContentsWeightReduction"));

            Assert.Equal("Charge rate = 2", Run("set Charge rate 2"));
            Run("set Portable charger false");
            Assert.StartsWith("Charge rate is locked: Turn on Portable charger", Run("set Charge rate 4"));
            Assert.Equal(2f, Setting<float>("ChargeRate"));
        }

        // Job 3: a joined client can't change the host's settings in the menu; its own (controls,
        // display, debug buttons) stay open.
        [Fact]
        public void JoinedClientsMenuLocksTheHostsSettings()
        {
            var host = Peer.Host(Path.Combine(Folder, "host"));
            peers.Add(host);
            var client = Join(host, false, "lethalconfig");
            var menu = client.Run("menu").Split('\n').Select(l => l.Trim()).ToList();
            var open = menu.Where(l => !l.EndsWith($"(locked: {Locked})")).Select(l => l.Substring(0, l.IndexOf(" = ", StringComparison.Ordinal)));
            Assert.Equal(new[]
            {
                "5. Zones / Debug zone buttons", "7. Controls / OpenWheelBinding", "7. Controls / SelectOnRelease",
                "7. Controls / TapToPutBack", "7. Controls / HoldTime", "7. Controls / CenterCursorOnOpen", "8. Display / WheelScale",
            }, open);
            Assert.Equal($"BagWeight is locked: {Locked}", client.Run("set BagWeight 40"));
            Assert.Equal(16, Setting<int>("BagWeight"));
        }

        // Job 4: a client says hello, takes the host's settings over its own, and takes them again
        // when the host changes them.
        [Fact]
        public void ClientUsesTheHostsSettingsAndTheirChanges()
        {
            var host = Peer.Host(Path.Combine(Folder, "host"));
            peers.Add(host);
            WriteConfig(Folder, "[4. Weight]", "BagWeight = 5", "[3. Storage]", "AllowWeapons = false");
            var client = Join(host, true);
            Pump(client, () => client.TakeLog().Any(l => l.Contains("Using the host's belt bag settings")));
            Assert.Equal(16, Current.BagPounds);
            Assert.True(Current.AllowWeapons);
            Assert.Contains("(17 lb)", client.Run("status"));

            host.Send("set BagWeight 30");
            Pump(client, () => Current.BagPounds == 30);
            Assert.Contains("(30 lb)", client.Run("status"));
            Assert.Equal(5, Setting<int>("BagWeight"));
            host.WaitFor("Player #1 has Bag of Holding.");
        }

        // Job 4: a client whose host doesn't answer in 10 s, or answers with another protocol, turns
        // the bag rules off (vanilla settings, no wheel) and tells the player why.
        [Theory]
        [InlineData(null, "The host doesn't have Bag of Holding, so it's turned off in this lobby. Every player needs it.")]
        [InlineData(12, "The host has a different version of Bag of Holding, so it's turned off. Everyone needs the same version.")]
        public void ClientFallsBackToVanillaWithoutTheHostsAnswer(int? hostProtocol, string tip)
        {
            var host = Peer.Host(Path.Combine(Folder, "host"), "--vanilla");
            peers.Add(host);
            WriteConfig(Folder, "[1. Pocket dimension]", "Pocket dimension = true", "[4. Weight]", "BagWeight = 40");
            var client = Join(host, false);
            if (hostProtocol is int protocol)
            {
                // The host's settings message as it arrives: the protocol first.
                var reader = new FastBufferReader(BitConverter.GetBytes(protocol), Allocator.Temp);
                var sync = UnityEngine.Object.FindObjectOfType(PluginType("HostSync"));
                AccessTools.Method(PluginType("HostSync"), "ReceiveSettings").Invoke(sync, new object[] { NetworkManager.ServerClientId, reader });
                client.Frame();
                Assert.Contains($"Bag of Holding: {tip}", HUDManager.Instance.tips);
            }
            client.Run("wait 9");
            Assert.Equal(hostProtocol == null ? 0 : 1, HUDManager.Instance.tips.Count);
            client.Run("wait 2");
            Assert.Equal(new[] { $"Bag of Holding: {tip}" }, HUDManager.Instance.tips);
            Assert.False(Active);
            Assert.Equal(16, Current.BagPounds);
            Assert.False(Current.PocketDimension);
            Assert.Contains("(17 lb)", client.Run("status"));
            Assert.Equal("", client.Run("put Flashlight") + client.Run("hold c 1"));
            Assert.Contains("Wheel: closed", client.Run("status"));
            Assert.Equal($"Belt Bag: {tip}", HUDManager.Instance.tips.Last());
        }

        // Job 4: the host tips about a client that never confirms the mod, 15 s after it joined, and
        // not about one that does.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HostTipsAboutClientsThatNeverConfirm(bool clientHasTheMod)
        {
            var host = Begin(new SessionOptions { HostPort = 0 });
            var client = new Peer(Path.Combine(Folder, "client"), "--join", host.Network.Port.ToString(CultureInfo.InvariantCulture), clientHasTheMod ? null : "--vanilla");
            peers.Add(client);
            client.KeepRunning();
            var log = new List<string>();
            Pump(host, () =>
            {
                log.AddRange(host.TakeLog());
                return host.Network.ConnectedClientsIds.Count == 2 && (!clientHasTheMod || log.Any(l => l.Contains("Player #1 has Bag of Holding.")));
            });
            host.Run("wait 14.5");
            Assert.Empty(HUDManager.Instance.tips);
            host.Run("wait 1");
            string warning = "Bag of Holding: Player #1 doesn't have Bag of Holding 1.2.1. Every player needs it for belt bags to work correctly.";
            Assert.Equal(clientHasTheMod ? new string[0] : new[] { warning }, HUDManager.Instance.tips);
        }

        private static void WriteConfig(string folder, params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg"), lines);
        }

        private Session Begin(SessionOptions options)
        {
            Directory.CreateDirectory(Folder);
            options.Folder = Folder;
            options.SaveFile = Path.Combine(Folder, "save");
            return networked = Session.Start(options);
        }

        private Session Join(Peer host, bool realTime, params string[] with) =>
            Begin(new SessionOptions { JoinPort = host.Port, RealTime = realTime, With = with });

        // Runs this process's frames until done (20 s at most), while the other process runs its own.
        private static void Pump(Session session, Func<bool> done)
        {
            for (var until = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(15))
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for the other player.");
                session.Frame();
            }
        }

        public new void Dispose()
        {
            foreach (var peer in peers)
                peer.Dispose();
            networked?.Dispose();
            base.Dispose();
        }

        // HostSync's current settings, read by name.
        private readonly struct SyncedSettingsView
        {
            private readonly object value;
            public SyncedSettingsView(object value) => this.value = value;
            public int BagPounds => Traverse.Create(value).Field("BagPounds").GetValue<int>();
            public bool AllowWeapons => Traverse.Create(value).Field("AllowWeapons").GetValue<bool>();
            public bool PocketDimension => Traverse.Create(value).Field("PocketDimension").GetValue<bool>();
        }
    }
}
