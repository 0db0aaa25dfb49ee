/*
 * Builds the cabin's textures and looping audio clips procedurally from fixed random seeds, so
 * each run produces identical assets, and drives the cabin's wind ambience, fire sound and kettle
 * prompt. Each texture maker fills a Color32 array pixel by pixel, uploads it with SetPixels32 and
 * calls Apply(true, true), which rebuilds mipmaps and drops the CPU-side copy. The audio makers
 * synthesize into a buffer longer than the clip, crossfade that overhang into the clip's head so
 * the loop point is seamless, and then scale to a fixed peak. UpdateCabinAmbience checks the audio
 * listener's position against cabins each time it runs. KettleLook sets lookingAtKettle, which
 * HandleKettleInteract requires before it acts.
 */
using GameNetcodeStuff;

using TMPro;

using UnityEngine;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Draws two logs stacked in 128-row bands; v runs across one log. The outer 5% of each
        /// band gets the cut-end colour. The taper sin term is 0 at v=0.05 and 1 at v=0.5, so
        /// brightness goes from half at the edge to full at the middle. The grain sine has 23
        /// periods across the band. A dark spot of radius 1/12, centred at u=0.3 on the lower log
        /// and u=0.7 on the upper, darkens by up to half.
        /// </summary>
        static Texture2D MakeLogTexture()
        {
            Texture2D tex = NewCabinTexture("BagCabinLog");
            Color32[] pixels = new Color32[256 * 256];
            var rng = new System.Random(31);
            float[] shade = new float[2];

            // Per-log brightness is between 0.9 and 1.1.
            for (int s = 0; s < 2; s++) shade[s] = 0.9f + (float)rng.NextDouble() * 0.2f;

            Color bark = new Color(0.47f, 0.30f, 0.17f), cut = new Color(0.62f, 0.58f, 0.5f);

            for (int py = 0; py < 256; py++)
            {
                int surface = py / 128;
                float v = (py % 128) / 128f;

                for (int px = 0; px < 256; px++)
                {
                    float u = px / 256f;
                    Color col;

                    if (v < 0.05f || v > 0.95f)
                        col = cut * (0.85f + 0.1f * Wave(u, surface + 5, 4));
                    else
                    {
                        float taper = Mathf.Pow(Mathf.Sin(Mathf.PI * (v - 0.05f) / 0.9f), 0.55f);
                        float grain = 0.5f + 0.5f * Mathf.Sin((v * 46f + Wave(u, surface, 2) * 2.2f + Wave(u, surface + 3, 5) * 0.6f) * Mathf.PI);
                        float pith = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.3f + surface * 0.4f, 0.5f)) * 12f);
                        col = bark * shade[surface] * (0.5f + 0.5f * taper) * (0.86f + 0.14f * grain) * (1f - pith * 0.5f);
                    }

                    // Multiplying a Color by a float also scales alpha, so alpha is reset to
                    // opaque here.
                    col.a = 1f;
                    pixels[py * 256 + px] = col;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, true);

            return tex;
        }

        /// <summary>
        /// Four planks of 64 rows each, with brightness between 0.82 and 1.12 and one random seam
        /// column per plank. The grain has 9 periods across each plank's width.
        /// </summary>
        static Texture2D MakePlankTexture()
        {
            Texture2D tex = NewCabinTexture("BagCabinFloor");
            Color32[] pixels = new Color32[256 * 256];
            var rng = new System.Random(17);
            float[] shade = new float[4];
            int[] seam = new int[4];

            for (int p = 0; p < 4; p++)
            {
                shade[p] = 0.82f + (float)rng.NextDouble() * 0.30f;
                seam[p] = rng.Next(256);
            }

            Color wood = new Color(0.46f, 0.31f, 0.19f);

            for (int py = 0; py < 256; py++)
            {
                int plank = py / 64;
                int y = py % 64;

                for (int px = 0; px < 256; px++)
                {
                    float u = px / 256f;
                    float grain = 0.5f + 0.5f * Mathf.Sin((y / 64f * 9f + Wave(u, plank, 1) * 1.6f) * Mathf.PI * 2f);
                    Color col = wood * shade[plank] * (0.88f + 0.12f * grain);

                    // Darkens each plank's first two rows and the three columns seam-1 to seam+1.
                    // A seam at 0 or 255 is not wrapped, so only two columns darken there.
                    if (y < 2 || Mathf.Abs(px - seam[plank]) < 2) col *= 0.35f;

                    col.a = 1f;
                    pixels[py * 256 + px] = col;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, true);

            return tex;
        }

        /// <summary>
        /// A Voronoi stone pattern. There are 16 centres, one per cell of a 4x4 grid, each jittered
        /// within 20–80% of its cell. Every centre gets a grey between 0.34 and 0.56 with a slight
        /// red boost and blue cut.
        /// </summary>
        static Texture2D MakeStoneTexture()
        {
            Texture2D tex = NewCabinTexture("BagCabinStone");
            Color32[] pixels = new Color32[256 * 256];
            var rng = new System.Random(23);
            Vector2[] center = new Vector2[16];
            Color[] stone = new Color[16];

            for (int i = 0; i < center.Length; i++)
            {
                center[i] = new Vector2(((i % 4) + 0.2f + (float)rng.NextDouble() * 0.6f) / 4f, ((i / 4) + 0.2f + (float)rng.NextDouble() * 0.6f) / 4f);
                float g = 0.34f + (float)rng.NextDouble() * 0.22f;
                stone[i] = new Color(g * (0.98f + (float)rng.NextDouble() * 0.08f), g, g * (0.92f + (float)rng.NextDouble() * 0.08f));
            }

            for (int py = 0; py < 256; py++)
            {
                for (int px = 0; px < 256; px++)
                {
                    Vector2 uv = new Vector2(px / 256f, py / 256f);
                    float best = 9f, second = 9f;
                    int cell = 0;
                    // Measures against the 3x3 tiled copies of every centre, so distances wrap and
                    // the texture tiles without seams. best and second hold the nearest and
                    // second-nearest distances.
                    for (int s = 0; s < center.Length; s++)
                        for (int ox = -1; ox <= 1; ox++)
                            for (int oy = -1; oy <= 1; oy++)
                            {
                                float d = Vector2.Distance(uv, center[s] + new Vector2(ox, oy));

                                if (d < best) { second = best; best = d; cell = s; }
                                else second = Mathf.Min(second, d);
                            }

                    // The gap between the two nearest distances is near zero on cell borders. For
                    // example, best 0.10 and second 0.11 give 0.01, which is below 0.018, so the
                    // pixel gets the mortar colour. Otherwise shading rises from 0.75 to full once
                    // edge reaches about 0.11, and Perlin noise scales it between 0.9 and 1.05.
                    float edge = second - best;
                    float mortar = Mathf.PerlinNoise(px * 0.11f, py * 0.11f);
                    Color col = (edge < 0.018f) ? new Color(0.16f, 0.15f, 0.14f) : stone[cell] * (0.75f + 0.25f * Mathf.Clamp01(edge * 9f)) * (0.9f + 0.15f * mortar);
                    col.a = 1f;
                    pixels[py * 256 + px] = col;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, true);

            return tex;
        }

        /// <summary>
        /// Draws a flame sprite with alpha. Row 0 is the texture's bottom, so v rises from the
        /// base. Clamp wrapping keeps the opaque base from bleeding into the top.
        /// </summary>
        static Texture2D MakeFlameTexture()
        {
            const int W = 64, H = 128;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "BagCabinFlame", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[W * H];

            for (int y = 0; y < H; y++)
            {
                float v = (y + 0.5f) / H;
                // half is the flame's half-width at height v. At v=0.5 the sine argument is 0.425,
                // giving half ≈ 0.34. Near v=1 the argument reaches 1, sin(π) is 0 and half falls
                // to zero, which the guard on the next line relies on.
                float half = 0.48f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Min(1f, v * 0.5f + 0.5f * v * v + 0.05f)), 0.8f) * (1f - v * 0.55f);

                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W - 0.5f;
                    float side = half <= 0f ? 0f : Mathf.Clamp01(1f - Mathf.Abs(u) / half);
                    // Alpha falls off toward the sides, fades in over the bottom 12% and fades out
                    // from v=0.55 to the top.
                    float alpha = Mathf.SmoothStep(0f, 1f, side) * Mathf.SmoothStep(0f, 1f, v / 0.12f) * (1f - Mathf.SmoothStep(0f, 1f, (v - 0.55f) / 0.45f));
                    // The colour shifts from pale yellow to orange with height and distance from
                    // the centre line. Above v=0.5 a second blend pulls it toward dark red.
                    Color color = Color.Lerp(new Color(1f, 0.92f, 0.6f), new Color(1f, 0.45f, 0.08f), Mathf.Clamp01(v * 1.6f + (1f - side) * 0.5f));
                    color = Color.Lerp(color, new Color(0.7f, 0.12f, 0.02f), Mathf.Clamp01((v - 0.5f) * 2f));
                    px[y * W + x] = new Color(color.r, color.g, color.b, alpha);
                }
            }

            tex.SetPixels32(px);
            tex.Apply(true, true);

            return tex;
        }

        /// <summary>
        /// Paints a 160x100 picture: a vertical gradient with a pale band below a wavy line near
        /// 32% height, tree triangles, a cabin-like block and 30 scattered light pixels.
        /// </summary>
        static Texture2D MakeCabinPicture()
        {
            const int W = 160, H = 100;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "BagCabinPicture", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[W * H];

            // Fills the rectangle [x0,x1)×[y0,y1), clipped to the image, so shapes near the border
            // are cut rather than indexing out of range.
            void Fill(int x0, int y0, int x1, int y1, Color v)
            {
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(H, y1); y++)
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(W, x1); x++)
                        px[y * W + x] = v;
            }

            var rng = new System.Random(3);

            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float ny = y / (float)H;
                    Color col = Color.Lerp(new Color(0.16f, 0.2f, 0.34f), new Color(0.04f, 0.05f, 0.12f), ny);
                    float surface = 0.32f + 0.05f * Mathf.Sin(x * 0.05f) + 0.03f * Mathf.Sin(x * 0.13f + 1f);

                    if (ny < surface)
                        col = Color.Lerp(new Color(0.8f, 0.84f, 0.92f), new Color(0.62f, 0.68f, 0.8f), ny / surface);

                    px[y * W + x] = col;
                }

            foreach (int cx in new[] { 18, 34, 122, 140, 152 })
            {
                int top = 30;
                // With these even centres, cx*7 % 14 is 0, so every tree is 34 rows tall.
                // Half-width starts at round(34·0.32)=11, giving a 23-pixel base, and narrows to a
                // single pixel at the top.
                int crest = 34 + cx * 7 % 14;

                for (int k = 0; k < crest; k++)
                {
                    int half = Mathf.RoundToInt((crest - k) * 0.32f);
                    Fill(cx - half, top + k, cx + half + 1, top + k + 1, new Color(0.05f, 0.12f, 0.09f));
                }
            }

            Fill(62, 28, 98, 50, new Color(0.36f, 0.22f, 0.12f));

            // Each row is inset by one pixel per side, so the 18 rows above the block form a
            // stepped triangle from 44 pixels wide down to 10.
            for (int k = 0; k < 18; k++)
                Fill(58 + k, 50 + k, 102 - k, 51 + k, new Color(0.9f, 0.92f, 0.96f));

            Fill(70, 36, 78, 44, new Color(1f, 0.75f, 0.32f));
            Fill(84, 28, 92, 44, new Color(0.2f, 0.12f, 0.07f));
            Fill(88, 60, 93, 72, new Color(0.35f, 0.33f, 0.32f));

            // Eight small rectangles step two rows up each time and shift sideways by k%3.
            for (int k = 0; k < 8; k++)
                Fill(89 + k % 3 - 1, 74 + k * 2, 93 + k % 3, 76 + k * 2, new Color(0.45f, 0.48f, 0.55f));

            // The random pixels land only in rows 62 to 99.
            for (int i = 0; i < 30; i++)
            {
                int x = rng.Next(W), y = 62 + rng.Next(H - 62);
                px[y * W + x] = new Color(0.85f, 0.88f, 1f);
            }

            tex.SetPixels32(px);
            tex.Apply(true, true);

            return tex;
        }

        /// <summary>
        /// The listener is null when there is no round instance or audio listener, which counts as
        /// outside. Being inside needs Enabled, a non-negative cabin index and that index present
        /// in cabins.
        /// </summary>
        void UpdateCabinAmbience()
        {
            Vector3? listener = StartOfRound.Instance && StartOfRound.Instance.audioListener
                ? StartOfRound.Instance.audioListener.transform.position
                : (Vector3?)null;

            bool inCabin = listener.HasValue && Enabled
                && CabinAt(listener.Value) is int cab && cab >= 0 && cabins.ContainsKey(cab);

            // The synthesized wind is built lazily, only when inside and when no snow clip exists;
            // snowClip is always preferred. The target volume is 0 whenever the listener is
            // outside.
            if (inCabin && !snowClip && !cabinWindClip) cabinWindClip = MakeCabinWind();

            FadeLoop(ref cabinWind, "BagCabinWind", snowClip ? snowClip : cabinWindClip, inCabin ? CabinWindVolume : 0f, 0.5f);
        }

        void DestroyCabinAmbience()
        {
            // The reference is cleared after destroying so later checks see no wind source.
            if (cabinWind) Destroy(cabinWind.gameObject);

            cabinWind = null;
        }

        /// <summary>
        /// Synthesizes 20 s of mono wind at 22050 Hz with a 1.5 s (33075-sample) crossfade tail.
        /// Every Cycle term completes a whole number of periods over SECONDS, and cx wraps via i %
        /// frames, so the modulation lines up at the loop point.
        /// </summary>
        static AudioClip MakeCabinWind()
        {
            const int SR = 22050, SECONDS = 20, FADE = SR * 3 / 2;
            static float Cycle(float cx, float cycles, float phase) => Mathf.Sin((cx / SECONDS * cycles + phase) * Mathf.PI * 2f);
            int frames = SECONDS * SR;
            var raw = new float[frames + FADE];
            var rng = new System.Random(808);
            Svf lowA = new Svf(), lowB = new Svf(), low2 = new Svf();
            Svf band2 = new Svf();
            float w1 = 0f, wind = 0f;
            float norm = 0.0001f;

            for (int i = 0; i < raw.Length; i++)
            {
                float cx = (i % frames) / (float)SR;
                float white = (float)rng.NextDouble() * 2f - 1f;
                w1 += (white - w1) * 0.02f;
                // gust stays in 0–1. It sets the high band's centre between roughly 240 and 620
                // Hz, and howlF moves between roughly 340 and 800 Hz.
                float gust = Mathf.Clamp01(0.5f + 0.25f * Cycle(cx, 3f, 0.1f) + 0.15f * Cycle(cx, 7f, 0.6f) + 0.1f * Cycle(cx, 13f, 0.3f));
                float cutoff = 300f + 260f * gust + 60f * Cycle(cx, 11f, 0.2f);
                float howlF = 420f + 300f * (0.5f + 0.5f * Cycle(cx, 4f, 0.45f)) + 80f * Cycle(cx, 9f, 0.8f);

                float res = lowA.Band(white, 90f, 0.8f, out _);
                float high = lowB.Band(white, cutoff, 1.6f, out _);
                float howlA = low2.Band(white, howlF, 14f, out _);
                float howlB = band2.Band(white, howlF * 1.51f, 18f, out _);

                // The howl tones are silent until gust passes 0.25 and reach full strength near
                // 0.96.
                float storm = Mathf.Clamp01(gust * 1.4f - 0.35f);
                float sample = w1 * 1.6f + res * 0.7f + high * (0.25f + 0.55f * gust) + (howlA * 1.1f + howlB * 0.5f) * storm;
                wind += (sample - wind) * 0.35f;
                raw[i] = wind;
            }

            // At i=0 the sample is wholly raw[frames], which follows raw[frames-1] continuously.
            // By i=FADE the original start has faded back in, so the wrap from end to start has no
            // click.
            for (int i = 0; i < FADE; i++)
            {
                float f = i / (float)FADE;
                raw[i] = raw[i] * f + raw[frames + i] * (1f - f);
            }

            float[] samples = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                samples[i] = raw[i];

                norm = Mathf.Max(norm, Mathf.Abs(raw[i]));
            }

            // Scales the peak to 0.8. norm starts at 0.0001 so silent output cannot divide by
            // zero.
            for (int i = 0; i < frames; i++) samples[i] *= 0.8f / norm;

            AudioClip clip = AudioClip.Create("BagCabinWind", frames, 1, SR, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 12 s fire loop: a flickering low rumble crossfaded like the wind, plus randomly
        /// timed crackles and pops.
        /// </summary>
        static AudioClip MakeCabinFire()
        {
            const int SR = 22050, SECONDS = 12, FADE = SR;
            int frames = SECONDS * SR;
            var raw = new float[frames + FADE];
            var rng = new System.Random(4242);
            float[] body;

            float R() => (float)rng.NextDouble();

            // Adds a burst of first-difference (high-passed) noise that decays with time constant
            // decayMs and lasts six time constants. For example, 2 ms gives 264 samples. Writes
            // wrap modulo frames, so bursts near the end spill into the start and keep the loop
            // seamless. body is read here, so Crack is only valid after body is allocated below.
            void Crack(int at, float amp, float decayMs)
            {
                int n = (int)(decayMs * 6f * SR / 1000f);
                float prev = 0f;

                for (int i = 0; i < n; i++)
                {
                    float x = R() * 2f - 1f;
                    float highPassed = x - prev;

                    prev = x;
                    body[(at + i) % frames] += highPassed * amp * Mathf.Exp(-i / (decayMs * SR / 1000f));
                }
            }

            float a = 0f, b = 0f, flick = 0.6f, tgt = 0.6f;

            for (int i = 0; i < raw.Length; i++)
            {
                // Every 600 samples (about 27 ms) a new flicker target between 0.45 and 1 is
                // picked, and flick eases slowly toward it.
                if (i % 600 == 0) tgt = 0.45f + R() * 0.55f;

                flick += (tgt - flick) * 0.002f;

                float w = R() * 2f - 1f;
                // Two cascaded one-pole low-passes give the rumble in b, while w-a supplies a
                // faint hiss.
                a += (w - a) * 0.12f;
                b += (a - b) * 0.12f;
                raw[i] = (b * 0.55f * flick) + (w - a) * 0.012f * flick;
            }

            for (int i = 0; i < FADE; i++)
            {
                float f = i / (float)FADE;
                raw[i] = raw[i] * f + raw[frames + i] * (1f - f);
            }

            body = new float[frames];
            System.Array.Copy(raw, body, frames);

            float t = 0f;
            while (t < SECONDS)
            {
                // Gaps are exponential, with a mean of 1/9 s for small crackles and 1/0.7 s for
                // big pops below. Scaling R() by 0.999 keeps the log argument at least 0.001, so
                // one gap is at most ln(1000)/rate. The last event can pass SECONDS, and Crack's
                // modulo wraps it to the start.
                t += -Mathf.Log(1f - R() * 0.999f) / 9f;
                Crack((int)(t * SR), 0.05f + R() * 0.18f, 1.2f + R() * 3f);
            }

            t = 0f;
            while (t < SECONDS)
            {
                t += -Mathf.Log(1f - R() * 0.999f) / 0.7f;
                int at = (int)(t * SR);
                Crack(at, 0.45f + R() * 0.5f, 4f + R() * 10f);

                // Each big pop is followed by 1 to 4 smaller cracks, 20 to 140 ms after it.
                for (int k = 1 + rng.Next(4); k > 0; k--) Crack(at + (int)((0.02f + R() * 0.12f) * SR), 0.1f + R() * 0.25f, 1.5f + R() * 4f);
            }

            float norm = 0.0001f;

            for (int i = 0; i < frames; i++) norm = Mathf.Max(norm, Mathf.Abs(body[i]));

            for (int i = 0; i < frames; i++) body[i] *= 0.85f / norm;

            AudioClip clip = AudioClip.Create("BagCabinFire", frames, 1, SR, false);
            clip.SetData(body, 0);
            return clip;
        }

        /// <summary>
        /// The fire clip is created once and shared by every source this method creates.
        /// </summary>
        AudioSource StartCabinFireSound(GameObject root)
        {
            cabinFireClip ??= MakeCabinFire();
            GameObject go = new("FireSound");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.30f, -2.1f);

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = cabinFireClip;
            src.loop = true;
            // Fully 3D with linear rolloff: full volume within 1.2 m and silent beyond 11 m.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.2f;
            src.maxDistance = 11f;
            src.dopplerLevel = 0f;
            src.volume = CabinFireVolume;
            if (sfxMixer) src.outputAudioMixerGroup = sfxMixer;

            // Starts at a random point in the first 90% of the clip, so the starting offset varies
            // from call to call.
            src.time = UnityEngine.Random.Range(0f, cabinFireClip.length * 0.9f);

            src.Play();

            return src;
        }

        /// <summary>
        /// Sets the flag that HandleKettleInteract checks and always returns true. The prompt
        /// checks tea already in progress first, then a held item.
        /// </summary>
        bool KettleLook(PlayerControllerB player)
        {
            lookingAtKettle = true;
            player.cursorTip.text = drinkingTea
                ? "You're drinking tea already"
                : player.currentlyHeldObjectServer
                    ? "Your hands are full."
                    : "Make a cup of tea : [" + InteractKey() + "]";

            return true;
        }

        /// <summary>
        /// Returns false only when the kettle is not being looked at. Otherwise it returns true
        /// even when no tea starts, such as when already drinking, holding an item, or outside any
        /// registered cabin.
        /// </summary>
        bool HandleKettleInteract(PlayerControllerB player)
        {
            if (!lookingAtKettle) return false;

            int at = CabinAt(player.transform.position);
            if (!drinkingTea && !player.currentlyHeldObjectServer && at >= 0 && cabins.TryGetValue(at, out Cabin cabin))
                StartCoroutine(TeaInView(player, cabin));

            return true;
        }
    }
}
