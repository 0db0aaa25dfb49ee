using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = System.Random; 

namespace BagOfHolding;

/// <summary>
/// The pocket world inside the bag: a snowy log cabin scene built from primitives.
/// </summary>
internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds a wall from blocks between the sorted hole edges, leaving a gap over each hole's
    /// floor..top band. For length 6, height 2.4 and one hole (-0.5, 0.5, 0.9, 1.8), the cuts are
    /// -3, -0.5, 0.5, 3, giving a full 2.5-wide block on each side plus a 0.9-high block under the
    /// hole and a 0.6-high block centred at 2.1 over it.
    /// </summary>
    void LogWall(GameObject g, float length, float height, float thick,
        (float from, float to, float floor, float top)[] holes, int layer)
    {
        // Cut the span at every window and door edge
        var cuts = new List<float> { -length / 2f, length / 2f };
        foreach (var h in holes)
        {
            cuts.Add(h.from);
            cuts.Add(h.to);
        }

        cuts.Sort();
        for (var i = 0; i + 1 < cuts.Count; i++)
        {
            var a = cuts[i];
            var b = cuts[i + 1];
            // Duplicate cuts, such as two holes sharing an edge or a hole reaching the wall end,
            // leave zero-width spans; skipping them avoids degenerate blocks.
            if (b - a < 0.001f) continue;
            var mid = (a + b) / 2f;

            (float from, float to, float floor, float top)? holeHere = null;
            // The test is strict and takes the last match, so where holes overlap, the later one
            // in the array decides the cut-out.
            foreach (var h in holes)
                if (mid > h.from && mid < h.to)
                {
                    holeHere = h;
                }

            if (holeHere == null)
            {
                LogBlock(g, "Logs", new Vector3(mid, height / 2f, 0f), new Vector3(b - a, height, thick), cabinLog, layer);
                continue;
            }

            var hole = holeHere.Value;
            // A hole with floor 0, like a doorway, gets no block below it.
            if (hole.floor > 0.001f)
                LogBlock(g, "Logs", new Vector3(mid, hole.floor / 2f, 0f),
                    new Vector3(b - a, hole.floor, thick), cabinLog, layer);
            // A hole reaching the wall top gets no block above it.
            if (hole.top < height - 0.001f)
                LogBlock(g, "Logs", new Vector3(mid, (hole.top + height) / 2f, 0f),
                    new Vector3(b - a, height - hole.top, thick), cabinLog, layer);
        }
    }

    // Shared log cabin mesh, UVs scaled to log-scale world units
    static GameObject LogBlock(GameObject g, string name, Vector3 at, Vector3 size, Material mat, int layer)
    {
        var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
        b.name = name;
        b.layer = layer;
        b.transform.SetParent(g.transform, false);
        b.transform.localPosition = at;
        b.transform.localScale = size;
        var mf = b.GetComponent<MeshFilter>();
        // Each block gets its own mesh copy, so rewriting the UVs leaves the cube mesh shared by
        // every primitive untouched.
        var mesh = Object.Instantiate(mf.sharedMesh);
        var v = mesh.vertices;
        var n = mesh.normals;
        var uv = new Vector2[v.Length];
        for (var i = 0; i < v.Length; i++)
        {
            // Cube vertices span ±0.5, so this gives the vertex's position in the parent's space.
            // Projecting the UVs from that position lets the grain run on across neighbouring
            // blocks instead of restarting on each one.
            var p = Vector3.Scale(v[i], size) + at;
            var nn = n[i];
            // Each face is mapped by the axis its normal faces along; dividing by 0.5 repeats the
            // texture every half unit.
            uv[i] = (Mathf.Abs(nn.x) > 0.5f ? new Vector2(p.z, p.y)
                : Mathf.Abs(nn.y) > 0.5f ? new Vector2(p.x, p.z)
                : new Vector2(p.x, p.y)) / 0.5f;
        }

        mesh.uv = uv;
        mesh.name = "BagCabinLogs";
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mf.sharedMesh = mesh;
        b.GetComponent<MeshRenderer>().sharedMaterial = mat;
        // A HideAndDontSave mesh isn't unloaded with the scene, so it is handed to MeshCleanup
        // along with its block.
        b.AddComponent<MeshCleanup>().Mesh = mesh;
        return b;
    }
    
    void CabinWindow(GameObject wall, float x, float w, float y0, float y1, float thick, int layer)
    {
        var h = y1 - y0;
        var cy = (y0 + y1) / 2f;
        var barT = 0.06f;
        var wood = cabinLogDark;
        
        // Chunky frame standing proud of the wall, the sill a shelf beyond it
        NoShadow(Block(wall, "Frame", new Vector3(x, y1 - barT / 2f, 0f),
            new Vector3(w, barT, thick + 0.02f), wood, layer, false));
        NoShadow(Block(wall, "Frame", new Vector3(x - w / 2f + barT / 2f, cy, 0f),
            new Vector3(barT, h, thick + 0.02f), wood, layer, false));
        NoShadow(Block(wall, "Frame", new Vector3(x + w / 2f - barT / 2f, cy, 0f),
            new Vector3(barT, h, thick + 0.02f), wood, layer, false));
        // The sill is 0.12 wider and deeper than the frame and is shifted in +z, so it juts out as
        // a shelf.
        NoShadow(Block(wall, "Sill", new Vector3(x, y0 + 0.02f, 0.06f),
            new Vector3(w + 0.12f, 0.04f, thick + 0.12f), wood, layer, false));
        NoShadow(Block(wall, "Bar", new Vector3(x, cy, 0f),
            new Vector3(w - 2f * barT, 0.03f, 0.03f), wood, layer, false));
        NoShadow(Block(wall, "Bar", new Vector3(x, cy, 0f),
            new Vector3(0.03f, h - 2f * barT, 0.03f), wood, layer, false));
        
        // Cool clear glass, all weather's on the other side of it
        Block(wall, "Glass", new Vector3(x, cy, 0f),
                new Vector3(w - 2f * barT + 0.01f, h - 2f * barT + 0.01f, 0.01f), globeGlass, layer, true)
            .GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        
        // Snow banked on the sill, frost in the lower corners
        NoShadow(Round(wall, "SillSnow", new Vector3(x, y0 + 0.035f, -thick / 2f - 0.03f),
            new Vector3(w + 0.1f, 0.06f, 0.14f), PrimitiveType.Sphere, cabinSnow, layer));
        // The frost is at z -0.012, just beyond the 0.01-thick glass on the snowy side where the
        // sill snow sits.
        foreach (var side in new[] { -1f, 1f })
            NoShadow(Round(wall, "Frost", new Vector3(x + side * (w / 2f - barT - 0.05f), y0 + barT + 0.03f, -0.012f),
                new Vector3(0.14f, 0.07f, 0.01f), PrimitiveType.Sphere, cabinFrost, layer));
    }
    
    /// <summary>
    /// A planked door standing in the doorway with braces, a latch and a
    /// knob, framed by heavy logs. Returns the door's collider.
    /// </summary>
    Collider CabinDoor(GameObject wall, float w, float top, float thick, int layer)
    {
        // The door's front face is at z 0.05; the seams at 0.052 sit just in front of it,
        // splitting the door into five planks.
        var door = Block(wall, "Door", new Vector3(0f, top / 2f, 0.02f),
            new Vector3(w, top, 0.06f), cabinDoor, layer, collide: true);
        // Seams so the door reads as planks, not a slab
        for (var i = 0; i < 4; i++)
            NoShadow(Block(wall, "Seam", new Vector3(-w / 2f + w * (i + 1) / 5f, top / 2f, 0.052f),
                new Vector3(0.008f, top - 0.04f, 0.004f), cabinLogDark, layer, false));
        foreach (var y in new[] { 0.35f, top - 0.35f })
            NoShadow(Block(wall, "Brace", new Vector3(0f, y, 0.06f),
                new Vector3(w - 0.08f, 0.1f, 0.02f), cabinLogDark, layer, false));
        // Latch and knob
        NoShadow(Block(wall, "Latch", new Vector3(w / 2f - 0.13f, 1f, 0.075f),
            new Vector3(0.12f, 0.025f, 0.02f), metal, layer, false));
        NoShadow(Round(wall, "Knob", new Vector3(w / 2f - 0.13f, 0.95f, 0.085f),
            new Vector3(0.04f, 0.04f, 0.04f), PrimitiveType.Sphere, metal, layer));
        // Heavy frame around the doorway so it reads as an opening
        NoShadow(Block(wall, "DoorFrame", new Vector3(0f, top + 0.04f, 0f),
            new Vector3(w + 0.16f, 0.08f, thick + 0.03f), cabinLogDark, layer, false));
        foreach (var s in new[] { -1f, 1f })
            NoShadow(Block(wall, "DoorFrame", new Vector3(s * (w / 2f + 0.04f), top / 2f, 0f),
                new Vector3(0.08f, top, thick + 0.03f), cabinLogDark, layer, false));
        return door.GetComponent<Collider>();
    }

    void TableBook(GameObject g, int layer)
    {
        // Closed hardback on the low table: stacked boards and a real spine
        NoShadow(Block(g, "BackCover", new Vector3(0f, 0.003f, 0f),
            new Vector3(0.16f, 0.006f, 0.22f), cabinPlush, layer, false));
        // The stack runs back cover 0..0.006, pages 0.006..0.032 and front cover 0.032..0.038. The
        // pages are narrower and shifted away from the spine so the boards overhang them.
        NoShadow(Block(g, "Pages", new Vector3(0.004f, 0.019f, 0f),
            new Vector3(0.148f, 0.026f, 0.212f), cabinCandle, layer, false));
        NoShadow(Block(g, "FrontCover", new Vector3(0f, 0.035f, 0f),
            new Vector3(0.16f, 0.006f, 0.22f), cabinPlush, layer, false));
        NoShadow(Block(g, "Spine", new Vector3(-0.077f, 0.019f, 0f),
            new Vector3(0.008f, 0.038f, 0.22f), cabinPlushDark, layer, false));
        // Title on the cover and a ribbon marker
        NoShadow(Block(g, "Title", new Vector3(0.01f, 0.0385f, 0.03f),
            new Vector3(0.08f, 0.001f, 0.025f), cabinRugInner, layer, false));
        // At z -0.13 the ribbon pokes out past the cover edge at -0.11.
        NoShadow(Block(g, "Ribbon", new Vector3(0.03f, 0.0216f, -0.13f),
            new Vector3(0.008f, 0.001f, 0.05f), cabinRug, layer, false));
    }
    
    /// <summary>
    /// A plush armchair: high back with a rolled top, rolled arms, a seat
    /// and back cushion, a pillow in the corner and optionally a throw
    /// draped over the arm.
    /// </summary>
    Chair PlushChair(GameObject g, int layer, bool blanket)
    {
        var plush = cabinPlush;
        var chair = new Chair { Root = g.transform, SeatTop = 0.5f, BackFront = -0.13f, StandOut = 1f, SitRight = 0.2f };
        // Only the base and back get colliders; the rest of the chair is decoration.
        chair.Colliders.Add(Block(g, "Base", new Vector3(0f, 0.24f, 0f),
            new Vector3(0.96f, 0.36f, 0.82f), plush, layer, collide: true).GetComponent<Collider>());
        chair.Colliders.Add(Block(g, "Back", new Vector3(0f, 0.68f, -0.33f),
            new Vector3(0.96f, 0.62f, 0.2f), plush, layer, collide: true).GetComponent<Collider>());
        // Rolled top of the backrest, like a winged armchair
        Round(g, "BackTop", new Vector3(0f, 0.99f, -0.33f),
                new Vector3(0.2f, 0.48f, 0.2f), PrimitiveType.Cylinder, plush, layer)
            .transform.localRotation = Quaternion.Euler(0, 0, 90);
        // Arms with a roll along the top and a dark cap at the front
        foreach (var s in new[] { -1f, 1f })
        {
            Block(g, "Arm", new Vector3(s * 0.4f, 0.5f, 0.02f), new Vector3(0.16f, 0.2f, 0.78f), plush, layer, false);
            // A primitive cylinder is 2 units tall, so a y scale of 0.4 makes a 0.8 roll, turned
            // to run the length of the 0.78 arm.
            Round(g, "ArmRoll", new Vector3(s * 0.41f, 0.6f, 0.03f),
                    new Vector3(0.2f, 0.4f, 0.2f), PrimitiveType.Cylinder, plush, layer)
                .transform.localRotation = Quaternion.Euler(90, 0, 0); // roll spans the arm, rounding both ends
            // The roll ends at z 0.43, so this thin disc caps its front.
            var end = Round(g, "ArmEnd", new Vector3(s * 0.41f, 0.6f, 0.43f),
                new Vector3(0.21f, 0.02f, 0.21f), PrimitiveType.Cylinder, cabinPlushDark, layer);
            end.transform.localRotation = Quaternion.Euler(90, 0, 0);
            NoShadow(end);
        }

        // Two-step cushion: a seat cushion proud of a puffy back cushion
        var seat = Round(g, "Cushion", new Vector3(0f, 0.47f, 0.06f),
            new Vector3(0.66f, 0.14f, 0.66f), PrimitiveType.Sphere, plush, layer);
        Round(g, "BackCushion", new Vector3(0f, 0.74f, -0.2f),
                new Vector3(0.66f, 0.5f, 0.16f), PrimitiveType.Sphere, plush, layer)
            .transform.localRotation = Quaternion.Euler(-10f, 0, 0);
        NoShadow(seat);
        // Little pillow canted into the corner
        var pillow = Round(g, "Pillow", new Vector3(0.17f, 0.68f, -0.1f),
            new Vector3(0.26f, 0.24f, 0.09f), PrimitiveType.Sphere, cabinRugInner, layer);
        pillow.transform.localRotation = Quaternion.Euler(-14f, 18f, 12f);
        NoShadow(pillow);
        // Little round feet
        foreach (var s in new[] { -1f, 1f })
        foreach (var z in new[] { -0.34f, 0.34f })
            NoShadow(Round(g, "Foot", new Vector3(s * 0.41f, 0.03f, z),
                new Vector3(0.06f, 0.03f, 0.06f), PrimitiveType.Cylinder, cabinLogDark, layer));
        if (blanket)
        {
            // Folded throw draped over the arm
            NoShadow(Block(g, "Throw", new Vector3(0.43f, 0.715f, 0.05f),
                new Vector3(0.2f, 0.03f, 0.42f), cabinThrow, layer, false));
            // The throw is only ever draped over the +x arm.
            NoShadow(Block(g, "ThrowDown", new Vector3(0.532f, 0.47f, 0.05f),
                new Vector3(0.03f, 0.5f, 0.42f), cabinThrow, layer, false));
            var fold = Round(g, "ThrowFold", new Vector3(0.5f, 0.69f, 0.05f),
                new Vector3(0.09f, 0.21f, 0.09f), PrimitiveType.Cylinder, cabinThrow, layer);
            fold.transform.localRotation = Quaternion.Euler(90, 0, 0);
            NoShadow(fold);
        }
        
        return chair;
    }
    
    /// <summary>
    /// A warm, shadowless point light.
    /// </summary>
    Light CabinLight(GameObject parent, Vector3 at, float lumen, float range, int layer)
    {
        var g = new GameObject("CabinLight") { layer = layer };
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = at;
        var l = g.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.72f, 0.45f); // hearth-warm
        l.shadows = LightShadows.None;
        // Range and intensity are scaled together, and the sky lights pass through this as well.
        range *= CabinScale; // farther through the snow, and brighter to match
        lumen *= CabinScale;
        l.range = range;
        var hd = g.AddComponent<HDAdditionalLightData>();
        // In HDRP the intensity is set in lumens on the additional light data, and the range is
        // set there as well as on the Light.
        hd.SetIntensity(lumen, LightUnit.Lumen);
        hd.range = range;
        return l;
    }
    
    /// <summary>
    /// The winter world around the cabin: a snowfield, banked drifts,
    /// stands of pines, a sky box lit by cold lights, and falling snow.
    /// </summary>
    void BuildCabinOutside(GameObject root, int layer)
    {
        Block(root, "Field", new Vector3(0f, -0.22f, 0f),
            new Vector3(64f, 0.3f, 64f), cabinNightSnow, layer, collide: true);
        // The fixed seed makes the layout the same on every build. Drifts, trees and heights all
        // draw from this one sequence, so adding or removing a draw anywhere shifts everything
        // after it.
        var rng = new Random(2024);
        // Drifts around the cabin, skipping any that would overlap it
        for (var i = 0; i < 26; i++)
        {
            var a = (float)rng.NextDouble() * Mathf.PI * 2f;
            var d = i < 10 ? 4.2f + (float)rng.NextDouble() * 1.5f : 6f + (float)rng.NextDouble() * 20f; // close ones first, the rest spread out
            // Z is squashed to 0.9 so the ring is slightly oval.
            var at = new Vector3(Mathf.Cos(a) * d, -0.1f, Mathf.Sin(a) * d * 0.9f);
            var size = new Vector3(1.5f + (float)rng.NextDouble() * 3f, 0.4f + (float)rng.NextDouble() * 0.5f,
                1.2f + (float)rng.NextDouble() * 2f);
            // A drift is dropped when its half-extents reach within 3.3 in x and 2.8 in z of the
            // centre, which is roughly the cabin footprint. A skipped drift has still used its
            // four draws.
            if (Mathf.Abs(at.x) - size.x / 2 < 3.3f && Mathf.Abs(at.z) - size.z / 2 < 2.8f) continue;
            NoShadow(Round(root, "Drift", at, size, PrimitiveType.Sphere, cabinNightSnow, layer));
        }

        // Drifts banked straight against each log wall (top of it at y=0)
        foreach (var s in new[] { -1f, 1f })
        {
            NoShadow(Round(root, "WallDrift", new Vector3(s * 3.5f, 0f, 0.6f),
                new Vector3(0.9f, 0.7f, 3.2f), PrimitiveType.Sphere, cabinNightSnow, layer));
            NoShadow(Round(root, "WallDrift", new Vector3(s * 1.4f, 0f, 2.95f),
                new Vector3(1.6f, 0.55f, 0.8f), PrimitiveType.Sphere, cabinNightSnow, layer));
        }

        // Trees on a near ring, then stands of them farther out
        PineRing(34, () =>
        {
            var ang = R() * Mathf.PI * 2f;
            var dist = 9.5f + R() * 2.5f;
            return new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
        });
        
        // Pine stands on each side
        foreach (var side in new[] { -1f, 1f })
        {
            PineRing(16, () => new Vector3(side * (7f + R() * 2.5f),
                0f, (R() - 0.5f) * 9f));
            PineRing(8, () => new Vector3(side * (9f + R() * 6f),
                0f, (R() - 0.5f) * 16f));
        }
        
        PineRing(12, () => new Vector3(7f + (float)rng.NextDouble() * 3.5f,
            0f, (float)(rng.NextDouble() * 28d)));
        PineRing(8, () => new Vector3(-13f - (float)rng.NextDouble() * 7f,
            0f, (float)(rng.NextDouble() * 28d)));
        
        // The sky: four walls and a lid around the field, lit by cold lights
        var skyR = CabinReach;
        // The walls span y -1..19, meeting the lid at 19.
        foreach (var (at, size) in new[] {
            (new Vector3(0f, 9f, skyR), new Vector3(skyR * 2f, 20f, 0.5f)),
            (new Vector3(0f, 9f, -skyR), new Vector3(skyR * 2f, 20f, 0.5f)),
            (new Vector3(skyR, 9f, 0f), new Vector3(0.5f, 20f, skyR * 2f)),
            (new Vector3(-skyR, 9f, 0f), new Vector3(0.5f, 20f, skyR * 2f)),
            (new Vector3(0f, 19f, 0f), new Vector3(skyR * 2f, 0.5f, skyR * 2f)) })
            NoShadow(Block(root, "Sky", at, size, cabinSky, layer, collide: false));
        // The warm colour from CabinLight is overridden with a cold blue for the sky.
        foreach (var at in new[] { new Vector3(-9f, 7f, 7f), new Vector3(9f, 7f, 7f),
                     new Vector3(-9f, 7f, -7f), new Vector3(9f, 7f, -7f) })
            CabinLight(root, at, 350f, 26f, layer).color = new Color(0.45f, 0.56f, 0.9f);
        
        BuildBlizzard(root, layer);

        // This local function captures rng, so it shares the sequence with the direct NextDouble
        // calls.
        float R() => (float)rng.NextDouble();

        void PineRing(int count, Func<Vector3> where)
        {
            for (var i = 0; i < count; i++)
            {
                var at = where();
                // Keep the cabin clearing free of trees
                if (Mathf.Abs(at.x) < 6f && Mathf.Abs(at.z) < 6f) continue;
                // Height is drawn only for trees outside the clearing, so moving the clearing
                // changes every later height and position.
                var tall = 6f + R() * 6f;
                var tree = new GameObject("Pine") { layer = layer };
                tree.transform.SetParent(root.transform, false);
                tree.transform.localPosition = at;
                // Alternating kinds 0 and 1 also picks which cached pine mesh is used.
                Pine(tree, tall, i % 2, layer);
            }
        }
    }
    
    /// <summary>
    /// The trunk cylinder is 0.16 of the tree's height and rests on the ground; the lowest tier
    /// starts at 0.12, hiding its top.
    /// </summary>
    void Pine(GameObject g, float tall, int kind, int layer)
    {
        // A short trunk under a shared per-kind needle mesh; each kind is
        // a little wider than the last
        NoShadow(Round(g, "Trunk", new Vector3(0f, tall * 0.08f, 0f),
            new Vector3(tall * 0.05f, tall * 0.08f, tall * 0.05f), PrimitiveType.Cylinder, cabinBark, layer));
        var needles = new GameObject("Needles") { layer = layer };
        needles.transform.SetParent(g.transform, false);
        // Kind 1 comes out 8% wider than kind 0 at the same height.
        needles.transform.localScale = new Vector3(tall * (0.9f + kind * 0.08f), tall,
            tall * (0.9f + kind * 0.08f));
        needles.AddComponent<MeshFilter>().sharedMesh = PineMesh(kind);
        // Index 0 (needles) takes the pine material; index 1 (snow caps) the snow
        var mr = needles.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new[] { cabinPine, cabinNightSnow };
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// One spruce mesh per kind: seven tiers of alternating wide and narrow
    /// boughs, each capped with a snow cone. Two submeshes so the needles
    /// and the snow caps take different materials.
    /// </summary>
    static Mesh PineMesh(int kind)
    {
        // Meshes are cached per kind and shared by every tree of that kind, so they must not be
        // changed per instance.
        if (pineMeshes[kind] != null)
            return pineMeshes[kind];

        // Each kind's seed is fixed, so a kind always builds the same shape.
        var rng = new Random(71 + kind * 13);
        float R() => (float)rng.NextDouble();

        var verts = new List<Vector3>();
        var tris = new List<int>(); // needles
        var caps = new List<int>(); // snow
        for (var t = 0; t < 7; t++)
        {
            var f = t / 7f;
            var bottom = 0.12f + f * 0.74f;
            // Only the top tier's apex is pinned to 1, which sets the tree's full height to the
            // mesh's unit height.
            var apex = t == 6 ? 1f : bottom + 0.3f - f * 0.08f;
            // The tier radius shrinks from 0.42 at the bottom tier to about 0.14 at the top.
            var base0 = 0.4f * (1f - f * 0.82f) + 0.02f;
            var rot = R() * Mathf.PI * 2f;

            var apexI = verts.Count;
            verts.Add(new Vector3(0f, apex, 0f));
            var ringStart = verts.Count;
            var r = new float[14];
            var yy = new float[14];
            for (var i = 0; i < 14; i++)
            {
                var a = rot + i * Mathf.PI * 2f / 14;
                var outlier = i % 2 == 0; // alternate widths: hem, not a ring
                r[i] = base0 * (outlier ? 1f : 0.74f) * (0.9f + R() * 0.2f);
                yy[i] = bottom - (outlier ? 0.035f : 0f) - R() * 0.015f;
                verts.Add(new Vector3(Mathf.Cos(a) * r[i], yy[i], Mathf.Sin(a) * r[i]));
            }

            var overI = verts.Count;
            verts.Add(new Vector3(0f, bottom + 0.07f, 0f)); // underside centre, closing the tier
            for (var i = 0; i < 14; i++)
            {
                var a = ringStart + i;
                var b = ringStart + (i + 1) % 14;
                // Outward faces wind apex, b, a; the underside winds back to overI, so both sides
                // face away from the tier.
                tris.AddRange(new[] { apexI, b, a, overI, a, b });
            }

            // Snow cap: a cone just above the tier's apex, its rim following
            // the needle hem at a random fraction of its reach
            var lipI = verts.Count;
            verts.Add(new Vector3(0f, apex + 0.012f, 0f));
            var capRingStart = verts.Count;
            var t2 = 0.62f + R() * 0.12f; // how far down the tier the snow reaches
            for (var i = 0; i < 14; i++)
            {
                var a = rot + i * Mathf.PI * 2f / 14;
                var rr = r[i] * t2;
                // Each cap vertex lies on the line from the apex to its hem vertex, a t2 fraction
                // of the way down, lifted 0.014 so the snow sits just above the needles.
                var yyy = apex - t2 * (apex - yy[i]) + 0.014f;
                verts.Add(new Vector3(Mathf.Cos(a) * rr, yyy, Mathf.Sin(a) * rr));
            }
            for (var i = 0; i < 14; i++)
                caps.AddRange(new[] { lipI, capRingStart + (i + 1) % 14, capRingStart + i });
        }

        var mesh = new Mesh { name = $"BagCabinPine{kind}", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(verts);
        // Submesh 0 is needles and submesh 1 is snow, matching the order of the renderer's
        // materials in Pine.
        mesh.subMeshCount = 2;
        mesh.SetTriangles(tris, 0);
        mesh.SetTriangles(caps, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        pineMeshes[kind] = mesh;
        return mesh;
    }
    
    void BuildBlizzard(GameObject root, int layer)
    {
        // With no flake material, neither the snowfall nor its keep-out box is built.
        if (cabinFlake == null) return;
        // A trigger box around the cabin; flakes inside it are killed so
        // no snow falls indoors
        var keepOut = new GameObject("BlizzardKeepOut") { layer = 2 };
        // Layer 2 is Unity's Ignore Raycast layer, which keeps the keep-out box out of raycasts.
        keepOut.transform.SetParent(root.transform, false);
        keepOut.transform.localPosition = new Vector3(0f, 1.3f, 0f);
        var band = keepOut.AddComponent<BoxCollider>();
        band.isTrigger = true;
        // Centred 1.3 up, the box spans x ±3.2, y -0.3..2.9 and z ±2.7 around the cabin.
        band.size = new Vector3(6.4f, 3.2f, 5.4f);

        var go = new GameObject("Blizzard") { layer = layer };
        go.transform.SetParent(root.transform, false);
        // Emitter upwind of the cabin; the flakes are blown across the field
        go.transform.localPosition = new Vector3(-12f, 4f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        // A new ParticleSystem may already be playing, and Unity rejects changing the duration
        // while it plays, so it is stopped and cleared before setup.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        // Prewarm fills the field with snow from the first frame rather than letting it drift in
        // from the emitter.
        main.prewarm = true;
        main.duration = 5;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
        main.startSpeed = 0;
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        // 1350 flakes a second living up to 5.5 s makes at most 7425, just under this cap.
        main.maxParticles = 7500;
        // World space keeps flakes already in flight from following the root if it moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0.03f;
        var emission = ps.emission;
        emission.rateOverTime = 1350;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(52f, 10f, 52f);
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(6f, 11f); // upstream-to-downstream rush
        vel.y = new ParticleSystem.MinMaxCurve(-2.4f, -0.6f);
        vel.z = new ParticleSystem.MinMaxCurve(-1.8f, 1.8f);
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 1.4f;
        noise.frequency = 0.35f;
        noise.scrollSpeed = 0.8f;
        // Kill flakes that are inside or enter the keep-out box
        var trig = ps.trigger;
        trig.enabled = true;
        trig.inside = ParticleSystemOverlapAction.Kill;
        trig.enter = ParticleSystemOverlapAction.Kill;
        trig.outside = ParticleSystemOverlapAction.Ignore;
        trig.exit = ParticleSystemOverlapAction.Ignore;
        // Collider slot 0 is the keep-out box; the kill actions above only work against colliders
        // set here.
        trig.SetCollider(0, band);
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sharedMaterial = cabinFlake;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
    }
}
