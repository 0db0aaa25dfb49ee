/*
 * Builds a walled grid of pool-hall tiles as a coroutine, so the caller must drive it with
 * StartCoroutine or step the enumerator until it finishes. Up to seven rectangular pools are
 * stamped into a tile grid, and a randomized depth-first maze is carved from the lobby tile. Extra
 * openings are then added, and the layout is turned into floors, flooded tiles, doorways, walls,
 * posts, pools, lights and scattered props. Each stage yields a frame to spread the work out. The
 * shared PoolScope carries the rng, reserved rects and water list through the helper calls, and
 * the crawl hole collider is published at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding
{
internal sealed partial class PocketDimension : MonoBehaviour
{
	private IEnumerator BuildPools(GameObject root, System.Random rng, int layer, List<(Rect, float)> waters, int cell)
	{
		const float T = PoolTile;
		const float t = PoolWall;
		const float H = PoolTall;
		const float half = 30f;
		const float D = PoolDepth;
		const int N = PoolTiles;
		const int lobby = PoolEntranceTile;

		var taken = new List<Rect>();
		var scope = new PoolScope { root = root, layer = layer, rng = rng, taken = taken, waters = waters, T = T, t = t, half = half, D = D, H = H };
		// room holds the index of the pool covering a tile, or -1 for open floor, and later stages
		// branch on that sign.
		var room = new int[N, N];
		for (var x = 0; x < N; x++) {
			for (var y = 0; y < N; y++) {
				room[x, y] = -1;
			}
		}

		var pools = new List<RectInt>();
		// Up to 120 placement tries. A 2 to 4 tile rect is rejected if it covers the lobby tile
		// (lobby, 0); for example, with lobby 3, a rect at x 2 of width 2 has xMax 4 > 3 and is
		// skipped.
		for (var i = 0; i < 120 && pools.Count < 7; i++) {
			var rw = 2 + rng.Next(3);
			var rd = 2 + rng.Next(3);
			var p = new RectInt(rng.Next(N - rw + 1), rng.Next(N - rd + 1), rw, rd);
			if (p.yMin == 0 && p.xMin <= lobby && p.xMax > lobby) {
				continue;
			}

			var tooClose = false;
			foreach (var o in pools) {
				// Growing each placed pool by one tile keeps a gap of at least one tile between
				// pools. A pool at (2,2) of size 2x2 grows to cover x 1..4, so a new rect may
				// start at x 5.
				var grown = new RectInt(o.xMin - 1, o.yMin - 1, o.width + 2, o.height + 2);
				if (grown.Overlaps(p)) {
					tooClose = true;
					break;
				}
			}

			if (tooClose) {
				continue;
			}

			for (var x = p.xMin; x < p.xMax; x++) {
				for (var y = p.yMin; y < p.yMax; y++) {
					room[x, y] = pools.Count;
				}
			}

			pools.Add(p);
		}

		var eastOpen = new bool[N, N];
		var southOpen = new bool[N, N];
		var visited = new bool[N, N];
		var stack = new Stack<Vector2Int>();
		Vector2Int[] dirs = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
		var open = new List<Vector2Int>();
		// The depth-first search starts at the lobby and visits every tile with no obstacles, so
		// the carved passages form a spanning tree that reaches the whole grid from the entrance.
		visited[lobby, 0] = true;
		stack.Push(new Vector2Int(lobby, 0));
		while (stack.Count > 0) {
			var c = stack.Peek();
			open.Clear();
			foreach (var d in dirs) {
				var n = c + d;
				if (n.x >= 0 && n.y >= 0 && n.x < N && n.y < N && !visited[n.x, n.y]) {
					open.Add(n);
				}
			}

			if (open.Count == 0) {
				stack.Pop();
				continue;
			}

			var pick = open[rng.Next(open.Count)];
			// Open edges are stored on the lower-index tile: moving from (3,2) to (2,2) sets
			// eastOpen[2,2], meaning the edge between x 2 and x 3 in row 2.
			if (pick.x != c.x) {
				eastOpen[Mathf.Min(c.x, pick.x), c.y] = true;
			} else {
				southOpen[c.x, Mathf.Min(c.y, pick.y)] = true;
			}

			visited[pick.x, pick.y] = true;
			stack.Push(pick);
		}

		for (var x = 0; x < N; x++) {
			for (var y = 0; y < N; y++) {
				if (x < N - 1 && !eastOpen[x, y]) {
					// Edges inside one pool are always opened so the pool has no internal walls.
					// Any other closed edge opens with 30% chance, which adds loops to the maze.
					if ((room[x, y] >= 0 && room[x, y] == room[x + 1, y]) || Chance(0.3, ref scope)) {
						eastOpen[x, y] = true;
					}
				}

				if (y < N - 1 && !southOpen[x, y]) {
					if ((room[x, y] >= 0 && room[x, y] == room[x, y + 1]) || Chance(0.3, ref scope)) {
						southOpen[x, y] = true;
					}
				}
			}
		}

		yield return null;

		var origin = root.transform.position;
		var waterBase = new bool[N, N];
		for (var x = 0; x < N; x++) {
			for (var y = 0; y < N; y++) {
				// Only open-floor tiles other than the lobby can be flooded.
				waterBase[x, y] = room[x, y] < 0 && !(x == lobby && y == 0) && Chance(0.22, ref scope);
			}
		}

		var zipCol = PoolZipTile(cell, room, waterBase);
		// Loot positions use their own generator, seeded from the cell, so they draw nothing from
		// rng.
		var spots = new System.Random(LayoutRandom(777 + cell));
		scope.origin = origin;
		scope.spots = spots;
		for (var x = 0; x < N; x++) {
			for (var y = 0; y < N; y++) {
				if (room[x, y] < 0 && !(x == lobby && y == 0)) {
					lootSpotsBuilding.Add(PoolTileCenter(x, y) + new Vector3(Jitter(ref scope), 0f, Jitter(ref scope)));
				}
			}
		}

		foreach (var p in pools) {
			// One loot spot per pool, 0.75 to 1.05 units in from the pool's minimum corner on each
			// axis.
			lootSpotsBuilding.Add(new Vector3(p.xMin * T - half + 0.75f + (float)spots.NextDouble() * 0.3f, 0f, p.yMin * T - half + 0.75f + (float)spots.NextDouble() * 0.3f));
		}

		for (var x = 0; x < N; x++) {
			for (var y = 0; y < N; y++) {
				if (room[x, y] >= 0) {
					continue;
				}

				var c = PoolTileCenter(x, y);
				if (!waterBase[x, y]) {
					Block(root, "Floor", c + Vector3.down * 0.15f, new Vector3(T, 0.3f, T), poolTile, layer, true);
					continue;
				}

				// A flooded tile's floor top sits at -0.2 (center -0.35, half thickness 0.15),
				// whereas a dry floor top sits at 0.
				Block(root, "Floor", c + Vector3.down * 0.35000002f, new Vector3(T, 0.3f, T), poolTile, layer, true);
				NoShadow(Block(root, "Flood", c + Vector3.down * FloodWater, new Vector3(T, 0.02f, T), water, layer, false));
				AddWater(new Rect(c.x - T / 2, c.z - T / 2, T, T), -FloodWater, ref scope);
			}
		}

		yield return null;

		// The ceiling spans the whole grid plus one wall thickness on every side.
		Block(root, "Ceiling", new Vector3(0f, H + 0.15f, 0f), new Vector3(N * T + 2 * t, 0.3f, N * T + 2 * t), poolTile, layer, true);

		var posts = new bool[N + 1, N + 1];
		Collider hole = null;
		for (var y = 0; y < N; y++) {
			for (var x = -1; x < N; x++) {
				// x = -1 gives the west boundary line and x = N-1 the east one; both are always
				// walled, whatever eastOpen holds.
				var edge = x < 0 || x == N - 1;
				var c = new Vector3((x + 1) * T - half, 0f, (y + 0.5f) * T - half);
				if (!edge && eastOpen[x, y]) {
					// Between two open-floor tiles, half the open edges are left as bare gaps with
					// no doorway frame.
					if (room[x, y] < 0 && room[x + 1, y] < 0 && Chance(0.5, ref scope)) {
						continue;
					}

					if (room[x, y] >= 0 && room[x, y] == room[x + 1, y]) {
						continue;
					}

					PoolDoorway(root, c, false, layer);
					Reserve(c, new Vector2(3.6f, GiantBig), ref scope);
				} else {
					PoolWallPiece(Group(root, "Wall", c, HomeArrivalYaw, layer), 0f, T, layer, true);
				}

				// Posts are marked only at the ends of a doorway or wall, so bare gaps and pool
				// interiors get none.
				posts[x + 1, y] = true;
				posts[x + 1, y + 1] = true;
			}

			// One frame is yielded per row of walls.
			yield return null;
		}

		for (var x = 0; x < N; x++) {
			for (var y = -1; y < N; y++) {
				var edge = y < 0 || y == N - 1;
				var c = new Vector3((x + 0.5f) * T - half, 0f, (y + 1) * T - half);
				if (!edge && southOpen[x, y]) {
					if (room[x, y] < 0 && room[x, y + 1] < 0 && Chance(0.5, ref scope)) {
						continue;
					}

					if (room[x, y] >= 0 && room[x, y] == room[x, y + 1]) {
						continue;
					}

					PoolDoorway(root, c, true, layer);
					Reserve(c, new Vector2(GiantBig, 3.6f), ref scope);
				} else if (y == N - 1 && x == zipCol) {
					zipBuilt = PoolZipDoor(root, c, layer);
					BuildSecretPool(root, c, cell, layer);
					Reserve(c + Vector3.back * 1.2f, new Vector2(2.6f, 2.4f), ref scope);
				} else if (y < 0 && x == lobby) {
					hole = CrawlHole(root, c, SpawnFacing, T, 0f, PoolBand, t, poolTile, layer);
					BrokenTiles(root, c, layer);
					PoolWallPiece(Group(root, "Wall", c, SpawnFacing, layer), 0f, T, layer, false);
				} else {
					PoolWallPiece(Group(root, "Wall", c, 0f, layer), 0f, T, layer, true);
				}

				posts[x, y + 1] = true;
				posts[x + 1, y + 1] = true;
			}

			yield return null;
		}

		for (var x = 0; x <= N; x++) {
			for (var y = 0; y <= N; y++) {
				if (!posts[x, y]) {
					continue;
				}

				var c = new Vector3(x * T - half, 0f, y * T - half);
				// Each post has two blocks: a lower tile-faced part and a fabric part running from
				// PoolBand up to H.
				Block(root, "Post", c + Vector3.up * 0.54999995f, new Vector3(t + 0.04f, TubLength, t + 0.04f), poolTile, layer, true);
				Block(root, "Post", c + Vector3.up * ((PoolBand + H) / 2), new Vector3(t + 0.04f, H - PoolBand, t + 0.04f), fabric, layer, true);
			}
		}

		// The lobby tile is reserved so later props avoid the spawn area.
		Reserve(PoolTileCenter(lobby, 0), new Vector2(T, T), ref scope);
		yield return null;

		foreach (var p in pools) {
			BuildPool(p, ref scope);
			yield return null;
		}

		var lit = new bool[N, N];
		foreach (var p in pools) {
			// Pool lights go on every second tile from a random offset of 0 or 1. For example, a
			// pool from x 4 of width 3 gets columns 4 and 6, or only column 5.
			for (var x = p.xMin + rng.Next(2); x < p.xMax; x += 2) {
				for (var y = p.yMin + rng.Next(2); y < p.yMax; y += 2) {
					lit[x, y] = true;
					PoolLight(root, PoolTileCenter(x, y), layer);
				}
			}
		}

		yield return null;

		for (var x = 0; x < N; x++) {
			yield return null;

			for (var y = 0; y < N; y++) {
				if (room[x, y] >= 0) {
					continue;
				}

				var c = PoolTileCenter(x, y);
				var lobbySpot = x == lobby && y == 0;
				// The lobby tile always gets a light; other floor tiles get one 60% of the time.
				if (!lit[x, y] && (lobbySpot || Chance(0.6, ref scope))) {
					PoolLight(root, c, layer);
				}

				// Props on flooded tiles are lowered to sit on the sunken floor.
				var bump = waterBase[x, y] ? -FloodDepth : 0f;
				if (Chance(0.25, ref scope)) {
					NoShadow(Block(root, "Drain", c + new Vector3(Range(-1f, 1f, ref scope), bump + FridgeDoorGap, Range(-1f, 1f, ref scope)), new Vector3(0.3f, 0.008f, 0.3f), radioGrille, layer, false));
				}

				if (lobbySpot || !Chance(0.45, ref scope)) {
					continue;
				}

				var scatters = 0;
				// At most four prop groups are tried per tile, and the loop stops as soon as Claim
				// returns true.
				while (scatters < 4) {
					var g = Group(root, "Left", c + new Vector3(Range(-1.2f, 1.2f, ref scope), bump, Range(-1.2f, 1.2f, ref scope)), rng.Next(4) * HomeArrivalYaw + Range(-15f, 15f, ref scope), layer);
					switch (rng.Next(7))
					{
						case 0:
							Lounger(g, layer);
							if (Chance(0.4, ref scope)) {
								Towels(Group(g, "Towels", new Vector3(0f, 0.39f, 0.55f), Range(-20f, 20f, ref scope), layer), rng, layer);
							}

							break;
						case 1:
						{
							var chairs = 2 + rng.Next(4);
							for (var i = 0; i < chairs; i++) {
								LiningChair(Group(g, "Chair", new Vector3(0f, i * CushionThick, 0f), Range(-4f, 4f, ref scope), layer), redPlastic, layer, i == 0);
							}

							break;
						}
						case 2:
							Towels(g, rng, layer);
							break;
						case 3:
							WetFloorSign(g, layer);
							break;
						case 4:
							FlipFlops(g, rng, layer);
							break;
						case 5:
							Ring(g, new Vector3(0f, TubSide, 0f), rng, layer, false);
							break;
						default:
							PoolTable(g, layer);
							// A table gets one or two chairs, set about 150 degrees apart around
							// it and turned to face it.
							for (var i = 0; i < 1 + rng.Next(2); i++) {
								LiningChair(Group(g, "Chair", Quaternion.Euler(0f, i * 150f + Range(-20f, 20f, ref scope), 0f) * new Vector3(0f, 0f, 0.7f), i * 150f + 180f + Range(-25f, 25f, ref scope), layer), redPlastic, layer, true);
							}

							break;
					}

					if (Claim(g, 0.1f, ref scope)) {
						break;
					}

					scatters++;
				}
			}
		}

		poolsHoleBuilt = hole;
	}
}
}
