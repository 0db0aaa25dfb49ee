/*
 * Furnishes a pocket-dimension room and manages its light switch. BuildCozyBits is the entry
 * point: it creates the shared materials once, then parents the rug, fairy lights, switch,
 * calendar and bedroll under the given room on the given layer. Lamp state lives in the lamps
 * dictionary, keyed by cell. RegisterLamp creates an entry, which BuildLightSwitch and AddToLamp
 * then extend, so it must run before them. UpdateLamps brings each entry in line with its switch
 * and power. SwitchLook and CrawlLook set the looking flags and cursor text that the interact
 * handling reads afterwards.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds a seeded cobweb spanning the corner made by directions a, b and straight down, so one
    /// seed always yields the same web. A triangle of anchor points is chosen at random fractions
    /// along each direction. The hub is its centroid. The normal is flipped so it points along a +
    /// b + down.
    /// </summary>
    private static Mesh MakeCobweb(Vector3 a, Vector3 b, int seed)
    {
        System.Random rng = new System.Random(seed);
        float Range(float lo, float hi) { return lo + (float)rng.NextDouble() * (hi - lo); }
        Vector3 hubInner = a * Range(0.32f, 0.5f), hubOuter = b * Range(0.32f, 0.5f);
        Vector3 hubDown = Vector3.down * Range(0.28f, 0.45f);
        Vector3 hub = (hubInner + hubOuter + hubDown) / 3f;
        Vector3 normal = Vector3.Cross(hubOuter - hubInner, hubDown - hubInner).normalized;
        if (Vector3.Dot(normal, a + b + Vector3.down) < 0f) normal = -normal;
        List<Vector3> points = new List<Vector3>();
        Vector3[] corners = new Vector3[] { hubInner, hubOuter, hubDown };
        // Each triangle edge gives 4 spoke ends, 12 in all. The first end on each edge sits
        // exactly on the corner. Later ends move up to 0.15 of a segment; for example s = 2 gives
        // t between 0.4625 and 0.5375.
        for (int c = 0; c < 3; c++)
        {
            int segs = 4;
            for (int s = 0; s < segs; s++)
            {
                float t = (s + (s == 0 ? 0f : Range(-0.15f, 0.15f))) / segs;
                points.Add(Vector3.Lerp(corners[c], corners[(c + 1) % 3], t));
            }
        }
        WebBuilder builder = new WebBuilder(normal);
        foreach (Vector3 p in points) builder.Thread(hub, p, 0f);
        // Each ring joins the spoke ends scaled toward the hub by r, so the rings are shrunken
        // copies of the spoke outline.
        foreach (float r in new float[] { 0.14f, 0.27f, 0.4f, 0.53f, ChairSeatDepth, 0.79f, SmallChairBackTop })
        {
            for (int i = 0; i < points.Count; i++)
            {
                // About 14% of ring segments are dropped, leaving gaps.
                if (rng.NextDouble() < 0.14) continue;
                Vector3 p = hub + (points[i] - hub) * r;
                Vector3 q = hub + (points[(i + 1) % points.Count] - hub) * r;
                builder.Thread(p, q, 0.12f);
            }
        }
        // Three hanging threads are added. The first two start on the outer-to-down edge and the
        // third on the inner-to-down edge.
        for (int i = 0; i < 3; i++)
        {
            Vector3 p = Vector3.Lerp(hub, Vector3.Lerp(hubOuter, hubDown, Range(0.2f, 1f)), Range(0.3f, 1f));
            if (i == 2) p = Vector3.Lerp(hub, Vector3.Lerp(hubInner, hubDown, Range(0.2f, 1f)), Range(0.3f, 1f));
            Vector3 dangler = p + Vector3.down * Range(TubSide, PocketDroneVolume) + (a + b) * Range(0f, 0.03f);
            builder.Thread(p, dangler, 0f);
        }
        return builder.Build();
    }

    private void BuildCozyBits(GameObject room, int cell, int layer)
    {
        // Must run first, because every builder below reads the material fields it fills.
        EnsureCozyMaterials();
        BuildRug(room, layer);
        BuildFairyLights(room, layer);
        BuildLightSwitch(room, cell, layer);
        BuildDebugButtons(room, layer);
        BuildCalendar(room, cell, layer);
        BuildBedroll(room, layer);
    }

    // The bedroll by the back wall, drawn neat.
    private void BuildBedroll(GameObject room, int layer)
    {
        // Puts the bedroll group at z = -2.5 + 0.05 + 0.45 = -2.0, clear of the back wall. The
        // null generator selects the neat layout.
        float planeZ = -2.5f;
        GameObject bed = Group(room, "Bedroll",
            new Vector3(-0.1f, 0f, planeZ + 0.05f + 0.45f), HomeArrivalYaw, layer);
        SleepingBag(bed, layer, null);
    }

    // The sleeping bag. Every random thing about it comes out of one
    // generator: given no generator, the bag is drawn neat and the pillow square.
    private void SleepingBag(GameObject bed, int layer, System.Random mess)
    {
        // With no generator this returns 0, not the midpoint, so for example the bag's jitter(2f,
        // 4f) yaw is 0° when neat. When messy, calls draw from mess in source order, so reordering
        // them changes every later value.
        float jitter(float a, float b) { return mess == null ? 0f : a + (float)mess.NextDouble() * (b - a); }
        // The mat under everything.
        Block(bed, "Mat", new Vector3(0f, 0.015f, 0f),
            new Vector3(0.9f, 0.03f, 1.95f), bedMat, layer, false).transform.localRotation =
            Quaternion.Euler(0f, jitter(-2f, 2f), 0f);
        // The bag: a quilted body with a zip along its side, its lining turned
        // back at the head, a patch at the foot, and a pillow above it.
        float footZ = -0.935f, headZ = 0.635f, length = headZ - footZ, midZ = (headZ + footZ) / 2f;
        GameObject body = Group(bed, "Bag",
            new Vector3(jitter(0.02f, 0.05f), 0f, jitter(-0.04f, 0f)), jitter(2f, 4f), layer);
        // The cushion runs the full bag length, centred between foot and head.
        Cushion(body, new Vector3(0f, 0.03f, midZ), 0.82f, length, 0.12f, 0.05f, sleepingBag, layer);
        Block(body, "Zip", new Vector3(-0.412f, 0.075f, midZ), new Vector3(FridgeDoorGap, ScreamChance, length - 0.06f), metal, layer, false);
        Block(body, "Lining", new Vector3(0f, 0.07f, headZ + 0.0015f),
            new Vector3(TubWide, 0.04f, FridgeDoorInset), bagLining, layer, false);
        // Marks the top surface of the bag, where the flat details lie.
        float bodyTop = 0.07f + 0.08f;
        int seams = 5;
        // A messy bag has its lining turned back further: 0.20 instead of 0.13.
        float foldWidth = mess == null ? 0.13f : 0.20f;
        for (int i = 1; i <= seams; i++)
        {
            // Seams spread evenly over the part not covered by the fold. When neat, length is
            // 1.57, so the step is (1.57 - 0.13) / 6 = 0.24. The seams fall at z = -0.695 through
            // 0.265, stopping short of the fold at 0.505.
            float z = footZ + (length - foldWidth) * i / (seams + 1);
            NoShadow(Block(body, "Quilting", new Vector3(0f, bodyTop + 0.0015f, z),
                new Vector3(0.71f, FridgeDoorInset, RugThick), bagSeam, layer, false));
        }
        // Centred half a fold in from the head, so it covers headZ - foldWidth up to headZ.
        NoShadow(Block(body, "FoldLining", new Vector3(0f, bodyTop + PipingRadius, headZ - foldWidth / 2f),
            new Vector3(0.77f, RugThick, foldWidth), bagLining, layer, false));
        // This edge marks where the turned-back lining ends.
        NoShadow(Block(body, "FoldEdge", new Vector3(0f, bodyTop + CordRadius, headZ - foldWidth - PipingRadius),
            new Vector3(0.77f, 0.016f, 0.016f), sleepingBag, layer, false));
        // The zip pull sits 0.06 below the head when neat and is pulled down to 0.30 when messy.
        NoShadow(Block(body, "ZipPull", new Vector3(-0.416f, 0.07f, headZ - (mess == null ? 0.06f : 0.30f)),
            new Vector3(PipingRadius, 0.03f, 0.014f), metal, layer, false));
        NoShadow(Block(body, "Patch", new Vector3(0.1804f, bodyTop + 0.0015f, footZ + 0.13f),
            new Vector3(0.1f, FridgeDoorInset, 0.06f), bagPatch, layer, false));
        if (mess != null)
        {
            // The pillow, thrown back askew.
            Cushion(bed, new Vector3(jitter(0.05f, 0.1f), 0.03f, 0.855f),
                0.6f, 0.27f, 0.1f, 0.05f, pillow, layer).transform.localRotation =
                Quaternion.Euler(0f, jitter(10f, 16f), 0f);
        }
        else
        {
            // The neat pillow sits square, 0.05 nearer the bag than the messy one at 0.855.
            Cushion(bed, new Vector3(0f, 0.03f, 0.805f), 0.6f, 0.27f, 0.1f, 0.05f, pillow, layer);
        }
    }

    // The room's rug: a flat slab carrying a patterned texture.
    private void BuildRug(GameObject room, int layer)
    {
        // Only a mesh and renderer are added, so the rug has no collider.
        GameObject carpet = new GameObject("Rug") { layer = layer };
        carpet.transform.SetParent(room.transform, false);
        carpet.transform.localPosition = new Vector3(0.1f, 0f, 0f);
        carpet.AddComponent<MeshFilter>().sharedMesh = RugMesh(RugWidth, RugDepth, RugThick);
        carpet.AddComponent<MeshRenderer>().sharedMaterial = rug;
    }

    private static Mesh RugMesh(float width, float depth, float thick)
    {
        // Builds a slab with a textured top quad at height thick and four outward-facing side
        // quads down to y = 0. It has no bottom face.
        float hw = width / 2f, hd = depth / 2f;
        // Every edge face samples one shared texel instead of the pattern.
        Vector2 edgeUv = new Vector2(FridgeDoorInset, FridgeDoorInset);
        List<Vector3> vertices = new List<Vector3>
        {
            new Vector3(-hw, thick, -hd), new Vector3(hw, thick, -hd),
            new Vector3(-hw, thick, hd),  new Vector3(hw, thick, hd),
        };
        List<Vector2> uv = new List<Vector2>
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, 1f), new Vector2(1f, 1f),
        };
        // The top quad maps the whole texture from 0 to 1 across the rug.
        List<int> triangles = new List<int> { 0, 2, 1, 1, 2, 3 };
        // The four drops, each as a quad facing outward.
        void Side(Vector3 a, Vector3 b)
        {
            // Side vertices are separate from the top ones, so the recalculated normals give a
            // hard edge at the rim.
            int i = vertices.Count;
            vertices.AddRange(new[] { a + Vector3.up * thick, b + Vector3.up * thick, a, b });
            uv.AddRange(new[] { edgeUv, edgeUv, edgeUv, edgeUv });
            triangles.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
        }
        // Each pair is ordered so the quad's winding faces away from the rug's centre.
        Side(new Vector3(hw, 0f, -hd), new Vector3(-hw, 0f, -hd));
        Side(new Vector3(-hw, 0f, hd), new Vector3(hw, 0f, hd));
        Side(new Vector3(-hw, 0f, -hd), new Vector3(-hw, 0f, hd));
        Side(new Vector3(hw, 0f, hd), new Vector3(hw, 0f, -hd));
        Mesh mesh = new Mesh { name = "BagRoomRug", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Texture2D MakeRugTexture()
    {
        Color blue = new Color(SmallChairWidth, CushionThick, TubSide);
        Color dark = new Color(0.3f, 0.06f, 0.06f);
        Color gold = new Color(0.82f, 0.74f, CalendarTall);
        Color accent = new Color(PocketDronePitch, 0.5f, DroneVolume);
        Color border = new Color(0.1f, 0.13f, 0.28f);
        Color seam = new Color(PocketDroneVolume, 0.07f, 0.06f);
        const int size = 512;
        // The fixed seed makes the wear identical on every run.
        System.Random grain = new System.Random(4321);
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                // dist is the distance from the nearest texture edge, so the bands below form
                // concentric square frames. They run from the outside in: seam, blue-on-gold band,
                // border line, dots, border line, medallion and lattice.
                float distX = Mathf.Min(u, 1f - u), distY = Mathf.Min(v, 1f - v), dist = Mathf.Min(distX, distY);
                float along = distX < distY ? v : u;  // position along whichever edge is near
                Color c;
                if (dist < RugThick) c = seam;          // the binding seam
                else if (dist < 0.05f)
                {
                    // The border band: blue blocks on gold.
                    float block = 0.05f;
                    // This is a Manhattan distance test, so the blue blocks are diamonds centred
                    // every 0.05 along the edge at a depth of 0.031.
                    c = Mathf.Abs(Mathf.Repeat(along, block) - block / 2f) + Mathf.Abs(dist - 0.031f) < 0.014f
                        ? blue : gold;
                }
                else if (dist < 0.06f) c = border;
                else if (dist < 0.11f)
                {
                    // A band of small dots.
                    float block = 0.04f;
                    float off = Mathf.Abs(Mathf.Repeat(along, block) - block / 2f);
                    // The dots are circles of radius √3.6e-05 ≈ 0.006, spaced every 0.04 along the
                    // edge.
                    c = off * off + (dist - DialSpan) * (dist - DialSpan) < 3.6e-05f ? border : accent;
                }
                else if (dist < 0.12f) c = border;
                else
                {
                    float du = u - 0.5f, dv = v - 0.5f;
                    // Manhattan distance from the centre, so these rings are diamonds.
                    float arm = Mathf.Abs(du) + Mathf.Abs(dv);
                    if (arm < 0.035f) c = blue;
                    else if (arm < 0.1f) c = gold;
                    else if (arm < 0.115f) c = accent;
                    else if (arm < PocketDroneVolume) c = border;
                    else if (arm < 0.25f) c = accent;
                    else
                    {
                        // The field: a diagonal lattice of dark lines on blue.
                        float a = Mathf.Repeat((du + dv) / TubSide, 1f), b = Mathf.Repeat((du - dv) / TubSide, 1f);
                        c = (a < 0.07f || b < 0.07f) ? dark : blue;
                    }
                }
                // Equals 1 at the centre and falls to 0 where the squared distance reaches 0.12, a
                // radius of about 0.35.
                float lift = Mathf.Clamp01(1f - ((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) / 0.12f);
                // Wear, so the pattern isn't mechanical: jitter per pixel,
                // and the colours washed towards gold near the middle.
                float jitter = 0.9f + (float)grain.NextDouble() * 0.14f;
                // At the centre the colour blends a quarter of the way toward a gold-tinted copy.
                // Near the edges only the 0.9 to 1.04 brightness jitter remains.
                c = Color.Lerp(c * jitter, Color.Lerp(c, gold, 0.25f), lift * 0.25f);
                // Multiplying a Color scales its alpha too, so alpha is reset to 1.
                pixels[y * size + x] = (Color32)new Color(c.r, c.g, c.b, 1f);
            }
        }
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = "BagRoomRug", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
              anisoLevel = 8, hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixels32(pixels);
        // Apply builds the mipmaps needed for trilinear filtering. It also drops the CPU copy, so
        // the pixels cannot be read or changed afterwards.
        texture.Apply(true, true);
        return texture;
    }

    // Fairy lights along the top of the back wall: six sagging loops of wire,
    // four bulbs hanging from each, and one real light source in every loop.
    private void BuildFairyLights(GameObject room, int layer)
    {
        GameObject lights = new GameObject("FairyLights") { layer = layer };
        lights.transform.SetParent(room.transform, false);
        float wallZ = -2.47f;
        int spans = 6;
        // Six spans of 0.8 give a string from x = -2.4 to 2.4, centred on the room.
        float start = -spans * 0.8f / 2f;
        Vector3 Along(int loop, float t)
        {
            // The sag is a parabola that reaches 0.8 × 0.25 = 0.2 below the hooks at mid-loop (t =
            // 0.5).
            return new Vector3(start + (loop + t) * 0.8f, 3.4499998f - 0.8f * t * (1f - t), wallZ);
        }
        List<Vector3> wire = new List<Vector3>();
        int colour = 0;
        for (int loop = 0; loop < spans; loop++)
        {
            NoShadow(Block(lights, "Hook", Along(loop, 0f) + new Vector3(0f, ScreamChance, -0.01f),
                new Vector3(RugThick, FridgeWall, 0.02f), metal, layer, false));
            // Twelve samples per loop stop short of t = 1, because that point is the next loop's
            // start. The last end is added after the loop, giving 73 points.
            for (int s = 0; s < 12; s++)
                wire.Add(Along(loop, s / 12f));
            // Four bulbs per loop hang at t = 0.2, 0.4, 0.6 and 0.8.
            for (int n = 1; n <= 4; n++)
            {
                Vector3 at = Along(loop, n / 5f);
                NoShadow(Block(lights, "Socket", at + new Vector3(0f, -0.01f, 0f),
                    new Vector3(RugThick, FlipFlopTop, RugThick), fairyWire, layer, false));
                GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                bulb.name = "FairyBulb";
                bulb.layer = layer;
                bulb.transform.SetParent(lights.transform, false);
                bulb.transform.localPosition = at + new Vector3(0f, -0.032f, 0f);
                bulb.transform.localScale = new Vector3(0.022f, 0.034f, 0.022f);   // an egg, not a pea
                // The primitive's collider is removed so the bulbs don't block the player or take
                // look rays.
                UnityEngine.Object.Destroy(bulb.GetComponent<Collider>());
                // The counter carries across loops, so colours keep cycling along the whole string
                // and don't restart at each loop.
                bulb.GetComponent<MeshRenderer>().sharedMaterial = fairyBulbs[colour++ % fairyBulbs.Length];
                NoShadow(bulb);
            }
            GameObject glow = new GameObject("FairyGlow") { layer = layer };
            glow.transform.SetParent(lights.transform, false);
            glow.transform.localPosition = Along(loop, 0.5f) + new Vector3(0f, -0.05f, TubSide);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.5f, DroneVolume);
            light.range = 3f;
            light.shadows = LightShadows.None;
            // The HDRP light data takes the intensity in lumens, and the range is set here as well
            // as on the Light.
            HDAdditionalLightData data = glow.AddComponent<HDAdditionalLightData>();
            data.SetIntensity(31.5f, LightUnit.Lumen);
            data.range = 3f;
        }
        wire.Add(Along(spans - 1, 1f));
        NoShadow(Block(lights, "Hook", Along(spans - 1, 1f) + new Vector3(0f, ScreamChance, -0.01f),
            new Vector3(RugThick, FridgeWall, 0.02f), metal, layer, false));
        GameObject wiring = new GameObject("Wire") { layer = layer };
        wiring.transform.SetParent(lights.transform, false);
        // A single tube mesh is threaded through every wire point.
        wiring.AddComponent<MeshFilter>().sharedMesh = Tube(wire.ToArray(), FridgeDoorInset, float.NegativeInfinity, null);
        MeshRenderer strung = wiring.AddComponent<MeshRenderer>();
        strung.sharedMaterial = fairyWire;
        strung.shadowCastingMode = ShadowCastingMode.Off;
    }

    // The light switch on the wall, with its lever and two screws.
    private void BuildLightSwitch(GameObject room, int cell, int layer)
    {
        // Sits on the wall opposite the bedroll and fairy lights, which are at z ≈ -2.5.
        float planeZ = 2.5f;
        Vector3 w = new Vector3(SwitchX, SwitchHeight, planeZ - PipingRadius);
        // Only the plate has a collider. SwitchLook compares the looked-at collider against it.
        GameObject plate = Block(room, "LightSwitch", w, new Vector3(DialSpan, 0.13f, RugThick), switchPlate, layer, true);
        // The lever is a separate pivot just off the wall. UpdateLamps rotates it, and the toggle
        // is offset in front of it, so the toggle swings about that point.
        GameObject lever = new GameObject("Lever") { layer = layer };
        lever.transform.SetParent(room.transform, false);
        lever.transform.localPosition = new Vector3(w.x, w.y, planeZ - RugThick);
        Block(lever, "Toggle", new Vector3(0f, 0f, -0.007f), new Vector3(0.022f, 0.045f, 0.014f), switchPlate, layer, false);
        foreach (float sy in new float[] { -0.048f, 0.048f })   // two screws, standing in the plate
            Block(room, "Screw", new Vector3(w.x, w.y + sy, planeZ - 0.0125f),
                new Vector3(0.008f, 0.008f, 0.002f), metal, layer, false);
        // The switch is only wired up if RegisterLamp already ran for this cell. Clearing Shown
        // forces the next UpdateLamps to repaint everything.
        if (lamps.TryGetValue(cell, out Lamp lamp))
        {
            lamp.Lever = lever.transform;
            lamp.Switch = plate.GetComponent<Collider>();
            lamp.Shown = null;
        }
    }

    private void RegisterLamp(int cell, Light light, params Renderer[] glass)
    {
        // Replaces any existing entry, dropping a lever, switch or extra lights attached earlier.
        lamps[cell] = new Lamp { Light = light, Glass = glass };
    }

    private void AddToLamp(int cell, Light light, Renderer glass)
    {
        // Ignored when the cell has no registered lamp. Clearing Shown makes the new light pick up
        // the current state on the next update.
        if (lamps.TryGetValue(cell, out Lamp lamp))
        {
            lamp.Others.Add((light, glass));
            lamp.Shown = null;
        }
    }

    // Is the player looking at their own room's light switch? Then "turn
    // off/on light" is what E does.
    private bool SwitchLook(PlayerControllerB player, Collider looked)
    {
        // A negative cell means the player is in no room of theirs. The flag is then cleared, like
        // on every call.
        int cell = SlotOf(CurrentBag);
        lookingAtSwitch = cell >= 0 && lamps.TryGetValue(cell, out Lamp lamp) && lamp.Switch == looked;
        if (lookingAtSwitch)
            player.cursorTip.text = !roomPowered ? NoPowerTip :
                LampOn(cell) ? "Turn off light : [" + InteractKey() + "]" : "Turn on light : [" + InteractKey() + "]";
        return lookingAtSwitch;
    }

    // Flick own room's light switch. Power off: nothing.
    private bool HandleSwitchInteract()
    {
        // Relies on the flag that SwitchLook set on the latest look.
        if (!lookingAtSwitch) return false;
        int cell = SlotOf(CurrentBag);
        if (cell < 0) return false;
        // Returning true consumes the interaction even though nothing changes.
        if (!roomPowered) return true;   // the switch does nothing, and says so
        SetLamp(cell, !LampOn(cell));
        return true;
    }

    // The lamp matches its wiring and the switch's state. The lever clicks
    // only in an occupied room, and only when the switch itself changed.
    private void UpdateLamps(HashSet<int> occupiedCells)
    {
        foreach (KeyValuePair<int, Lamp> at in lamps)
        {
            Lamp lamp = at.Value;
            if (lamp.Light == null) continue;
            // wanted follows the switch alone, while shows also needs live power. So a power cut
            // darkens the lamp without moving the lever.
            bool wanted = LampOn(at.Key), shows = wanted && PowerLive(at.Key);
            // Skipped when both match what was last applied. A null Shown after registering or
            // wiring always forces a pass.
            if (lamp.Shown == shows && lamp.SwitchShown == wanted) continue;
            // No click on the first pass, when SwitchShown is null. There is also none for
            // power-only changes or in empty rooms.
            if (lamp.SwitchShown != null && lamp.SwitchShown != wanted && occupiedCells.Contains(at.Key) && lamp.Lever != null)
                Click(lamp.Lever.position);
            lamp.SwitchShown = wanted;
            lamp.Shown = shows;
            lamp.Light.enabled = shows;
            foreach (Renderer bulb in lamp.Glass)
                if (bulb != null) bulb.sharedMaterial = shows ? bulbGlass : bulbDark;
            foreach (var (light, glass) in lamp.Others)
            {
                if (light != null) light.enabled = shows;
                if (glass != null) glass.sharedMaterial = shows ? bulbGlass : bulbDark;
            }
            // The lever's tilt follows the switch, not the power.
            if (lamp.Lever != null) lamp.Lever.localRotation = Quaternion.Euler(wanted ? -22f : ThrowGravity, 0f, 0f);
        }
        // The fairy lights are refreshed on every call, even when no lamp changed.
        UpdateFairyLights(occupiedCells);
    }

    private void EnsureCozyMaterials()
    {
        // If every field is set, nothing is made. Otherwise all of them are rebuilt, rug texture
        // included. The crawl-hole material is made separately in CrawlHole.
        if (rug != null && fairyWire != null && switchPlate != null && bulbDark != null && fairyBulbs != null &&
            bedMat != null && sleepingBag != null && bagLining != null && pillow != null &&
            bagSeam != null && bagPatch != null) return;
        // Every material shares the shader of fabric, which must already exist.
        Shader shader = fabric.shader;
        rug = NewMaterial(shader, "BagRoomRug", MakeRugTexture(), Color.white, 0.05f);
        fairyWire = NewMaterial(shader, "BagRoomFairyWire", null, new Color(0.05f, 0.12f, 0.06f), 0.3f);
        switchPlate = NewMaterial(shader, "BagRoomSwitch", null, new Color(0.85f, 0.82f, 0.74f), 0.45f);
        // The mat and the sleeping bag.
        bedMat = NewMaterial(shader, "BagRoomBedMat", null, new Color(PocketDroneVolume, 0.3f, 0.36f), 0.15f);
        sleepingBag = NewMaterial(shader, "BagRoomSleepingBag", null, new Color(0.27f, 0.32f, DroneVolume), 0.2f);
        bagLining = NewMaterial(shader, "BagRoomBagLining", null, new Color(0.62f, 0.2f, 0.12f), 0.05f);
        pillow = NewMaterial(shader, "BagRoomPillow", null, new Color(0.85f, 0.82f, 0.74f), 0.05f);
        bagSeam = NewMaterial(shader, "BagRoomSleepingBagSeam", null, new Color(0.17f, 0.2f, 0.1f), 0.1f);
        bagPatch = NewMaterial(shader, "BagRoomSleepingBagPatch", null, new Color(0.8f, 0.55f, 0.15f), 0.2f);
        bulbDark = NewMaterial(shader, "BagRoomBulbOff", null, new Color(0.55f, 0.52f, 0.45f), 0.9f);
        // The fairy lights: one self-lit material per colour.
        fairyBulbs = new Material[FairyColors.Length];
        // BuildFairyLights indexes this modulo its length, so FairyColors needs at least one
        // entry.
        for (int i = 0; i < FairyColors.Length; i++)
            fairyBulbs[i] = GlowMaterial(shader, "BagRoomFairyBulb" + i, FairyColors[i], 17.5f);
    }

    // A self-lit material.
    private static Material GlowMaterial(Shader shader, string name, Color color, float strength)
    {
        // Handles both emission naming schemes. _EmissiveColor takes the full strength and is then
        // validated. _EmissionColor gets a fixed ×2 and the keyword. A validation failure is only
        // logged, and the material is still returned.
        Material material = NewMaterial(shader, name, null, color, 0.8f);
        if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor("_EmissiveColor", color * strength);
            try { HDMaterial.ValidateMaterial(material); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Couldn't validate " + name + ": " + e.Message); }
        }
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 2f);
        }
        return material;
    }

    // A wall with a hole in it. Hole around holeAt, along the wall's own X;
    // three solid pieces make up the rest of the wall, a dark box beyond them
    // is the earth, and the returned collider is the whole mouth.
    private Collider CrawlHole(GameObject parent, Vector3 wallMid, float yaw, float length, float holeAt,
        float height, float thick, Material mat, int layer)
    {
        // The side pieces flank a fixed 0.8 gap and are skipped when no wider than ScreamChance.
        // For example, length 5 and holeAt 1 give pieces from -2.5 to 0.6 and from 1.4 to 2.5.
        GameObject wall = Group(parent, "HoleWall", wallMid, yaw, layer);
        float left = -length / 2f, right = length / 2f;
        float holeL = holeAt - 0.4f, holeR = holeAt + 0.4f;
        if (holeL - left > ScreamChance)
            Block(wall, "Wall", new Vector3((left + holeL) / 2f, height / 2f, 0f),
                new Vector3(holeL - left, height, thick), mat, layer, true);
        if (right - holeR > ScreamChance)
            Block(wall, "Wall", new Vector3((holeR + right) / 2f, height / 2f, 0f),
                new Vector3(right - holeR, height, thick), mat, layer, true);
        // The lintel spans HoleWidth, from HoleHeight up to the full wall height.
        Block(wall, "Wall", new Vector3(holeAt, (HoleHeight + height) / 2f, 0f),
            new Vector3(HoleWidth, height - HoleHeight, thick), mat, layer, true);
        // The earth beyond.
        if (holeDark is null)
            holeDark = NewMaterial(fabric.shader, "BagCrawlDark", null, new Color(0.008f, 0.008f, ScreamChance), 0f);
        // The earth box sits on the wall's +Z side, starting at its back face: a floor, a top, two
        // sides and an end cap.
        float mouth = thick / 2f, earthMid = mouth + 0.55f, holeWidth = HoleWidth;
        NoShadow(Block(wall, "HoleFloor", new Vector3(holeAt, -0.05f, earthMid),
            new Vector3(holeWidth + 0.2f, 0.1f, HoleDepth), holeDark, layer, true));
        NoShadow(Block(wall, "HoleTop", new Vector3(holeAt, 0.8f, earthMid),
            new Vector3(holeWidth + 0.2f, 0.1f, HoleDepth), holeDark, layer, true));
        foreach (float side in new float[] { -1f, 1f })
            NoShadow(Block(wall, "HoleSide", new Vector3(holeAt + side * (holeWidth / 2f + 0.05f), 0.375f, earthMid),
                new Vector3(0.1f, HoleHeight, HoleDepth), holeDark, layer, true));
        NoShadow(Block(wall, "HoleEnd", new Vector3(holeAt, 0.375f, mouth + HoleDepth + 0.05f),
            new Vector3(holeWidth + 0.2f, 0.95f, 0.1f), holeDark, layer, true));
        GameObject area = new GameObject("HoleMouth") { layer = layer };
        area.transform.SetParent(wall.transform, false);
        area.transform.localPosition = new Vector3(holeAt, 0.375f, 0f);
        // The mouth collider fills the opening through the wall's thickness and is returned so
        // callers can recognise it.
        BoxCollider collider = area.AddComponent<BoxCollider>();
        collider.size = new Vector3(holeWidth, HoleHeight, thick);
        return collider;
    }

    // Is the player looking into any one of the gaps? Points it at their real
    // cursor text and remembers which.
    private bool CrawlLook(PlayerControllerB player, Collider looked)
    {
        // Areas are checked in order: lining, pocket, pool. The first one containing the player
        // decides, and a false there doesn't fall through to the others.
        int slot = LiningAt(player.transform.position);
        if (slot >= 0)
        {
            if (!linings.TryGetValue(slot, out Lining lining) || lining.Closet == null) return false;
            ClosetParts closet = lining.Closet;
            if (closet.BedColliders.Contains(looked))
            {
                // Still returns true once the bed has moved, with an empty tip, so the bed keeps
                // capturing the look.
                lookingAtBed = !bedMoved.Contains(slot);   // Only offered while the bed is still there.
                player.cursorTip.text = lookingAtBed ? "Move the bed : [" + InteractKey() + "]" : "";
                return true;
            }
            // The hole is only offered after the bed has been moved.
            if (looked != closet.Hole || !bedMoved.Contains(slot)) return false;
            lookingAtCrawl = CrawlWay.LinerOut;
            player.cursorTip.text = "Crawl in : [Hold " + InteractKey() + "]";
            return true;
        }
        slot = PocketAt(player.transform.position);
        if (slot >= 0)
        {
            if (!pockets.TryGetValue(slot, out Pocket pocket)) return false;
            // Slides are offered only when NoProgression is off. Otherwise a look at the slide
            // falls through and returns false.
            if (pocket.Slide != null && looked == pocket.Slide && !NoProgression)
            {
                lookingAtCrawl = CrawlWay.Deeper;
                player.cursorTip.text = "Go down the slide : [Hold " + InteractKey() + "]";
                return true;
            }
            if (looked != pocket.Hole) return false;
            lookingAtCrawl = CrawlWay.Shallower;
            player.cursorTip.text = "Crawl back up : [Hold " + InteractKey() + "]";
            return true;
        }
        // Pool spaces: back out through the hole, or down the slide to the next one.
        slot = PoolsAt(player.transform.position);
        // The pool branch mirrors the pocket branch, except that its hole leads back instead of
        // shallower.
        if (slot < 0 || !poolSpaces.TryGetValue(slot, out Pools place)) return false;
        if (place.Slide != null && looked == place.Slide && !NoProgression)
        {
            lookingAtCrawl = CrawlWay.Deeper;
            player.cursorTip.text = "Go down the slide : [Hold " + InteractKey() + "]";
            return true;
        }
        if (looked != place.Hole) return false;
        lookingAtCrawl = CrawlWay.Back;
        player.cursorTip.text = "Crawl back : [Hold " + InteractKey() + "]";
        return true;
    }
}
