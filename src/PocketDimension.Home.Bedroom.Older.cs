/*
 * Builds bedroom furniture out of primitive shapes: a bed with bedding and an optional teddy, a
 * small bear figure, a chest of drawers with a dressing mirror, a wardrobe with hanging clothes,
 * and an open toy box. Each builder takes a parent GameObject and a layer. It places every piece
 * at a local position and size inside that parent through the class's Block, Round and Group
 * helpers and the front, pull, knob and keyhole helpers. Materials come from the shared home*
 * fields. Pieces flagged solid are the structural ones; decorative pieces pass false and are
 * mostly handed to NoShadow. The wardrobe reads a collider back from each solid part and registers
 * them with homeBuilding when one is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>Four-poster bed: posts with ball tops, side rails and slats; a slatted headboard
    /// and a footboard; a piped mattress, fitted sheet, duvet with quilt lines and a turned-down
    /// sheet; pillows, an optional cushion, a throw and a teddy bear.</summary>
    private void Bed(GameObject g, float w, float l, float headTall, Material cover, Material throwOver,
        int pillows, bool cushion, bool teddy, int layer)
    {
        // Every bed piece goes through here, so the one flag decides both what Block builds as
        // solid and whether shadows are turned off: solid pieces keep theirs, trim loses them.
        void Member(string name, Vector3 at, Vector3 size, Material m, bool solid)
        {
            var piece = Block(g, name, at, size, m, layer, solid);
            if (!solid) NoShadow(piece);
        }

        // Half extents: the bed's centre is the local origin, x runs across the width and negative
        // z is the head end, where the headboard and pillows go.
        float hx = w / 2f, hz = l / 2f;
        var oak = this.homeOak;

        foreach (float sx in new[] { -1f, 1f })
        {
            // Posts are inset by SeamGap from each side; sx mirrors every piece in this loop to
            // both sides of the bed.
            float x = sx * (hx - SeamGap);
            // Head posts run from the floor to headTall, so the caller sets the bed's height at
            // the head; foot posts stop at 0.62.
            Member("HeadPost", new Vector3(x, headTall / 2f, -hz + SeamGap), new Vector3(0.07f, headTall, 0.07f), oak, true);
            Member("FootPost", new Vector3(x, 0.31f, hz - SeamGap), new Vector3(0.07f, 0.62f, 0.07f), oak, true);
            // Ball tops sit 0.02 above each post top, the same offset at both ends (headTall +
            // 0.02 and 0.64).
            NoShadow(Round(g, "PostTop", new Vector3(x, headTall + 0.02f, -hz + SeamGap), Vector3.one * 0.085f, PrimitiveType.Sphere, oak, layer));
            NoShadow(Round(g, "PostTop", new Vector3(x, 0.64f, hz - SeamGap), Vector3.one * 0.085f, PrimitiveType.Sphere, oak, layer));
            // Side rails are l - 0.14 long, the same length as the slat deck and the mattress,
            // which span from 0.07 inside the head to 0.07 inside the foot.
            Member("SideRail", new Vector3(sx * (hx - FridgeWall), 0.27f, 0f), new Vector3(0.05f, 0.16f, l - 0.14f), oak, true);
        }
        // The deck is 0.02 thick at 0.33, so its top lies at 0.34, the mattress base height set
        // below.
        Member("Slats", new Vector3(0f, 0.33f, 0f), new Vector3(w - 0.10f, 0.02f, l - 0.14f), oak, false);

        // Headboard: a low rail and a top bar with slats between.
        float hw = w - 0.14f;
        Member("HeadRail", new Vector3(0f, 0.38f, -hz + SeamGap), new Vector3(hw, 0.08f, 0.04f), oak, true);
        Member("HeadTop", new Vector3(0f, headTall - 0.045f, -hz + SeamGap), new Vector3(hw + 0.02f, 0.09f, 0.06f), oak, true);
        // One slat per about 0.11 of board width, never fewer than three: a 1.6 wide bed gives hw
        // = 1.46, and 1.46 / 0.11 = 13.27 rounds to 13 slats.
        int slats = Mathf.Max(3, Mathf.RoundToInt(hw / 0.11f));
        for (int s = 0; s < slats; s++)
        {
            // Centre of slot s when hw is cut into equal slots, so the outer slats sit half a slot
            // in from each end rather than on the edges.
            float sx = -hw / 2f + hw * (s + 0.5f) / slats;
            // This centre and height make each slat run from 0.42, the top of the head rail (0.38
            // + 0.04), up to headTall - 0.09, the underside of the top bar; headTall must exceed
            // 0.51 for the slats to have positive height.
            Member("HeadSlat", new Vector3(sx, (0.42f + headTall - 0.09f) / 2f, -hz + SeamGap),
                new Vector3(0.05f, headTall - 0.51f, 0.025f), oak, false);
        }
        // Footboard: panel and top rail — the rail makes it read as a board, not a block.
        Member("FootPanel", new Vector3(0f, 0.40f, hz - SeamGap), new Vector3(hw, 0.36f, 0.025f), oak, true);
        // The rail spans 0.56 to 0.62, overlapping the panel's top at 0.58 and ending level with
        // the foot posts.
        Member("FootTop", new Vector3(0f, 0.59f, hz - SeamGap), new Vector3(hw + 0.02f, 0.06f, 0.05f), oak, false);

        // Mattress on the slats, its sides piped in a contrast colour.
        float fbz = -hz + 0.07f, tfz = hz - 0.07f, mw = w - 0.10f;
        // Mattress height is fixed: its base rests on the slat deck at 0.34, and its top at 0.55
        // is the reference for all the bedding above.
        float topY = 0.55f, baseY = 0.34f;
        Member("Mattress", new Vector3(0f, (topY + baseY) / 2f, (fbz + tfz) / 2f), new Vector3(mw, topY - baseY, tfz - fbz), this.homeSheet, true);
        // Two piping runs, inset by PipingRadius from the bottom and top edges so the cords stay
        // within the mattress height.
        foreach (float edgeY in new[] { baseY + PipingRadius, topY - PipingRadius })
        {
            foreach (float px in new[] { -1f, 1f })
            {
                // Lengthwise cord along each side, mirrored by px, as long as the mattress.
                Member("Piping", new Vector3(px * mw / 2f, edgeY, (fbz + tfz) / 2f), new Vector3(0.014f, 0.014f, tfz - fbz), this.homeRugB, false);
            }
            // Only the foot end at tfz gets a cross cord; the head end gets none.
            Member("Piping", new Vector3(0f, edgeY, tfz), new Vector3(mw, 0.014f, 0.014f), this.homeRugB, false);
        }
        // The fitted sheet over the mattress top.
        Member("FittedSheet", new Vector3(0f, topY + 0.004f, (fbz + tfz) / 2f), new Vector3(mw + PipingRadius, 0.008f, tfz - fbz + 0.004f), this.homeSheet, false);

        // Duvet: from below the pillows to past the foot of the mattress, its sides and foot
        // hanging down, rolled edges along the sides and quilt lines across the top.
        float foo = -hz + 0.6f, foof = tfz + RugThick, fool = foof - foo;
        // The duvet runs from foo, 0.6 inside the head end and so past the pillows, which reach
        // 0.51, to foof, RugThick beyond the mattress foot; fooc and fool are its centre and
        // length, and every duvet piece uses them.
        float fooc = (foo + foof) / 2f;
        // rollTop, 0.06 above the mattress, is the duvet's upper surface; the quilting, fold,
        // band, throw and stripes are all placed relative to it.
        float rollTop = topY + 0.06f;
        // The slab is 0.05 thick, centred FridgeWall below rollTop, and 0.05 wider than the
        // mattress so it overhangs both sides.
        Member("Duvet", new Vector3(0f, rollTop - FridgeWall, fooc), new Vector3(mw + 0.05f, 0.05f, fool), cover, false);
        foreach (float sx in new[] { -1f, 1f })
        {
            // Side drops run from rollTop down to LabelHalfHeight above the mattress base, 0.02
            // outside the mattress on each side.
            Member("DuvetSide", new Vector3(sx * (mw / 2f + 0.02f), (rollTop + baseY + LabelHalfHeight) / 2f, fooc),
                new Vector3(0.02f, rollTop - baseY - LabelHalfHeight, fool), cover, false);
        }
        // The foot drop hangs from rollTop to 0.06 above the mattress base, set back SeamWidth
        // from foof.
        Member("DuvetFoot", new Vector3(0f, (rollTop + baseY + 0.06f) / 2f, foof - SeamWidth), new Vector3(mw + 0.05f, rollTop - baseY - 0.06f, RugThick), cover, false);
        foreach (float edgeX in new[] { -1f, 1f })
        {
            // Unity's cylinder primitive is two units tall, so a y scale of fool / 2 makes each
            // roll as long as the duvet; the rotation then lays it along z.
            var roll = Round(g, "DuvetEdge", new Vector3(edgeX * (mw / 2f + RugThick), rollTop - 0.022f, fooc), new Vector3(0.05f, fool / 2f, 0.05f), PrimitiveType.Cylinder, cover, layer);
            roll.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            NoShadow(roll);
        }
        // Quilt lines every 0.32, starting 0.35 into the duvet and stopping once within 0.15 of
        // its foot; a shorter bed just gets fewer lines, and none at all if fool is 0.5 or less.
        for (float qz = foo + 0.35f; qz < foof - 0.15f; qz += 0.32f)
        {
            Member("Quilting", new Vector3(0f, rollTop + 0.001f, qz), new Vector3(mw + 0.04f, 0.003f, 0.01f), this.homeRugB, false);
        }
        // Sheet fold band: the sheet turned down over the cover, a cylinder across the width.
        var fold = Round(g, "SheetFold", new Vector3(0f, rollTop - 0.01f, foo), new Vector3(0.07f, mw / 2f + 0.03f, 0.07f), PrimitiveType.Cylinder, this.homeSheet, layer);
        // By the same half-height rule the fold is mw + 0.06 long; turning it about z lays it
        // across the bed at the duvet's head edge.
        fold.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        NoShadow(fold);
        // The band covers foo + 0.01 to foo + 0.23, the turned-down sheet lying on the duvet just
        // behind the fold.
        Member("SheetBand", new Vector3(0f, rollTop + 0.004f, foo + 0.12f), new Vector3(mw + 0.05f, 0.006f, 0.22f), this.homeSheet, false);

        for (int i = 0; i < pillows; i++)
        {
            // A single pillow is centred; otherwise index 0 goes at -mw/4 and the next at +mw/4,
            // the middles of the two halves of the mattress.
            float half = pillows == 1 ? 0f : ((i == 0 ? -1f : 1f) * mw / 4f);
            // Paired pillows are each mw/2 - LabelHalfHeight wide, which leaves a LabelHalfHeight
            // gap between them; a lone pillow uses TableSize. Zero pillows skips the loop
            // entirely.
            float width = pillows == 1 ? TableSize : (mw / 2f - LabelHalfHeight);
            // Centred 0.31 from the head end with a 0.40 depth, a pillow covers 0.11 to 0.51,
            // ending before the duvet starts at 0.6.
            var pillow = Round(g, "Pillow", new Vector3(half, topY + 0.07f, -hz + 0.07f + 0.24f), new Vector3(width, 0.15f, 0.40f), PrimitiveType.Sphere, this.homeSheet, layer);
            pillow.transform.localRotation = Quaternion.Euler(-8f, 0f, 0f);
            NoShadow(pillow);
            NoShadow(Block(g, "PillowSeam", new Vector3(half, topY + 0.07f, -hz + 0.07f + 0.24f), new Vector3(width * 0.96f, 0.01f, 0.36f), this.homeSheet, layer, false));
        }
        // The cushion is coloured with throwOver, so it is built only when a throw material is
        // supplied; a cushion request without one is ignored.
        if (cushion && throwOver != null)
        {
            var cush = Round(g, "Cushion", new Vector3(0f, topY + 0.17f, -hz + 0.07f + 0.48f), new Vector3(0.42f, 0.38f, 0.12f), PrimitiveType.Sphere, throwOver, layer);
            cush.transform.localRotation = Quaternion.Euler(-22f, 0f, 0f);
            NoShadow(cush);
        }

        // Throw laid over the duvet at the foot, hanging down both sides, with two stripes.
        if (throwOver != null)
        {
            // The throw is centred 0.32 in from the duvet foot and is 0.42 deep, so it covers foof
            // - 0.53 to foof - 0.11.
            float throwZ = foof - 0.32f;
            Member("Throw", new Vector3(0f, rollTop + 0.008f, throwZ), new Vector3(mw + 0.07f, 0.014f, 0.42f), throwOver, false);
            foreach (float sx in new[] { -1f, 1f })
            {
                Member("ThrowSide", new Vector3(sx * (mw / 2f + LabelHalfHeight), rollTop - 0.11f, throwZ), new Vector3(0.014f, 0.24f, 0.42f), throwOver, false);
            }
            // The two stripes sit at throwZ - 0.14 and throwZ + 0.14, a hair above the throw's top
            // and slightly wider, so they show on its surface.
            for (int s = 0; s < 2; s++)
            {
                Member("ThrowStripe", new Vector3(0f, rollTop + 0.016f, throwZ - 0.14f + s * 0.28f),
                    new Vector3(mw + 0.072f, 0.004f, 0.03f), this.homeSheet, false);
            }
        }

        if (teddy)
        {
            // The bear sits on the mattress top at x = mw/4, the second pillow's side, and level
            // with the cushion in depth (-hz + 0.55).
            var at = Group(g, "Teddy", new Vector3(mw / 4f, topY + 0.01f, -hz + 0.07f + 0.48f), 20f, layer);
            Teddy(at, layer);
        }
    }

    /// <summary>
    /// Builds a small sitting bear from shadowless spheres in g's local space, with its origin at
    /// the seat and its face toward +z; paired parts are mirrored by sx.
    /// </summary>
    private void Teddy(GameObject g, int layer)
    {
        // Each bear part is a sphere through Round with shadows turned off; only the name,
        // position, scale and material vary.
        void R(string name, Vector3 at, Vector3 scale, Material m) => NoShadow(Round(g, name, at, scale, PrimitiveType.Sphere, m, layer));
        var m1 = this.homeBowlWood;
        // Centring the 0.17 tall body at 0.09 puts its underside just above the origin, and the
        // head at 0.22 rests on top of it.
        R("Body", new Vector3(0f, 0.09f, 0f), new Vector3(0.14f, 0.17f, 0.12f), m1);
        R("Tummy", new Vector3(0f, 0.08f, 0.045f), new Vector3(0.08f, 0.10f, 0.04f), this.homeRugB);
        R("Head", new Vector3(0f, 0.22f, 0.01f), new Vector3(0.12f, 0.11f, 0.11f), m1);
        R("Muzzle", new Vector3(0f, 0.205f, 0.06f), new Vector3(0.05f, LabelHalfHeight, 0.035f), this.homeRugB);
        R("Nose", new Vector3(0f, 0.215f, 0.078f), new Vector3(0.018f, RugThick, 0.01f), this.homeBlack);
        foreach (float sx in new[] { -1f, 1f })
        {
            R("Ear", new Vector3(sx * 0.045f, 0.275f, 0f), new Vector3(LabelHalfHeight, LabelHalfHeight, 0.02f), m1);
            R("Eye", new Vector3(sx * 0.022f, 0.235f, 0.06f), new Vector3(RugThick, RugThick, 0.008f), this.homeBlack);
            R("Arm", new Vector3(sx * 0.075f, 0.11f, 0.025f), new Vector3(0.045f, 0.10f, 0.045f), m1);
            R("Leg", new Vector3(sx * LabelHalfHeight, 0.025f, 0.07f), new Vector3(0.05f, 0.045f, 0.10f), m1);
            R("Paw", new Vector3(sx * LabelHalfHeight, 0.025f, 0.118f), new Vector3(0.035f, 0.035f, 0.01f), this.homeRugB);
        }
    }

    // ---- kit: chest of drawers ----

    private void Drawers(GameObject g, int layer)
    {
        // Four carved feet (a ball under a short neck) lift the case off the floor.
        foreach (float fx in new[] { -1f, 1f })
        {
            foreach (float fz in new[] { -1f, 1f })
            {
                // Feet sit at the case corners, ±0.50 across and ±0.19 deep; each neck cylinder is
                // 0.09 tall (a two-unit primitive at 0.045 y scale), ending where the body begins.
                var at = new Vector3(fx * 0.50f, 0f, fz * 0.19f);
                NoShadow(Round(g, "Foot", at + new Vector3(0f, 0.045f, 0f), new Vector3(0.06f, 0.045f, 0.06f), PrimitiveType.Cylinder, this.homeOakDark, layer));
                NoShadow(Round(g, "FootBall", at + new Vector3(0f, 0.075f, 0f), new Vector3(0.075f, 0.04f, 0.075f), PrimitiveType.Sphere, this.homeOak, layer));
            }
        }
        // The case runs from 0.09 to 0.84 in height, lifted by the feet; only it and the top are
        // built solid.
        Block(g, "Body", new Vector3(0f, 0.09f + 0.375f, 0f), new Vector3(1.10f, 0.75f, FridgeWidth), this.homeOak, layer, true);
        // The top sits on the case from 0.84 to 0.87 and overhangs it by 0.02 at each side; the
        // ornaments use 0.87 as their floor.
        Block(g, "Top", new Vector3(0f, 0.855f, 0.008f), new Vector3(1.14f, 0.03f, FridgeDepth + 0.05f), this.homeOak, layer, true);
        NoShadow(Block(g, "TopEdge", new Vector3(0f, 0.838f, 0.264f), new Vector3(1.14f, PipingRadius, PipingRadius), this.homeOakDark, layer, false));
        NoShadow(Block(g, "Apron", new Vector3(0f, 0.105f, 0.243f), new Vector3(1.10f, 0.03f, PipingRadius), this.homeOakDark, layer, false));
        // A thin black sheet just behind the drawer fronts at faceZ; the narrow spaces left
        // between fronts show it as dark gaps.
        NoShadow(Block(g, "Gaps", new Vector3(0f, 0.4775f, 0.2405f), new Vector3(1.05f, 0.75f - 0.045f, 0.002f), this.homeBlack, layer, false));

        // Two full-width drawers: fronts with a pair of pulls and a keyhole between them.
        float faceZ = 0.24f;
        // Bottom and top of each long drawer front; the 0.01 steps between 0.395 and 0.405, and
        // between 0.645 and the top drawer at 0.655, are the gaps.
        var heights = new[] { (0.135f, 0.395f), (0.405f, 0.645f) };
        foreach (var (lo, hi) in heights)
        {
            // Each front is centred on its band; pulls and keyhole stand 0.018 in front of faceZ
            // so they sit on the front's face.
            var face = new Vector3(0f, (lo + hi) / 2f, faceZ);
            PanelFront(g, face, 1.04f, hi - lo, 1, null, layer);
            foreach (float hx in new[] { ChairBackZ, 0.30f })
            {
                BarPull(g, new Vector3(hx, face.y, faceZ + 0.018f), 0.10f, false, layer);
            }
            Keyhole(g, new Vector3(0f, face.y, faceZ + 0.018f), layer);
        }
        // The shallow top drawer in two halves, each with a brass knob.
        foreach (var (lo, hi) in new[] { (-0.52f, -0.005f), (0.005f, 0.52f) })
        {
            // The halves leave 0.01 between them at x = 0 and span 0.655 to 0.825 in height, just
            // under the top at 0.84.
            var face = new Vector3((lo + hi) / 2f, 0.74f, faceZ);
            PanelFront(g, face, hi - lo, 0.17f, 1, null, layer);
            BrassKnob(g, new Vector3(face.x, face.y, faceZ + 0.018f), layer);
        }

        // Fan mirror on the top, the jewellery box and perfume bottle stood before it.
        foreach (float sx in new[] { -1f, 1f })
        {
            // The mirror posts stand on the top from 0.87 to 1.49, with a foot block at their base
            // and a finial above.
            NoShadow(Block(g, "MirrorPost", new Vector3(sx * 0.37f, 1.18f, -0.17f), new Vector3(0.03f, 0.62f, 0.03f), this.homeOak, layer, false));
            NoShadow(Block(g, "MirrorFoot", new Vector3(sx * 0.37f, 0.885f, -0.17f), new Vector3(0.06f, 0.03f, 0.12f), this.homeOak, layer, false));
            NoShadow(Round(g, "MirrorFinial", new Vector3(sx * 0.37f, 1.515f, -0.17f), Vector3.one * LabelHalfHeight, PrimitiveType.Sphere, this.homeOak, layer));
            NoShadow(Round(g, "MirrorPivot", new Vector3(sx * 0.35f, 1.20f, -0.17f), Vector3.one * 0.025f, PrimitiveType.Sphere, this.homeBrass, layer));
        }
        // The mirror is built in its own group, pivoted at 1.20 level with the brass pivots, so a
        // single tilt turns glass, back and frame together.
        var mirror = Group(g, "Mirror", new Vector3(0f, 1.20f, -0.17f), 0f, layer);
        mirror.transform.localRotation = Quaternion.Euler(-6f, 0f, 0f);
        // The glass sits 0.008 in front of the back board; the frame bars, 0.01 forward, overlap
        // its edges slightly.
        NoShadow(Block(mirror, "Glass", new Vector3(0f, 0f, 0.008f), new Vector3(0.60f, 0.48f, PipingRadius), this.homeMirror, layer, false));
        NoShadow(Block(mirror, "Back", Vector3.zero, new Vector3(0.64f, 0.52f, RugThick), this.homeOakDark, layer, false));
        foreach (float sy in new[] { -1f, 1f })
        {
            NoShadow(Block(mirror, "Frame", new Vector3(0f, sy * 0.255f, 0.01f), new Vector3(0.66f, 0.035f, 0.022f), this.homeOak, layer, false));
            NoShadow(Block(mirror, "Frame", new Vector3(sy * 0.315f, 0f, 0.01f), new Vector3(0.035f, 0.545f, 0.022f), this.homeOak, layer, false));
        }
        // Jewellery box: a case with its lid, brass clasp.
        NoShadow(Block(g, "JewelleryBox", new Vector3(-0.38f, 0.9f, 0.08f), new Vector3(0.18f, 0.06f, 0.12f), this.homeOakDark, layer, false));
        // The lid is a little larger than the box and rests on it at 0.93; the clasp below is set
        // on the lid's front face, 0.063 from centre plus 0.001.
        NoShadow(Block(g, "JewelleryLid", new Vector3(-0.38f, 0.934f, 0.08f), new Vector3(0.186f, RugThick, 0.126f), this.homeOak, layer, false));
        NoShadow(Block(g, "JewelleryClasp", new Vector3(-0.38f, 0.926f, 0.08f + 0.063f + 0.001f), new Vector3(0.02f, 0.02f, 0.004f), this.homeBrass, layer, false));
        // Perfume bottle beside it.
        NoShadow(Round(g, "Scent", new Vector3(0.2f, 0.91f, 0f), new Vector3(0.045f, LabelHalfHeight, 0.045f), PrimitiveType.Cylinder, this.homeKettleWater, layer));
        NoShadow(Round(g, "ScentNeck", new Vector3(0.2f, 0.957f, 0f), new Vector3(0.014f, 0.008f, 0.014f), PrimitiveType.Cylinder, this.homeBrass, layer));
        NoShadow(Round(g, "ScentStopper", new Vector3(0.2f, 0.975f, 0f), Vector3.one * 0.026f, PrimitiveType.Sphere, this.homeKettleWater, layer));
        // Pomade dish and ring.
        NoShadow(Round(g, "Dish", new Vector3(0.38f, 0.876f, 0.07f), new Vector3(0.14f, PipingRadius, 0.14f), PrimitiveType.Cylinder, this.homePorcelain, layer));
        NoShadow(Round(g, "DishRim", new Vector3(0.38f, 0.882f, 0.07f), new Vector3(0.15f, 0.003f, 0.15f), PrimitiveType.Cylinder, this.homePorcelain, layer));
        NoShadow(Round(g, "Ring", new Vector3(0.39f, 0.888f, 0.06f), new Vector3(0.018f, PipingRadius, 0.018f), PrimitiveType.Sphere, this.homeBrass, layer));
    }

    // ---- kit: wardrobe — two panelled doors, a rail with hanging clothes, a base drawer ----

    private void Wardrobe(GameObject g, int layer)
    {
        // Ball feet under the carcass.
        foreach (float fx in new[] { -1f, 1f })
        {
            foreach (float fz in new[] { -1f, 1f })
            {
                // Ball feet at ±0.49 across and ±0.24 deep, centred 0.045 up.
                var at = new Vector3(fx * 0.49f, 0.045f, fz * 0.24f);
                NoShadow(Round(g, "Foot", at, new Vector3(0.09f, 0.06f, 0.09f), PrimitiveType.Sphere, this.homeOakDark, layer));
            }
        }

        // Carcass: back, sides, roof, base.
        var solid = new List<Collider>();
        // Each solid carcass part adds the collider read back from Block to solid, the list handed
        // to the wardrobe record at the end.
        void Part(string name, Vector3 at, Vector3 size, Material m) => solid.Add(Block(g, name, at, size, m, layer, true).GetComponent<Collider>());
        // Back, sides and roof are 1.92 tall centred at 1.04, so they span 0.08 to 2.00; the back
        // stands at the rear face.
        Part("Back", new Vector3(0f, 1.04f, -0.2875f), new Vector3(1.10f, 1.92f, FridgeWall), this.homeOakDark);
        foreach (float sx in new[] { -1f, 1f })
        {
            // The sides are inset by half their FridgeWall thickness, so their outer faces lie at
            // ±0.55.
            Part("Side", new Vector3(sx * (0.55f - FridgeWall / 2f), 1.04f, 0f), new Vector3(FridgeWall, 1.92f, 0.60f), this.homeOak);
        }
        Part("Roof", new Vector3(0f, 1.9875f, 0f), new Vector3(1.10f, FridgeWall, 0.60f), this.homeOak);
        // The drawer box fills 0.08 to 0.30, just below the doors, which start at 0.31.
        Part("DrawerBox", new Vector3(0f, 0.19f, 0f), new Vector3(1.10f, 0.22f, 0.60f), this.homeOak);

        // Rail across the top with six hangers, alternating long and short clothes.
        Rail(g, new Vector3(-0.55f + FridgeWall, 1.72f, -0.03f), new Vector3(0.55f - FridgeWall, 1.72f, -0.03f), this.homeBrass, layer, 0.01f);
        // Six hangers share five colours through slot % colours.Length, so the sixth reuses the
        // first.
        var colours = new[] { this.homeRugA, this.homeTowel, this.homeDuvet, this.homeLeaf, this.homeToyB };
        int slot = 0;
        foreach (float hx in new[] { -0.44f, -0.37f, ChairBackZ, 0.31f, 0.38f, 0.45f })
        {
            // Even slots hang 0.95 long and odd slots 0.7; each garment's top is at 1.64, just
            // under its hanger.
            float hh = slot % 2 == 0 ? 0.95f : 0.7f;       // a dress, then a shirt
            NoShadow(Block(g, "Hanger", new Vector3(hx, 1.67f, -0.03f), new Vector3(RugThick, 0.06f, 0.36f), this.homeOakDark, layer, false));
            NoShadow(Block(g, "Clothes", new Vector3(hx, 1.64f - hh / 2f, -0.03f), new Vector3(0.035f, hh, 0.42f), colours[slot % colours.Length], layer, false));
            slot++;
        }

        // Cornice, frieze, plinth.
        Block(g, "Cornice", new Vector3(0f, 2.015f, 0.01f), new Vector3(1.16f, 0.03f, 0.64f), this.homeOak, layer, true);
        // Neither cornice layer joins the solid list; only the lower one is built solid.
        NoShadow(Block(g, "Cornice", new Vector3(0f, 2.045f, 0.015f), new Vector3(1.20f, 0.03f, ChairSeatDepth), this.homeOakDark, layer, false));
        NoShadow(Block(g, "Frieze", new Vector3(0f, 1.96f, 0.303f), new Vector3(1.10f, 0.06f, PipingRadius), this.homeOakDark, layer, false));
        NoShadow(Block(g, "Plinth", new Vector3(0f, 0.11f, 0.303f), new Vector3(1.10f, 0.06f, PipingRadius), this.homeOakDark, layer, false));
        // A dark sheet behind the base drawer front, seen as the gap around it.
        NoShadow(Block(g, "Gaps", new Vector3(0f, 0.225f, 0.3005f), new Vector3(1.05f, 0.16f, 0.002f), this.homeBlack, layer, false));

        // One drawer across the base, under the doors.
        float faceZ = 0.3f;
        var face = new Vector3(0f, 0.225f, faceZ);
        PanelFront(g, face, 1.04f, 0.15f, 1, null, layer);
        foreach (float hx in new[] { ChairBackZ, 0.30f })
        {
            BarPull(g, new Vector3(hx, face.y, faceZ + 0.018f), 0.12f, false, layer);
        }

        // Double doors with brass pulls and hinges with pins top and bottom.
        float doorBot = 0.31f;
        // One tuple per door: its x span and whether it is the right-hand door; the two spans
        // leave 0.01 between them at the centre.
        foreach (var (lo, hi, handSide) in new[] { (-0.52f, -0.005f, false), (0.005f, 0.52f, true) })
        {
            var df = new Vector3((lo + hi) / 2f, (doorBot + 1.93f) / 2f, faceZ);
            PanelFront(g, df, hi - lo, 1.93f - doorBot, 2, null, layer);
            // Pulls go 0.05 in from the meeting edge (lo for the right door, hi for the left) and
            // hinges 0.004 outside the outer edge, so the doors open from the middle.
            float edge = handSide ? lo + 0.05f : hi - 0.05f;
            float hingeX = handSide ? hi + 0.004f : lo - 0.004f;
            BarPull(g, new Vector3(edge, 1.20f, faceZ + 0.018f), 0.22f, true, layer);
            // Hinges sit 0.18 above the door bottom and at CalendarHeight; each pin sits
            // LabelHalfHeight above its hinge's centre.
            foreach (float hy in new[] { doorBot + 0.18f, CalendarHeight })
            {
                NoShadow(Block(g, "Hinge", new Vector3(hingeX, hy, faceZ + 0.012f), new Vector3(0.01f, 0.07f, 0.024f), this.homeBrass, layer, false));
                NoShadow(Round(g, "HingePin", new Vector3(hingeX, hy + LabelHalfHeight, faceZ + 0.012f), new Vector3(RugThick, 0.008f, RugThick), PrimitiveType.Cylinder, this.homeBrass, layer));
            }
        }
        // One collider over both doors.
        var doorHost = new GameObject("Doors") { layer = layer };
        doorHost.transform.SetParent(g.transform, false);
        doorHost.transform.localPosition = new Vector3(0f, (doorBot + 1.93f) / 2f, faceZ + 0.009f);
        var doorColl = doorHost.AddComponent<BoxCollider>();
        doorColl.size = new Vector3(1.10f, 1.93f - doorBot, 0.018f);
        solid.Add(doorColl);
        // Keyhole plate by the meeting edge of the doors.
        Keyhole(g, new Vector3(-0.05f, 1.02f, faceZ + 0.018f), layer);
        // The wardrobe is recorded with its transform and all collected colliders only when
        // homeBuilding is set; otherwise the furniture is still built but not registered.
        this.homeBuilding?.Wardrobes.Add(new HomeWardrobe(g.transform, solid));
    }

    // ---- kit: toy box ----

    private void ToyBox(GameObject g, int layer)
    {
        // Toy chest: painted sides with trim, a star on the front, the lid propped open.
        Block(g, "Bottom", new Vector3(0f, 0.03f, 0f), new Vector3(0.8f, 0.06f, 0.45f), this.homeToyB, layer, true);
        // Each side value builds one end wall, one long wall, their trims and two feet, so the two
        // passes build the whole box.
        foreach (float side in new[] { -1f, 1f })
        {
            // End walls at ±0.385 and long walls at ±0.21 are all CalendarWidth tall and centred
            // at 0.22; the trims cap them at 0.45.
            Block(g, "Side", new Vector3(side * 0.385f, 0.22f, 0f), new Vector3(0.03f, CalendarWidth, 0.45f), this.homeToyB, layer, true);
            Block(g, "Side", new Vector3(0f, 0.22f, side * 0.21f), new Vector3(0.74f, CalendarWidth, 0.03f), this.homeToyB, layer, true);
            NoShadow(Block(g, "Trim", new Vector3(side * 0.385f, 0.45f, 0f), new Vector3(0.042f, 0.02f, 0.462f), this.homeToyC, layer, false));
            NoShadow(Block(g, "Trim", new Vector3(0f, 0.45f, side * 0.21f), new Vector3(0.812f, 0.02f, 0.042f), this.homeToyC, layer, false));
            foreach (float fx in new[] { -1f, 1f })
            {
                NoShadow(Block(g, "Foot", new Vector3(side * 0.35f, 0.005f, fx * 0.175f), new Vector3(0.05f, 0.01f, 0.05f), this.homeToyC, layer, false));
            }
        }
        // Five thin bars share one centre on the front wall, each turned 72 degrees further about
        // z, so together they form a five-armed star.
        for (int star = 0; star < 5; star++)
        {
            var panel = Block(g, "Star", new Vector3(0f, 0.22f, 0.227f), new Vector3(0.025f, 0.13f, 0.003f), this.homeToyC, layer, false);
            panel.transform.localRotation = Quaternion.Euler(0f, 0f, star * 72f);
            NoShadow(panel);
        }
        // The hinge group sits on the back top edge, and the lid is offset by half its depth
        // (0.231) so it turns about that edge; -100 degrees swings it open a little past upright.
        var lid = Group(g, "LidHinge", new Vector3(0f, FridgeDepth, -0.225f), 0f, layer);
        lid.transform.localRotation = Quaternion.Euler(-100f, 0f, 0f);
        Block(lid, "Lid", new Vector3(0f, 0.015f, 0.231f), new Vector3(0.82f, 0.03f, 0.462f), this.homeToyC, layer, false);
        NoShadow(Block(lid, "LidPanel", new Vector3(0f, -0.002f, 0.231f), new Vector3(0.7f, 0.004f, 0.35f), this.homeToyB, layer, false));
        // A heap of toys inside.
        NoShadow(Block(g, "Heap", new Vector3(0f, 0.3f, 0f), new Vector3(0.736f, 0.02f, 0.386f), this.homeToyA, layer, false));
        // A second bear built inline rather than through Teddy: larger, in homeOak, and most of
        // its parts keep shadows; only the eyes and nose skip them.
        var teddy = Group(g, "Teddy", new Vector3(0.18f, 0.31f, 0.02f), -15f, layer);
        Round(teddy, "Body", new Vector3(0f, 0.09f, 0f), new Vector3(0.17f, 0.2f, 0.15f), PrimitiveType.Sphere, this.homeOak, layer);
        Round(teddy, "Head", new Vector3(0f, 0.26f - 0.02f, 0.01f), Vector3.one * 0.13f, PrimitiveType.Sphere, this.homeOak, layer);
        foreach (float ex in new[] { -1f, 1f })
        {
            Round(teddy, "Ear", new Vector3(ex * 0.05f, 0.26f + 0.04f, 0.0f), Vector3.one * 0.05f, PrimitiveType.Sphere, this.homeOak, layer);
            Round(teddy, "Arm", new Vector3(ex * 0.085f, 0.1f, 0.03f), new Vector3(0.05f, 0.10f, 0.05f), PrimitiveType.Sphere, this.homeOak, layer);
            NoShadow(Round(teddy, "Eye", new Vector3(ex * 0.025f, 0.255f, 0.063f), Vector3.one * 0.014f, PrimitiveType.Sphere, this.homeBlack, layer));
        }
        Round(teddy, "Snout", new Vector3(0f, 0.225f, 0.06f), new Vector3(0.05f, 0.04f, 0.04f), PrimitiveType.Sphere, this.homeSheet, layer);
        NoShadow(Round(teddy, "Nose", new Vector3(0f, 0.235f, 0.08f), Vector3.one * 0.015f, PrimitiveType.Sphere, this.homeBlack, layer));
        // Ball and blocks.
        Round(g, "Ball", new Vector3(-0.2f, 0.38f, 0.04f), Vector3.one * 0.16f, PrimitiveType.Sphere, this.homeToyA, layer);
        // Three blocks, each given a position, a turn about y in degrees and a material; all are
        // cubes of side CushionThick.
        foreach (var (bx, by, z, deg, m) in new (float, float, float, float, Material)[] { (-0.04f, 0.345f, -0.08f, 20f, this.homeToyC), (0.02f, 0.345f, 0.08f, -35f, this.homeToyB), (ChairBackZ, 0.51f, 0.21f, 10f, this.homeToyC) })
        {
            var b = Block(g, "Block", new Vector3(bx, by, z), Vector3.one * CushionThick, m, layer, false);
            b.transform.localRotation = Quaternion.Euler(0f, deg, 0f);
        }
    }
}
