/*
 * Runs one walking creature: a behaviour state machine picks a target and sets a heading and
 * walking pace, a procedural stepping layer moves and turns the transform one step at a time, and
 * a posing pass bends every cached joint each frame. Update drives everything. While Stalks is
 * set, the leading instance thinks and the others copy network snapshots through Mirror (Capture
 * builds those snapshots). Both then check for doors and raise the local player's fear, before the
 * shared body code eases the openings, crouches, steps, plays footsteps, aims the head and poses.
 * The fields mind, mindTime, prey, heading, wantsToStep and the pace values are shared across
 * these stages. Rest must have cached the joints and their rest rotations before the first Update,
 * because Bend and Pose rely on them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BagOfHolding;

/// <summary>
/// The fields fall into groups: cached joints and rest data, three opening channels, walking pace,
/// behaviour state, audio sources, door bashing, ducking under low ceilings, stun handling, and
/// routing through a maze or a navmesh. The base class supplies Joints, Stalks, Leads and the other
/// members used here but not declared.
/// </summary>
internal sealed class FacilityPatchworkWalk : PatchworkBody
{
    /// <summary>
    /// Rest fills these joints by looking each name up in Joints with no fallback, unlike WristL
    /// and WristR, so a rig that lacks any of these names fails there.
    /// </summary>
    private Transform Hips, Spine, Neck, Head, ZipPull, EyeL, EyeR;
    private Transform HipL, KneeL, AnkleL, HipR, KneeR, AnkleR;
    private Transform ShoulderL, ElbowL, ShoulderR, ElbowR;
    /// <summary>
    /// Rest captures the eyes' rest position and scale. Pose sets each eye as an offset or multiple
    /// of these values every frame, so eye motion never builds up over time.
    /// </summary>
    private Vector3 eyeLRest, eyeRRest, eyeLSize, eyeRSize;
    private Transform WristL, WristR;
    /// <summary>
    /// strangleW is a 0..1 blend weight that Choke eases toward 1 at 3 per second while strangling;
    /// Pose uses it to drive Throttle. glee eases at 0.5 per second toward the prey's lost-health
    /// ratio and drives grin width, eye size and spin, and the throttling shake.
    /// </summary>
    private float strangleW;
    private float glee;
    private float HipHeight;
    /// <summary>
    /// Optional callback that Feet polls every frame. While it returns true, footsteps carry to
    /// LouderReach and a second source doubles them.
    /// </summary>
    public Func<bool> Louder;
    /// <summary>
    /// Latch that lets the maw clip play once each time MawWanted rises past 0.5. It clears only
    /// after MawWanted drops below 0.5 again.
    /// </summary>
    private bool mawOpening;
    /// <summary>
    /// Targets from 0 to 1 for opening channels 0 and 1. Update eases the actual openings toward
    /// them, and Capture sends them to mirroring peers.
    /// </summary>
    public float ChestWanted;
    public float GrinWanted;

    /// <summary>
    /// Rest rotation of every joint. Bend composes offsets onto these, so each frame's base pose is
    /// absolute and does not depend on the previous frame.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
    private readonly List<Transform> FingersL = new List<Transform>();
    private readonly List<Transform> FingersR = new List<Transform>();
    private readonly List<Transform> Rags = new List<Transform>();
    /// <summary>
    /// opened holds the last amount applied to each channel; Update uses 0 as the chest, 1 as the
    /// grin and 2 as the maw. The entries start at -1 so the first SetOpen on each channel is never
    /// skipped as unchanged.
    /// </summary>
    private readonly List<Opening> openings = new List<Opening>();
    private readonly float[] opened = { -1f, -1f, -1f };

    /// <summary>
    /// Spot multiplies SeeRange by each player's Noticeable factor. GrabRange is the horizontal
    /// catch radius. SurveyEvery and SurveyTime set how often and how long Wander stops to look
    /// around.
    /// </summary>
    public float SeeRange = 13f;
    public float PauseTime = 4f;
    public float GrabRange = 1.2f;
    public float SurveyEvery = 5f;
    public float SurveyTime = 2.4f;
    /// <summary>
    /// surveyT is -1 when no survey is running and counts up seconds once one starts. surveyTimer
    /// counts down to the next survey.
    /// </summary>
    private float surveyTimer = 5f;
    private float surveyT = -1f;
    /// <summary>
    /// Current walking pace. Pace writes these already multiplied by Scale / Quicker, and Mirror
    /// copies them from the leader unchanged.
    /// </summary>
    private float stepTime = 0.21f;
    private float holdMin = 0.25f;
    private float holdMax = 0.65f;
    private float stride = 17f;
    private float turnRate = 300f;
    /// <summary>
    /// stepT runs from 0 to 1 through the current step and stays at 1 between steps. hold is the
    /// pause in seconds before the next step may start.
    /// </summary>
    private bool wantsToStep = true;
    private float stepT = 1f;
    private float hold = 0.6f;
    /// <summary>
    /// Starts high so the first sighting in Fear counts as sudden and makes the fear level jump
    /// instead of raising it gradually.
    /// </summary>
    private float unseenFor = 99f;
    /// <summary>
    /// Frame of the last shot hit. StruckHere uses it to ignore further shot hits in the same
    /// frame, so a multi-pellet shot stuns only once.
    /// </summary>
    private int shotFrame = -1;
    /// <summary>
    /// Time.time by which the enter path should be finished. Enter fits its pace to arrive then; a
    /// value of 0 or less turns the fitting off.
    /// </summary>
    public float EnterBy = -1f;

    /// <summary>
    /// mindTime is the seconds since the last Become. Each state times its stages from it, Mirror
    /// overwrites it from the leader, and Kill and Stunned set it on purpose.
    /// </summary>
    private Mind mind;
    private float mindTime;
    /// <summary>
    /// seeTimer limits Spot to one call every 0.2 s in Wander. cooldown blocks sighting for 1.5 s
    /// after Pause or Winded sends the creature back to Wander.
    /// </summary>
    private float seeTimer;
    private float cooldown;
    private float wanderTimer;
    private float lookTimer;
    /// <summary>
    /// Current target. It may be null in Wander, Pause, Winded, Enter and Leave, so every state
    /// that reads it checks for null first.
    /// </summary>
    private GameNetcodeStuff.PlayerControllerB prey;
    private bool screamed;
    private float heading;
    /// <summary>
    /// Leg length in unscaled units. StepLength and the hip drop in Pose both use it.
    /// </summary>
    private const float Leg = 1.44f;
    private bool stepping;
    private bool leftSwings;
    /// <summary>
    /// armL and armR are smoothed arm swings. reach eases toward reachTo at 2.5 per second and
    /// pulls both arms forward.
    /// </summary>
    private float armL, armR;
    private float reach, reachTo;
    /// <summary>
    /// Head aim in degrees relative to the body. Look moves the current values toward the To values
    /// at a rate that depends on the state.
    /// </summary>
    private float lookYaw, lookPitch, lookYawTo, lookPitchTo;
    private float tilt, tiltTo;
    /// <summary>
    /// eyeSpin adds up degrees of opposite roll on the two eyes. spin is extra head yaw used by the
    /// survey and the stare; during a survey Spot adds it to the vision cone's direction.
    /// </summary>
    private float eyeSpin;
    private float spin;
    /// <summary>
    /// Angle and angular speed of a damped spring on ZipPull. Footfall kicks the speed and Pose
    /// integrates the spring.
    /// </summary>
    private float pullSwing, pullSpeed;
    private AudioSource feet, feetLouder, screamSource, breathSource, strangleSource, panting;
    private float feetVolume;
    /// <summary>
    /// On a mirroring peer that has just claimed a catch, this holds the Time.time until which
    /// incoming snapshots cannot take the Kill away and no new catch is tried.
    /// </summary>
    private float catchPendingUntil;
    /// <summary>
    /// strangling is true from entering Kill until EatHere clears it. strangledFor counts seconds
    /// of strangling up to StrangleGiveUp.
    /// </summary>
    private bool strangling;
    private float strangledFor;
    private const float StrangleGiveUp = 60f;
    /// <summary>
    /// Cached DoorLock list. Doors refreshes it only while it is empty, and then at most once every
    /// 5 s, as doorsAgain tracks.
    /// </summary>
    private DoorLock[] doors;
    private float doorsAgain;
    /// <summary>
    /// Limits Fear to one line-of-sight check every 0.2 s.
    /// </summary>
    private float sightTimer;

    /// <summary>
    /// Capture sends the numeric value as a byte and Mirror casts it back, so every peer must use
    /// the same numbering.
    /// </summary>
    private enum Mind
    {
        Wander = 0,
        Notice = 1,
        Chase = 2,
        Pause = 3,
        Kill = 4,
        Enter = 5,
        Leave = 6,
        Stunned = 7,
        Winded = 8,
        Recover = 9,
        Stare = 10,
    }

    /// <summary>
    /// One transform moved by an opening channel. Pos and Turn are the closed pose, Shift and
    /// OpenTurn are added in proportion to the opening, and Size blends to OpenSize when Resizes is
    /// set. Lag shapes the opening curve through StalkerShape.Opened.
    /// </summary>
    private sealed class Opening
    {
        public Transform T;
        public Vector3 Pos, Shift, Size, OpenSize, Turn, OpenTurn;
        public bool Resizes;
        public float Lag;
        public int Channel;
    }

    /// <summary>
    /// Converts the part's vectors and registers the opening. Its transform only moves the next
    /// time SetOpen changes that channel's amount.
    /// </summary>
    public override void AddOpening(UnityEngine.Transform t, StalkerShape.Part part)
    {
        Vector3 V(StalkerShape.V3 v) { return new Vector3(v.X, v.Y, v.Z); };
        openings.Add(new Opening { T = t, Pos = V(part.Pos), Shift = V(part.OpenShift),
            Size = V(part.Size), OpenSize = V(part.OpenSize), Turn = V(part.Turn), OpenTurn = V(part.OpenTurn),
            Resizes = part.Resizes, Lag = part.OpenLag, Channel = part.Channel });
    }

    /// <summary>
    /// Skips the update when the amount is roughly unchanged. Otherwise it rebuilds each opening on
    /// the channel from its closed values, so the pose depends only on the current amount and not
    /// on earlier calls. The channel must be 0, 1 or 2 to index opened.
    /// </summary>
    private void SetOpen(int channel, float open)
    {
        if (Mathf.Approximately(open, opened[channel])) return;
        opened[channel] = open;
        foreach (Opening q in openings)
        {
            if (q.Channel != channel) continue;
            float o = StalkerShape.Opened(open, q.Lag);
            q.T.localPosition = q.Pos + q.Shift * o;
            q.T.localRotation = Quaternion.Euler(q.Turn + q.OpenTurn * o);
            if (q.Resizes) q.T.localScale = Vector3.Lerp(q.Size, q.OpenSize, o);
        }
    }

    /// <summary>
    /// Host-synced number of seconds Chase lasts before the creature becomes Winded.
    /// </summary>
    public static float ChaseTime { get { return HostSync.Current.PatchworkChaseTime; } }

    /// <summary>
    /// If the held player is released during a kill, the creature goes to Leave when GoBack has
    /// already asked it to, and otherwise to Pause.
    /// </summary>
    protected override void LetGoHere()
    {
        if (mind == Mind.Kill) Become(leaving ? Mind.Leave : Mind.Pause, null);
    }

    /// <summary>
    /// Only acts while killing and alive. It blocks a re-grab for ThrowGrabDelay seconds and
    /// screams, then Recover faces the thrower for ThrowRecover seconds before chasing again.
    /// </summary>
    protected override void ThrownHere(GameNetcodeStuff.PlayerControllerB who)
    {
        if (mind != Mind.Kill || Dying) return;
        grabAgainAt = Time.time + FacilityPatchworkWalk.ThrowGrabDelay;
        Voice(0, ulong.MaxValue);
        Become(Mind.Recover, who);
    }

    /// <summary>
    /// LouderBy is the volume multiplier for the doubled footsteps. WalkHeard is the walking
    /// footsteps' maxDistance; running uses 22 and a true Louder uses LouderReach.
    /// </summary>
    private const float LouderBy = 0.5f;
    private const float WalkHeard = 16f;
    private const float LouderReach = 50f;
    private const float ThrowGrabDelay = 2f;
    private const float ThrowRecover = 1f;
    private float grabAgainAt;

    /// <summary>
    /// Host-synced length of the winded slump, before the JoltFor recovery jolt.
    /// </summary>
    private static float WindedFor { get { return HostSync.Current.PatchworkCooldown; } }
    public StalkerMaze Maze;

    /// <summary>
    /// StareFor is how long the creature stares before turning its body. StareSpin is that turn
    /// rate in degrees per second. JoltFor is the length of the jolt at the end of Winded.
    /// </summary>
    private const float StareFor = 1f;
    private const float StareSpin = 720f;
    private const float JoltFor = 0.3f;

    /// <summary>
    /// windPose and joltPose are 0..1 weights that Pose adds on top for the winded crouch and for
    /// the straighten-up jolt.
    /// </summary>
    float windPose;
    float joltPose;

    /// <summary>
    /// Must run while the rig is in its rest pose, because it stores each joint's current rotation
    /// as the rest rotation that every later Bend builds on. It closes channels 0 and 1; channel 2
    /// stays at -1 until Update first sets it.
    /// </summary>
    public override void Rest()
    {
        Transform J(string name) { return Joints[name]; }
        foreach (Transform joint in Joints.Values) rest[joint] = joint.localRotation;
        Hips = J("Hips");
        Spine = J("Spine");
        Neck = J("Neck");
        Head = J("Head");
        ZipPull = J("ZipPull");
        EyeL = J("EyeL");
        EyeR = J("EyeR");
        HipL = J("HipL");
        KneeL = J("KneeL");
        AnkleL = J("AnkleL");
        HipR = J("HipR");
        KneeR = J("KneeR");
        AnkleR = J("AnkleR");
        ShoulderL = J("ShoulderL");
        ElbowL = J("ElbowL");
        ShoulderR = J("ShoulderR");
        ElbowR = J("ElbowR");
        // Each loop stops at the first missing index. Joints named FingerL0, FingerL1 and FingerL3
        // would give only two left fingers.
        for (int i = 0; Joints.ContainsKey("FingerL" + i); i++) FingersL.Add(J("FingerL" + i));
        for (int i = 0; Joints.ContainsKey("FingerR" + i); i++) FingersR.Add(J("FingerR" + i));
        for (int i = 0; Joints.ContainsKey("Rag" + i); i++) Rags.Add(J("Rag" + i));
        eyeLRest = EyeL.localPosition;
        eyeRRest = EyeR.localPosition;
        eyeLSize = EyeL.localScale;
        eyeRSize = EyeR.localScale;
        // Wrists are optional. Reach returns early without a wrist, so a rig without them gets no
        // strangling hand pose.
        WristL = Joints.TryGetValue("WristL", out Transform wl) ? wl : null;
        WristR = Joints.TryGetValue("WristR", out Transform wr) ? wr : null;
        SetOpen(0, 0f);
        SetOpen(1, 0f);
        // Pose sets the hips' height relative to this value, dropping them as the planted leg
        // swings off vertical.
        HipHeight = Hips.localPosition.y;
        heading = transform.eulerAngles.y;
    }

    /// <summary>
    /// Sets the joint's rotation outright from its rest rotation, overwriting anything set earlier
    /// this frame. Pose therefore runs every Bend first and multiplies its extra layers on
    /// afterwards.
    /// </summary>
    private void Bend(Transform joint, float x, float y, float z)
    {
        joint.localRotation = rest[joint] * Quaternion.Euler(x, y, z);
    }

    /// <summary>
    /// Adds a 3D source on this object with linear falloff from near to far and no doppler. It is
    /// routed to Mixer when one is set.
    /// </summary>
    private AudioSource NewSource(float near, float far)
    {
        AudioSource s = gameObject.AddComponent<AudioSource>();
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = near;
        s.maxDistance = far;
        s.dopplerLevel = 0f;
        if (Mixer != null) s.outputAudioMixerGroup = Mixer;
        return s;
    }

    /// <summary>
    /// Creates the audio sources once. The footstep source loops silently until Feet gives it a
    /// clip. The breath, strangle and panting sources loop. screamSource is used only for
    /// one-shots, and feetLouder is made later, on demand.
    /// </summary>
    private void Start()
    {
        feet = NewSource(1f, 18.2f);
        feet.loop = true;
        feet.volume = 0f;
        screamSource = NewSource(3f, 35f);
        breathSource = NewSource(3f, 35f);
        breathSource.loop = true;
        strangleSource = NewSource(4f, 30f);
        strangleSource.loop = true;
        panting = NewSource(3f, 25f);
        panting.loop = true;
    }

    private void Update()
    {
        // While dying, the strangling loops stop and the rest of Update is skipped, so the body
        // stays in its last pose.
        if (Dying)
        {
            if (strangleSource != null && strangleSource.isPlaying) strangleSource.Stop();
            if (panting != null && panting.isPlaying) panting.Stop();
            return;
        }
        // Caps the frame time at 50 ms so a stalled frame cannot jump a step, a state timer or a
        // fade by more than that.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (Stalks)
        {
            // Only the leading instance decides behaviour; the others copy it. Bash and Fear run
            // on every peer so each peer plays the door slam and raises its own player's fear.
            if (Leads)
            {
                Think(dt);
                Lonely(dt);
                Tell(dt);
            }
            else Mirror(dt);
            Bash(dt);
            Fear(dt);
        }
        // The chest opens at 2 per second and closes at 0.6. While strangling, the grin target
        // goes from 0.5 to 1 as glee rises; otherwise it is GrinWanted.
        float chest = Mathf.Max(opened[0], 0f);
        float grin = Mathf.Max(opened[1], 0f);
        SetOpen(0, Mathf.MoveTowards(chest, ChestWanted, dt * (ChestWanted > chest ? 2f : 0.6f)));
        float grinTo = Strangling ? Mathf.Lerp(0.5f, 1f, glee) : GrinWanted;
        SetOpen(1, Mathf.MoveTowards(grin, grinTo, dt * (grinTo > grin ? 1.6f : 0.5f)));
        // Outside Kill the maw closes. When networked and this instance is not the one holding the
        // local player in PocketDimension, the maw is open between 0.3 and 2.85 s into Kill unless
        // strangling. In the remaining cases this code leaves MawWanted as it is.
        if (mind != Mind.Kill) MawWanted = 0f;
        else if (Networked && PocketDimension.HeldHereBy != this)
            MawWanted = !Strangling && mindTime >= 0.3f && mindTime < 2.85f ? 1f : 0f;
        Choke(dt);
        // Plays the maw clip once as MawWanted crosses 0.5, and re-arms once it falls back below
        // 0.5.
        if (MawWanted > 0.5f && !mawOpening)
        {
            mawOpening = true;
            AudioClip c = MawOpens?.Invoke();
            if (c != null && screamSource != null) screamSource.PlayOneShot(c, 1f);
        }
        else if (MawWanted < 0.5f) mawOpening = false;
        // The maw opens at 2.6 per second and closes slightly faster, at 3.2.
        float maw = Mathf.Max(opened[2], 0f);
        SetOpen(2, Mathf.MoveTowards(maw, MawWanted, dt * (MawWanted > maw ? 2.6f : 3.2f)));
        // With a door point set, crouching depends only on the horizontal distance to it. Within
        // DuckedTop (1.9) units the crouch target is full, for example at 1.5 away, and Duck's
        // ceiling probes are not used.
        if (DoorAt.HasValue)
        {
            Vector3 toDoor = DoorAt.Value - transform.position;
            toDoor.y = 0f;
            crouch = Mathf.MoveTowards(crouch, toDoor.magnitude < DuckedTop ? 1f : 0f, dt * 2.2f);
        }
        else Duck(dt);
        // The order matters: Step turns and moves the body, Feet reads whether it is stepping,
        // Look sets the head targets, and Pose reads all of these last.
        Step(dt);
        Feet(dt);
        Look(dt);
        Pose(dt);
    }

    /// <summary>
    /// Keeps one looping clip, running or walking depending on whether the state is Chase. It swaps
    /// the clip only when it differs, so the loop is not restarted every frame. Volume fades in at
    /// 6 per second and out at 8, and the source stops and drops its clip at zero.
    /// </summary>
    private void Feet(float dt)
    {
        if (feet == null) return;
        bool running = mind == Mind.Chase;
        // Footsteps sound only in moving states (Wander, Enter, Leave, Chase) while a step is
        // under way or wanted, so turning on the spot in Notice stays silent.
        bool walking = (wantsToStep || stepping)
            && (mind == Mind.Wander || mind == Mind.Enter || mind == Mind.Leave || running);
        Func<AudioClip> sound = running ? RunSound : StepSound;
        AudioClip clip = walking && sound != null ? sound() : null;
        if (clip != null && feet.clip != clip)
        {
            feet.clip = clip;
            feet.maxDistance = running ? 22f : WalkHeard;
            feet.Play();
        }
        feetVolume = Mathf.MoveTowards(feetVolume, clip != null ? 1f : 0f, dt * (clip != null ? 6f : 8f));
        feet.volume = feetVolume;
        if (feetVolume <= 0f && feet.isPlaying)
        {
            feet.Stop();
            feet.clip = null;
        }
        // maxDistance is set again every frame, so a change in Louder takes effect at once and
        // overrides the value set when the clip started.
        bool louder = Louder != null && Louder();
        feet.maxDistance = louder ? LouderReach : running ? 22f : WalkHeard;
        // The doubled source plays the same clip at half the fade volume. It is restarted on a
        // clip change and pulled back to the main source's sample position when the two drift more
        // than 512 samples apart.
        if (louder && feet.isPlaying && feet.clip != null)
        {
            if (feetLouder == null)
            {
                feetLouder = NewSource(1f, 18.2f);
                feetLouder.loop = true;
            }
            feetLouder.maxDistance = LouderReach;
            if (feetLouder.clip != feet.clip || !feetLouder.isPlaying)
            {
                feetLouder.clip = feet.clip;
                feetLouder.timeSamples = feet.timeSamples;
                feetLouder.Play();
            }
            else if (Mathf.Abs(feetLouder.timeSamples - feet.timeSamples) > 512)
                feetLouder.timeSamples = feet.timeSamples;
            feetLouder.volume = feetVolume * LouderBy;
            return;
        }
        // Once Louder ends or the feet go quiet, the doubled source stops and clears its clip so
        // it restarts cleanly next time.
        if (feetLouder != null && feetLouder.isPlaying)
        {
            feetLouder.Stop();
            feetLouder.clip = null;
        }
    }

    /// <summary>
    /// Advances the timers and then runs the current state. Every case that calls Become returns
    /// straight away, so none of it runs on with the new state's reset mindTime and prey.
    /// </summary>
    private void Think(float dt)
    {
        cooldown -= dt;
        seeTimer -= dt;
        mindTime += dt;
        switch (mind)
        {
            case Mind.Wander:
            {
                // Rechecks every 0.5 s whether every player is more than FarOff away. If so, hurry
                // is 1.5: step time 0.21 becomes 0.14, holds shrink by the same factor and the
                // turn rate rises to 450.
                farTimer -= dt;
                if (farTimer <= 0f)
                {
                    farTimer = 0.5f;
                    farFromEveryone = NearestPlayer() > FarOff;
                }
                float hurry = farFromEveryone ? 1.5f : 1f;
                Pace(0.21f / hurry, 0.25f / hurry, 0.65f / hurry, 17f, 300f * hurry);
                ChestWanted = 0f;
                GrinWanted = 0f;
                reachTo = 0f;
                // A survey starts when surveyTimer runs out and no step is in progress. The
                // creature stands for SurveyTime, then restarts the timer and the stuck tracker so
                // standing still is not taken as being stuck.
                surveyTimer -= dt;
                if (surveyT < 0f && surveyTimer <= 0f && !stepping) surveyT = 0f;
                if (surveyT >= 0f)
                {
                    wantsToStep = false;
                    surveyT += dt;
                    if (surveyT >= SurveyTime)
                    {
                        surveyT = -1f;
                        surveyTimer = SurveyEvery;
                        stuckFrom = transform.position;
                        stuckTimer = 0f;
                    }
                }
                else if (Maze != null)
                {
                    wantsToStep = true;
                    Roam(dt);
                }
                else if (UseNavMesh)
                {
                    wantsToStep = true;
                    NavRoam(dt);
                }
                else
                {
                    wantsToStep = true;
                    wanderTimer -= dt;
                    if (wanderTimer <= 0f || Blocked(Dir(heading), 1.2f))
                    {
                        heading = OpenWay(heading + UnityEngine.Random.Range(-80f, 80f));
                        wanderTimer = UnityEngine.Random.Range(4f, 10f);
                    }
                }
                // Looks for players every 0.2 s unless cooldown is running. During a survey the
                // vision cone follows the turning head (lookYaw + spin) with a 55 degree
                // half-angle, and a sighting leads to Stare instead of Notice.
                if (seeTimer <= 0f)
                {
                    seeTimer = 0.2f;
                    GameNetcodeStuff.PlayerControllerB seen = cooldown <= 0f
                        ? Spot(false, surveyT >= 0f ? lookYaw + spin : (float?)null)
                        : null;
                    if (seen != null)
                    {
                        Become(surveyT >= 0f ? Mind.Stare : Mind.Notice, seen);
                        return;
                    }
                }
                break;
            }
            // Gives up to Pause if the target dies, hides or leaves the area. After StareFor it
            // turns the body toward the target at StareSpin and moves to Notice once within 3
            // degrees, or at 1.6 s at the latest.
            case Mind.Stare:
                wantsToStep = false;
                reachTo = 0f;
                if (prey == null || prey.isPlayerDead || !prey.isPlayerControlled || Hidden(prey) || Gone(prey))
                {
                    Become(Mind.Pause, null);
                    return;
                }
                if (mindTime >= StareFor)
                {
                    heading = YawTo(prey.transform.position);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), StareSpin * dt);
                    if (Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, heading)) < 3f || mindTime >= 1.6f)
                    {
                        Become(Mind.Notice, prey);
                        return;
                    }
                }
                break;
            // Turns toward the target at 300 degrees per second and grins. At 0.55 s it screams
            // once (Become clears screamed) and opens the chest, and at 1.4 s it starts the chase.
            case Mind.Notice:
                wantsToStep = false;
                if (prey != null) heading = YawTo(prey.transform.position);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 300f * dt);
                GrinWanted = 1f;
                if (mindTime > 0.55f && !screamed)
                {
                    screamed = true;
                    ChestWanted = 1f;
                    Voice(0, ulong.MaxValue);
                }
                if (mindTime > 1.4f)
                {
                    Become(Mind.Chase, prey);
                    return;
                }
                break;
            case Mind.Chase:
            {
                // Fast chase pace. A target that is dead or no longer controlled ends in Pause;
                // one that is hidden or outside the area sends the creature to look for someone
                // else.
                Pace(0.14f, 0.015f, 0.032f, 24f, 540f);
                reachTo = 1f;
                if (prey == null || prey.isPlayerDead || !prey.isPlayerControlled)
                {
                    Become(Mind.Pause, prey);
                    return;
                }
                if (Hidden(prey) || Gone(prey))
                {
                    ChaseNext(prey);
                    return;
                }
                // Steers by maze routing when there is a maze. With a navmesh it heads straight
                // for the target when the way is clear and otherwise follows a path replanned at
                // least every 0.4 s. Without either it heads straight, letting OpenWay turn it
                // around walls.
                Vector3 at = prey.transform.position;
                heading = Maze != null ? Hunt(at, dt)
                    : UseNavMesh ? (Clear(at) ? OpenWay(YawTo(at)) : NavTowards(at, dt, 0.4f))
                    : OpenWay(YawTo(at));
                Vector3 to = at - transform.position;
                to.y = 0f;
                // Stops stepping once within 0.9 horizontally, unless the height difference is
                // over 1.5, which means the target is on another floor.
                wantsToStep = to.magnitude > 0.9f || Mathf.Abs(at.y - transform.position.y) > 1.5f;
                // Each peer only tests its own local player for a catch. The base's Caught
                // callback must agree, grabAgainAt must have passed, and the player must be within
                // GrabRange horizontally and 1.5 vertically.
                GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
                if (local != null && Caught != null && !local.isPlayerDead && local.isPlayerControlled && Time.time >= grabAgainAt)
                {
                    Vector3 d = local.transform.position - transform.position;
                    if (Mathf.Abs(d.y) < 1.5f && new Vector2(d.x, d.z).magnitude <= GrabRange && Caught(this, local))
                    {
                        Become(Mind.Kill, local);
                        return;
                    }
                }
                // mindTime counts from the start of the chase, or from the time restored after a
                // stun, so stuns do not renew the chase.
                if (mindTime >= ChaseTime)
                {
                    Become(Mind.Winded, null);
                    return;
                }
                break;
            }
            // While strangling, mindTime is held at 0 and strangledFor counts up to StrangleGiveUp
            // (60 s). Once EatHere ends the strangling, mindTime runs and the kill ends in Pause
            // after 12 s.
            case Mind.Kill:
                wantsToStep = false;
                reachTo = 1f;
                ChestWanted = strangling ? 0f : 1f;
                GrinWanted = 1f;
                if (prey != null) heading = YawTo(prey.transform.position);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 400f * dt);
                if (strangling)
                {
                    mindTime = 0f;
                    strangledFor += dt;
                    if (strangledFor > StrangleGiveUp)
                    {
                        Become(Mind.Pause, null);
                        return;
                    }
                }
                else if (mindTime > 12f)
                {
                    Become(Mind.Pause, null);
                    return;
                }
                break;
            // After being thrown it faces the thrower for ThrowRecover seconds, then chases that
            // player again, or leaves or pauses if leaving is set or the thrower is gone.
            case Mind.Recover:
                wantsToStep = false;
                reachTo = 0f;
                ChestWanted = 0f;
                GrinWanted = 1f;
                if (prey != null) heading = YawTo(prey.transform.position);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 300f * dt);
                if (mindTime >= ThrowRecover)
                {
                    if (leaving || prey == null || prey.isPlayerDead || !prey.isPlayerControlled)
                    {
                        Become(leaving ? Mind.Leave : Mind.Pause, null);
                        return;
                    }
                    Become(Mind.Chase, prey);
                    return;
                }
                break;
            // !(stunLeft > 0) also ends the stun if stunLeft is NaN. After the stun it leaves if
            // asked to. Otherwise it re-chases the same player if still reachable, restoring the
            // chase time it had (chasedBefore) and screaming only if it was not chasing before;
            // failing that, it looks for someone else.
            case Mind.Stunned:
                wantsToStep = false;
                reachTo = 0f;
                ChestWanted = 0f;
                GrinWanted = 0.15f;
                stunLeft -= dt;
                if (!(stunLeft > 0f))
                {
                    if (leaving)
                    {
                        Become(Mind.Leave, null);
                        return;
                    }
                    GameNetcodeStuff.PlayerControllerB who = prey;
                    if (who != null && !who.isPlayerDead && who.isPlayerControlled && !Hidden(who) && !Gone(who))
                    {
                        float chased = chasedBefore;
                        if (chased <= 0f) Voice(0, ulong.MaxValue);
                        Become(Mind.Chase, who);
                        mindTime = chased;
                        ChestWanted = 1f;
                        return;
                    }
                    ChaseNext(who);
                    return;
                }
                break;
            // Walks the waypoint list for entering or leaving. Crouching lengthens every timing by
            // up to 1.8 times, for example 0.3 s steps become 0.54 s at full crouch.
            case Mind.Enter:
            case Mind.Leave:
            {
                ChestWanted = 0f;
                reachTo = 0f;
                GrinWanted = mind == Mind.Enter ? 0.35f : 0f;
                float slow = 1f + crouch * 0.8f;
                Pace(0.3f * slow, 0.3f * slow, 0.6f * slow, 15f, 220f);
                Vector3[] path = mind == Mind.Enter ? EnterPath : LeavePath;
                // Fits the pace so the walk ends at EnterBy. The remaining horizontal path length
                // divided by the time left (at least 0.4 s) gives a speed clamped to 0.4..3. For
                // example, 6 left with 4 s to go gives 1.5; at scale 1 the step length is about
                // 0.745, so a step takes about 0.497 s before Pace's own scaling.
                if (mind == Mind.Enter && EnterBy > 0f && path != null && pathAt < path.Length)
                {
                    float left = 0f;
                    Vector3 from = transform.position;
                    for (int i = pathAt; i < path.Length; i++)
                    {
                        Vector3 leg = path[i] - from;
                        leg.y = 0f;
                        left += leg.magnitude;
                        from = path[i];
                    }
                    float speed = Mathf.Clamp(left / Mathf.Max(0.4f, EnterBy - Time.time), 0.4f, 3f);
                    float time = StepLength / speed / Scale;
                    Pace(time * 0.45f, time * 0.45f, time * 0.65f, 15f, 220f);
                }
                // At the end of the path, Leave reports through OnLeft and destroys the object,
                // and Enter hands over to Wander.
                if (path == null || pathAt >= path.Length)
                {
                    if (mind == Mind.Leave)
                    {
                        OnLeft?.Invoke();
                        UnityEngine.Object.Destroy(gameObject);
                        return;
                    }
                    Become(Mind.Wander, null);
                    return;
                }
                Vector3 next = path[pathAt];
                Vector3 to = next - transform.position;
                to.y = 0f;
                // A waypoint counts as reached within 0.45 horizontally. The frame returns early,
                // so the heading is picked toward the next waypoint on the following frame.
                if (to.magnitude < 0.45f)
                {
                    pathAt++;
                    return;
                }
                // Only the first leave waypoint is reached by navmesh pathing. Later waypoints are
                // walked straight, since ThroughTheDoor then turns off the navmesh checks.
                heading = mind == Mind.Leave && pathAt == 0 && UseNavMesh ? NavTowards(next, dt, 0.8f) : YawTo(next);
                wantsToStep = true;
                // Safety limit: after 25 s of leaving the creature is removed even if it has not
                // finished the path.
                if (mind == Mind.Leave && mindTime > 25f)
                {
                    OnLeft?.Invoke();
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                break;
            }
            // Waits out the slump and the jolt (WindedFor + JoltFor). It then looks all around: a
            // visible player restarts the chase with a scream, and otherwise it wanders off facing
            // the other way with a fresh route and 1.5 s of blindness.
            case Mind.Winded:
                wantsToStep = false;
                reachTo = 0f;
                ChestWanted = 0f;
                GrinWanted = 0f;
                if (leaving)
                {
                    Become(Mind.Leave, null);
                    return;
                }
                if (mindTime >= WindedFor + JoltFor)
                {
                    GameNetcodeStuff.PlayerControllerB seen = Spot(true);
                    if (seen != null)
                    {
                        Voice(0, ulong.MaxValue);
                        Become(Mind.Chase, seen);
                        ChestWanted = 1f;
                        return;
                    }
                    Become(Mind.Wander, null);
                    cooldown = 1.5f;
                    heading = OpenWay(heading + 180f);
                    ForgetRoute();
                    return;
                }
                break;
            // The chest closes after 1 s and the grin after 2 s. At PauseTime it turns around and
            // wanders, with 1.5 s before it can spot anyone again.
            case Mind.Pause:
                wantsToStep = false;
                reachTo = 0f;
                if (mindTime > 1f) ChestWanted = 0f;
                if (mindTime > 2f) GrinWanted = 0f;
                if (leaving)
                {
                    Become(Mind.Leave, null);
                    return;
                }
                if (mindTime >= PauseTime)
                {
                    Become(Mind.Wander, null);
                    cooldown = 1.5f;
                    heading = OpenWay(heading + 180f);
                    ForgetRoute();
                }
                break;
        }
    }

    public override GameNetcodeStuff.PlayerControllerB Prey { get { return prey; } }

    /// <summary>
    /// Snapshot for mirroring peers. The target is sent as a PatchworkNet index, and the pace
    /// values are sent already scaled, so peers use them as they are.
    /// </summary>
    protected override PatchworkState Capture()
    {
        return new PatchworkState
        {
            Pos = transform.position,
            Yaw = transform.eulerAngles.y,
            Heading = heading,
            Mind = (byte)mind,
            Prey = PatchworkNet.Index(prey),
            MindTime = mindTime,
            SurveyT = surveyT,
            WantsToStep = wantsToStep,
            StunShot = stunShot,
            Leaving = leaving,
            Chest = ChestWanted,
            Grin = GrinWanted,
            Reach = reachTo,
            StepTime = stepTime,
            HoldMin = holdMin,
            HoldMax = holdMax,
            Stride = stride,
            TurnRate = turnRate,
        };
    }

    /// <summary>
    /// On non-leading peers the local timers keep running between snapshots. When a fresh snapshot
    /// has arrived, it is adopted once and fresh is cleared.
    /// </summary>
    protected override void Mirror(float dt)
    {
        mindTime += dt;
        if (surveyT >= 0f) surveyT += dt;
        GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
        if (fresh)
        {
            fresh = false;
            PatchworkState s = Latest;
            Mind next = (Mind)s.Mind;
            GameNetcodeStuff.PlayerControllerB who = PatchworkNet.Player(s.Prey);
            // If this peer believes it holds the local player (held in PocketDimension, or still
            // inside the catch claim window), the snapshot may only replace mind, prey and
            // mindTime when it also says Kill on the local player. The other fields are always
            // copied.
            bool holdingMe = mind == Mind.Kill && prey != null && prey == local
                && (PocketDimension.HeldHereBy == this || Time.time < catchPendingUntil);
            if (!holdingMe || (next == Mind.Kill && who == local))
            {
                if (next != mind) Become(next, who);
                else prey = who;
                mindTime = s.MindTime;
            }
            heading = s.Heading;
            wantsToStep = s.WantsToStep;
            stunShot = s.StunShot;
            leaving = s.Leaving;
            ChestWanted = s.Chest;
            GrinWanted = s.Grin;
            reachTo = s.Reach;
            stepTime = s.StepTime;
            holdMin = s.HoldMin;
            holdMax = s.HoldMax;
            stride = s.Stride;
            turnRate = s.TurnRate;
            surveyT = s.SurveyT;
            // Cuts the pending hold to the new maximum so a faster pace from the leader takes
            // effect without waiting out an old long hold.
            if (hold > holdMax) hold = holdMax;
        }
        // In states that face the target, the peer turns toward it locally every frame instead of
        // waiting for snapshots. Correct is then told false, since the body's rotation is being
        // set here.
        bool facing = prey != null
            && (mind == Mind.Notice || mind == Mind.Kill || mind == Mind.Recover || (mind == Mind.Stare && mindTime >= StareFor));
        if (facing)
        {
            heading = YawTo(prey.transform.position);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f),
                (mind == Mind.Stare ? StareSpin : 400f) * dt);
        }
        Correct(dt, !facing);
        // A mirroring peer may claim its own local player with a radius 0.3 × Bigness wider than
        // the leader's. It switches to Kill at once, opens a 1.5 s claim window and asks the
        // network to confirm.
        if (mind == Mind.Chase && local != null && Caught != null && !local.isPlayerDead && local.isPlayerControlled
            && Time.time >= grabAgainAt && Time.time >= catchPendingUntil)
        {
            Vector3 d = local.transform.position - transform.position;
            if (Mathf.Abs(d.y) < 1.5f && new Vector2(d.x, d.z).magnitude <= GrabRange + 0.3f * Bigness && Caught(this, local))
            {
                Become(Mind.Kill, local);
                catchPendingUntil = Time.time + 1.5f;
                PatchworkNet.Ask(this, PatchworkNet.Asks.Caught, local, 0f, default(Vector3));
            }
        }
    }

    /// <summary>
    /// A repeat report for the player already held does nothing. If it is busy killing someone
    /// else, or is entering or leaving, the reported player is freed; otherwise it starts killing
    /// them.
    /// </summary>
    protected override void CaughtThere(GameNetcodeStuff.PlayerControllerB who, ulong sender)
    {
        if (mind == Mind.Kill && prey == who) return;
        if (mind == Mind.Kill || mind == Mind.Enter || mind == Mind.Leave)
        {
            PatchworkNet.Free(this, who, null, 0f);
            return;
        }
        Become(Mind.Kill, who);
    }

    public override bool Strangles { get { return true; } }

    /// <summary>
    /// The holding instance reports ChokingHere. Otherwise the leader reports its own strangling
    /// flag, and mirrors assume strangling only during the first 0.45 s of Kill.
    /// </summary>
    internal bool Strangling
    {
        get
        {
            return mind == Mind.Kill
                && (PocketDimension.HeldHereBy == this
                    ? ChokingHere
                    : (Leads ? strangling : mindTime < 0.45f));
        }
    }

    /// <summary>
    /// Ends the strangling and sets mindTime to the given time, at least 0.5, so the 12 s kill
    /// limit and the maw window continue from there. It also plays the maw voice.
    /// </summary>
    protected override void EatHere(float at)
    {
        if (mind != Mind.Kill || !strangling) return;
        strangling = false;
        mindTime = Mathf.Max(at, 0.5f);
        Voice(1, ulong.MaxValue);
    }

    /// <summary>
    /// glee aims at (100 − health) / 95 clamped to 0..1. At health 52 that is about 0.505, and at 5
    /// or less it is 1. Both loops follow Strangling, so they start and fade together.
    /// </summary>
    private void Choke(float dt)
    {
        bool choking = Strangling && prey != null;
        strangleW = Mathf.MoveTowards(strangleW, choking ? 1f : 0f, dt * 3f);
        glee = Mathf.MoveTowards(glee, choking ? Mathf.Clamp01((100f - prey.health) / 95f) : 0f, dt * 0.5f);
        Loop(strangleSource, Strangling, Strangle, dt);
        Loop(panting, Strangling, StrangleBreath, dt);
    }

    /// <summary>
    /// When on, the volume is set to full and a clip is fetched only if nothing is playing, so a
    /// running loop keeps its clip. When off, the volume fades at 3 per second and the source stops
    /// at zero.
    /// </summary>
    private static void Loop(AudioSource source, bool on, Func<AudioClip> sound, float dt)
    {
        if (source == null) return;
        if (on)
        {
            source.volume = 1f;
            if (source.isPlaying) return;
            AudioClip c = sound == null ? null : sound();
            if (c == null) return;
            source.clip = c;
            source.Play();
        }
        else if (source.isPlaying)
        {
            source.volume = Mathf.MoveTowards(source.volume, 0f, dt * 3f);
            if (source.volume <= 0f) source.Stop();
        }
    }
    /// <summary>
    /// Kind 1 prefers the maw clip at full volume and falls back to the scream, which plays at
    /// ScreamVolume.
    /// </summary>
    protected override void PlayVoice(int kind)
    {
        AudioClip maw = kind == 1 ? Maw?.Invoke() : null;
        AudioClip c = maw ?? Scream?.Invoke();
        if (c != null && screamSource != null) screamSource.PlayOneShot(c, maw != null ? 1f : ScreamVolume);
    }
    /// <summary>
    /// Harmony field accessor that reads DoorLock's isDoorOpened field directly.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<DoorLock, bool> DoorOpened =
        HarmonyLib.AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
    /// <summary>
    /// Searches the scene on first use, and again at most every 5 s only while the result is empty.
    /// A non-empty list is kept, so callers skip entries that have since become null.
    /// </summary>
    private DoorLock[] Doors()
    {
        if (doors == null || (doors.Length == 0 && Time.time >= doorsAgain))
        {
            doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            doorsAgain = Time.time + 5f;
        }
        return doors;
    }

    /// <summary>
    /// An active bash advances bashT. It ends early if the door is gone or was opened before the
    /// hit, slams at BashHit (0.62 s) and finishes at BashFor (1 s). Otherwise it looks for a door
    /// ahead every 0.1 s.
    /// </summary>
    private void Bash(float dt)
    {
        if (bashT >= 0f)
        {
            bashT += dt;
            if (bashing == null || (!bashed && DoorOpened(bashing)))
            {
                bashT = -1f;
                bashing = null;
                return;
            }
            if (!bashed && bashT >= BashHit)
            {
                bashed = true;
                Slam(bashing);
            }
            if (bashT >= BashFor)
            {
                bashT = -1f;
                bashing = null;
            }
            return;
        }
        bashLook -= dt;
        if (bashLook > 0f) return;
        bashLook = 0.1f;
        // Doors are only bashed while the creature is walking somewhere, never while it stands,
        // turns to notice, kills, is stunned, winded or staring.
        if (!wantsToStep || mind == Mind.Notice || mind == Mind.Kill || mind == Mind.Stunned
            || mind == Mind.Winded || mind == Mind.Stare) return;
        Vector3 ahead = Dir(transform.eulerAngles.y);
        // Probes a point DuckNear × Bigness ahead. A closed, unlocked door counts if it lies
        // within 1.1 horizontally and 2.5 vertically of that point and roughly in front, where a
        // dot product of at least 0.3 means within about 72.5 degrees.
        Vector3 at = transform.position + ahead * (DuckNear * Bigness);
        foreach (DoorLock door in Doors())
        {
            if (door == null || door.isLocked || DoorOpened(door)) continue;
            Vector3 d = door.transform.position - at;
            if (Mathf.Abs(d.y) > 2.5f || new Vector2(d.x, d.z).magnitude > 1.1f) continue;
            Vector3 to = door.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f && Vector3.Dot(to.normalized, ahead) < 0.3f) continue;
            bashing = door;
            bashT = 0f;
            bashed = false;
            return;
        }
    }

    /// <summary>
    /// True when a closed, unlocked door lies within 1.5 of the point (squared distance 2.25).
    /// Blocked uses this so that such doors do not count as walls.
    /// </summary>
    private bool Bashable(Vector3 at)
    {
        foreach (DoorLock door in Doors())
        {
            if (door != null && !door.isLocked && !DoorOpened(door)
                && (door.transform.position - at).sqrMagnitude < 2.25f) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the leader actually opens the door, through its trigger animation and the enemy server
    /// call; failures are logged. Every peer plays the slam from a temporary object at the door and
    /// shakes the local camera, strongly within 4 and lightly within 10.
    /// </summary>
    private void Slam(DoorLock door)
    {
        if (Leads) try
        {
            AnimatedObjectTrigger a = door.GetComponent<AnimatedObjectTrigger>();
            if (a != null) a.TriggerAnimationNonPlayer(false, true, false);
            door.OpenDoorAsEnemyServerRpc();
        }
        catch (Exception ex) { Plugin.Log.LogDebug("Patchwork-facility couldn't open a door: " + ex.Message); }

        GameObject go = new GameObject("PatchworkDoorSlam");
        go.transform.position = door.transform.position;
        AudioSource s = go.AddComponent<AudioSource>();
        s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 3f; s.maxDistance = 30f;
        s.dopplerLevel = 0f;
        if (Mixer != null) s.outputAudioMixerGroup = Mixer;
        AudioClip clip = SlamClip();
        s.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
        s.PlayOneShot(clip, 1f);
        // The temporary object outlives the clip by 0.2 s so the one-shot is not cut off.
        UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
        if (local != null && !local.isPlayerDead && HUDManager.Instance != null)
        {
            float d = Vector3.Distance(local.transform.position, door.transform.position);
            if (d < 4f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (d < 10f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }
    }

    /// <summary>
    /// Builds the slam sound once and caches it in a static field. The fixed random seed makes the
    /// waveform the same each time.
    /// </summary>
    private static AudioClip SlamClip()
    {
        if (slamClip != null) return slamClip;
        // 30870 samples at 44100 Hz is 0.7 s of mono audio.
        const int N = 30870; // 0.7s
        float[] s = new float[N];
        System.Random r = new System.Random(5);
        float phase = 0f, lp = 0f, hl = 0f;
        for (int i = 0; i < N; i++)
        {
            float t = i / 44100f;
            // The thump is a sine whose pitch falls from 128 Hz toward 48 Hz with a 35 ms time
            // constant, fading over 0.13 s.
            phase += 2f * Mathf.PI * (48f + 80f * Mathf.Exp(-t / 0.035f)) / 44100f;
            float thump = Mathf.Sin(phase) * Mathf.Exp(-t / 0.13f);
            float w = (float)r.NextDouble() * 2f - 1f;
            // Two one-pole smoothings of the same noise: a lightly smoothed click fading over 20
            // ms, and a more heavily smoothed rumble that starts at 70 ms, decays over 90 ms and
            // wobbles at 23 Hz.
            lp = lp * 0.55f + w * 0.45f;
            float click = lp * Mathf.Exp(-t / 0.02f);
            hl = hl * 0.8f + w * 0.2f;
            float rumble = hl * Mathf.Exp(-Mathf.Max(0f, t - 0.07f) / 0.09f) * (t > 0.07f ? 0.6f : 0f)
                * (0.6f + 0.4f * Mathf.Sin(t * 2f * Mathf.PI * 23f));
            // The mix is clamped to −1..1 and faded linearly over the last 2205 samples (50 ms) to
            // avoid a click at the end.
            s[i] = Mathf.Clamp(thump * 0.95f + click * ScreamVolume + rumble, -1f, 1f)
                * Mathf.Min(1f, (N - i) / 2205f);
        }
        slamClip = AudioClip.Create("BagPatchworkDoorSlam", N, 1, 44100, false);
        slamClip.SetData(s, 0);
        return slamClip;
    }

    /// <summary>
    /// DuckLook and DuckNear are probe distances ahead, scaled by Bigness. DuckPause is how long
    /// Wander stops before a sudden low ceiling, and DuckSlow is the pace factor at full crouch
    /// outside a chase. DoorSqueeze is the seconds of DuckSlowChasing pace when a chase enters a
    /// low spot, and DuckedTop is the crouched height.
    /// </summary>
    internal const float Big = 1.2f;
    private const float DuckLook = 2f;
    private const float DuckNear = 0.9f;
    private const float DuckPause = 1.1f;
    private const float DuckSlow = 0.45f;
    private const float DoorSqueeze = 0.25f;
    private const float DuckSlowChasing = 0.5f;
    private const float DuckedTop = 1.9f;
    private float duckLookTimer, duckTarget, duckPause;
    private float clearFor, squeeze;
    private bool squeezed;

    /// <summary>
    /// Every 0.1 s it probes the ceiling here, just ahead and further ahead, and takes the largest
    /// need. The target rises at once but falls only after 0.2 s of clearance while chasing, or 0.6
    /// s otherwise. The crouch then moves toward the target faster in a chase.
    /// </summary>
    private void Duck(float dt)
    {
        bool chasing = mind == Mind.Chase;
        duckLookTimer -= dt;
        if (duckLookTimer <= 0f)
        {
            duckLookTimer = 0.1f;
            Vector3 ahead = Dir(transform.eulerAngles.y);
            Vector3 at = transform.position;
            float here = DuckNeed(at);
            float near = DuckNeed(at + ahead * (DuckNear * Bigness));
            float far = DuckNeed(at + ahead * (DuckLook * Bigness));
            float need = Mathf.Max(here, Mathf.Max(near, far));
            // The squeeze slowdown fires once when a chase enters a low spot here or just ahead,
            // and re-arms only when both near probes are clear again.
            if (Mathf.Max(here, near) < 0.01f) squeezed = false;
            else if (chasing && !squeezed)
            {
                squeezed = true;
                squeeze = DoorSqueeze;
            }
            // While wandering, a need more than 0.4 above both the current crouch and the target
            // makes it stop for DuckPause seconds to crouch before walking under.
            if (!chasing && mind == Mind.Wander && wantsToStep && duckPause <= 0f
                && need > crouch + 0.4f && need > duckTarget + 0.4f) duckPause = DuckPause;
            if (need >= duckTarget)
            {
                duckTarget = need;
                clearFor = 0f;
            }
            else if ((clearFor += 0.1f) >= (chasing ? 0.2f : 0.6f)) duckTarget = need;
        }
        if (squeeze > 0f) squeeze -= dt;
        if (chasing) duckPause = 0f;
        else if (duckPause > 0f) duckPause -= dt;
        float rate = duckTarget > crouch ? (chasing ? 6f : 1.2f) : (chasing ? 3f : 1.1f);
        crouch = Mathf.MoveTowards(crouch, duckTarget, dt * rate);
    }

    /// <summary>
    /// Casts upward from 0.5 above the floor to the creature's scaled height; no hit means no
    /// crouch. For example, at Bigness 1 with the ceiling 2.5 above the floor, the hit is at 2.0,
    /// room is 2.4 and need = (3.6 − 2.4) / 1.7 ≈ 0.71. A ceiling at 2.0 gives room 1.9 and need 1.
    /// </summary>
    private float DuckNeed(Vector3 at)
    {
        if (FloorAt(at, out Vector3 floor)) at.y = floor.y;
        float top = Tall * Bigness;
        if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, out RaycastHit hit, top - 0.5f, WallMask, QueryTriggerInteraction.Ignore))
            return 0f;
        float room = hit.distance + 0.5f - 0.1f;
        return Mathf.Clamp01((top - room) / ((Tall - DuckedTop) * Bigness));
    }

    /// <summary>
    /// Outside a chase, speed falls from 1 to 0.45 with the eased crouch. In a chase, crouching
    /// costs speed only during the squeeze window.
    /// </summary>
    private float DuckPace()
    {
        if (mind != Mind.Chase) return Mathf.Lerp(1f, DuckSlow, Ease(crouch));
        return squeeze > 0f ? DuckSlowChasing : 1f;
    }

    /// <summary>
    /// Works only on the local, living player, every 0.2 s and within FarOff of the chest joint,
    /// which must exist as Spine2. A failing line-of-sight call skips the check. A sighting after
    /// more than 6 s unseen makes fear jump; otherwise fear rises gradually.
    /// </summary>
    private void Fear(float dt)
    {
        GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
        if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;
        sightTimer -= dt;
        unseenFor += dt;
        if (sightTimer > 0f) return;
        sightTimer = 0.2f;
        Vector3 chest = Joints["Spine2"].position;
        if (Vector3.Distance(local.transform.position, chest) > FarOff) return;
        bool sees;
        try
        {
            sees = local.HasLineOfSightToPosition(chest, 45f, 25, -1f, -1);
        }
        catch
        {
            return;
        }
        if (!sees) return;
        if (unseenFor > 6f) local.JumpToFearLevel(ScreamVolume, true);
        else local.IncreaseFearLevelOverTime(0.4f, 1f);
        unseenFor = 0f;
    }

    private const float StunHit = 1.5f;
    private const float StunShot = 3f;
    private float stunLeft;
    private float chasedBefore;
    private float stunPose;
    private bool stunShot;

    /// <summary>
    /// During a kill of another player, the network frees that player when networked and the
    /// stunner is not the victim. When holding the local player (or no one), a stun from anyone
    /// else asks PocketDimension to rescue, with a callback that calls StunFor with the same
    /// arguments. Enter and Leave ignore stuns, and a running stun is only extended.
    /// </summary>
    protected override void StunForHere(GameNetcodeStuff.PlayerControllerB by, float seconds)
    {
        if (Dying || !Stalks) return;
        if (mind == Mind.Kill)
        {
            if (prey != null && prey != WheelController.LocalPlayer)
            {
                if (Networked && by != prey) PatchworkNet.Free(this, prey, by, seconds);
            }
            else if (by == null || by != WheelController.LocalPlayer)
            {
                PocketDimension.Instance?.RescueFrom(this, () => StunFor(by, seconds));
            }
            return;
        }
        if (mind == Mind.Enter || mind == Mind.Leave) return;
        if (mind == Mind.Stunned)
        {
            stunLeft = Mathf.Max(stunLeft, seconds);
            if (by != null) prey = by;
            return;
        }
        // Remembers how far into a chase it was so the chase can resume from that time, and not
        // start over, after the stun.
        chasedBefore = mind == Mind.Chase ? mindTime : 0f;
        Become(Mind.Stunned, by != null ? by : prey);
        stunLeft = seconds;
        stunShot = false;
    }

    /// <summary>
    /// Shot hits stun for 3 s and other hits for 1.5 s. stunShot chooses the chest-holding pose
    /// over the face-holding pose in Pose, and once set during a stun it stays set.
    /// </summary>
    protected override void StruckHere(GameNetcodeStuff.PlayerControllerB by, bool shot)
    {
        if (Dying) return;
        if (shot && Time.frameCount == shotFrame) return;
        if (shot) shotFrame = Time.frameCount;
        if (!Stalks || mind == Mind.Kill || mind == Mind.Enter || mind == Mind.Leave) return;
        float seconds = shot ? StunShot : StunHit;
        if (mind == Mind.Stunned)
        {
            stunLeft = Mathf.Max(stunLeft, seconds);
            stunShot |= shot;
            if (by != null) prey = by;
            return;
        }
        chasedBefore = mind == Mind.Chase ? mindTime : 0f;
        Become(Mind.Stunned, by != null ? by : prey);
        stunLeft = seconds;
        stunShot = shot;
    }

    /// <summary>
    /// Being provoked while idle, paused or winded makes it notice the provoker. During a chase it
    /// switches target to the provoker, and other states ignore it.
    /// </summary>
    protected override void ProvokedHere(GameNetcodeStuff.PlayerControllerB by)
    {
        if (Dying || !Stalks || by == null || by.isPlayerDead) return;
        if (mind == Mind.Wander || mind == Mind.Pause || mind == Mind.Winded)
        {
            Become(Mind.Notice, by);
            return;
        }
        if (mind == Mind.Chase) prey = by;
    }

    /// <summary>
    /// Waypoints walked by Enter and Leave. pathAt is reset to 0 by Become whenever either state
    /// starts.
    /// </summary>
    public Vector3[] EnterPath;
    public Vector3[] LeavePath;

    public Vector3? DoorAt;

    /// <summary>
    /// OnLeft is called just before the object destroys itself at the end of Leave or on the 25 s
    /// limit. Once GoBack sets leaving, Pause, Winded, Stunned, Recover and the end of a kill all
    /// send the creature to Leave.
    /// </summary>
    public Action OnLeft;
    private int pathAt;
    private bool leaving;

    /// <summary>
    /// Enter takes over at once from any state, with no target.
    /// </summary>
    public void ComeIn(Vector3[] path)
    {
        EnterPath = path;
        Become(Mind.Enter, null);
    }

    /// <summary>
    /// While killing, the switch to Leave waits for LetGoHere or for the states that follow the
    /// kill to see leaving.
    /// </summary>
    public void GoBack(Vector3[] path)
    {
        LeavePath = path;
        leaving = true;
        if (mind != Mind.Kill) Become(Mind.Leave, null);
    }

    /// <summary>
    /// True while entering or past the first leave waypoint. Clear and Blocked then skip their
    /// navmesh tests and Step moves without checking walls, so the creature can pass through a
    /// doorway that may lie off the navmesh.
    /// </summary>
    private bool ThroughTheDoor
    {
        get { return mind == Mind.Enter || (mind == Mind.Leave && pathAt >= 1); }
    }

    /// <summary>
    /// True in every state that is reacting to or handling a player, as opposed to wandering,
    /// pausing, entering or leaving.
    /// </summary>
    public bool Engaged
    {
        get
        {
            return mind == Mind.Notice || mind == Mind.Stare || mind == Mind.Chase || mind == Mind.Stunned
                || mind == Mind.Kill || mind == Mind.Winded || mind == Mind.Recover;
        }
    }

    // --- Walking ---
    public bool UseNavMesh;
    /// <summary>
    /// RoamSpot optionally supplies wander goals for navmesh roaming; without it, goals are picked
    /// 6 ahead within ±90 degrees.
    /// </summary>
    public Func<Vector3> RoamSpot;
    /// <summary>
    /// Navmesh route state: the last planned corners, the index of the corner being steered toward,
    /// the replan countdown and the goal the plan was made for.
    /// </summary>
    private NavMeshPath navPath;
    private Vector3[] corners;
    private int cornerAt;
    private float navTimer;
    private float navRoamTimer;
    private Vector3 navGoal;
    private Vector3 roamGoal;
    private bool roaming;
    /// <summary>
    /// A goal that moves more than 1 forces an early replan, but only once at least this many
    /// seconds have passed since the last plan.
    /// </summary>
    private const float MinReplan = 0.25f;

    /// <summary>
    /// Returns a heading toward the goal. It replans when the timer runs out or the goal has moved,
    /// after snapping both ends to the navmesh within 2.5. A failed plan leaves corners null, and
    /// the creature then heads straight for the goal.
    /// </summary>
    private float NavTowards(Vector3 goal, float dt, float every)
    {
        navTimer -= dt;
        if (navTimer <= 0f || ((goal - navGoal).sqrMagnitude > 1f && navTimer <= every - MinReplan))
        {
            navTimer = every;
            navGoal = goal;
            if (navPath == null) navPath = new NavMeshPath();
            corners = null;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit from, 2.5f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(goal, out NavMeshHit to, 2.5f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, navPath)
                && navPath.status != NavMeshPathStatus.PathInvalid)
            {
                corners = navPath.corners;
                cornerAt = 1;
            }
        }
        if (corners == null || corners.Length < 2) return OpenWay(YawTo(goal));
        // Skips corners that are within 0.6 or whose following corner is already in clear view.
        // The last corner is never skipped, so it stays the final aim.
        while (cornerAt < corners.Length - 1)
        {
            Vector3 d = corners[cornerAt] - transform.position;
            d.y = 0f;
            if (d.magnitude > 0.6f && !Clear(corners[Mathf.Min(cornerAt + 1, corners.Length - 1)])) break;
            cornerAt++;
        }
        return OpenWay(YawTo(corners[Mathf.Min(cornerAt, corners.Length - 1)]));
    }

    /// <summary>
    /// Picks one eligible player uniformly in a single pass: the k-th eligible player replaces the
    /// pick with chance 1/k. With three players, the first survives with chance 1/2 × 2/3 = 1/3.
    /// </summary>
    private GameNetcodeStuff.PlayerControllerB Someone()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        GameNetcodeStuff.PlayerControllerB pick = null;
        int seen = 0;
        foreach (GameNetcodeStuff.PlayerControllerB p in round.allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && InHereAt(p.transform.position) && !Hidden(p)
                && UnityEngine.Random.Range(0, ++seen) == 0) pick = p;
        }
        return pick;
    }

    /// <summary>
    /// Picks a new goal when none is set, within 1.2 of the old one, after the 6 to 10 s timer, or
    /// when stuck. Stuck is checked last, so its timer only advances on frames where nothing else
    /// triggered.
    /// </summary>
    private void NavRoam(float dt)
    {
        navRoamTimer -= dt;
        Vector3 left = roamGoal - transform.position;
        left.y = 0f;
        if (!roaming || left.magnitude < 1.2f || navRoamTimer <= 0f || Stuck(dt))
        {
            roaming = true;
            navRoamTimer = UnityEngine.Random.Range(6f, 10f);
            // With chance RoamDrawn it drifts toward a player, choosing a point within 4 of them;
            // otherwise it uses RoamSpot or a point ahead. The goal is snapped to the navmesh
            // within 4, and navTimer = 0 forces NavTowards to replan at once.
            GameNetcodeStuff.PlayerControllerB near = UnityEngine.Random.value < RoamDrawn
                ? (OnlyLocal ? WheelController.LocalPlayer : Someone())
                : null;
            if (near != null && !near.isPlayerDead && InHereAt(near.transform.position) && !Hidden(near))
                roamGoal = near.transform.position + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
            else
                roamGoal = RoamSpot != null ? RoamSpot() : transform.position + Dir(heading + UnityEngine.Random.Range(-90f, 90f)) * 6f;
            if (NavMesh.SamplePosition(roamGoal, out NavMeshHit hit, 4f, NavMesh.AllAreas)) roamGoal = hit.position;
            navTimer = 0f;
        }
        heading = NavTowards(roamGoal, dt, 1f);
    }

    /// <summary>
    /// The InHere callback takes priority. Without it, the maze bounds decide, and with neither
    /// every point counts as inside.
    /// </summary>
    private bool InHereAt(Vector3 p)
    {
        if (InHere == null) return Maze == null || Maze.Contains(p);
        return InHere(p);
    }

    /// <summary>
    /// Looks all around for a different player who is visible and inside the area. If there is
    /// none, it pauses with no target.
    /// </summary>
    private void ChaseNext(GameNetcodeStuff.PlayerControllerB lost)
    {
        GameNetcodeStuff.PlayerControllerB next = Spot(true);
        if (next != null && next != lost && !Hidden(next) && !Gone(next))
        {
            Voice(0, ulong.MaxValue);
            Become(Mind.Chase, next);
            ChestWanted = 1f;
            return;
        }
        Become(Mind.Pause, null);
    }

    /// <summary>
    /// Every state change goes through here. Winded starts the breathing loop once on entry, Enter
    /// and Leave restart their path, and roaming is cleared so NavRoam picks a new goal. The
    /// state's clock, target and survey are all reset.
    /// </summary>
    private void Become(Mind next, GameNetcodeStuff.PlayerControllerB who)
    {
        if (next == Mind.Winded && mind != Mind.Winded)
        {
            AudioClip c = Breathing?.Invoke();
            if (c != null && breathSource != null)
            {
                breathSource.clip = c;
                breathSource.volume = 1f;
                breathSource.Play();
            }
        }
        if (next == Mind.Enter || next == Mind.Leave) pathAt = 0;
        roaming = false;
        GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
        // The local player's fear jumps only when they are the new target: 0.6 for Stare, 0.85 for
        // Notice and 1 for Chase.
        if (local != null && who == local && (next == Mind.Notice || next == Mind.Chase || next == Mind.Stare) && !local.isPlayerDead)
            local.JumpToFearLevel(next == Mind.Stare ? 0.6f : next == Mind.Chase ? 1f : 0.85f, true);
        if (next == Mind.Kill)
        {
            // Strangles is always true for this body, so every Kill begins by strangling.
            strangling = Strangles;
            strangledFor = 0f;
        }
        mind = next;
        mindTime = 0f;
        prey = who;
        if (next == Mind.Notice)
        {
            screamed = false;
            eyeSpin = 0f;
        }
        surveyT = -1f;
        surveyTimer = SurveyEvery;
    }

    /// <summary>
    /// Scales the timings by Scale / Quicker. At scale 1 the wander step time 0.21 becomes about
    /// 0.183 s. The pending hold is cut to max as passed in (before scaling), so a faster pace is
    /// not delayed by a long hold.
    /// </summary>
    private void Pace(float time, float min, float max, float angle, float turn)
    {
        float scale = Scale / Quicker;
        stepTime = time * scale;
        holdMin = min * scale;
        holdMax = max * scale;
        stride = angle;
        turnRate = turn;
        if (hold > max) hold = max;
    }

    /// <summary>
    /// Returns the nearest visible player, or null. It measures from the head to the player's
    /// camera (or 1.5 above their feet), within SeeRange × Noticeable. Outside 3, a player must lie
    /// within 75 degrees of facing, or 55 when a look yaw is given, unless allRound is set. Hidden
    /// players and players behind WallMask geometry are skipped.
    /// </summary>
    private GameNetcodeStuff.PlayerControllerB Spot(bool allRound = false, float? lookingYaw = null)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        GameNetcodeStuff.PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        Vector3 eye = Head.position;
        Vector3 facing = transform.forward;
        facing.y = 0f;
        if (lookingYaw.HasValue) facing = Dir(transform.eulerAngles.y + lookingYaw.Value);
        foreach (GameNetcodeStuff.PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
            if (OnlyLocal && p != WheelController.LocalPlayer) continue;
            Vector3 at = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.5f;
            float d = Vector3.Distance(eye, at);
            if (d >= SeeRange * PatchworkBody.Noticeable(p) || d >= bestDistance) continue;
            Vector3 to = at - eye;
            to.y = 0f;
            if (!allRound && d > 3f && Vector3.Angle(facing, to) > (lookingYaw.HasValue ? 55f : 75f)) continue;
            if (!Hidden(p) && !Physics.Linecast(eye, at, WallMask, QueryTriggerInteraction.Ignore))
            {
                best = p;
                bestDistance = d;
            }
        }
        return best;
    }

    // --- Walking the maze ---
    public Func<Vector3, bool> InHere;
    public Func<GameNetcodeStuff.PlayerControllerB, bool> IsHidden;
    /// <summary>
    /// With OnlyLocal, only the local player can be seen or roamed toward. Quicker divides every
    /// pace timing, so all steps run 1.15 times faster. crouch runs from 0 to 1.
    /// </summary>
    public bool OnlyLocal;
    private const float Quicker = 1.15f;
    private float crouch;

    /// <summary>
    /// Maze routing state. routeTiles lists the tiles of the path and route holds one waypoint per
    /// tile-to-tile gap plus the final point, so the two lists have the same length. searched marks
    /// tiles already visited while roaming.
    /// </summary>
    private int routeAt;
    private Vector2Int goal;
    private bool[,] searched;
    private float routeTimer;
    private float pullTimer;
    private float stuckTimer;
    private Vector3 stuckFrom;
    /// <summary>
    /// FarOff is the distance beyond which Wander hurries and Fear stops checking. GoneAfter is how
    /// long a maze can be empty of players before the creature removes itself.
    /// </summary>
    private const float FarOff = 25f;
    private float farTimer;
    private bool farFromEveryone;
    private float emptyFor;
    private const float GoneAfter = 10f;
    private readonly List<Vector2Int> routeTiles = new List<Vector2Int>();
    private readonly List<Vector3> route = new List<Vector3>();

    private void ForgetRoute()
    {
        routeTiles.Clear();
        route.Clear();
        routeAt = 0;
    }

    /// <summary>
    /// Marks the current tile as searched. It picks a new goal when there is no route, the goal
    /// tile is reached, the creature has strayed off the route or it is stuck.
    /// </summary>
    private void Roam(float dt)
    {
        Vector2Int here = Maze.TileOf(transform.position);
        if (searched == null) searched = new bool[Maze.Size, Maze.Size];
        searched[here.x, here.y] = true;
        bool strayed = routeTiles.Count > 0 && !routeTiles.Contains(here);
        if (routeTiles.Count == 0 || here == goal || strayed || Stuck(dt)) SearchFrom(here);
        heading = Follow();
    }

    /// <summary>
    /// Candidates are unsearched tiles at least 2 steps away; negative step counts, which Scent
    /// treats as unreachable, also fail that test. If there are none, the search record is cleared
    /// and it tries once more. If there are still none, it drops the route and turns around.
    /// </summary>
    private void SearchFrom(Vector2Int here)
    {
        int[,] steps = Maze.Distances(here);
        List<(int, Vector2Int)> unsearched = new List<(int, Vector2Int)>();
        for (int pass = 0; pass < 2 && unsearched.Count == 0; pass++)
        {
            for (int x = 0; x < Maze.Size; x++)
                for (int y = 0; y < Maze.Size; y++)
                    if (!searched[x, y] && steps[x, y] >= 2) unsearched.Add((steps[x, y], new Vector2Int(x, y)));
            if (unsearched.Count == 0) searched = new bool[Maze.Size, Maze.Size];
        }
        if (unsearched.Count == 0)
        {
            ForgetRoute();
            heading = OpenWay(heading + 180f);
            return;
        }
        // With a reachable player, it targets tiles 2 to 6 steps away, scored by Manhattan
        // distance to a point up to 2 tiles from the player, plus 0.4 per step, plus 2.5 if
        // searched. For example, an unsearched tile 3 steps away and 1 off scores 2.2, or 4.7 if
        // searched. It picks randomly among the best four.
        Vector3? scent = Scent();
        if (scent.HasValue)
        {
            Vector2Int near = Maze.TileOf(scent.Value)
                + new Vector2Int(UnityEngine.Random.Range(-2, 3), UnityEngine.Random.Range(-2, 3));
            List<(float, Vector2Int)> around = new List<(float, Vector2Int)>();
            for (int x = 0; x < Maze.Size; x++)
            {
                for (int y = 0; y < Maze.Size; y++)
                {
                    int s = steps[x, y];
                    if (s < 2 || s > 6) continue;
                    float off = Mathf.Abs(x - near.x) + Mathf.Abs(y - near.y);
                    around.Add((off + 0.4f * s + (searched[x, y] ? 2.5f : 0f), new Vector2Int(x, y)));
                }
            }
            if (around.Count > 0)
            {
                around.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                goal = around[UnityEngine.Random.Range(0, Mathf.Min(4, around.Count))].Item2;
                RouteTo(here, goal, Maze.Centre(goal));
                return;
            }
        }
        // With no scent, it picks randomly among the four nearest unsearched tiles, so it sweeps
        // outward from where it is.
        unsearched.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        goal = unsearched[UnityEngine.Random.Range(0, Mathf.Min(4, unsearched.Count))].Item2;
        RouteTo(here, goal, Maze.Centre(goal));
    }

    /// <summary>
    /// Without a maze or an InHere callback nothing ever counts as gone, so only hiding or death
    /// can end a chase.
    /// </summary>
    private bool Gone(GameNetcodeStuff.PlayerControllerB player)
    {
        return (Maze != null || InHere != null) && !InHereAt(player.transform.position);
    }

    /// <summary>
    /// Only applies in a maze. After GoneAfter seconds with no eligible player inside, the creature
    /// destroys itself, unless it is in the middle of a kill.
    /// </summary>
    private void Lonely(float dt)
    {
        if (Maze == null) return;
        if (NearestPlayer() < float.PositiveInfinity)
        {
            emptyFor = 0f;
            return;
        }
        emptyFor += dt;
        if (emptyFor >= GoneAfter && mind != Mind.Kill) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// A player is hidden in a maze closet, when the IsHidden callback says so, or when
    /// StalkerUnseen reports them.
    /// </summary>
    private bool Hidden(GameNetcodeStuff.PlayerControllerB player)
    {
        return (Maze != null && Maze.InCloset(player.transform.position))
            || (IsHidden != null && IsHidden(player))
            || StalkerUnseen.Hidden(player);
    }

    /// <summary>
    /// Distance to the closest living, controlled player inside the area, or positive infinity when
    /// there is none.
    /// </summary>
    private float NearestPlayer()
    {
        StartOfRound round = StartOfRound.Instance;
        float nearest = float.PositiveInfinity;
        if (round == null || round.allPlayerScripts == null) return nearest;
        foreach (GameNetcodeStuff.PlayerControllerB p in round.allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && InHereAt(p.transform.position))
                nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, transform.position));
        }
        return nearest;
    }

    /// <summary>
    /// Position of the visible player with the fewest maze steps away. Negative step counts are
    /// treated as unreachable and skipped.
    /// </summary>
    private Vector3? Scent()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || Maze == null) return null;
        int[,] steps = Maze.Distances(Maze.TileOf(transform.position));
        Vector3? nearest = null;
        int best = int.MaxValue;
        foreach (GameNetcodeStuff.PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || !Maze.Contains(p.transform.position) || Hidden(p)) continue;
            Vector2Int tile = Maze.TileOf(p.transform.position);
            int s = steps[tile.x, tile.y];
            if (s >= 0 && s < best)
            {
                best = s;
                nearest = p.transform.position;
            }
        }
        return nearest;
    }

    /// <summary>
    /// With a clear line it drops the route and heads straight for the target. Otherwise it replans
    /// every 0.5 s, or when the target's tile changes, the route is empty, the creature is off it
    /// or stuck. Between replans, the final waypoint follows the target's exact position.
    /// </summary>
    private float Hunt(Vector3 at, float dt)
    {
        if (Clear(at))
        {
            ForgetRoute();
            return OpenWay(YawTo(at));
        }
        Vector2Int here = Maze.TileOf(transform.position);
        Vector2Int there = Maze.TileOf(at);
        routeTimer -= dt;
        if (routeTimer <= 0f || routeTiles.Count == 0 || there != goal || !routeTiles.Contains(here) || Stuck(dt))
        {
            routeTimer = 0.5f;
            goal = there;
            RouteTo(here, there, at);
        }
        else route[route.Count - 1] = at;
        return Follow();
    }

    /// <summary>
    /// If Maze.Path returns no tiles, the route is just the start tile and the final point. It
    /// resets the stuck tracker so a fresh route gets a full 3 s before counting as stuck.
    /// </summary>
    private void RouteTo(Vector2Int from, Vector2Int to, Vector3 end)
    {
        ForgetRoute();
        routeTiles.AddRange(Maze.Path(from, to));
        if (routeTiles.Count == 0) routeTiles.Add(from);
        for (int i = 0; i + 1 < routeTiles.Count; i++) route.Add(Maze.Gap(routeTiles[i], routeTiles[i + 1]));
        route.Add(end);
        stuckFrom = transform.position;
        stuckTimer = 0f;
    }

    /// <summary>
    /// Jumps to the last route index of the current tile, which is the gap leaving that tile. With
    /// tiles A, B, C and standing on B, it aims at the gap between B and C. Every 0.25 s it skips
    /// up to two waypoints whose positions are in clear view. The timer uses the uncapped frame
    /// time.
    /// </summary>
    private float Follow()
    {
        if (route.Count == 0) return heading;
        int onTile = routeTiles.LastIndexOf(Maze.TileOf(transform.position));
        if (onTile > routeAt) routeAt = Mathf.Min(onTile, route.Count - 1);
        Vector3 to = route[routeAt] - transform.position;
        to.y = 0f;
        if (to.magnitude < 0.6f && routeAt < route.Count - 1) routeAt++;
        pullTimer -= Time.deltaTime;
        if (pullTimer <= 0f)
        {
            pullTimer = 0.25f;
            for (int i = 0; i < 2 && routeAt + 1 < route.Count && Clear(route[routeAt + 1]); i++) routeAt++;
        }
        return OpenWay(YawTo(route[routeAt]));
    }

    /// <summary>
    /// Moving more than 0.5 (squared distance 0.25) restarts the watch. After 3 s within that
    /// radius it returns true once and restarts.
    /// </summary>
    private bool Stuck(float dt)
    {
        if ((transform.position - stuckFrom).sqrMagnitude > 0.25f)
        {
            stuckFrom = transform.position;
            stuckTimer = 0f;
            return false;
        }
        stuckTimer += dt;
        if (stuckTimer < 3f) return false;
        stuckTimer = 0f;
        return true;
    }

    /// <summary>
    /// On the navmesh outside doorways, a target more than 1 higher or lower, or one behind a
    /// navmesh edge, is not clear. Then a radius-0.3 sphere is swept at DuckNear height along the
    /// horizontal direction; a target very close by, or a WallMask of zero, is always clear.
    /// </summary>
    private bool Clear(Vector3 to)
    {
        if (UseNavMesh && !ThroughTheDoor)
        {
            if (Mathf.Abs(to.y - transform.position.y) > 1f) return false;
            if (FloorAt(transform.position, out Vector3 from) && FloorAt(to, out Vector3 end)
                && NavMesh.Raycast(from, end, out NavMeshHit _, NavMesh.AllAreas)) return false;
        }
        Vector3 eye = transform.position + Vector3.up * DuckNear;
        Vector3 way = to - transform.position;
        way.y = 0f;
        float d = way.magnitude;
        if (d < 0.05f || WallMask == 0) return true;
        return !Physics.SphereCast(eye, 0.3f, way / d, out RaycastHit _, d, WallMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Yaw 0 points along +Z and 90 along +X.
    /// </summary>
    private static Vector3 Dir(float yaw)
    {
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    }

    /// <summary>
    /// Horizontal compass yaw in degrees: a target 1 along +X and 1 along +Z gives 45.
    /// </summary>
    private float YawTo(Vector3 at)
    {
        Vector3 d = at - transform.position;
        return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// On the navmesh, a navmesh edge within the distance blocks. Walls are tested with the bits
    /// 0x901 cleared from WallMask, and a hit further than 0.5 on a bashable door does not block,
    /// so the creature walks up to the door and Bash opens it.
    /// </summary>
    private bool Blocked(Vector3 way, float distance)
    {
        if (UseNavMesh && !ThroughTheDoor && FloorAt(transform.position, out Vector3 floor))
        {
            if (NavMesh.Raycast(floor, floor + way * distance, out NavMeshHit _, NavMesh.AllAreas)) return true;
            int walls = WallMask & ~0x901;
            if (walls == 0 || !Physics.SphereCast(transform.position + Vector3.up * DuckNear, 0.3f, way, out RaycastHit hit, distance, walls, QueryTriggerInteraction.Ignore))
                return false;
            return hit.distance <= 0.5f || !Bashable(hit.point);
        }
        return WallMask != 0 && Physics.SphereCast(transform.position + Vector3.up * DuckNear, 0.3f, way, out RaycastHit _, distance, WallMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Floor point on the navmesh within FloorReach (1). When none is found, it returns the input
    /// point and false.
    /// </summary>
    private static bool FloorAt(Vector3 at, out Vector3 floor)
    {
        bool found = NavMesh.SamplePosition(at, out NavMeshHit hit, FloorReach, NavMesh.AllAreas);
        floor = found ? hit.position : at;
        return found;
    }

    /// <summary>
    /// On the navmesh, the height snaps to the floor under the new position so the creature follows
    /// slopes and stairs.
    /// </summary>
    private void Walk(Vector3 move)
    {
        Vector3 to = transform.position + move;
        if (UseNavMesh && FloorAt(to, out Vector3 floor)) to.y = floor.y;
        transform.position = to;
    }

    /// <summary>
    /// Tries the wanted yaw, then offsets of 35, 70, 110 and 150 degrees on a randomly chosen side
    /// first and then the other side, then 180. It returns the first unblocked yaw, or a reversal
    /// when all are blocked.
    /// </summary>
    private float OpenWay(float want)
    {
        float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
        foreach (float turn in new[] { 0f, 35f, 70f, 110f, 150f, 180f })
        {
            if (!Blocked(Dir(want + turn * side), 1.2f)) return want + turn * side;
            if (turn > 0f && turn < 180f && !Blocked(Dir(want - turn * side), 1.2f)) return want - turn * side;
        }
        return want + 180f;
    }

    /// <summary>
    /// Smoothstep curve: 0.25 gives about 0.156, 0.5 gives 0.5, and the slope is zero at both ends.
    /// </summary>
    private static float Ease(float t)
    {
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Chord between feet with legs at ±stride: 2 × 1.44 × sin 17° ≈ 0.842 at scale 1 when walking,
    /// and about 1.171 at the chase's 24 degrees.
    /// </summary>
    private float StepLength
    {
        get { return 2f * Leg * Scale * Mathf.Sin(stride * Mathf.Deg2Rad); }
    }

    /// <summary>
    /// Kept at least 0.01 so the pace and step divisions never divide by zero.
    /// </summary>
    private float Scale
    {
        get { return Mathf.Max(0.01f, transform.lossyScale.y); }
    }

    private void Step(float dt)
    {
        // Quickness and the crouch pace scale time itself, so every step, turn and hold slows
        // together.
        dt *= Quickness() * DuckPace();
        float yaw = transform.eulerAngles.y;
        if (stepping)
        {
            // While stepping, the body turns toward the heading and moves by the eased step
            // progress × StepLength × cos(angle off heading), floored at 0. At 60 degrees off, a
            // step covers half its length; at 90 or more the creature turns in place.
            yaw = Mathf.MoveTowardsAngle(yaw, heading, turnRate * dt);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            float was = Ease(stepT);
            stepT = Mathf.Min(1f, stepT + dt / stepTime);
            float facing = Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(yaw, heading) * Mathf.Deg2Rad));
            Vector3 way = Dir(yaw);
            Vector3 move = way * ((Ease(stepT) - was) * StepLength * facing);
            // In a doorway it moves with no checks. Elsewhere a wall within 0.45 cancels the move,
            // though the step still plays out.
            if (ThroughTheDoor) transform.position += move;
            else if (!Blocked(way, 0.45f)) Walk(move);
            // At the end of each step a random hold between holdMin and holdMax starts, and the
            // zip pull gets a kick.
            if (stepT >= 1f)
            {
                stepping = false;
                hold = UnityEngine.Random.Range(holdMin, holdMax);
                Footfall();
            }
        }
        else
        {
            hold -= dt;
            bool turning = Mathf.Abs(Mathf.DeltaAngle(yaw, heading)) > 8f;
            // A new step needs the hold to be over, no duck pause and no bash under way. It also
            // needs a wish to walk or a turn of more than 8 degrees, except in Notice, Pause and
            // Stare, where the body is rotated directly. Each step switches to the other leg.
            if (hold <= 0f && duckPause <= 0f && bashT < 0f
                && (wantsToStep || (turning && mind != Mind.Notice && mind != Mind.Pause && mind != Mind.Stare)))
            {
                stepping = true;
                stepT = 0f;
                leftSwings = !leftSwings;
            }
        }
    }

    private void Footfall()
    {
        // Kicks the zip-pull spring by 160 to 240 degrees per second in a random direction.
        pullSpeed += (UnityEngine.Random.value < 0.5f ? 1f : -1f) * (160f + UnityEngine.Random.value * 80f);
    }

    /// <summary>
    /// Chooses head targets by priority: winded slump, stare, target tracking outside Wander,
    /// survey sweep, then idle glances.
    /// </summary>
    private void Look(float dt)
    {
        if (mind == Mind.Winded)
        {
            lookYawTo = 0f;
            lookPitchTo = -25f;
            tiltTo = 8f;
            lookTimer = 0.5f;
        }
        else if (mind == Mind.Stare && prey != null)
        {
            // In a stare the neck yaw aims at 0 and the head's extra spin carries the whole turn
            // toward the target's camera, limited to 300 degrees per second for the first 0.15 s
            // and 900 after.
            Vector3 to = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position) - Head.position;
            Vector3 l = transform.InverseTransformDirection(to);
            lookYawTo = 0f;
            float want = Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg - lookYaw;
            spin += Mathf.MoveTowards(0f, Mathf.DeltaAngle(spin, want), (mindTime < 0.15f ? 300f : 900f) * dt);
            lookPitchTo = Mathf.Clamp(Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
            tiltTo = 16f;
            lookTimer = 0.3f;
        }
        else if (prey != null && mind != Mind.Wander)
        {
            Vector3 to = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position) - Head.position;
            Vector3 l = transform.InverseTransformDirection(to);
            // The head follows the target's camera within ±80 degrees of yaw and ±35 of pitch. In
            // Notice it tilts harder and the eyes spin at 720 degrees per second for the first
            // half second.
            lookYawTo = Mathf.Clamp(Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg, -80f, 80f);
            lookPitchTo = Mathf.Clamp(Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
            tiltTo = mind == Mind.Notice ? 22f : 10f;
            if (mind == Mind.Notice && mindTime < 0.5f) eyeSpin += dt * 720f;
        }
        else if (surveyT >= 0f)
        {
            lookYawTo = 0f;
            lookPitchTo = 4f;
            // Over SurveyTime the head makes one smoothstepped 360 degree turn, tilting from side
            // to side with it.
            spin = 360f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(surveyT / SurveyTime));
            tiltTo = Mathf.Sin(spin * Mathf.Deg2Rad) * 10f;
            lookTimer = 0.3f;
        }
        else
        {
            // When idle, it picks a new random glance every 0.8 to 2.8 s.
            lookTimer -= dt;
            if (lookTimer <= 0f)
            {
                lookYawTo = UnityEngine.Random.Range(-55f, 55f);
                lookPitchTo = UnityEngine.Random.Range(-15f, 20f);
                tiltTo = UnityEngine.Random.Range(-14f, 14f);
                lookTimer = UnityEngine.Random.Range(0.8f, 2.8f);
            }
        }
        // Outside a stare or survey, spin unwinds toward 0 at 400 degrees per second along the
        // shorter way. The eyes keep rolling while glee is above zero.
        float rate = prey != null && mind != Mind.Wander ? 400f : surveyT >= 0f ? 300f : 170f;
        lookYaw = Mathf.MoveTowards(lookYaw, lookYawTo, rate * dt);
        if (mind != Mind.Stare && surveyT < 0f) spin = Mathf.MoveTowards(Mathf.DeltaAngle(0f, spin), 0f, 400f * dt);
        lookPitch = Mathf.MoveTowards(lookPitch, lookPitchTo, rate * dt);
        tilt = Mathf.MoveTowards(tilt, tiltTo, 60f * dt);
        reach = Mathf.MoveTowards(reach, reachTo, dt * 2.5f);
        eyeSpin += dt * 540f * glee;
    }

    /// <summary>
    /// First an absolute Bend pass sets legs, hips, spine, head, eyes, arms, fingers, rags and zip.
    /// Then the stun, winded, bash, crouch, menace and throttle layers multiply on top, so they
    /// must stay after the Bends.
    /// </summary>
    private void Pose(float dt)
    {
        float time = Time.time;
        // The swinging leg goes from +stride to −stride while lifting, with the knee bending up to
        // 85 and the ankle cancelling hip plus knee. With stride 17 at mid-step: hip −22, knee 85,
        // ankle −29. Meanwhile the planted leg goes from −stride to +stride.
        float s = Ease(stepT);
        float lift = stepping ? Mathf.Sin(Mathf.PI * stepT) : 0f;
        float swing = stride;
        float swingHip = Mathf.Lerp(swing, -swing, s) - lift * 22f;
        float swingKnee = lift * 85f;
        float swingAnkle = -(swingHip + swingKnee) + lift * 34f;
        float plantHip = Mathf.Lerp(-swing, swing, s);
        float plantKnee = 2f + lift * 3f;
        float plantAnkle = -(plantHip + plantKnee);
        (Transform, Transform, Transform) swinging = leftSwings ? (HipL, KneeL, AnkleL) : (HipR, KneeR, AnkleR);
        (Transform, Transform, Transform) planted = leftSwings ? (HipR, KneeR, AnkleR) : (HipL, KneeL, AnkleL);
        Bend(swinging.Item1, swingHip, 0f, 0f);
        Bend(swinging.Item2, swingKnee, 0f, 0f);
        Bend(swinging.Item3, swingAnkle, 0f, 0f);
        Bend(planted.Item1, plantHip, 0f, 0f);
        Bend(planted.Item2, plantKnee, 0f, 0f);
        Bend(planted.Item3, plantAnkle, 0f, 0f);
        float legL = leftSwings ? swingHip : plantHip;
        float legR = leftSwings ? plantHip : swingHip;
        float side = leftSwings ? 1f : -1f;
        // The hips drop by Leg × (1 − cos of the planted hip angle), about 0.063 at 17 degrees,
        // and sway toward the swinging side.
        Hips.localPosition = new Vector3(side * (0.012f + lift * 0.03f),
            HipHeight - Leg * (1f - Mathf.Cos(plantHip * Mathf.Deg2Rad)) + lift * 0.02f, 0f);
        Bend(Hips, 0f, -side * 5f * (s * 2f - 1f), side * lift * 4f);
        float breath = Mathf.Sin(time * 1.4f);
        Bend(Spine, lift * 7f + breath * 1.5f, 0f, -side * lift * 3f);
        Bend(Neck, -lookPitch * 0.3f - lift * 2f, lookYaw * 0.35f, 0f);
        Bend(Head, -lookPitch * ScreamVolume + lift * 4f, lookYaw * 0.65f + spin, tilt + Mathf.Sin(time * ScreamVolume) * 3f);
        // The eyes look ahead of the head toward the target direction, limited to small clamped
        // offsets plus Perlin jitter around their rest position.
        float eyeX = Mathf.Clamp((lookYawTo - lookYaw * 0.5f) / 60f, -1f, 1f) * 0.012f;
        float eyeY = Mathf.Clamp((lookPitchTo - lookPitch * 0.5f) / 40f, -1f, 1f) * 0.008f;
        EyeL.localPosition = eyeLRest + new Vector3(eyeX + (Mathf.PerlinNoise(time * 0.8f, 1.3f) - 0.5f) * 0.004f,
            eyeY + (Mathf.PerlinNoise(time * 0.8f, 5.1f) - 0.5f) * 0.004f, 0f);
        EyeR.localPosition = eyeRRest + new Vector3(eyeX + (Mathf.PerlinNoise(time * 0.8f, 9.7f) - 0.5f) * 0.004f,
            eyeY + (Mathf.PerlinNoise(time * 0.8f, 2.2f) - 0.5f) * 0.004f, 0f);
        Bend(EyeL, 0f, 0f, Mathf.Sin(time * 0.9f) * 8f + eyeSpin);
        Bend(EyeR, 0f, 0f, Mathf.Sin(time * 0.9f + 2f) * 8f - eyeSpin);
        EyeL.localScale = eyeLSize * (1f + 0.35f * glee);
        EyeR.localScale = eyeRSize * (1f + 0.35f * glee);
        // Frame-rate independent smoothing: each arm follows 0.8 of the opposite leg's hip angle,
        // and reach pulls both shoulders forward.
        float follow = 1f - Mathf.Exp(-dt * 7f);
        armL += (legR * 0.8f - armL) * follow;
        armR += (legL * 0.8f - armR) * follow;
        Bend(ShoulderL, armL - reach * 48f, 0f, -reach * 6f);
        Bend(ShoulderR, armR - reach * 44f, 0f, reach * 6f);
        Bend(ElbowL, -Mathf.Max(0f, -armL) * 0.5f - reach * 12f, 0f, 0f);
        Bend(ElbowR, -Mathf.Max(0f, -armR) * 0.5f - reach * 12f, 0f, 0f);
        // Odd-numbered fingers curl with a shared noise fidget. Reach fans the fingers apart
        // around index 2.
        float fidget = Mathf.PerlinNoise(time * 1.7f, 3.3f);
        for (int i = 0; i < FingersL.Count; i++)
            Bend(FingersL[i], -fidget * 8f * (i % 2) - reach * 10f, 0f, -fidget * 3f - reach * (i - 2f) * 7f);
        fidget = Mathf.PerlinNoise(time * 1.7f, 7.1f);
        for (int i = 0; i < FingersR.Count; i++)
            Bend(FingersR[i], -fidget * 8f * (i % 2) - reach * 10f, 0f, fidget * 3f + reach * (i - 2f) * 7f);
        // Rags sway with time offsets by index and flick during steps.
        for (int i = 0; i < Rags.Count; i++)
            Bend(Rags[i], Mathf.Sin(time * 2f + i) * 3f + lift * 9f * Mathf.Sin(i * 1.7f), 0f, Mathf.Cos(time * 1.3f + i * 1.3f) * 5f);
        // Damped spring on the zip pull with stiffness 60 and damping 2.5, integrated with speed
        // first and then angle.
        pullSpeed += (-pullSwing * 60f - pullSpeed * 2.5f) * dt;
        pullSwing += pullSpeed * dt;
        Bend(ZipPull, pullSwing, 0f, pullSwing * 0.4f);

        // The stun pose blends in at 7 per second and out at 3, slerping the listed joints toward
        // the chest hold after a shot and toward the face hold otherwise. A fast tremble is added
        // while stunned.
        stunPose = Mathf.MoveTowards(stunPose, mind == Mind.Stunned ? 1f : 0f, dt * (mind == Mind.Stunned ? 7f : 3f));
        if (stunPose > 0.001f)
        {
            float w = Ease(stunPose);
            foreach ((string name, StalkerShape.V3 turn) in stunShot ? StalkerShape.HoldingChest : StalkerShape.HoldingFace)
            {
                if (Joints.TryGetValue(name, out Transform joint))
                    joint.localRotation = Quaternion.Slerp(joint.localRotation, rest[joint] * Quaternion.Euler(turn.X, turn.Y, turn.Z), w);
            }
            if (mind == Mind.Stunned)
                Spine.localRotation *= Quaternion.Euler(Mathf.Sin(time * 38f) * 1.5f * w, 0f, Mathf.Sin(time * 29f) * 1.2f * w);
        }

        // The slump holds for the first WindedFor seconds. The jolt is then a half sine over
        // JoltFor, peaking at 1 halfway through, 0.15 s in. The breathing loop fades at 6 per
        // second once the slump is over.
        bool winded = mind == Mind.Winded && mindTime < WindedFor;
        windPose = Mathf.MoveTowards(windPose, winded ? 1f : 0f, dt * (winded ? 1.8f : 1f / 0.3f));
        joltPose = mind == Mind.Winded && mindTime >= WindedFor
            ? Mathf.Sin(Mathf.Clamp01((mindTime - WindedFor) / JoltFor) * Mathf.PI)
            : Mathf.MoveTowards(joltPose, 0f, dt * 6f);
        if (breathSource != null && breathSource.isPlaying && !winded)
        {
            breathSource.volume = Mathf.MoveTowards(breathSource.volume, 0f, dt * 6f);
            if (breathSource.volume <= 0f) breathSource.Stop();
        }
        if (windPose > 0.001f || joltPose > 0.001f)
        {
            float w = Ease(windPose);
            float heave = Mathf.Sin(time * 8.5f) * w;
            // The winded crouch bends both legs by −12, 24 and −12 degrees, lowers the hips to
            // match and curls the spine, neck, head and arms with a heaving breath.
            foreach ((Transform hip, Transform knee, Transform ankle) in new[] { (HipL, KneeL, AnkleL), (HipR, KneeR, AnkleR) })
            {
                hip.localRotation *= Quaternion.Euler(-12f * w, 0f, 0f);
                knee.localRotation *= Quaternion.Euler(24f * w, 0f, 0f);
                ankle.localRotation *= Quaternion.Euler(-12f * w, 0f, 0f);
            }
            Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(12f * Mathf.Deg2Rad)) * w;
            Spine.localRotation *= Quaternion.Euler(40f * w + heave * 3f - joltPose * 12f, 0f, 0f);
            Neck.localRotation *= Quaternion.Euler(14f * w - joltPose * 10f, 0f, 0f);
            Head.localRotation *= Quaternion.Euler(18f * w - joltPose * 14f, 0f, 0f);
            ShoulderL.localRotation *= Quaternion.Euler(-34f * w + heave * 2f, 0f, -4f * w);
            ShoulderR.localRotation *= Quaternion.Euler(-34f * w + heave * 2f, 0f, 4f * w);
        }

        // The bash winds up over the first 0.5 s, strikes until BashHit, then eases back out until
        // BashFor.
        if (bashT >= 0f)
        {
            float windUp = bashT < 0.5f ? Ease(bashT / 0.5f)
                : bashT < BashHit ? 1f - Ease((bashT - 0.5f) / (BashHit - 0.5f))
                : 0f;
            float strike = bashT < 0.5f ? 0f
                : bashT < 0.67f ? Ease(Mathf.Clamp01((bashT - 0.5f) / (BashHit - 0.5f)))
                : 1f - Ease(Mathf.Clamp01((bashT - BashHit - 0.05f) / (BashFor - BashHit - 0.05f)));
            Spine.localRotation *= Quaternion.Euler(-14f * windUp + 30f * strike, -10f * windUp + 14f * strike, 0f);
            Neck.localRotation *= Quaternion.Euler(8f * strike, 0f, 0f);
            ShoulderL.localRotation *= Quaternion.Euler(30f * windUp - 55f * strike, 0f, -8f * windUp);
            ShoulderR.localRotation *= Quaternion.Euler(30f * windUp - 75f * strike, 0f, 12f * strike);
            ElbowL.localRotation *= Quaternion.Euler(-45f * windUp - 20f * strike, 0f, 0f);
            ElbowR.localRotation *= Quaternion.Euler(-45f * windUp - 10f * strike, 0f, 0f);
        }

        // Crouching adds StalkerShape.Ducked's joint offsets, scaled by the eased crouch, and
        // lowers the hips by DuckDrop.
        if (crouch > 0.001f)
        {
            float w = Ease(crouch);
            foreach ((string name, StalkerShape.V3 turn) in StalkerShape.Ducked)
            {
                if (Joints.TryGetValue(name, out Transform joint))
                    joint.localRotation *= Quaternion.Euler(turn.X * w, turn.Y * w, turn.Z * w);
            }
            Hips.localPosition += Vector3.down * StalkerShape.DuckDrop * w;
        }

        // Menace gets 1 in Notice, Pause, Kill and Recover, 0.6 in Stare and 0.35 during a survey.
        // Its flag is true from 0.12 to 1.2 s into Notice.
        bool menacing = mind == Mind.Notice || mind == Mind.Pause || mind == Mind.Kill || mind == Mind.Recover;
        Menace(dt, menacing ? 1f : mind == Mind.Stare ? 0.6f : surveyT >= 0f ? 0.35f : 0f,
            mind == Mind.Notice && mindTime > 0.12f && mindTime < 1.2f);
        if (strangleW > 0.001f && prey != null) Throttle(time);
    }

    /// <summary>
    /// Throttle shakes the spine and head harder as glee rises. It pulls each hand to a point just
    /// below the target's camera, 0.17 to either side, with a small tremble.
    /// </summary>
    private void Throttle(float time)
    {
        float w = Ease(strangleW);
        float shake = Mathf.Max(0f, Mathf.Sin(time * 1.9f)) * (0.3f + ScreamVolume * glee);
        float jerk = Mathf.Sin(time * 17f) * shake;
        Spine.localRotation *= Quaternion.Euler(jerk * 2.5f * w, 0f, 0f);
        Neck.localRotation *= Quaternion.Euler(10f * w, 0f, 0f);
        Head.localRotation *= Quaternion.Euler(jerk * 6f * w, 0f, (14f + Mathf.Sin(time * 0.9f) * 12f * glee) * w);
        Vector3 throat = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position + Vector3.up * 1.6f)
            + Vector3.down * 0.2f - transform.forward * 0.04f;
        Vector3 apart = transform.right * 0.17f;
        Vector3 tremble = new Vector3(Mathf.Sin(time * 23f), Mathf.Sin(time * 19f + 1f), Mathf.Sin(time * 17f + 2f)) * 0.012f;
        Reach(ShoulderL, ElbowL, WristL, throat - apart + tremble, w);
        Reach(ShoulderR, ElbowR, WristR, throat + apart - tremble, w);
    }

    /// <summary>
    /// Two-bone IK. The shoulder-to-goal span is clamped to what the arm can reach, and the law of
    /// cosines gives the elbow angle. For example, bones of 0.3 and 0.3 with a span of 0.42 give
    /// about 88.9 degrees. The elbow turns to that angle, then the shoulder turns so the wrist
    /// points at the goal, which w blends from the current wrist position.
    /// </summary>
    private static void Reach(Transform shoulder, Transform elbow, Transform wrist, Vector3 target, float w)
    {
        if (wrist == null) return;
        Vector3 s = shoulder.position;
        Vector3 e = elbow.position;
        Vector3 h = wrist.position;
        float upper = Vector3.Distance(s, e);
        float lower = Vector3.Distance(e, h);
        if (upper < 0.0001f || lower < 0.0001f) return;
        Vector3 goalAt = Vector3.Lerp(h, target, w);
        float span = Mathf.Clamp(Vector3.Distance(s, goalAt), Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.01f);
        float bend = Mathf.Acos(Mathf.Clamp((upper * upper + lower * lower - span * span) / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
        Vector3 toShoulder = s - e;
        Vector3 toWrist = h - e;
        Vector3 axis = Vector3.Cross(toShoulder, toWrist);
        // A straight or folded arm has no bend plane, so the elbow's own right axis is used
        // instead.
        if (axis.sqrMagnitude < 1e-08f) axis = elbow.right;
        elbow.rotation = Quaternion.AngleAxis(bend - Vector3.Angle(toShoulder, toWrist), axis.normalized) * elbow.rotation;
        shoulder.rotation = Quaternion.FromToRotation(wrist.position - s, goalAt - s) * shoulder.rotation;
    }

    /// <summary>
    /// Tall is the standing height that DuckNeed probes against. FloorReach is how far FloorAt
    /// searches for the navmesh.
    /// </summary>
    private const float Tall = 3.6f;
    private const float FloorReach = 1f;

    // --- Breaking the door ---
    private const float BashFor = 1f;
    /// <summary>
    /// The door is hit 0.62 s into the 1 s bash.
    /// </summary>
    private const float BashHit = 0.62f;
    /// <summary>
    /// bashT is −1 when no bash is running. bashed makes the slam happen only once per bash, and
    /// bashLook limits the search for doors.
    /// </summary>
    private DoorLock bashing;
    private float bashLook, bashT = -1f; bool bashed;

    /// <summary>
    /// Shared by all instances, so the slam sound is synthesised only once.
    /// </summary>
    private static AudioClip slamClip;
}
