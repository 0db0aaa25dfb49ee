using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

// The belt bag's settings are decided by the host: a client's own config doesn't change what happens in a
// lobby. A client reports the mod's protocol to the host until it answers, and goes silent if no answer comes
// or the protocols don't match; the host answers every report with its settings and sends them again to
// confirmed clients when they change. A lobby whose host doesn't have the mod keeps stock bags.
// Protocols are exact: a client whose protocol differs from the host's stays off in that lobby.
internal sealed class HostSync : MonoBehaviour
{
    private const string Hello = "fenvalio.betterbeltbag.hello";        // client -> host: protocol
    private const string Settings = "fenvalio.betterbeltbag.settings";  // host -> client: protocol + the twelve values below
    // The protocol, not the display version: settings are only honored when these numbers match.
    private const int Protocol = 11;
    // The twelve settings after the protocol, serialized without framing (2 ints + 3 floats + 7 bools = 27 bytes).
    // Reads test the reader's position against the full length of what the host sent, so a message that
    // ends after a prefix of them can't be misread with defaults filling in for what it never contained.
    private const int SettingsBytes = 27;
    private const float HelloInterval = 2f;
    private const float ClientGiveUpAfter = 10f;   // seconds waiting for the host's answer before going silent
    private const float HostWarnAfter = 15f;       // seconds after a player joins before the host warns about their missing mod

    private enum State
    {
        Offline,     // no session
        Host,        // this player is hosting the session
        Waiting,     // a client still waiting for the host's answer
        Synced,      // a client that has the host's settings
        HostMissing,  // a client whose host didn't answer: it stays off in that lobby
        HostMismatch, // a client whose host has a different protocol; it stays off
    }

    private NetworkManager? network;
    private bool attached;
    private readonly Dictionary<ulong, float> joinTimes = new(); // client id -> unscaled time they got here (host only)
    private readonly HashSet<ulong> confirmed = new();           // client ids that reported the mod (host only)
    private readonly HashSet<ulong> warned = new();              // client ids already warned about (host only)

    // Host side: the settings last sent to clients.
    private SyncedSettings? announced;
    private float nextHello;
    private float connectedAt;
    private bool toldPlayer;

    private static State state = State.Offline;
    private static SyncedSettings hostSettings = SyncedSettings.Vanilla;

    // Outside a session, on the host, and on a client that has the host's settings.
    public static bool Active => state is State.Offline or State.Host or State.Synced;

    /// <summary>
    /// True in every client state, including the off ones. Active is what says whether the bag
    /// rules apply.
    /// </summary>
    public static bool IsClient => state is State.Waiting or State.Synced or State.HostMissing or State.HostMismatch;

    /// <summary>
    /// When the mod is off or waiting, the vanilla settings apply. Host and offline read the local
    /// config again on every call.
    /// </summary>
    public static SyncedSettings Current =>
        state switch
        {
            State.Offline or State.Host => SyncedSettings.FromConfig(),
            State.Synced => hostSettings,
            _ => SyncedSettings.Vanilla,
        };

    // Why Bag of Holding is off in the current session, or null when it isn't.
    public static string? InactiveReason =>
        state switch
        {
            State.Waiting => "Waiting for the host to confirm Bag of Holding.",
            State.HostMissing => "The host doesn't have Bag of Holding, so it's turned off in this lobby. Every player needs it.",
            State.HostMismatch => "The host has a different version of Bag of Holding, so it's turned off. Everyone needs the same version.",
            _ => null,
        };

