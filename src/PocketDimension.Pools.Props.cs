/*
 * Builds the pool room's props and its zip door out of primitive blocks, rounds and generated
 * meshes, each parented under a given object on a given render layer and coloured from the shared
 * material fields. The tile texture uses a fixed seed, and the flip-flop soles are meshes built
 * from a width profile. The zip door code runs in order: PoolZipTile chooses the east-edge row,
 * PoolZipDoor builds the wall, flaps and slider and records them in a PoolZipParts, and
 * ShowZipOpen swings that record's flaps open. PoolZipLook matches the collider a player is
 * looking at against those recorded colliders to set the unzip prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations.Rigging;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {


        /// <summary>
        /// The fixed seed 77 makes every call produce the same texture. HideAndDontSave keeps it
        /// out of scene unloading, so whoever holds it must destroy it.
        /// </summary>
        private static Texture2D MakePoolTileTexture()
        {
            // 128×128 tiles with soft edges and per-pixel jitter, in a 2×2 atlas of four slightly different shades;
            // repeat wrapping lets each mesh tile it across the room.
            System.Random rnd = new System.Random(77);
            // One shade per atlas quadrant, each between 0.95 and 1.01.
            float[] block = new float[4];
            for (int b = 0; b < 4; b++) block[b] = 0.95f + (float)rnd.NextDouble() * 0.06f;
            Color32[] pixels = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Position inside the current 128-pixel tile.
                    int tx = x % 128, ty = y % 128;
                    // Distance to the nearest tile edge; for x = 130 the value tx = 2 puts the
                    // pixel in the grout.
                    int border = Mathf.Min(Mathf.Min(tx, 127 - tx), Mathf.Min(ty, 127 - ty));
                    float v;
                    // Pixels within three of a tile edge get the flat grout value and no jitter.
                    if (border < 3) v = ChairSeatDepth;
                    else
                    {
                        // The quadrant index is x/128 + 2·(y/128); for x = 200, y = 50 that is
                        // block[1]. The bevel darkens the rim, from 0.9 at border 3 to 0.99 at
                        // border 12 and 1 from border 13 on.
                        v = block[(x / 128) + 2 * (y / 128)] * (border < 13 ? 0.9f + 0.1f * (border - 3) / 10f : 1f);
                        // Per-pixel jitter of plus or minus one percent.
                        v *= 0.99f + (float)rnd.NextDouble() * 0.02f;
                    }
                    // Shades up to 1.01 with jitter can pass 1.0, so the byte is clamped at 255.
                    byte c = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
                    pixels[y * 256 + x] = new Color32(c, c, c, 255);
                }
            // Mipmaps together with trilinear and anisotropic filtering keep the repeated tiles
            // from shimmering at a distance.
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                name = "BagPoolTiles",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(pixels);
            // Uploads the pixels and builds the mip chain; without it the texture stays blank on
            // the GPU.
            tex.Apply(updateMipmaps: true);
            return tex;
        }



        private void Lounger(GameObject g, int layer)    // sun lounger with a reclined back
        {
            // Only the frame gets a collider; the legs and cushions are visual only.
            Block(g, "Frame", new Vector3(0, 0.30f, 0.25f), new Vector3(ChairSeatDepth, 0.06f, 1.3f), redPlastic, layer, collide: true);
            foreach (float x in new[] { -0.28f, 0.28f })
                foreach (float z in new[] { -0.35f, 0.85f })
                    NoShadow(Block(g, "Leg", new Vector3(x, 0.135f, z), new Vector3(0.04f, 0.27f, 0.04f), redPlastic, layer));
            Block(g, "Cushion", new Vector3(0f, 0.36f, 0.25f), new Vector3(0.6f, 0.06f, 1.25f), fabric, layer);
            // The back pivots at the head end of the seat. A 50° turn about x lifts its pieces,
            // which are offset along −z, up into a recline.
            GameObject back = Group(g, "Back", new Vector3(0f, 0.33f, -0.4f), 0f, layer);
            back.transform.localRotation = Quaternion.Euler(50f, 0f, 0f);
            Block(back, "Frame", new Vector3(0f, 0f, -0.35f), new Vector3(ChairSeatDepth, 0.05f, 0.7f), redPlastic, layer);
            Block(back, "Cushion", new Vector3(0f, 0.045f, -0.33f), new Vector3(0.6f, 0.05f, 0.62f), fabric, layer);
        }

        private void LifeguardChair(GameObject g, System.Random rng, int layer)   // high lifeguard chair with a life ring hung at the back
        {
            // Only the legs on the negative-z side are given colliders.
            foreach (float x in new[] { -0.32f, 0.32f })
                foreach (float z in new[] { ChairBackZ, 0.3f })
                    Block(g, "Leg", new Vector3(x, 0.875f, z), new Vector3(0.06f, CalendarHeight, 0.06f), redPlastic, layer, collide: z < 0f);
            // Three rungs on the front legs make the climbing ladder.
            foreach (float h in new[] { 0.45f, 0.9f, 1.35f })
                Block(g, "Rung", new Vector3(0f, h, 0.32f), new Vector3(0.64f, 0.035f, 0.07f), whitePlastic, layer);
            foreach (float x in new[] { -0.32f, 0.32f })
                NoShadow(Block(g, "Brace", new Vector3(x, 0.6f, 0f), new Vector3(0.04f, 0.04f, 0.6f), redPlastic, layer));
            Block(g, "Seat", new Vector3(0f, 1.78f, 0f), new Vector3(0.8f, 0.06f, 0.74f), whitePlastic, layer, collide: true);
            Block(g, "Back", new Vector3(0f, 2.085f, -0.33f), new Vector3(0.8f, 0.55f, 0.05f), redPlastic, layer);
            foreach (float x in new[] { -0.37f, 0.37f })
            {
                NoShadow(Block(g, "Arm", new Vector3(x, 2.02f, -0.04f), new Vector3(0.045f, 0.04f, TubHigh), redPlastic, layer));
                NoShadow(Block(g, "ArmPost", new Vector3(x, 1.915f, PocketDroneVolume), new Vector3(0.04f, 0.19f, 0.04f), redPlastic, layer));
            }
            // Bar across the back legs; the life ring hangs below it, tilted slightly.
            NoShadow(Block(g, "HangBar", new Vector3(0f, 1.62f, ChairBackZ), new Vector3(0.64f, 0.035f, 0.04f), redPlastic, layer));
            // The ring hangs from a pivot below the bar, and the pivot's x rotation tilts it.
            // Passing false keeps the ring's shadows on.
            GameObject hung = Group(g, "Hung", new Vector3(0f, 1.27f, -0.36f), 0f, layer);
            hung.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            Ring(hung, Vector3.zero, rng, layer, false);
        }

        private void Parasol(GameObject g, int layer)    // poolside umbrella over a table
        {
            // Reuses the table so the pole rises from the table centre.
            PoolTable(g, layer);
            NoShadow(Round(g, "Pole", new Vector3(0f, 1.2f, 0f), new Vector3(0.04f, 1.2f, 0.04f), PrimitiveType.Cylinder, metal, layer));
            // The canopy is a sphere squashed in y into a dome.
            Round(g, "Canopy", new Vector3(0f, 2.35f, 0f), new Vector3(DoorTall, SmallChairWidth, DoorTall), PrimitiveType.Sphere, redPlastic, layer);
            Round(g, "Top", new Vector3(0f, 2.57f, 0f), new Vector3(TubSide, TubSide, TubSide), PrimitiveType.Sphere, whitePlastic, layer);
        }

        private void PoolTable(GameObject g, int layer)  // round table: top on a stem and foot
        {
            // Only the stem carries a collider, so the wide top and foot do not block movement.
            Round(g, "Top", new Vector3(0f, PocketDronePitch, 0f), new Vector3(0.8f, 0.015f, 0.8f), PrimitiveType.Cylinder, whitePlastic, layer);
            Block(g, "Stem", new Vector3(0f, 0.36f, 0f), new Vector3(0.06f, PocketDronePitch, 0.06f), whitePlastic, layer, collide: true);
            Round(g, "Foot", new Vector3(0f, RugThick, 0f), new Vector3(0.45f, RugThick, 0.45f), PrimitiveType.Cylinder, whitePlastic, layer);
        }

        private void Ring(GameObject g, Vector3 at, System.Random rng, int layer, bool floating)   // red/white life ring of twelve segments around an upright axis at 'at'
        {
            // Twelve cylinders around a circle of radius 0.36 in the local xz plane.
            const int n = 12;
            const float r = 0.36f;
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                Vector3 c = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // The colours alternate in pairs (i/2 % 2): segments 0–1 are red, 2–3 white, and
                // so on, giving three bands of each colour.
                GameObject seg = Round(g, "Ring", at + c * r, new Vector3(DroneVolume, 0.1f, DroneVolume), PrimitiveType.Cylinder,
                    (i / 2) % 2 == 0 ? redPlastic : whitePlastic, layer);
                // Turns each cylinder's axis onto the circle's tangent (−sin a, 0, cos a), so the
                // segments join end to end into a loop.
                seg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(-c.z, 0f, c.x));
                // Floating rings lose their shadows; hung ones keep them.
                if (floating) NoShadow(seg);
            }
        }

        private void Noodle(GameObject g, System.Random rng, int layer)  // flotation noodle in a random colour
        {
            Material[] palette = { yellowPlastic, redPlastic, poolBlue };
            // The colour is drawn from the shared rng, so the same seed gives the same noodle.
            GameObject seg = Round(g, "Noodle", Vector3.zero, new Vector3(TubSide, 0.8f, TubSide), PrimitiveType.Cylinder, palette[rng.Next(palette.Length)], layer);
            seg.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);   // lazy lean
            NoShadow(seg);
        }

        private void Towels(GameObject g, System.Random rng, int layer)  // a small stack of towels
        {
            Material[] palette = { towelWhite, fabric, cushion };
            // rng.Next(3) returns 0–2, so a stack has 2 to 4 towels.
            int n = 2 + rng.Next(3);
            for (int i = 0; i < n; i++)
            {
                // Towels are stacked 0.04 apart, each with a random yaw within ±8°.
                GameObject t = Block(g, "Towel", new Vector3(0f, 0.02f + i * 0.04f, 0f),
                    new Vector3(SmallChairWidth, 0.04f, 0.3f), palette[rng.Next(palette.Length)], layer);
                t.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 16f - 8f, 0f);
            }
        }

        // Wet floor sign: a yellow A-frame of two tilted panels, each with CAUTION and WET FLOOR lettering, an inked
        // band and a warning triangle with a slipping figure, and a handle over the top.
        private void WetFloorSign(GameObject g, int layer)
        {
            // hh is the slant length a panel tilted 15° needs to reach from its top at height cw
            // down to the floor.
            float cw = ChairSeatDepth, hh = cw / Mathf.Cos(15f * Mathf.Deg2Rad);
            // The ink material is created on first use and then shared by every sign.
            signInk ??= NewMaterial(fabric.shader, "BagPoolSignInk", null, new Color(0.04f, 0.04f, 0.04f), 0.3f);
            TMPro.TMP_FontAsset signFont = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
                ? WheelController.LocalPlayer.cursorTip.font : null;   // the HUD tooltip font, when there is a local player
            foreach (float side in new[] { -1f, 1f })
            {
                // One panel per side. The second is turned 180°, and both lean 15°, so their feet
                // splay apart into an A-frame.
                GameObject inner = Group(g, "Panel", new Vector3(0f, cw, 0f), side > 0 ? 0f : 180f, layer);
                inner.transform.localRotation *= Quaternion.Euler(-15f, 0f, 0f);
                for (int y = 0; y < 4; y++)   // four boards per panel, narrowing towards the top
                {
                    // Boards stack from the panel foot at −hh. The three lower boards are 0.13
                    // high, and the top one fills what is left less a 0.03 gap.
                    float yc = -hh + y * 0.13f;
                    float boardHeight = y < 3 ? 0.13f : hh - 0.39f - 0.03f;
                    // Widths are taken at board centres: board 0 has t = 0.125, giving about
                    // 0.311, and board 3 has t = 0.875, giving about 0.259.
                    float w = Mathf.Lerp(0.32f, 0.25f, (y + 0.5f) / 4f);
                    // Only the bottom board of the +side panel carries a collider.
                    Block(inner, "Board", new Vector3(0f, yc + boardHeight / 2f, 0f), new Vector3(w, boardHeight, RugThick), yellowPlastic, layer, collide: side > 0 && y == 0);
                }
                Block(inner, "Shoulder", new Vector3(0f, -0.022f, 0f), new Vector3(0.2f, 0.03f, RugThick), yellowPlastic, layer, collide: false);
                NoShadow(Block(inner, "Foot", new Vector3(0f, -hh + RugThick, FridgeDoorGap), new Vector3(0.33f, 0.024f, 0.02f), yellowPlastic, layer));
                // The face group is turned round and pushed a few millimetres out, so ink and text
                // sit on the panel's outer surface.
                GameObject face = Group(inner, "Face", new Vector3(0f, 0f, 0.0065f), 180f, layer);
                void Stroke(Vector2 p, Vector2 q, float thick)   // ink stroke from p to q on the face
                {
                    Vector2 dd = q - p;
                    // The length is extended by the thickness so strokes overlap at their shared
                    // ends, and the box is rotated about z to run from p to q.
                    GameObject seg = Block(face, "Ink", new Vector3((p.x + q.x) / 2, (p.y + q.y) / 2, -0.002f), new Vector3(dd.magnitude + thick, thick, 0.001f), signInk, layer);
                    seg.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dd.y, dd.x) * Mathf.Rad2Deg);
                    NoShadow(seg);
                }
                TMPro.TMP_Text caution = Text(face, "Caution", new Vector3(0f, -0.15f, 0f), new Vector2(PocketDroneVolume, 0.05f), "CAUTION", Color.black, signFont, layer);
                caution.fontStyle = TMPro.FontStyles.Bold;
                TMPro.TMP_Text words = Text(face, "WetFloor", new Vector3(0f, -0.52f, 0f), new Vector2(0.25f, 0.05f), "WET FLOOR", Color.black, signFont, layer);
                words.fontStyle = TMPro.FontStyles.Bold;
                NoShadow(Block(face, "Band", new Vector3(0f, -0.185f, -0.001f), new Vector3(0.23f, PipingRadius, 0.001f), signInk, layer));
                // Warning triangle outline.
                float th = 0.15f * Mathf.Sqrt(3f) / 2;
                // Equilateral triangle of side 0.15 and height th ≈ 0.130, centred at (0, −0.34).
                // The apex sits 2/3·th above the centre (y ≈ −0.253), and the base sits th/3 below
                // it (y ≈ −0.383).
                Vector2 c = new Vector2(0f, -0.34f + th * 2f / 3f), bl = new Vector2(-0.075f, -0.34f - th / 3f), br = new Vector2(0.075f, -0.34f - th / 3f);
                Stroke(bl, br, 0.014f); Stroke(br, c, 0.014f); Stroke(c, bl, 0.014f);   // outline
                // Inside: a slipping figure — body, legs, arms, head — above a ground line.
                Vector2 k = new Vector2(FridgeDoorGap, -0.352f), pk = new Vector2(-0.018f, -0.31f), f = new Vector2(-0.006f, -0.38f);
                // The body from hip k to shoulder pk, then the two legs from k.
                Stroke(k, pk, 0.011f); Stroke(k, new Vector2(0.034f, -0.346f), 0.009f); Stroke(k, f, 0.009f);
                // Two arms from the shoulder.
                Stroke(pk, new Vector2(0.02f, -0.295f), 0.008f); Stroke(pk, new Vector2(-0.045f, -0.328f), 0.008f);
                NoShadow(Block(face, "Head", new Vector3(-0.026f, -0.292f, -0.002f), new Vector3(0.017f, 0.017f, 0.001f), signInk, layer));
                // Ground line under the figure.
                Stroke(new Vector2(-0.05f, -0.386f), new Vector2(0.05f, -0.386f), SeamWidth);
            }
            // Handle over the top.
            foreach (float x in new[] { -0.1f, 0.1f })
                NoShadow(Block(g, "HandleSide", new Vector3(x, 0.695f, 0f), new Vector3(FridgeWall, 0.07f, 0.03f), yellowPlastic, layer));
            NoShadow(Block(g, "HandleTop", new Vector3(0f, 0.74f, 0f), new Vector3(0.225f, FridgeWall, 0.03f), yellowPlastic, layer));
            NoShadow(Block(g, "Hinge", new Vector3(0f, 0.655f, 0f), new Vector3(FridgeSignWidth, 0.02f, 0.03f), yellowPlastic, layer));
        }

        // Pool flip-flops: a pair of soles with a coloured footbed, a toe post and two straps; one time in four the
        // pair lies upside down.
        private void FlipFlops(GameObject g, System.Random rng, int layer)
        {
            // The footbed and strap colours come from one palette.
            Material[] palette = { poolBlue, redPlastic, yellowPlastic };
            int pick = rng.Next(palette.Length);
            Material bed = palette[pick];
            // Adding 1 or 2 mod 3 never returns pick, so the strap always differs from the
            // footbed. For example, pick 2 with rng 0 gives index 0.
            Material strap = palette[(pick + 1 + rng.Next(2)) % palette.Length];
            foreach (float x in new[] { -0.09f, CushionThick })
            {
                // inner is +1 for the left shoe and −1 for the right, mirroring every inner-side
                // offset.
                float inner = x < 0f ? 1f : -1f;
                // Each shoe gets a random forward offset of up to 0.1 and a random yaw.
                GameObject shoe = Group(g, "FlipFlop", new Vector3(x, 0f, (float)rng.NextDouble() * 0.1f), (float)rng.NextDouble() * CellSize - 20f, layer);
                if (rng.NextDouble() < 0.25)
                {
                    // Lifting by the full height before the 180° roll about z keeps the upturned
                    // shoe resting on the ground.
                    shoe.transform.localPosition += Vector3.up * FlipFlopTop;
                    shoe.transform.localRotation *= Quaternion.Euler(0f, 0f, 180f);
                }
                // The sole spans 0 to FlipFlopUnder. The footbed sits on top, inset at the rim so
                // a white edge shows.
                Piece(shoe, "Sole", FlipFlopSole(inner, 0f, FlipFlopUnder, 0f), whitePlastic, layer);
                Piece(shoe, "Footbed", FlipFlopSole(inner, FlipFlopUnder, FlipFlopTop, FridgeDoorInset), bed, layer);
                // The toe post is shifted toward the inner side and forward toward the toe, which
                // lies at +z in the sole mesh.
                Vector3 post = new Vector3(inner * RugThick, FlipFlopTop, 0.072f);
                NoShadow(Round(shoe, "ToePost", post + Vector3.up * 0.011f, new Vector3(ScreamChance, 0.011f, ScreamChance), PrimitiveType.Cylinder, strap, layer));
                Vector3 knot = post + new Vector3(0f, 0.024f, -0.003f);
                NoShadow(Round(shoe, "Knot", knot, new Vector3(0.017f, RugThick, 0.019f), PrimitiveType.Sphere, strap, layer));
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each strap ends just inside the rim at 45% of the length; inner·side picks
                    // the inner or outer width profile.
                    float edge = FlipFlopHalfWidth(0.45f, inner * side) - SeamWidth;
                    Vector3[] path =
                    {
                        knot,
                        new Vector3(post.x + side * 0.016f, 0.048f, 0.05f),
                        new Vector3(side * 0.03f + inner * FridgeDoorGap, 0.045f, 0.022f),
                        new Vector3(side * edge * 0.97f, 0.031f, -0.005f),
                        new Vector3(side * edge, 0.017f, -0.014f),
                    };
                    GameObject band = new GameObject("Strap") { layer = layer };
                    band.transform.SetParent(shoe.transform, false);
                    // The strap is a tube of radius 0.0055 along a five-point path from the knot
                    // down to the sole edge.
                    band.AddComponent<MeshFilter>().sharedMesh = Tube(path, 0.0055f, float.NegativeInfinity, null);
                    band.AddComponent<MeshRenderer>().sharedMaterial = strap;
                    NoShadow(band);
                }
            }
        }

        // Half width of a flip-flop sole at u (0 heel, 1 toe) on the given side (+1 inner, -1 outer).
        private static float FlipFlopHalfWidth(float u, float side)
        {
            // Base width: it narrows from 0.037 to 0.03 toward the arch, then widens to 0.047
            // toward the ball, easing over 0.3 of the length each way.
            float w = u < SmallChairWidth
                ? Mathf.Lerp(0.037f, 0.03f, Mathf.SmoothStep(0f, 1f, (u - 0.12f) / 0.30f))
                : Mathf.Lerp(0.03f, 0.047f, Mathf.SmoothStep(0f, 1f, (u - SmallChairWidth) / 0.30f));
            if (side > 0f)   // inner side widens towards the toe
                w += SeamWidth * Mathf.SmoothStep(0f, 1f, (u - 0.55f) / 0.25f);
            const float heel = 0.13f, toe = 0.20f;   // lengths of the rounded heel and toe ends
            float ht = side > 0f ? toe : 0.32f;
            // Elliptical rounding of the heel over its first 0.13. At u = 0 the factor is 0, at u
            // = 0.065 it is √0.75 ≈ 0.866, and at 0.13 it is 1. Max guards the root against
            // rounding below zero.
            if (u < heel) w *= Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(1f - u / heel, 2f)));
            // The toe rounds the same way, over 0.2 on the inner side and 0.32 on the outer side,
            // reaching zero width at u = 1.
            if (u > 1f - ht) w *= Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((u - 1f + ht) / ht, 2f)));
            return w;
        }

        private static Mesh FlipFlopSole(float inner, float y0, float y1, float inset)
        {
            // Both outline arrays hold 33 points, so the loop bound must not pass 32. opens
            // follows the inner side and close the outer side.
            Vector3[] opens = new Vector3[33], close = new Vector3[33];
            for (int k = 0; k <= VaultSegments; k++)
            {
                float u = k / CabinReach;
                // z is centred on zero, heel at −z and toe at +z; the inset shortens both ends by
                // inset.
                float z = (u - 0.5f) * (FlipFlopLength - 2f * inset);
                // Widths are reduced by the inset and floored at zero, so the footbed outline can
                // pinch to a point but never cross over.
                opens[k] = new Vector3(inner * Mathf.Max(0f, FlipFlopHalfWidth(u, 1f) - inset), 0f, z);
                close[k] = new Vector3(-inner * Mathf.Max(0f, FlipFlopHalfWidth(u, -1f) - inset), 0f, z);
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 facing)
            {
                // Swaps b and c when the triangle's normal points away from facing, so callers can
                // pass corners in any order.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0f) { Vector3 t = c; c = b; b = t; }
                // Each triangle gets its own three vertices, so the normals recalculated later
                // stay flat per face.
                int o = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(o); triangles.Add(o + 1); triangles.Add(o + 2);
            }
            // The top surface faces up at y1 and the bottom faces down at y0. Each step between
            // outline points adds two triangles.
            foreach ((float y, Vector3 facing) in new[] { (y1, Vector3.up), (y0, Vector3.down) })
            {
                Vector3 d = Vector3.up * y;
                for (int k = 0; k < VaultSegments; k++)
                {
                    Tri(opens[k] + d, opens[k + 1] + d, close[k] + d, facing);
                    Tri(opens[k + 1] + d, close[k + 1] + d, close[k] + d, facing);
                }
            }
            // Walks the inner outline from heel to toe, then the outer one back, skipping its end
            // points, to form one closed outline for the side wall.
            var loop = new List<Vector3>(opens);
            for (int k = 31; k > 0; k--) loop.Add(close[k]);
            for (int k = 0; k < loop.Count; k++)   // side wall around the outline, facing outward
            {
                Vector3 a = loop[k], b = loop[(k + 1) % loop.Count];
                Vector3 mid = (a + b) / 2;
                // Outward direction from the point on the centre line nearest the edge's midpoint,
                // with its z clamped. This keeps the walls along the sides facing sideways while
                // the end walls face out past the heel and toe.
                Vector3 facing = mid - new Vector3(0f, 0f, Mathf.Clamp(mid.z, -0.08f, TubSide));
                facing.y = 0f;
                Vector3 al = a + Vector3.up * y0, ah = a + Vector3.up * y1, bl = b + Vector3.up * y0, bh = b + Vector3.up * y1;
                Tri(ah, bh, al, facing);
                Tri(bh, bl, al, facing);
            }
            Mesh mesh = new Mesh { name = "BagPoolFlipFlop", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            // Every vertex gets a zero UV.
            mesh.SetUVs(0, new List<Vector2>(new Vector2[vertices.Count]));   // empty UV channel
            mesh.SetTriangles(triangles, 0);
            // Normals come after the triangles because they are computed from them.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Wraps a generated mesh in a child object that casts no shadow and has no collider.
        /// </summary>
        private static void Piece(GameObject g, string name, Mesh mesh, Material mat, int layer)
        {
            GameObject piece = new GameObject(name) { layer = layer };
            piece.transform.SetParent(g.transform, false);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
            NoShadow(piece);
        }

        // Ladder from the deck into the water: two bent handrails and three rungs below the deck.
        private void PoolLadder(GameObject g, int layer)
        {
            // Each handrail runs from below the deck up to 0.55, bends back to 0.8 at z = 0, runs
            // back to z = −0.25, then drops to deck level.
            foreach (float x in new[] { -0.25f, 0.25f })
            {
                Rail(g, new Vector3(x, -1f, 0.14f), new Vector3(x, 0.55f, 0.14f), metal, layer, 0.022f);
                Rail(g, new Vector3(x, 0.55f, 0.14f), new Vector3(x, 0.8f, 0f), metal, layer, 0.022f);
                Rail(g, new Vector3(x, 0.8f, 0f), new Vector3(x, 0.8f, -0.25f), metal, layer, 0.022f);
                Rail(g, new Vector3(x, 0.8f, -0.25f), new Vector3(x, 0f, -0.25f), metal, layer, 0.022f);
            }
            foreach (float rungY in new[] { ChairBackZ, -0.6f, -0.9f })
                NoShadow(Block(g, "Rung", new Vector3(0f, rungY, 0.1f), new Vector3(0.5f, FridgeWall, TubSide), metal, layer));
        }

        private void DivingBoard(GameObject g, int layer)  // springboard on a heavy stand
        {
            // The stand and board are solid. The red edge strips are visual only.
            Block(g, "Stand", new Vector3(0f, 0.225f, -0.6f), new Vector3(0.5f, 0.45f, 0.8f), metal, layer, collide: true);
            Block(g, "Board", new Vector3(0f, 0.48f, 0.4f), new Vector3(0.5f, 0.06f, 2.6f), whitePlastic, layer, collide: true);
            foreach (float x in new[] { -0.26f, 0.26f })
                NoShadow(Block(g, "Edge", new Vector3(x, 0.48f, 0.4f), new Vector3(0.02f, ButtonPull, 2.6f), redPlastic, layer));
        }



        /// <summary>Row of the zip door along the east edge: a cell picked at random (seeded by the cell) among those
        /// with no room and no flooding, or among all inner rows if none is clear.</summary>
        private static int PoolZipTile(int cell, int[,] roomOf, bool[,] flooded)
        {
            // Only inner rows 1 to n−2 of the east column are candidates, which keeps the corners
            // out. For example, n = 6 gives rows 1 to 4. With fewer than three tiles the list is
            // empty and indexing it throws.
            int n = PoolTiles;
            // The seed depends only on the cell number through LayoutRandom, so rebuilding the
            // same cell picks the same row.
            System.Random st = new System.Random(LayoutRandom(4242 + cell * 131));
            List<int> clear = new List<int>();
            List<int> south = new List<int>();
            for (int r = 1; r < n - 1; r++)
            {
                south.Add(r);
                if (roomOf[r, n - 1] < 0 && !flooded[r, n - 1])
                    clear.Add(r);
            }
            List<int> pool = clear.Count > 0 ? clear : south;
            return pool[st.Next(pool.Count)];
        }

        /// <summary>Zip door in the pool room wall: wall pieces either side of a 1.2 m opening, a lintel, red trim
        /// on both faces, two cloth flaps with zipper teeth hinged at the jambs, and a slider.</summary>
        private PoolZipParts PoolZipDoor(GameObject root, Vector3 mid, int layer)
        {
            const float tall = 2.4f, w = ZipDoorWidth;
            const float wallDepth = PoolWall;
            GameObject d = Group(root, "ZipDoor", mid, 0f, layer);
            // Wall strips each side of the opening.
            float sideW = (PoolTile - w) / 2;
            foreach (float side in new[] { -1f, 1f })
                PoolWallPiece(d, side * (w / 2 + sideW / 2), sideW, layer, true);
            // The lintel fills from the top of the opening at 2.4 up to PoolTall and is centred
            // between them.
            Block(d, "Lintel", new Vector3(0, (tall + PoolTall) / 2, 0f), new Vector3(w, PoolTall - tall, wallDepth), fabric, layer, collide: true);
            foreach (float side in new[] { -1f, 1f })   // reveals at the sides of the opening
                NoShadow(Block(d, "Reveal", new Vector3(side * (w / 2 - SeamWidth), tall / 2, 0f), new Vector3(ScreamChance, tall, wallDepth), cutEdge, layer));
            foreach (float marked in new[] { -1f, 1f })   // red jambs and head on both faces
            {
                // The trim sits 1.5 cm proud of each wall face.
                float zj = marked * (wallDepth / 2 + 0.015f);
                foreach (float side in new[] { -1f, 1f })
                    NoShadow(Block(d, "Jamb", new Vector3(side * (w / 2 + 0.04f), tall / 2, zj), new Vector3(TubSide, tall, 0.03f), redPlastic, layer));
                NoShadow(Block(d, "Head", new Vector3(0, tall + 0.04f, zj), new Vector3(w + DroneVolume, TubSide, 0.03f), redPlastic, layer));
            }
            PoolZipParts parts = new PoolZipParts();
            // Two halves hinged at the jamb sides, rotating about local y like a door.
            Transform Flap(string name, float hinge, float dir)
            {
                // The flap's pivot is at its jamb, so rotating the flap about local y swings it
                // like a door.
                GameObject flap = Group(d, name, new Vector3(hinge, 0, 0), 0f, layer);
                // The cloth is centred a quarter of the opening inward from the hinge, so the two
                // flaps together close the gap. Its collider is recorded so PoolZipLook can
                // recognise it.
                GameObject cloth = Block(flap, "Cloth", new Vector3(dir * w / 4, tall / 2, 0), new Vector3(w / 2 - FridgeDoorGap, tall - ScreamChance, 0.05f), fabric, layer, collide: true);
                parts.Colliders.Add(cloth.GetComponent<Collider>());
                GameObject teeth = Group(flap, "Teeth", Vector3.zero, 0f, layer);
                int n = 0;
                // Rows of teeth every 0.035 from 0.04 up to just below the top, about 67 rows on
                // each face. Odd rows are pulled in by 0.008 so the teeth zigzag like interlocking
                // zipper teeth.
                for (float y = 0.04f; y < tall - 0.03f; y += 0.035f, n++)
                    foreach (float zs in new[] { -1f, 1f })
                        NoShadow(Block(teeth, "Tooth", new Vector3(dir * (w / 2 - RugThick - n % 2 * 0.008f), y, zs * 0.027f), new Vector3(0.026f, 0.016f, PipingRadius), redPlastic, layer));
                foreach (float zt in new[] { -1f, 1f })   // tape along the teeth on each face
                    NoShadow(Block(teeth, "Tape", new Vector3(dir * (w / 2 - 0.03f), tall / 2, zt * 0.0262f), new Vector3(0.04f, tall - 0.02f, FridgeDoorInset), redPlastic, layer));
                Merge(teeth);
                return flap.transform;
            }
            // The left flap extends right from the left jamb (dir +1) and the right flap left from
            // the right jamb.
            parts.FlapLeft = Flap("FlapLeft", -w / 2, 1f);
            parts.FlapRight = Flap("FlapRight", w / 2, -1f);
            // The slider starts as a child of the door, low on the −z face, not attached to either
            // flap.
            GameObject slider = Group(d, "Slider", new Vector3(0, 0.15f, -0.04f), 0f, layer);   // slider body with a red pull
            Block(slider, "Body", Vector3.zero, new Vector3(0.06f, TubSide, 0.03f), metal, layer);
            NoShadow(Block(slider, "Pull", new Vector3(0f, -0.075f, -0.012f), new Vector3(0.035f, CushionThick, 0.008f), redPlastic, layer));
            parts.Slider = slider.transform;
            return parts;
        }

        /// <summary>Snap both flaps to their open pose, with the slider carried on the left flap.</summary>
        private static void ShowZipOpen(PoolZipParts zip)
        {
            // The slider must be reparented before the rotation so it swings round with the left
            // flap.
            SliderOntoFlap(zip);
            const float splay = 85f;
            // The left flap turns −85° about y and the right one to ZipFlapOpen.
            zip.FlapLeft.localRotation = Quaternion.Euler(0, -splay, 0);
            zip.FlapRight.localRotation = Quaternion.Euler(0, ZipFlapOpen, 0);
        }

        /// <summary>Reparent the slider onto the left flap so it moves with it.</summary>
        private static void SliderOntoFlap(PoolZipParts zip)
        {
            // Returning early makes repeated calls harmless and keeps the pose already set.
            if (zip.Slider.parent == zip.FlapLeft) return;   // already mounted
            float z = zip.Slider.localPosition.z;
            // With worldPositionStays false the old door-local pose means nothing under the flap,
            // so the position and rotation are set explicitly afterwards, keeping only the depth.
            zip.Slider.SetParent(zip.FlapLeft, false);
            zip.Slider.localPosition = new Vector3(0.565f, ZipSliderHigh, z);
            zip.Slider.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Returns false and leaves the tooltip alone unless the player stands in a pool space that
        /// has a zip door and is looking at one of its cloth colliders. On a match, it shows the
        /// unzip prompt only while the cell is not yet in poolZip and otherwise clears the text;
        /// either way it returns true.
        /// </summary>
        private bool PoolZipLook(PlayerControllerB player, Collider looked)
        {
            int c = PoolsAt(player.transform.position);
            if (c < 0 || !poolSpaces.TryGetValue(c, out Pools pools) || pools.Zip == null || !pools.Zip.Colliders.Contains(looked)) return false;
            lookingAtPoolZip = !poolZip.Contains(c);
            player.cursorTip.text = lookingAtPoolZip ? "Unzip : [" + InteractKey() + "]" : "";
            return true;
        }
    }

}
