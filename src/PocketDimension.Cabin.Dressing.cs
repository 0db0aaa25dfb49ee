using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // ---- cabin interior: a squinting thumbnail of a log cabin, not a cabin wearing a box ----

        private void BuildCabinDetail(GameObject root, int layer)
        {
            EnsureCabinDetailMaterials();
            // Every random draw in this method comes from this one generator, in call order:
            // bookcase, then kitchen, then the wool balls. Adding or removing a draw in
            // CabinBookcase or CabinKitchen moves the wool, so keep the calls in this order.
            System.Random rng = new System.Random(606); // same clutter every run

            float r(System.Random c) { return (float)c.NextDouble(); }

            // --- the bookcase against the back wall: four shelves of books, a candle and a honey
            //     jar on the second, a stack and a box on the top one, and two jugs on its roof ---

            CabinBookcase(Group(root, "Bookcase", new Vector3(-2.15f, 0f, -2.32f), 0f, layer), rng, layer);

            // --- the kitchen nook against the side wall ---

            CabinKitchen(Group(root, "Kitchen", new Vector3(2.72f, 0f, -1.7f), -90f, layer), rng, layer);

            // The bed squared up against the side wall, with its rug laid out beside it.
            CabinBed(Group(root, "Bed", new Vector3(-2.54f, 0f, 1.5f), HomeArrivalYaw, layer), layer);
            NoShadow(Block(root, "BedRug", new Vector3(-1.75f, PipingRadius, 1.5f), new Vector3(0.75f, RugThick, 1.2f), cabinRugInner, layer, false));
            NoShadow(Block(root, "BedRugEdge", new Vector3(-1.75f, CordRadius, 1.5f), new Vector3(TubFadeAt, RugThick, 1.1f), cabinRug, layer, false));

            // --- the curtains: two windows in the front wall, one in each side wall ---

            int cell = CabinAt(root.transform.position);
            (Vector3 pos, float yaw)[] windowWalls = new (Vector3 pos, float yaw)[]
            {
                (new Vector3(-1.9f, 0f, 2.5f), 180f), (new Vector3(1.9f, 0f, 2.5f), 180f),
                (new Vector3(-3f, 0f, 0), HomeArrivalYaw), (new Vector3(3f, 0f, 0), -90f),
            }; // the side windows get the wider curtains
            for (int i = 0; i < windowWalls.Length; i++)
            {
                // The order of windowWalls matters: indices 0 and 1 are the front windows and get
                // width 0.9, the side windows get 1.1, and i is also handed on to CabinCurtains.
                CabinCurtain cur = CabinCurtains(Group(root, "Curtains", windowWalls[i].pos, windowWalls[i].yaw, layer), i, i < 2 ? 0.9f : 1.1f, cell, layer);
                // The curtains are always built, but they are registered for later use only while
                // cabinBuilding is set.
                if (cabinBuilding != null) cabinBuilding.Curtains.Add(cur);
            }

            // --- a candle on each side window sill ---
            foreach (float x in new float[] { -2.94f, 2.94f })
                CabinCandle(root, "SillCandle", new Vector3(x, 0.99f, 0.3f), 0.07f, CushionThick, layer);

            // --- the lantern: an iron canister hanging on a chain over the middle of the room, with
            //     a bail over its chimney, a stepped roof, rails, corner posts and a guard cage, and
            //     a candle inside whose light is moved by CandleFlicker ---
            UnityEngine.GameObject lantern = Group(root, "Lantern", new UnityEngine.Vector3(0f, 2.42f, ChairBackZ), 0f, layer);

            void Iron(string name, Vector3 at, Vector3 size)
            {
                NoShadow(Block(lantern, name, at, size, cabinIron, layer, false));
            }

            // Nine links 0.033 apart. The last link's centre is at -0.018 - 8 * 0.033 = -0.282, so
            // its bottom at -0.301 meets the bail's apex at -0.31. Alternate links turn 90 degrees
            // to look interlocked.
            for (int i = 0; i < 9; i++)
                { GameObject _g = Block(lantern, "Link", new Vector3(0f, -0.018f - i * 0.033f, 0f), new Vector3(0.016f, 0.038f, 0.005f), cabinIron, layer, false); _g.transform.localRotation = Quaternion.Euler(0f, (i % 2 == 0 ? 0f : 90f), 0f); NoShadow(_g); }

            // The bail: one tube arched over the chimney, not box segments.
            GameObject bail = new GameObject("Bail") { layer = layer };
            bail.transform.SetParent(lantern.transform, false);
            // The bail is symmetric about x = 0. Its feet at -0.411 come down to the eaves at
            // -0.41.
            bail.AddComponent<MeshFilter>().sharedMesh = Tube(new[] {
                new Vector3(-0.054f, -0.411f, 0f), new Vector3(-0.05f, -(0.26f + 0.095f), 0f),
                new Vector3(-0.025f, -(0.20f + 0.118f), 0f), new Vector3(0f, -(0.17f + 0.14f), 0f),
                new Vector3(0.025f, -(0.20f + 0.118f), 0f), new Vector3(0.05f, -(0.26f + 0.095f), 0f),
                new Vector3(0.054f, -0.411f, 0f), }, 0.003f);
            MeshRenderer bailR = bail.AddComponent<MeshRenderer>(); bailR.sharedMaterial = cabinIron; bailR.shadowCastingMode = ShadowCastingMode.Off;
            NoShadow(Round(lantern, "ChimneyCap", new Vector3(0f, -(0.17f + 0.173f), 0f), new Vector3(0.048f, 0.004f, 0.048f), PrimitiveType.Cylinder, cabinIron, layer));
            NoShadow(Round(lantern, "Chimney", new Vector3(0f, -(0.17f + 0.19f), 0f), new Vector3(0.032f, 0.016f, 0.032f), PrimitiveType.Cylinder, cabinIron, layer));
            // Each vent is rotated both in position and in orientation, so all four face outward.
            // z = 0.0165 sits just outside the chimney's 0.016 radius (0.032 scale).
            for (int i = 0; i < 4; i++)
            { GameObject v = Block(lantern, "Vent", Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0f, -(0.17f + 0.192f), 0.0165f), new Vector3(0.012f, 0.006f, 0.002f), cabinCharred, layer, false);
                v.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f); NoShadow(v); }

            // The roof steps outward as it goes down: 0.06, 0.094, 0.126, then eaves at 0.138,
            // each tier about 0.011 lower.
            Iron("Roof", new Vector3(0f, -(0.17f + 0.21f), 0f), new Vector3(0.06f, 0.012f, 0.06f));
            Iron("Roof", new Vector3(0f, -(0.17f + 0.221f), 0f), new Vector3(0.094f, 0.011f, 0.094f));
            Iron("Roof", new Vector3(0f, -(0.17f + 0.232f), 0f), new Vector3(0.126f, 0.011f, 0.126f));
            Iron("Eaves", new Vector3(0f, -(0.17f + 0.24f), 0f), new Vector3(0.138f, 0.006f, 0.138f));

            // the rails around the canister's top and bottom:
            foreach (float yv in new[] { -0.415f, -0.6f })
                for (int i = 0; i < 4; i++)
                    { GameObject _g = Block(lantern, "Rail", Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0f, yv, 0.058f), new Vector3(0.124f, 0.01f, 0.008f), cabinIron, layer, false); _g.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f); NoShadow(_g); }

            // the corner posts between the rails
            foreach (float px in new[] { -0.058f, 0.058f })
                foreach (float pz in new[] { -0.058f, 0.058f })
                    Iron("Post", new Vector3(px, -0.5075f, pz), new Vector3(0.009f, 0.185f, 0.009f));

            // the guard cage on each face: two thin bars across and one down the middle
            for (int i = 0; i < 4; i++)
            {
                Quaternion face = Quaternion.Euler(0f, i * 90f, 0f);
                foreach (float gy in new[] { -0.47f, -0.545f })
                {
                    // z = 0.062 is the rail's 0.058 plus half its 0.008 depth, so the guard bars
                    // sit on the rails' outer face.
                    GameObject bar = Block(lantern, "Guard", face * new Vector3(0f, gy, 0.062f), new Vector3(0.116f, 0.0025f, 0.0025f), cabinIron, layer, false);
                    bar.transform.localRotation = face; NoShadow(bar);
                }
                GameObject upright = Block(lantern, "Guard", face * new Vector3(0f, -0.5075f, 0.062f), new Vector3(0.0025f, 0.185f, 0.0025f), cabinIron, layer, false);
                upright.transform.localRotation = face; NoShadow(upright);
            }

            // the canister's floor, with a copper drip tray the candle stands in and a knob under it
            Iron("Floor", new Vector3(0f, -0.608f, 0f), new Vector3(0.132f, 0.01f, 0.132f));
            NoShadow(Round(lantern, "DripTray", new Vector3(0f, -0.601f, 0f), new Vector3(0.07f, 0.004f, 0.07f), PrimitiveType.Cylinder, cabinCopper, layer));
            NoShadow(Round(lantern, "Knob", new Vector3(0f, -0.62f, 0f), new Vector3(0.02f, 0.014f, 0.02f), PrimitiveType.Sphere, cabinIron, layer));
            // The candle base at -0.597 is the tray's -0.601 plus its 0.004 y scale.
            CabinCandle(lantern, "LanternCandle", new Vector3(0f, -0.597f, 0f), 0.036f, 0.075f, layer);
            Light lanternLight = CabinLight(lantern, new Vector3(0f, -0.5f, 0f), 140f, 5f, layer);
            CandleFlicker lanternFlicker = lanternLight.gameObject.AddComponent<CandleFlicker>();
            // These are assigned after AddComponent, so CandleFlicker's Awake and OnEnable have
            // already run without them. Only Start and later see them.
            lanternFlicker.Hd = lanternLight.GetComponent<HDAdditionalLightData>(); lanternFlicker.Lumen = 200.2f;

            // --- the fire irons on their stand: shovel, poker and brush ---

            GameObject irons = Group(root, "FireIrons", new Vector3(-1.2f, 0f, -1.95f), 20f, layer);
            NoShadow(Round(irons, "Stand", new Vector3(0f, 0.38f, 0f), new Vector3(0.025f, 0.38f, 0.025f), PrimitiveType.Cylinder, cabinIron, layer));
            NoShadow(Round(irons, "StandFoot", new Vector3(0f, 0.01f, 0f), new Vector3(0.20f, 0.01f, 0.20f), PrimitiveType.Cylinder, cabinIron, layer));
            NoShadow(Block(irons, "StandTop", new Vector3(0f, 0.72f, 0f), new Vector3(0.22f, 0.02f, 0.02f), cabinIron, layer, false));
            for (int i = 0; i < 3; i++)
            {
                float tx = -0.09f + i * 0.09f;
                NoShadow(Block(irons, "Tool", new Vector3(tx, 0.40f, 0.02f), new Vector3(0.012f, 0.62f, 0.012f), cabinIron, layer, false));
                NoShadow(Round(irons, "Handle", new Vector3(tx, 0.76f, 0.02f), new Vector3(0.025f, 0.03f, 0.025f), PrimitiveType.Sphere, cabinCopper, layer));
            }
            // The shovel and the brush line up with tools 0 and 2 at x = -0.09 and 0.09, leaving
            // the middle tool as the bare poker.
            NoShadow(Block(irons, "Shovel", new Vector3(-0.09f, 0.10f, 0.02f), new Vector3(0.07f, 0.10f, 0.008f), cabinIron, layer, false));
            NoShadow(Block(irons, "Brush", new Vector3(0.09f, 0.10f, 0.02f), new Vector3(0.06f, 0.12f, 0.03f), cabinBread, layer, false));

            // --- the garland across the hearth wall: beads along a wavy sag, with red berries ---

            for (int i = 0; i < 26; i++)
            {
                float x = -1f + i * 0.08f;
                // i / 25 * 4 pi makes two full sag waves across the 26 beads, which span x -1..1.
                // Both ends have sin = 0, so y = 1.325 there, and y ranges 1.285..1.365.
                float y = 1.345f - Mathf.Sin(i / 25f * Mathf.PI * 4f) * 0.04f - 0.02f;
                NoShadow(Round(root, "Garland", new Vector3(x, y, -1.71f), new Vector3(0.09f, 0.06f, 0.06f), PrimitiveType.Sphere, cabinPine, layer));
                // i = 1, 4, ..., 25 gives nine berries.
                if (i % 3 == 1)
                    NoShadow(Round(root, "Berry", new Vector3(x + 0.02f, y - 0.01f, -1.68f), Vector3.one * 0.025f, PrimitiveType.Sphere, cabinJam, layer));
            }

            // --- the mantel: a clock, and the photograph in its copper frame beside it ---

            MantelClock(Group(root, "MantelClock", new Vector3(0f, 1.365f, -1.82f), 0f, layer), layer);

            GameObject photo = Group(root, "Photo", new Vector3(0.42f, 1.365f, -1.84f), -12f, layer); // standing on the mantel, leaning back, barely
            GameObject frame = Block(photo, "Frame", new Vector3(0f, 0.07f, 0f), new Vector3(0.14f, 0.14f, 0.015f), cabinCopper, layer, false);
            frame.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f); NoShadow(frame);
            Quaternion tilt = Quaternion.Euler(-10f, 0f, 0f);
            // The picture is pushed along the tilted normal by 0.0085, which is half the frame's
            // 0.015 depth plus 0.001, so it sits just proud of the frame face.
            GameObject photoSheet = Round(photo, "Picture", new Vector3(0f, 0.07f, 0f) + tilt * new Vector3(0f, 0f, 0.0085f),
                new Vector3(0.115f, 0.115f, 1f), PrimitiveType.Quad, cabinPhoto, layer);
            // A Unity quad is visible from its -Z side, so it is turned 180 degrees to face out of
            // the frame's +z front.
            photoSheet.transform.localRotation = tilt * Quaternion.Euler(0f, 180f, 0f); NoShadow(photoSheet);

            // --- the antler rack on the front wall: plaque, skull and eight tines ---

            GameObject rack = Group(root, "Antlers", new Vector3(0f, 2.24f, 2.47f), 180f, layer);
            // The scale also shrinks child positions, so the tine coordinates below are before the
            // 0.8.
            rack.transform.localScale = Vector3.one * 0.8f; // 20% smaller
            NoShadow(Block(rack, "Plaque", Vector3.zero, new Vector3(0.24f, 0.3f, 0.03f), cabinLogDark, layer, false));
            NoShadow(Round(rack, "Skull", new Vector3(0f, 0f, 0.05f), new Vector3(0.1f, 0.13f, 0.08f), PrimitiveType.Sphere, cabinBone, layer));
            foreach (int side in new[] { -1, 1 })
            {
                AntlerTine(rack, new Vector3(side * 0.04f, 0.04f, 0.06f), new Vector3(side * 0.28f, 0.2f, 0.1f), 0.022f, layer);
                // Each second tine starts where the first one ends, at (side * 0.28, 0.2, 0.1), so
                // each beam reads as one bent piece.
                AntlerTine(rack, new Vector3(side * 0.28f, 0.2f, 0.1f), new Vector3(side * 0.36f, 0.42f, 0.08f), 0.018f, layer);
                AntlerTine(rack, new Vector3(side * 0.16f, 0.12f, 0.08f), new Vector3(side * 0.2f, 0.32f, 0.12f), 0.014f, layer);
                AntlerTine(rack, new Vector3(side * 0.3f, 0.26f, 0.09f), new Vector3(side * 0.46f, 0.36f, 0.1f), 0.013f, layer);
            }

            // --- two skis and their poles leaning by the front wall, and snowshoes hung on the side wall ---

            foreach (float x in new[] { 2.78f, 2.68f })
            {
                GameObject s = Block(root, "Ski", new Vector3(x, 0.85f, 2.38f), new Vector3(0.07f, 1.7f, 0.015f), cabinRug, layer, false);
                // The roll is 6 degrees for the ski at 2.78 and 6 + 0.1 * 20 = 8 degrees for the
                // one at 2.68, so the pair splay a little.
                s.transform.localRotation = Quaternion.Euler(-8f, 0f, 6f + (2.78f - x) * 20f); NoShadow(s);
            }
            foreach (float x in new[] { 2.6f, 2.54f })
            {
                GameObject p = Block(root, "Pole", new Vector3(x, 0.65f, 2.42f), new Vector3(0.015f, 1.3f, 0.015f), cabinIron, layer, false);
                p.transform.localRotation = Quaternion.Euler(-6f, 0f, -5f); NoShadow(p);
            }
            foreach (float z in new[] { 1.25f, 1.65f })
            {
                GameObject shoe = Group(root, "Snowshoe", new Vector3(2.97f, 1.5f, z), -90f, layer);
                GameObject rim = Round(shoe, "Rim", Vector3.zero, new Vector3(0.28f, 0.008f, 0.5f), PrimitiveType.Cylinder, cabinBread, layer);
                // Turning the cylinder 90 degrees about x lays its flat face against the side
                // wall. The webbing then sits 0.006 in front of it.
                rim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); NoShadow(rim);
                GameObject web = Round(shoe, "Webbing", new Vector3(0f, 0f, 0.006f), new Vector3(0.23f, 0.004f, 0.44f), PrimitiveType.Cylinder, cabinWicker, layer);
                web.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); NoShadow(web);
                NoShadow(Block(shoe, "Binding", new Vector3(0f, 0.04f, 0.015f), new Vector3(0.10f, 0.08f, 0.02f), cabinBoot, layer, false));
            }

            // --- mat at the door and a knitting basket on the floor ---

            NoShadow(Block(root, "Doormat", new Vector3(0f, 0.008f, 2.12f), new Vector3(0.95f, 0.016f, 0.5f), cabinWicker, layer, false));

            GameObject knit = Group(root, "Knitting", new Vector3(-1.72f, 0f, -0.05f), 15f, layer);
            NoShadow(Round(knit, "Basket", new Vector3(0f, 0.12f, 0f), new Vector3(0.36f, 0.12f, 0.36f), PrimitiveType.Cylinder, cabinWicker, layer));
            Material[] woolMats = new[] { cabinPlush, cabinThrow, cabinRugInner, cabinLinen };
            // Columns come from i % 2 and rows from i / 2, so the back pair sits 0.05 higher and
            // 0.11 further along z. Jitter is +/-0.015 in x, and size is 0.11..0.14. woolMats must
            // keep four entries for this loop.
            for (int i = 0; i < 4; i++)
                NoShadow(Round(knit, "Wool", new Vector3(-0.08f + (i % 2) * 0.15f + (r(rng) - 0.5f) * 0.03f, 0.25f + (i / 2) * 0.05f, -0.06f + (i / 2) * 0.11f),
                    Vector3.one * (0.11f + r(rng) * 0.03f), PrimitiveType.Sphere, woolMats[i], layer));
            foreach (int side in new[] { -1, 1 })
            {
                GameObject nd = Block(knit, "Needle", new Vector3(0.05f + side * 0.02f, 0.36f, 0f), new Vector3(0.006f, 0.3f, 0.006f), cabinBone, layer, false); nd.transform.localRotation = Quaternion.Euler(side * 12f, 0f, 20f);
                NoShadow(nd);
            }
            NoShadow(Block(knit, "Scarf", new Vector3(0.17f, 0.25f, 0.05f), new Vector3(0.055f, 0.02f, 0.12f), cabinThrow, layer, false));
            NoShadow(Block(knit, "ScarfDown", new Vector3(0.198f, 0.14f, 0.05f), new Vector3(0.02f, 0.22f, 0.12f), cabinThrow, layer, false)); // its tail hanging down over the basket's side
        }

        // A work boot: rubber sole, canvas upper with a toe cap, and a laced shaft with a collar.
        private void WorkBoot(GameObject g, int layer)
        {
            EnsureCabinDetailMaterials();
            Material rubber = cabinRubber, canvas = cabinBootUpper;
            NoShadow(Block(g, "Sole", new Vector3(0f, 0.011f, -0.015f), new Vector3(0.093f, 0.022f, 0.19f), rubber, layer, false));
            // the toe end: a cylinder standing the sole's height - the boot walks on rounded toes, never a flat plate
            NoShadow(Round(g, "SoleToe", new Vector3(0f, 0.011f, 0.075f), new Vector3(0.093f, 0.011f, 0.07f), PrimitiveType.Cylinder, rubber, layer));
            // The heel's bottom at 0.027 - 0.005 = 0.022 is the sole's top, and the welt and the
            // upper (0.0495 - 0.0275) start there too.
            NoShadow(Block(g, "Heel", new Vector3(0f, 0.027f, -0.08f), new Vector3(0.091f, 0.01f, 0.06f), rubber, layer, false));
            NoShadow(Block(g, "Welt", new Vector3(0f, 0.022f, -0.005f), new Vector3(0.096f, 0.004f, 0.18f), cabinBoot, layer, false));
            NoShadow(Block(g, "Upper", new Vector3(0f, 0.0495f, -0.025f), new Vector3(0.085f, 0.055f, 0.14f), canvas, layer, false));
            NoShadow(Round(g, "ToeCap", new Vector3(0f, 0.044f, 0.06f), new Vector3(0.085f, 0.058f, 0.10f), PrimitiveType.Sphere, canvas, layer));
            // the shaft, its collar, the tongue and the laces
            float sz = -0.045f, sy = 0.095f;
            NoShadow(Block(g, "Shaft", new Vector3(0f, 0.132f, sz), new Vector3(0.081f, 0.110f, sy), canvas, layer, false));
            NoShadow(Round(g, "Collar", new Vector3(0f, 0.190f, sz), new Vector3(0.089f, 0.01f, sy + 0.006f), PrimitiveType.Cylinder, rubber, layer));
            // sz + sy / 2 is the shaft's front face, at z = 0.0025. The tongue, laces and instep
            // are offset forward from it.
            GameObject tongue = Block(g, "Tongue", new Vector3(0f, 0.152f, sz + sy / 2f + 0.004f), new Vector3(0.042f, 0.085f, 0.008f), canvas, layer, false);
            tongue.transform.localRotation = Quaternion.Euler(-12f, 0f, 0f); NoShadow(tongue);
            for (int i = 0; i < 4; i++)
            { GameObject l = Block(g, "Lace", new Vector3(0f, 0.097f + i * 0.025f, sz + sy / 2f + 0.01f), new Vector3(0.048f, 0.004f, 0.004f), cabinLinen, layer, false); l.transform.localRotation = Quaternion.Euler(0f, 0f, (i % 2 == 0 ? 12f : -12f)); NoShadow(l); }
            NoShadow(Block(g, "Instep", new Vector3(0f, 0.078f, sz + sy / 2f + 0.02f), new Vector3(0.05f, 0.004f, 0.03f), cabinLinen, layer, false));
            // sz - sy / 2 - 0.003 puts the loop's 0.006 depth flush against the outside of the
            // shaft's back face.
            NoShadow(Block(g, "PullLoop", new Vector3(0f, 0.192f, sz - sy / 2f - 0.003f), new Vector3(0.018f, 0.04f, 0.006f), rubber, layer, false)); // a loop ON the collar edge, not through it
        }

        // One antler tine: a bone cylinder stretched from a to b.
        private void AntlerTine(GameObject g, Vector3 a, Vector3 b, float thick, int layer)
        {
            // The y scale is half the distance because a Unity cylinder is two units tall at scale
            // 1.
            GameObject tine = Round(g, "Tine", (a + b) / 2f, new Vector3(thick, Vector3.Distance(a, b) / 2f, thick), PrimitiveType.Cylinder, cabinBone, layer);
            // This turns the cylinder's long (up) axis to point from a to b.
            tine.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            NoShadow(tine);
        }

        // The bookcase: dark timber back, sides and top, four shelves filled with books of random
        // size and colour, a candle and a honey jar on the second shelf, a stack and a box on the
        // top one, and two jugs standing on its roof.
        private void CabinBookcase(GameObject g, System.Random rng, int layer)
        {
            float r() { return (float)rng.NextDouble(); }

            Material wood = cabinLogDark;
            Block(g, "Back", new Vector3(0f, 0.975f, -0.16f), new Vector3(1.2f, 1.95f, 0.02f), wood, layer, true);
            foreach (float side in new[] { -1f, 1f })
                Block(g, "Side", new Vector3(side * 0.585f, 0.975f, 0f), new Vector3(0.03f, 1.95f, 0.34f), wood, layer, true);
            Block(g, "Top", new Vector3(0f, 1.935f, 0f), new Vector3(1.24f, 0.03f, 0.36f), wood, layer, false);

            float[] shelves = new[] { 0.06f, 0.5f, 0.95f, 1.4f };
            Material[] spines = new[] { cabinPlush, cabinThrow, cabinCoat, cabinRugInner, cabinPine, cabinBread, cabinRug, cabinLinen };
            for (int i = 0; i < shelves.Length; i++)
            {
                float y = shelves[i];
                Block(g, "Shelf", new Vector3(0f, y - 0.015f, 0f), new Vector3(1.17f, 0.03f, 0.32f), wood, layer, false);

                // books from the left end; the second and top shelves keep room on the right
                float x = -0.55f;
                // The top shelf stops at -0.15 to leave room for the stack (x -0.07..0.17) and the
                // box at 0.36. The second stops at 0.1 to leave room for the holder at 0.25 and
                // the jar at 0.44.
                float end = i == 3 ? -0.15f : (i == 1 ? 0.1f : 0.55f);
                // Each book is at least 0.03 wide, so the loop always ends. It stops at the first
                // book that would overrun end, even if a narrower one would still fit.
                while (x < end)
                {
                    float w = 0.03f + r() * 0.035f;
                    float h = 0.2f + r() * 0.12f;
                    float d = 0.18f + r() * 0.06f;
                    // A book that doesn't fit has already used three draws, so every later shelf
                    // and the wool still shift if this check or its order changes.
                    if (x + w > end) break;
                    // The book's z centre is -0.09 + d/2, so every back sits at z = -0.09 against
                    // the back board and only the front edge varies with depth d.
                    NoShadow(Block(g, "Book", new Vector3(x + w / 2f, y + h / 2f, 0.03f - (0.24f - d) / 2f), new Vector3(w, h, d), spines[rng.Next(spines.Length)], layer, false));
                    // About one gap in eight is a wide 0.02 gap, and the rest are a near-touching
                    // 0.002.
                    x += w + (r() < 0.12f ? 0.02f : 0.002f);
                }

                if (i == 1)
                {
                    NoShadow(Round(g, "Holder", new Vector3(0.25f, y + 0.01f, 0.02f), new Vector3(0.09f, 0.01f, 0.09f), PrimitiveType.Cylinder, cabinCopper, layer));
                    CabinCandle(g, "Candle", new Vector3(0.25f, y + 0.02f, 0.02f), 0.035f, 0.13f, layer);
                    NoShadow(Round(g, "Jar", new Vector3(0.44f, y + 0.08f, 0.02f), new Vector3(0.1f, 0.08f, 0.1f), PrimitiveType.Cylinder, cabinHoney, layer));
                }
                if (i == 3)
                {
                    for (int q = 0; q < 3; q++)
                        NoShadow(Block(g, "Stack", new Vector3(0.05f, y + 0.02f + q * 0.04f, 0.02f), new Vector3(0.24f - q * 0.02f, 0.035f, 0.18f), spines[(q + 2) % spines.Length], layer, false));
                    NoShadow(Block(g, "Box", new Vector3(0.36f, y + 0.05f, 0.03f), new Vector3(0.16f, 0.1f, 0.12f), cabinBread, layer, false));
                }
            }

            // y = 1.95 is the top face of the Top board (1.935 + 0.015).
            CabinJug(Group(g, "Jug", new Vector3(-0.3f, 1.95f, 0f), 30f, layer), 1f, layer);
            CabinJug(Group(g, "Jug", new Vector3(-0.1f, 1.95f, 0.02f), -70f, layer), 0.75f, layer);
        }

        // A stoneware jug scaled by s: body, shoulder, neck, lip and a slanted handle.
        private void CabinJug(GameObject g, float s, int layer)
        {
            // The body's y position equals its y scale, so the jug's base sits at the group origin
            // for any s.
            NoShadow(Round(g, "Body", new Vector3(0f, 0.075f * s, 0f), new Vector3(0.13f, 0.075f, 0.13f) * s, PrimitiveType.Cylinder, cabinLinen, layer));
            NoShadow(Round(g, "Shoulder", new Vector3(0f, 0.15f * s, 0f), new Vector3(0.13f, 0.07f, 0.13f) * s, PrimitiveType.Sphere, cabinBread, layer));
            NoShadow(Round(g, "Neck", new Vector3(0f, 0.2f * s, 0f), new Vector3(0.04f, 0.025f, 0.04f) * s, PrimitiveType.Cylinder, cabinBread, layer));
            NoShadow(Round(g, "Lip", new Vector3(0f, 0.226f * s, 0f), new Vector3(0.05f, 0.006f, 0.05f) * s, PrimitiveType.Cylinder, cabinBread, layer));
            GameObject handle = Block(g, "Handle", new Vector3(0.05f * s, 0.18f * s, 0f), new Vector3(0.014f, 0.07f, 0.018f) * s, cabinBread, layer, false);
            handle.transform.localRotation = Quaternion.Euler(0f, 0f, 35f);
            NoShadow(handle);
        }
    }
}
