/*
 * Keeps a host-owned table of up to eight pocket rooms and mirrors it to clients over one named
 * custom message. The host gives each belt bag's network id a slot, keeps per-slot radio, lamp,
 * secret-room, tunnel and station state, frees slots that sit unused, and saves their state so the
 * same bag gets it back later. Clients send small requests to the host: the low byte of the
 * payload is a slot, with a flag or value packed above it. The host applies each change and either
 * rebroadcasts the whole table or relays the one-off event to the other clients. The lower part
 * builds the hidden room's geometry behind a room's right wall.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Decides whether the player may go into the bag right now. The mod must be enabled, and
        /// the player must be alive, controlled and not in a special animation. The bag must be
        /// spawned, not nested inside another belt bag, and within 5 units of the player. If anyone
        /// is holding or pocketing the bag, entry is allowed only when WornByOther accepts it for
        /// this player.
        /// </summary>
        static bool StillEnterable(PlayerControllerB player, BeltBagItem bag)
        {
            if (!Enabled || player.isPlayerDead || !player.isPlayerControlled
                || player.inSpecialInteractAnimation)
            {
                return false;
            }
            if ((bag.isHeld || bag.isPocketed || bag.playerHeldBy != null) && !WornByOther(bag, player))
            {
                return false;
            }
            if (bag.insideAnotherBeltBag != null || bag.NetworkObject == null
                || !bag.NetworkObject.IsSpawned)
            {
                return false;
            }
            return Vector3.Distance(player.transform.position, BagWorldPosition(bag)) <= 5f;
        }

        /// <summary>
        /// When the bag is held or pocketed, its own transform is not used as its position; the
        /// holder's position is. This is the point the 5-unit range check measures from.
        /// </summary>
        static Vector3 BagWorldPosition(BeltBagItem bag)
        {
            if (bag.playerHeldBy != null && (bag.isHeld || bag.isPocketed))
            {
                return bag.playerHeldBy.transform.position;
            }
            return bag.transform.position;
        }

        /// <summary>
        /// Runs every frame. First it drops an entry request that has waited more than 4 seconds of
        /// unscaled time without a reply, and tells the player. On the host it then frees idle
        /// slots. On a connected client without a table it asks the host for one at most every 2
        /// seconds, until a Table message sets haveTable.
        /// </summary>
        void UpdateRooms()
        {
            if (pendingEnter != null && Time.unscaledTime - pendingSince > 4f)
            {
                pendingEnter = null;
                ShowTip("The bag wouldn't open. Try again.");
            }
            NetworkManager net = network;
            if (net == null)
            {
                return;
            }
            if (net.IsServer)
            {
                ReleaseIdleRooms(net);
                return;
            }
            if (!haveTable && Enabled && net.IsConnectedClient && Time.unscaledTime >= nextTableRequest)
            {
                nextTableRequest = Time.unscaledTime + 2f;
                SendToHost(RoomMessage.WantTable, 0);
            }
        }

        /// <summary>
        /// Host only. A slot that holds a player has its timestamp refreshed, so it can never
        /// expire. A slot is freed when its bag has despawned, when it has had no occupant for more
        /// than 10 seconds, or at once when the mod is disabled. A single broadcast covers every
        /// slot freed in the pass.
        /// </summary>
        void ReleaseIdleRooms(NetworkManager net)
        {
            bool changed = false;
            for (int i = 0; i < 8; i++)
            {
                if (!slotUsed[i])
                {
                    continue;
                }
                if (occupied.Contains(i))
                {
                    slotLastUsed[i] = Time.unscaledTime;
                    continue;
                }

                bool gone = !net.SpawnManager.SpawnedObjects.ContainsKey(bagInSlot[i]);
                bool idle = !Enabled || Time.unscaledTime - slotLastUsed[i] > 10f;
                if (gone || idle)
                {
                    // State is saved only when the bag still exists and the mod is on. A despawned
                    // bag or a disabled mod simply discards the room.
                    if (!gone && Enabled)
                    {
                        savedRooms[bagInSlot[i]] = new SavedRoom(
                            radioOff[i], lampOff[i], secretOpen[i], tunnelOpen[i], radioStation[i]);
                    }
                    Release(i);
                    changed = true;
                }
            }
            if (changed)
            {
                BroadcastTable();
            }
            // Every 5 seconds the host drops saved rooms whose bag no longer exists, so the
            // dictionary can't grow without bound. The ids are collected first because the
            // dictionary can't be changed while it is being enumerated.
            if (savedRooms.Count > 0 && Time.unscaledTime >= nextSavedPurge)
            {
                nextSavedPurge = Time.unscaledTime + 5f;
                List<ulong> stale = null;
                foreach (ulong id in savedRooms.Keys)
                {
                    if (!net.SpawnManager.SpawnedObjects.ContainsKey(id))
                    {
                        (stale ??= new List<ulong>()).Add(id);
                    }
                }
                if (stale != null)
                {
                    foreach (ulong id in stale)
                    {
                        savedRooms.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the bag's slot, or -1 when all eight are taken. A bag that already has a slot
        /// keeps it and only has its idle timer reset. A new bag takes the lowest free slot and
        /// gets back any saved state. When SecretRoomStartsOpen is set, the secret room is forced
        /// open regardless of what was saved. Only a new assignment broadcasts the table.
        /// </summary>
        int HostAssign(ulong bagId)
        {
            if (slotOfBag.TryGetValue(bagId, out int existing))
            {
                slotLastUsed[existing] = Time.unscaledTime;
                return existing;
            }
            for (int i = 0; i < 8; i++)
            {
                if (!slotUsed[i])
                {
                    slotUsed[i] = true;
                    bagInSlot[i] = bagId;
                    slotLastUsed[i] = Time.unscaledTime;
                    slotOfBag[bagId] = i;
                    if (savedRooms.TryGetValue(bagId, out SavedRoom saved))
                    {
                        radioOff[i] = saved.RadioOff;
                        lampOff[i] = saved.LampOff;
                        secretOpen[i] = saved.SecretOpen;
                        tunnelOpen[i] = saved.TunnelOpen;
                        radioStation[i] = saved.Station;
                        savedRooms.Remove(bagId);
                    }
                    if (Plugin.SecretRoomStartsOpen.Value)
                    {
                        secretOpen[i] = true;
                    }
                    BroadcastTable();
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Frees a slot and resets all its per-slot state. It removes the dictionary entry before
        /// clearing bagInSlot, because the old id is needed as the key.
        /// </summary>
        void Release(int slot)
        {
            slotOfBag.Remove(bagInSlot[slot]);
            slotUsed[slot] = false;
            bagInSlot[slot] = 0;
            radioOff[slot] = false;
            lampOff[slot] = false;
            secretOpen[slot] = false;
            tunnelOpen[slot] = false;
            radioStation[slot] = 0;
        }

        /// <summary>
        /// Puts every piece of room, beer and tape state back to empty. haveTable is cleared and
        /// nextTableRequest is zeroed, so a client asks for a fresh table on the next UpdateRooms.
        /// </summary>
        void ClearRoomTable()
        {
            slotOfBag.Clear();
            beersHad.Clear();
            myBeers = (0, 0);
            System.Array.Clear(tapeHeard, 0, tapeHeard.Length);
            waitingForBeer = false;
            savedRooms.Clear();
            for (int i = 0; i < 8; i++)
            {
                slotUsed[i] = false;
                bagInSlot[i] = 0;
                radioOff[i] = false;
                lampOff[i] = false;
                secretOpen[i] = false;
                tunnelOpen[i] = false;
                radioStation[i] = 0;
            }
            haveTable = false;
            nextTableRequest = 0f;
            pendingEnter = null;
        }

        /// <summary>
        /// Client-to-host message: one kind byte and an 8-byte payload, 9 bytes in a 16-byte
        /// buffer. It does nothing on the host or before custom messaging exists. Reliable
        /// sequenced delivery keeps a client's requests in the order they were sent.
        /// </summary>
        void SendToHost(RoomMessage kind, ulong bagId)
        {
            NetworkManager net = network;
            if (net == null || net.IsServer || net.CustomMessagingManager == null)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            byte message = (byte)kind;
            writer.WriteValueSafe(in message);
            writer.WriteValueSafe(in bagId);
            net.CustomMessagingManager.SendNamedMessage(RoomsMessage, NetworkManager.ServerClientId,
                writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Tells one client that no slot was free for the bag it asked about. The client only acts
        /// on this if the id matches its own pending entry.
        /// </summary>
        void SendFull(ulong client, ulong bagId)
        {
            NetworkManager net = network;
            if (net == null || net.CustomMessagingManager == null)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            byte message = (byte)RoomMessage.Full;
            writer.WriteValueSafe(in message);
            writer.WriteValueSafe(in bagId);
            net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Table layout: a kind byte of 0, a count byte, then 9 bytes (id and slot byte) per
        /// assigned bag, then four 8-bit masks and eight station bytes. With all eight slots used
        /// that is 1 + 1 + 72 + 4 + 8 = 86 bytes, which is the buffer size.
        /// </summary>
        void SendTable(ulong client)
        {
            NetworkManager net = network;
            if (net == null || net.CustomMessagingManager == null)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(86, Unity.Collections.Allocator.Temp);
            byte message = 0;
            writer.WriteValueSafe(in message);
            message = (byte)slotOfBag.Count;
            writer.WriteValueSafe(in message);
            foreach (KeyValuePair<ulong, int> entry in slotOfBag)
            {
                ulong id = entry.Key;
                writer.WriteValueSafe(in id);
                message = (byte)entry.Value;
                writer.WriteValueSafe(in message);
            }
            message = OffMask(radioOff);
            writer.WriteValueSafe(in message);
            message = OffMask(lampOff);
            writer.WriteValueSafe(in message);
            message = OffMask(secretOpen);
            writer.WriteValueSafe(in message);
            message = OffMask(tunnelOpen);
            writer.WriteValueSafe(in message);
            for (int i = 0; i < 8; i++)
            {
                byte station = radioStation[i];
                writer.WriteValueSafe(in station);
            }
            net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Sends the table to every connected client except the host's own, since the host already
        /// holds the authoritative arrays.
        /// </summary>
        void BroadcastTable()
        {
            NetworkManager net = network;
            if (net == null || !net.IsServer)
            {
                return;
            }
            foreach (ulong client in net.ConnectedClientsIds)
            {
                if (client != net.LocalClientId)
                {
                    SendTable(client);
                }
            }
        }

        /// <summary>
        /// Entry point for every room message on both sides. The first byte is the kind. On the
        /// host, the sender must be a connected client and an 8-byte payload must follow. On a
        /// client, only messages from the server are accepted.
        /// </summary>
        void ReceiveRooms(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = network;
            if (net == null || !reader.TryBeginRead(1))
            {
                return;
            }
            reader.ReadValueSafe(out byte raw);
            RoomMessage kind = (RoomMessage)raw;

            if (net.IsServer)
            {
                if (!net.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong bagId);
                if (kind == RoomMessage.Radio)
                {
                    // Toggle payloads put the slot in bits 0-7 and the on/open flag in bit 8. For
                    // example, 0x103 means slot 3 on, and 0x003 means slot 3 off. Setters are
                    // applied only to slots that are currently assigned.
                    int slot = (int)(bagId & 0xFF);
                    if (Enabled && slot < 8 && slotUsed[slot])
                    {
                        SetRadio(slot, (bagId & 0x100) != 0);
                    }
                    return;
                }
                if (kind == RoomMessage.Light)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (Enabled && slot < 8 && slotUsed[slot])
                    {
                        SetLamp(slot, (bagId & 0x100) != 0);
                    }
                    return;
                }
                if (kind == RoomMessage.Tape)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (!Enabled || slot >= 8)
                    {
                        return;
                    }
                    // The full payload goes to PlayTape unchanged. The host plays the event
                    // itself, then relays it to every client except the one that sent it.
                    PlayTape(bagId);
                    RelayEvent(RoomMessage.Tape, bagId, sender);
                    return;
                }
                if (kind == RoomMessage.Bed)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (!Enabled || slot >= 8)
                    {
                        return;
                    }
                    MoveBed(slot);
                    RelayEvent(RoomMessage.Bed, bagId, sender);
                    return;
                }
                if (kind == RoomMessage.PoolZip)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (!Enabled || slot >= 8)
                    {
                        return;
                    }
                    OpenPoolZip(slot);
                    RelayEvent(RoomMessage.PoolZip, bagId, sender);
                    return;
                }
                if (kind == RoomMessage.HomeDoor)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (!Enabled || slot >= 8)
                    {
                        return;
                    }
                    OpenFrontDoor(slot);
                    RelayEvent(RoomMessage.HomeDoor, bagId, sender);
                    return;
                }
                if (kind == RoomMessage.WantBeer)
                {
                    int slot = (int)(bagId & 0xFF);
                    // Bits 8-15 carry the index of the asking player in allPlayerScripts. The
                    // request is ignored unless that player is controlled by the client that sent
                    // it.
                    PlayerControllerB asker = PlayerAt((int)(bagId >> 8 & 0xFF));
                    if (asker == null || asker.actualClientId != sender)
                    {
                        return;
                    }
                    HostBeer(slot, asker, sender);
                    return;
                }
                if (kind == RoomMessage.Station)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (Enabled && slot < 8 && slotUsed[slot])
                    {
                        // Station requests carry the station in bits 8-15. For example, slot 2
                        // with station 5 arrives as 0x502. SetStation rejects stations outside the
                        // Stations array.
                        SetStation(slot, (int)(bagId >> 8 & 0xFF));
                    }
                    return;
                }
                if (kind == RoomMessage.Secret)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (Enabled && slot < 8 && slotUsed[slot])
                    {
                        SetSecret(slot, (bagId & 0x100) != 0);
                    }
                    return;
                }
                if (kind == RoomMessage.Tunnel)
                {
                    int slot = (int)(bagId & 0xFF);
                    if (Enabled && slot < 8 && slotUsed[slot])
                    {
                        SetTunnel(slot, (bagId & 0x100) != 0);
                    }
                    return;
                }
                // Clients send this until they hold a table. The host answers only the sender.
                if (kind == RoomMessage.WantTable)
                {
                    SendTable(sender);
                    return;
                }
                // Entry requests name a bag by network id. They are honoured only while the mod is
                // enabled and the id resolves to a spawned object that has a BeltBagItem.
                if (kind != RoomMessage.Request || !Enabled || !IsSpawnedBag(net, bagId))
                {
                    return;
                }
                // This is read before HostAssign, which would add the bag. A new slot already
                // triggers a broadcast that reaches the sender. A bag that already had a slot
                // changes nothing, so only the sender gets a table, which lets its pending entry
                // complete.
                bool existing = slotOfBag.ContainsKey(bagId);
                if (HostAssign(bagId) < 0)
                {
                    SendFull(sender, bagId);
                }
                else if (existing)
                {
                    SendTable(sender);
                }
                return;
            }

            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }
            if (kind == RoomMessage.Table)
            {
                if (!reader.TryBeginRead(1))
                {
                    return;
                }
                reader.ReadValueSafe(out byte count);
                // After the count the client needs count × 9 bytes of id/slot pairs, 4 mask bytes
                // and 8 station bytes. A count above 8, or a short buffer, drops the whole message
                // before any state is touched.
                if (count > 8 || !reader.TryBeginRead(count * 9 + 4 + 8)) // ids+slots, off masks, stations
                {
                    return;
                }
                // The old assignments are wiped first, so any slot missing from the new table ends
                // up free. bagInSlot is not cleared; it is only overwritten for slots that are
                // listed.
                slotOfBag.Clear();
                for (int i = 0; i < 8; i++)
                {
                    slotUsed[i] = false;
                }
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    reader.ReadValueSafe(out byte slot);
                    // Slot bytes of 8 or more are skipped, but their bytes have still been read,
                    // so the fields that follow stay aligned.
                    if (slot < 8)
                    {
                        slotOfBag[id] = slot;
                        slotUsed[slot] = true;
                        bagInSlot[slot] = id;
                    }
                }
                reader.ReadValueSafe(out byte off);
                reader.ReadValueSafe(out byte lampOffs);
                reader.ReadValueSafe(out byte secrets);
                reader.ReadValueSafe(out byte tunnels);
                for (int i = 0; i < 8; i++)
                {
                    // Bit i of each mask is slot i. For example, a lamp mask of 5 (binary 101)
                    // turns lamps 0 and 2 off.
                    radioOff[i] = (off & 1 << i) != 0;
                    lampOff[i] = (lampOffs & 1 << i) != 0;
                    secretOpen[i] = (secrets & 1 << i) != 0;
                    tunnelOpen[i] = (tunnels & 1 << i) != 0;
                }
                for (int i = 0; i < 8; i++)
                {
                    reader.ReadValueSafe(out byte station);
                    radioStation[i] = station;
                }
                // Receiving the first table both ends the periodic WantTable requests and lets any
                // entry that was waiting on the table go ahead.
                haveTable = true;
                FinishPendingEnter();
                return;
            }
            if (kind == RoomMessage.Tape)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong tape);
                PlayTape(tape);
                return;
            }
            if (kind == RoomMessage.Bed)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong bed);
                MoveBed((int)(bed & 0xFF));
                return;
            }
            if (kind == RoomMessage.PoolZip)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong pool);
                OpenPoolZip((int)(pool & 0xFF));
                return;
            }
            if (kind == RoomMessage.HomeDoor)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong home);
                OpenFrontDoor((int)(home & 0xFF));
                return;
            }
            if (kind == RoomMessage.FridgeOpen || kind == RoomMessage.GiveBeer || kind == RoomMessage.NoBeer)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong fridge);
                if (kind == RoomMessage.FridgeOpen)
                {
                    OpenFridge((int)(fridge & 0xFF));
                }
                else if (kind == RoomMessage.GiveBeer)
                {
                    ReceiveBeer(fridge);
                }
                else
                {
                    NoBeerForYou();
                }
                return;
            }
            if (kind == RoomMessage.Full)
            {
                if (!reader.TryBeginRead(8))
                {
                    return;
                }
                reader.ReadValueSafe(out ulong full);
                // A Full reply for some other bag, or one that arrives after the 4-second timeout,
                // is ignored.
                if (pendingEnter == null || pendingEnter.NetworkObjectId != full)
                {
                    return;
                }
                pendingEnter = null;
                ShowTip(RoomsFullTip);
            }
        }

        /// <summary>
        /// Packs the first eight flags into one byte, with bit i set when flags[i] is true. For
        /// example, true, false, true and then all false gives 5.
        /// </summary>
        static byte OffMask(bool[] off)
        {
            int mask = 0;
            for (int i = 0; i < 8; i++)
            {
                if (off[i])
                {
                    mask |= 1 << i;
                }
            }
            return (byte)mask;
        }

        /// <summary>
        /// Out-of-range slots read as off, so a -1 from a failed assignment is safe to pass in.
        /// </summary>
        bool RadioOn(int slot) => slot >= 0 && slot < 8 && !radioOff[slot];

        /// <summary>
        /// Every setter follows the same pattern. It writes locally first so the change shows at
        /// once. The host then broadcasts the whole table, while a client sends the change to the
        /// host. The host's handler calls this same setter, which sets the value again and
        /// broadcasts it.
        /// </summary>
        void SetRadio(int slot, bool on)
        {
            if (slot < 0 || slot >= 8)
            {
                return;
            }
            radioOff[slot] = !on;
            if (IsRoomHost)
            {
                BroadcastTable();
            }
            else
            {
                SendToHost(RoomMessage.Radio, (uint)slot | (on ? 0x100u : 0u));
            }
        }

        bool LampOn(int slot) => slot >= 0 && slot < 8 && !lampOff[slot];

        void SetLamp(int slot, bool on)
        {
            if (slot < 0 || slot >= 8)
            {
                return;
            }
            lampOff[slot] = !on;
            if (IsRoomHost)
            {
                BroadcastTable();
            }
            else
            {
                SendToHost(RoomMessage.Light, (uint)slot | (on ? 0x100u : 0u));
            }
        }

        /// <summary>
        /// A slot that is out of range, or a stored station index past the end of Stations, falls
        /// back to station 0.
        /// </summary>
        int RadioStation(int slot)
        {
            return slot >= 0 && slot < 8 && radioStation[slot] < Stations.Length ? radioStation[slot] : 0;
        }

        void SetStation(int slot, int station)
        {
            if (slot < 0 || slot >= 8 || station < 0 || station >= Stations.Length)
            {
                return;
            }
            radioStation[slot] = (byte)station;
            if (IsRoomHost)
            {
                BroadcastTable();
            }
            else
            {
                // Packs the slot into the low byte and the station into bits 8-15. The range check
                // above keeps the station inside Stations. Values past 255 would also spill out of
                // the byte field when packed.
                SendToHost(RoomMessage.Station, (uint)slot | (uint)station << 8);
            }
        }

        bool SecretOpen(int slot) => slot >= 0 && slot < 8 && secretOpen[slot];

        void SetSecret(int slot, bool open)
        {
            if (slot < 0 || slot >= 8)
            {
                return;
            }
            secretOpen[slot] = open;
            if (IsRoomHost)
            {
                BroadcastTable();
            }
            else
            {
                SendToHost(RoomMessage.Secret, (uint)slot | (open ? 0x100u : 0u));
            }
        }

        bool SecretOpenNow(int slot)
        {
            return SecretOpen(slot);
        }

        /// <summary>
        /// Even when the flag is set, the tunnel reads as closed while the host-synced settings
        /// disable lore.
        /// </summary>
        bool TunnelOpen(int slot) => slot >= 0 && slot < 8 && tunnelOpen[slot] && !NoLore;

        void SetTunnel(int slot, bool open)
        {
            if (slot < 0 || slot >= 8)
            {
                return;
            }
            tunnelOpen[slot] = open;
            if (IsRoomHost)
            {
                BroadcastTable();
            }
            else
            {
                SendToHost(RoomMessage.Tunnel, (uint)slot | (open ? 0x100u : 0u));
            }
        }

        static bool NoLore => HostSync.Current.DisableLore;

        /// <summary>
        /// Host-to-single-client event with the same 9-byte layout as SendToHost. It does nothing
        /// off the host.
        /// </summary>
        void SendTo(ulong client, RoomMessage kind, ulong payload)
        {
            NetworkManager net = network;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            byte message = (byte)kind;
            writer.WriteValueSafe(in message);
            writer.WriteValueSafe(in payload);
            net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Sends the event to every client except the one it came from and the host itself, since
        /// both have already applied it locally. A separate writer is built for each recipient.
        /// </summary>
        void RelayEvent(RoomMessage kind, ulong payload, ulong except)
        {
            NetworkManager net = network;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null)
            {
                return;
            }
            foreach (ulong client in net.ConnectedClientsIds)
            {
                if (client != except && client != net.LocalClientId)
                {
                    using FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
                    byte message = (byte)kind;
                    writer.WriteValueSafe(in message);
                    writer.WriteValueSafe(in payload);
                    net.CustomMessagingManager.SendNamedMessage(RoomsMessage, client, writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Returns null when the round instance or the player array is missing, or when the index
        /// is out of range.
        /// </summary>
        static PlayerControllerB PlayerAt(int index)
        {
            PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null || index < 0 || index >= all.Length)
            {
                return null;
            }
            return all[index];
        }

        /// <summary>
        /// Confirms the id belongs to a spawned network object that has a BeltBagItem, so a client
        /// can't claim a slot for an arbitrary object.
        /// </summary>
        static bool IsSpawnedBag(NetworkManager net, ulong bagId)
        {
            return net.SpawnManager.SpawnedObjects.TryGetValue(bagId, out NetworkObject obj) && obj != null
                && obj.GetComponent<BeltBagItem>() != null;
        }

        /// <summary>
        /// Builds two hidden variants that are stored together in secrets[cell] for later toggling:
        /// a copy of the right wall with a 1-unit-wide doorway, and the small room behind it. A
        /// room with no WallRight child gets neither.
        /// </summary>
        void BuildSecretRoom(GameObject room, int cell, int layer)
        {
            Transform east = room.transform.Find("WallRight");
            if (east == null)
            {
                return;
            }

            const float t = 0.3f;
            const float wallHtS = 3.6f;

            const float roomW = 5f;
            const float roomD = 5f;
            const float roomHt = 3.6f;

            // The wall centre sits at x = (5 + 0.3) / 2 = 2.65, so the inner face is at 2.5 and
            // the outer face at 2.8.
            const float wallX = (roomW + t) / 2f;
            const float opZ = -1.45f;
            const float oqZ = -0.45f;

            GameObject shell = new GameObject("WallRightOpen") { layer = layer };
            shell.transform.SetParent(room.transform, false);
            // The doorway runs along z from -1.45 to -0.45, a width of 1 centred on -0.95. The
            // south segment covers -2.5 to -1.45 (length 1.05) and the north segment covers -0.45
            // to 2.5 (length 2.95).
            float southLen = roomD / 2f + opZ;
            float northLen = roomD / 2f - oqZ;
            Block(shell, "WallSouth", new Vector3(wallX, roomHt / 2f, -roomD / 2f + southLen / 2f),
                new Vector3(t, roomHt, southLen), fabric, layer, true);
            Block(shell, "WallNorth", new Vector3(wallX, roomHt / 2f, roomD / 2f - northLen / 2f),
                new Vector3(t, roomHt, northLen), fabric, layer, true);
            // The lintel fills the gap from the top of the door (DoorTall) up to the 3.6-unit
            // ceiling, over the same 1-unit span.
            Block(shell, "Lintel", new Vector3(wallX, (DoorTall + roomHt) / 2f, -0.95f),
                new Vector3(t, roomHt - DoorTall, 1f), fabric, layer, true);
            BuildCutEdges(shell, layer, 2.5f, 2.5f + t, -0.95f, 1f, DoorTall, 7);
            // The open wall starts hidden, so the solid WallRight is what shows until the secret
            // is opened.
            shell.SetActive(false);

            GameObject secret = new GameObject("SecretRoom") { layer = layer };
            secret.transform.SetParent(room.transform, false);
            const float out_ = 2.5f + t;
            const float depth = 2f;
            const float width = 2.2f;
            // The room is 2 units deep and begins at the wall's outer face, x = 2.8, so its centre
            // is cx = 3.8. It is 2.2 units wide, centred on the doorway's z of -0.95.
            float cx = out_ + depth / 2f;

            Block(secret, "Floor", new Vector3(cx, -t / 2f, -0.95f), new Vector3(depth + t, t, width + 2f * t),
                fabric, layer, true);
            Block(secret, "Ceiling", new Vector3(cx, wallHtS + t / 2f, -0.95f),
                new Vector3(depth + 2f * t, t, width + 2f * t), fabric, layer, true);

            (GameObject tunnelWall, GameObject tunnelOutline, GameObject tunnelWay) =
                BuildTunnel(secret, cell, out_, layer);

            foreach (float side in new[] { -1f, 1f })
            {
                Block(secret, "WallSide",
                    new Vector3(cx, PeekHeight, -0.95f + side * (width + t) / 2f),
                    new Vector3(depth, wallHtS, t), fabric, layer, true);
            }
            BuildSecretBulb(secret, cell, new Vector3(cx, wallHtS, -0.95f), layer);
            BuildFridgeCorner(secret, cell, out_, layer);
            BuildTape(secret, cell, out_, layer);
            BuildSecretChair(secret, out_, layer);
            BuildCobwebs(secret, out_, layer);
            BuildEmptyCans(secret, out_, layer);
            BuildFridgeCord(secret, out_, layer);
            // The hidden room is also built inactive, and it is stored alongside the wall pieces
            // so they can be switched together.
            secret.SetActive(false);

            // The outline is placed 0.0015 units inside the room from the wall's inner face at x =
            // 2.5, over the 1-unit doorway.
            GameObject outline = BuildDoorOutline(room, wallX - t / 2f - 0.0015f, -0.95f, 1f,
                DoorTall, layer);
            secrets[cell] = new Secret { Wall = east.gameObject, OpenWall = shell, Room = secret,
                Outline = outline, TunnelWall = tunnelWall, TunnelOutline = tunnelOutline,
                TunnelWay = tunnelWay };
        }

        /// <summary>
        /// Hangs a 0.35-long cord whose centre sits half its length below the ceiling point, so its
        /// top meets the ceiling. A collider-free glass sphere hangs below it, with a warm,
        /// shadowless 4-unit point light parented to the sphere. Light and renderer are then handed
        /// to AddToLamp for this cell.
        /// </summary>
        void BuildSecretBulb(GameObject secret, int cell, Vector3 ceiling, int layer)
        {
            EnsureLampMaterials();
            NoShadow(Block(secret, "Cord", ceiling + new Vector3(0f, -0.5f * 0.35f, 0f),
                new Vector3(RugThick, 0.35f, RugThick), cord, layer, false));
            GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bulb.name = "Bulb";
            bulb.layer = layer;
            bulb.transform.SetParent(secret.transform, false);
            bulb.transform.localPosition = ceiling + new Vector3(0f, -0.394f, 0f);
            bulb.transform.localScale = Vector3.one * BulbRadius * 1.6f;
            Destroy(bulb.GetComponent<Collider>());
            bulb.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
            NoShadow(bulb);

            GameObject lampObject = new GameObject("SecretLight") { layer = layer };
            lampObject.transform.SetParent(bulb.transform, false);
            Light light = lampObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.85f, 0.65f);
            light.range = 4f;
            light.shadows = LightShadows.None;
            // Under the HD render pipeline, intensity and range are set on HDAdditionalLightData.
            // Here that means 300 lumens, with the range kept at the same 4 units as the Light.
            var hd = lampObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            hd.SetIntensity(300f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            hd.range = 4f;
            AddToLamp(cell, light, bulb.GetComponent<MeshRenderer>());
        }

        /// <summary>
        /// Creates a primitive of the given shape as a child placed in local space, with its
        /// collider removed, so it is a purely visual prop.
        /// </summary>
        static GameObject Round(GameObject parent, string name, Vector3 at, Vector3 scale,
            PrimitiveType shape, Material mat, int layer)
        {
            GameObject piece = GameObject.CreatePrimitive(shape);
            piece.name = name;
            piece.layer = layer;
            piece.transform.SetParent(parent.transform, false);
            piece.transform.localPosition = at;
            piece.transform.localScale = scale;
            Destroy(piece.GetComponent<Collider>());
            piece.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return piece;
        }
    }
}
