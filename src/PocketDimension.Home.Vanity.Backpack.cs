/*
 * Builds the home's decorative fixtures out of primitives: a toilet, a bathroom vanity, a child's
 * backpack and a glowstick with its light. Each builder takes a parent GameObject and a layer.
 * Before reading any material field, each one makes sure its material set (bathroom or bedroom)
 * exists; these sets are created once and kept in fields. Pieces are then placed through the
 * Round, Block, Rail, PanelPiece and RodPiece helpers, at offsets in the parent's local space, and
 * most trim goes through NoShadow. The backpack groups its pieces under its own tilted child with
 * a hinged lid child, and the glowstick hands its light and tube renderer to the home building
 * when one is set.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds the toilet on g with the bowl toward +z and the tank toward -z, so the fixture's back
    /// faces -z.
    /// </summary>
    private void Toilet(GameObject g, int layer)
    {
        // The porcelain, sheet and chrome fields read below are filled by this call, so it has to
        // run before any piece is made.
        EnsureBathroomMaterials();
        Material porcelain = homePorcelain;
        // A single box collider on the root, offset slightly toward the tank at -z, is the
        // collider added here for the whole toilet.
        BoxCollider col = g.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, SmallChairWidth, -0.02f);
        col.size = new Vector3(SmallChairWidth, 0.84f, CalendarTall);

        // The foot is a thin disc lying on the floor, shifted 0.06 forward to sit under the bowl.
        NoShadow(Round(g, "Foot", new Vector3(0f, 0.008f, 0.06f), new Vector3(0.28f, 0.008f, 0.36f), PrimitiveType.Cylinder, porcelain, layer));

        NoShadow(Round(g, "Pedestal", new Vector3(0f, 0.17f, 0.07f), new Vector3(PocketDroneVolume, 0.17f, 0.3f), PrimitiveType.Cylinder, porcelain, layer));

        // The bowl sphere is flattened to 0.2 in y. BowlTop, Seat and Lid stack above it at 0.395,
        // 0.41 and 0.428, so each one sits just over the one before.
        NoShadow(Round(g, "Bowl", new Vector3(0f, 0.33f, 0.1f), new Vector3(ShrinkSeconds, 0.2f, 0.48f), PrimitiveType.Sphere, porcelain, layer));
        NoShadow(Round(g, "BowlTop", new Vector3(0f, 0.395f, 0.1f), new Vector3(0.37f, RugThick, FridgeDepth), PrimitiveType.Cylinder, porcelain, layer));
        NoShadow(Round(g, "Seat", new Vector3(0f, 0.41f, 0.1f), new Vector3(ShrinkSeconds, 0.008f, 0.47f), PrimitiveType.Cylinder, homeSheet, layer));
        NoShadow(Round(g, "Lid", new Vector3(0f, 0.428f, 0.105f), new Vector3(0.37f, ScreamChance, FridgeDepth), PrimitiveType.Cylinder, porcelain, layer));
        // two hinge knuckles behind the bowl
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Round(g, "Hinge", new Vector3(side * TubSide, 0.425f, -0.13f), new Vector3(0.03f, 0.02f, 0.03f), PrimitiveType.Sphere, bathChrome, layer));

        // Tank: a neck, the rectangular cistern and its lid.
        NoShadow(Block(g, "Neck", new Vector3(0f, SmallChairWidth, -0.15f), new Vector3(PocketDroneVolume, 0.1f, 0.1f), porcelain, layer, false));
        // The cistern is centred at 0.62 with height 0.36, so its top is 0.80. That equals 0.815 -
        // 0.03/2, the bottom of the lid block, so the lid rests exactly on it.
        NoShadow(Block(g, "Cistern", new Vector3(0f, 0.62f, -0.22f), new Vector3(SmallChairWidth, 0.36f, 0.17f), porcelain, layer, false));
        NoShadow(Block(g, "CisternLid", new Vector3(0f, 0.815f, -0.215f), new Vector3(0.45f, 0.03f, 0.19f), porcelain, layer, false));
        // The flush button: a chrome puck on the cistern lid, with a smaller
        // disc on top of it.
        NoShadow(Round(g, "Flush", new Vector3(0f, 0.832f, -0.21f), new Vector3(0.05f, PipingRadius, 0.05f), PrimitiveType.Cylinder, bathChrome, layer));
        // The inner disc is 0.004 above the puck's 0.832 and shifted in x by ScreamChance, so it
        // sits off-centre on top.
        NoShadow(Round(g, "FlushInner", new Vector3(ScreamChance, 0.836f, -0.21f), new Vector3(0.022f, FridgeDoorGap, 0.04f), PrimitiveType.Cylinder, bathChrome, layer));

        // The roll holder beside the cistern: a chrome bracket and bar, the
        // roll on it, and its loose end hanging down.
        Vector3 beak = new Vector3(0.36f, PocketDronePitch, -0.28f);
        // This short rail runs from 0.025 behind beak out to beak and forms the wall bracket. The
        // next rail starts at the same point and runs 0.12 along +x as the bar.
        Rail(g, beak + new Vector3(0f, 0f, -0.025f), beak, bathChrome, layer, 0.008f);
        Rail(g, beak, beak + new Vector3(0.12f, 0f, 0f), bathChrome, layer, PipingRadius);
        // The roll is centred 0.06 along the bar, half its 0.12 length. It is turned about z by
        // HomeArrivalYaw, the same turn used for the towel fold and glowstick, so it lies along
        // the bar.
        GameObject roll = Round(g, "Roll", beak + new Vector3(0.06f, -0.01f, ScreamChance), new Vector3(0.11f, 0.05f, 0.11f), PrimitiveType.Cylinder, homeSheet, layer);
        roll.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
        NoShadow(roll);
        // The loose sheet hangs 0.09 below the beak and 0.062 in front of it, as a block only
        // 0.002 thick.
        NoShadow(Block(g, "RollSheet", beak + new Vector3(0.06f, -0.09f, 0.062f), new Vector3(0.1f, DroneVolume, 0.002f), homeSheet, layer, false));
    }

    // --- The vanity ------------------------------------------------------------
    // The wooden cabinet under a countertop basin, with the mirror, a shelf
    // and the towel bar. 0.8m wide.
    private void Vanity(GameObject g, int layer)
    {
        // Called first so the bathroom material fields used below already exist.
        EnsureBathroomMaterials();
        // The cabinet box with a dark kick board and door gaps, two panelled
        // doors with brass knobs.
        Block(g, "Cupboard", new Vector3(0f, 0.43f, 0f), new Vector3(0.8f, 0.78f, 0.5f), homeOak, layer, true);
        // Only Cupboard and Top are built with true as the last Block argument and kept out of
        // NoShadow; the trim from here on gets false and no shadow. The kick board sits at z 0.23
        // and is 0.02 thick, so it spans 0.22 to 0.24, recessed behind the cupboard's front face
        // at 0.25 (half of 0.5).
        NoShadow(Block(g, "Kick", new Vector3(0f, 0.04f, 0.23f), new Vector3(0.78f, TubSide, 0.02f), homeOakDark, layer, false));
        // This black sheet sits at 0.2505, just in front of the 0.25 face, so it shows wherever
        // the door panels leave a gap.
        NoShadow(Block(g, "Gaps", new Vector3(0f, 0.45f, 0.2505f), new Vector3(TubWide, ChairSeatDepth, 0.002f), homeBlack, layer, false));
        foreach (float side in new[] { -1f, 1f })
        {
            // With side = ±1, each pass builds one door centred at x ±0.2 on the cabinet front.
            var door = new Vector3(side * 0.2f, 0.45f, 0.25f);
            PanelFront(g, door, 0.37f, 0.64f, 1, null, layer);
            // The knobs sit at x ±0.04, near the centre line, which is the inner edge of each
            // door. Their z of 0.268 keeps them proud of the panels.
            BrassKnob(g, new Vector3(side * 0.04f, 0.7f, 0.268f), layer);
        }
        // The countertop over the cabinet, with the basin set into it.
        Block(g, "Top", new Vector3(0f, 0.84f, ScreamChance), new Vector3(0.84f, 0.04f, 0.52f), homePorcelain, layer, true);
        // The basin's origin is at y 0.86, the countertop's upper face (0.84 + 0.04/2), so the
        // basin pieces are offset upward from the counter surface.
        Vector3 bowl = new Vector3(0f, 0.86f, 0.04f);
        NoShadow(Round(g, "Basin", bowl + new Vector3(0f, 0.05f, 0f), new Vector3(0.44f, 0.05f, TubWaterY), PrimitiveType.Cylinder, homePorcelain, layer));
        // The inner disc in grout colour forms the visible hollow of the basin, and the plug sits
        // 0.002 above it, 0.02 forward.
        NoShadow(Round(g, "BasinBowl", bowl + new Vector3(0f, 0.1f, 0f), new Vector3(0.39f, FridgeDoorInset, 0.29f), PrimitiveType.Cylinder, bathGrout, layer));
        NoShadow(Round(g, "BasinPlug", bowl + new Vector3(0f, 0.102f, 0.02f), new Vector3(0.035f, 0.002f, 0.035f), PrimitiveType.Cylinder, bathChrome, layer));
        // The chrome faucet: an upright bar, a spout bent down at its end,
        // and a short lever behind.
        Vector3 rail = new Vector3(0f, 0.86f, -0.18f);
        // The faucet rails join end to end. The upright rises from the counter. At height 0.155
        // the spout runs 0.13 forward, then drops to 0.13 at z 0.14. The lever rises from 0.17 and
        // angles back to -0.06. The radii narrow from 0.014 to 0.011 to ScreamChance along the
        // spout.
        Rail(g, rail, rail + Vector3.up * DroneVolume, bathChrome, layer, 0.014f);
        Rail(g, rail + Vector3.up * 0.155f, rail + new Vector3(0f, 0.155f, 0.13f), bathChrome, layer, 0.011f);
        Rail(g, rail + new Vector3(0f, 0.155f, 0.13f), rail + new Vector3(0f, 0.13f, 0.14f), bathChrome, layer, ScreamChance);
        Rail(g, rail + Vector3.up * 0.17f, rail + new Vector3(0f, 0.19f, -0.06f), bathChrome, layer, PipingRadius);
        // soap on its own slim dish
        NoShadow(Round(g, "SoapDish", new Vector3(0.3f, 0.865f, -0.1f), new Vector3(0.1f, PipingRadius, 0.07f), PrimitiveType.Cylinder, bathChrome, layer));
        // The soap sits 0.012 above the dish centre and is a flattened sphere, so it rests on the
        // dish.
        NoShadow(Round(g, "Soap", new Vector3(0.3f, 0.877f, -0.1f), new Vector3(0.075f, 0.014f, 0.05f), PrimitiveType.Sphere, homePetalPink, layer));
        // The mirror: a back plate and the glass, framed in oak.
        Vector3 mirror = new Vector3(0f, 1.55f, -0.24f);
        // The mirror is layered front to back: the back plate at z -0.24, the glass 0.008 in front
        // of it, and the frame strips RugThick in front.
        NoShadow(Block(g, "MirrorBack", mirror, new Vector3(0.7f, 0.8f, RugThick), homeOakDark, layer, false));
        NoShadow(Block(g, "Mirror", mirror + new Vector3(0f, 0f, 0.008f), new Vector3(0.62f, PocketDronePitch, FridgeDoorGap), bathMirror, layer, false));
        foreach (float v in new[] { -1f, 1f })
        {
            // With v = ±1, each pass adds a horizontal strip at ±ShrinkSeconds and a vertical
            // strip at x ±0.335. A 0.045-wide side strip there covers 0.3125 to 0.3575, against
            // the glass edge at 0.31 and the back-plate edge at 0.35.
            NoShadow(Block(g, "MirrorFrame", mirror + new Vector3(0f, v * ShrinkSeconds, RugThick), new Vector3(PocketDronePitch, 0.045f, 0.02f), homeOak, layer, false));
            NoShadow(Block(g, "MirrorFrame", mirror + new Vector3(v * 0.335f, 0f, RugThick), new Vector3(0.045f, 0.8f, 0.02f), homeOak, layer, false));
        }
        // Below the mirror: a shelf with a toothbrush mug and a soap pump
        var shelf = new Vector3(0f, 1.1f, -0.19f);
        // The shelf at y 1.1 sits just under the mirror's back plate, whose bottom is 1.55 - 0.8/2
        // = 1.15.
        NoShadow(Block(g, "Shelf", shelf, new Vector3(0.6f, 0.02f, 0.12f), homePorcelain, layer, false));
        foreach (float side in new[] { -1f, 1f })
        {
            // The brackets sit at x ±0.25, inside the shelf's 0.6 width, and hang 0.03 below and
            // behind it.
            NoShadow(Block(g, "ShelfBracket", shelf + new Vector3(side * 0.25f, -0.03f, -0.03f), new Vector3(0.015f, 0.05f, 0.05f), bathChrome, layer, false));
        }
        // The mug and both brushes are placed from this point, 0.17 left of the shelf centre.
        Vector3 bottle = shelf + new Vector3(-0.17f, ScreamChance, ScreamChance);
        NoShadow(Round(g, "Mug", bottle + Vector3.up * 0.045f, new Vector3(0.06f, 0.045f, 0.06f), PrimitiveType.Cylinder, homeToyB, layer));
        // Each tuple gives one toothbrush's x offset, its tilt about z in degrees, and its handle
        // material.
        foreach (var (x, yaw, mat) in new (float, float, Material)[]
        {
            (-0.01f, -12f, homeToyA),
            (RugThick, 10f, homeLeaf),
        })
        {
            GameObject brush = Round(g, "Toothbrush", bottle + new Vector3(x, 0.11f, 0f), new Vector3(ScreamChance, 0.07f, ScreamChance), PrimitiveType.Cylinder, mat, layer);
            brush.transform.localRotation = Quaternion.Euler(0f, 0f, yaw);
            NoShadow(brush);
            // The bristles are a separate block with no rotation, so their x is shifted by -yaw *
            // 0.0012 to follow the tilted handle top. A tilt of -12° gives +0.0144 and 10° gives
            // -0.012, the side a z rotation swings the top toward.
            NoShadow(Block(g, "Bristles", bottle + new Vector3(x - yaw * 0.0012f, 0.175f, 0.008f), new Vector3(RugThick, FridgeWall, RugThick), homeSheet, layer, false));
        }
        // The soap pump stands at +0.18 on the other end of the shelf. Its chrome stem runs from
        // 0.12 up to 0.15, and the nozzle points 0.035 forward.
        Vector3 pump = shelf + new Vector3(0.18f, ScreamChance, ScreamChance);
        NoShadow(Round(g, "Pump", pump + Vector3.up * 0.06f, new Vector3(BulbRadius, 0.06f, BulbRadius), PrimitiveType.Cylinder, homeKettleWater, layer));
        Rail(g, pump + Vector3.up * 0.12f, pump + Vector3.up * 0.15f, bathChrome, layer, PipingRadius);
        Rail(g, pump + Vector3.up * 0.15f, pump + new Vector3(0f, 0.15f, 0.035f), bathChrome, layer, SeamWidth);
        // The towel bar beside the vanity: two wall stubs and the bar, with
        // a towel folded over it.
        Vector3 hanger = new Vector3(0.75f, 1.1f, -0.2f);
        // At x 0.75 the towel bar clears the cabinet's 0.4 half-width. With v = ±1, each pass adds
        // a 0.05 wall stub at ±0.25, one at each end of the bar.
        foreach (float v in new[] { -1f, 1f })
        {
            Rail(g, hanger + new Vector3(v * 0.25f, 0f, -0.05f), hanger + new Vector3(v * 0.25f, 0f, 0f), bathChrome, layer, ScreamChance);
        }
        Rail(g, hanger + new Vector3(-0.25f, 0f, 0f), hanger + new Vector3(0.25f, 0f, 0f), bathChrome, layer, ScreamChance);
        // The towel hangs in two layers, 0.016 in front of and behind the bar. The front drop is
        // centred 0.2 below the bar, lower than the back layer, which is centred 0.12 below and
        // 0.26 tall.
        NoShadow(Block(g, "Towel", hanger + new Vector3(0f, -0.2f, 0.016f), new Vector3(0.4f, SmallChairWidth, 0.014f), bathTowel, layer, false));
        NoShadow(Block(g, "TowelBack", hanger + new Vector3(0f, -0.12f, -0.016f), new Vector3(0.4f, 0.26f, 0.014f), bathTowel, layer, false));
        // The fold cylinder is turned about z by HomeArrivalYaw so it lies along the bar, rounding
        // the towel where it passes over.
        GameObject fold = Round(g, "TowelFold", hanger + new Vector3(0f, FridgeDoorGap, 0f), new Vector3(0.045f, 0.2f, 0.045f), PrimitiveType.Cylinder, bathTowel, layer);
        fold.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
        NoShadow(fold);
    }

    // --- The backpack (bedroom) -------------------------------------------------
    // A kid's daypack, and a glowstick lying beside it.
    private void EnsureBedroomMaterials()
    {
        // Only packCanvas is tested. All six fields are set together below, so once it is
        // non-null, later calls from Backpack and Glowstick return at once.
        if (packCanvas != null) return;
        // All six materials share the shader of the existing fabric material, so fabric has to be
        // set before this runs.
        Shader s = fabric.shader;
        // the pack's fabric, webbing and lining, then the glowstick's cap and
        // its dark and lit bodies
        packCanvas = NewMaterial(s, "BagHomePackCanvas", null, new Color(SmallChairWidth, 0.43f, 0.44f), 0.12f);
        packWebbing = NewMaterial(s, "BagHomePackWebbing", null, new Color(0.11f, 0.11f, 0.1f), 0.2f);
        packLining = NewMaterial(s, "BagHomePackLining", null, new Color(0.02f, 0.02f, 0.02f), 0f);
        glowCap = NewMaterial(s, "BagHomeGlowCap", null, new Color(0.25f, 0.27f, 0.25f), 0.5f);
        glowOff = NewMaterial(s, "BagHomeGlowOff", null, new Color(0.18f, 0.32f, 0.15f), 0.8f);
        glowOn = NewMaterial(s, "BagHomeGlowOn", null, new Color(0.45f, 1f, 0.35f), 0.8f);
        // Emission is set only when the shader exposes _EmissiveColor. The colour times 6 is (2.1,
        // 6, 1.5), which is above 1 so the lit tube glows.
        if (glowOn.HasProperty("_EmissiveColor"))
            glowOn.SetColor("_EmissiveColor", new Color(0.35f, 1f, 0.25f) * 6f);
        // After the property change, HDRP's ValidateMaterial rebuilds the material's keywords. Any
        // exception it throws is discarded, so material setup still finishes.
        try { HDMaterial.ValidateMaterial(glowOn); }
        catch { }
    }

    /// <summary>
    /// Carries the pack's root object and layer together as q through the builder.
    /// </summary>
    private struct PackGeo
    {
        public GameObject g;
        public int layer;
    }

    /// <summary>
    /// Builds the backpack in the Pack child's space, with the bag's bottom at y 0 and its front
    /// toward +z, so rotating Pack tilts the whole bag at once.
    /// </summary>
    private void Backpack(GameObject root, int layer)
    {
        var q = new PackGeo { layer = layer };
        EnsureBedroomMaterials();
        q.g = new GameObject("Pack") { layer = q.layer };
        q.g.transform.SetParent(root.transform, false);
        // A -4° turn about x and 3° about z lean the bag slightly off upright.
        q.g.transform.localRotation = Quaternion.Euler(-4f, 0f, 3f);

        // hw and hd are half the body's outer width and depth. Most offsets below are measured
        // inward or outward from them.
        float hw = 0.11f, hd = 0.075f;     // half width/depth
        // --- The body: a bottom and four panels, each lined
        PanelPiece(q.g, q.layer, "Bottom", new Vector3(0f, FridgeDoorGap, 0f), new Vector3(PocketDroneVolume, 0.008f, 0.15f), packCanvas, 0f, 0f, 0f, null);
        // Each lining is a 0.002 sheet set 0.009 inside its panel and kept slightly smaller. For
        // example, the front linings sit at z ±(0.075 - 0.009) = ±0.066, and the side linings sit
        // at x ±0.101 and are 0.134 deep.
        PanelPiece(q.g, q.layer, "BottomLining", new Vector3(0f, 0.009f, 0f), new Vector3(0.204f, 0.002f, 0.134f), packLining, 0f, 0f, 0f, null);
        foreach (float sz in new[] { -1f, 1f })
        {
            PanelPiece(q.g, q.layer, sz > 0 ? "Front" : "Back", new Vector3(0f, 0.2f, sz * (hd - FridgeDoorGap)), new Vector3(PocketDroneVolume, 0.4f, 0.008f), packCanvas, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "Lining", new Vector3(0f, 0.2f, sz * (hd - 0.008f - 0.001f)), new Vector3(0.204f, 0.392f, 0.002f), packLining, 0f, 0f, 0f, null);
        }
        foreach (float sx in new[] { -1f, 1f })
        {
            PanelPiece(q.g, q.layer, "Side", new Vector3(sx * (hw - FridgeDoorGap), 0.2f, 0f), new Vector3(0.008f, 0.4f, 0.15f), packCanvas, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "Lining", new Vector3(sx * (hw - 0.008f - 0.001f), 0.2f, 0f), new Vector3(0.002f, 0.392f, 0.134f), packLining, 0f, 0f, 0f, null);
        }
        // welting along the two bottom edges
        foreach (float sx in new[] { -1f, 1f })
            RodPiece(q.g, q.layer, "Corner", new Vector3(sx * (hw - RugThick), 0.014f, 0f), 0.016f, 0.15f, packCanvas, new Vector3(HomeArrivalYaw, 0f, 0f));
        // the base panel
        PanelPiece(q.g, q.layer, "Base", new Vector3(0f, 0.022f, 0f), new Vector3(0.226f, 0.04f, 0.156f), packWebbing, 0f, 0f, 0f, null);
        // welting up the four corners, with a ball where each meets the rim
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
            {
                // The edge rods stand upright at the four corners, 0.0077 inside the outer faces.
                RodPiece(q.g, q.layer, "Edge", new Vector3(sx * (hw - 0.0077f), 0.21f, sz * (hd - 0.0077f)), 0.014f, ShrinkSeconds, packCanvas, Vector3.zero);
                // Each corner ball is 0.034 across, twice the 0.017 passed to the rim rods. It
                // sits at the rim height of 0.396, 0.0068 inside each corner.
                NoShadow(Round(q.g, "RimCorner", new Vector3(sx * (hw - 0.0068f), 0.396f, sz * (hd - 0.0068f)), Vector3.one * 0.017f * 2f, PrimitiveType.Sphere, packCanvas, q.layer));
            }
        // The rim lengths close the loop between the corner balls. Front and back rims span 2 ×
        // (0.11 - 0.0068) = 0.2064 along x, and side rims span 2 × (0.075 - 0.0068) = 0.1364 along
        // z.
        foreach (float sz in new[] { -1f, 1f })
            RodPiece(q.g, q.layer, "Rim", new Vector3(0f, 0.396f, sz * (hd - 0.0068f)), 0.017f, 0.2064f, packCanvas, new Vector3(0f, 0f, HomeArrivalYaw));
        foreach (float sx in new[] { -1f, 1f })
            RodPiece(q.g, q.layer, "Rim", new Vector3(sx * (hw - 0.0068f), 0.396f, 0f), 0.017f, 0.1364f, packCanvas, new Vector3(HomeArrivalYaw, 0f, 0f));
        // the collar above the rim, leaning outward, lined
        foreach (float side in new[] { -1f, 1f })
        {
            // The front and back collars sit RugThick outside the body faces. The side sign flips
            // the 11° tilt about x so each one leans away from the opening, and its lining is
            // 0.0048 further in with the same tilt.
            PanelPiece(q.g, q.layer, "Collar", new Vector3(0f, 0.429f, side * (hd + RugThick)), new Vector3(0.21f, 0.07f, 0.0056f), packCanvas, side * 11f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "CollarLining", new Vector3(0f, 0.429f, side * (hd + RugThick - 0.0048f)), new Vector3(0.2f, 0.06f, 0.002f), packLining, side * 11f, 0f, 0f, null);
        }
        foreach (float side in new[] { -1f, 1f })
        {
            // The side collars tilt about z instead, with the sign reversed (-side × 11°), because
            // a positive z turn swings the top toward -x.
            PanelPiece(q.g, q.layer, "Collar", new Vector3(side * (hw + RugThick), 0.429f, 0f), new Vector3(0.0056f, 0.07f, 0.14f), packCanvas, 0f, 0f, -side * 11f, null);
            PanelPiece(q.g, q.layer, "CollarLining", new Vector3(side * (hw + RugThick - 0.0048f), 0.429f, 0f), new Vector3(0.002f, 0.06f, 0.14f - 0.01f), packLining, 0f, 0f, -side * 11f, null);
        }

        // --- Drawcord round the collar, its two loose ends and the cord lock
        // on the front
        float cordD = FridgeDepth;
        // The drawcord rods ring the collar at height cordD, ButtonDimple outside the faces. They
        // are 0.25 long across the front and back and 0.18 long along the sides.
        foreach (float side in new[] { -1f, 1f })
            RodPiece(q.g, q.layer, "Drawcord", new Vector3(0f, cordD, side * (hd + ButtonDimple)), 0.0035f, 0.25f, packWebbing, new Vector3(0f, 0f, HomeArrivalYaw));
        foreach (float side in new[] { -1f, 1f })
            RodPiece(q.g, q.layer, "Drawcord", new Vector3(side * (hw + ButtonDimple), cordD, 0f), 0.0035f, 0.18f, packWebbing, new Vector3(HomeArrivalYaw, 0f, 0f));
        // Two loose cord ends hang in front of the front face at different x positions with
        // opposite tilts (8° and -6°). The cord lock sits beside them at hd + 0.038.
        RodPiece(q.g, q.layer, "CordEnd", new Vector3(0.02f, cordD - 0.04f, hd + 0.036f), FridgeDoorInset, TubSide, packWebbing, new Vector3(0f, 0f, 8f));
        RodPiece(q.g, q.layer, "CordEnd", new Vector3(ButtonDimple, cordD - 0.035f, hd + 0.036f), FridgeDoorInset, 0.07f, packWebbing, new Vector3(0f, 0f, -6f));
        PanelPiece(q.g, q.layer, "CordLock", new Vector3(0.026f, cordD - ButtonPull, hd + 0.038f), new Vector3(0.016f, 0.022f, RugThick), packWebbing, 0f, 0f, 0f, null);

        // --- The lid: a separate panel on a hinge along its back --------
        var lid = new GameObject("Lid") { layer = q.layer };
        // The lid's origin is on the back top edge (y 0.396, z -hd), so the 112° x rotation swings
        // everything under it about that edge, over the back.
        lid.transform.SetParent(q.g.transform, false);
        lid.transform.localPosition = new Vector3(0f, 0.396f, -hd);
        lid.transform.localRotation = Quaternion.Euler(112f, 0f, 0f); // hangs down the back when opened
        PanelPiece(q.g, q.layer, "Lid", new Vector3(0f, 0.0175f, DialSpan), new Vector3(0.236f, 0.035f, 0.17f), packCanvas, 0f, 0f, 0f, lid);
        // The rolled fold: a welting cylinder along the lid's bottom edge
        GameObject fold2 = Round(lid, "LidEdge", new Vector3(0f, 0.0175f, 0.17f), new Vector3(0.035f, 0.118f, 0.035f), PrimitiveType.Cylinder, packCanvas, q.layer);
        fold2.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
        NoShadow(fold2);
        PanelPiece(q.g, q.layer, "LidZip", new Vector3(0f, 0.036f, DialSpan), new Vector3(0.19f, 0.002f, SeamWidth), packWebbing, 0f, 0f, 0f, lid);
        PanelPiece(q.g, q.layer, "LidPull", new Vector3(TubSide, 0.037f, 0.097f), new Vector3(CordRadius, FridgeDoorInset, 0.02f), homeSteel, 0f, 0f, 0f, lid);
        // two straps at the lid's end
        foreach (float sx in new[] { -0.065f, ButtonPull })
        {
            PanelPiece(q.g, q.layer, "LidStrap", new Vector3(sx, 0.0175f, PocketDroneVolume), new Vector3(0.022f, FridgeDoorGap, 0.1f), packWebbing, 14f, 0f, 0f, lid);
            PanelPiece(q.g, q.layer, "LidBuckle", new Vector3(sx, 0.0055f, 0.27f), new Vector3(0.03f, 0.008f, 0.024f), packWebbing, 14f, 0f, 0f, lid);
        }
        // --- Front pocket ------------------------------------------------
        float wall = hd + FridgeWall;
        PanelPiece(q.g, q.layer, "FrontPocket", new Vector3(0f, 0.1375f, hd + 0.0125f), new Vector3(0.19f, 0.205f, FridgeWall), packCanvas, 0f, 0f, 0f, null);
        PanelPiece(q.g, q.layer, "PocketFlap", new Vector3(0f, PocketDroneVolume, wall + FridgeDoorInset), new Vector3(0.194f, 0.06f, 0.008f), packCanvas, -6f, 0f, 0f, null);
        PanelPiece(q.g, q.layer, "FlapEdge", new Vector3(0f, 0.19f, wall + PipingRadius), new Vector3(0.192f, FridgeDoorGap, 0.008f), packWebbing, 0f, 0f, 0f, null);
        // Three webbing loops are spaced 0.045 apart, starting at ButtonPull.
        for (int r = 0; r < 3; r++) // webbing loops over the pocket
        {
            float y = ButtonPull + r * 0.045f;
            PanelPiece(q.g, q.layer, "Webbing", new Vector3(0f, y, wall + 0.002f), new Vector3(0.186f, FlipFlopTop, FridgeDoorGap), packWebbing, 0f, 0f, 0f, null);
            // bar tacks along each loop
            for (int t = 0; t <= 5; t++)
                PanelPiece(q.g, q.layer, "Tack", new Vector3(-0.093f + t * 0.186f / 5, y, wall + 0.0045f), new Vector3(FridgeDoorInset, 0.02f, 0.002f), packCanvas, 0f, 0f, 0f, null);
        }
        // two buckled straps down the pocket
        foreach (float sx in new[] { -0.05f, 0.05f })
        {
            // Each strap stack steps outward: the strap at wall + CordRadius, the buckle at wall +
            // 0.011, and its steel bar at wall + 0.0155.
            PanelPiece(q.g, q.layer, "FrontStrap", new Vector3(sx, 0.1675f, wall + CordRadius), new Vector3(0.02f, 0.225f, FridgeDoorGap), packWebbing, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "FrontBuckle", new Vector3(sx, 0.165f, wall + 0.011f), new Vector3(0.03f, 0.03f, 0.008f), packWebbing, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "BuckleBar", new Vector3(sx, 0.165f, wall + 0.0155f), new Vector3(0.024f, FridgeDoorGap, 0.002f), homeSteel, 0f, 0f, 0f, null);
        }
        // two webbing straps across the body above the pocket
        foreach (float h in new[] { 0.285f, 0.33f })
        {
            PanelPiece(q.g, q.layer, "Webbing", new Vector3(0f, h, hd + FridgeDoorInset), new Vector3(0.17f, 0.016f, FridgeDoorGap), packWebbing, 0f, 0f, 0f, null);
        }
        // --- Side pockets, each with a strap and buckle, and a compression
        // strap above ------------------------------------------------------
        foreach (float sx in new[] { -1f, 1f })
        {
            // Each side pocket is centred 0.022 outside its side face, at x = ±0.132. The flap,
            // strap and buckle step further out at 0.026, 0.047 and 0.05.
            float x = sx * (hw + 0.022f);
            PanelPiece(q.g, q.layer, "SidePocket", new Vector3(x, 0.11f, SeamWidth), new Vector3(MugOuter, 0.18f, 0.12f), packCanvas, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "SideFlap", new Vector3(sx * (hw + 0.026f), 0.19f, SeamWidth), new Vector3(0.05f, 0.04f, 0.124f), packCanvas, 0f, 0f, -sx * 6f, null);
            PanelPiece(q.g, q.layer, "SideStrap", new Vector3(sx * (hw + 0.047f), 0.13f, SeamWidth), new Vector3(FridgeDoorGap, DroneVolume, FlipFlopTop), packWebbing, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "SideBuckle", new Vector3(sx * (hw + 0.05f), DroneVolume, SeamWidth), new Vector3(PipingRadius, 0.026f, 0.026f), packWebbing, 0f, 0f, 0f, null);
            // The compression strap hugs the side face at hw + 0.002. Its buckle sits toward the
            // front at z = hd × 0.4 = 0.03.
            PanelPiece(q.g, q.layer, "Compression", new Vector3(sx * (hw + 0.002f), 0.3f, 0f), new Vector3(PipingRadius, 0.02f, 0.154f), packWebbing, 0f, 0f, 0f, null);
            PanelPiece(q.g, q.layer, "CompressionBuckle", new Vector3(sx * (hw + PipingRadius), 0.3f, hd * 0.4f), new Vector3(PipingRadius, 0.026f, 0.03f), packWebbing, 0f, 0f, 0f, null);
        }
        // --- Handle: a webbing loop at the top of the back ---------------
        RodPiece(q.g, q.layer, "Handle", new Vector3(0f, 0.39f, -hd - RugThick), PipingRadius, 0.06f, packWebbing, new Vector3(0f, 0f, HomeArrivalYaw));
        // --- Back: padded panel, shoulder straps and hip belt -------------
        PanelPiece(q.g, q.layer, "BackPad", new Vector3(0f, 0.22f, -hd - 0.008f), new Vector3(0.18f, 0.24f, 0.014f), packCanvas, 0f, 0f, 0f, null);
        foreach (float side in new[] { -1f, 1f }) // padded shoulder straps
        {
            float x = side * 0.05f;
            // The shoulder straps at x ±0.05 lean -6° about x and splay ±3° about z. The edge
            // piece copies the same angles 0.012 further back, so it stays behind the pad.
            PanelPiece(q.g, q.layer, "Shoulder", new Vector3(x, 0.248f, -hd - 0.03f), new Vector3(0.05f, 0.248f, 0.022f), packCanvas, -6f, 0f, side * 3f, null);
            PanelPiece(q.g, q.layer, "ShoulderEdge", new Vector3(x, 0.248f, -hd - 0.042f), new Vector3(0.054f, 0.248f, FridgeDoorGap), packWebbing, -6f, 0f, side * 3f, null);
            PanelPiece(q.g, q.layer, "ShoulderWebbing", new Vector3(x + side * ScreamChance, 0.08f, -hd - 0.04f), new Vector3(0.02f, 0.13f, FridgeDoorGap), packWebbing, 0f, 0f, side * 10f, null);
            // the strap adjuster
            PanelPiece(q.g, q.layer, "Adjuster", new Vector3(x + side * 0.014f, SlotRadius, -hd - MugOuter), new Vector3(0.028f, 0.02f, 0.008f), packWebbing, 0f, 0f, 0f, null);
            // The hip belt on this side: the padded band, then its webbing end
            PanelPiece(q.g, q.layer, "HipBelt", new Vector3(side * (hw - ScreamChance), RugThick, -hd - 0.05f), new Vector3(0.1f, 0.022f, 0.06f), packCanvas, 0f, -side * 25f, 0f, null);
            PanelPiece(q.g, q.layer, "HipBeltEdge", new Vector3(side * (hw + 0.02f), 0.013f, -hd - 0.07f), new Vector3(0.06f, 0.024f, 0.008f), packWebbing, 0f, -side * 25f, 0f, null);
        }
        // The hip buckle on the right flank
        PanelPiece(q.g, q.layer, "HipBuckle", new Vector3(hw + TubSide, ScreamChance, -hd - 0.1f), new Vector3(0.036f, RugThick, 0.03f), packWebbing, 0f, 30f, 0f, null);
    }

    // --- The Glowstick (bedroom floor) ----------------------------------------
    private void Glowstick(GameObject g, int layer)
    {
        // The cap and lit-body materials used here come from the bedroom set.
        EnsureBedroomMaterials();
        // the glowing tube
        GameObject body = Round(g, "Glowstick", new Vector3(0f, 0.009f, 0f), new Vector3(FlipFlopTop, 0.0525f, FlipFlopTop), PrimitiveType.Cylinder, glowOn, layer);
        body.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw); // lying down
        NoShadow(body);
        // plastic caps at both ends
        foreach (float side in new[] { -1f, 1f })
        {
            // The caps sit at x ±0.0565, one at each end of the tube, with the same turn applied.
            GameObject cap = Round(g, "Cap", new Vector3(side * 0.0565f, 0.009f, 0f), new Vector3(0.0198f, SeamWidth, 0.0198f), PrimitiveType.Cylinder, glowCap, layer);
            cap.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(cap);
        }
        // the cap's neck loop (a tab)
        NoShadow(Round(g, "Loop", new Vector3(0.0665f, 0.002f, 0f), new Vector3(0.016f, 0.002f, 0.016f), PrimitiveType.Cylinder, glowCap, layer));
        // a small green point light, handed to the home building together
        // with the tube's renderer
        var lite = new GameObject("GlowLight") { layer = layer };
        lite.transform.SetParent(g.transform, false);
        lite.transform.localPosition = new Vector3(0f, TubSide, 0.02f);
        // The point light has shadows off and a range of 2.6, and sits just above the tube.
        Light l = lite.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(0.45f, 1f, 0.4f);
        l.shadows = LightShadows.None;
        l.range = 2.6f;
        // HDRP takes intensity and range from HDAdditionalLightData, so the range is set here as
        // well and the intensity is given in lumen.
        HDAdditionalLightData hd = lite.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(45f, LightUnit.Lumen);
        hd.range = 2.6f;
        // The light and the tube's renderer go to homeBuilding as a pair only when homeBuilding is
        // set. Without one, the light stays as created, under g.
        if (homeBuilding != null) homeBuilding.Glowstick = (l, body.GetComponent<Renderer>());
    }
}
