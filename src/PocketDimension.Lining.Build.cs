/*
 * Generates the inside of the pocket space as a coroutine that runs in frame-sized stages. It
 * first carves a randomized depth-first maze over a square tile grid, then opens rectangular rooms
 * and a few random loops, and only after that turns the joint flags into floor, walls, lights,
 * furniture, fake doors and props. A shared list of reserved floor rectangles, `taken`, fills up
 * in build order: holes, walls, the closet, pillars, the entrance, furniture, fake doors and then
 * props. Each later placement therefore only avoids what was reserved before it. The local helpers
 * all draw from the same `rng`, so changing the order of steps changes the whole layout for a
 * given seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // Builds the lining a few steps per frame: a carved maze of tiles with open rooms,
    // walls along every closed joint, then lights, furniture, fake doors and props.
    private IEnumerator BuildLining(GameObject root, int cell, System.Random rng, int layer)
    {
        // openX[x, z] marks the joint between tiles (x, z) and (x + 1, z) as open, and openZ[x, z]
        // marks the joint between (x, z) and (x, z + 1), as the carving step below writes them.
        var openX = new bool[LiningTiles, LiningTiles];
        var openZ = new bool[LiningTiles, LiningTiles];
        var visited = new bool[LiningTiles, LiningTiles];
        var stack = new Stack<(int x, int z)>();
        // Carving starts on the entrance tile in row 0, so every tile the walk reaches is
        // connected back to the entrance.
        stack.Push((LiningEntranceTile, 0));
        visited[LiningEntranceTile, 0] = true;
        var dirs = new List<(int dx, int dz)>(4);
        while (stack.Count > 0)
        {
            // Peek rather than Pop keeps the current tile on the stack until it has no unvisited
            // neighbour, which gives the backtracking of a depth-first maze.
            var (x, z) = stack.Peek();
            dirs.Clear();
            if (x > 0 && !visited[x - 1, z]) dirs.Add((-1, 0));
            if (x < 14 && !visited[x + 1, z]) dirs.Add((1, 0));
            if (z > 0 && !visited[x, z - 1]) dirs.Add((0, -1));
            if (z < 14 && !visited[x, z + 1]) dirs.Add((0, 1));
            if (dirs.Count == 0)
            {
                stack.Pop();
                continue;
            }
            // For example, at (3, 4) with only the east and north neighbours unvisited, dirs holds
            // (1, 0) and (0, 1); picking (0, 1) opens openZ[3, 4] and moves to (3, 5).
            var (dx, dz) = dirs[rng.Next(dirs.Count)];
            if (dx == 1) openX[x, z] = true;
            else if (dx == -1) openX[x - 1, z] = true;
            else if (dz == 1) openZ[x, z] = true;
            else openZ[x, z - 1] = true;
            // Marking the tile before pushing it ensures no tile is ever pushed twice.
            visited[x + dx, z + dz] = true;
            stack.Push((x + dx, z + dz));
        }

        // Open rooms: every joint inside a room is open.
        var inRoom = new bool[LiningTiles, LiningTiles];
        var rooms = new List<RectInt>();
        for (int i = 0; i < 7; i++)
        {
            int w = rng.Next(3, 6);
            int d = rng.Next(3, 6);
            // The z origin starts at 1, so rooms never cover row 0 and the entrance tile always
            // stays a hallway tile. Rooms may overlap each other.
            var room = new RectInt(rng.Next(0, LiningTiles - w + 1), rng.Next(1, LiningTiles - d + 1), w, d);
            rooms.Add(room);
            for (int x = room.xMin; x < room.xMax; x++)
            {
                for (int z = room.yMin; z < room.yMax; z++)
                {
                    inRoom[x, z] = true;
                    // Only joints strictly inside the rectangle are opened; the border joints keep
                    // whatever state the maze gave them.
                    if (x < room.xMax - 1) openX[x, z] = true;
                    if (z < room.yMax - 1) openZ[x, z] = true;
                }
            }
        }

        // A few extra openings make loops.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                // Chance only draws from rng when the joint is still closed, so the number of
                // draws here depends on the carved maze.
                if (x < 14 && !openX[x, z] && Chance(0.05f)) openX[x, z] = true;
                if (z < 14 && !openZ[x, z] && Chance(0.05f)) openZ[x, z] = true;
            }
        }
        yield return null;

        liningMaze = (openX, openZ);
        float t = LiningWall;
        float h3 = LiningTall;
        float span = 60f;
        var taken = new List<Rect>();
        // The secret tile is a column in the last row: the X-wall scan leaves a gap at that column
        // on the far edge, and the closet is built at that column on row 14.
        int secretTile = ChooseSecretTile(inRoom, openX, openZ, rng);
        var runs = new List<(Vector3 mid, bool alongX, float length)>();
        var doorFronts = new List<Rect>();
        List<Rect> holes = ChooseLiningHoles(rng, secretTile);
        // Each hole is padded by 0.35 on every side, so nothing is placed within that distance of
        // a hole.
        foreach (Rect hole in holes)
            taken.Add(new Rect(hole.xMin - 0.35f, hole.yMin - 0.35f, hole.width + 0.7f, hole.height + 0.7f));
        LiningFloor(root, holes, layer);
        foreach (Rect hole in holes)
            LiningHole(root, hole, rng, layer);
        // A child Random seeded from one draw keeps the main rng sequence the same no matter how
        // many values the floor marks consume.
        LiningFloorMarks(root, holes, new System.Random(rng.Next()), layer);
        Block(root, "Ceiling", new Vector3(0f, h3 + t / 2f, 0f), new Vector3(span + 2f * t, t, span + 2f * t), fabric, layer, true);

        // Walls running along X, one row of joints per frame.
        for (int row = 0; row <= LiningTiles; row++)
        {
            int start = -1;
            for (int x = 0; x <= LiningTiles; x++)
            {
                // Edge rows are always wall, and inner rows are wall wherever the joint below is
                // closed, except at the secret gap. Running x up to LiningTiles makes that last
                // step non-wall, which closes any run still open at the end of the row.
                bool wall = x < LiningTiles
                    && (row == 0 || row == LiningTiles || !openZ[x, row - 1])
                    && (row != LiningTiles || x != secretTile);
                // start holds the first joint of the current closed stretch; for example, closed
                // joints at x = 2, 3 and 4 followed by an open one at x = 5 give a single wall
                // from joint edge 2 to edge 5.
                if (wall && start < 0) start = x;
                if (!wall && start >= 0)
                {
                    // Joint indices map to positions as index * LiningTile - LiningHalf.
                    float zPos = row * LiningTile - LiningHalf;
                    Run(new Vector3(start * LiningTile - LiningHalf, 0f, zPos), new Vector3(x * LiningTile - LiningHalf, 0f, zPos));
                    start = -1;
                }
            }
            yield return null;
        }

        // Walls running along Z.
        for (int col = 0; col <= LiningTiles; col++)
        {
            int start = -1;
            for (int z = 0; z <= LiningTiles; z++)
            {
                // Same run scan for walls along Z; the secret gap only exists on the X-aligned far
                // edge.
                bool wall = z < LiningTiles && (col == 0 || col == LiningTiles || !openX[col - 1, z]);
                if (wall && start < 0) start = z;
                if (!wall && start >= 0)
                {
                    float xPos = col * LiningTile - LiningHalf;
                    Run(new Vector3(xPos, 0f, start * LiningTile - LiningHalf), new Vector3(xPos, 0f, z * LiningTile - LiningHalf));
                    start = -1;
                }
            }
            yield return null;
        }

        // Passing Run and Reserve lets the closet's walls join runs and taken like every other
        // wall.
        BuildSecretCloset(root, cell, LiningTileCenter(secretTile, 14), Run, Reserve, doorFronts, layer);
        yield return null;

        CeilingSeams(root, layer);
        CeilingThreads(root, rng, layer);
        yield return null;

        // Pillars where four room tiles meet.
        for (int x = 1; x < LiningTiles; x++)
        {
            for (int z = 1; z < LiningTiles; z++)
            {
                // A pillar needs all four surrounding tiles inside rooms and all four joints
                // meeting at that corner open. For example, openX[x - 1, z - 1] is the joint
                // between (x - 1, z - 1) and (x, z - 1).
                if (inRoom[x - 1, z - 1] && inRoom[x, z - 1] && inRoom[x - 1, z] && inRoom[x, z]
                    && openX[x - 1, z - 1] && openX[x - 1, z] && openZ[x - 1, z - 1] && openZ[x, z - 1]
                    && Chance(0.45f))
                {
                    var pos = new Vector3(x * LiningTile - LiningHalf, h3 / 2f, z * LiningTile - LiningHalf);
                    Block(root, "Pillar", pos, new Vector3(0.4f, h3, 0.4f), redPlastic, layer, true);
                    Reserve(pos, new Vector2(0.4f, 0.4f));
                }
            }
        }
        yield return null;

        Vector3 entrance = LiningTileCenter(LiningEntranceTile, 0);
        // The fabric door sits on the south edge, inset by half a wall thickness so it lines up
        // with the boundary wall.
        Collider door = BuildFabricDoor(root, new Vector3(entrance.x, 0f, -LiningHalf + t / 2f), HomeArrivalYaw, layer);
        // The whole entrance tile is reserved, so no furniture, pillar or prop can land on it
        // later.
        Reserve(entrance, new Vector2(LiningTile, LiningTile));

        // Room lights on every other tile, never next to another light.
        var lit = new bool[LiningTiles, LiningTiles];
        foreach (RectInt room in rooms)
        {
            // Within a room, the stride of 2 with a random start of 0 or 1 spaces lights apart;
            // the check below only looks at the neighbours on the lower x and lower z sides, which
            // matters where rooms overlap.
            for (int x = room.xMin + rng.Next(2); x < room.xMax; x += 2)
            {
                for (int z = room.yMin + rng.Next(2); z < room.yMax; z += 2)
                {
                    if (!lit[x, z] && (x <= 0 || !lit[x - 1, z]) && (z <= 0 || !lit[x, z - 1]))
                    {
                        lit[x, z] = true;
                        LiningLight(root, LiningTileCenter(x, z) + new Vector3(Range(-0.6f, 0.6f), 0f, Range(-0.6f, 0.6f)), true, rng, layer);
                    }
                }
            }
            yield return null;
        }

        // Hallway lights; the entrance tile is always lit.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                // The entrance tile always passes this test because rooms never reach row 0, and
                // short-circuiting skips the Chance draw for that tile.
                if (!inRoom[x, z] && !lit[x, z] && ((x == LiningEntranceTile && z == 0) || Chance(0.3f)))
                {
                    lit[x, z] = true;
                    LiningLight(root, LiningTileCenter(x, z), false, rng, layer);
                }
            }
            yield return null;
        }

        // Room furniture.
        foreach (RectInt room in rooms)
        {
            // Integer division sets the count: a 3x3 room gets 3 + 9 / 4 = 5 pieces and a 5x5 room
            // gets 3 + 25 / 4 = 9.
            int count = 3 + room.width * room.height / 4;
            for (int i = 0; i < count; i++)
            {
                // Each piece gets up to 8 placements; a rejected one is destroyed, and if all 8
                // fail the piece is simply skipped.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    Vector3 pos = LiningTileCenter(rng.Next(room.xMin, room.xMax), rng.Next(room.yMin, room.yMax))
                        + new Vector3(Range(-1.1f, 1.1f), 0f, Range(-1.1f, 1.1f));
                    // 60% of pieces snap to a multiple of HomeArrivalYaw with ±6 jitter; the rest
                    // get a uniform yaw in Range(0, DoorSpeed).
                    float yaw = Chance(0.6f) ? rng.Next(4) * HomeArrivalYaw + Range(-6f, 6f) : Range(0f, DoorSpeed);
                    GameObject piece = Furniture(root, pos, yaw, rng, layer, false);
                    if (Fits(piece, TubSide)) break;
                    DestroyImmediate(piece);
                }
            }
            yield return null;
        }

        // Dead ends get a piece facing the only way in.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                if (inRoom[x, z] || (x == LiningEntranceTile && z == 0)) continue;
                int exits = 0;
                float facing = 0f;
                // Each open side overwrites facing, so when exits ends at 1 it holds the angle for
                // the single open side. For example, a tile whose only opening is to the west
                // faces HomeArrivalYaw.
                if (x > 0 && openX[x - 1, z]) { exits++; facing = HomeArrivalYaw; }
                if (x < 14 && openX[x, z]) { exits++; facing = 270f; }
                if (z > 0 && openZ[x, z - 1]) { exits++; facing = 0f; }
                if (z < 14 && openZ[x, z]) { exits++; facing = 180f; }
                if (exits == 1 && Chance(0.3f))
                {
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        GameObject piece = Furniture(root, LiningTileCenter(x, z) + new Vector3(Range(-0.5f, 0.5f), 0f, Range(-0.5f, 0.5f)), facing, rng, layer, true);
                        if (Fits(piece, TubSide)) break;
                        DestroyImmediate(piece);
                    }
                }
            }
            yield return null;
        }

        // Fake doors on room walls that face a closed hallway.
        int fakeDoors = 0;
        // The loop makes up to PocketBloodOnWalls random tries and stops early once 6 doors exist.
        for (int i = 0; i < PocketBloodOnWalls && fakeDoors < 6; i++)
        {
            int x = rng.Next(LiningTiles);
            int z = rng.Next(1, LiningTiles);
            // z starts at 1 so z - 1 is always valid. The tile must be in a room, with its south
            // joint closed and its south neighbour outside every room.
            if (inRoom[x, z] && !openZ[x, z - 1] && !inRoom[x, z - 1])
            {
                Vector3 pos = LiningTileCenter(x, z) + new Vector3(Range(-0.8f, 0.8f), 0f, -2f);
                // front covers 1.2 units across and t / 2 + 0.7 deep from the door position toward
                // the room.
                var front = new Rect(pos.x - 0.6f, pos.z, 1.2f, t / 2f + 0.7f);
                // The check skips the closed joint's own wall and tests only the room side in front of it.
                var clear = new Rect(front.x, pos.z + t, front.width, front.yMax - (pos.z + t));
                if (!taken.Exists(r => r.Overlaps(clear)))
                {
                    FakeDoor(root, pos, layer);
                    // The front goes into doorFronts as well as taken, so the wall-detail pass
                    // receives each door's area.
                    taken.Add(front);
                    doorFronts.Add(front);
                    fakeDoors++;
                }
            }
        }
        yield return null;

        // runs also holds the closet walls made through Run, and each run gets its own frame.
        foreach (var run in runs)
        {
            DetailWall(root, run.mid, run.alongX, run.length, doorFronts, rng, layer);
            yield return null;
        }

        LiningBlood(root, holes, new System.Random(rng.Next()), layer);
        EnsurePropTemplates();
        realPropsBuilding.Clear();
        // lootRng is seeded from LootDay rather than from rng, so the real-or-fake decision for
        // each fitted prop follows its own sequence.
        var lootRng = new System.Random(LayoutRandom(60601 + LootDay * 1009));
        if (propTemplates.Count > 0)
        {
            for (int i = 0; i < 30; i++)
            {
                int x = rng.Next(LiningTiles);
                int z = rng.Next(LiningTiles);
                if (x == LiningEntranceTile && z == 0) continue;
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    Vector3 pos = LiningTileCenter(x, z) + new Vector3(Range(CalendarX, 1.4f), 0f, Range(CalendarX, 1.4f));
                    int pick = rng.Next(propTemplates.Count);
                    GameObject prop = DropProp(root, propTemplates[pick], pos, Range(0f, DoorSpeed), layer);
                    if (Fits(prop, 0.03f))
                    {
                        if (lootRng.NextDouble() < LiningRealChance)
                        {
                            // A real prop is recorded as its item and position and its model is
                            // removed, but its footprint stays in taken because Fits already
                            // reserved it.
                            realPropsBuilding.Add((propItems[pick], pos));
                            DestroyImmediate(prop);
                        }
                        break;
                    }
                    DestroyImmediate(prop);
                }
                yield return null;
            }
        }
        // The door is only published after every stage has finished.
        liningDoorBuilt = door;

        float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        bool Chance(float p) => rng.NextDouble() < p;

        void Reserve(Vector3 center, Vector2 size) =>
            taken.Add(new Rect(center.x - size.x / 2f, center.z - size.y / 2f, size.x, size.y));

        // The combined renderer bounds plus margin form a floor footprint, and the piece is
        // rejected if that footprint overlaps any reserved rectangle. On success the footprint is
        // reserved, so later pieces avoid it.
        bool Fits(GameObject piece, float margin)
        {
            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>();
            // A piece without renderers is accepted without reserving any space.
            if (renderers.Length == 0) return true;
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer rend in renderers)
                bounds.Encapsulate(rend.bounds);
            Vector3 center = root.transform.InverseTransformPoint(bounds.center);
            var footprint = new Rect(center.x - bounds.extents.x - margin, center.z - bounds.extents.z - margin,
                bounds.size.x + 2f * margin, bounds.size.z + 2f * margin);
            if (taken.Exists(r => r.Overlaps(footprint))) return false;
            taken.Add(footprint);
            return true;
        }

        void Run(Vector3 from, Vector3 to)
        {
            // The axis is chosen by the larger coordinate difference. Adding t to the length makes
            // neighbouring walls overlap at their corners.
            bool alongX = Mathf.Abs(to.x - from.x) > Mathf.Abs(to.z - from.z);
            float length = Vector3.Distance(from, to);
            Vector3 mid = (from + to) / 2f;
            Block(root, "Wall", mid + Vector3.up * (h3 / 2f),
                alongX ? new Vector3(length + t, h3, t) : new Vector3(t, h3, length + t), fabric, layer, true);
            Reserve(mid, alongX ? new Vector2(length + t, t) : new Vector2(t, length + t));
            runs.Add((mid, alongX, length));
        }
    }
}
