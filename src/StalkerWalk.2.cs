/*
 * Drives and animates one walking stalker figure. The code that builds him fills Joints, registers
 * moving parts through AddOpening and then calls Rest, which caches the bones and their rest
 * rotations before the first Update. Each frame, Update runs the Mind state machine (Think) plus
 * the fear and empty-maze checks, but only while Stalks is set. It then eases the two opening
 * channels toward ChestWanted and GrinWanted, and calls Step, Feet, Look and Pose in that order.
 * Think only picks a heading, wantsToStep and reachTo. Step turns and moves the body one discrete
 * step at a time. Pose writes every joint from the step phase and the look and reach values.
 * Steering uses one of three modes: Maze tiles, the level NavMesh, or sphere-cast probing through
 * OpenWay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace BagOfHolding {
/// <summary>
/// Each enabled instance is listed in All. The owner wires sounds, callbacks and the maze from
/// outside through the public fields.
/// </summary>
sealed class StalkerWalk : MonoBehaviour {
    /// <summary>
    /// Filled by the builder before Rest. Rest, ChestPoint and Fear read required names with the
    /// indexer, so a missing name such as "Spine2" throws KeyNotFoundException.
    /// </summary>
    public Dictionary<string, Transform> Joints = new Dictionary<string, Transform>();
    /// <summary>
    /// Local rotation of every joint as it stood when Rest ran. Bend and the stun pose build on top
    /// of these, so joints must be in their rest pose at that moment.
    /// </summary>
    Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Rest fills these lists from consecutive numbered names and stops at the first missing index.
    /// </summary>
    List<Transform> FingersL = new List<Transform>(), FingersR = new List<Transform>(), Rags = new List<Transform>();
    Transform Hips, Spine, Neck, Head, ZipPull, EyeL, EyeR;
    Transform HipL, KneeL, AnkleL, HipR, KneeR, AnkleR, ShoulderL, ElbowL, ShoulderR, ElbowR;
    /// <summary>
    /// Kept so Pose can set eye positions as rest plus an offset each frame, instead of adding to
    /// the last offset.
    /// </summary>
    Vector3 eyeLRest, eyeRRest;
    /// <summary>
    /// Hip height at rest. Pose lowers the hips from this value as the planted leg leans.
    /// </summary>
    float HipHeight;

    // --- hearing: the sounds are decided by whoever built us, we only say where we are ---
    public Func<AudioClip> StepSound; public Func<AudioClip> RunSound; public Func<AudioClip> Scream;
    /// <summary>
    /// Applied only to sources made in Start, so it must be set before Start runs.
    /// </summary>
    public AudioMixerGroup Mixer;
    /// <summary>
    /// feet is a looping source whose clip and volume Feet manages. screamSource only plays
    /// one-shots.
    /// </summary>
    AudioSource feet, screamSource;
    float feetVolume;
    /// <summary>
    /// Stun lengths in seconds for a melee hit and for a shot.
    /// </summary>
    const float StunHit = 1.5f, StunShot = 3f;
    /// <summary>
    /// chasedBefore stores how long a chase had run when a stun began, so the resumed chase does
    /// not start its ChaseTime over. stunPose blends the stun pose in and out, from 0 to 1.
    /// </summary>
    float sightTimer, stunLeft, chasedBefore, stunPose;
    /// <summary>
    /// Chooses the pose: holding the chest when true, holding the face when false.
    /// </summary>
    bool stunShot;

    // --- what he wants, and what he is doing ---
    public float ChestWanted, GrinWanted;
    /// <summary>
    /// When false, Think, Fear and Lonely are skipped. He still walks with whatever heading and
    /// wantsToStep he has, eases his openings and crouches.
    /// </summary>
    public bool Stalks;
    /// <summary>
    /// A value of zero turns off all wall checks: Clear then always returns true and Blocked always
    /// returns false.
    /// </summary>
    public int WallMask;
    /// <summary>
    /// Asked only during Chase, and only about the local player once in grab range. Returning true
    /// sends him to Kill.
    /// </summary>
    public Func<StalkerWalk, PlayerControllerB, bool> Caught;
    /// <summary>
    /// When set, Wander and Chase route over tiles, and Lonely, Gone, Hidden and Scent consult it.
    /// </summary>
    public StalkerMaze Maze;
    Mind mind;
    /// <summary>
    /// mindTime counts seconds in the current Mind and is zeroed by Become. seeTimer throttles
    /// Spot. cooldown blocks sighting after a Pause.
    /// </summary>
    float mindTime, seeTimer, cooldown, wanderTimer, lookTimer;
    /// <summary>
    /// The player the current state is about. Look aims at it in every state except Wander.
    /// </summary>
    PlayerControllerB prey;
    /// <summary>
    /// Ensures the Notice scream plays once per Notice. Become clears it.
    /// </summary>
    bool screamed;
    /// <summary>
    /// Wanted yaw in degrees. Step turns the actual yaw toward it at turnRate.
    /// </summary>
    float heading;
    /// <summary>
    /// leftSwings flips at the start of each step, so the legs alternate.
    /// </summary>
    bool stepping, leftSwings;

    // --- getting in and out: he walks through the doorway, not through the top of it ---
    // the doorway near him, for crouching as he goes by
    public Vector3[] EnterPath, LeavePath;
    /// <summary>
    /// While set, crouch eases toward 1 whenever he is within 1.9 m of it on the flat, and toward 0
    /// otherwise.
    /// </summary>
    public Vector3? DoorAt;
    /// <summary>
    /// Invoked just before the object is destroyed at the end of the leave path, or when the 25 s
    /// leave limit runs out.
    /// </summary>
    public Action OnLeft;
    /// <summary>
    /// Index of the next waypoint on the enter or leave path. Become resets it to 0 on entering
    /// either state.
    /// </summary>
    int pathAt;
    /// <summary>
    /// Set by GoBack and not cleared anywhere here. Once true, Pause and a finished stun go to
    /// Leave instead of Wander or Chase.
    /// </summary>
    bool leaving;
    /// <summary>
    /// Crouch amount from 0 to 1. Update eases it, and Pose applies it on top of everything else.
    /// </summary>
    float crouch;

    // --- the ground: NavMesh where the level has one ---
    public bool UseNavMesh;
    /// <summary>
    /// Optional source of roaming targets for NavRoam when the local player is not a usable target.
    /// </summary>
    public Func<Vector3> RoamSpot;
    /// <summary>
    /// The NavTowards plan (corners and cornerAt) and the NavRoam goal. roaming false forces a new
    /// roam goal; Become clears it on every state change.
    /// </summary>
    NavMeshPath navPath; Vector3[] corners; int cornerAt; float navTimer, navRoamTimer; Vector3 navGoal, roamGoal; bool roaming;
    /// <summary>
    /// When set, this alone decides who counts as inside, overriding the maze bounds in InHereAt.
    /// </summary>
    public Func<Vector3, bool> InHere;
    /// <summary>
    /// Extra hiding test that Hidden checks after the maze closet check.
    /// </summary>
    public Func<PlayerControllerB, bool> IsHidden;
    /// <summary>
    /// Makes Spot ignore every player but the local one.
    /// </summary>
    public bool OnlyLocal;

    /// <summary>
    /// Registers a moving part on a channel. If it is added after Rest, it keeps its current
    /// transform until its channel's value next changes, because SetOpen skips unchanged values.
    /// </summary>
    public void AddOpening(Transform t, StalkerShape.Part part) {
        Vector3 v(StalkerShape.V3 o) { return new Vector3(o.X, o.Y, o.Z); }
        openings.Add(new Opening {
            T = t, Pos = v(part.Pos), Shift = v(part.OpenShift), Size = v(part.Size), OpenSize = v(part.OpenSize),
            Turn = v(part.Turn), OpenTurn = v(part.OpenTurn),
            Resizes = part.Resizes, Lag = part.OpenLag, Channel = part.Channel
        });
    }
    /// <summary>
    /// Each entry keeps its closed pose plus the deltas to its open pose.
    /// </summary>
    List<Opening> openings = new List<Opening>();
    /// <summary>
    /// Last applied value for channel 0 (chest) and channel 1 (grin). Starting at -1 means the
    /// first SetOpen of 0 is never skipped as unchanged. Channel must be 0 or 1.
    /// </summary>
    float[] opened = { -1f, -1f };
    // One channel can stand for several parts: when the channel moves, everything on it moves.
    void SetOpen(int channel, float open) {
        // Skipping unchanged values keeps idle frames from rewriting every part's transform.
        if (Mathf.Approximately(open, opened[channel])) return;
        opened[channel] = open;
        foreach (var o in openings) {
            if (o.Channel != channel) continue;
            // All three properties share the same k, which comes from StalkerShape.Opened for this
            // part's lag. Parts on one channel with different lags therefore move out of step with
            // each other.
            float k = StalkerShape.Opened(open, o.Lag);
            // Written from the stored base pose each time, so repeated calls never drift.
            o.T.localPosition = o.Pos + o.Shift * k;
            o.T.localRotation = Quaternion.Euler(o.Turn + o.OpenTurn * k);
            if (o.Resizes) o.T.localScale = Vector3.Lerp(o.Size, o.OpenSize, k);
        }
    }
    /// <summary>
    /// SeeRange is in metres from his head. ChaseTime and PauseTime are seconds of mindTime.
    /// GrabRange is flat metres. The two survey values are seconds between looks and the length of
    /// each look.
    /// </summary>
    public float SeeRange = 13f, ChaseTime = 8f, PauseTime = 4f, GrabRange = 1.2f, SurveyEvery = 5f, SurveyTime = 1.5f;
    // The torso at the middle of his hold-out.
    public Vector3 ChestPoint { get { return Joints["Spine2"].TransformPoint(new Vector3(0f, 0.15f, 0.14f)); } }
    /// <summary>
    /// Does nothing unless he is in Kill. He then goes back out if leaving, otherwise pauses, and
    /// the prey is cleared.
    /// </summary>
    public void LetGo() { if (mind == Mind.Kill) Become(leaving ? Mind.Leave : Mind.Pause, null); }

    // Watching. Every so often he stops and looks both ways.
    float surveyTimer = 5f, surveyT = -1f;

    /// <summary>
    /// Must run once after Joints is complete and before Update. Step, Look and Pose dereference
    /// the cached bones, and Bend needs their rest rotations.
    /// </summary>
    public void Rest() {
        Transform J(string name) { return Joints[name]; }
        foreach (var t in Joints.Values) rest[t] = t.localRotation;
        Hips = J("Hips"); Spine = J("Spine"); Neck = J("Neck"); Head = J("Head"); ZipPull = J("ZipPull");
        EyeL = J("EyeL"); EyeR = J("EyeR");
        HipL = J("HipL"); KneeL = J("KneeL"); AnkleL = J("AnkleL");
        HipR = J("HipR"); KneeR = J("KneeR"); AnkleR = J("AnkleR");
        ShoulderL = J("ShoulderL"); ElbowL = J("ElbowL");
        ShoulderR = J("ShoulderR"); ElbowR = J("ElbowR");
        // Numbering stops at the first gap: with FingerL0, FingerL1 and FingerL3 present, only two
        // fingers are collected.
        for (int i = 0; Joints.ContainsKey("FingerL" + i); i++) FingersL.Add(J("FingerL" + i));
        for (int i = 0; Joints.ContainsKey("FingerR" + i); i++) FingersR.Add(J("FingerR" + i));
        for (int i = 0; Joints.ContainsKey("Rag" + i); i++) Rags.Add(J("Rag" + i));
        eyeLRest = EyeL.localPosition; eyeRRest = EyeR.localPosition;
        // Because opened starts at -1, this always applies the closed pose to every registered
        // part.
        SetOpen(0, 0f); SetOpen(1, 0f);
        HipHeight = Hips.localPosition.y;
        // Starting heading at the current yaw keeps him from turning on the first frame.
        heading = transform.eulerAngles.y;
    }
    /// <summary>
    /// Rotation is always set as rest times an offset, so each call replaces the previous one
    /// rather than adding to it.
    /// </summary>
    void Bend(Transform joint, float x, float y, float z) { joint.localRotation = rest[joint] * Quaternion.Euler(x, y, z); }

    /// <summary>
    /// Fully 3D, with linear rolloff from near to far and no doppler pitch shift. The mixer group
    /// is only assigned if one was given.
    /// </summary>
    AudioSource NewSource(float near, float far) {
        var s = gameObject.AddComponent<AudioSource>();
        s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = near; s.maxDistance = far; s.dopplerLevel = 0f;
        if (Mixer != null) s.outputAudioMixerGroup = Mixer;
        return s;
    }

    /// <summary>
    /// Footsteps start silent and are heard to 18.2 m until Feet changes the range. Screams carry
    /// from 3 m out to 35 m.
    /// </summary>
    void Start() {
        feet = NewSource(1f, 18.2f);
        feet.loop = true; feet.volume = 0f;
        screamSource = NewSource(3f, 35f);
    }

    /// <summary>
    /// Static list of enabled instances: each adds itself on enable and removes itself on disable.
    /// </summary>
    public static readonly List<StalkerWalk> All = new List<StalkerWalk>();
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    void Update() {
        // Clamping dt to 0.05 means a 0.2 s hitch advances steps, timers and springs as if only
        // 0.05 s had passed.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (Stalks) { Think(dt); Fear(dt); Lonely(dt); }
        // Max with 0 turns the initial -1 into 0, so easing starts from closed.
        float co = Mathf.Max(opened[0], 0f), eo = Mathf.Max(opened[1], 0f);
        // The chest opens at 2 per second and closes at 0.6, so fully open to shut takes about 1.7
        // s. The grin closes at 0.5, taking 2 s.
        SetOpen(0, Mathf.MoveTowards(co, ChestWanted, dt * (ChestWanted > co ? 2f : 0.6f)));
        SetOpen(1, Mathf.MoveTowards(eo, GrinWanted, dt * (GrinWanted > eo ? 1.6f : 0.5f)));
        // Crouch only moves while DoorAt is set. At 2.2 per second, a full crouch takes about 0.45
        // s.
        if (DoorAt != null) {
            Vector3 d = DoorAt.Value - transform.position; d.y = 0f;
            crouch = Mathf.MoveTowards(crouch, d.magnitude < 1.9f ? 1f : 0f, dt * 2.2f);
        }
        // Order matters: Step updates stepping and stepT before Feet and Pose read them, and Look
        // sets lookYaw and reach before Pose uses them.
        Step(dt);
        Feet(dt);
        Look(dt);
        Pose(dt);
    }

    /// <summary>
    /// Picks a loop clip each frame, but only while he is stepping or wants to step in Wander,
    /// Enter, Leave or Chase. Chase uses RunSound. A different clip restarts playback. The volume
    /// fades up in about 0.17 s and down in 0.125 s, and at zero the source stops and drops its
    /// clip.
    /// </summary>
    void Feet(float dt) {
        if (feet == null) return;
        bool chasing = mind == Mind.Chase;
        AudioClip clip = (wantsToStep || stepping) && (mind == Mind.Wander || mind == Mind.Enter || mind == Mind.Leave || chasing)
            ? (chasing ? RunSound : StepSound)?.Invoke() : null;
        // Running footsteps carry to 22 m and walking to 14 m. This replaces the 18.2 m set in
        // Start.
        if (clip != null && feet.clip != clip) { feet.clip = clip; feet.maxDistance = chasing ? 22f : 14f; feet.Play(); }
        feetVolume = Mathf.MoveTowards(feetVolume, clip != null ? 1f : 0f, dt * (clip != null ? 6f : 8f));
        feet.volume = feetVolume;
        if (feetVolume <= 0f && feet.isPlaying) { feet.Stop(); feet.clip = null; }
    }

    // Each state decides where to go next; everything else is just how he gets there.
    void Think(float dt) {
        cooldown -= dt; seeTimer -= dt; mindTime += dt;
        switch (mind) {
        case Mind.Wander: {
            farTimer -= dt;
            // Checked twice a second. With nobody inside, NearestPlayer is infinity, which also
            // counts as far.
            if (farTimer <= 0f) { farTimer = 0.5f; farFromEveryone = NearestPlayer() > FarOff; }
            float hurry = farFromEveryone ? 1.3f : 1f;
            // Far from everyone, hurry 1.3 shortens the step to 0.21/1.3 ≈ 0.16 s and raises the
            // turn rate to 390°/s.
            Pace(0.21f / hurry, 0.25f / hurry, 0.65f / hurry, 17f, 300f * hurry);
            ChestWanted = 0f; GrinWanted = 0f; reachTo = 0f;
            surveyTimer -= dt;
            // A survey only starts between steps, so he never freezes mid-stride.
            if (surveyT < 0f && surveyTimer <= 0f && !stepping) surveyT = 0f;
            if (surveyT >= 0f) {
                wantsToStep = false;
                surveyT += dt;
                // Resetting the stuck tracker here keeps the time spent standing still during the
                // survey from counting as being stuck.
                if (surveyT >= SurveyTime) { surveyT = -1f; surveyTimer = SurveyEvery; stuckFrom = transform.position; stuckTimer = 0f; }
            } else if (Maze != null) { wantsToStep = true; Roam(dt); }
            else if (UseNavMesh) { wantsToStep = true; NavRoam(dt); }
            else {
                wantsToStep = true;
                wanderTimer -= dt;
                // The wander heading is re-picked every 4 to 10 s, or sooner when a 1.2 m probe
                // straight ahead hits a wall. The new heading is within 80° of the old one,
                // adjusted by OpenWay.
                if (wanderTimer <= 0f || Blocked(Dir(heading), 1.2f)) {
                    heading = OpenWay(heading + Random.Range(-80f, 80f));
                    wanderTimer = Random.Range(4f, 10f);
                }
            }
            // Sight is checked five times a second. The post-pause cooldown suppresses it, and
            // while surveying he sees all round.
            if (seeTimer <= 0f) {
                seeTimer = 0.2f;
                PlayerControllerB seen = cooldown <= 0f ? Spot(surveyT >= 0f) : null;
                if (seen != null) Become(Mind.Notice, seen);
            }
            break;
        }
        // Turns on the spot to face the prey at 300°/s and grins. At 0.55 s he screams once and
        // opens his chest. At 1.4 s he starts chasing the same player.
        case Mind.Notice: {
            wantsToStep = false;
            if (prey != null) heading = YawTo(prey.transform.position);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 300f * dt);
            GrinWanted = 1f;
            if (mindTime > 0.55f && !screamed) {
                screamed = true;
                ChestWanted = 1f;
                AudioClip cry = Scream?.Invoke();
                if (cry != null && screamSource != null) screamSource.PlayOneShot(cry, 1f);
            }
            if (mindTime > 1.4f) Become(Mind.Chase, prey);
            break;
        }
        case Mind.Chase: {
            // Short steps with very short holds, 24° strides and 540°/s turning. The faster pace
            // comes from the strides and rhythm, not from moving faster per step.
            Pace(0.14f, 0.015f, 0.032f, 24f, 540f);
            reachTo = 1f;
            // If the prey died or is no longer controlled, he pauses still looking at that player.
            // If they hid or left the place, he pauses with prey cleared.
            if (prey == null || prey.isPlayerDead || !prey.isPlayerControlled) { Become(Mind.Pause, prey); break; }
            if (Hidden(prey) || Gone(prey)) { Become(Mind.Pause, null); break; }
            Vector3 target = prey.transform.position;
            // With a maze, he routes over tiles. With a NavMesh, he goes straight when the way is
            // clear and follows the mesh otherwise. With neither, he heads straight, bent around
            // walls by OpenWay.
            heading = Maze != null ? Hunt(target, dt)
                : UseNavMesh ? (Clear(target) ? OpenWay(YawTo(target)) : NavTowards(target, dt, 0.4f))
                : OpenWay(YawTo(target));
            Vector3 gap = target - transform.position; gap.y = 0f;
            // He stops stepping within 0.9 m on the flat but keeps turning toward the target.
            wantsToStep = gap.magnitude > 0.9f;
            var local = WheelController.LocalPlayer;
            // Only the local player is tested, whoever the prey is, so each machine decides
            // catches for its own player. Catching requires within 1.5 m vertically, within
            // GrabRange on the flat, and Caught agreeing.
            if (local != null && Caught != null && !local.isPlayerDead && local.isPlayerControlled) {
                Vector3 off = local.transform.position - transform.position;
                if (Mathf.Abs(off.y) < 1.5f && new Vector2(off.x, off.z).magnitude <= GrabRange && Caught(this, local)) {
                    Become(Mind.Kill, local);
                    AudioClip cry = Scream?.Invoke();
                    if (cry != null && screamSource != null) screamSource.PlayOneShot(cry, 1f);
                    break;
                }
            }
            // The chase ends once mindTime reaches ChaseTime. A stun restores the time already
            // used, so the limit covers the whole chase.
            if (mindTime >= ChaseTime) Become(Mind.Pause, prey);
            break;
        }
        // Faces the caught player at 400°/s with arms up, chest open and grin wide. He leaves Kill
        // through LetGo, or after 12 s on his own.
        case Mind.Kill: {
            wantsToStep = false;
            reachTo = 1f; ChestWanted = 1f; GrinWanted = 1f;
            if (prey != null) heading = YawTo(prey.transform.position);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 400f * dt);
            if (mindTime > 12f) Become(Mind.Pause, null);
            break;
        }
        // Counts the stun down, then screams. If leaving, he goes out. If the prey is still valid
        // and in view, he resumes the chase with the time already spent: cut off after 5 s of an 8
        // s chase, he has 3 s left. A player who struck him from Wander becomes prey with
        // chasedBefore 0, so they get a full chase.
        case Mind.Stunned: {
            wantsToStep = false;
            reachTo = 0f; ChestWanted = 0f; GrinWanted = 0.15f;
            stunLeft -= dt;
            if (stunLeft > 0f) break;
            AudioClip cry = Scream?.Invoke();
            if (cry != null && screamSource != null) screamSource.PlayOneShot(cry, 1f);
            if (leaving) { Become(Mind.Leave, null); break; }
            PlayerControllerB target = prey;
            if (target != null && !target.isPlayerDead && target.isPlayerControlled && !Hidden(target) && !Gone(target)) {
                float chased = chasedBefore;
                Become(Mind.Chase, target);
                mindTime = chased;
                ChestWanted = 1f;
                break;
            }
            Become(Mind.Pause, null);
            break;
        }
        // The crouch slows each step and hold by up to 1.8 times, at full crouch.
        case Mind.Enter:
        case Mind.Leave: {
            ChestWanted = 0f; reachTo = 0f;
            GrinWanted = mind == Mind.Enter ? 0.35f : 0f;
            float slow = 1f + crouch * 0.8f;
            Pace(0.3f * slow, 0.3f * slow, 0.6f * slow, 15f, 220f);
            Vector3[] path = mind == Mind.Enter ? EnterPath : LeavePath;
            // Coming in on a deadline: the pace is set so the rest of the path takes the time that is left.
            if (mind == Mind.Enter && EnterBy > 0f && path != null && pathAt < path.Length) {
                float left = 0f;
                Vector3 from = transform.position;
                for (int i = pathAt; i < path.Length; i++) {
                    Vector3 part = path[i] - from; part.y = 0f;
                    left += part.magnitude;
                    from = path[i];
                }
                // The remaining time is floored at 0.4 s, so a passed deadline means top speed
                // rather than a division by zero or a negative value.
                float speed = Mathf.Clamp(left / Mathf.Max(0.4f, EnterBy - Time.time), 0.4f, 3f);
                float time = StepLength / speed / Scale;
                Pace(time * 0.45f, time * 0.45f, time * 0.65f, 15f, 220f);
            }
            // A null path ends the state at once: Enter becomes Wander, and Leave fires OnLeft and
            // destroys the object.
            if (path == null || pathAt >= path.Length) {
                if (mind == Mind.Leave) { OnLeft?.Invoke(); Destroy(gameObject); break; }
                Become(Mind.Wander, null);
                break;
            }
            Vector3 next = path[pathAt];
            Vector3 to = next - transform.position; to.y = 0f;
            // A waypoint counts as reached within 0.45 m on the flat. Steering skips that frame
            // and resumes toward the next waypoint on the next one.
            if (to.magnitude < 0.45f) { pathAt++; break; }
            // Only the first leg of the way out, up to the doorway, uses the NavMesh, re-planned
            // every 0.8 s. Later legs go straight, and ThroughTheDoor lets him step through
            // whatever is in the way.
            heading = mind == Mind.Leave && pathAt == 0 && UseNavMesh ? NavTowards(next, dt, 0.8f) : YawTo(next);
            wantsToStep = true;
            // The way out is limited to 25 s: if it is not done by then, he is removed anyway.
            if (mind == Mind.Leave && mindTime > 25f) { OnLeft?.Invoke(); Destroy(gameObject); }
            break;
        }
        // Stands still. The chest closes after 1 s and the grin after 2 s. After PauseTime he
        // wanders off the other way with a 1.5 s sight cooldown and any tile route forgotten.
        case Mind.Pause: {
            wantsToStep = false;
            reachTo = 0f;
            if (mindTime > 1f) ChestWanted = 0f;
            if (mindTime > 2f) GrinWanted = 0f;
            if (leaving) { Become(Mind.Leave, null); break; }
            if (mindTime >= PauseTime) {
                Become(Mind.Wander, null);
                cooldown = 1.5f;
                heading = OpenWay(heading + 180f);
                ForgetRoute();
            }
            break;
        }
        }
    }

    // Fear for sight: seeing him after a long while without is a jump, seeing him again only adds to it.
    void Fear(float dt) {
        var local = WheelController.LocalPlayer;
        if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;
        sightTimer -= dt;
        unseenFor += dt;
        if (sightTimer > 0f) return;
        sightTimer = 0.2f;
        Vector3 chest = Joints["Spine2"].position;
        if (Vector3.Distance(local.transform.position, chest) > 25f) return;
        bool seen;
        try { seen = local.HasLineOfSightToPosition(chest, 45f, 25, -1f, -1); }
        catch { return; }
        if (!seen) return;
        if (unseenFor > 6f) local.JumpToFearLevel(0.7f, true);
        else local.IncreaseFearLevelOverTime(0.4f, 1f);
        unseenFor = 0f;
    }

    /// <summary>
    /// Leg length in unscaled units. StepLength and the hip drop are both derived from it.
    /// </summary>
    const float Leg = 1.44f;
    /// <summary>
    /// Current pace, overwritten by Pace each frame in the walking states. The starting values
    /// match the wander pace.
    /// </summary>
    float stepTime = 0.21f, holdMin = 0.25f, holdMax = 0.65f, stride = 17f, turnRate = 300f;
    bool wantsToStep = true;
    /// <summary>
    /// stepT at 1 means no step is in progress. The first step waits out the 0.6 s hold.
    /// </summary>
    float stepT = 1f, hold = 0.6f;
    /// <summary>
    /// GoneAfter is both the empty-maze delay for Lonely and the upper bound of NavRoam's retarget
    /// interval. FarOff is in metres.
    /// </summary>
    const float GoneAfter = 10f, FarOff = 30f;
    /// <summary>
    /// Starting high makes the first sighting a jump scare rather than a gradual rise.
    /// </summary>
    float unseenFor = 99f;
    /// <summary>
    /// Frame number of the last shot counted, so pellets from one shot register once.
    /// </summary>
    int shotFrame = -1;
    /// <summary>
    /// A Time.time deadline for finishing the enter path. Zero or below leaves the ordinary pace.
    /// </summary>
    public float EnterBy = -1f;
    float farTimer;
    bool farFromEveryone;
    /// <summary>
    /// Seconds with no eligible player inside the maze.
    /// </summary>
    float emptyFor;

    /// <summary>
    /// Every transition clears the roam goal, cancels any survey and restarts the survey timer. If
    /// the transition is about the local player, fear jumps to 1 for Chase and 0.85 for Notice, and
    /// other states add nothing. Entering Notice also re-arms the scream and zeroes the eye spin.
    /// </summary>
    void Become(Mind next, PlayerControllerB who) {
        if (next == Mind.Enter || next == Mind.Leave) pathAt = 0;
        roaming = false;
        var local = WheelController.LocalPlayer;
        if (local != null && who == local) {
            float fear = next == Mind.Chase ? 1f : next == Mind.Notice ? 0.85f : 0f;
            if (fear > 0 && !local.isPlayerDead) local.JumpToFearLevel(fear, true);
        }
        mind = next; mindTime = 0f; prey = who; if (next == Mind.Notice) { screamed = false; eyeSpin = 0f; }
        surveyT = -1f; surveyTimer = SurveyEvery;
    }

    /// <summary>
    /// Times are multiplied by lossy scale, so a figure twice as tall takes steps and holds twice
    /// as long. Any hold in progress is cut down to max, so a long wander hold doesn't delay a
    /// chase.
    /// </summary>
    void Pace(float time, float min, float max, float angle, float turn) {
        float s = Scale;
        stepTime = time * s; holdMin = min * s; holdMax = max * s; stride = angle; turnRate = turn;
        if (hold > max) hold = max;
    }

    // Who he is closing in on: whoever is out and exposed, nearest first.
    PlayerControllerB Spot(bool allRound = false) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        PlayerControllerB best = null;
        float bestDist = SeeRange;
        // What is behind him goes unnoticed unless it is close.
        Vector3 eye = Head.position; Vector3 ahead = transform.forward; ahead.y = 0f;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (Hidden(player)) continue;
            Vector3 at = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.5f;
            if (OnlyLocal && player != WheelController.LocalPlayer) continue;
            float d = Vector3.Distance(eye, at);
            // bestDist shrinks with each accepted player, so later players must be nearer to
            // replace them.
            if (d >= bestDist) continue;
            Vector3 toThem = at - eye; toThem.y = 0f;
            if (!allRound && d > 3f && Vector3.Angle(ahead, toThem) > 75f) continue;
            if (Physics.Linecast(eye, at, WallMask, QueryTriggerInteraction.Ignore)) continue;
            best = player; bestDist = d;
        }
        return best;
    }

    // --- ground knowledge ---
    List<Vector2Int> routeTiles = new List<Vector2Int>();
    List<Vector3> route = new List<Vector3>();
    int routeAt;
    Vector2Int goal;
    /// <summary>
    /// Tiles he has stood on while roaming. The grid is cleared once every candidate tile has been
    /// searched.
    /// </summary>
    bool[,] searched;
    float routeTimer, pullTimer, stuckTimer;
    Vector3 stuckFrom;

    void ForgetRoute() { routeTiles.Clear(); route.Clear(); routeAt = 0; }

    // Nothing to chase: walk tile to tile, marking what he has been through.
    void Roam(float dt) {
        Vector2Int here = Maze.TileOf(transform.position);
        if (searched == null) searched = new bool[Maze.Size, Maze.Size];
        searched[here.x, here.y] = true;
        if (routeTiles.Count == 0 || here == goal || (routeTiles.Count > 0 && !routeTiles.Contains(here)) || Stuck(dt)) SearchFrom(here);
        heading = Follow();
    }

    /// <summary>
    /// Candidates are unsearched tiles at least 2 steps away. If there are none, the marks are
    /// cleared and the scan runs once more. If that also finds nothing, he turns around with no
    /// route.
    /// </summary>
    void SearchFrom(Vector2Int here) {
        int[,] d = Maze.Distances(here);
        var unvisited = new List<(int dist, Vector2Int rc)>();
        for (int pass = 0; pass < 2 && unvisited.Count == 0; pass++) {
            for (int r = 0; r < Maze.Size; r++) for (int c = 0; c < Maze.Size; c++)
                if (!searched[r, c] && d[r, c] >= 2) unvisited.Add((d[r, c], new Vector2Int(r, c)));
            if (unvisited.Count == 0) searched = new bool[Maze.Size, Maze.Size];
        }
        if (unvisited.Count == 0) { ForgetRoute(); heading = OpenWay(heading + 180f); return; }
        // Instinct: the places near a player are scored and he goes towards one of the best.
        Vector3? scent = Scent();
        // With a scent, tiles 2 to 6 steps away are scored as Manhattan distance to a point within
        // 2 tiles of the player, plus 0.4 per step, plus 2.5 if already searched. For example, an
        // unsearched tile 3 steps away and 1 off scores 2.2, which beats a searched tile 2 steps
        // away right on the point (3.3). He picks randomly among the four best.
        if (scent != null) {
            // This point may lie outside the grid. It only feeds the distance formula, never an
            // index.
            Vector2Int where = Maze.TileOf(scent.Value) + new Vector2Int(Random.Range(-2, 3), Random.Range(-2, 3));
            var live = new List<(float score, Vector2Int rc)>();
            for (int r = 0; r < Maze.Size; r++) for (int c = 0; c < Maze.Size; c++) {
                int dd = d[r, c];
                if (dd < 2 || dd > 6) continue;
                float near = Mathf.Abs(r - where.x) + Mathf.Abs(c - where.y);
                live.Add((near + 0.4f * dd + (searched[r, c] ? 2.5f : 0f), new Vector2Int(r, c)));
            }
            if (live.Count > 0) {
                live.Sort((a, b) => a.score.CompareTo(b.score));
                goal = live[Random.Range(0, Mathf.Min(4, live.Count))].rc;
                RouteTo(here, goal, Maze.Centre(goal));
                return;
            }
        }
        // Without a scent, he picks randomly among the four nearest unsearched tiles.
        unvisited.Sort((a, b) => a.dist.CompareTo(b.dist));
        goal = unvisited[Random.Range(0, Mathf.Min(4, unvisited.Count))].rc;
        RouteTo(here, goal, Maze.Centre(goal));
    }

    // Straight at them when the way is clear, otherwise along the tiles.
    float Hunt(Vector3 at, float dt) {
        if (Clear(at)) { ForgetRoute(); return OpenWay(YawTo(at)); }
        Vector2Int here = Maze.TileOf(transform.position);
        Vector2Int there = Maze.TileOf(at);
        routeTimer -= dt;
        if (routeTimer <= 0f || routeTiles.Count == 0 || there != goal || !routeTiles.Contains(here) || Stuck(dt)) {
            routeTimer = 0.5f; goal = there;
            RouteTo(here, there, at);
        } else route[route.Count - 1] = at;
        return Follow();
    }

    /// <summary>
    /// Each pair of consecutive tiles adds its crossing point from Maze.Gap, then the end point.
    /// Three tiles give three points. An empty path becomes the current tile alone, so the route is
    /// just the end point.
    /// </summary>
    void RouteTo(Vector2Int from, Vector2Int to, Vector3 end) {
        ForgetRoute();
        routeTiles.AddRange(Maze.Path(from, to));
        if (routeTiles.Count == 0) routeTiles.Add(from);
        for (int i = 0; i + 1 < routeTiles.Count; i++) route.Add(Maze.Gap(routeTiles[i], routeTiles[i + 1]));
        route.Add(end);
        stuckFrom = transform.position; stuckTimer = 0f;
    }

    /// <summary>
    /// routeAt only moves forward. LastIndexOf uses the latest occurrence of the current tile, so a
    /// route that revisits a tile doesn't send him back. He also advances within 0.6 m of a point,
    /// and up to two further points every 0.25 s when the next one is in clear view.
    /// </summary>
    float Follow() {
        if (route.Count == 0) return heading;
        int at = routeTiles.LastIndexOf(Maze.TileOf(transform.position));
        if (at > routeAt) routeAt = Mathf.Min(at, route.Count - 1);
        Vector3 there = route[routeAt] - transform.position; there.y = 0f;
        if (there.magnitude < 0.6f && routeAt < route.Count - 1) routeAt++;
        // And he cuts ahead to the furthest point he can see, checking four times a second.
        pullTimer -= Time.deltaTime;
        if (pullTimer <= 0f) {
            pullTimer = 0.25f;
            for (int gained = 0; gained < 2 && routeAt + 1 < route.Count && Clear(route[routeAt + 1]); gained++) routeAt++;
        }
        return OpenWay(YawTo(route[routeAt]));
    }

    /// <summary>
    /// Moving more than 0.5 m (squared distance 0.25) resets the check. Staying within that for 3 s
    /// returns true once, then the count starts over.
    /// </summary>
    bool Stuck(float dt) {
        if ((transform.position - stuckFrom).sqrMagnitude > 0.25f) { stuckFrom = transform.position; stuckTimer = 0f; return false; }
        stuckTimer += dt; if (stuckTimer < 3f) return false;
        stuckTimer = 0f; return true;
    }

    // A player who has left the place he stalks in.
    bool Gone(PlayerControllerB player) {
        return (Maze != null || InHere != null) && !InHereAt(player.transform.position);
    }

    // Nobody left in the maze: after a while he is gone.
    void Lonely(float dt) {
        if (Maze == null) return;
        if (NearestPlayer() < float.PositiveInfinity) { emptyFor = 0f; return; }
        emptyFor += dt;
        if (emptyFor >= GoneAfter && mind != Mind.Kill) Destroy(gameObject);
    }

    // A player in a closet is hidden.
    bool Hidden(PlayerControllerB player) {
        if (Maze != null && Maze.InCloset(player.transform.position)) return true;
        if (IsHidden != null && IsHidden(player)) return true;
        return StalkerUnseen.Hidden(player);
    }

    // How far the nearest player in here is, in a straight line.
    float NearestPlayer() {
        StartOfRound round = StartOfRound.Instance;
        float nearest = float.PositiveInfinity;
        if (round == null || round.allPlayerScripts == null) return nearest;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (!InHereAt(player.transform.position)) continue;
            nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, transform.position));
        }
        return nearest;
    }

    // Where the player nearest by the tiles is, for when there is nobody to see.
    Vector3? Scent() {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || Maze == null) return null;
        int[,] d = Maze.Distances(Maze.TileOf(transform.position));
        Vector3? best = null; int bestDist = int.MaxValue;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (!Maze.Contains(player.transform.position)) continue;
            if (Hidden(player)) continue;
            Vector2Int rc = Maze.TileOf(player.transform.position);
            int dd = d[rc.x, rc.y];
            if (dd >= 0 && dd < bestDist) { bestDist = dd; best = player.transform.position; }
        }
        return best;
    }

    // Hit or shot: he stops and holds where it hurt, then goes back to what he was doing.
    public void Struck(PlayerControllerB by, bool shot) {
        // One shot per frame: a spread of pellets counts once.
        if (shot && Time.frameCount == shotFrame) return; if (shot) shotFrame = Time.frameCount;
        // No stun while not stalking, while holding someone, or while on the way in or out.
        if (!Stalks || mind == Mind.Kill || mind == Mind.Enter || mind == Mind.Leave) return;
        float hurt = shot ? StunShot : StunHit;
        // A second hit while already stunned keeps the longer of the two waits.
        if (mind == Mind.Stunned) { stunLeft = Mathf.Max(stunLeft, hurt); stunShot |= shot; if (by != null) prey = by; return; }
        // Only a chase in progress passes its elapsed time on. A stun from any other state leads
        // to a full chase.
        chasedBefore = mind == Mind.Chase ? mindTime : 0f;
        PlayerControllerB who = by != null ? by : prey;
        Become(Mind.Stunned, who);
        stunLeft = hurt; stunShot = shot;
    }

    /// <summary>
    /// Sets the path and starts walking it from the first waypoint.
    /// </summary>
    public void ComeIn(Vector3[] path) {
        EnterPath = path;
        Become(Mind.Enter, null);
    }

    /// <summary>
    /// Goes out now unless he is in Kill, in which case leaving makes LetGo or the 12 s timeout
    /// send him out afterwards.
    /// </summary>
    public void GoBack(Vector3[] path) {
        LeavePath = path;
        leaving = true;
        if (mind != Mind.Kill) Become(Mind.Leave, null);
    }

    // On the way in or out he steps through the doorway even where something is in the way.
    bool ThroughTheDoor {
        get { return mind == Mind.Enter || (mind == Mind.Leave && pathAt >= 1); }
    }

    // NavMesh where the level has one: it already goes around every obstacle.
    float NavTowards(Vector3 goal, float dt, float every) {
        navTimer -= dt;
        if (navTimer <= 0f || (goal - navGoal).sqrMagnitude > 1f) {
            navTimer = every; navGoal = goal;
            if (navPath == null) navPath = new NavMeshPath();
            corners = null;
            NavMeshHit from, there;
            if (NavMesh.SamplePosition(transform.position, out from, 2.5f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(goal, out there, 2.5f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(from.position, there.position, NavMesh.AllAreas, navPath)
                && navPath.status != NavMeshPathStatus.PathInvalid) {
                corners = navPath.corners; cornerAt = 1;
            }
        }
        if (corners == null || corners.Length < 2) return OpenWay(YawTo(goal));
        while (cornerAt < corners.Length - 1) {
            Vector3 at = corners[cornerAt] - transform.position; at.y = 0f;
            // Skips a corner once he is within 0.6 m of it, or when the corner after it is already
            // in clear view. It never goes past the last corner.
            if (at.magnitude > 0.6f && !Clear(corners[Mathf.Min(cornerAt + 1, corners.Length - 1)])) break;
            cornerAt++;
        }
        return OpenWay(YawTo(corners[Mathf.Min(cornerAt, corners.Length - 1)]));
    }

    /// <summary>
    /// Picks a new goal when he has none, is within 1.2 m of it, has been stuck, or after 6 to 10
    /// s. If the local player is inside and not hidden, the goal is a point within 4 m of them.
    /// Otherwise it comes from RoamSpot, or is 6 m ahead within 90°. Zeroing navTimer forces
    /// NavTowards to re-plan.
    /// </summary>
    void NavRoam(float dt) {
        navRoamTimer -= dt;
        Vector3 there = roamGoal - transform.position; there.y = 0f;
        if (!roaming || there.magnitude < 1.2f || navRoamTimer <= 0f || Stuck(dt)) {
            roaming = true; navRoamTimer = Random.Range(6f, GoneAfter);
            var at = WheelController.LocalPlayer;
            if (at != null && !at.isPlayerDead && InHereAt(at.transform.position) && !Hidden(at))
                roamGoal = at.transform.position + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
            else roamGoal = RoamSpot != null ? RoamSpot() : transform.position + Dir(heading + Random.Range(-90f, 90f)) * 6f;
            NavMeshHit to;
            if (NavMesh.SamplePosition(roamGoal, out to, 4f, NavMesh.AllAreas)) roamGoal = to.position;
            navTimer = 0f;
        }
        heading = NavTowards(roamGoal, dt, 1f);
    }

    /// <summary>
    /// The InHere callback wins. Otherwise it uses maze bounds, and with neither, everywhere counts
    /// as inside.
    /// </summary>
    bool InHereAt(Vector3 p) { return InHere != null ? InHere(p) : Maze == null || Maze.Contains(p); }

    // --- steering ---
    bool Clear(Vector3 to) {
        Vector3 from = transform.position + Vector3.up * 0.9f;
        Vector3 flat = to - transform.position; flat.y = 0f;
        float dist = flat.magnitude;
        if (dist < 0.05f || WallMask == 0) return true;
        RaycastHit hit;
        return !Physics.SphereCast(from, 0.3f, flat / dist, out hit, dist, WallMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Yaw 0 faces +Z and yaw 90 faces +X.
    /// </summary>
    static Vector3 Dir(float yaw) { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }

    /// <summary>
    /// Inverse of Dir that ignores height: a target 1 m along both X and Z gives 45°.
    /// </summary>
    float YawTo(Vector3 at) {
        Vector3 d = at - transform.position;
        return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    bool Blocked(Vector3 way, float distance) {
        RaycastHit hit;
        return WallMask != 0 && Physics.SphereCast(transform.position + Vector3.up * 0.9f, 0.3f, way, out hit, distance, WallMask, QueryTriggerInteraction.Ignore);
    }

    // The wanted way if it is open, otherwise the nearest open one, trying either side first at random.
    float OpenWay(float want) {
        float side = Random.value < 0.5f ? 1f : -1f;
        foreach (float off in new[] { 0f, 35f, 70f, 110f, 150f, 180f }) {
            if (!Blocked(Dir(want + off * side), 1.2f)) return want + off * side;
            if (off > 0f && off < 180f && !Blocked(Dir(want - off * side), 1.2f)) return want - off * side;
        }
        return want + 180f;
    }

    // --- walking ---
    static float Ease(float t) { return t * t * (3f - 2f * t); }

    /// <summary>
    /// Chord covered when two legs of length Leg swing ±stride. At stride 17° and scale 1, that is
    /// 2 × 1.44 × 0.292 ≈ 0.84 m.
    /// </summary>
    float StepLength { get { return 2f * Leg * Scale * Mathf.Sin(stride * Mathf.Deg2Rad); } }

    /// <summary>
    /// The 0.01 floor keeps the step time above zero for the division in Step and the pace math in
    /// Think.
    /// </summary>
    float Scale { get { return Mathf.Max(0.01f, transform.lossyScale.y); } }

    /// <summary>
    /// Moving by the difference of eased phase means each full step covers StepLength × facing,
    /// with the motion slow at both ends. Facing is the cosine of the remaining turn, and it is
    /// zero at 90° off or more, so he turns nearly in place.
    /// </summary>
    void Step(float dt) {
        float yaw = transform.eulerAngles.y;
        if (stepping) {
            yaw = Mathf.MoveTowardsAngle(yaw, heading, turnRate * dt);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            float before = Ease(stepT);
            stepT = Mathf.Min(1f, stepT + dt / stepTime);
            float facing = Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(yaw, heading) * Mathf.Deg2Rad));
            Vector3 way = Dir(yaw);
            // The 0.45 m probe stops forward motion at walls, but he still turns and finishes the
            // step. Doorway walking skips the probe.
            if (ThroughTheDoor || !Blocked(way, 0.45f)) transform.position += way * ((Ease(stepT) - before) * StepLength * facing);
            if (stepT >= 1f) {
                stepping = false;
                hold = Random.Range(holdMin, holdMax);
                Footfall();
            }
        } else {
            hold -= dt;
            bool turning = Mathf.Abs(Mathf.DeltaAngle(yaw, heading)) > 8f;
            // A new step starts once the hold runs out, either because he wants to move or because
            // he must turn more than 8°. Notice and Pause rotate the body directly, so they don't
            // step to turn.
            if (hold <= 0f && (wantsToStep || turning && mind != Mind.Notice && mind != Mind.Pause)) {
                stepping = true;
                stepT = 0f;
                leftSwings = !leftSwings;
            }
        }
    }

    // Each footfall kicks the zip pull one way or the other.
    void Footfall() {
        pullSpeed += (Random.value < 0.5f ? 1f : -1f) * (160f + Random.value * 80f);
    }

    /// <summary>
    /// Sets look targets from the prey (clamped to ±80° yaw and ±35° pitch), from the survey sweep,
    /// or from random glances every 0.8 to 2.8 s. Head angles then chase the targets at 400, 300 or
    /// 170°/s. The reach rises or falls fully in 0.4 s.
    /// </summary>
    void Look(float dt) {
        bool onPrey = prey != null && mind != Mind.Wander;
        if (onPrey) {
            Vector3 at = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position) - Head.position;
            Vector3 local = transform.InverseTransformDirection(at);
            lookYawTo = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
            lookPitchTo = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
            tiltTo = mind == Mind.Notice ? 22f : 10f;
            // 720°/s for the first half second of Notice is one full spin of the eyes.
            if (mind == Mind.Notice && mindTime < 0.5f) eyeSpin += dt * 720f;
        } else if (surveyT >= 0f) {
            // The sweep looks left until 0.5 s, right until 1.15 s, then ahead for the rest of
            // SurveyTime.
            lookYawTo = surveyT < 0.5f ? -85f : surveyT < 1.15f ? 85f : 0f;
            lookPitchTo = 4f;
            tiltTo = surveyT < 0.5f ? 12f : surveyT < 1.15f ? -12f : 0f;
            lookTimer = 0.3f;
        } else {
            lookTimer -= dt;
            if (lookTimer <= 0f) {
                lookYawTo = Random.Range(-55f, 55f);
                lookPitchTo = Random.Range(-15f, 20f);
                tiltTo = Random.Range(-14f, 14f);
                lookTimer = Random.Range(0.8f, 2.8f);
            }
        }
        float turn = onPrey ? 400f : surveyT >= 0f ? 300f : 170f;
        lookYaw = Mathf.MoveTowards(lookYaw, lookYawTo, turn * dt);
        lookPitch = Mathf.MoveTowards(lookPitch, lookPitchTo, turn * dt);
        tilt = Mathf.MoveTowards(tilt, tiltTo, 60f * dt);
        reach = Mathf.MoveTowards(reach, reachTo, dt * 2.5f);
    }

    /// <summary>
    /// Builds both legs from the step phase. The swinging hip goes from +stride to -stride as the
    /// knee lifts up to 85° mid-step. The planted hip goes the other way with the knee nearly
    /// straight.
    /// </summary>
    void Pose(float dt) {
        float now = Time.time;
        float e = Ease(stepT);
        float lift = stepping ? Mathf.Sin(Mathf.PI * stepT) : 0f;
        float swingHip = Mathf.Lerp(stride, -stride, e) - lift * 22f;
        float swingKnee = lift * 85f;
        // Cancelling the hip and knee angles keeps the foot level, and the lift term points the
        // toe during the swing.
        float swingAnkle = -(swingHip + swingKnee) + lift * 34f;
        float plantHip = Mathf.Lerp(-stride, stride, e);
        float plantKnee = 2f + lift * 3f;
        float plantAnkle = -(plantHip + plantKnee);
        var swing = leftSwings ? (HipL, KneeL, AnkleL) : (HipR, KneeR, AnkleR);
        var plant = leftSwings ? (HipR, KneeR, AnkleR) : (HipL, KneeL, AnkleL);
        Bend(swing.Item1, swingHip, 0f, 0f);
        Bend(swing.Item2, swingKnee, 0f, 0f);
        Bend(swing.Item3, swingAnkle, 0f, 0f);
        Bend(plant.Item1, plantHip, 0f, 0f);
        Bend(plant.Item2, plantKnee, 0f, 0f);
        Bend(plant.Item3, plantAnkle, 0f, 0f);
        float legL = leftSwings ? swingHip : plantHip;
        float legR = leftSwings ? plantHip : swingHip;
        float side = leftSwings ? 1f : -1f;

        // The hips drop as the planted leg leans and sway over it.
        Hips.localPosition = new Vector3(side * (0.012f + lift * 0.03f), HipHeight - Leg * (1f - Mathf.Cos(plantHip * Mathf.Deg2Rad)) + lift * 0.02f, 0f);
        Bend(Hips, 0f, -side * 5f * (e * 2f - 1f), side * lift * 4f);
        float breath = Mathf.Sin(now * 1.4f);
        Bend(Spine, lift * 7f + breath * 1.5f, 0f, -side * lift * 3f);
        Bend(Neck, -lookPitch * 0.3f - lift * 2f, lookYaw * 0.35f, 0f);
        Bend(Head, -lookPitch * 0.7f + lift * 4f, lookYaw * 0.65f, tilt + Mathf.Sin(now * 0.7f) * 3f);

        // The eyes lead the head and wander a little on their own.
        float eyeX = Mathf.Clamp((lookYawTo - lookYaw * 0.5f) / 60f, -1f, 1f) * 0.012f;
        float eyeY = Mathf.Clamp((lookPitchTo - lookPitch * 0.5f) / 40f, -1f, 1f) * 0.008f;
        EyeL.localPosition = eyeLRest + new Vector3(eyeX + (Mathf.PerlinNoise(now * 0.8f, 1.3f) - 0.5f) * 0.004f, eyeY + (Mathf.PerlinNoise(now * 0.8f, 5.1f) - 0.5f) * 0.004f, 0f);
        EyeR.localPosition = eyeRRest + new Vector3(eyeX + (Mathf.PerlinNoise(now * 0.8f, 9.7f) - 0.5f) * 0.004f, eyeY + (Mathf.PerlinNoise(now * 0.8f, 2.2f) - 0.5f) * 0.004f, 0f);
        Bend(EyeL, 0f, 0f, Mathf.Sin(now * 0.9f) * 8f + eyeSpin);
        Bend(EyeR, 0f, 0f, Mathf.Sin(now * 0.9f + 2f) * 8f - eyeSpin);

        // Each arm follows the opposite leg, and comes up when he reaches.
        float follow = 1f - Mathf.Exp(-dt * 7f);
        // Each arm swings with the opposite leg at 80% of its angle, then the reach raises both
        // arms.
        armL += (legR * 0.8f - armL) * follow;
        armR += (legL * 0.8f - armR) * follow;
        Bend(ShoulderL, armL - reach * 48f, 0f, -reach * 6f);
        Bend(ShoulderR, armR - reach * 44f, 0f, reach * 6f);
        // The elbows bend only while the arm is swung back.
        Bend(ElbowL, -Mathf.Max(0f, -armL) * 0.5f - reach * 12f, 0f, 0f);
        Bend(ElbowR, -Mathf.Max(0f, -armR) * 0.5f - reach * 12f, 0f, 0f);
        float curl = Mathf.PerlinNoise(now * 1.7f, 3.3f);
        // Idle curl only bends odd-numbered fingers. Reach spreads the fingers outward around
        // finger 2.
        for (int i = 0; i < FingersL.Count; i++) Bend(FingersL[i], -curl * 8f * (i % 2) - reach * 10f, 0f, -curl * 3f - reach * (i - 2f) * 7f);
        curl = Mathf.PerlinNoise(now * 1.7f, 7.1f);
        for (int i = 0; i < FingersR.Count; i++) Bend(FingersR[i], -curl * 8f * (i % 2) - reach * 10f, 0f, curl * 3f + reach * (i - 2f) * 7f);
        for (int i = 0; i < Rags.Count; i++) Bend(Rags[i], Mathf.Sin(now * 2f + i) * 3f + lift * 9f * Mathf.Sin(i * 1.7f), 0f, Mathf.Cos(now * 1.3f + i * 1.3f) * 5f);

        // The zip pull swings as a damped spring.
        pullSpeed += (-pullSwing * 60f - pullSpeed * 2.5f) * dt;
        pullSwing += pullSpeed * dt;
        Bend(ZipPull, pullSwing, 0f, pullSwing * 0.4f);

        // Stunned: holding his chest when shot, his face when hit, shaking.
        bool stunned = mind == Mind.Stunned;
        // Blends in within 1/7 s and out within 1/3 s. The stun pose slerps from what Pose already
        // set this frame, and any pose joint missing from Joints is skipped.
        stunPose = Mathf.MoveTowards(stunPose, stunned ? 1f : 0f, dt * (stunned ? 7f : 3f));
        if (stunPose > 0.001f) {
            float held = Ease(stunPose);
            foreach (var pair in stunShot ? StalkerShape.HoldingChest : StalkerShape.HoldingFace) {
                string name = pair.Item1;
                StalkerShape.V3 angle = pair.Item2;
                Transform joint;
                if (Joints.TryGetValue(name, out joint))
                    joint.localRotation = Quaternion.Slerp(joint.localRotation, rest[joint] * Quaternion.Euler(angle.X, angle.Y, angle.Z), held);
            }
            // The *= here and in the crouch block don't build up over frames, because Bend
            // rewrites Spine, the leg joints, Neck and Head, and the hips position is reset,
            // earlier in every Pose.
            if (stunned) Spine.localRotation *= Quaternion.Euler(Mathf.Sin(now * 38f) * 1.5f * held, 0f, Mathf.Sin(now * 29f) * 1.2f * held);
        }

        // Crouching through a doorway.
        if (crouch > 0.001f) {
            float low = Ease(crouch);
            foreach (var leg in new[] { (HipL, KneeL, AnkleL), (HipR, KneeR, AnkleR) }) {
                leg.Item1.localRotation *= Quaternion.Euler(-45f * low, 0f, 0f);
                leg.Item2.localRotation *= Quaternion.Euler(90f * low, 0f, 0f);
                leg.Item3.localRotation *= Quaternion.Euler(-45f * low, 0f, 0f);
            }
            Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(45f * Mathf.Deg2Rad)) * low;
            Spine.localRotation *= Quaternion.Euler(46f * low, 0f, 0f);
            Neck.localRotation *= Quaternion.Euler(-22f * low, 0f, 0f);
            Head.localRotation *= Quaternion.Euler(-12f * low, 0f, 0f);
        }
    }

    // The eyes spinning when he notices someone.
    float eyeSpin;

    float armL, armR, reach, reachTo;   // the hands coming up to them when he closes, going back down after
    /// <summary>
    /// Current and target head angles in degrees. Look eases the first toward the second, and Pose
    /// reads both.
    /// </summary>
    float lookYaw, lookPitch, lookYawTo, lookPitchTo, tilt, tiltTo;
    float pullSwing, pullSpeed;         // a chain pull, swinging out on its own rather than on a timer

    /// <summary>
    /// A part that moves with its channel: closed position, rotation and scale, plus the offsets or
    /// target reached when fully open.
    /// </summary>
    sealed class Opening {
        public Transform T;
        public Vector3 Pos, Shift, Size, OpenSize, Turn, OpenTurn;
        public bool Resizes;
        public float Lag;
        public int Channel;
    }

    /// <summary>
    /// Mind holds one of these at a time. Become is the only place it changes.
    /// </summary>
    enum Mind { Wander, Notice, Chase, Pause, Kill, Enter, Leave, Stunned }
}

}
