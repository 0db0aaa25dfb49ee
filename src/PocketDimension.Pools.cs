/*
 * Gives the pools their sound and provides two geometry helpers. UpdatePoolsAmbience and
 * UpdateWading run as per-frame updates. They read where the audio listener and each player stand,
 * using PoolsAt and the room's water rectangles, and turn that into looping beds, random drips and
 * splashes around the ear, and wade or splash sounds at a player's feet. Generated clips are built
 * on first use by the Make methods, summed with AddBubble, normalised by Finish and kept in
 * fields; a loaded clip is used instead where one exists. The looping sources' holders survive
 * scene loads until DestroyPoolsAmbience removes them and clears the per-player wading state.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension
    {
        /// <summary>
        /// Lays a thin cylinder from a to b under g, for rails and bars.
        /// </summary>
        static void Rail(GameObject g, Vector3 a, Vector3 b, Material mat, int layer, float radius = 0.025f)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // A near-zero length would make d / len blow up in the rotation below, so such rails
            // are skipped.
            if (len < 0.001f)
            {
                return;
            }
            // The rod sits at the midpoint; its y size is half the length plus the radius, and x
            // and z are the diameter.
            var rod = Round(g, "Rod", (a + b) * 0.5f, new Vector3(radius * 2f, len * 0.5f + radius, radius * 2f),
                PrimitiveType.Cylinder, mat, layer);
            // Turns the cylinder's own up axis onto the direction from a to b.
            rod.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);
            NoShadow(rod);
        }

        /// <summary>
        /// Folds every MeshFilter under g into one mesh on g itself, so a scatter of small blocks
        /// draws as a single renderer.
        /// </summary>
        static void Merge(GameObject g)
        {
            MeshFilter[] parts = g.GetComponentsInChildren<MeshFilter>();
            // With fewer than two parts there is nothing to gain, and the group is left as it is.
            if (parts.Length < 2)
            {
                return;
            }

            // The merged mesh keeps only the first part's material, so a group should hold parts
            // of one material.
            Material mat = parts[0].GetComponent<MeshRenderer>().sharedMaterial;
            var combine = new CombineInstance[parts.Length];
            Matrix4x4 worldToLocal = g.transform.worldToLocalMatrix;
            for (int i = 0; i < parts.Length; i++)
            {
                combine[i].mesh = parts[i].sharedMesh;
                // Each part's mesh is moved from its own space into g's local space, so the merged
                // mesh lands where the parts were.
                combine[i].transform = worldToLocal * parts[i].transform.localToWorldMatrix;
            }

            // 32-bit indices let the merged mesh go past 65,535 vertices.
            var mesh = new Mesh { name = g.name, indexFormat = IndexFormat.UInt32 };
            // The second argument merges all parts into one submesh; the third applies the
            // matrices set above.
            mesh.CombineMeshes(combine, true, true);
            foreach (MeshFilter part in parts)
            {
                // DestroyImmediate removes the parts at once rather than at the end of the frame,
                // so they never draw alongside the merged mesh.
                UnityEngine.Object.DestroyImmediate(part.gameObject);
            }
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // The generated mesh is handed to an OwnedMesh component on g.
            g.AddComponent<OwnedMesh>().Mesh = mesh;
        }

        // ---- Sound ----

        void UpdatePoolsAmbience()
        {
            // Null when no round or listener exists; everything that depends on the listener then
            // fades out.
            Vector3? listener = StartOfRound.Instance != null && StartOfRound.Instance.audioListener != null
                ? StartOfRound.Instance.audioListener.transform.position : (Vector3?)null;
            bool under = listener.HasValue && Enabled && PoolsAt(listener.Value) >= 0;

            float want = under ? PoolsLoopVolume : 0f;
            // The loop is built lazily, and the bubble bed is mixed into it only when there is no
            // separate bubbles clip to play alongside.
            if (want > 0f && poolsLoopClip == null)
            {
                poolsLoopClip = MakePoolsLoop(bubblesClip == null);
            }
            // Three beds fade independently, at 0.06, 0.1 and 0.3 volume per second. Birds play
            // only while the listener is at a home that is not dark.
            FadeLoop(ref poolsLoop, "BagPoolsAmbience", poolsLoopClip, want, 0.06f);
            FadeLoop(ref poolsBubbles, "BagPoolsBubbles", bubblesClip, under ? BubblesVolume : 0f, 0.1f);
            FadeLoop(ref homeBirds, "BagHomeBirds", birdsClip, listener.HasValue && Enabled && HomeAt(listener.Value) >= 0 && !HomeIsDark(HomeAt(listener.Value)) ? BirdsVolume : 0f, 0.3f);

            // Dripping from the ceiling and a splash from the deep end, played around the listener,
            // never on top of them.
            if (!under)
            {
                // Zero means nothing is scheduled, so re-entering the pools starts fresh timers
                // rather than firing an overdue drip at once.
                nextDrip = nextSplash = 0f;
                return;
            }
            if (nextDrip <= 0f)
            {
                // The first drip after entering comes 1.5 to 5 seconds later. Later drips come
                // every 2.5 to 8 seconds.
                nextDrip = Time.time + UnityEngine.Random.Range(1.5f, 5f);
            }
            if (nextSplash <= 0f)
            {
                nextSplash = Time.time + UnityEngine.Random.Range(20f, 45f);
            }
            if (Time.time >= nextDrip)
            {
                nextDrip = Time.time + UnityEngine.Random.Range(2.5f, 8f);
                // The drip clip is made on its first use. Each drip sits 4 to 15 units from the
                // ear, is audible up to 30, and has its pitch varied by up to ±15% or so.
                OneShotOff(listener.Value, dripClip ?? (dripClip = MakeDrip()),
                    UnityEngine.Random.Range(4f, 15f), DripVolume, UnityEngine.Random.Range(0.85f, 1.2f), 30f);
            }
            if (Time.time >= nextSplash)
            {
                nextSplash = Time.time + UnityEngine.Random.Range(30f, PocketDrop);
                // A splash is placed 14 to 24 units away at a pitch of 0.75 to 0.95, which makes
                // it lower and longer than the generated clip.
                OneShotOff(listener.Value, SplashClip(), UnityEngine.Random.Range(14f, 24f),
                    0.55f, UnityEngine.Random.Range(0.75f, 0.95f), CellSize);
            }
        }

        /// <summary>
        /// Moves one looping, non-spatial source toward a target volume, creating it on the first
        /// non-zero target. A null clip returns before anything else, so an existing source keeps
        /// its current volume.
        /// </summary>
        void FadeLoop(ref AudioSource source, string name, AudioClip clip, float want, float speed)
        {
            if (clip == null)
            {
                return;
            }
            if (want > 0f && source == null)
            {
                var holder = new GameObject(name);
                // The holder survives scene loads; it is removed only by DestroyPoolsAmbience.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                source = holder.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                source.spatialBlend = 0f;
                // A new source starts silent and fades in from zero.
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
            // speed is volume per second. For example, at 0.06 a rise from 0 to 0.3 takes five
            // seconds.
            source.volume = Mathf.MoveTowards(source.volume, want, Time.deltaTime * speed);
            if (want > 0f && !source.isPlaying)
            {
                source.Play();
            }
            // The source stops only once it has fully faded out. It is kept rather than destroyed,
            // so it can fade in again later.
            if (want <= 0f && source.volume <= 0f && source.isPlaying)
            {
                source.Stop();
            }
        }

        static AudioClip SplashClip()
        {
            // A loaded splash clip wins; otherwise one generated splash, built from seed 5, is
            // made once and reused.
            return splashFileClip != null ? splashFileClip : (splashClip ?? (splashClip = MakeSplash(5)));
        }

        // One free-standing sound at a spot around the ear, destroyed once it has played.
        void OneShotOff(Vector3 ear, AudioClip clip, float away, float volume, float pitch, float reach)
        {
            // Picks a random bearing around the vertical axis and goes out by away along it, then
            // up or down by -0.8 to 1.5.
            Vector3 at = ear + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, DoorSpeed), 0f) * Vector3.forward * away
                         + Vector3.up * UnityEngine.Random.Range(-0.8f, 1.5f);
            var holder = new GameObject("BagPoolsSound") { transform = { position = at } };
            AudioSource s = holder.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the sound is at full level within 3 units and silent at reach.
            s.minDistance = 3f;
            s.maxDistance = reach;
            s.dopplerLevel = 0f;
            s.pitch = pitch;
            if (sfxMixer != null)
            {
                s.outputAudioMixerGroup = sfxMixer;
            }
            s.PlayOneShot(clip, volume);
            // A lower pitch plays the clip for longer, so the lifetime is divided by the pitch.
            // For example, a 1-second clip at pitch 0.8 runs 1.25 seconds, and its holder goes at
            // 1.45.
            UnityEngine.Object.Destroy(holder, clip.length / pitch + 0.2f);
        }

        static void AddPoolsReverb(GameObject root)
        {
            // The reverb has full effect within 45 units of the root and fades out by 51.
            var zone = root.AddComponent<AudioReverbZone>();
            zone.reverbPreset = AudioReverbPreset.Bathroom;
            zone.minDistance = 45f;
            zone.maxDistance = 51f;
        }

        // ---- The inlet the water comes through ----

        void PoolInlet(GameObject g, int layer)
        {
            // The grate face, then five dark slots spaced BulbRadius apart across it, then a strip
            // of water running out below.
            NoShadow(Block(g, "Grate", Vector3.zero, new Vector3(0.32f, 0.1f, 0.02f), metal, layer, false));
            for (int i = -2; i <= 2; i++)
            {
                NoShadow(Block(g, "Slot", new Vector3(i * BulbRadius, 0f, 0.011f), new Vector3(FridgeWall, 0.06f, FridgeDoorGap),
                    radioGrille, layer, false));
            }
            NoShadow(Block(g, "Running", new Vector3(0f, -0.035f, 0.03f), new Vector3(FridgeSignWidth, 0.075f, RugThick),
                water, layer, false));

            var stream = g.AddComponent<AudioSource>();
            // A loaded stream clip is preferred; otherwise one generated trickle is made once and
            // shared by every inlet.
            stream.clip = streamClip != null ? streamClip : (trickleClip ?? (trickleClip = MakeTrickle()));
            stream.loop = true;
            stream.spatialBlend = 1f;
            stream.rolloffMode = AudioRolloffMode.Linear;
            stream.minDistance = 1.5f;
            stream.maxDistance = 16f;
            stream.dopplerLevel = 0f;
            stream.volume = InletVolume;
            // The random pitch and start point keep several inlets from playing in lockstep. The
            // start stays within the first 90% of the clip.
            stream.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            if (sfxMixer != null)
            {
                stream.outputAudioMixerGroup = sfxMixer;
            }
            stream.time = UnityEngine.Random.Range(0f, stream.clip.length * 0.9f);
            stream.Play();
        }

        // ---- People in it ----
        //
        // Stepping into the water makes a wade or a splash, set by how deep it is and how far the player dropped.

        void UpdateWading()
        {
            // Each player is tracked by instance ID in waders. A sound plays only when a tracked
            // player goes from dry to wet between two updates.
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            foreach (PlayerControllerB player in players)
            {
                if (player == null)
                {
                    continue;
                }
                int sid = player.GetInstanceID();
                // Dead or uncontrolled players count as outside the pools, so their state is
                // dropped.
                int under = player.isPlayerControlled && !player.isPlayerDead ? PoolsAt(player.transform.position) : -1;
                if (under < 0 || !poolSpaces.TryGetValue(under, out PocketDimension.Pools room))
                {
                    waders.Remove(sid);
                    continue;
                }

                Vector3 at = player.transform.position;
                float depth = -1f;
                foreach ((Rect water, float surface) in room.Water)
                {
                    // A player standing up to 0.03 above a surface counts as in it, so depth runs
                    // from -0.03 upward and stays -1 when dry.
                    if (water.Contains(new Vector2(at.x, at.z)) && at.y < surface + 0.03f)
                    {
                        depth = Mathf.Max(depth, surface - at.y); // the deeper water under them counts
                    }
                }

                if (!waders.TryGetValue(sid, out PocketDimension.Wader state))
                {
                    // A player seen for the first time only records its spot, so appearing already
                    // in the water makes no sound.
                    waders[sid] = new PocketDimension.Wader { Last = at, InWater = depth > -1f };
                    continue;
                }

                bool wet = depth > -1f; // set at all: in the water or within the allowance above it
                float moved = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(state.Last.x, state.Last.z));
                // This is the height lost since the last update. It is positive when dropping in.
                float jump = state.Last.y - at.y; // falling in from above
                state.Last = at;
                state.Depth = depth;
                // More than 3 units of horizontal travel in one update is taken as a teleport.
                if (moved > 3f)
                {
                    // A teleport, not a player wading across the room: take the new spot as it is, without a splash.
                    state.InWater = wet;
                    waders[sid] = state;
                    continue;
                }
                if (wet && !state.InWater)
                {
                    // A drop of more than 0.06 since the last update, or water deeper than 0.3,
                    // gives a splash at 0.7; otherwise a wade at 0.55 plays.
                    bool deep = jump > 0.06f || depth > 0.3f;
                    PlayAt(at + Vector3.up * 0.1f, deep ? SplashClip() : WadeClip(), deep ? 0.7f : 0.55f,
                        UnityEngine.Random.Range(0.9f, 1.1f));
                }
                state.InWater = wet;
                // The changed state is written back into the dictionary after each update.
                waders[sid] = state;
            }
        }

        // A footstep in the water, louder and lower the deeper it is.
        internal void Footstep(PlayerControllerB player)
        {
            // This acts only for players UpdateWading has already marked as in the water.
            if (player == null || !waders.TryGetValue(player.GetInstanceID(), out PocketDimension.Wader state) || !state.InWater)
            {
                return;
            }

            float depth = Mathf.Max(0f, state.Depth);
            // Depth 0 gives 0.3, and 0.8 or more gives 0.6. For example, depth 0.4 gives 0.45.
            float volume = Mathf.Lerp(0.3f, 0.6f, Mathf.Clamp01(depth / 0.8f)); // louder the deeper
            Vector3 at = player.transform.position;
            // The sound rises half the depth above the feet, at most 0.3. Water deeper than 0.5
            // lowers the pitch to 0.88 of the random range.
            PlayAt(at + Vector3.up * Mathf.Min(depth, 0.6f) * 0.5f, WadeClip(), volume,
                UnityEngine.Random.Range(SmallChairBackTop, 1.08f) * (depth > 0.5f ? 0.88f : 1f));
        }

        static AudioClip WadeClip()
        {
            // A loaded stepping clip replaces all four generated variants.
            if (steppingClip != null)
            {
                return steppingClip;
            }
            if (wadeClips == null)
            {
                // Four wade variants are built once from different seeds. One is picked at random
                // on each call, so repeated steps vary.
                wadeClips = new[] { MakeWade(31), MakeWade(VaultSegments), MakeWade(33), MakeWade(34) };
            }
            return wadeClips[UnityEngine.Random.Range(0, wadeClips.Length)];
        }

        // ---- Sound design helpers ----

        static void AddBubble(float[] samples, int rate, int start, float frequency, float amplitude, float life)
        {
            float phase = 0f;
            int len = (int)(life * rate);
            for (int i = 0; i < len && start + i < samples.Length; i++)
            {
                float t = i / (float)rate;
                // A bubble pops upward, and dies away while it's still rising.
                phase += 2f * Mathf.PI * frequency * (1f + t / life * 0.6f) / rate;
                // The decay reaches e^-5, under 1%, at the end of life. The 1.5 ms ramp at the
                // start avoids a click.
                float env = Mathf.Exp(-t / life * 5f) * Mathf.Clamp01(t / 0.0015f);
                // The tone is added rather than written, so overlapping bubbles sum.
                samples[start + i] += Mathf.Sin(phase) * amplitude * env;
            }
        }

        // Scales the samples to the given peak and makes a mono clip of them.
        static AudioClip Finish(string name, float[] samples, int rate, float peakTo)
        {
            // The 0.001 floor keeps an all-zero buffer from dividing by zero; silence stays
            // silent.
            float peak = 0.001f;
            foreach (float v in samples)
            {
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            for (int i = 0; i < samples.Length; i++)
            {
                // The buffer is scaled so its loudest sample lands on peakTo. For example, a peak
                // of 0.3 with peakTo 0.9 multiplies everything by 3.
                samples[i] *= peakTo / peak;
            }
            // The clip is one channel, created unstreamed from the scaled samples.
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // Twelve seconds of room tone for the pools: a low rumble, a bed of bubbles and a faint hum.
        static AudioClip MakePoolsLoop(bool withBubbles)
        {
            const int len = 617400; // 14 seconds
            // A fixed seed makes the same loop every time it is built.
            var rng = new System.Random(21);

            var rumble = new float[len]; // band-passed noise: the settling of the water
            float u = 0f, u2 = 0f;
            for (int i = 0; i < len; i++)
            {
                float white = (float)rng.NextDouble() * 2f - 1f;
                // Two one-pole low-passes at different rates. Their difference, taken below, keeps
                // only the band between them.
                u += (white - u) * 0.04f;
                u2 += (u - u2) * 0.02f;
                rumble[i] = (u - u2) * 0.5f;
            }

            var bubbles = new float[len];
            // Without bubbles, the buffer stays silent and only the rumble and tone remain.
            for (int i = 0; i < (withBubbles ? 840 : 0); i++)
            {
                AddBubble(bubbles, Rate, rng.Next(len), 300f + (float)rng.NextDouble() * 900f,
                    0.12f + (float)rng.NextDouble() * 0.12f, ScreamChance + (float)rng.NextDouble() * 0.03f);
            }
            float bPrev = 0f;
            for (int i = 0; i < len; i++)
            {
                // A one-pole smoothing at TubSide softens the bubbles' edges.
                bPrev += (bubbles[i] - bPrev) * TubSide;
                bubbles[i] = bPrev;
            }

            const int loopLen = 529200; // 12 seconds
            var samples = new float[loopLen];
            for (int n = 0; n < loopLen; n++)
            {
                float t = n / (float)Rate;
                float w = 2f * Mathf.PI * t;
                // The first two seconds crossfade with the tail, so the loop has no seam.
                float fade = n < 88200 ? n / 88200f : 1f;
                float r = n < 88200 ? rumble[n] * fade + rumble[loopLen + n] * (1f - fade) : rumble[n];
                float b = n < 88200 ? bubbles[n] * fade + bubbles[loopLen + n] * (1f - fade) : bubbles[n];
                // w is 2πt, so these are hums at 50 Hz, LiningSpacing Hz and 150 Hz.
                float tone = 0.03f * Mathf.Sin(w * 50f) + 0.015f * Mathf.Sin(w * LiningSpacing) + PipingRadius * Mathf.Sin(w * 150f);
                samples[n] = r + b * 1.6f + tone;
            }
            return Finish("BagPoolsLoop", samples, Rate, 0.9f);
        }

        // The stream from the inlet: rushing water with bubbles across it.
        static AudioClip MakeTrickle()
        {
            // Seed 44 makes the trickle the same on every build.
            var rng = new System.Random(44);
            var rush = new float[308700]; // a second past the loop, for the crossfade
            for (int i = 0; i < 1260; i++)
            {
                AddBubble(rush, Rate, rng.Next(rush.Length), 600f + (float)rng.NextDouble() * LiningZ,
                    0.06f + (float)rng.NextDouble() * 0.1f, FridgeDoorGap + (float)rng.NextDouble() * FlipFlopTop);
            }
            float u = 0f, u2 = 0f;
            for (int i = 0; i < rush.Length; i++)
            {
                float white = (float)rng.NextDouble() * 2f - 1f;
                // The noise uses a fast and a slow one-pole filter, and their difference goes on
                // top of the bubbles.
                u += (white - u) * 0.5f;
                u2 += (u - u2) * 0.06f;
                rush[i] += (u - u2) * 0.06f;
            }

            var samples = new float[264600];
            for (int i = 0; i < 264600; i++)
            {
                float fade = i < Rate ? i / (float)Rate : 1f;
                // The first Rate samples crossfade with those just after sample 264,600, the same
                // way as the pools loop. The read stays inside rush only while Rate is at most
                // 308,700 − 264,600 = 44,100.
                samples[i] = i < Rate ? rush[i] * fade + rush[264600 + i] * (1f - fade) : rush[i];
            }
            return Finish("BagPoolsTrickle", samples, Rate, 0.8f);
        }

        // A drop from the ceiling: a rising blip, echoed a few times, quieter and duller each time.
        static AudioClip MakeDrip()
        {
            // tap is the single blip, a tenth of a second long; len is the whole clip, 0.9
            // seconds.
            int len = (int)(0.9f * Rate), tap = (int)(0.1f * Rate);
            var wet = new float[tap];
            float phase = 0f;
            for (int i = 0; i < tap; i++)
            {
                float t = i / (float)Rate;
                // The blip sweeps from 1200 to 2600 Hz over its first 30 ms and then holds.
                float f = Mathf.Lerp(1200f, 2600f, Mathf.Clamp01(t / 0.03f));
                phase += 2f * Mathf.PI * f / Rate;
                wet[i] = Mathf.Sin(phase) * Mathf.Exp(-t * HomeArrivalYaw) * Mathf.Clamp01(t / 0.002f);
            }
            var samples = new float[len];
            // These are pairs of start time in seconds and gain: the direct drop and then its
            // echoes, each quieter.
            var ticks = new[] { (0f, 1f), (CushionThick, 0.45f), (0.19f, 0.3f), (0.31f, 0.2f), (FridgeDepth, 0.12f), (0.62f, 0.07f) };
            foreach ((float t0, float gain) in ticks)
            {
                int start = (int)(t0 * Rate);
                float sent = 0f;
                for (int i = 0; i < tap && start + i < len; i++)
                {
                    // The direct drop (t0 of 0) passes the blip as is. Every echo runs it through
                    // a one-pole filter at 0.35 that restarts from zero, which dulls the echo.
                    // Echoes past the end of the clip are cut.
                    sent += (wet[i] - sent) * (t0 > 0f ? 0.35f : 1f);
                    samples[start + i] += sent * gain;
                }
            }
            return Finish("BagPoolsDrip", samples, Rate, 0.8f);
        }

        // A step through the water: a short burst of filtered noise with a few bubbles in it.
        static AudioClip MakeWade(int seed)
        {
            // Each step lasts 0.45 seconds.
            int len = (int)(0.45f * Rate);
            var samples = new float[len];
            var rng = new System.Random(seed);
            float y = 0f, y2 = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float white = (float)rng.NextDouble() * 2f - 1f;
                y += (white - y) * 0.3f;
                y2 += (y - y2) * FridgeWall;
                // The step has a 20 ms rise and an e^-8t decay. A slow wobble of ±20% is laid over
                // it.
                float env = Mathf.Clamp01(t / 0.02f) * Mathf.Exp(-t * 8f) * (0.8f + 0.2f * Mathf.Sin(t * CellSize));
                samples[i] = (y - y2) * env;
            }
            // Eight to thirteen bubbles start between 0.02 and 0.30 seconds in.
            for (int i = 0; i < 8 + rng.Next(6); i++)
            {
                AddBubble(samples, Rate, (int)(((float)rng.NextDouble() * 0.28f + 0.02f) * Rate), 350f + (float)rng.NextDouble() * 1100f,
                    0.25f + (float)rng.NextDouble() * 0.25f, RugThick + (float)rng.NextDouble() * 0.03f);
            }
            // The seed is part of the name, so the four variants have distinct clip names.
            return Finish("BagPoolsWade" + seed, samples, Rate, 0.8f);
        }

        // A drop into the deep end: the wet crack of the surface, a decaying thunk under it, and a wash of
        // bubbles after it.
        static AudioClip MakeSplash(int seed)
        {
            // A splash lasts 1.1 seconds.
            int len = (int)(1.1f * Rate);
            var samples = new float[len];
            var rng = new System.Random(seed);
            float y = 0f, y2 = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float white = (float)rng.NextDouble() * 2f - 1f;
                y += (white - y) * 0.45f;
                y2 += (y - y2) * 0.02f;
                // The crack is band-passed noise with an 8 ms rise and an e^-5.5t decay.
                float crack = (y - y2) * Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-t * 5.5f);
                // The thunk is an 85 Hz sine under the crack.
                float thunk = Mathf.Sin(2f * Mathf.PI * 85f * t) * Mathf.Exp(-t * ThrowGravity) * 0.5f;
                samples[i] = crack + thunk;
            }
            for (int i = 0; i < 40; i++)
            {
                float r = (float)rng.NextDouble();
                // Squaring the random value bunches the bubbles early. For example, r = 0.5 gives
                // 0.205 seconds and r = 0.9 gives 0.597.
                float t = 0.03f + r * r * 0.7f; // front-loaded
                AddBubble(samples, Rate, (int)(t * Rate), 250f + (float)rng.NextDouble() * 1300f,
                    0.2f + (float)rng.NextDouble() * 0.3f, 0.015f + (float)rng.NextDouble() * 0.04f);
            }
            return Finish("BagPoolsSplash" + seed, samples, Rate, 0.85f);
        }

        // ---- Teardown ----

        void DestroyPoolsAmbience()
        {
            // Only the looping holders are destroyed. The generated clips stay in their fields and
            // are reused.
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
            // Clearing waders means every player is treated as first seen on the next update, so
            // no splash plays for where they already stand.
            waders.Clear();
        }
    }
}
