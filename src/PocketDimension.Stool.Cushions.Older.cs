/*
 * Builds the props of a room at runtime: a fridge door and its seal, rust-streaked paint textures
 * made from tiling value noise, a stool carrying a radio with a looping 3D sound source, and a
 * chair with a generated puffy cushion. It also loads station music and sound effects from files
 * next to the assembly. Meshes and materials are created on first use, kept in shared fields and
 * reused by later rooms. Per-room pieces, such as the radio's collider and audio source, are
 * stored by cell index. BuildFurniture creates the materials before any block that uses them, and
 * LoadMusic is an iterator that yields on every file request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// The door and seal meshes are built only while fridgeDoor is null and are cached after
        /// that, so the thickness passed on the first call shapes the door for every later call.
        /// </summary>
        private void BuildFridgeDoor(GameObject door, int layer, List<Collider> colliders, float thickness)
        {
            float width = FridgeWidth;
            float height = 0.5f;
            if (fridgeDoor == null)
            {
                List<Vector2> outline = FridgeOutline(width, height, 0.13f, 0.03f, 0f);
                var doorBits = new MeshBits();
                // Band walls the outline between depths 0 and thickness, and the two Cap calls
                // close it at each end, which makes the door a closed slab.
                Band(doorBits, outline, 0f, thickness, true);
                Cap(doorBits, outline, thickness, true);
                Cap(doorBits, outline, 0f, false);
                fridgeDoor = doorBits.Build("BagRoomFridgeDoor");

                // The seal outline is 0.03 smaller in both directions and lies between depths
                // -0.004 and 0, just behind the door. Only the cap at -0.004 is added, because the
                // door's own cap already sits at 0. Mathf.Max keeps that argument at 0.015 or
                // more.
                List<Vector2> sealOutline = FridgeOutline(width - 0.03f, height - 0.03f, 0.114999995f,
                    Mathf.Max(PipingRadius, 0.015f), 0.015f);
                var sealBits = new MeshBits();
                Band(sealBits, sealOutline, -0.004f, 0f, true);
                Cap(sealBits, sealOutline, -0.004f, false);
                fridgeSeal = sealBits.Build("BagRoomFridgeSeal");
            }

            // Only the door's collider goes into the caller's list, since the seal is built
            // without one. Both materials are read from fields that EnsureFridgeLooks and
            // EnsureFurnitureMaterials fill.
            colliders.Add(MeshPart(door, "Door", fridgeDoor, fridgeBody, layer, true).GetComponent<Collider>());
            NoShadow(MeshPart(door, "Seal", fridgeSeal, radioGrille, layer, false));
        }

        /// <summary>
        /// Each material is created only while its field is null, so repeated calls reuse the first
        /// textures.
        /// </summary>
        private void EnsureFridgeLooks(Shader shader)
        {
            if (fridgeBody == null)
                fridgeBody = NewMaterial(shader, "BagRoomFridgeOld", MakeRustyPaintTexture(PosterSize, false), Color.white, 0.18f);

            if (fridgeChrome == null)
            {
                fridgeChrome = NewMaterial(shader, "BagRoomFridgeChrome", MakeRustyPaintTexture(128, true), Color.white, 0.4f);
                // _Metallic is set only when the shader has that property, so a shader without it
                // still gets the chrome texture.
                if (fridgeChrome.HasProperty("_Metallic"))
                    fridgeChrome.SetFloat("_Metallic", 0.7f);
            }
        }

        /// <summary>
        /// The texture uses Repeat wrapping and has mipmaps, and Apply(true) rebuilds them after
        /// the pixels are written. Every noise layer wraps its lattice, so the image tiles without
        /// a seam.
        /// </summary>
        private static Texture2D MakeRustyPaintTexture(int size, bool chrome = false)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = chrome ? "BagRoomChromeRust" : "BagRoomPaintRust",
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave,
            };

            Color paint = chrome ? new Color(TableSize, TableSize, 0.6f) : new Color(0.74f, 0.71f, TableSize);
            Color faded = chrome ? new Color(0.4f, ShrinkSeconds, 0.35f) : new Color(0.52f, 0.47f, ShrinkSeconds);
            Color rust = new Color(0.5f, 0.24f, CushionThick);
            Color darkRust = new Color(0.26f, BubblesVolume, 0.05f);

            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run from 0 up to (size-1)/size, never reaching 1. The wrapped noise
                    // at u = 1 therefore continues smoothly into column 0.
                    float u = (float)x / size;
                    float v = (float)y / size;
                    // Different seeds keep the rust, fade and speckle fields independent, and 48
                    // cells make the speckle much finer than the other two.
                    float rustField = Fbm(u, v, 4, 11);
                    float fadeField = Fbm(u, v, 3, 29);
                    float speckle = TileNoise(u, v, 48, 5);

                    // The fade blend ramps smoothly as fadeField goes from 0.35 to 0.75 and is
                    // capped at 0.8. For example, fadeField 0.55 gives InverseLerp 0.5, smoothstep
                    // 0.5, and a blend of 0.4.
                    Color color = Color.Lerp(paint, faded, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.75f, fadeField)) * 0.8f);
                    float threshold = chrome ? ChairSeatDepth : 0.6f;
                    // Rust appears where rustField, jittered by the speckle, crosses a narrow
                    // window around the threshold. For paint, with threshold 0.6, rustField 0.6
                    // and speckle 0.5, the jitter is 0, InverseLerp(0.58, 0.63, 0.6) gives 0.4,
                    // and smoothstep gives a rust amount of 0.352.
                    float rustAmount = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - 0.02f, threshold + 0.03f,
                        rustField + (speckle - 0.5f) * BubblesVolume));
                    // Rust darkens as rustField climbs from threshold+0.03 to threshold+0.15, so
                    // the cores of patches are deeper than their rims.
                    Color rustColor = Color.Lerp(rust, darkRust,
                        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold + 0.03f, threshold + 0.15f, rustField)));
                    color = Color.Lerp(color, rustColor, rustAmount);

                    // The stain is a faint band just below the rust threshold. Multiplying by (1 -
                    // rustAmount) removes it where rust already covers the paint, and the final
                    // blend is at most 0.35.
                    float stain = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - BubblesVolume, threshold - ScreamChance, rustField)) * (1f - rustAmount);
                    color = Color.Lerp(color, rust * 0.9f + faded * 0.1f, stain * 0.35f);
                    // Speckles above 0.83 are mapped onto 0 to 1 and scaled by 0.8. For example,
                    // speckle 0.915 gives (0.085 / 0.17) * 0.8 = 0.4 toward dark rust.
                    if (speckle > 0.83f)
                        color = Color.Lerp(color, darkRust, (speckle - 0.83f) / 0.17f * 0.8f);

                    // Every pixel's alpha is forced to 1, whatever the lerps between colours
                    // produced.
                    color.a = 1f;
                    pixels[y * size + x] = color;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>
        /// Sums four octaves, doubling the cells and halving the weight each time; for example, 4
        /// cells become 4, 8, 16 and 32. Dividing by the weight total of 0.9375 keeps the result
        /// within TileNoise's 0 to 1 range. Because every octave uses whole cells, the sum still
        /// tiles on the unit square.
        /// </summary>
        private static float Fbm(float u, float v, int cells, int seed)
        {
            float sum = 0f;
            float amplitude = 0.5f;
            float total = 0f;
            for (int octave = 0; octave < 4; octave++)
            {
                // Each octave's seed is offset by 17, so the octaves do not repeat one pattern at
                // different scales.
                sum += TileNoise(u, v, cells << octave, seed + octave * 17) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
            }
            return sum / total;
        }

        /// <summary>
        /// Value noise on a cells-by-cells lattice: the four corner values around (u, v) are
        /// hashed, then blended with a smoothstep curve. cells must not be zero, since Corner takes
        /// the modulo by it.
        /// </summary>
        private static float TileNoise(float u, float v, int cells, int seed)
        {
            float Corner(int x, int y)
            {
                // C#'s % keeps the sign, so adding cells and taking % again wraps negatives. For
                // example, with x = -1 and cells = 4: -1 % 4 = -1, plus 4 is 3, and 3 % 4 = 3.
                // Corner(cells) maps to 0 the same way, which makes the edges match.
                x = (x % cells + cells) % cells;
                y = (y % cells + cells) % cells;
                // The multiplications overflow and wrap when unchecked. Masking to 16 bits and
                // dividing by 65535 gives a value from 0 to 1.
                int hash = x * 374761393 + y * 668265263 + seed * int.MaxValue;
                hash = (hash ^ (int)((uint)hash >> 13)) * 1274126177;
                return ((hash ^ (int)((uint)hash >> 16)) & 0xFFFF) / 65535f;
            }

            float fx = u * cells;
            float fy = v * cells;
            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            // The weight 3t² - 2t³ has zero slope at 0 and 1, so the noise shows no creases at
            // lattice lines.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            float bottom = Mathf.Lerp(Corner(x0, y0), Corner(x0 + 1, y0), tx);
            float top = Mathf.Lerp(Corner(x0, y0 + 1), Corner(x0 + 1, y0 + 1), tx);
            return Mathf.Lerp(bottom, top, ty);
        }

        /// <summary>
        /// The stool, radio and chair are all placed relative to this x position.
        /// </summary>
        private static float OppositeWallX => 2.5f;

        private void BuildFurniture(GameObject room, int cell, int layer)
        {
            // Materials are ensured first because the radio and cushion blocks read radioCase,
            // radioGrille, cushion, cushionButton and cushionPiping.
            EnsureFurnitureMaterials();
            BuildStoolAndRadio(room, cell, layer);
            BuildChair(room, cell, layer);
        }

        private void EnsureFurnitureMaterials()
        {
            // Returns early only when all five materials exist; otherwise all five are recreated,
            // including any that were already set. The shader is taken from the fabric material,
            // so fabric must already be set.
            if (radioCase != null && radioGrille != null && cushion != null
                && cushionButton != null && cushionPiping != null)
                return;

            Shader shader = fabric.shader;
            cushion = NewMaterial(shader, "BagRoomCushion", null, new Color(0.5f, 0.15f, BubblesVolume), LabelHalfHeight);
            cushionButton = NewMaterial(shader, "BagRoomCushionButton", null, new Color(0.3f, 0.08f, 0.06f), FloodDepth);
            cushionPiping = NewMaterial(shader, "BagRoomCushionPiping", null, new Color(SmallChairWidth, BubblesVolume, 0.1f), 0.06f);
            radioCase = NewMaterial(shader, "BagRoomRadioCase", null, new Color(RadioVolume, DroneVolume, BubblesVolume), 0.35f);
            radioGrille = NewMaterial(shader, "BagRoomRadioGrille", null, new Color(BubblesVolume, 0.11f, 0.1f), 0.15f);
        }

        private void BuildStoolAndRadio(GameObject room, int cell, int layer)
        {
            // The stool and radio share x = 2.2. The radio's height of 0.6 equals the seat value
            // passed to BuildStool, and its -90 yaw turns it on the stool.
            GameObject stool = Group(room, "Stool", new Vector3(OppositeWallX - 0.3f, 0f, 0f), 0f, layer);
            BuildStool(stool, 0.6f, new Vector2(0.36f, 0.36f), layer);

            GameObject radio = Group(room, "Radio", new Vector3(OppositeWallX - 0.3f, 0.6f, 0f), -90f, layer);
            GameObject radioBody = Block(radio, "Case", new Vector3(0f, 0.1f, 0f), new Vector3(0.34f, FloodDepth, 0.13f), radioCase, layer, true);
            // Only the case gets a collider, and it is stored per cell alongside the audio source
            // below.
            radioColliders[cell] = radioBody.GetComponent<Collider>();
            Block(radio, "Grille", new Vector3(-0.06f, 0.1f, 0.067999996f), new Vector3(0.17f, 0.14f, ScreamChance), radioGrille, layer, false);
            // Five bars start at 0.05 and are spaced FridgeWall apart up the grille.
            for (int i = 0; i < 5; i++)
                Block(radio, "GrilleBar", new Vector3(-0.06f, 0.05f + i * FridgeWall, 0.074f), new Vector3(DroneVolume, PipingRadius, 0.004f), metal, layer, false);
            Block(radio, "Dial", new Vector3(0.1f, 0.13f, 0.070999995f), new Vector3(CushionThick, LabelHalfHeight, RugThick), metal, layer, false);
            foreach (float knobX in new[] { PoolsLoopVolume, 0.13f })
                Block(radio, "Knob", new Vector3(knobX, 0.06f, 0.074999996f), new Vector3(0.03f, 0.03f, 0.02f), radioGrille, layer, false);
            Block(radio, "HandleLeft", new Vector3(-0.12f, 0.23f, 0f), new Vector3(0.02f, 0.06f, 0.02f), metal, layer, false);
            Block(radio, "HandleRight", new Vector3(BubblesVolume, 0.23f, 0f), new Vector3(0.02f, 0.06f, 0.02f), metal, layer, false);
            Block(radio, "HandleTop", new Vector3(0f, 0.26f, 0f), new Vector3(0.26f, 0.02f, FridgeWall), metal, layer, false);
            Block(radio, "Antenna", new Vector3(0.15f, 0.37f, -0.03f), new Vector3(0.008f, 0.36f, 0.008f), metal, layer, false)
                .transform.localRotation = Quaternion.Euler(0f, 0f, -18f);

            // The speaker sits at the grille's x and y. Its source loops, is fully 3D, fades
            // linearly out to 9 metres and has no doppler shift. It is not set to play on awake,
            // and no clip is given here.
            var speaker = new GameObject("Speaker") { layer = layer };
            speaker.transform.SetParent(radio.transform, false);
            speaker.transform.localPosition = new Vector3(-0.06f, 0.1f, ButtonPull);
            var source = speaker.AddComponent<AudioSource>();
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = StrandedAfter;
            source.maxDistance = 9f;
            source.dopplerLevel = 0f;
            source.volume = RadioVolume;
            // Without a mixer group, the source plays through Unity's default output.
            if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
            radios[cell] = source;
        }

        /// <summary>
        /// The legs are inset by LabelHalfHeight from the seat edges and rise from the floor to
        /// seat - LabelHalfHeight. The side rungs sit at 0.33 of the seat height and the front and
        /// back rungs at 0.4, so crossing rungs don't meet; for seat 0.6 that is 0.198 and 0.24.
        /// Only the seat has a collider.
        /// </summary>
        private void BuildStool(GameObject parent, float seat, Vector2 top, int layer)
        {
            Block(parent, "Seat", new Vector3(0f, seat - 0.02f, 0f), new Vector3(top.x, LabelHalfHeight, top.y), wood, layer, true);
            float legX = top.x / 2f - LabelHalfHeight;
            float legZ = top.y / 2f - LabelHalfHeight;
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Block(parent, "Leg", new Vector3(sx * legX, (seat - LabelHalfHeight) / 2f, sz * legZ),
                        new Vector3(LabelHalfHeight, seat - LabelHalfHeight, LabelHalfHeight), wood, layer, false);

            float lowRung = seat * 0.33f;
            float highRung = seat * 0.4f;
            foreach (float side in new[] { -1f, 1f })
            {
                Block(parent, "Rung", new Vector3(side * legX, lowRung, 0f), new Vector3(FridgeWall, FridgeWall, legZ * 2f), wood, layer, false);
                Block(parent, "Rung", new Vector3(0f, highRung, side * legZ), new Vector3(legX * 2f, FridgeWall, FridgeWall), wood, layer, false);
            }
        }

        private void BuildChair(GameObject room, int cell, int layer)
        {
            // The chair stands at (1.75, 0, 1.7), turned -135 degrees. Its seat spans z from
            // -0.335 to 0.33, which gives a depth of 0.665 centred at -0.0025.
            GameObject chair = Group(room, "Chair", new Vector3(OppositeWallX - 0.75f, 0f, 1.7f), -135f, layer);
            float halfWidth = 0.565f;
            float frontZ = 0.29500002f;
            float seatBack = -0.335f;
            float seatFront = 0.33f;

            foreach (float side in new[] { -1f, 1f })
            {
                Block(chair, "BackPost", new Vector3(side * halfWidth, 0.725f, ChairBackZ), new Vector3(PoolsLoopVolume, ChairBackTop, PoolsLoopVolume), wood, layer, false);
                Block(chair, "FrontPost", new Vector3(side * halfWidth, 0.57000005f, frontZ), new Vector3(PoolsLoopVolume, 1.1400001f, PoolsLoopVolume), wood, layer, false);
            }

            float seatWidth = halfWidth * 2f;
            float seatDepth = seatFront - seatBack;
            float seatZ = (seatFront + seatBack) / 2f;
            float seatHeight = 0.58500004f;
            GameObject seat = Block(chair, "Seat", new Vector3(0f, seatHeight - LabelHalfHeight, seatZ), new Vector3(seatWidth, 0.08f, seatDepth), wood, layer, true);

            // The cushion is inset from the posts by SeamGap on each side and starts at z -0.26,
            // so it clears the back posts.
            float cushionWidth = (halfWidth - SeamGap) * 2f - ScreamChance;
            float cushionBack = -0.26000002f;
            float cushionFront = seatFront + ScreamChance;
            float cushionDepth = cushionFront - cushionBack;
            float cushionZ = (cushionFront + cushionBack) / 2f;
            // The cushion's bottom sits at seatHeight, on top of the 0.08-thick seat board centred
            // LabelHalfHeight below.
            GameObject seatCushion = Cushion(chair, new Vector3(0f, seatHeight, cushionZ), cushionWidth, cushionDepth, CushionThick, 0.05f, cushion, layer);

            // The side stretchers run between the front and back posts, so their length is frontZ
            // - ChairBackZ.
            foreach (float side in new[] { -1f, 1f })
                Block(chair, "Stretcher", new Vector3(side * halfWidth, 0.18f, seatZ), new Vector3(SeamGap, SeamGap, frontZ - ChairBackZ), wood, layer, false);
            Block(chair, "Stretcher", new Vector3(0f, 0.24f, seatZ), new Vector3(seatWidth, SeamGap, SeamGap), wood, layer, false);

            GameObject backRest = Block(chair, "BackRest", new Vector3(0f, SwitchHeight, ChairBackZ), new Vector3(seatWidth, 0.3f, LabelHalfHeight), wood, layer, true);
            Block(chair, "BackRail", new Vector3(0f, 0.925f, ChairBackZ), new Vector3(seatWidth, 0.06f, SeamGap), wood, layer, false);

            var armRests = new List<GameObject>();
            float armBack = seatBack;
            // The arm rests run from the back of the seat to LabelHalfHeight past its front, at a
            // height of 1.17.
            float armFront = seatFront + LabelHalfHeight;
            foreach (float side in new[] { -1f, 1f })
                armRests.Add(Block(chair, "ArmRest", new Vector3(side * halfWidth, 1.1700001f, (armBack + armFront) / 2f),
                    new Vector3(0.13f, 0.06f, armFront - armBack), wood, layer, true));

            // These are the five parts built with colliders, including the cushion, which has its
            // own box collider, in a fixed order: seat, cushion, back rest, left arm, right arm.
            RegisterChair(cell, chair, new[] { seat, seatCushion, backRest, armRests[0], armRests[1] });
            // The tape is placed just outside the chair's width, at halfWidth + SeamGap.
            BuildChairTape(chair, cell, halfWidth + SeamGap, layer);
        }

        /// <summary>
        /// Builds a 37-by-37 grid of top vertices, four bulging side strips and a flat underside,
        /// then adds a box collider, piping along the top edge and button spheres. The returned
        /// object's origin is at the bottom centre, placed at bottom.
        /// </summary>
        private GameObject Cushion(GameObject parent, Vector3 bottom, float width, float depth, float thickness, float puff, Material mat, int layer)
        {
            const int segments = 36;
            const int row = segments + 1;

            // Rise is 1 at t = 0.5 and 0 at both ends, and the fourth power keeps it nearly flat
            // over the middle. For example, t = 0.25 gives 1 - 0.5⁴ = 0.9375.
            float Rise(float t) => 1f - Mathf.Pow(Mathf.Abs(2f * t - 1f), 4f);

            // edge is the height along the border. The centre rises by puff to reach thickness,
            // less any dimple.
            float edge = thickness - puff;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();

            // Button positions are fractions of width and depth. Each button adds a Gaussian bump
            // whose divisor 0.004225 equals 0.065², and the sum is capped at 1.2 so overlapping
            // buttons never sink deeper than 1.2 × ButtonDimple.
            float Dimples(float x, float z)
            {
                float sum = 0f;
                foreach (Vector2 button in CushionButtons)
                {
                    float dx = x - (button.x - 0.5f) * width;
                    float dz = z - (button.y - 0.5f) * depth;
                    sum += Mathf.Exp(-(dx * dx + dz * dz) / 0.004225f);
                }
                return Mathf.Min(sum, 1.2f) * ButtonDimple;
            }

            float Top(float u, float v)
            {
                float x = (u - 0.5f) * width;
                float z = (v - 0.5f) * depth;
                float rise = Rise(u) * Rise(v);
                return edge + (puff - Dimples(x, z)) * rise;
            }

            // For each of the 37 vertices on one border, adds a top, a half-height middle pushed
            // outward by up to 0.014, and a foot at y = 0. These are three fresh vertices per
            // step, so the index is i*3 + k, and the side gets its own normals, separate from the
            // top. The winding is chosen by comparing down × run with outward, so faces point
            // outward whichever way the border indices run.
            void Side(Func<int, int> topIndex, Vector3 outward)
            {
                int start = vertices.Count;
                for (int i = 0; i <= segments; i++)
                {
                    Vector3 top = vertices[topIndex(i)];
                    float bulge = 0.014f * Rise(i / (float)segments);
                    Vector3 middle = new Vector3(top.x, top.y * 0.5f, top.z) + outward * bulge;
                    Vector3 foot = new Vector3(top.x, 0f, top.z);
                    // On the left and right walls the texture runs along z, elsewhere along x.
                    // Dividing by 0.5 repeats the texture twice per unit.
                    float along = Mathf.Abs(outward.x) > 0.5f ? top.z : top.x;
                    vertices.Add(top);
                    vertices.Add(middle);
                    vertices.Add(foot);
                    uv.Add(new Vector2(along, top.y) / 0.5f);
                    uv.Add(new Vector2(along, top.y * 0.5f) / 0.5f);
                    uv.Add(new Vector2(along, 0f) / 0.5f);
                }

                for (int i = 0; i < segments; i++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        int a = start + i * 3 + k;
                        int b = a + 1;
                        int c = a + 3;
                        int d = c + 1;
                        Vector3 run = vertices[c] - vertices[a];
                        if (Vector3.Dot(Vector3.Cross(Vector3.down, run), outward) > 0f)
                            triangles.AddRange(new[] { a, b, c, b, d, c });
                        else
                            triangles.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
            }

            // The top grid must be added first, because Side reads it by index. It is stored
            // row-major, index zi*row + xi, with row 0 at the back edge (z = -depth/2).
            for (int zi = 0; zi <= segments; zi++)
            {
                for (int xi = 0; xi <= segments; xi++)
                {
                    float u = xi / (float)segments;
                    float v = zi / (float)segments;
                    var vertex = new Vector3((u - 0.5f) * width, Top(u, v), (v - 0.5f) * depth);
                    vertices.Add(vertex);
                    uv.Add(new Vector2(vertex.x, vertex.z) / 0.5f);
                }
            }

            for (int zi = 0; zi < segments; zi++)
            {
                for (int xi = 0; xi < segments; xi++)
                {
                    int a = zi * row + xi;
                    int b = a + 1;
                    int c = a + row;
                    int d = c + 1;
                    // Two triangles per grid cell, using the corners a and b on one row and c and
                    // d on the next.
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            }

            // The borders are walked as the back row k, the front row segments*row + k, the left
            // column k*row and the right column k*row + segments.
            Side(k => k, Vector3.back);
            Side(k => segments * row + k, Vector3.forward);
            Side(k => k * row, Vector3.left);
            Side(k => k * row + segments, Vector3.right);

            // Four corner vertices at y = 0 and two triangles close the underside.
            int baseIndex = vertices.Count;
            foreach (var (x, z) in new[] { (-0.5f, -0.5f), (0.5f, -0.5f), (-0.5f, 0.5f), (0.5f, 0.5f) })
            {
                vertices.Add(new Vector3(x * width, 0f, z * depth));
                uv.Add(new Vector2(x * width, z * depth) / 0.5f);
            }
            triangles.AddRange(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 1, baseIndex + 3, baseIndex + 2 });

            var mesh = new Mesh { name = "BagRoomCushion", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            // Normals are calculated after all the geometry is in place, and tangents come after
            // them because tangents need both normals and UVs.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var cushionObject = new GameObject("Cushion") { layer = layer };
            cushionObject.transform.SetParent(parent.transform, false);
            cushionObject.transform.localPosition = bottom;
            cushionObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            cushionObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // The box covers the full thickness and footprint, ignoring the puff, the dimples and
            // the side bulge.
            var box = cushionObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, thickness / 2f, 0f);
            box.size = new Vector3(width, thickness, depth);

            var pipingPath = new List<Vector3>();
            float halfWidth = width / 2f;
            float halfDepth = depth / 2f;
            var corners = new[]
            {
                new Vector3(-halfWidth, edge, -halfDepth), new Vector3(halfWidth, edge, -halfDepth),
                new Vector3(halfWidth, edge, halfDepth), new Vector3(-halfWidth, edge, halfDepth),
            };
            // Eight points per edge, starting from each corner at height edge, make 32 points
            // around the top border. Repeating the first two points closes the tube over its
            // starting corner.
            for (int c = 0; c < 4; c++)
                for (int step = 0; step < 8; step++)
                    pipingPath.Add(Vector3.Lerp(corners[c], corners[(c + 1) % 4], step / 8f));
            pipingPath.Add(pipingPath[0]);
            pipingPath.Add(pipingPath[1]);

            var piping = new GameObject("Piping") { layer = layer };
            piping.transform.SetParent(cushionObject.transform, false);
            piping.AddComponent<MeshFilter>().sharedMesh = Tube(pipingPath.ToArray(), PipingRadius, float.NegativeInfinity, null);
            // If a furniture material is missing, the piping and buttons fall back to the cushion
            // material.
            piping.AddComponent<MeshRenderer>().sharedMaterial = cushionPiping ?? mat;

            foreach (Vector2 button in CushionButtons)
            {
                // Each button sits 0.002 above the dimpled surface at its own position, so it
                // rests in its hollow.
                var at = new Vector3((button.x - 0.5f) * width, Top(button.x, button.y) + 0.002f, (button.y - 0.5f) * depth);
                Round(cushionObject, "Button", at, new Vector3(0.03f, RugThick, 0.03f), PrimitiveType.Sphere, cushionButton ?? mat, layer);
            }

            return cushionObject;
        }

        /// <summary>
        /// Makes an empty parent with only a position and a yaw. SetParent with false keeps these
        /// as local values under the room.
        /// </summary>
        private static GameObject Group(GameObject room, string name, Vector3 localPos, float yaw, int layer)
        {
            var group = new GameObject(name) { layer = layer };
            group.transform.SetParent(room.transform, false);
            group.transform.localPosition = localPos;
            group.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return group;
        }

        private IEnumerator LoadMusic()
        {
            // If the directory can't be found, the empty-string fallback makes the paths below
            // relative.
            string folder = Path.GetDirectoryName(typeof(PocketDimension).Assembly.Location) ?? "";
            for (int i = 0; i < Stations.Length; i++)
            {
                string path = Path.Combine(folder, Stations[i].Item1);
                // A missing file only logs a warning, and that station's slot in stationClips is
                // left as it was.
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning(Stations[i].Item1 + " wasn't found next to the mod (" + path + "); that radio station will be silent.");
                    continue;
                }

                // The file path is turned into a URI for the request and loaded as MPEG.
                // compressed = true keeps the clip compressed in memory, and the using block
                // disposes the request even on continue.
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
                {
                    if (request.downloadHandler is DownloadHandlerAudioClip handler)
                        handler.compressed = true;
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogWarning("Couldn't load " + Stations[i].Item1 + ": " + request.error);
                        continue;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    // Each station's clip is named from the second item of its tuple; the first
                    // item is the file name.
                    clip.name = Stations[i].Item2;
                    stationClips[i] = clip;
                }
            }

            // Each effect is loaded through LoadEffect, which assigns its clip through the setter
            // lambda passed to it.
            yield return LoadEffect(folder, DrinkFile, clip => drinkClip = clip);
            yield return LoadEffect(folder, CanOpenFile, clip => canOpenClip = clip);
            yield return LoadEffect(folder, CanDropFile, clip => canDropClip = clip);
            yield return LoadEffect(folder, ScreamFile, clip => screamClip = clip);
            yield return LoadEffect(folder, MonsterStepFile, clip => monsterStepClip = clip);
            yield return LoadEffect(folder, MonsterRunFile, clip => monsterRunClip = clip);
            yield return LoadEffect(folder, MonsterScreamFile, clip => monsterScreamClip = clip);
            yield return LoadEffect(folder, GoreFile, clip => goreClip = clip);
            yield return LoadEffect(folder, FabricDoorFile, clip => fabricDoorClip = clip);
            yield return LoadEffect(folder, StreamFile, clip => streamClip = clip);
            yield return LoadEffect(folder, SplashFile, clip => splashFileClip = clip);
            yield return LoadEffect(folder, BubblesFile, clip => bubblesClip = clip);
            yield return LoadEffect(folder, SteppingFile, clip => steppingClip = clip);
            yield return LoadEffect(folder, SlidingFile, clip => slidingClip = clip);
            yield return LoadEffect(folder, ClockTickFile, clip => clockTickClip = clip);
            yield return LoadEffect(folder, BirdsFile, clip => birdsClip = clip);
            yield return LoadEffect(folder, DemonFile, clip => demonClip = clip);
            yield return LoadEffect(folder, BreathingFile, clip => breathingClip = clip);
            yield return LoadEffect(folder, RippingFile, clip => rippingClip = clip);
            yield return LoadEffect(folder, DoorCreakFile, clip => doorCreakClip = clip);

            for (int i = 0; i < 5; i++)
            {
                // kind is copied inside the loop so each lambda captures its own index rather than
                // the shared loop variable. TapeFiles and tapeClips need at least five entries,
                // and null file entries are skipped.
                int kind = i;
                string tapeFile = TapeFiles[kind];
                if (tapeFile != null)
                    yield return LoadEffect(folder, tapeFile, clip => tapeClips[kind] = clip);
            }
        }
    }
}
