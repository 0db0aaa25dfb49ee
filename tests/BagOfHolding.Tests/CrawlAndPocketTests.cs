using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BagOfHolding.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 34 and 35: the lining's closet and the crawls between the zones, and the pocket.
    public sealed class CrawlAndPocketTests : SessionTest
    {
        private static object Pocket => Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();

        private static int At(string zone, Vector3 at) => (int)AccessTools.Method(PluginType("PocketDimension"), zone + "At").Invoke(null, new object[] { at });

        private static object Field(object of, string name) => Traverse.Create(of).Field(name).GetValue();

        // Into room 0, then by its debug button (1 lining, 2 pools, 3 home, 4 pocket) straight to a zone.
        private void GoToZone(int zone)
        {
            Traverse.Create(typeof(Plugin)).Field("DebugZoneButtons").Property("BoxedValue").SetValue(true);
            Run("switch 1", "hold c 2.5", "wait 1");
            var buttons = (Dictionary<Collider, int>)Field(Pocket, "debugButtons");
            var at = buttons.First(b => b.Value == zone).Key.bounds.center;
            var feet = Session.Current.Player.transform.position.y;
            Run(FormattableString.Invariant($"go {at.x} {feet} {at.z - 1.2f}"), FormattableString.Invariant($"look {at.x} {at.y} {at.z}"), "tap e", "wait 3");
        }

        // Stands a step before a collider's centre, on the floor the player stands on, and looks at it. In the
        // pocket the stand-in's ground is a box up to the terrain's highest point (a mesh collider by its bounds),
        // so there a look at something low is taken from inside it, the eye level with the target (eyeLevel).
        private void Face(Collider target, bool eyeLevel = false)
        {
            var at = target.bounds.center;
            var me = Session.Current.Player.transform.position;
            var from = new Vector3(at.x, eyeLevel ? at.y - 1.6f : me.y, at.z) + (new Vector3(me.x, 0f, me.z) - new Vector3(at.x, 0f, at.z)).normalized * 1.2f;
            Run(FormattableString.Invariant($"go {from.x} {from.y} {from.z}"), FormattableString.Invariant($"look {at.x} {at.y} {at.z}"));
        }

        private static T Part<T>(string zone, int cell, string part) => (T)Field(((IDictionary)Field(Pocket, zone))[cell], part);

        // Job 34: in the lining's closet the bed is moved aside, which bares the crawl hole; holding Interact at it
        // crawls into the pocket, and the pocket's hole crawls back up to the closet.
        [Fact]
        public void MovingTheBedBaresTheHoleToThePocketAndBack()
        {
            var session = Start();
            GoToZone(1);
            var closet = Part<object>("linings", 0, "Closet");
            var hole = (Collider)Field(closet, "Hole");
            Face(hole);
            Assert.Equal("Move the bed : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 2");
            Face(hole);
            Assert.Equal("Crawl in : [Hold E]", session.Player.cursorTip.text);
            Run("hold e 0.5", "wait 1");
            Assert.Equal(0, At("Lining", session.Player.transform.position));
            Run("hold e 1.5", "wait 3");
            Assert.Equal(0, At("Pocket", session.Player.transform.position));

            Face(Part<Collider>("pockets", 0, "Hole"), true);
            Assert.Equal("Crawl back up : [Hold E]", session.Player.cursorTip.text);
            Run("hold e 1.5", "wait 3");
            Assert.Equal(0, At("Lining", session.Player.transform.position));
            Assert.True(Vector3.Distance((Vector3)Field(closet, "Return"), session.Player.transform.position) < 0.5f);
        }

        // Job 34: from the linen pools the hole crawls back to the lining's closet, and the slide goes down home.
        [Theory]
        [InlineData("Hole", "Crawl back : [Hold E]", "Lining")]
        [InlineData("Slide", "Go down the slide : [Hold E]", "Home")]
        public void FromThePoolsTheHoleLeadsToTheLiningAndTheSlideHome(string way, string tip, string zone)
        {
            var session = Start();
            GoToZone(2);
            Face(Part<Collider>("poolSpaces", 0, way));
            Assert.Equal(tip, session.Player.cursorTip.text);
            Run("hold e 1.5", "wait 4");
            Assert.Equal(0, At(zone, session.Player.transform.position));
        }

        // Job 35: in the pocket the host hands the player a lantern; the zip door at its far end opens onto the room
        // behind, whose slide goes down to the fabric home.
        [Fact]
        public void PocketZipDoorOpensOntoTheRoomWhoseSlideGoesHome()
        {
            var session = Start();
            GoToZone(4);
            Assert.Equal(0, At("Pocket", session.Player.transform.position));
            var lantern = Assert.Single(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), g => g.itemProperties.itemName == "SFF-Apparatus");
            Assert.Equal(0, At("Pocket", lantern.transform.position));

            var zip = Part<object>("pockets", 0, "Zip");
            var flap = (Transform)Field(zip, "FlapLeft");
            Face(((List<Collider>)Field(zip, "Colliders"))[0]);
            Assert.Equal("Unzip : [E]", session.Player.cursorTip.text);
            Run("tap e", "wait 3");
            Assert.True(Quaternion.Angle(Quaternion.identity, flap.localRotation) > 60f);

            Face(Part<Collider>("pockets", 0, "Slide"));
            Assert.Equal("Go down the slide : [Hold E]", session.Player.cursorTip.text);
            Run("hold e 1.5", "wait 4");
            Assert.Equal(0, At("Home", session.Player.transform.position));
        }

        // Job 35: falling into one of the pocket's pits kills on a moon; in orbit it only sends you back to the room.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APitKillsOnlyOnAMoon(bool landed)
        {
            var session = Start();
            if (landed)
                Run("land");
            GoToZone(4);
            var at = session.Player.transform.position;
            Run(FormattableString.Invariant($"go {at.x} 1410 {at.z}"), "wait 3");
            Assert.Equal(landed, session.Player.isPlayerDead);
            if (!landed)
                Assert.Equal(0, At("Cell", session.Player.transform.position));
        }
    }
}
