using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BagOfHolding
{
    /// <summary>Client-side pocket-dimension experience, one room per bag owner.</summary>
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>The key the player's Interact action is bound to, for on-screen hints;
        /// E when it cannot be read.</summary>
        private static string InteractKey()
        {
            // Any failure while reading the binding falls back to E, as does an empty display
            // string.
            try
            {
                var action = IngamePlayerSettings.Instance == null ||
                             IngamePlayerSettings.Instance.playerInput == null ? null :
                    IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
                // Index 0 is the action's first binding.
                string key = action == null ? "" : action.GetBindingDisplayString(0);
                return string.IsNullOrEmpty(key) ? "E" : key.ToUpperInvariant();
            }
            catch { return "E"; }
        }
        private void PlayAt(Vector3 at, AudioClip clip, float volume, float pitch)
        {
            // Each sound gets its own throwaway object, so overlapping sounds keep their own
            // position and pitch.
            var speaker = new GameObject("FridgeSound") { transform = { position = at } };
            var source = speaker.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            // Linear rolloff is at full volume within 1 m and reaches silence at maxDistance, 9 m.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 9f;
            source.dopplerLevel = 0f;
            source.pitch = pitch;
            if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
            source.PlayOneShot(clip, volume);
            extraSounds.Add(source);
            // The speaker's lifetime scales with pitch. A 0.26 s clip at pitch 0.9 plays for about
            // 0.29 s, so the speaker is destroyed at about 0.39 s.
            Destroy(speaker, clip.length / pitch + 0.1f);
        }

        /// <summary>
        /// strength is clamped to 0..1 and used as the volume.
        /// </summary>
        internal void Clink(Vector3 at, float strength)
        {
            // The recorded clink when there is one.
            PlayAt(at, canDropClip != null ? canDropClip : ClinkClip(), Mathf.Clamp01(strength), UnityEngine.Random.Range(SmallChairBackTop, 1.1f));
        }
        /// <summary>Clips are rendered in code, with noise seeded from the clip's own name.</summary>
        private static AudioClip Synth(string name, float seconds, Func<float, System.Random, float> sample)
        {
            // n = 44100 * seconds, so 0.6 s gives 26460 samples. The sample function gets the time
            // in seconds and the shared generator, and is called once per sample, in order.
            int n = (int)(Rate * seconds);
            var samples = new float[n];
            // Each clip is seeded from its own name, so each gets its own noise.
            var rng = new System.Random(name.GetHashCode());
            // Out-of-range samples are clipped to -1..1 rather than rescaled.
            for (int i = 0; i < n; i++) samples[i] = Mathf.Clamp(sample(i / (float)Rate, rng), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>The can opening: a short burst of noise, then a high-passed hiss that
        /// swells and dies away.</summary>
        private static AudioClip CrackClip()
        {
            // The clip is rendered once and kept. Its filter state lives in the lambda, so samples
            // must be produced in order, as Synth does.
            if (crackClip != null) return crackClip;
            float last = 0f, lastIn = 0f;
            return crackClip = Synth("CanCrack", 0.6f, (t, rng) =>
            {
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // This is a one-pole high-pass on the noise: each output builds on the last output
                // plus the change in the input.
                float hiss = SmallChairBackTop * (last + noise - lastIn);
                last = hiss; lastIn = noise;
                float jet = t < PipingRadius ? noise * 1.4f : 0f;   // the first gasp of gas
                // The level rises linearly to full over the first ScreamChance seconds. After that
                // a fast 0.13 s decay carries most of it and a slow 0.5 s tail the rest.
                float fade = t < ScreamChance ? t / ScreamChance : (Mathf.Exp(-(t - ScreamChance) / 0.13f) * 0.85f + Mathf.Exp(-t / 0.5f) * 0.12f);
                return (jet + hiss * fade * 0.55f);
            });
        }

        /// <summary>A swallow: a falling tone with a little smoothed noise, eased in and out.</summary>
        private static AudioClip GulpClip()
        {
            if (gulpClip != null) return gulpClip;
            float phase = 0f, smooth = 0f;
            return gulpClip = Synth("CanGulp", 0.26f, (t, rng) =>
            {
                float u = t / 0.26f;
                float f = Mathf.Lerp(230f, DoorOpenAngle, u);
                // Phase is accumulated sample by sample so the tone stays continuous while its
                // frequency changes linearly across the clip. Using sin(2πft) with a moving f
                // would jump.
                phase += 2f * Mathf.PI * f / Rate;
                // This is a one-pole low-pass of white noise: each sample moves 5% toward a new
                // random value.
                smooth += ((float)rng.NextDouble() * 2f - 1f - smooth) * 0.05f;
                // sin² is zero at both ends, so the clip starts and ends silent, with no clicks.
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 2f);
                return (Mathf.Sin(phase) * 0.6f + smooth * 0.8f) * env;
            });
        }

        /// <summary>Metal on metal: three decaying partials and a short tick of noise.</summary>
        private static AudioClip ClinkClip()
        {
            if (clinkClip != null) return clinkClip;
            return clinkClip = Synth("CanClink", 0.3f, (t, rng) =>
            {
                // These are three partials, and the higher ones fade faster: 1850 Hz over 0.11 s,
                // 2930 Hz over 0.07 s, 4410 Hz over 0.04 s.
                float ring = Mathf.Sin(1850f * Mathf.PI * 2f * t) * Mathf.Exp(-t / 0.11f) * 0.35f
                           + Mathf.Sin(2930f * Mathf.PI * 2f * t) * Mathf.Exp(-t / 0.07f) * 0.25f
                           + Mathf.Sin(4410f * Mathf.PI * 2f * t) * Mathf.Exp(-t / 0.04f) * 0.2f;
                // Peaks can add up past 1 (0.8 of ring plus 0.4 of noise), and Synth clips them.
                return ring + ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t / FridgeDoorGap) * 0.4f;
            });
        }

        /// <summary>The door shutting: a soft, short thump.</summary>
        private static AudioClip ThumpClip()
        {
            if (thumpClip != null) return thumpClip;
            float smooth = 0f;
            return thumpClip = Synth("FridgeThump", 0.18f, (t, rng) =>
            {
                smooth += ((float)rng.NextDouble() * 2f - 1f - smooth) * 0.12f;
                // sin(534.07 t) is a tone of about 85 Hz under low-passed noise, all fading with a
                // 0.045 s time constant.
                return (Mathf.Sin(534.07074f * t) * 0.7f + smooth * 0.6f) * Mathf.Exp(-t / 0.045f);
            });
        }

        /// <summary>The charging cord: from the equipment block under the back room, along
        /// the floor and up beside the fridge, to a plug at its grille.</summary>
        private void BuildFridgeCord(GameObject secret, float inner, int layer)
        {
            EnsureBankMaterials(); // the materials this borrows are made there
            // Floor points sit at height radius, 1 mm more than the tube radius, so the tube rests
            // just above the floor.
            float tr = 0.008f, radius = tr + 0.001f;
            float cw = tr + FridgeDoorGap, zOff = 2.5f - tr - 0.002f - 0.06f, yLow = -0.5f + 0.025f;
            float xs = inner + cw, zFront = 0.15000004f - cw, zBack = inner + 2f - cw;
            float x0 = inner + 2f - 0.31f - TubSide;
            float x = x0 + 0.23f + PipingRadius, y = 1.13f, z = -0.23999996f + 0.12f;
            // The points are in the local space of secret, in order from the equipment block to
            // the plug. The first nine lie on the floor before the cord rises.
            var pts = new[]
            {
                new Vector3(zOff, radius, yLow - 0.06f),          // the equipment block under the back room
                new Vector3(zOff + 0.04f, radius, yLow),
                new Vector3(2.6f, radius, yLow),
                new Vector3(xs + 0.03f, radius, yLow + 0.02f),    // around this room's corner
                new Vector3(xs, radius, yLow + 0.12f),
                new Vector3(xs + 0.02f, radius, zFront - 0.04f),
                new Vector3(xs + 0.15f, radius, zFront),
                new Vector3((xs + zBack) / 2f, radius, zFront),
                new Vector3(zBack - 0.15f, radius, zFront),
                new Vector3(zBack - 0.02f, radius + 0.02f, zFront - 0.02f),
                new Vector3(zBack, 0.2f, zFront - ScreamChance),
                new Vector3(zBack, y - 0.1f, zFront - ScreamChance),
                new Vector3(zBack, y, zFront - TubSide),
                new Vector3(zBack, y, z + TubSide),
                new Vector3(x + 0.03f, y, z + ScreamChance),
                new Vector3(x, y, z)                              // plug
            };
            var tube = new GameObject("FridgeCord") { layer = layer };
            tube.transform.SetParent(secret.transform, false);
            tube.AddComponent<MeshFilter>().sharedMesh = Tube(pts, tr, 0f, null);
            tube.AddComponent<MeshRenderer>().sharedMaterial = chargeCord;
            NoShadow(tube);
            // One cap over the start of the cord, in the cord's own material.
            Block(secret, "CordJunction", new Vector3(zOff + ScreamChance, 0.013f, yLow - 0.045f),
                new Vector3(0.03f, 0.026f, 0.05f), chargeCord, layer, false);
            var plug = Round(secret, "FridgePlug", new Vector3(x + FridgeDoorGap, y, z),
                new Vector3(0.03f, 0.009f, 0.03f), PrimitiveType.Cylinder, bankTrim, layer);
            plug.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(plug);
        }

        /// <summary>A rounded-rectangle outline centred on x = 0 and raised by lift, sampled
        /// counter-clockwise starting at the bottom-left corner.</summary>
        private static List<Vector2> FridgeOutline(float width, float height,
            float topRadius, float bottomRadius, float lift = 0f)
        {
            var points = new List<Vector2>();
            // Each corner adds FridgeCornerSegments + 1 points starting at angle from. Consecutive
            // corners join by straight edges, and the last joins the first through the modulo in
            // the callers.
            void Corner(float cx, float cy, float r, float from)
            {
                for (int k = 0; k <= FridgeCornerSegments; k++)
                {
                    float a = (from + HomeArrivalYaw * k / FridgeCornerSegments) * Mathf.Deg2Rad;
                    points.Add(new Vector2(cx + r * Mathf.Cos(a), cy + r * Mathf.Sin(a)));
                }
            }
            float hw = width * 0.5f;
            // Corners go bottom-left, bottom-right, top-right, top-left, which keeps the points
            // counter-clockwise. OutlineNormal relies on that order for outward normals.
            Corner(-hw + bottomRadius, lift + bottomRadius, bottomRadius, 180f);
            Corner(hw - bottomRadius, lift + bottomRadius, bottomRadius, 270f);
            Corner(hw - topRadius, lift + height - topRadius, topRadius, 0f);
            Corner(-hw + topRadius, lift + height - topRadius, topRadius, HomeArrivalYaw);
            return points;
        }

        /// <summary>Outward normal of the outline's vertex i.</summary>
        private static Vector2 OutlineNormal(List<Vector2> outline, int i)
        {
            int n = outline.Count;
            // This is a central difference of the two neighbours, wrapping at both ends. Turning
            // it to (d.y, -d.x) points outward on a counter-clockwise outline: a bottom edge
            // running along +x gives d = (1, 0) and normal (0, -1).
            Vector2 d = outline[(i + 1) % n] - outline[(i - 1 + n) % n];
            return new Vector2(d.y, -d.x).normalized;
        }

        /// <summary>Side band over the outline from z0 to z1, facing out or in.
        /// UVs: distance along the outline, and depth.</summary>
        private static void Band(MeshBits b, List<Vector2> outline, float z0, float z1, bool outward)
        {
            int n = outline.Count, start = b.Count;
            float traveled = 0f;
            // i runs to n so the first point is repeated at the end with the full perimeter as its
            // U. Without it, the last quad's U would wrap from the perimeter back to 0.
            for (int i = 0; i <= n; i++)
            {
                var p = outline[i % n];
                if (i > 0) traveled += Vector2.Distance(outline[i - 1], p);
                // Normals come from the outline, so the band shades smoothly round the corners.
                // outward = false flips them for a surface seen from inside.
                var normal = OutlineNormal(outline, i % n) * (outward ? 1f : -1f);
                var n3 = new Vector3(normal.x, normal.y, 0f);
                b.Add(new Vector3(p.x, p.y, z0), n3, new Vector2(traveled, z0));
                b.Add(new Vector3(p.x, p.y, z1), n3, new Vector2(traveled, z1));
            }
            for (int i = 0; i < n; i++)
            {
                // Each column holds two vertices, z0 then z1, so quad i joins column i to column i
                // + 1.
                int q = start + i * 2;
                b.Quad(q, q + 1, q + 3, q + 2, b.Normal(q));
            }
        }

        /// <summary>Fan cap over the outline at z, facing front or back.</summary>
        private static void Cap(MeshBits b, List<Vector2> outline, float z, bool front)
        {
            var normal = new Vector3(0f, 0f, front ? 1f : -1f);
            var centre = Vector2.zero;
            // The fan is centred on the mean of the points. It covers the outline only because the
            // rounded rectangle is convex.
            foreach (var p in outline) centre += p;
            centre /= outline.Count;
            int hub = b.Count;
            // The cap's UVs are the 2D positions themselves.
            b.Add(new Vector3(centre.x, centre.y, z), normal, centre);
            foreach (var p in outline) b.Add(new Vector3(p.x, p.y, z), normal, p);
            for (int i = 0; i < outline.Count; i++)
            {
                int a = hub + 1 + i, c = hub + 1 + (i + 1) % outline.Count;
                b.Quad(hub, a, c, c, normal); // degenerate, so Quad wiring stays uniform
            }
        }

        /// <summary>Flat ring between two same-shape outlines at z, facing front or back.</summary>
        private static void Ring(MeshBits b, List<Vector2> outer, List<Vector2> inner, float z, bool front)
        {
            var normal = new Vector3(0f, 0f, front ? 1f : -1f);
            // outer and inner must have the same count and match point for point. Both come from
            // FridgeOutline with the same segment count.
            int n = outer.Count, start = b.Count;
            for (int i = 0; i < n; i++)
            {
                b.Add(new Vector3(outer[i].x, outer[i].y, z), normal, outer[i]);
                b.Add(new Vector3(inner[i].x, inner[i].y, z), normal, inner[i]);
            }
            for (int i = 0; i < n; i++)
            {
                int a = start + i * 2, c = start + ((i + 1) % n) * 2;
                b.Quad(a, c, c + 1, a + 1, normal);
            }
        }

        /// <summary>One prebuilt mesh piece on its own child object, with collider on request.</summary>
        private static GameObject MeshPart(GameObject parent, string name, Mesh mesh,
            Material mat, int layer, bool collide)
        {
            var part = new GameObject(name) { layer = layer };
            part.transform.SetParent(parent.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // The collider uses the render mesh itself.
            if (collide) part.AddComponent<MeshCollider>().sharedMesh = mesh;
            return part;
        }

        /// <summary>The body: an outer shell with its front face and back, and an inside
        /// panel. The meshes are built once and reused.</summary>
        private void BuildFridgeCabinet(GameObject group, int layer, List<Collider> colliders)
        {
            float width = FridgeWidth, height = FridgeTall, depth = FridgeDepth, wall = FridgeWall;
            var outer = FridgeOutline(width, height, FridgeTopRadius, FridgeBottomRadius);
            // The inner outline is inset by wall on every side: narrower by 2 * wall, lifted by
            // wall, and its top sits wall below the outer top. Its bottom radius is kept no
            // smaller than PipingRadius.
            var inner = FridgeOutline(width - 2f * wall, height - 2f * wall,
                FridgeTopRadius - wall, Mathf.Max(PipingRadius, FridgeBottomRadius - wall), wall);
            // These meshes are built once and shared by every fridge. Both are made together here,
            // so checking one is enough.
            if (fridgeCabinet == null)
            {
                var shell = new MeshBits();
                Band(shell, outer, -depth / 2f, depth / 2f, true);
                // The shell has no front cap. This ring closes the front between the two outlines
                // and leaves the opening.
                Ring(shell, outer, inner, depth / 2f, true); // front face around the opening
                Cap(shell, outer, -depth / 2f, false);
                fridgeCabinet = shell.Build("BagRoomFridgeCabinet");
                var panel = new MeshBits();
                // The inside panel starts wall in front of the back cap and faces into the cavity.
                Band(panel, inner, -depth / 2f + wall, depth / 2f, false);
                Cap(panel, inner, -depth / 2f + wall, true);
                fridgeCabinetInside = panel.Build("BagRoomFridgeInside");
            }
            colliders.Add(MeshPart(group, "Cabinet", fridgeCabinet, fridgeBody, layer, true).GetComponent<Collider>());
            colliders.Add(MeshPart(group, "Inside", fridgeCabinetInside, fridgeInside, layer, true).GetComponent<Collider>());
        }

        /// <summary>The door: a slab inset into the opening, and a rubber seal just behind it.</summary>
        private void BuildFridgeDoor(GameObject door, int layer, List<Collider> colliders,
            float thickness)
        {
            float width = FridgeWidth, height = FridgeTall;
            // The door mesh is built from the first call's thickness. Later calls reuse that mesh
            // whatever thickness they pass.
            if (fridgeDoor == null)
            {
                float inset = FridgeDoorInset; // slim sill into the opening
                var frame = FridgeOutline(width - 2f * inset, height - 2f * inset, FridgeTopRadius - inset, FridgeBottomRadius - inset, inset);
                var slab = new MeshBits();
                Band(slab, frame, 0f, thickness, true);
                Cap(slab, frame, thickness, true);
                Cap(slab, frame, 0f, false);
                fridgeDoor = slab.Build("BagRoomFridgeDoor");
                // The rubber strip pressed against the body's own opening, a hair behind the face.
                float sin = 0.008f, pint = Mathf.Max(PipingRadius, 0.022f);
                // The seal outline is 0.016 narrower and shorter and lifted 0.008, leaving a 0.008
                // margin all round.
                var outerSeal = FridgeOutline(width - 0.016f, height - 0.016f, FridgeTopRadius - sin, pint, sin);
                var seal = new MeshBits();
                // The seal spans z from -0.005 to 0, directly behind the slab, which starts at 0.
                Band(seal, outerSeal, -0.0050000004f, 0f, true);
                Cap(seal, outerSeal, -0.0050000004f, false);
                fridgeSeal = seal.Build("BagRoomFridgeSeal");
            }
            colliders.Add(MeshPart(door, "Door", fridgeDoor, fridgeBody, layer, true).GetComponent<Collider>());
            NoShadow(MeshPart(door, "Seal", fridgeSeal, radioGrille, layer, false));
        }

        // Materials ---------------------------------------------------------

        /// <summary>The fridge's body, sign and chrome materials, on the given shader.</summary>
        private void EnsureFridgeLooks(Shader shader)
        {
            // Each material is made only while its field is null, so existing ones are kept.
            if (fridgeBody == null)
                fridgeBody = NewMaterial(shader, "BagRoomFridgeOld",
                    MakeRustyPaintTexture(256, false, RocketRed), Color.white, 0.18f);
            if (fridgeSign == null)
            {
                var sign = LoadEmbeddedImage(FridgeSignResource);
                if (sign != null)
                {
                    sign.name = "BagRoomFridgeSign";
                    sign.hideFlags = HideFlags.HideAndDontSave;
                    // Clamp keeps the sign image from repeating at its edges.
                    sign.wrapMode = TextureWrapMode.Clamp;
                }
                fridgeSign = NewMaterial(shader, "BagRoomFridgeSign", sign,
                    sign != null ? Color.white : new Color(0.1f, 0.13f, 0.3f), 0.3f);
                if (fridgeSign.HasProperty("_Metallic")) fridgeSign.SetFloat("_Metallic", 0.25f); // magnet sign: enamel, mostly matte
            }
            if (fridgeChrome == null)
            {
                fridgeChrome = NewMaterial(shader, "BagRoomFridgeChrome", MakeRustyPaintTexture(128, chrome: true), Color.white, 0.4f);
                if (fridgeChrome.HasProperty("_Metallic")) fridgeChrome.SetFloat("_Metallic", 0.7f);
            }
        }

        /// <summary>Worn paint over rust, all procedural: smooth noise decides where the paint
        /// has flaked off, the flakes get a faint darker fringe, and a few dark specks are
        /// scattered over everything. With <paramref name="chrome"/> the coat is a grey metal
        /// instead of the paint. Seamless at UV 0/1, so it tiles with Repeat.</summary>
        private static Texture2D MakeRustyPaintTexture(int size,
            bool chrome = false, Color? paintColour = null)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = chrome ? "BagRoomChromeRust" : "BagRoomPaintRust",
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            };
            var paint = chrome ? new Color(0.62f, 0.62f, 0.60f)
                               : paintColour ?? new Color(0.74f, 0.71f, 0.62f);
            var paintSeam = chrome ? new Color(0.40f, ShrinkSeconds, 0.35f)
                                   : Color.Lerp(paint, new Color(0.30f, FridgeSignWidth, 0.18f), 0.45f);
            var rust = new Color(0.5f, FridgeSignWidth, CushionThick);
            var ink = new Color(0.26f, 0.12f, 0.05f);                // the darkest rust
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // u and v stop one texel short of 1, and the noise wraps at 1, so the last
                    // column and row meet the first without a seam.
                    float u = x / (float)size, v = y / (float)size;
                    float flakes = Fbm(u, v, 4, 11);                  // where the paint comes off
                    float grime = Fbm(u, v, 3, 29);                   // coarse, wide staining
                    float speck = TileNoise(u, v, 48, 5);             // fine grain
                    var c = Color.Lerp(paint, paintSeam, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.75f, grime)) * 0.8f);
                    float threshold = chrome ? ChairSeatDepth : 0.6f;
                    // The peel edge is 0.05 wide around threshold, roughened by the fine grain so
                    // the edges come out ragged.
                    float peeled = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - 0.02f, threshold + 0.03f, flakes + (speck - 0.5f) * 0.12f));
                    var bare = Color.Lerp(rust, ink, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold + 0.03f, threshold + 0.15f, flakes)));
                    c = Color.Lerp(c, bare, peeled);
                    // A faint rusty fringe on the paint just before it gives way.
                    float fringe = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - 0.12f, threshold - ScreamChance, flakes)) * (1f - peeled);
                    c = Color.Lerp(c, rust * 0.9f + paintSeam * 0.1f, fringe * 0.35f);
                    // Specks above 0.83 darken toward ink, by up to 80% at 1.
                    if (speck > 0.83f) c = Color.Lerp(c, ink, (speck - 0.83f) / 0.17f * 0.8f);
                    c.a = 1f;
                    pixels[y * size + x] = c;
                }
            tex.SetPixels(pixels);
            // true rebuilds the mipmaps the texture was created with.
            tex.Apply(true);
            return tex;
        }

        /// <summary>Four-octave fbm of tiling noise, starting at cells: wraps cleanly at UV 0/1.</summary>
        private static float Fbm(float u, float v, int cells, int seed)
        {
            float total = 0f, amp = 0.5f, span = 0f;
            for (int o = 0; o < 4; o++)
            {
                // cells << o doubles the grid each octave (4, 8, 16, 32 for cells = 4). Each stays
                // a whole multiple of cells, so every octave still wraps at 1.
                total += TileNoise(u, v, cells << o, seed + o * 17) * amp;
                span += amp;
                amp *= 0.5f;
            }
            // Dividing by the summed weights, 0.9375 for four octaves, keeps the result in 0..1.
            return total / span;
        }

        /// <summary>Smooth value noise on a cells-by-cells grid that wraps at UV 0/1.</summary>
        private static float TileNoise(float u, float v, int cells, int seed)
        {
            float Corner(int x, int y)
            {
                // Wrapping the corner index makes the cell past the last one equal the first: with
                // 4 cells, 4 becomes 0 and -1 becomes 3.
                x = (x % cells + cells) % cells;
                y = (y % cells + cells) % cells;
                // The hash relies on integer overflow wrapping, which is the C# default
                // (unchecked).
                int hash = x * 374761393 + y * 668265263 + seed * int.MaxValue;
                hash = (hash ^ (int)((uint)hash >> 13)) * 1274126177;
                // The low 16 bits divided by 65535 give a value in 0..1.
                return ((hash ^ (int)((uint)hash >> 16)) & 65535) / 65535f;
            }
            float fx = u * cells, fy = v * cells;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // These are smoothstep weights, 3t² - 2t³, so the noise shows no kinks at cell edges.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            float bottom = Mathf.Lerp(Corner(x0, y0), Corner(x0 + 1, y0), tx);
            float top = Mathf.Lerp(Corner(x0, y0 + 1), Corner(x0 + 1, y0 + 1), tx);
            return Mathf.Lerp(bottom, top, ty);
        }
    }
}
