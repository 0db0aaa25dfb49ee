/*
 * Runs the pocket dimension frame by frame. Rooms sit in a row at a fixed height band and are
 * built when a living player stands in one. They are torn down once the feature is off and nobody
 * is inside, and are driven each frame by Update's chain of feature updates. Other players' moves
 * travel as a named message: the server checks it, relays it to every other client, and each
 * receiver moves, resizes or shows the opening for that player. The network manager is looked up
 * every frame, and losing it detaches and restores everything before the rooms go. LateUpdate
 * writes crosshair prompts, and FadeThrough hides a move behind a black screen-space curtain.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Net: another client's pocket dimension.
        // ------------------------------------------------------------------
        void Receive(ulong sender, FastBufferReader reader)
        {
            var net = network;
            // A movement message is 26 bytes: an 8-byte player id, 12 bytes of position, a 4-byte
            // heading, a worn flag and a kind byte. A shorter message is dropped before anything
            // is read.
            if (net == null || !reader.TryBeginRead(8 + 4 * 3 + 4 + 1 + 1))
            {
                return;
            }

            // Fields are read in the order the server writes them back out below, so the relayed
            // message has the same layout as the one received.
            reader.ReadValueSafe(out ulong bag);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out float heading);
            reader.ReadValueSafe(out bool worn);
            reader.ReadValueSafe(out byte raw);
            // Any kind other than Shrink or Unshrink takes the plain move path further down, and
            // Grow also resizes there.
            var kind = (MoveKind)raw;

            // On the server a client may only report its own movement. The message is re-sent
            // unchanged to the other clients, and then the server applies it locally like any
            // receiver.
            if (net.IsServer)
            {
                if (bag != sender)
                {
                    return; // only ever yourself
                }

                // The relay is written in the received order and disposed by the using before the
                // method returns, which suits Allocator.Temp.
                using var relay = new FastBufferWriter(VaultSegments, Allocator.Temp);
                relay.WriteValueSafe(ref bag);
                relay.WriteValueSafe(ref position);
                relay.WriteValueSafe(ref heading);
                relay.WriteValueSafe(ref worn);
                relay.WriteValueSafe(ref raw);
                // The loop skips the server itself, which handles the message right here, and the
                // sender, whose own report this is.
                foreach (var id in net.ConnectedClientsIds)
                {
                    if (id != net.LocalClientId && id != sender)
                    {
                        // ReliableSequenced delivers every relayed move, in order, to each client.
                        net.CustomMessagingManager.SendNamedMessage(Message, id, relay,
                                                                    NetworkDelivery.ReliableSequenced);
                    }
                }
            }
            else if (sender != NetworkManager.ServerClientId)
            {
                // Clients take this message only from the server, so every position they apply has
                // passed the server's own-id check.
                return;
            }

            var them = FindPlayer(bag);
            // Unknown ids and the local player's own controller are ignored, so the local player
            // is never moved by an echo of its own report.
            if (them == null || them.IsOwner)
            {
                return;
            }

            if (kind == MoveKind.Shrink || kind == MoveKind.Unshrink)
            {
                // StartResize's flag is true when growing back to full size, so Shrink passes
                // false and Unshrink passes true.
                StartResize(them, kind == MoveKind.Unshrink);
                // shrinking, they go somewhere - show it. Growing back, they
                // don't go anywhere; they don't even need a gap made for them.
                if (kind == MoveKind.Shrink)
                {
                    ShowOpening(position, null);
                }
                return;
            }

            // A move into a room can arrive before this client has anyone there, so the room is
            // built first and the player lands on real geometry. A negative cell means no area,
            // and building is skipped.
            int kindOfRoom = CellAt(position);
            if (kindOfRoom >= 0)
            {
                EnsureRoom(kindOfRoom);
            }
            ApplyMove(them, position, heading, worn);
            if (kind == MoveKind.Grow) // back to full size, wherever they are
            {
                StartResize(them, true);
            }
        }

        // The player whose id that is; bags don't have ids of their own.
        static PlayerControllerB FindPlayer(ulong clientId)
        {
            // Matches on actualClientId and accepts dead players as well as controlled ones. It
            // returns null when the round or its player list isn't set up.
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return null;
            }

            foreach (var player in round.allPlayerScripts)
            {
                if (player != null && player.actualClientId == clientId && (player.isPlayerControlled || player.isPlayerDead))
                {
                    return player;
                }
            }

            return null;
        }

#region Update
        void Update()
        {
            // Done first each frame so a replaced or stopped network manager is dropped before any
            // room state below is used.
            AttachNetwork();
            var me = WheelController.LocalPlayer;

            // A visit is checked in priority order. Dying or losing control ends it silently,
            // standing outside every area goes through LeftWithoutZipper, and the feature turning
            // off, the ship leaving or the bag vanishing snaps the player out.
            if (visit != null && me != null)
            {
                var round = StartOfRound.Instance;
                if (me.isPlayerDead || !me.isPlayerControlled)
                {
                    visit = null; // dropped with the bag
                }
                else if (CellAt(((Component)me).transform.position) < 0)
                {
                    // Standing outside the grid without having climbed out.
                    LeftWithoutZipper(me);
                }
                else if (!Enabled || round == null || round.shipIsLeaving || visit.Bag == null)
                {
                    Leave(me, MoveKind.Snap);
                }
            }

            // These run every frame, before the early return below, whatever the feature's state.
            UpdateSitting(me);
            UpdateHiding(me);
            UpdateRadioTuning(me);
            UpdatePeekKey(me);
            UpdateBeerRequest();

            // With the feature off, rooms are torn down only once there is no visit or pending
            // entry and no living player stands in any area. Until then the updates below keep
            // running for those still inside.
            if (!Enabled)
            {
                if (visit == null && pendingEnter == null && (rooms.Count > 0 || displayed.Count > 0) && !AnyoneInARoom())
                {
                    DestroyRooms();
                }
                // With nothing built and nothing displayed, there is no room work this frame.
                if (rooms.Count == 0 && displayed.Count == 0)
                {
                    return;
                }
            }
            else if (!musicRequested)
            {
                // Music is requested once, on the first frame the feature is on. Detach doesn't
                // clear this flag.
                musicRequested = true;
                StartCoroutine(LoadMusic());
            }

            // occupied is rebuilt each frame from living, controlled players. Any room with
            // someone in it is built here if it doesn't exist, for remote players as well as the
            // local one.
            occupied.Clear();
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null)
            {
                foreach (var player in players)
                {
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    {
                        continue;
                    }

                    int mine = CellAt(player.transform.position);
                    if (mine >= 0)
                    {
                        EnsureRoom(mine);
                        occupied.Add(mine);
                    }
                }
            }
            // These are called after the room set is settled, so each update sees the rooms built
            // this frame.
            UpdateRooms();
            UpdateShelves(occupied);
            UpdateBatteryBanks(occupied);
            UpdateRadios(occupied);
            UpdateLamps(occupied);
            UpdateSecretRooms(occupied);
            UpdateFridges();
            UpdateNotes(occupied);
            UpdateShaking(occupied);
            UpdateClocks(occupied);
            UpdateCalendars(occupied);
            UpdateLinings();
            UpdatePools();
            UpdateHomes();
        }

        // Whether any living player is standing in one of the rooms.
        static bool AnyoneInARoom()
        {
            // Uses the same living-and-controlled test as Update's occupied scan, checked against
            // every area CellAt knows, not only the room row.
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null)
            {
                foreach (var player in players)
                {
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead && CellAt(player.transform.position) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// LateUpdate runs after all Update calls this frame, so the prompts below are written
        /// after the frame's Update work.
        /// </summary>
        void LateUpdate()
        {
            LateUpdateLooks();
            UpdateCrawlHold(WheelController.LocalPlayer);
            UpdateJumpHold(WheelController.LocalPlayer);
        }

        // What the crosshair says about whatever the player is looking at,
        // inside a room or at a bag from outside.
        void LateUpdateLooks()
        {
            var me = WheelController.LocalPlayer;

            // Every look flag is cleared each frame, so only the handler matching this frame's
            // target sets its own. Tape and wardrobe use -1 for none; crawl and debug use 0.
            lookingAtExit = false;
            lookingAtRadio = lookingAtChair = lookingAtSwitch = lookingAtFridge = false;
            lookingAtTape = -1;
            lookingAtTunnelDoor = lookingAtLiningDoor = false;
            lookingAtBed = false;
            lookingAtCrawl = 0;
            lookingAtPoolZip = false;
            lookingAtFrontDoor = false;
            lookingAtWardrobe = -1;
            lookingAtDoorway = false;
            lookingAtDebug = 0;
            // These ambient and overlay updates run before the null check below, so they keep
            // going without a local player or cursor tip.
            UpdateLiningDark();
            UpdateLiningAmbience();
            UpdatePoolsAmbience();
            UpdateScream(me);
            UpdateLiningTitle(me);
            UpdatePeek(me);
            if (me == null || me.cursorTip == null)
            {
                return;
            }

            // While seated or hiding, those modes own the prompt and the raycast below is skipped.
            if (visit != null && Seated)
            {
                LateUpdateSitting(me);
                return;
            }

            if (visit != null && Hiding)
            {
                LateUpdateHiding(me);
                return;
            }

            if (visit != null)
            {
                var look = me.gameplayCamera.transform;
                // A 3-unit ray against the room layer only, ignoring triggers. The handlers below
                // are tried in order, and the first that claims the hit collider ends the search.
                if (Physics.Raycast(look.position, look.forward, out var hit, 3f, 1 << RoomLayer, QueryTriggerInteraction.Ignore))
                {
                    // The zipper collider stored in exits by EnsureRoom, or a peek pull, offers
                    // the way out.
                    if (exits.ContainsValue(hit.collider) || IsPeekPull(me, hit.collider))
                    {
                        lookingAtExit = true;
                        me.cursorTip.text = string.Format("Climb out : [{0}]\n{1}", InteractKey(), PeekPrompt(me));
                        return;
                    }
                    if (RadioLook(me, hit.collider))
                    {
                        return;
                    }
                    if (ChairLook(me, hit.collider))
                    {
                        return;
                    }
                    if (SwitchLook(me, hit.collider))
                    {
                        return;
                    }
                    if (DebugLook(me, hit.collider))
                    {
                        return;
                    }
                    if (FridgeLook(me, hit.collider))
                    {
                        return;
                    }
                    if (TapeLook(me, hit.collider))
                    {
                        return;
                    }
                    if (LiningDoorLook(me, hit.collider))
                    {
                        return;
                    }
                    if (CrawlLook(me, hit.collider))
                    {
                        return;
                    }
                    if (PoolZipLook(me, hit.collider))
                    {
                        return;
                    }
                    if (HomeEventLook(me, hit.collider))
                    {
                        return;
                    }
                }
                // With no hit, or a hit that no handler claimed, the shelf gets its turn.
                ShelfLook(me);
                return;
            }

            string entry;
            // Outside the bag, a bag on the floor takes precedence over one worn by another
            // player.
            if (HoveredFloorBag(me) is not null)
            {
                entry = "Enter bag : [" + KeyName() + "]";
            }
            else if (HoveredWornBag(me, out var wearer) is not null)
            {
                entry = "Climb into " + wearer.playerUsername + "'s bag : [" + KeyName() + "]";
            }
            else
            {
                return;
            }
            // The entry is appended rather than assigned, so other prompts on the tip stay. The
            // Contains check stops it being added twice when the tip already carries it.
            if (!me.cursorTip.text.Contains(entry))
            {
                me.cursorTip.text = string.IsNullOrEmpty(me.cursorTip.text) ? entry : me.cursorTip.text + "\n" + entry;
            }
        }

        static string KeyName()
        {
            // The configured binding path becomes a key name without its device part, in capitals.
            // An empty result, or an exception from an unparsable path, falls back to "C".
            var path = Plugin.OpenBinding.Value;
            try
            {
                var human = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
                return string.IsNullOrEmpty(human) ? "C" : human.ToUpperInvariant();
            }
            catch
            {
                return "C";
            }
        }
#endregion

#region Net
        // Looking the network up every frame rather than holding the one seen
        // first: a manager that was shut down and replaced is dropped and the
        // new one attached to.
        void AttachNetwork()
        {
            var now = NetworkManager.Singleton;
            // An attached state is dropped when the singleton changed, went away or stopped
            // listening. Detach also wipes the rooms and the visit.
            if (attached && (now != network || now == null || !now.IsListening))
            {
                Detach();
            }
            // Attaching waits for a listening manager that has a messaging manager, and happens
            // once per manager.
            if (attached || now == null || !now.IsListening || now.CustomMessagingManager == null)
            {
                return;
            }
            network = now;
            // Both handlers are registered here together and unregistered together in Detach,
            // keyed by their message names.
            now.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
            now.CustomMessagingManager.RegisterNamedMessageHandler(RoomsMessage, ReceiveRooms);
            attached = true;
        }

        void Detach()
        {
            // Whatever still sits here goes back to its proper size; otherwise
            // the next world this holder's bag is stood up in starts tiny.
            RestoreAllSizes();

            // The handlers can only be unregistered through the old manager while it still has its
            // messaging manager.
            if (network != null && network.CustomMessagingManager != null)
            {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(RoomsMessage);
            }
            // Per-session state is reset, so a new session starts with no visit, no titles shown
            // and empty per-room records.
            network = null;
            attached = false;
            visit = null;
            liningTitleShown = poolsTitleShown = homeTitleShown = false;
            bedMoved.Clear();
            poolZip.Clear();
            homeDoorOpened.Clear();
            homeDarkAt.Clear();
            liningLootDay.Clear();
            poolsLootDay.Clear();
            homeKnives.Clear();
            DestroyLiningTitle();
            DestroyFade();
            DestroyRooms();
        }

        void DestroyRooms()
        {
            // Before the rooms go: the shelf items are put back first.
            RestoreAllShelfItems();
            DestroyPeek();

            // Unity's null check skips rooms already destroyed elsewhere.
            foreach (var room in rooms.Values)
            {
                if (room != null)
                {
                    Destroy(room);
                }
            }

            // Every lookup table is cleared with the rooms, since their entries refer to parts of
            // the destroyed rooms.
            rooms.Clear();
            exits.Clear();
            debugButtons.Clear();
            banks.Clear();
            radios.Clear();
            radioColliders.Clear();
            radioWasOn.Clear();
            radioTuned.Clear();
            bulbPivots.Clear();
            clocks.Clear();
            chairs.Clear();
            lamps.Clear();
            calendars.Clear();
            secrets.Clear();
            fridges.Clear();
            tapes.Clear();
            motion.Clear();
            DestroyLinings();
            DestroyPools();
            DestroyHomes();
            DestroyLiningDark();
            DestroyLiningAmbience();
            DestroyPoolsAmbience();
            RestoreAllSounds();
            ClearRoomTable();
        }

        void OnDestroy()
        {
            // The before-render callback is unhooked first so it can't run on this destroyed
            // component, then everything is torn down as on a disconnect.
            Application.onBeforeRender -= RelaySounds;
            Detach();
        }

        static int RoomLayer
        {
            // Uses the layer named Room, or layer 8 when no layer has that name.
            get { int layer = LayerMask.NameToLayer("Room"); return layer < 0 ? 8 : layer; }
        }
#endregion

#region Rooms
        static Vector3 CellCenter(int cell)
        {
            // Rooms lie in one row along x, CellSize apart, all at RoomHeight and at z equal to
            // GridOrigin. Cell 2, for example, centers at x = GridOrigin + 2 × CellSize.
            return new Vector3(GridOrigin + cell * CellSize, RoomHeight, GridOrigin);
        }

        internal static int CellAt(Vector3 p)
        {
            // Tries the room row, then the lining, the pools and the home, in that order. The
            // first non-negative result wins; otherwise HomeAt's result stands.
            int inRow = RoomCellAt(p);
            if (inRow >= 0)
            {
                return inRow;
            }
            int lining = LiningAt(p);
            if (lining >= 0)
            {
                return lining;
            }
            int pool = PoolsAt(p);
            return pool >= 0 ? pool : HomeAt(p);
        }

        static int RoomCellAt(Vector3 p)
        {
            // Only a 15-unit height band counts as the room row.
            if (p.y < 1495f || p.y > 1510f)
            {
                return -1;
            }
            // The 13.2 offset is the middle of the accepted x window below (-5 to 31.4 from the
            // center), so rounding picks the cell whose window center lies nearest.
            int cell = Mathf.RoundToInt((p.x - GridOrigin - 13.2f) / CellSize);
            // The row has only eight cells, 0 to 7.
            if (cell < 0 || cell >= 8)
            {
                return -1;
            }
            var c = CellCenter(cell);
            float dx = p.x - c.x;
            // A point must also lie inside that x window and within 5 units of the row's z line.
            // Anything off to the side counts as no room.
            if (dx < -5f || dx > 31.4f
                || Mathf.Abs(p.z - c.z) > 5f)
            {
                return -1;
            }
            return cell;
        }

        // Feet on the floor, roughly, in the middle of the room, facing the
        // zipper at the front.
        static Vector3 SpawnPoint(int cell)
        {
            // Raised 0.1 above the floor top and moved 1.6 toward +z, the side where the front
            // wall and zipper are.
            return CellCenter(cell) + new Vector3(0, 0.1f, 1.6f);
        }

        // Built the first time anyone is in it, and looked up from then on:
        // building a floor of primitives is the sort of thing worth doing once.
        void EnsureRoom(int cell)
        {
            // A destroyed room fails Unity's null check and is rebuilt.
            if (rooms.TryGetValue(cell, out var existing) && existing != null)
            {
                return;
            }

            // One shared parent, kept across scene loads, holds every room.
            if (roomRoot == null)
            {
                roomRoot = new GameObject("BagOfHolding Pocket Dimension");
                DontDestroyOnLoad(roomRoot);
            }

            EnsureMaterials();

            var room = new GameObject("BagRoom" + cell);
            room.transform.SetParent(roomRoot.transform, false);
            room.transform.position = CellCenter(cell);

            // The walls are 0.3 thick around a 5 by 5 floor area and 3.6 high. The floor slab is
            // 5.6 on each side and is centered 0.15 down, so its top sits at the room's origin
            // height.
            int layer = RoomLayer;
            const float thick = 0.3f;
            float len = 5f, wid = 5f, height = 3.6f;

            Block(room, "Floor", new Vector3(0, -thick / 2, 0),
                  new Vector3(len + 2 * thick, thick, wid + 2 * thick), fabric, layer);
            BuildVault(room, layer);

            // The side walls sit at ±2.65 on x, just past the 5-unit interior. The back and front
            // walls sit at -2.65 and +2.65 on z.
            Block(room, "WallLeft", new Vector3(-(len + thick) / 2, height / 2, 0),
                  new Vector3(thick, height, wid), fabric, layer);
            Block(room, "WallRight", new Vector3((len + thick) / 2, height / 2, 0),
                  new Vector3(thick, height, wid), fabric, layer);
            // The sealed end: nothing comes undone from here.
            Block(room, "WallBack", new Vector3(0, height / 2, -(wid + thick) / 2),
                  new Vector3(len, height, thick), fabric, layer);
            Block(room, "WallFront", new Vector3(0, height / 2, (wid + thick) / 2),
                  new Vector3(len, height, thick), fabric, layer);
            // The zipper on the front wall is the way out.
            float crownHeight = CrownHeight;
            // Of the three zipper parts only the panel keeps a collider, since teeth and pull are
            // built with collide false. The panel is therefore what the crosshair ray hits.
            var zipper = Block(room, "Zipper", new Vector3(0, crownHeight / 2, wid / 2 - LabelHalfHeight),
                               new Vector3(BagOpenFor, crownHeight, 0.08f), this.zipper, layer);
            var zipperTeeth = Block(room, "ZipperTeeth", new Vector3(0, crownHeight / 2, wid / 2 - CushionThick),
                                    new Vector3(0.06f, crownHeight, 0.02f), metal, layer, false);
            var zipperPull = Block(room, "ZipperPull", new Vector3(0, 1.35f, wid / 2 - 0.11f),
                                   new Vector3(CushionThick, DroneVolume, 0.03f), metal, layer, false);
            var exit = zipper.GetComponent<Collider>();
            // exits maps each cell to that collider, which LateUpdateLooks checks to offer
            // climbing out.
            exits[cell] = exit;
            BuildPeephole(room, cell, zipperTeeth, zipperPull, layer);

            BuildHangingBulb(room, cell, new Vector3(0, CrownHeight - 0.4f, 0), CrownHeight, layer);

            BuildShelf(room, cell, layer);
            BuildPoster(room, layer);
            BuildClock(room, cell, layer);
            BuildBatteryBank(room, cell, layer);
            BuildFurniture(room, cell, layer);
            BuildCozyBits(room, cell, layer);
            BuildSecretRoom(room, cell, layer);

            // The room is registered only after every part has been built.
            rooms[cell] = room;
        }

        static GameObject Block(GameObject room, string name, Vector3 localPos,
                                Vector3 size, Material mat, int layer, bool collide = true)
        {
            // Each block is a scaled cube primitive that keeps its default box collider unless
            // collide is false.
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.layer = layer;
            block.transform.SetParent(room.transform, false);
            block.transform.localPosition = localPos;
            block.transform.localScale = size;

            // A mesh whose UVs follow the block's size, so the weave keeps
            // the same scale on every block.
            block.GetComponent<MeshFilter>().sharedMesh = TiledCube(size);
            block.GetComponent<MeshRenderer>().sharedMaterial = mat;

            if (!collide)
            {
                // Destroy in Unity is deferred to the end of the frame, so the collider is gone
                // from the next frame on.
                Destroy(block.GetComponent<Collider>());
            }
            return block;
        }

        // Every face of a box textured by its real size, so the weave runs
        // along the floor as it does along each wall.
        static Mesh TiledCube(Vector3 size)
        {
            // Meshes are cached per size so equal blocks share one. A cached mesh that has been
            // destroyed is built again.
            if (tiledCubes.TryGetValue(size, out var cached) && cached != null)
            {
                return cached;
            }

            // A temporary primitive supplies the stock cube mesh, which is copied before its UVs
            // are changed and the primitive thrown away.
            var source = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var mesh = UnityEngine.Object.Instantiate(source.GetComponent<MeshFilter>().sharedMesh);
            Destroy(source);

            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var uvs = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var world = Vector3.Scale(vertices[i], size);
                var normal = normals[i];
                // Each face is projected onto the two axes it spans: x-facing faces use z and y,
                // y-facing use x and z, the rest x and y. For the 5.6-wide floor, vertices at ±0.5
                // scale to ±2.8, and dividing by 0.5 gives UVs from -5.6 to 5.6, so the weave
                // repeats 11.2 times across.
                uvs[i] = Mathf.Abs(normal.x) > 0.5f ? new Vector2(world.z, world.y)
                    : Mathf.Abs(normal.y) > 0.5f ? new Vector2(world.x, world.z)
                    : new Vector2(world.x, world.y);
                uvs[i] /= 0.5f; // the weave repeats every half unit
            }
            mesh.uv = uvs;

            mesh.name = "BagRoomCube";
            // Hidden and not saved with a scene, so cached meshes outlive scene changes.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return tiledCubes[size] = mesh;
        }

        void EnsureMaterials()
        {
            // The three materials are built once and reused by every room after that.
            if (fabric != null && zipper != null && metal != null)
            {
                return;
            }

            // The bag's own shader is proof it compiled for this build's
            // pipeline; the named shaders are only fallbacks.
            Shader lit = null;
            var belt = FindObjectOfType<BeltBagItem>();
            FindSfxMixer(belt);
            if (belt != null)
            {
                // A skinned renderer is preferred, then a plain mesh renderer, and the shader of
                // its material is reused.
                Renderer skin = belt.GetComponentInChildren<SkinnedMeshRenderer>();
                if (skin == null)
                {
                    skin = belt.GetComponentInChildren<MeshRenderer>();
                }
                if (skin != null && skin.sharedMaterial != null)
                {
                    lit = skin.sharedMaterial.shader;
                }
            }
            if (lit == null)
            {
                lit = Shader.Find("HDRP/Lit");
            }
            if (lit == null)
            {
                lit = Shader.Find("Standard");
            }

            var weave = MakeWeaveTexture();

            // Fabric and zipper share the weave and differ only in tint. Metal has no texture.
            fabric = NewMaterial(lit, "BagRoomFabric", weave, Color.white, BubblesVolume);
            zipper = NewMaterial(lit, "BagRoomZipper", weave,
                                 new Color(RadioVolume, 0.6f, 0.7f), BubblesVolume);
            metal = NewMaterial(lit, "BagRoomZipperMetal", null,
                                new Color(0.72f, 0.73f, 0.78f), 0.6f);
            // Set after NewMaterial, which zeroes _Metallic on every material it makes.
            metal.SetFloat("_Metallic", 0.8f);
        }
        static Material NewMaterial(Shader shader, string name, Texture2D texture,
                                    Color tint, float smoothness)
        {
            var m = new Material(shader);
            m.name = name;
            m.hideFlags = HideFlags.HideAndDontSave;
            // Both the HDRP property names and the built-in ones are set wherever the shader has
            // them, so whichever shader was picked gets its texture, tint and smoothness.
            if (texture != null)
            {
                if (m.HasProperty("_BaseColorMap"))
                {
                    m.SetTexture("_BaseColorMap", texture);
                }
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", texture);
                }
            }
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", tint);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", tint);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", smoothness);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }
            try
            {
                // Asks HDRP to bring the material's keywords and passes in line with the values
                // just set. A failure is only logged, and the material is still returned.
                HDMaterial.ValidateMaterial(m);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Couldn't validate " + name + ": " + e.Message);
            }
            return m;
        }

        // Two blues in a checkerboard of small tiles, each tile shaded like a
        // woven strand, with one brightness per warp lane and one per weft
        // lane plus a little per-pixel grain.
        static Texture2D MakeWeaveTexture()
        {
            // Color a tints the tiles where odd holds, and b tints the rest.
            var a = new Color(0.17f, 0.31f, 0.74f);
            var b = new Color(0.14f, 0.27f, ChairSeatDepth);

            var warp = new float[VaultSegments];
            var weft = new float[VaultSegments];

            var rnd = new System.Random(1234); // same pocket dimension every launch
            // Warp and weft values are drawn first and the grain after, pixel by pixel in row
            // order, so the picture depends on that draw order. They are indexed by 8-pixel tile
            // column and row, one value per lane.
            for (int i = 0; i < VaultSegments; i++)
            {
                warp[i] = SmallChairBackTop + (float)rnd.NextDouble() * DroneVolume;
                weft[i] = SmallChairBackTop + (float)rnd.NextDouble() * DroneVolume;
            }

            var pixels = new Color32[256 * 256];
            for (int y = 0; y < PosterSize; y++)
            {
                for (int x = 0; x < PosterSize; x++)
                {
                    int col = x / 8;
                    int row = y / 8;
                    // odd is true when col + row is even. Those tiles swap the roles of x and y,
                    // so strands alternate direction from tile to tile.
                    bool odd = (col + row) % 2 == 0;

                    // fx runs across a strand and fy along it, both sampled at pixel centers.
                    // Pixel 4 of a tile gives (4 + 0.5) / 8 = 0.5625.
                    float fx = ((odd ? x : y) % 8 + 0.5f) / 8f;
                    float fy = ((odd ? y : x) % 8 + 0.5f) / 8f;

                    // Each axis adds a half-sine bump: across, from about 0.775 at an edge pixel
                    // to nearly 1 in the middle; along, from 0.82 toward 1. At fx = 0.5625 the
                    // first factor is about 0.995, and at fx = 0.0625 about 0.775.
                    float shade = (0.72f + 0.28f * Mathf.Sin(Mathf.PI * fx))
                                  * (0.82f + 0.18f * Mathf.Sin(Mathf.PI * fy));
                    shade *= odd ? warp[col] : weft[row];
                    // grain: deterministic per pixel, identical on every machine
                    shade *= 0.97f + (float)rnd.NextDouble() * 0.06f;

                    // Alpha is forced back to 1 because multiplying a Color by the shade scales
                    // its alpha too.
                    Color c = (odd ? a : b) * shade;
                    pixels[y * PosterSize + x] = (Color32)new Color(c.r, c.g, c.b, 1f);
                }
            }

            // Repeat wrapping lets the tiled UVs run past 1. Trilinear filtering with anisotropy 4
            // keeps the weave smooth on floors seen at a low angle.
            var tex = new Texture2D(PosterSize, PosterSize, TextureFormat.RGBA32, true);
            tex.name = "BagRoomWeave";
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(pixels);
            tex.Apply(true, true); // mipmaps built from it and the source freed
            return tex;
        }
#endregion

        // A handful of opened cans left about the secret room, some standing,
        // some lying on their side and some crushed.
        void BuildEmptyCans(GameObject secret, float inner, int layer)
        {
            EnsureFridgeMaterials();
            // The tuple fields are x, z, yaw, lying on its side, and height squash, where 1 means
            // uncrushed. Cans are placed from the back line at -0.4 by z × 1.6 and from inner by x
            // × 2.
            float back = -0.39999998f;
            var cans = new (float x, float z, float yaw, bool lying, float squash)[]
            {
                (FloodDepth, -0.12f, 20f, false, 1f),
                (0.29f, LabelHalfHeight, 130f, false, 1f),
                (0.36f, -0.27f, 35f, true, 1f),
                (0.17f, FloodDepth, 70f, false, SmallChairWidth),
                (0.45f, 0.13f, -60f, true, 1f),
            };
            foreach (var (x, z, yaw, lying, squash) in cans)
            {
                var can = MakeCan(secret, layer);
                can.name = "EmptyCan";
                OpenCan(can);
                // A lying can rests at its radius and a standing one at 0.0615 × squash, both
                // doubled to match the doubled scale. The third can lands at (inner + 0.72,
                // CanRadius × 2, -0.4 - 0.432 = -0.832), turned 35 degrees.
                float lift = (lying ? CanRadius : 0.0615f * squash) * 2f;
                can.transform.localPosition = new Vector3(inner + x * 2f, lift, back + z * 0.8f * 2f);
                // Crushed cans lean 5 degrees on x and -4 on z; lying cans take HomeArrivalYaw on
                // z.
                can.transform.localRotation = Quaternion.Euler(squash < 1f ? 5f : 0f, yaw,
                                                               lying ? HomeArrivalYaw : squash < 1f ? -4f : 0f);
                // Crushed cans shrink to squash in height and widen slightly in x and z, all
                // doubled.
                can.transform.localScale = (squash < 1f ? new Vector3(1.12f, squash, 1.05f) : Vector3.one) * 2f;
            }
        }

        void FadeThrough(Action middle, float hold = 0f, bool cut = false, float before = 0f)
        {
            // A request made while a fade is running is dropped, and its middle action never runs.
            if (fading)
            {
                return;
            }
            StartCoroutine(Fade(middle, hold, cut, before));
        }

        IEnumerator Fade(Action middle, float hold, bool cut, float before)
        {
            fading = true;
            // Any leftover card is replaced by a fresh one that starts fully transparent.
            var group = FadeCard();

            // Fades to black over 0.3 seconds of unscaled time, or goes straight to black when cut
            // is set. If the card is destroyed meanwhile, the whole move is abandoned and middle
            // never runs.
            for (float t = 0; t < 0.3f && !cut; t += Time.unscaledDeltaTime)
            {
                if (!group)
                {
                    DestroyFade(); // torn down mid-fade: nothing left to lift
                    yield break;
                }
                group.alpha = Mathf.SmoothStep(0f, 1f, t / 0.3f);
                yield return null;
            }
            if (!group)
            {
                DestroyFade();
                yield break;
            }
            group.alpha = 1f;

            // Let the game actually lay a frame down before anything changes
            // under it.
            yield return null;
            yield return new WaitForEndOfFrame();

            // Keep the curtain down a while longer if asked to, as long as
            // the visit is still going.
            for (float t = 0; t < before && fadeCard != null && visit != null; t += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            // If the card was torn down or the visit ended during the wait, the move is dropped
            // and middle never runs.
            if (fadeCard == null || visit == null)
            {
                DestroyFade();
                yield break;
            }

            // The hold is timed from this moment, so the two settle frames below count toward it.
            // With hold 1, the screen stays black until one second after middle ran.
            float black = Time.unscaledTime;
            try
            {
                // A middle that throws is logged, and the fade still lifts, so the screen doesn't
                // stay black.
                middle();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Moving between the bag's places failed: " + e);
            }

            // Two frames for the move to settle before the curtain lifts.
            yield return null;
            yield return null;
            while (Time.unscaledTime - black < hold)
            {
                yield return null;
            }

            // Fades back out over 0.45 seconds. A card destroyed midway just ends the loop, and
            // each path out of this coroutine ends in DestroyFade, which clears fading.
            for (float t = 0; t < 0.45f; t += Time.unscaledDeltaTime)
            {
                if (!group)
                {
                    break;
                }
                group.alpha = 1f - Mathf.SmoothStep(0f, 1f, t / 0.45f);
                yield return null;
            }
            DestroyFade();
        }

        CanvasGroup FadeCard()
        {
            if (fadeCard != null)
            {
                Destroy(fadeCard);
            }
            fadeCard = new GameObject("BagFade");
            // Kept across scene loads, so a fade spanning a load still covers the screen.
            DontDestroyOnLoad(fadeCard);

            var canvas = fadeCard.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 350; // over the game's own overlays

            var group = fadeCard.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            // Neither interactable nor blocking raycasts, so the card doesn't take UI clicks while
            // it is up.
            group.interactable = group.blocksRaycasts = false;

            // A black image stretched over the whole canvas by 0-to-1 anchors and zero offsets.
            var black = new GameObject("Black", typeof(RectTransform)).GetComponent<RectTransform>();
            black.SetParent(fadeCard.transform, false);
            black.anchorMin = Vector2.zero;
            black.anchorMax = Vector2.one;
            black.offsetMin = black.offsetMax = Vector2.zero;
            black.gameObject.AddComponent<UnityEngine.UI.Image>().color = Color.black;
            return group;
        }

        void DestroyFade()
        {
            // Clears the busy flag so the next FadeThrough is accepted, then drops the card.
            fading = false;
            if (fadeCard != null)
            {
                Destroy(fadeCard);
            }
            fadeCard = null;
        }
}