    private void Update()
    {
        // Watch the singleton to notice the start and end of a session.
        NetworkManager current = NetworkManager.Singleton;
        // A replaced or stopped manager ends the old session first, so its handlers, ids and state
        // don't carry into the next one. This runs even when no new session has begun.
        if (attached && (current != network || current == null || !current.IsListening))
            Detach();
        if (current == null || !current.IsListening || current.CustomMessagingManager == null)
            return;

        if (!attached)
            Attach(current);

        if (current.IsServer)
        {
            state = State.Host;
            SyncedSettings mine = SyncedSettings.FromConfig();
            // announced is null after Attach, so the first host tick counts as a change. confirmed
            // is empty then, so nothing goes out until clients report.
            if (announced == null || !announced.Value.Equals(mine))
            {
                announced = mine;
                foreach (ulong client in confirmed)
                    Send(client);
            }
            WarnAboutUnmoddedPlayers(current);
        }
        else
        {
            // Until the host answers, a report goes out every few seconds. If the answer still hasn't come, the host doesn't have the mod.
            if (state == State.Waiting && current.IsConnectedClient)
            {
                // Zero means the timer hasn't started. It starts on the first tick the client is
                // connected, not at Attach. With a 2 s interval and a 10 s limit, a client sends
                // about six reports before giving up.
                if (connectedAt <= 0f)
                    connectedAt = Time.unscaledTime;
                if (Time.unscaledTime - connectedAt > ClientGiveUpAfter)
                {
                    state = State.HostMissing;
                    Plugin.Log.LogWarning("The host did not answer; Bag of Holding is off in this lobby.");
                }
                else if (Time.unscaledTime >= nextHello)
                {
                    nextHello = Time.unscaledTime + HelloInterval;
                    using FastBufferWriter writer = new(4, Allocator.Temp);
                    // A report is only the 4-byte protocol.
                    int protocol = Protocol;
                    writer.WriteValueSafe(protocol);
                    current.CustomMessagingManager.SendNamedMessage(Hello, 0UL, writer); // 0 = the host of this session
                }
            }
        }

        // The tip waits for the HUD and the local player, since the state can turn off before they
        // exist. It is shown once per session.
        if (!toldPlayer && (state == State.HostMissing || state == State.HostMismatch) &&
            HUDManager.Instance != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
        {
            toldPlayer = true;
            HUDManager.Instance.DisplayTip("Bag of Holding", InactiveReason, isWarning: true);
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
        // Clients already connected when the session is first seen raise no ClientConnected here,
        // so they are timed from now. The host's own id is left out because it never reports.
        if (current.IsServer)
            foreach (ulong client in current.ConnectedClientsIds)
                if (client != current.LocalClientId)
                    joinTimes[client] = Time.unscaledTime;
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
        // These are static and outlive a session. Resetting them keeps Current and Active from
        // carrying the last lobby's values.
        hostSettings = SyncedSettings.Vanilla;
    }

    private void ClientConnected(ulong client)
    {
        if (network != null && network.IsServer && client != network.LocalClientId)
            joinTimes[client] = Time.unscaledTime;
    }

    private void ClientDisconnected(ulong client)
    {
        // A client that reconnects under this id is timed, confirmed and warned afresh.
        joinTimes.Remove(client);
        confirmed.Remove(client);
        warned.Remove(client);
    }

    private void WarnAboutUnmoddedPlayers(NetworkManager current)
    {
        foreach (KeyValuePair<ulong, float> entry in joinTimes)
        {
            ulong client = entry.Key;
            if (confirmed.Contains(client) || warned.Contains(client))
                continue;
            // A player is warned once they have been here HostWarnAfter seconds without a report.
            // For example, a player who joined at 100 s is warned from 115 s on. Ids the manager
            // no longer lists are skipped.
            if (Time.unscaledTime - entry.Value < HostWarnAfter || !current.ConnectedClients.ContainsKey(client))
                continue;
            warned.Add(client); // Warn once per connection.
            string who = PlayerName(client);
            Plugin.Log.LogWarning($"{who} (client {client}) doesn't have Bag of Holding {"1.2.1"}.");
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Bag of Holding", $"{who} doesn't have Bag of Holding 1.2.1. Every player needs it for belt bags to work correctly.", isWarning: true);
        }
    }

    private static string PlayerName(ulong client)
    {
        // The username of whichever player has this network client, or a stand-in when there is none.
        StartOfRound? round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
            foreach (PlayerControllerB player in round.allPlayerScripts)
                if (player != null && player.actualClientId == client && !string.IsNullOrEmpty(player.playerUsername))
                    return player.playerUsername;
        return $"Player {client}";
    }

    private void Send(ulong client)
    {
        if (network == null || network.CustomMessagingManager == null)
            return;
        SyncedSettings mine = SyncedSettings.FromConfig();
        using FastBufferWriter writer = new(64, Allocator.Temp);
        // The protocol goes first so the client can check it before reading the rest. The twelve
        // values follow in ReceiveSettings' read order.
        int protocol = Protocol;
        writer.WriteValueSafe(protocol);
        writer.WriteValueSafe(mine.BagPounds);
        writer.WriteValueSafe(mine.CountContents);
        writer.WriteValueSafe(mine.ContentsReduction);
        writer.WriteValueSafe(mine.AllowWeapons);
        writer.WriteValueSafe(mine.PocketDimension);
        writer.WriteValueSafe(mine.PortableCharger);
        writer.WriteValueSafe(mine.ChairHealRate);
        writer.WriteValueSafe(mine.DisableLore);
        writer.WriteValueSafe(mine.LiningOnlyOnMoons);
        writer.WriteValueSafe(mine.DisableProgression);
        writer.WriteValueSafe(mine.PatchworkChaseTime);
        writer.WriteValueSafe(mine.PatchworkCooldown);
        network.CustomMessagingManager.SendNamedMessage(Settings, client, writer);
    }

    private void ReceiveHello(ulong sender, FastBufferReader reader)
    {
        // Only a listed client with at least the 4-byte protocol gets an answer.
        if (network == null || !network.IsServer || !network.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(4))
            return;
        reader.ReadValueSafe(out int protocol);
        if (protocol == Protocol)
        {
            if (confirmed.Add(sender))
                Plugin.Log.LogInfo($"{PlayerName(sender)} has Bag of Holding.");
        }
        else
            Plugin.Log.LogWarning($"{PlayerName(sender)} has a different Bag of Holding version (protocol {protocol}, host {Protocol}).");
        // A mismatched client is answered too, because the protocol it gets back is how it turns
        // itself off. It isn't in confirmed, so it gets no later updates.
        Send(sender); // The same settings either way, so a re-sent report gets a confirming copy.
    }

    private void ReceiveSettings(ulong sender, FastBufferReader reader)
    {
        // Settings from any sender but the host are ignored.
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(4))
            return;
        reader.ReadValueSafe(out int protocol);
        if (protocol != Protocol)
        {
            // The warning is logged once while the mismatch lasts, but every copy keeps the state
            // off.
            if (state != State.HostMismatch)
                Plugin.Log.LogWarning($"Host has a different Bag of Holding version (protocol {protocol}, ours {Protocol}); turning it off.");
            state = State.HostMismatch;
            return;
        }
        // A short message leaves the state as it was. A waiting client keeps reporting, and still
        // gives up after ClientGiveUpAfter if no full copy arrives.
        if (!reader.TryBeginRead(SettingsBytes))
        {
            Plugin.Log.LogWarning($"The host's belt bag settings message was too short ({reader.Length} bytes); ignoring it.");
            return;
        }
        // Read in exactly the order Send writes. The values carry no names, so swapping two would
        // read one setting's bytes as another's.
        reader.ReadValueSafe(out int bagPounds);
        reader.ReadValueSafe(out bool countContents);
        reader.ReadValueSafe(out int contentsReduction);
        reader.ReadValueSafe(out bool allowWeapons);
        reader.ReadValueSafe(out bool pocketDimension);
        reader.ReadValueSafe(out bool portableCharger);
        reader.ReadValueSafe(out float chairHealRate);
        reader.ReadValueSafe(out bool disableLore);
        reader.ReadValueSafe(out bool liningOnlyOnMoons);
        reader.ReadValueSafe(out bool disableProgression);
        reader.ReadValueSafe(out float patchworkChaseTime);
        reader.ReadValueSafe(out float patchworkCooldown);
        SyncedSettings applied = new(bagPounds, countContents, contentsReduction, allowWeapons, pocketDimension, portableCharger, chairHealRate, disableLore, liningOnlyOnMoons, disableProgression, patchworkChaseTime, patchworkCooldown);
        // Logs on the first sync or a real change, so an identical copy stays quiet.
        if (state != State.Synced || !hostSettings.Equals(applied))
            Plugin.Log.LogInfo($"Using the host's belt bag settings: {applied}.");
        hostSettings = applied;
        state = State.Synced;
    }
}

internal readonly struct SyncedSettings
{
    public readonly int BagPounds;
    public readonly bool CountContents;
    public readonly int ContentsReduction;
    public readonly bool AllowWeapons;
    public readonly bool PocketDimension;
    public readonly bool PortableCharger;
    public readonly float ChairHealRate;
    public readonly bool DisableLore;
    public readonly bool LiningOnlyOnMoons;
    public readonly bool DisableProgression;
    public readonly float PatchworkChaseTime;
    public readonly float PatchworkCooldown;

    /// <summary>
    /// Used whenever the mod is off in a session. Argument order follows the constructor.
    /// </summary>
    public static readonly SyncedSettings Vanilla = new(16, false, 50, false, false, false, 1f, false, false, false, 8f, 3f);

    public SyncedSettings(int bagPounds, bool countContents, int contentsReduction, bool allowWeapons, bool pocketDimension, bool portableCharger, float chairHealRate, bool disableLore, bool liningOnlyOnMoons, bool disableProgression, float patchworkChaseTime, float patchworkCooldown)
    {
        DisableProgression = disableProgression;
        // NaN is replaced by the default before clamping, because Mathf.Clamp passes NaN through.
        // Config and received values are both clamped; for example, a heal rate of 0.5 becomes 1
        // and 25 becomes 10.
        PatchworkChaseTime = Mathf.Clamp(float.IsNaN(patchworkChaseTime) ? 8f : patchworkChaseTime, 4f, 30f);
        PatchworkCooldown = Mathf.Clamp(float.IsNaN(patchworkCooldown) ? 3f : patchworkCooldown, 1f, 10f);
        DisableLore = disableLore;
        LiningOnlyOnMoons = liningOnlyOnMoons;
        ChairHealRate = Mathf.Clamp(float.IsNaN(chairHealRate) ? 1f : chairHealRate, 1f, 10f);
        PortableCharger = portableCharger;
        PocketDimension = pocketDimension;
        BagPounds = Mathf.Clamp(bagPounds, 0, 100);
        CountContents = countContents;
        ContentsReduction = Mathf.Clamp(contentsReduction, 0, 100);
        AllowWeapons = allowWeapons;
    }

    public static SyncedSettings FromConfig() => new(
        Plugin.BagWeight.Value,
        Plugin.CountContentsWeight.Value,
        Plugin.ContentsWeightReduction.Value,
        Plugin.AllowWeapons.Value,
        Plugin.PocketDimension.Value,
        Plugin.PortableCharger.Value,
        Plugin.ChairHealRate.Value,
        Plugin.DisableLore.Value,
        Plugin.LiningOnlyOnMoons.Value,
        Plugin.DisableProgression.Value,
        Plugin.PatchworkChaseTime.Value,
        Plugin.PatchworkCooldown.Value);

    /// <summary>
    /// Floats compare approximately, so a tiny float difference doesn't count as a change and
    /// trigger a resend.
    /// </summary>
    public bool Equals(SyncedSettings o) =>
        BagPounds == o.BagPounds && CountContents == o.CountContents && ContentsReduction == o.ContentsReduction
        && AllowWeapons == o.AllowWeapons && PocketDimension == o.PocketDimension && PortableCharger == o.PortableCharger && Mathf.Approximately(ChairHealRate, o.ChairHealRate)
        && DisableLore == o.DisableLore && LiningOnlyOnMoons == o.LiningOnlyOnMoons && DisableProgression == o.DisableProgression
        && Mathf.Approximately(PatchworkChaseTime, o.PatchworkChaseTime) && Mathf.Approximately(PatchworkCooldown, o.PatchworkCooldown);

    /// <summary>
    /// The share shown is 100 minus the reduction: a reduction of 30 shows "counted at 70%".
    /// </summary>
    public override string ToString() => $"bag {BagPounds} lb, contents {(CountContents ? $"counted at {100 - ContentsReduction}%" : "weightless")}, weapons {(AllowWeapons ? "allowed" : "not allowed")}, pocket dimension {(PocketDimension ? "on" : "off")}, portable charger {(PortableCharger ? "on" : "off")}, chair heals {ChairHealRate:0.#} HP/s, tapes {(DisableLore ? "off" : "on")}, zones past the secret room {(DisableProgression ? "off" : "on")}, lining {(LiningOnlyOnMoons ? "only on moons" : "always open")}, Patchwork chases {PatchworkChaseTime:0.#} s and rests {PatchworkCooldown:0.#} s";
}
