using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace BagOfHolding;

/// <summary>
/// The patchwork's walk, mind and pose. Inside a wing built as a maze it walks the
/// tile grid, on a NavMesh it follows NavMesh paths, and elsewhere it wanders by
/// turning away from walls. The lead copy thinks; the others mirror what it sends.
/// </summary>
internal sealed class StalkerWalk : PatchworkBody
{
	private readonly Dictionary<Transform, Quaternion> rest = new();
	private readonly List<Transform> FingersL = new();
	private readonly List<Transform> FingersR = new();
	private readonly List<Transform> Rags = new();
	public float SeeRange = 13f;
	public float PauseTime = 4f;
	public float GrabRange = 1.2f;
	public float SurveyEvery = 5f;
	public float SurveyTime = 2.4f;
	public float EnterBy = -1f;

	private Transform Hips, Spine, Neck, Head, ZipPull, EyeL, EyeR;
	private Transform HipL, KneeL, AnkleL, HipR, KneeR, AnkleR;
	private Transform ShoulderL, ElbowL, ShoulderR, ElbowR;
	private Vector3 eyeLRest, eyeRRest;
	private float HipHeight;

	private const float StareFor = 1f;
	private const float StareSpin = 720f;
	private const float JoltFor = 0.3f;
	private const float Leg = 1.44f;
	private const float StunHit = 1.5f;
	private const float StunShot = 3f;
	private const float FarOff = 25f;
	private const float LookAroundWithin = 50f;

	private Mind mind;
	private float mindTime;
	private float seeTimer;
	private float cooldown;
	private float wanderTimer;
	private float lookTimer;
	private PlayerControllerB prey;
	private bool screamed;
	private float heading;
	private bool stepping;
	private bool leftSwings;
	private float armL, armR;
	private float reach, reachTo;
	private float lookYaw, lookPitch, lookYawTo, lookPitchTo;
	private float tilt, tiltTo;
	private float eyeSpin;
	private float spin;
	private float pullSwing, pullSpeed;
	private AudioSource feet;
	private AudioSource feetLouder;
	private AudioSource screamSource;
	private float feetVolume;
	private float catchPendingUntil;
	private float sightTimer;
	private float stunLeft;
	private float chasedBefore;
	private float stunPose;
	private bool stunShot;
	private float windPose;
	private float joltPose;

	private float surveyTimer = 5f;
	private float surveyT = -1f;
	private float stepTime = 0.21f;
	private float holdMin = 0.25f;
	private float holdMax = 0.65f;
	private float stride = 17f;
	private float turnRate = 300f;
	private bool wantsToStep = true;
	private float stepT = 1f;
	private float hold = 0.6f;
	private float unseenFor = 99f;
	private int shotFrame = -1;

	public override void Rest()
	{
		Transform J(string name) => Joints[name];
		// Rest rotations are taken before any bend, so Bend always starts from the rest pose and
		// never builds on the last frame.
		foreach (var j in Joints.Values) rest[j] = j.localRotation;
		Hips = J("Hips"); Spine = J("Spine"); Neck = J("Neck"); Head = J("Head");
		ZipPull = J("ZipPull");
		EyeL = J("EyeL"); EyeR = J("EyeR");
		HipL = J("HipL"); KneeL = J("KneeL"); AnkleL = J("AnkleL");
		HipR = J("HipR"); KneeR = J("KneeR"); AnkleR = J("AnkleR");
		ShoulderL = J("ShoulderL"); ElbowL = J("ElbowL");
		ShoulderR = J("ShoulderR"); ElbowR = J("ElbowR");
		// Fingers and rags are taken until the next number is missing.
		for (int i = 0; Joints.ContainsKey($"FingerL{i}"); i++) FingersL.Add(J($"FingerL{i}"));
		for (int i = 0; Joints.ContainsKey($"FingerR{i}"); i++) FingersR.Add(J($"FingerR{i}"));
		for (int i = 0; Joints.ContainsKey($"Rag{i}"); i++) Rags.Add(J($"Rag{i}"));
		eyeLRest = EyeL.localPosition; eyeRRest = EyeR.localPosition;
		// Both start closed. The -1 marks make these calls take effect.
		SetOpen(0, 0f); SetOpen(1, 0f);
		HipHeight = Hips.localPosition.y;
		heading = transform.eulerAngles.y;
	}

	private void Bend(Transform joint, float x, float y, float z)
	{
		joint.localRotation = rest[joint] * Quaternion.Euler(x, y, z);
	}

	// Each opening remembers its channel, so SetOpen moves only the parts on it.
	private readonly List<Opening> openings = new();
	/// <summary>
	/// A value of -1 means never applied, so the first SetOpen on each channel always sets the
	/// parts.
	/// </summary>
	private readonly float[] opened = { -1f, -1f, -1f };

	public override void AddOpening(Transform t, StalkerShape.Part part)
	{
		Vector3 V(StalkerShape.V3 v) => new(v.X, v.Y, v.Z);
		openings.Add(new Opening
		{
			T = t, Pos = V(part.Pos), Shift = V(part.OpenShift), Size = V(part.Size),
			OpenSize = V(part.OpenSize), Turn = V(part.Turn), OpenTurn = V(part.OpenTurn),
			Resizes = part.Resizes, Lag = part.OpenLag, Channel = part.Channel,
		});
	}

	private void SetOpen(int channel, float open)
	{
		// The channel's transforms are only touched when its value changes.
		if (Mathf.Approximately(open, opened[channel])) return;
		opened[channel] = open;
		foreach (var b in openings)
		{
			if (b.Channel != channel) continue;
			float o = StalkerShape.Opened(open, b.Lag);
			b.T.localPosition = b.Pos + b.Shift * o;
			b.T.localRotation = Quaternion.Euler(b.Turn + b.OpenTurn * o);
			if (b.Resizes) b.T.localScale = Vector3.Lerp(b.Size, b.OpenSize, o);
		}
	}

	// How long he chases before he is winded, as the host set it.
	public static float ChaseTime => HostSync.Current.PatchworkChaseTime;

	protected override void LetGoHere()
	{
		if (mind != Mind.Kill) return;
		Become(leaving ? Mind.Leave : Mind.Pause);
	}

	protected override void ThrownHere(PlayerControllerB who)
	{
		if (mind != Mind.Kill || Dying) return;
		grabAgainAt = Time.time + ThrowGrabDelay;
		Voice(0, ulong.MaxValue);
		Become(Mind.Recover, who);
	}

	private static float WindedFor => HostSync.Current.PatchworkCooldown;

	// While this returns true the footsteps carry further, through a second source
	// kept in step with the first.
	public System.Func<bool> Louder;
	private const float LouderBy = 0.5f;
	private const float WalkHeard = 16f;
	private const float LouderReach = 50f;

	/// <summary>Set while the maw is open. Edge-detected into the opening sound in Update.</summary>
	private bool mawOpening;
	/// <summary>How far the chest is wanted open; eased towards in Update.</summary>
	public float ChestWanted;
	/// <summary>How far the grin is wanted open; eased towards in Update.</summary>
	public float GrinWanted;
	private const float ThrowGrabDelay = 2f;
	private const float ThrowRecover = 1f;
	private float grabAgainAt;

	/// <summary>The shared maze, when the wing came in as tiles.</summary>
	public StalkerMaze Maze;

	private AudioSource NewSource(float near, float far)
	{
		var source = gameObject.AddComponent<AudioSource>();
		source.spatialBlend = 1f;
		source.rolloffMode = AudioRolloffMode.Linear;
		source.minDistance = near;
		source.maxDistance = far;
		source.dopplerLevel = 0f;
		if (Mixer != null) source.outputAudioMixerGroup = Mixer;
		return source;
	}

	private void Start()
	{
		feet = NewSource(1f, 18.2f);
		feet.loop = true;
		feet.volume = 0f;
		screamSource = NewSource(3f, 35f);
	}

