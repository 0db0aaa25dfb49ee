using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BagOfHolding.Example;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 17 to 24: into a bag's room and out again, the rooms table, what others see, and the
    // room's chair, generator and lights, radio and fridge.
    public sealed class PocketRoomTests : SessionTest
    {
        private static Traverse Pocket => Traverse.Create(Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue());

        private static bool Inside => Pocket.Field("visit").GetValue() != null;

        private static int CellOf(Vector3 at) => Traverse.Create(PluginType("PocketDimension")).Method("CellAt", at).GetValue<int>();

        private static void Set<T>(string setting, T value) =>
            Traverse.Create(typeof(Plugin)).Field(setting).GetValue<ConfigEntry<T>>().Value = value;

        private static string Point(string command, Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", command, p.x, p.y, p.z);

        // Steps up to a point of the room, from its middle, and looks at it.
        private static string[] Face(Vector3 at)
        {
            var room = GameObject.Find("BagRoom0").transform.position;
            var stand = new Vector3(at.x, room.y, at.z) + new Vector3(room.x - at.x, 0f, room.z - at.z).normalized * 1.2f;
            return new[] { Point("go", stand), Point("look", at) };
        }

        private static string[] Face(string part) =>
            Face(GameObject.Find("BagRoom0").transform.Find(part).GetComponentInChildren<Collider>().bounds.center);

        private static T Of<T>(string field, int cell) => (T)Pocket.Field(field).GetValue<IDictionary>()[cell];

        private static Light Lamp => Traverse.Create(Of<object>("lamps", 0)).Field("Light").GetValue<Light>();

        // The game's way to pick the mini apparatus up in the room, then plug it into the generator.
        private void PowerUp()
        {
            var apparatus = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.itemName == "Mini apparatus");
            Run(Face(apparatus.transform.position));
            Run("tap e", "wait 1");
            Run(Face("Generator/Body/Body"));
            Run("tap e", "wait 4");
        }

        // Jobs 17 and 18: a bag on the floor is entered with the open key; the zipper lets you out where you were.
        [Fact]
        public void FloorBagIsEnteredWithTheKeyAndLeftThroughTheZipper()
        {
            var session = Start();
            Run("switch 1", "drop", "look bag");
            Vector3 before = session.Player.transform.position;
            Assert.Contains("Enter bag : [C]", session.Player.cursorTip.text);

            Run("tap c", "wait 2");
            Assert.True(Inside);
            Assert.Equal(0, CellOf(session.Player.transform.position));
            Assert.Equal(Vector3.one, session.Player.transform.localScale);
            Assert.Contains("Inside the belt bag: Hold C or use the zipper to climb back out.", Run("status"));

            Run(Face("Zipper"));
            Run("tap e", "wait 2");
            Assert.False(Inside);
            Assert.Equal(before, session.Player.transform.position);
            Assert.Equal(Vector3.one, session.Player.transform.localScale);
        }

        // Jobs 17 and 18: holding the open key 2 s with the bag in hand goes in; holding it again comes out; a shorter hold does nothing.
        [Fact]
        public void HoldingTheOpenKeyTwoSecondsGoesInAndComesOut()
        {
            var session = Start();
            Run("switch 1", "hold c 1.5", "wait 1");
            Assert.False(Inside);
            Assert.Same(session.Bag, session.Player.currentlyHeldObjectServer);

            Run("hold c 2.2", "wait 2");
            Assert.True(Inside);
            Assert.False(session.Bag.isHeld);

            Run("hold c 1.5", "wait 1");
            Assert.True(Inside);
            Run("hold c 2.2", "wait 2");
            Assert.False(Inside);
            Assert.True(CellOf(session.Player.transform.position) < 0);
        }

        // Job 18: forced out when the setting goes off, the ship leaves or the bag is gone.
        [Theory]
        [InlineData("setting")]
        [InlineData("ship")]
        [InlineData("bag")]
        public void ForcedOut(string cause)
        {
            var session = Start();
            Run("land", "switch 1", "drop", "look bag");
            Vector3 entry = session.Player.transform.position;
            Run("tap c", "wait 2");
            Assert.True(Inside);

            if (cause == "setting")
                Set("PocketDimension", false);
            else if (cause == "ship")
                Run("leave");
            else
                UnityEngine.Object.Destroy(session.Bag.gameObject);
            Run("wait 1");

            Assert.False(Inside);
            Assert.True(CellOf(session.Player.transform.position) < 0);
            if (cause != "ship")
                Assert.Equal(entry, session.Player.transform.position);
        }

        // Job 18: out behind whoever picked the bag up meanwhile, or beside the bag where it now lies.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeavingLandsBehindTheHolderOrAtTheMovedBag(bool pickedUp)
        {
            var session = Start();
            Run("switch 1", "drop", "look bag", "tap c", "wait 2");
            Assert.True(Inside);

            var other = session.Round.allPlayerScripts[1];
            other.TeleportPlayer(new Vector3(4f, 0f, 3f));
            other.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            if (pickedUp)
                session.Wear(other, session.Bag);
            else
            {
                // Where the game's fall puts a moved bag.
                var bag = session.Bag;
                bag.startFallingPosition = bag.targetFloorPosition = bag.transform.parent.InverseTransformPoint(new Vector3(-3f, 0f, 5f));
            }
            Run("hold c 2.2", "wait 2");

            Assert.False(Inside);
            Vector3 expected = pickedUp ? new Vector3(4f - 0.6f, 0f, 3f) : new Vector3(-3f, 0.2f, 5f);
            Assert.True(Vector3.Distance(expected, session.Player.transform.position) < 0.01f, session.Player.transform.position.ToString());
        }

        // Job 19: each bag gets its own room; a room left alone 10 s is freed, and its state comes back with the bag.
        [Fact]
        public void RoomsAreHandedOutPerBagAndFreedAfterTenIdleSecondsKeepingTheirState()
        {
            var session = Start();
            Run("switch 1", "drop", "look bag", "tap c", "wait 2");
            PowerUp();
            Run(Face("Radio/Case"));
            Run("tap e");
            var slotUsed = Pocket.Field("slotUsed").GetValue<bool[]>();
            var radioOff = Pocket.Field("radioOff").GetValue<bool[]>();
            Assert.True(slotUsed[0] && radioOff[0]);
            Run("hold c 2.2", "wait 2");
            Assert.False(Inside);

            // A second bag, entered while the first still holds its room, gets the next one.
            var second = (BeltBagItem)session.Spawn(session.Items["Belt bag"], session.Player.transform.position + session.Player.transform.forward);
            Run(Point("look", second.transform.position), "tap c", "wait 2");
            Assert.True(Inside);
            Assert.Equal(1, CellOf(session.Player.transform.position));
            Run("hold c 2.2", "wait 2");

            Run("wait 11");
            Assert.False(slotUsed[0]);
            Assert.False(slotUsed[1]);
            Assert.Contains(session.Bag.NetworkObjectId, Pocket.Field("savedRooms").GetValue<IDictionary>().Keys.Cast<ulong>());

            Run(Point("look", session.Bag.transform.position), "tap c", "wait 2");
            Assert.True(Inside);
            int cell = CellOf(session.Player.transform.position);
            Assert.True(slotUsed[cell] && radioOff[cell]);
        }

        // Jobs 17 and 20: a second player joins from an example process of its own. The host climbs into the bag that
        // player wears and out again behind them; then that player climbs into their bag and out again, and the host
        // sees them shrink, move into the room and grow there, then come back out (pocket messages).
        [Fact]
        public void OthersSeeAPlayerShrinkMoveIntoTheRoomAndGrow()
        {
            Directory.CreateDirectory(Folder);
            var host = Session.Start(new SessionOptions { Folder = Folder, SaveFile = Path.Combine(Folder, "save"), RealTime = true });
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Directory.CreateDirectory(Path.Combine(Folder, "client")).FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--join", host.Network.Port.ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(arg);
            using var client = Process.Start(start);
            client.OutputDataReceived += (sender, line) => { };
            client.BeginOutputReadLine();
            try
            {
                var other = host.Round.allPlayerScripts[1];
                Assert.True(host.Until(() => other.isPlayerControlled, 60f));
                Vector3 outside = other.transform.position;
                var theirs = other.ItemSlots.OfType<BeltBagItem>().Single();
                host.Run(Point("look", outside + Vector3.up));
                Assert.Contains("Climb into Player #1's bag : [C]", host.Player.cursorTip.text);
                host.Run("tap c");
                Assert.True(host.Until(() => Inside, 5f));
                Assert.Same(theirs, Pocket.Field("visit").Field("Bag").GetValue());
                host.Run("hold c 2.2");
                Assert.True(host.Until(() => !Inside, 5f));
                Assert.True(Vector3.Distance(outside - other.transform.forward * 0.6f, host.Player.transform.position) < 0.01f);

                client.StandardInput.WriteLine("wait 2");
                client.StandardInput.WriteLine("switch 1");
                client.StandardInput.WriteLine("hold c 2.2");
                client.StandardInput.WriteLine("wait 3");
                client.StandardInput.Flush();
                float smallest = 1f;
                Assert.True(host.Until(() =>
                {
                    smallest = Mathf.Min(smallest, other.transform.localScale.x);
                    return CellOf(other.transform.position) >= 0 && other.transform.localScale == Vector3.one;
                }, 20f));
                Assert.True(smallest < 0.5f, $"smallest {smallest}");

                client.StandardInput.WriteLine("hold c 2.2");
                client.StandardInput.WriteLine("wait 3");
                client.StandardInput.Flush();
                Assert.True(host.Until(() => CellOf(other.transform.position) < 0 && other.transform.localScale == Vector3.one, 20f));
                Assert.True(Vector3.Distance(outside, other.transform.position) < 1f);
            }
            finally
            {
                client.StandardInput.Close();
                if (!client.WaitForExit(10000))
                    client.Kill();
                host.Dispose();
            }
        }

        // Job 21: sitting in the chair heals at the host's ChairHealRate; Interact stands up.
        [Fact]
        public void ChairHealsAtTheHostsRateUntilInteractStandsYouUp()
        {
            var session = Start();
            Set("ChairHealRate", 3f);
            Run("switch 1", "hold c 2.2", "wait 2");
            session.Player.health = 50;
            Run(Face("Chair/Cushion"));
            Assert.Equal("Sit down : [E]", session.Player.cursorTip.text);

            Run("tap e", "wait 5");
            Assert.True(Pocket.Property("Seated").GetValue<bool>());
            Assert.InRange(session.Player.health, 64, 66);

            Run("tap e", "wait 2");
            Assert.False(Pocket.Property("Seated").GetValue<bool>());
            Assert.False(session.Player.inSpecialInteractAnimation);
            Assert.DoesNotContain("Stand up", session.Player.cursorTip.text);
            Assert.InRange(session.Player.health, 64, 66);
        }

        // Job 22: the room starts dark and its switch does nothing; the mini apparatus in the generator brings the light on, then the switch works.
        [Fact]
        public void GeneratorPowersTheRoomAndOnlyThenTheLightSwitchWorks()
        {
            var session = Start();
            Run("switch 1", "hold c 2.2", "wait 2");
            Run(Face("LightSwitch"));
            Assert.Equal("No power.", session.Player.cursorTip.text);
            Run("tap e", "wait 1");
            Assert.False(Lamp.enabled);
            Assert.False(Pocket.Field("lampOff").GetValue<bool[]>()[0]);

            PowerUp();
            Assert.True(Pocket.Field("roomPowered").GetValue<bool>());
            Assert.Null(session.Player.currentlyHeldObjectServer);
            Assert.Contains("[Info] The bag's generator's been plugged in: the rooms have power.", session.TakeLog());
            Assert.True(Lamp.enabled);

            Run(Face("LightSwitch"));
            Run("tap e", "wait 1");
            Assert.False(Lamp.enabled);
            Run("tap e", "wait 1");
            Assert.True(Lamp.enabled);
        }

        // Job 23: with power the radio plays; R steps to the next station; Interact turns it off.
        [Fact]
        public void RadioPlaysWithPowerStepsStationsAndTurnsOff()
        {
            var session = Start();
            Run("switch 1", "hold c 2.2", "wait 2");
            var radio = Of<AudioSource>("radios", 0);
            Assert.False(radio.isPlaying);

            PowerUp();
            Run(Face("Radio/Case"));
            Assert.True(radio.isPlaying);
            var station = Pocket.Field("radioStation").GetValue<byte[]>();
            int stations = Pocket.Field("Stations").GetValue<Array>().Length;
            int was = station[0];

            Run("tap r", "wait 1");
            Assert.Equal((was + 1) % stations, station[0]);
            Assert.True(radio.isPlaying);

            Run("tap e", "wait 1");
            Assert.True(Pocket.Field("radioOff").GetValue<bool[]>()[0]);
            Assert.False(radio.isPlaying);
        }

        // Job 24: the host hands out two beers a player a day from the fridge, two more the next day; the first plays the
        // commercial, once a save.
        [Fact]
        public void FridgeHandsOutTwoBeersADayAndTheCommercialOnceASave()
        {
            var session = Start();
            var fridge = EnterPoweredAndFaceFridge();
            Assert.Equal("Grab a drink : [E]", session.Player.cursorTip.text);

            Run("tap e", "wait 1");
            Assert.Equal("Rocket beer", session.Player.currentlyHeldObjectServer?.itemProperties.itemName);
            Assert.Contains("[Info] Rocket Beer's commercial is playing (once a save).", session.TakeLog());
            Assert.NotNull(GameObject.Find("RocketBeerCommercial"));
            Assert.True(Traverse.Create(PluginType("RocketBeerAdSave")).Method("Heard").GetValue<bool>());

            Run("drop", "tap e", "wait 1");
            Assert.Equal("Rocket beer", session.Player.currentlyHeldObjectServer?.itemProperties.itemName);
            Run("drop", "tap e", "wait 1");
            Assert.Null(session.Player.currentlyHeldObjectServer);
            Assert.Equal("That's enough for today", session.Player.cursorTip.text);

            Run("next day", "tap e", "wait 1");
            Assert.Equal("Rocket beer", session.Player.currentlyHeldObjectServer?.itemProperties.itemName);
        }

        // Job 24: under Disable lore the fridge plays the jingle, never the commercial.
        [Fact]
        public void UnderDisableLoreTheFridgePlaysTheJingle()
        {
            var session = Start();
            Set("DisableLore", true);
            EnterPoweredAndFaceFridge();
            Run("tap e", "wait 1");
            Assert.Equal("Rocket beer", session.Player.currentlyHeldObjectServer?.itemProperties.itemName);
            Assert.NotNull(GameObject.Find("RocketBeerJingle"));
            Assert.Null(GameObject.Find("RocketBeerCommercial"));
            Assert.False(Traverse.Create(PluginType("RocketBeerAdSave")).Method("Heard").GetValue<bool>());
        }

        // The fridge stands in the secret room: opened from the start here.
        private Collider EnterPoweredAndFaceFridge()
        {
            Set("SecretRoomStartsOpen", true);
            Run("switch 1", "hold c 2.2", "wait 2");
            PowerUp();
            var fridge = Traverse.Create(Of<object>("fridges", 0)).Field("Colliders").GetValue<List<Collider>>()[0];
            Run(Face(fridge.bounds.center));
            return fridge;
        }
    }
}
