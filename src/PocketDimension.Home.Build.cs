/*
 * Builds the home interior of the pocket dimension and produces spots for scattering pines around
 * it. BuildHome is a coroutine that lays the floor, ceiling, outer and inner wall runs, the
 * slide-out and the lamps, pausing a frame between stages, then hands off to BuildHomeFurniture,
 * which places furniture, toys and pictures at fixed home-local coordinates. Both take one seeded
 * System.Random, so the same seed and the same order of draws give the same layout. PineScatter
 * and SideScatter turn draws from a shared generator into candidate spots for PlantPines, while
 * RoamSpot picks a random point inside a cell's home.
 */
using System;
using System.Collections;
using UnityEngine;

namespace BagOfHolding {
    internal sealed partial class PocketDimension : MonoBehaviour {
        private sealed partial class PatchworkVisit {
            /// <summary>
            /// Picks a point in the central 80% of the home footprint around HomeCenter(cell), at
            /// the center's height. It uses UnityEngine.Random rather than a seeded generator, so
            /// repeated calls differ even for the same cell. Example: both draws at 0.8 give an
            /// offset of 0.8*HomeHalfX*HomeScale in x and 0.8*HomeHalfZ*HomeScale in z.
            /// </summary>
            internal Vector3 RoamSpot() {
                return PocketDimension.HomeCenter(cell) + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f) * HomeHalfX * HomeScale, 0f, UnityEngine.Random.Range(-0.8f, 0.8f) * HomeHalfZ * HomeScale);
            }
        }

        /// <summary>
        /// Bundles a generator, parent object and layer so the spot functions and PlantPines all
        /// consume draws from one sequence.
        /// </summary>
        private sealed class PineScatter {
            public System.Random rng;
            public PocketDimension owner;
            public GameObject root;
            public int layer;

            /// <summary>
            /// Returns a float in [0,1). Every call advances the shared generator, so adding or
            /// reordering calls changes every later value.
            /// </summary>
            internal float Next01() {
                return (float)rng.NextDouble();
            }

            /// <summary>
            /// count is the number of attempts, not pines placed, because rejected spots are
            /// dropped after their draws are spent inside where. Each placed pine takes draws in
            /// argument order: a yaw, a height from 5 to 10.5, then a variant 0, 1 or 2. For
            /// example, a height draw of 0.5 gives 7.75. The base sits at y -0.12.
            /// </summary>
            internal void PlantPines(int count, Func<Vector3> where) {
                for (int i = 0; i < count; i++) {
                    Vector3 spot = where();
                    // Rejects a spot only when both |x| < 5.5 and |z| < 5. A spot at (3, 0, 8) is
                    // still planted because its z lies outside that box.
                    if (!(Mathf.Abs(spot.x) < 5.5f) || !(Mathf.Abs(spot.z) < 5f)) {
                        owner.Pine(PocketDimension.Group(root, "Pine", new Vector3(spot.x, -0.12f, spot.z), Next01() * DoorSpeed, layer), 5f + Next01() * 5.5f, rng.Next(3), layer);
                    }
                }
            }

            /// <summary>
            /// Draws an angle uniform around the origin and a radius from 11 to 11+ScreamAway. An
            /// angle draw of 0.25 gives π/2, which puts the spot on the +z axis. Because the radius
            /// is uniform rather than area-weighted, spots crowd toward the inner edge of the ring.
            /// </summary>
            internal Vector3 RingSpot() {
                float angle = Next01() * Mathf.PI * 2f;
                float radius = 11f + Next01() * ScreamAway;
                return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }

            /// <summary>
            /// Band with x in [-13,13) and z in [7,21). Two draws are taken, x first.
            /// </summary>
            internal Vector3 NorthSpot() {
                return new Vector3((Next01() - 0.5f) * 26f, 0f, 7f + Next01() * 14f);
            }

            /// <summary>
            /// Mirror of NorthSpot, with z in (-21,-7].
            /// </summary>
            internal Vector3 SouthSpot() {
                return new Vector3((Next01() - 0.5f) * 26f, 0f, -7f - Next01() * 14f);
            }
        }

        /// <summary>
        /// side multiplies every x distance, so its sign chooses which side of the origin the spots
        /// fall on. Draws come from pines, which keeps them in the same shared sequence.
        /// </summary>
        private sealed class SideScatter {
            public float side;
            public PineScatter pines;

            /// <summary>
            /// |x| from 6.5 to 18.5 scaled by side, with z centered on zero and spanning
            /// ThrowGravity. For example, side -1 and an x draw of 0.5 give x = -12.5.
            /// </summary>
            internal Vector3 NearSpot() {
                return new Vector3(side * (6.5f + pines.Next01() * 12f), 0f, (pines.Next01() - 0.5f) * ThrowGravity);
            }

            /// <summary>
            /// Farther band: |x| from 17 to 27 scaled by side, with z spanning PocketHalf around
            /// zero.
            /// </summary>
            internal Vector3 FarSpot() {
                return new Vector3(side * (17f + pines.Next01() * 10f), 0f, (pines.Next01() - 0.5f) * PocketHalf);
            }
        }

        /// <summary>
        /// Each yield return null ends the frame's work. The final yield runs BuildHomeFurniture as
        /// a nested coroutine, so BuildHome completes only after the furniture is done.
        /// </summary>
        private IEnumerator BuildHome(GameObject root, System.Random rng, int layer, int cell) {
            // This is the first draw from rng, giving a value in 0..OutsideViews-1. Any new draw
            // placed before it changes this value and every draw after it.
            homeViewNext = rng.Next(OutsideViews);
            float tall = HomeTall;
            float halfX = HomeHalfX;
            float halfZ = HomeHalfZ;
            // The floor and ceiling extend trim past each wall line on all sides, so their width
            // is 2*halfX + 0.3.
            float trim = 0.15f;
            // The floor slab is 0.2 thick and centered at y -0.1, so its top is y 0. The ceiling
            // slab is centered at tall+0.1, so its underside is at tall.
            Block(root, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(2f * halfX + 2f * trim, 0.2f, 2f * halfZ + 2f * trim), fabric, layer, true);
            Block(root, "Ceiling", new Vector3(0f, tall + 0.1f, 0f), new Vector3(2f * halfX + 2f * trim, 0.2f, 2f * halfZ + 2f * trim), homeCeiling, layer, true);
            yield return null;
            // The four outer runs trace the rectangle corners ±halfX, ±halfZ, and each carries its
            // own list of openings.
            HomeWallRun(root, new Vector3(-halfX, 0f, halfZ), new Vector3(halfX, 0f, halfZ), layer, new Gap[] { Window(4f, 1.2f, 0.9f, DoorTall), Window(12f, 1.4f, MouthWidth, DoorTall), Window(18.5f, 1.2f, 0.9f, DoorTall) });
            yield return null;
            HomeWallRun(root, new Vector3(-halfX, 0f, -halfZ), new Vector3(halfX, 0f, -halfZ), layer, new Gap[] { Window(2.2f, 1f, 0.9f, DoorTall), Window(10f, 0.6f, 1.5f, 2.05f), Window(15f, 1.2f, 0.9f, DoorTall), Window(TeaDrinking, 1.2f, 0.9f, DoorTall) });
            yield return null;
            HomeWallRun(root, new Vector3(-halfX, 0f, -halfZ), new Vector3(-halfX, 0f, halfZ), layer, new Gap[] { Window(3.5f, 1.2f, 0.9f, DoorTall), SlideGap(halfZ, SlideOutBottom), Window(14.5f, 1.2f, 0.9f, DoorTall) });
            yield return null;
            HomeWallRun(root, new Vector3(halfX, 0f, -halfZ), new Vector3(halfX, 0f, halfZ), layer, new Gap[] { Window(4f, 1.2f, 0.9f, DoorTall), FrontDoor(9f), Window(16.6f, 1.2f, 0.9f, DoorTall) });
            yield return null;
            // Interior partitions: a full-depth wall at x -4, two walls at z 1 and z -1 running to
            // the east wall that leave a 2-unit strip between them, and short walls at x 4, 0 and
            // 6 splitting the rooms on either side.
            HomeWallRun(root, new Vector3(-4f, 0f, -halfZ), new Vector3(-4f, 0f, halfZ), layer, new Gap[] { Arch(9f, 1.8f), Arch(14f, 2f) });
            yield return null;
            HomeWallRun(root, new Vector3(-4f, 0f, 1f), new Vector3(halfX, 0f, 1f), layer, new Gap[] { Arch(4f, 1.4f), Door(10f, 1f) });
            yield return null;
            HomeWallRun(root, new Vector3(-4f, 0f, -1f), new Vector3(halfX, 0f, -1f), layer, new Gap[] { Door(2f, -1f), Door(6f, -1f), Door(ThrowSpeed, -1f) });
            yield return null;
            // Runs with an empty gap array are built as solid walls.
            HomeWallRun(root, new Vector3(4f, 0f, 1f), new Vector3(4f, 0f, halfZ), layer, Array.Empty<Gap>());
            HomeWallRun(root, new Vector3(0f, 0f, -halfZ), new Vector3(0f, 0f, -1f), layer, Array.Empty<Gap>());
            HomeWallRun(root, new Vector3(6f, 0f, -halfZ), new Vector3(6f, 0f, -1f), layer, Array.Empty<Gap>());
            GameObject slideOut = Group(root, "SlideOut", new Vector3(SlideOutX, 0f, 0f), HomeArrivalYaw, layer);
            SlideBottom(slideOut, layer);
            // Lamp positions are (x, z) pairs in home-local coordinates, followed by a per-lamp
            // value.
            HomeLamp(root, -8f, -5f, 650f, layer);
            HomeLamp(root, -8f, PatchworkSinkTime, 650f, layer);
            HomeLamp(root, 0f, 3.6f, 600f, layer);
            HomeLamp(root, 0f, 7f, 500f, layer);
            HomeLamp(root, 8f, 5f, MuffledCutoff, layer);
            HomeLamp(root, -2f, -5f, 450f, layer);
            HomeLamp(root, 3f, -5f, 500f, layer);
            HomeLamp(root, 9f, -5f, 500f, layer);
            HomeLamp(root, -1.5f, 0f, 380f, layer);
            HomeLamp(root, PatchworkSinkTime, 0f, 380f, layer);
            HomeLamp(root, 10f, 0f, 380f, layer);
            yield return null;
            yield return BuildHomeFurniture(root, rng, layer, cell);
        }

        private IEnumerator BuildHomeFurniture(GameObject root, System.Random rng, int layer, int cell) {
            // Runs once, before any piece is placed and before the first frame pause.
            EnsureHomeFurnitureMaterials();
            EnsureWood();
            yield return null;
            Rug(HomePiece(root, "Rug", -8f, -5.6f, 0f, layer), 3f, 2.4f, homeRugA, layer);
            Sofa(HomePiece(root, "Sofa", -8f, -3.6f, 180f, layer), 1.9f, layer);
            Sofa(HomePiece(root, "Armchair", -10.6f, -5.6f, HomeArrivalYaw, layer), 0.9f, layer);
            CoffeeTable(HomePiece(root, "CoffeeTable", -8f, -5.6f, 0f, layer), layer);
            TvStand(HomePiece(root, "Tv", -7.6f, -8.68f, 0f, layer), layer);
            SideTable(HomePiece(root, "SideTable", -6.55f, -3.5f, 180f, layer), layer, true);
            Plant(HomePiece(root, "Plant", -4.6f, -8.5f, 0f, layer), 1.1f, layer);
            Bookcase(HomePiece(root, "Bookcase", -11.3f, 8.76f, 180f, layer), 1f, 1.9f, rng, layer);
            Bookcase(HomePiece(root, "Bookcase", -10.25f, 8.76f, 180f, layer), 1f, 1.9f, rng, layer);
            Sofa(HomePiece(root, "ReadingChair", -6.4f, 7.2f, 200f, layer), 0.9f, layer);
            SideTable(HomePiece(root, "ReadingTable", -5.3f, 8.3f, 180f, layer), layer, true);
            Rug(HomePiece(root, "Rug", -7.2f, 6.8f, 0f, layer), 2.4f, 2f, homeRugB, layer);
            Plant(HomePiece(root, "Plant", -9.25f, 8.5f, 0f, layer), 1.3f, layer);
            yield return null;
            Picture(root, new Vector3(-11.92f, 1.6f, -2.6f), HomeArrivalYaw, 0.9f, 0.6f, layer, true);
            Picture(root, new Vector3(-4.08f, 1.55f, -5.6f), -90f, 1.1f, 0.7f, layer, true);
            yield return null;
            Counters(HomePiece(root, "Counters", -0.5f, 8.925f, 180f, layer), 6.8f, layer);
            HomeFridge(HomePiece(root, "Fridge", 3.45f, 8.55f, 180f, layer), layer);
            GameObject table = HomePiece(root, "Table", 0f, 4.6f, HomeArrivalYaw, layer);
            DiningTable(table, layer);
            // The tape is parented to the table, so it follows the table's placement; it is
            // skipped entirely when NoLore is set.
            if (!NoLore) {
                BuildDiningTape(table, cell, layer);
            }
            yield return null;
            GameObject bed = HomePiece(root, "Bed", 10.865f, 4.6f, -90f, layer);
            DoubleBed(bed, layer);
            yield return null;
            foreach (float z in new float[] { 3.3f, 5.9f }) {
                SideTable(HomePiece(root, "Nightstand", 11.6f, z, -90f, layer), layer, true);
            }
            Rug(HomePiece(root, "Rug", 9.6f, 4.6f, HomeArrivalYaw, layer), 2.6f, 2.2f, homeRugB, layer);
            Drawers(HomePiece(root, "Drawers", 4.4149995f, 6f, HomeArrivalYaw, layer), layer);
            GameObject wardrobe = HomePiece(root, "Wardrobe", 9.6f, 8.615f, 180f, layer);
            Wardrobe(wardrobe, layer);
            yield return null;
            if (!NoLore) {
                BuildHomeTape(wardrobe, cell, 0.3f, layer);
            }
            // The glowstick and backpack are children of the wardrobe, so their positions are
            // offsets in the wardrobe's local space.
            Glowstick(Group(wardrobe, "Glowstick", new Vector3(-0.2f, 0f, 0.43f), ScreamAway, layer), layer);
            Backpack(Group(wardrobe, "Backpack", new Vector3(PocketDronePitch, 0f, 0.02f), 10f, layer), layer);
            Picture(root, new Vector3(4.09f, 1.6f, 3.2f), HomeArrivalYaw, 0.7f, 0.5f, layer, false);
            yield return null;
            BathroomTiles(root, layer);
            yield return null;
            GameObject bath = HomePiece(root, "Bath", -2f, -8.535f, 0f, layer);
            Bathtub(bath, layer);
            // The tub transform is registered only when homeBuilding exists; otherwise the bath is
            // still built.
            if (homeBuilding != null) {
                homeBuilding.Tub = bath.transform;
            }
            Toilet(HomePiece(root, "Toilet", -3.605f, -5.4f, HomeArrivalYaw, layer), layer);
            Vanity(HomePiece(root, "Basin", -0.33499998f, -4.2f, -90f, layer), layer);
            Rug(Group(root, "BathMat", new Vector3(-2f, 0.008f, -7.65f), 0f, layer), 0.9f, 0.55f, homeTowel, layer);
            yield return null;
            SingleBed(HomePiece(root, "Bed", PatchworkSinkTime, -7.8650002f, 0f, layer), homeDuvet, layer, homeTowel, false);
            SideTable(HomePiece(root, "Nightstand", 3.45f, -8.6f, 0f, layer), layer, true);
            Wardrobe(HomePiece(root, "Wardrobe", 0.385f, -3.6f, HomeArrivalYaw, layer), layer);
            Drawers(HomePiece(root, "Drawers", 5.665f, -4.6f, -90f, layer), layer);
            Rug(HomePiece(root, "Rug", 3.2f, -5.2f, 0f, layer), 2f, 1.6f, homeRugA, layer);
            yield return null;
            SingleBed(HomePiece(root, "Bed", 11.365f, -7.8650002f, 0f, layer), homeToyB, layer, null, true);
            ToyBox(HomePiece(root, "ToyBox", 8f, -8.55f, 0f, layer), layer);
            Rug(HomePiece(root, "Rug", 8.6f, -5.4f, 0f, layer), 2.2f, 2.2f, homeToyC, layer);
            // Builds seven 0.1-unit blocks whose materials cycle A, B, C by i%3. Each block takes
            // three draws in order: x in [8.2,9.4), z in [-5.8,-4.8), then yaw. The last block (i
            // = 6) is raised to y 0.15, one block height above the rest.
            for (int i = 0; i < 7; i++) {
                Material[] toys = new Material[] { homeToyA, homeToyB, homeToyC };
                Block(root, "Block", new Vector3(8.2f + (float)rng.NextDouble() * 1.2f, 0.05f + (i == 6 ? 0.1f : 0f), -5.8f + (float)rng.NextDouble() * 1f), Vector3.one * 0.1f, toys[i % 3], layer, false).transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * HomeArrivalYaw, 0f);
            }
            Round(root, "Ball", new Vector3(9.4f, 0.12f, -4.6f), Vector3.one * FridgeSignWidth, PrimitiveType.Sphere, homeToyA, layer);
            Desk(HomePiece(root, "Desk", 6.375f, -6.3f, HomeArrivalYaw, layer), layer);
            Bookcase(HomePiece(root, "Shelf", 11f, -1.235f, 180f, layer), 0.9f, 1.1f, rng, layer);
            yield return null;
            Picture(root, new Vector3(2.5f, 1.55f, 0.915f), 180f, 0.6f, 0.45f, layer, false);
            Picture(root, new Vector3(9.8f, 1.55f, 0.915f), 180f, 0.8f, 0.55f, layer, true);
            Picture(root, new Vector3(4.2f, 1.55f, -0.915f), 0f, 0.6f, 0.8f, layer, false);
            Picture(root, new Vector3(11.1f, 1.55f, -0.915f), 0f, 0.55f, 0.4f, layer, true);
            Rug(HomePiece(root, "Doormat", 11.4f, 0f, HomeArrivalYaw, layer), 1f, 0.6f, homeRugA, layer);
            Plant(HomePiece(root, "Plant", 3.55f, 1.5f, 0f, layer), 0.8f, layer);
            HomeClock(root, new Vector3(-2f, 1.9f, 0.915f), 180f, layer);
        }
    }
}
