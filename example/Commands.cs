// The commands a run takes, one a line: what a player does (keys, mouse, looking, moving, items)
// and what the game does (landing, leaving, days, saving, firing, enemies), and `status`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BagOfHolding.Example
{
    public sealed partial class Session
    {
        /// <summary>
        /// The text for `help`, also added to every unknown-command reply; a command added to the
        /// switch in Run needs a place here too.
        /// </summary>
        public const string Help =
            "Commands: wait SECONDS | press KEY | release KEY | tap KEY | hold KEY SECONDS (keys: c, e, r, f, ctrl, tab, 1 ...; " +
            "mouse buttons: left, right, middle) | click [BUTTON] | scroll N | point DX DY | look X Y Z | look NAME | " +
            "go X Y Z | go NAME | give ITEM | drop | switch SLOT | put ITEM | take ROW | land [MOON] | leave | next day | save | fired | " +
            "spawn ENEMY | storm | terminal WORDS | set SETTING VALUE | menu | status | items | help";

        /// <summary>Runs one command line and returns what it prints; a command it can't do says why.</summary>
        public string Run(string line)
        {
            // A null separator splits on any whitespace and empty entries are dropped, so "  go
            // bag " gives the words "go" and "bag".
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # print nothing, so a script of commands can
            // hold its own comments.
            if (words.Length == 0 || words[0].StartsWith("#"))
                return "";
            // Everything after the command, joined again with single spaces and keeping its case,
            // so "give  Pro  flashlight" hands Give "Pro flashlight".
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                // Only the command word is lowered; names and values after it keep their case.
                string command = words[0].ToLowerInvariant();
                switch (command)
                {
                    case "wait":
                        // wait moves the game on by the given seconds through Step.
                        Step(Number(words, 1));
                        return "";
                    case "press":
                        // The control stays down until a release names it; the frame lets the game
                        // read the change.
                        Control(rest).Set(true);
                        Frame();
                        return "";
                    case "release":
                        Control(rest).Set(false);
                        Frame();
                        return "";
                    case "tap":
                    case "click":
                        // click with no word clicks the left mouse button; tap always needs a
                        // name. The frame between down and up is needed because setting both with
                        // no frame between means no frame ever sees the control down.
                        var tapped = Control(command == "click" && rest.Length == 0 ? "left" : rest);
                        tapped.Set(true);
                        Frame();
                        tapped.Set(false);
                        Frame();
                        return "";
                    case "hold":
                        // Unlike press, hold takes the key from the second word only and the
                        // seconds from the third; with no key, Control is given "" and rejects it.
                        var held = Control(words.Length > 1 ? words[1] : "");
                        float seconds = Number(words, 2);
                        held.Set(true);
                        Step(seconds);
                        held.Set(false);
                        Frame();
                        return "";
                    case "scroll":
                        // Each step of N is 120 units of vertical scroll: "scroll -1" sets (0,
                        // -120).
                        Mouse.current.scroll.Set(new Vector2(0f, Number(words, 1) * 120f));
                        Frame();
                        return "";
                    case "point":
                        // DX and DY are pixel offsets from the screen's centre. The delta is the
                        // move from the present position, so the game sees the mouse travel there:
                        // on a 1920 by 1080 screen, "point 10 -20" sets the position to (970,
                        // 520).
                        var at = new Vector2(Screen.width / 2f + Number(words, 1), Screen.height / 2f + Number(words, 2));
                        Mouse.current.delta.Set(at - Mouse.current.position.ReadValue());
                        Mouse.current.position.Set(at);
                        Frame();
                        return "";
                    case "look":
                        return Look(words, rest);
                    case "go":
                        return Go(words, rest);
                    case "give":
                        return Give(rest);
                    case "drop":
                        if (Player.currentlyHeldObjectServer == null)
                            return "Nothing in hand to drop.";
                        Player.DiscardHeldObject();
                        Frame();
                        return "";
                    case "switch":
                        // Slots are counted from 1 for the user and from 0 inside, so "switch 1"
                        // is slot 0.
                        int slot = (int)Number(words, 1) - 1;
                        if (slot < 0 || slot >= Player.ItemSlots.Length)
                            return $"There are slots 1 to {Player.ItemSlots.Length}.";
                        // As the game's slot keys do: switch here, then tell the others through the host.
                        AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot").Invoke(Player, new object[] { slot, null });
                        AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc").Invoke(Player, new object[] { slot });
                        Frame();
                        return "";
                    case "put":
                        // " in the bag" is 11 characters, so "put flashlight in the bag" puts
                        // "flashlight".
                        return Put(rest.EndsWith(" in the bag") ? rest.Substring(0, rest.Length - 11) : rest);
                    case "take":
                        // Rows are counted from 1 for the user, as the bag's screen is read in
                        // Status.
                        return TakeOut((int)Number(words, 1) - 1);
                    case "land":
                        return Land(rest);
                    case "leave":
                        return Leave();
                    // Any words after "next" are ignored. On a moon it does what leave does; in
                    // orbit the day is ended there. The day shown is daysSpent plus one, so
                    // daysSpent 0 reads as day 1.
                    case "next":
                        if (!Round.inShipPhase)
                            return Leave();
                        Round.EndOfGame();
                        Frame();
                        return $"The day is over: day {Round.gameStats.daysSpent + 1}.";
                    case "save":
                        GameNetworkManager.Instance.SaveGameValues();
                        return "Saved.";
                    case "fired":
                        // The game's deadline firing is run at once, whatever the day or the
                        // quota.
                        Round.FirePlayersAfterDeadline();
                        Frame();
                        return "Fired: the save starts over.";
                    case "spawn":
                        return SpawnEnemy(rest);
                    case "storm":
                        return Storm();
                    case "terminal":
                        return TypeAtTerminal(rest);
                    case "status":
                        return Status();
                    case "items":
                        return "Items: " + string.Join(", ", Items.Keys);
                    case "set":
                        return Set(words);
                    case "menu":
                        return Menu();
                    case "help":
                        return Help;
                    default:
                        return $"Unknown command \"{words[0]}\". {Help}";
                }
            }
            catch (CommandException e)
            {
                return e.Message;
            }
            catch (Exception e)
            {
                // Methods called through reflection (as switch and spawn do) wrap their error in a
                // TargetInvocationException, so the inner error is the one reported.
                var cause = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return $"\"{line.Trim()}\" failed: {cause.GetType().Name}: {cause.Message}";
            }
        }

        /// <summary>
        /// Thrown by the helpers on bad input, so that Run prints only the message and not a
        /// failure report.
        /// </summary>
        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same whatever the machine's
        /// locale. The place is the word's index: "wait" alone gives "\"wait\" needs a number at
        /// place 1".
        /// </summary>
        private static float Number(string[] words, int at)
        {
            if (words.Length <= at || !float.TryParse(words[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new CommandException($"\"{words[0]}\" needs a number at place {at}.");
            return value;
        }

        /// <summary>
        /// Three numbers at at, at + 1 and at + 2; any one missing or unreadable throws through
        /// Number.
        /// </summary>
        private static Vector3 Point(string[] words, int at) => new Vector3(Number(words, at), Number(words, at + 1), Number(words, at + 2));

        // A key by its name (c, e, tab, 1, space, shift ...) or a mouse button (left, right, middle).
        private static ButtonControl Control(string name)
        {
            // Short names are mapped onto the input system's Key names ("ctrl" to LeftCtrl), and a
            // single digit becomes the top-row digit key: "1" is Key.Digit1. The parse ignores
            // case, so "leftshift" finds LeftShift; an empty name or Key.None is refused.
            string key = name.Trim().ToLowerInvariant();
            switch (key)
            {
                case "left": case "lmb": return Mouse.current.leftButton;
                case "right": case "rmb": return Mouse.current.rightButton;
                case "middle": case "mmb": return Mouse.current.middleButton;
                case "shift": key = "leftshift"; break;
                case "ctrl": key = "leftctrl"; break;
                case "alt": key = "leftalt"; break;
                case "esc": key = "escape"; break;
            }
            if (key.Length == 1 && char.IsDigit(key[0]))
                key = "digit" + key;
            if (key.Length == 0 || !Enum.TryParse(key, true, out Key parsed) || parsed == Key.None)
                throw new CommandException($"No key called \"{name}\".");
            return Keyboard.current[parsed];
        }

        // Turns the player (yaw) and the camera (pitch) toward a point or a named object.
        private string Look(string[] words, string name)
        {
            Vector3 target;
            // Coordinates are taken only when exactly three words follow and the first reads as a
            // number; anything else, such as "look 1 2", is looked up as a name.
            if (words.Length == 4 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                target = Point(words, 1);
            else
            {
                var found = Find(name);
                if (found == null)
                    return $"Nothing called \"{name}\" to look at.";
                var collider = found.GetComponentInChildren<Collider>();
                // A collider's centre is used where there is one, since the object's own position
                // can sit at its base.
                target = collider != null ? collider.bounds.center : found.transform.position;
            }
            Vector3 eye = Player.gameplayCamera.transform.position;
            Vector3 way = target - eye;
            // Yaw 0 faces +z, so a way of (1, 0, 1) gives 45 degrees. The pitch is negated because
            // a positive x rotation tilts the view down: a way of (0, 1, 1) gives -45, looking up.
            float yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(way.y, new Vector2(way.x, way.z).magnitude) * Mathf.Rad2Deg;
            // The yaw turns the whole player and the pitch only the camera, inside it; roll is
            // always 0.
            Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Player.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            Frame();
            return "";
        }

        // To a point, or to a named object: a step short of it, on the floor it stands on.
        private string Go(string[] words, string name)
        {
            Vector3 to;
            // Read as in Look: three numbers after "go" are a point, anything else a name.
            if (words.Length == 4 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                to = Point(words, 1);
            else
            {
                var found = Find(name);
                if (found == null)
                    return $"Nothing called \"{name}\" to go to.";
                // The way is flattened so the stop is 1.2 units short across the ground, on the
                // player's side, at the object's own height: from (0, 0, 0) to an object at (5, 3,
                // 0) the player lands at (3.8, 3, 0). Standing almost on top of it, the step back
                // is along -z.
                Vector3 way = found.transform.position - Player.transform.position;
                way.y = 0f;
                to = found.transform.position - (way.magnitude > 0.01f ? way.normalized : Vector3.forward) * 1.2f;
            }
            // Going into the facility (below -80, short of the bag rooms) or back out of it passes its
            // entrance, which sets the player's flag as the game's entrance does.
            bool wasInFacility = InFacility(Player.transform.position);
            // The region is read before the teleport; afterwards the old position is gone.
            Player.TeleportPlayer(to);
            // The flag only changes on a crossing, so a go that stays inside or stays outside
            // leaves it as it was.
            if (InFacility(to) != wasInFacility)
                Player.isInsideFactory = !wasInFacility;
            Frame();
            return "";
        }

        /// <summary>
        /// Below y -80 and with x under 1500: (0, -100, 0) is in the facility, (2000, -100, 0) is
        /// not.
        /// </summary>
        private static bool InFacility(Vector3 at) => at.y < -80f && at.x < 1500f;

        // A named object: the player's bag ("bag"), a player, an item or any object by its name.
        private GameObject Find(string name)
        {
            // "bag" always means the player's own bag, and nothing when the player has none.
            if (name.Equals("bag", StringComparison.OrdinalIgnoreCase))
                return Bag != null ? Bag.gameObject : null;
            // Every active object but the player and what it carries, searched three times in
            // order: the object's exact name, then the item name of an item nobody holds, then any
            // object whose name contains the text, each ignoring case. The first match in the
            // engine's listing order wins.
            var objects = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(g => g.activeInHierarchy && g != Player.gameObject && !g.transform.IsChildOf(Player.transform)).ToList();
            return objects.FirstOrDefault(g => g.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? objects.FirstOrDefault(g => g.GetComponent<GrabbableObject>() is GrabbableObject item && item.itemProperties != null
                    && item.itemProperties.itemName.Equals(name, StringComparison.OrdinalIgnoreCase) && !item.isHeld)
                ?? objects.FirstOrDefault(g => g.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Looked up after trimming; an unknown name throws, listing every item.
        /// </summary>
        private Item ItemNamed(string name) =>
            Items.TryGetValue(name.Trim(), out var item) ? item
                : throw new CommandException($"No item called \"{name}\". Items: {string.Join(", ", Items.Keys)}.");

        // The game's pickup: the item is made in front of the player and grabbed into a free slot.
        private string Give(string name)
        {
            var item = ItemNamed(name);
            // Death and a full inventory are checked first, so no item is made that could not be
            // picked up.
            if (Player.isPlayerDead)
                return "The player is dead.";
            if (!Player.ItemSlots.Contains(null))
                return "No free slot.";
            // Made half a unit ahead of the player and one unit up.
            var made = Spawn(item, Player.transform.position + Player.transform.forward * 0.5f + Vector3.up);
            Player.BeginGrabObject(made);
            // Waits the longer of the item's and the player's grab animation times plus 0.1
            // seconds: 0.4 and 0.3 wait 0.5.
            Step(Mathf.Max(made.itemProperties.grabAnimationTime, Player.grabObjectAnimationTime) + 0.1f);
            // Success is judged by the item being in a slot, not by the grab call.
            return Array.IndexOf(Player.ItemSlots, made) >= 0 ? "" : $"The {item.itemName} was not picked up.";
        }

        // The game's way into a bag: the item is made by the bag and the bag asks the host to take it.
        private string Put(string name)
        {
            var item = ItemNamed(name);
            if (Bag == null)
                return "The player has no belt bag.";
            // Made at the bag itself, then handed to the bag's own adding.
            var made = Spawn(item, Bag.transform.position);
            Bag.TryAddObjectToBag(made);
            // The bag's tryingAddToBag is the condition waited on, with 5 as the limit given to
            // Until.
            Until(() => !Bag.tryingAddToBag, 5f);
            Frame();
            // Success is judged by the bag's list holding the new item.
            return Bag.objectsInBag.Contains(made) ? "" : $"The bag did not take the {item.itemName}.";
        }

        // A row of the bag's open screen (F with the bag in hand) taken out, as clicking it there does.
        private string TakeOut(int row)
        {
            // Taking out works only through the open screen, on the bag it shows.
            var screen = UnityEngine.Object.FindObjectOfType<BeltBagInventoryUI>();
            if (screen == null || screen.currentBeltBag == null)
                return "The bag's screen is shut: tap f with the bag in hand.";
            if (row < 0 || row >= screen.currentBeltBag.objectsInBag.Count)
                return $"The bag has {screen.currentBeltBag.objectsInBag.Count} rows.";
            screen.RemoveItemFromUI(row);
            Frame();
            return "";
        }

        private string Land(string name)
        {
            // Landing only from orbit. A name matches any moon whose name contains it, the first
            // in Moons order; with no name the current level is kept.
            if (!Round.inShipPhase)
                return "The ship has already landed.";
            if (name.Length > 0)
            {
                var moon = Moons.FirstOrDefault(m => m.PlanetName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (moon == null)
                    return $"No moon called \"{name}\". Moons: {string.Join(", ", Moons.Select(m => m.PlanetName))}.";
                Round.currentLevel = moon;
            }
            Round.StartGame();
            Frame();
            return $"Landed on {Round.currentLevel.PlanetName}.";
        }

        private string Leave()
        {
            if (Round.inShipPhase)
                return "The ship is in orbit.";
            // The ship leaves, a second of game time passes, any StormyWeather object is
            // destroyed, and then the day is ended.
            Round.ShipLeave();
            Step(1f);
            var storm = UnityEngine.Object.FindObjectOfType<StormyWeather>();
            if (storm != null)
                UnityEngine.Object.Destroy(storm.gameObject);
            Round.EndOfGame();
            Frame();
            return $"The ship left; the day is over: day {Round.gameStats.daysSpent + 1}.";
        }

        // The day's weather turns stormy, as the game turns on its StormyWeather on a stormy moon.
        private string Storm()
        {
            if (Round.inShipPhase)
                return "Storms come on a moon: land first.";
            // A new storm is only made when none exists, so repeated storm commands don't stack
            // them.
            if (UnityEngine.Object.FindObjectOfType<StormyWeather>() == null)
                new GameObject("StormyWeather").AddComponent<StormyWeather>();
            Frame();
            return $"A storm rolls in over {Round.currentLevel.PlanetName}.";
        }

        // A line typed at the ship's terminal: the page it leads to.
        private string TypeAtTerminal(string sentence)
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // With no terminal in the scene, or no page for the sentence, the same "nothing for"
            // reply is given.
            var page = terminal != null ? terminal.ParsePlayerSentence(sentence) : null;
            return page != null ? page.displayText : $"The terminal has nothing for \"{sentence}\".";
        }

        // An enemy from the moon's list, spawned by the game's round manager at a vent.
        private string SpawnEnemy(string name)
        {
            // Enemies need a level, a landed ship and the host, checked in that order.
            var level = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
            if (level == null || Round.inShipPhase)
                return "Enemies spawn on a moon: land first.";
            if (!Network.IsServer)
                return "Only the host spawns enemies.";
            // Only enemies on the current moon's list can be spawned, matched by their full name
            // ignoring case.
            var entry = level.Enemies.FirstOrDefault(e => e.enemyType != null && e.enemyType.enemyName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return $"No enemy called \"{name}\" on {level.PlanetName}: {string.Join(", ", level.Enemies.Select(e => e.enemyType.enemyName))}.";
            // A vent of its own is made five units ahead of the player, and the round manager's
            // private SpawnEnemy is called with it through reflection.
            var vent = new GameObject("EnemyVent").AddComponent<EnemyVent>();
            vent.transform.position = Player.transform.position + Player.transform.forward * 5f;
            var enemy = (EnemyAI)AccessTools.Method(typeof(RoundManager), "SpawnEnemy").Invoke(RoundManager.Instance, new object[] { entry.enemyType, vent.transform });
            Frame();
            return enemy != null ? $"Spawned {entry.enemyType.enemyName} at {Format(enemy.transform.position)}." : $"The {name} did not spawn.";
        }

        // A setting changed as in the settings menu (a name such as "BagWeight" or "Chair heal rate", then
        // the value); refused where LethalConfig's menu locks it.
        private string Set(string[] words)
        {
            // The last word is the value and the words between it and the command are the name:
            // "set Chair heal rate 2" gives the name "Chair heal rate" and the value "2". With
            // fewer than three words the name is empty and the reply below is "No setting".
            string name = string.Join(" ", words.Skip(1).Take(words.Length - 2));
            // Settings are the ConfigEntryBase values in Plugin's private static fields, matched
            // by key ignoring case.
            var entry = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(f => f.GetValue(null))
                .OfType<ConfigEntryBase>().FirstOrDefault(e => e.Definition.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (words.Length < 3 || entry == null)
                return $"No setting called \"{name}\".";
            // The lock is checked only for entries LethalConfig has a menu item for; any other
            // entry is set freely.
            var menu = LethalConfigManager.Items.FirstOrDefault(i => i.BaseConfigEntry == entry);
            if (menu != null && !menu.CanModify())
                return $"{entry.Definition.Key} is locked: {menu.CanModify().Reason}";
            // The value is given as text and parsed by the entry; the reply reads it back, showing
            // what the entry holds after the change.
            entry.SetSerializedValue(words[words.Length - 1]);
            Frame();
            return $"{entry.Definition.Key} = {entry.GetSerializedValue()}";
        }

        // LethalConfig's menu as the player sees it: each entry, its value and why it is locked.
        private static string Menu()
        {
            // An empty item list is taken to mean LethalConfig isn't loaded.
            if (LethalConfigManager.Items.Count == 0)
                return "No settings menu (LethalConfig isn't loaded).";
            return string.Join(Environment.NewLine, LethalConfigManager.Items.Select(i =>
                $"{i.Section} / {i.Name} = {i.BaseConfigEntry.GetSerializedValue()}{(i.CanModify() ? "" : " (locked: " + i.CanModify().Reason + ")")}"));
        }

        /// <summary>
        /// How many HUD tips and camera shakes earlier Status calls have shown, so that each Status
        /// lists only new ones.
        /// </summary>
        private int tipsSeen, shakesSeen;

        /// <summary>What the player would see and what the game holds; tips and log lines since the last status.</summary>
        public string Status()
        {
            var text = new StringBuilder();
            var p = Player;
            text.AppendLine($"Position: {Format(p.transform.position)} facing {p.transform.eulerAngles.y:0} deg; zone: {Zone()}");
            text.AppendLine($"Round: {(Round.inShipPhase ? "in orbit" : "landed on " + Round.currentLevel.PlanetName)}, day {Round.gameStats.daysSpent + 1}");
            var held = p.currentlyHeldObjectServer;
            // A value is shown only for scrap.
            text.AppendLine($"Held: {Name(held)}{(held != null && held.itemProperties.isScrap ? $" (value {held.scrapValue})" : "")} (slot {p.currentItemSlot + 1})");
            text.AppendLine("Slots: " + string.Join(" | ", p.ItemSlots.Select((s, i) => $"{i + 1}: {Name(s)}")));
            // Every belt bag in the slots, with what it holds and, for items with a battery, the
            // charge as a percentage.
            foreach (var bag in p.ItemSlots.OfType<BeltBagItem>())
                text.AppendLine($"Bag {bag.NetworkObjectId}: {(bag.objectsInBag.Count == 0 ? "empty" : string.Join(", ", bag.objectsInBag.Select(o => Name(o) + (o.insertedBattery != null ? $" {o.insertedBattery.charge:0%}" : ""))))}");
            var screen = UnityEngine.Object.FindObjectOfType<BeltBagInventoryUI>();
            if (screen != null && screen.currentBeltBag != null)
                text.AppendLine($"Bag screen: bag {screen.currentBeltBag.NetworkObjectId}: " + string.Join(", ", screen.currentBeltBag.objectsInBag.Select((o, i) => $"{i + 1} {Name(o)}")));
            // Weight 1 is empty-handed; the pounds are the excess times 105, clamped to 0 to 100
            // before the multiply: 1.2 shows 21 lb.
            text.AppendLine($"Carry weight: {p.carryWeight:0.00} ({Mathf.RoundToInt(Mathf.Clamp(p.carryWeight - 1f, 0f, 100f) * 105f)} lb); health: {p.health}{(p.isPlayerDead ? " (dead)" : "")}");
            text.AppendLine($"Cursor tip: {(p.cursorTip != null ? p.cursorTip.text.Replace("\n", " / ") : "")}");
            text.AppendLine("Wheel: " + Wheel());
            text.AppendLine("Enemies: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<EnemyAI>()
                .Select(e => $"{(e.enemyType != null ? e.enemyType.enemyName : e.name)} at {Format(e.transform.position)}{(e.isEnemyDead ? " (dead)" : "")}")));
            var weather = UnityEngine.Object.FindObjectOfType<StormyWeather>();
            if (weather != null)
                text.AppendLine("Storm: lightning aims at " + (weather.targetingMetalObject != null ? Name(weather.targetingMetalObject) : "nothing"));
            var hud = HUDManager.Instance;
            if (hud != null)
            {
                text.AppendLine("Control tips: " + string.Join(" | ", hud.controlTips.Where(t => !string.IsNullOrEmpty(t))));
                // Math.Min keeps Skip in range if the list has shrunk below the count already
                // seen; the whole list is then shown.
                text.AppendLine("Tips shown: " + string.Join(" | ", hud.tips.Skip(Math.Min(tipsSeen, hud.tips.Count))));
                tipsSeen = hud.tips.Count;
                text.AppendLine("Camera shakes: " + string.Join(", ", hud.shakes.Skip(Math.Min(shakesSeen, hud.shakes.Count))));
                shakesSeen = hud.shakes.Count;
            }
            // Port 0 on a host means no socket. Only players who are controlled or dead are
            // listed.
            text.AppendLine("Network: " + (Network.IsHost ? (Network.Port == 0 ? "host with no socket" : $"host on port {Network.Port}") : $"client {Network.LocalClientId} of port {Network.Port}")
                + "; players: " + string.Join(", ", Round.allPlayerScripts.Where(o => o.isPlayerControlled || o.isPlayerDead)
                    .Select(o => $"{o.playerUsername}{(o == p ? " (you)" : "")} at {Format(o.transform.position)}{(o.isCrouching ? " crouching" : "")}"
                        + (o.isPlayerDead ? " dead, " + (o.deadBody != null ? "body at " + Format(o.deadBody.transform.position) : "no body") : "")
                        + (o.currentlyHeldObjectServer != null ? " holding " + Name(o.currentlyHeldObjectServer) : ""))));
            // The sounds started within earshot (25 m of the ears) since the last status.
            var ears = Round.audioListener != null ? Round.audioListener.transform.position : p.transform.position;
            // Clips heard are listed once each; the list of started sounds is cleared afterwards,
            // far ones included, so the next status shows only newer sounds.
            text.AppendLine("Heard: " + string.Join(", ", AudioSource.Started.Where(s => Vector3.Distance(s.At, ears) < 25f).Select(s => s.Clip).Distinct()));
            AudioSource.Started.Clear();
            // TakeLog gives the log lines since the last call.
            var log = TakeLog();
            text.Append("Log:" + (log.Count == 0 ? " (nothing new)" : Environment.NewLine + string.Join(Environment.NewLine, log.Select(l => "  " + l))));
            return text.ToString();
        }

        // The item wheel as the player sees it: closed, or open with its items and the one pointed at.
        private static string Wheel()
        {
            // The wheel is read through reflection: a missing WheelController type or a false
            // static isOpen reads as closed, and an open wheel with no live instance found reads
            // just as open. The hovered entry is marked with *.
            var type = typeof(Plugin).Assembly.GetType("BagOfHolding.WheelController");
            if (type == null || !Traverse.Create(type).Field("isOpen").GetValue<bool>())
                return "closed";
            var wheel = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(b => b.GetType() == type);
            if (wheel == null)
                return "open";
            var entries = Traverse.Create(wheel).Field("entries").GetValue<System.Collections.IList>();
            int hovered = Traverse.Create(wheel).Field("hovered").GetValue<int>();
            var names = entries.Cast<object>().Select((e, i) => (i == hovered ? "*" : "") + Name(Traverse.Create(e).Field("Item").GetValue<GrabbableObject>()));
            return "open: " + string.Join(", ", names);
        }

        /// <summary>
        /// Shows "empty" for no item, and the object's name when it has no item properties.
        /// </summary>
        private static string Name(GrabbableObject item) =>
            item == null ? "empty" : item.itemProperties != null ? item.itemProperties.itemName : item.name;

        /// <summary>
        /// Two decimals with the invariant culture, so a point always reads as (1.00, -2.50, 0.00)
        /// whatever the machine's locale.
        /// </summary>
        private static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        // Where the player is: a bag's room (or a zone past it) from the plug-in, else the ship,
        // the facility or outside; and the object underfoot.
        private string Zone()
        {
            // A visit held by the plug-in's PocketDimension instance means the player is in a
            // bag's room; failing that the ship's inner room bounds, then the player's facility
            // flag, decide the zone.
            var pocket = Traverse.Create(typeof(Plugin).Assembly.GetType("BagOfHolding.PocketDimension")).Field("Instance").GetValue();
            var visit = pocket != null ? Traverse.Create(pocket).Field("visit").GetValue() : null;
            string zone = visit != null ? "inside a bag"
                : Round.shipInnerRoomBounds.bounds.Contains(Player.transform.position) ? "ship"
                : Player.isInsideFactory ? "facility" : "outside";
            // A ray from half a unit above the player straight down for five units, ignoring
            // layers 3 and 6 and triggers; the player's own colliders are dropped and the nearest
            // hit's root object is named.
            var below = Physics.RaycastAll(Player.transform.position + Vector3.up * 0.5f, Vector3.down, 5f, ~((1 << 3) | (1 << 6)), QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != null && !h.collider.transform.IsChildOf(Player.transform))
                .OrderBy(h => h.distance).Select(h => h.collider.transform.root.name).FirstOrDefault();
            return below != null ? $"{zone}, on {below}" : zone;
        }
    }
}
