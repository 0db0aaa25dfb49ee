using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using DunGen;
using GameNetcodeStuff;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Rigidbody = UnityEngine.Rigidbody;
using Random = UnityEngine.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    private bool HandlePoolZipInteract(PlayerControllerB player)
    {
        if (!lookingAtPoolZip) return false;

        lookingAtPoolZip = false;
        int cell = PoolsAt(player.transform.position);
        // Any press while looking at the zip is consumed, including when there's no pool at the
        // player, the zip is already open or the player is mid-animation. The flag is cleared
        // first so one look can't trigger twice.
        if (cell < 0 || poolZip.Contains(cell) || player.inSpecialInteractAnimation) return true;

        // Opens locally first. The host relays to everyone, a client tells the host.
        OpenPoolZip(cell);
        if (IsRoomHost) RelayEvent(RoomMessage.PoolZip, (ulong)cell, ulong.MaxValue);
        else SendToHost(RoomMessage.PoolZip, (ulong)cell);
        return true;
    }

    private void OpenPoolZip(int cell)
    {
        // The range check keeps a bad cell from the network out of the set. Add returns false for
        // a cell already open, so a relayed echo of our own message doesn't replay the animation.
        if (cell < 0 || cell >= MaxRooms || !poolZip.Add(cell)) return;   // once is enough

        // The cell counts as open even when its pool parts don't exist; only the animation needs
        // them.
        if (poolSpaces.TryGetValue(cell, out Pools p) && p.Zip != null && p.Zip.Slider != null)
            StartCoroutine(Unzip(p.Zip));
    }

    // The zip: drag the slider up, then swing the flaps open.
    private IEnumerator Unzip(PoolZipParts zip)
    {
        unzipClip ??= MakeUnzip();
        PlayAt(zip.Slider.position + Vector3.up * 1.2f, unzipClip, 0.9f, 1f);

        float start = zip.Slider.localPosition.z;
        float time = 0f;
        const float rise = 1.1f;
        while (time < rise)
        {
            // The room can be torn down mid-coroutine; Unity's null check catches destroyed
            // objects.
            if (zip.Slider == null) yield break;
            zip.Slider.localPosition = new Vector3(0f, Mathf.Lerp(ZipSliderLow, ZipSliderHigh,
                Mathf.SmoothStep(0f, 1f, time / rise)), start);
            yield return null;
            // Time is added after the yield, so the first frame shows the start and the slider may
            // stop a frame short of ZipSliderHigh.
            time += Time.deltaTime;
        }

        if (zip.Slider == null || zip.FlapLeft == null) yield break;
        SliderOntoFlap(zip);

        // Ease the flaps open.
        const float open = 0.9f;
        time = 0f;
        while (time < open)
        {
            if (zip.FlapLeft == null) yield break;
            float p = time / open;
            // Smoothstep on p: at p = 0.5 the angle is half of ZipFlapOpen. The right flap opens
            // to 93% of the left's angle.
            float angle = ZipFlapOpen * p * p * (3f - 2f * p);
            zip.FlapLeft.localRotation = Quaternion.Euler(0f, -angle, 0f);
            zip.FlapRight.localRotation = Quaternion.Euler(0f, angle * 0.93f, 0f);
            yield return null;
            time += Time.deltaTime;
        }

        if (zip.FlapLeft != null) ShowZipOpen(zip);
    }

    // Aged copies of the pool materials, so the originals keep their colour elsewhere. Also the water stain.
    private void EnsureGrimeMaterials()
    {
        // All three materials are made together, so one check covers them.
        if (grimeTile != null) return;

        Material Aged(Material from, string name, Color shade)
        {
            // A copy, so tinting leaves the source material untouched elsewhere. HideAndDontSave
            // keeps it out of scene saves and unloads.
            var m = new Material(from) { name = name, hideFlags = HideFlags.HideAndDontSave };
            // HDRP Lit materials use _BaseColor; others fall back to _Color.
            if (m.HasProperty("_BaseColor"))
                m.SetColor("_BaseColor", m.GetColor("_BaseColor") * shade);
            else m.color *= shade;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.15f);   // dull, not wet-looking
            return m;
        }

        grimeTile = Aged(poolTile, "BagPoolGrimeTile", new Color(0.78f, 0.74f, 0.6f));
        grimeBlue = Aged(poolBlue, "BagPoolGrimeBlue", new Color(0.62f, ChairSeatDepth, 0.55f));
        poolStain = NewMaterial(fabric.shader, "BagPoolStain", null, new Color(0.2f, 0.21f, 0.15f), 0.05f);
    }

    // The secret pool behind the room's wall: a tiled deck round an empty, stained pool, a ramp down into it,
    // a lounger and a ring, a closed slide and one lamp.
    private void BuildSecretPool(GameObject root, Vector3 door, int cell, int layer)
    {
        EnsureGrimeMaterials();
        // Seeded from the cell, so rebuilding a slot gives the same stains, lounger angle and
        // ring. Every R call draws from this one sequence, so adding, removing or reordering a
        // call shifts everything drawn after it.
        var rng = new System.Random(LayoutRandom(9001 + cell * 37));   // same pool each time

        const float wall = 0.3f, height = 4.2f, width = SecretPoolWidth, floorD = DrainedDepth;
        float depth = SecretPoolDepth;
        float left = door.x - width / 2f, right = door.x + width / 2f;
        float outer = door.z + wall / 2f, innerFace = outer + depth;
        float cx = door.x;
        float cz = (outer + innerFace) / 2f;

        var g = Group(root, "SecretPool", Vector3.zero, 0f, layer);
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        void Deck(float x0, float x1, float z0, float z1) => Block(g, "Deck",
            new Vector3((x0 + x1) / 2f, -floorD / 2f, (z0 + z1) / 2f),
            new Vector3(x1 - x0, floorD, z1 - z0), grimeTile, layer, true);

        // The back wall reaches past the side walls so the corners read as one tile surface.
        PoolWallPiece(Group(g, "Wall", new Vector3(cx, 0f, innerFace + wall / 2f), 0f, layer),
            0f, width + 2f * wall, layer, true);
        foreach (float side in new[] { left - wall / 2f, right + wall / 2f })
            PoolWallPiece(Group(g, "Wall", new Vector3(side, 0f, cz), HomeArrivalYaw, layer), 0f, depth, layer, true);
        Block(g, "Ceiling", new Vector3(cx, height + 0.15f, cz),
            new Vector3(width + 2f * wall, 0.3f, depth + 2f * wall), grimeTile, layer, true);

        // Deck rings the pool on all four sides.
        const float stop = 1.2f, shelf = 1.1f;
        // With width 9 and stop 1.2 the well is 6.6 wide. The side deck pieces fill only between
        // wz and wz2 so they don't overlap the front and back pieces.
        float wl = left + stop, wr = right - stop, wz = outer + TubLength, wz2 = innerFace - shelf;
        Deck(left, right, outer, wz);
        Deck(left, right, wz2, innerFace);
        Deck(left, wl, wz, wz2);
        Deck(wr, right, wz, wz2);
        float spanX = wr - wl, spanZ = wz2 - wz;
        // A 0.3 slab centred at -1.75, so its top is at -floorD.
        Block(g, "PoolFloor", new Vector3(cx, -floorD - 0.15f, (wz + wz2) / 2f),
            new Vector3(spanX, 0.3f, spanZ), grimeBlue, layer, true);

        // The pool's own faces, so its sides read as liner rather than bare deck.
        float lTop = floorD - 0.04f;                                  // meet the deck's underside
        // 1.56 tall, centred so it runs from -1.6 up to -0.04.
        float lCy = -floorD + lTop / 2f;
        NoShadow(Block(g, "Liner", new Vector3(cx, lCy, wz + ScreamChance), new Vector3(spanX, lTop, 0.02f),
            grimeBlue, layer, false));
        NoShadow(Block(g, "Liner", new Vector3(cx, lCy, wz2 - ScreamChance), new Vector3(spanX, lTop, 0.02f),
            grimeBlue, layer, false));
        NoShadow(Block(g, "Liner", new Vector3(wl + ScreamChance, lCy, (wz + wz2) / 2f), new Vector3(0.02f, lTop, spanZ),
            grimeBlue, layer, false));
        NoShadow(Block(g, "Liner", new Vector3(wr - ScreamChance, lCy, (wz + wz2) / 2f), new Vector3(0.02f, lTop, spanZ),
            grimeBlue, layer, false));

        // Red trim round the pool's edge.
        foreach (float ez in new[] { wz, wz2 })
            NoShadow(Block(g, "Trim", new Vector3(cx, RugThick, ez), new Vector3(spanX + FridgeSignWidth, 0.024f, FridgeSignWidth),
                redPlastic, layer, false));
        foreach (float ex in new[] { wl, wr })
            NoShadow(Block(g, "Trim", new Vector3(ex, RugThick, (wz + wz2) / 2f), new Vector3(FridgeSignWidth, 0.024f, spanZ),
                redPlastic, layer, false));

        // The ramp down into the pool, with the space under it filled in and a rail along its side.
        float slopeAngle = Mathf.Atan2(floorD, 4.2f) * Mathf.Rad2Deg;
        float rampLength = Mathf.Sqrt(floorD * floorD + 4.2f * 4.2f);
        // The ramp is 1.2 wide, so this keeps its far edge 0.02 short of wz2.
        float rampZ = wz2 - 0.6f - 0.02f;
        Block(g, "Ramp", new Vector3(wl + DoorTall, -floorD / 2f - 0.05f, rampZ), new Vector3(rampLength, 0.1f, 1.2f),
            grimeTile, layer, true).transform.localRotation = Quaternion.Euler(0f, 0f, -slopeAngle);
        for (int i = 0; i < 6; i++)
        {
            // Six columns under the ramp, each as tall as the ramp at its far edge less 0.06. The
            // first is 1.6 * 5/6 - 0.06 = 1.27; the last comes out at -0.06 and is skipped.
            float fill = floorD * (1f - (i + 1) / 6f) - 0.06f;
            if (fill > 0.02f)
                Block(g, "RampFill", new Vector3(wl + 4.2f * (i + 0.5f) / 6f, -floorD + fill / 2f, rampZ),
                    new Vector3(0.7f, fill, 1.2f), grimeBlue, layer, false);
        }
        Rail(g, new Vector3(wl, 0.9f, rampZ - 0.6f), new Vector3(wl + 4.2f, -floorD + 0.9f, rampZ - 0.6f), metal, layer, FridgeWall);
        foreach (float along in new[] { 0f, 0.5f, 1f })
        {
            var foot = new Vector3(wl + 4.2f * along, -floorD * along, rampZ - 0.6f);
            Rail(g, foot, foot + Vector3.up * 0.9f, metal, layer, FridgeWall);
        }

        // The drain and the stains on the pool floor.
        float bottom = -floorD;
        NoShadow(Block(g, "Drain", new Vector3(cx + 1.2f, bottom + FridgeDoorGap, (wz + wz2) / 2f - 0.4f),
            new Vector3(0.36f, 0.008f, 0.36f), radioGrille, layer, false));
        for (int i = 0; i < 9; i++)
        {
            // The z range stops 1.4 short of wz2 so stains stay clear of the ramp.
            var stain = Block(g, "Stain", new Vector3(R(wl + 0.5f, wr - 0.5f), bottom + 0.002f, R(wz + 0.4f, wz2 - 1.2f - 0.2f)),
                new Vector3(R(0.3f, 1.1f), FridgeDoorInset, R(0.2f, 0.8f)), poolStain, layer, false);
            stain.transform.localRotation = Quaternion.Euler(0f, R(0f, 180f), 0f);
            NoShadow(stain);
        }

        // The old water line round the pool's walls.
        foreach (float ez in new[] { wz + 0.022f, wz2 - 0.022f })
            NoShadow(Block(g, "Waterline", new Vector3(cx, -0.32f, ez), new Vector3(spanX, CushionThick, FridgeDoorGap),
                poolStain, layer, false));
        foreach (float ex in new[] { wl + 0.022f, wr - 0.022f })
            NoShadow(Block(g, "Waterline", new Vector3(ex, -0.32f, (wz + wz2) / 2f), new Vector3(FridgeDoorGap, CushionThick, spanZ),
                poolStain, layer, false));

        // A last puddle on the pool floor.
        var sheet = Block(g, "Puddle", new Vector3(cx + 1.4f, bottom + PipingRadius, (wz + wz2) / 2f - 0.55f),
            new Vector3(1.3f, PipingRadius, 0.9f), water, layer, false);
        sheet.transform.localRotation = Quaternion.Euler(0f, 23f, 0f);
        NoShadow(sheet);

        var lounger = Group(g, "Lounger", new Vector3(wr - TubLength, bottom, wz + 1.1f), 270f + R(-8f, 8f), layer);
        Lounger(lounger, layer);
        BuildPoolTape(lounger, cell, layer);

        Ring(Group(g, "Ring", new Vector3(wr - 2.9f, bottom + 0.05f, wz + 0.7f), 0f, layer), Vector3.zero, rng, layer, false);
        NoShadow(Block(g, "Inlet", new Vector3(wr - RugThick, -0.25f, (wz + wz2) / 2f), new Vector3(0.02f, 0.18f, 0.3f),
            radioGrille, layer, false));

        // The sign on the back wall.
        var sign = Group(g, "Sign", new Vector3(cx, ClockHeight, innerFace - 0.02f), 0f, layer);
        Block(sign, "Board", new Vector3(0f, 0f, 0.008f), new Vector3(1.9f, 0.62f, 0.016f), whitePlastic, layer, false);
        NoShadow(Block(sign, "Border", new Vector3(0f, 0f, RugThick), new Vector3(2f, PocketDronePitch, 0.008f), redPlastic, layer, false));
        // Null when there is no local player or tip yet.
        TMP_FontAsset font = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
            ? WheelController.LocalPlayer.cursorTip.font : null;
        Text(sign, "Closed", new Vector3(0f, TubSide), new Vector2(TubLength, 0.3f), "SLIDE CLOSED",
            new Color(PocketDronePitch, TubSide, 0.06f), font, layer).fontStyle = FontStyles.Bold;
        Text(sign, "Until", new Vector3(0f, -0.18f), new Vector2(1.6f, 0.13f), "UNTIL FURTHER NOTICE", Ink, font, layer);

        // The slide's top, on the back wall.
        EnsureHomeMaterials();
        var slideTop = Group(g, "SlideTop", new Vector3(cx, 0f, innerFace), 180f, layer);
        slideBuilt = SlidePanel(slideTop, 0.06f, layer);

        // The pool's lamp: a bulb hanging on its cord from the ceiling.
        EnsureLampMaterials();
        Vector3 light = new Vector3(cx - 0.6f, height - 0.9f, cz + 0.3f);
        Rail(g, light, new Vector3(light.x, height, light.z), cord, layer, PipingRadius);
        NoShadow(Round(g, "Bulb", light + Vector3.down * 0.05f, new Vector3(CushionThick, 0.06f, CushionThick),
            PrimitiveType.Sphere, bulbGlass, layer));

        // HDRP needs the HDAdditionalLightData to set intensity in lumens; the range is set on
        // both components.
        var lampLight = new GameObject("SecretPoolLight") { layer = layer };
        lampLight.transform.SetParent(g.transform, false);
        lampLight.transform.localPosition = light + Vector3.down * 0.15f;
        var l = lampLight.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.78f, 0.52f);
        l.shadows = LightShadows.Soft;
        l.range = 12f;
        var hd = lampLight.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(380f, LightUnit.Lumen);
        hd.range = 12f;
    }

    // The unzip sound, made on the spot: a rising run of clicks over filtered noise, a little over a second long.
    private static AudioClip MakeUnzip()
    {
        const int rate = 44100;
        // Integer maths: 44100 * 115 / 100 = 50715 samples, about 1.15 s.
        int count = rate * 115 / 100;
        var d = new float[count];
        // Fixed seed, so the sound is the same every time.
        var rng = new System.Random(77);
        float phase = 0f, lp = 0f;
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / rate;
            float p = t / MouthWidth;
            float freq = Mathf.Lerp(45f, 150f, Mathf.Sin(p * Mathf.PI * 0.85f));
            // Phase counts clicks: each time it crosses a whole number a new click starts, and env
            // decays from 1 with the fraction.
            phase += freq / rate;
            float env = Mathf.Exp(-(phase - Mathf.Floor(phase)) * ThrowGravity);
            float white = (float)rng.NextDouble() * 2f - 1f;
            // One-pole low-pass with coefficient 0.35; white minus it leaves the hiss above it.
            lp += (white - lp) * 0.35f;
            // 40 ms fade in, and a fade out over the last 120 ms before MouthWidth.
            float fade = Mathf.Clamp01(t / 0.04f) * Mathf.Clamp01((MouthWidth - t) / 0.12f);
            d[i] = (white - lp) * (0.25f + env) * fade;
        }
        // The 0.001 floor keeps a silent buffer from dividing by zero; the data is then scaled to
        // peak at 0.8.
        float peak = 0.001f;
        foreach (float s in d) peak = Mathf.Max(peak, Mathf.Abs(s));
        for (int i = 0; i < count; i++) d[i] *= 0.8f / peak;

        var c = AudioClip.Create("BagPoolUnzip", count, 1, Rate, false);
        c.SetData(d, 0);
        return c;
    }

    // The poster on the room's side wall, from the picture the mod ships.
    private void BuildPoster(GameObject room, int layer)
    {
        // Latches, so a missing or unreadable picture is tried once rather than for every room.
        if (posterFailed) return;

        if (posterMaterial == null)
        {
            Texture2D tex = MakePosterTexture();
            if (tex == null) { posterFailed = true; return; }
            // Created once and shared by every poster.
            posterMaterial = NewMaterial(fabric.shader, "BagRoomPoster", tex, Color.white, TubSide);
            tapeMaterial = NewMaterial(fabric.shader, "BagRoomPosterTape", null, new Color(0.78f, PocketDronePitch, 0.55f), 0.3f);
        }

        var poster = new GameObject("Poster") { layer = layer };
        poster.transform.SetParent(room.transform, false);
        poster.transform.localPosition = new Vector3(-2.494f, PosterCenterHeight, 0f);
        poster.transform.localRotation = Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(0f, 0f, 1.2f);

        var sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
        sheet.name = "Sheet";
        sheet.layer = layer;
        sheet.transform.SetParent(poster.transform, false);
        sheet.transform.localScale = new Vector3(PosterMeters, PosterMeters, 1f);
        // No collider, so the poster doesn't block the player or interaction rays.
        Destroy(sheet.GetComponent<Collider>());
        sheet.GetComponent<MeshRenderer>().sharedMaterial = posterMaterial;

        // Tape at the corners.
        float corner = ShrinkSeconds;
        foreach (float bx in new[] { -1f, 1f })
            foreach (float by in new[] { -1f, 1f })
            {
                var tape = Block(poster, "Tape", new Vector3(bx * corner, by * corner, -0.003f), new Vector3(0.13f, 0.04f, 0.002f), tapeMaterial, layer, false);
                // bx * by gives +45 on two opposite corners and -45 on the other two.
                tape.transform.localRotation = Quaternion.Euler(0f, 0f, bx * by * 45f);
            }
    }

    // The poster texture, 256x256: the shipped picture toned down onto a paper card, with grain, folds,
    // stains and darker edges.
    private static Texture2D MakePosterTexture()
    {
        Texture2D src = LoadEmbeddedImage(PosterResource);
        if (src == null) return null;

        const int size = PosterSize;
        var px = new Color[size * size];

        var paper = new Color(0.84f, 0.8f, 0.69f);
        var stains = new Vector3[] { new Vector3(0.78f, PocketDroneVolume, 0.13f), new Vector3(0.18f, 0.83f, CushionThick), new Vector3(0.6f, 0.62f, 0.07f) };

        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                Color c;
                // The v window spans 0.87, which the divisor below stretches onto 0 to 1 of the
                // source picture.
                if (u > BulbRadius && u < 0.945f && v > 0.075f && v < 0.945f)
                {
                    c = src.GetPixelBilinear((u - BulbRadius) / 0.89f, (v - 0.075f) / 0.87f);
                    // Wash some of the colour out and tone it toward the paper.
                    float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    c = Color.Lerp(c, new Color(luma, luma, luma), 0.25f);
                    c = new Color(0.07f + c.r * 0.82f, 0.07f + c.g * 0.8f, 0.06f + c.b * PocketDronePitch);
                    // 28 levels: 0.5 stays 0.5, and 0.51 rounds to 14/28 = 0.5 as well.
                    c = Posterize(c, 28f);
                }
                else c = paper;                                      // the paper's margin

                // Grain, two folds, a few stains and darker edges.
                float grain = (Hash(x, y) - 0.5f) * 0.07f + (Hash(x / 4, y / 4 + 999) - 0.5f) * 0.05f;
                float fold = Crease(u, 0.5f) + Crease(v, 0.52f) * 0.8f;
                float dots = 0f;
                foreach (Vector3 h in stains)
                {
                    float dr = Vector2.Distance(new Vector2(u, v), new Vector2(h.x, h.y)) / h.z;
                    // Each stain falls off as 1 - dr² inside radius h.z, and blue is taken off
                    // most.
                    if (dr < 1f) dots += (1f - dr * dr) * DroneVolume * (0.6f + 0.4f * Hash(x / 3, y / 3 + 77));
                }
                float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                float shade = Mathf.Clamp01(1f - edge / CushionThick) * PocketDroneVolume;
                float m = 1f + grain - fold - shade;
                c = new Color(c.r * m - dots * 0.6f, c.g * m - dots * 0.75f, c.b * m - dots, 1f);
                px[y * size + x] = c;
            }

        // The source is only needed for sampling above.
        Object.Destroy(src);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.name = "BagRoomPoster";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 2;
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixels(px);
        // Mipmaps are built for distance. Afterwards the pixels are no longer readable on the CPU,
        // so GetPixels on this texture would fail.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    // Any picture the mod ships, decoded into a texture.
    internal static Texture2D LoadEmbeddedImage(string resource)
    {
        try
        {
            using var s = typeof(PocketDimension).Assembly.GetManifestResourceStream(resource);
            if (s == null) { Plugin.Log.LogWarning($"Embedded image {resource} is missing from the mod."); return null; }
            // Read may return fewer bytes than asked for, hence the loop; if the stream ends early
            // the rest stays zero.
            var bytes = new byte[s.Length];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = s.Read(bytes, read, bytes.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // A 2x2 placeholder; LoadImage resizes it to the decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!tex.LoadImage(bytes))
            {
                Plugin.Log.LogWarning($"Couldn't read the embedded image {resource}.");
                Object.Destroy(tex);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't load {resource}: {e.Message}");
            return null;
        }
    }

    private static Color Posterize(Color c, float levels) =>
        new Color(Mathf.Round(c.r * levels) / levels, Mathf.Round(c.g * levels) / levels, Mathf.Round(c.b * levels) / levels);

    // A softened crease at paper-fraction t, as brightness to take off.
    private static float Crease(float t, float at)
    {
        // d is in pixels on a 256 texture. A darkening dip of 0.12 at the fold minus a fainter
        // lobe 2 px over; at the fold itself this gives about 0.104.
        float d = (t - at) * PosterSize;
        return Mathf.Exp(-(d * d) / 2f) * 0.12f - Mathf.Exp(-((d - 2f) * (d - 2f)) / 3f) * 0.06f;
    }

    // Deterministic 0-1 noise from a pixel position, for the grain.
    private static float Hash(int x, int y)
    {
        // Relies on int multiplication wrapping on overflow; in a checked context these products
        // would throw instead of mixing the bits.
        int h = x * 374761393 + y * 668265263;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        // Dividing by the largest uint maps the hash onto 0 to 1, with both ends included.
        return (uint)(h ^ (int)((uint)h >> 16)) / 4294967295f;
    }

    private static string RoomsFullTip => $"All {MaxRooms} pocket rooms are in use. Wait for someone to climb out of another bag.";

    // The slot a bag's copy room lives in. -1 means the host hasn't assigned one yet.
    private int SlotOf(BeltBagItem bag)
    {
        if (bag == null || bag.NetworkObject == null) return -1;
        return slotOfBag.TryGetValue(bag.NetworkObjectId, out int s) ? s : -1;
    }

    // The host assigns rooms and keeps their state in sync; with no network manager, that's us.
    private bool IsRoomHost => network == null || network.IsServer;

    // Which room this bag opens into, asking for one if it doesn't have one yet. -1 means not yet: a client
    // asks the host and goes in when the answer comes back.
    private int RoomForEntering(BeltBagItem bag)
    {
        if (pendingEnter != null) return -1;                  // already waiting on an answer

        int slot = SlotOf(bag);
        if (IsRoomHost)
        {
            slot = HostAssign(bag.NetworkObjectId);
            if (slot < 0) ShowTip(RoomsFullTip);             // they're all in use
            return slot;
        }
        // The request goes out even when the slot is already known.
        SendToHost(RoomMessage.Request, bag.NetworkObjectId);
        // With a known slot the client goes in at once instead of waiting.
        if (slot >= 0) return slot;
        pendingEnter = bag;
        pendingSince = Time.unscaledTime;
        return -1;
    }

    // The host's answer arrived: if you're still at that bag, you get to come in.
    private void FinishPendingEnter()
    {
        var bag = pendingEnter;
        if (bag == null) return;
        int slot = SlotOf(bag);
        if (slot < 0) return;                                // not assigned yet
        // Cleared only once a slot has arrived; until then UpdateRooms gives up after 4 s.
        pendingEnter = null;

        var player = WheelController.LocalPlayer;
        // While waiting the player may have died, moved off or gone into another room.
        if (player == null || visit != null || !StillEnterable(player, bag)) return;
        GoInto(player, bag, slot);
    }

    // Same conditions as the patch's, re-checked when the host's answer comes back.
    private static bool StillEnterable(PlayerControllerB player, BeltBagItem bag)
    {
        if (!Enabled || player.isPlayerDead || !player.isPlayerControlled || player.inSpecialInteractAnimation) return false;
        if ((bag.isHeld || bag.isPocketed || bag.playerHeldBy != null) && !WornByOther(bag, player)) return false;
        if (bag.insideAnotherBeltBag != null || bag.NetworkObject == null || !bag.NetworkObject.IsSpawned) return false;
        // Within 5 m of the bag, or of whoever holds it.
        return Vector3.Distance(player.transform.position, BagWorldPosition(bag)) <= PendingEnterReach;
    }

    private static Vector3 BagWorldPosition(BeltBagItem bag) =>
        bag.playerHeldBy != null && (bag.isHeld || bag.isPocketed) ? bag.playerHeldBy.transform.position : bag.transform.position;

    // Gives up on an unanswered request; the host frees idle rooms, a client asks for the room table until it has it.
    private void UpdateRooms()
    {
        // Unscaled time, so a changed time scale doesn't stretch the 4-second wait.
        if (pendingEnter != null && Time.unscaledTime - pendingSince > RoomRequestTimeout)
        {
            pendingEnter = null;
            ShowTip("The bag wouldn't open. Try again.");
        }

        NetworkManager net = network;
        if (net == null) return;
        if (net.IsServer)
        {
            ReleaseIdleRooms(net);
            return;
        }
        // Retried every 2 s until the table arrives.
        if (!haveTable && Enabled && net.IsConnectedClient && Time.unscaledTime >= nextTableRequest)
        {
            nextTableRequest = Time.unscaledTime + TableRequestInterval;
            SendToHost(RoomMessage.WantTable, 0UL);
        }
    }

    // Host only: free the rooms whose bags are gone and the rooms nobody has been in for a while, keeping
    // the state of the latter for when their bag is opened again.
    private void ReleaseIdleRooms(NetworkManager net)
    {
        bool changed = false;
        for (int s = 0; s < MaxRooms; s++)
        {
            if (!slotUsed[s]) continue;

            if (occupied.Contains(s))
            {
                // Occupied rooms keep their timer fresh, so they never time out.
                slotLastUsed[s] = Time.unscaledTime;   // somebody's in this room
                continue;
            }

            bool collected = !net.SpawnManager.SpawnedObjects.ContainsKey(bagInSlot[s]);
            bool tooLong = Time.unscaledTime - slotLastUsed[s] > IdleRoomRelease;
            // A despawned bag frees its room with nothing saved. Disabling the mod frees every
            // unoccupied room.
            if (collected || !Enabled || tooLong)
            {
                // Saved by bag id, so HostAssign can restore it into whichever slot the bag gets
                // next.
                if (!collected && Enabled)   // keep what's left for whoever opens the bag again
                    savedRooms[bagInSlot[s]] = new SavedRoom(radioOff[s], lampOff[s], secretOpen[s], tunnelOpen[s], radioStation[s]);
                Release(s);
                changed = true;
            }
        }
        // One broadcast covers every release in this pass.
        if (changed) BroadcastTable();

        // Saved rooms whose bags are gone, checked at most once every 5 seconds.
        if (savedRooms.Count > 0 && Time.unscaledTime >= nextSavedPurge)
        {
            nextSavedPurge = Time.unscaledTime + 5f;
            // Collected first because removing keys while enumerating them throws.
            List<ulong> gone = null;
            foreach (var id in savedRooms.Keys)
                if (!net.SpawnManager.SpawnedObjects.ContainsKey(id))
                    (gone ?? (gone = new List<ulong>())).Add(id);
            if (gone != null) foreach (var id in gone) savedRooms.Remove(id);
        }
    }

    // Host: give the bag a room, keeping the one it already has.
    private int HostAssign(ulong bagId)
    {
        if (slotOfBag.TryGetValue(bagId, out int existing))
        {
            // Re-entering refreshes the timer, so the 10-second idle release starts over.
            slotLastUsed[existing] = Time.unscaledTime;   // still in use: keep it alive
            return existing;
        }

        for (int s = 0; s < MaxRooms; s++)
        {
            if (slotUsed[s]) continue;
            slotUsed[s] = true;
            bagInSlot[s] = bagId;
            slotLastUsed[s] = Time.unscaledTime;
            slotOfBag[bagId] = s;
            // Overwritten just below when the bag has a saved room.
            radioStation[s] = (byte)Random.Range(0, Stations.Length);   // a surprise each time the bag is opened

            if (savedRooms.TryGetValue(bagId, out var saved))           // this bag's room, as it was left
            {
                radioOff[s] = saved.RadioOff;
                lampOff[s] = saved.LampOff;
                secretOpen[s] = saved.SecretOpen;
                tunnelOpen[s] = saved.TunnelOpen;
                radioStation[s] = saved.Station;
                savedRooms.Remove(bagId);
            }

            // These only ever open, never close, and they win over the saved state.
            if (Plugin.SecretRoomStartsOpen.Value) secretOpen[s] = true;
            if (SecretSave.SecretCut) secretOpen[s] = true;
            if (SecretSave.TunnelCut) tunnelOpen[s] = true;
            BroadcastTable();
            return s;
        }
        // All Slots rooms are taken.
        return -1;
    }

    private void Release(int slot)
    {
        // Must run before bagInSlot is cleared, since it reads the bag id from it.
        slotOfBag.Remove(bagInSlot[slot]);
        slotUsed[slot] = false;
        bagInSlot[slot] = 0;
        radioOff[slot] = false;
        lampOff[slot] = false;
        secretOpen[slot] = false;
        tunnelOpen[slot] = false;
        radioStation[slot] = 0;
    }
}
