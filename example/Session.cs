// The host: does the mod loader's part (its folders, Chainloader.PluginInfos, a GameObject with
// Plugin added) and the game's part (the network, the game's own start-up in its order, the ship,
// the item list and the local player wearing a belt bag) on the stand-ins in ../stubs, then runs
// frames and a player's commands (Commands.cs). Program.cs and the tests start it the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;

namespace BagOfHolding.Example
{
    public sealed class SessionOptions
    {
        /// <summary>Host on this loopback port (0: a free one).</summary>
        public int HostPort;

        /// <summary>Join a host on this loopback port instead of hosting.</summary>
        public int? JoinPort;

        /// <summary>Host with no socket at all (one player).</summary>
        public bool Offline;

        /// <summary>Other plug-ins to load: lethalconfig, improvedbeltbag, backmuscles.</summary>
        public string[] With = new string[0];

        /// <summary>The working folder the loader's folders go under (default: the current one).</summary>
        public string Folder;

        /// <summary>The save's name (a rooted path keeps it out of the shared data folder).</summary>
        public string SaveFile = "LCSaveFile1";

        /// <summary>Frames paced to the clock, so two processes keep time together.</summary>
        public bool RealTime;

        /// <summary>A player without the plug-in: the loader doesn't load it.</summary>
        public bool Vanilla;
    }

    public sealed partial class Session : IDisposable
    {
        public const float FrameTime = 1f / 60f;
        private const string PluginLogSource = "Bag of Holding";

        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }
        public PlayerControllerB Player { get; private set; }
        public BeltBagItem Bag { get; private set; }
        public Plugin Plugin { get; private set; }
        public SelectableLevel[] Moons { get; private set; }
        public Dictionary<string, Item> Items { get; } = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        private readonly SessionOptions options;
        private readonly List<string> pluginLog = new List<string>();
        private readonly List<GameObject> players = new List<GameObject>();
        private const string SpawnRequest = "Example.Spawn", SpawnAnswer = "Example.Spawned";
        private ulong spawnedForMe;
        private DateTime clock;
        private QuickMenuManager quickMenu;
        private static Dictionary<FieldInfo, object> cleanStatics;

        private Session(SessionOptions options) => this.options = options;

        /// <summary>The running session; starting another ends it first.</summary>
        public static Session Current { get; private set; }

        public static Session Start(SessionOptions options = null)
        {
            Current?.Dispose();
            var session = Current = new Session(options ?? new SessionOptions());
            try
            {
                session.Begin();
            }
            catch
            {
                session.Dispose();
                throw;
            }
            return session;
        }

        private void Begin()
        {
            SnapshotPluginStatics();
            Logger.LineLogged += OnLogged;
            clock = DateTime.UtcNow;

            // The loader's part: its folders, the other plug-ins asked for, then Plugin on a GameObject.
            Paths.GameRootPath = Path.GetFullPath(options.Folder ?? Directory.GetCurrentDirectory());
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string name in options.With.Where(n => n.Trim().Length > 0))
                Stubs.OtherPlugins.Load(name);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            if (!options.Vanilla)
                Plugin = loader.AddComponent<Plugin>();

            // The game's part: the network, with the items' prefabs listed on it, then the game's own
            // start-up in the game's order.
            Network = NetworkManager.Create();
            var items = ScriptableObject.CreateInstance<AllItemsList>();
            foreach (var item in MakeItems())
            {
                items.itemsList.Add(item);
                Items[item.itemName] = item;
                Network.AddNetworkPrefab(item.spawnPrefab);
            }
            bool started = options.JoinPort is int join ? Network.StartClient(join)
                : options.Offline ? Network.StartHost() : Network.StartHost(options.HostPort);
            if (!started)
                throw new InvalidOperationException(options.JoinPort != null
                    ? $"No host answered on 127.0.0.1:{options.JoinPort}." : "The network could not start.");
            for (var until = DateTime.UtcNow.AddSeconds(10); !Network.IsConnectedClient; Thread.Sleep(10))
            {
                if (DateTime.UtcNow > until || !Network.IsListening)
                    throw new InvalidOperationException("The host never welcomed this client.");
                EngineLoop.Step(FrameTime);
            }
            Network.CustomMessagingManager.RegisterNamedMessageHandler(SpawnRequest, SpawnAsked);
            Network.CustomMessagingManager.RegisterNamedMessageHandler(SpawnAnswer, (sender, reader) => reader.ReadValueSafe(out spawnedForMe));

