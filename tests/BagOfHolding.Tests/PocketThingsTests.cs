using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using BagOfHolding.Example;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 25 to 31: Rocket Beer, the shelf, the peek, hearing, shaking, ejecting and bodies.
    public sealed class PocketThingsTests : SessionTest
    {
        private static object Pocket => Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();

        // Climbs into the worn bag's room (room 0, centred on 2000, 1500, 2000).
        private Session Inside(params string[] first)
        {
            var session = Start();
            Run(first);
            Run("switch 1", "hold c 2.5", "wait 1");
            return session;
        }

        // In the bag's room with its secret room open and the generator plugged in.
        private Session InsideWithPower()
        {
            var session = Start(beforeStart: folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg"),
                    "[5. Zones]\nSecret room starts open = true\n");
            });
            Run("switch 1", "hold c 2.5", "wait 1");
            Traverse.Create(Pocket).Method("SetPowered", true, true).GetValue();
            return session;
        }

        private void BeerFromTheFridge() => Run("go 2003.3 1500 2000", "look MiniFridge", "tap e", "wait 1");

        private static float Glow => Traverse.Create(PluginType("BeerBuff")).Property("Glow").GetValue<float>();

        private sealed class Target : MonoBehaviour, IHittable
        {
            public int Force;

            public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
            {
                Force = force;
                return true;
            }
        }

        // What a knife swing in front of the player hits with.
        private int KnifeForce(Session session)
        {
            var eye = session.Player.gameplayCamera.transform;
            var target = new GameObject("Target", typeof(BoxCollider)).AddComponent<Target>();
            target.transform.position = eye.position + eye.forward * 0.5f;
            Run("switch 2", "give Kitchen knife", "click");
            Object.Destroy(target.gameObject);
            Run("drop");
            return target.Force;
        }

        // Job 25: the fridge's beer, drunk with a click: the drink plays, the empty can is tossed and
        // the buff comes on (slower sprint drain, harder knife hits).
        [Fact]
        public void DrinkingRocketBeerTossesTheCanAndGivesTheBuff()
        {
            var session = InsideWithPower();
            var player = session.Player;
            BeerFromTheFridge();
            var beer = player.currentlyHeldObjectServer;
            Assert.Equal("Rocket beer", beer.itemProperties.itemName);
            Assert.Equal(1, KnifeForce(session));
            Run("switch 1", "click", "wait 1.3");
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.name == "FridgeSound" && s.isPlaying);
            Run("wait 4");
            Assert.True(beer == null);
            Assert.Contains(Object.FindObjectsOfType<Rigidbody>(), b => b.name == "BeerCan");
            Assert.True(Glow > 0f);
            player.sprintMeter = 1f;
            Run("hold shift 3");
            Assert.InRange(player.sprintMeter, 0.79f, 0.81f);  // 0.3 drained without the beer
            Assert.Equal(2, KnifeForce(session));
        }

        // A drink cut short (the can pocketed) gives nothing and keeps the can; two beers going sway.
        [Fact]
        public void ACutShortDrinkKeepsTheCanAndTwoBeersSway()
        {
            var session = InsideWithPower();
            var player = session.Player;
            BeerFromTheFridge();
            var first = player.currentlyHeldObjectServer;
            Run("click", "wait 0.5", "switch 2", "wait 2");
            Assert.Same(first, player.ItemSlots[0]);
            Assert.Equal(0f, Glow);
            Run("switch 1", "click", "wait 4");
            Assert.Equal(0f, player.drunkness);
            BeerFromTheFridge();
            Run("click", "wait 4");
            Assert.True(player.drunkness > 0.1f);
        }
        // Job 26: the bag's contents stand on the room's shelf; one is taken out, and the held one
        // put back, by looking at it (or at the shelf) and pressing E.
        [Fact]
        public void TheShelfShowsTheBagAndTakesAndPutsItems()
        {
            var session = Inside("put Flashlight");
            var light = session.Bag.objectsInBag.Single();
            Assert.InRange(light.transform.position.x, 1997.4f, 1998f);
            Assert.InRange(light.transform.position.y, 1500.3f, 1502f);
            Run("go 1999.2 1500 1998.3", "look Flashlight", "tap e", "wait 1");
            Assert.Same(light, session.Player.currentlyHeldObjectServer);
            Assert.Empty(session.Bag.objectsInBag);
            Run("look 1997.6 1501.05 1998.6", "tap e", "wait 2");
            Assert.Null(session.Player.currentlyHeldObjectServer);
            Assert.Same(light, session.Bag.objectsInBag.Single());
            Assert.InRange(light.transform.position.x, 1997.4f, 1998f);
        }

        // Scrap held at the shelf is refused with a tip and stays in hand.
        [Fact]
        public void ScrapIsNotPutOnTheShelf()
        {
            var session = Inside();
            Run("give Coffee mug", "go 1999.2 1500 1998.6", "look 1997.6 1501.05 1998.6", "tap e", "wait 2");
            Assert.Equal("Coffee mug", session.Player.currentlyHeldObjectServer.itemProperties.itemName);
            Assert.Empty(session.Bag.objectsInBag);
            Assert.Contains("Belt Bag: Scrap doesn't fit in the belt bag.", HUDManager.Instance.tips);
        }

        // Job 26: taking an item out of another carried bag in its inventory screen, while in a room,
        // puts it on that room's shelf.
        [Fact]
        public void TakingOutInTheInventoryScreenInARoomPutsItOnTheShelf()
        {
            var session = Inside("give Belt bag");
            var other = (BeltBagItem)session.Player.ItemSlots.Single(i => i is BeltBagItem);
            var light = session.Spawn(session.Items["Flashlight"], other.transform.position);
            other.TryAddObjectToBag(light);
            Run($"switch {System.Array.IndexOf(session.Player.ItemSlots, other) + 1}", "tap f", "take 1", "wait 2");
            Assert.Empty(other.objectsInBag);
            Assert.Same(light, session.Bag.objectsInBag.Single());
            Assert.InRange(light.transform.position.x, 1997.4f, 1998f);
        }

        // Job 27: R at the zipper opens a peek: the ears go to the bag outside; R again shuts it.
        [Fact]
        public void PeekingThroughTheZipperHearsFromTheBag()
        {
            var session = Inside();
            var ear = session.Round.audioListener.transform;
            Run("look ZipperPull", "tap r", "wait 0.5");
            Assert.Equal(0, Traverse.Create(Pocket).Field("peekCell").GetValue<int>());
            Assert.Contains("Zip it back up : [R]", session.Player.cursorTip.text);
            Assert.True(Vector3.Distance(ear.position, session.Bag.transform.position) < 0.5f);
            Run("tap r", "wait 0.5");
            Assert.Equal(-1, Traverse.Create(Pocket).Field("peekCell").GetValue<int>());
            Assert.Same(session.Player.gameplayCamera.transform, ear.parent);
        }

        // Job 28: a sound within 8 m of the bag is heard inside, past the room's walls and muffled,
        // and is put back when it ends; one further off isn't.
        [Theory]
        [InlineData(3f, true)]
        [InlineData(12f, false)]
        public void SoundsNearTheBagAreHeardInside(float away, bool heard)
        {
            var session = Inside();
            var at = session.Bag.transform.position + new Vector3(away, 0f, 0f);
            var noise = new GameObject("Noise").AddComponent<AudioSource>();
            noise.transform.position = at;
            noise.clip = AudioClip.Create("Noise", 44100, 1, 44100, false);
            noise.spatialBlend = 1f;
            noise.Play();
            Run("wait 0.5");
            Assert.Equal(heard, noise.transform.position.x > 2002.9f && noise.transform.position.y > 1500f);
            Assert.Equal(heard, noise.GetComponent<AudioLowPassFilter>() is AudioLowPassFilter filter && filter.cutoffFrequency == 550f);
            Run("wait 1");
            Assert.Equal(at, noise.transform.position);
        }

        // Job 28: heard from outside (here through the open peek), a sound in the room comes out of
        // the bag, muffled.
        [Fact]
        public void SoundsInTheRoomComeOutOfTheBag()
        {
            var session = Inside();
            Run("look ZipperPull", "tap r");
            var noise = new GameObject("Noise").AddComponent<AudioSource>();
            noise.transform.position = new Vector3(2001f, 1501f, 2000f);
            noise.clip = AudioClip.Create("Noise", 44100, 1, 44100, false);
            noise.spatialBlend = 1f;
            noise.Play();
            Run("wait 0.5");
            Assert.True(Vector3.Distance(noise.transform.position, session.Bag.transform.position) < 0.5f);
            Assert.Equal(550f, noise.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        }

        // Job 29: another player (a second example process) picks up the bag this player is in,
        // carries it off and drops it: the room's bulb swings, the camera shakes and a thump plays.
        [Fact]
        public void ABagCarriedOffByAnotherPlayerSwingsTheBulbAndThumps()
        {
            var host = StartHosting();
            using var client = new Peer(Path.Combine(Folder, "client"), "--join", host.Network.Port.ToString(CultureInfo.InvariantCulture));
            client.KeepRunning();
            Assert.True(host.Until(() => host.Round.allPlayerScripts[1].isPlayerControlled, 60f));
            Run("switch 1", "drop", "look bag", "tap c", "wait 2");
            Assert.Equal(0, (int)AccessTools.Method(PluginType("PocketDimension"), "CellAt").Invoke(null, new object[] { host.Player.transform.position }));
            var bulb = Traverse.Create(Pocket).Field("bulbPivots").GetValue<IDictionary>()[0] as Transform;
            int shakes = HUDManager.Instance.shakes.Count;
            float swung = 0f;
            client.Send("wait 1", "look Belt bag", "tap e", "wait 1", "go 1.5 0 0", "go 3 0 0", "go 4.5 0 0", "drop", "wait 2");
            Assert.True(host.Until(() =>
            {
                swung = Mathf.Max(swung, Quaternion.Angle(bulb.localRotation, Quaternion.identity));
                return GameObject.Find("BagThump") != null;
            }, 30f));
            Assert.True(host.Bag.transform.position.x > 3.5f);
            Assert.True(HUDManager.Instance.shakes.Count > shakes);
            Assert.True(swung > 1f, $"swung {swung}");
        }

        // Job 30: scrap dropped (G) in the room is thrown out by the bag; anything else goes in it.
        [Theory]
        [InlineData("Rubber Ducky", true)]
        [InlineData("Flashlight", false)]
        public void DroppedScrapIsEjectedByTheBag(string item, bool ejected)
        {
            var session = Inside("give " + item);
            Run("switch 2", "tap g", "wait 1");
            var dropped = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == item);
            Assert.Null(session.Player.currentlyHeldObjectServer);
            Assert.Equal(ejected, Vector3.Distance(dropped.transform.position, session.Bag.transform.position) < 1f);
            Assert.Equal(!ejected, session.Bag.objectsInBag.Contains(dropped));
        }

        // Job 31: a body Patchwork swallowed on a moon is laid in a bag's room; any other death's
        // body stays where the player fell.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SwallowedBodiesAreLaidInABagRoom(bool swallowed)
        {
            var session = Inside();
            Run("hold c 2.5", "wait 1", "land");
            var player = session.Player;
            var fell = player.transform.position;
            var spot = Traverse.Create(Pocket).Method("SwallowedBodyAt").GetValue<Vector3?>();
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, swallowed ? spot.Value : Vector3.zero);
            Run("wait 0.5");
            Assert.Equal(swallowed ? spot.Value : fell, player.deadBody.transform.position);
            Assert.Equal(swallowed, session.TakeLog().Contains("[Info] Patchwork's meal: Player #0's body is in bag room 0."));
        }
    }
}
