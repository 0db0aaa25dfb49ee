using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension
{
    // --- Table flowers and chair -----------------------------------------

    /// <summary>
    /// A bud vase of roses and taller flowers on angled stems, with one petal fallen beside it.
    /// </summary>
    private void TableFlowers(GameObject g, int layer)
    {
        // The bud vase, footed and collared.
        NoShadow(Round(g, "VaseFoot", new Vector3(0, 0.006f, 0),
            new Vector3(0.075f, 0.006f, 0.075f), PrimitiveType.Cylinder, homeVase, layer));
        NoShadow(Round(g, "VaseBelly", new Vector3(0, 0.068f, 0),
            new Vector3(0.13f, 0.125f, 0.13f), PrimitiveType.Sphere, homeVase, layer));
        NoShadow(Round(g, "VaseShoulder", new Vector3(0, 0.120f, 0),
            new Vector3(0.085f, 0.030f, 0.085f), PrimitiveType.Sphere, homeVase, layer));
        NoShadow(Round(g, "VaseNeck", new Vector3(0, 0.160f, 0),
            new Vector3(0.048f, 0.035f, 0.048f), PrimitiveType.Cylinder, homeVase, layer));
        NoShadow(Round(g, "VaseLip", new Vector3(0, 0.195f, 0),
            new Vector3(0.064f, 0.006f, 0.064f), PrimitiveType.Cylinder, homeVase, layer));
        NoShadow(Round(g, "VaseMouth", new Vector3(0, 0.200f, 0),
            new Vector3(0.040f, 0.002f, 0.040f), PrimitiveType.Cylinder, homeBlack, layer));

        // Five stems at fixed azimuth/elevation pairs, so the arrangement is authored rather than
        // random: irregular spacing reads as growth. Roses sit near the vertical; the other
        // flowers lean further out.
        Vector3 collar = new(0, 0.19f, 0);
        (float azimuth, float elevation, float length, bool rose)[] stems =
        {
            (0f, 6f, 0.25f, true),    // rose, nearly centred
            (75f, 22f, 0.21f, false), // delphinium
            (150f, 17f, 0.23f, true), // rose
            (220f, 25f, 0.18f, false),// delphinium
            (295f, 15f, 0.22f, true)  // rose
        };
        for (int k = 0; k < stems.Length; k++)
        {
            (float azimuth, float elevation, float length, bool rose) = stems[k];
            float az = azimuth * Mathf.Deg2Rad, el = elevation * Mathf.Deg2Rad;
            // Elevation is measured from straight up, so 0° is a vertical stem. For the first stem
            // (0°, 6°) the direction is about (0.105, 0.995, 0).
            Vector3 direction = new(Mathf.Sin(el) * Mathf.Cos(az), Mathf.Cos(el),
                Mathf.Sin(el) * Mathf.Sin(az));
            Quaternion angle = Quaternion.FromToRotation(Vector3.up, direction);
            // Unity's cylinder primitive is two units tall, so a y scale of length / 2 gives a
            // stem exactly length long. Centring it at direction * length / 2 puts its ends at the
            // collar and at the head.
            GameObject stem = Round(g, "Stem", collar + direction * (length / 2f),
                new Vector3(0.007f, length / 2f, 0.007f), PrimitiveType.Cylinder, homeStem, layer);
            // Turns the cylinder's local up onto the stem direction. Without this every stem would
            // stand upright while its midpoint sits out on the slant.
            stem.transform.localRotation = angle;
            NoShadow(stem);

            // A leaf on every other stem.
            if (k % 2 == 1)
            {
                // The leaf sits 45% of the way up the stem. It is pushed 0.025 sideways in the
                // stem's own frame, so it follows the stem's lean.
                GameObject leaf = Round(g, "Leaf", collar + direction * (length * 0.45f)
                    + angle * new Vector3(0.025f, 0, 0), new Vector3(0.055f, 0.006f, 0.022f),
                    PrimitiveType.Sphere, homeLeaf, layer);
                // The extra 30° about the stem's local z tilts the leaf off the stem rather than
                // lying along it.
                leaf.transform.localRotation = angle * Quaternion.Euler(0, 0, 30);
                NoShadow(leaf);
            }

            // This is a bare parent with no mesh, so the centre, base and petals can all be laid
            // out flat in its local space and tilted together.
            GameObject head = new("Flower");
            head.layer = layer;
            head.transform.SetParent(g.transform, false);
            head.transform.localPosition = collar + direction * length;
            // Heads splay a little further out than their stems.
            Vector3 bend = new Vector3(direction.x * 1.6f, direction.y, direction.z * 1.6f).normalized;
            // Scaling only x and z by 1.6 before normalising tilts the head further from vertical
            // than its stem. The 6° rose stem gives a head tilt of about atan(1.6 * tan 6°) ≈
            // 9.5°.
            head.transform.localRotation = Quaternion.FromToRotation(Vector3.up, bend);

            // One ring of petals around the eye: six on a rose, eight on the other flowers,
            // turned a little further on each stem.
            NoShadow(Round(head, "Middle", new Vector3(0, 0.004f, 0),
                new Vector3(0.022f, 0.012f, 0.022f), PrimitiveType.Sphere, homeToyC, layer));
            NoShadow(Round(head, "Base", new Vector3(0, -0.008f, 0),
                new Vector3(0.018f, 0.014f, 0.018f), PrimitiveType.Sphere, homeStem, layer));
            int petals = rose ? 6 : 8;
            for (int i = 0; i < petals; i++)
            {
                // The k * 0.3 offset is measured in petal steps. A rose on stem 2 is turned 0.6 *
                // 60 = 36°, and the flower on stem 1 is turned 0.3 * 45 = 13.5°.
                float spin = (i + k * 0.3f) * 360f / petals;
                Vector3 outward = new(Mathf.Cos(spin * Mathf.Deg2Rad), 0,
                    Mathf.Sin(spin * Mathf.Deg2Rad));
                GameObject petal = Round(head, "Petal", outward * 0.022f,
                    rose ? new Vector3(0.042f, 0.007f, 0.026f) : new Vector3(0.040f, 0.006f, 0.017f),
                    PrimitiveType.Sphere,
                    rose ? homePetalPink : homePetalCream, layer);
                // Unity's positive yaw swings +x toward -z, so yawing by -spin points the petal's
                // long x axis along outward. The 18° roll is applied first, in the petal's own
                // frame, and lifts its outer tip so the ring cups upward.
                petal.transform.localRotation = Quaternion.Euler(0, -spin, 0)
                    * Quaternion.Euler(0, 0, 18f);
                NoShadow(petal);
            }
        }

        // A petal fallen on the table, as table flowers do.
        GameObject fallen = Round(g, "FallenPetal", new Vector3(0.13f, 0.003f, 0.06f),
            new Vector3(0.04f, 0.004f, 0.025f), PrimitiveType.Sphere, homePetalPink, layer);
        fallen.transform.localRotation = Quaternion.Euler(0, 35, 0);
        NoShadow(fallen);
    }

    /// <summary>
    /// A small wooden chair: four legs, a slab seat, two back posts and a top rail.
    /// </summary>
    private void HomeChair(GameObject g, int layer)
    {
        // Close to square, 0.44 by 0.42.
        Block(g, "Seat", new Vector3(0, 0.45f, 0), new Vector3(0.44f, 0.04f, 0.42f), homeOak, layer, true);
        // Legs at ±0.19 sit 0.03 inside the seat's half-width of 0.22. They run from 0 to 0.43,
        // which is the seat's underside.
        foreach (float sx in new[] { -0.19f, 0.19f })
        {
            foreach (float sz in new[] { -0.18f, 0.18f })
            {
                NoShadow(Block(g, "Leg", new Vector3(sx, 0.215f, sz), new Vector3(0.035f, 0.43f, 0.035f), homeOak, layer));
            }
        }
        foreach (float sx in new[] { -0.19f, 0.19f })
        {
            // The back posts run from 0.47 to 0.93 and are set 0.02 inside the seat's back edge at
            // z = -0.21.
            NoShadow(Block(g, "BackPost", new Vector3(sx, 0.70f, -0.19f), new Vector3(0.035f, 0.46f, 0.035f), homeOak, layer));
        }
        NoShadow(Block(g, "BackRail", new Vector3(0, 0.86f, -0.19f),
            new Vector3(0.42f, 0.12f, 0.025f), homeOak, layer));
    }

    // --- Beds --------------------------------------------------------------

    /// <summary>
    /// The double: the white duvet, two pillows, a cushion and a throw.
    /// </summary>
    private void DoubleBed(GameObject g, int layer)
    {
        // Width 1.6, length 2.1, headboard 1.15, two pillows, cushion on, no teddy.
        Bed(g, 1.6f, 2.1f, 1.15f, homeDuvet, homeRugA, 2, true, false, layer);
    }

    /// <summary>
    /// A single with one pillow, an optional throw and an optional teddy.
    /// </summary>
    private void SingleBed(GameObject g, Material cover, int layer, Material throwOver = null,
        bool teddy = false)
    {
        // The cushion flag is always false here, so a single never gets a cushion, even when it
        // has a throw.
        Bed(g, 1f, 2.05f, 0.95f, cover, throwOver, 1, false, teddy, layer);
    }

    /// <summary>
    /// A bed: posts with ball finials, side rails and slats, a slatted headboard and a panel
    /// footboard, a piped mattress under a fitted sheet, a duvet with the top sheet turned down,
    /// pillows, and optionally a cushion, a striped throw and a teddy.
    /// </summary>
    private void Bed(GameObject g, float w, float l, float headTall, Material cover,
        Material throwOver, int pillows, bool cushion, bool teddy, int layer)
    {
        void Post(string name, Vector3 at, Vector3 size, Material m, bool solid) =>
            Block(g, name, at, size, m, layer, solid);

        // hw and hl are half-width and half-length, since the bed is built around its centre.
        float hw = w / 2, hl = l / 2;
        Material oak = homeOak;
        // Head and foot posts with ball finials, and a side rail between them.
        foreach (float sx in new[] { -1f, 1f })
        {
            // The 0.035 inset is half a post's 0.07 width, which keeps the post's outer face flush
            // with the bed's side.
            float x = sx * (hw - 0.035f);
            Post("HeadPost", new Vector3(x, headTall / 2, -hl + 0.035f), new Vector3(0.07f, headTall, 0.07f), oak, true);
            Post("FootPost", new Vector3(x, 0.31f, hl - 0.035f), new Vector3(0.07f, 0.62f, 0.07f), oak, true);
            NoShadow(Round(g, "PostTop", new Vector3(x, headTall + 0.02f, -hl + 0.035f),
                Vector3.one * 0.085f, PrimitiveType.Sphere, oak, layer));
            NoShadow(Round(g, "PostTop", new Vector3(x, 0.64f, hl - 0.035f),
                Vector3.one * 0.085f, PrimitiveType.Sphere, oak, layer));
            Post("SideRail", new Vector3(sx * (hw - 0.025f), 0.27f, 0), new Vector3(0.05f, 0.16f, l - 0.14f), oak, true);
        }
        Post("Slats", new Vector3(0, 0.33f, 0), new Vector3(w - 0.10f, 0.02f, l - 0.14f), oak, false);
        // Head slats standing between a low rail and a top rail.
        float headSpan = w - 0.14f;
        Post("HeadRail", new Vector3(0, 0.38f, -hl + 0.035f), new Vector3(headSpan, 0.08f, 0.04f), oak, true);
        Post("HeadTop", new Vector3(0, headTall - 0.045f, -hl + 0.035f),
            new Vector3(headSpan + 0.02f, 0.09f, 0.06f), oak, true);
        // One slat per 0.11 of span, with a floor of three. The double's 1.46 span gives 13 slats
        // and the single's 0.86 span gives 8.
        int slats = Mathf.Max(3, Mathf.RoundToInt(headSpan / 0.11f));
        for (int i = 0; i < slats; i++)
        {
            // Each slat sits at the centre of an equal cell, so the end gaps are half the inner
            // gaps.
            float lx = -headSpan / 2 + headSpan * (i + 0.5f) / slats;
            // The slats span from the head rail's top at 0.42 to the top rail's underside at
            // headTall - 0.09. Their height, headTall - 0.51, is exactly that gap.
            Post("HeadSlat", new Vector3(lx, (0.42f + headTall - 0.09f) / 2, -hl + 0.035f),
                new Vector3(0.05f, headTall - 0.51f, 0.025f), oak, false);
        }
        // Footboard at the bed's end.
        Post("FootPanel", new Vector3(0, 0.4f, hl - 0.035f), new Vector3(headSpan, 0.36f, 0.025f), oak, true);
        // The foot top runs from 0.56 to 0.62, finishing level with the foot posts' tops.
        Post("FootTop", new Vector3(0, 0.59f, hl - 0.035f), new Vector3(headSpan + 0.02f, 0.06f, 0.05f), oak, false);

        // The mattress, piped along its top and bottom edges, under a fitted sheet.
        float bottom = -hl + 0.07f, foot = hl - 0.07f;
        float bw = w - 0.10f;
        float mattressTop = 0.55f, mattressBase = 0.34f;
        // The mattress base at 0.34 is the slats' top surface (0.33 + 0.01), so it rests on them.
        Post("Mattress", new Vector3(0, (mattressTop + mattressBase) / 2, (bottom + foot) / 2),
            new Vector3(bw, mattressTop - mattressBase, foot - bottom), homeSheet, true);
        foreach (float y in new[] { mattressBase + 0.006f, mattressTop - 0.006f })
        {
            foreach (float sx in new[] { -1f, 1f })
                Post("Piping", new Vector3(sx * bw / 2, y, (bottom + foot) / 2),
                    new Vector3(0.014f, 0.014f, foot - bottom), homeRugB, false);
            // The cross piping runs along the foot end only.
            Post("Piping", new Vector3(0, y, foot),
                new Vector3(bw, 0.014f, 0.014f), homeRugB, false);
        }
        // The sheet is a hair larger than the mattress in every dimension so that it wraps over
        // it.
        Post("FittedSheet", new Vector3(0, mattressTop + 0.004f, (bottom + foot) / 2),
            new Vector3(bw + 0.006f, 0.008f, foot - bottom + 0.004f), homeSheet, false);

        // --- Duvet: from a little below the head to just past the mattress's foot.
        float duvetBottom = -hl + 0.6f, duvetFoot = foot + 0.012f;
        // On the double, duvetBottom is -0.45 and duvetFoot is 0.992, so duvetLength is 1.442.
        float duvetLength = duvetFoot - duvetBottom, duvetMid = (duvetBottom + duvetFoot) / 2;
        // The duvet rises 0.06 above the mattress. Its 0.05 slab is centred 0.025 below that top.
        float duvetTop = mattressTop + 0.06f;
        Post("Duvet", new Vector3(0, duvetTop - 0.025f, duvetMid),
            new Vector3(bw + 0.05f, 0.05f, duvetLength), cover, false);
        // Its sides and foot hang down over the mattress.
        foreach (float sx in new[] { -1f, 1f })
            Post("DuvetSide", new Vector3(sx * (bw / 2 + 0.02f), (duvetTop + mattressBase + 0.04f) / 2,
                duvetMid), new Vector3(0.02f, duvetTop - mattressBase - 0.04f, duvetLength), cover, false);
        // The foot flap stops 0.06 above the mattress base and the sides stop 0.04 above it, so
        // the hanging edges stay clear of the frame.
        Post("DuvetFoot", new Vector3(0, (duvetTop + mattressBase + 0.06f) / 2, duvetFoot - 0.005f),
            new Vector3(bw + 0.05f, duvetTop - mattressBase - 0.06f, 0.012f), cover, false);
        // Rounded long edges.
        foreach (float sx in new[] { -1f, 1f })
        {
            GameObject edge = Round(g, "DuvetEdge", new Vector3(sx * (bw / 2 + 0.012f), duvetTop - 0.022f, duvetMid),
                new Vector3(0.05f, duvetLength / 2, 0.05f), PrimitiveType.Cylinder, cover, layer);
            // The 90° turn about x lays the cylinder along the bed. As with the stems, a y scale
            // of duvetLength / 2 gives the full length.
            edge.transform.localRotation = Quaternion.Euler(90, 0, 0);
            NoShadow(edge);
        }
        // Lines fall every 0.32 from 0.35 past the duvet's head end and stop 0.15 short of its
        // foot. That gives three lines on both beds, at z = -0.10, 0.22 and 0.54 on the double.
        // The float step can add or drop a line if these numbers change.
        for (float z = duvetBottom + 0.35f; z < duvetFoot - 0.15f; z += 0.32f)
            Post("Quilting", new Vector3(0, duvetTop + 0.001f, z),
                new Vector3(bw + 0.04f, 0.003f, 0.01f), homeRugB, false);

        // The top sheet turned down over the duvet's head end, rolled at its edge.
        GameObject fold = Round(g, "SheetFold", new Vector3(0, duvetTop - 0.01f, duvetBottom),
            new Vector3(0.07f, bw / 2 + 0.03f, 0.07f), PrimitiveType.Cylinder, homeSheet, layer);
        // The 90° turn about z lays the fold across the bed's width.
        fold.transform.localRotation = Quaternion.Euler(0, 0, 90);
        NoShadow(fold);
        Post("SheetBand", new Vector3(0, duvetTop + 0.004f, duvetBottom + 0.12f),
            new Vector3(bw + 0.05f, 0.006f, 0.22f), homeSheet, false);

        // Pillows at the head: one wide pillow on a single, a pair side by side on the double.
        for (int i = 0; i < pillows; i++)
        {
            // Two pillows sit at ±bw / 4, the middle of each half. On the double that is ±0.375.
            float px = pillows == 1 ? 0f : (i == 0 ? -1f : 1f) * bw / 4;
            // A single pillow is a fixed 0.62 wide. A pair each takes half the mattress less 0.04.
            float side = pillows == 1 ? 0.62f : bw / 2 - 0.04f;
            GameObject pillow = Round(g, "Pillow", new Vector3(px, mattressTop + 0.07f, bottom + 0.24f),
                new Vector3(side, 0.15f, 0.4f), PrimitiveType.Sphere, homeSheet, layer);
            pillow.transform.localRotation = Quaternion.Euler(-8, 0, 0);
            NoShadow(pillow);
            // The seam is 96% of the pillow's width and lies inside it at the same centre.
            NoShadow(Block(g, "PillowSeam", new Vector3(px, mattressTop + 0.07f, bottom + 0.24f),
                new Vector3(side * 0.96f, 0.01f, 0.36f), homeSheet, layer));
        }
        // The cushion takes its colour from the throw, so it also needs throwOver. A cushion flag
        // without a throw draws nothing.
        if (cushion && throwOver != null)
        {
            // A cushion standing up in front of the pillows, in the throw's colour.
            GameObject stand = Round(g, "Cushion",
                new Vector3(0, mattressTop + 0.17f, bottom + 0.48f),
                new Vector3(0.42f, 0.38f, 0.12f), PrimitiveType.Sphere, throwOver, layer);
            stand.transform.localRotation = Quaternion.Euler(-22, 0, 0);
            NoShadow(stand);
        }

        if (throwOver != null)
        {
            // A throw across the duvet near the foot, hanging down both sides.
            float throwZ = duvetFoot - 0.32f;
            // The throw is centred 0.32 short of the duvet's foot.
            Post("Throw", new Vector3(0, duvetTop + 0.008f, throwZ),
                new Vector3(bw + 0.07f, 0.014f, 0.42f), throwOver, false);
            foreach (float sx in new[] { -1f, 1f })
                Post("ThrowSide", new Vector3(sx * (bw / 2 + 0.04f), duvetTop - 0.11f, throwZ),
                    new Vector3(0.014f, 0.24f, 0.42f), throwOver, false);
            // Two stripes across the throw.
            for (int h = 0; h < 2; h++)
                Post("ThrowStripe", new Vector3(0, duvetTop + 0.016f, throwZ - 0.14f + h * 0.28f),
                    new Vector3(bw + 0.072f, 0.004f, 0.03f), homeSheet, false);
        }
        // The teddy sits on the right quarter of the mattress, 0.48 from the head end, level with
        // where the double's cushion stands.
        if (teddy) Teddy(Group(g, "Teddy", new Vector3(bw / 4, mattressTop + 0.01f, bottom + 0.48f),
            20, layer), layer);
    }

    /// <summary>A small teddy: round body and head, muzzle, ears, eyes, arms, legs and paws.</summary>
    private void Teddy(GameObject g, int layer)
    {
        Material fur = homeBowlWood;
        void R(string name, Vector3 at, Vector3 scale, Material m) =>
            NoShadow(Round(g, name, at, scale, PrimitiveType.Sphere, m, layer));
        R("Body", new Vector3(0, 0.09f, 0), new Vector3(0.14f, 0.17f, 0.12f), fur);
        R("Tummy", new Vector3(0, 0.08f, 0.045f), new Vector3(0.08f, 0.10f, 0.04f), homeRugB);
        R("Head", new Vector3(0, 0.22f, 0.01f), new Vector3(0.12f, 0.11f, 0.11f), fur);
        R("Muzzle", new Vector3(0, 0.205f, 0.06f), new Vector3(0.05f, 0.04f, 0.035f), homeRugB);
        R("Nose", new Vector3(0, 0.215f, 0.078f), new Vector3(0.018f, 0.012f, 0.01f), homeBlack);
        foreach (float sx in new[] { -1f, 1f })
        {
            R("Ear", new Vector3(sx * 0.045f, 0.275f, 0), new Vector3(0.04f, 0.04f, 0.02f), fur);
            R("Eye", new Vector3(sx * 0.022f, 0.235f, 0.06f), new Vector3(0.012f, 0.012f, 0.008f), homeBlack);
            R("Arm", new Vector3(sx * 0.075f, 0.11f, 0.025f), new Vector3(0.045f, 0.10f, 0.045f), fur);
            R("Leg", new Vector3(sx * 0.04f, 0.025f, 0.07f), new Vector3(0.05f, 0.045f, 0.10f), fur);
            R("Paw", new Vector3(sx * 0.04f, 0.025f, 0.118f), new Vector3(0.035f, 0.035f, 0.01f), homeRugB);
        }
    }

    // --- Chest of drawers --------------------------------------------------

    /// <summary>
    /// A chest of drawers with a swivel mirror: turned feet, two wide drawers with bar pulls and
    /// a keyhole, two small top drawers with brass knobs, and a jewellery box, a scent bottle and
    /// a ring dish on top.
    /// </summary>
    private void Drawers(GameObject g, int layer)
    {
        // A turned foot under each corner: a short cylinder under a ball.
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sz in new[] { -1f, 1f })
            {
                // The feet at ±0.50 and ±0.19 lie inside the body's half-sizes of 0.55 and 0.24.
                Vector3 foot = new(sx * 0.50f, 0, sz * 0.19f);
                NoShadow(Round(g, "Foot", foot + new Vector3(0, 0.045f, 0),
                    new Vector3(0.060f, 0.045f, 0.060f), PrimitiveType.Cylinder, homeOakDark, layer));
                NoShadow(Round(g, "FootBall", foot + new Vector3(0, 0.075f, 0),
                    new Vector3(0.075f, 0.040f, 0.075f), PrimitiveType.Sphere, homeOak, layer));
            }
        }
        // The body spans 0.09 to 0.84 in height, the feet's ball tops reach 0.095, and the top
        // spans 0.84 to 0.87.
        Block(g, "Body", new Vector3(0, 0.465f, 0), new Vector3(1.1f, 0.75f, 0.48f), homeOak, layer, true);
        Block(g, "Top", new Vector3(0, 0.855f, 0.008f), new Vector3(1.14f, 0.03f, 0.51f), homeOak, layer, true);
        // A dark edge under the top's front, an apron along the bottom, and the dark gaps behind
        // the drawer faces.
        NoShadow(Block(g, "TopEdge", new Vector3(0, 0.838f, 0.264f),
            new Vector3(1.14f, 0.006f, 0.006f), homeOakDark, layer));
        NoShadow(Block(g, "Apron", new Vector3(0, 0.105f, 0.243f),
            new Vector3(1.1f, 0.03f, 0.006f), homeOakDark, layer));
        // This black sheet spans 0.125 to 0.83 just behind the drawer faces at z = 0.24. The 0.01
        // spaces between drawer faces (0.395 to 0.405, 0.645 to 0.655) show it as dark gaps.
        NoShadow(Block(g, "Gaps", new Vector3(0, 0.4775f, 0.2405f),
            new Vector3(1.05f, 0.705f, 0.002f), homeBlack, layer));
        // Two wide drawers, each with a pair of bar pulls and a keyhole between them.
        foreach ((float y0, float y1) in new[] { (0.135f, 0.395f), (0.405f, 0.645f) })
        {
            Vector3 c = new(0, (y0 + y1) / 2, 0.24f);
            PanelFront(g, c, 1.04f, y1 - y0, 1, null, layer);
            foreach (float sx in new[] { -0.3f, 0.3f })
                BarPull(g, new Vector3(sx, c.y, 0.258f), 0.1f, false, layer);
            Keyhole(g, new Vector3(0, c.y, 0.258f), layer);
        }
        // Two small drawers side by side at the top, each with a brass knob.
        foreach ((float x0, float x1) in new[] { (-0.52f, -0.005f), (0.005f, 0.52f) })
        {
            // The small drawers split at x = ±0.005, leaving a 0.01 gap over the black sheet.
            Vector3 c = new((x0 + x1) / 2, 0.74f, 0.24f);
            PanelFront(g, c, x1 - x0, 0.17f, 1, null, layer);
            BrassKnob(g, new Vector3(c.x, c.y, 0.258f), layer);
        }
        // The mirror's stand: a post, a foot, a finial and a brass pivot on each side.
        foreach (float sx in new[] { -1f, 1f })
        {
            // The posts run from 0.87, the top surface, to 1.49, and the finials sit just above
            // them.
            NoShadow(Block(g, "MirrorPost", new Vector3(sx * 0.37f, 1.18f, -0.17f),
                new Vector3(0.03f, 0.62f, 0.03f), homeOak, layer));
            NoShadow(Block(g, "MirrorFoot", new Vector3(sx * 0.37f, 0.885f, -0.17f),
                new Vector3(0.06f, 0.03f, 0.12f), homeOak, layer));
            NoShadow(Round(g, "MirrorFinial", new Vector3(sx * 0.37f, 1.515f, -0.17f),
                Vector3.one * 0.04f, PrimitiveType.Sphere, homeOak, layer));
            // The pivots sit at ±0.35, inside the posts at ±0.37, and at the mirror's centre
            // height of 1.20.
            NoShadow(Round(g, "MirrorPivot", new Vector3(sx * 0.35f, 1.20f, -0.17f),
                Vector3.one * 0.025f, PrimitiveType.Sphere, homeBrass, layer));
        }
        // The glass tilts back a little between the posts.
        GameObject mirror = Group(g, "Mirror", new Vector3(0, 1.20f, -0.17f), 0, layer);
        // Negative rotation about x swings the mirror's top toward -z, away from the drawer fronts
        // at +z.
        mirror.transform.localRotation = Quaternion.Euler(-6, 0, 0);
        NoShadow(Block(mirror, "Glass", new Vector3(0, 0, 0.008f),
            new Vector3(0.6f, 0.48f, 0.006f), homeMirror, layer));
        NoShadow(Block(mirror, "Back", Vector3.zero,
            new Vector3(0.64f, 0.52f, 0.012f), homeOakDark, layer));
        // Thin oak frame round the glass, so the swivel leaf reads as a looking glass rather than a
        // floating rectangle.
        foreach (float sy in new[] { -1f, 1f })
            NoShadow(Block(mirror, "Frame", new Vector3(0, sy * 0.255f, 0.01f),
                new Vector3(0.66f, 0.035f, 0.022f), homeOak, layer));
        // The side bars at ±0.315 overlap the glass's edge at ±0.3.
        foreach (float sx in new[] { -1f, 1f })
            NoShadow(Block(mirror, "Frame", new Vector3(sx * 0.315f, 0, 0.01f),
                new Vector3(0.035f, 0.545f, 0.022f), homeOak, layer));

        // A jewellery box with a lid and a brass clasp on its front edge.
        NoShadow(Block(g, "JewelleryBox", new Vector3(-0.38f, 0.9f, 0.08f),
            new Vector3(0.18f, 0.06f, 0.12f), homeOakDark, layer));
        NoShadow(Block(g, "JewelleryLid", new Vector3(-0.38f, 0.934f, 0.08f),
            new Vector3(0.186f, 0.012f, 0.126f), homeOak, layer));
        // The clasp sits at z = 0.144, just in front of the lid's face at 0.08 + 0.063.
        NoShadow(Block(g, "JewelleryClasp", new Vector3(-0.38f, 0.926f, 0.144f),
            new Vector3(0.02f, 0.02f, 0.004f), homeBrass, layer));
        // A scent bottle with a brass neck and a round stopper.
        NoShadow(Round(g, "Scent", new Vector3(0.20f, 0.91f, 0),
            new Vector3(0.045f, 0.04f, 0.045f), PrimitiveType.Cylinder, homeKettleWater, layer));
        // The bottle, a cylinder of y scale 0.04, is 0.08 tall and runs 0.87 to 0.95. The neck
        // starts at 0.949.
        NoShadow(Round(g, "ScentNeck", new Vector3(0.20f, 0.957f, 0),
            new Vector3(0.014f, 0.008f, 0.014f), PrimitiveType.Cylinder, homeBrass, layer));
        NoShadow(Round(g, "ScentStopper", new Vector3(0.20f, 0.975f, 0),
            Vector3.one * 0.026f, PrimitiveType.Sphere, homeKettleWater, layer));
        // A porcelain dish with a raised rim, and a brass ring in it.
        NoShadow(Round(g, "Dish", new Vector3(0.38f, 0.876f, 0.07f),
            new Vector3(0.14f, 0.006f, 0.14f), PrimitiveType.Cylinder, homePorcelain, layer));
        // The rim is wider and sits on the dish, giving the raised edge.
        NoShadow(Round(g, "DishRim", new Vector3(0.38f, 0.882f, 0.07f),
            new Vector3(0.15f, 0.003f, 0.15f), PrimitiveType.Cylinder, homePorcelain, layer));
        NoShadow(Round(g, "Ring", new Vector3(0.39f, 0.888f, 0.06f),
            new Vector3(0.018f, 0.006f, 0.018f), PrimitiveType.Sphere, homeBrass, layer));
    }
}
