/*
 * Builds the furnishings and procedural geometry for the pocket rooms, and manages the per-cell
 * "pools" areas that exist only while players are in them. Materials are created lazily on first
 * use and then shared by every later build. FurnishPocketRoom draws all of its props from one
 * seeded Random, so a given seed always gives the same layout. UpdatePools runs each tick to mark
 * occupied cells, build their pools either at once or through a queue, and tear down cells left
 * empty. PoolsBuild collects results that BuildPools leaves in shared fields (zipBuilt,
 * slideBuilt, poolsHoleBuilt, lootSpotsBuilding), so those fields are reset before and after each
 * build.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Tests whether a square of side `size`, centred on the hit point and lying in the wall plane,
    /// is backed by flat wall. It samples eight points: four corners and four edge midpoints. For
    /// size 1 the offsets are ±0.5 along the wall and vertically. Each probe starts 0.1 in front of
    /// the surface and casts 0.2 back toward it. A probe fails if it misses, if it hits at a
    /// distance more than ScreamChance away from 0.1 (a step or recess), or if the surface normal
    /// is more than about 8° off (dot &lt; 0.99).
    /// </summary>
    private static bool FitsOnWall(RaycastHit hit, float size, int mask)
    {
        var along = Vector3.Cross(Vector3.up, hit.normal).normalized;
        var points = new (float, float)[]
        {
            (-1, -1), (1, -1), (-1, 1), (1, 1),
            (-1, 0), (1, 0), (0, -1), (0, 1)
        };
        foreach (var (a, up) in points)
        {
            var at = hit.point + hit.normal * 0.1f + along * (a * size * 0.5f) + Vector3.up * (up * size * 0.5f);
            if (!Physics.Raycast(at, -hit.normal, out var back, 0.2f, mask, QueryTriggerInteraction.Ignore))
                return false;
            if (Mathf.Abs(back.distance - 0.1f) > ScreamChance || Vector3.Dot(back.normal, hit.normal) < 0.99f)
                return false;
        }
        return true;
    }

    private void EnsurePocketRoomMaterials()
    {
        // roomWood is the only guard, so all of these materials are created together in one pass,
        // and a single null check stands in for the whole set.
        if (roomWood != null)
            return;
        var s = fabric.shader;
        roomWood = NewMaterial(s, "BagPocketWood", null, new Color(0.2f, 0.14f, CushionThick), 0.15f);
        roomMattress = NewMaterial(s, "BagPocketMattress", null, new Color(FridgeDepth, 0.43f, 0.35f), 0.05f);
        roomBlanket = NewMaterial(s, "BagPocketBlanket", null, new Color(0.26f, 0.12f, CushionThick), 0.02f);
        roomPillow = NewMaterial(s, "BagPocketPillow", null, new Color(0.52f, 0.5f, 0.44f), 0.05f);
        roomShade = NewMaterial(s, "BagPocketLampShade", null, new Color(0.8f, 0.62f, 0.4f), 0.05f);
        // Emission is set only when the shader has the HDRP emissive property, which leaves a
        // fallback shader usable.
        if (roomShade.HasProperty("_EmissiveColor"))
        {
            roomShade.SetColor("_EmissiveColor", new Color(1f, 0.7f, 0.4f) * 1.6f);
            // ValidateMaterial refreshes HDRP keywords after the emissive change; any exception is
            // swallowed so the lit shade is still used without them.
            try
            {
                HDMaterial.ValidateMaterial(roomShade);
            }
            catch
            {
            }
        }
        roomShadeOff = NewMaterial(s, "BagPocketLampShadeOff", null, new Color(0.5f, 0.4f, 0.27f), 0.05f);
        tubeNear = NewMaterial(s, "BagSlideTubeNear", null, new Color(DroneVolume, 0.03f, 0.03f), 0.5f);
        tubeMid = NewMaterial(s, "BagSlideTubeMid", null, new Color(0.05f, ScreamChance, ScreamChance), 0.4f);
        tubeFar = NewMaterial(s, "BagSlideTubeFar", null, new Color(RugThick, FridgeDoorGap, FridgeDoorGap), 0.2f);
        // An unlit shader keeps the tube's far cap pure black whatever the lighting. If that
        // shader can't be found, it falls back to the shared shader with a black colour.
        var u = Shader.Find("HDRP/Unlit");
        if (u != null)
        {
            tubeVoid = new Material(u) { name = "BagSlideVoid", hideFlags = HideFlags.HideAndDontSave };
            if (tubeVoid.HasProperty("_UnlitColor"))
                tubeVoid.SetColor("_UnlitColor", Color.black);
            try
            {
                HDMaterial.ValidateMaterial(tubeVoid);
            }
            catch
            {
            }
        }
        else
        {
            tubeVoid = NewMaterial(s, "BagSlideVoid", null, Color.black, 0f);
        }
    }

    /// <summary>
    /// Builds a square mouth plate with a round tube receding behind it, as one mesh with five
    /// submeshes: 0 plate and lip, 1–3 tube materials, 4 end cap. Submesh indices line up with the
    /// sharedMaterials array below. The tube bends down as it goes back, or up when `climbs` is
    /// true. The method returns a box collider that fills the opening.
    /// </summary>
    private Collider SlideMouth(GameObject g, float bottom, int layer, bool climbs = false)
    {
        EnsurePocketRoomMaterials();
        var half = SlideSize / 2f;
        var r = 0.475f;
        var cy = bottom + half;
        var vertices = new List<Vector3>();
        var lists = new List<int>[]
        {
            new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>()
        };
        var way = climbs ? -1f : 1f;
        // Vertices are never shared between quads, so RecalculateNormals gives flat per-quad
        // normals. The winding is reversed when cross(b−a, c−a) points away from `facing`, so each
        // quad's normal ends up on the intended side.
        void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing)
        {
            var i = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            var flip = Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0f;
            var ts = lists[sub];
            if (flip)
            {
                ts.Add(i);
                ts.Add(i + 2);
                ts.Add(i + 1);
                ts.Add(i);
                ts.Add(i + 3);
                ts.Add(i + 2);
            }
            else
            {
                ts.Add(i);
                ts.Add(i + 1);
                ts.Add(i + 2);
                ts.Add(i);
                ts.Add(i + 2);
                ts.Add(i + 3);
            }
        }
        // Returns a point on the tube circle of radius r at depth px. The centre is lowered by
        // drop, or raised when way is −1. For example, at the last step (drop 0.8) the centre sits
        // at cy − 0.8.
        Vector3 Ring(float a, float px, float drop) =>
            new(Mathf.Cos(a) * r, cy - way * drop + Mathf.Sin(a) * r, px);
        // Projects a direction onto the square of half-size `half` by dividing by the larger of
        // |cos| and |sin|. At 45° both are 0.707, so the point lands on the corner (half,
        // cy+half); at 0° it lands at (half, cy).
        Vector3 Edge(float a, float ry)
        {
            var dx = Mathf.Cos(a);
            var dy = Mathf.Sin(a);
            var k = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
            return new Vector3(dx / k * half, cy + dy / k * half, ry);
        }
        const int seg = 32;
        // Fills the front plate between the circle and the square outline with 32 quads at depth
        // SlideDeep, all facing forward.
        for (var j = 0; j < seg; j++)
        {
            var a1 = j * 2f * Mathf.PI / seg;
            var b1 = (j + 1) * 2f * Mathf.PI / seg;
            Quad(0, Ring(a1, SlideDeep, 0f), Edge(a1, SlideDeep), Edge(b1, SlideDeep), Ring(b1, SlideDeep, 0f), Vector3.forward);
        }
        var corners = new[]
        {
            new Vector2(-half, -half),
            new Vector2(half, -half),
            new Vector2(half, half),
            new Vector2(-half, half)
        };
        // Builds the four outer sides of the mouth box, from z 0 to SlideDeep. Each side faces
        // outward along the normalized midpoint of its edge; for example, the bottom edge midpoint
        // (0, −half) gives a downward normal.
        for (var j = 0; j < 4; j++)
        {
            var p = corners[j];
            var q = corners[(j + 1) % 4];
            var n = new Vector3((p.x + q.x) / 2f, (p.y + q.y) / 2f, 0f).normalized;
            Quad(0, new Vector3(p.x, cy + p.y, 0f), new Vector3(q.x, cy + q.y, 0f), new Vector3(q.x, cy + q.y, SlideDeep), new Vector3(p.x, cy + p.y, SlideDeep), n);
        }
        (float pull, float drop, int sub)[] steps =
        {
            (SlideDeep, 0f, 0),
            (0f, 0f, 1),
            (-0.45f, 0.03f, 2),
            (-1f, 0.14f, 3),
            (-1.7f, 0.22f, 3),
            (-2.3f, 0.8f, 3)
        };
        // Each tube segment runs from step j to step j+1 and takes the submesh of its far step.
        // The first segment is forced to submesh 0 so the lip at the front matches the plate.
        // Facing is the inward radial direction, because the tube is seen from inside.
        for (var j = 0; j + 1 < steps.Length; j++)
        {
            var (p0, d0, k0) = steps[j];
            var (p1, d1, k1) = steps[j + 1];
            if (j == 0)
                k1 = 0;
            for (var k = 0; k < seg; k++)
            {
                var a1 = k * 2f * Mathf.PI / seg;
                var b1 = (k + 1) * 2f * Mathf.PI / seg;
                var mid = (a1 + b1) / 2f;
                var facing = -new Vector3(Mathf.Cos(mid), Mathf.Sin(mid), 0f);
                Quad(k1, Ring(a1, p0, d0), Ring(b1, p0, d0), Ring(b1, p1, d1), Ring(a1, p1, d1), facing);
            }
        }
        var last = steps[^1];
        var pb = last.pull;
        var db = last.drop;
        // Closes the back with a fan: each quad repeats the rim centre twice, so one of its two
        // triangles has zero area. The cap faces forward, toward the mouth.
        for (var k = 0; k < seg; k++)
        {
            var a1 = k * 2f * Mathf.PI / seg;
            var b1 = (k + 1) * 2f * Mathf.PI / seg;
            var rim = new Vector3(0f, cy - way * db, pb);
            Quad(4, rim, Ring(a1, pb, db), Ring(b1, pb, db), rim, Vector3.forward);
        }
        var mesh = new Mesh { name = "BagSlideMouth" };
        mesh.SetVertices(vertices);
        mesh.subMeshCount = lists.Length;
        for (var j = 0; j < lists.Length; j++)
            mesh.SetTriangles(lists[j], j);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var panel = new GameObject("SlidePanel") { layer = layer };
        panel.transform.SetParent(g.transform, false);
        panel.AddComponent<MeshFilter>().sharedMesh = mesh;
        panel.AddComponent<MeshRenderer>().sharedMaterials = new Material[]
        {
            redPlastic,
            tubeNear,
            tubeMid,
            tubeFar,
            tubeVoid
        };
        panel.AddComponent<OwnedMesh>().Mesh = mesh;
        // The collider spans the full square opening and SlideDeep in depth, centred at z 0.1.
        var doorway = panel.AddComponent<BoxCollider>();
        doorway.center = new Vector3(0f, cy, 0.1f);
        doorway.size = new Vector3(SlideSize, SlideSize, SlideDeep);
        foreach (var side in new[] { -1f, 1f })
        {
            NoShadow(Block(g, "Edge", new Vector3(side * (half - 0.02f), cy, 0.202f), new Vector3(0.04f, half - 0.02f, 0.005f), slideEdge, layer));
            NoShadow(Block(g, "Edge", new Vector3(0f, cy + side * (half - 0.02f), 0.202f), new Vector3(half - 0.02f, 0.04f, 0.005f), slideEdge, layer));
        }
        const int notches = 24;
        // Places 24 small bars just outside the circle (radius r + 0.03). Each bar is rotated by
        // its angle converted from radians to degrees (57.29578).
        for (var j = 0; j < notches; j++)
        {
            var a1 = j * 2f * Mathf.PI / notches;
            var bar = Block(g, "Rim", new Vector3(Mathf.Cos(a1) * (r + 0.03f), cy + Mathf.Sin(a1) * (r + 0.03f), 0.212f), new Vector3(0.06f, 0.05f * 2.6868942f, 0.01f), slideEdge, layer);
            bar.transform.localRotation = Quaternion.Euler(0f, 0f, a1 * 57.29578f);
            NoShadow(bar);
        }
        foreach (var side in new[] { -1f, 1f })
        {
            // Feet sit centred at half the mouth's bottom height under each side. The height value
            // is floored at 0.1 so a mouth at or near floor level still gets feet.
            NoShadow(Round(g, "Foot", new Vector3(side * (half - 0.12f), bottom / 2f, 0.1f), new Vector3(0.14f, Mathf.Max(0.1f, bottom / 2f), 0.14f), PrimitiveType.Cylinder, metal, layer));
        }
        return doorway;
    }

    /// <summary>
    /// Builds four wall blocks around a rectangular opening: left of cx−TubFadeAt, right of
    /// cx+TubFadeAt, above slideBottom+SlideSize and below slideBottom. The outer edges extend by
    /// the wall thickness t past the room width so they cover the corners. The wall is centred at
    /// z1 + t/2, just beyond the room's far edge.
    /// </summary>
    private void PocketRoomFarWall(GameObject room, float cx, float z1, float W, float H, float t, float slideBottom, int layer)
    {
        var mouthL = cx - TubFadeAt;
        var mouthR = cx + TubFadeAt;
        var top = slideBottom + SlideSize;
        var x0 = cx - W / 2f - t;
        var x1 = cx + W / 2f + t;
        var z = ChairBackZ;
        var hi = H + 0.3f;
        var cz = z1 + t / 2f;
        Block(room, "Wall", new Vector3((x0 + mouthL) / 2f, H / 2f, cz), new Vector3(mouthL - x0, hi - z, t), pocketDirt, layer);
        Block(room, "Wall", new Vector3((mouthR + x1) / 2f, H / 2f, cz), new Vector3(x1 - mouthR, hi - z, t), pocketDirt, layer);
        Block(room, "Wall", new Vector3(cx, (top + hi) / 2f, cz), new Vector3(SlideSize, hi - top, t), pocketDirt, layer);
        Block(room, "Wall", new Vector3(cx, (z + slideBottom) / 2f, cz), new Vector3(SlideSize, slideBottom - z, t), pocketDirt, layer);
    }

    /// <summary>
    /// Furnishes one pocket room. Props are placed relative to the x0 wall and the room's middle
    /// depth. Every random value comes from rng in a fixed order, so adding, removing or reordering
    /// any R or rng call changes everything placed after it for the same seed.
    /// </summary>
    private void FurnishPocketRoom(GameObject room, int cell, Random rng, float x0, float x1, float z0, float z1, float H, int layer)
    {
        // Returns a uniform float in [a, b) from the shared Random.
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        EnsurePocketRoomMaterials();
        EnsurePocketDetailMaterials();
        EnsureFridgeMaterials();
        var midZ = (z0 + z1) / 2f;
        EnsureCozyMaterials();
        var bagX = x0 + 0.52f;
        var bagZ = midZ + 0.25f;
        var lampZ = bagZ + 0.98f;
        var sleeping = Group(room, "SleepingBag", new Vector3(bagX, 0f, bagZ), R(-4f, 4f), layer);
        SleepingBag(sleeping, layer, rng);
        BuildPocketRoomTape(sleeping, cell, layer);
        var crate = Group(room, "Crate", new Vector3(x0 + TubWaterY, 0f, lampZ + 0.35f), R(-6f, 6f), layer);
        Block(crate, "Box", new Vector3(0f, PocketDroneVolume, 0f), new Vector3(0.44f, 0.44f, 0.44f), roomWood, layer);
        // Adds two slat gaps on each of the crate's four sides, at heights 0.15 and 0.3, as thin
        // strips just outside the faces (±0.222 against a 0.44 box).
        foreach (var height in new[] { 0.15f, 0.3f })
        {
            foreach (var end in new[] { -1f, 1f })
            {
                NoShadow(Block(crate, "Gap", new Vector3(0f, height, end * 0.222f), new Vector3(0.4f, RugThick, FridgeDoorGap), pocketScratch, layer, false));
                NoShadow(Block(crate, "Gap", new Vector3(end * 0.222f, height, 0f), new Vector3(FridgeDoorGap, RugThick, 0.4f), pocketScratch, layer, false));
            }
        }
        var candle = MakeCan(crate, layer);
        candle.transform.localPosition = new Vector3(0.1f, 0.5015f, -0.08f);
        OpenCan(candle);
        NoShadow(Round(crate, "Candle", new Vector3(-0.1f, 0.47f, -0.05f), new Vector3(0.05f, 0.03f, 0.05f), PrimitiveType.Cylinder, roomPillow, layer));
        NoShadow(Round(crate, "Wax", new Vector3(-0.1f, 0.442f, -0.05f), new Vector3(0.11f, FridgeDoorInset, CushionThick), PrimitiveType.Cylinder, roomPillow, layer));
        NoShadow(Round(crate, "Wick", new Vector3(-0.1f, 0.505f, -0.05f), new Vector3(PipingRadius, 0.008f, PipingRadius), PrimitiveType.Cylinder, pocketScratch, layer));
        var book = Block(crate, "Book", new Vector3(-0.02f, 0.455f, 0.1f), new Vector3(0.17f, 0.03f, 0.23f), roomBlanket, layer, false);
        book.transform.localRotation = Quaternion.Euler(0f, R(15f, 35f), 0f);
        // Pins four sheets of paper to the x0 wall at random heights within ±0.8 of the bag. Each
        // sheet gets four writing strips parented to it, so their positions are in the paper's own
        // scaled space. The pin is placed from the paper's final Y scale, near its top edge.
        for (var k = 0; k < 4; k++)
        {
            var at = new Vector3(x0 + PipingRadius, R(1.05f, CalendarHeight), bagZ + R(-0.8f, 0.8f));
            var paper = Block(room, "Paper", at, new Vector3(FridgeDoorGap, R(FridgeSignWidth, 0.3f), R(0.18f, PocketDroneVolume)), pocketPaper, layer, false);
            paper.transform.localRotation = Quaternion.Euler(R(-9f, 9f), 0f, 0f);
            NoShadow(paper);
            for (var j = 0; j < 4; j++)
                NoShadow(Round(paper, "Writing", new Vector3(1f, 0.3f - j * DroneVolume, R(-0.15f, 0.05f)), new Vector3(0.5f, FridgeWall, R(0.4f, 0.7f)), PrimitiveType.Cube, pocketInk, layer));
            NoShadow(Round(room, "Pin", at + new Vector3(PipingRadius, paper.transform.localScale.y / 2f - FridgeWall, 0f), new Vector3(RugThick, RugThick, RugThick), PrimitiveType.Sphere, pocketRust, layer));
        }
        // The rug group is offset 0.5 toward x0 from the room centre and 0.3 toward z0 from the
        // middle depth. Three worn patches sit just above the rug's top surface (0.0366 vs 0.035).
        var rug = Group(room, "RugAt", new Vector3((x0 + x1) / 2f - 0.5f, FridgeDoorInset, midZ - 0.3f), R(-8f, 8f), layer);
        Block(rug, "Rug", new Vector3(0f, 0.0175f, 0f), new Vector3(1.9f, 0.035f, 1.3f), pocketPatch, layer, false);
        for (var j = 0; j < 3; j++)
            NoShadow(Round(rug, "Worn", new Vector3(R(-0.6f, 0.6f), 0.0366f, R(-0.4f, 0.4f)), new Vector3(R(0.15f, 0.3f), 0.0008f, R(0.12f, 0.25f)), PrimitiveType.Cylinder, pocketRugWorn, layer));
        var bucket = Group(room, "Bucket", new Vector3(x1 - 1.5f, 0f, z0 + 0.45f), 0f, layer);
        Round(bucket, "Side", new Vector3(0f, 0.18f, 0f), new Vector3(0.32f, 0.18f, 0.32f), PrimitiveType.Cylinder, pocketSilver, layer);
        NoShadow(Round(bucket, "Inside", new Vector3(0f, 0.361f, 0f), new Vector3(0.29f, 0.002f, 0.29f), PrimitiveType.Cylinder, pocketScratch, layer));
        var empties = Group(room, "Empties", new Vector3(x1 - 0.35f, 0f, z0 + 1.9f), 0f, layer);
        // Stacks cans into a pyramid of rows 3, 2, 1. Row j is centred at height 0.0615·(2j+1) +
        // 0.002·j, i.e. 0.0615, 0.1865, 0.3115. Within a row, cans are spaced 0.07 apart around
        // zero: three at −0.07, 0, 0.07, then two at ±0.035, which rest over the gaps below.
        var stacks = new[] { 3, 2, 1 };
        for (var j = 0; j < stacks.Length; j++)
        {
            for (var k = 0; k < stacks[j]; k++)
            {
                var can = MakeCan(empties, layer);
                can.transform.localPosition = new Vector3(R(-0.01f, ScreamChance), 0.0615f * (j * 2f + 1f) + j * 0.002f, (k - (stacks[j] - 1) / 2f) * 0.07f);
                can.transform.localRotation = Quaternion.Euler(0f, R(0f, DoorSpeed), 0f);
                OpenCan(can);
            }
        }
        var lantern = MakeLanternModel(room, layer, out var flame);
        lantern.transform.localPosition = new Vector3(x1 - 0.32f, 0f, z1 - 0.32f);
        lantern.transform.localRotation = Quaternion.Euler(0f, R(0f, DoorSpeed), 0f);
        var lightGo = new GameObject("SeamRoomLight") { layer = layer };
        lightGo.transform.SetParent(lantern.transform, false);
        lightGo.transform.localPosition = new Vector3(0f, LanternFlameY, 0f);
        // The light is set up through both the Light component and HDRP's additional data.
        // Intensity is given in lumens on the HDRP component, and the range is set on both.
        var lamp = lightGo.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = LanternWarm;
        lamp.shadows = LightShadows.None;
        lamp.range = 8f;
        var hd = lightGo.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(120f, LightUnit.Lumen);
        hd.range = 8f;
        hd.shapeRadius = 0.04f;
        var seamFlicker = lightGo.AddComponent<LampFlicker>();
        // The flicker receives its own seed drawn from the room's rng, so this draw also shifts
        // nothing that comes before it but must stay in place for later draws.
        seamFlicker.Init(hd, 120f, rng.Next(), new Renderer[] { }, lanternLit, lanternDark, flame, lanternLit, lanternDark);
    }

    /// <summary>
    /// Each cell's pools sit in a row along x, LiningSpacing apart, at RoomHeight and PoolsZ.
    /// </summary>
    private static Vector3 PoolsCenter(int cell) =>
        new(GridOrigin + cell * LiningSpacing, RoomHeight, PoolsZ);

    /// <summary>
    /// Maps a world position back to a pools cell, or returns −1. The point must be between heights
    /// 1495 and 1510 and within 39 of PoolsZ. The cell index is the nearest one by x; for example,
    /// an x of GridOrigin + 2.4·LiningSpacing rounds to cell 2. That cell must then lie in [0,
    /// MaxRooms) and have its centre within 39 on x.
    /// </summary>
    internal static int PoolsAt(Vector3 p)
    {
        if (p.y < 1495f || p.y > 1495f + 15f || Mathf.Abs(p.z - PoolsZ) > 39f)
            return -1;
        var cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
        if (cell < 0 || cell >= MaxRooms || Mathf.Abs(p.x - PoolsCenter(cell).x) > 39f)
            return -1;
        return cell;
    }

    /// <summary>
    /// Tiles are PoolTile wide starting at −30 on both axes, so tile (i, j) centres at
    /// (i+0.5)·PoolTile − 30.
    /// </summary>
    private static Vector3 PoolTileCenter(int i, int j) =>
        new((i + 0.5f) * PoolTile - 30f, 0f, (j + 0.5f) * PoolTile - 30f);

    /// <summary>
    /// Arrival is on the entrance tile of row 0, raised 0.1 and moved 1.2 further toward −z.
    /// </summary>
    private static Vector3 PoolsArrival(int cell) =>
        PoolsCenter(cell) + PoolTileCenter(PoolEntranceTile, 0) + new Vector3(0f, 0.1f, -1.2f);

    /// <summary>
    /// Records the time at which each occupied cell was last seen in use. SeenHere chooses between
    /// building now and queueing the build. Any built cell not marked within the last 10 seconds of
    /// unscaled time is destroyed. Cells to close are collected first, because removing entries
    /// from poolSpaces while enumerating it would throw.
    /// </summary>
    private void UpdatePools()
    {
        var start = StartOfRound.Instance;
        var players = start != null ? start.allPlayerScripts : null;
        if (players != null)
        {
            foreach (var p in players)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead)
                    continue;
                var cell = PoolsAt(p.transform.position);
                if (cell < 0)
                    continue;
                poolsLastUsed[cell] = Time.unscaledTime;
                if (SeenHere(p))
                    EnsurePools(cell);
                else
                    EnsurePoolsSoon(cell);
            }
        }
        List<int> close = null;
        foreach (var kv in poolSpaces)
        {
            if (!poolsLastUsed.TryGetValue(kv.Key, out var t) || Time.unscaledTime - t > 10f)
                (close ??= new List<int>()).Add(kv.Key);
        }
        if (close != null)
        {
            foreach (var cell in close)
            {
                // Root may already be destroyed, which Unity's null check detects, so the entry is
                // removed either way.
                if (poolSpaces[cell].Root != null)
                    Object.Destroy(poolSpaces[cell].Root);
                poolSpaces.Remove(cell);
                poolsLastUsed.Remove(cell);
            }
        }
        UpdateWading();
    }

    /// <summary>
    /// Destroys every built pools root and forgets all cells, including their last-used times.
    /// </summary>
    private void DestroyPools()
    {
        foreach (var space in poolSpaces.Values)
        {
            if (space.Root != null)
                Object.Destroy(space.Root);
        }
        poolSpaces.Clear();
        poolsLastUsed.Clear();
    }

    private void EnsurePools(int cell)
    {
        // A cell counts as built only while its root object is still alive.
        if (poolSpaces.TryGetValue(cell, out var existing) && existing.Root != null)
            return;
        if (NoProgression)
            return;
        BuildNow(Area.Pools, cell, () => PoolsBuild(cell));
    }

    private void EnsurePoolsSoon(int cell)
    {
        if (poolSpaces.TryGetValue(cell, out var existing) && existing.Root != null)
            return;
        // BuildQueued stops the same cell from being queued again on every tick while it waits.
        if (NoProgression || BuildQueued(Area.Pools, cell))
            return;
        BuildSoon(Area.Pools, cell, PoolsBuild(cell));
    }

    /// <summary>
    /// Re-checks the built state and NoProgression because a queued build can run after conditions
    /// have changed. The root is parented under roomRoot, which survives scene loads. The seed
    /// depends only on the cell, so a cell rebuilt after teardown gets the same layout.
    /// </summary>
    private IEnumerator PoolsBuild(int cell)
    {
        if (poolSpaces.TryGetValue(cell, out var existing) && existing.Root != null)
            yield break;
        if (NoProgression)
            yield break;
        EnsureMaterials();
        EnsureCutEdge();
        EnsureLiningMaterials();
        EnsureLampMaterials();
        EnsurePoolMaterials();
        if (roomRoot == null)
        {
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            Object.DontDestroyOnLoad(roomRoot);
        }
        var layer = RoomLayer;
        var root = new GameObject($"BagLinenPools{cell}") { layer = layer };
        root.transform.SetParent(roomRoot.transform, false);
        root.transform.position = PoolsCenter(cell);
        BuildingRoot(root);
        AddPoolsReverb(root);
        var rng = new Random(LayoutRandom(31337 + cell * 7919));
        var pools = new Pools { Root = root };
        // BuildPools reports the zip, slide, hole and loot spots through these shared fields, so
        // they are cleared first to keep results from an earlier build from leaking in.
        zipBuilt = null;
        slideBuilt = null;
        lootSpotsBuilding.Clear();
        poolsHoleBuilt = null;
        yield return BuildPools(root, rng, layer, pools.Water, cell);
        pools.Hole = poolsHoleBuilt;
        HangTubOverArrival(root, layer);
        // The shared fields are cleared again once their values are moved into `pools`, so the
        // next build starts empty.
        poolsHoleBuilt = null;
        pools.Zip = zipBuilt;
        pools.Slide = slideBuilt;
        zipBuilt = null;
        slideBuilt = null;
        if (pools.Zip != null && poolZip.Contains(cell))
            ShowZipOpen(pools.Zip);
        poolSpaces[cell] = pools;
        // Loot spots are copied into a new list because the shared list is cleared and reused
        // right after.
        HostPoolsLoot(cell, root, new List<Vector3>(lootSpotsBuilding));
        lootSpotsBuilding.Clear();
        Plugin.Log.LogInfo($"Built the linen pools behind room {cell}{BuildTook()}.");
    }

    /// <summary>
    /// Builds one wall strip centred at c along local x. The optional tile band spans from −thick
    /// up to PoolBand, and fabric covers the rest up to PoolTall. A red rail runs along both faces
    /// at the band height, standing ScreamChance off each face.
    /// </summary>
    private void PoolWallPiece(GameObject g, float c, float length, int layer, bool lower = true)
    {
        var thick = PoolWall;
        var total = PoolTall;
        var tile = PoolBand;
        if (lower)
            Block(g, "Tiles", new Vector3(c, (tile - thick) / 2f, 0f), new Vector3(length, tile + thick, thick), poolTile, layer);
        Block(g, "Fabric", new Vector3(c, (tile + total) / 2f, 0f), new Vector3(length, total - tile, thick), fabric, layer);
        foreach (var z in new[] { -1f, 1f })
            NoShadow(Block(g, "Rail", new Vector3(c, tile, z * (thick / 2f + ScreamChance)), new Vector3(length, 0.07f, 0.02f), redPlastic, layer, false));
    }

    /// <summary>
    /// Two 1.4-long wall pieces are centred at ±1.8, so their inner ends sit at ±1.1 and leave a
    /// 2.2-wide opening the lintel spans. The group is turned by HomeArrivalYaw when the wall
    /// doesn't run along x. Jamb and head trim are repeated on both faces, at z ±0.165.
    /// </summary>
    private void PoolDoorway(GameObject root, Vector3 mid, bool alongX, int layer)
    {
        var doorway = Group(root, "Doorway", mid, alongX ? 0f : HomeArrivalYaw, layer);
        var gap = 1.4f;
        foreach (var s in new[] { -1f, 1f })
            PoolWallPiece(doorway, s * (1.1f + gap / 2f), gap, layer);
        Block(doorway, "Lintel", new Vector3(0f, 3.7f, 0f), new Vector3(2.2f, PoolTall - 3.2f, PoolWall), fabric, layer);
        foreach (var z in new[] { -1f, 1f })
        {
            var o = z * 0.165f;
            foreach (var s in new[] { -1f, 1f })
                NoShadow(Block(doorway, "Jamb", new Vector3(s * 1.14f, 1.6f, o), new Vector3(TubSide, 3.2f, 0.03f), redPlastic, layer, false));
            NoShadow(Block(doorway, "Head", new Vector3(0f, 3.24f, o), new Vector3(2.36f, TubSide, 0.03f), redPlastic, layer, false));
        }
    }

    /// <summary>
    /// A skylight panel and frame sit flush under the ceiling at PoolTall. A bright, shadowless
    /// point light hangs 0.5 below it, with its 14 range set on both light components.
    /// </summary>
    private void PoolLight(GameObject root, Vector3 at, int layer)
    {
        var total = PoolTall;
        NoShadow(Block(root, "Skylight", new Vector3(at.x, total - PipingRadius, at.z), new Vector3(1.6f, RugThick, 1.6f), skylight, layer, false));
        NoShadow(Block(root, "SkylightFrame", new Vector3(at.x, total - 0.0045f, at.z), new Vector3(1.76f, 0.009f, 1.76f), whitePlastic, layer, false));
        var lightGo = new GameObject("PoolLight") { layer = layer };
        lightGo.transform.SetParent(root.transform, false);
        lightGo.transform.localPosition = new Vector3(at.x, total - 0.5f, at.z);
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.9f, 0.96f, 1f);
        light.shadows = LightShadows.None;
        light.range = 14f;
        var hd = lightGo.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(1000f, LightUnit.Lumen);
        hd.range = 14f;
    }
}