            new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            var gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            gameNetwork.isHostingGame = Network.IsHost;
            gameNetwork.currentSaveFileName = options.SaveFile;
            Frame();  // GameNetworkManager.Start, in the menu before the ship's scene.

            Moons = MakeMoons();
            var ship = new GameObject("HangarShip");
            var floor = new GameObject("ShipFloor", typeof(BoxCollider));
            floor.transform.SetParent(ship.transform, false);
            floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            floor.GetComponent<BoxCollider>().size = new Vector3(12f, 1f, 20f);
            floor.layer = 8;
            var room = new GameObject("ShipInnerRoomBounds", typeof(BoxCollider));
            room.transform.SetParent(ship.transform, false);
            room.transform.localPosition = new Vector3(0f, 2f, 0f);
            var roomBounds = room.GetComponent<BoxCollider>();
            roomBounds.size = new Vector3(12f, 4f, 20f);
            roomBounds.isTrigger = true;
            room.layer = 2;
            var props = new GameObject("PropsContainer");

            var roundObject = new GameObject("StartOfRound");
            roundObject.SetActive(false);
            Round = roundObject.AddComponent<StartOfRound>();
            Round.allItemsList = items;
            Round.elevatorTransform = ship.transform;
            Round.propsContainer = props.transform;
            Round.shipBounds = roomBounds;
            Round.shipInnerRoomBounds = roomBounds;
            Round.currentLevel = Moons[0];
            quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            for (ulong id = 0; id < 4; id++)
                players.Add(MakePlayer(id));
            Round.allPlayerScripts = players.Select(p => p.GetComponent<PlayerControllerB>()).ToArray();
            Player = Round.allPlayerScripts[(int)Network.LocalClientId];
            Round.localPlayerController = Player;
            gameNetwork.localPlayerController = Player;
            Round.activeCamera = Player.gameplayCamera;
            Round.audioListener = Player.gameplayCamera.GetComponentInChildren<AudioListener>();
            roundObject.SetActive(true);  // StartOfRound.Awake
            new GameObject("Terminal").AddComponent<Terminal>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            MakeHud();
            Frame();  // their Start, then the first Update

