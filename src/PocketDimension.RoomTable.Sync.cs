/*
 * Keeps a per-room table in step between host and clients over one named custom message
 * (RoomsMessage), and builds the hidden room behind each room's right wall. The table records
 * which bag holds which slot, four per-slot flags, each slot's radio station and the layout seed.
 * Clients send a kind byte plus an 8-byte payload to client 0; the host checks it, applies it,
 * then rebroadcasts the whole table or relays the event to the other clients. Setters change local
 * state first, then the host broadcasts while a client forwards. Clients accept only host-sent
 * messages, and a Table message replaces their copy before a pending entry is finished.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding {
    internal sealed partial class PocketDimension : MonoBehaviour {
        /// <summary>
        /// Returns all room state to empty. The whole tape arrays are cleared, but the per-slot
        /// arrays only up to MaxRooms. haveTable turns true again only when ReceiveRooms takes in a
        /// Table message.
        /// </summary>
        private void ClearRoomTable() {
            slotOfBag.Clear();
            beersHad.Clear();
            myBeers = default;
            Array.Clear(tapeHeard, 0, tapeHeard.Length);
            Array.Clear(tapeFound, 0, tapeFound.Length);
            waitingForBeer = false;
            savedRooms.Clear();
            globeOnStand = false;
            ResetPower();
            globeStandValue = 0;
            globeLoadedFor = null;
            globeComing = 0ul;
            for (int slot = 0; slot < MaxRooms; slot++) {
                slotUsed[slot] = false;
                bagInSlot[slot] = 0ul;
                radioOff[slot] = false;
                lampOff[slot] = false;
                secretOpen[slot] = false;
                tunnelOpen[slot] = false;
                radioStation[slot] = 0;
            }
            haveTable = false;
            nextTableRequest = 0f;
            pendingEnter = null;
        }

        /// <summary>
        /// Client-to-host path only. On the server it returns at once, because the host applies
        /// changes locally. The message is one kind byte plus an 8-byte id or packed payload,
        /// addressed to client id 0. ReliableSequenced keeps a client's messages in the order they
        /// were sent.
        /// </summary>
        private void SendToHost(RoomMessage kind, ulong bagId) {
            NetworkManager net = network;
            if (net == null || net.IsServer || net.CustomMessagingManager == null) {
                return;
            }
            using (FastBufferWriter writer = new(16, Allocator.Temp)) {
                byte kindByte = (byte)kind;
                writer.WriteValueSafe(kindByte);
                writer.WriteValueSafe(bagId);
                net.CustomMessagingManager.SendNamedMessage(RoomsMessage, 0ul, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Tells one client that a bag it asked to enter could not get a room. The client drops the
        /// Full reply unless the id matches its pendingEnter.
        /// </summary>
        private void SendFull(ulong client, ulong bagId) {
            NetworkManager net = network;
            if (net == null || net.CustomMessagingManager == null) {
                return;
            }
            using (FastBufferWriter writer = new(16, Allocator.Temp)) {
                byte kindByte = (byte)RoomMessage.Full;
                writer.WriteValueSafe(kindByte);
                writer.WriteValueSafe(bagId);
                net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Serialises the table as: kind byte, count byte, count pairs of (8-byte bag id, 1-byte
        /// slot), four flag masks, one station byte per slot, then the 4-byte seed. The 90-byte
        /// start size is only the writer's initial capacity. For example, with three bags the
        /// receiver expects 3*9+4+8+4 = 43 bytes after the count.
        /// </summary>
        private void SendTable(ulong client) {
            NetworkManager net = network;
            if (net == null || net.CustomMessagingManager == null) {
                return;
            }
            using (FastBufferWriter writer = new(90, Allocator.Temp)) {
                byte kindByte = (byte)RoomMessage.Table;
                writer.WriteValueSafe(kindByte);
                // The count is cast to a byte. The receiver rejects any count above MaxRooms.
                byte count = (byte)slotOfBag.Count;
                writer.WriteValueSafe(count);
                foreach (KeyValuePair<ulong, int> entry in slotOfBag) {
                    ulong bagId = entry.Key;
                    byte slot = (byte)entry.Value;
                    writer.WriteValueSafe(bagId);
                    writer.WriteValueSafe(slot);
                }
                writer.WriteValueSafe(OffMask(radioOff));
                writer.WriteValueSafe(OffMask(lampOff));
                writer.WriteValueSafe(OffMask(secretOpen));
                writer.WriteValueSafe(OffMask(tunnelOpen));
                for (int slot = 0; slot < MaxRooms; slot++) {
                    writer.WriteValueSafe(radioStation[slot]);
                }
                writer.WriteValueSafe(layoutSeed);
                net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
                // Globe and power state go out as separate messages after the table on the same
                // sequenced channel. SendTo sends nothing unless this side is the server.
                SendTo(client, RoomMessage.GlobeState, GlobeStatePayload);
                SendTo(client, RoomMessage.PowerState, PowerStatePayload);
            }
        }

        /// <summary>
        /// Host only. Every connected client gets a full copy except the host's own id, since the
        /// host already holds the table it would send.
        /// </summary>
        private void BroadcastTable() {
            NetworkManager net = network;
            if (net == null || !net.IsServer) {
                return;
            }
            foreach (ulong client in net.ConnectedClientsIds) {
                if (client != net.LocalClientId) {
                    SendTable(client);
                }
            }
        }

        /// <summary>
        /// Single handler for RoomsMessage on both sides. Each message needs at least the kind
        /// byte. The server branch reads an 8-byte payload per request, while the client branch
        /// handles the Table layout separately from the 8-byte events.
        /// </summary>
        private void ReceiveRooms(ulong sender, FastBufferReader reader) {
            NetworkManager net = network;
            if (net == null || !reader.TryBeginRead(1)) {
                return;
            }
            reader.ReadValueSafe(out byte kindByte);
            RoomMessage kind = (RoomMessage)kindByte;

            if (net.IsServer) {
                // The host ignores senders that are not in ConnectedClients, and payloads shorter
                // than 8 bytes.
                if (!net.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(8)) {
                    return;
                }
                reader.ReadValueSafe(out ulong payload);
                // Payload packing: the low byte is the slot and bit 8 is the on/open flag. Some
                // kinds instead use bits 8 to 15 as a player index or station. For example, 0x103
                // means slot 3 with the flag set.
                int slot = (int)(payload & 0xFFul);
                bool flag = (payload & 0x100ul) != 0ul;
                switch (kind) {
                    case RoomMessage.Radio:
                        // Flag changes are accepted only for slots that are in use. The setter
                        // then runs on the host and rebroadcasts the full table.
                        if (Enabled && slot < MaxRooms && slotUsed[slot]) {
                            SetRadio(slot, flag);
                        }
                        break;
                    case RoomMessage.Light:
                        if (Enabled && slot < MaxRooms && slotUsed[slot]) {
                            SetLamp(slot, flag);
                        }
                        break;
                    case RoomMessage.Tape:
                        if (!Enabled || slot >= MaxRooms) {
                            return;
                        }
                        // The host plays the event itself, then relays it to every other client
                        // except the one that sent it.
                        PlayTape(payload);
                        RelayEvent(RoomMessage.Tape, payload, sender);
                        break;
                    case RoomMessage.Bed:
                        if (!Enabled || slot >= MaxRooms) {
                            return;
                        }
                        MoveBed(slot);
                        RelayEvent(RoomMessage.Bed, payload, sender);
                        break;
                    case RoomMessage.PowerPlug:
                        HostPowerPlugged();
                        break;
                    case RoomMessage.PatchworkHit:
                        HostPatchworkHit(payload);
                        break;
                    case RoomMessage.PatchworkRescue:
                        PatchworkRescueHeard(payload);
                        RelayEvent(RoomMessage.PatchworkRescue, payload, sender);
                        break;
                    case RoomMessage.PatchworkStab:
                        PatchworkStabHeard(payload);
                        RelayEvent(RoomMessage.PatchworkStab, payload, sender);
                        break;
                    case RoomMessage.PoolZip:
                        if (!Enabled || slot >= MaxRooms) {
                            return;
                        }
                        OpenPoolZip(slot);
                        RelayEvent(RoomMessage.PoolZip, payload, sender);
                        break;
                    case RoomMessage.PocketZip:
                        if (!Enabled || slot >= MaxRooms) {
                            return;
                        }
                        OpenPocketZip(slot);
                        RelayEvent(RoomMessage.PocketZip, payload, sender);
                        break;
                    case RoomMessage.GlobeStore:
                        if (Enabled) {
                            // Only the low 31 bits of the payload are passed on as the stored
                            // value.
                            HostGlobeStored((int)(payload & 0x7FFFFFFFul));
                        }
                        break;
                    case RoomMessage.GlobeTake: {
                        // Bits 8 to 15 carry a player index. The take goes through only if that
                        // player is controlled by the sending client.
                        PlayerControllerB player = PlayerAt((int)(payload >> 8 & 0xFFul));
                        if (Enabled && player != null && player.actualClientId == sender) {
                            HostTakeGlobe(slot, player, sender);
                        }
                        break;
                    }
                    case RoomMessage.Curtain:
                        if (!Enabled) {
                            return;
                        }
                        CurtainDrawn(payload);
                        RelayEvent(RoomMessage.Curtain, payload, sender);
                        break;
                    case RoomMessage.HomeDoor:
                        if (!Enabled || slot >= MaxRooms) {
                            return;
                        }
                        OpenFrontDoor(slot);
                        RelayEvent(RoomMessage.HomeDoor, payload, sender);
                        break;
                    case RoomMessage.Eject:
                        if (!Enabled) {
                            return;
                        }
                        ReceiveEject(payload);
                        // Unlike the other relays, Eject passes ulong.MaxValue as the exclusion.
                        // That means the sending client also receives the relayed event; only the
                        // host's own id is skipped.
                        RelayEvent(RoomMessage.Eject, payload, ulong.MaxValue);
                        break;
                    case RoomMessage.WantBeer: {
                        // The beer request is honoured only when the named player belongs to the
                        // sender. This check does not depend on Enabled.
                        PlayerControllerB player = PlayerAt((int)(payload >> 8 & 0xFFul));
                        if (player == null || player.actualClientId != sender) {
                            return;
                        }
                        HostBeer(slot, player, sender);
                        break;
                    }
                    case RoomMessage.Station:
                        if (Enabled && slot < MaxRooms && slotUsed[slot]) {
                            // The station is the whole second byte of the payload, which
                            // SetStation packs.
                            SetStation(slot, (int)(payload >> 8 & 0xFFul));
                        }
                        break;
                    case RoomMessage.Secret:
                        if (Enabled && slot < MaxRooms && slotUsed[slot]) {
                            SetSecret(slot, flag);
                        }
                        break;
                    case RoomMessage.Tunnel:
                        if (Enabled && slot < MaxRooms && slotUsed[slot]) {
                            SetTunnel(slot, flag);
                        }
                        break;
                    case RoomMessage.WantTable:
                        SendTable(sender);
                        break;
                    case RoomMessage.Request: {
                        // The payload here is a bag's network object id. It must be a spawned
                        // object that carries a BeltBagItem.
                        if (!Enabled || !IsSpawnedBag(net, payload)) {
                            return;
                        }
                        // Whether the bag already had a slot is read before HostAssign runs. A
                        // negative result means no room, so the sender gets Full. An already-known
                        // bag gets the table resent to that sender, while a new assignment sends
                        // nothing from this method.
                        bool known = slotOfBag.ContainsKey(payload);
                        if (HostAssign(payload) < 0) {
                            SendFull(sender, payload);
                        } else if (known) {
                            SendTable(sender);
                        }
                        break;
                    }
                }
                return;
            }

            // Past this point the code runs on clients, which accept room messages only from
            // sender 0, the server's client id.
            if (sender != 0ul) {
                return;
            }

            if (kind == RoomMessage.Table) {
                if (!reader.TryBeginRead(1)) {
                    return;
                }
                reader.ReadValueSafe(out byte count);
                // Rejects counts above MaxRooms and buffers shorter than the entries, the four
                // masks, eight station bytes and the seed, before anything is changed.
                if (count > MaxRooms || !reader.TryBeginRead(count * 9 + 4 + 8 + 4)) {
                    return;
                }
                // The received table replaces the local one. slotOfBag and slotUsed are cleared,
                // while bagInSlot is overwritten only for the slots listed.
                slotOfBag.Clear();
                for (int slot = 0; slot < MaxRooms; slot++) {
                    slotUsed[slot] = false;
                }
                for (int entry = 0; entry < count; entry++) {
                    reader.ReadValueSafe(out ulong bagId);
                    reader.ReadValueSafe(out byte slot);
                    // An entry whose slot is out of range is still read, so the stream stays
                    // aligned, but it is not stored.
                    if (slot < MaxRooms) {
                        slotOfBag[bagId] = slot;
                        slotUsed[slot] = true;
                        bagInSlot[slot] = bagId;
                    }
                }
                reader.ReadValueSafe(out byte radioMask);
                reader.ReadValueSafe(out byte lampMask);
                reader.ReadValueSafe(out byte secretMask);
                reader.ReadValueSafe(out byte tunnelMask);
                // The masks carry eight slots, matching the eight bits OffMask packs on the host.
                for (int slot = 0; slot < 8; slot++) {
                    radioOff[slot] = (radioMask & 1 << slot) != 0;
                    lampOff[slot] = (lampMask & 1 << slot) != 0;
                    secretOpen[slot] = (secretMask & 1 << slot) != 0;
                    tunnelOpen[slot] = (tunnelMask & 1 << slot) != 0;
                }
                for (int slot = 0; slot < MaxRooms; slot++) {
                    reader.ReadValueSafe(out byte station);
                    radioStation[slot] = station;
                }
                reader.ReadValueSafe(out int seed);
                SetLayoutSeed(seed);
                haveTable = true;
                // The table is now complete, so an entry that was waiting for it can proceed.
                FinishPendingEnter();
                return;
            }

            if (!reader.TryBeginRead(8)) {
                return;
            }
            reader.ReadValueSafe(out ulong value);
            // Events from the host use the same packing, with the slot in the low byte.
            int valueSlot = (int)(value & 0xFFul);
            switch (kind) {
                case RoomMessage.Tape:
                    PlayTape(value);
                    break;
                case RoomMessage.Bed:
                    MoveBed(valueSlot);
                    break;
                case RoomMessage.PatchworkRescue:
                    PatchworkRescueHeard(value);
                    break;
                case RoomMessage.PatchworkStab:
                    PatchworkStabHeard(value);
                    break;
                case RoomMessage.ApparatusGone:
                    ApparatusTakenBack(value);
                    break;
                case RoomMessage.PowerState:
                    ReceivePowerState(value);
                    break;
                case RoomMessage.PatchworkDeath:
                    PatchworkDied(valueSlot);
                    break;
                case RoomMessage.PoolZip:
                    OpenPoolZip(valueSlot);
                    break;
                case RoomMessage.PocketZip:
                    OpenPocketZip(valueSlot);
                    break;
                case RoomMessage.HomeDoor:
                    OpenFrontDoor(valueSlot);
                    break;
                case RoomMessage.Curtain:
                    CurtainDrawn(value);
                    break;
                case RoomMessage.GlobeState: {
                    // Bit 0 says whether the globe is on its stand, and bits 1 to 31 carry the
                    // stand value. The sound plays only when the state changes from off to on, so
                    // repeated GlobeState messages stay silent.
                    bool onStand = (value & 1ul) != 0ul;
                    if (onStand && !globeOnStand) {
                        PlayGlobeSet();
                    }
                    globeOnStand = onStand;
                    globeStandValue = (int)(value >> 1 & 0x7FFFFFFFul);
                    break;
                }
                case RoomMessage.GlobeGiven:
                    globeComing = value;
                    // The unscaled time of the handover is stored next to the given value.
                    globeComingSince = Time.unscaledTime;
                    break;
                case RoomMessage.Eject:
                    ReceiveEject(value);
                    break;
                case RoomMessage.FridgeOpen:
                    OpenFridge(valueSlot);
                    break;
                case RoomMessage.GiveBeer:
                    ReceiveBeer(value);
                    break;
                case RoomMessage.NoBeer:
                    NoBeerForYou();
                    break;
                case RoomMessage.BeerAd:
                    PlayBeerAd(value);
                    break;
                case RoomMessage.Full:
                    // Ignores a Full reply for any bag other than the one this client is waiting
                    // to enter.
                    if (pendingEnter == null || pendingEnter.NetworkObjectId != value) {
                        return;
                    }
                    pendingEnter = null;
                    ShowTip(RoomsFullTip);
                    break;
            }
        }

        /// <summary>
        /// Packs the first eight entries into a byte, with bit i set when entry i is true. For
        /// example, slots 0 and 2 set give 0b101 = 5.
        /// </summary>
        private static byte OffMask(bool[] off) {
            int mask = 0;
            for (int slot = 0; slot < 8; slot++) {
                if (off[slot]) {
                    mask |= 1 << slot;
                }
            }
            return (byte)mask;
        }

        /// <summary>
        /// Out-of-range slots read as off. An in-range slot is on unless it is marked off.
        /// </summary>
        private bool RadioOn(int slot) {
            return slot >= 0 && slot < MaxRooms && !radioOff[slot];
        }

        /// <summary>
        /// The local flag changes immediately. On the host the new table goes to all clients. A
        /// client forwards slot|0x100 when turning on, or the bare slot when turning off, and the
        /// host's next table overwrites whatever the client set.
        /// </summary>
        private void SetRadio(int slot, bool on) {
            if (slot < 0 || slot >= MaxRooms) {
                return;
            }
            radioOff[slot] = !on;
            if (IsRoomHost) {
                BroadcastTable();
                return;
            }
            SendToHost(RoomMessage.Radio, (ulong)slot | (on ? 0x100ul : 0ul));
        }

        private bool LampOn(int slot) {
            return slot >= 0 && slot < MaxRooms && !lampOff[slot];
        }

        private void SetLamp(int slot, bool on) {
            if (slot < 0 || slot >= MaxRooms) {
                return;
            }
            lampOff[slot] = !on;
            if (IsRoomHost) {
                BroadcastTable();
                return;
            }
            SendToHost(RoomMessage.Light, (ulong)slot | (on ? 0x100ul : 0ul));
        }

        /// <summary>
        /// Falls back to station 0 for a bad slot or a stored index beyond Stations.
        /// </summary>
        private int RadioStation(int slot) {
            if (slot < 0 || slot >= MaxRooms || radioStation[slot] >= Stations.Length) {
                return 0;
            }
            return radioStation[slot];
        }

        /// <summary>
        /// Rejects stations outside Stations. A client packs the station into bits 8 to 15; for
        /// example, slot 2 with station 5 gives 0x502, which the host unpacks with &gt;&gt; 8 &amp;
        /// 0xFF.
        /// </summary>
        private void SetStation(int slot, int station) {
            if (slot < 0 || slot >= MaxRooms || station < 0 || station >= Stations.Length) {
                return;
            }
            radioStation[slot] = (byte)station;
            if (IsRoomHost) {
                BroadcastTable();
                return;
            }
            SendToHost(RoomMessage.Station, (ulong)slot | (ulong)station << 8);
        }

        private bool SecretOpen(int slot) {
            return slot >= 0 && slot < MaxRooms && secretOpen[slot];
        }

        /// <summary>
        /// On the host, opening any slot calls SecretSave.CutSecret and opens every used slot,
        /// while closing affects only the given slot. A client just forwards the change. The spread
        /// happens when the host runs this same method for the forwarded request.
        /// </summary>
        private void SetSecret(int slot, bool open) {
            if (slot < 0 || slot >= MaxRooms) {
                return;
            }
            secretOpen[slot] = open;
            if (IsRoomHost && open) {
                SecretSave.CutSecret();
                for (int k = 0; k < MaxRooms; k++) {
                    if (slotUsed[k]) {
                        secretOpen[k] = true;
                    }
                }
            }
            if (IsRoomHost) {
                BroadcastTable();
                return;
            }
            SendToHost(RoomMessage.Secret, (ulong)slot | (open ? 0x100ul : 0ul));
        }

        /// <summary>
        /// Same result as SecretOpen.
        /// </summary>
        private bool SecretOpenNow(int slot) {
            return SecretOpen(slot);
        }

        /// <summary>
        /// Reads as closed whenever progression is disabled, whatever flag is stored.
        /// </summary>
        private bool TunnelOpen(int slot) {
            return slot >= 0 && slot < MaxRooms && tunnelOpen[slot] && !NoProgression;
        }

        /// <summary>
        /// Mirrors SetSecret. Opening on the host calls SecretSave.CutTunnel and opens the tunnel
        /// for every used slot before the table is rebroadcast.
        /// </summary>
        private void SetTunnel(int slot, bool open) {
            if (slot < 0 || slot >= MaxRooms) {
                return;
            }
            tunnelOpen[slot] = open;
            if (IsRoomHost && open) {
                SecretSave.CutTunnel();
                for (int k = 0; k < MaxRooms; k++) {
                    if (slotUsed[k]) {
                        tunnelOpen[k] = true;
                    }
                }
            }
            if (IsRoomHost) {
                BroadcastTable();
                return;
            }
            SendToHost(RoomMessage.Tunnel, (ulong)slot | (open ? 0x100ul : 0ul));
        }

        /// <summary>
        /// Both switches are read live from HostSync.Current on each access.
        /// </summary>
        private static bool NoLore => HostSync.Current.DisableLore;

        private static bool NoProgression => HostSync.Current.DisableProgression;

        /// <summary>
        /// Host-to-one-client send of a kind byte and an 8-byte payload. It does nothing unless
        /// this side is the server.
        /// </summary>
        private void SendTo(ulong client, RoomMessage kind, ulong payload) {
            NetworkManager net = network;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) {
                return;
            }
            using (FastBufferWriter writer = new(16, Allocator.Temp)) {
                byte kindByte = (byte)kind;
                writer.WriteValueSafe(kindByte);
                writer.WriteValueSafe(payload);
                net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Sends the event to each connected client except the excluded id and the host itself,
        /// using a fresh writer for each client.
        /// </summary>
        private void RelayEvent(RoomMessage kind, ulong payload, ulong except) {
            NetworkManager net = network;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) {
                return;
            }
            foreach (ulong client in net.ConnectedClientsIds) {
                if (client == except || client == net.LocalClientId) {
                    continue;
                }
                using (FastBufferWriter writer = new(16, Allocator.Temp)) {
                    byte kindByte = (byte)kind;
                    writer.WriteValueSafe(kindByte);
                    writer.WriteValueSafe(payload);
                    net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Returns null when there is no StartOfRound instance or the index is outside
        /// allPlayerScripts. That null makes the requests that use it fail their checks.
        /// </summary>
        private static PlayerControllerB PlayerAt(int index) {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null || index < 0 || index >= players.Length) {
                return null;
            }
            return players[index];
        }

        /// <summary>
        /// True only for an id present in SpawnedObjects whose object carries a BeltBagItem
        /// component.
        /// </summary>
        private static bool IsSpawnedBag(NetworkManager net, ulong bagId) {
            return net.SpawnManager.SpawnedObjects.TryGetValue(bagId, out NetworkObject bag)
                && bag != null
                && bag.GetComponent<BeltBagItem>() != null;
        }

        /// <summary>
        /// Builds, for one cell, a cut-open version of the right wall, a hidden room behind it, and
        /// a door outline. It stores them with the original wall in secrets[cell]. It does nothing
        /// if the room has no WallRight child.
        /// </summary>
        private void BuildSecretRoom(GameObject room, int cell, int layer) {
            Transform wallRight = room.transform.Find("WallRight");
            if (wallRight == null) {
                return;
            }
            float thick = 0.3f;
            float height = 3.6f;
            float depth = 5f;
            // 2.65 is the centre of a 0.3-thick wall standing outside the room's 2.5 half-width.
            float wallX = (5f + thick) / 2f;
            // The door gap runs from z = -1.45 to -0.45, so its centre is the -0.95 used for the
            // lintel, the hidden room and the outline.
            float doorSouth = -1.45f;
            float doorNorth = -0.45f;

            GameObject openWall = new("WallRightOpen"){layer=layer};
            openWall.transform.SetParent(room.transform, false);
            // southLen = -1.45 + 2.5 = 1.05, which spans z -2.5 to -1.45 with its centre at
            // -1.975. northLen = 2.5 + 0.45 = 2.95, which spans -0.45 to 2.5 with its centre at
            // 1.025.
            float southLen = doorSouth + depth / 2f;
            float northLen = depth / 2f - doorNorth;
            Block(openWall, "WallSouth", new Vector3(wallX, height / 2f, -depth / 2f + southLen / 2f), new Vector3(thick, height, southLen), fabric, layer, true);
            Block(openWall, "WallNorth", new Vector3(wallX, height / 2f, depth / 2f - northLen / 2f), new Vector3(thick, height, northLen), fabric, layer, true);
            // The lintel fills from the door top (DoorTall) up to the 3.6 wall height, above the
            // gap.
            Block(openWall, "Lintel", new Vector3(wallX, (DoorTall + height) / 2f, -0.95f), new Vector3(thick, height - DoorTall, DoorWidth), fabric, layer, true);
            BuildCutEdges(openWall, layer, 2.5f, 2.5f + thick, -0.95f, DoorWidth, DoorTall, 7, null);
            // The cut wall and the hidden room both start inactive.
            openWall.SetActive(false);

            GameObject secret = new("SecretRoom"){layer=layer};
            secret.transform.SetParent(room.transform, false);
            // innerX = 2.8 is the outer face of the wall. The hidden room's centre sits 1 unit
            // beyond it, at x = 3.8.
            float innerX = 2.5f + thick;
            float centerX = innerX + 1f;
            Block(secret, "Floor", new Vector3(centerX, -thick / 2f, -0.95f), new Vector3(SecretDepth + thick, thick, SecretWidth + 2f * thick), fabric, layer, true);
            Block(secret, "Ceiling", new Vector3(centerX, SecretTall + thick / 2f, -0.95f), new Vector3(SecretDepth + 2f * thick, thick, SecretWidth + 2f * thick), fabric, layer, true);
            (GameObject tunnelWall, GameObject tunnelOutline, GameObject tunnelWay) = BuildTunnel(secret, cell, innerX, layer);
            foreach (float side in new[] { -1f, 1f }) {
                // Two side walls, one on each side of the door centre, each offset by half the
                // room width plus half a wall thickness.
                Block(secret, "WallSide", new Vector3(centerX, 1.8f, -0.95f + side * (SecretWidth + thick) / 2f), new Vector3(SecretDepth, SecretTall, thick), fabric, layer, true);
            }
            BuildSecretBulb(secret, cell, new Vector3(centerX, SecretTall, -0.95f), layer);
            BuildFridgeCorner(secret, cell, innerX, layer);
            BuildTape(secret, cell, innerX, layer);
            BuildSecretChair(secret, innerX, layer);
            BuildCobwebs(secret, innerX, layer);
            BuildEmptyCans(secret, innerX, layer);
            BuildFridgeCord(secret, innerX, layer);
            secret.SetActive(false);

            // The outline sits at x = 2.4985, just inside the wall's inner face at 2.5.
            GameObject outline = BuildDoorOutline(room, 2.4985f, -0.95f, DoorWidth, DoorTall, layer);
            secrets[cell] = new Secret {
                Wall = wallRight.gameObject,
                OpenWall = openWall,
                Room = secret,
                Outline = outline,
                TunnelWall = tunnelWall,
                TunnelOutline = tunnelOutline,
                TunnelWay = tunnelWay
            };
        }

        /// <summary>
        /// EnsureLampMaterials runs first because the cord and bulbGlass materials are used right
        /// after. The 0.35-tall cord is centred 0.175 below the ceiling, so it hangs from the
        /// ceiling down to 0.35 below it, just above the bulb centre at 0.394 below.
        /// </summary>
        private void BuildSecretBulb(GameObject secret, int cell, Vector3 ceiling, int layer) {
            EnsureLampMaterials();
            NoShadow(Block(secret, "Cord", ceiling + new Vector3(0f, -0.175f, 0f), new Vector3(RugThick, 0.35f, RugThick), cord, layer, false));

            GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bulb.name = "Bulb";
            bulb.layer = layer;
            bulb.transform.SetParent(secret.transform, false);
            bulb.transform.localPosition = ceiling + new Vector3(0f, -0.394f, 0f);
            bulb.transform.localScale = Vector3.one * BulbRadius * 1.6f;
            // The sphere's collider is removed, so the bulb has no physical presence.
            Destroy(bulb.GetComponent<Collider>());
            bulb.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
            NoShadow(bulb);

            // A point light parented under the bulb, with a 4-unit range and no shadows. The HDRP
            // data sets 300 lumens and the same range. AddToLamp then registers the light and the
            // bulb's renderer under this cell.
            GameObject lightObject = new("SecretLight"){layer=layer};
            lightObject.transform.SetParent(bulb.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.85f, 0.65f);
            light.range = 4f;
            light.shadows = LightShadows.None;
            HDAdditionalLightData hdLight = lightObject.AddComponent<HDAdditionalLightData>();
            hdLight.SetIntensity(300f, LightUnit.Lumen);
            hdLight.range = 4f;
            AddToLamp(cell, light, bulb.GetComponent<MeshRenderer>());
        }
    }
}
