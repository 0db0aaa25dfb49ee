/*
 * Builds props and runs per-frame events for the pocket dimension. The sprayed arrow and the
 * closet's ration props are assembled from small blocks, using fixed-seed random generators so
 * each build repeats exactly. The ration pouch gets a six-face mesh and a painted texture, both
 * cached in fields after the first build. Each update checks the player's position for a one-shot
 * scream in the lining and for first-visit title cards. Host-only methods spawn loot keyed to a
 * day number; shared dictionaries per cell and the lootSpawned field carry the results between
 * calls.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {

        // A sprayed arrow: shaky strokes built from dabs, a haze round each line and a few runs.

        private void SprayArrow(GameObject root, Vector3 at, List<Rect> marks, int layer)
        {
            // Records the arrow's footprint in marks as a 1.2 by 0.3 rectangle in the x–z plane,
            // centred on at.
            marks.Add(new Rect(at.x - 0.6f, at.z - 0.15f, 1.2f, 0.3f));
            var g = Group(root, "SprayArrow", at, 0, layer);
            // Seed 23 makes the arrow's wobble, haze and runs come out identical every time it is
            // built.
            var rng = new System.Random(23);
            // Every dab raises depth by 0.00005 and is placed at negative depth, so later paint
            // sits slightly in front of earlier paint instead of sharing its plane.
            float depth = FridgeDoorGap;
            // R(a, d) draws a uniform value between a and d; every call advances the shared
            // sequence, so adding or reordering calls changes the whole arrow.
            float R(float a, float d) => a + (float)rng.NextDouble() * (d - a);
            // Dab lays one thin spray-green block at p in the group's x–y plane, sized by size and
            // turned by angle about local z, with shadows off.
            void Dab(Vector2 p, Vector2 size, float angle)
            {
                depth += 0.00005f;                              // each stroke a shell further out
                var v = Block(g, "Paint", new Vector3(p.x, p.y, -depth), new Vector3(size.x, size.y, 0.002f), sprayGreen, layer);
                v.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, angle);
                NoShadow(v);
            }

            // Drip hangs a run from a point: a thin bar 0.04 to 0.28 long centred half its length
            // below, plus a wider blob at its end; with len 0.2 the bar's centre sits 0.1 down and
            // the blob 0.2 down.
            void Drip(Vector2 from)
            {
                float len = R(0.04f, 0.28f), wid = R(0.008f, 0.016f);
                Dab(from + new Vector2(R(-0.004f, FridgeDoorGap), -len / 2), new Vector2(wid, len), R(-2f, 2f));
                Dab(from + new Vector2(0.0f, -len), new Vector2(wid * 1.6f, wid * 1.8f), 0.0f);
            }

            // Stroke paints a line from a to u as several shaky passes of overlapping dabs, then
            // scatters haze dots around it and adds at least one drip.
            void Stroke(Vector2 a, Vector2 u, float width, int passes)
            {
                var dir = (u - a).normalized;
                // side is dir turned a quarter turn, and all wobble and haze are measured along
                // it, across the line.
                var side = new Vector2(-dir.y, dir.x);
                float len = Vector2.Distance(a, u);
                for (int p = 0; p < passes; p++)
                {
                    // Each pass starts a little off the line and up to 0.04 behind a, so the
                    // passes don't line up at the start.
                    var shaky = a + side * R(-0.02f, 0.02f) - dir * R(0.0f, 0.04f);
                    // About one segment per 0.07 of length, never fewer than 3; a 0.97-long stem
                    // gives RoundToInt(13.86) = 14 segments.
                    int n = Mathf.Max(3, Mathf.RoundToInt(len / 0.07f));
                    float wander = 0.0f;
                    var prev = shaky;
                    for (int i = 1; i <= n; i++)
                    {
                        // wander is a random walk across the line clamped to a band, so the stroke
                        // drifts gradually instead of jumping at each segment.
                        wander = Mathf.Clamp(wander + R(-0.012f, RugThick), -0.025f, FridgeWall);
                        var next = Vector2.Lerp(a, u, i / (float)n) + side * wander + side * R(-0.004f, FridgeDoorGap);
                        var mid = (prev + next) / 2;
                        float yaw = Mathf.Atan2(next.y - prev.y, next.x - prev.x) * Mathf.Rad2Deg;
                        // Each dab bridges prev to next, centred on their midpoint and turned to
                        // their direction, and is lengthened by 0.8 of the width so neighbouring
                        // dabs overlap at bends.
                        Dab(mid, new Vector2(Vector2.Distance(prev, next) + width * 0.8f, width * R(0.75f, 1.25f)), yaw);
                        prev = next;
                    }
                }                                              // spray, not print: a haze round the line
                // The number of haze dots grows with the line's length; each lands between 0.8 and
                // 2.4 widths to either side of a random point on the line.
                for (int i = 0; i < Mathf.RoundToInt(len * ThrowGravity); i++)
                {
                    var p = Vector2.Lerp(a, u, R(-0.05f, 1.05f)) + side * R(-1f, 1f) * width * R(0.8f, 2.4f);
                    float r = R(FridgeDoorGap, RugThick);
                    Dab(p, new Vector2(r, r), R(0.0f, HomeArrivalYaw));
                }
                // The bound is recomputed at each test with a fresh random draw, so the number of
                // drips isn't settled before the loop starts; at least one runs, since i = 0 is
                // below any bound of 1 or more.
                for (int i = 0; i < 1 + Mathf.RoundToInt(len * 3.0f * (float)rng.NextDouble()); i++)
                {
                    // Drips start 0.35 of a width below the line, somewhere between 5% and 95% of
                    // its length.
                    Drip(Vector2.Lerp(a, u, R(0.05f, 0.95f)) - new Vector2(0.0f, width * 0.35f));
                }
            }
            // the stem of the arrow, then the two strokes of its head
            var a = new Vector2(-0.5f, R(-0.04f, 0.02f));
            // hook is the arrow's tip at the right end; both head strokes begin near it, one
            // ending 0.26 above it and one about 0.24 below.
            var hook = new Vector2(0.47f, R(0.02f, 0.06f));
            Stroke(a, hook, 0.06f, 2);
            Stroke(hook + new Vector2(-0.03f, ScreamChance), hook + new Vector2(ChairBackZ, 0.26f), BulbRadius, 2);
            Stroke(hook + new Vector2(-0.02f, -0.01f), hook + new Vector2(-0.27f, -0.24f), BulbRadius, 2);
            // A final run hangs from just below the end of the lower head stroke.
            Drip(hook + new Vector2(-0.27f, -0.26f));
        }

        // The look of the game's own kitchen knife, copied once onto the prop shelf.
        private GameObject KnifeLooks()
        {
            // knifeLooked latches on the first call, so the search runs only once; if it finds
            // nothing, every later call returns null without searching again.
            if (knifeLooked) return knifeTemplate;
            knifeLooked = true;
            // The prop templates are ensured before propShelf is read below.
            EnsurePropTemplates();
            var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                      ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items == null || propShelf == null) return null;
            foreach (var item in items)
            {
                // Matching is by exact item name, and the first matching item ends the loop.
                if (item == null || item.spawnPrefab == null || item.itemName != "Kitchen knife") continue;
                // The copy is parented under the prop shelf and cached in knifeTemplate for all
                // later calls.
                knifeTemplate = LooksOf(item.spawnPrefab, propShelf.transform);
                break;
            }
            return knifeTemplate;
        }

        // The closet's rations: six printed pouches, two opened inner bags, a heater sleeve and a spoon.

        private void ClosetRations(GameObject closet, float w, int layer)
        {
            // All ration materials use the same shader as the fabric material.
            var surface = fabric.shader;
            // Each material and the pouch mesh are created only while their field is null, so
            // later closet builds reuse them; only the printed material carries the generated
            // texture.
            rationPrinted ??= NewMaterial(surface, "BagClosetRation", MakeRationTexture(), Color.white, 0.25f);
            rationPouch ??= NewMaterial(surface, "BagClosetRationPlain", null, new Color(0.36f, 0.30f, 0.20f), 0.25f);
            rationFoil ??= NewMaterial(surface, "BagClosetRationFoil", null, new Color(0.62f, 0.62f, 0.60f), 0.6f);
            rationInner ??= NewMaterial(surface, "BagClosetRationInner", null, new Color(FridgeSignWidth, 0.17f, 0.1f), 0.35f);
            rationHeater ??= NewMaterial(surface, "BagClosetRationHeater", null, new Color(0.2f, 0.27f, 0.17f), 0.2f);
            rationSpoon ??= NewMaterial(surface, "BagClosetRationSpoon", null, new Color(0.78f, 0.74f, 0.62f), 0.5f);
            // Built here before any Pouch call, because Pouch reads this field.
            pouchMesh ??= PouchMesh(PouchWidth, PouchThick, PouchLength);
            // Seed 4711 makes the closet's jitter repeat exactly between builds.
            var rng = new System.Random(4711);
            float Range(float a, float r) => a + (float)rng.NextDouble() * (r - a);     // (from, to)
            // face is the x of the closet's inner wall, 0.024 in from half the width, and every
            // ration prop is placed relative to it.
            float face = w / 2 - 0.024f;
            // Each entry gives a pouch's z along the closet, its yaw, whether it leans on the
            // wall, and whether it is shown torn open.
            foreach (var (z, yaw, overFoil, showsPrint) in new[]
                     { (0.55f, 0.0f, true, true), (0.8f, 12.0f, false, true), (1.05f, -20.0f, false, false),
                       (1.2f, 0.0f, true, true), (ChairBackTop, 75.0f, false, true), (TubLength, -8.0f, false, true) })
            {
                GameObject ration;
                if (overFoil)
                {
                    float lean = 1.1868238f;
                    // The leaning pouch's centre is pulled back from the wall by 0.07 times
                    // cos(lean) and raised by 0.07 times sin(lean), so it stands against face at
                    // the tilt set on the next line.
                    var at = new Vector3(face - 0.07f * Mathf.Cos(lean) - RugThick, 0.07f * Mathf.Sin(lean) + FridgeDoorGap, z);
                    ration = Group(closet, "Ration", at, 0.0f, layer);
                    ration.transform.localRotation = Quaternion.Euler(0, 0, 68.0f);         // leaning against the wall
                }
                else
                {
                    // Flat pouches sit 0.17 plus up to TubSide in from the wall, then get up to 2
                    // degrees of pitch and 3 of roll so none lies perfectly level.
                    ration = Group(closet, "Ration", new Vector3(face - 0.17f - Range(0f, TubSide), CordRadius, z), yaw, layer);
                    ration.transform.localRotation *= Quaternion.Euler(Range(-2f, 2f), 0, Range(-3, 3));
                }
                Pouch(ration, Vector3.zero, Vector3.one, layer);
                // Every pouch gets a fold strip of the inner-bag colour on top, at a random spot
                // in its near half, twisted up to 12 degrees.
                var fold = Block(ration, "Fold", new Vector3(0, 0.0076f, Range(-0.07f, -0.03f)),
                                 new Vector3(0.1316f, 0.001f, FridgeDoorGap), rationInner, layer);
                fold.transform.localRotation = Quaternion.Euler(0, Range(-12f, 12f), 0);
                NoShadow(fold);
                if (showsPrint)
                {
                    // the torn-open mouth of the pouch, and a strip torn off it lying nearby
                    float inner = 0.13f;
                    // The foil lining shows at the pouch's opened end, set FridgeDoorInset in from
                    // z = inner.
                    NoShadow(Block(ration, "Inside", new Vector3(0, 0, inner - FridgeDoorInset), new Vector3(0.132f, 0.0098f, 0.008f), rationFoil, layer));
                    for (int i = 0; i < 6; i++)
                    {
                        // Six shards split the 0.14 width evenly, each centred in its sixth: i = 0
                        // gives -0.07 + 0.5 * 0.14 / 6 ≈ -0.058.
                        float x = -0.07f + (i + 0.5f) * 0.14f / 6;
                        float deep = Range(FridgeDoorGap, 0.016f);
                        var shard = Block(ration, "Ragged", new Vector3(x, Range(-0.002f, FridgeDoorInset), inner + deep / 2),
                                          new Vector3(0.14f / 6 * Range(0.7f, 1f), 0.0015f, deep), i % 2 == 0 ? rationPouch : rationFoil, layer);
                        shard.transform.localRotation = Quaternion.Euler(Range(-15f, 15f), Range(-20f, 20f), 0);
                        NoShadow(shard);
                    }
                    // The strip is parented to the closet, not the pouch, so it lies off to the
                    // pouch's negative-x side and up to 0.12 along z without taking on the pouch's
                    // tilt.
                    var torn = Group(closet, "TornStrip", ration.transform.localPosition + new Vector3(-Range(0.12f, PocketDroneVolume), 0, Range(-0.12f, 0.12f)),
                                     Range(0, DoorSpeed), layer);
                    // Its height is then forced to 0.002 whatever the pouch's height.
                    torn.transform.localPosition = new Vector3(torn.transform.localPosition.x, 0.002f, torn.transform.localPosition.z);
                    NoShadow(Block(torn, "Strip", Vector3.zero, new Vector3(0.14f, FridgeDoorInset, 0.03f), rationPouch, layer));
                    var curl = Block(torn, "Curl", new Vector3(0.082f, 0.008f, 0), new Vector3(0.028f, FridgeDoorInset, 0.03f), rationPouch, layer);
                    curl.transform.localRotation = Quaternion.Euler(0, 0, 35);              // a tail curled up off the end
                    NoShadow(curl);
                }
            }
            // two inner bags taken out of their pouches
            foreach (var (z, yaw) in new[] { (0.95f, CellSize), (1.58f, -55.0f) })
            {
                // The inner bags draw from the same generator as the pouches, so their jitter
                // depends on how many draws the pouches used before them.
                var inner = Group(closet, "InnerBag", new Vector3(face - Range(0.28f, 0.36f), SeamWidth, z), yaw, layer);
                NoShadow(Block(inner, "Bag", Vector3.zero, new Vector3(0.11f, 0.008f, 0.17f), rationInner, layer));
                NoShadow(Block(inner, "Label", new Vector3(0, 0.0045f, -0.01f), new Vector3(0.07f, 0.001f, 0.05f), rationSpoon, layer));
                NoShadow(Block(inner, "Inside", new Vector3(0, 0.002f, 0.083f), new Vector3(0.1f, FridgeDoorGap, PipingRadius), rationFoil, layer));
            }
            // the heater sleeve with its band, and a spoon
            var heater = Group(closet, "Heater", new Vector3(face - 0.25f, FridgeDoorGap, 1.28f), LiningSpacing, layer);
            NoShadow(Block(heater, "Sleeve", Vector3.zero, new Vector3(0.07f, PipingRadius, 0.2f), rationHeater, layer));
            NoShadow(Block(heater, "Band", new Vector3(0, 0.0035f, 0.06f), new Vector3(0.071f, 0.001f, 0.02f), rationSpoon, layer));
            var spoonStick = Group(closet, "Spoon", new Vector3(face - 0.32f, FridgeDoorGap, 0.68f), 65.0f, layer);
            // The spoon's handle runs from z -0.08 to 0.04, and the flattened sphere of its bowl
            // is centred just past it at 0.07.
            Rail(spoonStick, new Vector3(0, 0, -0.08f), new Vector3(0, 0, 0.04f), rationSpoon, layer, FridgeDoorGap);
            NoShadow(Round(spoonStick, "Bowl", new Vector3(0, 0, 0.07f), new Vector3(0.036f, CordRadius, 0.052f), PrimitiveType.Sphere, rationSpoon, layer));
        }

        // A pouch as six flat faces of its own axes, so the print can be mapped per face.
        private void Pouch(GameObject g, Vector3 at, Vector3 scale, int layer)
        {
            // Each pouch is a child object given the shared pouch mesh and printed material
            // through sharedMesh and sharedMaterial, so all pouches refer to the same mesh and
            // material.
            var child = new GameObject("Pouch") { layer = layer };
            child.transform.SetParent(g.transform, false);
            child.transform.localPosition = at;
            child.transform.localScale = scale;
            child.AddComponent<MeshFilter>().sharedMesh = pouchMesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = rationPrinted;
            NoShadow(child);
        }

        /// <summary>
        /// Builds a box of width w, thickness t and length l centred on the origin, with three
        /// fresh vertices per triangle so each face keeps its own UVs.
        /// </summary>
        private static Mesh PouchMesh(float w, float t, float l)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 facing)
            {
                // If the triangle's cross product points against facing, b and c swap along with
                // their UVs, so its computed normal faces outward whatever order the corners were
                // listed in.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0)
                {
                    (b, c) = (c, b); (ub, uc) = (uc, ub);
                }
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uvs.Add(ua); uvs.Add(ub); uvs.Add(uc);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 facing)
            {
                Tri(a, b, c, ua, ub, uc, facing);
                // The quad is split along its a–c diagonal.
                Tri(a, c, d, ua, uc, ud, facing);
            }
            // Half extents of the box along each axis.
            float x = w / 2, y = t / 2, z = l / 2;
            // the top takes the whole print, the bottom a band of it; the four edges take one texel
            Quad(new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(-x, y, z),
                 new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), Vector3.up);
            Quad(new Vector3(-x, -y, -z), new Vector3(x, -y, -z), new Vector3(x, -y, z), new Vector3(-x, -y, z),
                 new Vector2(1, 0.02f), new Vector2(0, 0.02f), new Vector2(0, 0.25f), new Vector2(1, 0.25f), Vector3.down); // u runs the other way, so the print comes out the right way round from below
            // Every corner of the four edge faces maps to the single point (0.5, 0.02); with point
            // filtering that is one texel, inside the lower striped seal rows.
            var strip = new Vector2(0.5f, 0.02f);
            Quad(new Vector3(-x, -y, z), new Vector3(x, -y, z), new Vector3(x, y, z), new Vector3(-x, y, z), strip, strip, strip, strip, Vector3.forward);
            Quad(new Vector3(-x, -y, -z), new Vector3(x, -y, -z), new Vector3(x, y, -z), new Vector3(-x, y, -z), strip, strip, strip, strip, Vector3.back);
            Quad(new Vector3(x, -y, -z), new Vector3(x, -y, z), new Vector3(x, y, z), new Vector3(x, y, -z), strip, strip, strip, strip, Vector3.right);
            Quad(new Vector3(-x, -y, -z), new Vector3(-x, -y, z), new Vector3(-x, y, z), new Vector3(-x, y, -z), strip, strip, strip, strip, Vector3.left);
            // HideAndDontSave keeps the mesh out of the hierarchy and out of scene saves.
            var mesh = new Mesh { name = "BagClosetPouch", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // With no vertices shared between triangles, the recomputed normals come out flat per
            // face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Paints a 128 by 256 texture into a flat array, where pixel (x, y) sits at y * 128 + x
        /// and row 0 is the bottom when handed to SetPixels.
        /// </summary>
        private static Texture2D MakeRationTexture()
        {
            var rng = new System.Random(919);
            var px = new Color[128 * 256];
            // the foil, with a slight noise and a few darker creases
            var baseFoil = new Color(0.40f, 0.33f, PocketDroneVolume);
            for (int i = 0; i < px.Length; i++)
            {
                // Each pixel is the base colour scaled by 0.95 plus a random fraction of TubSide.
                px[i] = baseFoil * (0.95f + (float)rng.NextDouble() * TubSide);
            }
            // Each of 26 creases runs straight from a random point at an angle in [0, π), stepped
            // half a pixel, dimming each pixel by 0.84 to 0.90 and brightening its right neighbour
            // by 1.1; pixels off the texture are skipped.
            for (int b = 0; b < 26; b++)
            {
                float bx = (float)rng.NextDouble() * 128, by = (float)rng.NextDouble() * 256;
                float angle = (float)rng.NextDouble() * Mathf.PI;
                float len = 20.0f + (float)rng.NextDouble() * CoreLumens;
                float dim = 0.84f + (float)rng.NextDouble() * 0.06f;
                for (float s = 0; s < len; s += 0.5f)
                {
                    int x = (int)(bx + Mathf.Cos(angle) * s), y = (int)(by + Mathf.Sin(angle) * s);
                    if (x < 0 || y < 0 || x >= 128 || y >= 256) continue;
                    px[y * 128 + x] *= dim; px[y * 128 + Mathf.Clamp(x + 1, 0, 127)] *= 1.1f;
                }
            }
            // the seals: striped bands at both ends
            int sealLow = 18, sealHigh = 238;
            for (int band = 0; band < 256; band++)
            {
                // Only rows below 18 and from 238 up are seals; within them the factor flips every
                // two rows, so rows 0–1 get 0.82 and rows 2–3 get 1.05.
                if (band >= sealLow && band < sealHigh) continue;
                float stripe = ((band / 2) % 2 == 0) ? 0.82f : 1.05f;
                for (int x = 0; x < 128; x++) px[band * 128 + x] *= stripe;
            }
            // two short dark marks next to the top seal
            foreach (int bx in new[] { 3, 124 })
            {
                // Columns 3 and 124, rows 232 to 237, end just below the top seal's first row,
                // 238.
                for (int y = 232; y < 238; y++) px[y * 128 + bx] = new Color(0.12f, 0.10f, 0.07f);
            }
            // ink text, letters as 3x5 glyphs
            var ink = new Color(0.10f, CushionThick, 0.07f);
            void Print(string text, int top, int scale)
            {
                // Each character takes 4 * scale columns, three for the glyph and one gap, minus
                // the trailing gap; "MENU 14" at scale 3 is 7 * 12 - 3 = 81 wide, so left = (128 -
                // 81) / 2 = 23.
                int textWidth = text.Length * 4 * scale - scale;
                int left = (128 - textWidth) / 2;
                for (int k = 0; k < text.Length; k++)
                {
                    // A character without a glyph is skipped but still keeps its space, since
                    // position comes from k.
                    if (!PouchGlyphs.TryGetValue(text[k], out var g)) continue;
                    for (int r = 0; r < 5; r++)
                        for (int c = 0; c < 3; c++)
                            if (g[r * 3 + c] == '1')
                                for (int sy = 0; sy < scale; sy++)
                                    for (int sx = 0; sx < scale; sx++)
                                    {
                                        // top is the glyph's top row; glyph rows go downward by
                                        // lowering y, because row 0 is the texture's bottom.
                                        int ink_x = left + (k * 4 + c) * scale + sx, ink_y = top - r * scale - sy;
                                        if (ink_x < 0 || ink_y < 0 || ink_x >= 128 || ink_y >= 256) continue;
                                        // Each inked pixel varies its brightness between 0.9 and
                                        // 1.1 of the ink colour.
                                        px[ink_y * 128 + ink_x] = ink * (0.9f + (float)rng.NextDouble() * 0.2f);
                                    }
                }
            }
            Print("MEAL, READY", 200, 2);
            Print("TO-EAT", 186, 2);
            Print("MENU 14", 160, 3);
            // a rule under the text, then seven rows of broken lines below it
            for (int x = 22; x < 106; x++) px[138 * 128 + x] = ink;
            for (int line = 0; line < 7; line++)
            {
                // Here row is used as a row index, giving rows 128, 121, … 86. A line may also ink
                // the row above it.
                int row = 128 - line * 7;
                // Each line's right end is 108 less a random 0 to 19, and the last line is cut 40
                // short instead.
                int x0 = 20, x1 = 108 - (line == 6 ? 40 : rng.Next(0, 20));
                while (x0 < x1)
                {
                    // Dashes are 3 to 10 pixels long with 2-pixel gaps, and none runs past x1.
                    int run = 3 + rng.Next(8);
                    for (int r = 0; r < run && x0 + r < x1; r++)
                    {
                        px[row * 128 + x0 + r] = ink;
                        // Each dash pixel has a 60% chance of also inking the row above,
                        // roughening the line.
                        if (rng.NextDouble() < 0.6) px[(row + 1) * 128 + x0 + r] = ink;
                    }
                    x0 += run + 2;
                }
            }
            // Mipmaps are on, with point filtering and clamped edges.
            var tex = new Texture2D(128, 256, TextureFormat.RGBA32, true)
            {
                name = "BagClosetRation", wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels(px);
            // Apply(true) also rebuilds the mip chain from the painted top level.
            tex.Apply(true);
            return tex;
        }

        // --- the scream -------------------------------------------------------------------
        // In the lining, rolled once a second while no patchwork body is near and no tape is
        // playing; at most once until the player leaves the lining.
        private void UpdateScream(PlayerControllerB player)
        {
            // Outside every lining, dead or disabled, both screamed and the accumulator reset;
            // this is what lets a later visit scream again.
            if (player == null || player.isPlayerDead || !Enabled || LiningAt(player.transform.position) < 0)
            {
                screamed = false; screamRoll = 0; return;
            }
            // Once screamed is set, or with no clip loaded, the roll stops and screamRoll stops
            // growing.
            if (screamed || screamClip == null) return;
            // While this lining's closet tape plays, the roll pauses with screamRoll unchanged.
            if (tapes.TryGetValue(TapeKey(LiningAt(player.transform.position), ClosetTape), out var t) && t.PlayingUntil > Time.time) return;
            // Any patchwork body that isn't dying and is within ScreamQuietNear of the player also
            // pauses the roll.
            foreach (var body in PatchworkBody.All)
                if (body != null && !body.Dying && Vector3.Distance(body.transform.position, player.transform.position) < ScreamQuietNear) return;
            screamRoll += Time.deltaTime;
            // Each whole second of accumulated frame time is one roll against ScreamChance; a 2.3
            // s frame gives two rolls and keeps 0.3 for later.
            while (screamRoll >= 1.0f)
            {
                screamRoll -= 1.0f;
                if (UnityEngine.Random.value >= ScreamChance) continue;
                // screamed is set before playing, so at most one scream happens per stay in the
                // lining.
                screamed = true; Scream(player); return;
            }
        }

        private void Scream(PlayerControllerB player)
        {
            // The sound is placed in a random direction around the player, ScreamAway out and 1.5
            // up.
            float yaw = UnityEngine.Random.Range(0f, DoorSpeed);
            var at = player.transform.position + Quaternion.Euler(0, yaw, 0) * Vector3.forward * ScreamAway
                     + Vector3.up * 1.5f;
            // The object has no parent, so it stays put as the player moves.
            var g = new GameObject("BagLiningScream") { transform = { position = at } };
            var source = g.AddComponent<AudioSource>();
            source.clip = screamClip;
            source.spatialBlend = 1.0f;                      // 3D
            source.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff it plays at full volume within 10 units and fades to silence at
            // 60.
            source.minDistance = 10f;
            source.maxDistance = 60f;
            source.dopplerLevel = 0f;                        // it sits somewhere; it doesn't approach
            source.volume = 1f;
            if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
            source.Play();
            // The object is destroyed 0.2 s after the clip's length.
            UnityEngine.Object.Destroy(g, screamClip.length + 0.2f);
        }

        // --- the arrival title ------------------------------------------------------------
        // A title card the first time the player enters each area, with a sting for the lining
        // and the pocket.
        private void UpdateLiningTitle(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead || !Enabled || visit == null || !attached) return;
            // At most one card per call: the chain tests lining, pools, pocket, home and cabin in
            // that order and takes the first area the player is in whose flag is still clear.
            string card = null;
            if (!liningTitleShown && LiningAt(player.transform.position) >= 0)
            {
                liningTitleShown = true; card = LiningTitle;
            }
            else if (!poolsTitleShown && PoolsAt(player.transform.position) >= 0)
            {
                poolsTitleShown = true; card = PoolsTitle;
            }
            else if (!pocketTitleShown && PocketAt(player.transform.position) >= 0)
            {
                pocketTitleShown = true; card = PocketTitle;
            }
            else if (!homeTitleShown && HomeAt(player.transform.position) >= 0)
            {
                homeTitleShown = true; card = HomeTitle;
            }
            else if (!cabinTitleShown && CabinAt(player.transform.position) >= 0)
            {
                cabinTitleShown = true; card = CabinTitle;
            }
            if (card != null)
            {
                Plugin.Log.LogInfo("Arrived somewhere new: " + card + ".");
                // The card uses the font of the player's cursor tip when it has one, else null.
                StartCoroutine(ShowTitle(card, player.cursorTip != null ? player.cursorTip.font : null, true));
                // Only the lining and pocket cards play a sting.
                if (card == LiningTitle) PlaySting(liningSting, LiningStingFile, player);
                else if (card == PocketTitle) PlaySting(pocketSting, PocketStingFile, player);
            }
        }

        private void DestroyLiningTitle()
        {
            // Both cards are destroyed and their fields cleared, so a second call finds nothing
            // left to destroy.
            if (titleCard != null) UnityEngine.Object.Destroy(titleCard);
            titleCard = null;
            if (homeMessageCard != null) UnityEngine.Object.Destroy(homeMessageCard);
            homeMessageCard = null;
        }

        // --- the loot, spawned by the host once per day ------------------------------------
        private static int LootDay =>
            TimeOfDay.Instance != null
            ? TimeOfDay.Instance.timesFulfilledQuota * 16 + TimeOfDay.Instance.daysUntilDeadline
            : 0;

        /// <summary>
        /// Only the server spawns loot, and only while the dimension is enabled.
        /// </summary>
        private bool HostSpawnsLoot => network != null && network.IsServer && Enabled;

        // One kitchen knife at the home, per cell, while the last one still exists.
        private void HostHomeKnife(int cell, GameObject root)
        {
            // && binds tighter than ||, so this returns when not hosting, under NoProgression, or
            // when this cell's recorded knife still exists; a destroyed knife compares equal to
            // null and lets a new one spawn.
            if (!HostSpawnsLoot || NoProgression || homeKnives.TryGetValue(cell, out var existing) && existing != null) return;
            var items = Items(item => item.itemName == "Kitchen knife");
            if (items.Count == 0)
            {
                Plugin.Log.LogWarning("No kitchen knife in the game's item list to put in the fabric home."); return;
            }
            var item = items[0];
            // Scrap with a positive maximum gets a random value scaled by the multiplier, rounded
            // and at least 1; a roll of 60 at multiplier 0.4 gives 24. Anything else gets 0.
            int value = item.isScrap && item.maxValue > 0
                      ? Mathf.Max(1, Mathf.RoundToInt(UnityEngine.Random.Range(item.minValue, item.maxValue) * ScrapMultiplier()))
                      : 0;
            // lootSpawned is cleared first, so a non-null value after SpawnLoot belongs to this
            // spawn.
            lootSpawned = null;
            if (SpawnLoot(item, root.transform.TransformPoint(new Vector3(-0.55f, 0.9f, 8.6f)), value, exact: true)
                && lootSpawned != null)
            {
                homeKnives[cell] = lootSpawned;
            }
        }

        // The lining cell's items, once per day.
        private void HostLiningLoot(int cell, GameObject root, List<(Item, Vector3)> real)
        {
            // LootDay is quotas met times 16 plus days left, or 0 without TimeOfDay; two quotas
            // with one day left gives 33. The day is stored before spawning, so failed spawns
            // aren't retried that day.
            if (!HostSpawnsLoot || NoProgression || liningLootDay.TryGetValue(cell, out var day) && day == LootDay) return;
            liningLootDay[cell] = LootDay;
            foreach (var (item, localAt) in real)
            {
                var at = root.transform.TransformPoint(localAt);
                // Each item is tried with exact: false first, then with exact: true if that fails.
                if (!SpawnLoot(item, at, 0, exact: false)) SpawnLoot(item, at, 0, exact: true);
            }
        }

        // Once per day, each pool spot has a 5% chance of a rubber duck.
        private void HostPoolsLoot(int cell, GameObject root, List<Vector3> spots)
        {
            if (!HostSpawnsLoot || NoProgression || poolsLootDay.TryGetValue(cell, out var day) && day == LootDay) return;
            poolsLootDay[cell] = LootDay;
            List<Item> duck = null;
            foreach (var localAt in spots)
            {
                // Each spot rolls separately against LootChance; the item search runs only when
                // the first spot succeeds.
                if (UnityEngine.Random.value >= LootChance) continue;
                duck ??= Items(item => string.Equals(item.itemName, "Rubber Ducky", StringComparison.OrdinalIgnoreCase));
                if (duck.Count == 0)
                {
                    // This return skips the remaining spots, and the day is already recorded.
                    Plugin.Log.LogWarning("No rubber duck in the game's item list to put in the linen pools."); return;
                }
                // Random.Range with int bounds excludes the upper one, so a duck is worth 5 to 10.
                SpawnLoot(duck[0], root.transform.TransformPoint(localAt), UnityEngine.Random.Range(5, 11));
            }
        }

        // The game's registered, networked items that match.
        private static List<Item> Items(Predicate<Item> want)
        {
            var found = new List<Item>();
            var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                      ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items == null) return found;
            foreach (var item in items)
            {
                // Entries without a spawn prefab or a NetworkObject on it are dropped before the
                // predicate sees them.
                if (item == null || item.spawnPrefab == null || item.spawnPrefab.GetComponent<NetworkObject>() == null) continue;
                if (want(item)) found.Add(item);
            }
            return found;
        }

        // Scrap other than the beer, the snow globe and items whose names mark them as special.
        private static bool OrdinaryScrap(Item item)
        {
            // The beer and snow globe items are excluded by reference, then any name containing
            // one of the words, ignoring case; a null name counts as empty and passes.
            if (item == BeerItem.Properties || item == SnowGlobeItem.Properties) return false;
            var name = item.itemName ?? "";
            foreach (var word in new[] { "Gift", "Hive", "Body", "Apparatus", "Note", "Beer", "Key" })
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }
        /// <summary>
        /// Falls back to 0.4 when there is no RoundManager or its multiplier isn't positive.
        /// </summary>
        private static float ScrapMultiplier() =>
            RoundManager.Instance != null && RoundManager.Instance.scrapValueMultiplier > 0.0f
            ? RoundManager.Instance.scrapValueMultiplier : 0.4f;
    }
}
