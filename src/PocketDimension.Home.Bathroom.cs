/*
 * Generates the home scene's textures in code and builds its bathroom from primitive shapes.
 * MakeOutsideTexture paints a landscape in layers, with a variant number choosing which extra
 * features appear. The tile, mirror and towel textures all go through NewPattern, which turns a
 * per-pixel colour function into a repeating, mipmapped texture. EnsureBathroomMaterials turns
 * those textures into the shared bath* materials on first use. BathroomTiles and Bathtub both call
 * it before they place blocks and cylinders that use those materials.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // --- outside-world textures ----------------------------------------

    private static Texture2D MakeOutsideTexture(int variant)
    {
        const int W = 256, H = 160;
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
        tex.name = $"BagHomeOutside{variant}";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;

        var px = new Color[W * H];
        // The seed depends only on the variant, so a given variant always gives the same picture.
        // Every Range call advances this stream, so adding, removing or reordering a draw changes
        // every later value.
        var rng = new System.Random(55 + variant * 101);
        bool blocks = variant == 1, shoji = variant == 2, stage = variant == 3,
             engawa = variant == 4, chash = variant == 5;

        // A ternary only evaluates the branch it takes, so variant 1 skips these two draws and the
        // rest of its random sequence is shifted.
        float farBase = blocks ? 0.44f : Range(0.42f, 0.5f), farAmp = blocks ? 0.008f : Range(0.03f, 0.07f);
        float farF = Range(0.8f, 1.8f), farP = Range(0f, 6.28f);
        float nearBase = blocks || engawa ? Range(0.3f, 0.36f) : Range(0.24f, 0.32f);
        float nearAmp = blocks || engawa ? 0.01f : Range(0.04f, 0.09f);
        float nearF = Range(0.5f, 1.1f), nearP = Range(0f, 6.28f);
        Vector2 sun = new(Range(0.12f, 0.88f), Range(0.72f, 0.9f));

        var moons = new List<(float u, float y, float r)>();
        // Makes 2 to 5 pairs, so 4 to 10 discs in all; each pair's second disc is a smaller one
        // offset to the right and slightly lower.
        for (int i = 0, n = 2 + rng.Next(4); i < n; i++)
        {
            float u = Range(0f, 1f), y = Range(0.74f, 0.94f), r = Range(0.05f, 0.09f);
            moons.Add((u, y, r));
            moons.Add((u + Range(0.04f, 0.08f), y - Range(0f, 0.03f), r * Range(0.6f, 0.9f)));
        }
        var trees = new List<(float u, float r)>();
        // Variant 1 spaces 40 trees evenly from u=0 to u=1 (i/39) with small jitter; other
        // variants place 4 to 11 trees at random.
        for (int i = 0, n = blocks ? 40 : 4 + rng.Next(8); i < n; i++)
            trees.Add((blocks ? i / 39f + Range(-0.01f, 0.01f) : Range(0f, 1f), blocks ? Range(0.025f, 0.04f) : Range(0.016f, 0.04f)));

        var slats = new List<Vector2>();
        if (blocks || engawa)
            for (int i = 0; i < 160; i++)
                slats.Add(new Vector2(Range(0f, 1f), Range(0f, nearBase - 0.02f)));
        float wallR = Range(0.3f, 0.7f), wallA = Range(0.18f, 0.28f);
        // Picks either the left or the right edge for the variant-3 tree trunk.
        float kumo = rng.Next(2) == 0 ? Range(0.04f, 0.14f) : Range(0.86f, 0.96f);
        Color[] flip = { new(1f, 0.95f, 0.5f), new(1f, 0.98f, 0.98f), new(0.95f, 0.6f, 0.75f) };
        // Shifts the top sky colour's red and blue in opposite directions by up to 0.04.
        float roof = Range(-0.04f, 0.04f);

        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // u and v run 0 to 1 inclusive. Unity's SetPixels puts row 0 at the bottom, so v=0
                // is the bottom edge.
                float u = x / (float)(W - 1), v = y / (float)(H - 1);
                float trunk = Far(u), naka = Near(u);
                float above = Mathf.Clamp01((v - 0.4f) / 0.6f);
                Color c = Color.Lerp(new(0.86f, 0.94f, 1f), new(0.42f + roof, 0.66f, 0.96f - roof),
                                     Mathf.Pow(above, 0.7f));
                // Scaling u by 1.6, the 256/160 aspect ratio, makes the glow round on the final
                // image instead of stretched.
                float dd = Vector2.Distance(new Vector2(u * 1.6f, v), new Vector2(sun.x * 1.6f, sun.y));
                // Weight is 0.9 at the sun's centre and falls linearly to 0 at distance 0.18; for
                // example, dd=0.09 gives 0.5*0.9=0.45.
                c = Color.Lerp(c, new Color(1f, 0.99f, 0.9f), Mathf.Clamp01(1f - dd / 0.18f) * 0.9f);

                foreach (var (mu, my, mr) in moons)
                {
                    float md = Vector2.Distance(new Vector2(u * 1.6f, v * 1.2f), new Vector2(mu * 1.6f, my * 1.2f));
                    // (mr-md)/mr*2 reaches 1 by half the radius and 0 at the rim, which gives each
                    // disc a solid core and a soft edge.
                    c = Color.Lerp(c, Color.white,
                                   Mathf.Clamp01((mr - md) / mr * 2f) * 0.85f);
                }

                if (chash)
                {
                    float peak = Peaks(u);
                    // A band 0.035 high just under the peak line gets a light cap colour; below it
                    // a gradient runs up from the far ridge.
                    if (v < peak)
                        c = v > peak - 0.035f ? new Color(0.95f, 0.97f, 1f)
                                              : Color.Lerp(new Color(0.5f, 0.6f, 0.72f),
                                                           new Color(0.62f, 0.7f, 0.8f),
                                                           Mathf.Clamp01((v - trunk) / (peak - trunk)));
                }

                if (v < trunk)
                    c = Color.Lerp(new Color(0.38f, 0.66f, 0.3f), new Color(0.5f, 0.76f, 0.38f),
                                   Mathf.Clamp01((v - naka) / Mathf.Max(0.01f, trunk - naka)));

                foreach (var (tu, tr) in trees)
                {
                    // The disc centre sits 0.8 of a radius above the far ridge, so most of the
                    // crown rises above the hill line. The v > naka test keeps trees out of the
                    // near ground.
                    float top = Far(tu) + tr * 0.8f;
                    if (Vector2.Distance(new Vector2(u * 1.6f, v), new Vector2(tu * 1.6f, top)) < tr && v > naka)
                        c = Color.Lerp(new Color(0.15f, 0.38f, 0.14f), new Color(0.24f, 0.5f, 0.2f), (v - top + tr) / (2f * tr));
                }

                if (shoji)
                {
                    // Ellipse centred at wallR, with half-width wallA and half-height 0.04,
                    // sitting 0.035 above the near ridge.
                    float dx = (u - wallR) / wallA, dy = (v - (naka + 0.035f)) / 0.04f;
                    if (dx * dx + dy * dy < 1f && v > naka - 0.01f)
                        c = Color.Lerp(new Color(0.55f, 0.75f, 0.92f), new Color(0.75f, 0.88f, 0.98f),
                                       Mathf.Clamp01(0.5f + dy * 0.5f + 0.06f * Mathf.Sin(u * 180f)));
                }

                if (v < naka)
                {
                    // Near ground fully replaces anything painted earlier below naka.
                    c = Color.Lerp(new Color(0.24f, 0.55f, 0.16f), new Color(0.36f, 0.7f, 0.24f), v / naka);
                    for (int i = 0; i < slats.Count; i++)
                    {
                        var s = slats[i];
                        // Dot size grows from 0.004 at the bottom to about 0.0074 at the top of
                        // the band, and the width is 0.62 of the height. The first matching dot
                        // wins, and its colour cycles through flip by index.
                        float r = 0.004f + s.y * 0.01f;
                        if (Mathf.Abs(u - s.x) < r * 0.62f && Mathf.Abs(v - s.y) < r)
                        {
                            c = flip[i % 3];
                            break;
                        }
                    }
                }

                // white chippings between the stones
                if (engawa)
                {
                    // a is the position within each of 14 repeats across the width. Stones fill a
                    // < 0.28 with a triangular top that peaks at a=0.14, reaching v = 0.2 + 0.035.
                    float a = Mathf.Repeat(u * 14f, 1f);
                    bool stone = a < 0.28f && v < 0.2f + (a < 0.14f ? a : 0.28f - a) * 0.25f;
                    bool chip = (Mathf.Abs(v - 0.06f) < 0.012f || Mathf.Abs(v - 0.15f) < 0.012f) && v < 0.2f;
                    if (stone || chip)
                        c = Color.Lerp(new Color(0.86f, 0.86f, 0.82f), Color.white, Mathf.Clamp01(a * 3f));
                }

                if (stage)
                {
                    // a is the horizontal offset from the trunk, using the same aspect scaling.
                    // Half-width t is 0.035 from v=0.35 upward and widens to 0.056 at the bottom
                    // edge.
                    float a = (u - kumo) * 1.6f, t = 0.035f + (0.35f - Mathf.Min(v, 0.35f)) * 0.06f;
                    if (Mathf.Abs(a) < t && v < 0.75f)
                        c = Color.Lerp(new Color(0.3f, 0.2f, 0.12f), new Color(0.42f, 0.3f, 0.18f),
                                       Mathf.Repeat(a * 40f, 1f) * 0.5f);
                    // Four crown discs given as (offset from trunk, height, radius), measured in
                    // the same a,v space as the trunk.
                    foreach (var (ox, oy, lr) in new[] { (0f, 0.86f, 0.26f), (0.18f, 0.95f, 0.2f), (-0.16f, 0.92f, 0.2f), (0.05f, 0.72f, 0.16f) })
                        if (Vector2.Distance(new Vector2(a, v), new Vector2(ox, oy)) < lr)
                            c = Color.Lerp(new Color(0.12f, 0.34f, 0.12f), new Color(0.26f, 0.52f, 0.2f),
                                           Mathf.Clamp01((v - oy + lr) / (2f * lr) * 0.8f + 0.1f * Mathf.Sin(u * 90f + v * 70f)));
                }

                px[y * W + x] = c;
            }

        tex.SetPixels(px);
        // The texture was created with mipmaps, so Apply(true) rebuilds them from the new pixels.
        tex.Apply(true);
        return tex;

        // Since 6.28 is about 2π, farF is the number of waves across the full width, with a
        // smaller 3.3-wave ripple added on top.
        float Far(float u) => farBase + farAmp * Mathf.Sin(u * 6.28f * farF + farP)
                                       + farAmp * 0.35f * Mathf.Sin(u * 6.28f * 3.3f + farP * 2f);

        float Near(float u) => nearBase + nearAmp * Mathf.Sin(u * 6.28f * nearF + nearP)
                                        + 0.012f * Mathf.Sin(u * 6.28f * 4.1f + nearP);

        // Abs of the sines turns troughs into extra crests, giving sharp-topped ridges between
        // 0.58 and 0.75.
        float Peaks(float u) => 0.58f + 0.12f * Mathf.Abs(Mathf.Sin(u * 6.28f * 1.4f + farP))
                                      + 0.05f * Mathf.Abs(Mathf.Sin(u * 6.28f * 3.7f));

        float Range(float a, float to) => a + (float)rng.NextDouble() * (to - a);
    }

    private static Texture2D MakeTileTexture(bool floor)
    {
        // Both versions use tiles 64 pixels wide. Floor tiles are 64 high, giving 4x4 per texture;
        // wall tiles are 32 high, giving 8 rows.
        const int N = 256, tw = 64;
        int th = floor ? 64 : 32, grout = floor ? 3 : 2;

        var rng = new System.Random(floor ? 21 : 34);
        const int cols = 64;
        var shade = new float[cols];
        // A fixed seed gives 64 brightness values that are the same on every call.
        for (int i = 0; i < cols; i++) shade[i] = (float)rng.NextDouble();

        Color groutColour = floor ? new Color(0.58f, 0.6f, 0.6f)
                                  : new Color(0.8f, 0.8f, 0.79f);

        return NewPattern(floor ? "BagBathFloorTiles" : "BagBathWallTiles", N, N, (u, v) =>
        {
            int row = v / th;
            // wall courses are staggered by half a tile on every other row
            int along = floor ? u : (u + (row % 2 == 1 ? tw / 2 : 0)) % N;
            int col = along / tw, cu = along % tw, cv = v % th;

            // Grout is drawn only on each tile's low u and v edges. Tiled side by side, that still
            // puts grout between every pair of tiles and around the texture's repeat seam.
            if (cu < grout || cv < grout) return groutColour;

            // Multiplying by 7 and 3 spreads neighbouring tiles across the shade table so adjacent
            // tiles rarely share a value.
            int n = (row * 7 + col * 3) % shade.Length;

            // Floor tiles alternate two colours in a checkerboard by (row+col) parity; wall tiles
            // use a single colour.
            Color tile = floor ? ((row + col) % 2 == 0 ? new Color(0.93f, 0.93f, 0.9f) : new Color(0.7f, 0.77f, 0.82f))
                               : new Color(0.95f, 0.96f, 0.95f);

            // Distance in pixels to the nearest grout-free tile edge, divided by 4: 0 at the edge
            // and 1 from four pixels in.
            float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(cu - grout, tw - 1 - cu),
                                                 Mathf.Min(cv - grout, th - 1 - cv)) / 4f);
            float lift = floor ? 0f : Mathf.Clamp01((cv - grout) / (float)(th - grout)) * 0.04f;
            // Example: shade 0.5, edge 1 and lift 0 give (0.96+0.025)*1 = 0.985. Pixels at a tile
            // edge drop to 0.9 of that, and wall tiles gain up to 0.04 toward their top.
            float m = (0.96f + shade[n] * 0.05f) * (0.9f + 0.1f * edge) + lift;

            return new Color(tile.r * m, tile.g * m, tile.b * m, 1f);
        });
    }

    private void EnsureBathroomMaterials()
    {
        // All seven materials are created together, so one null check on bathFloor covers the set.
        if (bathFloor != null) return;
        var sh = fabric.shader;

        bathFloor = NewMaterial(sh, "BagBathFloor", MakeTileTexture(true), Color.white, 0.55f);
        bathWall = NewMaterial(sh, "BagBathWall", MakeTileTexture(false), Color.white, 0.8f);
        // The border reuses the wall tile pattern, and its blue colour is passed in as the tint.
        bathBorder = NewMaterial(sh, "BagBathBorder", MakeTileTexture(false), new Color(0.35f, 0.55f, 0.78f), 0.8f);
        bathMirror = NewMaterial(sh, "BagBathMirror", MakeMirrorTexture(), Color.white, 0.9f);
        bathTowel = NewMaterial(sh, "BagBathTowel", MakeTowelTexture(), Color.white, 0.02f);
        bathChrome = NewMaterial(sh, "BagBathChrome", null, new Color(0.82f, 0.84f, 0.86f), 0.92f);
        // Not every shader has _Metallic, so it is set only when present.
        if (bathChrome.HasProperty("_Metallic")) bathChrome.SetFloat("_Metallic", 0.55f);
        bathGrout = NewMaterial(sh, "BagBathGrout", null, new Color(0.8f, 0.8f, 0.78f), 0.3f);
    }

    /// <summary>
    /// Calls pixel(x, y) once per pixel, row by row from the bottom. The result repeats, so these
    /// patterns can tile across large surfaces.
    /// </summary>
    private static Texture2D NewPattern(string name, int w, int h, Func<int, int, Color> pixel)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.name = name;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        tex.hideFlags = HideFlags.HideAndDontSave;

        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = pixel(x, y);
        tex.SetPixels(px);
        tex.Apply(true);
        return tex;
    }

    // ----- bathroom ---------------------------------------------------------

    private static Texture2D MakeMirrorTexture() => NewPattern("BagBathMirror", 128, 128, (x, y) =>
    {
        float u = x / 128f, v = y / 128f;
        // The sines of u+v make diagonal streaks, and the powers of 6 and 12 narrow them into thin
        // glints. The second streak is phase-shifted by 0.3 so the two stay apart.
        float s = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + v) * Mathf.PI * 2f)), 6f) * 0.12f
                + Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + v + 0.3f) * Mathf.PI * 2f)), 12f) * 0.07f;
        var b = Color.Lerp(new Color(0.58f, 0.66f, 0.72f),
                           new Color(0.8f, 0.86f, 0.9f), v);
        return new Color(b.r + s, b.g + s, b.b + s, 1f);
    });

    private static Texture2D MakeTowelTexture()
    {
        // The noise is drawn once up front with a fixed seed, so every pixel lookup reads the same
        // table and the towel looks the same on every build.
        var rng = new System.Random(5);
        var noise = new float[128 * 128];
        for (int i = 0; i < noise.Length; i++) noise[i] = (float)rng.NextDouble();

        return NewPattern("BagBathTowel", 128, 128, (x, y) =>
        {
            float v = y / 128f;
            // Two pairs of light stripes, one near each end of the towel's length.
            bool stripe = (v > 0.12f && v < 0.16f) || (v > 0.2f && v < 0.22f)
                       || (v > 0.78f && v < 0.80f) || (v > 0.84f && v < 0.88f);
            var c = stripe ? new Color(0.95f, 0.95f, 0.93f)
                           : new Color(0.55f, 0.7f, 0.82f);
            float n = 0.9f + noise[y * 128 + x] * 0.12f;
            return new Color(c.r * n, c.g * n, c.b * n, 1f);
        });
    }

    private void BathroomTiles(GameObject root, int layer)
    {
        EnsureBathroomMaterials();
        float margin = 0.075f;
        // The room spans x -4..0 and z -9..-1; the margin insets the floor and every tile run from
        // those bounds.
        float x0 = -4f + margin, x1 = 0f - margin;
        float z0 = -9f + margin, z1 = -1f - margin;

        NoShadow(Block(root, "BathFloor", new Vector3((x0 + x1) / 2f, 0.004f, (z0 + z1) / 2f),
                       new Vector3(x1 - x0, 0.008f, z1 - z0), bathFloor, layer, false));
        // The wall at z1 is split into two runs, leaving x from -2.52 to -1.48 untiled.
        Stretch(true, z1, -1f, x0, -2.52f);
        Stretch(true, z1, -1f, -1.48f, x1);
        Stretch(true, z0, 1f, x0, x1);
        Stretch(false, x0, 1f, z0, z1);
        Stretch(false, x1, -1f, z0, z1);

        // fixedAt is the wall's coordinate, into is the unit direction pointing into the room, and
        // from/to is the run's extent along the wall. Runs shorter than 0.02 are skipped.
        void Stretch(bool alongX, float fixedAt, float into, float from, float to)
        {
            if (to - from < 0.02f) return;
            float mid = (from + to) / 2f, len = to - from;
            // Offsetting 0.004 into the room keeps the tiles just in front of the wall surface.
            float off = fixedAt + into * 0.004f;

            // Wall tiles cover heights 0.1 to 1.1, the border strip covers 1.10 to 1.16, and the
            // cap sits on top at 1.169.
            NoShadow(Block(root, "WallTiles", At(0.6f), Size(1f, 0.008f), bathWall, layer, false));
            NoShadow(Block(root, "BorderTiles", At(1.13f), Size(0.06f, 0.008f), bathBorder, layer, false));
            // Unity's cylinder primitive is 2 units tall, so a y scale of len/2 makes it exactly
            // as long as the run.
            var cap = Round(root, "TileCap",
                            alongX ? new Vector3(mid, 1.169f, off) : new Vector3(off, 1.169f, mid),
                            new Vector3(0.03f, len / 2f, 0.03f), PrimitiveType.Cylinder, homePorcelain, layer);
            // Rotating about z lays the cylinder along x; rotating about x lays it along z.
            cap.transform.localRotation = alongX ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f);
            NoShadow(cap);

            Vector3 At(float y) => alongX ? new Vector3(mid, y, off) : new Vector3(off, y, mid);

            Vector3 Size(float h, float deep) => alongX ? new Vector3(len, h, deep) : new Vector3(deep, h, len);
        }
    }

    private void Bathtub(GameObject g, int layer)
    {
        EnsureBathroomMaterials();
        var porcelain = homePorcelain;

        // Built at the group's local origin: a bottom slab, two sides at z ±0.34 and two ends at x
        // ±0.81. The tub constants set their size.
        Block(g, "Bottom", new Vector3(0f, 0.06f, 0f), new Vector3(TubLength, 0.12f, TubWide), porcelain, layer, true);
        foreach (float side in new[] { -1f, 1f })
        {
            Block(g, "Side", new Vector3(0f, 0.28f, side * 0.34f), new Vector3(TubLength, TubHigh, TubSide), porcelain, layer, true);
            Block(g, "End", new Vector3(side * 0.81f, 0.28f, 0f), new Vector3(TubSide, TubHigh, TubWide), porcelain, layer, true);

            // A y scale of 0.85 makes a 1.7-long rim along x; the end rims use 0.38, giving 0.76
            // along z.
            var longRim = Round(g, "Rim", new Vector3(0f, TubHigh, side * 0.335f), new Vector3(0.09f, 0.85f, 0.09f),
                                PrimitiveType.Cylinder, porcelain, layer);
            longRim.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(longRim);

            var endRim = Round(g, "Rim", new Vector3(side * 0.805f, TubHigh, 0f), new Vector3(0.09f, 0.38f, 0.09f),
                               PrimitiveType.Cylinder, porcelain, layer);
            endRim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            NoShadow(endRim);
        }

        NoShadow(Block(g, "Plinth", new Vector3(0f, 0.04f, 0.384f), new Vector3(TubLength, 0.08f, 0.008f), bathGrout, layer, false));
        // Five beads spaced 1.58/4 = 0.395 apart run from x -0.79 to 0.79 on the +z outer face.
        for (int i = 0; i <= 4; i++)
            NoShadow(Block(g, "PanelBead", new Vector3(-0.79f + i * 1.58f / 4f, 0.2975f, 0.385f),
                           new Vector3(0.025f, 0.415f, 0.01f), porcelain, layer, false));

        NoShadow(Block(g, "Water", new Vector3(0f, TubWaterY, 0f), new Vector3(1.54f, 0.01f, 0.6f), water, layer, false));

        var overflow = Round(g, "Overflow", new Vector3(-0.768f, 0.46f, 0f), new Vector3(0.05f, 0.004f, 0.05f),
                             PrimitiveType.Cylinder, bathChrome, layer);
        overflow.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        NoShadow(overflow);

        float tapX = -0.81f;
        // Two taps sit on the x = -0.81 end at z ±0.14, each with its own coloured dot material.
        foreach (var (z, dot) in new[] { (-0.14f, homeToyA), (0.14f, homeToyB) })
        {
            var foot = new Vector3(tapX, 0.605f, z);
            Rail(g, foot, foot + Vector3.up * 0.06f, bathChrome, layer, 0.014f);
            var head = foot + Vector3.up * 0.065f;
            NoShadow(Block(g, "TapCross", head, new Vector3(0.07f, 0.012f, 0.014f), bathChrome, layer, false));
            NoShadow(Block(g, "TapCross", head, new Vector3(0.014f, 0.012f, 0.07f), bathChrome, layer, false));
            NoShadow(Round(g, "TapDot", head + Vector3.up * 0.009f, new Vector3(0.018f, 0.003f, 0.018f),
                           PrimitiveType.Cylinder, dot, layer));
        }

        // Three chrome segments form the spout: up 0.09, out 0.13 toward the tub with a slight
        // drop, then down 0.03.
        var spout = new Vector3(tapX, 0.605f, 0f);
        Rail(g, spout, spout + Vector3.up * 0.09f, bathChrome, layer, 0.016f);
        Rail(g, spout + Vector3.up * 0.09f, spout + new Vector3(0.13f, 0.08f, 0f), bathChrome, layer, 0.014f);
        Rail(g, spout + new Vector3(0.13f, 0.08f, 0f), spout + new Vector3(0.15f, 0.05f, 0f), bathChrome, layer, 0.013f);

        // The duck group is rotated -30 degrees, and its position is handed to BathSuds along with
        // the water's 1.54 by 0.6 size.
        var duck = Group(g, "Duck", new Vector3(0.25f, 0.345f, 0.06f), -30f, layer);
        BathSuds(g, 1.54f, 0.6f, duck.transform.localPosition, layer);
        NoShadow(Round(duck, "Body", new Vector3(0f, 0.022f, 0f), new Vector3(0.09f, 0.06f, 0.065f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Tail", new Vector3(-0.045f, 0.035f, 0f), new Vector3(0.03f, 0.03f, 0.03f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Head", new Vector3(0.03f, 0.065f, 0f), new Vector3(0.05f, 0.05f, 0.05f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Beak", new Vector3(0.058f, 0.06f, 0f), new Vector3(0.028f, 0.012f, 0.022f), PrimitiveType.Sphere, homeOrange, layer));
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Round(duck, "Eye", new Vector3(0.045f, 0.075f, side * 0.018f), Vector3.one * 0.008f, PrimitiveType.Sphere, homeBlack, layer));

        foreach (var (z, mat, tall) in new[] { (-0.2f, homeToyB, 0.16f), (-0.1f, homePetalPink, 0.12f) })
        {
            var foot = new Vector3(0.8f, 0.605f, z);
            // Cylinder height is twice its y scale, so a centre at tall/2 with y scale tall/2
            // stands the bottle on the rim height. Its cap centre at tall+0.012 rests on top.
            NoShadow(Round(g, "Bottle", foot + Vector3.up * (tall / 2f), new Vector3(0.055f, tall / 2f, 0.04f),
                           PrimitiveType.Cylinder, mat, layer));
            NoShadow(Round(g, "BottleCap", foot + Vector3.up * (tall + 0.012f), new Vector3(0.03f, 0.012f, 0.03f),
                           PrimitiveType.Cylinder, homeSheet, layer));
        }

        // The folded part lies on the +z rim, and the hanging part drapes over the outer face
        // beside it.
        NoShadow(Block(g, "Towel", new Vector3(0.47f, 0.617f, 0.335f), new Vector3(0.42f, 0.024f, 0.11f), bathTowel, layer, false));
        NoShadow(Block(g, "TowelHang", new Vector3(0.47f, 0.44f, 0.398f), new Vector3(0.42f, 0.32f, 0.02f), bathTowel, layer, false));
    }
}
