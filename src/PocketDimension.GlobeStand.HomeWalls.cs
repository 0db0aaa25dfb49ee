/*
 * Builds the snow-globe stand inside each pocket room, keeps the globe on it in step between host
 * and clients, and builds and tears down the fabric homes behind the rooms, including their
 * cut-out walls and doors. The room host owns the globe state: SetGlobeOnStand stores it in
 * SnowGlobeSave and relays it, while a client sets its own copy at once and messages the host.
 * GlobeStandLook sets the lookingAtGlobe and lookingAtStand flags that HandleGlobeStandInteract
 * and UpdateGlobeHold read afterwards, and UpdateStandGlobes turns globeOnStand into visible
 * models or a spawned item. Homes exist only while a player stands in one, and are removed ten
 * seconds after the last one leaves.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Builds the stand under the room, turned -90 degrees, and records its collider list under
        /// the cell in globeStands, which GlobeStandLook uses to tell a stand hit from any other
        /// hit.
        /// </summary>
        private void BuildGlobeStand(GameObject room, int cell, int layer)
        {
            // Both material sets must exist before any block below uses wood or globeLogDark.
            EnsureWood();
            EnsureGlobeMaterials();
            GameObject stand = Group(room, "GlobeStand", new Vector3(StandX, StandTop, StandZ), -90f, layer);
            List<Collider> colliders = new List<Collider>();
            // The board is the only part whose collider goes into the list, so aiming at a bracket
            // or at the slot lip doesn't count as looking at the stand.
            GameObject board = Block(stand, "Board", new Vector3(0f, -0.02f, 0f), new Vector3(StandDepth, StandThick, StandLength), wood, layer, true);
            colliders.Add(board.GetComponent<Collider>());
            // One diagonal bracket and one upright back piece on each side, 0.17 either side of
            // the middle.
            foreach (float z in new float[] { -0.17f, 0.17f })
            {
                Vector2 low = new Vector2(-0.120000005f, -0.225f);
                Vector2 high = new Vector2(0.080000006f, -0.052f);
                Vector2 span = high - low;
                // The brace is centred on the midpoint of low and high, is 0.02 longer than the
                // distance between them so its ends overlap their neighbours, and is tilted about
                // z by the slope's angle; here span = (0.2, 0.173), giving a length of about 0.284
                // and a tilt of about 40.9 degrees.
                Block(stand, "Bracket", new Vector3((low.x + high.x) / 2f, (low.y + high.y) / 2f, z), new Vector3(span.magnitude + 0.02f, 0.03f, 0.03f), wood, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
                NoShadow(Block(stand, "BracketBack", new Vector3(-0.135f, -0.14f, z), new Vector3(0.03f, 0.2f, 0.03f), wood, layer, false));
            }

            // The round slot the globe sits in, ringed by a lip of short blocks.
            float slotX = 0.01f;
            NoShadow(Round(stand, "Slot", new Vector3(slotX, 0.0005f, 0f), new Vector3(0.216f, 0.0005f, 0.216f), PrimitiveType.Cylinder, globeLogDark, layer));
            // Twenty lip pieces sit on a circle of radius 0.116 around the slot; each is 0.0379
            // long, a little more than the 0.0364 arc between neighbours, so the ring shows no
            // gaps.
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI * 2f / 20f;
                GameObject lip = Block(stand, "SlotLip", new Vector3(slotX + Mathf.Cos(angle) * 0.116000004f, 0.007f, Mathf.Sin(angle) * 0.116000004f), new Vector3(0.016f, 0.014f, 0.037929203f), wood, layer, false);
                // Turning by minus the angle about y lines each piece's long z side up with the
                // circle's tangent at that point.
                lip.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
                NoShadow(lip);
            }
            // Rebuilding a room's stand replaces its earlier collider list.
            globeStands[cell] = colliders;
        }

        /// <summary>
        /// Does three jobs in turn: on the server it reloads the globe state when the save changes,
        /// then it shows or hides a globe model on each built stand, and last it hands a globe the
        /// host just spawned to the local player.
        /// </summary>
        private void UpdateStandGlobes()
        {
            NetworkManager manager = network;
            if (manager != null && manager.IsServer)
            {
                string saveFile = SnowGlobeSave.File;
                // SnowGlobeSave is read again only when the save file or its reset count differs
                // from the last one seen, not on every call.
                if (saveFile != globeLoadedFor || SnowGlobeSave.Resets != globeResetsSeen)
                {
                    globeLoadedFor = saveFile;
                    globeResetsSeen = SnowGlobeSave.Resets;
                    int value;
                    bool onStand = SnowGlobeSave.OnStand(out value);
                    // SetGlobeOnStand is called only on a real change, so it doesn't write the
                    // save and relay the state again for nothing.
                    if (onStand != globeOnStand || value != globeStandValue)
                    {
                        SetGlobeOnStand(onStand, value);
                    }
                    HostStartingGlobe(saveFile);
                }
            }

            if (globeOnStand)
            {
                // Destroyed colliders compare equal to null in Unity, so removing them keeps stale
                // entries out of the set that GlobeStandLook checks.
                standGlobeColliders.RemoveWhere(c => c == null);
                foreach (KeyValuePair<int, List<Collider>> stand in globeStands)
                {
                    GameObject shown;
                    // A stand whose model is still alive is skipped; a destroyed model reads as
                    // null and gets rebuilt.
                    if (standGlobes.TryGetValue(stand.Key, out shown) && shown != null)
                    {
                        continue;
                    }
                    GameObject room;
                    // The model is made under the room object, so a stand whose room is gone or
                    // not yet known gets no globe.
                    if (!rooms.TryGetValue(stand.Key, out room) || room == null)
                    {
                        continue;
                    }
                    GameObject globe = MakeSnowGlobeModel(room, RoomLayer);
                    globe.name = "StandGlobe";
                    globe.AddComponent<GlobeFlakes>();
                    globe.transform.position = GlobeSpot(stand.Key);
                    globe.transform.localRotation = Quaternion.identity;
                    // The box is 0.22 wide and 0.26 tall, centred 0.13 up so its base sits at the
                    // model's origin; adding it to standGlobeColliders is how a raycast hit is
                    // recognised as the globe.
                    BoxCollider box = globe.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, 0.13f, 0f);
                    box.size = new Vector3(0.22f, 0.26f, 0.22f);
                    standGlobeColliders.Add(box);
                    standGlobes[stand.Key] = globe;
                }
            }
            else if (standGlobes.Count > 0)
            {
                // Once the globe is off the stand, every model is removed along with its
                // colliders.
                ClearStandGlobes();
            }

            // A nonzero globeComing is the network id of a globe that should go into the local
            // player's hands once it exists on this machine.
            if (globeComing != 0UL)
            {
                NetworkManager net = network;
                PlayerControllerB player = WheelController.LocalPlayer;
                // Waiting stops after 3 seconds of unscaled time, or when there is no network
                // manager or local player.
                if (net == null || player == null || Time.unscaledTime - globeComingSince > 3f)
                {
                    globeComing = 0UL;
                    return;
                }
                NetworkObject spawned;
                // The object hasn't appeared among the spawned objects yet, so the id is kept and
                // the check repeats next call.
                if (net.SpawnManager == null || !net.SpawnManager.SpawnedObjects.TryGetValue(globeComing, out spawned) || spawned == null)
                {
                    return;
                }
                // The id is cleared before the grab checks, so a found object gets exactly one
                // attempt.
                globeComing = 0UL;
                GrabbableObject item = spawned.GetComponent<GrabbableObject>();
                if (item == null)
                {
                    return;
                }
                string refusal = BagRetrieval.CannotGrab(player, item);
                // Grabs only if CannotGrab gives no refusal and a free slot exists; otherwise the
                // globe stays where it spawned and the refusal, or "hands full", is shown.
                if (refusal == null && GameAccess.FirstEmptyItemSlot.Invoke(player, item) >= 0)
                {
                    BagRetrieval.Grab(player, item);
                    return;
                }
                ShowTip(refusal ?? "Your hands are full.");
            }
        }

        private void ClearStandGlobes()
        {
            foreach (GameObject globe in standGlobes.Values)
            {
                if (globe != null)
                {
                    // The colliders cleared below belong to these models, so they go with them.
                    Object.Destroy(globe);
                }
            }
            standGlobes.Clear();
            standGlobeColliders.Clear();
        }

        /// <summary>
        /// Plays the placing sound 0.12 above the globe spot of the current bag's stand, and does
        /// nothing with no clip, no bag, or no stand in that bag's slot.
        /// </summary>
        private void PlayGlobeSet()
        {
            BeltBagItem bag = CurrentBag;
            if (globeSetClip == null || bag == null)
            {
                return;
            }
            int slot = SlotOf(bag);
            if (slot < 0 || !globeStands.ContainsKey(slot))
            {
                return;
            }
            PlayAt(GlobeSpot(slot) + Vector3.up * 0.12f, globeSetClip, 0.9f, 1f);
        }

        /// <summary>
        /// Every caller updates the local fields, but only the room host writes the save and relays
        /// a GlobeState event.
        /// </summary>
        private void SetGlobeOnStand(bool on, int value)
        {
            globeOnStand = on;
            globeStandValue = value;
            if (!IsRoomHost)
            {
                return;
            }
            SnowGlobeSave.SetOnStand(on, value);
            RelayEvent(RoomMessage.GlobeState, GlobeStatePayload, ulong.MaxValue);
        }

        // Bit 0: on the stand. The rest: its value.
        private ulong GlobeStatePayload
        {
            get
            {
                // Negative values are clamped to 0 before the shift; for example, a globe on the
                // stand worth 120 gives 1 | 240 = 241.
                return (globeOnStand ? 1UL : 0UL) | (ulong)(uint)Mathf.Max(0, globeStandValue) << 1;
            }
        }

        /// <summary>
        /// Puts a worthless globe on the stand once per save, and only when the config allows it,
        /// no globe is on the stand, the save hasn't marked the globe found and no SnowGlobeItem
        /// exists in the scene.
        /// </summary>
        private void HostStartingGlobe(string saveFile)
        {
            if (string.IsNullOrEmpty(saveFile) || !Plugin.StartWithSnowGlobe.Value || globeOnStand || SnowGlobeSave.AlreadyFound())
            {
                return;
            }
            if (Object.FindObjectsOfType<SnowGlobeItem>().Length != 0)
            {
                return;
            }
            // Marking it found keeps the same save from being given a free globe again.
            SnowGlobeSave.Found();
            SetGlobeOnStand(true, Worthless);
            Plugin.Log.LogInfo("The snow globe's on its stand from the start (worth nothing).");
        }

        /// <summary>
        /// Ignored when a globe is already on the stand; a value of 0 or less is stored as
        /// Worthless.
        /// </summary>
        private void HostGlobeStored(int value)
        {
            if (globeOnStand)
            {
                return;
            }
            if (value <= 0)
            {
                value = Worthless;
            }
            PlayGlobeSet();
            SnowGlobeSave.Found();
            SetGlobeOnStand(true, value);
        }

        private void HostTakeGlobe(int cell, PlayerControllerB player, ulong client)
        {
            if (!globeOnStand || SnowGlobeItem.Properties == null || cell < 0 || !rooms.ContainsKey(cell))
            {
                return;
            }
            // A positive stored value is kept, Worthless becomes 0, and any other value draws a
            // random 150 to 200, since Random.Range with ints leaves out the upper bound; for
            // example, a stored 120 spawns a globe worth 120.
            int value = globeStandValue > 0 ? globeStandValue : globeStandValue == Worthless ? 0 : Random.Range(150, 201);
            SetGlobeOnStand(false, 0);
            // lootSpawned is reset so that a value left from an earlier spawn isn't taken for the
            // item spawned here.
            lootSpawned = null;
            SpawnLoot(SnowGlobeItem.Properties, GlobeSpot(cell), value, true);
            GrabbableObject spawned = lootSpawned;
            if (spawned == null || spawned.NetworkObject == null)
            {
                return;
            }
            ulong id = spawned.NetworkObject.NetworkObjectId;
            // The host's own player picks the globe up through globeComing in UpdateStandGlobes;
            // any other player's client is sent the id.
            if (player == WheelController.LocalPlayer)
            {
                globeComing = id;
                globeComingSince = Time.unscaledTime;
                return;
            }
            SendTo(client, RoomMessage.GlobeGiven, id);
        }

        /// <summary>
        /// Casts 3.5 units from the camera against GrabMask, ignoring triggers, and returns true
        /// when it hits the globe or the current bag's stand; both flags are reset first, so they
        /// only ever describe this call's hit.
        /// </summary>
        private bool GlobeStandLook(PlayerControllerB player)
        {
            lookingAtGlobe = false;
            lookingAtStand = false;
            BeltBagItem bag = CurrentBag;
            if (bag == null)
            {
                return false;
            }
            Transform eye = player.gameplayCamera.transform;
            RaycastHit hit;
            if (!Physics.Raycast(eye.position, eye.forward, out hit, 3.5f, GrabMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            int slot = SlotOf(bag);
            // The globe is checked before the stand, and any stand's globe counts, not only the
            // one in the bag's slot.
            if (globeOnStand && standGlobeColliders.Contains(hit.collider))
            {
                lookingAtGlobe = true;
                // Without progression the "look inside" line is left out, because UpdateGlobeHold
                // never counts hold time in that mode.
                player.cursorTip.text = NoProgression
                    ? "Take Snow globe : [" + InteractKey() + "]"
                    : "Take Snow globe : [" + InteractKey() + "]\nLook inside : [Hold " + InteractKey() + "]";
                return true;
            }
            List<Collider> stand;
            if (!globeStands.TryGetValue(slot, out stand) || !stand.Contains(hit.collider))
            {
                return false;
            }
            lookingAtStand = true;
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held is SnowGlobeItem)
            {
                // With a globe already on the stand, a held globe shows no prompt.
                player.cursorTip.text = globeOnStand ? "" : "Put Snow globe on its stand : [" + InteractKey() + "]";
            }
            else if (held != null && held != bag)
            {
                // The bag itself falls through to the empty tip; any other held item gets this
                // hint.
                player.cursorTip.text = "Only something round fits here.";
            }
            else
            {
                player.cursorTip.text = "";
            }
            return true;
        }

        /// <summary>
        /// Returns true to consume the press whenever the player looks at the globe or the stand,
        /// even when nothing gets placed.
        /// </summary>
        private bool HandleGlobeStandInteract(PlayerControllerB player)
        {
            if (CurrentBag == null)
            {
                return false;
            }
            if (lookingAtGlobe && globeOnStand)
            {
                // Only starts the hold timer; UpdateGlobeHold decides on release whether that was
                // a tap or a full hold.
                globeHolding = true;
                globeHeld = 0f;
                return true;
            }
            if (lookingAtStand)
            {
                SnowGlobeItem globe = player.currentlyHeldObjectServer as SnowGlobeItem;
                // Placing is refused during a grab, throw, item use or special interaction
                // animation.
                if (globe != null && !globeOnStand && !player.isGrabbingObjectAnimation && !GameAccess.ThrowingObject.Invoke(player) && !player.activatingItem && !player.inSpecialInteractAnimation)
                {
                    // The value is read before the held object is despawned.
                    int value = globe.scrapValue;
                    player.DespawnHeldObject();
                    if (IsRoomHost)
                    {
                        HostGlobeStored(value);
                    }
                    else
                    {
                        // A client shows the globe and plays the sound straight away, then clamps
                        // the value to at least 0 before the uint cast so it can't wrap, and sends
                        // it to the host.
                        globeOnStand = true;
                        globeStandValue = value;
                        PlayGlobeSet();
                        SendToHost(RoomMessage.GlobeStore, (uint)Mathf.Max(0, value));
                    }
                }
                return true;
            }
            return false;
        }

        // A tap takes the globe; holding for a second goes inside it.
        private void UpdateGlobeHold(PlayerControllerB player)
        {
            // Any cancel condition, such as death, squeezing, fading, the globe leaving the stand
            // or the player looking away, ends the hold with nothing done.
            HUDManager hud = HUDManager.Instance;
            if (!globeHolding)
            {
                if (globeFillShown)
                {
                    HideGlobeFill(hud);
                }
                return;
            }
            BeltBagItem bag = CurrentBag;
            if (player == null || bag == null || player.isPlayerDead || squeezing || fading || !globeOnStand || !lookingAtGlobe)
            {
                globeHolding = false;
                HideGlobeFill(hud);
                return;
            }
            int slot = SlotOf(bag);
            if (!InteractHeld())
            {
                globeHolding = false;
                HideGlobeFill(hud);
                // A null item is passed, and a result below 0 means the player has no free slot.
                if (GameAccess.FirstEmptyItemSlot.Invoke(player, null) < 0)
                {
                    ShowTip("Your hands are full.");
                    return;
                }
                if (IsRoomHost)
                {
                    HostTakeGlobe(slot, player, 0UL);
                    return;
                }
                // The slot takes the low 8 bits and the player's index is shifted above them; for
                // example, slot 3 and player 2 give 3 | 2 << 8 = 515.
                SendToHost(RoomMessage.GlobeTake, (uint)slot | (ulong)(uint)PlayerIndex(player) << 8);
                return;
            }
            // Without progression, holding never fills, so only a release can act, and it takes
            // the globe.
            if (NoProgression)
            {
                return;
            }
            globeHeld += Time.deltaTime;
            // The bar appears only after 0.12 seconds of holding, so a quick tap doesn't flash it.
            if (hud != null && globeHeld > 0.12f)
            {
                if (hud.holdInteractionCanvasGroup != null)
                {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null)
                {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(globeHeld / GlobeHoldTime);
                }
                globeFillShown = true;
            }
            if (globeHeld < GlobeHoldTime)
            {
                return;
            }
            globeHolding = false;
            HideGlobeFill(hud);
            if (slot >= 0)
            {
                GoIntoGlobe(player, slot);
            }
        }

        /// <summary>
        /// Returns the player's position in allPlayerScripts, or -1 when there is no round or the
        /// player isn't in the array.
        /// </summary>
        private static int PlayerIndex(PlayerControllerB player)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return -1;
            }
            return System.Array.IndexOf(players, player);
        }

        private void HideGlobeFill(HUDManager hud)
        {
            // The flag is cleared even when there is no HUD, so the caller doesn't keep trying to
            // hide the fill.
            globeFillShown = false;
            if (hud == null)
            {
                return;
            }
            // Zeroing holdFillAmount as well as the visible fill clears both parts of the HUD's
            // hold state.
            hud.holdFillAmount = 0f;
            if (hud.holdInteractionFillAmount != null)
            {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud.holdInteractionCanvasGroup != null)
            {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
        }

        internal static string HeldBagTip(Item item)
        {
            // The tip is returned only when the local player is holding a belt bag whose
            // itemProperties is the given item, and null in every other case.
            if (!Enabled || item == null)
            {
                return null;
            }
            PlayerControllerB player = WheelController.LocalPlayer;
            if (player == null)
            {
                return null;
            }
            BeltBagItem bag = player.currentlyHeldObjectServer as BeltBagItem;
            if (bag == null || bag.itemProperties != item)
            {
                return null;
            }
            return "Enter bag : [Hold " + KeyName() + "]";
        }

        /// <summary>
        /// Homes stand in a row along x, one per cell, LiningSpacing apart, starting at GridOrigin.
        /// </summary>
        private static Vector3 HomeCenter(int cell)
        {
            return new Vector3(GridOrigin + cell * LiningSpacing, RoomHeight, HomeZ);
        }

        internal static int HomeAt(Vector3 p)
        {
            // Rejects points outside the y band 1495 to 1510 or more than 17.87 from HomeZ along
            // z.
            if (p.y < 1495f || p.y > 1510f || Mathf.Abs(p.z - HomeZ) > 17.869999f)
            {
                return -1;
            }
            // Rounding picks the nearest cell; for example, x = GridOrigin + 2.4 × LiningSpacing
            // gives cell 2, which is kept only if that cell is below MaxRooms and the point is
            // within 22.16 of its centre along x.
            int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
            if (cell < 0 || cell >= MaxRooms || Mathf.Abs(p.x - HomeCenter(cell).x) > 22.16f)
            {
                return -1;
            }
            return cell;
        }

        private static Vector3 HomeArrival(int cell)
        {
            // The arrival point is 11.76 back along x from the home's centre and 0.1 above its
            // floor.
            return HomeCenter(cell) + new Vector3(-11.76175f, 0.1f, 0f);
        }

        // Homes are built while someone is in them and torn down ten seconds after the last one leaves.
        private void UpdateHomes()
        {
            // Marks the home of every living, controlled player as in use, even one not built yet;
            // SeenHere picks between building it at once and queueing the build.
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players != null)
            {
                foreach (PlayerControllerB player in players)
                {
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    {
                        continue;
                    }
                    int cell = HomeAt(player.transform.position);
                    if (cell < 0)
                    {
                        continue;
                    }
                    homeLastUsed[cell] = Time.unscaledTime;
                    if (SeenHere(player))
                    {
                        EnsureHome(cell);
                    }
                    else
                    {
                        EnsureHomeSoon(cell);
                    }
                }
            }

            // Stale cells are gathered first and removed afterwards, because removing from homes
            // while enumerating it would throw.
            List<int> stale = null;
            foreach (KeyValuePair<int, Home> home in homes)
            {
                float used;
                // A home with no use time at all counts as stale as well.
                if (!homeLastUsed.TryGetValue(home.Key, out used) || Time.unscaledTime - used > 10f)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(home.Key);
                }
            }
            if (stale != null)
            {
                foreach (int cell in stale)
                {
                    // Navigation is dropped before the root is destroyed, and every per-cell
                    // record goes too, so a rebuilt home starts fresh.
                    DropHomeNav(homes[cell]);
                    if (homes[cell].Root != null)
                    {
                        Object.Destroy(homes[cell].Root);
                    }
                    homes.Remove(cell);
                    homeLastUsed.Remove(cell);
                    homeDoorOpened.Remove(cell);
                    homeDarkAt.Remove(cell);
                }
            }
        }

        private void DestroyHomes()
        {
            // Hiding stops first, before the homes it may depend on are destroyed.
            if (Hiding)
            {
                StopHiding(WheelController.LocalPlayer);
            }
            homeDoorOpened.Clear();
            homeDarkAt.Clear();
            foreach (Home home in homes.Values)
            {
                DropHomeNav(home);
                if (home.Root != null)
                {
                    Object.Destroy(home.Root);
                }
            }
            homes.Clear();
            homeLastUsed.Clear();
        }

        /// <summary>
        /// Builds at once through BuildNow unless a live home exists or progression is off;
        /// EnsureHomeSoon instead queues the same coroutine and skips a cell whose build is already
        /// queued.
        /// </summary>
        private void EnsureHome(int cell)
        {
            Home home;
            if (homes.TryGetValue(cell, out home) && home.Root != null)
            {
                return;
            }
            if (NoProgression)
            {
                return;
            }
            BuildNow(Area.Home, cell, () => HomeBuild(cell));
        }

        private void EnsureHomeSoon(int cell)
        {
            Home home;
            if (homes.TryGetValue(cell, out home) && home.Root != null)
            {
                return;
            }
            if (NoProgression || BuildQueued(Area.Home, cell))
            {
                return;
            }
            BuildSoon(Area.Home, cell, HomeBuild(cell));
        }

        /// <summary>
        /// The checks at the top are repeated because a queued build may run after the home was
        /// built some other way or progression was turned off.
        /// </summary>
        private IEnumerator HomeBuild(int cell)
        {
            Home existing;
            if (homes.TryGetValue(cell, out existing) && existing.Root != null)
            {
                yield break;
            }
            if (NoProgression)
            {
                yield break;
            }
            EnsureMaterials();
            EnsureCutEdge();
            EnsureLiningMaterials();
            EnsureLampMaterials();
            EnsurePoolMaterials();
            EnsureHomeMaterials();
            // The shared root is created on first use and kept across scene loads.
            if (roomRoot == null)
            {
                roomRoot = new GameObject("BagOfHolding Pocket Dimension");
                Object.DontDestroyOnLoad(roomRoot);
            }
            int layer = RoomLayer;
            GameObject root = new GameObject(string.Format("BagFabricHome{0}", cell)) { layer = layer };
            root.transform.SetParent(roomRoot.transform, false);
            root.transform.position = HomeCenter(cell);
            // Parts are placed in local units, so HomeScale sizes the whole home, and the reverb
            // zone's 22.88 to 28.6 range is set around it.
            root.transform.localScale = Vector3.one * HomeScale;
            BuildingRoot(root);
            AudioReverbZone reverb = root.AddComponent<AudioReverbZone>();
            reverb.reverbPreset = AudioReverbPreset.Livingroom;
            reverb.minDistance = 22.88f;
            reverb.maxDistance = 28.599998f;
            Home home = new Home { Root = root };
            homeBuilding = home;
            try
            {
                // The seed depends only on the cell, so the same cell gets the same layout each
                // time it is rebuilt; for example, cell 2 uses LayoutRandom(20159).
                yield return BuildHome(root, new System.Random(LayoutRandom(4321 + cell * 7919)), layer, cell);
            }
            finally
            {
                // homeBuilding is cleared in finally, so an exception from BuildHome doesn't leave
                // it set.
                homeBuilding = null;
            }
            // The home is registered only after BuildHome finishes, and a door-opening recorded
            // earlier is then replayed on the new build.
            homes[cell] = home;
            if (homeDoorOpened.Contains(cell))
            {
                HomeEventAlreadyHappened(home, cell);
            }
            HostHomeKnife(cell, root);
            HostHomeSnowGlobe(root);
            Plugin.Log.LogInfo(string.Format("Built the fabric home behind room {0}{1}.", cell, BuildTook()));
        }

        /// <summary>
        /// A 0.9-wide door from the floor up to DoorTall; into is the side its leaf swings to.
        /// </summary>
        private static Gap Door(float at, float into)
        {
            return new Gap(GapKind.Door, at, 0.9f, 0f, DoorTall, into);
        }

        private static Gap Arch(float at, float width)
        {
            return new Gap(GapKind.Arch, at, width, 0f, 2.25f, 1f);
        }

        private static Gap FrontDoor(float at)
        {
            return new Gap(GapKind.Front, at, 1f, 0f, 2.15f, 1f);
        }

        /// <summary>
        /// By default a window is 1.2 wide and runs from 0.9 to 2.1 above the floor.
        /// </summary>
        private static Gap Window(float at, float width = 1.2f, float bottom = 0.9f, float top = 2.1f)
        {
            return new Gap(GapKind.Window, at, width, bottom, top, 1f);
        }

        /// <summary>
        /// A square opening SlideSize wide, starting at the given bottom.
        /// </summary>
        private static Gap SlideGap(float at, float bottom)
        {
            return new Gap(GapKind.Slide, at, SlideSize, bottom, bottom + SlideSize, 1f);
        }

        // A straight wall from a to b, cut around its gaps, with skirting and casings.
        private void HomeWallRun(GameObject root, Vector3 a, Vector3 b, int layer, params Gap[] gaps)
        {
            // The wall's local x runs from a towards b along whichever axis the run mostly
            // follows, and it is turned -90 degrees when that axis is z.
            float height = HomeTall;
            float thick = 0.15f;
            bool alongX = Mathf.Abs(b.x - a.x) > Mathf.Abs(b.z - a.z);
            float length = alongX ? b.x - a.x : b.z - a.z;
            GameObject wall = Group(root, "Wall", (a + b) / 2f, alongX ? 0f : -90f, layer);
            float half = length / 2f;
            List<Gap> sorted = new List<Gap>(gaps);
            // Gaps are sorted by position so the wall can be cut left to right, and At is measured
            // from a: local x = At - half.
            sorted.Sort((p, q) => p.At.CompareTo(q.At));

            void Piece(float x0, float x1, float y0, float y1)
            {
                // Leaves out slivers, such as the strip under a gap that starts at the floor.
                if (x1 - x0 < 0.005f || y1 - y0 < 0.005f)
                {
                    return;
                }
                Block(wall, "Wall", new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f), new Vector3(x1 - x0, y1 - y0, thick), homeWall, layer, true);
            }

            void Skirting(float x0, float x1)
            {
                if (x1 - x0 < 0.01f)
                {
                    return;
                }
                foreach (float side in new float[] { -1f, 1f })
                {
                    NoShadow(Block(wall, "Skirting", new Vector3((x0 + x1) / 2f, 0.05f, side * (thick / 2f + 0.006f)), new Vector3(x1 - x0, 0.1f, 0.012f), homeTrim, layer, false));
                }
            }

            // done is the right edge of the last wall cut, and skirtFrom is where the next run of
            // skirting starts.
            float done = -half;
            float skirtFrom = -half;
            foreach (Gap gap in sorted)
            {
                float left = gap.At - gap.Width / 2f - half;
                float right = gap.At + gap.Width / 2f - half;
                // Each gap makes three pieces: full-height wall before it, wall under it, and wall
                // over it; for example, on a 4-long wall a door at 1.0 gives left -1.45 and right
                // -0.55, and the piece under it is dropped.
                Piece(done, left, 0f, height);
                Piece(left, right, 0f, gap.Bottom);
                Piece(left, right, gap.Top, height);
                done = right;
                // A slide opening is cut out but gets no trim.
                if (gap.Kind == GapKind.Slide)
                {
                    continue;
                }
                // Skirting breaks at doors, arches and the front door but runs on under windows.
                if (gap.Kind != GapKind.Window)
                {
                    Skirting(skirtFrom, left);
                    skirtFrom = right;
                }
                foreach (float side in new float[] { -1f, 1f })
                {
                    float face = side * (thick / 2f + 0.01f);
                    foreach (float at in new float[] { left - 0.035f, right + 0.035f })
                    {
                        // A raised gap's casings reach 0.07 below its bottom and 0.07 above its
                        // top, while a floor gap's casings run from the floor to 0.07 above its
                        // top, so both meet the head at top to top + 0.07.
                        NoShadow(Block(wall, "Casing", new Vector3(at, (gap.Bottom + gap.Top) / 2f + (gap.Bottom > 0f ? 0f : 0.035f), face), new Vector3(0.07f, gap.Top - gap.Bottom + (gap.Bottom > 0f ? 0.14f : 0.07f), 0.02f), homeTrim, layer, false));
                    }
                    NoShadow(Block(wall, "Head", new Vector3((left + right) / 2f, gap.Top + 0.035f, face), new Vector3(gap.Width + 0.14f, 0.07f, 0.02f), homeTrim, layer, false));
                }
                // Only doors, windows and the front door get a fitting in the opening; arches stay
                // open.
                if (gap.Kind == GapKind.Door)
                {
                    OpenDoor(wall, left, right, gap.Top, gap.Into, layer);
                }
                if (gap.Kind == GapKind.Window)
                {
                    FakeWindow(wall, left, right, gap.Bottom, gap.Top, layer);
                }
                if (gap.Kind == GapKind.Front)
                {
                    ShutFrontDoor(wall, left, right, gap.Top, layer);
                }
            }
            // The last piece and the last skirting run reach from the last gap to the far end.
            Piece(done, half, 0f, height);
            Skirting(skirtFrom, half);
        }

        // A door leaf standing open into the given side of its wall.
        private void OpenDoor(GameObject wall, float g0, float g1, float top, float into, int layer)
        {
            // The leaf is 0.02 narrower than its gap, leaving 0.01 on each side, is hinged at the
            // gap's left edge, moved 0.05 toward the into side, and turned 97 degrees, a little
            // past square, toward that side.
            float width = g1 - g0 - 0.02f;
            GameObject door = Group(wall, "Door", new Vector3(g0 + 0.01f, 0f, into * 0.050000004f), into > 0f ? -97f : 97f, layer);
            // The leaf is 0.015 shorter than the opening and lifted 0.008 so it clears the floor;
            // for example, a 0.9 gap gives a leaf 0.88 wide with panels 0.66 wide.
            Block(door, "Leaf", new Vector3(width / 2f, (top - 0.015f) / 2f + 0.008f, 0f), new Vector3(width, top - 0.015f, 0.04f), homeTrim, layer, false);
            foreach (float side in new float[] { -1f, 1f })
            {
                foreach (float y in new float[] { 0.55f, 1.45f })
                {
                    // Two panels per face, set at 0.021, just outside the leaf's 0.02
                    // half-thickness.
                    NoShadow(Block(door, "Panel", new Vector3(width / 2f, y, side * 0.021f), new Vector3(width - 0.22f, 0.7f, 0.004f), homeWall, layer, false));
                }
                // A knob on each face sits 0.07 in from the free edge and 1.0 up.
                NoShadow(Round(door, "Knob", new Vector3(width - 0.07f, 1f, side * 0.04f), new Vector3(0.055f, 0.055f, 0.055f), PrimitiveType.Sphere, metal, layer));
            }
        }
    }
}
