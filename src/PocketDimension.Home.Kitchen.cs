using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BagOfHolding;

/// <summary>
/// The kitchen furniture of the pocket dimension, built from primitives: the counters with their
/// sink, tap, hob and oven, the kettle, the fruit bowl, the fridge and the dining table.
/// </summary>
internal sealed partial class PocketDimension : MonoBehaviour
{
    private void Counters(GameObject g, float length, int layer)
    {
        float sinkX = -0.5f;          // where the sink sits along the run
        float faceZ = 0.31f;          // the cabinets' depth centre
        // holeLeftX and holeRightX are the x edges of the sink opening, 0.27 either side of sinkX.
        // With sinkX = -0.5 they are -0.77 and -0.23, the 0.54 width used for the sink below.
        float holeLeftX = sinkX - 0.27f, holeRightX = sinkX + 0.27f;
        // holeBackZ and holeFrontZ are the z edges of the opening, 0.19 either side of faceZ.
        // With faceZ = 0.31 they are 0.12 and 0.50, so the worktop strips behind and in front of
        // the sink leave a 0.54 by 0.38 hole.
        float holeBackZ = faceZ - 0.19f, holeFrontZ = faceZ + 0.19f;
        float x0 = -length / 2f, x1 = length / 2f, baseH = 0.86f, counterH = 0.68f;
        // Each side base spans from a run end to the opening, so its width goes negative unless
        // length / 2 exceeds 0.77 on this side and 0.23 on the other.
        Block(g, "Base", new Vector3((x0 + holeLeftX) / 2f, baseH / 2f, faceZ), new Vector3(holeLeftX - x0, baseH, 0.6f), homeCabinet, layer);
        Block(g, "Base", new Vector3((holeRightX + x1) / 2f, baseH / 2f, faceZ), new Vector3(x1 - holeRightX, baseH, 0.6f), homeCabinet, layer);
        Block(g, "Base", new Vector3(sinkX, counterH / 2f, faceZ), new Vector3(0.54f, counterH, 0.6f), homeCabinet, layer);
        // Under the sink the cabinet is lower, with a front panel above it.
        Block(g, "BaseFront", new Vector3(sinkX, (counterH + baseH) / 2f, 0.6f), new Vector3(0.54f, baseH - counterH, 0.02f), homeCabinet, layer);
        // The kick plate along the foot of the cupboards.
        NoShadow(Block(g, "Kick", new Vector3(0f, 0.05f, 0.59f), new Vector3(length, 0.1f, ScreamChance), homeBlack, layer, collide: false));
        float topY = 0.88f;
        float zBackEdge = 0f, zFrontEdge = 0.64f;
        // The worktop: two slabs either side of the sink and two strips behind and in front of it.
        Block(g, "Top", new Vector3((x0 - 0.01f + holeLeftX) / 2f, topY, (zBackEdge + zFrontEdge) / 2f), new Vector3(holeLeftX - x0 + 0.01f, 0.04f, zFrontEdge - zBackEdge), homeCounter, layer);
        Block(g, "Top", new Vector3((holeRightX + x1 + 0.01f) / 2f, topY, (zBackEdge + zFrontEdge) / 2f), new Vector3(x1 + 0.01f - holeRightX, 0.04f, zFrontEdge - zBackEdge), homeCounter, layer);
        Block(g, "Top", new Vector3(sinkX, topY, (zBackEdge + holeBackZ) / 2f), new Vector3(0.54f, 0.04f, holeBackZ - zBackEdge), homeCounter, layer);
        Block(g, "Top", new Vector3(sinkX, topY, (holeFrontZ + zFrontEdge) / 2f), new Vector3(0.54f, 0.04f, zFrontEdge - holeFrontZ), homeCounter, layer);

        // Cupboard fronts: the run is broken into doors of about 60 cm.
        int doors = Mathf.RoundToInt(length / 0.6f);
        float step = length / doors;
        for (int i = 0; i < doors; i++)
        {
            float x = x0 + step * (i + 0.5f);
            // The door is 2 cm narrower than its step, leaving a gap between doors. It stands 5 mm
            // proud of the cabinet front at 0.61.
            NoShadow(Block(g, "Door", new Vector3(x, 0.5f, 0.615f), new Vector3(step - 0.02f, ChairSeatDepth, ScreamChance), homeCabinet, layer, collide: false));
            NoShadow(Block(g, "Handle", new Vector3(x + step / 2f - 0.07f, PocketDronePitch, 0.63f), new Vector3(0.015f, 0.12f, 0.015f), metal, layer, collide: false));
        }

        // The sink: a stainless basin with a tap behind it.
        SinkBasin(g, new Vector3(sinkX, 0.9f, faceZ), 0.54f, ShrinkSeconds, 0.19f, layer);
        // The tap foot lands at z 0.085, on the back strip behind the opening, which ends at 0.12.
        SinkTap(g, new Vector3(sinkX, 0.9f, holeBackZ - 0.035f), layer);
        // The hob: a plain black top on the counter, with its rings on it.
        float hobX = 2.4f;
        // hobX is fixed at 2.4 and does not follow length. The 0.6-wide hob sits over the worktop
        // only while x1 reaches 2.7, a run of at least 5.4.
        NoShadow(Block(g, "Hob", new Vector3(hobX, 0.903f, faceZ), new Vector3(0.6f, 0.006f, 0.55f), homeBlack, layer, collide: false));
        foreach (float dx in new[] { -0.14f, 0.14f })
        foreach (float dz in new[] { -0.13f, 0.13f })
        {
            NoShadow(Round(g, "Ring", new Vector3(hobX + dx, 0.907f, faceZ + dz), new Vector3(0.18f, 0.002f, 0.18f), PrimitiveType.Cylinder, radioGrille, layer));
        }

        // The oven below it, with its knobs.
        NoShadow(Block(g, "Oven", new Vector3(hobX, 0.48f, 0.617f), new Vector3(CalendarTall, 0.6f, RugThick), homeBlack, layer, collide: false));
        for (int k = 0; k < 4; k++)
        {
            // The offsets -0.21, -0.07, 0.07 and 0.21 centre the four knobs on hobX.
            NoShadow(Round(g, "Knob", new Vector3(hobX - 0.21f + k * 0.14f, 0.84f, 0.63f), new Vector3(0.035f, ScreamChance, 0.035f), PrimitiveType.Cylinder, metal, layer));
        }

        // Wall cupboards on either side of the sink.
        foreach ((float a, float b) in new[] { (x0, sinkX - 0.8f), (sinkX + 0.8f, x1) })
        {
            // This skips a span that is too narrow, or negative when the run ends inside the 1.6 m
            // gap kept clear over the sink.
            if (b - a < 0.3f) { continue; }
            Block(g, "WallCupboard", new Vector3((a + b) / 2f, 1.8f, 0.18f), new Vector3(b - a, 0.7f, 0.34f), homeCabinet, layer);
            // A 2 m span gets four 0.5 m doors, and a narrow span still gets one.
            int n = Mathf.Max(1, Mathf.RoundToInt((b - a) / 0.5f));
            for (int i = 0; i < n; i++)
            {
                float x = a + (b - a) * (i + 0.5f) / n;
                NoShadow(Block(g, "Door", new Vector3(x, 1.8f, 0.352f), new Vector3((b - a) / n - 0.02f, ChairSeatDepth, 0.006f), homeCabinet, layer, collide: false));
                NoShadow(Block(g, "Handle", new Vector3(x - (b - a) / n / 2f + 0.06f, 1.55f, 0.36f), new Vector3(0.015f, 0.1f, 0.015f), metal, layer, collide: false));
            }
        }

        // The kettle on the counter.
        Kettle(Group(g, "Kettle", new Vector3(-1.2f, 0.9f, 0.25f), 200f, layer), layer);
        // The fruit bowl.
        FruitBowl(Group(g, "FruitBowl", new Vector3(-2.2f, 0.9f, 0.3f), 15f, layer), layer);

        // A tea towel hanging on the oven front.
        NoShadow(Block(g, "TeaTowel", new Vector3(hobX, 0.72f, 0.632f), new Vector3(0.22f, 0.3f, 0.006f), homeTowel, layer, collide: false));
    }

