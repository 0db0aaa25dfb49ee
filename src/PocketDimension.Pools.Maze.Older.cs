/*
 * Builds a tiled indoor pool level under a root object on a square grid of b by b tiles, each T
 * metres wide, and returns the collider of the entrance crawl hole. BuildPools places up to seven
 * rectangular pool boxes, carves a connected maze with extra loops between the tiles, and sinks
 * some open tiles into shallow flood. It then lays loot spots, floors, ceiling, walls, posts, the
 * pools, lights and scattered furniture, in that order. Every random layout choice comes from the
 * one rng passed in, so the same rng state gives the same layout, but adding, removing or
 * reordering any draw changes everything built after it. Placed pieces are checked against a
 * shared list of root-local floor rectangles and destroyed when they overlap one already taken,
 * and water surfaces are reported to the caller in world XZ. PoolWallPiece draws the wall section
 * used both for maze walls and above the entrance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    Collider BuildPools(
        GameObject root,
        System.Random rng,
        int layer,
        List<(Rect area, float surface)> waters,
        int cell)
    {
        // b is the grid width in tiles and c is the column of the entrance tile on row 0. T is the
        // tile size, t the wall thickness, H the ceiling height and D the pool depth. half maps
        // tile edges to root-local metres: tile edge i lies at i * T - half.
        const int b = PoolTiles, c = 6;
        const float T = 5f, t = 0.3f, H = 4.2f, half = 30f, D = 1.1f;

        var origin = root.transform.position;
        // Loot offsets draw from their own generator seeded from the cell, so they consume nothing
        // from the main rng and the same cell always gets the same loot jitter.
        var spots = new System.Random(777 + cell);

        // padding keeps everything off this band, so nothing ever sits in a doorway
        var taken = new List<Rect>();
        // R returns a uniform value in [a, z2) from the main rng, and Chance(p) is true with
        // probability p.
        float R(float a, float z2) => a + (float)rng.NextDouble() * (z2 - a);
        bool Chance(double p) => rng.NextDouble() < p;
        // Keep reserves a size.x by size.y rectangle centred on p in root-local XZ without
        // checking it against what is already taken, so later pieces are kept off it.
        void Keep(Vector3 p, Vector2 size) =>
            taken.Add(new Rect(p.x - size.x / 2f, p.z - size.y / 2f, size.x, size.y));
        // A rectangle is free only when it overlaps no taken rectangle, so while taken is empty
        // every area is free.
        bool Free(Rect area) => taken.TrueForAll(spot => !area.Overlaps(spot));

        // a piece whose floor footprint would land somewhere taken is destroyed
        bool Place(GameObject piece, float margin)
        {
            var area = FloorArea(piece, root.transform.position, margin);
            // A rejected piece is destroyed at once and false is returned, so callers can move on
            // to another try; an accepted piece reserves its area for every later test.
            if (!Free(area)) { DestroyImmediate(piece); return false; }
            taken.Add(area);
            return true;
        }

        // the same rejection, for a square around a point local to the piece
        bool Claim(GameObject piece, Vector3 localPoint, float size)
        {
            // The local point is carried through the piece's own transform into root space, so the
            // reserved square follows the piece's position and yaw; only x and z are used.
            var d = root.transform.InverseTransformPoint(piece.transform.TransformPoint(localPoint));
            var area = new Rect(d.x - size / 2f, d.z - size / 2f, size, size);
            if (!Free(area)) { DestroyImmediate(piece); return false; }
            taken.Add(area);
            return true;
        }

        // Only the root's world position is added, to the rectangle's corner and to the surface
        // height; the root's rotation and scale are not applied.
        void Water(Rect area, float surface) =>
            waters.Add((new Rect(
                area.x + origin.x, area.y + origin.z, area.width, area.height), origin.y + surface));

        // a small random offset for loot spots
        float Off() => (float)spots.NextDouble() * 1.6f - 0.8f;

        // one pool in a box of tiles: deck, shell, ramp, water, coping, lamps, zipper, columns,
        // ladders, diving board, inlet, furniture around it and toys floating in it
        void BuildPool(RectInt box)
        {
            // Tile indices become root-local metres. With T = 5 and half = 30, a box from tile 2
            // to tile 4 spans x0 = -20 to x1 = -10.
            var x0 = box.xMin * T - half; var x1 = box.xMax * T - half;
            var z0 = box.yMin * T - half; var z1 = box.yMax * T - half;

            // pool inset from the walls
            float px0 = x0 + t / 2f + 1.6f, px1 = x1 - t / 2f - 1.6f;
            // Each side is pulled in by t / 2 + 1.6 = 1.75 m, so a 2-tile box 10 m wide leaves a
            // 6.5 m pool with a 1.75 m deck on every side.
            float pz0 = z0 + t / 2f + 1.6f, pz1 = z1 - t / 2f - 1.6f;
            float cx = (px0 + px1) / 2f, cz = (pz0 + pz1) / 2f;
            float w = px1 - px0, h = pz1 - pz0;

            // the deck around the pool
            float dz = D + 0.3f, dy = -dz / 2f;
            // Four deck slabs fill the ring between box and pool. The south and north slabs run
            // the full box width, and the west and east ones only the pool length h between them,
            // so no corner is covered twice. Each slab is D + 0.3 = 1.4 m thick and centred at
            // -0.7, so its top sits at floor level 0.
            Block(root, "Deck",
                new Vector3((x0 + x1) / 2f, dy, (z0 + pz0) / 2f),
                new Vector3(x1 - x0, dz, pz0 - z0), poolTile, layer);
            Block(root, "Deck",
                new Vector3((x0 + x1) / 2f, dy, (pz1 + z1) / 2f),
                new Vector3(x1 - x0, dz, z1 - pz1), poolTile, layer);
            Block(root, "Deck",
                new Vector3((x0 + px0) / 2f, dy, cz),
                new Vector3(px0 - x0, dz, h), poolTile, layer);
            Block(root, "Deck",
                new Vector3((px1 + x1) / 2f, dy, cz),
                new Vector3(x1 - px1, dz, h), poolTile, layer);

            // the shell: the pool floor and a thin lining on its four walls
            Block(root, "PoolFloor",
                new Vector3(cx, -D - 0.3f / 2f, cz),
                new Vector3(w, 0.3f, h), poolBlue, layer);
            // The pool floor slab is centred at -D - 0.15, which puts its top exactly at -D =
            // -1.1. Each liner is 1.06 m tall, reaching from -1.1 up to -0.04, and is set 0.005 m
            // in from its wall so its 0.01 m thickness stays inside the pool.
            float lin = D - 0.04f, liny = -D + lin / 2f;
            NoShadow(Block(root, "Liner",
                new Vector3(cx, liny, pz0 + 0.005f),
                new Vector3(w, lin, 0.01f), poolBlue, layer, false));
            NoShadow(Block(root, "Liner",
                new Vector3(cx, liny, pz1 - 0.005f),
                new Vector3(w, lin, 0.01f), poolBlue, layer, false));
            NoShadow(Block(root, "Liner",
                new Vector3(px0 + 0.005f, liny, cz),
                new Vector3(0.01f, lin, h), poolBlue, layer, false));
            NoShadow(Block(root, "Liner",
                new Vector3(px1 - 0.005f, liny, cz),
                new Vector3(0.01f, lin, h), poolBlue, layer, false));

            // the drain on the pool floor
            NoShadow(Block(root, "Drain",
                new Vector3(cx + w * 0.25f, -D + PipingRadius, cz),
                new Vector3(0.45f, RugThick, 0.45f), radioGrille, layer, false));

            // the ramp runs down from one end of the pool
            bool along = w >= h;
            // The ramp runs along the longer side: span is that length, cross is the width, and
            // side picks the short end where it starts. For a 6.5 by 11.5 pool, along is false,
            // span is 11.5 and the entry lies on pz0 or pz1.
            float span = along ? w : h, cross = along ? h : w;
            bool side = Chance(0.5);
            var entry = along
                ? new Vector3(side ? px0 : px1, 0f, cz)
                : new Vector3(cx, 0f, side ? pz0 : pz1);
            // goY turns the ramp group toward the pool from the chosen end, one yaw for each of
            // the four possible entry edges; the diving board and inlet later reuse it with
            // SpawnFacing added.
            float goY = along
                ? (side ? HomeArrivalYaw : 270f)
                : (side ? 0f : SpawnFacing);
            var ramp = Group(root, "Ramp", entry, goY, layer);
            // mg is the slope angle for a drop of D over 3 m. The slab length sqrt(9 + D squared)
            // + 0.04 is that hypotenuse plus a small overlap, and mg * 57.29578 converts radians
            // to degrees. With D = 1.1 this gives about 20.1 degrees and 3.24 m.
            float mg = Mathf.Atan2(D, 3f);
            Block(ramp, "Slope",
                new Vector3(0f, -D / 2f - .1f * Mathf.Cos(mg), StrandedAfter - .1f * Mathf.Sin(mg)),
                new Vector3(cross, FloodDepth, Mathf.Sqrt(9f + D * D) + .04f), poolBlue, layer)
                .transform.localRotation = Quaternion.Euler(mg * 57.29578f, 0f, 0f);

            // one handrail, on either side of the ramp
            float rx = (Chance(0.5) ? 1f : -1f) * (cross / 2f - .35f);
            // In the ramp group's frame, the four segments rise from the deck to 0.9 m, dip
            // slightly to z = 0.1, follow the slope to its foot 3 m along at 0.9 - D, then drop to
            // the pool floor at -D; rx puts them 0.35 m in from either ramp edge.
            Rail(ramp, new Vector3(rx, 0, -.25f), new Vector3(rx, .9f, -.25f), metal, layer, FridgeWall);
            Rail(ramp, new Vector3(rx, .9f, -.25f), new Vector3(rx, .9f - D * .1f / 3f, .1f), metal, layer, FridgeWall);
            Rail(ramp, new Vector3(rx, .9f - D * .1f / 3f, .1f), new Vector3(rx, .9f - D, 3f), metal, layer, FridgeWall);
            Rail(ramp, new Vector3(rx, .9f - D, 3f), new Vector3(rx, -D, 3f), metal, layer, FridgeWall);

            // the ramp's footprint
            var rampArea = along
                ? new Rect(side ? px0 : px1 - 3f, pz0, 3f, h)
                : new Rect(px0, side ? pz0 : pz1 - 3f, w, 3f);

            // the water surface, drawn and recorded for the caller
            NoShadow(Block(root, "Water",
                new Vector3(cx, -0.14f, cz), new Vector3(w, 0.02f, h), water, layer, false));
            // The recorded surface matches the drawn water plane at -0.14, which is 0.96 m above
            // the pool floor.
            Water(new Rect(px0, pz0, w, h), -0.14f);

            // coping around the deck edge
            Coping(px0 - FloodDepth, px1 + FloodDepth, pz0 - FloodDepth, pz0 + 0.03f);
            Coping(px0 - FloodDepth, px1 + FloodDepth, pz1 - 0.03f, pz1 + FloodDepth);
            Coping(px0 - FloodDepth, px0 + 0.03f, pz0 + 0.03f, pz1 - 0.03f);
            Coping(px1 - 0.03f, px1 + FloodDepth, pz0 + 0.03f, pz1 - 0.03f);

            // underwater lamps along both long walls, except where the ramp is
            for (float tx = -span / 2f + 2f; tx < span / 2f - 1f; tx += TunnelTall)
            foreach (float s in new[] { -1f, 1f })
            {
                var l = along
                    ? new Vector3(cx + tx, -.55f, s < 0 ? pz0 + RugThick : pz1 - RugThick)
                    : new Vector3(s < 0 ? px0 + RugThick : px1 - RugThick, -.55f, cz + tx);
                var d = along
                    ? new Vector3(.3f, .18f, .01f)
                    : new Vector3(.01f, .18f, .3f);
                if (!rampArea.Contains(new Vector2(l.x, l.z)))
                    NoShadow(Block(root, "PoolLamp", l, d, skylight, layer, false));
            }

            // a zipper along one long edge of the pool, partly open
            bool near = Chance(0.5);
            // The offset e moves the zipper 0.085 m outward from the chosen pool edge, onto the
            // deck: near gives pz0 - 0.085 or px0 - 0.085, and far gives pz1 + 0.085 or px1 +
            // 0.085.
            float e = near ? -0.085f : 0.085f;
            var ze = along
                ? new Vector3(cx, RugThick, (near ? pz0 : pz1) + e)
                : new Vector3((near ? px0 : px1) + e, RugThick, cz);
            var zip = Group(root, "Zipper", ze, along ? 0f : HomeArrivalYaw, layer);
            // zs is the slider's offset from the zipper's centre, a drawn fraction times the
            // length zw. With zw = 10 and a draw of 0.2, zs is 2.
            float zw = span - .3f, zs = R(ChairBackZ, .35f) * zw;
            int teeth = 0;
            // teeth alternate sides, spread wider past the slider
            for (float x = -zw / 2f; x < zw / 2f; x += .035f) {
                // teeth++ & 1 flips the side on every tooth. Teeth past zs sit 0.045 m out instead
                // of 0.011, which shows that part of the zipper open.
                float sign = (teeth++ & 1) == 0 ? 1f : -1f;
                Block(zip, "Tooth",
                    new Vector3(x, .005f, sign * (x > zs ? .045f : .011f)),
                    new Vector3(.022f, .01f, .03f), metal, layer, false);
            }
            // Merge is called once all the teeth exist but before the slider and pull are added to
            // the same group.
            Merge(zip);
            // s0 flips the pull's side together with the edge chosen by near.
            float s0 = near ? -1 : 1;
            NoShadow(Block(zip, "Slider",
                new Vector3(zs, .018f, 0), new Vector3(PoolsLoopVolume, .03f, .08f), metal, layer, false));
            NoShadow(Block(zip, "Pull",
                new Vector3(zs + .01f, .026f, s0 * .14f), new Vector3(.05f, .012f, .2f), redPlastic, layer, false));

            // columns at inner tile corners, none on the ramp
            var columns = new List<Vector3>();
            // Candidates are the grid points strictly inside the box, one per inner tile corner; a
            // 3 by 2 box gives two.
            for (int cx2 = box.xMin + 1; cx2 < box.xMax; cx2++)
                for (int cz2 = box.yMin + 1; cz2 < box.yMax; cz2++)
                {
                    var p = new Vector3(cx2 * T - half, 0, cz2 * T - half);
                    // A candidate whose 1.2 m square touches rampArea is skipped before Chance is
                    // drawn, so only candidates off the ramp consume an rng draw.
                    if (new Rect(p.x - .6f, p.z - .6f, 1.2f, 1.2f).Overlaps(rampArea)) continue;
                    if (!Chance(0.65)) continue;
                    // from the pool floor to the ceiling
                    Block(root, "Column",
                        new Vector3(p.x, (H - D) / 2f, p.z), new Vector3(.5f, H + D, .5f), poolTile, layer);
                    // The band at 1.4 m lines up with the rail height of the wall pieces.
                    NoShadow(Block(root, "ColumnBand",
                        new Vector3(p.x, 1.4f, p.z), new Vector3(.54f, .07f, .54f), redPlastic, layer, false));
                    // Built columns are recorded so that floating toys keep at least 1 m away from
                    // them.
                    columns.Add(p);
                }

            // one or two ladders on the long sides, clear of the ramp end
            int ladders = 1 + rng.Next(2);
            for (int i = 0; i < ladders; i++)
            {
                bool lside = Chance(0.5);
                // The allowed stretch leaves 1.2 m at each end plus another 3 m at the ramp end.
                // With span 6.5 and side true, ladders may stand from 0.95 to 2.05; with a span of
                // 5.4 or less the range is empty and the loop stops.
                float alongA = -span / 2f + 1.2f + (side ? 3f : 0f);
                float alongB = span / 2f - 1.2f - (side ? 0f : 3f);
                if (!(alongB > alongA)) break;
                float at = R(alongA, alongB);
                var lp = along
                    ? new Vector3(cx + at, 0, lside ? pz0 : pz1)
                    : new Vector3(lside ? px0 : px1, 0, cz + at);
                float yaw = along
                    ? (lside ? 0f : SpawnFacing)
                    : (lside ? HomeArrivalYaw : 270f);
                var ladder = Group(root, "Ladder", lp, yaw, layer);
                PoolLadder(ladder, layer);
                // Claim reserves a 0.9 m square, so a second ladder that lands on the first one's
                // square is destroyed.
                Claim(ladder, new Vector3(0, 0, ChairBackZ), .9f);
            }

            // a diving board at the end opposite the ramp, on long enough pools
            var stairPos = along
                ? new Vector3(side ? px1 : px0, 0f, cz)
                : new Vector3(cx, 0f, side ? pz1 : pz0);
            // Only spans of at least 9 m reach the Chance draw, and those then get a board 60
            // percent of the time.
            bool board = span >= 9f && Chance(0.6);
            if (board)
            {
                var d = Group(root, "DivingBoard", stairPos, goY + SpawnFacing, layer);
                DivingBoard(d, layer);
                Claim(d, new Vector3(0, 0, -.6f), 1.2f);
            }

            // the inlet at the same end, shifted aside when there is a diving board
            var inletPos = stairPos + Vector3.up * -.07f;
            var inlet = Group(root, "Inlet", inletPos, goY + SpawnFacing, layer);
            inlet.transform.localPosition +=
                inlet.transform.localRotation * new Vector3(board ? cross * .28f : 0f, 0, RugThick);
            PoolInlet(inlet, layer);
            // The whole pool area is reserved only after the ladders and board are claimed, so
            // those are not rejected by it, while every piece of furniture placed afterwards is
            // kept out of the water.
            Keep(new Vector3(cx, 0f, cz), new Vector2(w + .1f, h + .1f));

            // lifeguard chairs, loungers and parasols on the deck
            float qx = .8f; // setback from the deck edge
            // a picks one of the two long edges, and each edge may get a lifeguard chair within 1
            // m of its middle and a row of loungers 2.3 m apart. All of them stand 0.8 m out from
            // the pool onto the deck.
            foreach (var a in new[] { true, false })
            {
                if (Chance(.45))
                {
                    var p = along
                        ? new Vector3(cx + R(-1f, 1f), 0f, a ? pz0 - qx : pz1 + qx)
                        : new Vector3(a ? px0 - qx : px1 + qx, 0f, cz + R(-1f, 1f));
                    float y = along ? (a ? 0f : SpawnFacing) : (a ? HomeArrivalYaw : 270f);
                    var chair = Group(root, "LifeguardChair", p, y, layer);
                    LifeguardChair(chair, rng, layer);
                    // The chair is placed before that edge's loungers, so on overlap it is the
                    // later lounger that gets destroyed.
                    Place(chair, .05f);
                }
                for (float u = -span / 2f + 1.1f; u < span / 2f - 1f; u += 2.3f)
                {
                    if (!Chance(.5)) continue;
                    var p = along
                        ? new Vector3(cx + u, 0f, a ? pz0 - qx : pz1 + qx)
                        : new Vector3(a ? px0 - qx : px1 + qx, 0f, cz + u);
                    // The yaw is a base angle, plus SpawnFacing at even odds, plus up to 4 degrees
                    // of jitter either way.
                    float yaw = (along ? HomeArrivalYaw : 0f) +
                        (Chance(.5) ? SpawnFacing : 0f) + R(-4f, 4f);
                    var lounger = Group(root, "Lounger", p, yaw, layer);
                    Lounger(lounger, layer);
                    // The towels are a child of the lounger, so they go with it if Place rejects
                    // it.
                    if (Chance(.3))
                        Towels(Group(lounger, "Towels",
                            new Vector3(0, .39f, .55f), R(-20f, 20f), layer),
                            rng, layer);
                    Place(lounger, .05f);
                }
            }
            // Each of the four deck corners, 0.8 m out from the pool on both axes, gets a parasol
            // with chance 0.4 at a random yaw up to DoorSpeed.
            foreach (float qxr in new[] { px0 - qx, px1 + qx })
            foreach (float qzr in new[] { pz0 - qx, pz1 + qx })
            {
                if (!Chance(.4)) continue;
                var p = new Vector3(qxr, 0f, qzr);
                var parasol = Group(root, "Parasol", p, R(0, DoorSpeed), layer);
                Parasol(parasol, layer);
                Place(parasol, -.6f);
            }

            // floating rings and noodles, away from the ramp and the columns
            int toys = 1 + rng.Next(3);
            // Each of the one to three toys gets up to eight tries at a spot at least 0.7 m in
            // from the pool walls. A spot is refused if it lies inside rampArea or within 1 m of a
            // column.
            for (int i = 0; i < toys; i++)
                for (int k = 0; k < 8; k++)
                {
                    var spot = new Vector3(
                        R(px0 + .7f, px1 - .7f), -.13f,
                        R(pz0 + .7f, pz1 - .7f));
                    if (rampArea.Contains(new Vector2(spot.x, spot.z))) continue;
                    bool none = true;
                    foreach (var col in columns)
                        if (Vector2.Distance(
                            new Vector2(col.x, col.z), new Vector2(spot.x, spot.z)) < 1f)
                        {
                            none = false;
                            break;
                        }
                    if (!none) continue;
                    var g = Group(root, "Floating", spot, R(0, DoorSpeed), layer);
                    if (Chance(.55)) Ring(g, Vector3.zero, rng, layer, true);
                    else Noodle(g, rng, layer);
                    // on its own curve, so a group of them is never in phase
                    g.AddComponent<PoolBob>().Init(rng.Next());
                    // The first accepted spot ends the tries for that toy; after eight refusals
                    // the toy is skipped. Toys are never added to taken.
                    break;
                }
        }

            // a strip of coping at the deck edge
            void Coping(float a0, float a1, float b0, float b1) => NoShadow(Block(root, "Coping",
                new Vector3((a0 + a1) / 2f, PipingRadius, (b0 + b1) / 2f),
                new Vector3(a1 - a0, RugThick, b1 - b0), redPlastic, layer, false));


        // cells holds, for each tile, the index of the pool box covering it, or -1 for open floor.
        var cells = new int[b, b];
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
                cells[x, z] = -1;
        var boxes = new List<RectInt>();
        // Up to 120 random boxes, 2 to 4 tiles a side, are tried until seven are accepted;
        // rng.Next(b - w + 1) keeps each box inside the grid.
        for (int attempt = 0; attempt < 120 && boxes.Count < 7; attempt++)
        {
            int w = 2 + rng.Next(3), h = 2 + rng.Next(3);
            var box = new RectInt(rng.Next(b - w + 1), rng.Next(b - h + 1), w, h);
            // A box on row 0 that spans column c would cover the entrance tile, so it is rejected.
            if (box.yMin == 0 && box.xMin <= c && box.xMax > c) continue; // the entrance stays clear
            bool free = true;
            foreach (var o in boxes)
                if (new RectInt(o.xMin - 1, o.yMin - 1, o.width + 2, o.height + 2).Overlaps(box)) { free = false; break; }
            if (!free) continue;
            for (int x = box.xMin; x < box.xMax; x++)
                for (int z = box.yMin; z < box.yMax; z++) cells[x, z] = boxes.Count;
            boxes.Add(box);
        }

        // growing tree over the cells: each inside junction open, so it stays connected; then
        // loops are knocked through too, so a drowning man usually has somewhere else to go
        var eastOpen = new bool[b, b];
        var northOpen = new bool[b, b];
        var visited = new bool[b, b];
        var stack = new Stack<Vector2Int>();
        // The walk starts at the entrance tile and always extends from the newest stack entry,
        // making it depth-first. Each tile is reached by opening a junction, so every tile
        // connects to the entrance.
        visited[c, 0] = true;
        stack.Push(new Vector2Int(c, 0));
        var dirs = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
        var options = new List<Vector2Int>();
        while (stack.Count > 0)
        {
            var cur = stack.Peek();
            options.Clear();
            foreach (var d in dirs)
            {
                var n = cur + d;
                if (n.x >= 0 && n.y >= 0 && n.x < b && n.y < b && !visited[n.x, n.y])
                    options.Add(n);
            }
            // A tile with no unvisited neighbours is popped, so the walk backs up to an earlier
            // tile.
            if (options.Count == 0) { stack.Pop(); continue; }
            var next = options[rng.Next(options.Count)];
            // The junction is indexed by the lower of the two coordinates: a step left from x = 4
            // to x = 3 opens eastOpen[3, z].
            if (next.x != cur.x) eastOpen[Mathf.Min(cur.x, next.x), cur.y] = true;
            else northOpen[cur.x, Mathf.Min(cur.y, next.y)] = true;
            visited[next.x, next.y] = true;
            stack.Push(next);
        }
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
            {
                // Junctions between two tiles of the same pool are always opened. Any other closed
                // junction opens with chance 0.3, drawn only when the same-pool test fails.
                if (x < b - 1 && !eastOpen[x, z] &&
                    ((cells[x, z] >= 0 && cells[x, z] == cells[x + 1, z]) || Chance(0.3)))
                    eastOpen[x, z] = true;
                if (z < b - 1 && !northOpen[x, z] &&
                    ((cells[x, z] >= 0 && cells[x, z] == cells[x, z + 1]) || Chance(0.3)))
                    northOpen[x, z] = true;
            }

        // some open floor sinks into its own flooded cell; never the entrance, never a pool
        var wet = new bool[b, b];
        // Through the && chain, Chance is drawn only for open tiles other than the entrance.
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
                wet[x, z] = cells[x, z] < 0 && (x != c || z != 0) && Chance(0.22);

        // the column whose north wall holds the zipper door
        int zipCell = PoolZipTile(cell, cells, wet);

        // loot spots: one per open tile except the entrance, and one in a corner of each pool box
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
                if (cells[x, z] < 0 && (x != c || z != 0))
                    lootSpotsBuilding.Add(PoolTileCenter(x, z) + new Vector3(Off(), 0, Off()));
        // Each pool box adds one spot 0.75 to 1.05 m in from its minimum corner, which lies on its
        // deck. All loot positions draw from spots, not rng.
        foreach (var box in boxes)
            lootSpotsBuilding.Add(new Vector3(
                box.xMin * T - half + 0.75f + (float)spots.NextDouble() * 0.3f, 0f,
                box.yMin * T - half + 0.75f + (float)spots.NextDouble() * 0.3f));

        // floor
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
                if (cells[x, z] < 0)
                {
                    // Only open tiles get floor here; pool boxes get their deck and shell from
                    // BuildPool.
                    var pos = PoolTileCenter(x, z);
                    if (!wet[x, z])
                    {
                        // The dry slab is centred 0.15 m down, so its top is at 0.
                        Block(root, "Floor", pos + Vector3.down * 0.15f, new Vector3(T, 0.3f, T), poolTile, layer);
                    }
                    else
                    {
                        // The wet slab's top is at -0.2, and the flood plane at -0.05 leaves 0.15
                        // m of water; the recorded rectangle covers the whole tile.
                        Block(root, "Floor", pos + Vector3.down * 0.35f, new Vector3(T, 0.3f, T), poolTile, layer);

                        // shallow standing water over the sunken floor
                        NoShadow(Block(root, "Flood", pos + Vector3.down * 0.05f, new Vector3(T, 0.02f, T), water, layer, false));
                        Water(new Rect(pos.x - T / 2f, pos.z - T / 2f, T, T), -0.05f);
                    }
                }

        // ceiling
        Block(root, "Ceiling", new Vector3(0, H + 0.15f, 0), new Vector3(b * T + 2f * t, 0.3f, b * T + 2f * t), poolTile, layer);

        // walls and posts
        var wallAt = new bool[b + 1, b + 1];
        // the crawl hole at the entrance
        Collider crawl = null;
        // This pass handles walls along z on the east edge of each tile. x = -1 stands for the
        // west outer edge and x = b - 1 for the east one, and both are always walled.
        for (int z = 0; z < b; z++)
            for (int x = -1; x < b; x++)
            {
                bool outer = x < 0 || x == b - 1;
                // at is the midpoint of the edge: with T = 5 and half = 30, x = -1 and z = 0 give
                // (-30, 0, -27.5).
                var at = new Vector3((x + 1) * T - half, 0, (z + 0.5f) * T - half);
                if (!outer && eastOpen[x, z])
                {
                    // inside a pool, or at random between open tiles, the junction stays fully open
                    if (cells[x, z] >= 0 ? cells[x, z] == cells[x + 1, z]
                        : cells[x + 1, z] < 0 && Chance(0.5)) continue;
                    // A doorway is built for a pool tile whose neighbour belongs to another box or
                    // is open floor, and for open tiles that lose the 50 percent draw. Its area is
                    // kept so furniture cannot block it.
                    PoolDoorway(root, at, false, layer);
                    Keep(at, new Vector2(3.6f, 2.8f));
                }
                else
                {
                    PoolWallPiece(Group(root, "Wall", at, HomeArrivalYaw, layer), 0f, T, layer);
                }
                // Both grid corners at the ends of the edge are marked for posts; an edge left
                // fully open marks neither.
                wallAt[x + 1, z + 1] = wallAt[x + 1, z] = true;
            }
        // This second pass mirrors the first for walls along x on the north edge of each tile,
        // with z = -1 standing for the south outer edge.
        for (int x = 0; x < b; x++)
            for (int z = -1; z < b; z++)
            {
                bool outer = z < 0 || z == b - 1;
                var at = new Vector3((x + 0.5f) * T - half, 0, (z + 1) * T - half);
                if (!outer && northOpen[x, z])
                {
                    if (cells[x, z] >= 0 ? cells[x, z] == cells[x, z + 1]
                        : cells[x, z + 1] < 0 && Chance(0.5)) continue;
                    PoolDoorway(root, at, true, layer);
                    Keep(at, new Vector2(2.8f, 3.6f));
                }
                else if (z == b - 1 && x == zipCell)
                {
                    // The zip door replaces the plain wall on the north outer edge at column
                    // zipCell, and its result is stored in zipBuilt.
                    zipBuilt = PoolZipDoor(root, at, layer);

                    // the secret pool room on the back of this wall
                    BuildSecretPool(root, at, cell, layer);
                    // The kept rectangle lies 1.2 m south of the door, on the maze side, so
                    // nothing is placed in front of it.
                    Keep(at + Vector3.back * 1.2f, new Vector2(MouthTall, 2.4f));
                }
                else if (z < 0 && x == c)
                {
                    // the crossing to and from the entrance
                    crawl = CrawlHole(
                        root, at, SpawnFacing, T, 0f, 1.4f, t, poolTile, layer);

                    BrokenTiles(root, at, layer);
                    // lower = false leaves out the tile band below 1.4 m, the same height that is
                    // passed to CrawlHole.
                    PoolWallPiece(Group(root, "Wall", at, SpawnFacing, layer), 0f, T, layer, false);
                }
                else
                {
                    PoolWallPiece(Group(root, "Wall", at, 0f, layer), 0f, T, layer);
                }
                wallAt[x + 1, z + 1] = wallAt[x, z + 1] = true;
            }
        // Each marked grid corner gets a post 0.34 m square, slightly thicker than a wall. Its
        // tiled part runs from -0.3 to 1.4 m and its fabric part from 1.4 m up to H, matching the
        // wall pieces.
        for (int x = 0; x <= b; x++)
            for (int z = 0; z <= b; z++)
                if (wallAt[x, z])
                {
                    var p = new Vector3(x * T - half, 0, z * T - half);
                    var dox = new Vector3(t + .04f, 1.7f, t + .04f);
                    Block(root, "Post", p + Vector3.up * (.55f), dox, poolTile, layer);
                    Block(root, "Post", p + Vector3.up * ((1.4f + H) / 2f),
                        new Vector3(t + .04f, H - 1.4f, t + .04f), fabric, layer);
                }

        // the arrival tile stays clear
        Keep(PoolTileCenter(c, 0), new Vector2(T, T));

        // pools
        foreach (var box in boxes) BuildPool(box);

        // lights over every second tile of each pool, and over most open tiles; drains and
        // scattered furniture on the open tiles
        var lit = new bool[b, b];
        // Each box lights every second tile in both directions from a random start of 0 or 1; a 3
        // by 3 box starting at 0 on both axes gets four lights.
        foreach (var box in boxes)
            for (int x = box.xMin + rng.Next(2); x < box.xMax; x += 2)
                for (int z = box.yMin + rng.Next(2); z < box.yMax; z += 2)
                {
                    lit[x, z] = true;
                    PoolLight(root, PoolTileCenter(x, z), layer);
                }
        for (int x = 0; x < b; x++)
            for (int z = 0; z < b; z++)
                if (cells[x, z] < 0)
                {
                    var centre = PoolTileCenter(x, z);
                    bool arr = x == c && z == 0;
                    // The arrival tile always gets a light and skips the Chance draw; other open
                    // tiles are lit 60 percent of the time.
                    if (!lit[x, z] && (arr || Chance(0.6)))
                        PoolLight(root, centre, layer);

                    // pad lowers drains and furniture onto the sunken floor of a wet tile, whose
                    // top is at -0.2.
                    float pad = wet[x, z] ? -0.2f : 0f;
                    if (Chance(0.25))
                        NoShadow(Block(root, "Drain", centre + new Vector3(R(-1, 1), pad + 0.004f, R(-1, 1)), new Vector3(0.3f, 0.008f, 0.3f), radioGrille, layer));

                    // the arrival tile gets no furniture
                    if (arr || !Chance(0.45)) continue;

                    // Up to four tries per tile, each building a new piece of random kind and
                    // position; the loop stops at the first one Place accepts. Rejected pieces are
                    // destroyed, so a tile can end up with none.
                    for (int k = 0; k < 4; k++)
                    {
                        var fp = centre + new Vector3(R(-1.2f, 1.2f), pad, R(-1.2f, 1.2f));
                        var yaw = rng.Next(4) * 90f + R(-15f, 15f);
                        var piece = Group(root, "Left", fp, yaw, layer);
                        switch (rng.Next(7))
                        {
                            case 0:
                                Lounger(piece, layer);
                                if (Chance(0.4)) Towels(Group(piece, "Towels", new Vector3(0, 0.39f, 0.55f), R(-20, 20f), layer), rng, layer);
                                break;
                            case 1:
                                // Two to five chairs are stacked 0.09 m apart, and only the bottom
                                // one gets true for the last argument.
                                int seats = 2 + rng.Next(4);
                                for (int s = 0; s < seats; s++)
                                    LiningChair(Group(piece, "Chair", new Vector3(0, s * 0.09f, 0f), R(-4f, 4f), layer), redPlastic, layer, s == 0);
                                break;
                            case 2: Towels(piece, rng, layer); break;
                            case 3: WetFloorSign(piece, layer); break;
                            case 4: FlipFlops(piece, rng, layer); break;
                            case 5: Ring(piece, new Vector3(0, 0.08f, 0), rng, layer, false); break;
                            default:
                                PoolTable(piece, layer);
                                // The bound is redrawn on every pass, so the first chair is always
                                // built and a second one half the time, 150 degrees round the
                                // table and 0.7 m out.
                                for (int k2 = 0; k2 < 1 + rng.Next(2); k2++)
                                    LiningChair(Group(piece, "Chair",
                                            Quaternion.Euler(0, k2 * 150f + R(-20f, 20f), 0) * new Vector3(0, 0, 0.7f),
                                            k2 * 150f + SpawnFacing + R(-25f, 25f), layer),
                                        redPlastic, layer, true);
                                break;
                        }
                        if (Place(piece, .1f)) break;
                    }
                }
        // crawl is assigned only at the entrance wall on the south outer edge.
        return crawl;
    }

    // A wall section: tiles below, fabric above, and a red rail on both faces where they meet.
    void PoolWallPiece(GameObject g, float c, float length, int layer, bool lower = true)
    {
        const float thick = 0.3f;
        const float height = 4.2f, step = 1.4f;
        // Tiles run from -0.3 to 1.4 m and fabric from 1.4 to 4.2 m, with a rail at 1.4 m on each
        // face 0.16 m from the centre line. c shifts the section along its local x, and lower =
        // false drops only the tiles.
        if (lower) Block(g, "Tiles", new Vector3(c, (step - thick) / 2f, 0), new Vector3(length, step + thick, thick), poolTile, layer);
        Block(g, "Fabric", new Vector3(c, (step + height) / 2f, 0), new Vector3(length, height - step, thick), fabric, layer);
        foreach (float s in new[] { -1f, 1f })
            NoShadow(Block(g, "Rail",
                new Vector3(c, step, s * (thick / 2 + 0.01f)), new Vector3(length, 0.07f, 0.02f), redPlastic, layer, false));
    }
}
