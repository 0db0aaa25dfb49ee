/*
 * Builds three bathroom fixtures (a bathtub, a toilet and a washstand) out of blocks, rounded
 * primitives and rails, all parented under the GameObject passed in and put on the given layer.
 * Every builder calls EnsureBathroomMaterials before it reads any shared material field, and
 * offsets are local to the parent, measured up from the floor at y = 0. EnsureBedroomMaterials
 * lazily fills the bedroom's material fields from the fabric material's shader.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace BagOfHolding;

/// <summary>
/// Builds the pocket dimension's rooms out of Unity primitives.
/// </summary>
internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// A porcelain bathtub with water, taps and spout, a rubber duck,
    /// two bottles on the far end and a towel over the rim.
    /// </summary>
    private void Bathtub(GameObject g, int layer)
    {
        EnsureBathroomMaterials();
        var porcelain = homePorcelain;
        // The tub is 1.7 long and 0.76 deep. Its walls below are laid out so their outer faces
        // line up with those edges: the sides sit at z = ±0.34 and are 0.08 thick, giving ±0.38,
        // and the ends sit at x = ±0.81, giving ±0.85.
        Block(g, "Bottom", new Vector3(0f, 0.06f, 0f), new Vector3(1.7f, 0.12f, 0.76f), porcelain, layer, true);
        foreach (float side in new[] { -1f, 1f })
        {
            Block(g, "Side", new Vector3(0f, 0.28f, side * 0.34f), new Vector3(1.7f, 0.56f, 0.08f), porcelain, layer, true);
            Block(g, "End", new Vector3(side * 0.81f, 0.28f, 0f), new Vector3(0.08f, 0.56f, 0.76f), porcelain, layer, true);
            // A Unity cylinder primitive is two units tall, so a y scale of 0.85 makes a rim 1.7
            // long, the tub's full length. Turning it 90° about Z lays it along X. Its top reaches
            // 0.56 + 0.045 = 0.605, the height the taps and bottles stand on.
            var rimLong = Round(g, "Rim", new Vector3(0f, 0.56f, side * 0.335f), new Vector3(0.09f, 0.85f, 0.09f),
                                PrimitiveType.Cylinder, porcelain, layer);
            rimLong.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(rimLong);
            var rimEnd = Round(g, "Rim", new Vector3(side * 0.805f, 0.56f, 0f), new Vector3(0.09f, 0.38f, 0.09f),
                               PrimitiveType.Cylinder, porcelain, layer);
            // The end rim is turned 90° about X so it lies along Z, and at 2 × 0.38 = 0.76 long it
            // spans the tub's depth.
            rimEnd.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            NoShadow(rimEnd);
        }
        // The plinth sits at z = 0.384, just proud of the side wall's outer face at 0.38, so it
        // shows in front of the panel rather than inside it.
        NoShadow(Block(g, "Plinth", new Vector3(0f, 0.04f, 0.384f), new Vector3(1.7f, 0.08f, 0.008f), bathGrout, layer, false));
        // Five beads are spread evenly across the 1.58 span. For j = 0..4, x = -0.79 + j × 0.395,
        // which gives -0.79, -0.395, 0, 0.395 and 0.79. Each bead runs from 0.09 to 0.505 high,
        // above the plinth and below the rim.
        for (int j = 0; j <= 4; j++)
            NoShadow(Block(g, "PanelBead", new Vector3(-0.79f + j * 1.58f / 4f, 0.2975f, 0.385f),
                           new Vector3(0.025f, 0.415f, 0.01f), porcelain, layer, false));
        NoShadow(Block(g, "Water", new Vector3(0f, 0.34f, 0f), new Vector3(1.54f, 0.01f, 0.6f), water, layer, false));
        var overflow = Round(g, "Overflow", new Vector3(-0.768f, 0.46f, 0f), new Vector3(0.05f, 0.004f, 0.05f),
                             PrimitiveType.Cylinder, bathChrome, layer);
        overflow.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        NoShadow(overflow);

        // Both taps and the spout stand on the end rim at x = -0.81, sitting on its top at y =
        // 0.605.
        float tapX = -0.81f;
        foreach (var (z, mark) in new (float, Material)[] { (-0.14f, homeToyA), (0.14f, homeToyB) })
        {
            var tapBase = new Vector3(tapX, 0.605f, z);
            Rail(g, tapBase, tapBase + Vector3.up * 0.06f, bathChrome, layer, 0.014f);
            var top = tapBase + Vector3.up * 0.065f;
            NoShadow(Block(g, "TapCross", top, new Vector3(0.07f, 0.012f, 0.014f), bathChrome, layer, false));
            NoShadow(Block(g, "TapCross", top, new Vector3(0.014f, 0.012f, 0.07f), bathChrome, layer, false));
            NoShadow(Round(g, "TapDot", top + Vector3.up * 0.009f, new Vector3(0.018f, 0.003f, 0.018f),
                           PrimitiveType.Cylinder, mark, layer));
        }
        var spout = new Vector3(tapX, 0.605f, 0f);
        Rail(g, spout, spout + Vector3.up * 0.09f, bathChrome, layer, 0.016f);
        // The spout is three rail segments: straight up 0.09, then out 0.13 toward the tub's
        // middle, then angled down at the tip.
        Rail(g, spout + Vector3.up * 0.09f, spout + new Vector3(0.13f, 0.08f, 0f), bathChrome, layer, 0.014f);
        Rail(g, spout + new Vector3(0.13f, 0.08f, 0f), spout + new Vector3(0.15f, 0.05f, 0f), bathChrome, layer, 0.013f);

        var duck = Group(g, "Duck", new Vector3(0.25f, 0.345f, 0.06f), -30f, layer);
        NoShadow(Round(duck, "Body", new Vector3(0f, 0.022f, 0f), new Vector3(0.09f, 0.06f, 0.065f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Tail", new Vector3(-0.045f, 0.035f, 0f), new Vector3(0.03f, 0.03f, 0.03f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Head", new Vector3(0.03f, 0.065f, 0f), new Vector3(0.05f, 0.05f, 0.05f), PrimitiveType.Sphere, homeToyC, layer));
        NoShadow(Round(duck, "Beak", new Vector3(0.058f, 0.06f, 0f), new Vector3(0.028f, 0.012f, 0.022f), PrimitiveType.Sphere, homeOrange, layer));
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Round(duck, "Eye", new Vector3(0.045f, 0.075f, side * 0.018f), Vector3.one * 0.008f,
                           PrimitiveType.Sphere, homeBlack, layer));

        foreach (var (z, mat, height) in new (float, Material, float)[] { (-0.2f, homeToyB, 0.16f), (-0.1f, homePetalPink, 0.12f) })
        {
            // Each bottle stands on the far rim top (y = 0.605). The cylinder's centre sits at
            // height/2 with a y scale of height/2, so the bottle is exactly `height` tall, and the
            // cap is centred 0.012 above its top.
            var bottle = new Vector3(0.8f, 0.605f, z);
            NoShadow(Round(g, "Bottle", bottle + Vector3.up * (height / 2f), new Vector3(0.055f, height / 2f, 0.04f),
                           PrimitiveType.Cylinder, mat, layer));
            NoShadow(Round(g, "BottleCap", bottle + Vector3.up * (height + 0.012f), new Vector3(0.03f, 0.012f, 0.03f),
                           PrimitiveType.Cylinder, homeSheet, layer));
        }
        NoShadow(Block(g, "Towel", new Vector3(0.47f, 0.617f, 0.335f), new Vector3(0.42f, 0.024f, 0.11f), bathTowel, layer, false));
        NoShadow(Block(g, "TowelHang", new Vector3(0.47f, 0.44f, 0.398f), new Vector3(0.42f, 0.32f, 0.02f), bathTowel, layer, false));
    }

    /// <summary>
    /// A close-coupled toilet with seat, lid and cistern, and a paper holder
    /// on the wall beside it. One box collider covers the whole of it.
    /// </summary>
    private void Toilet(GameObject g, int layer)
    {
        EnsureBathroomMaterials();
        var porcelain = homePorcelain;
        // A single box collider stands in for the whole toilet, and every part below is added with
        // NoShadow. The box spans y 0 to 0.84, which covers the cistern lid's top at 0.83, and z
        // -0.31 to 0.27.
        var col = g.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.42f, -0.02f);
        col.size = new Vector3(0.42f, 0.84f, 0.58f);
        NoShadow(Round(g, "Foot", new Vector3(0f, 0.008f, 0.06f), new Vector3(0.28f, 0.008f, 0.36f), PrimitiveType.Cylinder, porcelain, layer));
        NoShadow(Round(g, "Pedestal", new Vector3(0f, 0.17f, 0.07f), new Vector3(0.22f, 0.17f, 0.3f), PrimitiveType.Cylinder, porcelain, layer));
        NoShadow(Round(g, "Bowl", new Vector3(0f, 0.33f, 0.1f), new Vector3(0.38f, 0.2f, 0.48f), PrimitiveType.Sphere, porcelain, layer));
        NoShadow(Round(g, "BowlTop", new Vector3(0f, 0.395f, 0.1f), new Vector3(0.37f, 0.012f, 0.46f), PrimitiveType.Cylinder, porcelain, layer));
        // Seat and lid are stacked at 0.41 and 0.428, so the lid rests closed on the seat, with
        // the hinges behind it at z = -0.13.
        NoShadow(Round(g, "Seat", new Vector3(0f, 0.41f, 0.1f), new Vector3(0.38f, 0.008f, 0.47f), PrimitiveType.Cylinder, homeSheet, layer));
        NoShadow(Round(g, "Lid", new Vector3(0f, 0.428f, 0.105f), new Vector3(0.37f, 0.01f, 0.46f), PrimitiveType.Cylinder, porcelain, layer));
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Round(g, "Hinge", new Vector3(side * 0.08f, 0.425f, -0.13f), new Vector3(0.03f, 0.02f, 0.03f),
                           PrimitiveType.Sphere, bathChrome, layer));
        NoShadow(Block(g, "Neck", new Vector3(0f, 0.42f, -0.15f), new Vector3(0.22f, 0.1f, 0.1f), porcelain, layer, false));
        NoShadow(Block(g, "Cistern", new Vector3(0f, 0.62f, -0.22f), new Vector3(0.42f, 0.36f, 0.17f), porcelain, layer, false));
        NoShadow(Block(g, "CisternLid", new Vector3(0f, 0.815f, -0.215f), new Vector3(0.45f, 0.03f, 0.19f), porcelain, layer, false));
        NoShadow(Round(g, "Flush", new Vector3(0f, 0.832f, -0.21f), new Vector3(0.05f, 0.006f, 0.05f), PrimitiveType.Cylinder, bathChrome, layer));
        NoShadow(Round(g, "FlushInner", new Vector3(0.01f, 0.836f, -0.21f), new Vector3(0.022f, 0.004f, 0.04f), PrimitiveType.Cylinder, bathChrome, layer));

        // The paper holder is a short arm coming out 0.025 from the wall, then a bar running 0.12
        // along X.
        var holder = new Vector3(0.36f, 0.72f, -0.28f);
        Rail(g, holder + new Vector3(0f, 0f, -0.025f), holder, bathChrome, layer, 0.008f);
        Rail(g, holder, holder + new Vector3(0.12f, 0f, 0f), bathChrome, layer, 0.006f);
        // Turning the roll 90° about Z puts its axis along X, the same direction as the bar. Its
        // centre at x + 0.06 is the bar's midpoint.
        var roll = Round(g, "Roll", holder + new Vector3(0.06f, -0.01f, 0.01f), new Vector3(0.11f, 0.05f, 0.11f),
                         PrimitiveType.Cylinder, homeSheet, layer);
        roll.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        NoShadow(roll);
        NoShadow(Block(g, "RollSheet", holder + new Vector3(0.06f, -0.09f, 0.062f), new Vector3(0.1f, 0.16f, 0.002f), homeSheet, layer, false));
    }

    /// <summary>
    /// A washstand: oak cupboard with a basin and mixer tap on top, a mirror
    /// and a shelf above, and a towel rail to the side.
    /// </summary>
    private void Vanity(GameObject g, int layer)
    {
        EnsureBathroomMaterials();
        // The cupboard spans y 0.04 to 0.82, with the kick board filling in below. The top then
        // covers 0.82 to 0.86, so the basin sits on it from y = 0.86.
        Block(g, "Cupboard", new Vector3(0f, 0.43f, 0f), new Vector3(0.8f, 0.78f, 0.5f), homeOak, layer, true);
        NoShadow(Block(g, "Kick", new Vector3(0f, 0.04f, 0.23f), new Vector3(0.78f, 0.08f, 0.02f), homeOakDark, layer, false));
        // The dark gap panel sits at z = 0.2505, just in front of the cupboard's front face at
        // 0.25, and the door panels go on top of it.
        NoShadow(Block(g, "Gaps", new Vector3(0f, 0.45f, 0.2505f), new Vector3(0.76f, 0.66f, 0.002f), homeBlack, layer, false));
        foreach (float side in new[] { -1f, 1f })
        {
            PanelFront(g, new Vector3(side * 0.2f, 0.45f, 0.25f), 0.37f, 0.64f, 1, null, layer);
            BrassKnob(g, new Vector3(side * 0.04f, 0.7f, 0.268f), layer);
        }
        Block(g, "Top", new Vector3(0f, 0.84f, 0.01f), new Vector3(0.84f, 0.04f, 0.52f), homePorcelain, layer, true);

        var basin = new Vector3(0f, 0.86f, 0.04f);
        // The basin cylinder runs from 0.86 to 0.96, and the thin bowl disc is placed at its top
        // (0.96) to read as the basin's hollow.
        NoShadow(Round(g, "Basin", basin + new Vector3(0f, 0.05f, 0f), new Vector3(0.44f, 0.05f, 0.34f), PrimitiveType.Cylinder, homePorcelain, layer));
        NoShadow(Round(g, "BasinBowl", basin + new Vector3(0f, 0.1f, 0f), new Vector3(0.39f, 0.003f, 0.29f), PrimitiveType.Cylinder, bathGrout, layer));
        NoShadow(Round(g, "BasinPlug", basin + new Vector3(0f, 0.102f, 0.02f), new Vector3(0.035f, 0.002f, 0.035f), PrimitiveType.Cylinder, bathChrome, layer));

        var tap = new Vector3(0f, 0.86f, -0.18f);
        // The mixer is a riser 0.16 tall and a spout reaching 0.13 forward over the basin, which
        // then dips 0.025 at the tip. The thin lever runs back and up from just above the riser.
        Rail(g, tap, tap + Vector3.up * 0.16f, bathChrome, layer, 0.014f);
        Rail(g, tap + Vector3.up * 0.155f, tap + new Vector3(0f, 0.155f, 0.13f), bathChrome, layer, 0.011f);
        Rail(g, tap + new Vector3(0f, 0.155f, 0.13f), tap + new Vector3(0f, 0.13f, 0.14f), bathChrome, layer, 0.01f);
        Rail(g, tap + Vector3.up * 0.17f, tap + new Vector3(0f, 0.19f, -0.06f), bathChrome, layer, 0.006f);
        NoShadow(Round(g, "SoapDish", new Vector3(0.3f, 0.865f, -0.1f), new Vector3(0.1f, 0.006f, 0.07f), PrimitiveType.Cylinder, bathChrome, layer));
        NoShadow(Round(g, "Soap", new Vector3(0.3f, 0.877f, -0.1f), new Vector3(0.075f, 0.014f, 0.05f), PrimitiveType.Sphere, homePetalPink, layer));

        var mirror = new Vector3(0f, 1.55f, -0.24f);
        NoShadow(Block(g, "MirrorBack", mirror, new Vector3(0.7f, 0.8f, 0.012f), homeOakDark, layer, false));
        // The mirror layers step forward in z: backing at 0, glass at +0.008, frame at +0.012.
        // This keeps each layer visible in front of the one behind it.
        NoShadow(Block(g, "Mirror", mirror + new Vector3(0f, 0f, 0.008f), new Vector3(0.62f, 0.72f, 0.004f), bathMirror, layer, false));
        foreach (float side in new[] { -1f, 1f })
        {
            // The horizontal frame bars sit at ±0.38, near the backing's ±0.4 edges, and the
            // vertical bars at ±0.335, within its ±0.35.
            NoShadow(Block(g, "MirrorFrame", mirror + new Vector3(0f, side * 0.38f, 0.012f), new Vector3(0.72f, 0.045f, 0.02f), homeOak, layer, false));
            NoShadow(Block(g, "MirrorFrame", mirror + new Vector3(side * 0.335f, 0f, 0.012f), new Vector3(0.045f, 0.8f, 0.02f), homeOak, layer, false));
        }

        var shelf = new Vector3(0f, 1.1f, -0.19f);
        NoShadow(Block(g, "Shelf", shelf, new Vector3(0.6f, 0.02f, 0.12f), homePorcelain, layer, false));
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Block(g, "ShelfBracket", shelf + new Vector3(side * 0.25f, -0.03f, -0.03f), new Vector3(0.015f, 0.05f, 0.05f), bathChrome, layer, false));

        var mug = shelf + new Vector3(-0.17f, 0.01f, 0.01f);
        NoShadow(Round(g, "Mug", mug + Vector3.up * 0.045f, new Vector3(0.06f, 0.045f, 0.06f), PrimitiveType.Cylinder, homeToyB, layer));
        // Each toothbrush handle is a cylinder 0.14 tall leaning `tilt` degrees about Z, so its
        // top shifts by about -0.07 × sin(tilt) in x. The bristle block follows that lean with x -
        // tilt × 0.0012. For tilt = 10 that shift is -0.012, which matches 0.07 × sin 10° ≈ 0.012.
        foreach (var (x, tilt, mat) in new (float, float, Material)[] { (-0.01f, -12f, homeToyA), (0.012f, 10f, homeLeaf) })
        {
            var brush = Round(g, "Toothbrush", mug + new Vector3(x, 0.11f, 0f), new Vector3(0.01f, 0.07f, 0.01f),
                              PrimitiveType.Cylinder, mat, layer);
            brush.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            NoShadow(brush);
            NoShadow(Block(g, "Bristles", mug + new Vector3(x - tilt * 0.0012f, 0.175f, 0.008f), new Vector3(0.012f, 0.025f, 0.012f),
                           homeSheet, layer, false));
        }

        // The soap pump is a body 0.12 tall with a short chrome stem on top and a nozzle pointing
        // forward 0.035.
        var pump = shelf + new Vector3(0.18f, 0.01f, 0.01f);
        NoShadow(Round(g, "Pump", pump + Vector3.up * 0.06f, new Vector3(0.055f, 0.06f, 0.055f), PrimitiveType.Cylinder, homeKettleWater, layer));
        Rail(g, pump + Vector3.up * 0.12f, pump + Vector3.up * 0.15f, bathChrome, layer, 0.006f);
        Rail(g, pump + Vector3.up * 0.15f, pump + new Vector3(0f, 0.15f, 0.035f), bathChrome, layer, 0.005f);

        var rail = new Vector3(0.75f, 1.1f, -0.2f);
        // Two standoffs come 0.05 out from the wall at x = ±0.25, and the bar between them joins
        // their ends.
        foreach (float side in new[] { -1f, 1f })
            Rail(g, rail + new Vector3(side * 0.25f, 0f, -0.05f), rail + new Vector3(side * 0.25f, 0f, 0f), bathChrome, layer, 0.01f);
        Rail(g, rail + new Vector3(-0.25f, 0f, 0f), rail + new Vector3(0.25f, 0f, 0f), bathChrome, layer, 0.01f);
        // The towel hangs on both sides of the bar, with the front layer at +0.016 and a shorter
        // back layer at -0.016. A cylinder turned to lie along X, 0.4 long like the towel is wide,
        // makes the fold over the bar.
        NoShadow(Block(g, "Towel", rail + new Vector3(0f, -0.2f, 0.016f), new Vector3(0.4f, 0.42f, 0.014f), bathTowel, layer, false));
        NoShadow(Block(g, "TowelBack", rail + new Vector3(0f, -0.12f, -0.016f), new Vector3(0.4f, 0.26f, 0.014f), bathTowel, layer, false));
        var fold = Round(g, "TowelFold", rail + new Vector3(0f, 0.004f, 0f), new Vector3(0.045f, 0.2f, 0.045f),
                         PrimitiveType.Cylinder, bathTowel, layer);
        fold.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        NoShadow(fold);
    }

    /// <summary>
    /// The bedroom's materials, made once and shared by everything built
    /// there: the pack's canvas, webbing and lining, and the lamp's cap,
    /// unlit and lit bulb.
    /// </summary>
    private void EnsureBedroomMaterials()
    {
        // packCanvas acts as the marker for the whole set. Once it is non-null, later calls return
        // at once and none of the six materials are rebuilt. All six share the shader of the
        // existing fabric material, so fabric must be set before this runs.
        if (packCanvas != null) return;
        var s = fabric.shader;
        packCanvas   = NewMaterial(s, "BagHomePackCanvas",   null,
                                   new Color(0.42f, 0.43f, 0.44f), 0.12f);
        packWebbing  = NewMaterial(s, "BagHomePackWebbing",  null,
                                   new Color(0.11f, 0.11f, 0.1f),  0.2f);
        packLining   = NewMaterial(s, "BagHomePackLining",   null,
                                   new Color(0.02f, 0.02f, 0.02f), 0f);
        glowCap      = NewMaterial(s, "BagHomeGlowCap",      null,
                                   new Color(0.25f, 0.27f, 0.25f), 0.5f);
        glowOff      = NewMaterial(s, "BagHomeGlowOff",      null,
                                   new Color(0.18f, 0.32f, 0.15f), 0.8f);
        glowOn       = NewMaterial(s, "BagHomeGlowOn",       null,
                                   new Color(0.45f, 1.0f, 0.35f), 0.8f);
        // Strong emission for the lit bulb.
        if (glowOn.HasProperty("_EmissiveColor")) glowOn.SetColor("_EmissiveColor",
                                                                   new Color(0.35f, 1.0f, 0.25f) * 6f);
        // HDRP's ValidateMaterial brings the material's keywords and passes into line with the
        // emissive colour just set. Any exception it throws is swallowed, so the rest of the build
        // still goes ahead.
        try { HDMaterial.ValidateMaterial(glowOn); } catch { }
    }
}
