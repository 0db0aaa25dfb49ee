using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BagOfHolding.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 39 to 45: tapes, loot, the sticky note and the lantern, the debug zone buttons, saves, the Jester and
    // the ship's teleport, and Disable mod progression.
    public sealed class ProgressTests : SessionTest
    {
        private void Set(string name, object value) => Traverse.Create(typeof(Plugin)).Field(name).Property("BoxedValue").SetValue(value);

        private object Pocket => Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();

        // The room (Cell), zone (Home, Pools, Lining, Pocket) of the bag, from 0, at a point; -1 outside any.
        private static int At(string zone, Vector3 at) => (int)AccessTools.Method(PluginType("PocketDimension"), zone + "At").Invoke(null, new object[] { at });

        private void Enter() => Run("switch 1", "hold c 2.5", "wait 1");

        // Three knife cuts, standing at one point of room 0 and looking at another.
        private void CutWall(Vector3 from, Vector3 at)
        {
            var centre = (Vector3)AccessTools.Method(PluginType("PocketDimension"), "CellCenter").Invoke(null, new object[] { 0 });
            from += centre;
            at += centre;
            Run(FormattableString.Invariant($"go {from.x} {from.y} {from.z}"), "switch 2", FormattableString.Invariant($"look {at.x} {at.y} {at.z}"));
            for (int i = 0; i < 3; i++)
                Run("click", "wait 1");
        }

        // Looks at room 0's debug button for a zone (1 lining, 2 pools, 3 home, 4 pocket) from a step before it.
        private void LookAtDebugButton(int zone)
        {
            var buttons = Traverse.Create(Pocket).Field("debugButtons").GetValue<Dictionary<Collider, int>>();
            var at = buttons.First(b => b.Value == zone).Key.bounds.center;
            var feet = Session.Current.Player.transform.position.y;
            Run("switch 1", FormattableString.Invariant($"go {at.x} {feet} {at.z - 1.2f}"), FormattableString.Invariant($"look {at.x} {at.y} {at.z}"));
        }

        // Job 39: a recorder plays its recording when pressed, once: heard, it offers nothing more.
        [Fact]
        public void TapePlaysItsRecordingOnce()
        {
            var session = Start();
            Enter();
            var recorder = GameObject.Find("TapeRecorder").transform.position;
            Run(FormattableString.Invariant($"go {recorder.x} {recorder.y} {recorder.z - 1f}"), "look TapeRecorder");
            Assert.Equal("Play tape : [E]", session.Player.cursorTip.text);
            session.TakeLog();

            Run("tap e");
            Assert.Contains("[Info] A tape's been found: 1 of 9 this save.", session.TakeLog());
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && Vector3.Distance(a.transform.position, recorder) < 0.5f);

            Run("wait 2", "look TapeRecorder");
            Assert.Equal("", session.Player.cursorTip.text);
            Run("tap e", "wait 0.1");
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && Vector3.Distance(a.transform.position, recorder) < 0.5f);
            Assert.DoesNotContain(session.TakeLog(), l => l.Contains("tape"));
        }

        // Job 39: with Disable lore the recorders are taken out of the rooms.
        [Fact]
        public void TapesAreGoneWithDisableLore()
        {
            Start();
            Set("DisableLore", true);
            Enter();
            Assert.Contains(Resources.FindObjectsOfTypeAll<Transform>(), t => t.name == "TapeRecorder");
            Assert.Null(GameObject.Find("TapeRecorder"));
        }

        // Job 40: the host leaves loot in the zones as they are built: a kitchen knife in the fabric home, rubber
        // duckies (a 5% chance a spot, worth 5 to 10) in the linen pools, a few of the lining's props made real;
        // on the network, scrap with a value. The layout seed and the dice are fixed, so the same spots come up.
        [Theory]
        [InlineData(3, "Home", "Kitchen knife")]
        [InlineData(2, "Pools", "Rubber Ducky")]
        [InlineData(1, "Lining", "Zap gun")]
        public void HostLeavesLootInTheZones(int button, string zone, string item)
        {
            Start(beforeStart: folder => ES3.Save("BagOfHolding_ZoneLayout", 12345, Path.Combine(folder, "save")));
            Set("DebugZoneButtons", true);
            Enter();
            LookAtDebugButton(button);
            UnityEngine.Random.InitState(1);
            Run("tap e", "wait 3");
            var loot = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties.itemName == item).ToList();
            Assert.NotEmpty(loot);
            Assert.All(loot, g => Assert.Equal(0, At(zone, g.transform.position)));
            Assert.All(loot, g => Assert.True(g.NetworkObject.IsSpawned && g.itemProperties.isScrap == g.scrapValue > 0));
            if (zone == "Pools")
                Assert.All(loot, g => Assert.InRange(g.scrapValue, 5, 10));
        }

        // Job 41: the host puts the old sticky note in a room once someone is in it.
        [Fact]
        public void StickyNoteLiesInTheUsedRoom()
        {
            Start();
            Func<GrabbableObject[]> notes = () => UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties != null && g.itemProperties.itemName == "Old sticky note").ToArray();
            Assert.Empty(notes());
            Enter();
            var note = Assert.Single(notes());
            Assert.Equal(0, At("Cell", note.transform.position));
            Assert.True(note.NetworkObject.IsSpawned);
        }

        // Job 41: the host puts out an SFF lantern for each player in the pocket; it is lit in hand and on the hip,
        // a click puts it out and another lights it again.
        [Fact]
        public void LanternIsLitInHandAndOnTheHip()
        {
            var session = Start();
            Set("DebugZoneButtons", true);
            Enter();
            LookAtDebugButton(4);
            Run("tap e", "wait 3");
            var lantern = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == "SFF-Apparatus");
            Assert.Equal(0, At("Pocket", lantern.transform.position));
            var glow = Traverse.Create(lantern).Field("glow").GetValue<Light>();

            Run("go BagOfHoldingLantern(Clone)", "look BagOfHoldingLantern(Clone)", "tap e", "wait 1");
            Assert.Equal(lantern, session.Player.currentlyHeldObjectServer);
            Assert.True(glow.enabled);
            Run("switch 2", "wait 0.5");
            Assert.True(lantern.isPocketed);
            Assert.True(glow.enabled);
            Assert.InRange(lantern.transform.position.y - session.Player.transform.position.y, 0.5f, 1f);
            Run("switch 1", "click", "wait 0.5");
            Assert.False(glow.enabled);
            Run("click", "wait 0.5");
            Assert.True(glow.enabled);
        }

        // Job 42: each debug button takes you straight to its zone.
        [Fact]
        public void DebugButtonTakesYouStraightToItsZone()
        {
            var session = Start();
            Set("DebugZoneButtons", true);
            Enter();
            LookAtDebugButton(3);
            Assert.Equal("[Debug] Go to the fabric home : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 3");
            Assert.Equal(0, At("Home", session.Player.transform.position));
            Assert.DoesNotContain("[Debug]", session.Player.cursorTip.text);
            Assert.Contains("[Info] Arrived somewhere new: Fabric home.", session.TakeLog());
        }

        // Job 43: the secret room, its tunnel, the tapes and the layout's seed go with the game's save, come back
        // with it, and are reset when the crew is fired (the commercial heard and the globe found too).
        [Fact]
        public void ProgressIsSavedWithTheGameAndResetWhenFired()
        {
            var session = Start();
            string save = Path.Combine(Folder, "save");
            Run("give Kitchen knife");
            Enter();
            CutWall(new Vector3(1.6f, 0f, -0.95f), new Vector3(2.5f, 1.2f, -0.95f));
            Run("wait 1");
            CutWall(new Vector3(3.8f, 0f, -0.95f), new Vector3(4.8f, 1.2f, -0.95f));
            var recorder = GameObject.Find("TapeRecorder").transform.position;
            Run("switch 1", FormattableString.Invariant($"go {recorder.x} {recorder.y} {recorder.z - 1f}"), "look TapeRecorder", "tap e");
            int seed = ES3.Load("BagOfHolding_ZoneLayout", save, 0);
            Assert.NotEqual(0, seed);
            Run("save");
            Assert.True(ES3.Load("BagOfHolding_SecretRoomOpen", save, false));
            Assert.True(ES3.Load("BagOfHolding_SecretTunnelOpen", save, false));
            Assert.Equal(1 << 1, ES3.Load("BagOfHolding_TapesFound", save, 0));

            session = Start();
            Enter();
            Assert.True(Traverse.Create(Pocket).Field("secretOpen").GetValue<bool[]>()[0]);
            Assert.True(Traverse.Create(Pocket).Field("tunnelOpen").GetValue<bool[]>()[0]);
            Assert.Equal(seed, ES3.Load("BagOfHolding_ZoneLayout", save, 0));

            ES3.Save("BagOfHolding_RocketBeerAdHeard", true, save);
            ES3.Save("BagOfHolding_SnowGlobeFound", true, save);
            Run("fired");
            foreach (var key in new[] { "BagOfHolding_SecretRoomOpen", "BagOfHolding_SecretTunnelOpen", "BagOfHolding_TapesFound", "BagOfHolding_RocketBeerAdHeard", "BagOfHolding_SnowGlobeFound" })
                Assert.False(ES3.KeyExists(key, save), key);
            Assert.NotEqual(seed, ES3.Load("BagOfHolding_ZoneLayout", save, 0));
            Assert.Contains("[Info] The bag's hidden places have a new layout (the crew's been fired).", session.TakeLog());
        }

        // Job 44: the ship's out-of-bounds teleport leaves a player inside a bag where they are.
        [Fact]
        public void ShipTeleportLeavesPlayersInsideABag()
        {
            var session = Start();
            Enter();
            Assert.True(session.Round.inShipPhase);
            Run("wait 1");
            Assert.Equal(0, At("Cell", session.Player.transform.position));
        }

        // Job 44: the Jester, hunting the players inside the facility, ignores one inside a bag there.
        [Fact]
        public void JesterIgnoresPlayersInsideABag()
        {
            var session = Start();
            Run("land", "go 0 -100 0", "spawn Jester", "wait 0.5");
            var jester = UnityEngine.Object.FindObjectOfType<JesterAI>();
            Assert.Equal(session.Player, jester.targetPlayer);

            Run("switch 1", "drop", "look bag", "tap c", "wait 1");
            Assert.Equal(0, At("Cell", session.Player.transform.position));
            Run("wait 0.5");
            Assert.Null(jester.targetPlayer);
            Assert.True(session.Player.isInsideFactory);
        }

        // Job 45: Disable mod progression leaves the secret room but shuts the tunnel and every zone past it.
        [Fact]
        public void DisableModProgressionShutsEveryZoneBeyondTheSecretRoom()
        {
            var session = Start();
            Set("DebugZoneButtons", true);
            Set("DisableProgression", true);
            Run("give Kitchen knife");
            Enter();
            CutWall(new Vector3(1.6f, 0f, -0.95f), new Vector3(2.5f, 1.2f, -0.95f));
            Run("wait 1");
            CutWall(new Vector3(3.8f, 0f, -0.95f), new Vector3(4.8f, 1.2f, -0.95f));
            Assert.True(Traverse.Create(PluginType("SecretSave")).Property("SecretCut").GetValue<bool>());
            Assert.False(Traverse.Create(PluginType("SecretSave")).Property("TunnelCut").GetValue<bool>());

            LookAtDebugButton(4);
            Assert.Equal("[Debug] (progression's off)", session.Player.cursorTip.text);
            Run("tap e", "wait 3");
            Assert.Equal(0, At("Cell", session.Player.transform.position));
        }
    }
}
