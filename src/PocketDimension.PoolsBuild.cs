/*
 * Builds the broken-tile patch on a pools wall and makes the pools' shared materials. BrokenTiles
 * takes every random choice from one fixed-seed generator, so the same break comes out on every
 * build. It lays mortar gaps, wall and floor cracks, dust, shards and chunks as blocks under three
 * child groups, then merges each group into a single mesh. EnsurePoolMaterials creates the tile,
 * plastic, towel, water and skylight materials together on its first call and returns at once on
 * later calls. BrokenTiles draws its shards with poolTile, one of those materials.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension
    {
        // ---- The broken tile ----
        //
        // A patch of wall where the tiles came away: mortar showing at the gaps, cracks running out from the
        // break, and shards and chunks on the floor in front of it.

        void BrokenTiles(GameObject root, Vector3 mid, int layer)
        {
            // The mortar material is made once, using the fabric material's shader, and then
            // shared.
            if (mortar is null)
            {
                mortar = NewMaterial(fabric.shader, "BagPoolMortar", null, new Color(FridgeDepth, 0.45f, SmallChairWidth), 0.05f);
            }
            var rng = new System.Random(5150);
            // The broken patch is 0.8 wide, centred on mid.x, on a wall 0.15 beyond mid.z. Wall
            // points below are (x, height) pairs; floor points are (x, z).
            float wallZ = mid.z + 0.15f, halfW = 0.4f;
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Picks a point on the left side, the right side or the top of the break, pushed out
            // by up to reach. Sides run 0.02 to 0.85 high; the top starts at 0.75.
            Vector2 Edge(float reach) => rng.Next(3) switch
            {
                0 => new Vector2(mid.x - halfW - R(0f, reach), R(0.02f, 0.85f)),
                1 => new Vector2(mid.x + halfW + R(0f, reach), R(0.02f, 0.85f)),
                _ => new Vector2(mid.x + R(-halfW - 0.1f, halfW + 0.1f), 0.75f + R(0f, reach)),
            };

            var shards = Group(root, "Shards", Vector3.zero, default, layer);
            var backing = Group(root, "Backing", Vector3.zero, default, layer);
            var cracks = Group(root, "Cracks", Vector3.zero, default, layer);

            // The back: small joint edges showing at the break, all round it.
            for (int i = 0; i < 16; i++)
            {
                Vector2 o = Edge(0.3f);
                // The gap height is capped at 1.25. A small tilt of ±8° keeps the joints from
                // looking ruled.
                Block(backing, "Gap", new Vector3(o.x, Mathf.Min(o.y, 1.25f), wallZ + FridgeDoorInset),
                    new Vector3(R(0.1f, 0.26f), R(CushionThick, FridgeSignWidth), PipingRadius), mortar, layer, false)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, R(-8f, 8f));
            }

            // Cracks running out from the break, a few segments each.
            void Fork(Vector2 from, float bearing, int steps)
            {
                // Each segment turns up to 35° either way from the last, and the crack ends early
                // if it leaves the band between ScreamChance and 1.35 high.
                for (int i = 0; i < steps; i++)
                {
                    bearing += R(-35f, 35f);
                    float len = R(0.12f, 0.35f);
                    Vector2 to = from + new Vector2(Mathf.Cos(bearing * Mathf.Deg2Rad), Mathf.Sin(bearing * Mathf.Deg2Rad)) * len;
                    if (to.y < ScreamChance || to.y > 1.35f)
                    {
                        return;
                    }
                    // A segment is a thin block centred between its ends, long along x, and rolled
                    // about z to the bearing.
                    Block(cracks, "Crack", new Vector3((from.x + to.x) * 0.5f, (from.y + to.y) * 0.5f, wallZ + CordRadius),
                        new Vector3(len, 0.008f, FridgeDoorInset), radioGrille, layer, false)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, bearing);
                    from = to;
                }
            }
            for (int i = 0; i < 11; i++)
            {
                Vector2 o = Edge(0.05f);
                // Each crack starts heading away from a point 0.3 up at the middle of the break,
                // so the cracks fan outward.
                Vector2 into = (o - new Vector2(mid.x, 0.3f)).normalized;
                Fork(o, Mathf.Atan2(into.y, into.x) * Mathf.Rad2Deg, 2 + rng.Next(2));
            }
            // A few on the floor, running away from the wall's foot.
            for (int i = 0; i < 5; i++)
            {
                Vector2 o = new Vector2(mid.x + R(-halfW, halfW), wallZ);
                // Bearings of 50° to 130° point mostly out from the wall, toward larger z.
                float bearing = R(50f, 130f);
                for (int s = 0, n = 2 + rng.Next(2); s < n; s++)
                {
                    bearing += R(-30f, 30f);
                    float len = R(0.15f, 0.45f);
                    Vector2 to = o + new Vector2(Mathf.Cos(bearing * Mathf.Deg2Rad), Mathf.Sin(bearing * Mathf.Deg2Rad)) * len;
                    // The floor crack is flat, 1.5 mm up, to sit just above the floor.
                    Block(cracks, "Crack", new Vector3((o.x + to.x) * 0.5f, 0.0015f, (o.y + to.y) * 0.5f),
                        new Vector3(len, FridgeDoorInset, 0.008f), radioGrille, layer, false)
                        .transform.localRotation = Quaternion.Euler(0f, -bearing, 0f);
                    o = to;
                }
            }
            // Mortar dust on the floor in front of the wall.
            for (int i = 0; i < 8; i++)
            {
                Block(backing, "Dust", new Vector3(mid.x + R(-0.9f, 0.9f), 0.002f, wallZ + R(0.05f, 0.9f)),
                    new Vector3(R(0.2f, 0.6f), FridgeDoorInset, R(0.15f, 0.45f)), mortar, layer, false)
                    .transform.localRotation = Quaternion.Euler(0f, R(0f, 180f), 0f);
            }

            // The scatter at the wall: small shards, spread further the further out they lie.
            for (int i = 0; i < PocketScratches; i++)
            {
                // Front-loaded out from the break: most of the small pieces land close by the wall.
                float t = R(0f, 1f);
                // t squared bunches the pieces near the wall. len runs from -0.2 to 1.7, and t =
                // 0.5 gives 0.275.
                float len = t * t * 1.9f - 0.2f; // out in front, or just behind the wall's edge
                // The sideways spread grows with distance: 0.55 either side at the wall, plus 0.7
                // of how far out the shard lies.
                float u = mid.x + R(-1f, 1f) * (halfW + 0.15f + Mathf.Max(0f, len) * 0.7f);
                if (len < 0f)
                {
                    // Pieces just behind the wall's edge are kept inside the break, TubSide in
                    // from each side.
                    u = mid.x + R(-halfW + TubSide, halfW - TubSide);
                }
                float size = R(0.03f, 0.13f);
                Block(shards, "Shard", new Vector3(u, PipingRadius, wallZ + len), new Vector3(size, RugThick, size * R(0.5f, 1.3f)),
                    poolTile, layer, false)
                    .transform.localRotation = Quaternion.Euler(R(-12f, 12f), R(0f, DoorSpeed), R(-12f, 12f));
            }
            // A few bigger chunks.
            for (int i = 0; i < 6; i++)
            {
                // The first chunk stands beside the break on a random side, 0.15 to 0.4 past its
                // edge. It is tipped 72° and raised 0.13 so it leans on the wall.
                bool leant = i == 0; // one still leaning against the wall
                Vector3 at = new Vector3(mid.x + (leant ? (rng.Next(2) == 0 ? -1f : 1f) * (halfW + R(0.15f, 0.4f)) : R(-0.8f, 0.8f)),
                    0.015f, wallZ + (leant ? 0.06f : R(0.1f, 0.7f)));
                Block(shards, "Chunk", at + (leant ? Vector3.up * 0.13f : Vector3.zero), new Vector3(R(0.2f, ShrinkSeconds), FridgeWall, R(DroneVolume, 0.3f)),
                    poolTile, layer, false)
                    .transform.localRotation = leant ? Quaternion.Euler(72f, R(-10f, 10f), 0f)
                        : Quaternion.Euler(R(-18f, ScreamAway), R(0f, DoorSpeed), R(-18f, ScreamAway));
            }

            // Each group holds a single material (tile, mortar or grille), which suits Merge,
            // since Merge keeps only the first part's material.
            Merge(shards);
            Merge(backing);
            Merge(cracks);
        }

        // ---- Materials ----

        void EnsurePoolMaterials()
        {
            // The materials are all made together, so one non-null material means all exist.
            if (poolTile != null)
            {
                return;
            }
            Shader s = fabric.shader;
            // Both tile colours share one generated texture.
            Texture2D mark = MakePoolTileTexture();
            poolTile = NewMaterial(s, "BagPoolTile", mark, new Color(0.88f, SmallChairBackTop, 0.94f), 0.78f);
            poolBlue = NewMaterial(s, "BagPoolTileBlue", mark, new Color(0.32f, 0.55f, SmallChairBackTop), 0.78f);
            whitePlastic = NewMaterial(s, "BagPoolWhitePlastic", null, new Color(0.9f, 0.9f, 0.87f), 0.5f);
            yellowPlastic = NewMaterial(s, "BagPoolYellowPlastic", null, new Color(0.95f, TubWide, 0.1f), 0.45f);
            towelWhite = NewMaterial(s, "BagPoolTowel", null, new Color(0.86f, 0.86f, 0.83f), 0.03f);
            // Translucent water for HDRP: a transparent-pass surface.
            water = NewMaterial(s, "BagPoolWater", null, new Color(0.35f, PocketDronePitch, 0.88f, ShrinkSeconds), 0.97f);
            try
            {
                // Failures in the HDRP calls are caught and logged below. The water then keeps
                // whatever surface NewMaterial gave it.
                HDMaterial.SetSurfaceType(water, true); // sets the transparent surface type (and sorts the queue)
                if (water.HasProperty("_DoubleSidedEnable"))
                {
                    water.SetFloat("_DoubleSidedEnable", 1f);
                }
                HDMaterial.ValidateMaterial(water);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Couldn't make the water see-through: " + ex.Message);
            }
            // The message counts a render queue of 2500 or more as see-through.
            Plugin.Log.LogInfo("Linen pools: the water is " + (water.renderQueue >= 2500 ? "see-through" : "solid")
                + " (" + water.shader.name + ").");
            // A lit skylight: HDRP's emissive colour where the shader has it, the standard emission otherwise.
            Color lampColour = new Color(0.93f, 0.97f, 1f);
            skylight = NewMaterial(s, "BagPoolSkylight", null, lampColour, 0.5f);
            // HDRP's emissive colour is set at 30 times the lamp colour; the standard emission,
            // below, at 2 times. A shader with both properties gets both.
            if (skylight.HasProperty("_EmissiveColor"))
            {
                skylight.SetColor("_EmissiveColor", lampColour * 30f);
                try
                {
                    HDMaterial.ValidateMaterial(skylight);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogDebug("Couldn't validate the skylight material: " + ex.Message);
                }
            }
            if (skylight.HasProperty("_EmissionColor"))
            {
                skylight.EnableKeyword("_EMISSION");
                skylight.SetColor("_EmissionColor", lampColour * 2f);
            }
        }
    }
}