            if (Network.IsServer)
                Wear(Player, Spawn(Items["Belt bag"], Player.transform.position));
            else
            {
                // A client gets its belt bag, and what everyone carries, from the host.
                Round.SyncAlreadyHeldObjectsServerRpc((int)Network.LocalClientId);
                Until(() => Player.ItemSlots.OfType<BeltBagItem>().Any(), 10f);
            }
            Bag = Player.ItemSlots.OfType<BeltBagItem>().FirstOrDefault();
            Frame();
        }

        /// <summary>Runs frames until done or the seconds have passed on the clock; whether it was done.</summary>
        public bool Until(Func<bool> done, float seconds)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Frame())
            {
                if (DateTime.UtcNow > until)
                    return false;
                if (!options.RealTime)
                    Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Runs one frame: received messages, then the engine's frame at 60 a second.</summary>
        public void Frame()
        {
            if (Network != null)
                Network.ProcessMessages();
            JoinPlayers();
            EngineLoop.Step(FrameTime);
            if (options.RealTime)
            {
                clock = clock.AddSeconds(FrameTime);
                var ahead = clock - DateTime.UtcNow;
                if (ahead > TimeSpan.Zero)
                    Thread.Sleep(ahead);
                else if (ahead < TimeSpan.FromSeconds(-1))
                    clock = DateTime.UtcNow;
            }
        }

        /// <summary>Runs frames for that many simulated seconds.</summary>
        public void Step(float seconds)
        {
            for (int n = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)); n > 0; n--)
                Frame();
        }

        /// <summary>The plug-in's log lines since the last call.</summary>
        public List<string> TakeLog()
        {
            lock (pluginLog)
            {
                var lines = pluginLog.ToList();
                pluginLog.Clear();
                return lines;
            }
        }

        private void OnLogged(ManualLogSource source, LogLevel level, string text)
        {
            if (source.SourceName == PluginLogSource)
                lock (pluginLog)
                    pluginLog.Add($"[{level}] {text}");
        }

        // Each connected client gets its player, who comes into the game with a belt bag from the
        // host (a dead one is no newcomer); one who leaves drops what they carried, as the game does.
        private void JoinPlayers()
        {
            if (Round == null || Network == null || !Network.IsListening)
                return;
            var connected = Network.ConnectedClientsIds;
            foreach (var left in Round.allPlayerScripts.Where(o => o.isPlayerControlled && o != Player && !connected.Contains(o.playerClientId)))
            {
                left.DropAllHeldItems(true, true);
                left.isPlayerControlled = false;
            }
            foreach (ulong id in connected)
            {
                if (id >= (ulong)Round.allPlayerScripts.Length)
                    continue;
                var player = Round.allPlayerScripts[id];
                if (player == null || player.isPlayerControlled || player.isPlayerDead || player == Player)
                    continue;
                player.isPlayerControlled = true;
                if (Network.IsServer)
                    Wear(player, Spawn(Items["Belt bag"], player.transform.position));
            }
        }

        private GameObject MakePlayer(ulong id)
        {
            var body = new GameObject("Player" + (id == 0 ? "" : $" ({id})"));
            body.SetActive(false);
            body.layer = 3;
            body.transform.position = new Vector3(1.5f * id, 0f, -2f);
            body.AddComponent<NetworkObject>().ChangeOwnership(id);
            var player = body.AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = id;
            player.playerUsername = "Player #" + id;
            player.isPlayerControlled = id == Network.LocalClientId;
            player.currentItemSlot = 1;
            var head = new GameObject("CameraContainer");
            head.transform.SetParent(body.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.playerGlobalHead = head.transform;
            var eye = new GameObject("MainCamera", typeof(Camera));
            eye.transform.SetParent(head.transform, false);
            player.gameplayCamera = eye.GetComponent<Camera>();
            player.gameplayCamera.enabled = id == Network.LocalClientId;
            if (id == Network.LocalClientId)
            {
                eye.tag = "MainCamera";
                new GameObject("AudioListener", typeof(AudioListener)).transform.SetParent(eye.transform, false);
            }
            player.thisPlayerBody = body.transform;
            player.thisController = body.AddComponent<CharacterController>();
            player.playerBodyAnimator = body.AddComponent<Animator>();
            player.rightArmProceduralRig = head.AddComponent<ChainIKConstraint>();
            player.currentVoiceChatAudioSource = head.AddComponent<AudioSource>();
            player.voicePlayerState = new Dissonance.VoicePlayerState();
            player.quickMenuManager = quickMenu;
            body.SetActive(true);
            return body;
        }

        private void MakeHud()
        {
            var canvas = new GameObject("Systems/UI/Canvas", typeof(RectTransform), typeof(Canvas));
            var tip = new GameObject("CursorTip", typeof(RectTransform), typeof(TextMeshProUGUI));
            tip.transform.SetParent(canvas.transform, false);
            Player.cursorTip = tip.GetComponent<TextMeshProUGUI>();
            var icon = new GameObject("CursorIcon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(canvas.transform, false);
            Player.cursorIcon = icon.GetComponent<Image>();
            var hud = new GameObject("HUDManager");
            hud.transform.SetParent(canvas.transform, false);
            hud.AddComponent<HUDManager>();
        }

        // The items the plug-in looks up, by name or by what they are, and a few to carry.
        private static IEnumerable<Item> MakeItems()
        {
            yield return MakeItem<BeltBagItem>("Belt bag", 1.16f);
            yield return MakeItem<FlashlightItem>("Flashlight", 1.05f, battery: 60f, metal: true);
            yield return MakeItem<FlashlightItem>("Pro-flashlight", 1.05f, battery: 120f, metal: true);
            yield return MakeItem<TetraChemicalItem>("TZP-Inhalant", 1f, battery: 30f);
            yield return MakeItem<StunGrenadeItem>("Stun grenade", 1.05f, metal: true);
            yield return MakeItem<Shovel>("Shovel", 1.18f, metal: true);
            yield return MakeItem<PatcherTool>("Zap gun", 1.1f, battery: 30f, metal: true);
            yield return MakeItem<KnifeItem>("Kitchen knife", 1f, scrap: true, metal: true);
            yield return MakeItem<ShotgunItem>("Shotgun", 1.16f, scrap: true, metal: true);
            yield return MakeItem<GunAmmo>("Ammo", 1f, scrap: true, metal: true);
            yield return MakeItem<PhysicsProp>("Coffee mug", 1.05f, scrap: true);
            yield return MakeItem<PhysicsProp>("Rubber Ducky", 1f, scrap: true);
            yield return MakeItem<PhysicsProp>("Large axle", 1.16f, scrap: true, metal: true, twoHanded: true);
            // The ship's sticky note: the plug-in makes its own note from its prefab and paper texture.
            var note = MakeItem<PhysicsProp>("Sticky note", 1f);
            note.spawnPrefab.name = "StickyNoteItem";
            var paper = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            paper.SetPixels(Enumerable.Repeat(new Color(0.95f, 0.9f, 0.55f), 64 * 32).ToArray());
            note.spawnPrefab.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { mainTexture = paper };
            yield return note;
        }

        private static Item MakeItem<T>(string name, float weight, bool scrap = false, float battery = 0f,
            bool metal = false, bool twoHanded = false) where T : GrabbableObject
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.weight = weight;
            item.isScrap = scrap;
            item.requiresBattery = battery > 0f;
            item.batteryUsage = battery;  // seconds a full battery lasts while on
            item.isConductiveMetal = metal;
            item.twoHanded = item.twoHandedAnimation = twoHanded;
            item.minValue = scrap ? 20 : 0;
            item.maxValue = scrap ? 80 : 0;
            item.toolTips = new string[0];
            item.dropSFX = AudioClip.Create(name + " drop", 22050, 1, 44100, false);  // half a second
            // Kept as the game keeps an asset: active itself under an inactive holder, so that it
            // never runs and its copies (the game's or the plug-in's) come out active.
            var holder = new GameObject(name + " prefab");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.transform.SetParent(holder.transform, false);
            prefab.name = name.Replace(" ", "");
            prefab.layer = 6;
            prefab.transform.localScale = Vector3.one * 0.3f;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<AudioSource>();
            var grabbable = prefab.AddComponent<T>();
            grabbable.itemProperties = item;
            grabbable.mainObjectRenderer = prefab.GetComponent<MeshRenderer>();
            if (grabbable is FlashlightItem flashlight)
            {
                var bulb = new GameObject("Light", typeof(Light));
                bulb.transform.SetParent(prefab.transform, false);
                flashlight.flashlightBulb = bulb.GetComponent<Light>();
                flashlight.flashlightBulb.enabled = false;
            }
            if (grabbable is BeltBagItem)
            {
                // The bag's own trigger, which the game's interact ray finds before the bag.
                var opening = new GameObject("BeltBagTrigger", typeof(BoxCollider));
                opening.transform.SetParent(prefab.transform, false);
                opening.layer = 9;
                var box = opening.GetComponent<BoxCollider>();
                box.size = Vector3.one * 1.2f;
                box.isTrigger = true;
                opening.AddComponent<InteractTrigger>().hoverTip = "Check bag : [E]";
            }
            item.spawnPrefab = prefab;
            return item;
        }

        // Moons with the enemies the stand-ins have.
        private static SelectableLevel[] MakeMoons() =>
            new[] { "41 Experimentation", "220 Assurance", "56 Vow", "8 Titan" }.Select(name =>
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.name = name.Substring(name.IndexOf(' ') + 1) + "Level";
                level.PlanetName = name;
                var jester = ScriptableObject.CreateInstance<EnemyType>();
                jester.name = jester.enemyName = "Jester";
                var prefab = new GameObject("JesterEnemy", typeof(CapsuleCollider));
                prefab.SetActive(false);
                prefab.layer = 19;
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                prefab.AddComponent<NetworkObject>();
                prefab.AddComponent<JesterAI>().enemyType = jester;
                jester.enemyPrefab = prefab;
                level.Enemies.Add(new SpawnableEnemyWithRarity(jester, 30));
                return level;
            }).ToArray();

        /// <summary>
        /// Makes an item where the game would spawn it: a copy of its prefab, spawned on the network.
        /// A client asks the host, which spawns it for everyone, and waits for its copy.
        /// </summary>
        public GrabbableObject Spawn(Item item, Vector3 at)
        {
            if (!Network.IsServer)
            {
                spawnedForMe = 0;
                var ask = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
                ask.WriteValueSafe(Round.allItemsList.itemsList.IndexOf(item));
                ask.WriteValueSafe(at);
                Network.CustomMessagingManager.SendNamedMessage(SpawnRequest, NetworkManager.ServerClientId, ask);
                NetworkObject made = null;
                if (!Until(() => spawnedForMe != 0 && Network.SpawnManager.SpawnedObjects.TryGetValue(spawnedForMe, out made), 10f))
                    throw new InvalidOperationException($"The host never made the {item.itemName}.");
                return made.GetComponent<GrabbableObject>();
            }
            var copy = UnityEngine.Object.Instantiate(item.spawnPrefab, at, Quaternion.identity);
            copy.name = item.spawnPrefab.name;
            copy.transform.SetParent(Player != null && Player.isInElevator ? Round.elevatorTransform : Round.propsContainer, true);
            copy.SetActive(true);
            var grabbable = copy.GetComponent<GrabbableObject>();
            if (item.requiresBattery)
                grabbable.insertedBattery = new Battery(false, 1f);
            var net = copy.GetComponent<NetworkObject>();
            net.Spawn();
            // As the game's round does: the value goes to every player's copy.
            if (item.isScrap)
                RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new[] { UnityEngine.Random.Range(item.minValue, item.maxValue) });
            return grabbable;
        }

        // A client's request for an item: the host spawns it and tells that client its id.
        private void SpawnAsked(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out Vector3 at);
            var made = Spawn(Round.allItemsList.itemsList[index], at);
            var answer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            answer.WriteValueSafe(made.NetworkObjectId);
            Network.CustomMessagingManager.SendNamedMessage(SpawnAnswer, sender, answer);
        }

        /// <summary>Puts an item on a player as a loaded save does: in a free slot other than the hand's, pocketed.</summary>
        public void Wear(PlayerControllerB player, GrabbableObject item)
        {
            int slot = Enumerable.Range(0, player.ItemSlots.Length)
                .Where(i => player.ItemSlots[i] == null).OrderBy(i => i == player.currentItemSlot).DefaultIfEmpty(-1).First();
            if (slot >= 0)
                player.SyncHeldObjectClientRpc(item.NetworkObject, slot);
        }

        public void Dispose()
        {
            if (Current != this)
                return;
            Current = null;
            Logger.LineLogged -= OnLogged;
            // Nothing stays pressed into the next session.
            foreach (UnityEngine.InputSystem.Key key in Enum.GetValues(typeof(UnityEngine.InputSystem.Key)))
                if (key != UnityEngine.InputSystem.Key.None)
                    UnityEngine.InputSystem.Keyboard.current[key].Set(false);
            var mouse = UnityEngine.InputSystem.Mouse.current;
            foreach (var button in new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton })
                button.Set(false);
            mouse.WarpCursorPosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            if (Network != null)
                Network.Shutdown();
            new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
            EngineLoop.Reset();
            Chainloader.PluginInfos.Clear();
            LethalConfig.LethalConfigManager.Items.Clear();
            RestorePluginStatics();
        }

        // The plug-in's statics as they stood before its first start, so that each session starts
        // fresh: plain values and null references put back, collections emptied and refilled.
        private static void SnapshotPluginStatics()
        {
            if (cleanStatics != null)
                return;
            cleanStatics = new Dictionary<FieldInfo, object>();
            foreach (var field in PluginStatics())
            {
                try
                {
                    object value = field.GetValue(null);
                    cleanStatics[field] = IsCollection(value) ? ((System.Collections.IEnumerable)value).Cast<object>().ToList() : value;
                }
                catch (Exception)
                {
                    // A type whose initialiser needs the game is left as it is.
                }
            }
        }

        private static void RestorePluginStatics()
        {
            if (cleanStatics == null)
                return;
            foreach (var (field, clean) in cleanStatics)
            {
                try
                {
                    Restore(field, clean);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Could not reset {field.DeclaringType.Name}.{field.Name}: {e.Message}");
                }
            }
        }

        private static void Restore(FieldInfo field, object clean)
        {
            object now = field.GetValue(null);
            if (now is Array array && clean is List<object> cells)
            {
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(i < cells.Count ? cells[i] : null, i);
            }
            else if (IsCollection(now) && clean is List<object> entries)
            {
                var type = now.GetType();
                type.GetMethod("Clear", Type.EmptyTypes)?.Invoke(now, null);
                var add = type.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
                var put = type.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 2);
                foreach (object entry in entries)
                {
                    if (put != null && entry != null && entry.GetType().Name.StartsWith("KeyValuePair"))
                        put.Invoke(now, new[] { entry.GetType().GetProperty("Key").GetValue(entry), entry.GetType().GetProperty("Value").GetValue(entry) });
                    else
                        add?.Invoke(now, new[] { entry });
                }
            }
            else if (!field.IsInitOnly)
                field.SetValue(null, clean is List<object> ? null : clean);
        }

        private static bool IsCollection(object value) =>
            value is System.Collections.ICollection ||
            value != null && value.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>));

        private static IEnumerable<FieldInfo> PluginStatics() =>
            typeof(Plugin).Assembly.GetTypes()
                .Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral);
    }
}
