/*
 * Builds the decor for one lining room. Wall faces get seams, stains, tears and fittings placed by
 * a shared seeded System.Random, and a seam grid goes on the ceiling. A tile on the far row is
 * picked for a secret closet, which is then built behind a loose panel with lights, bed, cans,
 * tally marks and an optional knife copy. A list of XZ rectangles (marks) is shared between
 * DetailWall's Free check and SprayArrow, so fittings don't overlap reserved spots.
 * BuildSecretCloset publishes its handles through closetBuilt, and KnifeLooks caches its lookup in
 * knifeLooked and knifeTemplate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // Dresses both faces of one lining wall with seams, stains, tears and fittings.
        private void DetailWall(GameObject root, Vector3 mid, bool alongX, float length, List<Rect> marks, System.Random rng, int layer)
        {
            // Uniform float in [lo, hi) drawn from the caller's rng. Every call advances that
            // generator, so the order and number of calls fix the whole layout for a given seed:
            // NextDouble 0.5 in Range(1.2, 2.2) gives 1.7.
            float Range(float lo, float hi)
            {
                return lo + (float)rng.NextDouble() * (hi - lo);
            }
            float thick = 0.3f;
            float tall = LiningTall;
            // Decor keeps half a wall thickness clear at each end. For a wall of length 4, usable
            // is 3.7 and offsets run from -1.85 to 1.85 about mid.
            float usable = length - thick;
            // Both faces of the wall are dressed, one per sign.
            foreach (float side in new float[] { -1f, 1f })
            {
                Vector3 normal = alongX ? new Vector3(0f, 0f, side) : new Vector3(side, 0f, 0f);
                // localAlong and yaw are assigned further down, before any of the local functions
                // below is first called.
                Vector3 localAlong;
                float yaw;
                Vector3 along = alongX ? Vector3.right : Vector3.forward;
                // The face point is the wall centre moved half the thickness out along this side's
                // normal.
                Vector3 face = mid + normal * (thick / 2f);
                // Turns an offset given along the world wall direction into the group's local x.
                // After a 180 or 270 yaw, local right points against along, so the sign is flipped
                // and stitches land on the same world side of the seam on both faces.
                float Sign(float value)
                {
                    return Vector3.Dot(localAlong, along) > 0f ? value : -value;
                }
                GameObject Spot(string name, float offset, float width)
                {
                    return Group(root, name, face + along * offset, yaw, layer);
                }
                // Reserves a strip width long and 0.24 deep, centred on the spot, in the shared
                // marks list. It returns false without reserving if any existing rectangle
                // overlaps. The two faces of one wall sit 0.3 apart, so their strips (centred
                // ±0.15 from the wall) never collide with each other.
                bool Free(float offset, float width)
                {
                    Vector3 spot = face + along * offset;
                    Rect area = alongX
                        ? new Rect(spot.x - width / 2f, spot.z - 0.12f, width, 0.24f)
                        : new Rect(spot.x - 0.12f, spot.z - width / 2f, 0.24f, width);
                    foreach (Rect taken in marks)
                    {
                        if (area.Overlaps(taken))
                        {
                            return false;
                        }
                    }
                    marks.Add(area);
                    return true;
                }
                // Faces whose centre lies beyond 30.01 on x or z get no decor. On a wall along x
                // at z = 30, the faces sit at 29.85 and 30.15, and only the 29.85 face is dressed.
                if (Mathf.Abs(face.x) > 30.01f || Mathf.Abs(face.z) > 30.01f)
                {
                    continue;
                }
                // The yaw makes the group's local +z point along this face's outward normal. That
                // is why every decor block below uses a small positive local z, to sit just proud
                // of the surface.
                yaw = alongX ? (side > 0f ? 0f : 180f) : (side > 0f ? 90f : 270f);
                localAlong = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;

                // The first seam falls 1.2 to 2.2 in from the usable start, and later ones follow
                // every 1.6 to 2.4 until within 0.4 of the far end. With usable 3.7 and draws 1.7
                // then 2.0, one seam lands at -0.15, and the next (1.85) passes the 1.45 limit.
                float seamAt = -usable / 2f + Range(1.2f, 2.2f);
                while (seamAt < usable / 2f - 0.4f)
                {
                    GameObject seamSpot = Spot("Seam", seamAt, 0.02f);
                    // Centre (tall+0.16)/2 and height tall-0.16 make the line run from 0.16 above
                    // the floor up to the top of the wall.
                    NoShadow(Block(seamSpot, "Line", new Vector3(0f, (tall + 0.16f) / 2f, 0.003f), new Vector3(0.014f, tall - 0.16f, 0.006f), seam, layer, false));
                    // Stitch marks every 0.11, from 0.25 up to just under tall-0.1, each offset
                    // 0.012 to one side of the line.
                    for (float y = 0.25f; y < tall - 0.1f; y += 0.11f)
                    {
                        NoShadow(Block(seamSpot, "Stitch", new Vector3(Sign(0.012f), y, 0.004f), new Vector3(0.022f, 0.006f, 0.004f), seam, layer, false));
                    }
                    seamAt += Range(1.6f, 2.4f);
                }

                // Roughly 0.22 fittings per unit of usable length, with jitter. With usable 3.7
                // the value is 0.41 to 1.41, so 0 or 1. A negative result, or usable of 1.2 or
                // less, skips the loop.
                int count = Mathf.RoundToInt(usable * 0.22f + Range(-0.4f, 0.6f));
                for (int i = 0; i < count && usable > 1.2f; i++)
                {
                    // Positions keep 0.6 clear of both usable ends.
                    float at = Range(-usable / 2f + 0.6f, usable / 2f - 0.6f);
                    // One draw picks the kind: stain below 0.3, tear to 0.42, outlet to 0.62, vent
                    // to 0.8, picture frame above. Stains and tears ignore marks. The other three
                    // are dropped, not retried, when Free fails, and their earlier draws are still
                    // consumed.
                    double roll = rng.NextDouble();
                    if (roll < 0.3)
                    {
                        float size = Range(0.3f, 1.2f);
                        // 60% of stains hug the floor at size*0.4+0.18 (size 1 gives 0.58). The
                        // rest sit anywhere from 0.8 to tall-0.6.
                        float height = rng.NextDouble() < 0.6 ? size * 0.4f + 0.18f : Range(0.8f, tall - 0.6f);
                        GameObject stainSpot = Spot("Stain", at, size);
                        for (int b = 0; b < 3; b++)
                        {
                            // The three blots step 0.0008 further out each, so overlapping quads
                            // never share a depth and don't z-fight.
                            GameObject blot = Block(stainSpot, "Blot", new Vector3(Range(-0.15f, 0.15f) * size, height + Range(-0.2f, 0.2f) * size, 0.002f + b * 0.0008f), new Vector3(size * Range(0.5f, 1f), size * Range(0.4f, 0.9f), 0.002f), stain, layer, false);
                            blot.transform.localRotation = Quaternion.Euler(0f, 0f, Range(0f, 90f));
                            NoShadow(blot);
                        }
                    }
                    else if (roll < 0.42)
                    {
                        float slitLength = Range(0.25f, 0.8f);
                        // A thin slit at a random height, tilted up to 25 degrees either way about
                        // the face normal.
                        GameObject slit = Block(Spot("Tear", at, 0.1f), "Slit", new Vector3(0f, Range(0.5f, tall - 0.6f), 0.003f), new Vector3(0.03f, slitLength, 0.006f), cutEdge, layer, false);
                        slit.transform.localRotation = Quaternion.Euler(0f, 0f, Range(-25f, 25f));
                        NoShadow(slit);
                    }
                    else if (roll < 0.62)
                    {
                        if (Free(at, 0.2f))
                        {
                            GameObject outlet = Spot("Outlet", at, 0.1f);
                            // The plate is 0.12 tall, centred 0.32 up. Its four slots form a 2 by
                            // 2 grid at y 0.295 and 0.345 and x ±0.012.
                            NoShadow(Block(outlet, "Plate", new Vector3(0f, 0.32f, 0.008f), new Vector3(0.08f, 0.12f, 0.016f), redPlastic, layer, false));
                            foreach (float y in new float[] { 0.295f, 0.345f })
                            {
                                foreach (float x in new float[] { -0.012f, 0.012f })
                                {
                                    NoShadow(Block(outlet, "Slot", new Vector3(x, y, 0.0165f), new Vector3(0.004f, 0.014f, 0.002f), radioGrille, layer, false));
                                }
                            }
                        }
                    }
                    else if (roll < 0.8)
                    {
                        if (Free(at, 0.6f))
                        {
                            GameObject vent = Spot("Vent", at, 0.5f);
                            // Vents sit 0.32 below the top of the wall, with frame bars 0.12 above
                            // and below centre.
                            float ventY = tall - 0.32f;
                            NoShadow(Block(vent, "Back", new Vector3(0f, ventY, 0.004f), new Vector3(0.46f, 0.22f, 0.008f), radioGrille, layer, false));
                            NoShadow(Block(vent, "Frame", new Vector3(0f, ventY + 0.12f, 0.018f), new Vector3(0.52f, 0.025f, 0.03f), redPlastic, layer, false));
                            NoShadow(Block(vent, "Frame", new Vector3(0f, ventY - 0.12f, 0.018f), new Vector3(0.52f, 0.025f, 0.03f), redPlastic, layer, false));
                            // Slats at ventY-0.08, -0.04, 0, +0.04 and +0.08. The 0.09 limit
                            // leaves room for float drift, so all five are kept. Each is tilted 35
                            // degrees about local x.
                            for (float slatY = ventY - 0.08f; slatY <= ventY + 0.09f; slatY += 0.04f)
                            {
                                GameObject slat = Block(vent, "Slat", new Vector3(0f, slatY, 0.016f), new Vector3(0.48f, 0.012f, 0.028f), redPlastic, layer, false);
                                slat.transform.localRotation = Quaternion.Euler(35f, 0f, 0f);
                                NoShadow(slat);
                            }
                        }
                    }
                    else
                    {
                        float frameWidth = Range(0.45f, 0.9f);
                        float frameHeight = Range(0.38f, 0.7f);
                        // The reserved strip is 0.2 wider than the frame, which keeps a margin
                        // between neighbouring fittings.
                        if (Free(at, frameWidth + 0.2f))
                        {
                            // A nested group lifts the picture 1.45 to 1.75 and tilts it up to 7
                            // degrees, so the whole frame hangs crooked as one piece.
                            GameObject hung = Group(Spot("Frame", at, frameWidth), "Hung", new Vector3(0f, Range(1.45f, 1.75f), 0f), 0f, layer);
                            hung.transform.localRotation = Quaternion.Euler(0f, 0f, Range(-7f, 7f));
                            NoShadow(Block(hung, "Inside", new Vector3(0f, 0f, 0.006f), new Vector3(frameWidth - 0.06f, frameHeight - 0.06f, 0.004f), stain, layer, false));
                            foreach (float s in new float[] { -1f, 1f })
                            {
                                // Top and bottom bars are 0.04 thick and reach frameHeight/2 from
                                // the centre.
                                NoShadow(Block(hung, "Side", new Vector3(0f, s * (frameHeight / 2f - 0.02f), 0.015f), new Vector3(frameWidth, 0.04f, 0.03f), redPlastic, layer, false));
                            }
                            foreach (float s in new float[] { -1f, 1f })
                            {
                                // Side bars are 0.08 shorter than the frame, so they end exactly
                                // where the top and bottom bars begin.
                                NoShadow(Block(hung, "Side", new Vector3(s * (frameWidth / 2f - 0.02f), 0f, 0.015f), new Vector3(0.04f, frameHeight - 0.08f, 0.03f), redPlastic, layer, false));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays a grid of thin seams just under the ceiling, one line along z and one along x per
        /// interior tile boundary.
        /// </summary>
        private void CeilingSeams(GameObject root, int layer)
        {
            float span = 60f;
            float height = 3.397f;
            for (int i = 1; i < LiningTiles; i++)
            {
                // Boundaries fall every 4 units starting from -30. i = 1 gives -26, and
                // LiningTiles-1 boundaries are drawn, each 60 long.
                float at = i * 4f - 30f;
                NoShadow(Block(root, "CeilingSeam", new Vector3(at, height, 0f), new Vector3(0.018f, 0.006f, span), seam, layer, false));
                // The crossing seam is 0.001 lower, so the two lines never share a depth where
                // they meet.
                NoShadow(Block(root, "CeilingSeam", new Vector3(0f, height - 0.001f, at), new Vector3(span, 0.006f, 0.018f), seam, layer, false));
            }
        }

        // Prefers a tile on the far row that is a dead end of the maze.
        private static int ChooseSecretTile(bool[,] inRoom, bool[,] east, bool[,] north, System.Random rng)
        {
            int tiles = LiningTiles;
            // Only the row with the highest second index is scanned. At least two rows are needed
            // for the north lookup below.
            int last = tiles - 1;
            List<int> deadEnds = new List<int>();
            List<int> others = new List<int>();
            for (int x = 0; x < tiles; x++)
            {
                // Tiles that belong to a room are never candidates.
                if (inRoom[x, last])
                {
                    continue;
                }
                // Counts open passages: west via east[x-1], east via east[x], and to the next row
                // down via north[x, last-1]. Exactly one link marks a dead end.
                int links = (x > 0 && east[x - 1, last] ? 1 : 0)
                    + (x < tiles - 1 && east[x, last] ? 1 : 0)
                    + (north[x, last - 1] ? 1 : 0);
                (links == 1 ? deadEnds : others).Add(x);
            }
            // Dead ends win. Otherwise any non-room tile on the row is used, and if the whole row
            // is rooms, any column is picked.
            List<int> pool = deadEnds.Count > 0 ? deadEnds : others;
            if (pool.Count <= 0)
            {
                return rng.Next(tiles);
            }
            return pool[rng.Next(pool.Count)];
        }

        private void BuildSecretCloset(GameObject root, int cell, Vector3 tile, Action<Vector3, Vector3> wall, Action<Vector3, Vector2> keep, List<Rect> marks, int layer)
        {
            float thick = 0.3f;
            float tall = LiningTall;
            float edge = 30f;
            float reach = 2f;
            float closetZ = edge + thick / 2f;
            // Two wall pieces leave an opening from tile.x-0.7 to tile.x+0.7 on the z = 30 line,
            // and the loose panel is then built in that opening.
            wall(new Vector3(tile.x - reach, 0f, edge), new Vector3(tile.x - 0.55f - thick / 2f, 0f, edge));
            wall(new Vector3(tile.x + 0.55f + thick / 2f, 0f, edge), new Vector3(tile.x + reach, 0f, edge));
            keep(tile + new Vector3(0f, 0f, reach - 0.9f), new Vector2(1.6f, 1.8f));

            // The panel group's origin sits at its top edge. Every child hangs below it at
            // negative y.
            GameObject panel = Group(root, "LoosePanel", new Vector3(tile.x, tall, edge), 0f, layer);
            // The fabric stops 0.06 above the floor. FlapSpill below lights that strip.
            Block(panel, "Fabric", new Vector3(0f, -(tall - 0.06f) / 2f, 0f), new Vector3(1.12f, tall - 0.06f, thick), fabric, layer, false);
            NoShadow(Block(panel, "Skirting", new Vector3(0f, -tall + 0.06f + 0.08f, -thick / 2f - 0.012f), new Vector3(1.12f, 0.16f, 0.024f), redPlastic, layer, false));
            NoShadow(Block(panel, "Rail", new Vector3(0f, -tall + 1.05f, -thick / 2f - 0.011f), new Vector3(1.12f, 0.05f, 0.018f), redPlastic, layer, false));
            NoShadow(Block(panel, "Seam", new Vector3(0f, -tall / 2f, -thick / 2f - 0.003f), new Vector3(0.012f, tall - 0.2f, 0.006f), seam, layer, false));
            // Threads use their own fixed seed, so they look the same every build and draw nothing
            // from the layout rng.
            System.Random threadRng = new System.Random(4);
            for (int i = 0; i < 5; i++)
            {
                GameObject thread = Block(panel, "Thread", new Vector3((float)threadRng.NextDouble() * 0.04f - 0.02f, -tall + 0.22f + (float)threadRng.NextDouble() * 0.5f, -thick / 2f - 0.006f), new Vector3(0.004f, 0.05f + (float)threadRng.NextDouble() * 0.07f, 0.004f), cutEdge, layer, false);
                thread.transform.localRotation = Quaternion.Euler(0f, 0f, (float)threadRng.NextDouble() * 40f - 20f);
                NoShadow(thread);
            }
            panel.AddComponent<LiningDraught>();
            FlapSpill(root, new Vector3(tile.x, 0f, edge - thick / 2f), layer);
            // The arrow sits 1.3 left of the tile centre on the room-side face. Its shaft runs
            // toward +x, which points at the panel.
            SprayArrow(root, new Vector3(tile.x - 0.55f - thick - 0.45f, 1.35f, edge - thick / 2f), marks, layer);

            // The closet group starts just behind the wall, at z = 30.15, and extends 3 units
            // further in +z.
            GameObject closet = Group(root, "Closet", new Vector3(tile.x, 0f, closetZ), 0f, layer);
            float width = 3f;
            float depth = 3f;
            Block(closet, "Floor", new Vector3(0f, -thick / 2f, depth / 2f), new Vector3(width + 2f * thick, thick, depth + thick), cutEdge, layer, true);
            Block(closet, "Ceiling", new Vector3(0f, tall + thick / 2f, depth / 2f), new Vector3(width + 2f * thick, thick, depth + thick), fabric, layer, true);
            // holeX is -0.94, so the crawl hole in the back wall sits near the closet's left side.
            float holeX = -width / 2f + 0.56f;
            Collider hole = CrawlHole(closet, new Vector3(0f, 0f, depth + thick / 2f), 0f, width + 2f * thick, holeX, tall, thick, fabric, layer);
            GameObject holeEdges = Group(closet, "HoleEdges", Vector3.zero, -90f, layer);
            BuildCutEdges(holeEdges, layer, depth, depth + thick, -holeX, 0.8f, 0.75f, 13);
            foreach (float s in new float[] { -1f, 1f })
            {
                Block(closet, "Side", new Vector3(s * (width / 2f + thick / 2f), tall / 2f, depth / 2f), new Vector3(thick, tall, depth + thick), fabric, layer, true);
            }
            foreach (float s in new float[] { -1f, 1f })
            {
                NoShadow(Block(closet, "Skirting", new Vector3(s * (width / 2f - 0.012f), 0.08f, depth / 2f), new Vector3(0.024f, 0.16f, depth), redPlastic, layer, false));
            }
            // The back-wall skirting breaks for 0.8 around the hole. With holeX -0.94, the left
            // piece is 0.16 wide (centred at -1.42) and the right piece is 2.04 wide (centred at
            // 0.48). The left piece is skipped if it would be 0.01 or narrower.
            float gapLeft = holeX - 0.4f;
            float gapRight = holeX + 0.4f;
            if (gapLeft + width / 2f > 0.01f)
            {
                NoShadow(Block(closet, "Skirting", new Vector3((-width / 2f + gapLeft) / 2f, 0.08f, depth - 0.012f), new Vector3(gapLeft + width / 2f, 0.16f, 0.024f), redPlastic, layer, false));
            }
            NoShadow(Block(closet, "Skirting", new Vector3((gapRight + width / 2f) / 2f, 0.08f, depth - 0.012f), new Vector3(width / 2f - gapRight, 0.16f, 0.024f), redPlastic, layer, false));

            // Fixed seed 17 keeps the tally marks identical across builds.
            System.Random tallyRng = new System.Random(17);
            float tallyX = -width / 2f + 0.56f;
            for (int group = 0; group < 2; group++)
            {
                Vector3 start = new Vector3(tallyX - 0.2f + group * 0.3f + (float)tallyRng.NextDouble() * 0.04f, 1.45f + (float)tallyRng.NextDouble() * 0.04f, depth - 0.004f);
                // The first group is four strokes, then a slash. The second is two strokes,
                // shifted 0.3 right.
                int strokes = group == 1 ? 2 : 4;
                for (int s = 0; s < strokes; s++)
                {
                    GameObject tally = Block(closet, "Tally", start + new Vector3(s * 0.045f, 0f, 0f), new Vector3(0.012f, 0.2f, 0.004f), seam, layer, false);
                    tally.transform.localRotation = Quaternion.Euler(0f, 0f, (float)tallyRng.NextDouble() * 8f - 4f);
                    NoShadow(tally);
                }
                if (strokes >= 4)
                {
                    // An x of 0.0675 is 1.5 stroke spacings, the middle of the four strokes. The
                    // 62 degree tilt lays the slash across them.
                    GameObject slash = Block(closet, "Tally", start + new Vector3(0.0675f, 0f, -0.001f), new Vector3(0.012f, 0.27f, 0.004f), seam, layer, false);
                    slash.transform.localRotation = Quaternion.Euler(0f, 0f, 62f);
                    NoShadow(slash);
                }
            }

            GameObject chair = Group(closet, "Chair", new Vector3(0.25f, 0f, depth - 0.85f), 8f, layer);
            LiningChair(chair, redPlastic, layer, true);
            GameObject bed = Group(closet, "Bed", new Vector3(-width / 2f + 0.56f, 0f, depth - 1.06f), 180f, layer);
            Bed(bed, layer);
            GameObject knife = KnifeLooks();
            // Without a knife template, the bed is left bare.
            if (knife != null)
            {
                GameObject copy = Instantiate(knife, bed.transform, false);
                foreach (Transform part in copy.GetComponentsInChildren<Transform>())
                {
                    // Every child of the copy is moved to the closet layer, along with the root.
                    part.gameObject.layer = layer;
                }
                copy.transform.localPosition = new Vector3(0f, 0.47f, 0.02f);
                copy.transform.localRotation = Quaternion.Euler(0f, 35f, 0f);
                // Bounds are measured in bed space, which is also the copy's parent space. The
                // same vector can therefore shift localPosition so the mesh bottom rests at y 0.46
                // and its centre sits at x 0, z 0.02. A bounds.min.y of 0.43, for example, adds
                // 0.03.
                Bounds bounds = BoundsIn(bed.transform, new List<MeshFilter>(copy.GetComponentsInChildren<MeshFilter>()));
                Vector3 rest = new Vector3(0f, 0.46f, 0.02f);
                copy.transform.localPosition += new Vector3(rest.x - bounds.center.x, rest.y - bounds.min.y, rest.z - bounds.center.z);
            }

            ClosetParts parts = new ClosetParts
            {
                Bed = bed.transform,
                BedHome = bed.transform.localPosition,
                Hole = hole,
                Return = closet.transform.TransformPoint(new Vector3(0.7f, 0.1f, 1.3f)),
                ReturnYaw = 315f
            };
            // Only colliders on objects named exactly Headboard are recorded.
            foreach (Collider collider in bed.GetComponentsInChildren<Collider>())
            {
                if (collider.gameObject.name == "Headboard")
                {
                    parts.BedColliders.Add(collider);
                }
            }
            closetBuilt = parts;
            BuildClosetTape(chair, cell, layer);
            // The lamp is parented to the bed, so the position is bed-local.
            ClosetLamp(bed, new Vector3(0.24f, 0.46f, 0.52f), 25f, layer);
            ClosetCans(closet, width, depth, layer);
            ClosetRations(closet, width, layer);
        }

        private void ClosetLamp(GameObject closet, Vector3 at, float yaw, int layer)
        {
            EnsureLampMaterials();
            // The body material is made once and reused by later lamps. Comparing as object checks
            // the plain reference, not Unity's destroyed-object equality.
            if ((object)lampBody == null)
            {
                lampBody = NewMaterial(fabric.shader, "BagClosetLampBody", null, new Color(0.17f, 0.24f, 0.15f), 0.35f);
            }
            GameObject lamp = Group(closet, "HandLamp", at, yaw, layer);
            Round(lamp, "Base", new Vector3(0f, 0.05f, 0f), new Vector3(0.15f, 0.05f, 0.15f), PrimitiveType.Cylinder, lampBody, layer);
            Round(lamp, "Rim", new Vector3(0f, 0.105f, 0f), new Vector3(0.13f, 0.006f, 0.13f), PrimitiveType.Cylinder, metal, layer);
            NoShadow(Round(lamp, "Glass", new Vector3(0f, 0.17f, 0f), new Vector3(0.105f, 0.06f, 0.105f), PrimitiveType.Cylinder, bulbGlass, layer));
            // Four guard bars at 90 degree steps, 0.058 from the lamp axis around the glass.
            foreach (float angle in new float[] { 0f, 90f, 180f, 270f })
            {
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 0.058f);
                NoShadow(Round(lamp, "Guard", new Vector3(offset.x, 0.17f, offset.z), new Vector3(0.008f, 0.062f, 0.008f), PrimitiveType.Cylinder, lampBody, layer));
            }
            Round(lamp, "Cap", new Vector3(0f, 0.245f, 0f), new Vector3(0.13f, 0.018f, 0.13f), PrimitiveType.Cylinder, lampBody, layer);
            Round(lamp, "Knob", new Vector3(0f, 0.268f, 0f), new Vector3(0.03f, 0.008f, 0.03f), PrimitiveType.Cylinder, metal, layer);
            // Two uprights and a crossbar form the carry handle above the cap.
            Rail(lamp, new Vector3(-0.055f, 0.255f, 0f), new Vector3(-0.055f, 0.33f, 0f), metal, layer, 0.006f);
            Rail(lamp, new Vector3(0.055f, 0.255f, 0f), new Vector3(0.055f, 0.33f, 0f), metal, layer, 0.006f);
            Rail(lamp, new Vector3(-0.055f, 0.33f, 0f), new Vector3(0.055f, 0.33f, 0f), metal, layer, 0.006f);
            // The point light sits 0.18 up, inside the glass.
            GameObject glow = new GameObject("ClosetLight") { layer = layer };
            glow.transform.SetParent(lamp.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.18f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.86f, 0.66f);
            light.range = 5.5f;
            light.shadows = LightShadows.Soft;
            // HDRP reads intensity from HDAdditionalLightData, so the lumen value goes there.
            // Range is set on both components.
            HDAdditionalLightData hd = glow.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(240f, LightUnit.Lumen);
            hd.range = 5.5f;
        }

        // A soft wash of light leaking out under the loose panel.
        private static void FlapSpill(GameObject root, Vector3 wallFace, int layer)
        {
            GameObject spill = new GameObject("FlapSpill") { layer = layer };
            spill.transform.SetParent(root.transform, false);
            // The light sits 0.036 above the floor, inside the 0.06 gap under the panel's fabric,
            // and 0.02 behind the room-side face.
            spill.transform.localPosition = wallFace + new Vector3(0f, 0.036000002f, 0.02f);
            // It aims toward -z, into the room, and slightly downward. A 150 degree cone spreads
            // it along the floor.
            spill.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -0.28f, -1f));
            Light light = spill.AddComponent<Light>();
            light.type = LightType.Spot;
            light.spotAngle = 150f;
            light.color = new Color(1f, 0.86f, 0.66f);
            light.range = 2.4f;
            light.shadows = LightShadows.None;
            HDAdditionalLightData hd = spill.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(70f, LightUnit.Lumen);
            hd.range = 2.4f;
        }

        private void ClosetCans(GameObject closet, float w, float d, int layer)
        {
            EnsureFridgeMaterials();
            // Five cans grouped near the closet's +x, back corner. The squash value below 1
            // flattens a can, and lying cans are turned on their side.
            var cans = new (float x, float z, float yaw, bool lying, float squash)[]
            {
                (w / 2f - 0.25f, d - 0.28f, 15f, false, 1f),
                (w / 2f - 0.14f, d - 0.45f, 80f, false, 1f),
                (w / 2f - 0.42f, d - 0.2f, 40f, true, 1f),
                (w / 2f - 0.46f, d - 0.47f, -30f, false, 0.42f),
                (w / 2f - 0.2f, d - 0.7f, 110f, true, 1f)
            };
            foreach (var can in cans)
            {
                GameObject go = MakeCan(closet, layer);
                go.name = "EmptyCan";
                OpenCan(go);
                // Lift is doubled to match the doubled scale. A lying can rises 0.066, an upright
                // can 0.123, and the squashed one (0.42) about 0.052.
                float lift = (can.lying ? 0.033f : 0.0615f * can.squash) * 2f;
                go.transform.localPosition = new Vector3(can.x, lift, can.z);
                // Squashed cans get a small 5 and -4 degree lean. Lying cans roll 90 degrees about
                // z.
                go.transform.localRotation = Quaternion.Euler(can.squash < 1f ? 5f : 0f, can.yaw, can.lying ? 90f : (can.squash < 1f ? -4f : 0f));
                // Squashed cans also widen slightly (1.12 by 1.05) before the overall doubling.
                go.transform.localScale = (can.squash < 1f ? new Vector3(1.12f, can.squash, 1.05f) : Vector3.one) * 2f;
            }
        }

        // A hand-sprayed green arrow pointing at the loose panel.
        private void SprayArrow(GameObject root, Vector3 at, List<Rect> marks, int layer)
        {
            // Reserves a 1.2 by 0.3 footprint centred on the arrow, so later Free checks keep
            // fittings off the paint.
            marks.Add(new Rect(at.x - 0.6f, at.z - 0.15f, 1.2f, 0.3f));
            GameObject arrow = Group(root, "SprayArrow", at, 0f, layer);
            // Fixed seed 23 gives the same hand-sprayed shape every build.
            System.Random rng = new System.Random(23);
            float depth = 0.004f;
            float R(float lo, float hi)
            {
                return lo + (float)rng.NextDouble() * (hi - lo);
            }
            void Dab(Vector2 p, Vector2 size, float angle)
            {
                // Each dab sits 0.00005 further toward -z than the last, so later paint always
                // lies over earlier paint without z-fighting.
                depth += 5e-05f;
                GameObject paint = Block(arrow, "Paint", new Vector3(p.x, p.y, -depth), new Vector3(size.x, size.y, 0.002f), sprayGreen, layer, false);
                paint.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                NoShadow(paint);
            }
            // A drip is a thin run, 0.04 to 0.28 long, hanging below the point, with a wider bead
            // at its end.
            void Drip(Vector2 from)
            {
                float dripLength = R(0.04f, 0.28f);
                float dripWidth = R(0.008f, 0.016f);
                Dab(from + new Vector2(R(-0.004f, 0.004f), -dripLength / 2f), new Vector2(dripWidth, dripLength), R(-2f, 2f));
                Dab(from + new Vector2(0f, -dripLength), new Vector2(dripWidth * 1.6f, dripWidth * 1.8f), 0f);
            }
            void Stroke(Vector2 from, Vector2 to, float width, int passes)
            {
                Vector2 dir = (to - from).normalized;
                Vector2 side = new Vector2(-dir.y, dir.x);
                float length = Vector2.Distance(from, to);
                for (int pass = 0; pass < passes; pass++)
                {
                    Vector2 start = from + side * R(-0.02f, 0.02f) - dir * R(0f, 0.04f);
                    // A pass needs at least three segments and gets about one per 0.07. The shaft
                    // is roughly 0.97 long, so it gets 14.
                    int steps = Mathf.Max(3, Mathf.RoundToInt(length / 0.07f));
                    float wobble = 0f;
                    Vector2 prev = start;
                    for (int step = 1; step <= steps; step++)
                    {
                        // The sideways wobble is a random walk clamped to ±0.025, so the line
                        // drifts smoothly instead of jittering.
                        wobble = Mathf.Clamp(wobble + R(-0.012f, 0.012f), -0.025f, 0.025f);
                        Vector2 next = Vector2.Lerp(from, to, (float)step / (float)steps) + side * wobble + side * R(-0.004f, 0.004f);
                        Vector2 centre = (prev + next) / 2f;
                        float angle = Mathf.Atan2(next.y - prev.y, next.x - prev.x) * Mathf.Rad2Deg;
                        // Each dab spans prev to next, rotated to the segment angle and lengthened
                        // by 0.8 widths, so segments overlap without gaps. A pass's first segment
                        // starts at its jittered start point.
                        Dab(centre, new Vector2(Vector2.Distance(prev, next) + width * 0.8f, width * R(0.75f, 1.25f)), angle);
                        prev = next;
                    }
                }
                // Overspray specks, about 22 per unit length, fall up to 2.4 widths to the side
                // and 5% past either end.
                for (int speck = 0; speck < Mathf.RoundToInt(length * 22f); speck++)
                {
                    Vector2 p = Vector2.Lerp(from, to, R(-0.05f, 1.05f)) + side * R(-1f, 1f) * width * R(0.8f, 2.4f);
                    float size = R(0.004f, 0.012f);
                    Dab(p, new Vector2(size, size), R(0f, 90f));
                }
                // The bound is redrawn from rng at every check. The loop ends at the first check
                // whose fresh bound is not above drip, and each check advances rng.
                for (int drip = 0; drip < 1 + Mathf.RoundToInt(length * 3f * (float)rng.NextDouble()); drip++)
                {
                    Drip(Vector2.Lerp(from, to, R(0.05f, 0.95f)) - new Vector2(0f, width * 0.35f));
                }
            }
            // The shaft runs from x -0.5 to 0.47. The two barbs fan back from the tip, up-left and
            // down-left, and a final drip hangs under the lower barb's end.
            Vector2 tail = new Vector2(-0.5f, R(-0.04f, 0.02f));
            Vector2 tip = new Vector2(0.47f, R(0.02f, 0.06f));
            Stroke(tail, tip, 0.06f, 2);
            Stroke(tip + new Vector2(-0.03f, 0.01f), tip + new Vector2(-0.3f, 0.26f), 0.055f, 2);
            Stroke(tip + new Vector2(-0.02f, -0.01f), tip + new Vector2(-0.27f, -0.24f), 0.055f, 2);
            Drip(tip + new Vector2(-0.27f, -0.26f));
        }

        // Looks up the game's kitchen knife once and keeps a visual copy of it.
        private GameObject KnifeLooks()
        {
            if (knifeLooked)
            {
                return knifeTemplate;
            }
            // The flag is set before the lookup, so a failed search is not repeated. Later calls
            // return whatever knifeTemplate holds.
            knifeLooked = true;
            EnsurePropTemplates();
            List<Item> items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items == null || propShelf == null)
            {
                return null;
            }
            foreach (Item item in items)
            {
                // The first item whose itemName is exactly Kitchen knife and that has a spawn
                // prefab is used.
                if (item != null && item.spawnPrefab != null && item.itemName == "Kitchen knife")
                {
                    knifeTemplate = LooksOf(item.spawnPrefab, propShelf.transform);
                    break;
                }
            }
            return knifeTemplate;
        }
    }
}
