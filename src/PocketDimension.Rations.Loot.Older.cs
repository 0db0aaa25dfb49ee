/*
 * Builds the closet's ration-pack props, plays an occasional distant scream while the player is in
 * the lining, shows a one-time arrival title for each of three areas, and spawns host-side loot
 * and a reusable sticky-note material. The props come from lazily cached materials, one shared box
 * mesh and a generated label texture, all built on the first ClosetRations call. UpdateScream and
 * UpdateLiningTitle take the player and rely on flags kept on the instance, so each effect fires
 * once until that flag is reset. The loot methods run only on the server and share SpawnLoot,
 * which also records its last spawned object in lootSpawned for HostHomeKnife.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Lays out the ration clutter along the closet's +x wall at width w: six pouch stacks, two
        /// inner bags, a heater sleeve and a spoon, all on the given layer. Each material and the
        /// pouch mesh are built once and reused through their fields, so repeat calls only add
        /// geometry.
        /// </summary>
        private void ClosetRations(GameObject closet, float w, int layer)
        {
            // Every ration material copies the fabric material's shader, so fabric has to be set
            // before this runs.
            Shader fs = fabric.shader;
            if (rationPrinted == null)
                rationPrinted = NewMaterial(fs, "BagClosetRation", MakeRationTexture(), Color.white, SitInFrontOfBack);
            if (rationPouch == null)
                rationPouch = NewMaterial(fs, "BagClosetRationPlain", null, new Color(0.36f, 0.30f, FloodDepth), SitInFrontOfBack);
            if (rationFoil == null)
                rationFoil = NewMaterial(fs, "BagClosetRationFoil", null, new Color(TableSize, TableSize, 0.6f), 0.6f);
            if (rationInner == null)
                rationInner = NewMaterial(fs, "BagClosetRationInner", null, new Color(0.24f, 0.17f, 0.10f), 0.35f);
            if (rationHeater == null)
                rationHeater = NewMaterial(fs, "BagClosetRationHeater", null, new Color(FloodDepth, 0.27f, 0.17f), FloodDepth);
            if (rationSpoon == null)
                rationSpoon = NewMaterial(fs, "BagClosetRationSpoon", null, new Color(0.78f, 0.74f, TableSize), 0.5f);
            // The shared mesh is 0.14 wide, 0.014 thick and 0.26 long, which is why the fold and
            // tear pieces below use ±0.07 across and 0.13 along.
            if (pouchMesh == null)
                pouchMesh = PouchMesh(0.14f, 0.014f, 0.26f);
            // A fixed seed makes the jitter identical on every build; adding or removing any Range
            // call shifts all the values that follow it.
            System.Random rng = new System.Random(4711);
            // Returns a uniform value between a and s, drawn from the seeded generator.
            float Range(float a, float s) => a + (float)rng.NextDouble() * (s - a);
            // Items are placed relative to a line just inside the wall at half the closet width.
            float x = w / 2f - 0.024f;
            // Each tuple gives the depth along the wall, a yaw, whether the pouch leans upright
            // against the wall, and whether its end is torn open.
            foreach ((float z, float heading, bool floorStack, bool torn) in new[] {
                (RadioVolume, 0f, true, true),
                (0.8f, 12f, false, true),
                (1.05f, -20f, false, false),
                (1.2f, 0f, true, true),
                (ChairBackTop, 75f, false, true),
                (1.7f, -8f, false, true) })
            {
                GameObject stack;
                if (floorStack)
                {
                    // The leaning pouch is rolled 68 degrees about z, and its base is offset by
                    // the cosine and sine of that tilt so it rests near the floor against the
                    // wall.
                    float tilt = 68f * Mathf.Deg2Rad;
                    Vector3 lean = new Vector3(x - PoolsLoopVolume * Mathf.Cos(tilt) - RugThick, PoolsLoopVolume * Mathf.Sin(tilt) + 0.004f, z);
                    stack = Group(closet, "Ration", lean, 0f, layer);
                    stack.transform.localRotation = Quaternion.Euler(0f, 0f, 68f);
                }
                else
                {
                    // Flat pouches sit 0.17 to 0.25 in from the wall line at their heading, then
                    // get up to ±2 and ±3 degrees of roll so the row looks uneven.
                    stack = Group(closet, "Ration", new Vector3(x - 0.17f - Range(0f, 0.08f), CordRadius, z),
                        heading, layer);
                    stack.transform.localRotation *= Quaternion.Euler(Range(-2f, 2f), 0f, Range(-3f, 3f));
                }
                // Placed at the stack origin, the pouch's transform is the stack's, so the tear
                // pieces below use pouch-local coordinates.
                Pouch(stack, Vector3.zero, Vector3.one, layer);
                // A thin crease strip on the top face, 0.03 to 0.07 behind centre, turned up to 12
                // degrees.
                GameObject fold = Block(stack, "Fold", new Vector3(0f, 0.0076f, Range(-0.070f, -0.030f)),
                    new Vector3(0.1316f, 0.001f, 0.004f), rationInner, layer, false);
                fold.transform.localRotation = Quaternion.Euler(0f, Range(-12f, 12f), 0f);
                NoShadow(fold);
                if (torn)
                {
                    // 0.13 is half the pouch length, so the tear sits on the pouch's +z end.
                    float tearAt = 0.13f;
                    // A foil slab 0.008 deep centred 0.003 inside the end, filling the opening
                    // from 0.126 to 0.134.
                    NoShadow(Block(stack, "Inside", new Vector3(0f, 0f, tearAt - 0.003f), new Vector3(0.132f, 0.0098f, 0.008f), rationFoil, layer, false));
                    // Six ragged tabs share the 0.14 width, each slot 0.14/6 ≈ 0.0233 wide.
                    const int pucks = 6;
                    const float puckWide = 0.14f / pucks;
                    for (int i = 0; i < pucks; i++)
                    {
                        // Slot centres run from -0.070 + 0.5 × 0.0233 ≈ -0.058 for i = 0 to ≈
                        // +0.058 for i = 5.
                        float px = -0.070f + (i + 0.5f) * 0.14f / pucks;
                        float puckDeep = Range(0.004f, 0.016f);
                        // Each tab starts at the tear line and sticks out by its own random depth
                        // of 0.004 to 0.016, and even and odd tabs alternate between pouch colour
                        // and foil.
                        GameObject puck = Block(stack, "Ragged",
                            new Vector3(px, Range(-0.0020f, 0.0030f), tearAt + puckDeep / 2f),
                            new Vector3(puckWide * Range(0.7f, 1f), 0.0015f, puckDeep), i % 2 == 0 ? rationPouch : rationFoil, layer, false);
                        puck.transform.localRotation = Quaternion.Euler(Range(-15f, 15f), Range(-20f, 20f), 0f);
                        NoShadow(puck);
                    }
                    // The torn-off strip is parented to the closet, not the stack, and placed
                    // beside the stack so it does not inherit a leaning pouch's tilt.
                    GameObject curled = Group(closet, "TornStrip",
                        stack.transform.localPosition + new Vector3(-Range(BubblesVolume, 0.22f), 0f, Range(-0.12f, BubblesVolume)),
                        Range(0f, DoorSpeed), layer);
                    // Forces the strip to floor height, because leaning stacks sit higher than
                    // flat ones.
                    curled.transform.localPosition = new Vector3(curled.transform.localPosition.x, 0.002f, curled.transform.localPosition.z);
                    NoShadow(Block(curled, "Strip", Vector3.zero, new Vector3(0.14f, 0.003f, 0.030f), rationPouch, layer, false));
                    // The strip's half width is 0.07 and the curl's is 0.014, so placing it at
                    // 0.082 butts it against the strip's end before it is lifted 35 degrees.
                    GameObject curl = Block(curled, "Curl", new Vector3(0.082f, 0.008f, 0f),
                        new Vector3(0.028f, 0.003f, 0.030f), rationPouch, layer, false);
                    curl.transform.localRotation = Quaternion.Euler(0f, 0f, 35f);
                    NoShadow(curl);
                }
            }
            // Two flat inner bags, each with a label strip and an opened end, sit 0.28 to 0.36 in
            // from the wall line.
            foreach ((float z, float heading) in new[] { (EndDoorWidth, CellSize), (1.58f, -55f) })
            {
                GameObject bag = Group(closet, "InnerBag", new Vector3(x - Range(0.28f, 0.36f), SeamWidth, z), heading, layer);
                NoShadow(Block(bag, "Bag", Vector3.zero, new Vector3(0.11f, 0.008f, 0.17f), rationInner, layer, false));
                NoShadow(Block(bag, "Label", new Vector3(0f, 0.0045f, -0.010f), new Vector3(PoolsLoopVolume, 0.001f, 0.05f), rationSpoon, layer, false));
                NoShadow(Block(bag, "Inside", new Vector3(0f, 0.002f, 0.083f), new Vector3(0.1f, 0.004f, PipingRadius), rationFoil, layer, false));
            }
            // One heater sleeve with a band across it, placed at a fixed depth of 1.28 along the
            // wall.
            GameObject heater = Group(closet, "Heater",
                new Vector3(x - SitInFrontOfBack, 0.004f, 1.28f), LiningSpacing, layer);
            NoShadow(Block(heater, "Sleeve", Vector3.zero, new Vector3(PoolsLoopVolume, PipingRadius, FloodDepth),
                rationHeater, layer, false));
            NoShadow(Block(heater, "Band", new Vector3(0f, 0.0035f, 0.06f), new Vector3(0.071f, 0.001f, 0.02f),
                rationSpoon, layer, false));
            // The spoon is a handle rail along its local z axis ending in a flattened sphere bowl.
            GameObject spoon = Group(closet, "Spoon", new Vector3(x - 0.32f, 0.004f, 0.68f), 65f, layer);
            Rail(spoon, new Vector3(0f, 0f, -0.08f), new Vector3(0f, 0f, LabelHalfHeight), rationSpoon, layer, 0.004f);
            NoShadow(Round(spoon, "Bowl", new Vector3(0f, 0f, PoolsLoopVolume), new Vector3(0.036f, CordRadius, 0.052f),
                PrimitiveType.Sphere, rationSpoon, layer));
        }
        /// <summary>
        /// Adds a child of g that draws the shared pouch mesh with the printed material; pouchMesh
        /// and rationPrinted must already exist, which ClosetRations ensures.
        /// </summary>
        private void Pouch(GameObject g, Vector3 at, Vector3 scale, int layer)
        {
            GameObject p = new GameObject("Pouch") { layer = layer };
            p.transform.SetParent(g.transform, false);
            p.transform.localPosition = at;
            p.transform.localScale = scale;
            p.AddComponent<MeshFilter>().sharedMesh = pouchMesh;
            p.AddComponent<MeshRenderer>().sharedMaterial = rationPrinted;
            NoShadow(p);
        }
        /// <summary>
        /// Builds a w × t × l box centred on the origin, with the label texture on top, the
        /// texture's back on the bottom, and a single texel on each side.
        /// </summary>
        private static Mesh PouchMesh(float w, float t, float l)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Each triangle gets its own three vertices, so no vertex is shared and
            // RecalculateNormals gives flat faces with hard edges.
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 facing)
            {
                // If the cross product of the two edges points away from facing, b and c (and
                // their UVs) are swapped, so every face is wound outward whatever order the caller
                // passes.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0f)
                {
                    Vector3 v = b; b = c; c = v;
                    Vector2 u = ub; ub = uc; uc = u;
                }
                // New indices continue from the current vertex count; six quads make 12 triangles
                // and 36 vertices in total.
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uvs.Add(ua); uvs.Add(ub); uvs.Add(uc);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            // Splits a quad a-b-c-d along the a-c diagonal into two triangles that share one
            // facing.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 facing)
            {
                Tri(a, b, c, ua, ub, uc, facing);
                Tri(a, c, d, ua, uc, ud, facing);
            }
            float hw = w / 2f, ht = t / 2f, hl = l / 2f;
            // The top face maps the whole texture, u across the width and v along the length.
            Quad(new Vector3(-hw, ht, -hl), new Vector3(hw, ht, -hl), new Vector3(hw, ht, hl), new Vector3(-hw, ht, hl),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), Vector3.up);
            // The bottom mirrors u so the print reads the right way when seen from below, and uses
            // only v from 0.02 up to SitInFrontOfBack.
            Quad(new Vector3(-hw, -ht, -hl), new Vector3(hw, -ht, -hl), new Vector3(hw, -ht, hl), new Vector3(-hw, -ht, hl),
                new Vector2(1f, 0.02f), new Vector2(0f, 0.02f), new Vector2(0f, SitInFrontOfBack), new Vector2(1f, SitInFrontOfBack), Vector3.down);
            // All four edge faces sample one point at (0.5, 0.02), which lies in the striped seal
            // band at the bottom of the texture.
            Vector2 edge = new Vector2(0.5f, 0.02f);
            Quad(new Vector3(-hw, -ht, hl), new Vector3(hw, -ht, hl), new Vector3(hw, ht, hl), new Vector3(-hw, ht, hl), edge, edge, edge, edge, Vector3.forward);
            Quad(new Vector3(-hw, -ht, -hl), new Vector3(hw, -ht, -hl), new Vector3(hw, ht, -hl), new Vector3(-hw, ht, -hl), edge, edge, edge, edge, Vector3.back);
            Quad(new Vector3(hw, -ht, -hl), new Vector3(hw, -ht, hl), new Vector3(hw, ht, hl), new Vector3(hw, ht, -hl), edge, edge, edge, edge, Vector3.right);
            Quad(new Vector3(-hw, -ht, -hl), new Vector3(-hw, -ht, hl), new Vector3(-hw, ht, hl), new Vector3(-hw, ht, -hl), edge, edge, edge, edge, Vector3.left);
            // HideAndDontSave keeps the generated mesh out of the hierarchy and out of scene
            // unloads, so the cached field stays valid.
            Mesh m = new Mesh { name = "BagClosetPouch", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(vertices);
            m.SetUVs(0, uvs);
            m.SetTriangles(triangles, 0);
            // Normals must be recalculated after the triangles are set; bounds are refreshed for
            // culling.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// Paints a 128 × 256 pouch label: fabric noise, fibre streaks, crimped seal bands at both
        /// ends, two notch marks, block-letter text, a rule, and dashed lines that read as small
        /// print.
        /// </summary>
        private static Texture2D MakeRationTexture()
        {
            // The fixed seed gives the same texture each time; text printing also draws from this
            // generator, so changing the text changes the dashes that follow.
            System.Random rng = new System.Random(919);
            Color[] px = new Color[128 * 256];
            Color fabric = new Color(0.40f, 0.33f, 0.22f);
            // Each pixel is the base colour scaled by EndDoorWidth plus up to 0.08 of random
            // brightness.
            for (int i = 0; i < px.Length; i++)
                px[i] = fabric * (EndDoorWidth + (float)rng.NextDouble() * 0.08f);
            // 26 straight fibres, each 20 to 90 px long at a random angle between 0 and π.
            for (int tread = 0; tread < 26; tread++)
            {
                float sx = (float)rng.NextDouble() * 128f;
                float sy = (float)rng.NextDouble() * 256f;
                float ang = (float)rng.NextDouble() * Mathf.PI;
                float len = 20f + (float)rng.NextDouble() * 70f;
                float tint = 0.84f + (float)rng.NextDouble() * 0.06f;
                // Steps of half a pixel can land on the same pixel twice, which darkens it twice.
                for (float u = 0f; u < len; u += 0.5f)
                {
                    int tx = (int)(sx + Mathf.Cos(ang) * u);
                    int ty = (int)(sy + Mathf.Sin(ang) * u);
                    if (tx >= 0 && ty >= 0 && tx < 128 && ty < 256)
                    {
                        px[ty * 128 + tx] *= tint;
                        // The pixel to the right is brightened by 10%; at column 127 the clamp
                        // makes that the same pixel, which is darkened and then brightened.
                        int edge = Mathf.Clamp(tx + 1, 0, 127);
                        px[ty * 128 + edge] *= 1.10f;
                    }
                }
            }
            // Rows below 18 and from 238 up form the seal bands at the bottom and top of the
            // texture.
            for (int y = 0; y < 256; y++)
            {
                if (y < 18 || y >= 238)
                {
                    // Integer division pairs the rows: rows 0–1 are scaled by 0.82, rows 2–3 by
                    // 1.05, and so on, which gives crimp stripes two pixels wide.
                    float tint = (y / 2) % 2 == 0 ? 0.82f : 1.05f;
                    for (int x = 0; x < 128; x++) px[y * 128 + x] *= tint;
                }
            }
            // Columns 3 and 124, rows 232 to 237, just below the top band, get a coloured mark on
            // each side.
            foreach (int dx in new[] { 3, 124 })
                for (int y = 232; y < 238; y++) px[y * 128 + dx] = new Color(BubblesVolume, 0.1f, PoolsLoopVolume);
            Color ink = new Color(0.10f, CushionThick, PoolsLoopVolume);
            // Draws text in 3 × 5 glyphs from PouchGlyphs, each dot scale × scale pixels, centred
            // across the 128 px width with top as its highest row.
            void Print(string text, int top, int scale)
            {
                // Each character advances four columns (three of glyph, one gap) times scale, and
                // the last gap is dropped: "MENU 14" at scale 3 is 7 × 12 − 3 = 81 px wide, so
                // left = 23.
                int width = text.Length * 4 * scale - scale;
                int left = (128 - width) / 2;
                for (int ch = 0; ch < text.Length; ch++)
                {
                    // A character with no glyph, such as a space, draws nothing but still takes
                    // its four-column advance.
                    if (!PouchGlyphs.TryGetValue(text[ch], out string glyph)) continue;
                    for (int row = 0; row < 5; row++)
                        for (int col = 0; col < 3; col++)
                        {
                            // Each glyph string is 15 characters read row by row, three per row,
                            // with '1' for an inked dot.
                            if (glyph[row * 3 + col] != '1') continue;
                            for (int sy = 0; sy < scale; sy++)
                                for (int sx = 0; sx < scale; sx++)
                                {
                                    int tx = left + (ch * 4 + col) * scale + sx;
                                    // Rows are drawn downward in y from top; the bounds check
                                    // drops any dot that falls outside the texture.
                                    int ty = top - row * scale - sy;
                                    if (tx >= 0 && ty >= 0 && tx < 128 && ty < 256)
                                        px[ty * 128 + tx] = ink * (0.9f + (float)rng.NextDouble() * FloodDepth);
                                }
                        }
                }
            }
            // Positions are rows counted from the bottom of the texture, which the pouch top maps
            // from its -z end.
            Print("MEAL, READY", 200, 2);
            Print("TO-EAT", 186, 2);
            Print("MENU 14", 160, 3);
            // A solid rule across row 138, columns 22 to 105.
            for (int x = 22; x < 106; x++) px[138 * 128 + x] = ink;
            // Seven dashed lines of small print; here tx is used as a row index (128, 121, … 86)
            // and y runs along the columns.
            for (int k = 0; k < 7; k++)
            {
                int tx = 128 - k * 7;
                int y = 20;
                // Lines end somewhere in columns 88 to 108, and the last line stops at 68 so it
                // looks like a short final line.
                int end = 108 - (k == 6 ? 40 : rng.Next(0, 20));
                while (y < end)
                {
                    int segment = 3 + rng.Next(8);
                    // Dashes are 3 to 10 px long with 2 px gaps, and each pixel gets a 60% chance
                    // of ink on the row above for a rough double thickness.
                    for (int u = 0; u < segment && y + u < end; u++)
                    {
                        px[tx * 128 + y + u] = ink;
                        if (rng.NextDouble() < 0.6) px[(tx + 1) * 128 + y + u] = ink;
                    }
                    y += segment + 2;
                }
            }
            // Created with a mip chain; Apply(true) rebuilds the mip chain from the painted
            // pixels, and point filtering keeps the pixel letters sharp.
            Texture2D tex = new Texture2D(128, 256, TextureFormat.RGBA32, true);
            tex.name = "BagClosetRation";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }
        /// <summary>
        /// Once per visit to the lining, may play a single scream somewhere near the player.
        /// </summary>
        private void UpdateScream(PlayerControllerB player)
        {
            // Being dead, disabled or outside the lining clears both flags, so the scream can
            // happen again on the next entry.
            if (player == null || player.isPlayerDead || !Enabled || LiningAt(player.transform.position) < 0)
            {
                screamed = false;
                screamRoll = 0f;
                return;
            }
            // Time is not counted after a scream or when no clip is loaded.
            if (screamed || screamClip == null) return;
            // While this lining's tape in slot 2 is still playing, the timer is paused rather than
            // reset, so no scream interrupts it.
            if (tapes.TryGetValue(TapeKey(LiningAt(player.transform.position), 2), out Tape closetTape) &&
                closetTape.PlayingUntil > Time.time)
                return;
            // Accumulated seconds are spent one roll at a time: at 60 fps about 60 frames go by
            // between rolls, and each roll succeeds with probability ScreamChance.
            screamRoll += Time.deltaTime;
            // The loop covers a long frame that spans several whole seconds by making one roll for
            // each second.
            while (screamRoll >= 1f)
            {
                screamRoll -= 1f;
                if (UnityEngine.Random.value < ScreamChance)
                {
                    screamed = true;
                    Scream(player);
                    return;
                }
            }
        }
        /// <summary>
        /// Spawns a one-shot 3D sound at a random yaw, ScreamAway out from the player and
        /// StrandedAfter above them.
        /// </summary>
        private void Scream(PlayerControllerB player)
        {
            // The source is not parented to anything, so it stays where it spawned while the
            // player moves.
            float angle = UnityEngine.Random.Range(0f, DoorSpeed);
            Vector3 at = player.transform.position +
                Quaternion.Euler(0f, angle, 0f) * Vector3.forward * ScreamAway + Vector3.up * StrandedAfter;
            // Linear rolloff makes the sound full volume within 10 units, fading to silent at 60,
            // with no pitch shift from motion.
            GameObject source = new GameObject("BagLiningScream") { transform = { position = at } };
            AudioSource voice = source.AddComponent<AudioSource>();
            voice.clip = screamClip;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 10f;
            voice.maxDistance = 60f;
            voice.dopplerLevel = 0f;
            voice.volume = 1f;
            if (sfxMixer != null) voice.outputAudioMixerGroup = sfxMixer;
            voice.Play();
            // The object is destroyed after the clip's length plus a small margin, so each scream
            // cleans itself up.
            UnityEngine.Object.Destroy(source, screamClip.length + FloodDepth);
        }
        /// <summary>
        /// Shows each of the three area titles the first time the player is inside that area during
        /// an attached visit.
        /// </summary>
        private void UpdateLiningTitle(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead || !Enabled || visit == null || !attached) return;
            string title = null;
            // At most one title starts per call, in the order lining, pools, home; if the player
            // is in two at once, the second shows on a later call.
            if (!liningTitleShown && LiningAt(player.transform.position) >= 0)
            {
                liningTitleShown = true;
                title = LiningTitle;
            }
            else if (!poolsTitleShown && PoolsAt(player.transform.position) >= 0)
            {
                poolsTitleShown = true;
                title = PoolsTitle;
            }
            else if (!homeTitleShown && HomeAt(player.transform.position) >= 0)
            {
                homeTitleShown = true;
                title = HomeTitle;
            }
            if (title != null)
            {
                Plugin.Log.LogInfo("Arrived somewhere new: " + title + ".");
                // The font is copied from the player's cursor tip so the title matches the game's
                // HUD text; without one, TextMeshPro's default is used.
                StartCoroutine(ShowTitle(title,
                    player.cursorTip != null ? player.cursorTip.font : null));
            }
        }
        /// <summary>
        /// Coroutine that fades the title in, waits for its holder to reach the bag's root, fades
        /// it, hides it, and may show it once more before removing it.
        /// </summary>
        private IEnumerator ShowTitle(string title, TMPro.TMP_FontAsset font, bool upper = true)
        {
            yield return new WaitForSeconds(0.3f);
            if (visit == null || gameObject == null) yield break;
            Transform root = transform;
            // The holder is stored in titleCard so DestroyLiningTitle can remove it; an upper
            // title starts 30 units below the root along root.up, otherwise it starts at the root
            // flipped 180 degrees.
            GameObject head = titleCard = new GameObject("BagLine") { transform = { position = root.position + root.up * (upper ? -30f : 0f) } };
            head.transform.rotation = root.rotation * (upper ? Quaternion.identity : Quaternion.Euler(0f, 180f, 180f));
            // The text's world position is fixed 2.6 up and 3 back in root space, then parented
            // under the holder, so it moves with the holder from here on.
            GameObject textObject = new GameObject("Title") { transform = { parent = head.transform, position = root.TransformPoint(new Vector3(0f, 2.6f, -3f)) } };
            textObject.transform.rotation = root.rotation;
            // Layer 5 is Unity's default UI layer.
            textObject.layer = 5;
            TMPro.TextMeshPro tmp = textObject.AddComponent<TMPro.TextMeshPro>();
            tmp.font = font;
            tmp.enableWordWrapping = true;
            tmp.rectTransform.sizeDelta = new Vector2(60f, 10f);
            tmp.fontSize = 12f;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.color = new Color(0.9f, 0.9f, 0.9f, 0f);
            tmp.text = upper ? title.ToUpper() : title;
            tmp.ForceMeshUpdate();
            // A title that wraps to more than two lines in the 60 × 10 box is shrunk to size 7 and
            // skips the 1.65 s pause.
            bool wide = tmp.GetTextInfo(tmp.text).lineCount > 2;
            if (!wide) yield return new WaitForSeconds(1.65f);
            tmp.fontSize = wide ? 7f : 12f;
            // Each frame moves alpha a share of Time.deltaTime × 2 toward the target, so after 1.2
            // s it is roughly 90% of the way there, not fully there.
            for (float t = 0f; t < 1.2f; t += Time.deltaTime)
            {
                if (visit == null || gameObject == null || head == null) yield break;
                // Any reading of titleDimmed caps the fade-in at 0.4 alpha.
                tmp.color = Color.Lerp(tmp.color, new Color(0.9f, 0.9f, 0.9f, titleDimmed ? 0.4f : 1f), Time.deltaTime * 2f);
                yield return null;
            }
            // Waits until something else moves the holder exactly onto the root's position; this
            // coroutine never moves it, and it quits if the visit or holder goes away.
            yield return new WaitUntil(() => visit == null || gameObject == null || head == null || head.transform.position == root.position);
            if (visit == null || gameObject == null || head == null) yield break;
            Transform liningFloor = root.Find("LiningFloor");
            // Once there, the holder is reparented to the root's LiningFloor child, if there is
            // one, so it follows that floor.
            if (liningFloor != null) head.transform.parent = liningFloor;
            for (float t = 0f; t < 1.2f; t += Time.deltaTime)
            {
                if (visit == null || gameObject == null || head == null) yield break;
                // Fades toward zero, or toward 0.9 when dimmed, then hides the text.
                tmp.color = new Color(0.9f, 0.9f, 0.9f, Mathf.Lerp(tmp.color.a, titleDimmed ? 0.9f : 0f, Time.deltaTime * 2f));
                yield return null;
            }
            ((tmp != null) ? tmp.gameObject : null)?.SetActive(false);
            // If the local player is in the ship room, the coroutine stops here and the hidden
            // holder stays until DestroyLiningTitle runs.
            if (GameNetworkManager.Instance.localPlayerController != null && GameNetworkManager.Instance.localPlayerController.isInHangarShipRoom)
                yield break;
            yield return new WaitForSeconds(3.6f);
            if (visit == null || gameObject == null || head == null) yield break;
            (tmp != null ? tmp.gameObject : null)?.SetActive(true);
            for (float t = 0f; t < 1.2f; t += Time.deltaTime)
            {
                if (visit == null || gameObject == null || head == null) yield break;
                tmp.color = new Color(0.9f, 0.9f, 0.9f, Mathf.Lerp(tmp.color.a, 0f, Time.deltaTime * 2f));
                yield return null;
            }
            // The holder is destroyed, and titleCard is cleared only if it still points at this
            // holder, since a newer title may have replaced it.
            if (head != null) UnityEngine.Object.Destroy(head);
            if (titleCard == head) titleCard = null;
        }
        /// <summary>
        /// Removes any title or home-message card and clears both fields, so a stopped coroutine
        /// leaves nothing behind.
        /// </summary>
        private void DestroyLiningTitle()
        {
            if (titleCard != null) Destroy(titleCard);
            titleCard = null;
            if (homeMessageCard != null) Destroy(homeMessageCard);
            homeMessageCard = null;
        }
        /// <summary>
        /// Loot spawns only on the server instance with the bag enabled; clients get the networked
        /// objects from Spawn.
        /// </summary>
        private bool HostSpawnsLoot => network != null && network.IsServer && Enabled;
        /// <summary>
        /// Keeps one kitchen knife per home cell, placed at a fixed local point, and spawns a new
        /// one only when the stored one is missing or destroyed.
        /// </summary>
        private void HostHomeKnife(int cell, GameObject root)
        {
            // A destroyed knife compares equal to null in Unity, so the cell gets a new knife.
            if (!HostSpawnsLoot || NoLore || (homeKnives.TryGetValue(cell, out GrabbableObject existing) && existing != null)) return;
            List<Item> found = Items(item => item.itemName == "Kitchen knife");
            if (found.Count == 0) { Plugin.Log.LogWarning("No kitchen knife in the game's item list to put in the fabric home."); return; }
            Item item = found[0];
            // Only scrap with a positive maxValue gets a value: a random roll scaled by the round
            // multiplier, at least 1; anything else is 0 and gets no value sync.
            int value = item.isScrap && item.maxValue > 0 ? Mathf.Max(1, Mathf.RoundToInt(UnityEngine.Random.Range(item.minValue, item.maxValue) * ScrapMultiplier())) : 0;
            // Cleared first so a failed spawn cannot record the object from an earlier call.
            lootSpawned = null;
            // Exact placement skips the floor raycast; the knife is recorded only if lootSpawned
            // was set, which happens only after a successful network spawn.
            if (SpawnLoot(item, root.transform.TransformPoint(new Vector3(-0.55f, 0.9f, 8.6f)), value, true) && lootSpawned != null)
                homeKnives[cell] = lootSpawned;
        }
        /// <summary>
        /// Rolls at most once per cell per day for one non-scrap prop on a random lining tile.
        /// </summary>
        private void HostLiningLoot(int cell, GameObject root)
        {
            if (!HostSpawnsLoot || NoLore || (liningLootDay.TryGetValue(cell, out int day) && day == Today)) return;
            // The day is recorded before the chance roll, so a failed roll is not retried until
            // Today changes.
            liningLootDay[cell] = Today;
            if (UnityEngine.Random.value >= LootChance) return;
            // Only non-scrap items whose names appear in PropNames are candidates.
            List<Item> found = Items(item => !item.isScrap && Array.IndexOf(PropNames, item.itemName) >= 0);
            if (found.Count == 0) return;
            for (int attempt = 0; attempt < FridgeCornerSegments; attempt++)
            {
                int a = UnityEngine.Random.Range(0, LiningTiles), b = UnityEngine.Random.Range(0, LiningTiles);
                // Tile (7, 0) is never used.
                if (a == 7 && b == 0) continue;
                Vector3 at = root.transform.TransformPoint(LiningTileCenter(a, b) + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f)));
                // Up to FridgeCornerSegments tiles are tried, each with ±1.2 of jitter, and the
                // first spawn that reports true ends the search.
                if (SpawnLoot(found[UnityEngine.Random.Range(0, found.Count)], at, 0)) return;
            }
        }
        /// <summary>
        /// Once per cell per day, gives each candidate spot its own LootChance roll for a low-value
        /// scrap item.
        /// </summary>
        private void HostPoolsLoot(int cell, GameObject root, List<Vector3> spots)
        {
            if (!HostSpawnsLoot || NoLore || (poolsLootDay.TryGetValue(cell, out int day) && day == Today)) return;
            poolsLootDay[cell] = Today;
            List<Item> scrap = null;
            foreach (Vector3 spot in spots)
            {
                if (UnityEngine.Random.value >= LootChance) continue;
                // The scrap list is built only when the first roll succeeds, and is limited to
                // networked scrap worth at most LowScrapMax that passes OrdinaryScrap.
                if (scrap == null) scrap = Items(item => item.isScrap && item.maxValue > 0 && item.maxValue <= LowScrapMax && OrdinaryScrap(item));
                if (scrap.Count == 0) return;
                Item item = scrap[UnityEngine.Random.Range(0, scrap.Count)];
                // Example: a roll of 30 with the 0.4 fallback multiplier gives 12; any result
                // below 1 becomes 1.
                int value = Mathf.Max(1, Mathf.RoundToInt(UnityEngine.Random.Range(item.minValue, item.maxValue) * ScrapMultiplier()));
                SpawnLoot(item, root.transform.TransformPoint(spot), value);
            }
        }
        /// <summary>
        /// Returns the game's registered items that pass want and whose spawn prefab has a
        /// NetworkObject, or an empty list before StartOfRound exists.
        /// </summary>
        private static List<Item> Items(Predicate<Item> want)
        {
            List<Item> found = new List<Item>();
            List<Item> store = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (store == null) return found;
            foreach (Item item in store)
            {
                // The NetworkObject check matters because SpawnLoot calls Spawn on that component.
                if (item == null || item.spawnPrefab == null || item.spawnPrefab.GetComponent<NetworkObject>() == null || !want(item)) continue;
                found.Add(item);
            }
            return found;
        }
        /// <summary>
        /// Rejects the beer item and any name containing one of these words in any case, so a name
        /// like "Car key" is excluded; a null name counts as empty and passes.
        /// </summary>
        private static bool OrdinaryScrap(Item item)
        {
            if (item == BeerItem.Properties) return false;
            string name = item.itemName ?? "";
            foreach (string word in new[] { "Gift", "Hive", "Body", "Apparatus", "Note", "Beer", "Key" })
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }
        /// <summary>
        /// Falls back to 0.4 when there is no RoundManager or its multiplier is not positive.
        /// </summary>
        private static float ScrapMultiplier() => RoundManager.Instance != null && RoundManager.Instance.scrapValueMultiplier > 0f ? RoundManager.Instance.scrapValueMultiplier : 0.4f;
        /// <summary>
        /// Places one networked copy of item at or below at, with an optional scrap value; returns
        /// false only when the non-exact floor checks fail.
        /// </summary>
        private bool SpawnLoot(Item item, Vector3 at, int value, bool exact = false)
        {
            // Pushes transform changes into physics first, so newly built room colliders are hit
            // by the raycast.
            Physics.SyncTransforms();
            const float reach = 1.2f;
            Vector3 from = at + Vector3.up * reach;
            Vector3 spot;
            if (exact)
            {
                spot = at;
            }
            else
            {
                // Casts from 1.2 above the point down 3 units against the room layer only, so it
                // finds a floor up to 1.8 below at.
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 3f, 1 << RoomLayer, QueryTriggerInteraction.Ignore))
                    return false;
                // A start point inside room geometry means the point is under a ceiling or inside
                // a wall, so the spot is refused.
                if (Physics.CheckSphere(from, FloodDepth, 1 << RoomLayer, QueryTriggerInteraction.Ignore)) return false;
                spot = hit.point;
            }
            // The item's own vertical offset lifts it so it rests on the floor rather than sinking
            // into it.
            Vector3 position = spot + Vector3.up * item.verticalOffset;
            GameObject created = null;
            try
            {
                created = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, DoorSpeed), 0f));
                GrabbableObject grabbable = created.GetComponent<GrabbableObject>();
                if (grabbable != null)
                {
                    // Setting the fall state as already landed at this position keeps the item
                    // from dropping or sliding when it first updates.
                    grabbable.startFallingPosition = position;
                    grabbable.targetFloorPosition = position;
                    grabbable.fallTime = 1f;
                    grabbable.hasHitGround = true;
                    grabbable.reachedFloorTarget = true;
                    grabbable.isInFactory = true;
                }
                NetworkObject net = created.GetComponent<NetworkObject>();
                // The object must be network-spawned before its reference can be sent in the
                // value-sync RPC.
                net.Spawn();
                lootSpawned = grabbable;
                // Values are pushed to clients only for grabbables with a positive value.
                if (grabbable != null && value > 0 && RoundManager.Instance != null)
                    RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new int[] { value });
                Plugin.Log.LogInfo("Left a " + item.itemName + (value > 0 ? string.Format(" (worth {0})", value) : "") + " lying in the bag's hidden places.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't leave a " + item.itemName + " lying about: " + e.Message);
                if (created != null) UnityEngine.Object.Destroy(created);
                // On an exception the partial object is destroyed and true is still returned, so
                // HostLiningLoot stops trying other tiles.
                return true;
            }
        }
        // The game's sticky note found once and kept around, its picture swapped for one of
        // ours, so the bag's rooms use the vanilla note itself.
        internal static Mesh NoteMesh { get; private set; }
        internal static Material NoteMaterial { get; private set; }
        internal static GameObject NoteSource { get; private set; }
        /// <summary>
        /// Returns true once a mesh, material and source object are cached; otherwise tries to
        /// build them from the game's note.
        /// </summary>
        internal static bool EnsureNote(bool retry = false)
        {
            if (NoteMaterial != null && NoteMesh != null && NoteSource != null) return true;
            // After a failure, later calls return false at once unless retry is set.
            if (noteFailed && !retry) return false;
            // Marked failed up front, so every early return below leaves it failed; only full
            // success clears it.
            noteFailed = true;
            GameObject source = FindVanillaNote();
            MeshRenderer renderer = source != null ? source.GetComponent<MeshRenderer>() : null;
            MeshFilter meshFilter = source != null ? source.GetComponent<MeshFilter>() : null;
            if (renderer == null || meshFilter == null || meshFilter.sharedMesh == null || renderer.sharedMaterial == null)
            {
                Plugin.Log.LogDebug("Couldn't find the game's sticky note; no note in the pocket rooms.");
                return false;
            }
            Material vanillaMaterial = renderer.sharedMaterial;
            // Reads the HDRP base colour map if the material has one, otherwise its main texture.
            Texture vanillaImage = vanillaMaterial.HasProperty("_BaseColorMap") ? vanillaMaterial.GetTexture("_BaseColorMap") : vanillaMaterial.mainTexture;
            Texture2D notePicture = LoadEmbeddedImage(NoteResource);
            if (vanillaImage == null || notePicture == null) return false;
            Texture2D noteImage = RewriteNote(vanillaImage, notePicture);
            // The embedded picture is freed once RewriteNote has made the combined image.
            UnityEngine.Object.Destroy(notePicture);
            // The copied material keeps the vanilla shader and settings, and only its texture is
            // swapped.
            Material material = new Material(vanillaMaterial);
            material.name = "BagRoomStickyNote";
            material.hideFlags = HideFlags.HideAndDontSave;
            // The new image is set on whichever of the two texture properties the shader has.
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", noteImage);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", noteImage);
            NoteMesh = meshFilter.sharedMesh;
            NoteMaterial = material;
            NoteSource = source;
            noteFailed = false;
            return true;
        }
    }
}
