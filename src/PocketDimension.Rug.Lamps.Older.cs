/*
 * Builds a room's small details at runtime and runs the interactions around them. The geometry and
 * the texture are generated in code: a slab mesh, a painted 512-pixel rug texture, a sagging
 * string of fairy lights, a wall switch, and a crawl-through wall with a dark tunnel behind it,
 * all using materials that EnsureCozyMaterials builds once. Lamps are kept in the lamps
 * dictionary, keyed by cell. RegisterLamp must run before BuildLightSwitch or AddToLamp can attach
 * to a record, and UpdateLamps pushes each switch's state out to its lights, bulbs and lever.
 * SwitchLook and CrawlLook set the lookingAt fields, and the interact handlers and UpdateCrawlHold
 * read those fields; a completed hold calls Crawl, which moves the player between closet, pools
 * and home inside a fade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // A flat slab: the top face and its four sides.
        static Mesh RugMesh(float width, float depth, float thick)
        {
            // The slab is centred on the origin in x and z, with its top at y = thick and its
            // bottom at y = 0. For example, width 2 and depth 1 put the corners at x = ±1 and z =
            // ±0.5.
            float halfW = width / 2f;
            float halfD = depth / 2f;
            // The sides all take the border's colour from a single texel.
            Vector2 edgeUv = new Vector2(0.003f, 0.003f);

            // The top's corners are listed in the same order as the UVs below, (0,0), (1,0),
            // (0,1), (1,1), so the whole texture is stretched once across the top.
            List<Vector3> vertices = new List<Vector3>
            {
                new Vector3(-halfW, thick, -halfD), new Vector3(halfW, thick, -halfD),
                new Vector3(-halfW, thick, halfD), new Vector3(halfW, thick, halfD)
            };
            List<Vector2> uv = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Seen from above, 0-2-1 and 1-2-3 run clockwise, which is Unity's front-face winding,
            // so the top is visible from overhead.
            List<int> triangles = new List<int> { 0, 2, 1, 1, 2, 3 };

            // Each side is a quad of its own.
            void Side(Vector3 at, Vector3 other)
            {
                // The index is taken before the new vertices are added, so the triangle indices
                // below point at this quad's four vertices: top at, top other, bottom at, bottom
                // other.
                int i = vertices.Count;
                vertices.AddRange(new[]
                {
                    at + Vector3.up * thick, other + Vector3.up * thick,
                    at, other
                });
                uv.AddRange(new[] { edgeUv, edgeUv, edgeUv, edgeUv });
                triangles.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
            }

            // The four calls cover the slab's four edges. Each passes the two bottom corners of
            // one edge, in the order that sets that quad's winding.
            Side(new Vector3(halfW, 0, -halfD), new Vector3(-halfW, 0, -halfD));
            Side(new Vector3(-halfW, 0, halfD), new Vector3(halfW, 0, halfD));
            Side(new Vector3(-halfW, 0, -halfD), new Vector3(-halfW, 0, halfD));
            Side(new Vector3(halfW, 0, halfD), new Vector3(halfW, 0, -halfD));
            // HideAndDontSave keeps the mesh out of the hierarchy and out of scene unloading, so
            // it lives until it is destroyed explicitly.
            Mesh mesh = new Mesh { name = "BagRoomRug", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            // Each face has its own vertices, so the recalculated normals come out flat per face.
            // Tangents are computed from the normals and the UVs, so they have to be recalculated
            // after the normals.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Paints the rug pixel by pixel. First come bands measured by distance to the nearest
        /// edge; past those, the field is rings measured by diamond distance from the centre; last,
        /// a centre fade and per-pixel noise are applied on top.
        /// </summary>
        static Texture2D MakeRugTexture()
        {
            const int texSize = 512;
            Color coverBase = new Color(SmallChairWidth, CushionThick, 0.08f);
            Color checker = new Color(0.3f, 0.06f, 0.06f);
            Color cream = new Color(0.82f, 0.74f, CalendarTall);
            Color weft = new Color(0.72f, 0.50f, DroneVolume);
            Color navy = new Color(0.10f, 0.13f, 0.28f);
            Color edge = new Color(0.22f, PoolsLoopVolume, 0.06f);
            // The fixed seed makes every call produce the same noise, and so the same texture.
            System.Random rng = new System.Random(4321);
            Color32[] pixels = new Color32[texSize * texSize];
            for (int y = 0; y < texSize; y++)
            {
                for (int x = 0; x < texSize; x++)
                {
                    // Each pixel is sampled at its centre, so x = 0 gives u ≈ 0.00098 and x = 511
                    // gives u ≈ 0.99902.
                    float u = (x + 0.5f) / texSize;
                    float v = (y + 0.5f) / texSize;
                    // toEdge runs from 0 at the border to 0.5 at the centre. For example, u = 0.2
                    // and v = 0.9 give toLeft 0.2, toBottom 0.1 and toEdge 0.1; the bottom edge is
                    // nearer, so along takes u, which is 0.2.
                    float toLeft = Mathf.Min(u, 1f - u);
                    float toBottom = Mathf.Min(v, 1f - v);
                    float toEdge = Mathf.Min(toLeft, toBottom);
                    // The coordinate running along the nearer edge.
                    float along = toLeft < toBottom ? v : u;

                    Color c;
                    // The bands are tested from the border inward, and each branch is reached only
                    // once toEdge has passed the previous threshold, so the thresholds must keep
                    // rising down the chain.
                    if (toEdge < RugThick) { c = edge; }
                    else if (toEdge < 0.050f)
                    {
                        // A row of diamonds along the inside of the edge band.
                        float period = 0.05f;
                        // This is an L1 test around the centre of each period along the edge, at
                        // depth 0.031. Take along = 0.025, the middle of a period, with toEdge =
                        // 0.031: the sum is 0, under 0.014, so the pixel gets coverBase. At along
                        // = 0.01 the sum is 0.015, so it gets cream.
                        c = Mathf.Abs(Mathf.Repeat(along, period) - period / 2f) + Mathf.Abs(toEdge - 0.031f) < 0.014f
                            ? coverBase
                            : cream;
                    }
                    else if (toEdge < 0.060f) { c = navy; }
                    else if (toEdge < 0.110f)
                    {
                        // A row of dots.
                        float period = LabelHalfHeight;
                        // l is the distance from the centre of the period along the edge. Squared
                        // distance to a centre at depth 0.085 under 0.000036 (0.006²) gives round
                        // dots about three pixels in radius at 512.
                        float l = Mathf.Abs(Mathf.Repeat(along, period) - period / 2f);
                        c = l * l + (toEdge - 0.085f) * (toEdge - 0.085f) < 0.000036f ? navy : weft;
                    }
                    else if (toEdge < BubblesVolume) { c = navy; }
                    else
                    {
                        // plus is the L1 distance from the centre, so the medallion's rings are
                        // diamonds. For example, u = 0.6 and v = 0.55 give 0.15, which falls
                        // between 0.115 and 0.220 and is painted navy.
                        float cx = u - 0.5f, cy = v - 0.5f;
                        float plus = Mathf.Abs(cx) + Mathf.Abs(cy);
                        if (plus < SeamGap) { c = coverBase; }
                        else if (plus < 0.100f) { c = cream; }
                        else if (plus < 0.115f) { c = weft; }
                        else if (plus < 0.220f) { c = navy; }
                        else if (plus < SitInFrontOfBack) { c = weft; }
                        else
                        {
                            // A chequered band set along the diagonals.
                            float p = Mathf.Repeat((cx + cy) / 0.080f, 1f);
                            // p and m are fractional positions along the two diagonals, with a
                            // period of 0.080. A pixel takes the checker colour when either one
                            // falls in the first PoolsLoopVolume of its period, which gives
                            // crossing stripes.
                            float m = Mathf.Repeat((cx - cy) / 0.080f, 1f);
                            bool ch = p < PoolsLoopVolume || m < PoolsLoopVolume;
                            c = ch ? checker : coverBase;
                        }
                    }

                    // Faded towards the middle, and a little unevenness in every thread.
                    float faded = Mathf.Clamp01(1f - ((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) / BubblesVolume);
                    // The noise multiplier lies in [0.9, 1.04). One draw is taken per pixel in row
                    // order, so the pattern depends on the loop order.
                    float wear = 0.9f + (float)rng.NextDouble() * 0.14f;
                    // faded is 1 at the centre and drops with squared radius, clamped to 0. Near
                    // the border this leaves c * wear; toward the centre the result mixes in a
                    // colour pulled toward cream.
                    c = Color.Lerp(c * wear, Color.Lerp(c, cream, SitInFrontOfBack), faded * SitInFrontOfBack);

                    // Alpha is forced to 1. Converting Color to Color32 clamps each channel to 0–1
                    // first, so a channel pushed above 1 by the wear factor is capped.
                    pixels[y * texSize + x] = new Color(c.r, c.g, c.b, 1f);
                }
            }

            // Mipmaps are on. Clamp stops border texels from bleeding across to the opposite side,
            // and trilinear filtering with anisotropy keeps the floor readable at grazing angles.
            Texture2D tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, true)
            {
                name = "BagRoomRug",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(pixels);
            // Apply(true, true) builds the mipmaps and drops the CPU-side copy, so pixels can't be
            // read or written after this.
            tex.Apply(true, true);
            return tex;
        }

        // A string of fairy lights hung in sags along the back wall.
        void BuildFairyLights(GameObject room, int layer)
        {
            // Every part of the string is parented under this object, which sits in the room's
            // local space.
            GameObject lights = new GameObject("FairyLights") { layer = layer };
            lights.transform.SetParent(room.transform, false);

            float wallZ = -2.47f;
            int sags = 6;
            // first = -6 × 0.8 / 2 = -2.4, so six sags, each 0.8 wide, span x from -2.4 to 2.4,
            // centred on the room.
            float first = -sags * 0.8f / 2f;
            // Along traces a parabola, y = 3.45 − dip·k(1−k). It equals 3.45 at the hooks (k = 0
            // or 1) and is lowest at k = 0.5, where it is 3.45 − 0.8 × 0.25 = 3.25.
            float dip = 0.8f;

            // A point on a sag, k running 0..1 across it.
            Vector3 Along(int loop, float k) => new Vector3(first + (loop + k) * 0.8f, 3.4499998f - dip * k * (1f - k), wallZ);

            List<Vector3> wire = new List<Vector3>();
            // The shade counter carries on across sags, so the bulb colours keep cycling along the
            // whole string instead of restarting at each sag.
            int shade = 0;
            for (int i = 0; i < sags; i++)
            {
                // The hook the strand hangs from.
                NoShadow(Block(lights, "Hook", Along(i, 0f) + new Vector3(0.0f, ScreamChance, -0.01f),
                    new Vector3(RugThick, FridgeWall, 0.02f), metal, layer, false));
                // Wire samples are taken at k = j/12 for each sag. The far end of the last sag is
                // added once, after the loop.
                for (int j = 0; j < PoolTiles; j++) { wire.Add(Along(i, j / 12f)); }

                // Four sockets, the wire tucked behind the top of each.
                for (int j = 1; j <= 4; j++)
                {
                    // k = 0.2, 0.4, 0.6 and 0.8 space the four sockets evenly between the hooks,
                    // with none on a hook.
                    Vector3 at = Along(i, j / 5f);
                    NoShadow(Block(lights, "Socket", at + new Vector3(0f, -0.01f, 0f),
                        new Vector3(RugThick, FlipFlopTop, RugThick), fairyWire, layer, false));

                    GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    bulb.name = "FairyBulb";
                    bulb.layer = layer;
                    bulb.transform.SetParent(lights.transform, false);
                    bulb.transform.localPosition = at + new Vector3(0.0f, -0.032f, 0f);
                    bulb.transform.localScale = new Vector3(0.022f, 0.034f, 0.022f);
                    // The primitive's collider is removed so the bulbs don't block movement or
                    // catch look rays.
                    Destroy(bulb.GetComponent<Collider>());
                    // fairyBulbs must already exist and hold at least one material; with an empty
                    // array the modulo would divide by zero.
                    bulb.GetComponent<MeshRenderer>().sharedMaterial = fairyBulbs[shade++ % fairyBulbs.Length];
                    NoShadow(bulb);
                }

                // One warm light per sag.
                GameObject source = new GameObject("FairyGlow") { layer = layer };
                source.transform.SetParent(lights.transform, false);
                // The glow sits at the lowest point of the sag, 0.08 off the wall plane in +z.
                source.transform.localPosition = Along(i, 0.5f) + new Vector3(0f, -0.05f, 0.08f);
                Light lamp = source.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(1f, 0.5f, DroneVolume);
                lamp.range = 3f;
                lamp.shadows = LightShadows.None;
                // HDRP reads light intensity and range from HDAdditionalLightData, so the range is
                // set here as well as on the Light.
                HDAdditionalLightData hd = source.AddComponent<HDAdditionalLightData>();
                hd.SetIntensity(45f, LightUnit.Lumen);
                hd.range = 3f;
            }
            // This closes the wire at the last hook.
            wire.Add(Along(sags - 1, 1f));

            // The hook for the strand's other end, flush with the last sag.
            NoShadow(Block(lights, "Hook", Along(sags - 1, 1f) + new Vector3(0.0f, ScreamChance, -0.01f),
                new Vector3(RugThick, FridgeWall, 0.02f), metal, layer, false));

            // One run of wire along the whole line.
            GameObject line = new GameObject("Wire") { layer = layer };
            line.transform.SetParent(lights.transform, false);
            // All the points go to Tube as a single array, so the whole strand is one mesh with
            // one renderer.
            line.AddComponent<MeshFilter>().sharedMesh = Tube(wire.ToArray(), 0.003f, float.NegativeInfinity, null);
            MeshRenderer wireRenderer = line.AddComponent<MeshRenderer>();
            wireRenderer.sharedMaterial = fairyWire;
            wireRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // A switch on the wall, working the room's lamp.
        void BuildLightSwitch(GameObject room, int cell, int layer)
        {
            float wallZ = 2.5f;

            // The plate is built with Block's last argument set to true; its Collider is stored on
            // the lamp record and is what SwitchLook compares the looked-at collider against.
            GameObject plate = Block(room, "LightSwitch", new Vector3(-0.95f, SwitchHeight, wallZ - PipingRadius),
                new Vector3(0.085f, 0.13f, RugThick), switchPlate, layer, true);

            // The lever, on an object of its own so it can be flipped.
            GameObject lever = new GameObject("Lever") { layer = layer };
            // The lever is parented to the room, not the plate, and placed at the plate's centre.
            // UpdateLamps tilts it about its local x axis, and the toggle block offset in -z turns
            // with it.
            lever.transform.SetParent(room.transform, false);
            lever.transform.localPosition = new Vector3(-0.95f, SwitchHeight, wallZ - RugThick);
            Block(lever, "Toggle", new Vector3(0, 0, -0.007f), new Vector3(0.022f, 0.045f, 0.014f),
                switchPlate, layer, false);

            // Two screws flanking the plate.
            foreach (float dy in new[] { -0.048f, 0.048f })
            {
                Block(room, "Screw", new Vector3(-0.95f, SwitchHeight + dy, wallZ - 0.0125f),
                    new Vector3(0.008f, 0.008f, 0.002f), metal, layer, false);
            }

            // The switch is connected only if RegisterLamp has already run for this cell;
            // otherwise it stays decorative. Setting Shown to null makes the next UpdateLamps
            // re-apply the state without a click.
            if (lamps.TryGetValue(cell, out Lamp record))
            {
                record.Lever = lever.transform;
                record.Switch = plate.GetComponent<Collider>();
                record.Shown = null;
            }
        }

        // Records a room's lamp and the glass that shows whether it's lit.
        void RegisterLamp(int cell, Light light, params Renderer[] glass)
        {
            // This replaces any existing record for the cell, which drops its lever, switch and
            // extra lights. RegisterLamp therefore has to come before BuildLightSwitch and
            // AddToLamp.
            lamps[cell] = new Lamp { Light = light, Glass = glass };
        }

        // A further light that goes on and off with the room's lamp.
        void AddToLamp(int cell, Light light, Renderer glass)
        {
            // If no lamp is registered for the cell, the light is ignored.
            if (lamps.TryGetValue(cell, out Lamp record))
            {
                record.Others.Add((light, glass));
                record.Shown = null;
            }
        }

        // Shows the tip when the room's switch is looked at, and returns whether it is.
        bool SwitchLook(PlayerControllerB player, Collider looked)
        {
            // A negative slot means the player isn't in any cell, so no switch can match.
            int cell = SlotOf(CurrentBag);
            // The flag is recomputed on every look, so HandleSwitchInteract only acts on a switch
            // that is under the cursor right now and belongs to the current cell.
            lookingAtSwitch = cell >= 0 && lamps.TryGetValue(cell, out Lamp record) && record.Switch == looked;
            if (lookingAtSwitch)
            {
                player.cursorTip.text = LampOn(cell)
                    ? "Turn off light : [" + InteractKey() + "]"
                    : "Turn on light : [" + InteractKey() + "]";
            }
            return lookingAtSwitch;
        }

        bool HandleSwitchInteract()
        {
            // Depends on SwitchLook having run for the current look.
            if (!lookingAtSwitch)
            {
                return false;
            }
            int cell = SlotOf(CurrentBag);
            if (cell < 0)
            {
                return false;
            }
            // The new state is passed as the opposite of LampOn; UpdateLamps then sees the
            // mismatch with Shown and applies it.
            SetLamp(cell, !LampOn(cell));
            return true;
        }

        // Brings each lamp, its glass and its lever in line with its switch, with a click where
        // someone is in the room to hear it.
        void UpdateLamps(HashSet<int> occupiedCells)
        {
            // Shown caches the last state applied. A lamp is touched only when LampOn disagrees
            // with it, so calling this repeatedly costs little.
            foreach (KeyValuePair<int, Lamp> pair in lamps)
            {
                Lamp record = pair.Value;
                if (record.Light == null)
                {
                    continue;
                }
                bool on = LampOn(pair.Key);
                // A null Shown never equals a bool, so a new or reset record is always applied
                // once.
                if (record.Shown == on)
                {
                    continue;
                }
                // The click plays only for a real change, not for the first application after
                // Shown was reset, and only if the cell is in occupiedCells. A switch flipped in
                // an empty room changes silently.
                if (record.Shown != null && occupiedCells.Contains(pair.Key) && record.Lever != null)
                {
                    Click(record.Lever.position);
                }
                record.Shown = on;
                record.Light.enabled = on;
                foreach (Renderer glass in record.Glass)
                {
                    if (glass != null)
                    {
                        glass.sharedMaterial = on ? bulbGlass : bulbDark;
                    }
                }
                foreach ((Light light, Renderer bulb) in record.Others)
                {
                    if (light != null)
                    {
                        light.enabled = on;
                    }
                    if (bulb != null)
                    {
                        bulb.sharedMaterial = on ? bulbGlass : bulbDark;
                    }
                }
                if (record.Lever != null)
                {
                    // The lever tilts to -22° when on and +22° when off, about its local x axis.
                    record.Lever.localRotation = Quaternion.Euler(on ? -22f : 22f, 0f, 0f);
                }
            }
        }

        // The room's own detail materials, built once and kept.
        void EnsureCozyMaterials()
        {
            // All eleven materials are checked together. If any one is missing, every one is
            // rebuilt, including a freshly painted rug texture.
            if (rug != null && fairyWire != null && switchPlate != null && bulbDark != null && fairyBulbs != null
                && bedMat != null && sleepingBag != null && bagLining != null && pillow != null
                && bagSeam != null && bagPatch != null)
            {
                return;
            }
            // fabric must already be set; its shader is reused for every material here.
            Shader sh = fabric.shader;

            rug = NewMaterial(sh, "BagRoomRug", MakeRugTexture(), Color.white, 0.05f);

            fairyWire = NewMaterial(sh, "BagRoomFairyWire", null, new Color(0.05f, BubblesVolume, 0.06f), 0.3f);
            switchPlate = NewMaterial(sh, "BagRoomSwitch", null, new Color(0.85f, 0.82f, 0.74f), 0.45f);

            // The bed, and the sleeping bag on it.
            bedMat = NewMaterial(sh, "BagRoomBedMat", null, new Color(0.22f, 0.30f, 0.36f), 0.15f);
            sleepingBag = NewMaterial(sh, "BagRoomSleepingBag", null, new Color(0.27f, 0.32f, DroneVolume), FloodDepth);
            bagLining = NewMaterial(sh, "BagRoomBagLining", null, new Color(TableSize, FloodDepth, BubblesVolume), 0.05f);
            pillow = NewMaterial(sh, "BagRoomPillow", null, new Color(0.85f, 0.82f, 0.74f), 0.05f);
            bagSeam = NewMaterial(sh, "BagRoomSleepingBagSeam", null, new Color(0.17f, FloodDepth, 0.10f), 0.10f);
            bagPatch = NewMaterial(sh, "BagRoomSleepingBagPatch", null, new Color(0.80f, RadioVolume, 0.15f), FloodDepth);

            bulbDark = NewMaterial(sh, "BagRoomBulbOff", null, new Color(RadioVolume, 0.52f, 0.45f), 0.90f);
            // One emissive material per shade, so the string isn't all one colour.
            fairyBulbs = new Material[FairyColors.Length];
            for (int i = 0; i < FairyColors.Length; i++)
            {
                fairyBulbs[i] = GlowMaterial(sh, $"BagRoomFairyBulb{i}", FairyColors[i], 25f);
            }
        }

        /// <summary>
        /// Sets emission for whichever property the shader has. HDRP's _EmissiveColor is scaled by
        /// strength and then validated so the shader's keywords match; _EmissionColor gets a fixed
        /// ×2. A failed validation is only logged at debug level, and the material is still
        /// returned.
        /// </summary>
        static Material GlowMaterial(Shader shader, string name, Color color, float strength)
        {
            Material material = NewMaterial(shader, name, null, color, 0.8f);
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", color * strength);
                try { HDMaterial.ValidateMaterial(material); }
                catch (Exception ex) { Plugin.Log.LogDebug($"Couldn't validate {name}: {ex.Message}"); }
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 2f);
            }
            return material;
        }

        // A wall with a low gap in it to crawl through, the gap boxed in behind in near-black so
        // nothing reads through it.
        Collider CrawlHole(GameObject parent, Vector3 wallMid, float yaw, float length, float holeAt,
            float height, float thick, Material mat, int layer)
        {
            // The wall runs along local x from -length/2 to length/2, with a 0.8 × 0.75 opening
            // centred at holeAt.
            const float holeWidth = 0.8f, holeHeight = 0.75f;
            GameObject wall = Group(parent, "HoleWall", wallMid, yaw, layer);
            float near = -length / 2f, far = length / 2f;
            // For example, length 4 and holeAt 1 give near -2, far 2, left 0.6 and right 1.4. That
            // makes a left piece 2.6 wide centred at -0.7, a right piece 0.6 wide at 1.7, and a
            // lintel at height (0.75 + height) / 2.
            float left = holeAt - holeWidth / 2f, right = holeAt + holeWidth / 2f;
            // A piece narrower than ScreamChance is skipped, so a hole set at the very end of the
            // wall leaves no sliver.
            if (left - near > ScreamChance)
            {
                Block(wall, "Wall", new Vector3((near + left) / 2f, height / 2f, 0),
                    new Vector3(left - near, height, thick), mat, layer, true);
            }
            if (far - right > ScreamChance)
            {
                Block(wall, "Wall", new Vector3((right + far) / 2f, height / 2f, 0),
                    new Vector3(far - right, height, thick), mat, layer, true);
            }
            // The lintel over the hole.
            Block(wall, "Wall", new Vector3(holeAt, (holeHeight + height) / 2f, 0),
                new Vector3(holeWidth, height - holeHeight, thick), mat, layer, true);

            // A short dark tunnel behind the gap, closed at its far end.
            if (holeDark is null)
            {
                holeDark = NewMaterial(fabric.shader, "BagCrawlDark", null, new Color(0.008f, 0.008f, ScreamChance), 0f);
            }
            // face is the back surface of the wall. The floor's top sits at 0 and the roof spans
            // 0.75–0.85, matching the opening's height. Each side block's inner face lies at
            // holeWidth/2, flush with the opening's edge, and the end block closes the tunnel 1.1
            // deep.
            float face = thick / 2f, middle = face + RadioVolume;
            NoShadow(Block(wall, "HoleFloor", new Vector3(holeAt, -0.05f, middle),
                new Vector3(holeWidth + FloodDepth, 0.1f, 1.1f), holeDark, layer, true));
            NoShadow(Block(wall, "HoleTop", new Vector3(holeAt, 0.8f, middle),
                new Vector3(holeWidth + FloodDepth, 0.1f, 1.1f), holeDark, layer, true));
            foreach (float side in new[] { -1f, 1f })
            {
                NoShadow(Block(wall, "HoleSide", new Vector3(holeAt + side * (holeWidth / 2f + 0.05f),
                    holeHeight / 2f, middle), new Vector3(0.1f, holeHeight, 1.1f), holeDark, layer, true));
            }
            NoShadow(Block(wall, "HoleEnd", new Vector3(holeAt, holeHeight / 2f, face + 1.1f + 0.05f),
                new Vector3(holeWidth + FloodDepth, EndDoorWidth, 0.1f), holeDark, layer, true));

            // What is looked at to crawl through.
            GameObject mouth = new GameObject("HoleMouth") { layer = layer };
            // The mouth is a bare collider the size of the opening, with no renderer. The caller
            // keeps it and later compares it against the looked-at collider.
            mouth.transform.SetParent(wall.transform, false);
            mouth.transform.localPosition = new Vector3(holeAt, holeHeight / 2f, 0);
            BoxCollider shape = mouth.AddComponent<BoxCollider>();
            shape.size = new Vector3(holeWidth, holeHeight, thick);
            return shape;
        }

        bool CrawlLook(PlayerControllerB player, Collider looked)
        {
            // Closet cells are checked first, then the pools. lookingAtCrawl is set to 1 for the
            // closet hole, 2 for the pools hole and 3 for the slide; UpdateCrawlHold and Crawl
            // read these codes.
            int liningCell = LiningAt(player.transform.position);
            if (liningCell >= 0)
            {
                if (!linings.TryGetValue(liningCell, out Lining lining) || lining.Closet == null)
                {
                    return false;
                }
                ClosetParts closet = lining.Closet;
                // The bed blocks the way out until it's been slid aside.
                if (closet.BedColliders.Contains(looked))
                {
                    // An already moved bed still claims the look, with an empty tip, so nothing
                    // behind it is offered.
                    lookingAtBed = !bedMoved.Contains(liningCell);
                    player.cursorTip.text = lookingAtBed ? "Move the bed : [" + InteractKey() + "]" : "";
                    return true;
                }
                // The hole is offered only after this cell's bed has been moved.
                if (looked != closet.Hole || !bedMoved.Contains(liningCell))
                {
                    return false;
                }
                lookingAtCrawl = 1;
                player.cursorTip.text = "Crawl in : [Hold " + InteractKey() + "]";
                return true;
            }
            int cell = PoolsAt(player.transform.position);
            if (cell < 0 || !poolSpaces.TryGetValue(cell, out Pools pools))
            {
                return false;
            }
            // The slide is offered only when NoLore is off, and Crawl checks NoLore again.
            if (pools.Slide != null && looked == pools.Slide && !NoLore)
            {
                lookingAtCrawl = 3;
                player.cursorTip.text = "Go down the slide : [Hold " + InteractKey() + "]";
                return true;
            }
            if (looked != pools.Hole)
            {
                return false;
            }
            lookingAtCrawl = 2;
            player.cursorTip.text = "Crawl back : [Hold " + InteractKey() + "]";
            return true;
        }

        // Crawling wants the button held; a press here only moves the bed.
        bool HandleCrawlInteract(PlayerControllerB player)
        {
            // A press while any crawl target is in view is consumed here; the crawl itself only
            // happens through the hold in UpdateCrawlHold.
            if (lookingAtCrawl != 0)
            {
                // Taken while looking at a way through, so the press does nothing else.
                return true;
            }
            if (!lookingAtBed)
            {
                return false;
            }
            int cell = LiningAt(player.transform.position);
            // The press is still consumed when the bed can't move, so nothing else reacts to it.
            if (cell < 0 || bedMoved.Contains(cell) || player.inSpecialInteractAnimation)
            {
                return true;
            }
            // The bed moves locally first. The host then relays the event to the others, while a
            // client sends it to the host.
            MoveBed(cell);
            if (IsRoomHost)
            {
                RelayEvent(RoomMessage.Bed, (ulong)cell, ulong.MaxValue);
            }
            else
            {
                SendToHost(RoomMessage.Bed, (ulong)cell);
            }
            lookingAtBed = false;
            return true;
        }

        void MoveBed(int cell)
        {
            // Only cells 0 to 7 are accepted. HashSet.Add returns false for a cell already marked,
            // so an echoed message or a repeated press never slides the bed twice.
            if (cell < 0 || cell >= 8 || !bedMoved.Add(cell))
            {
                return;
            }
            if (linings.TryGetValue(cell, out Lining lining) && lining.Closet != null
                && lining.Closet.Bed != null)
            {
                StartCoroutine(SlideBed(lining.Closet));
            }
        }

        // Shoved back across the floor, with a small judder as it goes.
        IEnumerator SlideBed(ClosetParts closet)
        {
            const float duration = 1.4f;
            // The scrape clip is made on first use and then kept.
            scrapeClip ??= MakeScrape();
            PlayAt(closet.Bed.position + Vector3.up * 0.3f, scrapeClip, 0.85f, 1f);
            Vector3 from = closet.Bed.localPosition;
            // The target is measured from BedHome, not from the current position, so the slide
            // always ends 0.8 back from home.
            Vector3 to = closet.BedHome + Vector3.back * 0.8f;
            for (float time = 0; time < duration; time += Time.deltaTime)
            {
                // Stops if the bed is destroyed partway through the slide.
                if (closet.Bed == null)
                {
                    yield break;
                }
                float t = time / duration;
                // sin(9πt) gives 4.5 wobbles that fade as (1 − t). At t = 0.5, sin(4.5π) = 1, so
                // arch = 0.5 + 0.03 × 0.5 = 0.515; the result is clamped and then smoothed.
                float arch = t + 0.03f * Mathf.Sin(t * Mathf.PI * 9f) * (1f - t);
                closet.Bed.localPosition = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(arch)));
                yield return null;
            }
            if (closet.Bed != null)
            {
                // The loop ends just short of t = 1, so the bed is snapped exactly onto the
                // target.
                closet.Bed.localPosition = to;
            }
        }

        // Uses the game's own hold-to-interact fill; the crawl happens once it's full.
        void UpdateCrawlHold(PlayerControllerB player)
        {
            const float holdTime = 1f;
            HUDManager hud = HUDManager.Instance;
            // Any break resets the hold completely: looking away, letting go, or a squeeze, fade
            // or special animation starting all mean it restarts from zero.
            bool holding = lookingAtCrawl != 0 && player != null && !squeezing && !fading
                && !player.inSpecialInteractAnimation && InteractHeld();
            if (!holding)
            {
                crawlHeld = 0f;
                if (crawlFillShown)
                {
                    HideCrawlFill(hud);
                }
                return;
            }
            // With holdTime 1, the fill is simply the number of seconds held, capped at 1.
            crawlHeld += Time.deltaTime;
            if (hud != null)
            {
                if (hud.holdInteractionCanvasGroup != null)
                {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null)
                {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(crawlHeld / holdTime);
                }
                crawlFillShown = true;
            }
            if (crawlHeld < holdTime)
            {
                return;
            }
            // The kind is kept before lookingAtCrawl is cleared, and clearing it stops the next
            // call from firing again while the button is still held.
            int kind = lookingAtCrawl;
            crawlHeld = 0f;
            lookingAtCrawl = 0;
            HideCrawlFill(hud);
            Crawl(player, kind);
        }

        void HideCrawlFill(HUDManager hud)
        {
            crawlFillShown = false;
            if (hud == null)
            {
                return;
            }
            // Reset the game's own fill as well as the indicator.
            hud.holdFillAmount = 0f;
            if (hud.holdInteractionFillAmount != null)
            {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud.holdInteractionCanvasGroup != null)
            {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
        }

        static bool InteractHeld()
        {
            try
            {
                // The Interact action is looked up on every call. A missing settings object or
                // input, or any exception, counts as not held.
                InputAction action = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact")
                    : null;
                return action != null && action.IsPressed();
            }
            catch
            {
                return false;
            }
        }

        void Crawl(PlayerControllerB player, int kind)
        {
            // NoLore blocks every kind of crawl, not just the slide.
            if (NoLore)
            {
                return;
            }
            // Down the slide, home.
            if (kind == 3)
            {
                int cell = PoolsAt(player.transform.position);
                if (cell < 0)
                {
                    return;
                }
                // The sliding clip's timing is passed to FadeThrough as the length.
                float length = PlaySliding();
                FadeThrough(() =>
                {
                    EnsureHome(cell);
                    // The arrival work runs inside FadeThrough's callback, and the home's last-use
                    // time is stamped there.
                    homeLastUsed[cell] = Time.unscaledTime;
                    Move(player, HomeArrival(cell), HomeArrivalYaw, true, MoveKind.Snap);
                }, length, false, 0f);
                return;
            }
            // Out of the closet, into the pools.
            if (kind == 1)
            {
                int cell = LiningAt(player.transform.position);
                if (cell < 0)
                {
                    return;
                }
                Rustle(player.transform.position);
                FadeThrough(() =>
                {
                    // The pools this climbs into may never have been opened before.
                    EnsurePools(cell);
                    poolsLastUsed[cell] = Time.unscaledTime;
                    Move(player, PoolsArrival(cell), 0f, true, MoveKind.Snap);
                    Rustle(PoolsArrival(cell));
                }, 0f, false, 0f);
                return;
            }
            // Back from the pools into the closet.
            {
                int cell = PoolsAt(player.transform.position);
                if (cell < 0)
                {
                    return;
                }
                Rustle(player.transform.position);
                FadeThrough(() =>
                {
                    // Coming back through the hole marks this cell's bed as moved directly, not
                    // through MoveBed. That keeps the way open without a slide or a network
                    // message.
                    bedMoved.Add(cell);
                    // The closet may never have been opened before.
                    EnsureLining(cell);
                    liningLastUsed[cell] = Time.unscaledTime;
                    linings.TryGetValue(cell, out Lining lining);
                    ClosetParts closet = lining != null ? lining.Closet : null;
                    // If there is no closet, the player arrives at LiningArrival facing yaw 0.
                    Vector3 arrival = closet != null ? closet.Return : LiningArrival(cell);
                    Move(player, arrival, closet != null ? closet.ReturnYaw : 0f, true, MoveKind.Snap);
                    Rustle(arrival);
                }, 0f, false, 0f);
            }
        }

        /// <summary>
        /// Returns the fade length: 1.2 when there is no clip, otherwise the clip's length minus
        /// 0.525, but at least 0.5. For example, a 3-second clip gives 2.475.
        /// </summary>
        float PlaySliding()
        {
            if (slidingClip == null)
            {
                return 1.2f;
            }
            GameObject source = new GameObject("BagSliding");
            // The source survives a scene load so the sound isn't cut off. It is a 2D sound
            // (spatialBlend 0) and is destroyed FloodDepth seconds after the clip ends.
            DontDestroyOnLoad(source);
            AudioSource audio = source.AddComponent<AudioSource>();
            audio.spatialBlend = 0;
            if (sfxMixer != null)
            {
                audio.outputAudioMixerGroup = sfxMixer;
            }
            audio.PlayOneShot(slidingClip, 0.9f);
            Destroy(source, slidingClip.length + FloodDepth);
            return Mathf.Max(0.5f, slidingClip.length - 0.3f - 0.225f);
        }
    }
}
