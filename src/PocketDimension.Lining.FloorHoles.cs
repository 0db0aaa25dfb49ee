/*
 * Builds the lining's floor, its holes and clutter, some furniture, and the camera-driven darkness
 * for the pocket dimension. LiningFloor lays solid tile runs and leaves an opening for each hole
 * rectangle, while LiningHole builds the shaft and frayed rim under one such rectangle, and
 * LiningFloorMarks scatters decals and thin primitives that stay clear of the same rectangles.
 * Every generator draws from the System.Random it is given, so the order of the draws decides the
 * layout. UpdateLiningHoles and UpdateLiningDark read live player and camera positions.
 * UpdateLiningDark shares darkVolume, darkFog, darkShell, darkMode and pocketFogNow across calls
 * and builds the fog objects on first need.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // ---------- the lining's floor: 4 u tiles, with real pits cut where the holes are ----------
        private void LiningFloor(GameObject root, List<Rect> holes, int layer)
        {
            float thick = 0.3f;
            // Each slab's center sits at y = -thick/2, so its top face lies at y = 0. A strip
            // thinner than 0.001 on either axis is skipped, so a cut touching or overrunning its
            // tile's edge adds no empty or negative block.
            void Slab(float x0, float x1, float z0, float z1)
            {
                if (x1 - x0 < 0.001f || z1 - z0 < 0.001f)
                    return;
                Block(root, "Floor", new Vector3((x0 + x1) / 2f, -thick / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, thick, z1 - z0), cutEdge, layer, true);
            }

            float tile = LiningTile;
            // Each hole is filed under the tile holding its center. With a tile of 4, a center at
            // x = -LiningHalf + 9 gives floor(9/4) = column 2. If two holes share a tile, only the
            // last one is kept and cut.
            var holeAt = new Dictionary<(int, int), Rect>();
            foreach (Rect hole in holes)
                holeAt[(Mathf.FloorToInt((hole.center.x + LiningHalf) / tile), Mathf.FloorToInt((hole.center.y + LiningHalf) / tile))] = hole;

            for (int row = 0; row < LiningTiles; row++)
            {
                float z0 = row * tile - LiningHalf;
                float z1 = z0 + tile;
                int runStart = -1;
                // The loop runs one column past the grid. That extra pass counts as neither solid
                // nor hole, so it flushes any run still open at the row's end.
                for (int col = 0; col <= LiningTiles; col++)
                {
                    bool isHole = col < LiningTiles && holeAt.ContainsKey((col, row));
                    if (col < LiningTiles && !isHole)
                    {
                        // Consecutive solid tiles in a row merge into one slab instead of one
                        // block per tile.
                        if (runStart < 0)
                            runStart = col;
                    }
                    else
                    {
                        if (runStart >= 0)
                        {
                            // A solid run closes at the first hole or at the sentinel column. It
                            // spans from its first tile's left edge to the current column's left
                            // edge.
                            Slab(runStart * tile - LiningHalf, col * tile - LiningHalf, z0, z1);
                            runStart = -1;
                        }
                        if (isHole)
                        {
                            Rect cut = holeAt[(col, row)];
                            float x0 = col * tile - LiningHalf;
                            float x1 = x0 + tile;
                            // A hole tile becomes four pieces: full-depth strips left and right of
                            // the cut, then two pieces between the cut's x-bounds covering the
                            // parts above and below it. The cut is assumed to sit inside its own
                            // tile.
                            Slab(x0, cut.xMin, z0, z1);
                            Slab(cut.xMax, x1, z0, z1);
                            Slab(cut.xMin, cut.xMax, z0, cut.yMin);
                            Slab(cut.xMin, cut.xMax, cut.yMax, z1);
                        }
                    }
                }
            }

            // the rim around the whole floor
            Slab(-LiningHalf - thick, LiningHalf + thick, -LiningHalf - thick, -LiningHalf);
            // The north and south strips run the full width plus both corners. The east and west
            // strips only span between them, so the corners are not covered twice.
            Slab(-LiningHalf - thick, LiningHalf + thick, LiningHalf, LiningHalf + thick);
            Slab(-LiningHalf - thick, -LiningHalf, -LiningHalf, LiningHalf);
            Slab(LiningHalf, LiningHalf + thick, -LiningHalf, LiningHalf);
        }

        // ---------- stains, scratches and small frayed holes on the lining's floor ----------
        private void LiningFloorMarks(GameObject root, List<Rect> holes, Random rng, int layer)
        {
            EnsureLiningClutterMaterials();
            GameObject group = Group(root, "FloorMarks", Vector3.zero, 0f, layer);
            // Lift() starts from this value and climbs 0.00025 per call. After 0.006 it wraps to
            // 0.0015, so it gives 0.00175, 0.002 … 0.006, then 0.0015 and repeats.
            float lift = 0.0015f;

            float R()
            {
                return (float)rng.NextDouble();
            }

            // each mark sits a hair above the last so overlapping marks do not fight
            float Lift()
            {
                lift += 0.00025f;
                if (lift > 0.006f)
                    lift = 0.0015f;
                return lift;
            }

            GameObject Mark(string name, Vector3 position, Vector3 scale, PrimitiveType shape, Material material)
            {
                GameObject mark = GameObject.CreatePrimitive(shape);
                mark.name = name;
                mark.layer = layer;
                mark.transform.SetParent(group.transform, false);
                mark.transform.localPosition = position;
                mark.transform.localScale = scale;
                Object.DestroyImmediate(mark.GetComponent<Collider>());
                mark.GetComponent<MeshRenderer>().sharedMaterial = material;
                NoShadow(mark);
                return mark;
            }

            // Rejects points within margin of the ±29.7 border and points inside any hole grown by
            // margin + 0.15. For a hole with xMin = 2 and margin 0.3, any x above 1.55 counts as
            // inside on that side. A rejected spot is skipped, not retried, so the counts below
            // are upper bounds.
            bool Clear(float x, float z, float margin)
            {
                if (Mathf.Abs(x) > 29.7f - margin || Mathf.Abs(z) > 29.7f - margin)
                    return false;
                foreach (Rect hole in holes)
                {
                    if (x > hole.xMin - margin - 0.15f && x < hole.xMax + margin + 0.15f && z > hole.yMin - margin - 0.15f && z < hole.yMax + margin + 0.15f)
                        return false;
                }
                return true;
            }

            Vector2 Anywhere()
            {
                // Each axis is uniform over the whole floor; Clear does the filtering afterwards.
                return new Vector2((R() * 2f - 1f) * LiningHalf, (R() * 2f - 1f) * LiningHalf);
            }

            void Flat(string name, Vector3 position, float width, float length, float yaw, Material material)
            {
                PlaceDecal(group, name, new Vector3(position.x, 0.05f, position.z), Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f), width, length, 0.15f, material, layer);
            }

            // Stains are attempted only when stain materials exist, 55 to 74 times.
            int stains = floorStains.Length != 0 ? 55 + rng.Next(20) : 0;
            for (int i = 0; i < stains; i++)
            {
                Vector2 spot = Anywhere();
                // R()*R() skews toward zero, so sizes run from 0.5 to 2.7 but are mostly small.
                float size = 0.5f + R() * R() * 2.2f;
                if (!Clear(spot.x, spot.y, size * 0.4f))
                    continue;
                // floorStains is read as groups of four. One group is picked at random, then the
                // tint column inside it, so 12 materials allow, say, group 1 and tint 2, giving
                // index 6. The tint is fixed per stain, so a second blotch keeps the tint but may
                // come from another group.
                int tint = rng.Next(4);
                Material Stain()
                {
                    return floorStains[rng.Next(floorStains.Length / 4) * 4 + tint];
                }
                Flat("Stain", new Vector3(spot.x, Lift(), spot.y), size, size * (0.6f + R() * 0.4f), R() * 360f, Stain());
                // About three stains in ten get a smaller overlapping blotch, offset by up to 0.4
                // × size on each axis.
                if (R() < 0.3f)
                {
                    Vector2 offset = Random2(rng) * size * 0.4f;
                    float second = size * (0.4f + R() * 0.4f);
                    Flat("Stain", new Vector3(spot.x + offset.x, Lift(), spot.y + offset.y), second, second * (0.6f + R() * 0.4f), R() * 360f, Stain());
                }
            }

            int scratches = 45 + rng.Next(20);
            for (int i = 0; i < scratches; i++)
            {
                Vector2 spot = Anywhere();
                float length = 0.3f + R() * 1.1f;
                if (!Clear(spot.x, spot.y, length / 2f))
                    continue;
                // A scratch line looks the same turned half way round, so a yaw range of 0–180
                // covers every direction.
                float yaw = R() * 180f;
                // Each scratch is 2 to 5 parallel lines.
                for (int lines = 2 + rng.Next(4), line = 0; line < lines; line++)
                {
                    // The offsets are centered on the spot. For three lines the factors are -1, 0
                    // and 1, times a gap of 0.025 to 0.055 drawn fresh for each line.
                    float across = (line - (lines - 1) / 2f) * (0.025f + R() * 0.03f);
                    float along = (R() - 0.5f) * length * 0.3f;
                    Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                    Vector3 position = new Vector3(spot.x, Lift(), spot.y) + turn * new Vector3(across, 0f, along);
                    // A quarter of the lines use the darker scuff material. Each line also gets up
                    // to ±4° of extra yaw so the bundle is not perfectly parallel.
                    Mark("Scratch", position, new Vector3(0.006f + R() * 0.008f, 0.0004f, length * (0.5f + R() * 0.5f)), PrimitiveType.Cube, R() < 0.25f ? floorScuffDark : floorScuff).transform.localRotation = turn * Quaternion.Euler(0f, (R() - 0.5f) * 8f, 0f);
                }
            }

            int smallHoles = 22 + rng.Next(12);
            for (int i = 0; i < smallHoles; i++)
            {
                Vector2 spot = Anywhere();
                float radius = 0.04f + R() * 0.12f;
                // The extra 0.1 margin leaves room for the frays that stick out past the rim.
                if (!Clear(spot.x, spot.y, radius + 0.1f))
                    continue;
                // Radius runs from 0.04 to 0.16. The z scale is shrunk by up to 40%, so the hole
                // is an oval.
                GameObject hole = Mark("SmallHole", new Vector3(spot.x, 0.002f, spot.y), new Vector3(radius * 2f, 0.0004f, radius * 2f * (0.6f + R() * 0.4f)), PrimitiveType.Cylinder, liningHoleDark);
                float yaw = R() * 360f;
                hole.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                for (int frays = 4 + rng.Next(5), f = 0; f < frays; f++)
                {
                    float angle = R() * Mathf.PI * 2f;
                    float length = 0.02f + R() * 0.04f;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Each fray starts at 90% of the radius. It is pulled inward by 30% of its
                    // length, and LookRotation(-outward) points its long axis toward the hole's
                    // center.
                    Vector3 rim = new Vector3(spot.x, 0.004f, spot.y) + outward * (radius * 0.9f);
                    Mark("Fray", rim - outward * length * 0.3f, new Vector3(0.02f + R() * 0.03f, 0.006f, length), PrimitiveType.Cube, cutEdge).transform.localRotation = Quaternion.LookRotation(-outward) * Quaternion.Euler(-R() * 15f, (R() - 0.5f) * 30f, 0f);
                }
            }
        }

        /// <summary>
        /// Smoothstep: x is clamped into 0..1 between from and to, then eased as t²(3 − 2t). From 0
        /// to 1, x = 0.25 gives 0.0625 × 2.5 = 0.15625 and x = 0.5 gives 0.5.
        /// </summary>
        private static float Edge(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Both components lie in [-1, 1). Used above to offset a stain's second blotch.
        /// </summary>
        private static Vector2 Random2(Random rng)
        {
            return new Vector2((float)rng.NextDouble() * 2f - 1f, (float)rng.NextDouble() * 2f - 1f);
        }

        // ---------- a hole in the lining's floor: a dark shaft with frayed edges ----------
        private void LiningHole(GameObject root, Rect hole, Random rng, int layer)
        {
            EnsureLiningClutterMaterials();
            float floorThick = 0.3f;
            float depth = LiningHoleDepth;
            // The group sits at the hole's center on the floor surface, so all pieces below are
            // placed relative to that center.
            Vector3 center = new Vector3(hole.center.x, 0f, hole.center.y);
            GameObject group = Group(root, "FloorHole", center, 0f, layer);
            float width = hole.width;
            float length = hole.height;

            // The two passes build four thin walls, at ±width/2 and ±length/2, each reaching from
            // y = 0 down to -depth. The bottom plate closes the shaft at -depth.
            foreach (float side in new[] { -1f, 1f })
            {
                NoShadow(Block(group, "Side", new Vector3(side * width / 2f, -depth / 2f, 0f), new Vector3(0.01f, depth, length), liningHoleDark, layer, false));
                NoShadow(Block(group, "Side", new Vector3(0f, -depth / 2f, side * length / 2f), new Vector3(width, depth, 0.01f), liningHoleDark, layer, false));
            }
            NoShadow(Block(group, "Bottom", new Vector3(0f, -depth, 0f), new Vector3(width, 0.01f, length), liningHoleDark, layer, false));

            // Between 8 and 13 frays are placed, each on a randomly chosen edge. "along" runs from
            // -0.5 to 0.5 of that edge's length.
            int frays = 8 + rng.Next(6);
            for (int i = 0; i < frays; i++)
            {
                int edge = rng.Next(4);
                float along = (float)rng.NextDouble() - 0.5f;
                Vector3 at;
                Vector3 inward;
                // Cases 0 and 1 are the near and far edges on z, and cases 2 and 3 the left and
                // right edges on x. inward always points toward the opening's middle.
                switch (edge)
                {
                    case 0:
                        at = new Vector3(along * width, 0f, -length / 2f);
                        inward = Vector3.forward;
                        break;
                    case 1:
                        at = new Vector3(along * width, 0f, length / 2f);
                        inward = Vector3.back;
                        break;
                    case 2:
                        at = new Vector3(-width / 2f, 0f, along * length);
                        inward = Vector3.right;
                        break;
                    default:
                        at = new Vector3(width / 2f, 0f, along * length);
                        inward = Vector3.left;
                        break;
                }
                float reach = 0.04f + (float)rng.NextDouble() * 0.08f;
                // Moving by half the reach lets the fray start at the edge and stick out over the
                // opening. The 0.01 drop tucks it just under the floor surface.
                GameObject fray = Block(group, "Fray", at + inward * reach / 2f + Vector3.down * 0.01f, new Vector3(0.05f + (float)rng.NextDouble() * 0.08f, 0.012f, reach), cutEdge, layer, false);
                fray.transform.localRotation = Quaternion.LookRotation(inward) * Quaternion.Euler((float)rng.NextDouble() * 25f, (float)rng.NextDouble() * 30f - 15f, 0f);
                NoShadow(fray);
                // Half the frays also get a hanging thread, 0.15 to 0.6 long. Its top starts 30%
                // of the floor's thickness below the surface, and it is centered half its length
                // lower.
                if (rng.NextDouble() < 0.5)
                {
                    float hang = 0.15f + (float)rng.NextDouble() * 0.45f;
                    GameObject thread = Block(group, "Thread", at + inward * 0.02f + Vector3.down * (floorThick * 0.3f + hang / 2f), new Vector3(0.005f, hang, 0.005f), cutEdge, layer, false);
                    thread.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 16f - 8f, 0f, (float)rng.NextDouble() * 16f - 8f);
                    NoShadow(thread);
                }
            }
        }

        private void UpdateLiningHoles()
        {
            PlayerControllerB player = WheelController.LocalPlayer;
            // Returns early while pitFalling is set, so no second fall coroutine starts while that
            // flag is on. It also returns when there is no visit or the player is dead or not
            // controlled.
            if (player == null || pitFalling || visit == null || player.isPlayerDead || !player.isPlayerControlled)
                return;
            Vector3 position = player.transform.position;
            // The player must be within a vertical band from 1440 to 1496.5 and within 31 units of
            // the linings' z line.
            if (position.y > 1496.5f || position.y < 1440f || Mathf.Abs(position.z - LiningZ) > 31f)
                return;
            // Rounding picks the nearest lining slot. x = GridOrigin + 2.4 × LiningSpacing gives
            // index 2. Only slots 0 to 7 that exist in linings and lie within 31 units on x
            // qualify.
            int index = Mathf.RoundToInt((position.x - GridOrigin) / LiningSpacing);
            if (index < 0 || index >= 8 || Mathf.Abs(position.x - LiningCenter(index).x) > 31f || !linings.ContainsKey(index))
                return;
            StartCoroutine(FellIntoPit(player, index, "Fell down a hole in the lining's floor.", true));
        }

        // ---------- a sewn patch on a wall, now and then a button instead ----------
        private void WallPatch(GameObject g, Vector3 at, float w, float h, float tilt, Random rng, int layer)
        {
            EnsureLiningClutterMaterials();
            GameObject patch = Group(g, "Sewn", at, 0f, layer);
            patch.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            // With chance PatchButtonChance the patch is a button model instead of cloth. Its
            // colliders and shadows are stripped, so it stays purely visual.
            if (rng.NextDouble() < PatchButtonChance)
            {
                GameObject eye = MakePatchworkEyeModel(patch, layer);
                eye.transform.localPosition = new Vector3(0f, 0f, 0.002f);
                eye.transform.localRotation = Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                foreach (Collider collider in eye.GetComponentsInChildren<Collider>())
                    Object.DestroyImmediate(collider);
                foreach (Renderer renderer in eye.GetComponentsInChildren<Renderer>())
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                return;
            }
            NoShadow(Block(patch, "Cloth", new Vector3(0f, 0f, 0.004f), new Vector3(w, h, 0.004f), patchCloth[rng.Next(patchCloth.Length)], layer, false));
            const float margin = 0.018f;
            const float step = 0.065f;
            // Stitches run along the top and bottom edges at 0.065 spacing, inset 0.018. For w =
            // 0.3, x goes -0.132, -0.067, -0.002, 0.063, 0.128, which is five pairs.
            for (float x = -w / 2f + margin; x <= w / 2f - margin; x += step)
            {
                foreach (float y in new[] { -h / 2f + margin, h / 2f - margin })
                    NoShadow(Block(patch, "Stitch", new Vector3(x, y, 0.0066f), new Vector3(0.004f, 0.02f, 0.002f), seam, layer, false));
            }
            // The side columns start and stop one step in from the corners, so they do not sit on
            // top of the top and bottom rows.
            for (float y = -h / 2f + margin + step; y <= h / 2f - margin - step; y += step)
            {
                foreach (float x in new[] { -w / 2f + margin, w / 2f - margin })
                    NoShadow(Block(patch, "Stitch", new Vector3(x, y, 0.0066f), new Vector3(0.02f, 0.004f, 0.002f), seam, layer, false));
            }
        }

        // ---------- loose threads hanging from the ceiling ----------
        private void CeilingThreads(GameObject root, Random rng, int layer)
        {
            float top = LiningTall;
            for (int clusters = 55 + rng.Next(20), c = 0; c < clusters; c++)
            {
                // Clusters, 55 to 74 of them, are spread over random tiles and shifted up to 1.5
                // units from each tile's center on x and z.
                Vector3 spot = LiningTileCenter(rng.Next(LiningTiles), rng.Next(LiningTiles)) + new Vector3(((float)rng.NextDouble() * 2f - 1f) * 1.5f, 0f, ((float)rng.NextDouble() * 2f - 1f) * 1.5f);
                for (int threads = 1 + rng.Next(4), t = 0; t < threads; t++)
                {
                    // The product of two draws skews lengths toward the short end of the 0.25 to
                    // 1.75 range.
                    float hang = 0.25f + (float)(rng.NextDouble() * rng.NextDouble()) * 1.5f;
                    Vector3 anchor = spot + new Vector3(((float)rng.NextDouble() - 0.5f) * 0.12f, top, ((float)rng.NextDouble() - 0.5f) * 0.12f);
                    GameObject thread = Group(root, "CeilingThread", anchor, (float)rng.NextDouble() * 360f, layer);
                    // After the random yaw given to Group, each thread tilts up to 5° on x and z,
                    // so it hangs slightly askew.
                    thread.transform.localRotation *= Quaternion.Euler((float)rng.NextDouble() * 10f - 5f, 0f, (float)rng.NextDouble() * 10f - 5f);
                    // The thread's center is half its length below the anchor, so it hangs down
                    // from the ceiling. About three threads in ten end in a knot at the bottom.
                    NoShadow(Block(thread, "Thread", new Vector3(0f, -hang / 2f, 0f), new Vector3(0.006f, hang, 0.006f), cutEdge, layer, false));
                    if (rng.NextDouble() < 0.3)
                        NoShadow(Block(thread, "Knot", new Vector3(0f, -hang, 0f), new Vector3(0.018f, 0.018f, 0.018f), cutEdge, layer, false));
                }
            }
        }

        // -------- the dye room's coolers: the wrong ones have their bottle lying on the floor --------
        private void WaterCooler(GameObject g, bool wrong, int layer)
        {
            EnsureLiningClutterMaterials();
            Block(g, "Cabinet", new Vector3(0f, 0.48f, 0f), new Vector3(0.32f, 0.96f, 0.32f), coolerWhite, layer, true);
            NoShadow(Block(g, "Tray", new Vector3(0f, 0.62f, 0.175f), new Vector3(0.2f, 0.02f, 0.06f), radioGrille, layer, false));
            NoShadow(Block(g, "TapCold", new Vector3(-0.05f, 0.76f, 0.17f), new Vector3(0.035f, 0.035f, 0.04f), coolerWater, layer, false));
            NoShadow(Block(g, "TapHot", new Vector3(0.05f, 0.76f, 0.17f), new Vector3(0.035f, 0.035f, 0.04f), redPlastic, layer, false));
            NoShadow(Block(g, "Recess", new Vector3(0f, 0.7f, 0.161f), new Vector3(0.22f, 0.2f, 0.004f), radioGrille, layer, false));
            if (wrong)
            {
                // The wrong cooler's bottle lies on the floor beside the cabinet, turned 90° on z.
                GameObject bottle = Round(g, "Bottle", new Vector3(0.38f, 0.14f, 0f), new Vector3(0.27f, 0.2f, 0.27f), PrimitiveType.Cylinder, coolerWater, layer);
                bottle.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                // direction 1 aligns the capsule with the cylinder's own Y axis. That axis now
                // lies horizontal, so the collider follows the lying bottle.
                bottle.AddComponent<CapsuleCollider>().direction = 1;
                return;
            }
            // A correct cooler's bottle stands upside-down on top, with its neck just above the
            // cabinet at 0.98.
            Round(g, "Bottle", new Vector3(0f, 1.2f, 0f), new Vector3(0.27f, 0.2f, 0.27f), PrimitiveType.Cylinder, coolerWater, layer);
            Round(g, "Neck", new Vector3(0f, 0.98f, 0f), new Vector3(0.09f, 0.03f, 0.09f), PrimitiveType.Cylinder, coolerWater, layer);
        }

        // -------- waiting rooms --------
        private void Couch(GameObject g, Random rng, int layer)
        {
            EnsureLiningClutterMaterials();
            // A coin flip picks one of two fabrics for the whole couch.
            Material fabric = rng.NextDouble() < 0.5 ? couchFabric : cushion;
            Block(g, "Base", new Vector3(0f, 0.22f, 0f), new Vector3(2.3f, 0.28f, 0.9f), fabric, layer, true);
            Block(g, "Back", new Vector3(0f, 0.62f, -0.37f), new Vector3(2.3f, 0.6f, 0.16f), fabric, layer, true);
            foreach (float x in new[] { -1.07f, 1.07f })
                Block(g, "Arm", new Vector3(x, 0.5f, 0.03f), new Vector3(0.16f, 0.3f, 0.84f), fabric, layer, false);
            for (int i = -1; i <= 1; i++)
            {
                // Three seat cushions sit at -0.66, 0 and 0.66 on x, each tilted up to ±2° on x
                // and ±3° on y.
                Block(g, "Cushion", new Vector3(i * 0.66f, 0.42f, 0.06f), new Vector3(0.64f, 0.13f, 0.7f), fabric, layer, false).transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 4f - 2f, (float)rng.NextDouble() * 6f - 3f, 0f);
                NoShadow(Block(g, "BackCushion", new Vector3(i * 0.66f, 0.72f, -0.24f), new Vector3(0.62f, 0.42f, 0.12f), fabric, layer, false));
            }
            // In about a third of couches, the first child named Cushion that Find returns is
            // removed. DestroyImmediate takes it out at once rather than at frame end.
            if (rng.NextDouble() < 0.35)
                Object.DestroyImmediate(g.transform.Find("Cushion").gameObject);
            foreach (float x in new[] { -1.08f, 1.08f })
            {
                foreach (float z in new[] { -0.38f, 0.38f })
                    NoShadow(Block(g, "Foot", new Vector3(x, 0.04f, z), new Vector3(0.07f, 0.08f, 0.07f), wood, layer, false));
            }
        }

        private void Armchair(GameObject g, Random rng, int layer)
        {
            EnsureLiningClutterMaterials();
            // The armchair draws only this one value from rng; the rest of it is fixed.
            Material fabric = rng.NextDouble() < 0.5 ? couchFabric : cushion;
            Block(g, "Base", new Vector3(0f, 0.22f, 0f), new Vector3(0.9f, 0.28f, 0.85f), fabric, layer, true);
            Block(g, "Back", new Vector3(0f, 0.66f, -0.35f), new Vector3(0.9f, 0.7f, 0.16f), fabric, layer, true);
            foreach (float x in new[] { -0.39f, 0.39f })
                Block(g, "Arm", new Vector3(x, 0.52f, 0.03f), new Vector3(0.14f, 0.32f, 0.8f), fabric, layer, false);
            NoShadow(Block(g, "Cushion", new Vector3(0f, 0.42f, 0.06f), new Vector3(0.62f, 0.13f, 0.66f), fabric, layer, false));
            foreach (float x in new[] { -0.38f, 0.38f })
            {
                foreach (float z in new[] { -0.35f, 0.35f })
                    NoShadow(Block(g, "Foot", new Vector3(x, 0.04f, z), new Vector3(0.06f, 0.08f, 0.06f), wood, layer, false));
            }
        }

        // -------- a wardrobe: the wrong ones lie on their back --------
        private void Wardrobe(GameObject g, bool wrong, int layer)
        {
            // Everything goes into a sub-group so the wrong variant can turn and move the whole
            // wardrobe at once.
            GameObject wardrobe = Group(g, "Wardrobe", Vector3.zero, 0f, layer);
            Block(wardrobe, "Body", new Vector3(0f, 1f, 0f), new Vector3(1.1f, 2f, 0.6f), wood, layer, true);
            NoShadow(Block(wardrobe, "Cornice", new Vector3(0f, 2.03f, 0.01f), new Vector3(1.18f, 0.06f, 0.66f), wood, layer, false));
            NoShadow(Block(wardrobe, "Plinth", new Vector3(0f, 0.05f, 0.01f), new Vector3(1.14f, 0.1f, 0.64f), wood, layer, false));
            NoShadow(Block(wardrobe, "DoorGap", new Vector3(0f, 1.05f, 0.302f), new Vector3(0.008f, 1.8f, 0.006f), radioGrille, layer, false));
            foreach (float x in new[] { -0.06f, 0.06f })
                NoShadow(Block(wardrobe, "Handle", new Vector3(x, 1.05f, 0.315f), new Vector3(0.02f, 0.14f, 0.02f), metal, layer, false));
            foreach (float x in new[] { -0.29f, 0.29f })
                NoShadow(Block(wardrobe, "Panel", new Vector3(x, 1.05f, 0.303f), new Vector3(0.38f, 1.5f, 0.004f), cardboard, layer, false));
            if (wrong)
            {
                // A rotation of -90° on x turns the doors to face up and the top toward -z. The
                // offset then re-centers it: the body's center (0,1,0) goes to (0,0,-1), plus
                // (0,0.3,1) gives (0,0.3,0). That leaves the back at y = 0 and the length spanning
                // z -1 to 1.
                wardrobe.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                wardrobe.transform.localPosition = new Vector3(0f, 0.3f, 1f);
            }
        }

        // ---------- darkness: black fog in the linings and the pocket, a haze over the pools ----------
        private void UpdateLiningDark()
        {
            StartOfRound round = StartOfRound.Instance;
            Camera camera = round != null && round.activeCamera != null ? round.activeCamera : Camera.main;
            // Mode 1 is the linings, 2 the pools and 3 the pocket, tested in that order, so a
            // lining wins over the others. Mode 0 means the feature is disabled, there is no
            // camera, or the camera is in none of the three places.
            int mode = !Enabled || camera == null ? 0
                : LiningAt(camera.transform.position) >= 0 ? 1
                : PoolsAt(camera.transform.position) >= 0 ? 2
                : PocketAt(camera.transform.position) >= 0 ? 3
                : 0;

            if (mode == 0)
            {
                if (darkVolume != null && darkVolume.activeSelf)
                    darkVolume.SetActive(false);
                if (darkShell != null && darkShell.activeSelf)
                    darkShell.SetActive(false);
                return;
            }

            if (darkVolume == null)
            {
                darkVolume = BuildDarkVolume(out darkFog);
                // darkMode starts at 1, so a first entry in mode 1 applies no override and keeps
                // the settings BuildDarkVolume built in.
                darkMode = 1;
            }

            // Colour and distance are rewritten only when the mode changes. The pools use the haze
            // colour, and the linings and pocket use black.
            if (darkMode != mode && darkFog != null)
            {
                Color colour = mode == 2 ? PoolsHaze : Color.black;
                darkFog.color.Override(colour);
                darkFog.tint.Override(colour);
                darkFog.albedo.Override(colour);
                if (mode == 3)
                    pocketFogNow = PocketFogFor(camera.transform.position);
                float meanFreePath = mode == 2 ? PoolsHazePath : mode == 1 ? DarkFogPath : pocketFogNow;
                darkFog.meanFreePath.Override(meanFreePath);
                darkMode = mode;
            }
            else if (mode == 3 && darkFog != null)
            {
                // While staying in the pocket, the distance eases at 45 units per second, so going
                // from 100 to 10 takes two seconds.
                pocketFogNow = Mathf.MoveTowards(pocketFogNow, PocketFogFor(camera.transform.position), Time.deltaTime * 45f);
                darkFog.meanFreePath.Override(pocketFogNow);
            }

            if (!darkVolume.activeSelf)
                darkVolume.SetActive(true);

            // The shell follows the camera only in the linings and the pocket; in the pools it is
            // hidden.
            if (mode == 1 || mode == 3)
            {
                if (darkShell == null)
                    darkShell = BuildDarkShell();
                if (!darkShell.activeSelf)
                    darkShell.SetActive(true);
                darkShell.transform.position = camera.transform.position;
                // In the pocket, the radius slides from DarkReach to LanternShell as the fog
                // distance moves from PocketFogPath to LanternFogPath. InverseLerp clamps this to
                // the two ends.
                float radius = mode == 3 ? Mathf.Lerp(DarkReach, LanternShell, Mathf.InverseLerp(PocketFogPath, LanternFogPath, pocketFogNow)) : DarkReach;
                if (mode == 3)
                    radius = Mathf.Max(radius, GiantHaloReach(camera.transform.position));
                // The scale is a diameter, hence twice the radius.
                darkShell.transform.localScale = Vector3.one * radius * 2f;
                return;
            }

            if (darkShell != null && darkShell.activeSelf)
                darkShell.SetActive(false);
        }

        // How far the shell has to reach so every giant's halo stays inside it.
        private static float GiantHaloReach(Vector3 eye)
        {
            // Stays 0 when no halo is showing, so the caller's Max keeps its own radius.
            float reach = 0f;
            List<GiantPatchworkWalk> giants = GiantPatchworkWalk.Giants;
            // Walking backward lets RemoveAt drop null entries without skipping the next one.
            for (int i = giants.Count - 1; i >= 0; i--)
            {
                GiantPatchworkWalk giant = giants[i];
                if (giant == null)
                {
                    giants.RemoveAt(i);
                    continue;
                }
                Transform halo = giant.HaloShowing;
                if (halo != null)
                    reach = Mathf.Max(reach, Vector3.Distance(eye, halo.position) + halo.lossyScale.y * 0.5f + 2f);
            }
            return Mathf.Min(reach, 80f);
        }
    }
}
