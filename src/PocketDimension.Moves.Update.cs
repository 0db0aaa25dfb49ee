/*
 * Moves players into and out of pocket rooms inside belt bags, keeps those moves in step across
 * the network, and drives the per-frame upkeep of the rooms. A local move goes through Move, which
 * applies it with ApplyMove and then SendMove: a client sends to the server, and the server's
 * Receive hands it on to every other client. Update runs the visit state machine, brings a revived
 * player back into a visit, and rebuilds the rooms that living players occupy before it updates
 * their contents. LateUpdate handles what the crosshair points at. Room geometry is built on
 * demand by EnsureRoom and torn down together by DestroyRooms or Detach. Cells are found only from
 * world positions through CellAt and RoomCellAt.
 */
using System;
using DunGen;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Picks where a player comes back out of a bag. If the bag is gone, despawned or inside
    /// another belt bag, the stored entry point is used. If someone is holding or pocketing it, the
    /// player appears 0.6 m behind that holder. If the bag sits below y -300 or has moved less than
    /// 0.5 m since entry, the entry point is used again. Otherwise the player appears 0.2 m above
    /// the bag, with the bag's factory flag.
    /// </summary>
    private static (Vector3 point, bool inFactory) ExitPoint(Visit v)
    {
        var bag = v.Bag;
        if (bag == null || !bag.NetworkObject || !bag.NetworkObject.IsSpawned || bag.insideAnotherBeltBag != null)
        {
            return (v.EntryPosition, v.EntryInFactory);
        }
        var holder = bag.playerHeldBy;
        if (holder != null && (bag.isHeld || bag.isPocketed))
        {
            return (holder.transform.position - holder.transform.forward * 0.6f, holder.isInsideFactory);
        }
        if (bag.transform.position.y < -300f)
        {
            return (v.EntryPosition, v.EntryInFactory);
        }
        if (Vector3.Distance(bag.transform.position, v.BagPositionAtEntry) < 0.5f)
        {
            return (v.EntryPosition, v.EntryInFactory);
        }
        return (bag.transform.position + Vector3.up * 0.2f, bag.isInFactory);
    }

    /// <summary>
    /// Applies the move on this machine first and then broadcasts it. A Grow move also starts the
    /// local resize, because Receive skips the owner's own player and would never resize it.
    /// </summary>
    private void Move(PlayerControllerB player, Vector3 position, float rotation, bool insideFactory,
        MoveKind kind = MoveKind.Snap)
    {
        ApplyMove(player, position, rotation, insideFactory);
        if (kind == MoveKind.Grow)
        {
            StartResize(player, true);
        }
        SendMove(player, position, rotation, insideFactory, kind);
    }

    /// <summary>
    /// Writes the packet in the order Receive reads it: client id, position, rotation, factory
    /// flag, kind byte. The server sends it straight to every other client. A client sends only to
    /// the server, which passes it on. When no network is listening, the move stays local.
    /// </summary>
    private void SendMove(PlayerControllerB player, Vector3 position, float rotation,
        bool insideFactory, MoveKind kind)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
        {
            return;
        }
        // The writer is disposed at the end of the method through using, which covers both the
        // server loop and the client send.
        using var writer = new FastBufferWriter(VaultSegments, Allocator.Temp);
        writer.WriteValueSafe(player.actualClientId);
        writer.WriteValueSafe(position);
        writer.WriteValueSafe(rotation);
        writer.WriteValueSafe(insideFactory);
        byte step = (byte)kind;
        writer.WriteValueSafe(step);
        if (manager.IsServer)
        {
            foreach (var clientId in manager.ConnectedClientsIds)
            {
                if (clientId != manager.LocalClientId)
                {
                    manager.CustomMessagingManager.SendNamedMessage(Message, clientId, writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
            return;
        }
        manager.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, writer,
            NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Zips at both ends when the player crosses the boundary of a cell. On the way in, it zips at
    /// the carrying bag (or at the player's old spot if no bag owns the cell) and then at the
    /// room's zipper. On the way out, it zips at the zipper and then 1 m above the destination. A
    /// move from cell to cell, or from outside to outside, plays no zip.
    /// </summary>
    private void ApplyMove(PlayerControllerB player, Vector3 position, float rotation, bool insideFactory)
    {
        var from = player.transform.position;
        int fromCell = CellAt(from);
        int insideCell = CellAt(position);
        if (fromCell < 0 && insideCell >= 0)
        {
            var carrying = BagForCell(insideCell);
            Zip(carrying != null ? carrying.transform.position : from, carrying);
            Zip(ZipperPoint(insideCell), carrying);
        }
        else if (fromCell >= 0 && insideCell < 0)
        {
            var outCarrying = BagForCell(fromCell);
            Zip(ZipperPoint(fromCell), outCarrying);
            Zip(position + Vector3.up, outCarrying);
        }
        // The factory flag is set before the teleport, so the teleport runs with the new inside or
        // outside state.
        player.isInsideFactory = insideFactory;
        player.TeleportPlayer(position, true, rotation, false, true);
        // Held items are retagged only when the destination is outside every cell. Inside a room,
        // the items keep the flag they had.
        if (insideCell < 0)
        {
            TagCarried(player, insideFactory);
        }
        // Only the owning client updates ship flags. Passing null for a move into a cell clears
        // both flags, so a player inside a bag never counts as being in the ship.
        if (player.IsOwner)
        {
            SetShipFlags(player, insideCell >= 0 ? (Vector3?)null : position);
        }
    }

    private static void TagCarried(PlayerControllerB player, bool insideFactory)
    {
        if (player.ItemSlots != null)
        {
            foreach (var item in player.ItemSlots)
            {
                if (item != null)
                {
                    item.isInFactory = insideFactory;
                }
            }
        }
        if (player.ItemOnlySlot != null)
        {
            player.ItemOnlySlot.isInFactory = insideFactory;
        }
    }

    /// <summary>
    /// Tests a point 0.25 m above the destination against the ship bounds. The inner room counts
    /// only when the point is also inside the outer ship bounds, so inHangarShip implies
    /// inElevator. Without StartOfRound, or with no position, both flags are false and items are
    /// marked as out of the ship.
    /// </summary>
    private static void SetShipFlags(PlayerControllerB player, Vector3? outAt)
    {
        var round = StartOfRound.Instance;
        bool inElevator = false;
        bool inHangarShip = false;
        if (outAt.HasValue)
        {
            var position = outAt.Value;
            if (round != null)
            {
                var probe = position + Vector3.up * 0.25f;
                inElevator = round.shipBounds != null
                    && round.shipBounds.bounds.Contains(probe);
                inHangarShip = inElevator
                    && round.shipInnerRoomBounds != null
                    && round.shipInnerRoomBounds.bounds.Contains(probe);
            }
        }
        player.isInElevator = inElevator;
        player.isInHangarShipRoom = inHangarShip;
        player.SetAllItemsInElevator(inHangarShip, inElevator);
    }

    /// <summary>
    /// Handles move packets on both sides. 26 bytes is the fixed packet size: ulong 8, Vector3 12,
    /// float 4, bool 1, byte 1. Shorter packets are dropped before any read.
    /// </summary>
    private void Receive(ulong sender, FastBufferReader reader)
    {
        var manager = network;
        if (manager == null || !reader.TryBeginRead(26))
        {
            return;
        }
        reader.ReadValueSafe(out ulong clientId);
        reader.ReadValueSafe(out Vector3 position);
        reader.ReadValueSafe(out float rotation);
        reader.ReadValueSafe(out bool insideFactory);
        reader.ReadValueSafe(out byte stepByte);
        var kind = (MoveKind)stepByte;
        // The server accepts a move only for the sender's own client id. It then copies it to
        // every client except itself and the sender, and also applies it locally below. Clients
        // accept packets only from the server.
        if (manager.IsServer)
        {
            if (clientId != sender)
            {
                return;
            }
            using var writer = new FastBufferWriter(VaultSegments, Allocator.Temp);
            writer.WriteValueSafe(clientId);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(rotation);
            writer.WriteValueSafe(insideFactory);
            writer.WriteValueSafe(stepByte);
            foreach (var other in manager.ConnectedClientsIds)
            {
                if (other != manager.LocalClientId && other != sender)
                {
                    manager.CustomMessagingManager.SendNamedMessage(Message, other, writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
        }
        else if (sender != NetworkManager.ServerClientId)
        {
            return;
        }
        var player = FindPlayer(clientId);
        // The owner has already applied its own move through Move, so echoes of it are ignored. An
        // unknown id is ignored too.
        if (player == null || player.IsOwner)
        {
            return;
        }
        // Resize kinds carry no teleport. Unshrink passes true to StartResize and Shrink passes
        // false. Only Shrink shows an opening, at the packet position.
        if (kind == MoveKind.Shrink || kind == MoveKind.Unshrink)
        {
            StartResize(player, kind == MoveKind.Unshrink);
            if (kind == MoveKind.Shrink)
            {
                ShowOpening(position, null);
            }
            return;
        }
        // The destination room is built before the teleport, so the remote player lands on
        // existing floor rather than in empty space.
        int cell = RoomCellAt(position);
        if (cell >= 0)
        {
            EnsureRoom(cell);
        }
        ApplyMove(player, position, rotation, insideFactory);
        if (kind == MoveKind.Grow)
        {
            StartResize(player, true);
        }
    }

    /// <summary>
    /// Returns the first player script with this client id that is either controlled or dead. Dead
    /// players are included so that packets about them still find a target. Returns null when
    /// StartOfRound or its player list is missing.
    /// </summary>
    private static PlayerControllerB FindPlayer(ulong clientId)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return null;
        }
        foreach (var candidate in round.allPlayerScripts)
        {
            if (candidate != null && candidate.actualClientId == clientId &&
                (candidate.isPlayerControlled || candidate.isPlayerDead))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// The network is reattached first each frame, so handlers are registered before anything else
    /// runs.
    /// </summary>
    private void Update()
    {
        AttachNetwork();
        var player = WheelController.LocalPlayer;
        // Ends an active visit in one of three ways. Death or loss of control drops it silently.
        // Being outside every cell while not pit-falling counts as leaving without the zipper. A
        // disabled feature, a departing ship or a lost bag forces a Snap exit.
        if (visit != null && player != null)
        {
            var round = StartOfRound.Instance;
            if (player.isPlayerDead || !player.isPlayerControlled)
            {
                visit = null;
            }
            else if (CellAt(player.transform.position) < 0 && !pitFalling)
            {
                LeftWithoutZipper(player);
            }
            else if (!Enabled || round == null || round.shipIsLeaving || visit.Bag == null)
            {
                Leave(player, MoveKind.Snap);
            }
        }
        ReadmitRevived(player);
        UpdateTub(player);
        UpdateSitting(player);
        UpdateHiding(player);
        UpdateRadioTuning(player);
        UpdatePeekKey(player);
        UpdateBeerRequest();
        // While disabled, rooms are torn down only when there is no visit, no pending entry and no
        // living player in any cell. If nothing is built, the frame ends here. Otherwise room
        // upkeep keeps running so people still inside can get out.
        if (!Enabled)
        {
            if (visit == null && pendingEnter == null)
            {
                if (rooms.Count > 0 || displayed.Count > 0)
                {
                    if (!AnyoneInARoom())
                    {
                        DestroyRooms();
                    }
                }
            }
            if (rooms.Count == 0 && displayed.Count == 0)
            {
                return;
            }
        }
        else if (!musicRequested)
        {
            musicRequested = true;
            StartCoroutine(LoadMusic());
        }
        // Rebuilds the set of occupied cells from every living, controlled player. Each of these
        // cells gets its room built if it is missing, so a room exists whenever someone stands in
        // it. The Update calls below receive this set.
        occupied.Clear();
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (var candidate in players)
            {
                if (candidate != null && candidate.isPlayerControlled && !candidate.isPlayerDead)
                {
                    int cell = RoomFor(candidate);
                    if (cell >= 0)
                    {
                        EnsureRoom(cell);
                        occupied.Add(cell);
                    }
                }
            }
        }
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
        UpdateLayoutSeed();
        UpdateLinings();
        UpdatePools();
        UpdatePocket();
        UpdateHomes();
        UpdateCabins();
        UpdateBuilds();
    }

    /// <summary>
    /// Brings a revived local player back into a visit. Any frame spent dead sets diedSinceInside.
    /// After the revival, a player who is not in a cell just has the flag cleared. A player still
    /// in a cell gets a new visit. The flag stays set while the feature is disabled or the ship is
    /// leaving, so the check repeats on later frames.
    /// </summary>
    private void ReadmitRevived(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }
        if (player.isPlayerDead || !player.isPlayerControlled)
        {
            diedSinceInside = true;
            return;
        }
        if (!diedSinceInside || visit != null || squeezing)
        {
            return;
        }
        int cell = CellAt(player.transform.position);
        if (cell < 0)
        {
            diedSinceInside = false;
            return;
        }
        var round = StartOfRound.Instance;
        if (!Enabled || round == null || round.shipIsLeaving)
        {
            return;
        }
        diedSinceInside = false;
        // With a bag, the exit is 0.2 m above it, and the bag's current position is stored as the
        // entry position, so ExitPoint follows the bag only after it moves 0.5 m. Without a bag,
        // the first spawn position is the exit, and the visit has no Bag, so the next Update
        // forces a Snap exit.
        var bag = BagForCell(cell);
        if (bag != null)
        {
            visit = new Visit
            {
                Bag = bag,
                EntryPosition = bag.transform.position + Vector3.up * 0.2f,
                EntryRotation = player.transform.eulerAngles.y,
                EntryInFactory = bag.isInFactory,
                BagPositionAtEntry = bag.transform.position,
            };
        }
        else if (round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0)
        {
            visit = new Visit
            {
                EntryPosition = round.playerSpawnPositions[0].position,
                EntryRotation = player.transform.eulerAngles.y,
            };
        }
        // Neither branch ran when there is no bag and no spawn position. Then no visit is made and
        // nothing is logged.
        if (visit == null)
        {
            return;
        }
        Plugin.Log.LogInfo($"Brought back to life inside a belt bag (room {cell}): inside it again.");
        if (bag != null && HUDManager.Instance != null)
        {
            HUDManager.Instance.DisplayTip("Inside the belt bag",
                $"Hold {KeyName()} or use the zipper to climb back out.", false, false, "LC_Tip1");
        }
    }

    /// <summary>
    /// Counts only living, controlled players whose position resolves to any cell kind, not just
    /// the room grid.
    /// </summary>
    private static bool AnyoneInARoom()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (var candidate in players)
            {
                if (candidate != null && candidate.isPlayerControlled && !candidate.isPlayerDead && CellAt(candidate.transform.position) >= 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The look flags are reset in LateUpdateLooks, and the hold updates that follow read them in
    /// the same frame.
    /// </summary>
    private void LateUpdate()
    {
        LateUpdateLooks();
        var player = WheelController.LocalPlayer;
        UpdateCrawlHold(player);
        UpdateJumpHold(player);
        UpdateGlobeHold(player);
        UpdateStandGlobes();
        UpdatePower();
    }

    private void LateUpdateLooks()
    {
        var player = WheelController.LocalPlayer;
        // Every look flag is cleared before any check. This way a target the player stopped aiming
        // at never stays marked from an earlier frame.
        lookingAtExit = lookingAtRadio = lookingAtChair = lookingAtSwitch = false;
        lookingAtGenerator = lookingAtFridge = lookingAtTunnelDoor = lookingAtLiningDoor = false;
        lookingAtTape = -1;
        lookingAtBed = false;
        lookingAtCrawl = 0;
        lookingAtPoolZip = lookingAtPocketZip = lookingAtFrontDoor = false;
        lookingAtWardrobe = -1;
        lookingAtDoorway = false;
        lookingAtDebug = 0;
        lookingAtCabinDoor = lookingAtKettle = false;
        UpdateLiningDark();
        UpdateLiningAmbience();
        UpdatePoolsAmbience();
        UpdateScream(player);
        UpdateLiningTitle(player);
        UpdatePeek(player);
        if (player == null || player.cursorTip == null)
        {
            return;
        }
        // Sitting and hiding take the crosshair over completely, so none of the other look checks
        // run.
        if (visit != null && Seated)
        {
            LateUpdateSitting(player);
            return;
        }
        if (visit != null && Hiding)
        {
            LateUpdateHiding(player);
            return;
        }
        string ownPrompt;
        if (visit != null)
        {
            var origin = player.gameplayCamera.transform;
            // Casts only against the room layer and ignores triggers. The checks run in a fixed
            // order, and the first collider handler that claims the hit returns. The globe stand
            // and then the shelf are tried only when no handler claims it or nothing is hit.
            if (Physics.Raycast(origin.position, origin.forward, out RaycastHit hit, ExitReach,
                    1 << RoomLayer, QueryTriggerInteraction.Ignore))
            {
                // The zipper collider in exits, or a peek pull, shows the climb-out prompt. The
                // prompt replaces the cursor text instead of adding to it.
                if (exits.ContainsValue(hit.collider) || IsPeekPull(player, hit.collider))
                {
                    lookingAtExit = true;
                    player.cursorTip.text = $"Climb out : [{InteractKey()}]\n{PeekPrompt(player)}";
                    return;
                }
                if (RadioLook(player, hit.collider))
                {
                    return;
                }
                if (ChairLook(player, hit.collider))
                {
                    return;
                }
                if (SwitchLook(player, hit.collider))
                {
                    return;
                }
                if (DebugLook(player, hit.collider))
                {
                    return;
                }
                if (GeneratorLook(player, hit.collider))
                {
                    return;
                }
                if (FridgeLook(player, hit.collider))
                {
                    return;
                }
                if (TapeLook(player, hit.collider))
                {
                    return;
                }
                if (LiningDoorLook(player, hit.collider))
                {
                    return;
                }
                if (CrawlLook(player, hit.collider))
                {
                    return;
                }
                if (PoolZipLook(player, hit.collider))
                {
                    return;
                }
                if (PocketZipLook(player, hit.collider))
                {
                    return;
                }
                if (HomeEventLook(player, hit.collider))
                {
                    return;
                }
                if (CabinLook(player, hit.collider))
                {
                    return;
                }
            }
            if (GlobeStandLook(player))
            {
                return;
            }
            ShelfLook(player);
            return;
        }
        else if (HoveredFloorBag(player) != null)
        {
            ownPrompt = $"Enter bag : [{KeyName()}]";
        }
        else if (HoveredWornBag(player, out var hoveredWearer) != null)
        {
            ownPrompt = $"Climb into {hoveredWearer.playerUsername}'s bag : [{KeyName()}]";
        }
        else
        {
            return;
        }
        // Outside a visit, the enter prompt is added to any existing cursor text, and only once.
        // The Contains check keeps it from being added again on the same frame.
        if (!player.cursorTip.text.Contains(ownPrompt))
        {
            player.cursorTip.text = string.IsNullOrEmpty(player.cursorTip.text)
                ? ownPrompt
                : $"{player.cursorTip.text}\n{ownPrompt}";
        }
    }

    /// <summary>
    /// Turns the configured binding into a readable key name without the device. An empty result or
    /// an exception from parsing falls back to C.
    /// </summary>
    private static string KeyName()
    {
        string binding = Plugin.OpenBinding.Value;
        try
        {
            string readable = UnityEngine.InputSystem.InputControlPath.ToHumanReadableString(binding,
                UnityEngine.InputSystem.InputControlPath.HumanReadableStringOptions.OmitDevice);
            return string.IsNullOrEmpty(readable) ? "C" : readable.ToUpperInvariant();
        }
        catch
        {
            return "C";
        }
    }

    /// <summary>
    /// Detaches when the manager has been replaced or has stopped listening. It registers the three
    /// message handlers only when not attached and when a listening manager with messaging exists.
    /// The manager is stored in network, so the next frame can tell if it was swapped.
    /// </summary>
    private void AttachNetwork()
    {
        var manager = NetworkManager.Singleton;
        if (attached && (manager != network || manager == null || !manager.IsListening))
        {
            Detach();
        }
        if (attached || manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
        {
            return;
        }
        network = manager;
        manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(RoomsMessage, ReceiveRooms);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("fenvalio.betterbeltbag.patchwork", PatchworkNet.Receive);
        attached = true;
    }

    /// <summary>
    /// Undoes everything that depends on a session. Sizes are restored before the handlers go, then
    /// per-session tables and overlays are cleared, and the rooms are destroyed last. Because the
    /// visit is cleared too, the local player is no longer treated as inside a bag.
    /// </summary>
    private void Detach()
    {
        RestoreAllSizes();
        if (network != null && network.CustomMessagingManager != null)
        {
            network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
            network.CustomMessagingManager.UnregisterNamedMessageHandler(RoomsMessage);
            network.CustomMessagingManager.UnregisterNamedMessageHandler("fenvalio.betterbeltbag.patchwork");
        }
        network = null;
        attached = false;
        visit = null;
        liningTitleShown = poolsTitleShown = homeTitleShown = cabinTitleShown = pocketTitleShown = false;
        bedMoved.Clear();
        poolZip.Clear();
        pocketZip.Clear();
        ResetPatchworks();
        lanternFor.Clear();
        lanternSpawnFailed = false;
        homeDoorOpened.Clear();
        homeDarkAt.Clear();
        liningLootDay.Clear();
        poolsLootDay.Clear();
        homeKnives.Clear();
        DestroyLiningTitle();
        DestroyFade();
        DestroySqueezeFade();
        DestroyRooms();
    }

    /// <summary>
    /// Restores shelf items and removes the peek view before the room objects are destroyed. Then
    /// it empties every lookup table keyed by cell or collider, so none of them hold destroyed
    /// objects.
    /// </summary>
    private void DestroyRooms()
    {
        RestoreAllShelfItems();
        DestroyPeek();
        foreach (var room in rooms.Values)
        {
            if (room != null)
            {
                Destroy(room);
            }
        }
        rooms.Clear();
        exits.Clear();
        debugButtons.Clear();
        banks.Clear();
        fairies.Clear();
        radios.Clear();
        radioColliders.Clear();
        radioDials.Clear();
        radioWasOn.Clear();
        radioTuned.Clear();
        bulbPivots.Clear();
        clocks.Clear();
        chairs.Clear();
        lamps.Clear();
        calendars.Clear();
        globeStands.Clear();
        ClearStandGlobes();
        secrets.Clear();
        fridges.Clear();
        tapes.Clear();
        motion.Clear();
        CancelBuilds();
        DestroyLinings();
        DestroyPools();
        DestroyPocket();
        DestroyHomes();
        DestroyCabins();
        DestroyLiningDark();
        DestroyLiningAmbience();
        DestroyPoolsAmbience();
        RestoreAllSounds();
        ClearRoomTable();
    }

    /// <summary>
    /// Unpauses global audio if this object muted it, so the pause does not outlive the component.
    /// </summary>
    private void OnDestroy()
    {
        if (muted)
        {
            AudioListener.pause = false;
        }
        Application.onBeforeRender -= RelaySounds;
        Detach();
    }

    /// <summary>
    /// Uses the layer named Room when one exists, and falls back to layer 8 otherwise. Raycasts and
    /// every room block share this value.
    /// </summary>
    private static int RoomLayer
    {
        get
        {
            int layer = LayerMask.NameToLayer("Room");
            return layer >= 0 ? layer : 8;
        }
    }

    /// <summary>
    /// Returns the slot of the bag the local player is in, or the fallback when there is none.
    /// </summary>
    private int MyRoom(int fallback)
    {
        int slot = SlotOf(CurrentBag);
        return slot >= 0 ? slot : fallback;
    }

    /// <summary>
    /// A position on the room grid wins. A player inside another cell kind maps to the slot of the
    /// local player's own bag, but only for the local player. Remote players in those cells give
    /// -1, so only rooms someone stands in directly are built for them.
    /// </summary>
    private int RoomFor(PlayerControllerB p)
    {
        int own = RoomCellAt(p.transform.position);
        if (own >= 0)
        {
            return own;
        }
        if (CellAt(p.transform.position) < 0)
        {
            return -1;
        }
        return p == WheelController.LocalPlayer ? MyRoom(-1) : -1;
    }

    /// <summary>
    /// Rooms sit in one row along x, at RoomHeight, with z at GridOrigin. Cell 2 is centred at
    /// GridOrigin plus twice CellSize.
    /// </summary>
    private static Vector3 CellCenter(int cell)
    {
        return new Vector3(GridOrigin + cell * CellSize, RoomHeight, GridOrigin);
    }

    /// <summary>
    /// Tries the cell kinds in a fixed order: room grid, lining, pools, home, cabin, pocket. The
    /// first non-negative result wins, and a negative result means the position is in none of them.
    /// </summary>
    internal static int CellAt(Vector3 p)
    {
        int room = RoomCellAt(p);
        if (room < 0)
        {
            int lining = LiningAt(p);
            if (lining < 0)
            {
                int pools = PoolsAt(p);
                if (pools < 0)
                {
                    int home = HomeAt(p);
                    if (home < 0)
                    {
                        int cabin = CabinAt(p);
                        return cabin >= 0 ? cabin : PocketAt(p);
                    }
                    return home;
                }
                return pools;
            }
            return lining;
        }
        return room;
    }

    /// <summary>
    /// Accepts only y from 1495 to 1510. The x span accepted is -5 to 31.4 from the centre, and its
    /// midpoint is 13.2, so subtracting 13.2 before rounding picks the cell whose span is nearest.
    /// For example, x = GridOrigin + 2·CellSize + 13.2 gives cell 2 and dx = 13.2. z must be within
    /// 5 m of the centre line.
    /// </summary>
    private static int RoomCellAt(Vector3 p)
    {
        if (p.y < 1495f || p.y > 1510f)
        {
            return -1;
        }
        int cell = Mathf.RoundToInt((p.x - GridOrigin - 13.2f) / CellSize);
        if (cell < 0 || cell >= MaxRooms)
        {
            return -1;
        }
        var center = CellCenter(cell);
        float dx = p.x - center.x;
        if (dx < -5f || dx > 31.4f)
        {
            return -1;
        }
        if (Mathf.Abs(p.z - center.z) > 5f)
        {
            return -1;
        }
        return cell;
    }

    /// <summary>
    /// The spawn point is 0.1 m above the floor and 1.6 m toward the front wall, where the zipper
    /// is.
    /// </summary>
    private static Vector3 SpawnPoint(int cell)
    {
        return CellCenter(cell) + new Vector3(0f, 0.1f, 1.6f);
    }

    /// <summary>
    /// Builds a room only when no live one is stored for the cell, so calling it every frame costs
    /// nothing. The root is created once and kept across scene loads. Because the room is added to
    /// rooms last, a build that fails partway leaves no entry, and the next call tries again.
    /// </summary>
    private void EnsureRoom(int cell)
    {
        if (rooms.TryGetValue(cell, out var existing) && existing != null)
        {
            return;
        }
        if (roomRoot == null)
        {
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            DontDestroyOnLoad(roomRoot);
        }
        EnsureMaterials();
        var room = new GameObject($"BagRoom{cell}");
        room.transform.SetParent(roomRoot.transform, worldPositionStays: false);
        room.transform.position = CellCenter(cell);
        int layer = RoomLayer;
        float thick = WallThickness;
        float length = RoomWidth;
        float width = RoomDepth;
        float height = RoomTall;
        // The floor is wider than the room by one wall thickness on each side, so it reaches under
        // the walls. Side walls span the full depth, and the back and front walls fit between
        // them.
        Block(room, "Floor", new Vector3(0f, -thick / 2f, 0f), new Vector3(length + 2f * thick, thick, width + 2f * thick), fabric, layer);
        BuildVault(room, layer);
        Block(room, "WallLeft", new Vector3(-(length + thick) / 2f, height / 2f, 0f), new Vector3(thick, height, width), fabric, layer);
        Block(room, "WallRight", new Vector3((length + thick) / 2f, height / 2f, 0f), new Vector3(thick, height, width), fabric, layer);
        Block(room, "WallBack", new Vector3(0f, height / 2f, -(width + thick) / 2f), new Vector3(length, height, thick), fabric, layer);
        Block(room, "WallFront", new Vector3(0f, height / 2f, (width + thick) / 2f), new Vector3(length, height, thick), fabric, layer);
        float crown = CrownHeight;
        // Only the zipper block keeps a collider among the zipper parts. It is stored in exits,
        // which the crosshair raycast checks to offer climbing out. The teeth and pull are visual
        // only.
        var zipperBlock = Block(room, "Zipper", new Vector3(0f, crown / 2f, width / 2f - 0.04f),
            new Vector3(1.3f, crown, TubSide), zipper, layer);
        var teeth = Block(room, "ZipperTeeth", new Vector3(0f, crown / 2f, width / 2f - CushionThick), new Vector3(0.06f, crown, 0.02f), metal, layer, collide: false);
        var pull = Block(room, "ZipperPull", new Vector3(0f, 1.35f, width / 2f - 0.11f), new Vector3(CushionThick, DroneVolume, 0.03f), metal, layer, collide: false);
        exits[cell] = zipperBlock.GetComponent<Collider>();
        BuildPeephole(room, cell, teeth, pull, layer);
        BuildHangingBulb(room, cell, new Vector3(0f, CrownHeight - 0.4f, 0f), CrownHeight, layer);
        BuildShelf(room, cell, layer);
        BuildGlobeStand(room, cell, layer);
        BuildPoster(room, layer);
        BuildClock(room, cell, layer);
        BuildBatteryBank(room, cell, layer);
        BuildFurniture(room, cell, layer);
        BuildCozyBits(room, cell, layer);
        BuildSecretRoom(room, cell, layer);
        CollectFairyLights(room, cell);
        rooms[cell] = room;
    }

    /// <summary>
    /// The cube's transform scale gives it its size. The mesh swap changes only the UVs, so the
    /// fabric texture keeps its density in metres whatever the block's size. Passing collide false
    /// removes the default box collider.
    /// </summary>
    private static GameObject Block(GameObject room, string name, Vector3 localPos, Vector3 size, Material mat,
        int layer, bool collide = true)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.layer = layer;
        block.transform.SetParent(room.transform, worldPositionStays: false);
        block.transform.localPosition = localPos;
        block.transform.localScale = size;
        block.GetComponent<MeshFilter>().sharedMesh = TiledCube(size);
        block.GetComponent<MeshRenderer>().sharedMaterial = mat;
        if (!collide)
        {
            Destroy(block.GetComponent<Collider>());
        }
        return block;
    }

    /// <summary>
    /// Makes one mesh per distinct size and caches it. Each vertex of the unit cube is scaled by
    /// the size. Its UV is projected on the plane facing its normal: z,y for x faces, x,z for y
    /// faces, and x,y for the rest. The UV is then divided by FabricTileMeters. For a size of (4,
    /// 3, 0.2), a front-face corner maps to (2, 1.5) before the division.
    /// </summary>
    private static Mesh TiledCube(Vector3 size)
    {
        if (tiledCubes.TryGetValue(size, out var cached) && cached != null)
        {
            return cached;
        }
        var source = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var mesh = UnityEngine.Object.Instantiate(source.GetComponent<MeshFilter>().sharedMesh);
        // The temporary primitive is only needed as a source for its mesh, which has already been
        // copied, so it is destroyed.
        Destroy(source);
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var uvs = new Vector2[vertices.Length];
        for (int k = 0; k < vertices.Length; k++)
        {
            var world = Vector3.Scale(vertices[k], size);
            var n = normals[k];
            uvs[k] = Mathf.Abs(n.x) > 0.5f
                ? new Vector2(world.z, world.y)
                : Mathf.Abs(n.y) > 0.5f
                    ? new Vector2(world.x, world.z)
                    : new Vector2(world.x, world.y);
            uvs[k] /= FabricTileMeters;
        }
        mesh.uv = uvs;
        mesh.name = "BagRoomCube";
        // The cached mesh is hidden and not saved, so it stays out of the scene's objects and is
        // not written with the scene.
        mesh.hideFlags = HideFlags.HideAndDontSave;
        return tiledCubes[size] = mesh;
    }
}
