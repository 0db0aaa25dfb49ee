/*
 * Drives a giant stalking creature: its behaviour, its movement and its procedural animation. Each
 * frame Update first fades the glow and halo by camera distance. If the creature stalks, the
 * leading copy then runs the Think state machine and other copies apply the latest networked
 * snapshot in Mirror. Update then eases the chest, grin and maw flaps, crouches near doors, and
 * calls Step, Settle, Feet, Look and Pose in that order. Think only picks a heading and a pace,
 * using maze routes, navmesh corners or open-way probing, and Step turns the body and moves it
 * while a step is in progress. Rest must run before the per-frame code, because Bend, Pose and
 * Spot rely on the joints and rest rotations it caches.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
namespace BagOfHolding
{
    internal sealed class GiantPatchworkWalk : PatchworkBody
    {
        /// <summary>
        /// Rolloff curve for every source made by NewSource, over distance as a fraction of
        /// maxDistance: full volume for the first tenth, 0.8 at 40%, 0.42 at 75% and silent at
        /// maxDistance.
        /// </summary>
        private static readonly AnimationCurve Carry = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.1f, 1f), new Keyframe(0.4f, 0.8f), new Keyframe(0.75f, 0.42f), new Keyframe(1f, 0f));
        /// <summary>
        /// Used for the point light and, scaled by HaloBright times the shown fraction, for the
        /// halo's emission.
        /// </summary>
        private static readonly Color GlowColor = new Color(0.32f, 0.48f, 1f);
        /// <summary>
        /// Glow adds each instance here when it first builds its lamp, and the Contains check keeps
        /// an instance from being listed twice.
        /// </summary>
        internal static readonly List<GiantPatchworkWalk> Giants = new List<GiantPatchworkWalk>();
        /// <summary>
        /// Sight ranges chosen by SightRange. The first three apply to a lit player and the Dark
        /// ones to an unlit one, each by a quietness of 0, 1 or 2.
        /// </summary>
        public float SeeRange = 45f;
        public float SeeQuietRange = 30f;
        public float SeeQuietestRange = 16f;
        /// <summary>
        /// Seconds spent in Pause before it turns round and goes back to wandering.
        /// </summary>
        public float PauseTime = 4f;
        public float SeeDarkRange = 15f;
        public float SeeDarkQuietRange = 6f;
        public float SeeDarkQuietestRange = 3f;
        /// <summary>
        /// Horizontal catch distance. Chase adds ReachInFurther while reaching through a gap, and
        /// Mirror also adds 0.3 × Bigness.
        /// </summary>
        public float GrabRange = 1.2f;
        /// <summary>
        /// SurveyEvery is the wait between looks round while wandering, and SurveyTime is how long
        /// one look round lasts.
        /// </summary>
        public float SurveyEvery = 5f;
        public float SurveyTime = 2.4f;
        /// <summary>
        /// Counts down during Wander. When it runs out and someone is near, a survey starts.
        /// </summary>
        private float surveyTimer = 5f;
        /// <summary>
        /// Is -1 when no survey is running, and otherwise the seconds into the current look round.
        /// Become cancels it.
        /// </summary>
        private float surveyT = -1f;
        /// <summary>
        /// Filled by name in Rest. The null! only silences nullable warnings until then.
        /// </summary>
        private Transform Hips = null!, Spine = null!, Neck = null!, Head = null!, ZipPull = null!;
        private Transform EyeL = null!, EyeR = null!, HipL = null!, KneeL = null!, AnkleL = null!, HipR = null!, KneeR = null!, AnkleR = null!;
        private Transform ShoulderL = null!, ElbowL = null!, ShoulderR = null!, ElbowR = null!;
        /// <summary>
        /// Eye rest positions. Pose adds small look and jitter offsets to these every frame.
        /// </summary>
        private Vector3 eyeLRest, eyeRRest;
        /// <summary>
        /// The rest local height of Hips, which Pose lowers as the standing leg leans.
        /// </summary>
        private float HipHeight;
        /// <summary>
        /// Rest rotations per joint, captured in Rest. Bend composes onto these, so a bend replaces
        /// last frame's bend rather than adding to it.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Filled in Rest from consecutively numbered joint names, stopping at the first missing
        /// number.
        /// </summary>
        private readonly List<Transform> FingersL = new List<Transform>(), FingersR = new List<Transform>(), Rags = new List<Transform>();
        /// <summary>Every openable flap: where its shut part is, how far and where it swings open, whether it resizes, and which channel it follows (the chest, the grin, or the maw).</summary>
        private sealed class Opening { public Transform T = null!; public Vector3 Pos, Shift, Size, OpenSize, Turn, OpenTurn; public bool Resizes; public float Lag; public int Channel; }
        /// <summary>
        /// Filled through AddOpening. SetOpen poses the entries whose Channel matches.
        /// </summary>
        private readonly List<Opening> openings = new List<Opening>();
        /// <summary>
        /// The last openness applied per channel: 0 is the chest, 1 the grin and 2 the maw. The -1
        /// start means no value has been applied yet, so the first SetOpen with a value in 0..1
        /// always poses the flaps.
        /// </summary>
        private readonly float[] opened = { -1f, -1f, -1f };
        /// <summary>
        /// Explicit values, because Capture sends the mind as a byte and Mirror casts it back.
        /// </summary>
        private enum Mind { Wander = 0, Notice = 1, Chase = 2, Pause = 3, Kill = 4, Enter = 5, Leave = 6, Stunned = 7, Winded = 8, Recover = 9, Stare = 10 }
        /// <summary>
        /// Layers the clip by playing it twice on the scream source, at volume 1 and at BiggerBy
        /// (0.3). Nothing plays before Start has made the source.
        /// </summary>
        private void PlayBigger(AudioClip clip)
        {
            if (screamSource == null) return;
            screamSource.PlayOneShot(clip, 1f);
            screamSource.PlayOneShot(clip, BiggerBy);
        }
        /// <summary>
        /// Copies one part's shut and open settings into an Opening, turning the shape's vectors
        /// into Unity vectors.
        /// </summary>
        public override void AddOpening(Transform t, StalkerShape.Part part)
        {
            Vector3 V(StalkerShape.V3 v) => new Vector3(v.X, v.Y, v.Z);
            this.openings.Add(new Opening
            {
                T = t, Pos = V(part.Pos), Shift = V(part.OpenShift), Size = V(part.Size), OpenSize = V(part.OpenSize),
                Turn = V(part.Turn), OpenTurn = V(part.OpenTurn), Resizes = part.Resizes, Lag = part.OpenLag, Channel = part.Channel,
            });
        }
        /// <summary>
        /// Poses every flap on one channel for the given openness, and skips the work when the
        /// value is the same as the last one applied. The flap's Lag shapes k through
        /// StalkerShape.Opened. The local position then moves along Shift by k, the Euler turn adds
        /// OpenTurn × k, and resizing flaps lerp between Size and OpenSize. For example, with Shift
        /// (0, 0.1, 0) and k 0.5, the flap sits 0.05 above its shut position.
        /// </summary>
        private void SetOpen(int channel, float open)
        {
            if (Mathf.Approximately(open, this.opened[channel])) return;
            this.opened[channel] = open;
            foreach (var b in this.openings)
            {
                if (b.Channel != channel) continue;
                float k = StalkerShape.Opened(open, b.Lag);
                b.T.localPosition = b.Pos + b.Shift * k;
                b.T.localRotation = Quaternion.Euler(b.Turn + b.OpenTurn * k);
                if (b.Resizes) b.T.localScale = Vector3.Lerp(b.Size, b.OpenSize, k);
            }
        }
        /// <summary>
        /// Optional test. While it returns true, Feet plays a second, quieter copy of the steps
        /// that can be heard further off.
        /// </summary>
        public Func<bool>? Louder;
        /// <summary>
        /// Volume of that second copy relative to the first.
        /// </summary>
        private const float LouderBy = 0.5f;
        /// <summary>
        /// Both durations come from the host's synced settings, so every copy counts the same chase
        /// and winded times.
        /// </summary>
        public static float ChaseTime => HostSync.Current.PatchworkChaseTime;
        private static float WindedFor => HostSync.Current.PatchworkCooldown;
        /// <summary>
        /// Picks a range from quietness, which adds one for crouching and one for standing still,
        /// and from whether the player is lit. For example, crouching and still in the dark gives
        /// 3, while moving upright with a light gives 45. Spot compares this range against
        /// horizontal distance only.
        /// </summary>
        private float SightRange(PlayerControllerB player)
        {
            int quietness = (player.isCrouching ? 1 : 0) + (Still(player) ? 1 : 0);
            bool lit = Lit(player);
            return quietness == 0 ? (lit ? SeeRange : SeeDarkRange)
                 : quietness == 1 ? (lit ? SeeQuietRange : SeeDarkQuietRange)
                 : (lit ? SeeQuietestRange : SeeDarkQuietestRange);
        }
        /// <summary>
        /// maxDistance values for the footstep source while walking and while chasing. LouderReach
        /// replaces both while Louder holds.
        /// </summary>
        private const float WalkHeard = 50f, RunHeard = 75f;
        private const float LouderReach = 90f;
        private const float ScreamHeard = 85f;
        private const float BiggerBy = 0.3f;
        /// <summary>
        /// Targets that Update eases the chest and grin flaps toward. Think and the stun handlers
        /// set them on the leading copy, and Mirror copies them from the host's snapshot.
        /// </summary>
        public float ChestWanted;
        public float GrinWanted;
        /// <summary>
        /// Radius around a lit lantern's glow point within which a player counts as lit.
        /// </summary>
        private const float InLanternLight = 9f;
        private const float StepsCarry = 1.5f;
        /// <summary>
        /// After a throw, no new catch is tried for ThrowGrabDelay seconds, and Recover lasts
        /// ThrowRecover seconds.
        /// </summary>
        private const float ThrowGrabDelay = 2f;
        private const float ThrowRecover = 1f;
        private float grabAgainAt;
        /// <summary>
        /// When set, wandering and chasing go tile by tile through the maze, players outside it
        /// count as gone, and Lonely can remove the creature.
        /// </summary>
        public StalkerMaze? Maze;
        /// <summary>
        /// StareFor is the wait before the body starts turning toward the player. StareSpin is that
        /// turn rate in degrees per second, and it is also the eye spin rate. JoltFor is the length
        /// of the upright jolt that ends being winded.
        /// </summary>
        private const float StareFor = 1f;
        private const float StareSpin = 720f;
        private const float JoltFor = 0.3f;
        /// <summary>
        /// The current state. Become sets it and always resets mindTime, which counts up from that
        /// moment.
        /// </summary>
        private Mind mind;
        private float mindTime;
        /// <summary>
        /// Throttles sight checks in Wander to five a second.
        /// </summary>
        private float seeTimer;
        /// <summary>
        /// The wanted yaw in degrees. Step turns the body toward it only while a step is in
        /// progress, and some states rotate the transform toward it directly.
        /// </summary>
        private float heading;
        /// <summary>
        /// Leg length in unscaled units. StepLength is 2 × Leg × Scale × sin(stride). For example,
        /// stride 17 at scale 1 gives 2 × 1.44 × 0.292 ≈ 0.84.
        /// </summary>
        private const float Leg = 1.44f;
        /// <summary>
        /// Whether a step is in progress, and which leg swings in it. leftSwings flips at the start
        /// of each step.
        /// </summary>
        private bool stepping;
        private bool leftSwings;
        /// <summary>
        /// Smoothed animation values. Look and Pose move them toward their targets a little each
        /// frame.
        /// </summary>
        private float armL, armR;
        private float reach, reachTo;
        private float lookYaw, lookPitch, lookYawTo, lookPitchTo;
        private float tilt, tiltTo;
        private float eyeSpin;
        private float spin;
        /// <summary>
        /// Zip pull angle and angular speed for the damped spring in Pose. Footfall kicks the
        /// speed.
        /// </summary>
        private float pullSwing, pullSpeed;
        /// <summary>
        /// The current pace: step duration, bounds for the random pause between steps, stride angle
        /// and turn rate. Pace sets them and Mirror copies them from the host.
        /// </summary>
        private float stepTime = 0.21f;
        private float holdMin = 0.25f;
        private float holdMax = 0.65f;
        private float stride = 17f;
        private float turnRate = 300f;
        /// <summary>
        /// Think sets this every frame. Step starts a new step only once the hold has run out and
        /// this is true or a turn is needed.
        /// </summary>
        private bool wantsToStep = true;
        private float stepT = 1f;
        private float hold = 0.6f;
        /// <summary>
        /// When let go while holding someone, it leaves if it has been sent back, and otherwise
        /// pauses.
        /// </summary>
        protected override void LetGoHere()
        {
            if (this.mind == Mind.Kill) this.Become(this.leaving ? Mind.Leave : Mind.Pause, null);
        }
        /// <summary>
        /// Only takes effect while holding. It blocks catches for ThrowGrabDelay, shrieks, and
        /// turns to face the thrower in Recover.
        /// </summary>
        protected override void ThrownHere(PlayerControllerB who)
        {
            if (this.mind != Mind.Kill || Dying) return;
            this.grabAgainAt = Time.time + ThrowGrabDelay;
            this.Voice(Shriek);
            this.Become(Mind.Recover, who);
        }
        /// <summary>
        /// Must run before any posing. Rest rotations are captured first, while the joints are
        /// still in their rest pose, and only then are the named joints looked up. The chest and
        /// grin are posed shut. The maw channel stays at -1 until Update first eases it.
        /// </summary>
        public override void Rest()
        {
            Transform J(string name) => this.Joints[name];
            foreach (var joint in this.Joints.Values) this.rest[joint] = joint.localRotation;
            this.Hips = J("Hips"); this.Spine = J("Spine"); this.Neck = J("Neck"); this.Head = J("Head"); this.ZipPull = J("ZipPull");
            this.EyeL = J("EyeL"); this.EyeR = J("EyeR");
            this.HipL = J("HipL"); this.KneeL = J("KneeL"); this.AnkleL = J("AnkleL");
            this.HipR = J("HipR"); this.KneeR = J("KneeR"); this.AnkleR = J("AnkleR");
            this.ShoulderL = J("ShoulderL"); this.ElbowL = J("ElbowL"); this.ShoulderR = J("ShoulderR"); this.ElbowR = J("ElbowR");
            for (int i = 0; this.Joints.ContainsKey("FingerL" + i); i++) this.FingersL.Add(J("FingerL" + i));
            for (int i = 0; this.Joints.ContainsKey("FingerR" + i); i++) this.FingersR.Add(J("FingerR" + i));
            for (int i = 0; this.Joints.ContainsKey("Rag" + i); i++) this.Rags.Add(J("Rag" + i));
            this.eyeLRest = this.EyeL.localPosition;
            this.eyeRRest = this.EyeR.localPosition;
            this.SetOpen(0, 0f);
            this.SetOpen(1, 0f);
            this.HipHeight = this.Hips.localPosition.y;
            this.heading = base.transform.eulerAngles.y;
            // Top of the head, from whatever is worn on it.
            float top = this.Head.position.y;
            foreach (var r in this.Head.GetComponentsInChildren<Renderer>()) top = Mathf.Max(top, r.bounds.max.y);
            // Stored in unscaled units so that later uses can multiply it by Scale. For example, a
            // head at y 5, a hat top at 5.6 and Scale 2 give 0.3.
            this.headTop = (top - this.Head.position.y) / this.Scale;
        }
        /// <summary>
        /// Sets an absolute rotation relative to rest. The extra layers in Pose (stun, winded,
        /// crouch) instead multiply onto the result afterwards.
        /// </summary>
        private void Bend(Transform joint, float x, float y, float z)
        {
            joint.localRotation = this.rest[joint] * Quaternion.Euler(x, y, z);
        }
        /// <summary>
        /// Adds a fully 3D source with the Carry rolloff between near and far and no doppler. It
        /// routes to Mixer when one is set.
        /// </summary>
        private AudioSource NewSource(float near, float far)
        {
            var source = base.gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Carry);
            source.minDistance = near;
            source.maxDistance = far;
            source.dopplerLevel = 0f;
            if (Mixer != null) source.outputAudioMixerGroup = Mixer;
            return source;
        }
        /// <summary>
        /// The steps source starts looping and silent, and Feet sets its clip, volume and
        /// maxDistance. The scream source is also used for one-shot breathing and maw sounds.
        /// </summary>
        private void Start()
        {
            this.feet = this.NewSource(1f, 27.300001f);
            this.feet.loop = true;
            this.feet.volume = 0f;
            this.screamSource = this.NewSource(3f, ScreamHeard);
        }
        /// <summary>
        /// Builds the lamp and halo the first time it runs with joints cached. The light is faded
        /// from camera distance: full within 42, easing to nothing by 50. For example, at 46 the
        /// InverseLerp gives 0.5, and the SmoothStep of that gives 0.5 brightness. The shown value
        /// moves 1.5 per second, or 0.5 per second while dying. The light and material are only
        /// touched when that value changes.
        /// </summary>
        private void Glow(float dt)
        {
            if (this.Hips == null || this.Head == null) return;
            if (this.glow == null)
            {
                var lamp = new GameObject("GiantGlow") { layer = base.gameObject.layer };
                lamp.transform.SetParent(this.Hips, false);
                this.glow = lamp.AddComponent<Light>();
                this.glow.type = LightType.Point;
                this.glow.color = GlowColor;
                this.glow.range = GlowReach;
                this.glow.shadows = LightShadows.None;
                this.glowHd = lamp.AddComponent<HDAdditionalLightData>();
                this.glowHd.range = GlowReach;
                this.glowHd.SetIntensity(0f, LightUnit.Lumen);
                this.glow.enabled = false;
                // Tall enough to stand behind the whole body, head included.
                this.tall = Mathf.Max(2f, this.Head.position.y + this.headTop * Scale - base.transform.position.y);
                this.BuildHalo();
                if (!Giants.Contains(this)) Giants.Add(this);
            }
            var round = StartOfRound.Instance;
            // Uses the round's active camera when there is one, otherwise the main camera.
            Camera? eye = round != null && round.activeCamera != null ? round.activeCamera : Camera.main;
            float brightness = 0f;
            if (!Dying && eye != null)
            {
                float far = Vector3.Distance(eye.transform.position, this.glow.transform.position);
                brightness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(GlowFadeFrom, GlowSeen, far));
            }
            // Max with 0 because glowShown starts at -1.
            float shown = Mathf.MoveTowards(Mathf.Max(this.glowShown, 0f), brightness, dt * (Dying ? 0.5f : 1.5f));
            bool onNow = shown > 0.001f;
            if (this.halo != null && onNow && eye != null)
            {
                // Places the halo at the body's mid-height, pushed horizontally away from the
                // camera so it sits behind the body as seen from there. It falls back to the
                // body's forward when the camera is almost straight above.
                Vector3 middle = this.transform.position + Vector3.up * (this.tall * 0.5f);
                Vector3 away = middle - eye.transform.position;
                away.y = 0f;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : this.transform.forward;
                this.halo.position = middle + away * (HaloBehind * this.Bigness / 2.8f);
                this.halo.rotation = Quaternion.LookRotation(away, Vector3.up);
            }
            // The halo is repositioned every frame above, but nothing below needs to change unless
            // the shown value moved.
            if (Mathf.Approximately(shown, this.glowShown)) return;
            this.glowShown = shown;
            this.glow.enabled = onNow;
            this.glowHd!.SetIntensity(GlowLumens * shown, LightUnit.Lumen);
            if (this.haloRenderer != null && this.haloMaterial != null)
            {
                this.haloRenderer.enabled = onNow;
                Color colour = GlowColor * (HaloBright * shown);
                // The emission carries the colour. The alpha of the unlit or base colour carries
                // the fade, using whichever property the shader has.
                if (this.haloMaterial.HasProperty("_EmissiveColor")) this.haloMaterial.SetColor("_EmissiveColor", colour);
                if (this.haloMaterial.HasProperty("_UnlitColor")) this.haloMaterial.SetColor("_UnlitColor", new Color(0f, 0f, 0f, shown));
                else if (this.haloMaterial.HasProperty("_BaseColor")) this.haloMaterial.SetColor("_BaseColor", new Color(0f, 0f, 0f, shown));
            }
        }
        /// <summary>
        /// The halo transform while its renderer is on, otherwise null.
        /// </summary>
        internal Transform? HaloShowing => this.haloRenderer != null && this.haloRenderer.enabled ? this.halo : null;
        /// <summary>
        /// Makes the quad for the halo and its transparent material. Any exception while setting up
        /// the material destroys it and leaves the halo unbuilt, and Glow then simply skips the
        /// halo.
        /// </summary>
        private void BuildHalo()
        {
            // A transparent, double-sided, unlit quad (HDRP/Unlit, or HDRP/Lit if the former is missing).
            Shader? shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");
            if (shader == null)
            {
                Plugin.Log.LogWarning("No HDRP shader for the giant Patchwork's halo: it's left without one.");
                return;
            }
            // Compares the plain reference rather than going through Unity's overloaded null
            // check. The texture is created once and shared by every giant.
            if ((object?)haloTexture == null)
                haloTexture = MakeHaloTexture();
            Material material = new Material(shader) { name = "BagGiantHalo" };
            try
            {
                if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", haloTexture);
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", new Color(0f, 0f, 0f, 0f));
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", haloTexture);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0f));
                if (material.HasProperty("_EnableBlendModePreserveSpecularLighting")) material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_EmissiveColorMap")) material.SetTexture("_EmissiveColorMap", haloTexture);
                material.SetColor("_EmissiveColor", Color.black);
                HDMaterial.SetSurfaceType(material, transparent: true);
                if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 1f);
                if (material.HasProperty("_EnableFogOnTransparent")) material.SetFloat("_EnableFogOnTransparent", 0f);
                if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
                if (material.HasProperty("_ReceivesSSR")) material.SetFloat("_ReceivesSSR", 0f);
                HDMaterial.ValidateMaterial(material);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't set up the giant Patchwork's halo: {e.Message}");
                UnityEngine.Object.Destroy(material);
                return;
            }
            // Built from a primitive quad with its collider removed, so the halo blocks nothing.
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "GiantHalo";
            quad.layer = base.gameObject.layer;
            UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(base.transform, false);
            // Divided by Scale because the quad is parented to the scaled transform, which leaves
            // its world size at tall × HaloWide by tall × HaloTall. For example, tall 6 gives a
            // halo 4.5 wide and 7.8 high.
            quad.transform.localScale = new Vector3(this.tall * HaloWide, this.tall * HaloTall, 1f) / this.Scale;
            this.haloRenderer = quad.GetComponent<MeshRenderer>();
            this.haloRenderer.sharedMaterial = material;
            this.haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            this.haloRenderer.receiveShadows = false;
            this.haloRenderer.enabled = false;
            this.halo = quad.transform;
            this.haloMaterial = material;
        }
        private const float GlowSeen = 50f;
        private const float GlowFadeFrom = 42f;
        private const float GlowLumens = 150f;
        private const float GlowReach = 16f;
        private const float HaloWide = 0.75f, HaloTall = 1.3f;
        private const float HaloBehind = 2.2f;
        private const float HaloBright = 3f;
        private Light? glow;
        private HDAdditionalLightData? glowHd;
        private Transform? halo;
        private Renderer? haloRenderer;
        private Material? haloMaterial;
        private float tall;
        /// <summary>
        /// Starts at -1 so that the first faded value always differs and gets applied.
        /// </summary>
        private float glowShown = -1f;
        private static Texture2D? haloTexture;
        /// <summary>
        /// Builds a 64×64 soft radial spot. Here r is the distance from the centre in a -1..1
        /// square, clamped to 1. The weight is (1 - r)² passed through a smoothstep, so it falls to
        /// 0 at the edge and in the corners. For example, r 0.5 gives 0.25, then 0.0625 × 2.5 ≈
        /// 0.16. All four channels carry the weight, and Apply also builds the mipmaps.
        /// </summary>
        private static Texture2D MakeHaloTexture()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "BagGiantHalo",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = ((x + 0.5f) / 64f) * 2f - 1f, v = ((y + 0.5f) / 64f) * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                    float weight = (1f - r) * (1f - r);
                    weight = weight * weight * (3f - 2f * weight);
                    pixels[y * 64 + x] = new Color(weight, weight, weight, weight);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(updateMipmaps: true);
            return texture;
        }
        /// <summary>
        /// Until this time, Mirror keeps its own local catch even if the host's snapshot says
        /// otherwise, and it tries no second catch.
        /// </summary>
        private float catchPendingUntil;
        private float sightTimer;
        /// <summary>
        /// Starts high so that the first sighting jumps straight to a fear level.
        /// </summary>
        private float unseenFor = 99f;
        /// <summary>
        /// cooldown blocks spotting in Wander while positive. wanderTimer times heading changes
        /// when there is no maze or navmesh. lookTimer times idle glances.
        /// </summary>
        private float cooldown, wanderTimer, lookTimer;
        private PlayerControllerB? prey;
        private bool screamed;
        /// <summary>
        /// Stun lengths in seconds, for a melee hit and for a shot.
        /// </summary>
        private const float StunHit = 1.5f, StunShot = 3f;
        private float stunLeft;
        /// <summary>
        /// How far into a chase it was when stunned. Stunned resumes the chase from there.
        /// </summary>
        private float chasedBefore;
        private float stunPose;
        private bool stunShot;
        /// <summary>
        /// The frame of the last counted shot.
        /// </summary>
        private int shotFrame = -1;
        private void Update()
        {
            // dt is capped at 0.05, so a long hitch advances timers, easing and steps as 0.05
            // rather than jumping.
            this.Glow(Mathf.Min(Time.deltaTime, 0.05f));
            if (Dying) return;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (Stalks)
            {
                // Only the leading copy decides, checks whether the area is empty and sends state.
                // Every other copy follows the snapshots.
                if (Leads) { this.Think(dt); this.Lonely(dt); this.Tell(dt); } else this.Mirror(dt);
                this.Fear(dt);
            }
            float chest = Mathf.Max(this.opened[0], 0f), grin = Mathf.Max(this.opened[1], 0f);
            // Each flap opens faster than it closes: the chest at 2 per second and 0.6 per second,
            // the grin at 1.6 and 0.5.
            this.SetOpen(0, Mathf.MoveTowards(chest, this.ChestWanted, dt * (this.ChestWanted > chest ? 2f : 0.6f)));
            this.SetOpen(1, Mathf.MoveTowards(grin, this.GrinWanted, dt * (this.GrinWanted > grin ? 1.6f : 0.5f)));
            // The maw opens only while it holds someone; a networked copy that isn't holding times it off the kill clock.
            if (this.mind != Mind.Kill) this.MawWanted = 0f;
            else if (this.Networked && PocketDimension.HeldHereBy != this)
                this.MawWanted = this.mindTime >= 0.3f && this.mindTime < 2.85f ? 1f : 0f;
            // mawOpening latches so that the maw sound plays once per opening, and it resets only
            // when the wanted value drops below 0.5.
            if (this.MawWanted > 0.5f && !this.mawOpening)
            {
                // Once, as it starts to open.
                this.mawOpening = true;
                var maw = this.MawOpens?.Invoke();
                if (maw != null) this.PlayBigger(maw);
            }
            else if (this.MawWanted < 0.5f) this.mawOpening = false;
            float mouth = Mathf.Max(this.opened[2], 0f);
            this.SetOpen(2, Mathf.MoveTowards(mouth, this.MawWanted, dt * (this.MawWanted > mouth ? 2.6f : 3.2f)));
            // Getting down for a door close by.
            bool doorNow = false;
            // Crouches only when the door point is within 1.9 horizontally.
            if (this.DoorAt.HasValue)
            {
                var to = this.DoorAt.Value - base.transform.position;
                to.y = 0f;
                doorNow = to.magnitude < 1.9f;
            }
            this.reachingIn = this.ReachingIn();
            // Eases crouch toward 1 at 2.2 per second, so a full crouch takes about 0.45 s. Once
            // nothing calls for a crouch any more, it eases back down to 0.
            if (this.DoorAt.HasValue || this.reachingIn || this.crouch > 0f)
                this.crouch = Mathf.MoveTowards(this.crouch, doorNow || this.reachingIn ? 1f : 0f, dt * 2.2f);
            // The order matters: Step moves the body, Settle drops it onto the ground, and Look
            // sets the angles that Pose reads in the same frame.
            this.Step(dt); this.Settle(dt); this.Feet(dt); this.Look(dt); this.Pose(dt);
        }
        private bool mawOpening;
        private AudioSource? feet, feetLouder;
        private AudioSource? screamSource;
        private float feetVolume;
        /// <summary>
        /// Plays looping steps only while stepping or wanting to step in Wander, Enter, Leave or
        /// Chase, with the run clip in Chase. A changed clip restarts the source. The volume fades
        /// in at 6 per second and out at 8, and once silent the source is stopped and cleared so
        /// the next clip starts fresh.
        /// </summary>
        private void Feet(float dt)
        {
            if (this.feet == null) return;
            // Chasing is flat out; everything else that walks is just walking.
            bool running = this.mind == Mind.Chase;
            AudioClip? clip = (this.wantsToStep || this.stepping)
                              && (this.mind == Mind.Wander || this.mind == Mind.Enter || this.mind == Mind.Leave || running)
                              ? (running ? this.RunSound : this.StepSound)?.Invoke() : null;
            if (clip != null && this.feet.clip != clip)
            {
                this.feet.clip = clip;
                this.feet.maxDistance = running ? RunHeard : WalkHeard;
                this.feet.Play();
            }
            // Fades the steps in and out rather than cutting them.
            this.feetVolume = Mathf.MoveTowards(this.feetVolume, clip != null ? 1f : 0f, dt * (clip != null ? 6f : 8f));
            this.feet.volume = this.feetVolume;
            if (this.feetVolume <= 0f && this.feet.isPlaying)
            {
                this.feet.Stop();
                this.feet.clip = null;
            }
            // Louder: a second copy of the same steps, kept in time with the first and heard further off.
            bool much = this.Louder != null && this.Louder();
            // While Louder holds, the main source is also heard out to LouderReach.
            this.feet.maxDistance = much ? LouderReach : (running ? RunHeard : WalkHeard);
            // The louder copy exists only while Louder holds and the main steps are playing, and
            // otherwise it is stopped.
            if (!much || !this.feet.isPlaying || this.feet.clip == null)
            {
                if (this.feetLouder != null && this.feetLouder.isPlaying)
                {
                    this.feetLouder.Stop();
                    this.feetLouder.clip = null;
                }
                return;
            }
            if (this.feetLouder == null)
            {
                this.feetLouder = this.NewSource(1f, 27.300001f);
                this.feetLouder.loop = true;
            }
            this.feetLouder.maxDistance = LouderReach;
            // Starts the louder copy at the main source's sample position, then resynchronises it
            // only when it drifts more than 512 samples, so it does not jump every frame.
            if (this.feetLouder.clip != this.feet.clip || !this.feetLouder.isPlaying)
            {
                this.feetLouder.clip = this.feet.clip;
                this.feetLouder.timeSamples = this.feet.timeSamples;
                this.feetLouder.Play();
            }
            else if (Mathf.Abs(this.feetLouder.timeSamples - this.feet.timeSamples) > 512)
                this.feetLouder.timeSamples = this.feet.timeSamples;
            this.feetLouder.volume = this.feetVolume * LouderBy;
        }
        /// <summary>
        /// Runs only on the leading copy. It counts the timers, then handles the current mind. Most
        /// branches only set heading, pace, wantsToStep and flap targets, and leave the actual
        /// movement to Step.
        /// </summary>
        private void Think(float dt)
        {
            this.cooldown -= dt;
            this.seeTimer -= dt;
            this.mindTime += dt;
            switch (this.mind)
            {
                case Mind.Wander:
                {
                    // The arguments are step time, minimum and maximum hold, stride angle in
                    // degrees and turn rate in degrees per second. All of them are scaled in Pace.
                    this.Pace(0.21f, 0.25f, 0.65f, 17f, 300f);
                    this.ChestWanted = 0f; this.GrinWanted = 0f; this.reachTo = 0f;
                    // Every so often, with someone near, it stops and looks all the way round.
                    surveyTimer -= dt;
                    nearTimer -= dt;
                    // Checks once a second whether any player in the area is within
                    // LookAroundWithin.
                    if (nearTimer <= 0f) { nearTimer = 1f; anyoneNear = NearestPlayer() <= LookAroundWithin; }
                    // A survey begins only between steps, so it never starts part-way through a
                    // stride.
                    if (surveyT < 0f && surveyTimer <= 0f && !this.stepping && anyoneNear) surveyT = 0f;

                    if (surveyT >= 0f)
                    {
                        // Stands still for SurveyTime, during which Look spins the head through a
                        // full turn.
                        wantsToStep = false;
                        surveyT += dt;
                        if (surveyT >= SurveyTime)
                        {
                            surveyT = -1f; surveyTimer = SurveyEvery;
                            // The look round doesn't count as being stuck.
                            stuckFrom = this.transform.position; stuckTimer = 0f;
                        }
                    }
                    else if (this.Maze != null)
                    {
                        this.wantsToStep = true;
                        this.Roam(dt);
                    }
                    else if (this.UseNavMesh)
                    {
                        this.wantsToStep = true;
                        this.NavRoam(dt);
                    }
                    else
                    {
                        this.wantsToStep = true;
                        this.wanderTimer -= dt;
                        // Re-picks a heading when the timer runs out, when something blocks 1.2
                        // ahead, or after 3 s without moving half a metre.
                        if (this.wanderTimer <= 0f || this.Blocked(Dir(this.heading), 1.2f) || this.Stuck(dt))
                        {
                            // Some of the time towards the nearest player in here, but not always.
                            var drawn = this.Drawn();
                            // There is a 60% chance to aim at the nearest visible player in the
                            // area, and otherwise it keeps the current heading. Either way it is
                            // jittered by up to ±60° and then checked with OpenWay.
                            float towards = drawn.HasValue && UnityEngine.Random.value < 0.6f ? this.YawTo(drawn.Value) : this.heading;
                            this.heading = this.OpenWay(towards + UnityEngine.Random.Range(-60f, 60f));
                            this.wanderTimer = UnityEngine.Random.Range(4f, 10f);
                        }
                    }
                    if (this.seeTimer <= 0f)
                    {
                        this.seeTimer = 0.2f;
                        // During a survey it looks along the spinning head's yaw with a narrower
                        // cone. A sighting made then leads to Stare rather than straight to
                        // Notice.
                        var who = this.cooldown <= 0f ? this.Spot(lookingYaw: surveyT >= 0f ? this.lookYaw + this.spin : (float?)null) : null;
                        if (who != null) this.Become(surveyT >= 0f ? Mind.Stare : Mind.Notice, who);
                    }
                    break;
                }
                case Mind.Stare:
                {
                    this.wantsToStep = false; this.reachTo = 0f;
                    // A stare ends in Pause if the player dies, hides or leaves the area.
                    if (this.prey == null || this.prey.isPlayerDead || !this.prey.isPlayerControlled || this.Hidden(this.prey) || this.Gone(this.prey))
                    {
                        this.Become(Mind.Pause, null);
                        break;
                    }
                    // After StareFor the body turns at StareSpin. It moves on to Notice once it is
                    // within 3° of the player, or after 1.6 s at the latest.
                    if (this.mindTime >= StareFor)
                    {
                        this.heading = this.YawTo(this.prey.transform.position);
                        this.transform.rotation = Quaternion.RotateTowards(this.transform.rotation, Quaternion.Euler(0f, this.heading, 0f), StareSpin * dt);
                        if (Mathf.Abs(Mathf.DeltaAngle(this.transform.eulerAngles.y, this.heading)) < 3f || this.mindTime >= 1.6f) this.Become(Mind.Notice, this.prey);
                    }
                    break;
                }
                case Mind.Notice:
                {
                    this.wantsToStep = false;
                    if (this.prey != null) this.heading = this.YawTo(this.prey.transform.position);
                    this.transform.rotation = Quaternion.RotateTowards(this.transform.rotation, Quaternion.Euler(0f, this.heading, 0f), 300f * dt);
                    this.GrinWanted = 1f;
                    // Shrieks once, 0.55 s in, and opens its chest. Become clears screamed, so
                    // every Notice screams again.
                    if (this.mindTime > 0.55f && !this.screamed)
                    {
                        this.screamed = true;
                        this.ChestWanted = 1f;
                        this.Voice(Shriek);
                    }
                    // The chase starts 1.4 s after noticing.
                    if (this.mindTime > 1.4f) this.Become(Mind.Chase, this.prey);
                    break;
                }
                case Mind.Chase:
                {
                    this.Pace(0.14f, 0.015f, 0.032f, 24f, 540f);
                    this.reachTo = 1f;
                    if (this.prey == null || this.prey.isPlayerDead || !this.prey.isPlayerControlled) { this.Become(Mind.Pause, this.prey); break; }
                    if (this.Hidden(this.prey) || this.Gone(this.prey)) { this.ChaseNext(this.prey); break; }
                    var at = this.prey.transform.position;
                    // In a maze it follows tile routes. On a navmesh it goes straight when the way
                    // is clear, and otherwise follows a path replanned at most every 0.4 s. With
                    // neither, it goes straight, adjusted by OpenWay.
                    this.heading = this.Maze != null ? this.Hunt(at, dt)
                                 : this.UseNavMesh ? (this.Clear(at) ? this.OpenWay(this.YawTo(at)) : this.NavTowards(at, dt, 0.4f))
                                 : this.OpenWay(this.YawTo(at));
                    var along = at - base.transform.position;
                    along.y = 0f;
                    // Stops short of it rather than walking into it.
                    this.wantsToStep = along.magnitude > 0.9f;
                    // Only the local player is caught here; others are caught on their own clients.
                    var localPlayer = WheelController.LocalPlayer;
                    // A catch needs the player within 1.5 × Bigness vertically and GrabRange
                    // horizontally (plus 1.6 while reaching in), an unobstructed line or a
                    // reach-in, and agreement from the Caught callback. Catching is never tried
                    // before grabAgainAt.
                    if (localPlayer != null && this.Caught != null && !localPlayer.isPlayerDead && localPlayer.isPlayerControlled && Time.time >= this.grabAgainAt)
                    {
                        var gap = localPlayer.transform.position - base.transform.position;
                        if (Mathf.Abs(gap.y) < 1.5f * this.Bigness && new Vector2(gap.x, gap.z).magnitude <= this.GrabRange + (this.ReachesIn(localPlayer) ? ReachInFurther : 0f)
                            && (this.Reachable(localPlayer) || this.ReachesIn(localPlayer))
                            && this.Caught(this, localPlayer))
                        {
                            this.Become(Mind.Kill, localPlayer);
                            this.Voice(Gape);
                            break;
                        }
                    }
                    // After ChaseTime seconds in the chase it becomes winded.
                    if (this.mindTime >= ChaseTime) Become(Mind.Winded, null!);
                    break;
                }
                case Mind.Kill:
                    this.wantsToStep = false;
                    this.reachTo = 1f;
                    this.ChestWanted = 1f; this.GrinWanted = 1f;
                    if (this.prey != null) this.heading = this.YawTo(this.prey.transform.position);
                    this.transform.rotation = Quaternion.RotateTowards(this.transform.rotation, Quaternion.Euler(0f, this.heading, 0f), 400f * dt);
                    // Lets go of the idea after 12 s, even if nothing released the player.
                    if (this.mindTime > 12f) this.Become(Mind.Pause, null);
                    break;
                // Faces the player who threw it off for ThrowRecover seconds. It then chases them
                // again, or pauses or leaves if it was sent back or they are gone.
                case Mind.Recover:
                    wantsToStep = false; reachTo = 0f;
                    this.ChestWanted = 0f; this.GrinWanted = 1f;
                    if (prey != null) heading = YawTo(prey.transform.position);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, heading, 0f), 300f * dt);
                    if (mindTime >= ThrowRecover)
                    {
                        if (leaving || prey == null || prey.isPlayerDead || !prey.isPlayerControlled) Become(leaving ? Mind.Leave : Mind.Pause, null);
                        else Become(Mind.Chase, prey);
                    }
                    break;
                // Holds still until stunLeft runs out. Then it leaves if sent back, or resumes the
                // chase with mindTime restored. For example, stunned 3 s into a chase, it comes
                // back with mindTime 3, so only ChaseTime − 3 of that chase remains. A creature
                // that was not chasing screams first.
                case Mind.Stunned:
                {
                    this.wantsToStep = false;
                    this.reachTo = 0f;
                    this.ChestWanted = 0f;
                    this.GrinWanted = 0.15f;
                    this.stunLeft -= dt;
                    if (this.stunLeft > 0f) break;
                    if (this.leaving) { Become(Mind.Leave); break; }
                    var at = this.prey;
                    if (at != null && !at.isPlayerDead && at.isPlayerControlled && !this.Hidden(at) && !this.Gone(at))
                    {
                        // Back to the chase where it left off; a fresh one starts with a scream.
                        float back = this.chasedBefore;
                        if (back <= 0f) this.Voice(Shriek);
                        this.Become(Mind.Chase, at);
                        this.mindTime = back;
                        this.ChestWanted = 1f;
                    }
                    else this.ChaseNext(at);
                    break;
                }
                // Walks a waypoint path, through the door when entering and toward it when
                // leaving. Crouching slows the pace: a full crouch multiplies the times by 1.8.
                case Mind.Enter:
                case Mind.Leave:
                {
                    this.ChestWanted = 0f; this.reachTo = 0f;
                    this.GrinWanted = this.mind == Mind.Enter ? 0.35f : 0f;
                    // Slower while crouched for a door.
                    float lower = 1f + this.crouch * 0.8f;
                    this.Pace(0.3f * lower, 0.3f * lower, 0.6f * lower, 15f, 220f);
                    var path = this.mind == Mind.Enter ? this.EnterPath : this.LeavePath;
                    // On the way in, paced to arrive by the time asked for.
                    if (this.mind == Mind.Enter && this.EnterBy > 0f && path != null && this.pathAt < path.Length)
                    {
                        float left = 0f;
                        var walk = base.transform.position;
                        for (int i = this.pathAt; i < path.Length; i++)
                        {
                            var d = path[i] - walk;
                            d.y = 0f;
                            left += d.magnitude;
                            walk = path[i];
                        }
                        float speed = Mathf.Clamp(left / Mathf.Max(0.4f, this.EnterBy - Time.time), 0.4f, 3f);
                        float stride = StepLength / speed / this.Scale;
                        this.Pace(stride * 0.45f, stride * 0.45f, stride * 0.65f, 15f, 220f);
                    }
                    // At the end of the path, a leaving creature reports it has left and destroys
                    // itself, and an entering one starts wandering.
                    if (path == null || this.pathAt >= path.Length)
                    {
                        if (this.mind == Mind.Leave)
                        {
                            this.OnLeft?.Invoke();
                            UnityEngine.Object.Destroy(base.gameObject);
                            break;
                        }
                        this.Become(Mind.Wander);
                        break;
                    }
                    var waypoint = path[this.pathAt];
                    var along = waypoint - this.transform.position;
                    along.y = 0f;
                    // A waypoint counts as reached within 0.45 horizontally, and the next one is
                    // aimed at from the following frame.
                    if (along.magnitude < 0.45f) { this.pathAt++; break; }
                    // Only the first leave leg, toward the door, goes by navmesh. Every later leg
                    // heads straight at its waypoint.
                    this.heading = this.mind == Mind.Leave && this.pathAt == 0 && this.UseNavMesh ? this.NavTowards(waypoint, dt, 0.8f) : this.YawTo(waypoint);
                    this.wantsToStep = true;
                    // Gone regardless once it has been leaving for too long.
                    if (this.mind == Mind.Leave && this.mindTime > 25f) { this.OnLeft?.Invoke(); UnityEngine.Object.Destroy(base.gameObject); break; }
                    break;
                }
                case Mind.Winded:
                    this.wantsToStep = false;
                    this.reachTo = 0f;
                    this.ChestWanted = 0f; this.GrinWanted = 0f;
                    if (this.leaving) { this.Become(Mind.Leave); break; }
                    // Waits WindedFor while hunched, plus JoltFor for the upright jolt in Pose,
                    // before looking all round once.
                    if (this.mindTime >= WindedFor + JoltFor)
                    {
                        // A look all the way round before it gives up.
                        var spot = this.Spot(true);
                        if (spot != null)
                        {
                            this.Voice(Shriek);
                            this.Become(Mind.Chase, spot);
                            this.ChestWanted = 1f;
                        }
                        else
                        {
                            // With nobody seen it wanders away the other way, with 1.5 s before it
                            // can spot anyone and with the old maze route dropped.
                            this.Become(Mind.Wander);
                            this.cooldown = 1.5f;
                            this.heading = this.OpenWay(this.heading + 180f);
                            this.ForgetRoute();
                        }
                    }
                    break;
                case Mind.Pause:
                    this.wantsToStep = false;
                    this.reachTo = 0f;
                    // The chest closes after 1 s and the grin after 2 s, and after PauseTime it
                    // turns round and wanders as a winded creature does.
                    if (this.mindTime > 1f) { this.ChestWanted = 0f; }
                    if (this.mindTime > 2f) { this.GrinWanted = 0f; }
                    if (this.leaving) { this.Become(Mind.Leave); break; }
                    if (this.mindTime >= this.PauseTime)
                    {
                        this.Become(Mind.Wander);
                        this.cooldown = 1.5f;
                        this.heading = this.OpenWay(this.heading + 180f);
                        this.ForgetRoute();
                    }
                    break;
            }
        }
        public override PlayerControllerB Prey => this.prey!;
        /// <summary>
        /// A snapshot for the other copies. The prey is sent as a player index, and the pace values
        /// let the copies step in the same rhythm.
        /// </summary>
        protected override PatchworkState Capture() => new PatchworkState {
            Pos = base.transform.position, Yaw = base.transform.eulerAngles.y, Heading = this.heading,
            Mind = (byte)this.mind, Prey = PatchworkNet.Index(this.prey), MindTime = this.mindTime, SurveyT = this.surveyT,
            WantsToStep = this.wantsToStep, StunShot = this.stunShot, Leaving = this.leaving,
            Chest = this.ChestWanted, Grin = this.GrinWanted, Reach = this.reachTo,
            StepTime = this.stepTime, HoldMin = this.holdMin, HoldMax = this.holdMax, Stride = this.stride, TurnRate = this.turnRate };

        /// <summary>
        /// Runs on the copies that do not lead. Clocks advance locally between snapshots, and a new
        /// snapshot is applied once, when fresh is set. While this client's own catch of the local
        /// player stands (held in the pocket, or within the pending second and a half), the host's
        /// mind is ignored unless it also says Kill on the local player.
        /// </summary>
        protected override void Mirror(float dt)
        {
            this.mindTime += dt;
            if (this.surveyT >= 0f) this.surveyT += dt;
            var mine = WheelController.LocalPlayer;
            if (this.fresh)
            {
                this.fresh = false;
                var s = this.Latest;
                var next = (Mind)s.Mind;
                var follow = PatchworkNet.Player(s.Prey);
                // While its own catch of the local player stands, its own mind holds unless the host says the same.
                bool holding = this.mind == Mind.Kill && this.prey != null && this.prey == mine && (PocketDimension.HeldHereBy == this || Time.time < this.catchPendingUntil);
                if (!holding || (next == Mind.Kill && follow == mine))
                {
                    if (next != this.mind) this.Become(next, follow);
                    else this.prey = follow;
                    this.mindTime = s.MindTime;
                }
                this.heading = s.Heading;
                this.wantsToStep = s.WantsToStep;
                this.stunShot = s.StunShot;
                this.leaving = s.Leaving;
                this.ChestWanted = s.Chest;
                this.GrinWanted = s.Grin;
                this.reachTo = s.Reach;
                this.stepTime = s.StepTime; this.holdMin = s.HoldMin; this.holdMax = s.HoldMax;
                this.stride = s.Stride; this.turnRate = s.TurnRate;
                this.surveyT = s.SurveyT;
                // Cuts a pending hold to the new maximum, so a faster pace from the host takes
                // effect on the next step.
                this.hold = Mathf.Min(this.hold, this.holdMax);
            }
            // Faces its prey locally rather than waiting on the host's yaw.
            bool localPrey = this.prey != null && (this.mind == Mind.Notice || this.mind == Mind.Kill || this.mind == Mind.Recover || (this.mind == Mind.Stare && this.mindTime >= 1f));
            if (localPrey)
            {
                this.heading = this.YawTo(this.prey!.transform.position);
                this.transform.rotation = Quaternion.RotateTowards(this.transform.rotation, Quaternion.Euler(0f, this.heading, 0f), (this.mind == Mind.Stare ? StareSpin : 400f) * dt);
            }
            this.Correct(dt, turn: !localPrey);

            // The local player is caught on this client's own say-so, then the host is asked.
            if (this.mind == Mind.Chase && mine != null && this.Caught != null && !mine.isPlayerDead && mine.isPlayerControlled && Time.time >= this.grabAgainAt && Time.time >= this.catchPendingUntil)
            {
                var gap = mine.transform.position - base.transform.position;
                if (Mathf.Abs(gap.y) < 1.5f * this.Bigness && new Vector2(gap.x, gap.z).magnitude <= this.GrabRange + 0.3f * this.Bigness + (this.ReachesIn(mine) ? ReachInFurther : 0f)
                    && (this.Reachable(mine) || this.ReachesIn(mine)) && this.Caught(this, mine))
                {
                    this.Become(Mind.Kill, mine);
                    this.catchPendingUntil = Time.time + 1.5f;
                    this.PlayVoice(Gape);
                    PatchworkNet.Ask(this, PatchworkNet.Asks.Caught, mine);
                }
            }
        }
        /// <summary>
        /// A catch reported by another client. A repeat for the same held player is ignored. While
        /// already holding someone, or entering or leaving, the caught player is freed. Otherwise
        /// it holds them and the gape is voiced with the sender passed along.
        /// </summary>
        protected override void CaughtThere(PlayerControllerB who, ulong sender)
        {
            if (this.mind == Mind.Kill && this.prey == who) return;
            // Already holding someone else, or going through a door: the catch is refused.
            if (this.mind == Mind.Kill || this.mind == Mind.Enter || this.mind == Mind.Leave) PatchworkNet.Free(this, who, null, 0f);
            else { this.Become(Mind.Kill, who); this.Voice(Gape, sender); }
        }
        /// <summary>
        /// A gape plays the maw clip layered through PlayBigger. Any other voice, or a gape with no
        /// maw clip, plays the scream once.
        /// </summary>
        protected override void PlayVoice(int kind)
        {
            var maw = kind == Gape ? this.Maw?.Invoke() : null;
            if (maw != null) { this.PlayBigger(maw); return; }
            var scream = this.Scream?.Invoke();
            if (scream != null && this.screamSource != null) this.screamSource.PlayOneShot(scream, ScreamVolume);
        }
        /// <summary>
        /// Raises the local player's fear when they can see the creature's upper spine. This is
        /// checked five times a second and only within 25. A first sighting after more than 6 s
        /// unseen jumps the fear level, and a continued sighting raises it gradually. Any exception
        /// from the sight check just skips that check.
        /// </summary>
        private void Fear(float dt)
        {
            var localPlayer = WheelController.LocalPlayer;
            if (localPlayer == null || localPlayer.isPlayerDead || !localPlayer.isPlayerControlled) return;
            this.sightTimer -= dt;
            this.unseenFor += dt;
            if (this.sightTimer > 0f) return;
            this.sightTimer = 0.2f;
            var at = this.Joints["Spine2"].position;
            if (Vector3.Distance(localPlayer.transform.position, at) > 25f) return;
            bool seen;
            try { seen = localPlayer.HasLineOfSightToPosition(at, 45f, 25); }
            catch { return; }
            if (!seen) return;
            if (this.unseenFor > 6f) localPlayer.JumpToFearLevel(ScreamVolume);
            else localPlayer.IncreaseFearLevelOverTime(0.4f);
            this.unseenFor = 0f;
        }
        /// <summary>
        /// While holding, a stun frees the held player instead. If another client's player is held,
        /// that holder is asked to let go, unless the stunner is the held player. If the local
        /// player is held by anyone other than themselves, the rescue runs first and the stun is
        /// applied again afterwards. An existing stun is extended to the longer of the two lengths.
        /// </summary>
        protected override void StunForHere(PlayerControllerB by, float seconds)
        {
            if (this.Dying || !this.Stalks) return;
            if (this.mind == Mind.Kill)
            {
                // Someone else held: the holding client is asked to let go.
                if (this.prey != null && this.prey != WheelController.LocalPlayer)
                {
                    if (this.Networked && by != this.prey) PatchworkNet.Free(this, this.prey, by, seconds);
                }
                // The local player held: rescued here, then stunned.
                else if (by == null || by != WheelController.LocalPlayer)
                    PocketDimension.Instance?.RescueFrom(this, () => this.StunFor(by, seconds));
                return;
            }
            if (this.mind == Mind.Enter || this.mind == Mind.Leave) return;   // not flinching in the doorway
            if (this.mind == Mind.Stunned) { this.stunLeft = System.Math.Max(this.stunLeft, seconds); if (by != null) this.prey = by; return; }
            // Remembers the chase time so that Stunned can resume the chase from it. It is 0 when
            // it was not chasing.
            this.chasedBefore = this.mind == Mind.Chase ? this.mindTime : 0f;
            this.Become(Mind.Stunned, by != null ? by : this.prey);
            this.stunLeft = seconds; this.stunShot = false;
        }
        /// <summary>
        /// A hit or shot stuns it for 1.5 s or 3 s, except while holding, entering or leaving.
        /// stunShot picks the chest-holding pose over the face-holding one.
        /// </summary>
        protected override void StruckHere(PlayerControllerB by, bool shot)
        {
            if (this.Dying) return;
            // One shot counts once per frame.
            if (shot && Time.frameCount == this.shotFrame) return;
            if (shot) this.shotFrame = Time.frameCount;
            if (!this.Stalks || this.mind == Mind.Kill || this.mind == Mind.Enter || this.mind == Mind.Leave) return;
            float seconds = shot ? StunShot : StunHit;
            if (this.mind == Mind.Stunned) { this.stunLeft = System.Math.Max(this.stunLeft, seconds); this.stunShot |= shot; if (by != null) this.prey = by; return; }
            this.chasedBefore = this.mind == Mind.Chase ? this.mindTime : 0f;
            this.Become(Mind.Stunned, by != null ? by : this.prey);
            this.stunLeft = seconds; this.stunShot = shot;
        }
        /// <summary>
        /// Provoking makes an idle, paused or winded creature notice the player, and retargets one
        /// that is already chasing.
        /// </summary>
        protected override void ProvokedHere(PlayerControllerB by)
        {
            if (this.Dying || !this.Stalks || by == null || by.isPlayerDead) return;
            if (this.mind == Mind.Wander || this.mind == Mind.Pause || this.mind == Mind.Winded) this.Become(Mind.Notice, by);
            else if (this.mind == Mind.Chase) this.prey = by;
        }
        public Vector3[]? EnterPath, LeavePath;
        public Vector3? DoorAt;
        public Action? OnLeft;
        public float EnterBy = -1f;
        private int pathAt;
        private bool leaving;
        private float crouch;  // bent at its hips and knees for a door: see [Pose]
        /// <summary>
        /// Sets the entry path and starts walking it from the first waypoint.
        /// </summary>
        public void ComeIn(Vector3[] path)
        {
            this.EnterPath = path;
            this.Become(Mind.Enter);
        }
        /// <summary>
        /// Marks it as leaving. If it is holding someone, it starts leaving only once LetGoHere or
        /// Recover sees the flag.
        /// </summary>
        public void GoBack(Vector3[] path)
        {
            this.LeavePath = path;
            this.leaving = true;
            if (this.mind != Mind.Kill) this.Become(Mind.Leave);
        }

        // Walking through a door, where walls don't stop it.
        private bool ThroughTheDoor => (this.mind == Mind.Enter || (this.mind == Mind.Leave && this.pathAt >= 1));

        public bool UseNavMesh;
        public Func<Vector3>? RoamSpot;
        private NavMeshPath? navPath;
        private Vector3[]? corners;
        private int cornerAt;
        private float navTimer;
        private float navRoamTimer;
        private Vector3 navGoal;
        private Vector3 roamGoal;
        private bool roaming;
        private const float MinReplan = 0.25f;
        /// <summary>
        /// Optional area tests, which take priority over the maze in InHereAt and Hidden.
        /// </summary>
        public Func<Vector3, bool>? InHere;
        public Func<PlayerControllerB, bool>? IsHidden;
        public bool OnlyLocal;
        /// <summary>
        /// Pace multiplies times by Scale / Quicker. Scale 1.25 keeps the given times, and Scale 2
        /// makes them 1.6 times longer.
        /// </summary>
        private const float Quicker = 1.25f;
        private bool reachingIn;
        private const float ReachInFurther = 1.6f;
        private const float ReachInFrom = 2f;
        private float headTop;
        private const float CeilingGap = 0.08f;
        private readonly List<Vector2Int> routeTiles = new List<Vector2Int>();
        private readonly List<Vector3> route = new List<Vector3>();
        private int routeAt;
        private Vector2Int goal;
        private bool[,]? searched;
        private float routeTimer;
        private float pullTimer;
        private float stuckTimer;
        private Vector3 stuckFrom;
        private float emptyFor;
        private const float GoneAfter = 10f;
        private const float LookAroundWithin = 50f;
        private float nearTimer;
        private bool anyoneNear = true;

        /// <summary>
        /// Returns a yaw along a navmesh path to goal. It replans when the timer runs out, or when
        /// the goal has moved more than 1 m and at least MinReplan has passed since the last plan.
        /// Both ends are snapped to the navmesh within 2.5. Corner 0 is the start, so following
        /// begins at corner 1. Without a usable path it heads straight at the goal through OpenWay.
        /// </summary>
        private float NavTowards(Vector3 goal, float dt, float every)
        {
            this.navTimer -= dt;
            if (this.navTimer <= 0f || ((goal - this.navGoal).sqrMagnitude > 1f && this.navTimer <= every - MinReplan))
            {
                this.navTimer = every;
                this.navGoal = goal;
                if (this.navPath == null) this.navPath = new NavMeshPath();
                this.corners = null;
                if (NavMesh.SamplePosition(base.transform.position, out var from, 2.5f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(goal, out var to, 2.5f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, this.navPath)
                    && this.navPath.status != NavMeshPathStatus.PathInvalid)
                {
                    this.corners = this.navPath.corners;
                    this.cornerAt = 1;
                }
            }
            if (this.corners == null || this.corners.Length < 2) return this.OpenWay(this.YawTo(goal));
            // Past each corner once it's reached, or once the next one is in plain sight.
            while (this.cornerAt < this.corners.Length - 1)
            {
                var d = this.corners[this.cornerAt] - base.transform.position;
                d.y = 0f;
                if (d.magnitude > 0.6f && !this.Clear(this.corners[Mathf.Min(this.cornerAt + 1, this.corners.Length - 1)])) break;
                this.cornerAt++;
            }
            return this.OpenWay(this.YawTo(this.corners[Mathf.Min(this.cornerAt, this.corners.Length - 1)]));
        }
        // One player in here at random.
        private PlayerControllerB? Someone()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            PlayerControllerB? chosen = null;
            int seen = 0;
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.isPlayerControlled && !player.isPlayerDead && this.InHereAt(player.transform.position) && !this.Hidden(player))
                    if (UnityEngine.Random.Range(0, ++seen) == 0) chosen = player;
            return chosen;
        }
        /// <summary>Always walks as though under a ceiling.</summary>
        protected override bool UnderCeiling => true;
        /// <summary>
        /// Space between the ceiling and the top of the head, including anything worn. The ray is
        /// cast up to 40 from 1 above the feet. For example, a ceiling at 10 and a head top at 9.5
        /// leave 0.42. With no ceiling hit, or no wall mask, the space is unlimited.
        /// </summary>
        protected override float Headroom()
        {
            if (this.WallMask == 0) return float.MaxValue;
            if (!Physics.Raycast(base.transform.position + Vector3.up, Vector3.up, out var hit, 40f, this.WallMask, QueryTriggerInteraction.Ignore)) return float.MaxValue;
            return hit.point.y - (this.Head.position.y + this.headTop * this.Scale) - CeilingGap;
        }
        protected override float FarAway => 80f;
        protected override float MidAway => 55f;
        /// <summary>
        /// Only in a maze: after 10 s with no living player inside, it destroys itself, unless it
        /// is holding someone.
        /// </summary>
        private void Lonely(float dt)
        {
            if (this.Maze == null) return;
            if (this.NearestPlayer() < float.PositiveInfinity) { this.emptyFor = 0f; return; }
            this.emptyFor += dt;
            if (this.emptyFor >= GoneAfter && this.mind != Mind.Kill) UnityEngine.Object.Destroy(base.gameObject);
        }
        /// <summary>
        /// Returns positive infinity when nobody alive is in the area.
        /// </summary>
        private float NearestPlayer()
        {
            var round = StartOfRound.Instance;
            float nearest = float.PositiveInfinity;
            if (round == null || round.allPlayerScripts == null) return nearest;
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.isPlayerControlled && !player.isPlayerDead && this.InHereAt(player.transform.position))
                    nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, base.transform.position));
            return nearest;
        }
        /// <summary>
        /// Picks a new roam goal when there is none, when it is within 1.2 of the current one,
        /// after 6 to 10 s, or when stuck. Sometimes the goal is a spot within 4 of a visible
        /// player. Otherwise it is RoamSpot's choice or 6 ahead within ±90°. The goal is snapped
        /// onto the navmesh within 4, and navTimer is zeroed so NavTowards replans at once.
        /// </summary>
        private void NavRoam(float dt)
        {
            this.navRoamTimer -= dt;
            var to = this.roamGoal - this.transform.position;
            to.y = 0f;
            if (!this.roaming || to.magnitude < 1.2f || this.navRoamTimer <= 0f || this.Stuck(dt))
            {
                this.roaming = true;
                this.navRoamTimer = UnityEngine.Random.Range(6f, GoneAfter);
                // Some of the time towards someone in here, but not always.
                var player = UnityEngine.Random.value < RoamDrawn
                    ? (this.OnlyLocal ? WheelController.LocalPlayer : this.Someone())
                    : null;
                if (player != null && !player.isPlayerDead && this.InHereAt(player.transform.position) && !this.Hidden(player))
                    // Close to them, not on them.
                    this.roamGoal = player.transform.position + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
                else
                    this.roamGoal = this.RoamSpot != null ? this.RoamSpot() : this.transform.position + Dir(this.heading + UnityEngine.Random.Range(-90f, 90f)) * 6f;
                // Onto the navmesh, where a path can be found to it.
                if (NavMesh.SamplePosition(this.roamGoal, out var hit, 4f, NavMesh.AllAreas))
                    this.roamGoal = hit.position;
                this.navTimer = 0f;
            }
            this.heading = this.NavTowards(this.roamGoal, dt, 1f);
        }
        /// <summary>
        /// The InHere test wins when set. Otherwise the maze decides, and with neither every point
        /// counts as inside.
        /// </summary>
        private bool InHereAt(Vector3 p)
        {
            if (this.InHere != null) return this.InHere(p);
            return this.Maze == null || this.Maze.Contains(p);
        }
        // Someone else it can see, or a pause.
        private void ChaseNext(PlayerControllerB? lost)
        {
            var next = this.Spot(true);
            if (next != null && next != lost && !this.Hidden(next) && !this.Gone(next)) { this.Voice(Shriek); this.Become(Mind.Chase, next); this.ChestWanted = 1f; }
            else this.Become(Mind.Pause);
        }
        /// <summary>
        /// Every change of mind goes through here. It breathes once on first becoming winded,
        /// restarts path following, drops the navmesh roam goal, and jolts the local player's fear
        /// when they become the target of Stare (0.6), Notice (0.85) or Chase (1). It then resets
        /// the timer, sets the new prey, and cancels any survey with a fresh wait.
        /// </summary>
        private void Become(Mind next, PlayerControllerB? who = null)
        {
            // Once, on the way into being winded.
            if (next == Mind.Winded && this.mind != Mind.Winded)
            {
                var breath = this.Breathing?.Invoke();
                if (breath != null && this.screamSource != null) this.screamSource.PlayOneShot(breath);
            }
            if (next == Mind.Enter || next == Mind.Leave) this.pathAt = 0;   // first leg of the (new) path
            this.roaming = false;
            var localPlayer = WheelController.LocalPlayer;
            if (localPlayer != null && who == localPlayer)
            {
                if (next == Mind.Notice || next == Mind.Chase || next == Mind.Stare)
                {
                    if (!localPlayer.isPlayerDead)
                        localPlayer.JumpToFearLevel(next == Mind.Stare ? 0.6f : (next == Mind.Notice ? 0.85f : 1f), true);
                }
            }
            this.mind = next;
            this.mindTime = 0f;
            this.prey = who;
            if (next == Mind.Notice) { this.screamed = false; this.eyeSpin = 0f; }
            surveyT = -1f; surveyTimer = SurveyEvery;
        }
        /// <summary>
        /// Sets the pace. Times are scaled by Scale / Quicker, while the stride angle and turn rate
        /// stay unscaled. A pending hold longer than max is cut to max.
        /// </summary>
        private void Pace(float time, float min, float max, float angle, float turn)
        {
            float slow = this.Scale / Quicker;
            this.stepTime = time * slow;
            this.holdMin = min * slow;
            this.holdMax = max * slow;
            this.stride = angle;
            this.turnRate = turn;
            if (this.hold > max) this.hold = max;
        }
        // The nearest player it can see: in range for how lit, crouched and still they are, in front unless all round, and not behind a wall.
        private PlayerControllerB? Spot(bool allRound = false, float? lookingYaw = null)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            PlayerControllerB? best = null;
            float bestDistance = float.MaxValue;
            Vector3 from = this.Head.position;
            Vector3 facing = base.transform.forward;
            facing.y = 0f;
            if (lookingYaw.HasValue) facing = Dir(base.transform.eulerAngles.y + lookingYaw.Value);
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (this.OnlyLocal && player != WheelController.LocalPlayer) continue;
                Vector3 eye = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.5f;
                float distance = Vector3.Distance(from, eye);
                Vector3 flat = eye - from;
                flat.y = 0f;
                if (distance >= bestDistance || flat.magnitude >= this.SightRange(player)) continue;
                if (!allRound && distance > 3f && Vector3.Angle(facing, flat) > (lookingYaw.HasValue ? 55f : 75f)) continue;
                if (!this.Hidden(player) && !Physics.Linecast(from, eye, this.WallMask, QueryTriggerInteraction.Ignore))
                {
                    best = player;
                    bestDistance = distance;
                }
            }
            return best;
        }
        /// <summary>
        /// A player counts as lit with a shining item held, in the item-only slot or in any slot,
        /// or when standing within InLanternLight of any lit lantern.
        /// </summary>
        private static bool Lit(PlayerControllerB player)
        {
            if (Shines(player.currentlyHeldObjectServer) || Shines(player.ItemOnlySlot)) return true;
            if (player.ItemSlots != null)
                foreach (var item in player.ItemSlots)
                    if (Shines(item)) return true;
            var at = player.transform.position;
            foreach (var lantern in LanternItem.All)
                if (lantern != null && lantern.Lit && (lantern.GlowAt - at).sqrMagnitude < InLanternLight * InLanternLight) return true;
            return false;
        }
        internal static bool Shines(GrabbableObject? item)
        {
            if (item is LanternItem lantern) return lantern.Lit;
            return item is FlashlightItem flashlight && flashlight.isBeingUsed;
        }
        /// <summary>
        /// A line from 2.4 × Bigness up on the body to 1 above the player's feet must cross no
        /// wall. With no wall mask, everyone is reachable.
        /// </summary>
        private bool Reachable(PlayerControllerB player)
        {
            if (this.WallMask == 0) return true;
            return !Physics.Linecast(base.transform.position + Vector3.up * 2.4f * this.Bigness, player.transform.position + Vector3.up, this.WallMask, QueryTriggerInteraction.Ignore);
        }
        // Close to its prey, with a wall between: time to crouch and reach in.
        private bool ReachingIn()
        {
            if (this.mind != Mind.Chase || this.prey == null || this.prey.isPlayerDead || !this.prey.isPlayerControlled) return false;
            var to = this.prey.transform.position - base.transform.position;
            to.y = 0f;
            return to.magnitude <= this.GrabRange + ReachInFurther + ReachInFrom && !this.Reachable(this.prey);
        }
        /// <summary>
        /// Only while fully enough crouched (0.8) for the current prey. The line must be clear at
        /// the player's height plus 0.8, drawn from straight above the creature's feet.
        /// </summary>
        private bool ReachesIn(PlayerControllerB player)
        {
            if (this.mind != Mind.Chase || this.prey != player || this.crouch < 0.8f) return false;
            if (this.WallMask == 0) return true;
            var at = player.transform.position + Vector3.up * 0.8f;
            return !Physics.Linecast(new Vector3(base.transform.position.x, at.y, base.transform.position.z), at, this.WallMask, QueryTriggerInteraction.Ignore);
        }
        private void ForgetRoute()
        {
            this.routeTiles.Clear();
            this.route.Clear();
            this.routeAt = 0;
        }
        /// <summary>
        /// Marks the current tile as searched, and plans a new search route when it has none, has
        /// reached its goal, has left the route or is stuck.
        /// </summary>
        private void Roam(float dt)
        {
            var here = this.Maze!.TileOf(base.transform.position);
            if (this.searched == null) this.searched = new bool[this.Maze.Size, this.Maze.Size];
            this.searched[here.x, here.y] = true;
            bool offRoute = this.routeTiles.Count > 0 && !this.routeTiles.Contains(here);
            if (this.routeTiles.Count == 0 || here == this.goal || offRoute || this.Stuck(dt)) this.SearchFrom(here);
            this.heading = this.Follow();
        }
        // Somewhere not yet searched, near the nearest scent if there is one.
        private void SearchFrom(Vector2Int here)
        {
            var maze = this.Maze!;
            int[,] distances = maze.Distances(here);
            var unsearched = new List<(int, Vector2Int)>();
            for (int pass = 0; pass < 2 && unsearched.Count == 0; pass++)
            {
                for (int x = 0; x < maze.Size; x++)
                    for (int y = 0; y < maze.Size; y++)
                        if (!this.searched![x, y] && distances[x, y] >= 2) unsearched.Add((distances[x, y], new Vector2Int(x, y)));
                if (unsearched.Count == 0) this.searched = new bool[maze.Size, maze.Size];
            }
            if (unsearched.Count == 0)
            {
                this.ForgetRoute();
                this.heading = this.OpenWay(this.heading + 180f);
                return;
            }
            var scent = this.Scent();
            if (scent.HasValue)
            {
                var near = maze.TileOf(scent.Value) + new Vector2Int(UnityEngine.Random.Range(-2, 3), UnityEngine.Random.Range(-2, 3));
                var picks = new List<(float, Vector2Int)>();
                for (int x = 0; x < maze.Size; x++)
                {
                    for (int y = 0; y < maze.Size; y++)
                    {
                        int steps = distances[x, y];
                        if (steps < 2 || steps > 6) continue;
                        float off = Mathf.Abs(x - near.x) + Mathf.Abs(y - near.y);
                        picks.Add((off + 0.4f * steps + (this.searched![x, y] ? 2.5f : 0f), new Vector2Int(x, y)));
                    }
                }
                if (picks.Count > 0)
                {
                    picks.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                    this.goal = picks[UnityEngine.Random.Range(0, Mathf.Min(4, picks.Count))].Item2;
                    this.RouteTo(here, this.goal, maze.Centre(this.goal));
                    return;
                }
            }
            unsearched.Sort((p, q) => p.Item1.CompareTo(q.Item1));
            this.goal = unsearched[UnityEngine.Random.Range(0, Mathf.Min(4, unsearched.Count))].Item2;
            this.RouteTo(here, this.goal, maze.Centre(this.goal));
        }
        /// <summary>
        /// Only an area with bounds (a maze or InHere) can lose a player.
        /// </summary>
        private bool Gone(PlayerControllerB player)
        {
            return (this.Maze != null || this.InHere != null) && !this.InHereAt(player.transform.position);
        }
        /// <summary>
        /// Hidden in a maze closet, by the IsHidden test, or by StalkerUnseen.
        /// </summary>
        private bool Hidden(PlayerControllerB player)
        {
            if (this.Maze != null && this.Maze.InCloset(player.transform.position)) return true;
            if (this.IsHidden != null && this.IsHidden(player)) return true;
            return StalkerUnseen.Hidden(player);
        }
        // Where the player fewest tiles away in the maze stands.
        private Vector3? Scent()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || this.Maze == null) return null;
            int[,] distances = this.Maze.Distances(this.Maze.TileOf(base.transform.position));
            Vector3? found = null;
            int fewest = int.MaxValue;
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !this.Maze.Contains(player.transform.position) || this.Hidden(player)) continue;
                var tile = this.Maze.TileOf(player.transform.position);
                int steps = distances[tile.x, tile.y];
                if (steps >= 0 && steps < fewest)
                {
                    fewest = steps;
                    found = player.transform.position;
                }
            }
            return found;
        }
        /// <summary>
        /// With a clear line it drops the route and goes straight. Otherwise it replans every 0.5
        /// s, or when the prey's tile changes, it leaves the route or it is stuck. Between replans,
        /// only the route's final point is moved to the prey's current position.
        /// </summary>
        private float Hunt(Vector3 at, float dt)
        {
            if (this.Clear(at))
            {
                this.ForgetRoute();
                return this.OpenWay(this.YawTo(at));
            }
            var here = this.Maze!.TileOf(base.transform.position);
            var there = this.Maze.TileOf(at);
            this.routeTimer -= dt;
            if (this.routeTimer <= 0f || this.routeTiles.Count == 0 || there != this.goal || !this.routeTiles.Contains(here) || this.Stuck(dt))
            {
                this.routeTimer = 0.5f;
                this.goal = there;
                this.RouteTo(here, there, at);
            }
            else this.route[this.route.Count - 1] = at;
            return this.Follow();
        }
        /// <summary>
        /// The route has one waypoint at the gap between each pair of consecutive tiles, then the
        /// end point. An empty path leaves only the end. Replanning also resets the stuck check.
        /// </summary>
        private void RouteTo(Vector2Int from, Vector2Int to, Vector3 end)
        {
            this.ForgetRoute();
            this.routeTiles.AddRange(this.Maze!.Path(from, to));
            if (this.routeTiles.Count == 0) this.routeTiles.Add(from);
            for (int i = 0; i + 1 < this.routeTiles.Count; i++)
                this.route.Add(this.Maze.Gap(this.routeTiles[i], this.routeTiles[i + 1]));
            this.route.Add(end);
            this.stuckFrom = base.transform.position;
            this.stuckTimer = 0f;
        }
        /// <summary>
        /// Route point i is the way out of route tile i, so standing on a later route tile jumps
        /// straight to that tile's point. A point within 0.6 moves it on, and every MinReplan up to
        /// two further points in clear sight are skipped. This uses the raw Time.deltaTime rather
        /// than the capped dt.
        /// </summary>
        private float Follow()
        {
            if (this.route.Count == 0) return this.heading;
            int onTile = this.routeTiles.LastIndexOf(this.Maze!.TileOf(base.transform.position));
            if (onTile > this.routeAt) this.routeAt = Mathf.Min(onTile, this.route.Count - 1);
            var to = this.route[this.routeAt] - base.transform.position;
            to.y = 0f;
            if (to.magnitude < 0.6f && this.routeAt < this.route.Count - 1) this.routeAt++;
            // Cuts corners it can see past.
            this.pullTimer -= Time.deltaTime;
            if (this.pullTimer <= 0f)
            {
                this.pullTimer = MinReplan;
                for (int i = 0; i < 2 && this.routeAt + 1 < this.route.Count && this.Clear(this.route[this.routeAt + 1]); i++) this.routeAt++;
            }
            return this.OpenWay(this.YawTo(this.route[this.routeAt]));
        }
        /// <summary>
        /// Moving more than 0.5 from where it was last measured resets the check. After 3 s within
        /// that distance it reports stuck once and starts counting again.
        /// </summary>
        private bool Stuck(float dt)
        {
            if ((base.transform.position - this.stuckFrom).sqrMagnitude > 0.25f)
            {
                this.stuckFrom = base.transform.position;
                this.stuckTimer = 0f;
                return false;
            }
            this.stuckTimer += dt;
            if (this.stuckTimer < 3f) return false;
            this.stuckTimer = 0f;
            return true;
        }
        /// <summary>
        /// A 0.3-radius sphere swept horizontally at 0.9 height must hit no wall, and ground must
        /// run the whole way. Very short distances, or no wall mask, count as clear.
        /// </summary>
        private bool Clear(Vector3 to)
        {
            var from = base.transform.position + Vector3.up * 0.9f;
            var way = to - base.transform.position;
            way.y = 0f;
            float length = way.magnitude;
            if (length < 0.05f || this.WallMask == 0) return true;
            return !Physics.SphereCast(from, 0.3f, way / length, out _, length, this.WallMask, QueryTriggerInteraction.Ignore) && this.GroundAlong(base.transform.position, way, length);
        }
        /// <summary>
        /// Yaw 0 points along +Z and 90 along +X. YawTo is its inverse on the horizontal plane.
        /// </summary>
        private static Vector3 Dir(float yaw) => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        private float YawTo(Vector3 at)
        {
            var to = at - base.transform.position;
            return Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        }
        /// <summary>
        /// Sweeps a capsule from 0.9 to 2.6 high, radius 0.3, all scaled by Bigness. Ground must
        /// also continue 0.6 past the checked distance, so drops count as blocked.
        /// </summary>
        private bool Blocked(Vector3 way, float distance)
        {
            if (this.WallMask == 0) return false;
            float size = this.Bigness;
            var at = base.transform.position;
            if (Physics.CapsuleCast(at + Vector3.up * 0.9f * size, at + Vector3.up * 2.6f * size, 0.3f * size, way, out _, distance * size, this.WallMask, QueryTriggerInteraction.Ignore)) return true;
            return !this.GroundAlong(at, way, (distance + 0.6f) * size);
        }
        /// <summary>
        /// Samples ground at most 0.5 apart and at least twice. For example, a length of 1.8 gives
        /// 4 samples, 0.45 apart, ending at the far point.
        /// </summary>
        private bool GroundAlong(Vector3 foot, Vector3 way, float length)
        {
            way.y = 0f;
            if (way.sqrMagnitude < 1e-06f) return true;
            way.Normalize();
            for (int steps = Mathf.Max(2, Mathf.CeilToInt(length / 0.5f)), i = 1; i <= steps; i++)
                if (!this.GroundAt(foot + way * (length * i / steps), out _)) return false;
            return true;
        }
        /// <summary>
        /// Casts down from 2 × Bigness above the current foot height for 3.4 × Bigness, so ground
        /// counts from 2 above to 1.4 below the feet. On a miss, y is left at the current height.
        /// </summary>
        private bool GroundAt(Vector3 at, out float y)
        {
            float size = this.Bigness;
            float from = base.transform.position.y;
            y = from;
            if (!Physics.Raycast(new Vector3(at.x, from + 2f * size, at.z), Vector3.down, out var hit, 3.4f * size, this.WallMask, QueryTriggerInteraction.Ignore)) return false;
            y = hit.point.y;
            return true;
        }
        /// <summary>
        /// Eases the height toward the ground, covering 1 - e^(-6dt) of the gap each frame, which
        /// is about 9.5% at 60 fps.
        /// </summary>
        private void Settle(float dt)
        {
            if (!this.GroundAt(base.transform.position, out float ground)) return;
            var at = base.transform.position;
            at.y += (ground - at.y) * (1f - Mathf.Exp(-dt * 6f));
            base.transform.position = at;
        }
        // The nearest player in here it isn't blind to.
        private Vector3? Drawn()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            Vector3? found = null;
            float nearest = float.PositiveInfinity;
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !this.InHereAt(player.transform.position) || this.Hidden(player)) continue;
                float distance = Vector3.Distance(player.transform.position, base.transform.position);
                if (distance < nearest)
                {
                    nearest = distance;
                    found = player.transform.position;
                }
            }
            return found;
        }
        // The nearest open way to the one wanted, trying either side first at random.
        private float OpenWay(float want)
        {
            float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            foreach (float off in new[] { 0f, 35f, 70f, 110f, 150f, 180f })
            {
                if (!this.Blocked(Dir(want + off * side), 1.2f)) return want + off * side;
                if (off > 0f && off < 180f && !this.Blocked(Dir(want - off * side), 1.2f)) return want - off * side;
            }
            return want + 180f;
        }
        private static float Ease(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Distance covered by one full step at the current stride angle and scale.
        /// </summary>
        private float StepLength => 2f * Leg * this.Scale * Mathf.Sin(this.stride * Mathf.Deg2Rad);
        /// <summary>
        /// The floor keeps divisions by Scale finite.
        /// </summary>
        private float Scale => Mathf.Max(0.01f, this.transform.lossyScale.y);

        /// <summary>
        /// dt is scaled by Quickness, so the whole stride rhythm speeds up or slows down together.
        /// During a step, the body turns at turnRate and moves forward by the eased progress gained
        /// this frame × StepLength × the cosine of the remaining turn. For example, 60° off still
        /// moves half as far, and 90° or more does not move at all. A wall 0.45 ahead stops the
        /// movement, but the step still finishes.
        /// </summary>
        private void Step(float dt)
        {
            dt *= this.Quickness();
            float heading = this.transform.eulerAngles.y;
            if (this.stepping)
            {
                // Turns through the step.
                heading = Mathf.MoveTowardsAngle(heading, this.heading, this.turnRate * dt);
                this.transform.rotation = Quaternion.Euler(0f, heading, 0f);
                float before = Ease(this.stepT);
                this.stepT = Mathf.Min(1f, this.stepT + dt / this.stepTime);
                // Only as far along as it faces the way it wants.
                float along = Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(heading, this.heading) * Mathf.Deg2Rad));
                var way = Dir(heading);
                if (this.ThroughTheDoor || !this.Blocked(way, 0.45f))
                    this.transform.position += way * ((Ease(this.stepT) - before) * this.StepLength * along);
                // At the end of a step it draws a random hold and kicks the zip pull.
                if (this.stepT >= 1f) { this.stepping = false; this.hold = UnityEngine.Random.Range(this.holdMin, this.holdMax); this.Footfall(); }
            }
            else
            {
                this.hold -= dt;
                bool turning = Mathf.Abs(Mathf.DeltaAngle(heading, this.heading)) > 8f;
                // Between steps, a new one starts once the hold runs out if it wants to move, or
                // to turn more than 8° in place, except in Notice, Pause and Stare, which turn the
                // transform directly.
                if (this.hold <= 0f && (this.wantsToStep || (turning && this.mind != Mind.Notice && this.mind != Mind.Pause && this.mind != Mind.Stare)))
                {
                    this.stepping = true; this.stepT = 0f;
                    this.leftSwings = !this.leftSwings;
                }
            }
        }
        /// <summary>
        /// A random kick of 160 to 240 degrees per second, in either direction.
        /// </summary>
        private void Footfall()
        {
            this.pullSpeed += (UnityEngine.Random.value < 0.5f ? 1f : -1f) * (160f + UnityEngine.Random.value * 80f);
        }

        /// <summary>
        /// Sets look targets by priority: winded, staring, a prey outside Wander, surveying, then
        /// random glances every 0.8 to 2.8 s. The eased values then follow their targets, at 400°/s
        /// with a prey, 300°/s while surveying and 170°/s otherwise.
        /// </summary>
        private void Look(float dt)
        {
            // Winded: head down.
            if (this.mind == Mind.Winded) { this.tiltTo = 8f; this.lookYawTo = 0f; this.lookPitchTo = -25f; this.lookTimer = 0.5f; }
            // Staring: the head spins round to face the player.
            else if (this.mind == Mind.Stare && this.prey != null)
            {
                Vector3 to = (this.prey.gameplayCamera != null ? this.prey.gameplayCamera.transform.position : this.prey.transform.position) - this.Head.position;
                Vector3 local = base.transform.InverseTransformDirection(to);
                this.lookYawTo = 0f;
                float want = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - this.lookYaw;
                // While staring, the head's extra spin chases the player's bearing, slowly for the
                // first 0.15 s and then at 900°/s.
                spin += Mathf.MoveTowards(0f, Mathf.DeltaAngle(spin, want), (this.mindTime < 0.15f ? 300f : 900f) * dt);
                this.lookPitchTo = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
                this.tiltTo = 16f;
                this.lookTimer = 0.3f;
            }
            else if (this.prey != null && this.mind != Mind.Wander)
            {
                Vector3 to = (this.prey.gameplayCamera != null ? this.prey.gameplayCamera.transform.position : this.prey.transform.position) - this.Head.position;
                Vector3 local = base.transform.InverseTransformDirection(to);
                this.lookYawTo = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
                this.lookPitchTo = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
                this.tiltTo = this.mind == Mind.Notice ? 22f : 10f;
                if (this.mind == Mind.Notice && this.mindTime < 0.5f) this.eyeSpin += dt * StareSpin;
            }
            // Looking all the way round.
            else if (this.surveyT >= 0f)
            {
                this.lookYawTo = 0f; this.lookPitchTo = 4f;
                // The survey spin goes from 0 to 360 with smoothstep easing, and the tilt follows
                // its sine.
                this.spin = 360f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(this.surveyT / SurveyTime));
                this.tiltTo = Mathf.Sin(this.spin * Mathf.Deg2Rad) * 10f;
                this.lookTimer = 0.3f;
            }
            else
            {
                this.lookTimer -= dt;
                if (this.lookTimer <= 0f)
                {
                    this.lookYawTo = UnityEngine.Random.Range(-55f, 55f);
                    this.lookPitchTo = UnityEngine.Random.Range(-15f, 20f);
                    this.tiltTo = UnityEngine.Random.Range(-14f, 14f);
                    this.lookTimer = UnityEngine.Random.Range(0.8f, 2.8f);
                }
            }

            float eyeSpeed = this.prey != null && this.mind != Mind.Wander ? 400f : this.surveyT >= 0f ? 300f : 170f;
            this.lookYaw = Mathf.MoveTowards(this.lookYaw, this.lookYawTo, eyeSpeed * dt);
            if (this.mind != Mind.Stare && this.surveyT < 0f)
                this.spin = Mathf.MoveTowards(Mathf.DeltaAngle(0f, this.spin), 0f, 400f * dt);
            this.lookPitch = Mathf.MoveTowards(this.lookPitch, this.lookPitchTo, eyeSpeed * dt);
            this.tilt = Mathf.MoveTowards(this.tilt, this.tiltTo, 60f * dt);
            // The reach target, set by Think or from the host, is followed at 2.5 per second.
            this.reach = Mathf.MoveTowards(this.reach, this.reachTo, dt * 2.5f);
        }
        private float windPose, joltPose;
        /// <summary>
        /// Rebuilds the whole pose from rest each frame. The legs come from the step phase, the
        /// hips, spine, head and eyes from Look's values, and the arms swing opposite to the legs.
        /// The stun, winded and crouch layers then multiply on top, and last of all the menace
        /// level is passed on.
        /// </summary>
        private void Pose(float dt)
        {
            float t = Time.time;
            float ease = Ease(this.stepT);
            float lift = this.stepping ? Mathf.Sin(Mathf.PI * this.stepT) : 0f;
            float a = this.stride;
            // The swinging leg goes from behind to in front, lifting its knee; the other goes back under the body.
            float hipOut = Mathf.Lerp(a, -a, ease) - lift * 22f;
            float kneeOut = lift * 85f;
            float ankleOut = -(hipOut + kneeOut) + lift * 34f;
            float hipBack = Mathf.Lerp(-a, a, ease);
            float kneeBack = 2f + lift * 3f;
            float ankleBack = -(hipBack + kneeBack);
            (Transform hip, Transform knee, Transform ankle) outLeg;
            (Transform hip, Transform knee, Transform ankle) backLeg;
            if (this.leftSwings) { outLeg = (this.HipL, this.KneeL, this.AnkleL); backLeg = (this.HipR, this.KneeR, this.AnkleR); }
            else { outLeg = (this.HipR, this.KneeR, this.AnkleR); backLeg = (this.HipL, this.KneeL, this.AnkleL); }
            Bend(outLeg.hip, hipOut, 0f, 0f); Bend(outLeg.knee, kneeOut, 0f, 0f); Bend(outLeg.ankle, ankleOut, 0f, 0f);
            Bend(backLeg.hip, hipBack, 0f, 0f); Bend(backLeg.knee, kneeBack, 0f, 0f); Bend(backLeg.ankle, ankleBack, 0f, 0f);
            float leftHip = this.leftSwings ? hipOut : hipBack;
            float rightHip = this.leftSwings ? hipBack : hipOut;
            float outFlat = this.leftSwings ? 1f : -1f;
            // The hips drop as the standing leg leans, and sway over it.
            this.Hips.localPosition = new Vector3(outFlat * (0.012f + lift * 0.03f), this.HipHeight - Leg * (1f - Mathf.Cos(hipBack * Mathf.Deg2Rad)) + lift * 0.02f, 0f);
            this.Bend(this.Hips, 0f, -outFlat * 5f * (ease * 2f - 1f), outFlat * lift * 4f);

            float sway = Mathf.Sin(t * 1.4f);
            this.Bend(this.Spine, lift * 7f + sway * 1.5f, 0f, -outFlat * lift * 3f);
            this.Bend(this.Neck, -this.lookPitch * 0.3f - lift * 2f, this.lookYaw * 0.35f, 0f);
            this.Bend(this.Head, -this.lookPitch * ScreamVolume + lift * 4f, this.lookYaw * 0.65f + this.spin, this.tilt + Mathf.Sin(t * ScreamVolume) * 3f);

            // The eyes lead the look a little and wander slightly.
            float eyeX = Mathf.Clamp((this.lookYawTo - this.lookYaw * 0.5f) / 60f, -1f, 1f) * 0.012f;
            float eyeY = Mathf.Clamp((this.lookPitchTo - this.lookPitch * 0.5f) / 40f, -1f, 1f) * 0.008f;
            this.EyeL.localPosition = this.eyeLRest + new Vector3(eyeX + (Mathf.PerlinNoise(t * 0.8f, 1.3f) - 0.5f) * 0.004f, eyeY + (Mathf.PerlinNoise(t * 0.8f, 5.1f) - 0.5f) * 0.004f, 0f);
            this.EyeR.localPosition = this.eyeRRest + new Vector3(eyeX + (Mathf.PerlinNoise(t * 0.8f, 9.7f) - 0.5f) * 0.004f, eyeY + (Mathf.PerlinNoise(t * 0.8f, 2.2f) - 0.5f) * 0.004f, 0f);
            this.Bend(this.EyeL, 0f, 0f, Mathf.Sin(t * 0.9f) * 8f + this.eyeSpin);
            this.Bend(this.EyeR, 0f, 0f, Mathf.Sin(t * 0.9f + 2f) * 8f - this.eyeSpin);

            // Arms swing against the legs, and reach out when chasing or holding.
            float follow = 1f - Mathf.Exp(-dt * 7f);
            this.armL += (rightHip * 0.8f - this.armL) * follow;
            this.armR += (leftHip * 0.8f - this.armR) * follow;
            this.Bend(this.ShoulderL, this.armL - this.reach * 48f, 0f, -this.reach * 6f); this.Bend(this.ShoulderR, this.armR - this.reach * 44f, 0f, this.reach * 6f);
            this.Bend(this.ElbowL, -Mathf.Max(0f, -this.armL) * 0.5f - this.reach * 12f, 0f, 0f);
            this.Bend(this.ElbowR, -Mathf.Max(0f, -this.armR) * 0.5f - this.reach * 12f, 0f, 0f);
            float claw = Mathf.PerlinNoise(t * 1.7f, 3.3f);
            for (int f = 0; f < this.FingersL.Count; f++)
                this.Bend(this.FingersL[f], -claw * 8f * (f % 2) - this.reach * 10f, 0f, -claw * 3f - this.reach * (f - 2f) * 7f);
            claw = Mathf.PerlinNoise(t * 1.7f, 7.1f);
            for (int f = 0; f < this.FingersR.Count; f++)
                this.Bend(this.FingersR[f], -claw * 8f * (f % 2) - this.reach * 10f, 0f, claw * 3f + this.reach * (f - 2f) * 7f);

            for (int r = 0; r < this.Rags.Count; r++)
                this.Bend(this.Rags[r], Mathf.Sin(t * 2f + r) * 3f + lift * 9f * Mathf.Sin(r * 1.7f), 0f, Mathf.Cos(t * 1.3f + r * 1.3f) * 5f);

            // The zip pull swings like a damped spring, kicked at every footfall.
            this.pullSpeed += (-this.pullSwing * 60f - this.pullSpeed * 2.5f) * dt;
            this.pullSwing += this.pullSpeed * dt;
            this.Bend(this.ZipPull, this.pullSwing, 0f, this.pullSwing * 0.4f);

            // Stunned: holding where it was hit, and shaking.
            this.stunPose = Mathf.MoveTowards(this.stunPose, this.mind == Mind.Stunned ? 1f : 0f, dt * (this.mind == Mind.Stunned ? 7f : 3f));
            if (this.stunPose > 0.001f)
            {
                float k = Ease(this.stunPose);
                // The chest when shot, the face when struck.
                var held = this.stunShot ? StalkerShape.HoldingChest : StalkerShape.HoldingFace;
                foreach (var (name, v) in held)
                    if (this.Joints.TryGetValue(name, out var j))
                        j.localRotation = Quaternion.Slerp(j.localRotation, this.rest[j] * Quaternion.Euler(v.X, v.Y, v.Z), k);
                if (this.mind == Mind.Stunned)
                {
                    this.Spine.localRotation *= Quaternion.Euler(Mathf.Sin(t * 38f) * 1.5f * k, 0f, Mathf.Sin(t * 29f) * 1.2f * k);
                }
            }

            // Winded: hunched over, then jolting upright when it's done.
            bool hunching = this.mind == Mind.Winded && this.mindTime < WindedFor;
            this.windPose = Mathf.MoveTowards(this.windPose, hunching ? 1f : 0f, dt * (hunching ? 1.8f : 1f / 0.3f));
            this.joltPose = this.mind == Mind.Winded && this.mindTime >= WindedFor
                          ? Mathf.Sin(Mathf.Clamp01((this.mindTime - WindedFor) / JoltFor) * Mathf.PI)
                          : Mathf.MoveTowards(this.joltPose, 0f, dt * 6f);
            if (this.windPose > 0.001f || this.joltPose > 0.001f)
            {
                float go = Ease(this.windPose), held = Mathf.Sin(t * 8.5f) * go;
                foreach (var (hip, knee, ankle) in new[] { (this.HipL, this.KneeL, this.AnkleL), (this.HipR, this.KneeR, this.AnkleR) })
                {
                    hip.localRotation *= Quaternion.Euler(-12f * go, 0f, 0f);
                    knee.localRotation *= Quaternion.Euler(24f * go, 0f, 0f);
                    ankle.localRotation = ankle.localRotation * Quaternion.Euler(-12f * go, 0f, 0f);
                }
                // The drop matches the 12° leg fold: 1.44 × (1 - cos 12°) ≈ 0.03 at full hunch.
                this.Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(12f * Mathf.Deg2Rad)) * go;
                this.Spine.localRotation *= Quaternion.Euler(40f * go + held * 3f - this.joltPose * 12f, 0f, 0f);
                this.Neck.localRotation *= Quaternion.Euler(14f * go - this.joltPose * 10f, 0f, 0f);
                this.Head.localRotation *= Quaternion.Euler(18f * go - this.joltPose * 14f, 0f, 0f);
                this.ShoulderL.localRotation *= Quaternion.Euler(-34f * go + held * 2f, 0f, -4f * go);
                this.ShoulderR.localRotation *= Quaternion.Euler(-34f * go + held * 2f, 0f, 4f * go);
            }

            // Crouched for a door: knees bent, leaning forward, head up.
            if (this.crouch > 0.001f)
            {
                // The legs fold 45, 90 and 45 degrees, so the hips drop 1.44 × (1 - cos 45°) ≈
                // 0.42 at a full crouch. The spine leans forward and the neck and head tip back
                // up.
                float k = Ease(this.crouch);
                foreach (var (hip, knee, ankle) in new[] { (this.HipL, this.KneeL, this.AnkleL), (this.HipR, this.KneeR, this.AnkleR) })
                {
                    hip.localRotation *= Quaternion.Euler(-45f * k, 0f, 0f);
                    knee.localRotation *= Quaternion.Euler(90f * k, 0f, 0f);
                    ankle.localRotation = ankle.localRotation * Quaternion.Euler(-45f * k, 0f, 0f);
                }
                this.Hips.localPosition += Vector3.down * Leg * (1f - Mathf.Cos(45f * Mathf.Deg2Rad)) * k;
                this.Spine.localRotation *= Quaternion.Euler(46f * k, 0f, 0f);
                this.Neck.localRotation *= Quaternion.Euler(-22f * k, 0f, 0f);
                this.Head.localRotation *= Quaternion.Euler(-12f * k, 0f, 0f);
            }

            // The level is 1 in Notice, Pause, Kill and Recover, 0.6 while staring, 0.35 while
            // surveying, and 0 otherwise. The flag holds only between 0.12 s and 1.2 s into
            // Notice.
            this.Menace(dt, this.mind is Mind.Notice or Mind.Pause or Mind.Kill or Mind.Recover ? 1f : this.mind == Mind.Stare ? 0.6f : this.surveyT >= 0f ? 0.35f : 0f,
                        this.mind == Mind.Notice && this.mindTime > 0.12f && this.mindTime < 1.2f);
        }
    }
}
