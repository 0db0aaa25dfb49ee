/*
 * Builds the bedroom furniture of the pocket-dimension home out of primitive parts, using the
 * shared helpers Block, Round, Group, Rail, PanelFront, BarPull and NoShadow under a given parent
 * object and layer. Each piece is laid out in its parent's local space, in metres, with y up and
 * the front facing +z. Most decoration is shadowless, and the final flag to Block is true only for
 * parts that must block movement. The wardrobe gathers its solid colliders, and the clock its
 * looping AudioSource, and each hands them to homeBuilding when one exists. The tick sound is made
 * once and then shared through the cached tickClip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DunGen;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // ---------------------------------------------------------------------------- the home

        private void Wardrobe(GameObject g, int layer)
        {
            // Standing on four round feet, with a rail for hanging clothes inside.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    NoShadow(Round(g, "Foot", new Vector3(sx * 0.49f, 0.045f, sz * 0.24f), new Vector3(0.09f, 0.06f, 0.09f), PrimitiveType.Sphere, this.homeOakDark, layer));
            // Collects every collider that makes the case solid, including the door stop added
            // near the end, so that homeBuilding gets them together in one HomeWardrobe.
            var solid = new List<Collider>();
            // Part builds a solid block and records its collider. Only Part calls and the door
            // stop go into solid. The solid cornice is built with Block directly, so it is not in
            // this list.
            void Part(string name, Vector3 at, Vector3 size, Material material)
                => solid.Add(Block(g, name, at, size, material, layer, true).GetComponent<Collider>());
            // The back is pushed inside the 0.6 depth: 0.3 minus half its 0.025 thickness gives
            // -0.2875. The sides at ±0.5375 (0.55 - 0.0125) and the roof at 1.9875 follow the same
            // rule. The panels span y 0.08 to 2.0.
            Part("Back", new Vector3(0f, 1.04f, -0.2875f), new Vector3(1.1f, 1.92f, 0.025f), this.homeOakDark);
            // The two mirrored sides put their outer faces exactly on the 1.1 width.
            foreach (float sx in new[] { -1f, 1f })
                Part("Side", new Vector3(sx * 0.5375f, 1.04f, 0f), new Vector3(0.025f, 1.92f, 0.6f), this.homeOak);
            Part("Roof", new Vector3(0f, 1.9875f, 0f), new Vector3(1.1f, 0.025f, 0.6f), this.homeOak);
            // Spans y 0.08 to 0.30, so its top sits just under the door bottom at dBottom 0.31.
            Part("DrawerBox", new Vector3(0f, 0.19f, 0f), new Vector3(1.1f, 0.22f, 0.6f), this.homeOak); // the drawer bank at the bottom
            // The rail runs almost wall to wall at 1.72, and the hangers below hang 0.05 under it
            // at 1.67.
            Rail(g, new Vector3(-0.525f, 1.72f, -0.03f), new Vector3(0.525f, 1.72f, -0.03f), this.homeBrass, layer, 0.01f);
            // Clothes hanging on it, in the home's warm colours.
            var clothes = new[] { this.homeRugA, this.homeTowel, this.homeDuvet, this.homeLeaf, this.homeToyB };
            // ci alternates the drop length and cycles the five colours, so the sixth garment
            // reuses the first colour.
            int ci = 0;
            // Two groups of three hangers near the sides, with the middle of the rail left bare.
            foreach (float hx in new[] { -0.44f, -0.37f, -0.3f, 0.31f, 0.38f, 0.45f })
            {
                // Even items drop 0.95 and odd ones 0.7. Each garment is centred at 1.64 - drop/2,
                // so every top lines up at 1.64. With drop 0.95 the centre is 1.165 and the
                // garment spans 0.69 to 1.64.
                var drop = (ci % 2 == 0) ? 0.95f : 0.7f;
                NoShadow(Block(g, "Hanger", new Vector3(hx, 1.67f, -0.03f), new Vector3(0.012f, 0.06f, 0.36f), this.homeOakDark, layer, false));
                NoShadow(Block(g, "Clothes", new Vector3(hx, 1.64f - drop / 2f, -0.03f), new Vector3(0.035f, drop, 0.42f), clothes[ci % clothes.Length], layer, false));
                ci++;
            }
            // The cornice crowns the whole piece:
            Block(g, "Cornice", new Vector3(0f, 2.015f, 0.01f), new Vector3(1.16f, 0.03f, 0.64f), this.homeOak, layer, true); // the crown on top of the case
            NoShadow(Block(g, "Cornice", new Vector3(0f, 2.045f, 0.015f), new Vector3(1.2f, 0.03f, 0.66f), this.homeOakDark, layer, false)); // its shadow line
            NoShadow(Block(g, "Frieze", new Vector3(0f, 1.96f, 0.303f), new Vector3(1.1f, 0.06f, 0.006f), this.homeOakDark, layer, false)); // the belt under the cornice
            NoShadow(Block(g, "Plinth", new Vector3(0f, 0.11f, 0.303f), new Vector3(1.1f, 0.06f, 0.006f), this.homeOakDark, layer, false)); // and its base under it
            NoShadow(Block(g, "Gaps", new Vector3(0f, 0.225f, 0.3005f), new Vector3(1.05f, 0.16f, 0.002f), this.homeBlack, layer, false)); // the furniture's own shadow lines
            // The bottom bank is one drawer front with two bar pulls; above it, two
            // hinged doors, each with its own pull and a pair of brass hinges.
            var pullAt = new Vector3(0f, 0.225f, 0.3f);
            // The single drawer front, 1.04 wide and 0.15 tall, is centred on pullAt. Its two
            // pulls use the same height and sit 0.018 in front of it.
            PanelFront(g, pullAt, 1.04f, 0.15f, 1, null, layer);
            // pz is used here as an x offset: the pulls go at x ±0.3.
            foreach (float pz in new[] { -0.3f, 0.3f })
                BarPull(g, new Vector3(pz, pullAt.y, pullAt.z + 0.018f), 0.12f, false, layer);
            // The doors run from 0.31 up to 1.93, between the drawer box top (0.30) and the frieze
            // at 1.96.
            var dBottom = 0.31f;
            // Two doors, each 0.515 wide, with a 0.01 gap at the centre. The right flag decides
            // which edge gets the pull and which gets the hinges.
            foreach (var d in new (float start, float end, bool right)[]
            {
                (-0.52f, -0.005f, false),
                (0.005f, 0.52f, true),
            })
            {
                // For the left door the centre is ((-0.52 + -0.005)/2, (0.31 + 1.93)/2), which is
                // (-0.2625, 1.12). The height passed on is 1.93 - 0.31 = 1.62.
                var c = new Vector3((d.start + d.end) / 2f, (dBottom + 1.93f) / 2f, 0.3f);
                PanelFront(g, c, d.end - d.start, 1.93f - dBottom, 2, null, layer);
                // The pull goes 0.05 in from the inner edge and the hinge 0.004 outside the outer
                // edge. For the left door that gives a pull at -0.055 and a hinge at -0.524; the
                // right door mirrors these at 0.055 and 0.524.
                var pull = d.right ? d.start + 0.05f : d.end - 0.05f;
                var hinge = d.right ? d.end + 0.004f : d.start - 0.004f;
                BarPull(g, new Vector3(pull, 1.2f, 0.318f), 0.22f, true, layer);
                // Two hinges per door, at 0.49 (0.18 above the door bottom) and at 1.75.
                foreach (var hy in new[] { dBottom + 0.18f, 1.75f })
                {
                    NoShadow(Block(g, "Hinge", new Vector3(hinge, hy, 0.312f), new Vector3(0.01f, 0.07f, 0.024f), this.homeBrass, layer, false));
                    // The pin sits 0.04 above the hinge centre, just over the hinge's 0.035
                    // half-height.
                    NoShadow(Round(g, "HingePin", new Vector3(hinge, hy + 0.04f, 0.312f), new Vector3(0.012f, 0.008f, 0.012f), PrimitiveType.Cylinder, this.homeBrass, layer));
                }
            }
            // One box collider covers both door fronts, 1.1 by 1.62 by 0.018, centred at z 0.309
            // on the front. It goes into solid so the doors block like the case itself.
            var doors = new GameObject("Doors") { layer = layer };
            doors.transform.SetParent(g.transform, false);
            doors.transform.localPosition = new Vector3(0f, (dBottom + 1.93f) / 2f, 0.309f);
            var stops = doors.AddComponent<BoxCollider>();
            stops.size = new Vector3(1.1f, 1.93f - dBottom, 0.018f);
            solid.Add(stops);
            // The keyhole sits near the inner edge of the left door, beside its pull at -0.055.
            Keyhole(g, new Vector3(-0.05f, 1.02f, 0.318f), layer);
            // If homeBuilding is null, the wardrobe is still built but is not registered anywhere.
            homeBuilding?.Wardrobes.Add(new HomeWardrobe(g.transform, solid));
        }

        // ------------------------------------------------- the other pieces of furniture

        private void ToyBox(GameObject g, int layer)
        {
            // Width, depth, height and wall thickness of the box; every part below is derived from
            // these.
            var w = 0.8f; var d = 0.45f; var h = 0.45f; var t = 0.03f; var stain = this.homeToyB;
            // Centred at y = t with height 2t, so the floor of the box spans 0 to 0.06.
            Block(g, "Bottom", new Vector3(0f, t, 0f), new Vector3(w, 2f * t, d), stain, layer, true);
            foreach (var sx in new[] { -1f, 1f })
            {
                // The end walls sit at x ±(0.4 - 0.015) = ±0.385 and are 0.44 tall, topping out at
                // 0.44. The front and back walls are 2t shorter so they fit between the ends.
                Block(g, "Side", new Vector3(sx * (w / 2f - t / 2f), h / 2f - 0.005f, 0f), new Vector3(t, h - 0.01f, d), stain, layer, true);
                Block(g, "Side", new Vector3(0f, h / 2f - 0.005f, sx * (d / 2f - t / 2f)), new Vector3(w - 2f * t, h - 0.01f, t), stain, layer, true);
                // Each wall gets its own rim and its own little feet:
                NoShadow(Block(g, "Trim", new Vector3(sx * (w / 2f - t / 2f), h, 0f), new Vector3(t + 0.012f, 0.02f, d + 0.012f), this.homeToyC, layer, false));
                // Each rim sits at the wall tops at y = h and is 0.012 wider than its wall, so it
                // overhangs on both faces.
                NoShadow(Block(g, "Trim", new Vector3(0f, h, sx * (d / 2f - t / 2f)), new Vector3(w + 0.012f, 0.02f, t + 0.012f), this.homeToyC, layer, false));
                // The nested sz loop puts one foot at each of the four corners, 0.05 in from the
                // edges, 0.01 tall and resting on the floor.
                foreach (var sz in new[] { -1f, 1f })
                    NoShadow(Block(g, "Foot", new Vector3(sx * (w / 2f - 0.05f), 0.005f, sz * (d / 2f - 0.05f)), new Vector3(0.05f, 0.01f, 0.05f), this.homeToyC, layer, false));
            }
            // A star on the front, made of five turned strokes:
            for (int i = 0; i < 5; i++)
            {
                // Five identical strokes at the front centre, each turned 72° further about z,
                // which makes a five-armed star.
                var front = Block(g, "Star", new Vector3(0f, h / 2f - 0.005f, d / 2f + 0.002f), new Vector3(0.025f, 0.13f, 0.003f), this.homeToyC, layer, false);
                front.transform.localRotation = Quaternion.Euler(0f, 0f, i * 72f);
                NoShadow(front);
            }
            // The lid stands open on its hinge, and the heap sits inside the box.
            var hinge = Group(g, "LidHinge", new Vector3(0f, h + 0.01f, -d / 2f), 0f, layer);
            // The pivot is on the back top edge. Turning it -100° about x swings the lid up past
            // upright so that it leans back.
            hinge.transform.localRotation = Quaternion.Euler(-100f, 0f, 0f);
            // The lid is offset half its depth from the pivot, so it turns about its back edge.
            Block(hinge, "Lid", new Vector3(0f, 0.015f, d / 2f + 0.006f), new Vector3(w + 0.02f, t, d + 0.012f), this.homeToyC, layer, false);
            NoShadow(Block(hinge, "LidPanel", new Vector3(0f, -0.002f, d / 2f + 0.006f), new Vector3(w - 0.1f, 0.004f, d - 0.1f), this.homeToyB, layer, false));
            // The heap's top surface near y 0.3 is the floor the toys stand on: the teddy at 0.31,
            // and the ball at 0.38, which is 0.3 plus its 0.08 radius.
            NoShadow(Block(g, "Heap", new Vector3(0f, 0.3f, 0f), new Vector3(w - 0.064f, 0.02f, d - 0.064f), this.homeToyA, layer, false));
            // The group turns the whole teddy -15° in yaw, and its parts are placed relative to
            // the group.
            var teddy = Group(g, "Teddy", new Vector3(0.18f, 0.31f, 0.02f), -15f, layer);
            Round(teddy, "Body", new Vector3(0f, 0.09f, 0f), new Vector3(0.17f, 0.2f, 0.15f), PrimitiveType.Sphere, this.homeOak, layer);
            Round(teddy, "Head", new Vector3(0f, 0.24f, 0.01f), Vector3.one * 0.13f, PrimitiveType.Sphere, this.homeOak, layer);
            foreach (var sx in new[] { -1f, 1f })
            {
                Round(teddy, "Ear", new Vector3(sx * 0.05f, 0.3f, 0f), Vector3.one * 0.05f, PrimitiveType.Sphere, this.homeOak, layer);
                Round(teddy, "Arm", new Vector3(sx * 0.085f, 0.1f, 0.03f), new Vector3(0.05f, 0.1f, 0.05f), PrimitiveType.Sphere, this.homeOak, layer);
                NoShadow(Round(teddy, "Eye", new Vector3(sx * 0.025f, 0.255f, 0.063f), Vector3.one * 0.014f, PrimitiveType.Sphere, this.homeBlack, layer));
            }
            Round(teddy, "Snout", new Vector3(0f, 0.225f, 0.06f), new Vector3(0.05f, 0.04f, 0.04f), PrimitiveType.Sphere, this.homeSheet, layer);
            NoShadow(Round(teddy, "Nose", new Vector3(0f, 0.235f, 0.08f), Vector3.one * 0.015f, PrimitiveType.Sphere, this.homeBlack, layer));
            // A ball and some bricks, none of them solid.
            Round(g, "Ball", new Vector3(-0.2f, 0.38f, 0.04f), Vector3.one * 0.16f, PrimitiveType.Sphere, this.homeToyA, layer);
            // Each brick gets a yaw only. The first two rest on the heap (0.3 + 0.045 = 0.345).
            // The third has its bottom at 0.51 - 0.045 = 0.465, just above the 0.46 top of the
            // front rim at z 0.21.
            foreach (var (x, y, z, ryaw, mat) in new (float x, float y, float z, float ryaw, Material m)[]
            {
                (-0.04f, 0.345f, -0.08f, 20f, this.homeToyC),
                (0.02f, 0.345f, 0.08f, -35f, this.homeToyB),
                (-0.3f, 0.51f, 0.21f, 10f, this.homeToyC),
            })
                Block(g, "Block", new Vector3(x, y, z), Vector3.one * 0.09f, mat, layer, false).transform.localRotation = Quaternion.Euler(0f, ryaw, 0f);
        }

        /// <summary>
        /// Builds a desk with a three-drawer pedestal on the left and two legs on the right, a back
        /// shelf, and the things on top. It ends with a chair placed in front of it.
        /// </summary>
        private void Desk(GameObject g, int layer)
        {
            var w = 1.0f; var d = 0.5f; var h = 0.68f; var oak = this.homeOak;
            // surface is the top face of the 0.04-thick top, at 0.70. Everything lying on the desk
            // uses this height.
            var surface = h + 0.02f;
            Block(g, "Top", new Vector3(0f, h, 0f), new Vector3(w, 0.04f, d), oak, layer, true);
            // A cylinder rotated 90° about z so that it lies along the front edge of the top.
            var edge = Round(g, "TopEdge", new Vector3(0f, h, d / 2f), new Vector3(0.04f, d, 0.04f), PrimitiveType.Cylinder, oak, layer);
            edge.transform.localRotation = Quaternion.Euler(0f, 0f, 90f); NoShadow(edge);
            // The pedestal stands on its own kick strip:
            Block(g, "Pedestal", new Vector3(-0.3f, h / 2f - 0.01f, -0.005f), new Vector3(0.36f, h - 0.02f, d - 0.03f), oak, layer, true);
            // The dark strip at the foot of the pedestal front, 0.05 tall.
            NoShadow(Block(g, "PedestalKick", new Vector3(-0.3f, 0.025f, 0.243f), new Vector3(0.36f, 0.05f, 0.006f), this.homeOakDark, layer, false));
            NoShadow(Block(g, "Gaps", new Vector3(-0.3f, 0.36f, 0.2405f), new Vector3(0.33f, 0.6f, 0.002f), this.homeBlack, layer, false));
            // Each drawer gets a panel front, a short brass stem and a coloured knob:
            var knobCols = new[] { this.homeToyA, this.homeToyB, this.homeToyC };
            // Each of the three drawers takes its knob colour from knobCols by the same index i.
            for (int i = 0; i < 3; i++)
            {
                // drawerBottom and drawerTop are heights. Drawer i spans y 0.065 + 0.2i to
                // 0.255 + 0.2i with 0.01 gaps, and the last ends at 0.655, under the top.
                var drawerBottom = 0.065f + i * 0.2f;
                var drawerTop = drawerBottom + 0.19f;
                var c = new Vector3(-0.3f, (drawerBottom + drawerTop) / 2f, 0.24f);
                PanelFront(g, c, 0.32f, drawerTop - drawerBottom, 1, null, layer);
                // Each pull is a short brass stem from 0.018 to 0.034 in front of the drawer face,
                // with its knob at 0.042.
                var z = c.z + 0.018f;
                Rail(g, new Vector3(c.x, c.y, z), new Vector3(c.x, c.y, c.z + 0.034f), this.homeBrass, layer, 0.006f);
                NoShadow(Round(g, "Knob", new Vector3(c.x, c.y, c.z + 0.042f), new Vector3(0.034f, 0.034f, 0.026f), PrimitiveType.Sphere, knobCols[i], layer));
            }
            // legD is the x position of the two right-hand legs, just inside the 0.5 half-width.
            var legD = 0.47f;
            foreach (var sz in new[] { -1f, 1f })
                Block(g, "Leg", new Vector3(legD, h / 2f - 0.01f, sz * (d / 2f - 0.035f)), new Vector3(0.045f, h - 0.02f, 0.045f), oak, layer, true);
            // Both the front rail and the back panel span x from -0.12, the pedestal's right side
            // (-0.3 + 0.18), to the legs at 0.47. So their centre is 0.175 and their width 0.59.
            NoShadow(Block(g, "FrontRail", new Vector3((-0.12f + legD) / 2f, 0.635f, 0.22f), new Vector3(legD + 0.12f, 0.05f, 0.02f), oak, layer, false));
            Block(g, "BackPanel", new Vector3((-0.12f + legD) / 2f, 0.42f, -(d / 2f - 0.03f)), new Vector3(legD + 0.12f, 0.42f, 0.02f), oak, layer, true);
            // Footrest bar between the legs.
            NoShadow(Block(g, "Footrest", new Vector3(legD, 0.09f, 0f), new Vector3(0.03f, 0.03f, 0.42f), this.homeOakDark, layer, false));
            // A little open shelf across the back: three posts, a top and a back:
            var shelfZ = -0.19f;
            // Posts at both ends and at 0.1 split the shelf into a wide left bay and a narrower
            // right one.
            foreach (var sx in new[] { -0.49f, 0.1f, 0.49f })
                NoShadow(Block(g, "ShelfSide", new Vector3(sx, 0.82f, shelfZ), new Vector3(0.02f, 0.24f, 0.12f), oak, layer, false));
            NoShadow(Block(g, "ShelfTop", new Vector3(0f, 0.95f, shelfZ + 0.005f), new Vector3(w, 0.02f, 0.13f), oak, layer, false));
            NoShadow(Block(g, "ShelfBack", new Vector3(0f, 0.82f, -(0.245f)), new Vector3(w, 0.24f, 0.01f), this.homeOakDark, layer, false));
            // The fixed seed makes the book row come out the same on every build.
            var srng = new System.Random(11);
            var trim = new[] { this.homeToyA, this.homeToyB, this.homeToyC, this.homeLeaf, this.homeRugA };
            // A row of books along it, and one leaning at the end of the row:
            var bx = -0.47f;
            var bi = 0;
            // Books are laid left to right from -0.47 while the next start is left of -0.12, so
            // the last one may run past -0.12 by up to its own width. Widths range from 0.025 to
            // 0.045 and heights from 0.14 to 0.21, with 0.003 gaps.
            while (bx < -0.12f)
            {
                var bw = 0.025f + (float)srng.NextDouble() * 0.02f;
                var bh = 0.14f + (float)srng.NextDouble() * 0.07f;
                // Books stand on the desk surface. The tallest reaches 0.70 + 0.21 = 0.91, which
                // is under the shelf top's underside at 0.94. Colours cycle through the five in
                // trim.
                NoShadow(Block(g, "Book", new Vector3(bx + bw / 2f, surface + bh / 2f, shelfZ + 0.005f), new Vector3(bw, bh, 0.09f), trim[bi % trim.Length], layer, false));
                bx += bw + 0.003f;
                bi++;
            }
            // The last book leans 24°. Its centre is offset from the row's end bx by terms built
            // from its half-width 0.015 and half-height 0.08 at that angle.
            float la = 24f * Mathf.Deg2Rad;
            var lean = Block(g, "Book", new Vector3(bx + 0.004f + 0.015f * Mathf.Cos(la) + 0.08f * Mathf.Sin(la), surface + 0.015f * Mathf.Sin(la) + 0.08f * Mathf.Cos(la), shelfZ + 0.005f), new Vector3(0.03f, 0.16f, 0.09f), this.homeToyB, layer, false);
            lean.transform.localRotation = Quaternion.Euler(0f, 0f, 24f); NoShadow(lean);
            // A small toy car: a painted body, a cab, its windows and four dark wheels:
            var car = Group(g, "ToyCar", new Vector3(0.3f, surface, shelfZ + 0.01f), 15f, layer);
            // The car's parts are placed in the local space of its yawed group, so their y values
            // are heights above the desk surface.
            NoShadow(Block(car, "Body", new Vector3(0f, 0.022f, 0f), new Vector3(0.10f, 0.025f, 0.05f), this.homeToyA, layer, false));
            NoShadow(Block(car, "Cab", new Vector3(-0.01f, 0.045f, 0f), new Vector3(0.05f, 0.022f, 0.044f), this.homeToyA, layer, false));
            NoShadow(Block(car, "Windows", new Vector3(-0.01f, 0.046f, 0f), new Vector3(0.052f, 0.012f, 0.046f), this.homeKettleWater, layer, false));
            // One wheel at each corner, 0.06 apart along x and 0.054 apart along z.
            foreach (var sx in new[] { -0.03f, 0.03f })
                foreach (var sz in new[] { -0.027f, 0.027f })
                {
                    // Each wheel is a flat cylinder turned 90° about x, so its round face points
                    // along z, to the car's side.
                    var tire = Round(car, "Wheel", new Vector3(sx, 0.012f, sz), new Vector3(0.024f, 0.004f, 0.024f), PrimitiveType.Cylinder, this.homeBlack, layer);
                    tire.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); NoShadow(tire);
                }
            // A drawing on the desk: paper, a sun with its rays, a house with its roof and
            // door, and a strip of grass. Four crayons lie beside it:
            var paper = Group(g, "Drawing", new Vector3(-0.12f, surface + 0.001f, 0.06f), -8f, layer);
            // The paper group is yawed -8°, and everything drawn on it is laid out in its local
            // frame, a fraction of a millimetre above the sheet.
            NoShadow(Block(paper, "Paper", Vector3.zero, new Vector3(0.3f, 0.002f, 0.21f), this.homeSheet, layer, false));
            NoShadow(Round(paper, "Sun", new Vector3(0.09f, 0.0015f, -0.06f), new Vector3(0.05f, 0.0006f, 0.05f), PrimitiveType.Cylinder, this.homeToyC, layer));
            // Eight rays every 45° at radius 0.038 around the sun at (0.09, -0.06). Yawing each
            // one by -ang turns its long x side outward. For i = 1 the ray sits at about (0.117,
            // -0.033).
            for (int i = 0; i < 8; i++)
            {
                var ang = i * 45f; var r = 0.038f;
                var ray = Block(paper, "SunRay", new Vector3(0.09f + Mathf.Cos(ang * Mathf.Deg2Rad) * r, 0f, -0.06f + Mathf.Sin(ang * Mathf.Deg2Rad) * r), new Vector3(0.016f, 0.0006f, 0.003f), this.homeToyC, layer, false);
                ray.transform.localRotation = Quaternion.Euler(0f, -ang, 0f); NoShadow(ray);
            }
            var house = Block(paper, "House", new Vector3(-0.05f, 0f, 0.025f), new Vector3(0.08f, 0.0006f, 0.06f), this.homeToyA, layer, false);
            NoShadow(house);
            // A square turned 45° makes a diamond, centred 0.037 behind the house and drawn
            // slightly above it.
            var roof = Block(paper, "Roof", new Vector3(-0.05f, 0.0002f, -0.012f), new Vector3(0.06f, 0.0006f, 0.06f), this.homeToyB, layer, false);
            roof.transform.localRotation = Quaternion.Euler(0f, 45f, 0f); NoShadow(roof);
            NoShadow(Block(paper, "Door", new Vector3(-0.05f, 0.0004f, 0.04f), new Vector3(0.016f, 0.0006f, 0.03f), this.homeOakDark, layer, false));
            NoShadow(Block(paper, "Grass", new Vector3(0f, 0f, 0.078f), new Vector3(0.27f, 0.0006f, 0.014f), this.homeLeaf, layer, false));
            // Four crayons, each built by Crayon inside its own group, which is placed on the
            // surface and turned by its own yaw.
            foreach (var (dx, dz, yaw, mat) in new (float dx, float dz, float yaw, Material m)[]
            {
                (0.12f, 0.1f, 12f, this.homeToyA), (0.17f, 0.03f, -30f, this.homeToyB),
                (0.24f, 0.11f, 75f, this.homeLeaf), (0.06f, -0.05f, 160f, this.homeToyC),
            })
                Crayon(Group(g, "Crayon", new Vector3(dx, surface, dz), yaw, layer), mat, layer);
            // The box they came out of, its lid standing open and the crayon ends showing:
            var cbox = Group(g, "CrayonBox", new Vector3(0.27f, surface, -0.06f), -10f, layer);
            // The box is 0.07 tall, so the crayon ends drawn below at 0.072 and 0.082 stick out
            // above its open top.
            NoShadow(Block(cbox, "Box", new Vector3(0f, 0.035f, 0f), new Vector3(0.11f, 0.07f, 0.045f), this.homeToyC, layer, false));
            NoShadow(Block(cbox, "Stripe", new Vector3(0f, 0.035f, 0.0235f), new Vector3(0.11f, 0.02f, 0.002f), this.homeLeaf, layer, false));
            NoShadow(Block(cbox, "Lid", new Vector3(0f, 0.085f, -0.03f), new Vector3(0.11f, 0.04f, 0.003f), this.homeToyC, layer, false));
            // Five crayon ends in a row, 0.02 apart. Each is a short cylinder with a sphere point
            // above it.
            foreach (var (ix, mat) in new (float ix, Material m)[]
            {
                (-0.04f, this.homeToyB), (-0.02f, this.homePetalPink), (0f, this.homeToyA), (0.02f, this.homeLeaf), (0.04f, this.homeOakDark),
            })
            {
                NoShadow(Round(cbox, "Inside", new Vector3(ix, 0.072f, 0f), new Vector3(0.012f, 0.008f, 0.012f), PrimitiveType.Cylinder, mat, layer));
                NoShadow(Round(cbox, "Point", new Vector3(ix, 0.082f, 0f), new Vector3(0.009f, 0.01f, 0.009f), PrimitiveType.Sphere, mat, layer));
            }
            // A pencil pot with the pencils standing in it:
            var pot = new Vector3(0.42f, surface, -0.08f);
            // The pot body and its rim are both placed relative to pot, which sits on the desk
            // surface.
            NoShadow(Round(g, "PencilPot", pot + new Vector3(0f, 0.045f, 0f), new Vector3(0.065f, 0.045f, 0.065f), PrimitiveType.Cylinder, this.homeToyB, layer));
            NoShadow(Round(g, "PencilPotRim", pot + new Vector3(0f, 0.089f, 0f), new Vector3(0.068f, 0.003f, 0.068f), PrimitiveType.Cylinder, this.homeSheet, layer));
            foreach (var (ppx, ppz, ppitch) in new (float x, float z, float pitch)[] { (-0.012f, 0.008f, -10f), (0.012f, -0.006f, 8f), (0f, 0.014f, 4f) })
            {
                // Each pencil starts 0.1 above the surface at its own offset and is tilted by its
                // pitch about x and the opposite amount about z.
                var bottom = pot + new Vector3(ppx, 0.1f, ppz);
                var stick = Round(g, "Pencil", bottom, new Vector3(0.008f, 0.075f, 0.008f), PrimitiveType.Cylinder, this.homeToyC, layer);
                stick.transform.localRotation = Quaternion.Euler(ppitch, 0f, -ppitch); NoShadow(stick);
                // The 0.078 upward offset is rotated by the pencil's own rotation, so the tip
                // follows the tilt instead of sitting straight above the base.
                var tip = bottom + stick.transform.localRotation * new Vector3(0f, 0.078f, 0f);
                NoShadow(Round(g, "PencilTip", tip, new Vector3(0.008f, 0.01f, 0.008f), PrimitiveType.Sphere, this.homeBowlWood, layer));
            }
            // The chair stands 0.55 in front of the desk centre, turned 180°.
            HomeChair(Group(g, "Chair", new Vector3(0.16f, 0f, 0.55f), 180f, layer), layer);
        }

        /// <summary>
        /// Lays a crayon along the local x axis of g, so the group's position and yaw decide where
        /// the crayon lies and which way it points.
        /// </summary>
        private void Crayon(GameObject g, Material colour, int layer)
        {
            // A wax stick lying on its side in a paper wrapper with two dark bands, and a
            // rounded point at its end.
            const float thick = 0.013f;
            // Turning the cylinder 90° about z lays it along x. Centring it at thick/2 rests it on
            // the surface.
            var wax = Round(g, "Wax", new Vector3(0f, thick / 2f, 0f), new Vector3(thick, 0.04f, thick), PrimitiveType.Cylinder, colour, layer);
            wax.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(wax);
            // The wrapper is 1.075 times thicker and shifted 0.006 toward -x, leaving the wax bare
            // at the point end.
            var wrapper = Round(g, "Wrapper", new Vector3(-0.006f, thick / 2f, 0f), new Vector3(thick * 1.075f, 0.028f, thick * 1.075f), PrimitiveType.Cylinder, colour, layer);
            wrapper.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(wrapper);
            // The bands at -0.028 and 0.016 are 1.125 times thicker, so they show over the
            // wrapper.
            foreach (var bx in new[] { -0.028f, 0.016f })
            {
                var band = Round(g, "Band", new Vector3(bx, thick / 2f, 0f), new Vector3(thick * 1.125f, 0.002f, thick * 1.125f), PrimitiveType.Cylinder, this.homeBlack, layer);
                band.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                NoShadow(band);
            }
            // The point sits at x 0.043, at the bare end of the wax.
            NoShadow(Round(g, "Point", new Vector3(0.043f, thick / 2f, 0f), new Vector3(0.012f, thick * 0.8f, thick * 0.8f), PrimitiveType.Sphere, colour, layer));
        }

        private void HomeClock(GameObject root, Vector3 at, float yaw, int layer)
        {
            // A wall clock: an oak rim, a paper face with twelve marks and two hands, and a
            // ticking loop that fades out with distance like a speaker.
            var g = Group(root, "Clock", at, yaw, layer);
            // Rim and face are cylinders turned 90° about x so their flat sides point along z. The
            // face sits 0.022 in front of the rim.
            Round(g, "Rim", new Vector3(0f, 0f, 0.02f), new Vector3(0.34f, 0.02f, 0.34f), PrimitiveType.Cylinder, this.homeOak, layer).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Round(g, "Face", new Vector3(0f, 0f, 0.042f), new Vector3(0.3f, 0.002f, 0.3f), PrimitiveType.Cylinder, this.homeSheet, layer).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Twelve marks every 30° at radius 0.12, counted clockwise from the top: i = 3 gives
            // (0.12, 0).
            for (int i = 0; i < 12; i++)
            {
                var a = i * 30f * Mathf.Deg2Rad;
                NoShadow(Block(g, "Mark", new Vector3(Mathf.Sin(a) * 0.12f, Mathf.Cos(a) * 0.12f, 0.046f), new Vector3(0.008f, 0.008f, 0.002f), this.homeBlack, layer, false));
            }
            // Both hands are set once here at fixed angles (-50° and 140°); nothing in this method
            // moves them afterwards.
            var hour = Block(g, "Hour", new Vector3(0.025f, 0.02f, 0.048f), new Vector3(0.012f, 0.07f, 0.002f), this.homeBlack, layer, false);
            hour.transform.localRotation = Quaternion.Euler(0f, 0f, -50f);
            var minute = Block(g, "Minute", new Vector3(-0.03f, -0.035f, 0.05f), new Vector3(0.008f, 0.1f, 0.002f), this.homeBlack, layer, false);
            minute.transform.localRotation = Quaternion.Euler(0f, 0f, 140f);
            AudioSource clk;
            clk = g.AddComponent<AudioSource>();
            // Uses clockTickClip if it is set. Otherwise it uses the cached tickClip, making it
            // with MakeTick on first use and storing it, so every clock after that shares the one
            // generated clip.
            clk.clip = clockTickClip != null ? clockTickClip : tickClip ?? (tickClip = MakeTick());
            clk.loop = true;
            // Fully 3D with linear rolloff: full volume within 1 m, fading to silence at 15.73 m.
            // Doppler is off so movement does not bend the pitch.
            clk.spatialBlend = 1f;
            clk.rolloffMode = AudioRolloffMode.Linear;
            clk.minDistance = 1f;
            clk.maxDistance = 15.73f;
            clk.dopplerLevel = 0f;
            clk.volume = 0.3f;
            // Goes to the sfxMixer group only when one is set; otherwise it keeps the source's
            // default output.
            if (sfxMixer != null) clk.outputAudioMixerGroup = sfxMixer;
            clk.Play();
            // The source is registered with homeBuilding only when one exists; it plays either
            // way.
            homeBuilding?.Clocks.Add(clk);
        }

        private static AudioClip MakeTick()
        {
            // Two seconds: a dry click at the start of each, the second one lower,
            // exact at the loop point.
            const int rate = 44100;
            // 2 × 44100 = 88200 mono samples, which is two seconds.
            var s = new float[rate * 2];
            // The fixed seed makes the noise part of every click the same on each build.
            var rng = new System.Random(12);
            // Each click fills rate/40 = 1102 samples (about 25 ms): 60% sine and 40% white noise
            // under exp(-260t). By t = 0.01 s the envelope is already down to about 0.074. The
            // second click starts at sample 44100 and ends at 45202, well inside the buffer.
            void Click(int at, float hz)
            {
                for (int i = 0; i < rate / 40; i++)
                {
                    float t = (float)i / rate;
                    s[at + i] = (Mathf.Sin(Mathf.PI * 2f * hz * t) * 0.6f + ((float)rng.NextDouble() * 2f - 1f) * 0.4f) * Mathf.Exp(-t * 260f);
                }
            }
            // The first click starts at sample 0, so every loop restarts on a tick.
            Click(0, 3200f);
            Click(rate, 2600f);
            // A single-channel clip that is not streamed, filled in one call from the whole
            // buffer.
            var clip = AudioClip.Create("BagHomeTick", s.Length, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Starts the HomeMessage coroutine on this component and returns at once, with a default
        /// hold of 3.2 and fade-out of 2.4. Unity stops the coroutine if this object is deactivated
        /// or destroyed.
        /// </summary>
        private void ShowHomeMessage(string message, Color colour, TMP_FontAsset font, float hold = 3.2f, float fadeOut = 2.4f)
            => StartCoroutine(HomeMessage(message, colour, font, hold, fadeOut));
    }
}
