/*
 * Keeps the Patchwork bodies on every client in step with the host over one named Netcode message
 * channel. Bodies register by a numeric id, and Receive looks them up in that shared map. The host
 * sends the other clients state, voice, death, release and removal messages, while clients send
 * requests back to the host only. Each sender first fills the shared recipient list with Others,
 * then writes the common header with Begin, adds its fields and hands the writer to Send. Receive
 * must read the fields in the same order each sender writes them.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

// The host simulates every Patchwork; the other clients are told what it does.
// A bag's Netcode id is 256 + key; a facility Patchwork's is 2^48 | its networkObjectId.
internal static class PatchworkNet
{
    /// <summary>
    /// The numeric order is the value written on the wire, so every client must have the same list
    /// in the same order.
    /// </summary>
    internal enum Asks : byte
    {
        Caught, LetGo, Thrown, Struck, Stun, Provoked, Slide, Hurt, Eat,
    }

    /// <summary>
    /// The named-message channel that both sends and receives use; it must be the same on every
    /// client.
    /// </summary>
    internal const string Channel = "fenvalio.betterbeltbag.patchwork";

    /// <summary>
    /// True when there is no network manager, when it is not listening (an offline game), or when
    /// this side is the server.
    /// </summary>
    internal static bool IsHost
    {
        get
        {
            var net = NetworkManager.Singleton;
            return net == null || !net.IsListening || net.IsServer;
        }
    }

    /// <summary>
    /// Maps each networked body's id to its body; Receive uses it to route messages, and Clear
    /// empties it.
    /// </summary>
    private static readonly Dictionary<ulong, PatchworkBody> bodies = new();
    /// <summary>
    /// A shared recipient list, refilled by Others just before each broadcast and read by Send.
    /// </summary>
    private static readonly List<ulong> others = new();

    /// <summary>
    /// Masks the key to 0..255 and adds 256, giving ids 256..511; key 3 gives 259, and key 259 also
    /// gives 259.
    /// </summary>
    internal static ulong BagId(int key) => 256UL + (uint)(key & 255);
    /// <summary>
    /// True only for ids 256..511, whose value shifted right by 8 bits is exactly 1; facility ids
    /// have bit 48 set and never qualify.
    /// </summary>
    private static bool IsBag(ulong id) => (id >> 8) == 1;
    /// <summary>
    /// Setting bit 48 keeps facility ids far above the 256..511 bag range.
    /// </summary>
    internal static ulong FacilityId(ulong networkObject) => (1UL << 48) | networkObject;

    /// <summary>
    /// A missing player is sent as 255; other ids are cut to a byte, so a client id of 256 would
    /// wrap to 0.
    /// </summary>
    internal static byte Index(PlayerControllerB player)
    {
        if (player == null) return 255;
        return (byte)player.playerClientId;
    }

    /// <summary>
    /// Returns null for an index past the end of the player array, which includes 255 whenever that
    /// array is shorter than 256.
    /// </summary>
    internal static PlayerControllerB Player(byte index)
    {
        var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        return all != null && index < all.Length ? all[index] : null;
    }

    /// <summary>
    /// Bodies that are not networked never enter the map; a second body with the same id replaces
    /// the first.
    /// </summary>
    internal static void Register(PatchworkBody body)
    {
        if (!body.Networked) return;
        bodies[body.NetId] = body;
    }

    /// <summary>
    /// Removes the entry only if it still holds this exact body, so an older body with the same id
    /// cannot remove its replacement.
    /// </summary>
    internal static void Forget(PatchworkBody body)
    {
        if (!body.Networked) return;
        if (!bodies.TryGetValue(body.NetId, out var known) || known != body) return;
        bodies.Remove(body.NetId);

        // Only a bag's body that goes without dying is announced: the host tells the others
        // it has gone.
        if (body.Dying || !IsBag(body.NetId)) return;
        // A body that dies needs no Gone message; the others hear of that through SendDeath.
        var net = Net;
        if (net == null || !net.IsServer || !Others(net)) return;
        var w = Begin(Kind.Gone, body.NetId);
        try { Send(net, ref w); }
        finally { w.Dispose(); }
    }

    internal static void Clear() => bodies.Clear();

    /// <summary>
    /// Unlike IsHost, this gives null when offline, and every sender then skips sending.
    /// </summary>
    private static NetworkManager Net
    {
        get
        {
            var net = NetworkManager.Singleton;
            return net != null && net.IsListening && net.CustomMessagingManager != null ? net : null;
        }
    }

    /// <summary>
    /// Leaves out the local client and the optional `except` id; a false result tells the caller
    /// there is no one to send to.
    /// </summary>
    private static bool Others(NetworkManager net, ulong except = ulong.MaxValue)
    {
        others.Clear();
        foreach (var id in net.ConnectedClientsIds)
            if (id != net.LocalClientId && id != except) others.Add(id);
        return others.Count > 0;
    }

    // Every message starts the same way: what it is, which body, then its own fields.
    private static FastBufferWriter Begin(Kind kind, ulong id)
    {
        // The writer uses a temporary allocation, so each caller disposes it in a finally block.
        var w = new FastBufferWriter(96, Allocator.Temp);
        var b = (byte)kind;
        w.WriteValueSafe(in b);
        w.WriteValueSafe(in id);
        return w;
    }

    /// <summary>
    /// Sends to the list Others just filled; ReliableSequenced delivery keeps messages in order, so
    /// a body's Gone or Death cannot overtake its earlier State.
    /// </summary>
    private static void Send(NetworkManager net, ref FastBufferWriter w) =>
        net.CustomMessagingManager.SendNamedMessage(Channel, others, w, NetworkDelivery.ReliableSequenced);

    /// <summary>
    /// Clamps to 0..1 and scales to a byte: 0.5 becomes 127.5, RoundToInt gives 128, and the reader
    /// turns that back into 128/255, about 0.502.
    /// </summary>
    private static byte Byte01(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);

    /// <summary>
    /// Host-only broadcast; the field order here must match the State case in Receive exactly.
    /// </summary>
    internal static void SendState(PatchworkBody body, in PatchworkState s)
    {
        var net = Net;
        if (net == null || !net.IsServer || !Others(net)) return;
        var w = Begin(Kind.State, body.NetId);
        try
        {
            w.WriteValueSafe(in s.Pos);
            w.WriteValueSafe(in s.Yaw);
            w.WriteValueSafe(in s.Heading);
            w.WriteValueSafe(in s.Mind);
            w.WriteValueSafe(in s.Prey);
            w.WriteValueSafe(in s.MindTime);
            // Packs three bools into one byte: bit 1 for WantsToStep, bit 2 for StunShot and bit 4
            // for Leaving.
            byte flags =
                s.WantsToStep ? (byte)1 : (byte)0;
            if (s.StunShot) flags |= 2;
            if (s.Leaving) flags |= 4;
            w.WriteValueSafe(in flags);
            var part = Byte01(s.Chest);
            w.WriteValueSafe(in part);
            part = Byte01(s.Grin);
            w.WriteValueSafe(in part);
            part = Byte01(s.Reach);
            w.WriteValueSafe(in part);
            w.WriteValueSafe(in s.StepTime);
            w.WriteValueSafe(in s.HoldMin);
            w.WriteValueSafe(in s.HoldMax);
            w.WriteValueSafe(in s.Stride);
            w.WriteValueSafe(in s.TurnRate);
            w.WriteValueSafe(in s.SurveyT);
            Send(net, ref w);
        }
        finally { w.Dispose(); }
    }

    /// <summary>
    /// The client given as `except` is left out of this message; the voice is cut to its low byte,
    /// so 300 is sent as 44.
    /// </summary>
    internal static void SendVoice(PatchworkBody body, int voice, ulong except)
    {
        var net = Net;
        if (net == null || !net.IsServer || !Others(net, except)) return;
        var w = Begin(Kind.Voice, body.NetId);
        try
        {
            var v = (byte)voice;
            w.WriteValueSafe(in v);
            Send(net, ref w);
        }
        finally { w.Dispose(); }
    }

    /// <summary>
    /// Carries only the header; receivers hand the body to the pocket's NetDied.
    /// </summary>
    internal static void SendDeath(PatchworkBody body)
    {
        var net = Net;
        if (net == null || !net.IsServer || !Others(net)) return;
        var w = Begin(Kind.Death, body.NetId);
        try { Send(net, ref w); }
        finally { w.Dispose(); }
    }

    // A victim on this client is let go at once; otherwise the host tells the others and the
    // victim's own client acts on it.
    internal static void Free(PatchworkBody body, PlayerControllerB victim, PlayerControllerB by, float seconds)
    {
        // A local victim is freed without any message, on host and client alike.
        if (victim == WheelController.LocalPlayer)
        {
            PocketDimension.Instance?.FreedBy(body, by, seconds);
            return;
        }
        var net = Net;
        // A non-host whose victim is elsewhere sends nothing; the host broadcasts, and each
        // receiver acts only if the victim is its own player.
        if (net == null || !net.IsServer || !Others(net)) return;
        var w = Begin(Kind.Free, body.NetId);
        try
        {
            var v = Index(victim);
            w.WriteValueSafe(in v);
            v = Index(by);
            w.WriteValueSafe(in v);
            w.WriteValueSafe(in seconds);
            Send(net, ref w);
        }
        finally { w.Dispose(); }
    }

    // A client asks the host for what only the host may do.
    internal static void Ask(PatchworkBody body, Asks ask, PlayerControllerB who,
        float value = 0f, Vector3 at = default)
    {
        var net = Net;
        // Only a connected non-server client sends a request, and only for a networked body; it
        // goes to the server alone.
        if (net == null || net.IsServer || !body.Networked) return;
        var w = Begin(Kind.Ask, body.NetId);
        try
        {
            var a = (byte)ask;
            w.WriteValueSafe(in a);
            var v = Index(who);
            w.WriteValueSafe(in v);
            w.WriteValueSafe(in value);
            w.WriteValueSafe(in at);
            net.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, w,
                NetworkDelivery.ReliableSequenced);
        }
        finally { w.Dispose(); }
    }

    /// <summary>
    /// Reads the shared header, looks up the body and dispatches on the kind; a kind outside the
    /// enum matches no case and is ignored.
    /// </summary>
    internal static void Receive(ulong sender, FastBufferReader reader)
    {
        var net = NetworkManager.Singleton;
        if (net == null) return;
        try
        {
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong id);
            bodies.TryGetValue(id, out var body);
            // Unity's == reports a destroyed body as null, so this turns that into a plain null
            // reference for the checks below.
            if (body == null) body = null;

            switch ((Kind)kind)
            {
                case Kind.State:
                    // The host makes state itself and ignores any copy sent to it.
                    if (net.IsServer) return;
                    var s = new PatchworkState();
                    reader.ReadValueSafe(out s.Pos);
                    reader.ReadValueSafe(out s.Yaw);
                    reader.ReadValueSafe(out s.Heading);
                    reader.ReadValueSafe(out s.Mind);
                    reader.ReadValueSafe(out s.Prey);
                    reader.ReadValueSafe(out s.MindTime);
                    reader.ReadValueSafe(out byte flags);
                    s.WantsToStep = (flags & 1) != 0;
                    s.StunShot = (flags & 2) != 0;
                    s.Leaving = (flags & 4) != 0;
                    reader.ReadValueSafe(out byte chest);
                    reader.ReadValueSafe(out byte grin);
                    reader.ReadValueSafe(out byte reach);
                    s.Chest = chest / 255f;
                    s.Grin = grin / 255f;
                    s.Reach = reach / 255f;
                    reader.ReadValueSafe(out s.StepTime);
                    reader.ReadValueSafe(out s.HoldMin);
                    reader.ReadValueSafe(out s.HoldMax);
                    reader.ReadValueSafe(out s.Stride);
                    reader.ReadValueSafe(out s.TurnRate);
                    reader.ReadValueSafe(out s.SurveyT);
                    // The first State for an unknown bag builds it at the sent position and yaw,
                    // then looks it up again, since the new body is expected to register itself;
                    // unknown facility ids are not built.
                    if (body == null && IsBag(id))
                    {
                        // first word from a bag this client hasn't seen: build what it has, where it is.
                        PocketDimension.Instance?.NetSpawnBag(id, s.Pos, s.Yaw);
                        if (!bodies.TryGetValue(id, out body) || body == null) body = null;
                    }
                    if (body != null && !body.Dying) body.Heard(in s);
                    break;

                case Kind.Voice:
                    reader.ReadValueSafe(out byte voice);
                    if (body != null && !body.Dying) body.HeardVoice(voice);
                    break;

                case Kind.Gone:
                    // Destroying the GameObject makes the body leave through Forget; Forget sends
                    // nothing on a client.
                    if (body != null && !body.Dying) Object.Destroy(body.gameObject);
                    break;

                case Kind.Death:
                    if (body != null) PocketDimension.Instance?.NetDied(body);
                    break;

                case Kind.Free:
                    reader.ReadValueSafe(out byte victim);
                    reader.ReadValueSafe(out byte by);
                    reader.ReadValueSafe(out float seconds);
                    if (body != null && Player(victim) == WheelController.LocalPlayer)
                        PocketDimension.Instance?.FreedBy(body, Player(by), seconds);
                    break;

                case Kind.Ask:
                    // Clients drop requests; the host passes the sender's client id on to the
                    // body.
                    if (!net.IsServer) return;          // only the host answers these
                    reader.ReadValueSafe(out byte how);
                    reader.ReadValueSafe(out byte whom);
                    reader.ReadValueSafe(out float arg);
                    reader.ReadValueSafe(out Vector3 where);
                    if (body != null) body.Asked((Asks)how, Player(whom), arg, where, sender);
                    break;
            }
        }
        catch (System.Exception e)
        {
            // ReadValueSafe throws on a message that is too short, so a malformed message is
            // logged and dropped instead of ending the handler.
            Plugin.Log.LogWarning("Couldn't read a Patchwork message: " + e.Message);
        }
    }

    /// <summary>
    /// These values go on the wire as the first byte, State = 0 through Ask = 5, so reordering them
    /// breaks talk between clients.
    /// </summary>
    private enum Kind : byte { State, Voice, Gone, Death, Free, Ask }
}

// The Patchwork-facility: a Patchwork that comes out of the facility's vents as an ordinary
// enemy. Its body is the PatchworkBody the pocket builds for it; this class only follows that
// body, exists on the network, and goes when the body does.
internal sealed class PatchworkEnemy : EnemyAI
{
    // A fixed hash so every client registers the same prefab.
    private const uint PrefabHash = 2963643004u;
    /// <summary>
    /// The enemy's power level, copied into its EnemyType.
    /// </summary>
    internal const float PowerLevel = 3f;
    internal const string CodeName = "Patchwork-facility";

    /// <summary>
    /// Stays null until AddNetworkPrefab succeeds; Register checks it so the prefab is built only
    /// once.
    /// </summary>
    internal static GameObject Prefab;
    internal static EnemyType Type;

    /// <summary>
    /// The body this enemy follows; once Unity destroys that body, it compares as null.
    /// </summary>
    private FacilityPatchworkWalk walk;
    /// <summary>
    /// The body's parent object, destroyed together with this enemy.
    /// </summary>
    private GameObject holder;
    /// <summary>
    /// Set once the body is built and cleared before despawning, so the despawn happens only once.
    /// </summary>
    private bool built;
    /// <summary>
    /// Seconds since the body vanished; the host despawns after more than 2.
    /// </summary>
    private float goneFor;

    // Builds the prefab and its EnemyType once and registers it with the netcode.
    internal static void Register()
    {
        var net = NetworkManager.Singleton;
        if (Prefab != null || net == null) return;

        // An inactive, hidden holder kept across scene loads, so the prefab child under it never
        // runs and is never unloaded.
        var holder = new GameObject("BagOfHoldingPatchworkEnemyPrefab")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var go = new GameObject(CodeName);
        go.transform.SetParent(holder.transform, false);
        var layer = LayerMask.NameToLayer("Enemies");
        // Falls back to a fixed layer index when no layer is named "Enemies".
        go.layer = layer >= 0 ? layer : 19;

        var no = go.AddComponent<NetworkObject>();
        // The hash field is not publicly settable, so it is written through reflection before the
        // prefab is added.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(no, PrefabHash);
        // EnemyAI expects a nav agent; this one stays off.
        go.AddComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
        var enemy = go.AddComponent<PatchworkEnemy>();

        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = CodeName;
        type.hideFlags = HideFlags.HideAndDontSave;
        type.enemyName = CodeName;
        type.enemyPrefab = go;
        type.PowerLevel = PowerLevel;
        type.MaxCount = 1;
        type.isOutsideEnemy = false;
        type.isDaytimeEnemy = false;
        // Spawn probability stays at 1 across the 0..1 range, and MaxCount keeps it to one at a
        // time.
        type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 10f, 1f);
        type.useNumberSpawnedFalloff = false;
        type.spawnInGroupsOf = 1;
        type.canBeStunned = true;
        type.canDie = true;
        type.canBeDestroyed = true;
        type.destroyOnDeath = true;
        type.stunTimeMultiplier = 1f;
        type.doorSpeedMultiplier = 1f;
        type.SizeLimit = NavSizeLimit.NoLimit;
        type.miscAnimations = new MiscAnimation[0];
        type.audioClips = new AudioClip[0];
        enemy.enemyType = type;

        try
        {
            net.AddNetworkPrefab(go);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Couldn't register Patchwork-facility as an enemy: " + e.Message);
            // After a failure Prefab stays null, so a later Register call tries again.
            Object.Destroy(holder);
            return;
        }
        Prefab = go;
        Type = type;
    }

    // Called as each level loads: takes out any earlier entry and adds one when the config allows.
    internal static void OfferTo(SelectableLevel level)
    {
        // Removes any earlier entry first, so loading a level again does not stack duplicates.
        if (level == null || level.Enemies == null || Type == null) return;

        level.Enemies.RemoveAll(e => e != null && e.enemyType == Type);
        if (!Plugin.PatchworkInFacilities.Value) return;
        // Rarity is clamped to 1..100, so 0 becomes 1 and 250 becomes 100.
        level.Enemies.Add(new SpawnableEnemyWithRarity(Type,
            Mathf.Clamp(Plugin.PatchworkRarity.Value, 1, 100)));
        Plugin.Log.LogInfo($"{CodeName} can come out of {level.PlanetName}'s vents (rarity {Plugin.PatchworkRarity.Value}).");
    }

    public override void Start()
    {
        // an instance without a type gets the registered one
        if (enemyType == null) enemyType = Type;
        // The type is filled in before base.Start so the base sees one, and isOutside is set
        // afterward so it overrides whatever the base chose.
        base.Start();
        isOutside = false;

        if (PocketDimension.Instance == null)
        {
            // without a pocket there is no body to build; the host removes it.
            Plugin.Log.LogWarning("Patchwork-facility came out of a vent with no bag to build it from; removing it.");
            // Only the host despawns; a client's copy keeps built false, so its Update does
            // nothing.
            if (IsServer && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            return;
        }
        try
        {
            walk = PocketDimension.Instance.SpawnFacilityPatchwork(this);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Couldn't build {CodeName}'s body; removing it. {e}");
            if (IsServer && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            return;
        }
        // Remembers the body's parent so OnDestroy can remove it.
        holder = walk.transform.parent != null ? walk.transform.parent.gameObject : null;
        built = true;
        Plugin.Log.LogInfo($"{CodeName} has come out of a vent.");
    }

    public override void Update()
    {
        if (walk != null)
        {
            // Copies the body's pose every frame and stores it as the server position.
            transform.SetPositionAndRotation(walk.transform.position, walk.transform.rotation);
            serverPosition = transform.position;
            // a dying body makes this enemy dead
            if (walk.Dying) isEnemyDead = true;
            return;
        }
        if (!built) return;

        // its body is gone: this enemy is spent.
        isEnemyDead = true;
        // Every client marks the enemy dead, but only the host despawns it, once more than two
        // seconds have passed without a body.
        goneFor += Time.deltaTime;
        if (goneFor > 2f && IsServer && NetworkObject != null && NetworkObject.IsSpawned)
        {
            // cleared first so this happens only once
            built = false;
            NetworkObject.Despawn(true);
        }
    }

    // Nothing to do here: the body does its own moving.
    public override void DoAIInterval() { }

    // Destroying goes the usual way; otherwise the host asks the pocket to kill the body.
    public override void KillEnemy(bool destroy = false)
    {
        // Only destroy calls reach the base kill; otherwise the host hands the body to the pocket,
        // and clients do nothing.
        if (destroy) { base.KillEnemy(true); return; }
        if (IsServer && walk != null) PocketDimension.Instance?.HostKillFacilityPatchwork(walk);
    }

    // The body's holder goes with this enemy.
    public override void OnDestroy()
    {
        // Destroying the holder also destroys the body beneath it.
        if (holder != null) Object.Destroy(holder);
        base.OnDestroy();
    }
}

// Registers the enemy prefab when the game's network manager starts and offers it to each level
// as it loads.
internal static class PatchworkEnemyPatches
{
    /// <summary>
    /// Runs after the game's network manager starts, so NetworkManager.Singleton exists when the
    /// prefab is registered.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
    private static void RegisterPrefab() => PatchworkEnemy.Register();

    /// <summary>
    /// As a prefix it changes the level's enemy list before LoadNewLevel itself runs.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
    private static void Landing(SelectableLevel newLevel) => PatchworkEnemy.OfferTo(newLevel);
}