    private void HomeFridge(GameObject g, int layer)
    {
        // The body, on the floor.
        Block(g, "Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.75f, 1.8f, 0.68f), homePorcelain, layer);
        // Its two doors: a seam across the middle, a freezer up top and the fridge under it.
        NoShadow(Block(g, "Line", new Vector3(0f, 1.18f, 0.342f), new Vector3(0.74f, 0.008f, FridgeDoorGap), homeCounter, layer, collide: false));
        foreach (float handleY in new[] { 0.75f, 1.45f })
        {
            NoShadow(Block(g, "Handle", new Vector3(-0.3f, handleY, 0.36f), new Vector3(FridgeWall, 0.32f, FridgeWall), metal, layer, collide: false));
        }
        // A note held on by a magnet.
        GameObject note = Group(g, "Note", new Vector3(0.1f, 1.5f, 0.343f), 180f, layer);
        // Setting localRotation here replaces whatever rotation Group gave the note. Because it is
        // turned 180 degrees, the children's negative local z points away from the fridge, so the
        // magnet and the words sit in front of the paper.
        note.transform.localRotation = Quaternion.Euler(0f, 180f, -5f);
        NoShadow(Block(note, "Paper", Vector3.zero, new Vector3(0.13f, 0.13f, 0.002f), homeNotePaper, layer, collide: false));
        NoShadow(Block(note, "Curl", new Vector3(0f, -0.058f, -0.002f), new Vector3(0.13f, 0.014f, 0.002f), homeNotePaper, layer, collide: false));
        NoShadow(Round(note, "Magnet", new Vector3(0.035f, 0.05f, -0.006f), new Vector3(0.028f, 0.028f, ScreamChance), PrimitiveType.Sphere, homeMagnet, layer));
        // The font is null when there is no local player or cursor tip.
        TMP_FontAsset hotFont = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null ? WheelController.LocalPlayer.cursorTip.font : null;
        TextMeshPro words = Text(note, "Words", new Vector3(0f, -0.006f), new Vector2(0.11f, 0.095f),
            "Don't forget to buy milk <u>this time</u>!", new Color(0.12f, DroneVolume, ShrinkSeconds), hotFont, layer);
        words.fontStyle = FontStyles.Italic;
        words.enableWordWrapping = true;
        words.transform.localPosition = new Vector3(0f, -0.006f, -0.003f); // in front of the paper
    }

    private void DiningTable(GameObject g, int layer)
    {
        // The top spans 0.72 to 0.76, so the 0.72 legs reach its underside and the flowers stand
        // on its surface.
        Block(g, "Top", new Vector3(0f, 0.74f, 0f), new Vector3(1.6f, 0.04f, 0.9f), homeOak, layer);
        foreach (float lx in new[] { -0.72f, 0.72f })
        foreach (float lz in new[] { -0.38f, 0.38f })
        {
            Block(g, "Leg", new Vector3(lx, 0.36f, lz), new Vector3(0.05f, 0.72f, 0.05f), homeOak, layer, collide: false);
        }
        // And the chairs around it, two on each long side, facing the table.
        foreach (float chairX in new[] { -0.4f, 0.4f })
        foreach (float side in new[] { -1f, 1f })
        {
            // chairX is the x position along the table. The chairs stand at z ±0.62, outside the
            // table's 0.45 half-depth.
            HomeChair(Group(g, "Chair", new Vector3(chairX, 0f, side * 0.62f), side > 0f ? 180f : 0f, layer), layer);
        }
        TableFlowers(Group(g, "Flowers", new Vector3(0.05f, 0.76f, -0.04f), 20f, layer), layer);
    }

    private void SinkBasin(GameObject g, Vector3 top, float w, float d, float deep, int layer)
    {
        // With deep = 0.19 and the rim at 0.9, the floor sits at 0.71, just above the lowered
        // cabinet top at 0.68. A basin deeper than 0.22 would cut into that cabinet.
        float bottom = top.y - deep;
        Material steel = homeSteel;
        Block(g, "SinkSide", new Vector3(top.x - w / 2f + 0.006f, bottom + deep / 2f, top.z), new Vector3(0.012f, deep, d), steel, layer);
        Block(g, "SinkSide", new Vector3(top.x + w / 2f - 0.006f, bottom + deep / 2f, top.z), new Vector3(0.012f, deep, d), steel, layer);
        Block(g, "SinkSide", new Vector3(top.x, bottom + deep / 2f, top.z - d / 2f + 0.006f), new Vector3(w, deep, 0.012f), steel, layer);
        Block(g, "SinkSide", new Vector3(top.x, bottom + deep / 2f, top.z + d / 2f - 0.006f), new Vector3(w, deep, 0.012f), steel, layer);
        Block(g, "SinkBottom", new Vector3(top.x, bottom + 0.006f, top.z), new Vector3(w, 0.012f, d), steel, layer);
        // and a steel lip just above the rim.
        float lipY = top.y + 0.003f;
        // Each lip is 3 cm wide and overlaps the wall by 5 mm. The side lips are 6 cm longer than
        // d to cover the corners.
        NoShadow(Block(g, "SinkLip", new Vector3(top.x - w / 2f - 0.015f + 0.005f, lipY, top.z), new Vector3(0.03f, 0.006f, d + 0.06f), steel, layer, collide: false));
        NoShadow(Block(g, "SinkLip", new Vector3(top.x + w / 2f + 0.015f - 0.005f, lipY, top.z), new Vector3(0.03f, 0.006f, d + 0.06f), steel, layer, collide: false));
        NoShadow(Block(g, "SinkLip", new Vector3(top.x, lipY, top.z - d / 2f - 0.015f + 0.005f), new Vector3(w, 0.006f, 0.03f), steel, layer, collide: false));
        NoShadow(Block(g, "SinkLip", new Vector3(top.x, lipY, top.z + d / 2f + 0.015f - 0.005f), new Vector3(w, 0.006f, 0.03f), steel, layer, collide: false));
        // The drain: a cross in the bowl's floor, and the plug on its chain.
        Vector3 drain = new Vector3(top.x, bottom + 0.012f + 0.001f, top.z - 0.03f);
        NoShadow(Round(g, "Drain", drain, new Vector3(0.075f, 0.002f, 0.075f), PrimitiveType.Cylinder, steel, layer));
        NoShadow(Round(g, "DrainHole", drain + Vector3.up * 0.0015f, new Vector3(0.05f, 0.002f, 0.05f), PrimitiveType.Cylinder, homeBlack, layer));
        NoShadow(Block(g, "DrainBar", drain + Vector3.up * 0.003f, new Vector3(0.05f, 0.002f, 0.006f), steel, layer, collide: false));
        NoShadow(Block(g, "DrainBar", drain + Vector3.up * 0.003f, new Vector3(0.006f, 0.002f, 0.05f), steel, layer, collide: false));
        Vector3 plugAt = new Vector3(top.x + w / 2f - 0.06f, bottom + 0.012f + 0.006f, top.z + d / 2f - 0.07f);
        NoShadow(Round(g, "Plug", plugAt, new Vector3(0.045f, 0.006f, 0.045f), PrimitiveType.Cylinder, homeBlack, layer));
        for (int i = 0; i < 7; i++)
        {
            // The seven links fill t from 1/8 to 7/8, leaving the ends to the plug and drain. The
            // sine lifts the middle 8 mm and the ends 4 mm.
            float t = (i + 1) / 8f;
            Vector3 link = Vector3.Lerp(plugAt, drain, t) + Vector3.up * (0.004f + Mathf.Sin(t * Mathf.PI) * 0.004f);
            NoShadow(Round(g, "PlugChain", link, Vector3.one * 0.008f, PrimitiveType.Sphere, steel, layer));
        }
    }

    /// <summary>
    /// The arc is a half circle centred 8 cm forward of the pillar top, with radius DroneVolume /
    /// 2. Its first point meets the pillar top only while that radius is 0.08. It ends the same
    /// distance in front of its centre, at the same 0.17 height, and the spout drops from there.
    /// </summary>
    private void SinkTap(GameObject g, Vector3 foot, int layer)
    {
        // A pillar tap with a swan neck arching forward over the sink.
        Material steel = homeSteel;
        NoShadow(Round(g, "TapBase", foot + new Vector3(0f, 0.008f, 0f), new Vector3(0.06f, 0.008f, 0.06f), PrimitiveType.Cylinder, steel, layer));
        Rail(g, foot + Vector3.up * 0.01f, foot + Vector3.up * 0.17f, steel, layer, 0.014f);
        Vector3 arcEnd = foot + new Vector3(0f, 0.17f, 0.08f);
        Vector3 prev = foot + Vector3.up * 0.17f;
        Vector3 lever;
        for (int i = 1; i <= 8; i++)
        {
            float a = Mathf.PI * i / 8f;
            Vector3 point = arcEnd + new Vector3(0f, Mathf.Sin(a) * DroneVolume / 2f, -Mathf.Cos(a) * DroneVolume / 2f);
            Rail(g, prev, point, steel, layer, 0.011f);
            prev = point;
        }
        Rail(g, prev, prev + Vector3.down * 0.04f, steel, layer, 0.012f);
        NoShadow(Round(g, "TapNozzle", prev + Vector3.down * 0.045f, new Vector3(0.022f, 0.006f, 0.022f), PrimitiveType.Cylinder, homeBlack, layer));
        lever = foot + new Vector3(0.022f, 0.09f, 0f);
        // Its lever: a hub on the pillar and a short arm off it.
        NoShadow(Round(g, "TapLeverHub", lever, new Vector3(0.024f, 0.014f, 0.024f), PrimitiveType.Sphere, steel, layer));
        Rail(g, lever, lever + new Vector3(0.07f, 0.035f, 0.01f), steel, layer, 0.006f);
    }

    private void Kettle(GameObject g, int layer)
    {
        GameObject R(string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material mat)
        {
            GameObject o = Round(g, name, at, scale, shape, mat, layer);
            NoShadow(o);
            return o;
        }
        Material m = homeKettle;
        // Its stand: a disc and a short cord going off its back.
        R("KettleStand", new Vector3(0f, 0.009f, 0f), new Vector3(0.18f, 0.009f, 0.18f), PrimitiveType.Cylinder, homeBlack);
        R("KettleCord", new Vector3(0f, 0.004f, -0.11f), new Vector3(0.012f, 0.004f, 0.05f), PrimitiveType.Sphere, homeBlack);
        // The body: stacked discs, widest at the bottom and narrowing to the top.
        float topY = FlipFlopTop;
        // A Unity cylinder is two units tall, so a y scale of hh / 2 gives a disc hh high. Each
        // disc is centred half its height above the running topY. The stack adds 0.202 above
        // FlipFlopTop, and the lid sits on the final topY.
        foreach ((float wd, float hh) in new[] { (0.165f, 0.012f), (DroneVolume, 0.07f), (0.152f, 0.05f), (0.142f, 0.04f), (0.13f, 0.03f) })
        {
            R("KettleBody", new Vector3(0f, topY + hh / 2f, 0f), new Vector3(wd, hh / 2f, wd), PrimitiveType.Cylinder, m);
            topY += hh;
        }
        // A steel band round the base, above the stand.
        R("KettleBottomBand", new Vector3(0f, 0.024f, 0f), new Vector3(0.168f, 0.004f, 0.168f), PrimitiveType.Cylinder, homeSteel);
        // The domed lid with its steel rim and knob.
        R("KettleLid", new Vector3(0f, topY, 0f), new Vector3(0.128f, 0.03f, 0.128f), PrimitiveType.Sphere, m);
        R("KettleLidRim", new Vector3(0f, topY + 0.001f, 0f), new Vector3(0.132f, 0.002f, 0.132f), PrimitiveType.Cylinder, homeSteel);
        R("KettleKnob", new Vector3(0f, topY + 0.017f, 0.01f), new Vector3(0.035f, ScreamChance, 0.022f), PrimitiveType.Sphere, homeBlack);
        // A little window in the side, with the water behind it.
        NoShadow(Block(g, "KettleWindow", new Vector3(0.078f, 0.1f, 0f), new Vector3(0.006f, 0.13f, 0.022f), homeKettleWater, layer, collide: false));
        for (int i = 0; i < 4; i++)
        {
            NoShadow(Block(g, "KettleMark", new Vector3(0.0815f, 0.055f + i * 0.03f, 0.009f), new Vector3(0.002f, 0.003f, 0.01f), homeBlack, layer, collide: false));
        }
        // The spout, forward and up, with its own mouth.
        R("KettleSpout", new Vector3(0f, 0.17f, 0.075f), new Vector3(0.04f, 0.03f, 0.03f), PrimitiveType.Cylinder, m)
            .transform.localRotation = Quaternion.Euler(LanternFogPath, 0f, 0f);
        R("KettleSpoutMouth", new Vector3(0f, 0.19f, 0.094f), new Vector3(0.03f, 0.008f, FlipFlopTop), PrimitiveType.Sphere, homeBlack);

        // The handle: a black loop off the back.
        Material handle = homeBlack;
        Vector3 handleFoot = new Vector3(0f, 0.05f, -0.075f);
        Vector3 handleTop = new Vector3(0f, 0.2f, -0.06f);
        Rail(g, handleFoot, handleFoot + new Vector3(0f, 0f, -0.045f), handle, layer, 0.012f);
        Rail(g, handleFoot + new Vector3(0f, 0f, -0.045f), new Vector3(0f, 0.17f, -0.115f), handle, layer, 0.014f);
        Rail(g, new Vector3(0f, 0.17f, -0.115f), new Vector3(0f, 0.215f, -0.1f), handle, layer, 0.014f);
        Rail(g, new Vector3(0f, 0.215f, -0.1f), handleTop, handle, layer, 0.012f);

        // The switch at the back, with its light.
        R("KettleSwitch", new Vector3(0f, 0.045f, -0.125f), new Vector3(0.022f, 0.012f, 0.02f), PrimitiveType.Sphere, homeBlack);
        R("KettleSwitchLight", new Vector3(0f, 0.052f, -0.132f), new Vector3(0.008f, 0.004f, 0.006f), PrimitiveType.Sphere, homeToyB);
    }

    private void FruitBowl(GameObject g, int layer)
    {
        GameObject R(string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material mat)
        {
            GameObject o = Round(g, name, at, scale, shape, mat, layer);
            NoShadow(o);
            return o;
        }
        // A banana's curve and its thickness along its length.
        Vector3 Point(float u) => new Vector3(0.2f * u, 0.032f * ((2f * u - 1f) * (2f * u - 1f) - 1f), 0f);
        // The thickness is 0.034 at the middle and falls to a quarter, 0.0085, at both ends.
        float Thick(float u) => 0.034f * (1f - 0.75f * Mathf.Pow(Mathf.Abs(2f * u - 1f), 3f));

        // The bowl: a wooden foot, stepped sides and a rim.
        R("BowlFoot", new Vector3(0f, 0.008f, 0f), new Vector3(0.11f, 0.008f, 0.11f), PrimitiveType.Cylinder, homeBowlWood);
        R("BowlSide", new Vector3(0f, 0.028f, 0f), new Vector3(0.17f, 0.014f, 0.17f), PrimitiveType.Cylinder, homeBowlWood);
        R("BowlSide", new Vector3(0f, 0.05f, 0f), new Vector3(FridgeSignWidth, 0.012f, FridgeSignWidth), PrimitiveType.Cylinder, homeBowlWood);
        R("BowlSide", new Vector3(0f, 0.068f, 0f), new Vector3(0.29f, ScreamChance, 0.29f), PrimitiveType.Cylinder, homeBowlWood);
        R("BowlRim", new Vector3(0f, 0.08f, 0f), new Vector3(0.31f, 0.006f, 0.31f), PrimitiveType.Cylinder, homeBowlWood);
        R("BowlInside", new Vector3(0f, 0.0865f, 0f), new Vector3(0.27f, 0.002f, 0.27f), PrimitiveType.Cylinder, homeBowlInside);

        // The apple: a red sphere, a dip and a little stalk on top, and a leaf off it.
        Vector3 ap = new Vector3(-0.06f, 0.12f, 0.035f);
        R("Apple", ap, new Vector3(0.074f, 0.066f, 0.074f), PrimitiveType.Sphere, homeApple);
        R("AppleDip", ap + new Vector3(0f, 0.03f, 0f), new Vector3(0.022f, 0.008f, 0.022f), PrimitiveType.Sphere, homeFruitStalk);
        R("AppleBottom", ap + new Vector3(0f, -0.031f, 0f), new Vector3(0.016f, 0.005f, 0.016f), PrimitiveType.Sphere, homeFruitStalk);
        R("AppleStalk", ap + new Vector3(0.003f, 0.041f, 0f), new Vector3(0.004f, 0.011f, 0.004f), PrimitiveType.Cylinder, homeFruitStalk)
            .transform.localRotation = Quaternion.Euler(0f, 0f, -18f);
        R("AppleLeaf", ap + new Vector3(0.016f, 0.046f, 0.004f), new Vector3(0.03f, 0.004f, 0.014f), PrimitiveType.Sphere, homeStem)
            .transform.localRotation = Quaternion.Euler(0f, -25f, 20f);

        // The orange, slightly taller than wide, with a small top.
        Vector3 og = new Vector3(0.055f, 0.123f, 0.045f);
        R("Orange", og, new Vector3(0.074f, 0.071f, 0.074f), PrimitiveType.Sphere, homeOrange);
        R("OrangeTop", og + new Vector3(0f, 0.035f, 0f), new Vector3(0.014f, 0.004f, 0.014f), PrimitiveType.Sphere, homeStem);

        // The pear: a round bottom, a narrower top and a stalk.
        Vector3 pb = new Vector3(0f, 0.121f, -0.06f);
        R("Pear", pb, new Vector3(0.068f, 0.066f, 0.068f), PrimitiveType.Sphere, homePear);
        R("PearTop", pb + new Vector3(0.004f, 0.042f, 0f), new Vector3(0.044f, 0.052f, 0.044f), PrimitiveType.Sphere, homePear);
        R("PearStalk", pb + new Vector3(0.008f, 0.077f, 0f), new Vector3(0.004f, 0.012f, 0.004f), PrimitiveType.Cylinder, homeFruitStalk)
            .transform.localRotation = Quaternion.Euler(0f, 0f, -12f);

        // A bunch of three bananas off one stalk, each a curved chain of segments.
        Vector3 bnTip = new Vector3(-0.1f, 0.199f, 0.03f);
        GameObject stalk = Round(g, "BananaStalk", bnTip + new Vector3(-0.014f, 0.006f, 0f),
            new Vector3(0.016f, 0.016f, 0.016f), PrimitiveType.Cylinder, homeFruitStalk, layer);
        stalk.transform.localRotation = Quaternion.Euler(0f, 0f, 70f);
        NoShadow(stalk);
        for (int bnch = 0; bnch < 3; bnch++)
        {
            // Only the middle banana is raised, by 12 mm. The turns are -11, 2 and 15 degrees.
            GameObject b = Group(g, "Banana", bnTip + new Vector3(0f, bnch == 1 ? 0.012f : 0f, 0f),
                2f + (bnch - 1) * 13f, layer);
            // This multiplies onto the rotation from Group, so the tilt adds to the banana's turn
            // instead of replacing it.
            b.transform.localRotation *= Quaternion.Euler((bnch - 1) * 10f, 0f, 0f);
            for (int k = 0; k < 12; k++)
            {
                float t0 = k / 12f, t1 = (k + 1) / 12f;
                float thick = Thick((t0 + t1) / 2f);
                // Only the first two segments, ending at t1 = 0.083 and 0.167, get the pear colour
                // at the stalk end.
                Material m = t1 < 0.17f ? homePear : homeBanana;
                Rail(b, Point(t0), Point(t1), m, layer, thick / 2f);
                // Spheres at each inner joint fill the gaps between straight segments. The first
                // point is skipped because the neck sphere covers it.
                if (k > 0)
                {
                    NoShadow(Round(b, "BananaJoint", Point(t0), Vector3.one * Thick(t0),
                        PrimitiveType.Sphere, m, layer));
                }
            }
            NoShadow(Round(b, "BananaTip", Point(1f) + new Vector3(0.004f, 0.002f, 0f),
                new Vector3(0.012f, 0.012f, 0.012f), PrimitiveType.Sphere, homeFruitStalk, layer));
            NoShadow(Round(b, "BananaNeck", Point(0f), Vector3.one * 0.012f,
                PrimitiveType.Sphere, homeFruitStalk, layer));
        }

        // The grapes: rings of berries along a stalk, thinning towards the end.
        System.Random rng = new System.Random(7);
        Vector3 gStart = new Vector3(0.06f, 0.122f, -0.05f), gEnd = new Vector3(0.18f, 0.093f, -0.1f);
        R("GrapeStalk", gStart + new Vector3(-0.012f, 0.012f, 0.004f),
            new Vector3(0.005f, 0.016f, 0.005f), PrimitiveType.Cylinder, homeFruitStalk)
            .transform.localRotation = Quaternion.Euler(0f, 0f, 60f);
        for (int row = 0; row < 5; row++)
        {
            float t = row / 4f;
            Vector3 c = Vector3.Lerp(gStart, gEnd, t) + Vector3.down * (0.012f * t * t);
            float spread = 0.032f * (1f - 0.65f * t);
            // Berries per ring shrink along the stalk: 6, 5, 4, 3 and 2 for t = 0, 0.25, 0.5, 0.75
            // and 1. Max keeps at least one.
            int ringN = Mathf.Max(1, Mathf.RoundToInt(6f * (1f - 0.7f * t)));
            for (int gi = 0; gi < ringN; gi++)
            {
                // The half-step offset per row staggers each ring against the one before.
                float a = (gi + row * 0.5f) * Mathf.PI * 2f / ringN;
                Vector3 at = new Vector3(0f, Mathf.Cos(a) * spread * 0.8f, Mathf.Sin(a) * spread);
                // A ring of one berry would still be pushed off-centre by the angle, so it goes on
                // the stalk line itself.
                if (ringN == 1) { at = Vector3.zero; }
                float s = 0.024f + (float)rng.NextDouble() * 0.005f;
                R("Grape", c + at, new Vector3(s, s * 1.1f, s), PrimitiveType.Sphere, homeGrape);
            }
        }
    }
}
