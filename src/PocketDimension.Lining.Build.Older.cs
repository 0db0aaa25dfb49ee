/*
 * Builds and manages the lining, a maze behind each pocket-dimension room. LiningDoorLook sets a
 * look flag and cursor tip for the tunnel door or lining door in the player's cell, and
 * HandleLiningDoorInteract consumes and clears that flag, moving the player inside a FadeThrough
 * callback. UpdateLinings keeps a last-used time per cell and tears down linings idle for more
 * than ten seconds. EnsureLining builds a lining on demand from a seed derived from the cell
 * index. BuildLining carves a depth-first maze, opens halls and loops, then places walls, closet,
 * pillars, door, lights, furniture, fake doors and props against one shared list of reserved floor
 * rectangles.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // ---------------------------------------------------------------------
    // The lining - a maze of stitched fabric behind each room, reached through the tunnel door.
    // ---------------------------------------------------------------------

    private bool LiningDoorLook(PlayerControllerB player, Collider looked)
    {
        // CellAt gives a negative value when the player is in no room cell, and then no door
        // prompt is shown.
        int cell = CellAt(player.transform.position);
        if (cell < 0) return false;

        // The tunnel door is checked first; this method only sets the flags, and
        // HandleLiningDoorInteract clears both after use.
        if (tunnelDoors.TryGetValue(cell, out var tunnelDoor) && looked == tunnelDoor)
        {
            lookingAtTunnelDoor = true;
        }
        else if (linings.TryGetValue(cell, out var lining) && looked == lining.Door)
        {
            lookingAtLiningDoor = true;
        }
        else
        {
            return false;
        }

        player.cursorTip.text = lookingAtTunnelDoor
            ? "Go through : [" + InteractKey() + "]"
            : "Go back : [" + InteractKey() + "]";
        return true;
    }

    private bool HandleLiningDoorInteract(PlayerControllerB player)
    {
        if (!lookingAtTunnelDoor && !lookingAtLiningDoor) return false;

        int cell = CellAt(player.transform.position);
        // Returns true even when it refuses, so the press is swallowed rather than handed to other
        // handlers while the player is mid-animation or outside any cell.
        if (cell < 0 || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation) return true;

        if (lookingAtTunnelDoor)
        {
            // With NoLore set, the tunnel door does nothing but still consumes the press.
            if (NoLore) return true;
            Rustle(player.transform.position);
            // Building and moving happen inside the callback given to FadeThrough.
            FadeThrough(() =>
            {
                EnsureLining(cell);
                // Stamping the time here keeps UpdateLinings from tearing the new lining down
                // before the player is counted as standing in it.
                liningLastUsed[cell] = Time.unscaledTime;
                Move(player, LiningArrival(cell), 0f, true, MoveKind.Snap);
                Rustle(LiningArrival(cell));
            }, 0f, false, 0f);
        }
        else
        {
            Rustle(player.transform.position);
            FadeThrough(() =>
            {
                EnsureRoom(cell);
                // The way back lands at the tunnel arrival facing 270° when the room has a live
                // tunnel door, otherwise at the room's spawn point with SpawnFacing.
                bool viaTunnel = tunnelDoors.TryGetValue(cell, out var door) && door != null;
                var arrival = viaTunnel ? TunnelArrival(cell) : SpawnPoint(cell);
                Move(player, arrival, viaTunnel ? 270f : SpawnFacing, true, MoveKind.Snap);
                Rustle(arrival);
            }, 0f, false, 0f);
        }

        // Both flags are cleared so the next press needs a fresh look.
        lookingAtTunnelDoor = lookingAtLiningDoor = false;
        return true;
    }

    private void Rustle(Vector3 at)
    {
        // The dedicated fabric clip is preferred; OpenClip is the quieter fallback with different
        // arguments, and both play one unit above the given point.
        if (fabricDoorClip != null)
        {
            PlayAt(at + Vector3.up, fabricDoorClip, 0.7f, 1f);
            return;
        }
        if (OpenClip != null) PlayAt(at + Vector3.up, OpenClip, 0.35f, 0.55f);
    }

    private void UpdateLinings()
    {
        // Without a StartOfRound instance no times are refreshed and only the teardown pass runs.
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (var player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                // LiningAt gives a negative value when the player is inside no lining.
                int cell = LiningAt(player.transform.position);
                if (cell < 0) continue;
                liningLastUsed[cell] = Time.unscaledTime;
                // Rebuilds the lining if it was torn down or its root was destroyed.
                EnsureLining(cell);
            }
        }

        // A lining nobody has stood in for ten seconds is torn down.
        List<int>? stale = null;
        // A lining with no recorded time counts as stale at once. For example, last used at 100 s,
        // it is removed once the clock passes 110 s (110.5 − 100 = 10.5 > 10).
        foreach (var pair in linings)
        {
            if (!liningLastUsed.TryGetValue(pair.Key, out var at) || Time.unscaledTime - at > 10f)
            {
                // The list is made lazily so idle frames allocate nothing, and removal waits until
                // after the loop because the dictionary cannot change while it is enumerated.
                stale ??= new List<int>();
                stale.Add(pair.Key);
            }
        }
        if (stale == null) return;
        foreach (var cell in stale)
        {
            // The root may already be destroyed, so Destroy is only called on a live object.
            if (linings[cell].Root != null) Destroy(linings[cell].Root);
            linings.Remove(cell);
            liningLastUsed.Remove(cell);
        }
    }

    private void DestroyLinings()
    {
        foreach (var lining in linings.Values)
        {
            if (lining.Root != null) Destroy(lining.Root);
        }
        linings.Clear();
        liningLastUsed.Clear();
    }

    private void EnsureLining(int cell)
    {
        // An entry whose root was destroyed falls through and is rebuilt.
        if (linings.TryGetValue(cell, out var existing) && existing.Root != null) return;
        if (NoLore) return;
        EnsureMaterials();
        EnsureCutEdge();
        EnsureLiningMaterials();
        // The shared parent is created once and marked DontDestroyOnLoad so linings survive scene
        // loads.
        if (roomRoot == null)
        {
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            DontDestroyOnLoad(roomRoot);
        }

        var layer = RoomLayer;
        var root = new GameObject($"BagLining{cell}") { layer = layer };
        root.transform.SetParent(roomRoot.transform, false);
        root.transform.position = LiningCenter(cell);

        // The seed depends only on the cell: cell 0 gives 90210, and cell 1 gives 90210 + 7919 =
        // 98129.
        var rng = new System.Random(90210 + cell * 7919);
        // closetBuilt is cleared before and after the build, so the value read here can only come
        // from this BuildLining call.
        closetBuilt = null;
        var door = BuildLining(root, cell, rng, layer);
        var closet = closetBuilt;
        closetBuilt = null;
        // For cells in bedMoved, the bed is placed 0.8 units back from its home position.
        if (closet != null && bedMoved.Contains(cell))
            closet.Bed.localPosition = closet.BedHome + Vector3.back * 0.8f;

        linings[cell] = new Lining { Root = root, Door = door, Closet = closet };
        // Loot and patchwork are added after the lining is registered in linings.
        HostLiningLoot(cell, root);
        BuildPatchwork(root, layer);
        Plugin.Log.LogInfo($"Built the lining behind room {cell}.");
    }

    private Collider BuildLining(GameObject root, int cell, System.Random rng, int layer)
    {
        const float Tile = 4f;
        // The entrance is the middle column of row 0 by integer division; for example, 11 tiles
        // gives column 5.
        int entrance = LiningTiles / 2;

        // openX[x, z] joins tile (x, z) to (x + 1, z); openZ[x, z] joins it to (x, z + 1).
        var openX = new bool[LiningTiles, LiningTiles];
        // visited marks tiles the maze generator has already reached.
        var openZ = new bool[LiningTiles, LiningTiles];
        var visited = new bool[LiningTiles, LiningTiles];

        // A depth-first maze, grown from the entrance tile.
        var stack = new Stack<(int x, int z)>();
        // Recursive backtracker: peek the top tile, open a passage to a random unvisited neighbour
        // and push it, and pop when none is left. This visits every tile once and leaves a
        // spanning tree.
        stack.Push((entrance, 0));
        visited[entrance, 0] = true;
        var options = new List<(int dx, int dz)>(4);
        while (stack.Count > 0)
        {
            var (x, z) = stack.Peek();
            options.Clear();
            if (x > 0 && !visited[x - 1, z]) options.Add((-1, 0));
            if (x < LiningTiles - 1 && !visited[x + 1, z]) options.Add((1, 0));
            if (z > 0 && !visited[x, z - 1]) options.Add((0, -1));
            if (z < LiningTiles - 1 && !visited[x, z + 1]) options.Add((0, 1));
            if (options.Count == 0)
            {
                stack.Pop();
                continue;
            }

            var (dx, dz) = options[rng.Next(options.Count)];
            // Each passage is stored on the lower-index tile of the pair, so a step toward −x
            // opens openX[x − 1, z].
            if (dx == 1) openX[x, z] = true;
            else if (dx == -1) openX[x - 1, z] = true;
            else if (dz == 1) openZ[x, z] = true;
            else openZ[x, z - 1] = true;
            visited[x + dx, z + dz] = true;
            stack.Push((x + dx, z + dz));
        }

        // Open halls carved through the maze.
        var inRoom = new bool[LiningTiles, LiningTiles];
        var halls = new List<RectInt>();
        for (int i = 0; i < 7; i++)
        {
            int width = rng.Next(3, 6);
            int depth = rng.Next(3, 6);
            // Halls are 3 to 5 tiles per side because Next's upper bound is exclusive. They start
            // at z ≥ 1, so the entrance row is never part of a hall, and they may overlap one
            // another.
            var hall = new RectInt(rng.Next(0, LiningTiles - width + 1), rng.Next(1, LiningTiles - depth + 1), width, depth);
            halls.Add(hall);
            for (int x = hall.xMin; x < hall.xMax; x++)
            {
                for (int z = hall.yMin; z < hall.yMax; z++)
                {
                    inRoom[x, z] = true;
                    // Every edge inside a hall is opened; edges on the hall's border keep whatever
                    // the maze gave them.
                    if (x < hall.xMax - 1) openX[x, z] = true;
                    if (z < hall.yMax - 1) openZ[x, z] = true;
                }
            }
        }

        // A few loops, so the maze isn't a perfect tree.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                // Each still-closed interior edge gets a 5% chance to open.
                if (x < LiningTiles - 1 && !openX[x, z] && Chance(0.05f)) openX[x, z] = true;
                if (z < LiningTiles - 1 && !openZ[x, z] && Chance(0.05f)) openZ[x, z] = true;
            }
        }
        // The finished passage grids are kept in liningMaze after the build.
        liningMaze = (openX, openZ);

        float thick = 0.3f;
        float tall = LiningTall;
        // The grid is centred on the root. For example, 10 tiles gives size 40 and half 20, so
        // tile column 0 spans x from −20 to −16.
        float size = LiningTiles * Tile;
        float half = size / 2f;
        var taken = new List<Rect>();
        int secret = ChooseSecretTile(inRoom, openX, openZ, rng);
        var runs = new List<(Vector3, bool, float)>();
        var keepClear = new List<Rect>();

        // Floor and ceiling reach one wall thickness past the outer walls on each side.
        Block(root, "Floor", new Vector3(0f, -thick / 2f, 0f), new Vector3(size + 2f * thick, thick, size + 2f * thick), cutEdge, layer, true);
        Block(root, "Ceiling", new Vector3(0f, tall + thick / 2f, 0f), new Vector3(size + 2f * thick, thick, size + 2f * thick), fabric, layer, true);

        // Walls running along x: the two outer rows and every closed passage; the back row
        // leaves a gap at the secret tile.
        for (int row = 0; row <= LiningTiles; row++)
        {
            int start = -1;
            for (int col = 0; col <= LiningTiles; col++)
            {
                // Line `row` lies between tile rows row − 1 and row. It is solid on the outer rows
                // or where that passage is closed, and the back row leaves a gap at the secret
                // tile.
                bool solid = col < LiningTiles
                    && (row == 0 || row == LiningTiles || !openZ[col, row - 1])
                    && !(row == LiningTiles && col == secret);
                // Consecutive solid segments merge into one wall; running col to LiningTiles
                // flushes the last run, since that column is never solid.
                if (solid && start < 0) start = col;
                if (!solid && start >= 0)
                {
                    float z = row * Tile - half;
                    Wall(new Vector3(start * Tile - half, 0f, z), new Vector3(col * Tile - half, 0f, z));
                    start = -1;
                }
            }
        }

        // Walls running along z.
        for (int col = 0; col <= LiningTiles; col++)
        {
            int start = -1;
            for (int row = 0; row <= LiningTiles; row++)
            {
                // Same merging as above, for the lines between tile columns.
                bool solid = row < LiningTiles
                    && (col == 0 || col == LiningTiles || !openX[col - 1, row]);
                if (solid && start < 0) start = row;
                if (!solid && start >= 0)
                {
                    float x = col * Tile - half;
                    Wall(new Vector3(x, 0f, start * Tile - half), new Vector3(x, 0f, row * Tile - half));
                    start = -1;
                }
            }
        }

        // The closet sits on the secret tile in the back row and receives the local Wall and
        // Reserve functions, so its walls join runs and its space joins taken.
        BuildSecretCloset(root, cell, LiningTileCenter(secret, LiningTiles - 1), Wall, Reserve, keepClear, layer);
        CeilingSeams(root, layer);

        // Pillars where four open hall tiles meet.
        for (int x = 1; x < LiningTiles; x++)
        {
            for (int z = 1; z < LiningTiles; z++)
            {
                // All four tiles around the corner must be hall tiles, and the four edges meeting
                // at that corner must be open; a pillar then appears with 45% chance.
                if (inRoom[x - 1, z - 1] && inRoom[x, z - 1] && inRoom[x - 1, z] && inRoom[x, z]
                    && openX[x - 1, z - 1] && openX[x - 1, z] && openZ[x - 1, z - 1] && openZ[x, z - 1]
                    && Chance(0.45f))
                {
                    var at = new Vector3(x * Tile - half, tall / 2f, z * Tile - half);
                    Block(root, "Pillar", at, new Vector3(0.4f, tall, 0.4f), redPlastic, layer, true);
                    Reserve(at, new Vector2(0.4f, 0.4f));
                }
            }
        }

        var entranceCenter = LiningTileCenter(entrance, 0);
        // The door stands on the front wall at z = −half, inset by half a wall thickness.
        var door = BuildFabricDoor(root, new Vector3(entranceCenter.x, 0f, -half + thick / 2f), 90f, layer);
        // The whole entrance tile is reserved so nothing is placed in front of the door.
        Reserve(entranceCenter, new Vector2(Tile, Tile));

        // Bright panels spread over the halls, never two side by side.
        var lit = new bool[LiningTiles, LiningTiles];
        foreach (var hall in halls)
        {
            // Panels go on every other tile from a random 0 or 1 offset, skipping tiles whose left
            // or lower neighbour is already lit.
            for (int x = hall.xMin + rng.Next(2); x < hall.xMax; x += 2)
            {
                for (int z = hall.yMin + rng.Next(2); z < hall.yMax; z += 2)
                {
                    if (lit[x, z]) continue;
                    if (x > 0 && lit[x - 1, z]) continue;
                    if (z > 0 && lit[x, z - 1]) continue;
                    lit[x, z] = true;
                    LiningLight(root, LiningTileCenter(x, z) + new Vector3(Range(-0.6f, 0.6f), 0f, Range(-0.6f, 0.6f)), true, rng, layer);
                }
            }
        }

        // Dimmer panels here and there in the corridors, and always one over the entrance.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                if (inRoom[x, z] || lit[x, z]) continue;
                // && binds tighter than ||, so the entrance tile is always lit: it lies in row 0,
                // which no hall covers, so it is never skipped.
                if (x == entrance && z == 0 || Chance(0.3f))
                {
                    lit[x, z] = true;
                    LiningLight(root, LiningTileCenter(x, z), false, rng, layer);
                }
            }
        }

        // Furniture strewn about the halls.
        foreach (var hall in halls)
        {
            // Integer division: a 3×3 hall gets 2 + 9/5 = 3 pieces, and a 5×5 hall gets 2 + 25/5 =
            // 7.
            int pieces = 2 + hall.width * hall.height / 5;
            for (int n = 0; n < pieces; n++)
            {
                // Each piece gets up to 8 tries; a rejected one is removed at once with
                // DestroyImmediate rather than at the end of the frame.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    var at = LiningTileCenter(rng.Next(hall.xMin, hall.xMax), rng.Next(hall.yMin, hall.yMax))
                        + new Vector3(Range(-1.1f, 1.1f), 0f, Range(-1.1f, 1.1f));
                    // 60% of pieces are axis-aligned with ±6° jitter; the rest take any yaw.
                    var piece = Furniture(root, at, Chance(0.6f) ? rng.Next(4) * 90f + Range(-6f, 6f) : Range(0f, 360f), rng, layer, false);
                    if (Claim(piece, 0.08f)) break;
                    DestroyImmediate(piece);
                }
            }
        }

        // A lone piece at some dead ends, facing the way in.
        for (int x = 0; x < LiningTiles; x++)
        {
            for (int z = 0; z < LiningTiles; z++)
            {
                if (inRoom[x, z]) continue;
                if (x == entrance && z == 0) continue;

                // The yaw comes from the last open edge found and is used only when there is
                // exactly one opening, so the piece faces the way in.
                int openings = 0;
                float yaw = 0f;
                if (x > 0 && openX[x - 1, z]) { openings++; yaw = 90f; }
                if (x < LiningTiles - 1 && openX[x, z]) { openings++; yaw = 270f; }
                if (z > 0 && openZ[x, z - 1]) { openings++; yaw = 0f; }
                if (z < LiningTiles - 1 && openZ[x, z]) { openings++; yaw = 180f; }
                // Chance is drawn only for dead ends, so how many random draws happen depends on
                // the layout.
                if (openings != 1 || !Chance(0.3f)) continue;

                for (int attempt = 0; attempt < 4; attempt++)
                {
                    var piece = Furniture(root, LiningTileCenter(x, z) + new Vector3(Range(-0.5f, 0.5f), 0f, Range(-0.5f, 0.5f)), yaw, rng, layer, true);
                    if (Claim(piece, 0.08f)) break;
                    DestroyImmediate(piece);
                }
            }
        }

        // Doors that lead nowhere, on hall walls that face a closed-off corridor.
        int fakeDoors = 0;
        for (int attempt = 0; attempt < 60 && fakeDoors < 6; attempt++)
        {
            int x = rng.Next(LiningTiles);
            int z = rng.Next(1, LiningTiles);
            // The tile must be in a hall, with its −z edge closed and the tile beyond outside any
            // hall, so a wall stands there with corridor behind it.
            if (!inRoom[x, z] || openZ[x, z - 1] || inRoom[x, z - 1]) continue;

            var at = LiningTileCenter(x, z) + new Vector3(Range(-0.8f, 0.8f), 0f, -Tile / 2f);
            // The rectangle covers the floor in front of the door on the hall side, 1.2 units
            // wide.
            var front = new Rect(at.x - 0.6f, at.z, 1.2f, thick / 2f + 0.7f);
            // At most 60 tries yield at most 6 fake doors; a spot overlapping any reserved
            // rectangle is skipped.
            if (taken.Exists(r => r.Overlaps(front))) continue;
            FakeDoor(root, at, layer);
            taken.Add(front);
            keepClear.Add(front);
            fakeDoors++;
        }

        // Wall runs gathered by Wall, including the closet's, are decorated last so they can avoid
        // every keepClear rectangle.
        foreach (var run in runs)
            DetailWall(root, run.Item1, run.Item2, run.Item3, keepClear, rng, layer);

        EnsurePropTemplates();
        // Props are placed only when templates exist: 30 random tiles, 5 positions each, never the
        // entrance tile, with a tighter 0.03 margin.
        if (propTemplates.Count > 0)
        {
            for (int i = 0; i < 30; i++)
            {
                int x = rng.Next(LiningTiles);
                int z = rng.Next(LiningTiles);
                if (x == entrance && z == 0) continue;
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    var at = LiningTileCenter(x, z) + new Vector3(Range(-1.4f, 1.4f), 0f, Range(-1.4f, 1.4f));
                    var prop = DropProp(root, propTemplates[rng.Next(propTemplates.Count)], at, Range(0f, 360f), layer);
                    if (Claim(prop, 0.03f)) break;
                    DestroyImmediate(prop);
                }
            }
        }

        return door;

        // These local functions capture rng, taken and runs, so every placement step shares one
        // random stream and one reservation list.
        bool Chance(float odds) => rng.NextDouble() < odds;

        float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        void Reserve(Vector3 center, Vector2 footprint) =>
            taken.Add(new Rect(center.x - footprint.x / 2f, center.z - footprint.y / 2f, footprint.x, footprint.y));

        void Wall(Vector3 from, Vector3 to)
        {
            // Direction follows the larger coordinate change, and the thickness added to the
            // length lets wall ends overlap at corners.
            bool alongX = Mathf.Abs(to.x - from.x) >= Mathf.Abs(to.z - from.z);
            float length = Vector3.Distance(from, to);
            var middle = (from + to) / 2f;
            var extent = alongX ? new Vector3(length + thick, tall, thick) : new Vector3(thick, tall, length + thick);
            Block(root, "Wall", middle + Vector3.up * (tall / 2f), extent, fabric, layer, true);
            runs.Add((from, alongX, length));
        }

        bool Claim(GameObject piece, float margin)
        {
            // Bounds start as a zero-size box at the pivot and grow over every child renderer; the
            // XZ footprint plus margin must miss every reserved rectangle, and on success it is
            // reserved.
            var bounds = new Bounds(piece.transform.position, Vector3.zero);
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
            var footprint = new Rect(bounds.min.x - margin, bounds.min.z - margin,
                bounds.size.x + 2f * margin, bounds.size.z + 2f * margin);
            if (taken.Exists(r => r.Overlaps(footprint))) return false;
            taken.Add(footprint);
            return true;
        }
    }

    private void LiningLight(GameObject root, Vector3 at, bool bright, System.Random rng, int layer)
    {
        EnsureLampMaterials();
        // The panel hangs from the ceiling at LiningTall and is turned 0° or 90° at random.
        var panel = Group(root, "CeilingPanel", new Vector3(at.x, LiningTall, at.z), rng.Next(2) * 90f, layer);
        NoShadow(Block(panel, "Housing", new Vector3(0f, -0.035f, 0f), new Vector3(1.2f, 0.07f, 0.5f), redPlastic, layer, false));
        var glow = Block(panel, "Panel", new Vector3(0f, -0.075f, 0f), new Vector3(1.05f, 0.012f, 0.36f), bulbGlass, layer, false);
        NoShadow(glow);

        var lightObject = new GameObject("LiningLight") { layer = layer };
        lightObject.transform.SetParent(panel.transform, false);
        lightObject.transform.localPosition = new Vector3(0f, -0.35f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.93f, 0.7f);
        light.shadows = LightShadows.None;
        // Bright panels get range 11 and 340 lumens; dim ones get range 7 and 170 lumens.
        float range = bright ? 11f : 7f;
        light.range = range;
        var hdLight = lightObject.AddComponent<HDAdditionalLightData>();
        hdLight.SetIntensity(bright ? 340f : 170f, LightUnit.Lumen);
        hdLight.range = range;

        // Some panels buzz.
        AudioSource? hum = null;
        // About 30% of panels hum; the clip is generated once and shared by all of them.
        if (rng.NextDouble() < 0.3)
        {
            humClip ??= MakeHum();
            hum = lightObject.AddComponent<AudioSource>();
            hum.clip = humClip;
            hum.loop = true;
            hum.spatialBlend = 1f;
            hum.rolloffMode = AudioRolloffMode.Linear;
            hum.minDistance = 1f;
            hum.maxDistance = 9f;
            hum.volume = 0.11f;
            // Pitch is spread between 0.97 and 1.03 so neighbouring hums do not match exactly.
            hum.pitch = 0.97f + (float)rng.NextDouble() * 0.06f;
            hum.dopplerLevel = 0f;
            if (sfxMixer != null) hum.outputAudioMixerGroup = sfxMixer;
            hum.Play();
        }

        // The unlit panel material is created once and reused by every later panel.
        panelOff ??= NewMaterial(bulbGlass.shader, "BagLiningPanelOff", null, new Color(0.5f, 0.49f, 0.45f), 0.8f);
        lightObject.AddComponent<LiningFlicker>().Init(light, glow.GetComponent<MeshRenderer>(), bulbGlass, panelOff, hum, rng.Next());
    }

    // Two seconds of mains hum: 60 Hz and its harmonics over a little hiss.
    private static AudioClip MakeHum()
    {
        // Rate × 2 samples make two seconds of mono audio. The fixed seed makes the hiss the same
        // every time, and the amplitudes sum to 0.91, keeping samples within ±1.
        var samples = new float[Rate * 2];
        var rng = new System.Random(5);
        for (int i = 0; i < samples.Length; i++)
        {
            float time = i / (float)Rate;
            float w = 2f * Mathf.PI * time;
            samples[i] = 0.42f * Mathf.Sin(w * 60f)
                + 0.26f * Mathf.Sin(w * 120f + 0.4f)
                + 0.12f * Mathf.Sin(w * 180f + 1.1f)
                + 0.07f * Mathf.Sin(w * 300f)
                + 0.04f * ((float)rng.NextDouble() * 2f - 1f);
        }
        var clip = AudioClip.Create("BagLiningHum", samples.Length, 1, Rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private void EnsureLiningMaterials()
    {
        EnsureWood();
        EnsureFurnitureMaterials();
        EnsureFridgeMaterials();
        // The belt bag's red material is used when found; otherwise a new red material is made on
        // the fabric shader.
        if (redPlastic == null)
            redPlastic = BagRedPlastic() ?? NewMaterial(fabric.shader, "BagLiningRedPlastic", null, new Color(0.62f, 0.07f, 0.06f), 0.55f);

        if (stain == null)
        {
            // The stain copies fabric and darkens each channel (r × 0.45, g × 0.42, b × 0.4) while
            // keeping alpha.
            stain = new Material(fabric) { name = "BagLiningStain", hideFlags = HideFlags.HideAndDontSave };
            var baseColor = fabric.HasProperty("_BaseColor") ? fabric.GetColor("_BaseColor") : fabric.color;
            var darker = new Color(baseColor.r * 0.45f, baseColor.g * 0.42f, baseColor.b * 0.4f, baseColor.a);
            if (stain.HasProperty("_BaseColor")) stain.SetColor("_BaseColor", darker);
            else stain.color = darker;
        }

        // Each of these materials is made once and reused afterwards.
        seam ??= NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(0.16f, 0.2f, 0.3f), 0.1f);
        sprayGreen ??= NewMaterial(fabric.shader, "BagLiningSprayGreen", null, new Color(0.22f, 0.85f, 0.12f), 0.15f);
        cardboard ??= NewMaterial(fabric.shader, "BagLiningCardboard", null, new Color(0.5f, 0.38f, 0.25f), 0.05f);
    }

    // Borrows the belt bag's own red plastic: a material named like it, or failing that the reddest one.
    private static Material? BagRedPlastic()
    {
        // When no BeltBagItem exists in the scene this returns null, and the caller falls back to
        // its own material.
        var bag = FindObjectOfType<BeltBagItem>();
        if (bag == null) return null;

        Material? best = null;
        float bestRedness = 0f;
        foreach (var renderer in bag.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                var name = material.name.ToLowerInvariant();
                // The first material whose name matches is returned at once, before any colour is
                // scored.
                if (name.Contains("red") || name.Contains("button") || name.Contains("plastic"))
                {
                    Plugin.Log.LogInfo("Lining: using the belt bag's \"" + material.name + "\" for the red plastic.");
                    return material;
                }

                var color = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor")
                    : material.HasProperty("_Color") ? material.color
                    : Color.white;
                // Redness is red minus the larger of green and blue; for example, (0.7, 0.2, 0.1)
                // scores 0.5, passes both thresholds and becomes best if nothing redder has been
                // seen.
                float redness = color.r - Mathf.Max(color.g, color.b);
                if (color.r > 0.35f && redness > 0.25f && redness > bestRedness)
                {
                    best = material;
                    bestRedness = redness;
                }
            }
        }
        if (best != null) Plugin.Log.LogInfo("Lining: using the belt bag's \"" + best.name + "\" for the red plastic.");
        return best;
    }

    private GameObject Furniture(GameObject root, Vector3 at, float yaw, System.Random rng, int layer, bool lone = false)
    {
        // Lone pieces are limited to kinds 1, 5 and 9. Otherwise any of 0–9 is chosen, and 9 falls
        // to the default case.
        int kind = lone ? new[] { 1, 5, 9 }[rng.Next(3)] : rng.Next(10);
        var group = Group(root, "Furniture", at, yaw, layer);
        // The tip roll is made for every kind but only affects kinds 0, 1 and 5.
        bool tipped = rng.NextDouble() < 0.15;
        switch (kind)
        {
            case 0:
                Table(group, layer);
                if (tipped)
                {
                    group.transform.localRotation *= Quaternion.Euler(180f, 0f, 0f);
                    // Flipped 180° about x, the table is raised 0.775 (top height 0.75 plus half
                    // its 0.05 thickness) so its top lies on the floor.
                    group.transform.localPosition += Vector3.up * 0.775f;
                }
                break;
            case 1:
                LiningChair(group, wood, layer, true);
                if (tipped)
                {
                    group.transform.localRotation *= Quaternion.Euler(0f, 0f, 90f);
                    group.transform.localPosition += Vector3.up * 0.23f;
                }
                break;
            case 2:
                Table(group, layer);
                for (int i = 0; i < 4; i++)
                {
                    var chair = Group(group, "Chair",
                        Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0f, 0f, 0.95f + (float)rng.NextDouble() * 0.25f),
                        i * 90f + 180f + (float)rng.NextDouble() * 20f - 10f, layer);
                    LiningChair(chair, wood, layer, true);
                }
                break;
            case 3:
                Sofa(group, layer);
                break;
            case 4:
                Shelves(group, layer);
                break;
            case 5:
                FloorLamp(group, layer);
                if (tipped)
                {
                    group.transform.localRotation *= Quaternion.Euler(0f, 0f, 90f);
                    group.transform.localPosition += Vector3.up * 0.16f;
                }
                break;
            case 6:
                Boxes(group, rng, layer);
                break;
            case 7:
                Bed(group, layer);
                break;
            case 8:
                Cabinet(group, layer);
                break;
            default:
                // The stack holds 2 to 5 chairs, each 0.09 higher and 0.015 further back, and only
                // the bottom chair gets solid set.
                int stack = 2 + rng.Next(4);
                for (int i = 0; i < stack; i++)
                {
                    var chair = Group(group, "StackedChair", new Vector3(0f, i * 0.09f, -i * 0.015f), 0f, layer);
                    LiningChair(chair, redPlastic, layer, i == 0);
                }
                break;
        }
        return group;
    }

    private void Table(GameObject g, int layer)
    {
        // The legs are 0.725 tall and centred at 0.3625, so they meet the underside of the 0.75
        // top; only the top gets the last argument set to true.
        Block(g, "Top", new Vector3(0f, 0.75f, 0f), new Vector3(1.4f, 0.05f, 0.8f), wood, layer, true);
        foreach (var x in new[] { -0.63f, 0.63f })
        {
            foreach (var z in new[] { -0.33f, 0.33f })
                Block(g, "Leg", new Vector3(x, 0.3625f, z), new Vector3(0.06f, 0.725f, 0.06f), wood, layer, false);
        }
    }

    private void LiningChair(GameObject g, Material mat, int layer, bool solid = true)
    {
        // solid applies only to the seat; legs and back always get false.
        Block(g, "Seat", new Vector3(0f, 0.45f, 0f), new Vector3(0.45f, 0.045f, 0.45f), mat, layer, solid);
        foreach (var x in new[] { -0.2f, 0.2f })
        {
            foreach (var z in new[] { -0.2f, 0.2f })
                Block(g, "Leg", new Vector3(x, 0.215f, z), new Vector3(0.035f, 0.43f, 0.035f), mat, layer, false);
        }
        Block(g, "Back", new Vector3(0f, 0.74f, -0.205f), new Vector3(0.45f, 0.5f, 0.04f), mat, layer, false);
    }
}