	private void Update()
	{
		if (Dying) return;
		// Clamped so a long frame cannot jump a step or a timer. Below 20 fps he moves slower in
		// real time.
		float dt = Mathf.Min(Time.deltaTime, 0.05f);
		if (Stalks)
		{
			if (Leads)
			{
				Think(dt);
				Lonely(dt);
				Tell(dt);
			}
			else Mirror(dt);
			Fear(dt);
		}

		float chest = Mathf.Max(opened[0], 0f);
		float grin = Mathf.Max(opened[1], 0f);
		// Opens faster than it closes: a full chest opening takes 0.5 s, closing takes about 1.7
		// s.
		SetOpen(0, Mathf.MoveTowards(chest, ChestWanted, dt * (ChestWanted > chest ? 2f : 0.6f)));
		SetOpen(1, Mathf.MoveTowards(grin, GrinWanted, dt * (GrinWanted > grin ? 1.6f : 0.5f)));

		if (mind != Mind.Kill) MawWanted = 0f;
		else if (Networked && PocketDimension.HeldHereBy != this)
			MawWanted = mindTime >= 0.3f && mindTime < 2.85f ? 1f : 0f;
		// The opening sound plays once each time MawWanted rises past 0.5.
		if (MawWanted > 0.5f && !mawOpening)
		{
			mawOpening = true;
			var clip = MawOpens?.Invoke();
			if (clip != null && screamSource != null) screamSource.PlayOneShot(clip, 1f);
		}
		else if (MawWanted < 0.5f) mawOpening = false;
		float maw = Mathf.Max(opened[2], 0f);
		SetOpen(2, Mathf.MoveTowards(maw, MawWanted, dt * (MawWanted > maw ? 2.6f : 3.2f)));

		if (DoorAt is { } door)
		{
			var ahead = door - transform.position;
			ahead.y = 0f;
			// Crouches when within 1.9 m of the door, measured level.
			crouch = Mathf.MoveTowards(crouch, ahead.magnitude < 1.9f ? 1f : 0f, dt * 2.2f);
		}

		Step(dt);
		Feet(dt);
		Look(dt);
		Pose(dt);
	}

