/*
 * Builds and animates the charging corner of each pocket room: cables from a battery bank along
 * the walls and ceiling, a copy of the game's flashlight model lying on the floor with a cord to a
 * port, the bank and clock materials, a wall clock, and cobwebs in a secret space. Cable and
 * BuildChargingFlashlight both feed point lists to Tube, which smooths them and sweeps an
 * eight-sided ring along the result. Materials are made lazily and kept in shared fields; the
 * cords read chargeCord, so EnsureBankMaterials has to run before them to give the cords a
 * material. Each frame, UpdateBatteryBanks and UpdateClocks touch only the cells in the occupied
 * set they are given.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Object = UnityEngine.Object;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension: MonoBehaviour
{
    /// <summary>
    /// Lays three cables as tube meshes in room space: two start at the bank's back face and climb
    /// the corner near x 2.4 toward the ceiling, and one leaves the bank's side, runs along the
    /// floor beside the x wall and rises to the height 0.67 near the opposite wall.
    /// </summary>
    private void BuildBankCables(GameObject room, Transform bank, float seat, float w, float h, float d, int layer)
    {
        float r = WallCableRadius;
        // Takes a point in the bank's local space and returns it in the room's space, so
        // bank-relative offsets and fixed room coordinates can be mixed in one track.
        Vector3 Bank(float x, float y, float z) => room.transform.InverseTransformPoint(bank.TransformPoint(new(x, y, z)));
        // Cable centre height just under the ceiling at x: one radius plus a 2 mm gap, so the
        // tube's top clears a sloped ceiling.
        float CeilingY(float x) => CeilingAt(x) - r - 0.002f;
        // loom is a z just inside the wall at -2.5, and loom2 an x just inside the wall at +2.5,
        // each one radius plus 2 mm in.
        float loom = -2.5f + r + 0.002f, loom2 = 2.5f - r - 0.002f;

        Cable(room, layer,
            Bank(-0.08f, seat + h * 0.75f, -d / 2f - SeamWidth), Bank(-0.08f, seat + h * 0.75f, -d / 2f - 0.06f),
            new(2.27f, seat + h * 0.78f, loom + 0.03f),
            new(2.36f, seat + h + 0.04f, loom),
            new(2.4f, seat + h + PocketDroneVolume, loom),
            new(2.4f, (seat + 3.4499998f) / 2f, loom),
            new(2.4f, 3.33f, loom),
            new(2.4f, 3.44f, -2.47f));

        // The second cable climbs 0.03 beside the first one's column at x 2.4 before turning onto
        // the ceiling.
        const float attachX = 2.43f;
        List<Vector3> points =
        [
            Bank(-0.02f, seat + h * 0.75f, -d / 2f - SeamWidth), Bank(-0.02f, seat + h * 0.75f, -d / 2f - 0.06f),
            new(2.3f, seat + h * 0.78f, loom + 0.03f),
            new(2.39f, seat + h + 0.04f, loom),
            new(attachX, seat + h + PocketDroneVolume, loom),
            new(attachX, (seat + 3.4499998f) / 2f, loom),
            new(attachX, CeilingY(attachX) - 0.12f, loom),
        ];
        // from and to are x–z positions: to lies 0.04 from the origin in the direction of from.
        // With loom near -2.49, from is (2.43, -2.49) and to is roughly (0.028, -0.029).
        Vector2 from = new(attachX, loom), to = Vector2.zero + (from - Vector2.zero).normalized * 0.04f;
        // Fifteen samples, i from 0 to 14, each set at the ceiling height for its own x, so the
        // run follows the ceiling's slope toward the centre.
        for (int i = 0; i <= 14; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / 14f);
            points.Add(new(p.x, CeilingY(p.x), p.y));
        }
        Cable(room, layer, points.ToArray());

        // edge keeps the floor run's centre one radius plus 1 mm above y 0; far is the x of that
        // run, 0.06 further in than loom2.
        float nearEnd = OppositeWallX - 0.3f + ButtonPull, doorY = -0.09f, edge = r + 0.001f, far = loom2 - 0.06f;
        Cable(room, layer,
            Bank(w / 2f + FridgeWall, seat + h * 0.3f, 0.05f),
            Bank(w / 2f + 0.07f, seat + h * 0.25f, 0.05f), Bank(w / 2f + 0.1f, seat * 0.4f, TubSide), Bank(w / 2f + 0.12f, edge, 0.12f),
            new(far, edge, Bank(0f, 0f, 0.12f).z + 0.25f), new(far, edge, -0.9f), new(far, edge, doorY - 0.25f), new(far, edge + 0.02f, doorY - 0.04f),
            new(far, 0.2f, doorY), new(far, 0.45f, doorY), new(far, ChairSeatDepth, doorY), new(nearEnd + 0.05f, 0.67f, doorY), new(nearEnd + 0.002f, 0.67f, doorY)
        );
    }
    /// <summary>
    /// Creates one cable object under the room and gives it the shared cord material. keepIn clamps
    /// every smoothed point against the +x wall, the -z wall, the floor and the ceiling only, each
    /// with a margin of one radius plus 2 mm.
    /// </summary>
    private void Cable(GameObject room, int layer, params Vector3[] points)
    {
        GameObject cable = new("BankCable")
        {
            layer = layer
        };
        cable.transform.SetParent(room.transform, false);
        float edge = WallCableRadius + 0.002f;
        cable.AddComponent<MeshFilter>().sharedMesh =
            Tube(
                points,
                radius: WallCableRadius,
                keepIn: p =>
                {
                    float x = Mathf.Min(p.x, 2.5f - edge);

                    // The ceiling limit is read at the clamped x, so a point pushed off the +x
                    // wall is also checked against the ceiling at its new x.
                    return new(x, Mathf.Clamp(p.y, edge, CeilingAt(x) - edge), Mathf.Max(p.z, -2.5f + edge));
                }
            );
        cable.AddComponent<MeshRenderer>().sharedMaterial = chargeCord;
        NoShadow(cable);
    }
    /// <summary>
    /// Copies the visible meshes of a flashlight prefab into a new holder under root, with no
    /// scripts or colliders, turns it so the lens faces -x, sets it on the floor, and runs a cord
    /// from port to its far end. It returns without building anything when no prefab is found, and
    /// destroys the holder when no drawable part was copied.
    /// </summary>
    private void BuildChargingFlashlight(GameObject root, Vector3 port, float top, float front, int layer)
    {
        GameObject prefab = FindProFlashlight();
        if (prefab == null)
        {
            return;
        }
        FlashlightItem flashlight = prefab.GetComponent<FlashlightItem>();
        GameObject holder = new("Flashlight")
        {
            layer = layer
        };
        holder.transform.SetParent(root.transform, false);
        // Pieces are placed by their matrices relative to the prefab root, so the holder carries
        // the prefab's own scale to keep the copy at the prefab's size.
        holder.transform.localScale = prefab.transform.localScale;
        Matrix4x4 prefabToHolder = prefab.transform.worldToLocalMatrix;
        List<MeshFilter> parts = [];
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Skips disabled renderers and any renderer with an inactive object between it and the
            // prefab root, so only what the prefab actually shows is copied.
            if (!renderer.enabled || !ActiveInPrefab(renderer.transform, prefab.transform))
            {
                continue;
            }
            MeshFilter source = renderer.GetComponent<MeshFilter>();
            if (source == null || source.sharedMesh == null)
            {
                continue;
            }
            // The renderer's transform expressed in prefab-root space, split below into position,
            // rotation and lossy scale for the piece.
            Matrix4x4 local = prefabToHolder * renderer.transform.localToWorldMatrix;
            GameObject piece = new(renderer.name)
            {
                layer = layer
            };
            piece.transform.SetParent(holder.transform, false);
            piece.transform.localPosition = local.GetColumn(3);
            piece.transform.localRotation = local.rotation;
            piece.transform.localScale = local.lossyScale;
            MeshFilter filter = piece.AddComponent<MeshFilter>();
            filter.sharedMesh = source.sharedMesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            parts.Add(filter);
        }
        if (parts.Count == 0)
        {
            Object.Destroy(holder);
            return;
        }
        // The tip of the lens, found from the model's bulb or light.
        Transform bulb = flashlight.flashlightBulb != null ? flashlight.flashlightBulb.transform : prefab.GetComponentInChildren<Light>(true)?.transform;
        // Lens point in holder space, or the holder origin when neither a bulb nor a Light exists.
        // Lens() converts it to root space on each call, since the holder moves after this.
        Vector3 lensLocal = bulb != null ? prefabToHolder.MultiplyPoint3x4(bulb.position) : Vector3.zero;
        Vector3 Lens() => root.transform.InverseTransformPoint(holder.transform.TransformPoint(lensLocal));
        Vector3 tilt = flashlight.itemProperties != null ? flashlight.itemProperties.restingRotation : Vector3.zero;
        // The item's resting rotation supplies the x and z tilt it lies with; yaw is set below.
        holder.transform.localRotation = Quaternion.Euler(tilt.x, 0f, tilt.z);

        // The flashlight is turned around the vertical axis so the lens points along -x, and then set flat on the
        // floor with its end against the given x and its middle lined up with the front.
        Bounds lay = BoundsIn(root.transform, parts);
        Vector3 toCentre = Lens() - lay.center;
        toCentre.y = 0f;
        if (bulb != null && toCentre.sqrMagnitude > 1e-6f)
        {
            // Atan2(x, z) is the yaw of the centre-to-lens direction measured from +z. Turning by
            // -90 - aim leaves it at -90, which is -x: a lens along +z, with aim 0, is turned by
            // -90 to face -x.
            float aim = Mathf.Atan2(toCentre.x, toCentre.z) * Mathf.Rad2Deg;
            holder.transform.localRotation = Quaternion.Euler(0f, -90f - aim, 0f) * holder.transform.localRotation;
            lay = BoundsIn(root.transform, parts);
        }
        float graze = -0.43f;
        float floorFront = front - TubSide;
        // The shift is added to the current position because the bounds were measured after
        // rotating about the holder's origin. It brings max x, the end away from the lens, to
        // -0.43, min y to the floor and the centre z to front - TubSide.
        holder.transform.localPosition += new Vector3(graze - lay.max.x, -lay.min.y, floorFront - lay.center.z);
        lay = BoundsIn(root.transform, parts);

        // The cord runs from the port along the floor to the far end of the flashlight, away from the lens.
        Vector3 inward = lay.center - Lens();
        inward.y = 0f;
        inward = inward.sqrMagnitude > 1e-6f ? inward.normalized : Vector3.back;
        float far = 0f;
        // far becomes the largest distance any box corner reaches along inward, which is how far
        // the back end lies from the centre.
        foreach (Vector3 corner in Corners(root.transform, parts))
        {
            far = Mathf.Max(far, Vector3.Dot(corner - lay.center, inward));
        }
        Vector3 end = lay.center + inward * (far - SeamWidth);   // pulled back in from the end
        float port2Floor = 0.008f, port2Front = front + 0.12f;
        Vector3 clear = end + inward * 0.07f;
        // The cord drops from the port to floor height in front, sweeps across to beside the
        // flashlight's back, then climbs to end's height.
        Vector3[] track =
        [
            port,
            port + new Vector3(0f, -0.008f, 0.045f),
            new(port.x - ScreamChance, port.y * 0.45f, front + 0.095f),
            new(port.x - 0.04f, port2Floor, port2Front),
            new(Mathf.Lerp(port.x - 0.04f, clear.x, 0.5f), port2Floor, port2Front + ScreamChance),
            new(clear.x + 0.03f, port2Floor, Mathf.Lerp(port2Front, end.z, 0.45f)),
            new(clear.x, Mathf.Max(port2Floor, end.y * 0.6f), end.z),
            end
        ];
        GameObject cord = new("Cord")
        {
            layer = layer
        };
        cord.transform.SetParent(root.transform, false);
        // A floor of 0 raises any smoothed point lower than CordRadius, so the cord rests on y 0
        // instead of sinking below it.
        cord.AddComponent<MeshFilter>().sharedMesh = Tube(track, CordRadius, 0f);
        cord.AddComponent<MeshRenderer>().sharedMaterial = chargeCord;
    }
    /// <summary>
    /// Looks through the round's item list for a flashlight prefab: an exact name match wins at
    /// once, otherwise the first flashlight with type id 0 is returned, and null when there is none
    /// or the list isn't available yet.
    /// </summary>
    private static GameObject FindProFlashlight()
    {
        List<Item>? items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList
            : null;
        if (items == null)
        {
            return null;
        }
        GameObject fallback = null;
        foreach (Item item in items)
        {
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }
            FlashlightItem light = item.spawnPrefab.GetComponent<FlashlightItem>();
            if (light == null)
            {
                continue;
            }
            if (item.itemName == "Pro-flashlight")
            {
                return item.spawnPrefab;
            }
            if (light.flashlightTypeID == 0 && fallback is null)   // in case a mod has given it another name
            {
                fallback = item.spawnPrefab;
            }
        }
        return fallback;
    }
    /// <summary>
    /// Walks from t up through its parents to root inclusive and returns false at the first object
    /// whose own active flag is off. If root is never met, the walk carries on to the top of the
    /// hierarchy.
    /// </summary>
    private static bool ActiveInPrefab(Transform t, Transform root)
    {
        while (t != null)
        {
            if (!t.gameObject.activeSelf)
            {
                return false;
            }
            if (t == root)
            {
                break;
            }
            t = t.parent;
        }
        return true;
    }
    // Each of the eight corners of a part's bounding box, moved by the part's own transform.
    private static IEnumerable<Vector3> Corners(Transform space, List<MeshFilter> parts)
    {
        // A lazy iterator, so each enumeration reads the parts' current transforms; for a rotated
        // part it gives a transformed box, whose enclosing bounds can be looser than the mesh.
        foreach (MeshFilter part in parts)
        {
            Bounds b = part.sharedMesh.bounds;
            Matrix4x4 to = space.worldToLocalMatrix * part.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign on each axis: i 5, binary 101, gives the
                // corner at +x, -y, +z of the mesh bounds.
                yield return to.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            }
        }
    }
    // The bounds of all the parts, measured in the given space's own coordinates.
    private static Bounds BoundsIn(Transform space, List<MeshFilter> parts)
    {
        // Starting from a zero-size box at the first corner keeps the space's origin out of the
        // result; with no parts the default, zero-sized bounds are returned.
        bool first = true;
        Bounds b = default;
        foreach (Vector3 p in Corners(space, parts))
        {
            if (first)
            {
                b = new(p, Vector3.zero);
            }
            else
            {
                b.Encapsulate(p);
            }

            first = false;
        }
        return b;
    }
    // A tube along a smoothed track through the points. `keepIn`, when given, moves each track point back inside
    // the room.
    private static Mesh Tube(Vector3[] points, float radius, float floor = float.NegativeInfinity, Func<Vector3, Vector3>? keepIn = null)
    {
        // Smoothed between the points, which leaves the track passing through every one of them exactly.
        List<Vector3> smooth = [];
        // Catmull-Rom spans, with the end points repeated as their own neighbours. Each span gives
        // 10 samples for t 0 to 0.9, and the last point is appended after the loop, so 8 points
        // give 71 samples. The method needs at least one point; a single point gives one ring and
        // no triangles.
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector3 p0 = points[Mathf.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1], p3 = points[Mathf.Min(i + 2, points.Length - 1)];
            const int SEGMENTS = 10;
            for (int j = 0; j < SEGMENTS; j++)
            {
                float t = j / (float)SEGMENTS, t2 = t * t, t3 = t2 * t;
                smooth.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
            }
        }

        smooth.Add(points[points.Length - 1]);
        for (int i = 0; i < smooth.Count; i++)
        {
            if (smooth[i].y < floor + radius)   // kept above the given floor, so the tube lies on it
            {
                smooth[i] = new(smooth[i].x, floor + radius, smooth[i].z);
            }
        }

        // keepIn runs after the floor clamp, so where the two disagree the room limits win.
        if (keepIn != null)
        {
            for (int i = 0; i < smooth.Count; i++)
            {
                smooth[i] = keepIn(smooth[i]);
            }
        }
        List<Vector3> verts = [];
        List<int> tris = [];
        Vector3 frame = Vector3.up;
        const int RING = 8;
        for (int i = 0; i < smooth.Count; i++)
        {
            // Tangent from the neighbouring samples, one-sided at both ends.
            Vector3 along = (smooth[Mathf.Min(i + 1, smooth.Count - 1)] - smooth[Mathf.Max(i - 1, 0)]).normalized;
            // Parallel transport, instead of re-deriving the side axis from a fixed "up" at every point. A fixed vertical
            // reference would turn the whole ring through 180 degrees wherever the tangent passes through the vertical.
            frame = Vector3.ProjectOnPlane(frame, along);
            // When the carried frame lies along the tangent, as with the initial up frame on a
            // vertical start, right is projected instead.
            if (frame.sqrMagnitude < 1e-6f)
            {
                frame = Vector3.ProjectOnPlane(Vector3.right, along);
            }

            frame.Normalize();
            Vector3 across = Vector3.Cross(along, frame);
            for (int j = 0; j < RING; j++)
            {
                float a = j * Mathf.PI * 2f / RING;
                verts.Add(smooth[i] + (frame * Mathf.Cos(a) + across * Mathf.Sin(a)) * radius);
            }
        }
        // Each pair of neighbouring rings is joined by eight quads of two triangles; the modulo
        // wraps ring vertex 7 back to 0. The tube has no end caps.
        for (int i = 0; i < smooth.Count - 1; i++)
        {
            for (int j = 0; j < RING; j++)
            {
                int a = i * RING + j, b = i * RING + (j + 1) % RING, c = a + RING, d = b + RING;
                tris.AddRange(new[] { a, b, c, b, d, c });
            }
        }
        // HideAndDontSave keeps the mesh out of scene saving and asset unloading.
        Mesh m = new()
        {
            name = "BagRoomCord",
            hideFlags = HideFlags.HideAndDontSave
        };
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
    /// <summary>
    /// Returns early only when all nine checked materials exist; otherwise every material here is
    /// made again, including the three that aren't checked. All of them use fabric's shader, so
    /// fabric must be set first.
    /// </summary>
    private void EnsureBankMaterials()
    {
        if (bankBody != null && bankTrim != null && bankPanel != null && bankSticker != null && ledOn != null && ledOff != null
            && chargeCord != null && apparatusGlow != null && powerRed != null)
        {
            return;
        }
        Shader fabricShader = fabric.shader;
        chargeCord = NewMaterial(fabricShader, "BagRoomCord", null, new(0.04f, 0.04f, 0.045f), smoothness: 0.3f);
        bankBody = NewMaterial(fabricShader, "BagRoomBankBody", null, new(0.2f, 0.21f, 0.19f), smoothness: 0.35f);
        if (bankBody.HasProperty("_Metallic"))
        {
            bankBody.SetFloat("_Metallic", 0.45f);
        }
        apparatusMetal = NewMaterial(fabricShader, "BagRoomApparatusMetal", null, new(0.12f, 0.12f, 0.13f), smoothness: 0.45f);
        if (apparatusMetal.HasProperty("_Metallic"))
        {
            apparatusMetal.SetFloat("_Metallic", 0.7f);
        }
        gaugeFace = NewMaterial(fabricShader, "BagRoomGauge", null, new(0.85f, 0.83f, 0.75f), smoothness: 0.4f);
        apparatusDim = NewMaterial(fabricShader, "BagRoomApparatusCoreDim", null, new(SmallChairWidth, 0.26f, 0.1f), smoothness: 0.85f);
        powerRed = NewMaterial(fabricShader, "BagRoomPowerLampOff", null, new(0.25f, 0.05f, 0.04f), smoothness: 0.7f);
        apparatusGlow = NewMaterial(fabricShader, "BagRoomApparatusCore", null, new(1f, 0.6f, 0.18f), smoothness: 0.85f);
        // Each emission route is applied only when the shader has that property; a failed
        // validation is logged at debug level and the colour set before it stays.
        if (apparatusGlow.HasProperty("_EmissiveColor"))
        {
            apparatusGlow.SetColor("_EmissiveColor", new Color(1f, 0.55f, 0.15f) * 60f);
            try
            {
                HDMaterial.ValidateMaterial(apparatusGlow);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Couldn't validate the apparatus material: {e.Message}");
            }
        }
        if (apparatusGlow.HasProperty("_EmissionColor"))
        {
            apparatusGlow.EnableKeyword("_EMISSION");
            apparatusGlow.SetColor("_EmissionColor", new Color(1f, 0.55f, 0.15f) * 2f);
        }
        bankTrim = NewMaterial(fabricShader, "BagRoomBankTrim", null, new(0.3f, 0.31f, 0.33f), smoothness: 0.2f);
        bankPanel = NewMaterial(fabricShader, "BagRoomBankPanel", null, new(0.15f, 0.15f, 0.165f), smoothness: 0.55f);
        bankSticker = NewMaterial(fabricShader, "BagRoomBankSticker", null, new(0.95f, 0.74f, 0.12f), smoothness: 0.3f);
        ledOff = NewMaterial(fabricShader, "BagRoomBankLedOff", null, new(0.05f, 0.12f, 0.06f), smoothness: 0.7f);
        ledOn = NewMaterial(fabricShader, "BagRoomBankLedOn", null, new(0.3f, 1f, 0.4f), smoothness: 0.7f);
        if (ledOn.HasProperty("_EmissiveColor"))
        {
            ledOn.SetColor("_EmissiveColor", new Color(0.3f, 1f, 0.4f) * 10f);
            try
            {
                HDMaterial.ValidateMaterial(ledOn);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Couldn't validate the LED material: {e.Message}");
            }
        }
        if (ledOn.HasProperty("_EmissionColor"))
        {
            ledOn.EnableKeyword("_EMISSION");
            ledOn.SetColor("_EmissionColor", new Color(0.3f, 1f, 0.4f) * 0.5f);
        }
    }
    /// <summary>
    /// For each bank in an occupied cell: the docked model follows the room's power, while the glow
    /// and power lamp change only when the live state flips. The hum plays once the room has been
    /// powered for longer than PowerSpinUp, and the core light and LED row are updated every call.
    /// </summary>
    private void UpdateBatteryBanks(HashSet<int> occupiedCells)
    {
        bool charging = ChargerOn;
        foreach (KeyValuePair<int, BatteryBank> entry in banks)
        {
            BatteryBank bank = entry.Value;
            if (bank.Root == null || !occupiedCells.Contains(entry.Key))
            {
                continue;
            }
            bool live = PowerLive(entry.Key);
            if (bank.Docked != null && bank.Docked.activeSelf != roomPowered)
            {
                bank.Docked.SetActive(roomPowered);
            }
            if (bank.Live != live)
            {
                bank.Live = live;
                if (bank.Glow != null)
                {
                    bank.Glow.enabled = live;
                }
                if (bank.PowerLamp != null)
                {
                    bank.PowerLamp.sharedMaterial = live ? ledOn : powerRed;
                }
            }
            // The room's own machine hum, while it's on the power.
            if (bank.Hum != null)
            {
                bool wanted = roomPowered && Time.time - powerOnAt > PowerSpinUp;
                if (wanted && !bank.Hum.isPlaying)
                {
                    bank.Hum.Play();
                }
                else if (!wanted && bank.Hum.isPlaying)
                {
                    bank.Hum.Stop();
                }
            }
            // The reactor breathes, and the flicker is fast enough that the eye reads it as the machine working rather
            // than as a plain pulse.
            if (roomPowered && bank.Core != null)
            {
                // The sine term gives 0.69 to 0.95 and the noise adds up to about 0.05, so the
                // light stays near 0.69 to 1.0 of CoreLumens; the cell key shifts each bank's
                // phase.
                bank.Core.intensity = CoreLumens * (0.82f + 0.13f * Mathf.Sin(Time.time * 1.6f + entry.Key)
                    + 0.05f * Mathf.PerlinNoise(Time.time * 7f, entry.Key));
            }
            // How many LEDs show on. Four while the power is live, and chasing up the row while the switch is on and
            // something plugged in still wants the power.
            int lit = live ? BankLeds : 0;
            if (live && charging && AnythingCharging(entry.Key))
            {
                // Step count modulo 5 lights 0 to 4 LEDs in turn; if LedStepSeconds were 0.25, at
                // 1.3 s floor(5.2) = 5 and 5 % 5 = 0, so the row would be dark for that step.
                lit = Mathf.FloorToInt(Time.time / LedStepSeconds) % 5;
            }
            for (int i = 0; i < bank.Leds.Length; i++)
            {
                Material mat = i < lit ? ledOn : ledOff;
                // Material is assigned only when it differs from the current one.
                if (bank.Leds[i] != null && bank.Leds[i].sharedMaterial != mat)
                {
                    bank.Leds[i].sharedMaterial = mat;
                }
            }
        }
    }
    /// <summary>
    /// True when any spawned bag whose slot is this cell holds a battery-powered item whose
    /// inserted battery charge is below 0.995.
    /// </summary>
    private bool AnythingCharging(int cell)
    {
        foreach (BeltBagItem? bag in allBags)
        {
            if (bag == null || bag.objectsInBag == null || bag.NetworkObject == null || !bag.NetworkObject.IsSpawned || SlotOf(bag) != cell)
            {
                continue;
            }
            foreach (GrabbableObject? item in bag.objectsInBag)
            {
                if (item != null && item.itemProperties != null && item.itemProperties.requiresBattery
                    && item.insertedBattery != null && item.insertedBattery.charge < 0.995f)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Builds a clock on the back wall at z -2.5 with rim, face, twelve markers, two hands and a
    /// cap, records it for the cell (replacing any earlier one) and sets the hands to the current
    /// time at once.
    /// </summary>
    private void BuildClock(GameObject room, int cell, int layer)
    {
        EnsureClockMaterials();
        GameObject clock = new("WallClock")
        {
            layer = layer
        };
        clock.transform.SetParent(room.transform, false);
        clock.transform.localPosition = new(ClockX, ClockHeight, -2.5f);
        Disc(clock, "Rim", RugThick, 0.285f, clockRim, layer);
        Disc(clock, "Face", 0.03f, ClockRadius, clockFace, layer);
        for (int i = 0; i < 12; i++)
        {
            bool hour = i % 3 == 0;
            float angle = i * 30f;
            float thick = hour ? 0.05f : 0.028f, rim = FridgeSignWidth - thick / 2f;
            // Markers go round from the top: i 3, at 90°, lands at (-rim, 0), and each is rotated
            // by its own angle about z so its long side points at the centre. Their outer ends sit
            // at FridgeSignWidth.
            Vector3 at = new(-Mathf.Sin(angle * Mathf.Deg2Rad) * rim, Mathf.Cos(angle * Mathf.Deg2Rad) * rim, CanRadius);
            Block(clock, "Marker", at, new(hour ? 0.014f : 0.008f, thick, FridgeDoorGap), clockHands, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
        Transform hourHand = Hand(clock, "HourHand", 0.13f, FlipFlopTop, 0.038f, layer);
        Transform minute = Hand(clock, "MinuteHand", 0.2f, 0.011f, 0.043f, layer);
        Block(clock, "Cap", new(0f, 0f, 0.048f), new(0.026f, 0.026f, 0.008f), clockRim, layer, false);
        clocks[cell] = new()
        {
            Hour = hourHand, Minute = minute
        };
        SetClockHands(clocks[cell], ClockMinutes());
    }
    /// <summary>
    /// Unity's cylinder primitive is two units tall, so a y scale of height / 2 makes it height
    /// thick, and placing it at height / 2 puts its back face at the clock's z 0. Its collider is
    /// removed.
    /// </summary>
    private static void Disc(GameObject clock, string name, float front, float radius, Material mat, int layer)
    {
        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        disc.name = name;
        disc.layer = layer;
        disc.transform.SetParent(clock.transform, false);
        float height = front;
        disc.transform.localPosition = new(0f, 0f, height / 2f);
        disc.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
        disc.transform.localScale = new(radius * 2f, height / 2f, radius * 2f);
        Object.Destroy(disc.GetComponent<Collider>());
        disc.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }
    /// <summary>
    /// A pivot at the clock centre at the given depth, with a blade whose centre is length / 2 -
    /// FridgeWall up its y axis; the clock turns the pivot about z.
    /// </summary>
    private Transform Hand(GameObject clock, string name, float length, float width, float depth, int layer)
    {
        GameObject pivot = new(name)
        {
            layer = layer
        };
        pivot.transform.SetParent(clock.transform, false);
        pivot.transform.localPosition = new(0f, 0f, depth);
        Block(pivot, "Blade", new(0f, length / 2f - FridgeWall, 0f), new(width, length, FridgeDoorGap), clockHands, layer, false);
        return pivot.transform;
    }
    private void EnsureClockMaterials()
    {
        if (clockFace != null && clockRim != null && clockHands != null)
        {
            return;
        }
        Shader fabricShader = fabric.shader;
        clockFace = NewMaterial(fabricShader, "BagRoomClockFace", null, new(0.86f, 0.83f, 0.74f), smoothness: 0.25f);
        clockRim = NewMaterial(fabricShader, "BagRoomClockRim", null, new(DroneVolume, 0.15f, 0.14f), smoothness: 0.4f);
        clockHands = NewMaterial(fabricShader, "BagRoomClockHands", null, new(0.06f, 0.06f, 0.06f), smoothness: 0.3f);
    }
    // The time of day in minutes, taken from the day's progress and its number of hours.
    private static float ClockMinutes()
    {
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod == null)
        {
            return 8f * 60f;
        }
        return tod.normalizedTimeOfDay * 60f * tod.numberOfHours + DoorSpeed;
    }
    private static void SetClockHands(WallClock clock, float minutes)
    {
        // Each angle is its fraction of a turn times DoorSpeed: at 510 minutes the minute hand
        // gets 30 / 60 = 0.5 and the hour hand 8.5 / 12 of it.
        float minuteAngle = minutes % 60f / 60f * DoorSpeed;
        float hourAngle = minutes / 60f % 12f / 12f * DoorSpeed;
        clock.Minute.localRotation = Quaternion.Euler(0f, 0f, minuteAngle);
        clock.Hour.localRotation = Quaternion.Euler(0f, 0f, hourAngle);
    }
    /// <summary>
    /// Reads the time once and moves the hands of every occupied cell that has a built clock.
    /// </summary>
    private void UpdateClocks(HashSet<int> occupiedCells)
    {
        if (clocks.Count == 0 || occupiedCells.Count == 0)
        {
            return;
        }
        float minutes = ClockMinutes();
        foreach (int cell in occupiedCells)
        {
            if (clocks.TryGetValue(cell, out WallClock clock) && clock.Hour != null)
            {
                SetClockHands(clock, minutes);
            }
        }
    }
    /// <summary>
    /// Places two cobwebs in opposite upper corners of the secret space at height 3.6, sharing one
    /// material. Meshes are cached per corner index with seeds 101 and 138, so later rooms reuse
    /// them.
    /// </summary>
    private void BuildCobwebs(GameObject secret, float inner, int layer)
    {
        if (cobweb == null)
        {
            cobweb = NewMaterial(fabric.shader, "BagRoomCobweb", null, new(PocketDronePitch, 0.71f, 0.68f), smoothness: 0.25f);
        }
        // Two webs, up in opposite corners.
        (bool onX, bool onZ)[] corners = [(true, true), (false, false)];
        int index = 0;
        foreach ((bool onX, bool onZ) in corners)
        {
            // Where the corner is, and which way the two walls run from it.
            float wall = onX ? inner + 2f : inner;
            float Back() => onZ ? -2.05f : 0.15f;
            Vector3 origin = new(wall, 3.6f, Back());
            Vector3 along = onX ? Vector3.left : Vector3.right;
            Vector3 alongZ = onZ ? Vector3.forward : Vector3.back;
            cobwebMeshes[index] ??= MakeCobweb(along, alongZ, 101 + index * 37);   // one mesh per corner, made once
            Mesh mesh = cobwebMeshes[index];
            GameObject web = new("Cobweb")
            {
                layer = layer
            };
            web.transform.SetParent(secret.transform, false);
            // Nudged by FridgeDoorGap along both walls and down, so the web sits just off the
            // walls and ceiling of its corner.
            web.transform.localPosition = origin + (along + alongZ + Vector3.down) * FridgeDoorGap;
            web.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = web.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = cobweb;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            index++;
        }
    }
}
