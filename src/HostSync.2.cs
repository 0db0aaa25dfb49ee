/*
 * Runs a handshake over Netcode named messages so that every client uses the host's Bag of Holding
 * settings or none at all. Update polls the current NetworkManager each frame. It attaches the
 * message handlers and the connect and disconnect callbacks when a session starts, and removes
 * them when the session ends or the manager changes. On the host it tracks join times and
 * confirmed clients, answers each hello with the settings payload, and rebroadcasts when the
 * config changes. On a client it repeats hellos until a settings message arrives or the give-up
 * time passes. The result lives in static fields, so the static properties can be read without an
 * instance.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// How the host's settings reach everyone else, and the guards that keep a missing or
/// out-of-date mod from half-working in one lobby.
///
///  * A client sends a named hello with its protocol every few seconds until the host
///    answers with its settings, which the client then follows.
///  * No answer within the give-up window: Bag of Holding is off for this client's lobby.
///  * A host at a different protocol (version) also turns it off; the client names the
///    difference in its log.
///  * The host re-sends its settings to every confirmed client whenever its config changes.
///
/// The host also logs, and pops a HUD tip, for anyone who joined without "1.1.2", as an
/// invitation to fix the lobby rather than a block.
/// </summary>
internal sealed class HostSync : MonoBehaviour
{
    /// <summary>
    /// Host and Synced use live settings, and Offline uses the local config. Waiting, HostMissing
    /// and HostMismatch fall back to Vanilla through Current.
    /// </summary>
    private enum State { Offline, Host, Waiting, Synced, HostMissing, HostMismatch }

    /// <summary>
    /// Named handlers are matched by string, so host and client must use identical message names.
    /// </summary>
    private const string Hello = "fenvalio.betterbeltbag.hello";
    private const string Settings = "fenvalio.betterbeltbag.settings";
    /// <summary>The message version; host and client must match.</summary>
    private const int Protocol = 8;
    /// <summary>Size of the SyncedSettings payload that follows the protocol int.</summary>
    private const int SettingsBytes = 17;
    /// <summary>
    /// All timings are seconds of Time.unscaledTime, so pausing or time scaling does not stretch
    /// them.
    /// </summary>
    private const float HelloInterval = 2f;
    private const float ClientGiveUpAfter = 10f;
    private const float HostWarnAfter = 15f;

    /// <summary>
    /// This is the manager the handlers are registered on. Update compares it with
    /// NetworkManager.Singleton each frame to notice a new session.
    /// </summary>
    private NetworkManager network;
    private bool attached;
    private float nextHello;
    private float connectedAt;
    /// <summary>
    /// These are the last settings the host sent out. Null forces a rebroadcast on the next host
    /// frame.
    /// </summary>
    private SyncedSettings? announced;
    private bool toldPlayer;
    /// <summary>
    /// Host-only bookkeeping keyed by client id records when each client joined, which clients
    /// answered with the right protocol, and which have already been warned. A client triggers the
    /// warning at most once per session.
    /// </summary>
    private readonly Dictionary<ulong, float> joinTimes = new();
    private readonly HashSet<ulong> confirmed = new();
    private readonly HashSet<ulong> warned = new();

    /// <summary>
    /// These are static so the static properties reflect the live handshake. Detach resets them to
    /// Offline and Vanilla.
    /// </summary>
    private static State state = State.Offline;
    private static SyncedSettings hostSettings = SyncedSettings.Vanilla;

    /// <summary>True unless this client is waiting for, or shut out by, the host.</summary>
    public static bool Active => state is State.Offline or State.Host or State.Synced;
    /// <summary>True when this client follows somebody else's settings.</summary>
    public static bool IsClient => state is State.Waiting or State.Synced or State.HostMissing or State.HostMismatch;
    /// <summary>The values the mod should use right now.</summary>
    public static SyncedSettings Current => state switch
    {
        State.Offline or State.Host => SyncedSettings.FromConfig(),
        State.Synced => hostSettings,
        _ => SyncedSettings.Vanilla,
    };
    /// <summary>Why the mod isn't active for this client, or null.</summary>
    public static string InactiveReason => state switch
    {
        State.Waiting => "Waiting for the host to confirm Bag of Holding.",
        State.HostMissing => "The host doesn't have Bag of Holding, so it's turned off in this lobby. Every player needs it.",
        State.HostMismatch => $"The host has a different version of Bag of Holding, so it's turned off. Everyone needs the same version.",
        _ => null,
    };

    private void Update()
    {
        NetworkManager current = NetworkManager.Singleton;
        // A different Singleton, or one that stopped listening, means the session ended. The old
        // handlers and per-session state are dropped before anything else runs.
        if (attached && (current != network || current == null || !current.IsListening))
        {
            Detach();
        }
        if (current == null || !current.IsListening || current.CustomMessagingManager == null)
        {
            return;
        }
        if (!attached)
        {
            Attach(current);
        }
        if (current.IsServer)
        {
            state = State.Host;
            SyncedSettings mine = SyncedSettings.FromConfig();
            // Comparing against the last announced values pushes a config edit to confirmed
            // clients once, not every frame. The first host frame after Attach always sends,
            // because announced is null.
            if (announced is not { } previous || !previous.Equals(mine))
            {
                announced = mine;
                foreach (ulong client in confirmed)
                {
                    Send(client);
                }
            }
            WarnAboutUnmoddedPlayers(current);
        }
        else if (state == State.Waiting && current.IsConnectedClient)
        {
            // Attach zeroes connectedAt, so the give-up window starts on the first frame the
            // client is actually connected, not when the manager began listening.
            if (connectedAt <= 0f)
            {
                connectedAt = Time.unscaledTime;
            }
            // Example: a client connects at 3.0 s, and hellos go out at 3.0, 5.0, 7.0, 9.0, 11.0
            // and 13.0 s. The first frame after 13.0 s with no Settings reply switches to
            // HostMissing and stops the hellos.
            if (Time.unscaledTime - connectedAt > ClientGiveUpAfter)
            {
                state = State.HostMissing;
                Plugin.Log.LogWarning("The host did not answer; Bag of Holding is off in this lobby.");
            }
            else if (Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + HelloInterval;
                using FastBufferWriter writer = new(sizeof(int), Unity.Collections.Allocator.Temp);
                // The hello carries only the protocol int, which matches the sizeof(int) buffer
                // and the host's TryBeginRead check.
                int protocol = Protocol;
                writer.WriteValueSafe(in protocol);
                current.CustomMessagingManager.SendNamedMessage(Hello, NetworkManager.ServerClientId, writer);
            }
        }
        // Attach resets toldPlayer, so the HUD tip appears once per session. It waits until the
        // HUD and the local player exist, even if the failure happened earlier.
        if (!toldPlayer && (state == State.HostMissing || state == State.HostMismatch)
            && HUDManager.Instance != null && GameNetworkManager.Instance != null
            && GameNetworkManager.Instance.localPlayerController != null)
        {
            toldPlayer = true;
            HUDManager.Instance.DisplayTip("Bag of Holding", InactiveReason, isWarning: true, prefsKey: "LC_Tip1");
        }
    }

    private void Attach(NetworkManager current)
    {
        network = current;
        current.CustomMessagingManager.RegisterNamedMessageHandler(Hello, ReceiveHello);
        current.CustomMessagingManager.RegisterNamedMessageHandler(Settings, ReceiveSettings);
        current.OnClientConnectedCallback += ClientConnected;
        current.OnClientDisconnectCallback += ClientDisconnected;
        attached = true;
        state = current.IsServer ? State.Host : State.Waiting;
        nextHello = connectedAt = 0f;
        announced = null;
        toldPlayer = false;
        if (current.IsServer)
        {
            // Clients connected before us get their own grace window like anyone else's,
            // not an instant warning.
            foreach (ulong client in current.ConnectedClientsIds)
            {
                if (client != current.LocalClientId)
                {
                    joinTimes[client] = Time.unscaledTime;
                }
            }
        }
    }

    private void OnDestroy() => Detach();

    private void Detach()
    {
        if (network != null)
        {
            network.OnClientConnectedCallback -= ClientConnected;
            network.OnClientDisconnectCallback -= ClientDisconnected;
            if (network.CustomMessagingManager != null)
            {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Settings);
            }
        }
        network = null;
        attached = false;
        announced = null;
        joinTimes.Clear();
        confirmed.Clear();
        warned.Clear();
        state = State.Offline;
        hostSettings = SyncedSettings.Vanilla;
    }

    private void ClientConnected(ulong client)
    {
        // The host's own id is excluded, so the host never counts as an unmodded player.
        if (network != null && network.IsServer && client != network.LocalClientId)
        {
            joinTimes[client] = Time.unscaledTime;
        }
    }

    private void ClientDisconnected(ulong client)
    {
        joinTimes.Remove(client);
        confirmed.Remove(client);
        warned.Remove(client);
    }

    private void WarnAboutUnmoddedPlayers(NetworkManager current)
    {
        foreach ((ulong client, float joined) in joinTimes)
        {
            // A client is warned only after HostWarnAfter seconds without a matching hello, and
            // only if it is still connected. A client whose hello carried another protocol is
            // never confirmed, so it gets this warning too.
            if (confirmed.Contains(client) || warned.Contains(client)
                || Time.unscaledTime - joined < HostWarnAfter
                || !current.ConnectedClients.ContainsKey(client))
            {
                continue;
            }
            warned.Add(client);
            string name = PlayerName(client);
            Plugin.Log.LogWarning($"{name} (client {client}) doesn't have Bag of Holding 1.1.2.");
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Bag of Holding",
                    $"{name} doesn't have Bag of Holding 1.1.2. Every player needs it for belt bags to work correctly.",
                    isWarning: true, prefsKey: "LC_Tip1");
            }
        }
    }

    private static string PlayerName(ulong client)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player != null && player.actualClientId == client && !string.IsNullOrEmpty(player.playerUsername))
                {
                    return player.playerUsername;
                }
            }
        }
        return $"Player {client}";
    }

    private void Send(ulong client)
    {
        if (network == null || network.CustomMessagingManager == null)
        {
            return;
        }
        // The config is read fresh instead of using announced, so a reply always carries the
        // current values.
        SyncedSettings settings = SyncedSettings.FromConfig();
        using FastBufferWriter writer = new(32, Unity.Collections.Allocator.Temp);
        int protocol = Protocol;
        // The field order here is the wire format, and ReceiveSettings reads it in the same order.
        // After the protocol, the payload is 4+1+4+1+1+1+4+1 = 17 bytes, which matches
        // SettingsBytes. With the 4-byte protocol that makes 21 bytes, which fits the 32-byte
        // buffer.
        writer.WriteValueSafe(in protocol);
        writer.WriteValueSafe(in settings.BagPounds);
        writer.WriteValueSafe(in settings.CountContents);
        writer.WriteValueSafe(in settings.ContentsReduction);
        writer.WriteValueSafe(in settings.AllowWeapons);
        writer.WriteValueSafe(in settings.PocketDimension);
        writer.WriteValueSafe(in settings.PortableCharger);
        writer.WriteValueSafe(in settings.ChairHealRate);
        writer.WriteValueSafe(in settings.DisableLore);
        network.CustomMessagingManager.SendNamedMessage(Settings, client, writer);
    }

    private void ReceiveHello(ulong sender, FastBufferReader reader)
    {
        if (network == null || !network.IsServer || !network.ConnectedClients.ContainsKey(sender)
            || !reader.TryBeginRead(sizeof(int)))
        {
            return;
        }
        reader.ReadValueSafe(out int protocol);
        // Only a matching protocol confirms the sender, and only confirmed clients receive later
        // rebroadcasts.
        if (protocol == Protocol)
        {
            if (confirmed.Add(sender))
            {
                Plugin.Log.LogInfo(PlayerName(sender) + " has Bag of Holding.");
            }
        }
        else
        {
            Plugin.Log.LogWarning($"{PlayerName(sender)} has a different Bag of Holding version (protocol {protocol}, host {Protocol}).");
        }
        // The host replies even on a mismatch, so the client reads the host's protocol and
        // switches to HostMismatch instead of timing out as HostMissing.
        Send(sender);
    }

    private void ReceiveSettings(ulong sender, FastBufferReader reader)
    {
        // Settings are accepted only from the server id, and only while this machine is a client.
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(sizeof(int)))
        {
            return;
        }
        reader.ReadValueSafe(out int protocol);
        // A mismatch turns the mod off, and the warning is logged only on the first such message.
        // A later matching message still moves the state to Synced.
        if (protocol != Protocol)
        {
            if (state != State.HostMismatch)
            {
                Plugin.Log.LogWarning($"Host has a different Bag of Holding version (protocol {protocol}, ours {Protocol}); turning it off.");
            }
            state = State.HostMismatch;
            return;
        }
        // The length is checked before any field is read, so a short message leaves hostSettings
        // and state unchanged.
        if (!reader.TryBeginRead(SettingsBytes))
        {
            Plugin.Log.LogWarning($"The host's belt bag settings message was too short ({reader.Length} bytes); ignoring it.");
            return;
        }
        reader.ReadValueSafe(out int bagPounds);
        reader.ReadValueSafe(out bool countContents);
        reader.ReadValueSafe(out int contentsReduction);
        reader.ReadValueSafe(out bool allowWeapons);
        reader.ReadValueSafe(out bool pocketDimension);
        reader.ReadValueSafe(out bool portableCharger);
        reader.ReadValueSafe(out float chairHealRate);
        reader.ReadValueSafe(out bool disableLore);
        // The constructor clamps the values, so the host's numbers land within the same limits as
        // a local config.
        SyncedSettings received = new(bagPounds, countContents, contentsReduction, allowWeapons, pocketDimension, portableCharger, chairHealRate, disableLore);
        // This logs on the first sync or when the host's values change. Repeats of the same
        // settings pass silently.
        if (state != State.Synced || !hostSettings.Equals(received))
        {
            Plugin.Log.LogInfo($"Using the host's belt bag settings: {received}.");
        }
        hostSettings = received;
        state = State.Synced;
    }
}
