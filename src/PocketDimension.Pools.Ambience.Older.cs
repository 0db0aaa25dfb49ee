/*
 * Builds parts of the pool rooms and runs their sound. The geometry covers a doorway, a skylight
 * with a point light, rods, and a broken-tile patch. The sound covers looping ambience that fades
 * in while the audio listener is inside a pool space, random drips and splashes placed around the
 * listener, and splashes and footsteps for players standing in water. Clips come from loaded
 * fields or are made from seeded noise and decaying sine bubbles, normalized by Finish and cached
 * in static fields. UpdatePoolsAmbience and UpdateWading read Time.time and Time.deltaTime, so
 * they expect per-frame calls. The waders dictionary they fill is read by Footstep and cleared by
 * DestroyPoolsAmbience.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using HDLight  = UnityEngine.Rendering.HighDefinition.HDAdditionalLightData;
using HDLightI = UnityEngine.Rendering.HighDefinition.LightUnit;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Builds a doorway group centred on mid, with yaw 0 when alongX and HomeArrivalYaw
        /// otherwise, so the same local layout serves both wall directions.
        /// </summary>
        private void PoolDoorway(GameObject root, Vector3 mid, bool alongX, int layer)
        {
            GameObject g = Group(root, "Doorway", mid, alongX ? 0f : HomeArrivalYaw, layer);
            float gap = 1.4f;
            // The two wall pieces sit at side * (1.1 + 0.7), so their offsets are -1.8 and +1.8,
            // leaving the 1.4 gap between them.
            foreach (float side in new[] { -1f, 1f })
            {
                PoolWallPiece(g, side * (1.1f + gap / 2f), gap, layer, true);
            }
            // The 2.2-wide lintel is centred at height 3.7 and spans the whole opening. Its 0.3
            // depth puts its faces at z = ±0.15.
            Block(g, "Lintel", new Vector3(0f, 3.6999998f, 0f),
                new Vector3(2.2f, 0.99999976f, 0.3f), fabric, layer, true);
            // Red trim goes on both faces at z = ±0.165, just outside the lintel's ±0.15. The
            // jambs at x = ±1.14 sit just outside its ±1.1 half-width, so the trim stays visible.
            // All trim has shadows turned off.
            foreach (float side in new[] { -1f, 1f })
            {
                float z = side * 0.165f;
                foreach (float end in new[] { -1f, 1f })
                {
                    NoShadow(Block(g, "Jamb", new Vector3(end * 1.14f, 1.6f, z),
                        new Vector3(0.08f, TunnelTall, 0.03f), redPlastic, layer, false));
                }
                NoShadow(Block(g, "Head", new Vector3(0f, 3.24f, z),
                    new Vector3(2.3600001f, 0.08f, 0.03f), redPlastic, layer, false));
            }
        }


        /// <summary>
        /// Adds a skylight panel and frame just under a 4.2 ceiling, plus an unshadowed point light
        /// 0.5 below it.
        /// </summary>
        private void PoolLight(GameObject root, Vector3 at, int layer)
        {
            float ceiling = 4.2f;
            NoShadow(Block(root, "Skylight", new Vector3(at.x, ceiling - PipingRadius, at.z),
                new Vector3(1.6f, RugThick, 1.6f), skylight, layer, false));
            // The frame is 1.76 square against the panel's 1.6, so it shows as a border. Its
            // centre at ceiling − 0.0045 is half its 0.009 thickness, so its top touches the
            // ceiling.
            NoShadow(Block(root, "SkylightFrame", new Vector3(at.x, ceiling - 0.0045f, at.z),
                new Vector3(1.76f, 0.009f, 1.76f),
                whitePlastic, layer, false));
            GameObject l = new GameObject("PoolLight") { layer = layer };
            l.transform.SetParent(root.transform, false);
            l.transform.localPosition = new Vector3(at.x, ceiling - 0.5f, at.z);
            // Range is set on both the built-in Light and the HDRP additional data, and brightness
            // is given in lumens through HDAdditionalLightData.
            Light light = l.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.9f, 0.96f, 1f);
            light.shadows = LightShadows.None;
            light.range = 14f;
            HDLight hd = l.AddComponent<HDLight>();
            hd.SetIntensity(1000f, HDLightI.Lumen);
            hd.range = 14f;
        }


        /// <summary>
        /// Places a thin cylinder rod from a to b in g's local space.
        /// </summary>
        private static void Rail(GameObject g, Vector3 a, Vector3 b, Material mat, int layer, float radius = 0.025f)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Segments shorter than 1 mm are skipped, which also keeps d / len from dividing by
            // zero.
            if (len < 0.001f)
            {
                return;
            }
            // Unity's cylinder primitive is two units tall, so a height scale of len / 2 + radius
            // spans len plus one radius past each end, which lets joined rods overlap.
            GameObject r = Round(g, "Rod", (a + b) / 2f, new Vector3(radius * 2f, len / 2f + radius, radius * 2f),
                PrimitiveType.Cylinder, mat, layer);
            r.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);
            NoShadow(r);
        }


        // One static mesh per group rather than many separate cubes.
        private static void Merge(GameObject g)
        {
            // GetComponentsInChildren also returns a MeshFilter on g itself, if it has one.
            MeshFilter[] parts = g.GetComponentsInChildren<MeshFilter>();
            // With zero or one part the group is left as it is.
            if (parts.Length < 2)
            {
                return;
            }
            // Only the first part's material is kept, so the merged mesh draws every part with it.
            // Callers fill each group with one material.
            Material mat = parts[0].GetComponent<MeshRenderer>().sharedMaterial;
            CombineInstance[] combine = new CombineInstance[parts.Length];
            // Each part's transform is taken into g's local space by multiplying g's
            // world-to-local matrix by the part's local-to-world matrix. The merged mesh then
            // lines up under g's own transform.
            Matrix4x4 root = g.transform.worldToLocalMatrix;
            for (int i = 0; i < parts.Length; i++)
            {
                combine[i] = new CombineInstance
                {
                    mesh = parts[i].sharedMesh,
                    transform = root * parts[i].transform.localToWorldMatrix
                };
            }
            // A 32-bit index buffer lets the merged mesh go past 65535 vertices.
            Mesh mesh = new Mesh { name = g.name, indexFormat = IndexFormat.UInt32 };
            mesh.CombineMeshes(combine, true, true);
            // The children are destroyed immediately, not at frame end, so they are gone before g
            // gets its own filter and renderer.
            foreach (MeshFilter p in parts)
            {
                UnityEngine.Object.DestroyImmediate(p.gameObject);
            }
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // The generated mesh is recorded on an OwnedMesh component.
            g.AddComponent<OwnedMesh>().Mesh = mesh;
        }


        /// <summary>
        /// Per-frame driver for pool and home sounds, keyed on where the audio listener is. Without
        /// a round or a listener, ear is null and every loop fades toward zero.
        /// </summary>
        private void UpdatePoolsAmbience()
        {
            StartOfRound s = StartOfRound.Instance;
            Vector3? ear = s != null && s.audioListener != null ? s.audioListener.transform.position : (Vector3?)null;
            bool here = ear.HasValue && Enabled && PoolsAt(ear.Value) >= 0;

            float want = here ? PoolsLoopVolume : 0f;
            // The loop clip is made lazily on first need. It gets built-in bubbles only when there
            // is no separate bubbles clip.
            if (want > 0f && poolsLoopClip == null)
            {
                poolsLoopClip = MakePoolsLoop(bubblesClip == null);
            }
            // Speeds are volume per second, so at 0.06 a target of 0.3 takes 5 seconds to reach.
            FadeLoop(ref poolsLoop, "BagPoolsAmbience", poolsLoopClip, want, 0.06f);
            FadeLoop(ref poolsBubbles, "BagPoolsBubbles", bubblesClip, here ? BubblesVolume : 0f, 0.1f);

            // Birds play when the listener is in a home whose index is non-negative and not dark.
            // At 0.3 per second they reach 0.35 in about 1.2 seconds.
            bool singing = ear.HasValue && Enabled && HomeAt(ear.Value) is int h && h >= 0 && !HomeIsDark(h);
            FadeLoop(ref homeBirds, "BagHomeBirds", birdsClip, singing ? 0.35f : 0f, 0.3f);

            // Leaving the pools resets both timers to 0, which means unscheduled, so the next
            // entry picks fresh delays rather than firing stale ones at once.
            if (!here)
            {
                nextDrip = nextSplash = 0f;
                return;
            }
            if (nextDrip <= 0f)
            {
                nextDrip = Time.time + UnityEngine.Random.Range(StrandedAfter, 5f);
            }
            if (nextSplash <= 0f)
            {
                nextSplash = Time.time + UnityEngine.Random.Range(20f, 45f);
            }
            // A drip every 2.5–8 seconds, made once and cached, placed 4–15 units from the
            // listener with a 30-unit reach.
            if (Time.time >= nextDrip)
            {
                nextDrip = Time.time + UnityEngine.Random.Range(2.5f, 8f);
                OneShotOff(ear.Value, dripClip ?? (dripClip = MakeDrip()),
                    UnityEngine.Random.Range(4f, 15f), 0.35f, UnityEngine.Random.Range(0.85f, 1.2f), 30f);
            }
            // A splash every 30–80 seconds, placed 14–24 units away.
            if (Time.time >= nextSplash)
            {
                nextSplash = Time.time + UnityEngine.Random.Range(30f, 80f);
                OneShotOff(ear.Value, SplashClip(), UnityEngine.Random.Range(14f, 24f),
                    RadioVolume, UnityEngine.Random.Range(0.75f, EndDoorWidth), CellSize);
            }
        }


        /// <summary>
        /// Fades one looping 2D source toward want at speed per second. The source and its
        /// GameObject are created only once a positive volume is wanted. With a null clip nothing
        /// happens, not even a fade of an existing source.
        /// </summary>
        private void FadeLoop(ref AudioSource source, string name, AudioClip clip, float want, float speed)
        {
            if (clip == null)
            {
                return;
            }
            if (want > 0f && source == null)
            {
                GameObject g = new GameObject(name);
                // The object survives scene loads, which is why DestroyPoolsAmbience removes it by
                // hand.
                UnityEngine.Object.DontDestroyOnLoad(g);
                source = g.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                // spatialBlend 0 makes the loop non-positional, so it is heard equally anywhere.
                source.spatialBlend = 0f;
                source.volume = 0f;
                if (sfxMixer != null)
                {
                    source.outputAudioMixerGroup = sfxMixer;
                }
            }
            if (source == null)
            {
                return;
            }
            source.volume = Mathf.MoveTowards(source.volume, want, Time.deltaTime * speed);
            if (want > 0f && !source.isPlaying)
            {
                source.Play();
            }
            // The source stops only once the fade-out has reached zero, and it is kept for reuse
            // rather than destroyed.
            if (want <= 0f && source.volume <= 0f && source.isPlaying)
            {
                source.Stop();
            }
        }


        // The file's clip if there is one, a made one if not.
        private static AudioClip SplashClip()
        {
            // The made splash uses seed 5 and is cached in splashClip after the first call.
            return splashFileClip != null ? splashFileClip : splashClip ?? (splashClip = MakeSplash(5));
        }

        /// <summary>
        /// Plays clip once at a random spot around ear: away units out horizontally at a random yaw
        /// from 0 to DoorSpeed degrees, and raised by -0.8 to StrandedAfter.
        /// </summary>
        private void OneShotOff(Vector3 ear, AudioClip clip, float away, float volume, float pitch, float reach)
        {
            Vector3 at = ear
                + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, DoorSpeed), 0f) * Vector3.forward * away
                + Vector3.up * UnityEngine.Random.Range(-0.8f, StrandedAfter);
            GameObject g = new GameObject("BagPoolsSound");
            g.transform.position = at;
            AudioSource source = g.AddComponent<AudioSource>();
            // A fully 3D source with linear rolloff: full volume within 3 units, silent beyond
            // reach.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = reach;
            source.dopplerLevel = 0f;
            source.pitch = pitch;
            if (sfxMixer != null)
            {
                source.outputAudioMixerGroup = sfxMixer;
            }
            source.PlayOneShot(clip, volume);
            // Pitch changes playback speed, so a 2-second clip at pitch 1.2 lasts about 1.67
            // seconds. The object lives that long plus FloodDepth before it is destroyed.
            UnityEngine.Object.Destroy(g, clip.length / pitch + FloodDepth);
        }


        /// <summary>
        /// A Bathroom reverb zone centred on root applies fully within 45 units and fades to
        /// nothing at 51.
        /// </summary>
        private static void AddPoolsReverb(GameObject root)
        {
            AudioReverbZone zone = root.AddComponent<AudioReverbZone>();
            zone.reverbPreset = AudioReverbPreset.Bathroom;
            zone.minDistance = 45f;
            zone.maxDistance = 51f;
        }


        /// <summary>
        /// Builds a wall inlet in g: a 0.32-wide grate, five dark slots, and a water strip below,
        /// plus a looping positional trickle on g.
        /// </summary>
        private void PoolInlet(GameObject g, int layer)
        {
            NoShadow(Block(g, "Grate", Vector3.zero, new Vector3(0.32f, 0.1f, 0.02f), metal, layer, false));
            // Slots sit at s * BulbRadius for s from -2 to 2. At z 0.011 they lie just in front of
            // the grate's 0.01 front face.
            for (int s = -2; s <= 2; s++)
            {
                NoShadow(Block(g, "Slot", new Vector3(s * BulbRadius, 0f, 0.011f), new Vector3(FridgeWall, 0.06f, 0.004f),
                    radioGrille, layer, false));
            }
            NoShadow(Block(g, "Running", new Vector3(0f, -0.035f, 0.03f), new Vector3(0.24f, 0.075f, RugThick),
                water, layer, false));

            AudioSource s2 = g.AddComponent<AudioSource>();
            // A loaded stream clip is preferred. Otherwise the made trickle is built once and
            // shared.
            s2.clip = streamClip != null ? streamClip : (trickleClip ?? (trickleClip = MakeTrickle()));
            s2.loop = true;
            s2.spatialBlend = 1f;
            s2.rolloffMode = AudioRolloffMode.Linear;
            s2.minDistance = StrandedAfter;
            s2.maxDistance = 16f;
            s2.dopplerLevel = 0f;
            s2.volume = 0.3f;
            // Random pitch (±6%) and a random start in the first 90% of the clip keep nearby
            // inlets from playing in unison.
            s2.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            if (sfxMixer != null)
            {
                s2.outputAudioMixerGroup = sfxMixer;
            }
            s2.time = UnityEngine.Random.Range(0f, s2.clip.length * 0.9f);
            s2.Play();
        }


        /// <summary>
        /// Tracks which players are standing in pool water and plays a splash or wade sound when
        /// one steps in.
        /// </summary>
        private void UpdateWading()
        {
            PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null)
            {
                return;
            }
            foreach (PlayerControllerB p in all)
            {
                if (p == null)
                {
                    continue;
                }
                // State is keyed by instance ID, and a player's entry is removed whenever they
                // leave the pools, die or are not controlled.
                int id = p.GetInstanceID();
                int pool = p.isPlayerControlled && !p.isPlayerDead ? PoolsAt(p.transform.position) : -1;
                if (pool < 0 || !poolSpaces.TryGetValue(pool, out Pools space))
                {
                    waders.Remove(id);
                    continue;
                }
                Vector3 at = p.transform.position;
                float top = -1f;
                // Water areas are xz rectangles, each with a surface level. The deepest
                // overlapping depth wins, and top stays -1 when no rectangle holds the player.
                foreach ((Rect r, float level) in space.Water)
                {
                    if (r.Contains(new Vector2(at.x, at.z)) && at.y < level + 0.03f)
                    {
                        top = Mathf.Max(top, level - at.y);
                    }
                }
                if (!waders.TryGetValue(id, out Wader w))
                {
                    // First contact plays nothing.
                    waders[id] = new Wader { Last = at, InWater = top >= 0f };
                    continue;
                }
                bool now = top >= 0f;
                // A horizontal jump of more than 3 units since the last frame is treated as a
                // teleport. State is updated without a sound.
                float across = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(w.Last.x, w.Last.z));
                float drop = w.Last.y - at.y;
                w.Last = at;
                w.Depth = top;
                if (across > 3f)
                {
                    w.InWater = now;
                    continue;
                }
                // A sound plays only on the step from dry to wet. A fall of more than 0.06 since
                // the last frame or a depth over 0.3 gives a splash: stepping down 0.1 into
                // 0.2-deep water splashes, while walking level into 0.2 gives a wade.
                if (now && !w.InWater)
                {
                    bool loud = drop > 0.06f || top > 0.3f;
                    PlayAt(at + Vector3.up * 0.1f, loud ? SplashClip() : WadeClip(),
                        loud ? 0.7f : RadioVolume, UnityEngine.Random.Range(0.9f, 1.1f));
                }
                w.InWater = now;
            }
        }

        // The pitch goes down a little in deeper water.
        internal void Footstep(PlayerControllerB player)
        {
            if (player == null || !waders.TryGetValue(player.GetInstanceID(), out Wader w) || !w.InWater)
            {
                return;
            }
            float depth = Mathf.Max(0f, w.Depth);
            float volume = Mathf.Lerp(0.3f, 0.6f, Mathf.Clamp01(depth / 0.8f));
            Vector3 at = player.transform.position;
            // The sound is raised by half the depth, capped at 0.3. Pitch is random from
            // SmallChairBackTop to 1.08 and is scaled by 0.88 above depth 0.5.
            PlayAt(at + Vector3.up * Mathf.Min(depth, 0.6f) * 0.5f, WadeClip(), volume,
                UnityEngine.Random.Range(SmallChairBackTop, 1.08f) * (depth > 0.5f ? 0.88f : 1f));
        }


        /// <summary>
        /// A loaded stepping clip is preferred. Otherwise four seeded wade clips are made once and
        /// one is picked at random on each call.
        /// </summary>
        private static AudioClip WadeClip()
        {
            if (steppingClip != null)
            {
                return steppingClip;
            }
            if (wadeClips == null)
            {
                wadeClips = new[] { MakeWade(31), MakeWade(VaultSegments), MakeWade(33), MakeWade(34) };
            }
            return wadeClips[UnityEngine.Random.Range(0, wadeClips.Length)];
        }


        /// <summary>
        /// Mixes one decaying sine chirp into samples from start and cuts it off at the buffer end.
        /// The phase is accumulated so the rising pitch has no jumps.
        /// </summary>
        private static void AddBubble(float[] samples, int rate, int start, float frequency, float amplitude, float life)
        {
            float phase = 0f;
            int length = (int)(life * rate);
            for (int i = 0; i < length && start + i < samples.Length; i++)
            {
                float t = (float)i / rate;
                // The frequency factor grows from 1 to 1.6 over life, so a 500 Hz bubble ends near
                // 800 Hz.
                phase += 2f * Mathf.PI * frequency * (1f + t / life * 0.6f) / rate;
                // Decay exp(-5t/life) falls to about 0.7% by the end of life. The 1.5 ms ramp at
                // the start avoids a click.
                samples[start + i] += Mathf.Sin(phase) * amplitude * Mathf.Exp(-t / life * 5f) * Mathf.Clamp01(t / 0.0015f);
            }
        }


        /// <summary>
        /// Scales samples so the largest absolute value equals peak, then wraps them in a mono,
        /// non-streamed clip.
        /// </summary>
        private static AudioClip Finish(string name, float[] samples, int rate, float peak)
        {
            // Starting max at 0.001 keeps an all-silent buffer from dividing by zero. Such a
            // buffer gets a gain of at most peak × 1000.
            float max = 0.001f;
            foreach (float s in samples)
            {
                max = Mathf.Max(max, Mathf.Abs(s));
            }
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] *= peak / max;
            }
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }


        /// <summary>
        /// Fixed seed 21, so every build gives the same loop. 617400 samples are 14 seconds at the
        /// 44100 per second used for t.
        /// </summary>
        private static AudioClip MakePoolsLoop(bool withBubbles)
        {
            const int length = 617400;
            System.Random rng = new System.Random(21);
            float[] bass = new float[length];
            float a = 0f, b = 0f;
            for (int i = 0; i < length; i++)
            {
                // Two one-pole smoothers, one fast and one slow. Their difference a − b keeps a
                // middle band of the noise as a watery bed.
                float white = (float)rng.NextDouble() * 2f - 1f;
                a += (white - a) * LabelHalfHeight;
                b += (a - b) * 0.02f;
                bass[i] = (a - b) * 0.5f;
            }
            float[] rising = new float[length];
            // 840 bubbles are scattered when withBubbles is set, none otherwise.
            for (int i = 0; i < (withBubbles ? 840 : 0); i++)
            {
                AddBubble(rising, Rate, rng.Next(rising.Length), 300f + (float)rng.NextDouble() * 900f,
                    BubblesVolume + (float)rng.NextDouble() * BubblesVolume, ScreamChance + (float)rng.NextDouble() * 0.03f);
            }
            float sv = 0f;
            // A one-pole smoother softens the bubble track before mixing.
            for (int i = 0; i < rising.Length; i++)
            {
                sv += (rising[i] - sv) * 0.08f;
                rising[i] = sv;
            }
            // The output is two seconds (88200 samples) shorter than the buffers. Its first two
            // seconds crossfade from the buffer's tail into its head. The last output sample is
            // index length − seam − 1, and sample 0 begins at buffer index length − seam, so the
            // loop wraps without a seam.
            const int seam = 88200;
            float[] clip = new float[length - seam];
            for (int i = 0; i < clip.Length; i++)
            {
                float t = i / 44100f;
                float p = 2f * Mathf.PI * t;
                float joinIn = i < seam ? (float)i / seam : 1f;
                float bed = i < seam ? bass[i] * joinIn + bass[length - seam + i] * (1f - joinIn) : bass[i];
                float risen = i < seam ? rising[i] * joinIn + rising[length - seam + i] * (1f - joinIn) : rising[i];
                // A steady hum at 50 and 150 Hz plus a LiningSpacing term. Finish then scales the
                // whole mix to a 0.9 peak.
                float rumble = 0.03f * Mathf.Sin(p * 50f) + 0.015f * Mathf.Sin(p * LiningSpacing) + PipingRadius * Mathf.Sin(p * 150f);
                clip[i] = bed + risen * 1.6f + rumble;
            }
            return Finish("BagPoolsLoop", clip, Rate, 0.9f);
        }


        /// <summary>
        /// Seven seconds of dense small bubbles (seed 44) over faint band-passed noise, for inlet
        /// trickles.
        /// </summary>
        private static AudioClip MakeTrickle()
        {
            const int length = 308700;
            System.Random rng = new System.Random(44);
            float[] clip = new float[length];
            for (int i = 0; i < 1260; i++)
            {
                AddBubble(clip, Rate, rng.Next(clip.Length), 600f + (float)rng.NextDouble() * LiningZ,
                    0.06f + (float)rng.NextDouble() * 0.1f, 0.004f + (float)rng.NextDouble() * FlipFlopTop);
            }
            float a = 0f, b = 0f;
            for (int i = 0; i < clip.Length; i++)
            {
                float white = (float)rng.NextDouble() * 2f - 1f;
                a += (white - a) * 0.5f;
                b += (a - b) * 0.06f;
                clip[i] += (a - b) * 0.06f;
            }
            // Uses the same tail-into-head crossfade as the pools loop, over the first Rate
            // samples with an i / 44100 ramp, so the clip loops without a click.
            int seam = 44100;
            float[] final = new float[length - seam];
            for (int i = 0; i < final.Length; i++)
            {
                float fade = i < Rate ? i / 44100f : 1f;
                final[i] = i < Rate ? clip[i] * fade + clip[length - seam + i] * (1f - fade) : clip[i];
            }
            return Finish("BagPoolsTrickle", final, Rate, 0.8f);
        }


        /// <summary>
        /// A 0.9-second drip: one 0.1-second ping followed by fainter repeats.
        /// </summary>
        private static AudioClip MakeDrip()
        {
            const int length = 39690;
            const int ping = 4410;
            float[] p = new float[ping];
            float ph = 0f;
            for (int i = 0; i < ping; i++)
            {
                float t = i / 44100f;
                // The ping sweeps from 1200 to 2600 Hz over its first 30 ms, with a 2 ms attack
                // and exponential decay.
                float f = Mathf.Lerp(1200f, 2600f, Mathf.Clamp01(t / 0.03f));
                ph += 2f * Mathf.PI * f / 44100f;
                p[i] = Mathf.Sin(ph) * Mathf.Exp(-t * HomeArrivalYaw) * Mathf.Clamp01(t / 0.002f);
            }
            float[] clip = new float[length];
            // Each entry is a time and gain for one copy of the ping. The copy at 0 is unfiltered
            // (coefficient 1). Later copies go through a 0.35 low-pass, so they sound duller, and
            // copies that run past the clip end are cut short.
            foreach ((float at, float gain) in new[] { (0f, 1f), (CushionThick, 0.45f), (0.19f, 0.3f), (0.31f, FloodDepth), (FridgeDepth, BubblesVolume), (TableSize, PoolsLoopVolume) })
            {
                int start = (int)(at * 44100f);
                float lp = 0f;
                for (int i = 0; i < ping && start + i < length; i++)
                {
                    lp += (p[i] - lp) * (at > 0f ? 0.35f : 1f);
                    clip[start + i] += lp * gain;
                }
            }
            return Finish("BagPoolsDrip", clip, Rate, 0.8f);
        }


        /// <summary>
        /// A 0.45-second seeded wade: band-passed noise with a 20 ms attack, exp(-8t) decay and a
        /// slow sine wobble, plus a few bubbles.
        /// </summary>
        private static AudioClip MakeWade(int seed)
        {
            const int length = 19845;
            float[] clip = new float[length];
            System.Random rng = new System.Random(seed);
            float a = 0f, b = 0f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 44100f;
                float white = (float)rng.NextDouble() * 2f - 1f;
                a += (white - a) * 0.3f;
                b += (a - b) * FridgeWall;
                float env = Mathf.Clamp01(t / 0.02f) * Mathf.Exp(-t * 8f) * (0.8f + FloodDepth * Mathf.Sin(t * CellSize));
                clip[i] = (a - b) * env;
            }
            // The bound 8 + rng.Next(6) is redrawn on every test, so the loop always runs at least
            // 8 times and at most 13. Bubbles start 20–300 ms in.
            for (int k = 0; k < 8 + rng.Next(6); k++)
            {
                AddBubble(clip, Rate, (int)(((float)rng.NextDouble() * 0.28f + 0.02f) * 44100f),
                    350f + (float)rng.NextDouble() * 1100f,
                    SitInFrontOfBack + (float)rng.NextDouble() * SitInFrontOfBack, RugThick + (float)rng.NextDouble() * 0.03f);
            }
            return Finish($"BagPoolsWade{seed}", clip, Rate, 0.8f);
        }


        /// <summary>
        /// A 1.1-second seeded splash: a noise burst with an 8 ms attack and exp(-5.5t) decay, a
        /// short decaying tone, and 40 bubbles.
        /// </summary>
        private static AudioClip MakeSplash(int seed)
        {
            const int length = 48510;
            float[] clip = new float[length];
            System.Random rng = new System.Random(seed);
            float hi = 0f, lo = 0f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 44100f;
                float white = (float)rng.NextDouble() * 2f - 1f;
                hi += (white - hi) * 0.45f;
                lo += (hi - lo) * 0.02f;
                float burst = (hi - lo) * Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-t * 5.5f);
                float note = Mathf.Sin(534.07074f * t) * Mathf.Exp(-t * 22f) * 0.5f;
                clip[i] = burst + note;
            }
            for (int k = 0; k < 40; k++)
            {
                float t0 = (float)rng.NextDouble();
                // Squaring t0 packs bubble starts toward the burst: t0 = 0.5 starts at 0.03 + 0.25
                // × 0.7 = 0.205 seconds.
                AddBubble(clip, Rate, (int)((0.03f + t0 * t0 * 0.7f) * 44100f),
                    250f + (float)rng.NextDouble() * 1300f,
                    FloodDepth + (float)rng.NextDouble() * 0.3f, 0.015f + (float)rng.NextDouble() * LabelHalfHeight);
            }
            return Finish($"BagPoolsSplash{seed}", clip, Rate, 0.85f);
        }


        /// <summary>
        /// The three loop objects survive scene loads, so they are destroyed here. Nulling the
        /// fields lets FadeLoop rebuild them later. Clearing waders means each player's next
        /// contact starts fresh with no sound.
        /// </summary>
        private void DestroyPoolsAmbience()
        {
            if (poolsLoop != null)
            {
                UnityEngine.Object.Destroy(poolsLoop.gameObject);
            }
            if (poolsBubbles != null)
            {
                UnityEngine.Object.Destroy(poolsBubbles.gameObject);
            }
            if (homeBirds != null)
            {
                UnityEngine.Object.Destroy(homeBirds.gameObject);
            }
            poolsLoop = poolsBubbles = homeBirds = null;
            waders.Clear();
        }


        private void BrokenTiles(GameObject root, Vector3 mid, int layer)
        {
            // The mortar material is made once and reused by later calls. The fixed seed 5150
            // gives the same damage every build.
            mortar ??= NewMaterial(fabric.shader, "BagPoolMortar", null, new Color(FridgeDepth, 0.45f, SmallChairWidth), 0.05f);
            System.Random rng = new System.Random(5150);

            float face = mid.z + 0.15f;
            float half = 0.4f;

            float R(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);
            // Picks a point on the rim of a 0.8-wide hole in the wall: just left of it, just right
            // of it, or above its 0.75 top, pushed out by up to reach. x is world-relative and y
            // is height.
            Vector2 Edge(float reach)
            {
                switch (rng.Next(3))
                {
                    case 0:
                        return new Vector2(mid.x - half - R(0f, reach), R(0.02f, 0.85f));
                    case 1:
                        return new Vector2(mid.x + half + R(0f, reach), R(0.02f, 0.85f));
                    default:
                        return new Vector2(mid.x + R(-half - 0.1f, half + 0.1f), 0.75f + R(0f, reach));
                }
            }

            GameObject shards = Group(root, "Shards", Vector3.zero, 0f, layer);
            GameObject backing = Group(root, "Backing", Vector3.zero, 0f, layer);
            GameObject cracks = Group(root, "Cracks", Vector3.zero, 0f, layer);

            // 16 mortar patches around the rim, 0.003 in front of the face, with heights capped at
            // SwitchHeight.
            for (int i = 0; i < 16; i++)
            {
                Vector2 edge = Edge(0.3f);
                Block(backing, "Gap", new Vector3(edge.x, Mathf.Min(edge.y, SwitchHeight), face + 0.003f),
                    new Vector3(R(0.1f, 0.26f), R(CushionThick, 0.24f), PipingRadius), mortar, layer, false)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, R(-8f, 8f));
            }

            // 11 wall cracks start at the rim and head away from (mid.x, 0.3). Each has 2–3
            // segments that turn up to ±35°, and a crack stops early when a segment would leave
            // the height band from ScreamChance to 1.35.
            for (int i = 0; i < 11; i++)
            {
                Vector2 edge = Edge(0.05f);
                Vector2 away = (edge - new Vector2(mid.x, 0.3f)).normalized;
                float angle = Mathf.Atan2(away.y, away.x) * Mathf.Rad2Deg;
                int segs = 2 + rng.Next(2);
                for (int k = 0; k < segs; k++)
                {
                    angle += R(-35f, 35f);
                    float len = R(BubblesVolume, 0.35f);
                    Vector2 next = edge + new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * len;
                    if (next.y < ScreamChance || next.y > 1.35f)
                    {
                        break;
                    }
                    // Each segment is a thin box centred on its midpoint and rotated about z to
                    // its angle.
                    Block(cracks, "Crack", new Vector3((edge.x + next.x) / 2f, (edge.y + next.y) / 2f, face + CordRadius),
                        new Vector3(len, 0.008f, 0.003f), radioGrille, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                    edge = next;
                }
            }

            // Five floor cracks start on the face line. Their 50–130° angles point away from the
            // wall, and here the vector's y is the floor's z.
            for (int i = 0; i < 5; i++)
            {
                Vector2 p = new Vector2(mid.x + R(-half, half), face);
                float angle = R(50f, 130f);
                int segs = 2 + rng.Next(2);
                for (int k = 0; k < segs; k++)
                {
                    angle += R(-30f, 30f);
                    float len = R(0.15f, 0.45f);
                    Vector2 next = p + new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * len;
                    // The rotation about y is the negative angle because positive yaw turns
                    // clockwise seen from above, which is opposite to the angle used here.
                    Block(cracks, "Crack", new Vector3((p.x + next.x) / 2f, 0.0015f, (p.y + next.y) / 2f),
                        new Vector3(len, 0.003f, 0.008f), radioGrille, layer, false).transform.localRotation = Quaternion.Euler(0f, -angle, 0f);
                    p = next;
                }
            }

            for (int i = 0; i < 8; i++)
            {
                Block(backing, "Dust", new Vector3(mid.x + R(-0.9f, 0.9f), 0.002f, face + R(0.05f, 0.9f)),
                    new Vector3(R(FloodDepth, 0.6f), 0.003f, R(0.15f, 0.45f)), mortar, layer, false).transform.localRotation = Quaternion.Euler(0f, R(0f, SpawnFacing), 0f);
            }

            // Seventy tile shards. u² bunches them near the face, and the spread widens by 0.7 per
            // unit away from it. A negative along puts a shard in the hole, so it is kept 0.08
            // inside the hole's width.
            for (int i = 0; i < 70; i++)
            {
                float u = R(0f, 1f);
                float along = u * u * PeekCentreY - FloodDepth;
                float across = mid.x + R(-1f, 1f) * (half + 0.15f + Mathf.Max(0f, along) * 0.7f);
                if (along < 0f)
                {
                    across = mid.x + R(-half + 0.08f, half - 0.08f);
                }
                float size = R(0.03f, 0.13f);
                Block(shards, "Shard", new Vector3(across, PipingRadius, face + along), new Vector3(size, RugThick, size * R(0.5f, BagOpenFor)),
                    poolTile, layer, false).transform.localRotation = Quaternion.Euler(R(-12f, 12f), R(0f, DoorSpeed), R(-12f, 12f));
            }
            for (int i = 0; i < 6; i++)
            {
                // Only the first chunk leans against the wall beside the hole: it is tilted 72°
                // and lifted 0.13. The rest lie scattered on the floor.
                bool toward = i == 0;
                Vector3 at = new Vector3(mid.x + (toward ? (rng.Next(2) == 0 ? -1f : 1f) * (half + R(0.15f, 0.4f)) : R(-0.8f, 0.8f)),
                    0.015f, face + (toward ? 0.06f : R(0.1f, 0.7f)));
                GameObject piece = Block(shards, "Chunk", at + (toward ? Vector3.up * 0.13f : Vector3.zero),
                    new Vector3(R(FloodDepth, ShrinkSeconds), FridgeWall, R(DroneVolume, 0.3f)), poolTile, layer, false);
                piece.transform.localRotation = toward
                    ? Quaternion.Euler(72f, R(-10f, 10f), 0f)
                    : Quaternion.Euler(R(-18f, ScreamAway), R(0f, DoorSpeed), R(-18f, ScreamAway));
            }

            // Each group holds a single material (tile, mortar, grille), which matches Merge
            // keeping only the first part's material.
            Merge(shards);
            Merge(backing);
            Merge(cracks);
        }
    }
}
