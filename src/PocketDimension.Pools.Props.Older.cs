/*
 * Creates the pool materials and a generated tile texture, then builds pool props (loungers, a
 * lifeguard chair, a parasol table, rings, noodles, towels, a wet-floor sign, flip-flops, a ladder
 * and a diving board) out of boxes, primitives and a few hand-built meshes. EnsurePoolMaterials
 * fills the shared material fields once, and the prop builders that use whitePlastic, poolBlue,
 * yellowPlastic or towelWhite read them afterwards, so it has to run before those builders. Each
 * builder takes a parent GameObject and a layer and adds children through Block, Round, Group,
 * Rail and Text. Builders that vary take the caller's System.Random, so the same seed gives the
 * same props. PoolZipTile separately picks an edge tile index from grid occupancy arrays.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour {
    private void EnsurePoolMaterials() {
        // poolTile doubles as the "already built" flag: every material below is made in the same
        // pass, so one non-null check covers them all.
        if (poolTile != null) return;

        // Every pool material borrows fabric's shader, so fabric must already exist when this
        // runs.
        var standard = fabric.shader;
        var tilePoster = MakePoolTileTexture();

        poolTile = NewMaterial(standard, "BagPoolTile", tilePoster, new Color(0.88f, SmallChairBackTop, 0.94f), 0.78f);
        poolBlue = NewMaterial(standard, "BagPoolTileBlue", tilePoster, new Color(0.32f, RadioVolume, SmallChairBackTop), 0.78f);
        whitePlastic = NewMaterial(standard, "BagPoolWhitePlastic", null, new Color(0.9f, 0.9f, 0.87f), 0.5f);
        yellowPlastic = NewMaterial(standard, "BagPoolYellowPlastic", null, new Color(0.95f, 0.76f, 0.1f), 0.45f);
        towelWhite = NewMaterial(standard, "BagPoolTowel", null, new Color(0.86f, 0.86f, 0.83f), 0.03f);

        water = NewMaterial(standard, "BagPoolWater", null, new Color(0.35f, 0.72f, 0.88f, 0.38f), 0.97f);
        try {
            // Switches the water to a transparent surface so its alpha of 0.38 shows; failures are
            // only logged at debug level and the water stays opaque.
            HDMaterial.SetSurfaceType(water, true);
            if (water.HasProperty("_DoubleSidedEnable")) water.SetFloat("_DoubleSidedEnable", 1f); // one plane, visible from below
            HDMaterial.ValidateMaterial(water);
        } catch (Exception e) { Plugin.Log.LogDebug($"Couldn't make the water see-through: {e.Message}"); }
        // A render queue of 2500 or higher is reported as see-through, anything lower as solid.
        Plugin.Log.LogInfo($"Linen pools: the water is {(water.renderQueue >= 2500 ? "see-through" : "solid")} ({water.shader.name}).");

        var sky = new Color(0.93f, 0.97f, 1f);
        skylight = NewMaterial(standard, "BagPoolSkylight", null, sky, 0.5f);
        // Sets whichever emission property the shader has: _EmissiveColor gets the strong value,
        // and _EmissionColor gets a weaker value plus the keyword that turns emission on.
        if (skylight.HasProperty("_EmissiveColor")) {
            skylight.SetColor("_EmissiveColor", sky * 30f); // so it reads as a light when the room is dark
            try { HDMaterial.ValidateMaterial(skylight); } catch (Exception e) { Plugin.Log.LogDebug($"Couldn't validate the skylight material: {e.Message}"); }
        }
        if (skylight.HasProperty("_EmissionColor")) {
            skylight.EnableKeyword("_EMISSION");
            skylight.SetColor("_EmissionColor", sky * 2f);
        }
    }

    private static Texture2D MakePoolTileTexture() {
        // Fixed seed, so the texture comes out identical every time it is built.
        var rng = new System.Random(77);
        var file = new float[4];
        // Each of the four large tiles gets its own glaze brightness in [0.95, 1.01).
        for (var f = 0; f < 4; f++) file[f] = 0.95f + (float)rng.NextDouble() * 0.06f;
        var px = new Color32[PosterSize * PosterSize];
        for (var y = 0; y < PosterSize; y++) {
            for (var x = 0; x < PosterSize; x++) {
                var dx = x % 128;
                var dy = y % 128;
                // d is the pixel's distance to the nearest edge of its 128-pixel tile; for example
                // x=130, y=5 gives dx=2, dy=5, d=2, which falls in the groove.
                var d = Mathf.Min(Mathf.Min(dx, 127 - dx), Mathf.Min(dy, 127 - dy));
                float v;
                if (d < 3) v = 0.66f; // the dark groove round each little tile
                else {
                    // Picks the brightness of this pixel's large tile, with x selecting the column
                    // and y the row.
                    v = file[x / 128 + 2 * (y / 128)];
                    // The bevel ramps from 0.9 at d=3 to 1.0 at d=13; at d=8 the factor is 0.9 +
                    // 0.1*5/10 = 0.95.
                    if (d < 13) v *= 0.9f + 0.1f * (d - 3) / 10f; // and a bevel round the glaze
                    v *= 0.99f + (float)rng.NextDouble() * 0.02f;
                }
                // v can reach about 1.02, which would give 260, so the clamp keeps the byte in
                // range.
                var b = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
                px[y * PosterSize + x] = new Color32(b, b, b, 255);
            }
        }
        var t = new Texture2D(PosterSize, PosterSize, TextureFormat.RGBA32, true) {
            name = "BagPoolTiles", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4,
            hideFlags = HideFlags.HideAndDontSave,
        };
        t.SetPixels32(px);
        // Passing true also rebuilds the mipmaps that the texture was created with, which
        // trilinear filtering samples.
        t.Apply(true);
        return t;
    }

    private void Lounger(GameObject g, int layer) {
        Block(g, "Frame", new Vector3(0, 0.3f, SitInFrontOfBack), new Vector3(ChairSeatDepth, 0.06f, 1.3f), redPlastic, layer, true);
        foreach (var x in new[] { -0.28f, 0.28f })
            foreach (var z in new[] { -0.35f, 0.85f })
                NoShadow(Block(g, "Leg", new Vector3(x, 0.135f, z), new Vector3(0.04f, 0.27f, 0.04f), redPlastic, layer, false));
        Block(g, "Cushion", new Vector3(0, 0.36f, SitInFrontOfBack), new Vector3(0.6f, 0.06f, 1.25f), fabric, layer, false);
        // Builds the backrest under its own group so the 50 degree tilt pivots at the hinge, and
        // its children are placed in the tilted frame.
        var back = Group(g, "Back", new Vector3(0, 0.33f, -0.4f), 0f, layer);
        back.transform.localRotation = Quaternion.Euler(50f, 0f, 0f); // tips back from vertical
        Block(back, "Frame", new Vector3(0, 0f, -0.35f), new Vector3(ChairSeatDepth, 0.05f, 0.7f), redPlastic, layer, false);
        Block(back, "Cushion", new Vector3(0, 0.045f, -0.33f), new Vector3(0.6f, 0.05f, TableSize), fabric, layer, false);
    }

    private void LifeguardChair(GameObject g, System.Random rng, int layer) {
        // The last Block argument is true only for the legs whose z is negative.
        foreach (var x in new[] { -0.32f, 0.32f })
            foreach (var z in new[] { ChairBackZ, 0.30f })
                Block(g, "Leg", new Vector3(x, 0.875f, z), new Vector3(0.06f, 1.75f, 0.06f), redPlastic, layer, z < 0);
        foreach (var y in new[] { 0.45f, 0.90f, 1.35f }) Block(g, "Rung", new Vector3(0, y, 0.32f), new Vector3(0.64f, 0.035f, 0.07f), whitePlastic, layer, false); // footrest ladder
        foreach (var x in new[] { -0.32f, 0.32f })
            NoShadow(Block(g, "Brace", new Vector3(x, 0.6f, 0), new Vector3(0.04f, 0.04f, 0.6f), redPlastic, layer, false));
        Block(g, "Seat", new Vector3(0, 1.78f, 0), new Vector3(0.8f, 0.06f, 0.74f), whitePlastic, layer, true);
        Block(g, "Back", new Vector3(0, 2.085f, -0.33f), new Vector3(0.8f, RadioVolume, 0.05f), redPlastic, layer, false);
        foreach (var x in new[] { -0.37f, 0.37f }) {
            NoShadow(Block(g, "Arm", new Vector3(x, 2.02f, -0.04f), new Vector3(0.045f, 0.04f, 0.56f), redPlastic, layer, false));
            NoShadow(Block(g, "ArmPost", new Vector3(x, 1.915f, 0.22f), new Vector3(0.04f, 0.19f, 0.04f), redPlastic, layer, false));
        }
        NoShadow(Block(g, "HangBar", new Vector3(0, 1.62f, ChairBackZ), new Vector3(0.64f, 0.035f, 0.04f), redPlastic, layer, false));
        // The spare ring hangs under the seat, turned 90 degrees about x to lie against the back,
        // and keeps its shadows because floating is false.
        var hung = Group(g, "Hung", new Vector3(0, 1.27f, -0.36f), 0f, layer);
        hung.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        Ring(hung, Vector3.zero, rng, layer, false);
    }

    private void Parasol(GameObject g, int layer) {
        // The parasol reuses the plain table and then adds a pole and a canopy through its middle.
        PoolTable(g, layer);
        NoShadow(Round(g, "Pole", new Vector3(0, 1.2f, 0), new Vector3(0.04f, 1.2f, 0.04f), PrimitiveType.Cylinder, metal, layer));
        Round(g, "Canopy", new Vector3(0, 2.35f, 0), new Vector3(2.1f, 0.42f, 2.1f), PrimitiveType.Sphere, redPlastic, layer);
        Round(g, "Top", new Vector3(0, 2.57f, 0), new Vector3(0.08f, 0.08f, 0.08f), PrimitiveType.Sphere, whitePlastic, layer); // the pole's cap, so it doesn't poke through
    }

    private void PoolTable(GameObject g, int layer) {
        Round(g, "Top", new Vector3(0, 0.72f, 0), new Vector3(0.8f, 0.015f, 0.8f), PrimitiveType.Cylinder, whitePlastic, layer);
        Block(g, "Stem", new Vector3(0, 0.36f, 0), new Vector3(0.06f, 0.72f, 0.06f), whitePlastic, layer, true);
        Round(g, "Foot", new Vector3(0, RugThick, 0), new Vector3(0.45f, RugThick, 0.45f), PrimitiveType.Cylinder, whitePlastic, layer);
    }

    private void Ring(GameObject g, Vector3 at, System.Random rng, int layer, bool floating) {
        for (var i = 0; i < PoolTiles; i++) {
            // Slats are spaced a twelfth of a turn apart on a circle of radius 0.36 around at.
            var a = i * Mathf.PI * 2 / 12;
            var slat = Round(g, "Ring", at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.36f, new Vector3(0.16f, 0.1f, 0.16f), PrimitiveType.Cylinder,
                           i / 2 % 2 == 0 ? redPlastic : whitePlastic, layer); // in pairs, red then white
            // Turns each cylinder's axis along the circle's tangent, so the slats join end to end
            // into a loop.
            slat.transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)));
            if (floating) NoShadow(slat);
        }
    }

    private void Noodle(GameObject g, System.Random rng, int layer) {
        // Only the colour is random; position and shape are fixed.
        var options = new[] { yellowPlastic, redPlastic, poolBlue };
        var noodle = Round(g, "Noodle", Vector3.zero, new Vector3(0.08f, 0.8f, 0.08f), PrimitiveType.Cylinder, options[rng.Next(options.Length)], layer);
        noodle.transform.localRotation = Quaternion.Euler(0, 0, 90); // sideways, drifting
        NoShadow(noodle);
    }

    private void Towels(GameObject g, System.Random rng, int layer) {
        var options = new[] { towelWhite, fabric, cushion };
        // The count 2 + rng.Next(3) is evaluated once and gives 2 to 4 towels.
        for (int i = 2 + rng.Next(3), t = 0; t < i; t++)
            Block(g, "Towel", new Vector3(0, 0.02f + t * 0.04f, 0), new Vector3(0.42f, 0.04f, 0.3f), options[rng.Next(options.Length)], layer, false) // a folded stack at poolside
              .transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 16f - 8f, 0);
    }

    private void WetFloorSign(GameObject g, int layer) {
        // The panel's pivot sits at height ChairSeatDepth, and leaning 15 degrees makes the
        // distance to the floor along the panel longer by 1/cos 15.
        var slant = ChairSeatDepth / Mathf.Cos(15f * Mathf.Deg2Rad); // panel length along its 15 degree lean
        // The ink material is created on the first sign and reused by every later sign.
        signInk ??= NewMaterial(fabric.shader, "BagPoolSignInk", null, new Color(0.04f, 0.04f, 0.04f), 0.3f);

        // Borrows the local player's cursor-tip font when there is one; otherwise font stays null.
        TMP_FontAsset font = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null ? WheelController.LocalPlayer.cursorTip.font : null;
        foreach (var side in new[] { -1f, 1f }) {
            // The two panels are identical, one turned 180 degrees, and each then leans 15 degrees
            // about its own x axis.
            var panel = Group(g, "Panel", new Vector3(0, ChairSeatDepth, 0), side > 0 ? 0f : 180f, layer);
            panel.transform.localRotation *= Quaternion.Euler(-15f, 0f, 0f); // the two panels lean in to meet at the top
            for (var board = 0; board < 4; board++) {
                // Boards stack up from the floor end at -slant, and each of the first three is
                // 0.13 tall.
                var y = -slant + board * 0.13f;
                // The top board fills what remains, so all four end 0.03 below the pivot; its top
                // is -slant + 0.39 + (slant - 0.42) = -0.03.
                var height = board < 3 ? 0.13f : slant - 0.39f - 0.03f;
                // Width is sampled at each board's middle: board 0 gets about 0.311 and board 3
                // about 0.259.
                var width = Mathf.Lerp(0.32f, 0.25f, (board + 0.5f) / 4f); // narrowing towards the top
                // Only the bottom board of the side > 0 panel passes true as the last Block
                // argument.
                Block(panel, "Board", new Vector3(0, y + height / 2, 0), new Vector3(width, height, RugThick), yellowPlastic, layer, side > 0 && board == 0);
            }
            Block(panel, "Shoulder", new Vector3(0, -0.022f, 0), new Vector3(0.2f, 0.03f, RugThick), yellowPlastic, layer, false);
            NoShadow(Block(panel, "Foot", new Vector3(0, -slant + RugThick, 0.004f), new Vector3(0.33f, 0.024f, 0.02f), yellowPlastic, layer, false));
            // The face sits just in front of the panel and is turned 180 degrees; the ink is then
            // offset a little further toward the viewer at z -0.001 to -0.002.
            var face = Group(panel, "Face", new Vector3(0, 0, 0.0065f), 180f, layer);

            void Stroke(Vector2 from, Vector2 to, float thick) {
                var d = to - from;
                // Each stroke is a thin box centred between its endpoints; adding thick to its
                // length makes neighbouring strokes overlap at the corners.
                var ink = Block(face, "Ink", new Vector3((from.x + to.x) / 2, (from.y + to.y) / 2, -0.002f), new Vector3(d.magnitude + thick, thick, 0.001f), signInk, layer, false);
                // Rotates the box in the face plane to point from 'from' to 'to'.
                ink.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                NoShadow(ink);
            }

            Text(face, "Caution", new Vector3(0, -0.15f), new Vector2(0.22f, 0.05f), "CAUTION", Color.black, font, layer).fontStyle = FontStyles.Bold;
            Text(face, "WetFloor", new Vector3(0, -0.52f), new Vector2(0.25f, 0.05f), "WET FLOOR", Color.black, font, layer).fontStyle = FontStyles.Bold;
            NoShadow(Block(face, "Band", new Vector3(0, -0.185f, -0.001f), new Vector3(0.23f, 0.006f, 0.001f), signInk, layer, false));

            // The warning triangle, stroked out.
            var triH = 0.15f * Mathf.Sqrt(3) / 2;
            // The corners make an equilateral triangle with side 0.15 and its centroid at y -0.34:
            // the base is at about -0.383 and the apex at about -0.253.
            var left = new Vector2(-0.075f, -0.34f - triH / 3);
            var right = new Vector2(0.075f, -0.34f - triH / 3);
            var top = new Vector2(0, -0.34f + triH * 2 / 3);
            Stroke(left, right, 0.014f);
            Stroke(right, top, 0.014f);
            Stroke(top, left, 0.014f);

            // The figure slipping inside it.
            var hip = new Vector2(0.004f, -0.352f);
            // The hip and shoulder form a torso that leans left; the strokes below add two legs,
            // two arms, a head and a floor line just under the triangle's base.
            var shoulder = new Vector2(-0.018f, -0.31f);
            Stroke(hip, shoulder, 0.011f);
            Stroke(hip, new Vector2(0.034f, hip.y + 0.006f), 0.009f);
            Stroke(hip, new Vector2(-0.006f, -0.38f), 0.009f);
            Stroke(shoulder, new Vector2(0.02f, shoulder.y + 0.015f), 0.008f);
            Stroke(shoulder, new Vector2(-0.045f, -0.328f), 0.008f);
            NoShadow(Block(face, "Head", new Vector3(-0.026f, -0.292f, -0.002f), new Vector3(0.017f, 0.017f, 0.001f), signInk, layer, false));
            Stroke(new Vector2(-0.05f, -0.386f), new Vector2(0.05f, -0.386f), 0.005f);
        }

        // The handle and hinge hang off the sign's root rather than a panel, so they stay upright
        // between the two leaning panels.
        foreach (var x in new[] { -0.1f, 0.1f })
            NoShadow(Block(g, "HandleSide", new Vector3(x, 0.6950f, 0), new Vector3(FridgeWall, 0.07f, 0.03f), yellowPlastic, layer, false));
        NoShadow(Block(g, "HandleTop", new Vector3(0, 0.74f, 0), new Vector3(0.225f, FridgeWall, 0.03f), yellowPlastic, layer, false));
        NoShadow(Block(g, "Hinge", new Vector3(0, 0.655f, 0), new Vector3(0.24f, 0.02f, 0.03f), yellowPlastic, layer, false));
    }

    private void FlipFlops(GameObject g, System.Random rng, int layer) {
        var options = new[] { poolBlue, redPlastic, yellowPlastic };
        var pick = rng.Next(options.Length);
        var footbed = options[pick];
        // Adding 1 or 2 modulo 3 never lands back on pick; for example pick 2 with Next giving 1
        // makes index (2+2)%3 = 1.
        var strap = options[(pick + 1 + rng.Next(2)) % options.Length]; // never the footbed's colour
        foreach (var x in new[] { -0.09f, 0.09f }) {
            // inner is +1 for the left shoe and -1 for the right, which mirrors the sole so each
            // shoe's inner edge faces the other.
            var inner = x < 0 ? 1f : -1f;
            var shoe = Group(g, "FlipFlop", new Vector3(x, 0, (float)rng.NextDouble() * 0.1f), (float)rng.NextDouble() * 40f - 20f, layer);
            // Raising the shoe by FlipFlopTop before rolling it 180 degrees about z puts the
            // flipped footbed back at floor level.
            if (rng.NextDouble() < 0.25) { shoe.transform.localPosition += Vector3.up * FlipFlopTop; shoe.transform.localRotation *= Quaternion.Euler(0, 0, 180f); } // now and then one lies upside down
            // The white sole runs from 0 to 0.008 and the coloured footbed sits on it up to
            // FlipFlopTop, inset 0.003 all round.
            Piece(shoe, "Sole", FlipFlopSole(inner, 0, 0.008f, 0), whitePlastic, layer);
            Piece(shoe, "Footbed", FlipFlopSole(inner, 0.008f, FlipFlopTop, 0.003f), footbed, layer);
            var post = new Vector3(inner * 0.012f, FlipFlopTop, 0.072f);
            NoShadow(Round(shoe, "ToePost", post + Vector3.up * 0.011f, new Vector3(0.01f, 0.011f, 0.01f), PrimitiveType.Cylinder, strap, layer));
            var knot = post + new Vector3(0, 0.024f, -0.003f);
            NoShadow(Round(shoe, "Knot", knot, new Vector3(0.017f, 0.012f, 0.019f), PrimitiveType.Sphere, strap, layer));
            foreach (var side in new[] { -1f, 1f }) {
                // inner * side is positive when this strap goes to the inner edge, and the anchor
                // sits 0.005 inside the sole's edge at u = 0.45.
                var edge = FlipFlopHalfWidth(0.45f, inner * side) - 0.005f;
                // The strap path runs from the knot on the toe post over the foot and down to the
                // sole's edge on this side.
                var path = new[] {
                    knot,
                    new Vector3(post.x + side * 0.016f, 0.048f, 0.05f),
                    new Vector3(side * 0.03f + inner * 0.004f, 0.045f, 0.022f),
                    new Vector3(side * edge * 0.97f, 0.031f, -0.005f),
                    new Vector3(side * edge, 0.017f, -0.014f),
                };
                var band = new GameObject("Strap") { layer = layer };
                band.transform.SetParent(shoe.transform, false);
                band.AddComponent<MeshFilter>().sharedMesh = Tube(path, 0.0055f, float.NegativeInfinity, null);
                band.AddComponent<MeshRenderer>().sharedMaterial = strap;
                NoShadow(band);
            }
        }
    }

    /// <summary>
    /// Half the sole's width at <paramref name="u"/> (0 at the heel, 1 at the toe),
    /// on the inner side when <paramref name="side"/> is positive.
    /// </summary>
    private static float FlipFlopHalfWidth(float u, float side) {
        // The base width narrows from 0.037 at the heel to 0.03 at the waist (u 0.12 to 0.42),
        // then widens to 0.047 by u 0.72.
        var w = u < 0.42f
            ? Mathf.Lerp(0.037f, 0.03f, Mathf.SmoothStep(0, 1, (u - 0.12f) / 0.3f))
            : Mathf.Lerp(0.03f, 0.047f, Mathf.SmoothStep(0, 1, (u - 0.42f) / 0.3f));
        // The inner side gains up to 0.005 more between u 0.55 and 0.8.
        if (side > 0) w += 0.005f * Mathf.SmoothStep(0, 1, (u - 0.55f) / 0.25f);
        var heel = 0.13f;
        var toe = side > 0 ? 0.2f : 0.32f;
        // Elliptical rounding takes the width to 0 at u = 0 and, at the toe end, to 0 at u = 1;
        // the outer side starts rounding earlier, over the last 0.32 instead of 0.2. Max(0, ...)
        // keeps the square root off tiny negative rounding results.
        if (u < heel) w *= Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow(1 - u / heel, 2)));
        if (u > 1 - toe) w *= Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow((u - (1 - toe)) / toe, 2)));
        return w;
    }

    private static Mesh FlipFlopSole(float inner, float y0, float y1, float inset) {
        // Samples both edges from heel to toe at VaultSegments + 1 points along a length of 0.26
        // minus twice the inset, centred on z = 0.
        var innerEdge = new Vector3[VaultSegments + 1];
        var outerEdge = new Vector3[VaultSegments + 1];
        for (var i = 0; i <= VaultSegments; i++) {
            var u = i / (float)VaultSegments;
            var z = (u - 0.5f) * (0.26f - 2 * inset);
            innerEdge[i] = new Vector3(inner * Mathf.Max(0, FlipFlopHalfWidth(u, 1) - inset), 0, z);
            outerEdge[i] = new Vector3(-inner * Mathf.Max(0, FlipFlopHalfWidth(u, -1) - inset), 0, z);
        }

        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 facing) {
            // Swaps two corners whenever the face normal points away from facing, so winding
            // always follows the requested side.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0) (b, c) = (c, b);
            // Every triangle gets three fresh vertices, so RecalculateNormals gives flat faces
            // with hard edges between them.
            var n = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            triangles.Add(n);
            triangles.Add(n + 1);
            triangles.Add(n + 2);
        }

        // The top face is built at y1 facing up and the bottom face at y0 facing down, with two
        // triangles per segment between the edges.
        foreach (var (y, facing) in new[] { (y1, Vector3.up), (y0, Vector3.down) }) {
            var lift = Vector3.up * y;
            for (var i = 0; i < VaultSegments; i++) {
                Tri(innerEdge[i] + lift, innerEdge[i + 1] + lift, outerEdge[i] + lift, facing);
                Tri(innerEdge[i + 1] + lift, outerEdge[i + 1] + lift, outerEdge[i] + lift, facing);
            }
        }

        // The outline goes up the inner edge from heel to toe and back down the outer edge; the
        // outer end points are skipped because both edges meet at width 0 there.
        var outline = new List<Vector3>(innerEdge);
        for (var i = VaultSegments - 1; i > 0; i--) outline.Add(outerEdge[i]);
        for (var i = 0; i < outline.Count; i++) {
            var p = outline[i];
            var q = outline[(i + 1) % outline.Count];
            var mid = (p + q) / 2;
            // The outward direction is the midpoint minus its nearest point on the z axis between
            // -0.08 and 0.08; it only decides which way each wall faces.
            var outward = mid - new Vector3(0, 0, Mathf.Clamp(mid.z, -0.08f, 0.08f));
            outward.y = 0;
            var pLow = p + Vector3.up * y0;
            var pHigh = p + Vector3.up * y1;
            var qLow = q + Vector3.up * y0;
            var qHigh = q + Vector3.up * y1;
            Tri(pHigh, qHigh, pLow, outward);
            Tri(qHigh, qLow, pLow, outward);
        }

        var mesh = new Mesh { name = "BagPoolFlipFlop", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        // Every vertex gets UV (0, 0).
        mesh.SetUVs(0, new List<Vector2>(new Vector2[vertices.Count]));
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Wraps a generated mesh in its own child object with a renderer and no shadow.
    /// </summary>
    private static void Piece(GameObject g, string name, Mesh mesh, Material mat, int layer) {
        var piece = new GameObject(name) { layer = layer };
        piece.transform.SetParent(g.transform, false);
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
        NoShadow(piece);
    }

    private void PoolLadder(GameObject g, int layer) {
        foreach (var x in new[] { -0.25f, 0.25f }) {
            // Each side rail starts at y -1, below the deck, climbs to 0.55, bends back to 0.8
            // over z 0, runs back to z -0.25 and drops to the deck at y 0.
            Rail(g, new Vector3(x, -1f, 0.14f), new Vector3(x, 0.55f, 0.14f), metal, layer, 0.022f);
            Rail(g, new Vector3(x, 0.55f, 0.14f), new Vector3(x, 0.8f, 0), metal, layer, 0.022f);
            Rail(g, new Vector3(x, 0.8f, 0), new Vector3(x, 0.8f, -0.25f), metal, layer, 0.022f);
            Rail(g, new Vector3(x, 0.8f, -0.25f), new Vector3(x, 0, -0.25f), metal, layer, 0.022f);
        }
        // The rungs are all below y 0, on the descending part of the rails.
        foreach (var y in new[] { -0.3f, -0.6f, -0.9f })
            NoShadow(Block(g, "Rung", new Vector3(0, y, 0.1f), new Vector3(0.5f, 0.025f, 0.08f), metal, layer, false));
    }

    private void DivingBoard(GameObject g, int layer) {
        Block(g, "Stand", new Vector3(0, 0.225f, -0.6f), new Vector3(0.5f, 0.45f, 0.8f), metal, layer, true);
        Block(g, "Board", new Vector3(0, 0.48f, 0.4f), new Vector3(0.5f, 0.06f, 2.6f), whitePlastic, layer, true);
        // The red trim sits from 0.25 to 0.27 out on each side, just past the board's half width
        // of 0.25, and stands 0.005 taller than the board.
        foreach (var x in new[] { -0.26f, 0.26f })
            NoShadow(Block(g, "Edge", new Vector3(x, 0.48f, 0.4f), new Vector3(0.02f, 0.065f, 2.6f), redPlastic, layer, false));
    }

    /// <summary>
    /// Picks a tile along the far edge of a pool cell, preferring one that is
    /// neither in a room nor flooded; the same cell always gets the same tile.
    /// </summary>
    private static int PoolZipTile(int cell, int[,] roomOf, bool[,] flooded) {
        var n = PoolTiles;
        // The seed depends only on cell, so the choice changes only when the occupancy arrays do.
        var rng = new System.Random(4242 + cell * 131);
        var free = new List<int>();
        var all = new List<int>();
        // Only row n-1 is checked, and its two corner columns are left out; this needs PoolTiles
        // of at least 3, or both lists are empty and indexing fails.
        for (var x = 1; x < n - 1; x++) {
            all.Add(x);
            // A negative roomOf value means no room covers that tile.
            if (roomOf[x, n - 1] < 0 && !flooded[x, n - 1]) free.Add(x);
        }
        // Falls back to any interior edge tile when every one is in a room or flooded.
        var from = free.Count > 0 ? free : all;
        return from[rng.Next(from.Count)];
    }
}
