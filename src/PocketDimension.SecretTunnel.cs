/*
 * Builds the hidden passage behind a cell's back wall, the curtain door and bulb at its far end,
 * the barrel-vault ceiling meshes, procedural old-wood textures and a one-shot zip sound.
 * BuildTunnel puts the cut-open wall and every tunnel room under one inactive "TunnelWay" object,
 * then calls BuildFabricDoor and TunnelBulb for the far end. Materials and meshes are made lazily
 * on first use and kept in shared fields or static caches, so later calls reuse them. Every
 * material here takes fabric's shader, so fabric must already exist before any builder runs. Fixed
 * random seeds make the tunnel layout and the wood grain come out the same on every build.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;

namespace BagOfHolding {
    internal sealed partial class PocketDimension : MonoBehaviour {

        /// <summary>
        /// Returns the solid back wall, the door outline and the inactive tunnel root; the slabs
        /// under tunnelWay stand at the same x as backWall but leave a MouthWidth by 2.6 m gap.
        /// </summary>
        private (GameObject, GameObject, GameObject) BuildTunnel(GameObject secret, int cell, float inner, int layer) {
            // A mouth through the back wall, then 25 crooked rooms — each with
            // its own slanted strip ceiling — ending at a fabric door.
            var wallM = 0.3f;
            // 3.6 m, the same height as the eaves that CeilingAt uses.
            var wallH = 2f * 1.8f;
            const float cz = -0.95f;
            const float doorHeight = 2.6f;
            // The back wall is centred half its thickness beyond the room's far face, so the door
            // outline drawn 1.5 mm in front of that face sits on its surface.
            float roomX0 = inner + SecretDepth;
            float wallX = roomX0 + wallM / 2f;
            float halfWall = 1.1f + wallM;
            GameObject backWall = Block(secret, "WallBack",
                new Vector3(wallX, wallH / 2f, cz), new Vector3(wallM, wallH, 2f * halfWall), fabric, layer, true);
            var doorOutline = BuildDoorOutline(secret, roomX0 - 0.0015f, cz, MouthWidth, doorHeight, layer);
            var tunnelWay = new GameObject("TunnelWay") { layer = layer };
            tunnelWay.transform.SetParent(secret.transform, false);
            // What is left of each side after the mouth: halfWall is 1.4, so two side slabs plus
            // the MouthWidth gap fill the 2.8 m wall span.
            float slabZ = halfWall - MouthWidth / 2f;
            // The lintel fills from the door top at 2.6 to the wall top at 3.6, a 1.0 m slab
            // centred at 3.1.
            float slabOn = wallH - doorHeight;
            Block(tunnelWay, "WallBackSouth",
                new Vector3(wallX, wallH / 2f, cz - halfWall + slabZ / 2f), new Vector3(wallM, wallH, slabZ), fabric, layer, true);
            Block(tunnelWay, "WallBackNorth",
                new Vector3(wallX, wallH / 2f, cz + halfWall - slabZ / 2f), new Vector3(wallM, wallH, slabZ), fabric, layer, true);
            Block(tunnelWay, "WallBackLintel",
                new Vector3(wallX, (doorHeight + wallH) / 2f, cz), new Vector3(wallM, slabOn, MouthWidth), fabric, layer, true);
            BuildCutEdges(tunnelWay, layer, roomX0, roomX0 + wallM, cz, MouthWidth, doorHeight, 11, null);
            // Built inactive; nothing in this method switches it on.
            tunnelWay.SetActive(false);

            // cutEdge and seam must be ready before the room loop below uses them.
            EnsureCutEdge();
            if (seam is null)
                seam = NewMaterial(fabric.shader, "BagRoomSeam", null,
                    new Color(0.16f, 0.2f, 0.3f), 0.1f);
            var tunnel = new GameObject("Tunnel") { layer = layer };
            tunnel.transform.SetParent(tunnelWay.transform, false);
            const float tunnelLength = TunnelLength;
            // The tunnel starts at the outer face of the back wall.
            float tunnelStart = roomX0 + wallM;
            float tunnelEnd = tunnelStart + tunnelLength;
            const float tunnelWidth = 1.4f;
            const float slabT = 0.3f;
            // The floor reaches 0.25 back into the wall thickness and is as wide as the corridor
            // plus both wall slabs, so the walls stand on it.
            Block(tunnel, "Floor",
                new Vector3((tunnelStart - 0.25f + tunnelEnd) / 2f, -slabT / 2f, cz),
                new Vector3(tunnelEnd - tunnelStart + 0.25f, slabT, tunnelWidth + 2f * slabT),
                fabric, layer, true);
            // Fixed seed, so the layout repeats exactly; every Range call uses up one value, so
            // adding or reordering a call shifts all later jitter.
            var rng = new System.Random(23);
            float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            float fridgeX = tunnelEnd - 1.6f;
            // Index of the one-metre room holding fridgeX; for a length of 25 it is floor(23.4) =
            // 23.
            int fridgeCell = Mathf.FloorToInt(fridgeX - tunnelStart);
            float standZ = cz + tunnelWidth / 2f;
            float standLean = 0f;
            float standTilt = 0f;
            // One room per metre, rounding a fractional length up; Min below trims the last room,
            // so a length of 24.5 gives 25 rooms, the last 0.5 long.
            int roomCount = Mathf.CeilToInt(tunnelLength);
            for (int i = 0; i < roomCount; i++) {
                float a = tunnelStart + i;
                float b = Mathf.Min(tunnelEnd, a + 1f);
                float cx = (a + b) / 2f;
                // The extra 0.03 makes neighbouring rooms overlap so their jittered edges leave no
                // gaps.
                float roomLen = b - a + 0.03f;
                float topY = 3.2f + Range(-0.06f, 0.05f);
                // Side wall either side — drooping, leaning in, twisted.
                for (int s = 0; s < 2; s++) {
                    // s = 0 builds the wall on the negative-z side, s = 1 the positive side.
                    int side = s == 0 ? -1 : 1;
                    float jitter = Range(-0.035f, 0.035f);
                    // The wall's centre sits half a slab outside the corridor edge, nudged up to
                    // 3.5 cm either way.
                    float wallZ = cz + side * (tunnelWidth / 2f + slabT / 2f + jitter);
                    // 4 cm taller than topY so the tilted wall still reaches into the ceiling
                    // slab.
                    var wall = Block(tunnel, "TunnelWall",
                        new Vector3(cx, topY / 2f, wallZ),
                        new Vector3(roomLen, topY + 0.04f, slabT),
                        cutEdge, layer, true);
                    // The x rotation leans the wall in or out of the corridor; the y rotation
                    // twists it about the vertical.
                    float pitch = side * Range(-2.5f, 2.5f);
                    float yaw = Range(-1.2f, 1.2f);
                    wall.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
                    // Only the positive-z wall of the fridge's room records its lean, so the
                    // standee is placed against that wall.
                    if (side > 0 && i == fridgeCell) {
                        // The standee leans toward the wall it stands against.
                        float k = pitch * Mathf.Deg2Rad;
                        standLean = Mathf.Sin(k);
                        // Traces the wall's inner face at fridgeX: wall centre, less half the slab
                        // as tilted by pitch, less the sideways shift at half height from the
                        // lean, less the z drift yaw causes over the distance from room centre to
                        // fridgeX. If no room matches, the defaults above stand: face at cz + 0.7,
                        // no lean or tilt.
                        standZ = cz + tunnelWidth / 2f + slabT / 2f + jitter
                            - slabT / 2f * Mathf.Cos(k) - topY / 2f * standLean
                            - (fridgeX - cx) * Mathf.Sin(yaw * Mathf.Deg2Rad);
                        standTilt = yaw;
                    }
                }
                // Ceiling: same trick, leaning over the walls.
                Block(tunnel, "TunnelCeiling",
                    new Vector3(cx, topY + slabT / 2f, cz + Range(-0.03f, 0.03f)),
                    new Vector3(roomLen, slabT, tunnelWidth + 2f * slabT + 0.12f),
                    cutEdge, layer, true)
                    .transform.localRotation = Quaternion.Euler(Range(-1.5f, 1.5f), 0f, Range(-0.8f, 0.8f));
                // A thin slash along the ceiling, with small tufts either side.
                float slashY = topY - 0.003f;
                // The slash hangs 3 mm under topY with its own small z offset, so it does not run
                // exactly down the middle.
                float slashZ = cz + Range(-0.04f, 0.04f);
                var slash = Block(tunnel, "CeilingSlash",
                    new Vector3(cx, slashY, slashZ),
                    new Vector3(roomLen, 0.004f, 0.035f),
                    seam, layer, false);
                // Yaw only, so the slash stays flat against the ceiling.
                slash.transform.localRotation = Quaternion.Euler(0f, Range(-2f, 2f), 0f);
                NoShadow(slash);
                // Tufts start 2–12 cm into the room and step 16–30 cm until b; the step is always
                // positive, so the loop ends, with about four pairs per full room.
                for (float tuft = a + Range(0.02f, 0.12f); tuft < b; tuft += Range(0.16f, 0.3f)) {
                    // side -1 and 1 put one tuft either side of the slash.
                    for (int side = -1; side <= 1; side += 2) {
                        float lift = Range(0.015f, 0.05f);
                        // Each tuft hangs down by its lift, centred lift/2 under the slash.
                        var t = Block(tunnel, "SlashTuft",
                            new Vector3(tuft,
                                slashY - lift / 2f,
                                slashZ + side * Range(0.018f, 0.03f)),
                            new Vector3(Range(0.02f, 0.045f), lift, 0.01f),
                            cutEdge, layer, false);
                        // The x tilt takes the side's sign, so the two tufts of a pair tilt in
                        // mirrored directions.
                        t.transform.localRotation = Quaternion.Euler(
                            side * Range(5f, 30f), Range(-20f, 20f), Range(-15f, 15f));
                        NoShadow(t);
                    }
                }
            }
            // A 3.3 m cap just past tunnelEnd, 0.2 wider than the floor so it also covers the
            // jittered walls.
            Block(tunnel, "TunnelEnd",
                new Vector3(tunnelEnd + slabT / 2f, 3.3f / 2f, cz),
                new Vector3(slabT, 3.3f, tunnelWidth + 2f * slabT + 0.2f),
                fabric, layer, true);
            // The curtain's plane sits at tunnelEnd, flush with the cap's near face; its collider
            // is kept per cell in tunnelDoors.
            tunnelDoors[cell] = BuildFabricDoor(tunnel,
                new Vector3(tunnelEnd, 0f, cz), 0f, layer);

            // With NoLore set, no tape is built and the standee values worked out above go unused.
            if (!NoLore) {
                // FridgeDoorInset moves the position back along z from the wall's inner face.
                BuildTunnelTape(tunnel, cell, fridgeX, standZ - FridgeDoorInset, standLean, standTilt, layer);
            }
            // onSwitch is false, so this bulb glows on its own tinted material and is not added to
            // the cell's lamp.
            TunnelBulb(tunnel, cell, new Vector3(tunnelEnd - 0.9f, 3.15f, cz),
                new Color(0.7f, 0.82f, 1f), 260f, 4.5f, false, layer);
            return (backWall, doorOutline, tunnelWay);
        }

        // A curtain of overlapping strips on a rod, hemmed and stitched at
        // the sides; its collider blocks the way.
        private Collider BuildFabricDoor(GameObject parent, Vector3 at, float yaw, int layer) {
            // The same lazy guards as in BuildTunnel, so a door can also be built on its own.
            EnsureCutEdge();
            if (seam is null)
                seam = NewMaterial(fabric.shader, "BagRoomSeam", null,
                    new Color(0.16f, 0.2f, 0.3f), 0.1f);
            // One copy of fabric, made once and shared by every curtain; HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            if (tunnelDoor == null) {
                tunnelDoor = new Material(fabric) {
                    name = "BagTunnelDoor", hideFlags = HideFlags.HideAndDontSave
                };
                var tint = new Color(0.55f, 0.22f, 0.3f);
                // HDRP Lit exposes _BaseColor; any other shader falls back to Material.color.
                if (tunnelDoor.HasProperty("_BaseColor"))
                    tunnelDoor.SetColor("_BaseColor", tint);
                else
                    tunnelDoor.color = tint;
            }
            // Every piece sits on negative local x, just in front of the door plane, while the end
            // cap in BuildTunnel lies on the positive side.
            const float face = -0.004f;
            const float width = EndDoorWidth;
            const float height = EndDoorTall;
            float half = width / 2f;
            var door = Group(parent, "FabricDoor", at, yaw, layer);
            // A strip is a quarter of the half width, so four strips per side make eight across
            // the door.
            float strip = half / 4f;
            foreach (float side in new[] { -1f, 1f }) {
                for (int k = 0; k < 4; k++) {
                    // Strip centres lie (k + 0.5) strips from the middle: k = 0 at ±0.5 strip, k =
                    // 3 at ±3.5, whose outer edge meets half.
                    float z = side * (strip * (k + 0.5f));
                    // Depths alternate 3.5 and 1.8 cm so overlapping neighbours sit at different
                    // distances; the two centre strips go a further 0.8 cm back.
                    float depth = (k % 2 == 0 ? 0.035f : 0.018f) + (k == 0 ? 0.008f : 0f);
                    // Each strip is 1.2 cm wider than its slot so neighbours overlap, and the ±7°
                    // turn alternates by k and mirrors by side.
                    Block(door, "Curtain",
                        new Vector3(face - depth, height / 2f, z),
                        new Vector3(0.016f, height - 0.04f, strip + 0.012f),
                        tunnelDoor, layer, false)
                        .transform.localRotation = Quaternion.Euler(0f, side * (k % 2 == 0 ? 7f : -7f), 0f);
                }
            }
            // Side hems sit just outside the curtain edges at ±(half + 0.03) and stand 6 cm taller
            // than the curtain.
            foreach (float side in new[] { -1f, 1f }) {
                Block(door, "Hem",
                    new Vector3(face - 0.012f, height / 2f + 0.03f, side * (half + 0.03f)),
                    new Vector3(0.024f, height + 0.06f, 0.06f),
                    cutEdge, layer, false);
            }
            // The top hem spans width + 0.12, so it covers both side hems.
            Block(door, "Hem",
                new Vector3(face - 0.012f, height + 0.045f, 0f),
                new Vector3(0.024f, 0.09f, width + 0.12f),
                cutEdge, layer, false);
            // Turned 90° about x so the cylinder lies along z; taken as scale, a y of half + 0.06
            // on Unity's two-unit cylinder gives width + 0.12, the top hem's span.
            Round(door, "Rod",
                new Vector3(face - 0.05f, height - 0.01f, 0f),
                new Vector3(0.022f, half + 0.06f, 0.022f),
                PrimitiveType.Cylinder, metal, layer)
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            foreach (float side in new[] { -1f, 1f }) {
                // Stitches run every 9 cm from 8 cm up, below height, on both sides; at face -
                // 0.026 they stand just proud of the hem's front at face - 0.024.
                for (float y = 0.08f; y < height; y += 0.09f) {
                    NoShadow(Block(door, "Stitch",
                        new Vector3(face - 0.026f, y, side * (half + 0.03f)),
                        new Vector3(0.003f, 0.035f, 0.006f),
                        seam, layer, false));
                }
            }
            // This box is what blocks the way: 5 cm thick, full width and height, centred 3 cm in
            // front of the door plane.
            var collider = door.AddComponent<BoxCollider>();
            collider.center = new Vector3(face - 0.03f, height / 2f, 0f);
            collider.size = new Vector3(0.05f, height, width);
            return collider;
        }

        // A bare bulb on a cord with a point light. Bulbs on a switch join
        // the cell's lamp; the rest glow on their own.
        private void TunnelBulb(GameObject tunnel, int cell, Vector3 ceiling, Color colour,
            float lumens, float range, bool onSwitch, int layer) {
            // Makes sure cord and bulbGlass exist before they are used.
            EnsureLampMaterials();
            // The cord is 0.3 long, hanging from the ceiling point with its centre 0.15 below.
            NoShadow(Block(tunnel, "Cord",
                ceiling + new Vector3(0f, -0.15f, 0f),
                new Vector3(0.012f, 0.3f, 0.012f),
                cord, layer, false));
            var glass = bulbGlass;
            // Unswitched bulbs share tunnelBulb, made once with the first caller's colour; only
            // the emissive colour is set again on each call, and that reaches every bulb already
            // using it. Switched bulbs keep bulbGlass.
            if (!onSwitch) {
                if (tunnelBulb is null)
                    tunnelBulb = NewMaterial(bulbGlass.shader, "BagTunnelBulb", null, colour, 0.9f);
                // Emission at four times the colour; set only where the shader has _EmissiveColor.
                if (tunnelBulb.HasProperty("_EmissiveColor"))
                    tunnelBulb.SetColor("_EmissiveColor", colour * 4f);
                glass = tunnelBulb;
            }
            // The bulb's centre is 0.344 below the ceiling point, just under the cord's end at
            // 0.3.
            var bulb = Round(tunnel, "Bulb",
                ceiling + new Vector3(0f, -0.344f, 0f),
                Vector3.one * BulbRadius * 1.6f,
                PrimitiveType.Sphere, glass, layer);
            NoShadow(bulb);
            // The light is a child of the bulb, so it moves with it.
            var lightObject = new GameObject("TunnelLight") { layer = layer };
            lightObject.transform.SetParent(bulb.transform, false);
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.shadows = LightShadows.None;
            // In HDRP the intensity goes through HDAdditionalLightData; the value is given in
            // lumens, and the range is set on both components.
            var hdLight = lightObject.AddComponent<HDAdditionalLightData>();
            hdLight.SetIntensity(lumens, LightUnit.Lumen);
            hdLight.range = range;
            // Switched bulbs hand their light and renderer to AddToLamp so they join the cell's
            // lamp.
            if (onSwitch)
                AddToLamp(cell, light, bulb.GetComponent<MeshRenderer>());
        }

        /// <summary>
        /// Radius and centre make the arc span x = ±2.5 from eaves at 3.6 to a crown at 4.6: the
        /// centre is at 0.975, and at x = 2.5 the height is 0.975 + sqrt(3.625² − 2.5²) = 0.975 +
        /// 2.625 = 3.6.
        /// </summary>
        private static float VaultRadius { get { return 3.625f; } }
        private static float VaultCentreY { get { return 4.6f - VaultRadius; } }
        /// <summary>
        /// Inner ceiling height at x: flat at 3.6 beyond |x| = 2.5, and 4.6 at x = 0, equal to
        /// CrownHeight.
        /// </summary>
        private static float CeilingAt(float x) {
            if (Mathf.Abs(x) >= 2.5f) return 3.6f;
            float radius = VaultRadius;
            return VaultCentreY + Mathf.Sqrt(radius * radius - x * x);
        }
        private static float CrownHeight { get { return 4.6f; } }

        // Barrel ceiling with a gable at each end, toned like the rest —
        // collidable too.
        private void BuildVault(GameObject room, int layer) {
            // The room is 5 deep (z from −2.5 to 2.5); the shell runs 0.3 further at each end, to
            // the outer faces of the 0.3-thick gables at ±2.5 to ±2.8.
            var thickness = 0.3f;
            var depth = 2f * 2.5f;
            var zEnd = depth / 2f + thickness;
            Solid(room, "Ceiling", VaultShell(zEnd, thickness), layer);
            Solid(room, "GableBack", Gable(-depth / 2f - thickness, -depth / 2f), layer);
            Solid(room, "GableFront", Gable(depth / 2f, depth / 2f + thickness), layer);
        }
        /// <summary>
        /// The renderer and the MeshCollider share one mesh, so the collision shape matches what is
        /// drawn; all such pieces use fabric.
        /// </summary>
        private void Solid(GameObject room, string name, Mesh mesh, int layer) {
            var o = new GameObject(name) { layer = layer };
            o.transform.SetParent(room.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = fabric;
            o.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        private static Mesh VaultShell(float zEnd, float thickness) {
            // Static cache: the first call's zEnd and thickness fix the mesh, and later arguments
            // are ignored.
            if (vaultShell != null) return vaultShell;
            var m = new MeshBits();
            float radius = VaultRadius;
            float centreY = VaultCentreY;
            // A point on the arc, by its angle off vertical about the centre.
            Vector3 At(float r, float a, float z) {
                return new Vector3(r * Mathf.Sin(a),
                    centreY + r * Mathf.Cos(a), z);
            }
            // 32 segments; halfAngle is the arc angle at x = 2.5, asin(2.5 / 3.625) ≈ 0.761 rad,
            // about 43.6°.
            const int segments = 32;
            float halfAngle = Mathf.Asin(2.5f / radius);
            // layer here counts the two shells, 0 inner and 1 outer, not a Unity layer.
            for (int layer = 0; layer < 2; layer++) {
                bool inner = layer == 0;
                float r = inner ? radius : radius + thickness;
                // The shell's first vertex index; each column adds two vertices, at −zEnd and
                // +zEnd, so column i starts at b + 2i.
                int b = m.Count;
                for (int i = 0; i <= segments; i++) {
                    float a = Mathf.Lerp(-halfAngle, halfAngle, i / CabinReach);
                    var v = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f)
                        * (inner ? -1f : 1f);   // inner faces in, outer faces out
                    // Arc distance, so texture squares don't pinch at the ends.
                    float x = r * a;
                    // u is arc length r·a, about ±2.76 on the inner shell; v is z.
                    m.Add(At(r, a, -zEnd), v, new Vector2(x, -zEnd));
                    m.Add(At(r, a, zEnd), v, new Vector2(x, zEnd));
                }
                for (int i = 0; i < segments; i++) {
                    int q = b + i * 2;
                    // Joins column i to column i + 1 at both ends, in the order q, q+1, q+3, q+2.
                    m.Quad(q, q + 1, q + 3, q + 2, m.Normal(q));
                }
            }
            // Rim faces close each end.
            for (int end = -1; end <= 1; end += 2) {
                // The rim faces between the inner and outer radius face −z at one end and +z at
                // the other.
                var z = new Vector3(0f, 0f, end);
                for (int i = 0; i < segments; i++) {
                    float a = Mathf.Lerp(-halfAngle, halfAngle, i / CabinReach);
                    float b = Mathf.Lerp(-halfAngle, halfAngle, (i + 1) / CabinReach);
                    m.FlatQuad(At(radius, a, end * zEnd), At(radius, b, end * zEnd),
                        At(radius + thickness, b, end * zEnd),
                        At(radius + thickness, a, end * zEnd), z, true);
                }
            }
            // Side faces close the shell at the eaves; (cos a, −sin a) on the right is
            // perpendicular to the radius there, pointing away from the arc, and side mirrors it
            // on the left.
            for (int side = -1; side <= 1; side += 2) {
                float a = side * halfAngle;
                var v = new Vector3(Mathf.Cos(a) * side, -Mathf.Sin(a) * side, 0f);
                m.FlatQuad(At(radius, a, -zEnd), At(radius, a, zEnd),
                    At(radius + thickness, a, zEnd),
                    At(radius + thickness, a, -zEnd), v, false);
            }
            // Cached for every later call.
            return vaultShell = m.Build("BagRoomVault");
        }

        // An end wall filling the arc above the eaves. Built per depth
        // (mesh colliders can't scale) and cached.
        private static Mesh Gable(float z0, float z1) {
            // The cache is keyed by z0 alone; the Unity null check rebuilds the mesh if the cached
            // one was destroyed.
            if (gables.TryGetValue(z0, out var cached) && cached != null) return cached;
            var m = new MeshBits();
            float eaves = 3.6f;
            // Two faces, at z0 facing −z and at z1 facing +z, each made of 32 vertical strips from
            // the eaves up to CeilingAt, so their tops follow the vault.
            for (int end = 0; end < 2; end++) {
                float z = end == 0 ? z0 : z1;
                var normal = new Vector3(0f, 0f, end == 0 ? -1f : 1f);
                for (int i = 0; i < 32; i++) {
                    float xa = Mathf.Lerp(-2.5f, 2.5f, i / 32f);
                    float xb = Mathf.Lerp(-2.5f, 2.5f, (i + 1) / 32f);
                    m.FlatQuad(
                        new Vector3(xa, eaves, z), new Vector3(xb, eaves, z),
                        new Vector3(xb, CeilingAt(xb), z), new Vector3(xa, CeilingAt(xa), z),
                        normal, true);
                }
            }
            return gables[z0] = m.Build("BagRoomGable");
        }

        private void EnsureWood() {
            // Built once; later calls keep the existing material.
            if (wood != null) return;
            // Old warm wood.
            wood = NewMaterial(fabric.shader, "BagRoomOldWood",
                MakeOldWoodTexture(256), Color.white, OldWoodSmoothness);
        }

        private void EnsurePaleWood() {
            if (paleWood != null) return;
            // Uses the same seed as the dark wood, so both share their grain and knot layout and
            // differ only in colours.
            EnsureWood();
            paleWood = NewMaterial(fabric.shader, "BagRoomPaleWood",
                MakeOldWoodTexture(256,
                    new Color(0.74f, 0.6f, 0.42f), new Color(0.55f, 0.41f, 0.27f),
                    new Color(0.42f, 0.34f, 0.25f), "BagRoomPaleWood"),
                Color.white, OldWoodSmoothness);
        }
        private static Texture2D MakeOldWoodTexture(int size) {
            // Colours for the dark, warm wood.
            return MakeOldWoodTexture(size,
                new Color(0.43f, 0.32f, 0.22f), new Color(0.24f, 0.165f, 0.11f),
                new Color(0.16f, 0.13f, 0.1f), "BagRoomOldWood");
        }

        // Varnished boards: wobbling grain rings, a slight shade per row,
        // patches of grime and sheen, and the odd pale knot streak.
        private static Texture2D MakeOldWoodTexture(int size, Color light,
            Color dark, Color grime, string name) {
            // With mipmaps, and Repeat wrap so the pattern tiles.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) {
                name = name, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave
            };
            // Fixed seed, so every call draws the knots, then the row shades, in the same order
            // and the pattern is identical.
            var random = new System.Random(1931);
            // 22 streaks: start z 0–1, slope ±0.15, start x 0–1, length 0.1–0.45 of the width,
            // strength 0.25–0.75.
            var knots = new (float z, float slope, float x, float length, float dark)[22];
            for (int k = 0; k < knots.Length; k++)
                knots[k] = ((float)random.NextDouble(),
                    ((float)random.NextDouble() - 0.5f) * 0.3f,
                    (float)random.NextDouble(),
                    0.1f + (float)random.NextDouble() * 0.35f,
                    0.25f + (float)random.NextDouble() * 0.5f);
            // One random shade per row.
            var undulation = new float[size];
            for (int i = 0; i < size; i++)
                undulation[i] = (float)random.NextDouble();
            var colours = new Color[size * size];
            for (int z = 0; z < size; z++) {
                for (int x = 0; x < size; x++) {
                    float fx = x / (float)size, fz = z / (float)size;
                    // The rings run across the board, wobbled so they meander
                    // rather than run bar-straight.
                    float wobble = 0.05f * Mathf.Sin(2f * Mathf.PI * (2f * fx + 0.3f))
                        + 0.025f * Mathf.Sin(2f * Mathf.PI * (5f * fx + 3f * fz))
                        + 0.012f * Mathf.Sin(2f * Mathf.PI * (11f * fx));
                    // Nine rings across z; cubing keeps the dark rings narrow, turning 0.5 into
                    // 0.125 and 0.9 into about 0.73.
                    float band = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (9f * (fz + wobble)));
                    band = Mathf.Pow(band, 3f);
                    // Each row shades a little lighter or darker.
                    float warp = Mathf.Lerp(undulation[z], undulation[(z + 1) % size], 0.5f) - 0.5f;
                    var wood = Color.Lerp(light, dark, band * 0.75f);
                    wood *= 1f + warp * 0.12f;
                    // Grime in broken patches, and a greasy sheen here and there.
                    float cloud = 0.5f
                        + 0.25f * Mathf.Sin(2f * Mathf.PI * (fx + 2f * fz))
                            * Mathf.Sin(2f * Mathf.PI * (3f * fx - fz + 0.2f))
                        + 0.25f * Mathf.Sin(2f * Mathf.PI * (2f * fx + 3f * fz + 0.6f));
                    wood = Color.Lerp(wood, grime,
                        Mathf.SmoothStep(0.45f, 0.95f, cloud) * 0.5f);
                    // grease shows only above 0.8, blending at most 35% toward a brighter shade.
                    var grease = 0.5f
                        + 0.5f * Mathf.Sin(2f * Mathf.PI * (3f * fx + fz + 0.1f))
                            * Mathf.Sin(2f * Mathf.PI * (fx - 2f * fz + 0.4f));
                    wood = Color.Lerp(wood, light * 1.12f,
                        Mathf.SmoothStep(0.8f, 1f, grease) * 0.35f);
                    foreach (var knot in knots) {
                        // Wrapped, so a knot near the right edge continues at the left; only
                        // pixels within length to the right of its start are touched.
                        float dx = Mathf.Repeat(fx - knot.x, 1f);   // around the ends
                        if (dx > knot.length) continue;
                        float centre = Mathf.Repeat(knot.z + knot.slope * dx, 1f);
                        float dz = Mathf.Abs(fz - centre);
                        // Vertical distance, wrapped the short way and turned into pixels; within
                        // 1.2 px the streak fades linearly, at up to 0.6 of its strength.
                        dz = Mathf.Min(dz, 1f - dz) * size;
                        if (dz < 1.2f)
                            wood = Color.Lerp(wood, light * 1.2f,
                                (1f - dz / 1.2f) * knot.dark * 0.6f);
                    }
                    // Multiplying and lerping toward scaled colours also scale alpha, so it is
                    // reset to opaque.
                    wood.a = 1f;
                    colours[z * size + x] = wood;
                }
            }
            texture.SetPixels(colours);
            // Uploads the pixels and rebuilds the mipmaps.
            texture.Apply(true);
            return texture;
        }

        // --- zips ------------------------------------------
        private static Vector3 ZipperPoint(int cell) {
            // 1.4 m up and 2.3 m along z from the cell's centre.
            return CellCenter(cell) + new Vector3(0f, 1.4f, 2.3f);
        }
        private void Zip(Vector3 at, BeltBagItem bag) {
            // Clips are taken once from a BeltBagItem; until one with unzip sounds exists, calls
            // return silently and try again next time.
            if (zipClips == null || zipClips.Length == 0) {
                if (bag == null) bag = FindObjectOfType<BeltBagItem>();
                if (bag == null || bag.unzipBagSFX == null || bag.unzipBagSFX.Length == 0)
                    return;
                zipClips = bag.unzipBagSFX;
                FindSfxMixer(bag);
            }
            // The int overload leaves out the upper bound, so any index in the array can be
            // picked.
            var clip = zipClips[UnityEngine.Random.Range(0, zipClips.Length)];
            if (clip == null) return;
            // A throwaway object at world position at, with no parent.
            var zipSound = new GameObject("BagZip") { transform = { position = at } };
            var source = zipSound.AddComponent<AudioSource>();
            // Fully 3D: linear falloff from 1.5 m out to ZipHearing, no doppler.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = ZipHearing;
            source.dopplerLevel = 0f;
            source.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
            source.PlayOneShot(clip, ZipVolume);
            // Playback time scales with 1/pitch: a 1 s clip at pitch 0.94 lasts about 1.064 s, so
            // the object is destroyed about 1.26 s after it starts.
            UnityEngine.Object.Destroy(zipSound, clip.length / source.pitch + 0.2f);
        }
    }
}
