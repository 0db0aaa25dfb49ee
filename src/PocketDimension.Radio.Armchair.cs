/*
 * Builds the procedural furniture for one cell of the room: a stool with a portable radio on it,
 * and an armchair with a generated cushion. EnsureFurnitureMaterials creates the shared materials
 * the builders paint with, so it has to run before BuildStoolAndRadio or BuildChair.
 * BuildStoolAndRadio fills the per-cell slots radioColliders, radioDials and radios for the given
 * cell index. BuildChair hands its solid parts to RegisterChair and BuildChairTape. Every piece is
 * a child of a yawed Group under the room and sits on the caller's layer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Creates the cushion and radio materials from the shader of the existing fabric material.
    /// Once created they are reused on later calls.
    /// </summary>
    void EnsureFurnitureMaterials()
    {
        // Unity's bool conversion treats destroyed materials as false. If any of these six is
        // missing, all ten materials are created again, including the four that are not checked
        // here.
        if (radioCase && radioGrille && cushion && cushionButton && cushionPiping && radioDialLit)
        {
            return;
        }

        var hdrp = fabric.shader;
        cushion = NewMaterial(hdrp, "BagRoomCushion", null, new Color(0.50f, 0.15f, 0.12f), 0.04f);
        cushionButton = NewMaterial(hdrp, "BagRoomCushionButton", null, new Color(0.30f, 0.08f, 0.06f), 0.2f);
        cushionPiping = NewMaterial(hdrp, "BagRoomCushionPiping", null, new Color(0.42f, 0.12f, 0.10f), 0.06f);
        radioCase = NewMaterial(hdrp, "BagRoomRadioCase", null, new Color(0.55f, 0.16f, 0.12f), 0.35f);
        radioGrille = NewMaterial(hdrp, "BagRoomRadioGrille", null, new Color(0.12f, 0.11f, 0.10f), 0.15f);
        radioTrim = NewMaterial(hdrp, "BagRoomRadioTrim", null, new Color(0.86f, 0.80f, 0.66f), 0.5f);
        radioCloth = NewMaterial(hdrp, "BagRoomRadioCloth", null, new Color(0.36f, 0.30f, 0.22f), 0.02f);
        radioNeedle = NewMaterial(hdrp, "BagRoomRadioNeedle", null, new Color(0.75f, 0.1f, 0.06f), 0.4f);
        radioDialDark = NewMaterial(hdrp, "BagRoomRadioDial", null, new Color(0.62f, 0.56f, 0.42f), 0.6f);
        radioDialLit = NewMaterial(hdrp, "BagRoomRadioDialLit", null, new Color(1f, 0.82f, 0.5f), 0.6f);
        // Only shaders with an _EmissiveColor property get the glow. The colour is multiplied by 6
        // to raise its intensity so the lit dial reads as a light source.
        if (radioDialLit.HasProperty("_EmissiveColor"))
        {
            radioDialLit.SetColor("_EmissiveColor", new Color(1f, 0.7f, 0.35f) * 6f);
            try
            {
                // The HDRP material validation refreshes the material's keywords after the
                // property change. If it throws, the error is logged at debug level and the
                // material is kept as it is.
                HDMaterial.ValidateMaterial(radioDialLit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Couldn't validate the radio dial: {ex.Message}");
            }
        }
    }

    private void BuildStoolAndRadio(GameObject room, int cell, int layer)
    {
        // The stool's seat top sits at 0.6: the seat block is centred at 0.58 and is 0.04 tall.
        // The radio group below uses the same x and y 0.6, so it rests on the seat.
        var stool = Group(room, "Stool", new Vector3(OppositeWallX - 0.3f, 0f, 0f), 0, layer);
        BuildStool(stool, 0.6f, new Vector2(0.36f, 0.36f), layer);

        var radio = Group(room, "Radio", new Vector3(OppositeWallX - 0.3f, 0.6f, 0f), -90, layer);
        // Builds a cylinder disc on the radio. A Unity cylinder is 2 units tall, so a y scale of
        // thick/2 gives a disc exactly thick deep. It is then turned about its local X by
        // HomeArrivalYaw.
        GameObject Disc(string name, float x, float y, float z, float across, float thick, Material mat)
        {
            var d = Round(radio, name, new Vector3(x, y, z), new Vector3(across, thick / 2f, across),
                PrimitiveType.Cylinder, mat, layer);
            d.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            return d;
        }

        // The case spans y 0.012 to 0.183 (centre 0.0975, height 0.171). Its collider is stored
        // per cell.
        var body = Block(radio, "Case", new Vector3(0f, 0.0975f, 0f), new Vector3(0.34f, 0.171f, 0.13f),
            radioCase, layer, true);
        radioColliders[cell] = body.GetComponent<Collider>();
        // The cylinder is turned 90° about Z so it lies along X. Its length is 2×0.17 = 0.34, the
        // case width, which rounds off the top edge at y 0.183.
        Round(radio, "CaseTop", new Vector3(0f, 0.183f, 0f), new Vector3(0.034f, 0.17f, 0.13f),
            PrimitiveType.Cylinder, radioCase, layer).transform.localRotation = Quaternion.Euler(0f, 0f, 90);
        Block(radio, "Band", new Vector3(0f, 0.024f, 0f), new Vector3(0.346f, 0.012f, 0.136f), radioTrim, layer);
        foreach (var s in new[] { -1f, 1f })
        {
            // Each trim is centred half its own width outside the case's half-width of 0.17, so it
            // sits flush against the side.
            Block(radio, "SideTrim", new Vector3(s * (0.34f / 2f + FridgeDoorGap / 2f), 0.0975f, 0f),
                new Vector3(FridgeDoorGap, 0.171f * 0.8f, 0.13f * 0.7f), radioTrim, layer);
        }

        foreach (var ax in new[] { -1f, 1f })
        {
            foreach (var az in new[] { -1f, 1f })
            {
                Round(radio, "Foot", new Vector3(ax * 0.14f,
                    PipingRadius, az * 0.04f), new Vector3(FridgeWall, PipingRadius, FridgeWall),
                    PrimitiveType.Cylinder, radioGrille, layer);
            }
        }

        const float sx = -0.072f;
        float spy = 0.0975f + FridgeDoorGap;
        Disc("SpeakerRing", sx, spy, 0.068f, 0.138f, 0.006f, radioTrim);
        Disc("SpeakerCloth", sx, spy, 0.070f, 0.122f, 0.006f, radioCloth);
        // Grille bars are 0.012 apart and clipped to a circle of radius 0.061 with a 0.006 margin.
        // For k=0 the half-width is 0.055, giving a 0.11 bar. For k=±4, yy is 0.048, the
        // half-width is about 0.0316 and the bar about 0.063. Rows whose half-width falls to 0.005
        // or below are skipped.
        for (var k = -4; k <= 4; k++)
        {
            var yy = k * 0.012f;
            var half = Mathf.Sqrt(Mathf.Max(0f, 0.061f * 0.061f - yy * yy)) - 0.006f;
            if (half <= 0.005f)
            {
                continue;
            }

            Block(radio, "GrilleBar", new Vector3(sx, spy + yy, 0.0745f), new Vector3(half * 2f, 0.0035f, 0.003f),
                metal, layer);
        }

        Block(radio, "GrilleSpine", new Vector3(sx, spy, 0.076f), new Vector3(0.006f, 0.11f, 0.003f), metal, layer);
        Block(radio, "Badge", new Vector3(sx, 0.038f, 0.067f), new Vector3(0.05f, 0.012f, 0.004f), metal, layer);

        var dy = 0.138f;
        Block(radio, "DialBezel", new Vector3(0.09f, dy, 0.068f), new Vector3(0.13f, 0.056f, 0.006f),
            radioTrim, layer);
        var face = Block(radio, "DialFace", new Vector3(0.09f, dy, 0.0715f), new Vector3(0.114f, 0.04f, 0.002f),
            radioDialDark, layer);
        for (var k = 0; k < Stations.Length; k++)
        {
            // Station marks spread evenly over DialSpan, centred on the dial at x 0.09. With three
            // stations they land at 0.09−DialSpan/2, 0.09 and 0.09+DialSpan/2. A single station
            // goes to the centre instead of dividing by zero.
            var along = 0.09f - DialSpan / 2f + DialSpan * (Stations.Length > 1 ? k / (Stations.Length - 1f) : 0.5f);
            Block(radio, "DialMark", new Vector3(along, dy + 0.012f, 0.073f),
                new Vector3(0.003f, 0.01f, 0.001f), radioGrille, layer);
        }

        // There are 13 ticks from x 0.04 to 0.14 in steps of 0.1/12. Ticks with k divisible by 3
        // (0, 3, 6, 9, 12) are taller, at 0.008 instead of 0.005.
        for (var k = 0; k < 13; k++)
        {
            Block(radio, "DialTick", new Vector3(0.09f - 0.05f + k * (0.1f / 12f), dy - 0.012f, 0.073f),
                new Vector3(0.0015f, k % 3 == 0 ? 0.008f : 0.005f, 0.001f), radioGrille, layer);
        }

        // DialNeedle is a pivot at the dial centre, and the bar lives in a separate child. The
        // stored transform is that child, so it can be repositioned or turned relative to the
        // pivot.
        var needle = new GameObject("DialNeedle") { layer = layer };
        needle.transform.SetParent(radio.transform, false);
        needle.transform.localPosition = new Vector3(0.09f, dy, 0.074f);
        var bar = new GameObject("Needle") { layer = layer };
        bar.transform.SetParent(needle.transform, false);
        Block(bar, "NeedleBar", Vector3.zero, new Vector3(0.0025f, 0.036f, 0.0015f), radioNeedle, layer, false);
        // Stores the dial face renderer and the needle transform for this cell; the third element
        // is null.
        radioDials[cell] = (face.GetComponent<Renderer>(), bar.transform, null);
        foreach (var kx in new[] { 0.058f, 0.122f })
        {
            var cy = 0.062f;
            Disc("KnobSkirt", kx, cy, 0.069f, 0.036f, 0.008f, radioGrille);
            Disc("Knob", kx, cy, 0.077f, 0.03f, 0.012f, radioTrim);
            // Ridges sit at radius 0.015 around the knob centre, 36° apart (π/5). Each is rotated
            // by its own angle so it lines up radially.
            for (var k = 0; k < FridgeCornerSegments; k++)
            {
                var a = k * Mathf.PI / 5f;
                Block(radio, "KnobRidge",
                        new Vector3(kx + Mathf.Cos(a) * 0.015f, cy + Mathf.Sin(a) * 0.015f, 0.077f),
                        new Vector3(FridgeDoorInset, FridgeDoorInset, 0.011f), radioTrim, layer)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
            }

            Block(radio, "KnobLine", new Vector3(kx, cy + 0.008f, 0.0835f), new Vector3(0.002f, 0.01f, 0.001f),
                radioGrille, layer);
        }

        for (var k = 0; k < 6; k++)
        {
            Block(radio, "Vent", new Vector3(-0.1f + k * 0.04f, 0.1146f, -0.066f), new Vector3(0.012f, 0.0855f, 0.003f),
                radioGrille, layer);
        }

        foreach (var sx2 in new[] { -0.105f, 0.105f })
        {
            Block(radio, "HandleMount", new Vector3(sx2, 0.206f, 0f), new Vector3(0.02f, 0.012f, 0.03f),
                metal, layer);
        }

        // The handle is one tube through six points. It rises from the mounts at x ±0.105, y 0.208
        // to a flat top at y 0.258, with a radius of 0.008.
        var bail = new GameObject("Handle") { layer = layer };
        bail.transform.SetParent(radio.transform, false);
        bail.AddComponent<MeshFilter>().sharedMesh = Tube(new[]
        {
            new Vector3(-0.105f, 0.098f + 0.110f, 0f), new Vector3(-0.1f, 0.098f + 0.142f, 0f),
            new Vector3(-0.07f, 0.098f + 0.16f, 0f), new Vector3(0.07f, 0.098f + 0.16f, 0f),
            new Vector3(0.1f, 0.098f + 0.142f, 0f), new Vector3(0.105f, 0.098f + 0.110f, 0f)
        }, 0.008f);
        bail.AddComponent<MeshRenderer>().sharedMaterial = radioGrille;
        var aerial = new GameObject("Aerial") { layer = layer };
        aerial.transform.SetParent(radio.transform, false);
        aerial.transform.localPosition = new Vector3(0.14f, 0.098f + 0.098f, -0.04f);
        aerial.transform.localRotation = Quaternion.Euler(-8f, 0f, -20f);
        Round(aerial, "Swivel", Vector3.zero, new Vector3(FlipFlopTop, FlipFlopTop, FlipFlopTop),
            PrimitiveType.Sphere, metal, layer);
        var ay = 0f;
        // Three telescoping sections, each thinner than the last. Each new section starts
        // FridgeDoorGap below the end of the previous one, so they overlap. After the loop, ay is
        // the summed lengths minus three gaps, and the tip goes back up by one gap.
        foreach (var (len, w) in new[] { (0.13f, 0.008f), (0.13f, PipingRadius), (0.12f, 0.0045f) })
        {
            Round(aerial, "AerialSection", new Vector3(0f, ay + len / 2f, 0f), new Vector3(w, len / 2f, w),
                PrimitiveType.Cylinder, metal, layer);
            ay += len - FridgeDoorGap;
        }

        Round(aerial, "AerialTip", new Vector3(0f, ay + FridgeDoorGap, 0f), new Vector3(0.011f, 0.011f, 0.011f),
            PrimitiveType.Sphere, metal, layer);
        var speaker = new GameObject("Speaker") { layer = layer };
        speaker.transform.SetParent(radio.transform, false);
        speaker.transform.localPosition = new Vector3(-0.072f, 0.0975f, ButtonPull);
        // The audio source is a looping 3D source that does not start on its own. Volume falls off
        // linearly from 1.5 m to RadioHearing, and Doppler is off so moving players hear no pitch
        // shift. It is routed to sfxMixer only when that group exists, then stored as this cell's
        // radio.
        var src = speaker.AddComponent<AudioSource>();
        src.loop = true;
        src.playOnAwake = false;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1.5f;
        src.maxDistance = RadioHearing;
        src.dopplerLevel = 0f;
        src.volume = RadioVolume;
        if (sfxMixer != null)
        {
            src.outputAudioMixerGroup = sfxMixer;
        }

        radios[cell] = src;
    }

    /// <summary>
    /// Builds a four-legged stool whose seat top is at height seat and whose top footprint is top.
    /// With seat 0.6 the legs are 0.56 tall and stop under the 0.04 seat slab.
    /// </summary>
    private void BuildStool(GameObject parent, float seat, Vector2 top, int layer)
    {
        Block(parent, "Seat", new Vector3(0f, seat - 0.02f, 0f), new Vector3(top.x, 0.04f, top.y), wood, layer, true);
        // Legs are inset 0.04 from each seat edge, which is the leg's own width, so their outer
        // faces line up with the seat edge.
        var hx = top.x / 2f - 0.04f;
        var hz = top.y / 2f - 0.04f;
        foreach (var sx in new[] { -1f, 1f })
        {
            foreach (var sz in new[] { -1f, 1f })
            {
                Block(parent, "Leg", new Vector3(sx * hx, (seat - 0.04f) / 2f, sz * hz),
                    new Vector3(0.04f, seat - 0.04f, 0.04f), wood, layer);
            }
        }

        // The side rungs and the front/back rungs sit at different heights. With seat 0.6 they are
        // at 0.198 and 0.24, so the crossing rungs do not pass through each other.
        var short_ = seat * 0.33f;
        var long_ = seat * 0.4f;
        foreach (var s in new[] { -1f, 1f })
        {
            Block(parent, "Rung", new Vector3(s * hx, short_, 0f), new Vector3(0.025f, 0.025f, hz * 2f), wood, layer);
            Block(parent, "Rung", new Vector3(0f, long_, s * hz), new Vector3(hx * 2f, 0.025f, 0.025f), wood, layer);
        }
    }

    /// <summary>
    /// The chair is turned −135° in the room. Its seat runs from z −0.335 to 0.33: depth 0.665,
    /// centred at −0.0025.
    /// </summary>
    void BuildChair(GameObject room, int cell, int layer)
    {
        var chair = Group(room, "Chair", new Vector3(OppositeWallX - 0.75f, 0f, TubLength), -135, layer);
        var hx = 0.565f;
        const float front = 0.295f;
        const float back = -0.335f;
        const float seatFront = 0.33f;
        foreach (var s in new[] { -1f, 1f })
        {
            Block(chair, "BackPost", new Vector3(s * hx, 0.725f, ChairBackZ), new Vector3(0.07f, ChairBackTop, 0.07f),
                wood, layer);
            Block(chair, "FrontPost", new Vector3(s * hx, 0.57f, front), new Vector3(0.07f, 1.14f, 0.07f), wood, layer);
        }

        var depth = seatFront - back;
        var midz = (seatFront + back) / 2f;
        var seatY = 0.585f;
        var seat = Block(chair, "Seat", new Vector3(0f, seatY - 0.04f, midz), new Vector3(hx * 2f, TubSide, depth),
            wood, layer, true);
        // The cushion fits inside the arm posts: width (0.565−0.035)×2−0.01 = 1.05. It runs from z
        // −0.26 to 0.34 (depth 0.6, centre 0.04), so it stops short of the back and slightly
        // overhangs the seat front.
        var cw = (hx - 0.035f) * 2f - 0.01f;
        const float cb = -0.26f;
        var cf = seatFront + 0.01f;
        var cd = cf - cb;
        var cmid = (cf + cb) / 2f;
        var pad = Cushion(chair, new Vector3(0f, seatY, cmid), cw, cd, CushionThick, 0.05f, cushion, layer);
        foreach (var s in new[] { -1f, 1f })
        {
            Block(chair, "Stretcher", new Vector3(s * hx, 0.18f, midz), new Vector3(0.035f, 0.035f,
                front - ChairBackZ), wood, layer);
        }

        Block(chair, "Stretcher", new Vector3(0f, FridgeSignWidth, midz), new Vector3(hx * 2f, 0.035f, 0.035f), wood, layer);
        var backRest = Block(chair, "BackRest", new Vector3(0f, 1.25f, ChairBackZ), new Vector3(hx * 2f, 0.3f, 0.04f),
            wood, layer, true);
        Block(chair, "BackRail", new Vector3(0f, 0.925f, ChairBackZ), new Vector3(hx * 2f, 0.06f, 0.035f),
            wood, layer, false);
        // The arms run from the seat back to 0.04 past the seat front, ending at z 0.37.
        var arms = new List<GameObject>();
        var ay0 = back;
        var ay1 = seatFront + 0.04f;
        foreach (var ax in new[] { -1f, 1f })
        {
            arms.Add(Block(chair, "ArmRest", new Vector3(ax * hx, 1.17f, (ay0 + ay1) / 2f),
                new Vector3(ChairArmWidth, 0.06f, ay1 - ay0), wood, layer, true));
        }

        // The seat, cushion, backrest and both arms are the chair's solid parts, passed on
        // together. The tape uses hx+0.035 = 0.6, the outer face of the posts.
        RegisterChair(cell, chair, new[] { seat, pad, backRest, arms[0], arms[1] });
        BuildChairTape(chair, cell, hx + 0.035f, layer);
    }

    /// <summary>
    /// Builds a padded cushion mesh with its bottom at local y 0: a domed top grid with button
    /// dimples, bulging sides and a flat underside. It also adds a box collider, piping around the
    /// top seam and button spheres.
    /// </summary>
    GameObject Cushion(GameObject parent, Vector3 bottom, float width, float depth, float thickness, float puff,
        Material mat, int layer)
    {
        // Rise is 0 at t=0 and t=1 and 1 at t=0.5, with a flat plateau in between; t=0.25 gives
        // 1−0.5⁴ = 0.9375. Multiplying it across u and v keeps the edges low and the middle full.
        static float Rise(float t)
        {
            return 1f - Mathf.Pow(Mathf.Abs(2f * t - 1f), 4f);
        }

        var edge = thickness - puff;
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();

        // Each button adds a Gaussian dip of width about 0.065. Buttons are given in 0..1 cushion
        // coordinates. The summed depth is capped at 1.2×ButtonDimple so that buttons close
        // together do not dig too deep.
        float Dimples(float x, float z)
        {
            var sum = 0f;
            foreach (var c in CushionButtons)
            {
                var dx = x - (c.x - 0.5f) * width;
                var dz = z - (c.y - 0.5f) * depth;
                sum += Mathf.Exp(-(dx * dx + dz * dz) / (0.065f * 0.065f));
            }

            return Mathf.Min(sum, 1.2f) * ButtonDimple;
        }

        // Top height runs from edge (thickness−puff) at the rim up to the full thickness at an
        // undimpled centre.
        float Top(float u, float v)
        {
            var x = (u - 0.5f) * width;
            var z = (v - 0.5f) * depth;
            var rise = Rise(u) * Rise(v);
            return edge + (puff - Dimples(x, z)) * rise;
        }

        // For each of the PocketHalf+1 rim vertices picked by index, Side adds three vertices in
        // order: the rim, a lip at half the rim height pushed outward by SideBulge×Rise, and a
        // base at y 0. The quads between neighbouring steps form two strips: rim to lip, and lip
        // to base.
        void Side(Func<int, int> index, Vector3 outward)
        {
            var first = vertices.Count;
            const float band = SideBulge;
            for (var k = 0; k <= (int)PocketHalf; k++)
            {
                var rim = vertices[index(k)];
                var bulge = band * Rise(k / PocketHalf);
                var lip = new Vector3(rim.x, rim.y * 0.5f, rim.z) + outward * bulge;
                var base_ = new Vector3(rim.x, 0f, rim.z);
                var across = Mathf.Abs(outward.x) > 0.5f ? rim.z : rim.x;
                vertices.Add(rim);
                vertices.Add(lip);
                vertices.Add(base_);
                uv.Add(new Vector2(across, rim.y) / 0.5f);
                uv.Add(new Vector2(across, rim.y * 0.5f) / 0.5f);
                uv.Add(new Vector2(across, 0f) / 0.5f);
            }

            for (var k = 0; k < (int)PocketHalf; k++)
            {
                for (var r = 0; r < 2; r++)
                {
                    var a = first + k * 3 + r;
                    var b = a + 1;
                    var c = a + 3;
                    var d = c + 1;
                    var flat = vertices[c] - vertices[a];
                    // The triangle winding is chosen from the walking direction versus outward, so
                    // each of the four sides faces outward even though the index lambdas walk the
                    // edges in different directions.
                    if (Vector3.Dot(Vector3.Cross(Vector3.down, flat), outward) > 0f)
                    {
                        triangles.AddRange(new[] { a, b, c, b, d, c });
                    }
                    else
                    {
                        triangles.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
            }
        }

        // The top is a (PocketHalf+1)² grid. Row i follows v, which is z, and column j follows u,
        // which is x, so a vertex's index is i×(PocketHalf+1)+j. The UVs divide by 0.5, giving 2
        // texture units per metre.
        for (var i = 0; i <= (int)PocketHalf; i++)
        {
            for (var j = 0; j <= (int)PocketHalf; j++)
            {
                var u = j / PocketHalf;
                var v = i / PocketHalf;
                var p = new Vector3((u - 0.5f) * width, Top(u, v), (v - 0.5f) * depth);
                vertices.Add(p);
                uv.Add(new Vector2(p.x, p.z) / 0.5f);
            }
        }

        for (var i = 0; i < (int)PocketHalf; i++)
        {
            for (var j = 0; j < (int)PocketHalf; j++)
            {
                var a = i * ((int)PocketHalf + 1) + j;
                var b = a + 1;
                var c = a + (int)PocketHalf + 1;
                var d = c + 1;
                triangles.AddRange(new[] { a, c, b, b, c, d });
            }
        }

        // Row 0 is the −z edge (back) and the last row is the +z edge (front). Column 0 is −x
        // (left) and column PocketHalf is +x (right).
        Side(k => k, Vector3.back);
        Side(k => (int)PocketHalf * ((int)PocketHalf + 1) + k, Vector3.forward);
        Side(k => k * ((int)PocketHalf + 1), Vector3.left);
        Side(k => k * ((int)PocketHalf + 1) + (int)PocketHalf, Vector3.right);
        // The underside is a single quad made of four corner vertices at y 0.
        var underside = vertices.Count;
        foreach (var (cx, cz) in new[] { (-0.5f, -0.5f), (0.5f, -0.5f), (-0.5f, 0.5f), (0.5f, 0.5f) })
        {
            vertices.Add(new Vector3(cx * width, 0f, cz * depth));
            uv.Add(new Vector2(cx * width, cz * depth) / 0.5f);
        }

        triangles.AddRange(new[] { underside, underside + 1, underside + 2, underside + 1, underside + 3, underside + 2 });
        var mesh = new Mesh
        {
            name = "BagRoomCushion",
            hideFlags = HideFlags.HideAndDontSave
        };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        var body = new GameObject("Cushion") { layer = layer };
        body.transform.SetParent(parent.transform, false);
        body.transform.localPosition = bottom;
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // The collider is a plain box covering the full thickness, not the domed shape.
        var col = body.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, thickness / 2f, 0f);
        col.size = new Vector3(width, thickness, depth);

        var seam = new List<Vector3>();
        var hw = width / 2f;
        var hd = depth / 2f;
        var corners = new[]
        {
            new Vector3(-hw, edge, -hd), new Vector3(hw, edge, -hd), new Vector3(hw, edge, hd),
            new Vector3(-hw, edge, hd)
        };
        // The seam has 4 edges with 8 samples each, giving 32 points at the rim height edge. The
        // first two points are appended again so the tube path wraps past its start and the loop
        // closes.
        for (var c = 0; c < 4; c++)
        {
            for (var s = 0; s < 8; s++)
            {
                seam.Add(Vector3.Lerp(corners[c], corners[(c + 1) % 4], s / 8f));
            }
        }

        seam.Add(seam[0]);
        seam.Add(seam[1]);
        var piping = new GameObject("Piping") { layer = layer };
        piping.transform.SetParent(body.transform, false);
        piping.AddComponent<MeshFilter>().sharedMesh = Tube(seam.ToArray(), PipingRadius);
        // The piping and buttons fall back to the cushion's own material when their material
        // fields are null.
        piping.AddComponent<MeshRenderer>().sharedMaterial = this.cushionPiping ?? mat;
        foreach (var c in CushionButtons)
        {
            // Each button sits on the generated surface at its dimple centre, raised by 0.002.
            var center = new Vector3((c.x - 0.5f) * width, Top(c.x, c.y) + 0.002f, (c.y - 0.5f) * depth);
            Round(body, "Button", center, new Vector3(0.03f, 0.012f, 0.03f), PrimitiveType.Sphere,
                cushionButton ?? mat, layer);
        }

        return body;
    }

    /// <summary>
    /// Creates an empty child of the room with a local position and a yaw about Y. It serves as the
    /// root for one piece of furniture.
    /// </summary>
    private static GameObject Group(GameObject room, string name, Vector3 localPos, float yaw, int layer)
    {
        var g = new GameObject(name) { layer = layer };
        g.transform.SetParent(room.transform, false);
        g.transform.localPosition = localPos;
        g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return g;
    }
}
