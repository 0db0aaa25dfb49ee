using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    public sealed class PatchworkTests : SessionTest
    {
        private static Component Walk() => (Component)Object.FindObjectOfType(PluginType("FacilityPatchworkWalk"));

        private static string Mind(Component walk) => Traverse.Create(walk).Field("mind").GetValue().ToString();

        // The host's count of the facility one's health, by its network id (none yet: untouched).
        private static int? Health(Component walk)
        {
            var pocket = Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();
            var health = Traverse.Create(pocket).Field("facilityHealth").GetValue<IDictionary>();
            object id = Traverse.Create(walk).Property("NetId").GetValue();
            return health.Contains(id) ? (int)health[id] : (int?)null;
        }

        // Landed, down in the facility (below -80), holding ITEM, with Patchwork-facility out of a
        // vent 5 m ahead.
        private Example.Session InFacility(string item = null)
        {
            var session = Start();
            Random.InitState(7);
            Run("set Patchwork in facilities true", "land", "go 0 -100 0");
            if (item != null)
                Assert.Equal("", Run("give " + item));
            Assert.Contains("Spawned Patchwork-facility", Run("spawn Patchwork-facility"));
            return session;
        }

        // Waits until it has come within reach of the player.
        private static void Near(Example.Session session, Component walk, float reach)
        {
            for (int i = 0; i < 100 && Vector3.Distance(walk.transform.position, session.Player.transform.position) > reach; i++)
                session.Step(0.1f);
        }

        // In the bag's room, through its debug button straight to a zone (1 lining, 2 pools, 3 home, 4 pocket).
        private Example.Session InZone(int where, bool landed = false)
        {
            var session = Start();
            Random.InitState(7);
            if (landed)
                Run("land");
            Run("set Debug zone buttons true", "switch 1", "drop", "look bag", "tap c", "wait 3");
            var pocket = Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();
            var buttons = Traverse.Create(pocket).Field("debugButtons").GetValue<IDictionary>();
            var button = buttons.Keys.Cast<Collider>().Single(c => (int)buttons[c] == where);
            Vector3 at = button.bounds.center, front = at - button.transform.forward * 1.2f;
            Run(Format("go {0} {1} {2}", front.x, front.y - 1.6f, front.z), Format("look {0} {1} {2}", at.x, at.y, at.z));
            Run("tap e", "wait 2");
            return session;
        }

        private static string Format(string format, params object[] values) => string.Format(CultureInfo.InvariantCulture, format, values);

        // The lining's Patchwork, once the host has let it in (5 s after the lining is built).
        private static Component LiningPatchwork(Example.Session session)
        {
            for (int i = 0; i < 100; i++)
            {
                var walk = (Component)Object.FindObjectOfType(PluginType("StalkerWalk"));
                if (walk != null)
                    return walk;
                session.Step(0.1f);
            }
            throw new Xunit.Sdk.XunitException("No Patchwork came into the lining.");
        }

        // Job 46: in the lining the host lets Patchwork in; it notices a player close by, chases,
        // catches and swallows: on a moon that is death; in orbit no one dies there, and the
        // player wakes in the bag's room.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InTheLiningItCatchesAndSwallows(bool landed)
        {
            var session = InZone(1, landed);
            var walk = LiningPatchwork(session);
            Assert.Contains(session.TakeLog(), l => l.Contains("Patchwork's come in"));
            Assert.Equal("Wander", Mind(walk));
            Run("go TheLining");
            for (int i = 0; i < 150 && !session.Player.isPlayerDead && !session.TakeLog().Any(l => l.Contains("Swallowed by the Lining")); i++)
                session.Step(0.1f);
            session.Step(6f);
            Assert.Equal(landed, session.Player.isPlayerDead);
            if (landed)
                return;
            var pocket = Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();
            Assert.Equal(-1, Traverse.Create(pocket).Method("LiningAt", session.Player.transform.position).GetValue<int>());
            Assert.True(Traverse.Create(pocket).Property("Inside").GetValue<bool>());
        }

        // Job 46: a chase lasts the host's Patchwork chase time, then it is winded for its cooldown
        // and wanders again.
        [Fact]
        public void InTheLiningAChaseTiresIt()
        {
            var session = InZone(1);
            Run("set Patchwork chase time 4", "set Patchwork cooldown 1");
            var walk = LiningPatchwork(session);
            Traverse.Create(walk).Method("Provoked", session.Player).GetValue();
            float chased = 0f;
            for (int i = 0; i < 200 && Mind(walk) != "Winded"; i++)
            {
                // The player keeps 5 m ahead of it.
                Vector3 away = session.Player.transform.position - walk.transform.position;
                away.y = 0f;
                Vector3 to = walk.transform.position + away.normalized * 5f;
                session.Player.TeleportPlayer(new Vector3(to.x, session.Player.transform.position.y, to.z));
                session.Step(0.05f);
                if (Mind(walk) == "Chase")
                    chased += 0.05f;
            }
            Assert.Equal("Winded", Mind(walk));
            Assert.InRange(chased, 3.8f, 4.3f);
            session.Step(3f);
            Assert.NotEqual("Winded", Mind(walk));
        }

        // Job 47: the giant in the pocket sees a player walking 35 m ahead of it only by their
        // light, and crouching (Ctrl) shortens that.
        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void InThePocketTheGiantSeesByLightAndStance(bool light, bool crouch, bool seen)
        {
            var session = InZone(4);
            // Out of the light of the lantern left where players arrive.
            Run("go 2000 1420.1 2380", "give Flashlight");
            if (light)
                Run("click");
            if (crouch)
                Run("tap ctrl");
            Component walk = null;
            for (int i = 0; i < 100 && walk == null; i++, session.Step(0.1f))
                walk = (Component)Object.FindObjectOfType(PluginType("GiantPatchworkWalk"));
            Assert.NotNull(walk);
            // It is held at the pocket's north side facing south, so that its wandering neither takes
            // the player out of the pocket nor into the lantern's light. Up to 8 s: a look round
            // turns its sight away for a while.
            Vector3 stand = new Vector3(2000f, walk.transform.position.y, 2425f);
            for (int i = 0; i < 480 && Mind(walk) == "Wander"; i++)
            {
                walk.transform.position = stand;
                walk.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                // Walking across its view 35 m ahead of it, 1.5 m a second.
                session.Player.TeleportPlayer(new Vector3(1994f + i * 0.025f, session.Player.transform.position.y, 2390f));
                session.Frame();
            }
            Assert.Equal(seen, Mind(walk) != "Wander");
        }

        // Stands 1.5 m from a collider on this side of it, looks at it and presses Interact.
        private void Use(Example.Session session, Collider target)
        {
            Vector3 at = target.bounds.center, from = session.Player.transform.position, way = from - at;
            way.y = 0f;
            Vector3 stand = at + way.normalized * 1.5f;
            Run(Format("go {0} {1} {2}", stand.x, from.y, stand.z), Format("look {0} {1} {2}", at.x, at.y, at.z), "tap e");
        }

        // Job 48: opening the home's front door brings the dark and the hunter in; it catches a
        // player in plain sight (in orbit they wake in the bag's room), and passes by one hiding
        // in a wardrobe until the dark has passed.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InTheHomeTheHunterIsFooledByTheWardrobe(bool hide)
        {
            var session = InZone(3);
            var pocket = Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();
            var home = Traverse.Create(pocket).Field("homes").GetValue<IDictionary>()[0];
            Use(session, Traverse.Create(home).Field("FrontDoor").GetValue<System.Collections.Generic.List<Collider>>()[0]);
            if (hide)
            {
                var wardrobe = ((IList)Traverse.Create(home).Field("Wardrobes").GetValue())[0];
                Use(session, Traverse.Create(wardrobe).Field("Colliders").GetValue<System.Collections.Generic.List<Collider>>()[0]);
            }
            var minds = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < 120; i++)
            {
                session.Step(0.5f);
                var hunter = (Component)Traverse.Create(home).Field("Hunter").GetValue();
                if (hunter != null)
                    minds.Add(Mind(hunter));
            }
            Assert.Contains("Enter", minds);
            Assert.Equal(!hide, minds.Contains("Kill"));
            Assert.True(Traverse.Create(home).Field("Passed").GetValue<bool>());
            Assert.False(session.Player.isPlayerDead);
            int homeAt = Traverse.Create(pocket).Method("HomeAt", session.Player.transform.position).GetValue<int>();
            Assert.Equal(hide ? 0 : -1, homeAt);
        }

        // Job 49: with Patchwork in facilities on, landing adds it to the moon's enemies at its
        // rarity; out of a vent it notices the player, chases and strangles.
        [Fact]
        public void InFacilitiesItComesOutOfAVentAndStrangles()
        {
            var session = InFacility();
            var entry = session.Round.currentLevel.Enemies.Single(e => e.enemyType.enemyName == "Patchwork-facility");
            Assert.Equal(5, entry.rarity);
            session.Step(8f);
            Assert.Equal("Kill", Mind(Walk()));
            Assert.Contains(session.TakeLog(), l => l.Contains("Caught by Patchwork."));
            Assert.InRange(session.Player.health, 6, 99);
        }

        // Job 49: a closed facility door in its way, it bashes open; a locked one it leaves shut.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InFacilitiesItBashesOpenADoorInItsWay(bool locked)
        {
            Start();
            Random.InitState(7);
            Run("set Patchwork in facilities true", "land", "go 0 -100 0");
            var door = new GameObject("Door", typeof(AnimatedObjectTrigger), typeof(DoorLock));
            door.transform.position = new Vector3(0f, -100f, 2.5f);
            door.GetComponent<DoorLock>().isLocked = locked;
            Run("spawn Patchwork-facility", "wait 4");
            Assert.Equal(!locked, Traverse.Create(door.GetComponent<DoorLock>()).Field("isDoorOpened").GetValue<bool>());
            Assert.Equal(!locked, door.GetComponent<AnimatedObjectTrigger>().boolValue);
        }

        // Job 49: the setting decides at each landing; landing again never adds a second entry.
        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void EachLandingOffersItOnceOrNotAtAll(bool on, int entries)
        {
            var session = Start();
            Run("set Patchwork in facilities " + (on ? "true" : "false"));
            Run("land", "leave", "land");
            Assert.Equal(entries, session.Round.currentLevel.Enemies.Count(e => e.enemyType.enemyName == "Patchwork-facility"));
        }

        // Job 52: a client (a second example process) sees the host's Patchwork come out of the
        // vent and move as the host's does; it chases and catches the client in the facility.
        [Fact]
        public void AClientSeesTheHostsPatchwork()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "client"));
            using var host = Example.Session.Start(new Example.SessionOptions
            {
                Folder = Folder,
                SaveFile = Path.Combine(Folder, "save"),
                RealTime = true,
            });
            host.Run("set Patchwork in facilities true");
            host.Run("land");
            host.Run("go 0 -100 0");
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.Combine(Folder, "client"),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(typeof(Example.Session).Assembly.Location);
            start.ArgumentList.Add("--join");
            start.ArgumentList.Add(host.Network.Port.ToString(CultureInfo.InvariantCulture));
            using var client = Process.Start(start);
            var said = client.StandardOutput.ReadToEndAsync();
            client.StandardError.ReadToEndAsync();
            for (int i = 0; i < 1200 && !host.Round.allPlayerScripts[1].isPlayerControlled; i++)
                host.Frame();
            Assert.True(host.Round.allPlayerScripts[1].isPlayerControlled, "The client never joined.");
            client.StandardInput.WriteLine("land");
            client.StandardInput.WriteLine("go 3 -100 0");
            client.StandardInput.WriteLine("wait 12");
            client.StandardInput.WriteLine("status");
            client.StandardInput.Close();
            host.Step(1f);
            Assert.Contains("Spawned Patchwork-facility", host.Run("spawn Patchwork-facility"));
            // The host goes back up to the ship: the client in the facility is the one it goes after.
            host.Run("go 0 0 -2");
            var walk = Walk();
            var path = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < 1800 && !client.HasExited; i++)
            {
                host.Frame();
                path.Add(walk.transform.position);
            }
            Assert.True(client.WaitForExit(10000));
            string output = said.Result;
            Assert.Contains("Patchwork-facility has come out of a vent.", output);
            Assert.Contains("Caught by Patchwork.", output);
            var seen = System.Text.RegularExpressions.Regex.Match(output, @"Enemies: Patchwork-facility at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(seen.Success, output);
            var at = new Vector3(float.Parse(seen.Groups[1].Value, CultureInfo.InvariantCulture),
                float.Parse(seen.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(seen.Groups[3].Value, CultureInfo.InvariantCulture));
            // Within a metre of where the host had it at some moment of the run (holding the client,
            // it steps back on the client's side).
            Assert.True(path.Min(p => Vector3.Distance(at, p)) < 1f, $"The client saw it at {at}, where the host never had it.");
        }

        // Job 50: another player (a second example process) strikes the Patchwork holding this
        // player with a shovel, and this player is freed.
        [Fact]
        public void AnotherPlayersShovelFreesTheHeldPlayer()
        {
            var host = StartHosting();
            using var client = new Peer(Path.Combine(Folder, "client"), "--join", host.Network.Port.ToString(CultureInfo.InvariantCulture));
            client.KeepRunning();
            var other = host.Round.allPlayerScripts[1];
            Assert.True(host.Until(() => other.isPlayerControlled, 60f));
            Run("set Patchwork in facilities true", "land", "go 0 -100 0");
            client.Send("land", "give Shovel", "go 0 -100 -30");
            Assert.True(host.Until(() => other.currentlyHeldObjectServer is Shovel && other.transform.position.y < -80f, 30f));
            Assert.Contains("Spawned Patchwork-facility", Run("spawn Patchwork-facility"));
            var log = new System.Collections.Generic.List<string>();
            bool Logged(string line)
            {
                log.AddRange(host.TakeLog());
                return log.Any(l => l.Contains(line));
            }
            Assert.True(host.Until(() => Logged("Caught by Patchwork."), 20f));
            client.Send("go Hitbox", "look Hitbox", "click", "wait 2");
            Assert.True(host.Until(() => Logged("Saved from Patchwork."), 20f));
        }

        // Job 50: in the lining, two close shotgun shots kill it: it drops its eye, and stays away
        // for the rest of that day.
        [Fact]
        public void KilledInTheLiningItStaysAwayThatDay()
        {
            var session = InZone(1);
            Run("give Shotgun");
            var walk = LiningPatchwork(session);
            Run("go TheLining", "look Hitbox", "click", "wait 0.5", "look Hitbox", "click", "wait 8");
            Assert.Contains(session.TakeLog(), l => l.Contains("Patchwork's been killed (the lining's, room 0)."));
            Assert.True(walk == null);
            Assert.Single(Object.FindObjectsOfType<GrabbableObject>(), g => g.itemProperties.itemName == "Patchwork's eye");
            var pocket = Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue();
            Assert.True(Traverse.Create(pocket).Method("PatchworkAway", 0, 0).GetValue<bool>());
            Run("next day");
            Assert.False(Traverse.Create(pocket).Method("PatchworkAway", 0, 0).GetValue<bool>());
        }

        // Job 51: the terminal's bestiary has the "patchwork" page (with or without "info"), and
        // the scanner's node on its body points at that page.
        [Fact]
        public void TheTerminalHasItsBestiaryPage()
        {
            InFacility();
            Assert.StartsWith("PATCHWORK", Run("terminal info patchwork"));
            Assert.StartsWith("PATCHWORK", Run("terminal patchwork"));
            var files = Object.FindObjectOfType<Terminal>().enemyFiles;
            Assert.Equal(files.FindIndex(f => f.creatureName == "Patchwork"), Walk().GetComponentInChildren<ScanNodeProperties>().creatureScanID);
        }

        // Job 50: a shotgun up close takes 5 of its 8 health and stuns it; the next shot kills it:
        // it dies, sinks away and drops its eye where it fell.
        [Fact]
        public void ShotgunKillsItAndItDropsItsEye()
        {
            var session = InFacility("Shotgun");
            var walk = Walk();
            Near(session, walk, 3f);
            Run("look Hitbox", "click");
            Assert.Equal(3, Health(walk));
            Assert.Equal("Stunned", Mind(walk));
            session.Step(0.5f);
            Run("look Hitbox", "click");
            Assert.True(Traverse.Create(walk).Property("Dying").GetValue<bool>());
            Assert.Contains(session.TakeLog(), l => l.Contains("Patchwork-facility has been killed."));
            session.Step(8f);
            Assert.True(walk == null);
            var eye = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == "Patchwork's eye");
            Assert.InRange(eye.scrapValue, 120, 160);
            Assert.True(session.Player.health == 100);
        }

        // Job 50: a knife takes 1 health and provokes; a shovel only stuns it; a stun grenade's
        // flash and the zap gun stun it.
        [Theory]
        [InlineData("Kitchen knife", 7, false)]
        [InlineData("Shovel", null, true)]
        [InlineData("Stun grenade", null, true)]
        [InlineData("Zap gun", null, true)]
        public void WeaponsHurtOrStunIt(string weapon, int? health, bool stunned)
        {
            var session = InFacility(weapon);
            var walk = Walk();
            Near(session, walk, 2.2f);
            Run("look Hitbox", "click");
            Assert.Equal(health, Health(walk));
            Assert.Equal(stunned, Mind(walk) == "Stunned");
        }
    }
}
