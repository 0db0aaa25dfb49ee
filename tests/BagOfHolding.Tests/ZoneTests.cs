using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOfHolding.Tests
{
    // Jobs 32, 33 and 38: the secret room and its tunnel cut open with a knife, the lining beyond,
    // and the snow globe's cabin.
    public sealed class ZoneTests : SessionTest
    {
        private static Traverse Pocket => Traverse.Create(Traverse.Create(PluginType("PocketDimension")).Field("Instance").GetValue());

        private static bool Open(string flags) => Pocket.Field(flags).GetValue<bool[]>()[0];

        private static void Set<T>(string setting, T value) =>
            Traverse.Create(typeof(Plugin)).Field(setting).GetValue<ConfigEntry<T>>().Value = value;

        // Into the bag's room, cell 0, centred at 2000, 1500, 2000, or cell 1, 40 m on along x, where a
        // second bag took cell 0 first.
        private void IntoRoom(int cell)
        {
            if (cell == 1)
                Run("give Belt bag", "hold c 2.5", "wait 1", "hold c 2.2", "wait 2");
            Run("switch 1", "hold c 2.5", "wait 1");
        }

        // Into the bag's room with a kitchen knife in hand.
        private void InWithKnife(int cell = 0)
        {
            IntoRoom(cell);
            Run("give Kitchen knife");
        }

        // Commands at a point of cell 0's room, moved to the same point of the given cell's room.
        private static string[] InCell(int cell, string[] commands) => commands.Select(command =>
        {
            var words = command.Split(' ');
            if (words[0] == "go" || words[0] == "look")
                words[1] = (float.Parse(words[1], CultureInfo.InvariantCulture) + 40f * cell).ToString(CultureInfo.InvariantCulture);
            return string.Join(" ", words);
        }).ToArray();

        // Swings at the room's right wall where the secret door goes, one second apart.
        private static readonly string[] AtSecretWall = { "go 2001.5 1500 1999.05", "look 2002.5 1501 1999.05" };

        // The secret room's back wall, where the tunnel goes.
        private static readonly string[] AtTunnelWall = { "go 2004 1500 1999.05", "look 2004.8 1501 1999.05" };

        private static string[] Swings(int count, float apart) =>
            Enumerable.Range(0, count).SelectMany(_ => new[] { "click", "wait " + apart.ToString(CultureInfo.InvariantCulture) }).ToArray();

        // Through the secret room's tunnel to the door at its end.
        private static readonly string[] ThroughTunnelDoor = { "go 2029 1500 1999.05", "look 2030.09 1501 1999.05", "tap e", "wait 3" };

        private void CutBoth(int cell = 0)
        {
            InWithKnife(cell);
            Run(InCell(cell, AtSecretWall));
            Run(Swings(3, 1f));
            Run("wait 0.5");
            Run(InCell(cell, AtTunnelWall));
            Run(Swings(3, 1f));
        }

        // Job 32: three knife cuts within 10 s open the secret room, three more the tunnel; the save keeps both.
        [Fact]
        public void KnifeCutsOpenTheSecretRoomAndTunnelAndTheSaveKeepsThem()
        {
            Start();
            InWithKnife();
            Assert.False(Open("secretOpen"));
            Run(AtSecretWall);
            Run(Swings(3, 1f));
            Assert.True(Open("secretOpen"));
            var room = GameObject.Find("BagRoom0").transform;
            Assert.False(room.Find("WallRight").gameObject.activeSelf);
            Assert.True(room.Find("SecretRoom").gameObject.activeSelf);
            Run(AtTunnelWall);
            Run(Swings(3, 1f));
            Assert.True(Open("tunnelOpen"));
            Run("save");
            Assert.Contains("BagOfHolding_SecretTunnelOpen\tTrue", File.ReadAllText(Path.Combine(Folder, "save")));

            // A new session on the same save: the room and tunnel stand open from the start.
            Start();
            Run("switch 1", "hold c 2.5", "wait 1");
            Assert.True(Open("secretOpen"));
            Assert.True(Open("tunnelOpen"));
        }

        // Job 32's rule: too few cuts, or cuts spread over more than 10 s, leave the wall shut.
        [Theory]
        [InlineData(2, 1f)]
        [InlineData(3, 5.5f)]
        public void TooFewOrTooSlowCutsLeaveTheWallShut(int swings, float apart)
        {
            Start();
            InWithKnife();
            Run(AtSecretWall);
            Run(Swings(swings, apart));
            Assert.False(Open("secretOpen"));
        }

        // Job 32: SecretRoomStartsOpen opens the room with no knife.
        [Fact]
        public void SecretRoomStartsOpenNeedsNoKnife()
        {
            Start();
            Set("SecretRoomStartsOpen", true);
            Run("switch 1", "hold c 2.5", "wait 1");
            Assert.True(Open("secretOpen"));
            Assert.False(Open("tunnelOpen"));
        }

        // Job 33: the tunnel door leads into the lining behind the room it stands in, with its title card.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void TunnelDoorLeadsIntoTheLiningWithItsTitleCard(int cell)
        {
            var session = Start();
            CutBoth(cell);
            session.TakeLog();
            Run(InCell(cell, ThroughTunnelDoor));
            Assert.Equal(cell, Traverse.Create(PluginType("PocketDimension")).Method("LiningAt", session.Player.transform.position).GetValue<int>());
            var log = session.TakeLog();
            Assert.Contains(log, l => l.Contains("Arrived somewhere new: The lining."));
        }

        // Job 33: with LiningOnlyOnMoons the door stays shut in orbit; once landed, a pit in the
        // lining's floor kills, while in orbit it only sends you back to the room.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LiningOnlyOnMoonsAndItsPitsKillOnlyOnAMoon(bool landed)
        {
            var session = Start();
            Set("LiningOnlyOnMoons", true);
            CutBoth();
            if (landed)
                Run("land");
            Run(ThroughTunnelDoor);
            var liningAt = Traverse.Create(PluginType("PocketDimension")).Method("LiningAt", session.Player.transform.position);
            Assert.Equal(landed, liningAt.GetValue<int>() >= 0);
            if (!landed)
            {
                Assert.Contains("[Only on a moon]", session.Player.cursorTip.text);
                return;
            }
            // Down a hole: below the lining's floor.
            var floor = session.Player.transform.position;
            Run($"go {floor.x.ToString(CultureInfo.InvariantCulture)} 1495 2400", "wait 1");
            Assert.True(session.Player.isPlayerDead);
        }

        // Job 38: StartWithSnowGlobe puts the globe on the room's stand; holding Interact at it goes into the
        // cabin behind that room, where the kettle makes tea that speeds stamina up.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void StartingSnowGlobeLeadsIntoItsCabinWhereTeaGivesTheStaminaBuff(int cell)
        {
            var session = Start(beforeStart: folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "fenvalio.betterbeltbag.cfg"), "[5. Zones]\nStart with snow globe = true\n");
            });
            IntoRoom(cell);
            Assert.True(Pocket.Field("globeOnStand").GetValue<bool>());
            var room = new Vector3(2000f + 40f * cell, 1500f, 2000f);
            var globe = Pocket.Field("standGlobeColliders").GetValue<System.Collections.Generic.HashSet<Collider>>().Select(c => c.bounds.center).Single(c => Vector3.Distance(c, room) < 20f);
            var stand = new Vector3(globe.x, 1500f, globe.z) + (room - new Vector3(globe.x, 1500f, globe.z)).normalized * 1.2f;
            Run(string.Format(CultureInfo.InvariantCulture, "go {0} {1} {2}", stand.x, stand.y, stand.z),
                string.Format(CultureInfo.InvariantCulture, "look {0} {1} {2}", globe.x, globe.y, globe.z));
            Assert.Contains("Look inside", session.Player.cursorTip.text);
            Run("hold e 1.5", "wait 3");
            Assert.Equal(cell, Traverse.Create(PluginType("PocketDimension")).Method("CabinAt", session.Player.transform.position).GetValue<int>());

            // The kettle makes a cup of tea: its first sip starts the stamina buff.
            var kettle = Traverse.Create(Pocket.Field("cabins").GetValue<System.Collections.IDictionary>()[cell]).Field("Kettle").GetValue<Collider>().bounds.center;
            var player = session.Player.transform.position;
            var front = new Vector3(kettle.x, player.y, kettle.z) + (new Vector3(player.x, 0f, player.z) - new Vector3(kettle.x, 0f, kettle.z)).normalized * 1f;
            Run(string.Format(CultureInfo.InvariantCulture, "go {0} {1} {2}", front.x, front.y, front.z),
                string.Format(CultureInfo.InvariantCulture, "look {0} {1} {2}", kettle.x, kettle.y, kettle.z));
            Assert.Contains("Make a cup of tea", session.Player.cursorTip.text);
            Assert.False(Traverse.Create(PluginType("TeaBuff")).Property("Active").GetValue<bool>());
            Run("tap e", "wait 8");
            Assert.True(Traverse.Create(PluginType("TeaBuff")).Property("Active").GetValue<bool>());
        }
    }
}
