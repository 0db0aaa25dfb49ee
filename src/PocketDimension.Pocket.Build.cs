/*
 * Generates one pocket level as a Unity coroutine, seeded per cell, so the same cell always draws
 * the same sequence from one System.Random. BuildPocket first picks the door position and the
 * pits, then builds the floor mesh, walls, ceiling and scattered props on that plan. Most
 * placement loops ask a Terrain instance for ground height and pit clearance. Yields spread the
 * work across frames, and the nested detail and mark passes finish before the standing spots are
 * scanned. It records the built hole, the spots, the first spot and the door in fields for other
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds the pocket over several frames: ground, walls with the crawl hole and the door gap,
    /// ceiling, dressing, pit drones, stray lights, the detail and mark passes, the standing spots
    /// and finally the door back with its room.
    /// </summary>
    private System.Collections.IEnumerator BuildPocket(GameObject root, int cell, int layer)
    {
        // Every later draw comes from this one rng in a fixed order. Adding, removing or
        // reordering a draw changes the layout of everything placed after it for that cell.
        var rng = new System.Random(LayoutRandom(52711 + (cell * 6007)));
        float half = PocketHalf;
        float wallT = PocketWall, ceilH = PocketTall;
        // doorX is rounded to a whole unit and reused for the far-wall gap, the door object and
        // the room behind it, which keeps all three aligned.
        float doorX = Mathf.Round(Pr(rng, -half + 3.5f + 2f, half - 3.5f - 2f));
        Vector2 arrival = new Vector2(0, -half); // in by the hole
        Vector2 door = new Vector2(doorX, half); // home-world door

        var pits = new List<Pit>();
        // Makes up to 600 tries and keeps at most 11 pits, so a crowded cell simply ends up with
        // fewer pits.
        for (int t = 0; t < 600 && pits.Count < 11; t++)
        {
            float r = Pr(rng, 2.4f, 5.6f);
            // The keep-clear distance is 1.25 times the radius. For r = 4, clear = 5, so a centre
            // 14 from the arrival point is rejected because 14 < 5 + 10.
            float clear = r * 1.25f;
            Vector2 c = new Vector2(Pr(rng, -half + clear + 4f, half - clear - 4f), Pr(rng, -half + clear + 4f, half - clear - 4f));
            if (Vector2.Distance(c, arrival) < clear + 10f || Vector2.Distance(c, door) < clear + 8f) continue;
            bool clash = false;
            // Two pits must be farther apart than the sum of their scaled radii plus GiantBig,
            // which leaves that much gap between their clearance rings.
            foreach (var q in pits) if (Vector2.Distance(c, q.Centre) < clear + q.Radius * 1.25f + GiantBig) { clash = true; break; }
            if (!clash) pits.Add(new Pit { Centre = c, Radius = r, Phase = Pr(rng, 0f, LiningSpacing) });
        }
        // These are per-cell offsets handed to Terrain. For cell 2 they are ox = 85.5 and oz =
        // 44.5.
        float ox = cell * 37.1f + 11.3f, oz = cell * 19.7f + 5.1f;

        // ---- ground plane: a grid of vertices so the whole floor is one surface.
        const float step = PocketGrid;
        // n is the number of grid cells along each side and across is the number of vertices. For
        // example, half 30 with a step of 1.5 gives n 40 and 41 × 41 vertices.
        int n = Mathf.RoundToInt(2 * half / step);
        int across = n + 1;
        var terrain = new Terrain { rng = rng, ox = ox, oz = oz, arrival = arrival, door = door, half = half, pits = pits, n = n };
        var gv = new Vector3[across * across];
        var uv = new Vector2[gv.Length];
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++)
            {
                float px = -half + i * step, pz = -half + j * step;
                float y = terrain.GridHeight(i, j);
                gv[j * across + i] = new Vector3(px, y, pz);
                // The texture coordinates move diagonally with height, so raised or sunken ground
                // samples a shifted part of the texture instead of repeating the flat layout.
                uv[j * across + i] = new Vector2(px + y * 0.6f, pz - y * 0.6f);
            }
        var gt = new int[n * n * 6];
        for (int j = 0, at = 0; j < n; j++)
            for (int i = 0; i < n; i++, at += 6)
            {
                int a = j * across + i;
                // Each grid cell becomes two triangles. Vertex a is (i, j), a + across is (i, j +
                // 1) and a + 1 is (i + 1, j). Seen from above this winding runs clockwise, so the
                // faces and the recalculated normals point up.
                gt[at + 0] = a; gt[at + 1] = a + across; gt[at + 2] = a + 1;
                gt[at + 3] = a + 1; gt[at + 4] = a + across; gt[at + 5] = a + across + 1;
            }
        var mesh = new Mesh { name = "BagPocketGround" };
        mesh.vertices = gv; mesh.uv = uv; mesh.triangles = gt;
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var floor = new GameObject("Ground") { layer = layer };
        floor.transform.SetParent(root.transform, false);
        floor.AddComponent<MeshFilter>().sharedMesh = mesh;
        floor.AddComponent<MeshRenderer>().sharedMaterial = pocketDirt;
        // The collider shares the render mesh, so players walk on exactly the surface they see.
        floor.AddComponent<MeshCollider>().sharedMesh = mesh;
        floor.AddComponent<OwnedMesh>().Mesh = mesh;

        // Yields one frame between stages so the build does not stall a single frame.
        yield return null;

        // ---- side walls, reaching below the floor.
        float floorY = -4f;
        // Walls run from floorY up to the ceiling, so they reach 4 units below ground and leave no
        // seam where the terrain dips.
        float wallH = ceilH - floorY, wallCy = (ceilH + floorY) / 2f;
        foreach (float s in new[] { -1f, 1f })
            Block(root, "Wall", new Vector3(s * (half + wallT / 2f), wallCy, 0f), new Vector3(wallT, wallH, 2 * half + 2 * wallT), pocketDirt, layer, true);

        // ---- far wall, with a narrow gap for the door back.
        float doorW = ZipDoorWidth;
        float doorL = doorX - doorW / 2f, doorR = doorX + doorW / 2f;
        // The far wall is split around the door gap. The left piece spans x from -half - wallT to
        // doorL, and the right piece spans x from doorR to half + wallT. With doorX 3 and a width
        // of 2, they end at x 2 and x 4.
        Block(root, "Wall", new Vector3((-half - wallT + doorL) / 2f, wallCy, half + wallT / 2f), new Vector3(doorL + half + wallT, wallH, wallT), pocketDirt, layer, true);
        Block(root, "Wall", new Vector3((doorR + half + wallT) / 2f, wallCy, half + wallT / 2f), new Vector3(half + wallT - doorR, wallH, wallT), pocketDirt, layer, true);
        // The lintel fills the wall above the 2.4-high opening, and the next block fills the space
        // below the floor, so the only gap is doorW wide and 0 to 2.4 high.
        Block(root, "Wall", new Vector3(doorX, (2.4f + ceilH) / 2f, half + wallT / 2f), new Vector3(doorW, ceilH - 2.4f, wallT), pocketDirt, layer, true);
        Block(root, "Wall", new Vector3(doorX, floorY / 2f, half + wallT / 2f), new Vector3(doorW, -floorY, wallT), pocketDirt, layer, true);

        // ---- near wall around the crawl hole.
        float fz = -half - wallT / 2f;
        // The blocks that follow frame an opening 4 wide (x from -2 to 2) and 2.2 tall around the
        // crawl hole, matching the arguments passed here.
        pocketHoleBuilt = CrawlHole(root, new Vector3(0, 0f, fz), 180f, 4.0f, 0f, 2.2f, wallT, pocketDirt, layer);
        var edges = PocketDimension.Group(root, "HoleEdges", Vector3.zero, HomeArrivalYaw, layer);
        BuildCutEdges(edges, layer, half, half + wallT, 0f, 0.8f, 0.75f, 29 + cell, pocketGrime);
        Block(root, "Wall", new Vector3(0, (2.2f + ceilH) / 2f, fz), new Vector3(4f, ceilH - 2.2f, wallT), pocketDirt, layer, true);
        Block(root, "Wall", new Vector3(0, floorY / 2f, fz), new Vector3(4f, -floorY, wallT), pocketDirt, layer, true);
        foreach (float s in new[] { -1f, 1f })
            Block(root, "Wall", new Vector3(s * (2f + (half + wallT - 2f) / 2f), wallCy, fz), new Vector3((half + wallT) - 2f, wallH, wallT), pocketDirt, layer, true);

        // ---- ceiling slab.
        Block(root, "Ceiling", new Vector3(0, ceilH + 0.3f, 0), new Vector3(2 * half + 2 * wallT, 0.6f, 2 * half + 2 * wallT), pocketGrime, layer, true);

        // ---- soft sags in the ceiling.
        var sags = PocketDimension.Group(root, "Sags", Vector3.zero, 0f, layer);
        for (int i = 0; i < 34; i++)
        {
            // Sags are centred slightly below ceilH, so they bulge down into the room.
            Vector3 p = new Vector3(Pr(rng, -half + 2f, half - 2f), ceilH - Pr(rng, 0.1f, 0.6f), Pr(rng, -half + 2f, half - 2f));
            Round(sags, "Sag", p, new Vector3(Pr(rng, 2f, 5f), Pr(rng, 1.2f, 2.6f), Pr(rng, 2f, 5f)), PrimitiveType.Sphere, pocketGrime, layer);
        }
        PocketDimension.Merge(sags);

        yield return null;

        // ---- mounds on the floor, kept clear of the pits, the arrival and the door.
        for (int attempts = 0, placed = 0; attempts < PocketBloodOnWalls && placed < 9; attempts++)
        {
            float x = Pr(rng, -half + 6f, half - 6f), z = Pr(rng, -half + 6f, half - 6f);
            Vector3 sz = new Vector3(Pr(rng, 3f, 6.5f), Pr(rng, 1.6f, 3.2f), Pr(rng, 3f, 6.5f));
            // The clearance is half the larger footprint plus 1.5. A 6 × 4 mound needs 4.5 clear
            // of every pit.
            if (terrain.NearPit(x, z, Mathf.Max(sz.x, sz.z) / 2f + 1.5f)) continue;
            if (Vector2.Distance(new Vector2(x, z), arrival) < 9f || Vector2.Distance(new Vector2(x, z), door) < 8f) continue;

            // The mound is sunk by 28% of its height so it reads as rising from the ground rather
            // than resting on it.
            var mound = Round(root, "Mound", new Vector3(x, terrain.SurfaceY(x, z) - sz.y * 0.28f, z), sz, PrimitiveType.Sphere, pocketDirt, layer);
            mound.transform.localRotation = Quaternion.Euler(0f, Pr(rng, 0f, 180f), 0f);
            // Only mounds get a collider here, and it is built from the mound's own mesh so it
            // follows its shape.
            mound.AddComponent<MeshCollider>().sharedMesh = mound.GetComponent<MeshFilter>().sharedMesh;
            placed++;
        }

        // ---- small lumps scattered over the floor, merged.
        var lumps = PocketDimension.Group(root, "Lumps", Vector3.zero, 0f, layer);
        // Tries at most 260 times and places at most 120 lumps. Lumps are sunk by only 15% of
        // their height and skip only points within 1 of a pit.
        for (int attempts = 0, placed = 0; attempts < 260 && placed < 120; attempts++)
        {
            float x = Pr(rng, -half + 1f, half - 1f), z = Pr(rng, -half + 1f, half - 1f);
            if (terrain.NearPit(x, z, 1f)) continue;
            Vector3 sz = new Vector3(Pr(rng, 0.3f, 1.5f), Pr(rng, 0.15f, 0.55f), Pr(rng, 0.3f, 1.5f));
            var lump = Round(lumps, "Lump", new Vector3(x, terrain.SurfaceY(x, z) - sz.y * 0.15f, z), sz, PrimitiveType.Sphere, pocketGrime, layer);
            lump.transform.localRotation = Quaternion.Euler(Pr(rng, -8f, 8f), Pr(rng, 0f, 180f), Pr(rng, -8f, 8f));
            placed++;
        }
        PocketDimension.Merge(lumps);

        yield return null;

        // ---- threads hanging from the ceiling.
        var seams = PocketDimension.Group(root, "Threads", Vector3.zero, 0f, layer);
        for (int attempts = 0; attempts < PocketBloodOnWalls; attempts++)
        {
            float x = Pr(rng, -half + 1f, half - 1f), z = Pr(rng, -half + 1f, half - 1f);
            float w = Pr(rng, 1f, 5.5f);
            if (terrain.NearPit(x, z, 1.5f)) continue;
            // The centre sits w/2 below the ceiling with a half-height of w/2, so each thread
            // hangs from ceilH down to ceilH - w.
            Round(seams, "Thread", new Vector3(x, ceilH - w / 2f, z), new Vector3(FridgeWall, w / 2f, FridgeWall), PrimitiveType.Cylinder, pocketFray, layer);
        }
        PocketDimension.Merge(seams);

        yield return null;

        // ---- tears in the ceiling, each with its own unshadowed light.
        for (int attempts = 0, placed = 0; attempts < 40 && placed < 5; placed++, attempts++)
        {
            float x = Pr(rng, -half + 6f, half - 6f), z = Pr(rng, -half + 6f, half - 6f);
            var tear = Round(root, "Tear", new Vector3(x, ceilH - 0.02f, z), new Vector3(Pr(rng, 0.7f, 1.5f), 0.05f, Pr(rng, 0.25f, 0.6f)), PrimitiveType.Sphere, pocketTear, layer);
            tear.transform.localRotation = Quaternion.Euler(0f, Pr(rng, 0f, 180f), 0f);
            NoShadow(tear);
            var tearLightObject = new GameObject("TearLight") { layer = layer };
            tearLightObject.transform.SetParent(root.transform, false);
            // The light hangs 0.6 below the tear it belongs to.
            tearLightObject.transform.localPosition = new Vector3(x, ceilH - 0.6f, z);
            Light tearLight = tearLightObject.AddComponent<Light>();
            tearLight.type = LightType.Point;
            tearLight.color = new Color(0.62f, ChairSeatDepth, TubWide);
            tearLight.shadows = LightShadows.None;
            tearLight.range = ThrowGravity;
            HDAdditionalLightData tearLightData = tearLightObject.AddComponent<HDAdditionalLightData>();
            tearLightData.SetIntensity(260f, LightUnit.Lumen);
            // Range is set on both the Light and its HDRP data, and the intensity is given in
            // lumens through the HDRP component.
            tearLightData.range = ThrowGravity;
        }

        // ---- humming drones in the pits.
        if (droneClip == null) droneClip = MakeDrone();
        foreach (var pit in pits)
        {
            var hum = new GameObject("PitHum") { layer = layer };
            hum.transform.SetParent(root.transform, false);
            // The hum sits 2 below the pit centre, on the pit's own x and z.
            hum.transform.localPosition = new Vector3(pit.Centre.x, -2f, pit.Centre.y);
            var a3d = hum.AddComponent<AudioSource>();
            a3d.clip = droneClip;
            a3d.loop = true;
            a3d.spatialBlend = 1f;
            a3d.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            a3d.minDistance = pit.Radius;
            // With linear rolloff, a pit is at full volume within its radius and fades to nothing
            // 12 units beyond it.
            a3d.maxDistance = pit.Radius + 12f;
            a3d.dopplerLevel = 0f;
            a3d.pitch = SmallChairWidth + ((float)rng.NextDouble() * TubSide);
            a3d.volume = 0.5f;
            if (sfxMixer != null) a3d.outputAudioMixerGroup = sfxMixer;
            // Each pit starts the clip at a random offset so the loops do not play in step. The
            // Max keeps the upper bound from going negative for a clip shorter than 0.1.
            a3d.time = (float)rng.NextDouble() * Mathf.Max(0f, droneClip.length - 0.1f);
            a3d.Play();
        }

        yield return null;

        // ---- stray lanterns set down on the floor, each with a flickering glow.
        for (int attempts = 0, placed = 0; attempts < 80 && placed < StrayLights; attempts++)
        {
            float x = Pr(rng, -half + 3f, half - 3f), z = Pr(rng, -half + 3f, half - 3f);
            if (terrain.NearPit(x, z, 2.5f) || Vector2.Distance(new Vector2(x, z), arrival) < 7f || Vector2.Distance(new Vector2(x, z), door) < 6f) continue;
            // Spots where TryGround finds no ground are skipped, as are spots near pits, the
            // arrival point or the door.
            if (!terrain.TryGround(x, z, out float cy)) continue;

            var lantern = MakeLanternModel(root, layer, out var smr);
            lantern.name = "StrayLight";
            lantern.transform.localPosition = new Vector3(x, cy, z);
            lantern.transform.localRotation = Quaternion.Euler(Pr(rng, -6f, 6f), Pr(rng, 0f, DoorSpeed), Pr(rng, -6f, 6f));

            var glowHost = new GameObject("StrayLightGlow") { layer = layer };
            glowHost.transform.SetParent(lantern.transform, false);
            glowHost.transform.localPosition = new Vector3(0, LanternFlameY, 0);
            Light glow = glowHost.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = LanternWarm;
            glow.shadows = LightShadows.None;
            glow.range = StrayLightReach;
            HDAdditionalLightData glowData = glowHost.AddComponent<HDAdditionalLightData>();
            glowData.SetIntensity(StrayLightLumens, LightUnit.Lumen);
            glowData.range = StrayLightReach;
            glowData.shapeRadius = 0.04f;
            // Each glow's transform is stored in strayGlows, and the LampFlicker receives its own
            // value from rng.Next().
            strayGlows.Add(glowHost.transform);
            glowHost.AddComponent<LampFlicker>().Init(glowData, StrayLightLumens, rng.Next(), new Renderer[0], lanternLit, lanternDark, smr, lanternLit, lanternDark);

            placed++;
        }

        yield return null;

        // The floor tape is placed only if ground is found at that point in front of the hole.
        if (terrain.TryGround(0.45f, -half + DoorTall, out float doorY))
            BuildPocketFloorTape(root, cell, new Vector3(0.45f, doorY, -half + DoorTall), layer);
        // Yielding an IEnumerator makes Unity run the nested pass to the end before this coroutine
        // continues. The pass receives SurfaceY and NearPit as delegates on the same terrain.
        yield return BuildPocketDetail(root, cell, layer, terrain.SurfaceY, terrain.NearPit, pits, arrival, door, doorX);
        yield return BuildPocketMarks(root, cell, layer, terrain.SurfaceY, terrain.NearPit);

        // Several standing spots, scanned in rings outward from the centre.
        UnityEngine.Physics.SyncTransforms();
        bool first = false;
        for (int ring = 0; ring < 14; ring++)
        {
            // Ring 0 is a single point at the centre, and ring k has 4k points at radius 2.5k.
            // Across 14 rings that makes 365 candidate points, out to radius 32.5.
            int steps = Mathf.Max(1, ring * 4);
            for (int i = 0; i < steps; i++)
            {
                float ang = i * Mathf.PI * 2f / steps;
                float lx = Mathf.Cos(ang) * ring * 2.5f, lz = Mathf.Sin(ang) * ring * 2.5f;
                if (terrain.NearPit(lx, lz, 4f) || !terrain.TryGround(lx, lz, out float ly)) continue;
                Vector3 at2 = root.transform.TransformPoint(new Vector3(lx, ly, lz));
                // The capsule spans 2 to 7 above the ground with radius 1.5, so its bottom is 0.5
                // clear of the floor. Any collider on this layer inside that space rejects the
                // spot.
                if (UnityEngine.Physics.CheckCapsule(at2 + Vector3.up * 2f, at2 + Vector3.up * 7f, 1.5f, 1 << layer, UnityEngine.QueryTriggerInteraction.Ignore)) continue;
                pocketGiantSpots.Add(new Vector3(lx, ly, lz));
                // The first spot accepted, the one nearest the centre in scan order, also becomes
                // pocketGiantBuilt.
                if (!first) { pocketGiantBuilt = new Vector3(lx, ly, lz); first = true; }
            }
            // Yields after rings 2, 5, 8 and 11 to spread the physics queries across frames.
            if (ring % 3 == 2) yield return null;
        }

        // ---- the door back, and the room behind it.
        pocketZipBuilt = PocketZipDoor(root, new Vector3(doorX, 0f, half + wallT / 2f), layer);
        // The door sits at the centre of the wall's thickness, while the room starts at the wall's
        // outer face, half + wallT.
        BuildPocketRoom(root, new Vector3(doorX, 0, half + wallT), cell, layer);
    }
}
