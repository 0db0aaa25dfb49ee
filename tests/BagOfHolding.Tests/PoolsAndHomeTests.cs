using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BagOfHolding.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 36 and 37: the linen pools (wading, the zip door) and the fabric home (the front door, the dark,
    // the wardrobe, the doorway back).
    public sealed class PoolsAndHomeTests : SessionTest
    {
        private object Pocket => Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();

        private static int At(string zone, Vector3 at) => (int)AccessTools.Method(PluginType("PocketDimension"), zone + "At").Invoke(null, new object[] { at });

        // Into the bag's room, then through room 0's debug button for a zone (2 pools, 3 home).
        private Session ToZone(int zone)
        {
            var session = Start(beforeStart: folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg"), "[5. Zones]\nDebug zone buttons = true\n");
            });
            Run("switch 1", "hold c 2.5", "wait 1");
            var buttons = Traverse.Create(Pocket).Field("debugButtons").GetValue<Dictionary<Collider, int>>();
            var at = buttons.First(b => b.Value == zone).Key.bounds.center;
            var feet = session.Player.transform.position.y;
            Run(FormattableString.Invariant($"go {at.x} {feet} {at.z - 1.2f}"), FormattableString.Invariant($"look {at.x} {at.y} {at.z}"), "tap e", "wait 3");
            return session;
        }

        private void GoLook(Vector3 from, Vector3 at) =>
            Run(FormattableString.Invariant($"go {from.x} {from.y} {from.z}"), FormattableString.Invariant($"look {at.x} {at.y} {at.z}"));

        // Looks at the home's front door from a step before it and opens it.
        private void OpenFrontDoor(Session session, Traverse home)
        {
            var door = home.Field("FrontDoor").GetValue<List<Collider>>()[0].bounds.center;
            var feet = session.Player.transform.position.y;
            var way = new Vector3(door.x, feet, door.z) - session.Player.transform.position;
            GoLook(new Vector3(door.x, feet, door.z) - way.normalized * 1.2f, door);
            Assert.Equal("Open the front door : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 1");
        }

        // Looks at the home's first wardrobe from a step before its doors.
        private void LookAtWardrobe(Traverse home)
        {
            var wardrobe = Traverse.Create(home.Field("Wardrobes").GetValue<IList>()[0]);
            var front = wardrobe.Field("Colliders").GetValue<List<Collider>>()[0].bounds.center;
            GoLook(wardrobe.Field("Root").GetValue<Transform>().TransformPoint(new Vector3(0f, 0.02f, 1.3f)), front);
        }

        // Job 36: the debug button leads into the linen pools; stepping down into a pool splashes, and the zip
        // door in the far wall unzips.
        [Fact]
        public void PoolsSplashWhenSteppedIntoAndTheirZipDoorUnzips()
        {
            var session = ToZone(2);
            Assert.Equal(0, At("Pools", session.Player.transform.position));
            var pools = ((IDictionary)Traverse.Create(Pocket).Field("poolSpaces").GetValue())[0];
            var (water, surface) = Traverse.Create(pools).Field("Water").GetValue<List<(Rect, float)>>().Last(w => w.Item1.width > 10f);
            var edge = new Vector3(water.xMin - 0.5f, 1500.1f, water.center.y);
            // A step just above the surface counts as wet.
            var wet = new Vector3(water.xMin + 1f, surface + 0.01f, water.center.y);
            GoLook(edge, edge + Vector3.right * 5f);
            Run("wait 0.2");
            GoLook(wet, wet + Vector3.right * 5f);
            Run("wait 0.1");
            var waders = (IDictionary)Traverse.Create(Pocket).Field("waders").GetValue();
            Assert.True(Traverse.Create(waders[session.Player.GetInstanceID()]).Field("InWater").GetValue<bool>());
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && Vector3.Distance(a.transform.position, wet) < 0.5f);

            var zip = Traverse.Create(pools).Field("Zip").GetValue();
            var flaps = Traverse.Create(zip).Field("Colliders").GetValue<List<Collider>>();
            var flap = flaps[0].bounds.center;
            Func<bool> blocked = () => Physics.Raycast(flap + Vector3.back * 0.5f, Vector3.forward, out RaycastHit hit, 3f) && flaps.Contains(hit.collider);
            GoLook(new Vector3(flap.x, 1500.1f, flap.z - 1.2f), flap);
            Assert.Equal("Unzip : [E]", session.Player.cursorTip.text);
            Assert.True(blocked());
            Run("tap e", "wait 4");
            Assert.Contains(0, Traverse.Create(Pocket).Field("poolZip").GetValue<HashSet<int>>());
            Assert.False(blocked());
            // Through it lies the drained pool, still part of the pools.
            Assert.NotNull(GameObject.Find("SecretPool"));
            Assert.Equal(0, At("Pools", flap + Vector3.forward * 3f));
        }

        // Job 37: the debug button leads into the fabric home; opening its front door brings the dark and the
        // hunt; a player hidden in a wardrobe outlasts it, comes out, and the doorway then leads back to the room.
        [Fact]
        public void HomesFrontDoorBringsTheDarkAWardrobeHidesAndTheDoorwayLeadsBack()
        {
            var session = ToZone(3);
            Assert.Equal(0, At("Home", session.Player.transform.position));
            var home = Traverse.Create(((IDictionary)Traverse.Create(Pocket).Field("homes").GetValue())[0]);
            OpenFrontDoor(session, home);

            LookAtWardrobe(home);
            Assert.Equal("Hide : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 1");
            Assert.Equal(0, Traverse.Create(Pocket).Field("hideCell").GetValue<int>());

            Run("wait 14");
            Assert.True(home.Field("Dark").GetValue<bool>());
            Assert.True(home.Field("Hunted").GetValue<bool>());
            Assert.NotNull(home.Field("Hunter").GetValue());
            session.TakeLog();
            for (int i = 0; i < 60 && !home.Field("Passed").GetValue<bool>(); i++)
                Run("wait 1");
            Assert.True(home.Field("Passed").GetValue<bool>());
            Assert.Contains("[Info] Patchwork's gone from the fabric home: safe to come out.", session.TakeLog());
            Assert.False(session.Player.isPlayerDead);

            Run("tap e", "wait 1");
            Assert.Equal(-1, Traverse.Create(Pocket).Field("hideCell").GetValue<int>());
            var doorway = home.Field("Doorway").GetValue<Collider>().bounds.center;
            var inFront = home.Field("FrontWall").GetValue<Transform>().TransformPoint(new Vector3(home.Field("DoorX").GetValue<float>(), 0f, home.Field("DoorZ").GetValue<float>() + 1.2f));
            GoLook(new Vector3(inFront.x, session.Player.transform.position.y, inFront.z), doorway);
            Assert.Equal("Go through : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 2");
            Assert.Equal(0, At("RoomCell", session.Player.transform.position));
        }

        // Jobs 37 and 48: once the hunt is on the wardrobe takes no one in, and out in the open the hunter finds you:
        // caught and, since no one dies there, sent back to the room.
        [Fact]
        public void HomesHunterCatchesAPlayerLeftInTheOpen()
        {
            var session = ToZone(3);
            var home = Traverse.Create(((IDictionary)Traverse.Create(Pocket).Field("homes").GetValue())[0]);
            OpenFrontDoor(session, home);
            var byTheDoor = session.Player.transform.position;
            session.TakeLog();
            for (int i = 0; i < 30 && !home.Field("Hunted").GetValue<bool>(); i++)
                Run("wait 0.5");
            LookAtWardrobe(home);
            Assert.Equal("", session.Player.cursorTip.text);
            Run("tap e");
            Assert.Equal(-1, Traverse.Create(Pocket).Field("hideCell").GetValue<int>());
            GoLook(byTheDoor, byTheDoor + Vector3.forward);
            for (int i = 0; i < 30 && At("RoomCell", session.Player.transform.position) < 0; i++)
                Run("wait 1");
            Assert.Contains("[Info] Caught by Patchwork.", session.TakeLog());
            Assert.Equal(0, At("RoomCell", session.Player.transform.position));
            Assert.False(session.Player.isPlayerDead);
        }

        // Job 36: the pools' slide goes on down into the fabric home, and stepping into the home's bath sinks you
        // under its water and back into the pools.
        [Fact]
        public void PoolsSlideLeadsToTheHomeAndItsBathBackToThePools()
        {
            var session = ToZone(2);
            var pools = ((IDictionary)Traverse.Create(Pocket).Field("poolSpaces").GetValue())[0];
            var mouth = Traverse.Create(pools).Field("Slide").GetValue<Collider>().bounds.center;
            var way = new Vector3(mouth.x, 0f, mouth.z) - new Vector3(session.Player.transform.position.x, 0f, session.Player.transform.position.z);
            GoLook(new Vector3(mouth.x, session.Player.transform.position.y, mouth.z) - way.normalized * 1.2f, mouth);
            Assert.Equal("Go down the slide : [Hold E]", session.Player.cursorTip.text);
            Run("hold e 1.2", "wait 3");
            Assert.Equal(0, At("Home", session.Player.transform.position));

            var home = Traverse.Create(((IDictionary)Traverse.Create(Pocket).Field("homes").GetValue())[0]);
            var tub = home.Field("Tub").GetValue<Transform>().TransformPoint(new Vector3(0f, 0.2f, 0f));
            session.TakeLog();
            Run(FormattableString.Invariant($"go {tub.x} {tub.y} {tub.z}"), "wait 3");
            Assert.Contains("[Info] Into the bath's water: down into the linen pools.", session.TakeLog());
            Assert.Equal(0, At("Pools", session.Player.transform.position));
        }
    }
}
