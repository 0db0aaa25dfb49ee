/*
 * Harmony patches register the note item prefab when the network manager starts. They dress that
 * prefab when the round starts, and they dress stray copies before GrabbableObject.Start runs.
 * Another patch hands each belt bag to PocketDimension.HoldBagOpen after its LateUpdate.
 * PatchworkBody is the shared base for bodies. The host, or a body with no network id, leads and
 * sends its state every tenth of a second, while other machines ease their copies toward what they
 * heard. Public actions run locally when leading or travel as asks that Asked routes to the
 * subclass's Here methods, and Menace layers the unfold, leg bend and twitches onto the joints
 * each frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace BagOfHolding;

/// Registering and dressing the note item.
[HarmonyPatch]
internal static class NoteItemPatches
{
    /// Registers the note prefab once the network manager has started.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    private static void RegisterPrefab()
    {
        NoteItem.Register();
    }

    /// Dresses the prefab once the round has started and the note is ensured.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void DressPrefab()
    {
        // Dressing happens only when the prefab exists and PocketDimension.EnsureNote(true)
        // returns true; otherwise this round leaves the prefab undressed.
        if (NoteItem.Prefab == null || !PocketDimension.EnsureNote(true))
            return;
        NoteItem.Dress(NoteItem.Prefab);
    }

    /// A copy of the note that comes out without itemProperties gets dressed
    /// before GrabbableObject.Start reads them.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GrabbableObject), "Start")]
    private static void DressLateCopy(GrabbableObject __instance)
    {
        // Only copies carrying a BagNoteMarker that lack itemProperties are touched, and as a
        // prefix this runs before Start reads those properties.
        if (__instance.itemProperties == null && __instance.GetComponent<BagNoteMarker>() != null)
            NoteItem.Dress(__instance.gameObject);
    }
}

/// Keeps the belt bag open while it is in use.
[HarmonyPatch]
internal static class BagOpeningPatches
{
    /// <summary>
    /// As a postfix it runs after the bag's own LateUpdate, so whatever HoldBagOpen sets is what
    /// the frame ends with.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BeltBagItem), "LateUpdate")]
    private static void KeepOpen(BeltBagItem __instance) => PocketDimension.HoldBagOpen(__instance);
}

/// The shared body: networking, voices, stillness, the menace pose and the
/// asks a client sends to whoever leads the body.
internal abstract class PatchworkBody : MonoBehaviour
{
    /// The two voices a body can make. The roar alone keeps a cooldown.
    public const int Shriek = 0;
    /// <summary>
    /// These ids travel over the network through Voice and come back through HeardVoice.
    /// </summary>
    public const int Gape = 1;

    protected const float ScreamVolume = 0.7f;

    /// The last state heard from the host.
    protected PatchworkState Latest;
    /// <summary>
    /// Heard sets both flags to true; nothing here clears heard, so once any state has arrived
    /// Correct keeps easing toward Latest.
    /// </summary>
    protected bool fresh;
    protected bool heard;
    private float tellTimer;
    /// <summary>
    /// This is the earliest time a client may send another stun ask; starting at -1 lets the first
    /// ask through.
    /// </summary>
    private float stunAskedAt = -1f;
    private float heardAt;
    private Vector3 heardVelocity;

    protected const float GrabLag = 0.3f;

    private const float RoarCooldown = 4f;
    private float roarFreeAt;

    public System.Func<AudioClip> StepSound, RunSound;

    /// The body’s held breathing.
    public System.Func<AudioClip> Breathing;

    /// Its own scream, provided by the body’s subclass.
    public System.Func<AudioClip> Scream;

    /// The hidden mouth the walk mode moans from, and the syllable it opens on.
    public System.Func<AudioClip> Maw, MawOpens;

    /// How audible the moan is wanted, 0–1.
    public float MawWanted;

    /// <summary>
    /// After at least StillFor seconds since the last sample, a player counts as still if they
    /// drifted less than StillSpeed metres per elapsed second; after 0.5 s that is under 0.175 m.
    /// </summary>
    private const float StillFor = 0.4f, StillSpeed = 0.35f;

    public AudioMixerGroup Mixer;

    public bool Stalks;

    public int WallMask;

    public System.Func<PatchworkBody, PlayerControllerB, bool> Caught;

    public bool ChokingHere = false;
    public System.Func<AudioClip> Strangle;
    public System.Func<AudioClip> StrangleBreath;

    /// <summary>
    /// These are the speed factors Quickness returns beyond FarAway and beyond MidAway; nearer than
    /// MidAway it returns 1.
    /// </summary>
    private const float FarQuick = 2f, MidQuick = 1.5f;

    /// <summary>
    /// These are unfold rates per second, so a full unfold takes about 0.59 s and folding back
    /// takes 0.25 s.
    /// </summary>
    private const float UnfoldIn = 1.7f, UnfoldOut = 4f;
    private float unfold;
    private float twitchNext;
    private float headroom;
    /// <summary>
    /// UnfoldRise times Bigness is how far a fully unfolded body rises, HeadTop is subtracted from
    /// the measured headroom, and LegLength drives the knee-bend geometry.
    /// </summary>
    private const float UnfoldRise = 0.41f, HeadTop = 0.28f, LegLength = 1.44f;

    private Transform[] fingersL, fingersR;

    public abstract PlayerControllerB Prey { get; }

    protected abstract void PlayVoice(int kind);

    /// Where things stand right now, as sent to the other machines.
    protected abstract PatchworkState Capture();

    protected abstract void Mirror(float dt);

    /// A catch granted elsewhere has reached this machine.
    protected abstract void CaughtThere(PlayerControllerB who, ulong sender);

    public abstract void AddOpening(Transform t, StalkerShape.Part part);

    public abstract void Rest();

    protected abstract void LetGoHere();

    protected abstract void ThrownHere(PlayerControllerB who);

    protected abstract void StruckHere(PlayerControllerB by, bool shot);

    protected abstract void StunForHere(PlayerControllerB by, float seconds);

    protected abstract void ProvokedHere(PlayerControllerB by);

    protected void OnEnable()
    {
        // A dying body is never re-added, and the Contains check keeps a re-enabled body from
        // appearing twice.
        if (!Dying && !All.Contains(this))
            All.Add(this);
    }

    protected void OnDisable() => All.Remove(this);

    protected void OnDestroy() => PatchworkNet.Forget(this);

    public ulong NetId { get; private set; }
    /// <summary>
    /// An id of 0 means the body is not shared.
    /// </summary>
    public bool Networked => NetId != 0;

    /// Whoever leads decides: the host, or this machine when nothing is shared.
    public bool Leads => !Networked || PatchworkNet.IsHost;

    /// Nothing is sent until the body takes an id.
    public void Share(ulong id)
    {
        NetId = id;
        PatchworkNet.Register(this);
    }

    internal void Heard(in PatchworkState state)
    {
        float now = Time.time;
        float since = now - heardAt;
        // Velocity is trusted only when the previous state came 0.02–0.5 s earlier; for example, a
        // 1 m move over 0.1 s gives 10 m/s, while older or first states give zero.
        heardVelocity = heard && since > 0.02f && since < 0.5f ? (state.Pos - Latest.Pos) / since : Vector3.zero;
        Latest = state;
        fresh = heard = true;
        heardAt = now;
    }

    internal void HeardVoice(int kind)
    {
        // Received shrieks pass the same cooldown, so a local roar and a relayed one cannot stack
        // within 4 s.
        if (kind == Shriek && !RoarReady())
            return;
        PlayVoice(kind);
    }

    private bool RoarReady()
    {
        // RoarReady both checks and consumes: a true result starts the next 4 s wait.
        if (Time.time < roarFreeAt)
            return false;
        roarFreeAt = Time.time + RoarCooldown;
        return true;
    }

    protected void Voice(int kind, ulong except = ulong.MaxValue)
    {
        if (kind == Shriek && !RoarReady())
            return;
        PlayVoice(kind);
        // Only the host relays voices, and except is passed along to SendVoice.
        if (Networked && PatchworkNet.IsHost)
            PatchworkNet.SendVoice(this, kind, except);
    }

    /// The host sends its state ten times a second.
    protected void Tell(float dt)
    {
        if (!Networked || !PatchworkNet.IsHost)
            return;
        // The timer counts down by frame time and resets to 0.1, so one long frame still sends
        // only a single state.
        tellTimer -= dt;
        if (tellTimer > 0f)
            return;
        tellTimer = 0.1f;
        PatchworkState state = Capture();
        PatchworkNet.SendState(this, in state);
    }

    /// Eases the copy toward the last heard state, extrapolated a little.
    protected void Correct(float dt, bool turn)
    {
        // Nothing happens before the first state arrives, or while this body is
        // PocketDimension.HeldHereBy.
        if (!heard || PocketDimension.HeldHereBy == this)
            return;
        // Extrapolation is capped at 0.25 s; at 4 m/s the target leads by at most 1 m however
        // stale the state is.
        Vector3 target = Latest.Pos + heardVelocity * Mathf.Min(Time.time - heardAt, 0.25f);
        Vector3 off = target - transform.position;
        // A gap beyond 4 m (16 is 4 squared) snaps; otherwise the easing is frame-rate
        // independent, closing about 8% of the gap per frame at 60 fps.
        if (off.sqrMagnitude > 16f)
            transform.position = target;
        else
            transform.position += off * (1f - Mathf.Exp(-5f * dt));
        if (turn)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, Latest.Yaw, 0f), 1f - Mathf.Exp(-6f * dt));
    }

    internal void Asked(PatchworkNet.Asks ask, PlayerControllerB who, float value, Vector3 at, ulong sender)
    {
        // Hurt is handled before the Dying check, so damage still reaches HostNetHurt for a dying
        // body; the value is rounded to whole damage.
        if (ask == PatchworkNet.Asks.Hurt)
        {
            PocketDimension.Instance?.HostNetHurt(this, Mathf.RoundToInt(value), at);
            return;
        }
        if (Dying)
            return;
        switch (ask)
        {
            case PatchworkNet.Asks.Caught:
                if (who != null)
                    CaughtThere(who, sender);
                break;
            // A let-go ask is accepted from nobody or the current prey only; asks from anyone else
            // are ignored.
            case PatchworkNet.Asks.LetGo:
                if (who == null || who == Prey)
                    LetGoHere();
                break;
            // Thrown and Eat asks require the sender's player to be the current Prey.
            case PatchworkNet.Asks.Thrown:
                if (who != null && who == Prey)
                    ThrownHere(who);
                break;
            case PatchworkNet.Asks.Struck:
                // The shot flag travels as 1 or 0 and is read back with a 0.5 threshold.
                StruckHere(who, value > 0.5f);
                break;
            case PatchworkNet.Asks.Stun:
                StunForHere(who, value);
                break;
            case PatchworkNet.Asks.Provoked:
                ProvokedHere(who);
                break;
            case PatchworkNet.Asks.Slide:
                StartCoroutine(SlideTo(at));
                break;
            case PatchworkNet.Asks.Eat:
                if (who != null && who == Prey)
                    EatHere(value);
                break;
        }
    }

    /// <summary>
    /// Over half a second the body slides horizontally with smoothstep easing, keeping its own
    /// height, and the slide stops early if the body starts dying.
    /// </summary>
    private IEnumerator SlideTo(Vector3 to)
    {
        Vector3 from = transform.position;
        float t = 0f;
        while (t < 0.5f)
        {
            if (Dying)
                yield break;
            Vector3 at = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / 0.5f));
            transform.position = new Vector3(at.x, transform.position.y, at.z);
            yield return null;
            t += Time.deltaTime;
        }
    }

    /// How strongly the prey stands out right now, 0–1: crouching and standing
    /// still each lower it.
    protected static float Noticeable(PlayerControllerB player)
    {
        bool crouching = player.isCrouching, still = Still(player);
        // The result is 1 when the player neither crouches nor stands still, 0.5 when both, and
        // 0.7 for either one.
        return !crouching && !still ? 1f : crouching && still ? 0.5f : 0.7f;
    }

    protected static bool Still(PlayerControllerB player)
    {
        Vector3 pos = player.transform.position;
        pos.y = 0f;
        float now = Time.time;
        // A missing record, or one older than 2 s, is reset to now and reported as moving; within
        // StillFor of the last sample the cached verdict is returned unchanged.
        if (!stillness.TryGetValue(player, out var state) || now - state.stoppedAt > 2f)
        {
            stillness[player] = (pos, now, false);
            return false;
        }
        float elapsed = now - state.stoppedAt;
        if (elapsed < StillFor)
            return state.still;
        bool still = Vector3.Distance(pos, state.pos) < StillSpeed * elapsed;
        stillness[player] = (pos, now, still);
        return still;
    }

    public Vector3 FacePoint
    {
        get
        {
            // Without a Head joint, the face falls back to 0.8 m above the chest, scaled by
            // Bigness.
            return
                Joints.TryGetValue("Head", out Transform head)
                    ? head.position + Vector3.up * (0.12f * Bigness)
                    : ChestPoint + Vector3.up * (0.8f * Bigness);
        }
    }

    public virtual bool Strangles { get; } = false;

    public void Eat(PlayerControllerB who, float at)
    {
        if (Leads)
            EatHere(at);
        else
            PatchworkNet.Ask(this, PatchworkNet.Asks.Eat, who, at);
    }

    /// <summary>
    /// The base does nothing, so a subclass that does not override it ignores eating.
    /// </summary>
    protected virtual void EatHere(float at)
    {
    }

    /// The chest.
    public Vector3 ChestPoint => Joints["Spine2"].TransformPoint(new Vector3(0f, 0.15f, 0.14f));

    public bool Dying { get; private set; }

    protected virtual float FarAway => 50f;

    protected virtual float MidAway => 30f;

    /// Faster the farther the nearest living player is; checked twice a second.
    protected float Quickness()
    {
        // The result is cached for half a second, so the player scan runs at most twice a second.
        if (Time.time < quicknessAt)
            return quickness;
        quicknessAt = Time.time + 0.5f;
        float nearest = float.MaxValue;
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (PlayerControllerB player in players)
            {
                if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                    nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, transform.position));
            }
        }
        // For example, a nearest player at 40 m gives 1.5; with no living players nearest stays at
        // MaxValue and gives 2.
        quickness = nearest > FarAway ? FarQuick : nearest > MidAway ? MidQuick : 1f;
        return quickness;
    }

    protected virtual bool UnderCeiling => false;

    /// The menace pose: the body unfolds and rises, bending its legs where the
    /// ceiling is too low, and twitches while watched.
    protected void Menace(float dt, float watching, bool unfolding)
    {
        // The ceiling raycast runs every frame only under a ceiling; otherwise it runs once as
        // unfolding begins from fully folded, and the cached value is reused.
        if (UnderCeiling || unfolding && unfold <= 0f)
            headroom = Headroom();
        unfold = Mathf.MoveTowards(unfold, unfolding ? 1f : 0f, dt * (unfolding ? UnfoldIn : UnfoldOut));
        float eased = unfold * unfold * (3f - 2f * unfold);
        // The crouch is how much the rise exceeds free space: with Bigness 1, full unfold and 0.21
        // m of headroom, 0.2 m must be absorbed.
        float crouch = UnfoldRise * Bigness * eased - headroom;
        if (crouch > 0.001f && Joints.TryGetValue("Hips", out Transform hips))
        {
            float drop = crouch / Mathf.Max(0.01f, transform.lossyScale.y);
            // This follows cos(bend) = 1 − drop/LegLength, capped at 55°; a drop of 0.2 gives
            // acos(0.861), about 30.6°.
            float bend = Mathf.Min(55f, Mathf.Acos(Mathf.Clamp01(1f - drop / LegLength)) * Mathf.Rad2Deg);
            foreach (string side in new[] { "L", "R" })
            {
                if (Joints.TryGetValue("Hip" + side, out Transform hip) &&
                    Joints.TryGetValue("Knee" + side, out Transform knee) &&
                    Joints.TryGetValue("Ankle" + side, out Transform ankle))
                {
                    // Hip and ankle turn by −bend and the knee by twice bend, so the thigh and
                    // foot keep their tilt while the knee folds; these multiply onto this frame's
                    // rotations.
                    hip.localRotation *= Quaternion.Euler(-bend, 0f, 0f);
                    knee.localRotation *= Quaternion.Euler(2f * bend, 0f, 0f);
                    ankle.localRotation *= Quaternion.Euler(-bend, 0f, 0f);
                }
            }
            // Lowering by LegLength·(1−cos bend) equals the drop unless the 55° cap applied.
            hips.localPosition += Vector3.down * LegLength * (1f - Mathf.Cos(bend * Mathf.Deg2Rad));
        }
        foreach ((string name, StalkerShape.V3 angles) in StalkerShape.Unfolded)
        {
            if (!Joints.TryGetValue(name, out Transform joint))
                continue;
            Quaternion turn = Quaternion.Euler(angles.X * eased, angles.Y * eased, angles.Z * eased);
            // The spine joints are set from a rest rotation captured on first use, so their pose
            // does not compound; other joints multiply only once the unfold is non-zero.
            if (NotPosed.Contains(name))
            {
                if (!menaceRest.TryGetValue(joint, out Quaternion rest))
                    menaceRest[joint] = rest = joint.localRotation;
                joint.localRotation = rest * turn;
            }
            else if (eased > 0.0001f)
                joint.localRotation *= turn;
        }
        if (watching > 0f && Time.time >= twitchNext)
        {
            // The harder the body is watched, the shorter the gap, with watching floored at 0.3; a
            // 25% chance queues a quick follow-up 0.07–0.14 s later.
            twitchNext = Time.time + Random.Range(0.2f, 1.3f) / Mathf.Max(0.3f, watching);
            if (Random.value < 0.25f)
                twitchNext = Time.time + Random.Range(0.07f, 0.14f);
            Twitch(watching);
        }
        for (int i = jerks.Count - 1; i >= 0; i--)
        {
            Jerk jerk = jerks[i];
            float age = Time.time - jerk.From;
            // The weight ramps up over In, holds at 1 for Hold, then falls over Out, and the jerk
            // is removed once it reaches 0.
            float weight = age < jerk.In ? age / jerk.In
                : age < jerk.In + jerk.Hold ? 1f
                : 1f - (age - jerk.In - jerk.Hold) / jerk.Out;
            if (weight <= 0f)
            {
                jerks.RemoveAt(i);
                continue;
            }
            weight = Mathf.Clamp01(weight);
            Quaternion by = Quaternion.Euler(jerk.By * weight);
            foreach (Transform bone in jerk.T)
            {
                if (bone != null)
                    bone.localRotation *= by;
            }
        }
    }

    /// Free space above the head, less the top of the head itself.
    protected virtual float Headroom()
    {
        if (!Joints.TryGetValue("Head", out Transform head))
            return float.MaxValue;
        float nearest = 30f;
        foreach (RaycastHit hit in Physics.RaycastAll(head.position, Vector3.up, 30f, -1, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform) && hit.distance < nearest)
                nearest = hit.distance;
        }
        return Mathf.Max(0f, nearest - HeadTop * Bigness - 0.05f);
    }

    private void Twitch(float watching)
    {
        fingersL ??= Fingers("L");
        fingersR ??= Fingers("R");
        // A roll over 0–11 picks the head 3/11 of the time, the neck and each shoulder or elbow
        // 1/11, left fingers 1.5/11 and right fingers 2/11.
        float roll = Random.value * 11f;
        (string[] names, Transform[] bones, float least, float most) pick =
            roll < 3f ? (new[] { "Head" }, null, 7f, 15f)
            : roll < 4f ? (new[] { "Neck" }, null, 5f, 9f)
            : roll < 5f ? (new[] { "ShoulderL" }, null, 6f, 12f)
            : roll < 6f ? (new[] { "ShoulderR" }, null, 6f, 12f)
            : roll < 7f ? (new[] { "ElbowL" }, null, 10f, 22f)
            : roll < 8f ? (new[] { "ElbowR" }, null, 10f, 22f)
            : roll < 9.5f ? (System.Array.Empty<string>(), fingersL, 15f, 30f)
            : (System.Array.Empty<string>(), fingersR, 15f, 30f);
        // Named joints that do not exist are dropped, and an empty pick adds no jerk.
        Transform[] bones = pick.bones ?? pick.names.Where(Joints.ContainsKey).Select(n => Joints[n]).ToArray();
        if (bones.Length == 0)
            return;
        // About 40% of jerks snap back in under 0.08 s, while the rest relax over 0.25–0.5 s.
        bool snap = Random.value < 0.4f;
        jerks.Add(new Jerk
        {
            T = bones,
            By = Random.onUnitSphere * Random.Range(pick.least, pick.most) * Mathf.Lerp(0.6f, 1f, watching),
            From = Time.time,
            In = Random.Range(0.03f, 0.06f),
            Hold = Random.Range(0.04f, 0.2f),
            Out = snap ? Random.Range(0.04f, 0.08f) : Random.Range(0.25f, 0.5f)
        });
    }

    private Transform[] Fingers(string side)
    {
        var found = new List<Transform>();
        // Fingers are collected as FingerL0, FingerL1 and so on, stopping at the first missing
        // index.
        for (int i = 0; Joints.TryGetValue("Finger" + side + i, out Transform finger); i++)
            found.Add(finger);
        return found.ToArray();
    }

    public void LetGo()
    {
        if (Leads)
            LetGoHere();
        else
            PatchworkNet.Ask(this, PatchworkNet.Asks.LetGo, WheelController.LocalPlayer);
    }

    public void Thrown(PlayerControllerB who)
    {
        if (Leads)
            ThrownHere(who);
        else
            PatchworkNet.Ask(this, PatchworkNet.Asks.Thrown, who);
    }

    public void Struck(PlayerControllerB by, bool shot)
    {
        if (Leads)
            StruckHere(by, shot);
        else
            PatchworkNet.Ask(this, PatchworkNet.Asks.Struck, by, shot ? 1f : 0f);
    }

    /// A client asks at most every quarter second; a body holding this
    /// machine’s player is escaped from first.
    public void StunFor(PlayerControllerB by, float seconds)
    {
        if (Leads)
            StunForHere(by, seconds);
        else
        {
            // When this body holds the local player and the stun comes from someone else or
            // nobody, the player is rescued first and StunFor is retried through the callback.
            if (PocketDimension.HeldHereBy == this && (by == null || by != WheelController.LocalPlayer))
            {
                PocketDimension.Instance?.RescueFrom(this, () => StunFor(by, seconds));
                return;
            }
            if (Time.time < stunAskedAt)
                return;
            stunAskedAt = Time.time + 0.25f;
            PatchworkNet.Ask(this, PatchworkNet.Asks.Stun, by, seconds);
        }
    }

    public void Provoked(PlayerControllerB by)
    {
        if (Leads)
            ProvokedHere(by);
        else
            PatchworkNet.Ask(this, PatchworkNet.Asks.Provoked, by);
    }

    public void Die()
    {
        if (Dying)
            return;
        // The Dying flag is set first, so a repeated Die returns at once and Asked and SlideTo
        // stop acting.
        Dying = true;
        All.Remove(this);
        // Silence the loops, then scream once on a one-shot source.
        AudioSource[] all = GetComponents<AudioSource>();
        foreach (AudioSource loop in all)
            if (loop.loop)
                loop.Stop();
        AudioClip cry = Scream?.Invoke();
        // The scream plays at pitch 0.6 on the first non-looping source; if there is none, no
        // scream is heard.
        AudioSource screamer = all.FirstOrDefault(s => !s.loop);
        if (cry != null && screamer != null)
        {
            screamer.pitch = 0.6f;
            screamer.PlayOneShot(cry, ScreamVolume);
        }
        foreach (StalkerHitbox box in GetComponentsInChildren<StalkerHitbox>())
            box.gameObject.SetActive(false);
        foreach (ScanNodeProperties node in GetComponentsInChildren<ScanNodeProperties>())
            node.gameObject.SetActive(false);
    }

    /// Named by joint.
    public readonly Dictionary<string, Transform> Joints = new();

    /// <summary>
    /// Bigness scales the face point, the unfold rise and the head-top allowance.
    /// </summary>
    public float Bigness = 1f;

    public float RoamDrawn = 1f;

    public int Zone = -1;

    public int Cell = -1;

    private float quickness = 1f;
    private float quicknessAt = -1f;

    private readonly Dictionary<Transform, Quaternion> menaceRest = new();
    private readonly List<Jerk> jerks = new();

    protected PatchworkBody()
    {
    }

    /// Registry of every live body.
    public static readonly List<PatchworkBody> All = new();

    /// <summary>
    /// This table is shared by every body and keyed by player, so a sample taken by any body
    /// updates the same record.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, (Vector3 pos, float stoppedAt, bool still)>
        stillness = new();

    private static readonly HashSet<string> NotPosed = new() { "Spine1", "Spine2", "Spine3" };

    private sealed class Jerk
    {
        public Transform[] T;
        public Vector3 By;
        public float From;
        public float In;
        public float Hold;
        public float Out;
    }
}