	private void Feet(float dt)
	{
		if (feet == null) return;
		bool running = mind == Mind.Chase;
		bool walking = (wantsToStep || stepping) && (mind is Mind.Wander or Mind.Enter or Mind.Leave || running);
		var clip = walking ? (running ? RunSound : StepSound)?.Invoke() : null;
		if (clip != null && feet.clip != clip)
		{
			feet.clip = clip;
			feet.maxDistance = running ? 22f : WalkHeard;
			feet.Play();
		}
		// Fades in over 1/6 s and out over 1/8 s.
		feetVolume = Mathf.MoveTowards(feetVolume, clip != null ? 1f : 0f, dt * (clip != null ? 6f : 8f));
		feet.volume = feetVolume;
		// The clip is cleared once silent, so the next walk restarts it through the clip check
		// above.
		if (feetVolume <= 0f && feet.isPlaying)
		{
			feet.Stop();
			feet.clip = null;
		}

		bool louder = Louder != null && Louder();
		// Set every frame, which overrides the reach chosen when the clip started.
		feet.maxDistance = louder ? LouderReach : running ? 22f : WalkHeard;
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
				// The louder copy starts at the same sample and is pulled back if it drifts more
				// than 512 samples.
				feetLouder.timeSamples = feet.timeSamples;
				feetLouder.Play();
			}
			else if (Mathf.Abs(feetLouder.timeSamples - feet.timeSamples) > 512)
				feetLouder.timeSamples = feet.timeSamples;
			feetLouder.volume = feetVolume * LouderBy;
			return;
		}
		if (feetLouder != null && feetLouder.isPlaying)
		{
			feetLouder.Stop();
			feetLouder.clip = null;
		}
	}

	private void Think(float dt)
	{
		cooldown -= dt;
		seeTimer -= dt;
		mindTime += dt;
		switch (mind)
		{
			case Mind.Wander:
			{
				farTimer -= dt;
				if (farTimer <= 0f)
				{
					farTimer = 0.5f;
					farFromEveryone = NearestPlayer() > FarOff;
				}
				// Quicker when nobody is anywhere near.
				float quick = farFromEveryone ? 1.5f : 1f;
				// When far from everyone: a 0.14 s step, a 0.167–0.433 s hold and 450°/s turning,
				// before Pace scales them.
				Pace(0.21f / quick, 0.25f / quick, 0.65f / quick, 17f, 300f * quick);
				ChestWanted = 0f;
				GrinWanted = 0f;
				reachTo = 0f;
				surveyTimer -= dt;
				nearTimer -= dt;
				if (nearTimer <= 0f)
				{
					nearTimer = 1f;
					anyoneNear = NearestPlayer() <= LookAroundWithin;
				}
				// A survey only starts between steps, and only with someone within 50 m.
				if (surveyT < 0f && surveyTimer <= 0f && !stepping && anyoneNear) surveyT = 0f;
				if (surveyT >= 0f)
				{
					wantsToStep = false;
					surveyT += dt;
					if (surveyT >= SurveyTime)
					{
						surveyT = -1f;
						surveyTimer = SurveyEvery;
						// Restarts the stuck clock, so standing still to survey does not count as
						// being stuck.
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
						heading = OpenWay(heading + Random.Range(-80f, 80f));
						wanderTimer = Random.Range(4f, 10f);
					}
				}
				if (seeTimer <= 0f)
				{
					seeTimer = 0.2f;
					// While surveying, the sight cone follows the head (lookYaw + spin) rather
					// than the body.
					var seen = cooldown <= 0f ? Spot(false, surveyT >= 0f ? (float?)(lookYaw + spin) : null) : null;
					if (seen != null)
					{
						// Someone seen mid-survey is stared at first. Otherwise he goes straight
						// to noticing.
						Become(surveyT >= 0f ? Mind.Stare : Mind.Notice, seen);
						return;
					}
				}
				break;
			}
			case Mind.Stare:
			{
				wantsToStep = false;
				reachTo = 0f;
				if (prey == null || prey.isPlayerDead || !prey.isPlayerControlled || Hidden(prey) || Gone(prey))
				{
					Become(Mind.Pause);
					return;
				}
				if (mindTime >= StareFor)
				{
					// After a second of staring the body turns at 720°/s. It notices once within
					// 3°, or at 1.6 s at the latest.
					heading = YawTo(prey.transform.position);
					transform.rotation = Quaternion.RotateTowards(transform.rotation,
						Quaternion.Euler(0, heading, 0), StareSpin * dt);
					if (Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, heading)) < 3f || mindTime >= 1.6f)
					{
						Become(Mind.Notice, prey);
						return;
					}
				}
				break;
			}
			case Mind.Notice:
			{
				wantsToStep = false;
				if (prey != null) heading = YawTo(prey.transform.position);
				transform.rotation = Quaternion.RotateTowards(transform.rotation,
					Quaternion.Euler(0, heading, 0), 300f * dt);
				GrinWanted = 1f;
				// Screams once per notice. Become(Notice) clears screamed.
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
			}
			case Mind.Chase:
			{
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
				var target = prey.transform.position;
				heading = Maze != null ? Hunt(target, dt)
					: UseNavMesh ? (Clear(target) ? OpenWay(YawTo(target)) : NavTowards(target, dt, 0.4f))
					: OpenWay(YawTo(target));
				var gap = target - transform.position; gap.y = 0f;
				// Within 0.9 m he stops stepping but keeps facing them.
				wantsToStep = gap.magnitude > 0.9f;
				var local = WheelController.LocalPlayer;
				// The lead only catches the player on its own machine. Each copy catches its own
				// player in Mirror.
				if (local != null && Caught != null && !local.isPlayerDead && local.isPlayerControlled && Time.time >= grabAgainAt)
				{
					Vector3 to = local.transform.position - transform.position;
					// Needs to be within 1.5 m vertically and GrabRange horizontally, and Caught
					// must agree.
					if (Mathf.Abs(to.y) < 1.5f
					    && new Vector2(to.x, to.z).magnitude <= GrabRange
					    && Caught(this, local))
					{
						Become(Mind.Kill, local);
						Voice(1, ulong.MaxValue);
						return;
					}
				}
				if (mindTime >= ChaseTime)
				{
					Become(Mind.Winded);
					return;
				}
				break;
			}
			case Mind.Kill:
			{
				wantsToStep = false;
				reachTo = 1f;
				ChestWanted = 1f;
				GrinWanted = 1f;
				if (prey != null) heading = YawTo(prey.transform.position);
				transform.rotation = Quaternion.RotateTowards(transform.rotation,
					Quaternion.Euler(0, heading, 0), 400f * dt);
				// A grab that lasts over 12 s ends in a pause.
				if (mindTime > 12f)
				{
					Become(Mind.Pause);
					return;
				}
				break;
			}
			case Mind.Recover:
			{
				wantsToStep = false;
				reachTo = 0f;
				ChestWanted = 0f;
				GrinWanted = 1f;
				if (prey != null) heading = YawTo(prey.transform.position);
				transform.rotation = Quaternion.RotateTowards(transform.rotation,
					Quaternion.Euler(0, heading, 0), 300f * dt);
				if (mindTime >= ThrowRecover)
				{
					if (leaving || prey == null || prey.isPlayerDead || !prey.isPlayerControlled)
					{
						Become(leaving ? Mind.Leave : Mind.Pause);
						return;
					}
					Become(Mind.Chase, prey);
					return;
				}
				break;
			}
			case Mind.Stunned:
			{
				wantsToStep = false;
				reachTo = 0f;
				ChestWanted = 0f;
				GrinWanted = 0.15f;
				stunLeft -= dt;
				if (stunLeft <= 0f)
				{
					if (leaving)
					{
						Become(Mind.Leave);
						return;
					}
					var who = prey;
					if (who != null && !who.isPlayerDead && who.isPlayerControlled && !Hidden(who) && !Gone(who))
					{
						// Picks the chase back up where it was, and only screams for a fresh one.
						float before = chasedBefore;
						if (before <= 0f) Voice(0, ulong.MaxValue);
						Become(Mind.Chase, who);
						// Become zeroes mindTime, so the chase time is put back after it. Because
						// of this the winded clock carries on and a stun never resets it.
						mindTime = before;
						ChestWanted = 1f;
						return;
					}
					ChaseNext(who);
					return;
				}
				break;
			}
			case Mind.Enter:
			case Mind.Leave:
			{
				ChestWanted = 0f;
				reachTo = 0f;
				GrinWanted = mind == Mind.Enter ? 0.35f : 0f;
				float slow = 1f + crouch * 0.8f;
				// This first Pace call sets stride to 15, which StepLength below reads.
				Pace(0.3f * slow, 0.3f * slow, 0.6f * slow, 15f, 220f);
				var path = mind == Mind.Enter ? EnterPath : LeavePath;
				if (mind == Mind.Enter && EnterBy > 0f && path != null && pathAt < path.Length)
				{
					// Paced so the rest of the way in is walked by the time asked for.
					float left = 0f;
					var from = transform.position;
					for (int i = pathAt; i < path.Length; i++)
					{
						var part = path[i] - from; part.y = 0f;
						left += part.magnitude;
						from = path[i];
					}
					// Remaining time is floored at 0.4 s, so a deadline that has passed gives 3
					// m/s at most rather than dividing by zero or a negative number.
					float speed = Mathf.Clamp(left / Mathf.Max(0.4f, EnterBy - Time.time), 0.4f, 3f);
					// Example: 6 m left with 4 s to go gives 1.5 m/s. At stride 15 and scale 1 a
					// step is 0.745 m, so time is 0.497 s. Pace then scales by Scale / 1.15, which
					// cancels the divide by Scale here.
					float time = StepLength / speed / Scale;
					Pace(time * 0.45f, time * 0.45f, time * 0.65f, 15f, 220f);
				}
				if (path == null || pathAt >= path.Length)
				{
					if (mind == Mind.Leave)
					{
						OnLeft?.Invoke();
						Object.Destroy(gameObject);
						return;
					}
					Become(Mind.Wander);
					return;
				}
				var point = path[pathAt];
				var off = point - transform.position; off.y = 0f;
				// Within 0.45 m the next point is taken. Returning here leaves the heading
				// unchanged for this frame.
				if (off.magnitude < 0.45f)
				{
					pathAt++;
					return;
				}
				// Only the first leg out is walked on the NavMesh. Later legs go straight through
				// the door.
				heading = mind == Mind.Leave && pathAt == 0 && UseNavMesh ? NavTowards(point, dt, 0.8f) : YawTo(point);
				wantsToStep = true;
				// Leaving gives up after 25 s and removes him wherever he is.
				if (mind == Mind.Leave && mindTime > 25f)
				{
					OnLeft?.Invoke();
					Object.Destroy(gameObject);
					return;
				}
				break;
			}
			case Mind.Winded:
			{
				wantsToStep = false;
				reachTo = 0f;
				ChestWanted = 0f;
				GrinWanted = 0f;
				if (leaving)
				{
					Become(Mind.Leave);
					return;
				}
				// The jolt upright plays out before he looks round again.
				if (mindTime >= WindedFor + JoltFor)
				{
					var other = Spot(allRound: true);
					if (other != null)
					{
						Voice(0, ulong.MaxValue);
						Become(Mind.Chase, other);
						ChestWanted = 1f;
						return;
					}
					Become(Mind.Wander);
					// Gives 1.5 s before he can spot anyone again.
					cooldown = 1.5f;
					heading = OpenWay(heading + 180f);
					ForgetRoute();
					return;
				}
				break;
			}
			case Mind.Pause:
			{
				wantsToStep = false;
				reachTo = 0f;
				if (mindTime > 1f) ChestWanted = 0f;
				if (mindTime > 2f) GrinWanted = 0f;
				if (leaving)
				{
					Become(Mind.Leave);
					return;
				}
				if (mindTime >= PauseTime)
				{
					Become(Mind.Wander);
					cooldown = 1.5f;
					heading = OpenWay(heading + 180f);
					ForgetRoute();
				}
				break;
			}
		}
	}

	/// <summary>Walks with the NavMesh rather than his own wall checks.</summary>
	public bool UseNavMesh;
	/// <summary>Where he wanders to next on the NavMesh. Null picks a spot ahead of him.</summary>
	public System.Func<Vector3> RoamSpot;

	private NavMeshPath navPath;
	private Vector3[] corners;
	private int cornerAt;
	private float navTimer;
	private float navRoamTimer;
	private Vector3 navGoal;
	private Vector3 roamGoal;
	private bool roaming;
	private const float MinReplan = 0.25f;

	public System.Func<Vector3, bool> InHere;
	public System.Func<PlayerControllerB, bool> IsHidden;
	/// <summary>Only ever look for the player on this machine.</summary>
	public bool OnlyLocal;
	/// <summary>His step timings are divided by this.</summary>
	private const float Quicker = 1.15f;
	private int routeAt;

	private Vector2Int goal;
	private bool[,] searched;
	private float routeTimer;
	private float pullTimer;
	private float stuckTimer;
	private Vector3 stuckFrom;

	public override GameNetcodeStuff.PlayerControllerB Prey => prey;

	protected override PatchworkState Capture() => new()
	{
		Pos = transform.position, Yaw = transform.eulerAngles.y,
		Heading = heading, Mind = (byte)mind, Prey = PatchworkNet.Index(prey), MindTime = mindTime,
		SurveyT = surveyT, WantsToStep = wantsToStep, StunShot = stunShot, Leaving = leaving,
		Chest = ChestWanted, Grin = GrinWanted, Reach = reachTo,
		StepTime = stepTime, HoldMin = holdMin, HoldMax = holdMax, Stride = stride, TurnRate = turnRate,
	};

	protected override void Mirror(float dt)
	{
		mindTime += dt;
		if (surveyT >= 0) surveyT += dt;

		var local = WheelController.LocalPlayer;
		if (fresh)
		{
			fresh = false;
			var s = Latest;
			var next = (Mind)s.Mind;
			var who = PatchworkNet.Player(s.Prey);
			// A grab this copy already holds on the local player is not overwritten,
			// unless the lead says the same.
			var holdingMe = mind == Mind.Kill && prey != null && prey == local
			                && (PocketDimension.HeldHereBy == this || Time.time < catchPendingUntil);
			var leadAgrees = next == Mind.Kill && who == local;
			if (!holdingMe || leadAgrees)
			{
				// When the mind is unchanged only the prey is taken. Become would otherwise reset
				// screamed, the survey and the path progress.
				if (next != mind) Become(next, who); else prey = who;
				mindTime = s.MindTime;
			}
			heading = s.Heading; wantsToStep = s.WantsToStep; stunShot = s.StunShot; leaving = s.Leaving;
			ChestWanted = s.Chest; GrinWanted = s.Grin; reachTo = s.Reach;
			stepTime = s.StepTime; holdMin = s.HoldMin; holdMax = s.HoldMax; stride = s.Stride; turnRate = s.TurnRate;
			surveyT = s.SurveyT;
			// A shorter hold range from the lead cuts a wait already begun.
			if (hold > holdMax) hold = holdMax;
		}

		bool facing = prey != null && (mind is Mind.Notice or Mind.Kill or Mind.Recover || (mind == Mind.Stare && mindTime >= StareFor));
		if (facing)
		{
			heading = YawTo(prey.transform.position);
			transform.rotation = Quaternion.RotateTowards(transform.rotation,
				Quaternion.Euler(0, heading, 0), (mind == Mind.Stare ? StareSpin : 400f) * dt);
		}
		Correct(dt, !facing);

		// A copy catches its own local player too, with a slightly longer reach, and asks the lead.
		if (mind == Mind.Chase && local != null && Caught != null && !local.isPlayerDead
		    && local.isPlayerControlled && Time.time >= grabAgainAt && Time.time >= catchPendingUntil)
		{
			Vector3 to = local.transform.position - transform.position;
			// A copy gets a little more reach than the lead.
			if (Mathf.Abs(to.y) < 1.5f
			    && new Vector2(to.x, to.z).magnitude <= GrabRange + 0.3f * Bigness
			    && Caught(this, local))
			{
				Become(Mind.Kill, local);
				// For 1.5 s the lead's states cannot undo this grab, and no second catch is asked
				// for.
				catchPendingUntil = Time.time + 1.5f;
				PlayVoice(1);
				PatchworkNet.Ask(this, PatchworkNet.Asks.Caught, local);
			}
		}
	}

	protected override void CaughtThere(PlayerControllerB who, ulong sender)
	{
		// A repeated catch of the same player is ignored. A catch while busy is released straight
		// away.
		if (mind == Mind.Kill && prey == who) return;
		if (mind is Mind.Kill or Mind.Enter or Mind.Leave) { PatchworkNet.Free(this, who, null, 0f); return; }
		Become(Mind.Kill, who);
		Voice(1, sender);
	}

	protected override void PlayVoice(int kind)
	{
		// The maw clip plays at full volume. Without it the scream plays at ScreamVolume.
		var maw = kind == 1 ? Maw?.Invoke() : null;
		var clip = maw;
		clip ??= Scream?.Invoke();
		if (clip != null && screamSource != null)
			screamSource.PlayOneShot(clip, maw != null ? 1f : ScreamVolume);
	}

	// Seeing him raises the local player's fear: a jump after a while unseen, a slow rise otherwise.
	private void Fear(float dt)
	{
		var local = WheelController.LocalPlayer;
		if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;
		sightTimer -= dt;
		unseenFor += dt;
		if (sightTimer > 0) return;
		sightTimer = 0.2f;
		var at = Joints["Spine2"].position;
		if (Vector3.Distance(local.transform.position, at) > FarOff) return;
		bool seen;
		// If the sight test throws, nothing is counted this check.
		try { seen = local.HasLineOfSightToPosition(at); } catch { return; }
		if (!seen) return;
		// unseenFor starts at 99, so the first sighting always jumps the fear level.
		if (unseenFor > 6f) local.JumpToFearLevel(ScreamVolume, true);
		else local.IncreaseFearLevelOverTime(0.4f);
		unseenFor = 0f;
	}

	protected override void StunForHere(PlayerControllerB by, float seconds)
	{
		if (Dying || !Stalks) return;
		// Holding someone: another machine's captive is freed through the network,
		// the local one is rescued from the pocket.
		if (mind == Mind.Kill)
		{
			if (prey != null && prey != WheelController.LocalPlayer)
			{
				if (Networked && by != prey) PatchworkNet.Free(this, prey, by, seconds);
			}
			else if (by == null || by != WheelController.LocalPlayer)
				PocketDimension.Instance?.RescueFrom(this, () => StunFor(by, seconds));
			return;
		}
		if (mind is Mind.Enter or Mind.Leave) return;
		// A second stun while stunned keeps the longer time left rather than adding them.
		if (mind == Mind.Stunned) { stunLeft = Mathf.Max(stunLeft, seconds); if (by != null) prey = by; return; }
		// Remembers how far into a chase the stun came, for picking it back up.
		chasedBefore = mind == Mind.Chase ? mindTime : 0f;
		Become(Mind.Stunned, by != null ? by : prey);
		stunLeft = seconds; stunShot = false;
	}

	protected override void StruckHere(PlayerControllerB by, bool shot)
	{
		if (Dying) return;
		if (shot)
		{
			// A shotgun's pellets all arrive in one frame. One is all it can be.
			if (Time.frameCount == shotFrame) return;
			shotFrame = Time.frameCount;
		}
		if (!Stalks || mind is Mind.Kill or Mind.Enter or Mind.Leave) return;
		// A shot stuns for 3 s, any other hit for 1.5 s.
		float seconds = shot ? StunShot : StunHit;
		if (mind == Mind.Stunned) { stunLeft = Mathf.Max(stunLeft, seconds); stunShot |= shot; if (by != null) prey = by; return; }
		chasedBefore = mind == Mind.Chase ? mindTime : 0f;
		var who = by != null ? by : prey;
		Become(Mind.Stunned, who);
		stunLeft = seconds; stunShot = shot;
	}

	protected override void ProvokedHere(PlayerControllerB by)
	{
		if (Dying || !Stalks || by == null || by.isPlayerDead) return;
		if (mind is Mind.Wander or Mind.Pause or Mind.Winded) Become(Mind.Notice, by);
		else if (mind == Mind.Chase) prey = by;
	}

	public Vector3[] EnterPath;
	public Vector3[] LeavePath;
	public Vector3? DoorAt;
	public System.Action OnLeft;
	private int pathAt;
	private bool leaving;
	private float crouch;

	public void ComeIn(Vector3[] path) { EnterPath = path; Become(Mind.Enter); }

	/// <summary>Walk out along the path. A grab in progress is finished first.</summary>
	public void GoBack(Vector3[] path)
	{
		LeavePath = path;
		leaving = true;
		// During a grab, leaving is only flagged. Letting go, recovering or pausing then sends him
		// out.
		if (mind != Mind.Kill) Become(Mind.Leave);
	}

	/// <summary>Walking a path through a door, where the wall check does not stop his steps.</summary>
	private bool ThroughTheDoor => mind == Mind.Enter || mind == Mind.Leave && pathAt >= 1;

	public bool Engaged => mind is Mind.Notice or Mind.Stare or Mind.Chase or Mind.Stunned or Mind.Kill or Mind.Winded or Mind.Recover;

	/// <summary>
	/// NavMesh way to somewhere on it, re-planned every so often rather than every frame.
	/// </summary>
	private float NavTowards(Vector3 goal, float dt, float every)
	{
		navTimer -= dt;
		// Replans when the timer runs out, or when the goal has moved over 1 m and at least
		// MinReplan has passed. With every = 0.4 that needs navTimer <= 0.15, which is 0.25 s
		// since the last plan.
		if (navTimer <= 0f || (goal - navGoal).sqrMagnitude > 1f && navTimer <= every - MinReplan)
		{
			navTimer = every;
			navGoal = goal;
			navPath ??= new NavMeshPath();
			// Cleared first, so a failed plan falls back to a straight line to the goal.
			corners = null;
			if (NavMesh.SamplePosition(transform.position, out var h, 2.5f, NavMesh.AllAreas)
			    && NavMesh.SamplePosition(goal, out var g, 2.5f, NavMesh.AllAreas)
			    && NavMesh.CalculatePath(h.position, g.position, NavMesh.AllAreas, navPath)
			    && navPath.status != NavMeshPathStatus.PathInvalid)
			{
				corners = navPath.corners;
				// Corner 0 is where he already stands.
				cornerAt = 1;
			}
		}
		if (corners == null || corners.Length < 2) return OpenWay(YawTo(goal));
		while (cornerAt < corners.Length - 1)
		{
			var nd = corners[cornerAt] - transform.position; nd.y = 0;
			// Only drop a corner he is at, or one whose next corner is already in clear view.
			if (nd.magnitude > 0.6f && !Clear(corners[Mathf.Min(cornerAt + 1, corners.Length - 1)])) break;
			cornerAt++;
		}
		return OpenWay(YawTo(corners[Mathf.Min(cornerAt, corners.Length - 1)]));
	}

	private PlayerControllerB Someone()
	{
		var round = StartOfRound.Instance;
		if (round == null || round.allPlayerScripts == null) return null;
		PlayerControllerB pick = null;
		int seen = 0;
		foreach (var p in round.allPlayerScripts)
		{
			if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
			if (!InHereAt(p.transform.position) || Hidden(p)) continue;
			// One pass picks uniformly: the k-th eligible player replaces the pick with chance
			// 1/k, so three players each end up at 1/3.
			if (Random.Range(0, ++seen) == 0) pick = p;
		}
		return pick;
	}

	private void NavRoam(float dt)
	{
		navRoamTimer -= dt;
		// Arriving, timing out or getting stuck picks a new spot.
		Vector3 there = roamGoal - transform.position; there.y = 0;
		if (!roaming || there.magnitude < 1.2f || navRoamTimer <= 0f || Stuck(dt))
		{
			roaming = true;
			navRoamTimer = Random.Range(6f, 10f);
			// Sometimes drawn to a player in here.
			var at = Random.value < RoamDrawn ? (OnlyLocal ? WheelController.LocalPlayer : Someone()) : null;
			if (at != null && !at.isPlayerDead && InHereAt(at.transform.position) && !Hidden(at))
				roamGoal = at.transform.position
				           + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
			else
				roamGoal = RoamSpot != null ? RoamSpot() : transform.position + Dir(heading + Random.Range(-90f, 90f)) * 6f;
			// The spot is moved onto the NavMesh if one lies within 4 m. Otherwise it is left as
			// picked.
			if (NavMesh.SamplePosition(roamGoal, out var on, 4f, NavMesh.AllAreas)) roamGoal = on.position;
			// Forces NavTowards to plan right away.
			navTimer = 0;   // and re-route for it this frame
		}
		heading = NavTowards(roamGoal, dt, 1f);
	}

	private bool InHereAt(Vector3 p) => InHere != null ? InHere(p) : Maze == null || Maze.Contains(p);

	private void ChaseNext(PlayerControllerB lost)
	{
		var other = Spot(allRound: true);
		if (other != null && other != lost && !Hidden(other) && !Gone(other))
		{
			Voice(0, ulong.MaxValue);
			Become(Mind.Chase, other);
			ChestWanted = 1f;
			return;
		}
		Become(Mind.Pause);
	}

	private void Become(Mind next, PlayerControllerB who = null)
	{
		// Breathing only plays on entering Winded, not on every call.
		if (next == Mind.Winded && mind != Mind.Winded)
		{
			var breath = Breathing?.Invoke();
			if (breath != null && screamSource != null) screamSource.PlayOneShot(breath, 1f);
		}
		if (next is Mind.Enter or Mind.Leave) pathAt = 0;
		// Any change of mind makes NavRoam choose a new spot.
		roaming = false;
		// Being noticed, stared at or chased frightens the local player.
		var local = WheelController.LocalPlayer;
		// Copies run this as well, so each machine frightens its own player: 0.6 for a stare, 0.85
		// for a notice, 1 for a chase.
		if (local != null && who == local && next is Mind.Notice or Mind.Chase or Mind.Stare)
			if (!local.isPlayerDead) local.JumpToFearLevel(next == Mind.Stare ? 0.6f : next == Mind.Chase ? 1f : 0.85f);
		mind = next;
		mindTime = 0f;
		prey = who;
		if (next == Mind.Notice) { screamed = false; eyeSpin = 0f; }
		surveyT = -1f;
		// Every change of mind ends a survey and restarts its timer.
		surveyTimer = SurveyEvery;
	}

	private void Pace(float time, float min, float max, float angle, float turn)
	{
		// Timings grow with his size, so a bigger him takes slower steps.
		float r = Scale / Quicker;
		// At scale 1 the chase step of 0.14 s becomes 0.122 s.
		stepTime = time * r; holdMin = min * r; holdMax = max * r;
		stride = angle; turnRate = turn;
		if (hold > max) hold = max;
	}

	/// <summary>
	/// The nearest player he can see from his head: within his sight range, in front of
	/// him unless close or looking all round, not hidden and not behind a wall.
	/// </summary>
	/// <param name="lookingYaw">
	/// When set, the way he is looking relative to his body, used instead of his facing.
	/// </param>
	private PlayerControllerB Spot(bool allRound = false, float? lookingYaw = null)
	{
		var round = StartOfRound.Instance;
		if (round == null || round.allPlayerScripts == null) return null;
		PlayerControllerB pick = null;
		float closest = float.MaxValue;
		var from = Head.position;
		var facing = transform.forward; facing.y = 0;
		if (lookingYaw.HasValue) facing = Dir(transform.eulerAngles.y + lookingYaw.Value);
		foreach (var p in round.allPlayerScripts)
		{
			if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
			if (OnlyLocal && p != WheelController.LocalPlayer) continue;
			// Uses the eye camera when there is one, otherwise 1.5 m above the feet.
			var at = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.5f;
			float dist = Vector3.Distance(from, at);
			float reach = SeeRange * Noticeable(p);
			// Anyone out of range or no closer than the current pick is skipped before the
			// costlier checks.
			if (dist >= reach || dist >= closest) continue;
			// Close by he notices them whichever way he is facing.
			if (!allRound && dist > 3f)
			{
				var toThem = at - from; toThem.y = 0;
				// The cone's half-angle is 75°, narrowed to 55° while looking round.
				if (Vector3.Angle(facing, toThem) > (lookingYaw != null ? 55f : 75f)) continue;
			}
			if (Hidden(p)) continue;
			if (Physics.Linecast(from, at, WallMask, QueryTriggerInteraction.Ignore)) continue;
			pick = p; closest = dist;
		}
		return pick;
	}

	// -------------------------------------------------------------------------
	// Finding the player in a wing
	//
	// Around the wing he walks tile to tile through the gaps between them,
	// searching tiles he has not been on, and heads towards the nearest player
	// he can smell when there is one.
	// -------------------------------------------------------------------------

	private float farTimer;
	private bool farFromEveryone;
	private float nearTimer;
	private bool anyoneNear = true;

	/// <summary>The player has left the area he hunts in.</summary>
	private bool Gone(PlayerControllerB player) => (Maze != null || InHere != null) && !InHereAt(player.transform.position);

	/// <summary>How long nobody has been in his wing.</summary>
	private float emptyFor;
	private const float GoneAfter = 10f;

	private void Lonely(float dt)
	{
		// In a maze wing, he goes away once nobody has been in it for a while.
		if (Maze == null) return;
		// Infinity means nobody is in the wing.
		if (NearestPlayer() < float.PositiveInfinity) { emptyFor = 0f; return; }
		emptyFor += dt;
		// He never goes while holding someone.
		if (emptyFor >= GoneAfter && mind != Mind.Kill) Object.Destroy(gameObject);
	}

	/// <summary>Distance to the nearest living player in here, or infinity if there is none.</summary>
	private float NearestPlayer()
	{
		var round = StartOfRound.Instance;
		float best = float.PositiveInfinity;
		if (round == null || round.allPlayerScripts == null) return best;
		foreach (var p in round.allPlayerScripts)
			if (p != null && p.isPlayerControlled && !p.isPlayerDead && InHereAt(p.transform.position))
				best = Mathf.Min(best, Vector3.Distance(p.transform.position, transform.position));
		return best;
	}

	private bool Hidden(PlayerControllerB player)
	{
		if (Maze != null && Maze.InCloset(player.transform.position)) return true;
		if (IsHidden != null && IsHidden(player)) return true;
		return StalkerUnseen.Hidden(player);
	}

	/// <summary>Where the nearest player in the maze is, by walking distance. Null without a maze.</summary>
	private Vector3? Scent()
	{
		var round = StartOfRound.Instance;
		if (round == null || round.allPlayerScripts == null || Maze == null) return null;
		var from = Maze.TileOf(transform.position);
		var far = Maze.Distances(from);
		Vector3? at = null;
		int closest = int.MaxValue;
		foreach (var p in round.allPlayerScripts)
		{
			if (p == null || !p.isPlayerControlled || p.isPlayerDead || !Maze.Contains(p.transform.position)) continue;
			if (Hidden(p)) continue;
			var tile = Maze.TileOf(p.transform.position);
			// A negative distance means the tile cannot be reached.
			int d = far[tile.x, tile.y];
			if (d < 0 || d >= closest) continue;
			closest = d;
			at = p.transform.position;
		}
		return at;
	}

	/// <summary>
	/// Chasing through the maze: straight at them when the way is clear, otherwise along
	/// a tile route to their tile, rebuilt when they change tile, he leaves the route,
	/// gets stuck or every half second.
	/// </summary>
	private float Hunt(Vector3 at, float dt)
	{
		if (Clear(at)) { ForgetRoute(); return OpenWay(YawTo(at)); }
		var here = Maze.TileOf(transform.position);
		var there = Maze.TileOf(at);
		routeTimer -= dt;
		// Stuck is tested last, so its clock only advances on frames when no other reason has
		// already rebuilt the route.
		if (routeTimer <= 0f || routeTiles.Count == 0 || there != goal || !routeTiles.Contains(here) || Stuck(dt))
		{
			routeTimer = 0.5f;
			goal = there;
			RouteTo(here, there, at);
		}
		else route[route.Count - 1] = at;
		return Follow();
	}

	private void ForgetRoute()
	{
		routeTiles.Clear();
		route.Clear();
		routeAt = 0;
	}

	/// <summary>
	/// Where to search next from here in the wing: one of the nearest tiles not yet
	/// searched, at least two tiles away, or, when a player can be smelled, a tile
	/// near where they are.
	/// </summary>
	private void SearchFrom(Vector2Int here)
	{
		var far = Maze.Distances(here);

		var candidates = new List<(int Dist, Vector2Int At)>();
		// Once everything has been searched, start over.
		for (int pass = 0; pass < 2 && candidates.Count == 0; pass++)
		{
			for (int x = 0; x < Maze.Size; x++)
				for (int y = 0; y < Maze.Size; y++)
					if (!searched[x, y] && far[x, y] >= 2) candidates.Add((far[x, y], new Vector2Int(x, y)));
			if (candidates.Count == 0) searched = new bool[Maze.Size, Maze.Size];
		}

		if (candidates.Count == 0) { ForgetRoute(); heading = OpenWay(heading + 180f); return; }

		var scent = Scent();
		if (scent != null)
		{
			var mark = Maze.TileOf(scent.Value)
				+ new Vector2Int(Random.Range(-2, 3), Random.Range(-2, 3));
			var towards = new List<(float Dist, Vector2Int At)>();
			for (int x = 0; x < Maze.Size; x++)
				for (int y = 0; y < Maze.Size; y++)
				{
					int s = far[x, y];
					// Between two and six tiles away, scored by closeness to the scent.
					if (s < 2 || s > 6) continue;
					var away = Mathf.Abs(x - mark.x) + Mathf.Abs(y - mark.y);
					// Example: 3 tiles from the mark, 4 steps away and already searched scores 3 +
					// 1.6 + 2.5 = 7.1. Lower is better.
					towards.Add((away + 0.4f * s + (searched[x, y] ? 2.5f : 0f), new Vector2Int(x, y)));
				}
			if (towards.Count > 0)
			{
				towards.Sort((a, b) => a.Dist.CompareTo(b.Dist));
				// A random pick from the best four keeps him from walking the same way each time.
				goal = towards[Random.Range(0, Mathf.Min(4, towards.Count))].At;
				RouteTo(here, goal, Maze.Centre(goal));
				return;
			}
		}

		candidates.Sort((a, b) => a.Dist.CompareTo(b.Dist));
		goal = candidates[Random.Range(0, Mathf.Min(4, candidates.Count))].At;
		RouteTo(here, goal, Maze.Centre(goal));
	}

	private void Roam(float dt)
	{
		var here = Maze.TileOf(transform.position);
		if (searched == null) searched = new bool[Maze.Size, Maze.Size];
		searched[here.x, here.y] = true;
		// Stepping off the route counts as arriving and picks a new search.
		bool offRoute = routeTiles.Count > 0 && !routeTiles.Contains(here);
		if (routeTiles.Count == 0 || here == goal || offRoute || Stuck(dt)) SearchFrom(here);
		heading = Follow();
	}

	private readonly List<Vector2Int> routeTiles = new();
	// Through the gaps between tiles, then to the end point.
	private readonly List<Vector3> route = new();

	private void RouteTo(Vector2Int from, Vector2Int to, Vector3 end)
	{
		ForgetRoute();
		routeTiles.AddRange(Maze.Path(from, to));
		// With no tile path the route is just the end point.
		if (routeTiles.Count == 0) routeTiles.Add(from);
		for (int i = 0; i + 1 < routeTiles.Count; i++) route.Add(Maze.Gap(routeTiles[i], routeTiles[i + 1]));
		route.Add(end);
		// The stuck clock starts again for each route.
		stuckFrom = transform.position;
		stuckTimer = 0f;
	}

	private float Follow()
	{
		if (route.Count == 0) return heading;
		// Forward by the tile he is standing on, never back by it.
		int at = routeTiles.LastIndexOf(Maze.TileOf(transform.position));
		if (at > routeAt) routeAt = Mathf.Min(at, route.Count - 1);
		var ahead = route[routeAt] - transform.position; ahead.y = 0;
		if (ahead.magnitude < 0.6f && routeAt < route.Count - 1) routeAt++;
		// Every so often skip up to two points whose way is already clear.
		pullTimer -= Time.deltaTime;
		if (pullTimer <= 0f)
		{
			pullTimer = MinReplan;
			for (int pull = 0; pull < 2 && routeAt + 1 < route.Count && Clear(route[routeAt + 1]); pull++)
				routeAt++;
		}
		return OpenWay(YawTo(route[routeAt]));
	}

	/// <summary>He has barely moved for three seconds.</summary>
	private bool Stuck(float dt)
	{
		// Moving more than 0.5 m restarts the clock.
		if ((transform.position - stuckFrom).sqrMagnitude > 0.25f) { stuckFrom = transform.position; stuckTimer = 0; return false; }
		stuckTimer += dt;
		if (stuckTimer < 3f) return false;
		// Reported once, then the clock restarts, so it fires again only after another 3 s.
		stuckTimer = 0;
		return true;
	}

	/// <summary>Nothing in the way from him to a point, checked from a little above the floor.</summary>
	private bool Clear(Vector3 to)
	{
		var from = transform.position + Vector3.up * 0.9f;
		var delta = to - transform.position; delta.y = 0;
		float dist = delta.magnitude;
		// A WallMask of 0 means no wall checks at all.
		if (dist < 0.05f || WallMask == 0) return true;
		return !Physics.SphereCast(from, 0.3f, delta / dist, out _, dist, WallMask, QueryTriggerInteraction.Ignore);
	}

	private static Vector3 Dir(float yaw) => Quaternion.Euler(0, yaw, 0) * Vector3.forward;

	private float YawTo(Vector3 at)
	{
		var d = at - transform.position;
		// Unity yaw: 0 faces +Z and 90 faces +X.
		return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
	}

	private bool Blocked(Vector3 way, float distance)
	{
		return WallMask != 0 && Physics.SphereCast(transform.position + Vector3.up * 0.9f, 0.3f,
			way, out _, distance, WallMask, QueryTriggerInteraction.Ignore);
	}

	/// <summary>
	/// Nearest heading to the wish that is not blocked, trying both sides in a random order.
	/// </summary>
	private float OpenWay(float want)
	{
		float sign = Random.value < 0.5f ? 1f : -1f;
		// Tries straight ahead, then each offset on both sides. The random sign means neither side
		// is always tried first.
		foreach (float off in new[] { 0f, 35f, 70f, 110f, 150f, 180f })
		{
			if (!Blocked(Dir(want + off * sign), 1.2f)) return want + off * sign;
			if (off > 0f && off < 180f && !Blocked(Dir(want - off * sign), 1.2f)) return want - off * sign;
		}
		// When every way is blocked he turns back regardless.
		return want + 180f;
	}

	// Eased rather than linear, which put the pelvis shunting sideways every step.
	private static float Ease(float t) => t * t * (3f - 2f * t);

	/// <summary>
	/// At scale 1, stride 17 gives 2.88 * sin 17° = 0.842 m, and the chase stride of 24 gives 1.171
	/// m.
	/// </summary>
	private float StepLength => 2.88f * Scale * Mathf.Sin(stride * Mathf.Deg2Rad);

	private float Scale => Mathf.Max(0.01f, transform.lossyScale.y);

	private void Step(float dt)
	{
		dt *= Quickness();
		float here = transform.eulerAngles.y;
		if (stepping)
		{
			here = Mathf.MoveTowardsAngle(here, heading, turnRate * dt);
			transform.rotation = Quaternion.Euler(0, here, 0);
			float from = Ease(stepT);
			stepT = Mathf.Min(1f, stepT + dt / stepTime);
			// Only the part of the step along the heading moves him forward.
			float ahead = Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(here, heading) * Mathf.Deg2Rad));
			var way = Dir(here);
			// Going through a door, the wall check does not stop him.
			if (ThroughTheDoor || !Blocked(way, 0.45f))
				transform.position += way * ((Ease(stepT) - from) * StepLength * ahead);
			if (stepT >= 1f)
			{
				stepping = false;
				// Each step ends with a random wait before the next.
				hold = Random.Range(holdMin, holdMax);
				Footfall();
			}
		}
		else
		{
			hold -= dt;
			// A step is also taken to turn, except while noticing, pausing or staring.
			bool turning = Mathf.Abs(Mathf.DeltaAngle(here, heading)) > 8f;
			if (hold <= 0f && (wantsToStep || (turning && mind != Mind.Notice && mind != Mind.Pause && mind != Mind.Stare)))
			{
				stepping = true;
				stepT = 0f;
				// Legs alternate on every step.
				leftSwings = !leftSwings;
			}
		}
	}

	private void Footfall()
	{
		// Each footfall kicks the zip pull one way or the other.
		pullSpeed += (Random.value < 0.5f ? 1f : -1f) * (160f + Random.value * 80f);
	}

	private void Look(float dt)
	{
		if (mind == Mind.Winded)
		{
			lookYawTo = 0f; lookPitchTo = -25f; tiltTo = 8f; lookTimer = 0.5f;
		}
		else if (mind == Mind.Stare && prey != null)
		{
			var toEye = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position) - Head.position;
			var local = transform.InverseTransformDirection(toEye);
			lookYawTo = 0f;
			var want = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - lookYaw;
			// Turns a little faster after the first 0.15 s of staring.
			spin += Mathf.MoveTowards(0f, Mathf.DeltaAngle(spin, want), (mindTime < 0.15f ? 300f : 900f) * dt);
			lookPitchTo = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
			tiltTo = 16f; lookTimer = 0.3f;
		}
		else if (prey != null && mind != Mind.Wander)
		{
			var toEye = (prey.gameplayCamera != null ? prey.gameplayCamera.transform.position : prey.transform.position) - Head.position;
			var local = transform.InverseTransformDirection(toEye);
			// Toward where they are, limited to how far his neck turns.
			lookYawTo = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
			lookPitchTo = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
			tiltTo = mind == Mind.Notice ? 22f : 10f;
			// The eyes spin for the first half second of noticing.
			if (mind == Mind.Notice && mindTime < 0.5f) eyeSpin += dt * StareSpin;
		}
		else if (surveyT >= 0)
		{
			// Looking around: the head turns a full circle over the survey.
			lookYawTo = 0f; lookPitchTo = 4f;
			// SmoothStep starts and ends the full circle slowly, and reaches it exactly as the
			// survey ends.
			spin = 360f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(surveyT / SurveyTime));
			tiltTo = Mathf.Sin(spin * Mathf.Deg2Rad) * 10f;
			lookTimer = 0.3f;
		}
		else
		{
			lookTimer -= dt;
			// Idle glances in random directions.
			if (lookTimer <= 0f)
			{
				lookYawTo = Random.Range(-55f, 55f);
				lookPitchTo = Random.Range(-15f, 20f);
				tiltTo = Random.Range(-14f, 14f);
				lookTimer = Random.Range(0.8f, 2.8f);
			}
		}
		float rate = (prey != null && mind != Mind.Wander) ? 400f : surveyT >= 0 ? 300f : 170f;
		lookYaw = Mathf.MoveTowards(lookYaw, lookYawTo, rate * dt);
		// Unwound through DeltaAngle, so a spin of 360 counts as 0 and the head does not turn a
		// full circle back.
		if (mind != Mind.Stare && surveyT < 0) spin = Mathf.MoveTowards(Mathf.DeltaAngle(0, spin), 0f, 400f * dt);
		lookPitch = Mathf.MoveTowards(lookPitch, lookPitchTo, rate * dt);
		tilt = Mathf.MoveTowards(tilt, tiltTo, 60f * dt);

		reach = Mathf.MoveTowards(reach, reachTo, dt * 2.5f);
	}

	private void Pose(float dt)
	{
		float t = Time.time;
		float from = Ease(stepT);
		float lift = stepping ? Mathf.Sin(Mathf.PI * stepT) : 0;

		float stepAngle = stride;
		float swingLeg = Mathf.Lerp(stepAngle, -stepAngle, from) - lift * 22f;
		float backKnee = lift * 85f;
		// The ankle cancels the hip and knee so the foot stays level, plus a toe point while
		// lifted.
		float anklePoint = -(swingLeg + backKnee) + lift * 34f;
		float stanceLeg = Mathf.Lerp(-stepAngle, stepAngle, from);
		float stanceKnee = 2f + lift * 3f;
		// Keeps the standing foot flat on the ground.
		float stanceAnkle = -(stanceLeg + stanceKnee);
		var swing = leftSwings ? (HipL, KneeL, AnkleL) : (HipR, KneeR, AnkleR);
		var stance = leftSwings ? (HipR, KneeR, AnkleR) : (HipL, KneeL, AnkleL);

		Bend(swing.Item1, swingLeg, 0, 0);
		Bend(swing.Item2, backKnee, 0, 0);
		Bend(swing.Item3, anklePoint, 0, 0);
		Bend(stance.Item1, stanceLeg, 0, 0);
		Bend(stance.Item2, stanceKnee, 0, 0);
		Bend(stance.Item3, stanceAnkle, 0, 0);

		float swingUp = leftSwings ? swingLeg : stanceLeg;
		float stanceDown = leftSwings ? stanceLeg : swingLeg;
		float swingSide = leftSwings ? 1f : -1f;
		// The hips drop as the standing leg leans away from upright.
		Hips.localPosition = new Vector3(swingSide * (0.012f + lift * 0.03f),
			HipHeight - Leg * (1f - Mathf.Cos(stanceLeg * Mathf.Deg2Rad))
			+ lift * 0.02f, 0);
		Bend(Hips, 0, -swingSide * 5f * (from * 2f - 1f), swingSide * lift * 4f);

		float breath = Mathf.Sin(t * 1.4f);
		Bend(Spine, lift * 7f + breath * 1.5f, 0, -swingSide * lift * 3f);
		Bend(Neck, -lookPitch * .3f - lift * 2f, lookYaw * .35f, 0);
		Bend(Head, -lookPitch * .85f + lift * 4f, lookYaw * .65f + spin, tilt + Mathf.Sin(t * .85f) * 3f);

		{
			// The eyes lead the head towards where he is looking, with a little drift.
			float stare = Mathf.Clamp((lookYawTo - lookYaw * .5f) / 60f, -1f, 1f) * .012f;
			float rise = Mathf.Clamp((lookPitchTo - lookPitch * .5f) / 40f, -1f, 1f) * .008f;
			EyeL.localPosition = eyeLRest + new Vector3(
				stare + (Mathf.PerlinNoise(t * .8f, 1.3f) - .5f) * .004f,
				rise + (Mathf.PerlinNoise(t * .8f, 5.1f) - .5f) * .004f, 0);
			EyeR.localPosition = eyeRRest + new Vector3(
				stare + (Mathf.PerlinNoise(t * .8f, 9.7f) - .5f) * .004f,
				rise + (Mathf.PerlinNoise(t * .8f, 2.2f) - .5f) * .004f, 0);
			Bend(EyeL, 0, 0, Mathf.Sin(t * .9f) * 8f + eyeSpin);
			Bend(EyeR, 0, 0, Mathf.Sin(t * .9f + 2f) * 8f - eyeSpin);
		}

		// Frame-rate independent easing: at 60 fps each frame closes 11% of the gap.
		float accel = 1f - Mathf.Exp(-dt * 7f);
		float seekL = (stanceDown * .8f) - armL;
		float seekR = (swingUp * .8f) - armR;
		armL += seekL * accel;
		armR += seekR * accel;

		Bend(ShoulderL, armL - reach * 48f, 0, -reach * 6f);
		Bend(ShoulderR, armR - reach * 44f, 0, reach * 6f);
		Bend(ElbowL, -Mathf.Max(0, -armL) * .5f - reach * 12f, 0, 0);
		Bend(ElbowR, -Mathf.Max(0, -armR) * .5f - reach * 12f, 0, 0);

		// A different phase on each side so they don't move together.
		float tremble = Mathf.PerlinNoise(t * 1.7f, 3.3f);
		for (int i = 0; i < FingersL.Count; i++)
			Bend(FingersL[i], -tremble * 8f * (i % 2) - reach * 10f, 0, -tremble * 3f
				- reach * (i - 2f) * 7f);

		tremble = Mathf.PerlinNoise(t * 1.7f, 7.1f);
		for (int i = 0; i < FingersR.Count; i++)
			Bend(FingersR[i], -tremble * 8f * (i % 2) - reach * 10f, 0, tremble * 3f
				+ reach * (i - 2f) * 7f);

		// Swinging with the stride and never settling.
		for (int i = 0; i < Rags.Count; i++)
			Bend(Rags[i], Mathf.Sin(t * 2f + i) * 3.0f + lift * 9f * Mathf.Sin(i * 1.7f),
				0, Mathf.Cos(t * 1.3f + i * 1.3f) * 5f);

		// A damped spring that settles back after each footfall kick.
		pullSpeed += (-pullSwing * 60f - pullSpeed * 2.5f) * dt;
		pullSwing += pullSpeed * dt;
		Bend(ZipPull, pullSwing, 0, pullSwing * .4f);

		// Stunned: holding his chest when shot, his face otherwise, eased in and out.
		stunPose = Mathf.MoveTowards(stunPose, mind == Mind.Stunned ? 1f : 0f, dt * (mind == Mind.Stunned ? 7f : 3f));
		if (stunPose > .001f)
		{
			float k = Ease(stunPose);
			var target = stunShot ? StalkerShape.HoldingChest : StalkerShape.HoldingFace;
			foreach (var (name, v) in target)
			{
				if (!Joints.TryGetValue(name, out var j)) continue;
				// Blends from the pose already set this frame towards the held pose. At k = 1 the
				// walk is fully overridden.
				j.localRotation = Quaternion.Slerp(j.localRotation, rest[j] * Quaternion.Euler(v.X, v.Y, v.Z), k);
			}
			if (mind == Mind.Stunned)
				Spine.localRotation *= Quaternion.Euler(Mathf.Sin(t * 38f) * 1.5f * k, 0, Mathf.Sin(t * 29f) * 1.2f * k);
		}

		// Winded: bent over panting, then a jolt upright as it ends.
		bool windedNow = mind == Mind.Winded && mindTime < WindedFor;
		// 3.333 is 1 / JoltFor, so the bent-over pose fades out within the jolt.
		windPose = Mathf.MoveTowards(windPose, windedNow ? 1f : 0f, dt * (windedNow ? 1.8f : 3.3333333f));
		float jolting = mind == Mind.Winded && mindTime >= WindedFor
			? Mathf.Sin(Mathf.Clamp01((mindTime - WindedFor) / JoltFor) * Mathf.PI) : 0f;
		joltPose = mind == Mind.Winded && mindTime >= WindedFor ? jolting : Mathf.MoveTowards(joltPose, 0f, dt * 6f);
		if (windPose > .001f || joltPose > .001f)
		{
			float k = Ease(windPose);
			float pant = Mathf.Sin(t * 8.5f) * k;
			foreach (var (hip, knee, ankle) in new[] { (HipL, KneeL, AnkleL), (HipR, KneeR, AnkleR) })
			{
				// Wind and crouch multiply onto the walking pose, so every joint they touch must
				// already have been reset by Bend earlier this frame. Without that reset the turn
				// would grow every frame.
				hip.localRotation *= Quaternion.Euler(-12f * k, 0, 0);
				// The knee bends twice as far as the hip and ankle lean, so the thigh and foot
				// angles cancel and the foot stays flat.
				knee.localRotation *= Quaternion.Euler(24f * k, 0, 0);
				ankle.localRotation = ankle.localRotation * Quaternion.Euler(-12f * k, 0, 0);
			}
			// The drop matches the 12° lean: 1.44 * (1 - cos 12°) = 0.031 m.
			Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(12f * Mathf.Deg2Rad)) * k;
			Spine.localRotation *= Quaternion.Euler(40f * k + pant * 3f - joltPose * 12f, 0, 0);
			Neck.localRotation *= Quaternion.Euler(14f * k - joltPose * 10f, 0, 0);
			Head.localRotation *= Quaternion.Euler(18f * k - joltPose * 14f, 0, 0);
			ShoulderL.localRotation *= Quaternion.Euler(-34f * k + pant * 2f, 0, -4f * k);
			ShoulderR.localRotation *= Quaternion.Euler(-34f * k + pant * 2f, 0, 4f * k);
		}

		// Crouching to fit through a door.
		if (crouch > .001f)
		{
			float k = Ease(crouch);
			foreach (var (hip, knee, ankle) in new[] { (HipL, KneeL, AnkleL), (HipR, KneeR, AnkleR) })
			{
				hip.localRotation *= Quaternion.Euler(-45f * k, 0, 0);
				knee.localRotation *= Quaternion.Euler(90f * k, 0, 0);
				ankle.localRotation = ankle.localRotation * Quaternion.Euler(-45f * k, 0, 0);
			}
			// The drop matches the 45° lean: 1.44 * (1 - cos 45°) = 0.42 m.
			Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(45f * Mathf.Deg2Rad)) * k;
			Spine.localRotation *= Quaternion.Euler(46f * k, 0, 0);
			Neck.localRotation *= Quaternion.Euler(-22f * k, 0, 0);
			Head.localRotation *= Quaternion.Euler(-12f * k, 0, 0);
		}

		Menace(dt, mind is Mind.Notice or Mind.Pause or Mind.Kill or Mind.Recover ? 1f : mind == Mind.Stare ? .6f : surveyT >= 0 ? .35f : 0,
			mind == Mind.Notice && mindTime > 0.12f && mindTime < 1.2f);
	}

	private sealed class Opening
	{
		public Transform T;
		public Vector3 Pos;
		public Vector3 Shift;
		public Vector3 Size;
		public Vector3 OpenSize;
		public Vector3 Turn;
		public Vector3 OpenTurn;
		public bool Resizes;
		public float Lag;
		public int Channel;
	}

	/// <summary>
	/// Capture sends the mind as a byte and Mirror casts it back, so this order must be the same on
	/// every machine.
	/// </summary>
	private enum Mind
	{
		Wander,
		Notice,
		Chase,
		Pause,
		Kill,
		Enter,
		Leave,
		Stunned,
		Winded,
		Recover,
		Stare,
	}
}
