/*
 * Builds the cabin's furniture from primitive blocks, cylinders and spheres, and creates the
 * materials, procedural textures, flame mesh and spark effect those pieces use. The builders place
 * every part in local coordinates under the GameObject they are given. They read the cabin
 * material fields, several of which EnsureCabinMaterials fills, so that method has to run first.
 * CabinKitchen nests a bread board built by CabinBreadBoard and hands its kettle and mug, with
 * their colliders, to cabinBuilding when that exists. The texture and mesh generators are static,
 * allocate HideAndDontSave assets, and use fixed random seeds so every build looks the same.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension
{
    /// <summary>
    /// Lays out a bread board in g's local space, with a board and handle, a scored loaf with a cut
    /// face, two leaning slices, scattered crumbs and a knife, all passed through NoShadow.
    /// </summary>
    private void CabinBreadBoard(GameObject g, int layer)
    {
        var wood = cabinOats;

        // The board is 0.022 tall and centred at y 0.011, so its top is at y 0.022, the height the
        // grain, slices and crumbs are placed against.
        NoShadow(Block(g, "Board", new Vector3(0f, 0.011f, 0f), new Vector3(PocketDimension.TubWaterY, 0.022f, PocketDimension.FridgeSignWidth), wood, layer, false));
        // Three grain strips, each shifted 0.013 in z. At y 0.0224 with height 0.0008 a strip
        // spans y 0.022 to 0.0228, so it lies on the board's top face.
        foreach (var f in new[] { -0.08f, 0f, PocketDimension.TubSide })
        {
            NoShadow(Block(g, "Grain", new Vector3(0f, 0.0224f, f + 0.013f),
                new Vector3(0.3f, 0.0008f, PocketDimension.FridgeDoorGap), cabinWicker, layer, false));
        }
        NoShadow(Block(g, "Handle", new Vector3(0.205f, 0.011f,
            0f), new Vector3(PocketDimension.TubSide, 0.022f,
            0.075f), wood, layer, false));
        // The hole sits 0.01 further out in x than the handle block and 0.0006 higher, on the
        // handle's far end.
        NoShadow(Round(g, "HandleHole",
            new Vector3(0.215f,
                0.0116f, 0f),
            new Vector3(0.024f, 0.011f, 0.024f),
            PrimitiveType.Cylinder, cabinLogDark, layer));

        var loafY = 0.067f;
        // The loaf body, the cut face and both slices share the same Z rotation, so their circular
        // faces line up along the same axis.
        var loaf = Round(g, "Loaf", new Vector3(-0.034999996f, loafY, -0.01f),
            new Vector3(0.11f, 0.095f, 0.135f),
            PrimitiveType.Cylinder, cabinBread, layer);
        loaf.transform.localRotation =
            Quaternion.Euler(0f, 0f, PocketDimension.HomeArrivalYaw);
        NoShadow(loaf);
        // A sphere at x -0.13 rounds off the left end of the loaf cylinder, which is centred at x
        // -0.035.
        NoShadow(Round(g, "LoafEnd", new Vector3(-0.13f, loafY, -0.01f),
            new Vector3(PocketDimension.TubSide, 0.11f, 0.135f),
            PrimitiveType.Sphere, cabinBread, layer));
        // The cut face uses the candle material and is a little smaller than the loaf (0.098 by
        // 0.122 against 0.11 by 0.135), so a rim of the bread material frames it.
        var cutFace = Round(g, "CutFace", new Vector3(0.0605f, loafY, -0.01f),
            new Vector3(0.098f, 0.0008f, 0.12200001f), PrimitiveType.Cylinder,
            cabinCandle, layer);
        cutFace.transform.localRotation =
            Quaternion.Euler(0f, 0f, PocketDimension.HomeArrivalYaw);
        NoShadow(cutFace);
        // Three diagonal scores at x -0.1, -0.05 and 0.0. Each sits 0.002 below loafY + BulbRadius
        // so it sinks into the crust, and each is turned 35 degrees about Y to slant across the
        // top.
        for (var i = 0; i < 3; i++)
        {
            var score = Block(g, "Score",
                new Vector3(-0.1f + i * 0.05f,
                    loafY + PocketDimension.BulbRadius - 0.002f, -0.01f),
                new Vector3(0.008f, PocketDimension.FridgeDoorGap, 0.05f),
                cabinOats, layer, false);
            score.transform.localRotation = Quaternion.Euler(0f, 35f, 0f);
            NoShadow(score);
        }
        // Slice 0 sits at x 0.098 and slice 1 at x 0.13, each with its own lean angle.
        for (var s = 0; s < 2; s++)
        {
            var sliceX = s == 0 ? 0.098f : 0.13f;
            var z = s == 0 ? PocketDimension.ScreamAway : 24f;
            // The parent group sits at board height (y 0.022), so the Z tilt on the next line
            // pivots about the board surface and the slice leans against it rather than floating.
            var parent = Group(g, "Slice", new Vector3(sliceX,
                0.022f, -0.01f), 0f, layer);
            parent.transform.localRotation = Quaternion.Euler(0f, 0f, z);
            var crust = Round(parent, "Crust",
                new Vector3(0f, PocketDimension.BulbRadius, 0f),
                new Vector3(0.11f, PocketDimension.PipingRadius, 0.135f),
                PrimitiveType.Cylinder, cabinBread, layer);
            crust.transform.localRotation =
                Quaternion.Euler(0f, 0f, PocketDimension.HomeArrivalYaw);
            NoShadow(crust);
            // The crumb uses the cut-face dimensions inside the crust disc at the same offset,
            // giving each slice a pale centre ringed by crust.
            var parentCrumb = Round(parent, "Crumb",
                new Vector3(0f, PocketDimension.BulbRadius, 0f),
                new Vector3(0.098f, 0.0065f, 0.12200001f),
                PrimitiveType.Cylinder, cabinCandle, layer);
            parentCrumb.transform.localRotation =
                Quaternion.Euler(0f, 0f, PocketDimension.HomeArrivalYaw);
            NoShadow(parentCrumb);
        }
        // A local generator with fixed seed 12 makes the crumb layout identical on every build.
        // NextDouble is drawn three times per crumb in the order x, z, size, so changing that
        // order reshuffles every crumb.
        var rng = new Random(12);
        for (var k = 0; k < 6; k++)
        {
            // x falls in [0.07, 0.07 + CushionThick) and z in [-0.08, 0.07). The size is
            // FridgeDoorGap times a factor in [1, 2). Even k uses the candle material and odd k
            // the bread material.
            NoShadow(Round(g, "Crumbs", new Vector3(
                    0.07f + (float)rng.NextDouble() * PocketDimension.CushionThick,
                    0.024f,
                    -0.08f + (float)rng.NextDouble() * 0.15f),
                Vector3.one * (PocketDimension.FridgeDoorGap
                               + (float)rng.NextDouble()
                               * PocketDimension.FridgeDoorGap),
                PrimitiveType.Sphere, k % 2 == 0 ? cabinCandle : cabinBread, layer));
        }
        // Blade and knife handle both lie along z 0.095, at the front edge of the board, with the
        // handle at x -0.14 off the blade's left end.
        NoShadow(Block(g, "Blade", new Vector3(0f, 0.024f,
                0.095f),
            new Vector3(0.2f, PocketDimension.FridgeDoorInset,
                0.024f), metal, layer, false));
        NoShadow(Block(g, "KnifeHandle", new Vector3(-0.14f,
                0.029f,
                0.095f), new Vector3(PocketDimension.CushionThick,
                0.014f,
                0.02f),
            cabinLogDark, layer, false));
    }

    /// <summary>
    /// Builds a kitchen unit in g's local space: a cupboard with a worktop, doors and knobs, then
    /// worktop and shelf props. It registers the kettle and counter mug colliders with
    /// cabinBuilding.
    /// </summary>
    private void CabinKitchen(GameObject g, Random rng, int layer)
    {
        var wood = cabinDoor;
        var birch = cabinBread;

        // The cupboard spans y 0 to 0.85, and the worktop (centre 0.875, height 0.05) spans 0.85
        // to 0.9. The kettle and bread board groups below are placed at y 0.9, on the worktop
        // surface.
        Block(g, "Cupboard", new Vector3(0f, 0.42499998f, 0f),
            new Vector3(1.4f, 0.84999996f, 0.55f), wood, layer, true);
        Block(g, "Worktop", new Vector3(0f, 0.875f,
                PocketDimension.ScreamChance),
            new Vector3(1.4399999f, 0.05f,
                0.59000003f), birch, layer, true);

        for (var i = 0; i < 3; i++)
        {
            // Divides the 1.4-wide front into three equal bays. The centres for i = 0, 1, 2 are
            // -0.467, 0 and 0.467. Each door is 0.4167 wide against a 0.467 bay, leaving a 0.05
            // gap between doors.
            var x = -0.7f + 1.4f * (i + 0.5f) / 3f;
            // z 0.281 puts the doors just in front of the cupboard's front face at z 0.275.
            NoShadow(Block(g, "Door",
                new Vector3(x,
                    PocketDimension.SmallChairWidth,
                    0.28100002f), new Vector3(0.41666666f,
                    0.7f,
                    PocketDimension.RugThick), cabinLogDark, layer, false));
            NoShadow(Round(g, "Knob",
                new Vector3(x + 0.14f, 0.55f, 0.29500002f),
                Vector3.one * 0.03f,
                PrimitiveType.Sphere, cabinIron, layer));
        }
        // The kick board's front face (0.255 + 0.01 = 0.265) stays behind the cupboard face, so it
        // reads as a recessed plinth.
        NoShadow(Block(g, "Kick", new Vector3(0f, 0.03f,
                0.255f),
            new Vector3(1.4f, 0.06f,
                0.02f),
            cabinLogDark, layer, false));

        // The kettle is an empty group so MakeCabinKettle can fill it afterwards. The collider
        // goes on the group itself, with its center and size in the group's local space.
        var kettle =
            Group(g, "Kettle", new Vector3(-0.45f, 0.9f, 0f), 30f, layer);
        var collider = kettle.AddComponent<BoxCollider>();
        collider.center = new Vector3(0.02f, 0.12f, 0f);
        collider.size = new Vector3(0.3f, 0.26f,
            PocketDimension.FridgeSignWidth);
        // cabinBuilding gets both the collider and the model so it can handle clicks and reach the
        // visuals. When cabinBuilding is null the kettle is built but not registered.
        if (cabinBuilding != null)
        {
            cabinBuilding.Kettle = collider;
            cabinBuilding.KettleModel = kettle;
        }
        MakeCabinKettle(kettle, layer);

        // The counter mug starts empty: its "Tea" child is hidden when present, and Find returning
        // null leaves the mug as it is.
        var mug = MakeTeaMug(g, layer, cabinRug);
        mug.transform.localPosition = new Vector3(-0.2f,
            0.95f,
            0.14f);
        mug.transform.localRotation =
            Quaternion.Euler(0f, -120f, 0f);
        var tea = mug.transform.Find("Tea");
        if (tea != null) tea.gameObject.SetActive(false);
        // The mug collider is added after MakeTeaMug returns, on the mug root, and is registered
        // with cabinBuilding in the same way as the kettle.
        var mugCol = mug.AddComponent<BoxCollider>();
        mugCol.size = new Vector3(0.14f, 0.11f, 0.1f);
        if (cabinBuilding != null)
        {
            cabinBuilding.Mug = mugCol;
            cabinBuilding.CounterMug = mug;
        }

        NoShadow(Round(g, "Crock", new Vector3(-0.17f, 0.97999996f, -0.12f),
            new Vector3(0.1f, PocketDimension.TubSide, 0.1f),
            PrimitiveType.Cylinder, cabinLinen, layer));
        // Three spoons stand in the crock 0.02 apart. The middle one (i = 1) stays upright, and
        // the outer two tilt by ±8 degrees about X and ±10 degrees about Z in mirror image,
        // fanning out.
        for (var i = 0; i < 3; i++)
        {
            var spoon = Block(g, "Spoon", new Vector3(-0.17f + (i - 1) * 0.02f,
                    1.1f, -0.12f),
                new Vector3(PocketDimension.RugThick,
                    PocketDimension.PocketDroneVolume,
                    PocketDimension.RugThick), birch, layer, false);
            spoon.transform.localRotation =
                Quaternion.Euler((i - 1) * 8f, 0f, (i - 1) * 10f);
            NoShadow(spoon);
        }
        // The jar fill materials follow this array order, so jam, honey and oats sit left to right
        // at x 0.05, 0.16 and 0.27.
        var jars = new[] { cabinJam, cabinHoney, cabinOats };
        for (var i = 0; i < 3; i++)
        {
            var x = 0.05f + i * 0.11f;
            NoShadow(Round(g, "JarFill", new Vector3(x, 0.955f, -0.16f),
                new Vector3(PocketDimension.TubSide, 0.05f,
                    PocketDimension.TubSide),
                PrimitiveType.Cylinder, jars[i], layer));
            NoShadow(Round(g, "JarLid",
                new Vector3(x, 1.015f, -0.16f),
                new Vector3(PocketDimension.DialSpan,
                    PocketDimension.ScreamChance,
                    PocketDimension.DialSpan), PrimitiveType.Cylinder,
                cabinPlaid, layer));
        }

        // The bread board group sits on the worktop at y 0.9, and CabinBreadBoard builds all its
        // parts relative to that group.
        var board = Group(g, "BreadBoard",
            new Vector3(0.4f, 0.9f,
                0.07f), 0f, layer);
        CabinBreadBoard(board, layer);

        Block(g, "WallShelf", new Vector3(0f, 1.62f, -0.14500001f),
            new Vector3(1.4f, 0.03f, 0.26f),
            cabinLogDark, layer, false);
        // Four plates 0.05 apart from x -0.55. Tilting them 78 degrees about X stands them nearly
        // on edge on the shelf, leaning back.
        for (var i = 0; i < 4; i++)
        {
            var plate = Round(g, "Plate",
                new Vector3(-0.55f + i * 0.05f, 1.74f, -0.17500001f),
                new Vector3(PocketDimension.PocketDroneVolume,
                    PocketDimension.PipingRadius,
                    PocketDimension.PocketDroneVolume), PrimitiveType.Cylinder,
                cabinLinen, layer);
            plate.transform.localRotation = Quaternion.Euler(78f, 0f,
                PocketDimension.HomeArrivalYaw);
            NoShadow(plate);
        }
        // Three shelf mugs; the middle one (i == 1) uses the rug material and the others the mug
        // material.
        for (var i = 0; i < 3; i++)
        {
            NoShadow(Round(g, "Mug", new Vector3(-0.05f + i * 0.15f, 1.68f,
                    -0.14500001f),
                new Vector3(PocketDimension.TubSide, 0.05f,
                    PocketDimension.TubSide),
                PrimitiveType.Cylinder, i == 1 ? cabinRug : cabinMug, layer));
        }
        NoShadow(Round(g, "Jar", new Vector3(0.52f, 1.71f, -0.14500001f),
            new Vector3(0.1f, PocketDimension.TubSide, 0.1f),
            PrimitiveType.Cylinder, cabinOats, layer));

        NoShadow(Block(g, "Rail", new Vector3(0f, 1.5f, -0.215f),
            new Vector3(1.3f, 0.015f, 0.015f), cabinIron, layer, false));
        // A pan hangs from each of the three hook positions. The pan size grows by 0.03 per hook,
        // starting from DroneVolume.
        var hookXs = new[] { -0.45f, -0.1f, 0.25f };
        for (var i = 0; i < hookXs.Length; i++)
        {
            var size = PocketDimension.DroneVolume + i * 0.03f;
            var x = hookXs[i];
            NoShadow(Block(g, "Hook", new Vector3(x, 1.46f, -0.215f),
                new Vector3(0.008f, PocketDimension.TubSide, 0.008f), cabinIron,
                layer, false));
            // The centre y is 1.42 minus half the size, so every pan's top edge stays at 1.42
            // under its hook, and larger pans hang lower.
            var pan = Round(g, "Pan", new Vector3(x,
                    1.42f - size / 2f, -0.19500001f),
                new Vector3(size, 0.02f, size), PrimitiveType.Cylinder,
                cabinCopper, layer);
            pan.transform.localRotation = Quaternion.Euler(
                PocketDimension.HomeArrivalYaw, 0f, 0f);
            NoShadow(pan);
        }
    }

    /// <summary>
    /// Builds a log bed in g's local space, with the head end at negative x and the foot at
    /// positive x.
    /// </summary>
    private void CabinBed(GameObject g, int layer)
    {
        var logs = cabinLogDark;

        // The frame spans y 0.05 to 0.33.
        Block(g, "Frame", new Vector3(0f, 0.19f, 0f), new Vector3(1.95f, 0.28f, 0.9f), logs, layer, true);
        foreach (var x in new[] { -1f, 1f })
        {
            foreach (var z in new[] { -0.39999998f, 0.39999998f })
            {
                // x < 0 picks the head end. There the posts use 0.48 for both centre height and Y
                // size, against 0.3 at the foot, so the head posts stand taller. The posts sit at
                // x ±0.925 and z ±0.4.
                NoShadow(Round(g, "Post",
                    new Vector3(x * 0.925f, x < 0f ? 0.48f : 0.3f, z),
                    new Vector3(0.1f,
                        x < 0f ? 0.48f : 0.3f,
                        0.1f),
                    PrimitiveType.Cylinder, logs, layer));
            }
        }
        // The head rail and the foot rail get the same X rotation, laying each cylinder across the
        // bed between its pair of posts at x ∓0.925.
        var railH = Round(g, "HeadRail", new Vector3(-0.925f, 0.8f, 0f),
            new Vector3(PocketDimension.TubSide, 0.45f,
                PocketDimension.TubSide), PrimitiveType.Cylinder, logs, layer);
        railH.transform.localRotation =
            Quaternion.Euler(PocketDimension.HomeArrivalYaw, 0f, 0f);
        NoShadow(railH);
        NoShadow(Block(g, "Headboard", new Vector3(-0.925f, 0.6f, 0f),
            new Vector3(0.05f, 0.36f,
                0.79999995f), logs, layer, false));
        var railF = Round(g, "FootRail", new Vector3(0.925f, 0.5f, 0f),
            new Vector3(0.07f,
                0.45f,
                0.07f),
            PrimitiveType.Cylinder, logs, layer);
        railF.transform.localRotation =
            Quaternion.Euler(PocketDimension.HomeArrivalYaw, 0f, 0f);
        NoShadow(railF);

        Block(g, "Mattress",
            new Vector3(0f, 0.45999998f, 0f), new Vector3(1.83f, PocketDimension.DroneVolume, 0.82f),
            cabinLinen, layer, true);
        // The quilt is centred at x 0.18, towards the foot. The two QuiltSide blocks at z ±0.45,
        // just outside its 0.88 width, hang down over the mattress edges.
        NoShadow(Block(g, "Quilt", new Vector3(0.18f, 0.545f, 0f),
            new Vector3(PocketDimension.ChairBackTop, 0.03f, 0.88f), cabinQuilt, layer, false));
        foreach (var s in new[] { -1f, 1f })
        {
            NoShadow(Block(g, "QuiltSide", new Vector3(0.18f, 0.45f, s * 0.45f),
                new Vector3(PocketDimension.ChairBackTop, 0.2f,
                    PocketDimension.FridgeWall),
                cabinQuilt, layer, false));
        }
        // The turnback at x -0.53 covers the quilt's head edge in the linen material, and the
        // pillow sits beyond it at x -0.725.
        NoShadow(Block(g, "Turnback", new Vector3(-0.53f, PocketDimension.TubHigh, 0f),
            new Vector3(0.14f, 0.03f, 0.88f), cabinLinen, layer, false));
        NoShadow(Round(g, "Pillow", new Vector3(-0.725f, 0.6f, 0f),
            new Vector3(0.3f, 0.12f, 0.6f), PrimitiveType.Sphere, cabinLinen, layer));
        // A folded plaid blanket lies across the foot at x 0.725.
        NoShadow(Block(g, "Blanket", new Vector3(0.725f, PocketDimension.CalendarTall, 0f),
            new Vector3(0.3f, 0.06f, 0.79999995f), cabinPlaid, layer, false));
    }

    /// <summary>
    /// Generates a tartan texture. Both axes use the same 64-pixel colour pattern from Band, so a
    /// 256-pixel texture repeats it four times in each direction.
    /// </summary>
    private static Texture2D MakePlaidTexture()
    {
        // Band maps a pixel index to a colour by its position p in a 64-pixel cycle. p below 18
        // gives the main field. p from 18 to 21 and from 40 to 42 give dark stripes. p 31 and p ==
        // VaultSegments give single gold lines. Everything else falls to the last colour.
        Color Band(int i)
        {
            var p = i % 64;
            if (p < 18) return new Color(0.1f, PocketDimension.PocketDroneVolume, 0.13f);
            if (p is >= 18 and < 22 or >= 40 and < 43)
                return new Color(0.05f, 0.05f, 0.06f);
            if (p == 31 || p == PocketDimension.VaultSegments) return new Color(0.8f, 0.62f, 0.2f);
            return new Color(PocketDimension.TubHigh, PocketDimension.TubSide, 0.07f);
        }
        var tex = NewCabinTexture("BagCabinPlaid");
        var px = new Color32[CabinTex * CabinTex];
        for (var z = 0; z < 256; z++)
        {
            for (var x = 0; x < 256; x++)
            {
                // (x + z) % 4 alternates between the vertical thread Band(x) and the horizontal
                // thread Band(z) in diagonal steps, giving a twill weave. For example, x 0, z 0
                // gives 0 and uses Band(x), while x 2, z 1 gives 3 and uses Band(z).
                var thread = (x + z) % 4 < 2 ? Band(x) : Band(z);
                // Blends 35 percent toward the average of both threads, softening the weave so the
                // crossing colours mix.
                thread = Color.Lerp(thread, (Band(x) + Band(z)) * 0.5f, 0.35f);
                thread.a = 1;
                px[z * 256 + x] = thread;
            }
        }
        tex.SetPixels32(px);
        // The Apply(true, true) arguments rebuild the mipmaps and drop the CPU copy, so the pixels
        // can't be read or changed after this call.
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>
    /// Generates a patchwork quilt texture: a 4 by 4 grid of 64-pixel patches, each with a palette
    /// colour, seams and a dashed stitch line.
    /// </summary>
    private static Texture2D MakeQuiltTexture()
    {
        var tex = NewCabinTexture("BagCabinQuilt");
        var px = new Color32[CabinTex * CabinTex];
        var palette = new[]
        {
            new Color(0.62f, PocketDimension.DroneVolume, 0.14f), new Color(0.8f, 0.7f, 0.48f),
            new Color(0.2f, PocketDimension.TubWaterY, 0.52f), new Color(0.3f, 0.45f, 0.28f),
            new Color(PocketDimension.PocketDronePitch, 0.45f, PocketDimension.PocketDroneVolume), new Color(0.85f, 0.82f, 0.75f),
            new Color(0.45f, 0.25f, 0.4f)
        };
        // Fixed seed 12 gives the same 16 patch choices every time. Next(palette.Length) returns
        // an index from 0 to 6, and patch (row, col) reads pick[row * 4 + col].
        var rng = new Random(12);
        var pick = new int[16];
        for (var i = 0; i < pick.Length; i++) pick[i] = rng.Next(palette.Length);
        for (var tz = 0; tz < 256; tz++)
        {
            for (var tx = 0; tx < 256; tx++)
            {
                var col = tx / 64;
                var row = tz / 64;
                var lx = tx % 64;
                var lz = tz % 64;
                var patch = palette[pick[row * 4 + col]];
                // Only patches whose palette index is even get a checker of 8-pixel squares
                // darkened to 85 percent. The others stay plain.
                if ((lx / 8 + lz / 8) % 2 == 0 && pick[row * 4 + col] % 2 == 0)
                    patch *= 0.85f;
                // The first two pixel rows and columns of each patch darken to 55 percent as a
                // seam. Because of the else, the seam wins over the stitch line where the two
                // meet.
                if (lx < 2 || lz < 2) patch *= 0.55f;
                else if (lx == 6 || lz == 6)
                {
                    // Pixels at local row or column 6 form a stitch line, and (tx + tz) % 6 < 3
                    // breaks it into dashes lightened 40 percent toward white. For example, tx 70,
                    // tz 10 gives col 1, row 0, lx 6, and 80 % 6 = 2, so that pixel is lit.
                    if ((tx + tz) % 6 < 3)
                        patch = Color.Lerp(patch, Color.white, 0.4f);
                }
                patch.a = 1;
                px[tz * 256 + tx] = patch;
            }
        }
        tex.SetPixels32(px);
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>
    /// Builds a flame-shaped surface of revolution as 15 rings of 13 vertices from height 0 to 1.
    /// The radius swells and then narrows with height, and the rings drift sideways toward the tip.
    /// </summary>
    private static Mesh MakeFlameMesh()
    {
        const int steps = 14;
        const int sides = 12;
        // Each ring holds sides + 1 vertices, repeating the first angle at 2π so the surface
        // closes: 15 × 13 = 195 vertices.
        var v = new Vector3[(steps + 1) * (sides + 1)];
        for (var i = 0; i <= steps; i++)
        {
            var height = i / (float)steps;
            // The sine term gives the flame its bulge and taper. The (1 - 0.35 * height) factor
            // trims the radius further toward the top, down to 65 percent at height 1.
            var radius = 0.5f * Mathf.Sin(Mathf.PI
                                          * (PocketDimension.PocketDroneVolume
                                             + 0.78f * height))
                         * (1f - 0.35f * height);
            // The x offset grows with the square of the height, bending the tip sideways. The top
            // ring is shifted 0.2 while the lower rings barely move.
            var offset = new Vector3(0.2f * height * height, height, 0f);
            for (var j = 0; j <= sides; j++)
            {
                var angle = j / (float)sides * Mathf.PI * 2f;
                v[i * (sides + 1) + j] = offset + new Vector3(
                    Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }
        }
        // Each of the 14 by 12 quads between neighbouring rings becomes two triangles of 3
        // indices, so 1008 indices in all. Vertex b is the vertex directly above a on the next
        // ring.
        var t = new int[steps * sides * 6];
        var n = 0;
        for (var i = 0; i < steps; i++)
        {
            for (var j = 0; j < sides; j++)
            {
                // j stops one short of the ring length, so a + 1 and b + 1 reach the duplicated
                // seam vertex without wrapping back to index 0.
                var a = i * (sides + 1) + j;
                var b = a + sides + 1;
                t[n++] = a; t[n++] = b; t[n++] = a + 1;
                t[n++] = a + 1; t[n++] = b; t[n++] = b + 1;
            }
        }
        // HideAndDontSave keeps the mesh out of the scene and out of scene unloads, so it stays
        // alive until it is destroyed explicitly.
        var mesh = new Mesh
        {
            name = "BagCabinFlame",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = v,
            triangles = t
        };
        // Normals are recalculated after the triangles are assigned, so lighting follows the
        // curved surface.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Adds a looping ember spark emitter under fire. It returns null when cabinSpark was never
    /// created, which happens when the HDRP/Unlit shader is missing, so callers must allow for
    /// null.
    /// </summary>
    private ParticleSystem FireSparks(GameObject fire, int layer)
    {
        if (cabinSpark == null) return null;

        var go = new GameObject("Sparks") { layer = layer };
        go.transform.SetParent(fire.transform, false);
        go.transform.localPosition = new Vector3(0f, 0.12f, 0.02f);
        // Turning -90 degrees about X points the cone's forward axis upward, so sparks rise from
        // the fire.
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem starts playing by default, and main.duration can't be set
        // while it plays. It is stopped and cleared here and started again with Play at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // CabinScale scales speed, size and cone radius to match the cabin's scale, while
        // lifetimes and emission rate stay unscaled.
        var m = CabinScale;
        var main = ps.main;
        main.loop = true;
        main.duration = 5f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(
            0.35f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(
            0.3f * m, 0.75f * m);
        main.startSize = new ParticleSystem.MinMaxCurve(
            PocketDimension.ScreamChance * m,
            0.024f * m);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.9f, 0.55f),
            new Color(1f, 0.5f,
                0.15f));
        main.maxParticles = 250;
        // World simulation space leaves sparks already emitted where they are if the fire object
        // moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The small negative gravity makes sparks drift upward after their launch speed fades.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(
            -0.04f);

        var emission = ps.emission;
        // At 6 per second with lifetimes of 0.35 to 0.8 seconds, only about five sparks are alive
        // at once, well under the 250 cap.
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(
            6f);

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 14f;
        shape.radius = PocketDimension.PocketDroneVolume * m;
        shape.radiusThickness = 1f;

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = new ParticleSystem.MinMaxCurve(
            0.25f);
        noise.frequency = 2.5f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(
            1.5f);

        // The lifetime gradient goes from pale yellow through orange to dark red. Alpha holds at 1
        // until 60 percent of the lifetime and then fades to 0.
        var color = ps.colorOverLifetime;
        color.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[]
            {
                new GradientColorKey(new Color(1f,
                    0.95f,
                    0.7f), 0f),
                new GradientColorKey(new Color(1f,
                    0.45f,
                    0.1f), 0.5f),
                new GradientColorKey(
                    new Color(0.7f, 0.12f,
                        0.03f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = new ParticleSystem.MinMaxGradient(grad);

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each spark shrinks linearly to 30 percent of its start size over its life.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f,
                1f, 1f,
                0.3f));

        // AddComponent<ParticleSystem> brings a ParticleSystemRenderer with it, so GetComponent
        // here finds one.
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = cabinSpark;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>
    /// Creates the cabin's shared materials once. A later call returns at the cabinLog check,
    /// because cabinLog is the first field assigned below.
    /// </summary>
    private void EnsureCabinMaterials()
    {
        if (cabinLog != null)
        {
            return;
        }

        // This single recolourable value gives its shader to every call below.
        dd recolourable;
        recolourable.shader = fabric.shader;
        // The textured materials pass Color.white so the generated texture shows untinted. Flat
        // materials pass a colour and a null texture.
        cabinLog = SolidMaterial(recolourable.shader, "BagCabinLog",
            Color.white,
            0.12f, MakeLogTexture());
        cabinLogDark =
            SolidMaterial(recolourable.shader, "BagCabinLogDark", new Color(PocketDimension.FridgeSignWidth,
                0.15f,
                PocketDimension.CushionThick), 0.25f, null);
        cabinFloor = SolidMaterial(recolourable.shader, "BagCabinFloor",
            Color.white,
            0.3f, MakePlankTexture());
        cabinStone = SolidMaterial(recolourable.shader, "BagCabinStone",
            Color.white,
            0.1f, MakeStoneTexture());
        cabinSoot = SolidMaterial(recolourable.shader, "BagCabinSoot",
            new Color(0.035f,
                0.03f,
                0.028f),
            0.05f, null);
        cabinRug = SolidMaterial(recolourable.shader, "BagCabinRug",
            new Color(0.5f, 0.12f,
                0.1f),
            0.04f, null);
        cabinRugInner = SolidMaterial(recolourable.shader, "BagCabinRugInner",
            new Color(0.78f,
                0.62f,
                0.32f),
            0.04f, null);
        cabinPlush = SolidMaterial(recolourable.shader, "BagCabinPlush", new Color(PocketDimension.SmallChairWidth,
                PocketDimension.CushionThick,
                PocketDimension.TubSide),
            0.18f, null);
        cabinPlushDark = SolidMaterial(recolourable.shader, "BagCabinPlushDark",
            new Color(0.25f,
                0.05f,
                0.05f),
            0.2f, null);
        cabinMug = SolidMaterial(recolourable.shader, "BagCabinMug",
            new Color(0.82f, 0.8f,
                0.74f),
            0.6f, null);
        cabinBark = SolidMaterial(recolourable.shader, "BagCabinBark", new Color(0.3f,
                0.2f,
                0.13f),
            0.05f, null);
        cabinBoot = SolidMaterial(recolourable.shader, "BagCabinBoot", new Color(0.18f,
                0.12f,
                PocketDimension.TubSide),
            0.3f, null);
        cabinCoat = SolidMaterial(recolourable.shader, "BagCabinCoat", new Color(PocketDimension.DroneVolume,
                0.25f,
                0.2f),
            PocketDimension.TubSide, null);
        cabinSnow = SolidMaterial(recolourable.shader, "BagCabinSnow",
            new Color(0.86f,
                0.9f,
                0.97f),
            0.35f, null);
        cabinNightSnow = SolidMaterial(recolourable.shader, "BagCabinNightSnow",
            new Color(0.36f,
                0.4f,
                0.5f),
            0.2f, null);
        cabinFrost = SolidMaterial(recolourable.shader, "BagCabinFrost", new Color(PocketDimension.SmallChairBackTop,
                0.95f,
                1f),
            0.5f, null);
        cabinDoor = SolidMaterial(recolourable.shader, "BagCabinDoor", new Color(0.36f,
                PocketDimension.PocketDroneVolume,
                0.12f),
            0.2f, null);
        cabinThrow = SolidMaterial(recolourable.shader, "BagCabinThrow", new Color(0.2f,
                0.32f,
                0.5f),
            0.05f, null);
        cabinPine = SolidMaterial(recolourable.shader, "BagCabinPine",
            new Color(0.06f,
                0.15f,
                0.1f),
            0.05f, null);
        cabinCandle = SolidMaterial(recolourable.shader, "BagCabinCandle",
            new Color(0.93f,
                0.89f,
                0.78f),
            0.3f, null);
        // The glow materials scale their second colour by a factor, from 0.3 for the sky up to 30
        // for the flame core, so the flame and ember parts outshine the rest.
        cabinCharred = GlowMaterial(recolourable.shader, "BagCabinCharred", new Color(0.07f,
                0.05f,
                0.04f),
            new Color(0.9f, 0.25f,
                0.05f) * 0.6f);
        cabinEmber = GlowMaterial(recolourable.shader, "BagCabinEmber", new Color(0.6f,
                0.2f,
                0.05f),
            new Color(1f, PocketDimension.ShrinkSeconds,
                PocketDimension.TubSide) * 14f);
        cabinFlameOuter = GlowMaterial(recolourable.shader, "BagCabinFlameOuter",
            new Color(1f, PocketDimension.SmallChairWidth,
                PocketDimension.TubSide),
            new Color(1f, PocketDimension.ShrinkSeconds,
                0.06f) * 20f);
        cabinFlameCore = GlowMaterial(recolourable.shader, "BagCabinFlameCore", new Color(1f, 0.85f, 0.5f),
            new Color(1f, 0.78f, 0.35f) * 30f);
        cabinSky = GlowMaterial(recolourable.shader, "BagCabinSky", new Color(0.02f,
                PocketDimension.FridgeWall,
                0.04f),
            new Color(0.05f,
                0.07f,
                0.12f) * 0.3f);
        var picture = MakeCabinPicture();
        cabinPicture = SolidMaterial(recolourable.shader, "BagCabinPicture",
            Color.white,
            0.2f, picture);
        // The flake, flame and spark materials exist only when the HDRP/Unlit shader is found.
        // Otherwise those fields stay unset, and FireSparks returns null.
        var unlit = Shader.Find("HDRP/Unlit");
        if (unlit != null)
        {
            // glareTexture is created at most once and shared by the flake and spark materials.
            glareTexture ??= MakeGlareTexture();
            cabinFlake = Unlit(unlit, "BagCabinFlake", glareTexture,
                new Color(PocketDimension.TubWaterY, 0.37f, 0.44f), false);
            // The flame colour goes above 1 in its RGB parts and has alpha 0.6, giving a bright,
            // partly see-through flame.
            cabinFlame = Unlit(unlit, "BagCabinFlame", MakeFlameTexture(),
                new Color(1.6f, 1.2f, 0.9f, 0.6f), false);
            cabinSpark = Unlit(unlit, "BagCabinSpark", glareTexture,
                new Color(2f, 1.1f, 0.45f), false);
        }
    }

    /// <summary>
    /// Makes an HDRP unlit material with a texture and colour. It sets only the properties the
    /// shader has, then switches it to a double-sided transparent surface, with additive blending
    /// when additive is true and HDRP's alpha blend (mode 0) otherwise.
    /// </summary>
    private static Material Unlit(Shader unlit, string name, Texture2D texture,
        Color colour, bool additive)
    {
        var m = new Material(unlit);
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        if (m.HasProperty("_UnlitColorMap"))
            m.SetTexture("_UnlitColorMap", texture);
        if (m.HasProperty("_UnlitColor"))
            m.SetColor("_UnlitColor", colour);
        try
        {
            // ValidateMaterial comes last so HDRP rebuilds the material's keywords and passes from
            // the surface, blend and double-sided values set before it.
            HDMaterial.SetSurfaceType(m, true);
            if (m.HasProperty("_BlendMode"))
                m.SetFloat("_BlendMode", additive ? 1f : 0f);
            if (m.HasProperty("_DoubleSidedEnable"))
                m.SetFloat("_DoubleSidedEnable", 1f);
            HDMaterial.ValidateMaterial(m);
        }
        catch (Exception e)
        {
            // A failure is logged at debug level and the material is still returned, keeping the
            // texture and colour set above it but perhaps not the transparent setup.
            Plugin.Log.LogDebug("Couldn't set up " + name + ": " + e.Message);
        }
        return m;
    }

    /// <summary>
    /// Creates a square CabinTex-sized RGBA32 texture with mipmaps. Repeat wrapping lets it tile
    /// across large surfaces, and HideAndDontSave keeps it out of the scene and its unloads.
    /// </summary>
    private static Texture2D NewCabinTexture(string name)
    {
        var tex = new Texture2D(CabinTex, CabinTex, TextureFormat.RGBA32, true)
        {
            name = name,
            wrapMode = TextureWrapMode.Repeat,
            hideFlags = HideFlags.HideAndDontSave
        };
        return tex;
    }

    /// <summary>
    /// Returns a wavy value in [-1, 1] from two sines: cycles waves across u at weight 0.6, plus
    /// three times as many at weight 0.4. The seed shifts both phases differently (by 0.37 and 1.9
    /// per seed). Because cycles is an integer, u = 0 and u = 1 give the same value, so a pattern
    /// built on it tiles without a seam.
    /// </summary>
    private static float Wave(float u, int seed, int cycles)
    {
        return Mathf.Sin((u * cycles + seed * 0.37f) * Mathf.PI * 2f) * 0.6f
               + Mathf.Sin((u * cycles * 3f + seed * 1.9f) * Mathf.PI * 2f)
               * 0.4f;
    }
}
