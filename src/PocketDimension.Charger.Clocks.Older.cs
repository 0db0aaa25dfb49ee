/*
 * Builds decorative props for a room cell: a copy of the game's flashlight lying on a battery bank
 * with a cord tube running to it, the bank's LED materials and animation, a wall clock driven by
 * the game's time of day, seeded corner cobwebs, and a bedroll and rug. The build methods create
 * child GameObjects under a given room or root on a given layer, using shared materials that the
 * Ensure methods and lazy checks create once and keep in fields. The update methods take the set
 * of occupied cells and touch only the banks and clocks stored for those cells. The cord uses
 * chargeCord, which EnsureBankMaterials creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // ---------------------------------------------------------------- charging flashlight

    //A copy of the game's own flashlight, lying on the bank's top with a cord running from the
    //bank's port into its tail.
    private void BuildChargingFlashlight(GameObject root, Vector3 port, float top, float front, int layer)
    {
        // With no flashlight item in the game's list, neither the flashlight nor its cord is
        // built.
        GameObject prefab = FindProFlashlight();
        if (prefab == null) return;
        // FindProFlashlight only returns prefabs that carry a FlashlightItem, so this component is
        // present.
        var flashlight = prefab.GetComponent<FlashlightItem>();

        var holder = new GameObject("Flashlight") { layer = layer };
        holder.transform.SetParent(root.transform, false);
        holder.transform.localScale = prefab.transform.localScale;
        // The prefab is read as-is without instancing it, so every renderer's matrix is mapped
        // into the prefab root's space and rebuilt under the holder, which carries the prefab's
        // scale.
        Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix;

        //Only the visible meshes are copied, so none of the item's scripts come along.
        var parts = new List<MeshFilter>();
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // GetComponentsInChildren with true also returns renderers under inactive objects, so
            // those and disabled renderers are skipped to copy only what the item shows.
            if (!renderer.enabled || !ActiveInPrefab(renderer.transform, prefab.transform)) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            // The renderer's pose relative to the prefab root is split into position (the matrix's
            // fourth column), rotation and scale for the copy's transform.
            Matrix4x4 local = toPrefab * renderer.transform.localToWorldMatrix;
            var part = new GameObject(renderer.name) { layer = layer };
            part.transform.SetParent(holder.transform, false);
            part.transform.localPosition = local.GetColumn(3);
            part.transform.localRotation = local.rotation;
            part.transform.localScale = local.lossyScale;
            var copy = part.AddComponent<MeshFilter>();
            copy.sharedMesh = filter.sharedMesh;
            // Mesh and materials are assigned by reference, not duplicated.
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            parts.Add(copy);
        }
        // If nothing visible was found, the empty holder is removed and no cord is built.
        if (parts.Count == 0)
        {
            Destroy(holder);
            return;
        }

        // The lens is the flashlightBulb if set, otherwise the first Light in the prefab; with
        // neither, the lens falls back to the prefab's origin and the turn below is skipped.
        Transform bulb = flashlight.flashlightBulb != null
            ? flashlight.flashlightBulb.transform
            : prefab.GetComponentInChildren<Light>(true)?.transform;
        Vector3 lensLocal = bulb != null ? toPrefab.MultiplyPoint3x4(bulb.position) : Vector3.zero;
        // Recomputed on each call because the holder is rotated and moved after this, giving the
        // lens in the bank root's space.
        Vector3 Lens() => root.transform.InverseTransformPoint(holder.transform.TransformPoint(lensLocal));

        //Laid down the way the item rests on the floor, then turned so the lens points sideways.
        Vector3 resting = flashlight.itemProperties != null ? flashlight.itemProperties.restingRotation : Vector3.zero;
        // Only the resting pitch and roll are used; the yaw is chosen next.
        holder.transform.localRotation = Quaternion.Euler(resting.x, 0f, resting.z);
        Bounds bounds = BoundsIn(root.transform, parts);
        // The horizontal direction from the flashlight's middle to its lens decides the turn.
        Vector3 toLens = Lens() - bounds.center;
        toLens.y = 0f;
        if (bulb != null && toLens.sqrMagnitude > 1e-6f)
        {
            // Heading is measured from +z toward +x, and turning by -90 minus that heading leaves
            // the lens pointing along -x; for example a lens toward +z (heading 0) is turned by
            // -90 degrees.
            float yaw = Mathf.Atan2(toLens.x, toLens.z) * Mathf.Rad2Deg;
            holder.transform.localRotation = Quaternion.Euler(0f, -90f - yaw, 0f) * holder.transform.localRotation;
            // Bounds are recomputed after every move because BoundsIn measures the current pose.
            bounds = BoundsIn(root.transform, parts);
        }

        //Set on the top, centred on its spot.
        var seat = new Vector3(-0.04f, top, 0.02f);
        // Shifts so the bounds are centred over the seat in x and z and their bottom sits exactly
        // at the bank's top.
        holder.transform.localPosition += new Vector3(seat.x - bounds.center.x, seat.y - bounds.min.y, seat.z - bounds.center.z);
        bounds = BoundsIn(root.transform, parts);

        //The cord plugs into the end away from the lens.
        Vector3 tail = bounds.center - Lens();
        tail.y = 0f;
        tail = tail.sqrMagnitude > 1e-6f ? tail.normalized : Vector3.back;
        float reach = 0f;
        // Reach is how far the farthest mesh corner lies along the tail from the centre, so the
        // plug sits 5 mm inside that end.
        foreach (var corner in Corners(root.transform, parts))
            reach = Mathf.Max(reach, Vector3.Dot(corner - bounds.center, tail));
        Vector3 plug = bounds.center + tail * (reach - 0.005f);
        // The cord runs one radius plus 12 mm above the top so the tube doesn't sink into the
        // bank.
        float cordHeight = top + CordRadius + 0.012f;
        // The lead point 6 cm behind the plug, at least at cord height, makes the cord enter the
        // tail straight along it.
        Vector3 lead = plug + tail * 0.06f;
        lead.y = Mathf.Max(plug.y, cordHeight);

        // The cord leaves the port, drops below the top in front of the bank, climbs back to just
        // above the top near the front, crosses halfway toward the lead, then ends in the plug;
        // Tube passes through each point.
        Vector3[] path =
        {
            port,
            port + new Vector3(0f, -0.015f, 0.05f),
            new Vector3(port.x + 0.03f, top - 0.07f, front + 0.06f),
            new Vector3(port.x + 0.04f, cordHeight + 0.01f, front + 0.02f),
            new Vector3(Mathf.Lerp(port.x + 0.04f, lead.x, 0.5f), cordHeight, Mathf.Lerp(front - 0.04f, lead.z, 0.5f)),
            lead,
            plug,
        };
        var cord = new GameObject("Cord") { layer = layer };
        cord.transform.SetParent(root.transform, false);
        // Called without floor or keepIn, so the cord's curve is left unclamped, and a new mesh is
        // made on each build.
        cord.AddComponent<MeshFilter>().sharedMesh = Tube(path, CordRadius);
        cord.AddComponent<MeshRenderer>().sharedMaterial = chargeCord;
    }

    //The pro flashlight if the game has one, else the first plain flashlight.
    private static GameObject FindProFlashlight()
    {
        // Without a round instance or item list there is nothing to search, so null is returned.
        var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList
            : null;
        if (items == null) return null;
        GameObject fallback = null;
        foreach (var item in items)
        {
            if (item == null || item.spawnPrefab == null) continue;
            var flashlight = item.spawnPrefab.GetComponent<FlashlightItem>();
            if (flashlight == null) continue;
            // An exact name match wins at once; otherwise the first flashlight with type ID 0 is
            // kept, and null is returned if there is neither.
            if (item.itemName == "Pro-flashlight") return item.spawnPrefab;
            if (flashlight.flashlightTypeID == 0 && fallback == null) fallback = item.spawnPrefab;
        }
        return fallback;
    }

    //Whether the part and every parent up to the prefab's root are switched on.
    private static bool ActiveInPrefab(Transform part, Transform root)
    {
        // Walks up from the part to the prefab root inclusive; if the root is never met, it runs
        // to the top of the hierarchy.
        for (; part != null; part = part.parent)
        {
            if (!part.gameObject.activeSelf) return false;
            if (part == root) break;
        }
        return true;
    }

    //The eight corners of each part's mesh bounds, in the given space.
    private static IEnumerable<Vector3> Corners(Transform space, List<MeshFilter> parts)
    {
        foreach (var part in parts)
        {
            Bounds bounds = part.sharedMesh.bounds;
            Matrix4x4 toSpace = space.worldToLocalMatrix * part.transform.localToWorldMatrix;
            // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z: i = 0 is the min
            // corner, i = 7 the max, i = 5 is +x, -y, +z.
            for (int i = 0; i < 8; i++)
                yield return toSpace.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        }
    }

    /// <summary>
    /// An axis-aligned box in the given space around every part's transformed mesh box; with no
    /// parts it stays the default zero box at the origin.
    /// </summary>
    private static Bounds BoundsIn(Transform space, List<MeshFilter> parts)
    {
        bool first = true;
        var bounds = default(Bounds);
        foreach (var corner in Corners(space, parts))
        {
            // The first corner seeds a zero-size box so the origin isn't wrongly included.
            if (first) bounds = new Bounds(corner, Vector3.zero);
            else bounds.Encapsulate(corner);
            first = false;
        }
        return bounds;
    }

    //An eight-sided tube along a smooth curve through the points, kept above the floor and, if
    //given, pulled back in wherever keepIn says.
    private static Mesh Tube(Vector3[] points, float radius, float floor = float.NegativeInfinity, Func<Vector3, Vector3> keepIn = null)
    {
        // Each segment gives ten samples from t = 0 to 0.9 and the last point is appended, so
        // seven points make 6 × 10 + 1 = 61 rings of 8 vertices.
        const int steps = 10;
        const int sides = 8;
        var spine = new List<Vector3>();
        for (int segment = 0; segment < points.Length - 1; segment++)
        {
            // The end points stand in for the missing neighbours, so the Catmull-Rom curve still
            // starts and ends on the first and last points; at t = 0 the formula yields exactly
            // from.
            Vector3 before = points[Mathf.Max(segment - 1, 0)];
            Vector3 from = points[segment];
            Vector3 to = points[segment + 1];
            Vector3 after = points[Mathf.Min(segment + 2, points.Length - 1)];
            for (int step = 0; step < steps; step++)
            {
                float t = step / (float)steps;
                float t2 = t * t;
                float t3 = t2 * t;
                spine.Add(0.5f * (2f * from + (to - before) * t
                    + (2f * before - 5f * from + 4f * to - after) * t2
                    + (3f * from - before - 3f * to + after) * t3));
            }
        }
        spine.Add(points[points.Length - 1]);
        // Raises any sample whose tube would dip under the floor; with the default negative
        // infinity nothing moves.
        for (int i = 0; i < spine.Count; i++)
            if (spine[i].y < floor + radius)
                spine[i] = new Vector3(spine[i].x, floor + radius, spine[i].z);
        // keepIn runs after the floor clamp, so it has the last word on each point.
        if (keepIn != null)
            for (int i = 0; i < spine.Count; i++)
                spine[i] = keepIn(spine[i]);

        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The ring's up vector is carried from the previous ring and reprojected onto the new
        // cross-section plane, which keeps rings from twisting along the curve; if it collapses,
        // Vector3.right is projected instead.
        Vector3 up = Vector3.up;
        for (int i = 0; i < spine.Count; i++)
        {
            // Tangent from the neighbours on both sides, one-sided at the ends.
            Vector3 along = (spine[Mathf.Min(i + 1, spine.Count - 1)] - spine[Mathf.Max(i - 1, 0)]).normalized;
            up = Vector3.ProjectOnPlane(up, along);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Vector3.right, along);
            up.Normalize();
            Vector3 side = Vector3.Cross(along, up);
            for (int s = 0; s < sides; s++)
            {
                float angle = s * Mathf.PI * 2f / sides;
                // Vertex s of a ring sits at s × 45 degrees around the spine.
                vertices.Add(spine[i] + (up * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * radius);
            }
        }
        for (int i = 0; i < spine.Count - 1; i++)
            for (int s = 0; s < sides; s++)
            {
                // Ring i's vertex s has index i × 8 + s, and next wraps from side 7 back to 0;
                // each quad to the next ring is two triangles, and the ends stay open.
                int here = i * sides + s;
                int next = i * sides + (s + 1) % sides;
                triangles.AddRange(new[] { here, next, here + sides, next, next + sides, here + sides });
            }

        // HideAndDontSave keeps the mesh out of the hierarchy, out of saved scenes and out of
        // Resources.UnloadUnusedAssets.
        var mesh = new Mesh { name = "BagRoomCord", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        // Ring vertices are shared between neighbouring quads, so the recomputed normals shade the
        // tube smoothly.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // -------------------------------------------------------------------------- battery bank

    private void EnsureBankMaterials()
    {
        // If any of the seven is missing, all seven are created again.
        if (bankBody != null && bankTrim != null && bankPanel != null && bankSticker != null
            && ledOn != null && ledOff != null && chargeCord != null) return;
        // Every material uses the fabric material's shader.
        Shader shader = fabric.shader;
        chargeCord = NewMaterial(shader, "BagRoomCord", null, new Color(0.04f, 0.04f, 0.045f), 0.3f);
        bankBody = NewMaterial(shader, "BagRoomBankBody", null, new Color(0.09f, 0.09f, 0.1f), 0.45f);
        bankTrim = NewMaterial(shader, "BagRoomBankTrim", null, new Color(0.3f, 0.31f, 0.33f), 0.2f);
        bankPanel = NewMaterial(shader, "BagRoomBankPanel", null, new Color(0.15f, 0.15f, 0.165f), 0.55f);
        bankSticker = NewMaterial(shader, "BagRoomBankSticker", null, new Color(0.95f, 0.74f, 0.12f), 0.3f);
        ledOff = NewMaterial(shader, "BagRoomBankLedOff", null, new Color(0.05f, 0.12f, 0.06f), 0.7f);
        ledOn = NewMaterial(shader, "BagRoomBankLedOn", null, new Color(0.3f, 1f, 0.4f), 0.7f);
        //HDRP's emission first, then the built-in pipeline's.
        if (ledOn.HasProperty("_EmissiveColor"))
        {
            ledOn.SetColor("_EmissiveColor", new Color(0.3f, 1f, 0.4f) * 40f);
            try
            {
                // Lets HDRP refresh the material's keywords and passes after the emissive change;
                // on failure the material is still used and only a debug line is logged.
                HDMaterial.ValidateMaterial(ledOn);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Couldn't validate the LED material: " + e.Message);
            }
        }
        if (ledOn.HasProperty("_EmissionColor"))
        {
            ledOn.EnableKeyword("_EMISSION");
            ledOn.SetColor("_EmissionColor", new Color(0.3f, 1f, 0.4f) * 2f);
        }
    }

    //All four lights stay lit, unless the charger's on and something in the cell's bag is
    //charging: then they count up in a loop.
    private void UpdateBatteryBanks(HashSet<int> occupiedCells)
    {
        // Banks of unoccupied cells or destroyed roots are skipped and keep their last LED state.
        bool chargerOn = ChargerOn;
        foreach (var pair in banks)
        {
            var bank = pair.Value;
            if (bank.Root == null || !occupiedCells.Contains(pair.Key)) continue;
            int lit = 4;
            if (chargerOn && AnythingCharging(pair.Key))
                lit = Mathf.FloorToInt(Time.time / 0.45f) % 5;
            for (int i = 0; i < bank.Leds.Length; i++)
            {
                Material wanted = i < lit ? ledOn : ledOff;
                // The material is only assigned when it differs, counting lit LEDs from the first.
                if (bank.Leds[i] != null && bank.Leds[i].sharedMaterial != wanted)
                    bank.Leds[i].sharedMaterial = wanted;
            }
        }
    }

    private bool AnythingCharging(int cell)
    {
        foreach (var bag in allBags)
        {
            // A bag counts only if it is spawned on the network and SlotOf puts it in this cell.
            if (bag == null || bag.objectsInBag == null || bag.NetworkObject == null
                || !bag.NetworkObject.IsSpawned || SlotOf(bag) != cell) continue;
            // True at the first battery item whose charge is under 0.995, so a cell stops counting
            // as charging once all are at that level.
            foreach (var item in bag.objectsInBag)
                if (item != null && item.itemProperties != null && item.itemProperties.requiresBattery
                    && item.insertedBattery != null && item.insertedBattery.charge < 0.995f)
                    return true;
        }
        return false;
    }

    // -------------------------------------------------------------------------- clock

    //A round wall clock whose hands follow the game's time of day.
    private void BuildClock(GameObject room, int cell, int layer)
    {
        EnsureClockMaterials();

        var clock = new GameObject("WallClock") { layer = layer };
        clock.transform.SetParent(room.transform, false);
        // Placed on the back wall plane at z -2.5, ClockHeight up.
        clock.transform.localPosition = new Vector3(0, ClockHeight, -2.5f);

        // The face reaches further out than the rim but is narrower, so the rim shows as a ring
        // around it.
        Disc(clock, "Rim", 0.012f, 0.285f, clockRim, layer);
        Disc(clock, "Face", 0.03f, 0.26f, clockFace, layer);
        //Twelve hour marks, bolder at twelve, three, six and nine.
        const int hourPlanks = 12;
        for (int mark = 0; mark < hourPlanks; mark++)
        {
            // hourPlanks / 4 is 3, so marks 0, 3, 6 and 9 are the bold ones.
            bool figure = mark % (hourPlanks / 4) == 0;             //twelve, three, six, nine
            float angle = mark * (360f / hourPlanks);
            float height = figure ? 0.05f : 0.028f;
            // The outer end of every mark lands 0.24 from the centre, the longer marks reaching
            // further in.
            float radius = 0.24f - height / 2f;
            // A mark at angle a sits at (-sin a, cos a), so mark three (90 degrees) is at -x; each
            // is rotated by the same angle so its long side points at the centre, just in front of
            // the face.
            Block(clock, "Marker",
                new Vector3(-Mathf.Sin(angle * Mathf.Deg2Rad) * radius, Mathf.Cos(angle * Mathf.Deg2Rad) * radius, 0.033f),
                new Vector3(figure ? 0.014f : 0.008f, height, 0.004f), clockHands, layer, false)
                .transform.localRotation = Quaternion.Euler(0, 0, angle);
        }

        //The hour hand is the shorter and wider one.
        var hour = Hand(clock, "HourHand", length: 0.13f, width: 0.018f, depth: 0.038f, layer);
        // The hands sit at different depths so they never overlap, and the cap in front covers
        // both.
        var minute = Hand(clock, "MinuteHand", length: 0.2f, width: 0.011f, depth: 0.043f, layer);
        //A small cap over the pin the hands turn on.
        Block(clock, "Cap", new Vector3(0, 0, 0.048f), new Vector3(0.026f, 0.026f, 0.008f), clockRim, layer, false);
        // Replaces any clock already stored for this cell, and the hands are set at once so they
        // are right before the first update.
        clocks[cell] = new WallClock { Hour = hour, Minute = minute };
        SetClockHands(clocks[cell], ClockMinutes());
    }

    //One blade hanging from the pin it turns at.
    private Transform Hand(GameObject clock, string name, float length, float width, float depth, int layer)
    {
        var hand = new GameObject(name) { layer = layer };
        hand.transform.SetParent(clock.transform, false);
        hand.transform.localPosition = new Vector3(0, 0, depth);
        //The pivot is the blade's underside, so turning it swings the whole hand around the pin.
        Block(hand, "Blade", new Vector3(0, length / 2f - FridgeWall, 0),
            new Vector3(width, length, 0.004f), clockHands, layer, false);
        return hand.transform;
    }

    //A flat cylinder facing the room, reaching from the wall out to `front`, without a collider.
    private static void Disc(GameObject clock, string name, float front, float radius, Material mat, int layer)
    {
        // Unity's cylinder primitive is 2 units tall along y and 1 wide, so it is turned onto z,
        // given a y scale of depth / 2 and moved out by depth / 2 to span from the wall to front.
        var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        disc.name = name;
        disc.layer = layer;
        disc.transform.SetParent(clock.transform, false);
        float depth = front;
        disc.transform.localPosition = new Vector3(0, 0, depth / 2f);
        disc.transform.localRotation = Quaternion.Euler(90, 0, 0);
        disc.transform.localScale = new Vector3(radius * 2f, depth / 2f, radius * 2f);
        // Destroy takes effect at the end of the frame.
        UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
        disc.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    private void EnsureClockMaterials()
    {
        // Like the bank materials, a single missing one recreates all three.
        if (clockFace != null && clockRim != null && clockHands != null) return;
        Shader shader = fabric.shader;
        clockFace = NewMaterial(shader, "BagRoomClockFace", null, new Color(0.86f, 0.83f, 0.74f), 0.25f);
        clockRim = NewMaterial(shader, "BagRoomClockRim", null, new Color(0.16f, 0.15f, 0.14f), 0.4f);
        clockHands = NewMaterial(shader, "BagRoomClockHands", null, new Color(0.06f, 0.06f, 0.06f), 0.3f);
    }

    //Minutes since midnight: the share of the day gone by over its hours, counted from six in
    //the morning. Eight o'clock while there's no day loaded.
    private static float ClockMinutes()
    {
        var time = TimeOfDay.Instance;
        if (time == null) return 480f;
        // Scales the share of the day to the hours the day has and adds six hours; if
        // numberOfHours were 18, a share of 0.5 gives 540 + 360 = 900 minutes, three in the
        // afternoon.
        float minutes = time.normalizedTimeOfDay
            * 60f * time.numberOfHours + 360f;
        return minutes;
    }

    //The minute hand turns once an hour, the hour hand once in twelve.
    private static void SetClockHands(WallClock clock, float minutes)
    {
        // Uses the same angle convention as the marks: 900 minutes puts the minute hand at 0 and
        // the hour hand at 3 / 12 × 360 = 90 degrees, on mark three; 930 minutes moves the hour
        // hand on to 105.
        float minute = (minutes % 60f) / 60f * 360f;
        float hour = (minutes / 60f % 12f) / 12f * 360f;
        clock.Minute.localRotation = Quaternion.Euler(0, 0, minute);
        clock.Hour.localRotation = Quaternion.Euler(0, 0, hour);
    }

    private void UpdateClocks(HashSet<int> occupiedCells)
    {
        // The time is read once per frame and shared by every occupied cell's clock; destroyed
        // hands are skipped.
        if (clocks.Count == 0 || occupiedCells.Count == 0) return;
        float minutes = ClockMinutes();
        foreach (int cell in occupiedCells)
            if (clocks.TryGetValue(cell, out var clock) && clock.Hour != null)
                SetClockHands(clock, minutes);
    }

    // -------------------------------------------------------------------------- cobwebs

    //Two webs in the secret room's upper corners, where two walls meet the ceiling.
    private void BuildCobwebs(GameObject secret, float inner, int layer)
    {
        if (cobweb == null)
        {
            // Created once and shared by every web.
            cobweb = NewMaterial(fabric.shader, "BagRoomCobweb", null, new Color(0.72f, 0.71f, 0.68f), 0.25f);
        }
        int built = 0;
        // Two opposite corners are used: right at the back and left at the front.
        foreach ((bool right, bool back) in new[] { (true, true), (false, false) })
        {
            float x = right ? inner + 2f : inner;
            float z = back ? -2.05f : 0.15f;
            var place = new Vector3(x, 3.6f, z);
            //The directions the web spreads along each wall, away from the corner.
            var away = right ? Vector3.left : Vector3.right;
            var outside = back ? Vector3.forward : Vector3.back;
            // Meshes are cached per corner index and built from seeds 101 and 138, so every room
            // gets the same two webs.
            var mesh = cobwebMeshes[built] ?? (cobwebMeshes[built] = MakeCobweb(away, outside, 101 + built * 37));
            var web = new GameObject("Cobweb") { layer = layer };
            web.transform.SetParent(secret.transform, false);
            // Moves the web 4 mm away from each wall and down from the ceiling.
            web.transform.localPosition = place + (away + outside + Vector3.down) * 0.004f;   //just off the walls, to not z-fight
            web.AddComponent<MeshFilter>().sharedMesh = mesh;
            var render = web.AddComponent<MeshRenderer>();
            render.sharedMaterial = cobweb;
            //A shadow each would be heavy for what they are.
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            built++;
        }
    }

    //A corner web from a fixed seed: spokes from a hub out to the three edges between the
    //anchors on the two walls and the ceiling, rings of sagging thread with a few gaps, and
    //three loose strands hanging down.
    private static Mesh MakeCobweb(Vector3 away, Vector3 outside, int seed)
    {
        // The same seed gives the same web only while the order of random draws below stays the
        // same.
        var random = new System.Random(seed);
        float Range(float lo, float hi) => lo + (float)random.NextDouble() * (hi - lo);

        Vector3 alongAway = away * Range(0.32f, 0.5f);
        Vector3 alongOutside = outside * Range(0.32f, 0.5f);
        Vector3 below = Vector3.down * Range(0.28f, 0.45f);
        // The hub is the middle of the three anchors on the walls' and ceiling's shared edges.
        Vector3 hub = (alongAway + alongOutside + below) / 3f;
        Vector3 normal = Vector3.Cross(alongOutside - alongAway, below - alongAway).normalized;
        // The normal is flipped where needed so it faces into the room, away from the corner.
        if (Vector3.Dot(normal, away + outside + Vector3.down) < 0f) normal = -normal;

        var rim = new List<Vector3>();
        Vector3[] anchors = { alongAway, alongOutside, below };
        for (int edge = 0; edge < 3; edge++)
        {
            const int spokesPerEdge = 4;
            for (int spoke = 0; spoke < spokesPerEdge; spoke++)
            {
                // Three edges of four spokes make twelve rim points; each edge's first spoke sits
                // exactly on its anchor, the rest are jittered by up to 0.15 of a spoke gap.
                float t = (spoke + (spoke == 0 ? 0f : Range(-0.15f, 0.15f))) / spokesPerEdge;
                rim.Add(Vector3.Lerp(anchors[edge], anchors[(edge + 1) % 3], t));
            }
        }

        var builder = new WebBuilder(normal);
        foreach (var point in rim)
            builder.Thread(hub, point, 0f);
        // Seven rings from 14 to 92 percent of the way out; each ring thread is dropped with
        // chance 0.14 and the rest get a sag of 0.12, unlike the straight spokes.
        foreach (float ring in new[] { 0.14f, 0.27f, 0.4f, 0.53f, 0.66f, 0.79f, 0.92f })
        {
            for (int i = 0; i < rim.Count; i++)
            {
                if (random.NextDouble() < 0.14) continue;
                Vector3 from = hub + (rim[i] - hub) * ring;
                Vector3 to = hub + (rim[(i + 1) % rim.Count] - hub) * ring;
                builder.Thread(from, to, 0.12f);
            }
        }
        for (int strand = 0; strand < 3; strand++)
        {
            Vector3 start = Vector3.Lerp(hub, Vector3.Lerp(alongOutside, below, Range(0.2f, 1f)), Range(0.3f, 1f));
            // The third strand's start is redrawn on the other edge after the first draws, which
            // still consume random numbers.
            if (strand == 2)
                start = Vector3.Lerp(hub, Vector3.Lerp(alongAway, below, Range(0.2f, 1f)), Range(0.3f, 1f));
            // Each strand hangs 8 to 22 cm down and drifts up to 3 cm away from the walls.
            Vector3 end = start + Vector3.down * Range(0.08f, 0.22f) + (away + outside) * Range(0f, 0.03f);
            builder.Thread(start, end, 0f);
        }
        return builder.Build();
    }

    // -------------------------------------------------------------- cozy bits

    private void BuildCozyBits(GameObject room, int cell, int layer)
    {
        // Must come first, as the builders below use the materials it sets, such as rug in
        // BuildRug.
        EnsureCozyMaterials();
        BuildRug(room, layer);
        BuildFairyLights(room, layer);
        BuildLightSwitch(room, cell, layer);
        BuildDebugButtons(room, layer);
        BuildCalendar(room, cell, layer);
        BuildBedroll(room, layer);
    }

    //A sleeping bag on a mat by the back wall, zipped along one side, its top folded back to
    //show the lining, with a pillow at the head.
    private void BuildBedroll(GameObject room, int layer)
    {
        float back = -2.5f;
        // Its centre lands at z -2.0, half a metre out from the back wall, turned by
        // HomeArrivalYaw.
        var bedroll = Group(room, "Bedroll", new Vector3(-0.1f, 0f, back + 0.05f + 0.45f), HomeArrivalYaw, layer);
        Block(bedroll, "Mat", new Vector3(0f, 0.015f, 0f), new Vector3(0.9f, 0.03f, 1.95f), bedMat, layer, false);

        // Foot and head give a bag 1.57 long centred at -0.15, inside the 1.95 mat.
        float foot = -0.935f;
        float head = 0.635f;
        float length = head - foot;
        float middle = (head + foot) / 2f;
        Cushion(bedroll, new Vector3(0f, 0.03f, middle), 0.82f, length, 0.12f, 0.05f, sleepingBag, layer);
        // The zip runs along the left edge of the 0.82 wide bag, 3 cm short at each end.
        Block(bedroll, "Zip", new Vector3(-0.412f, 0.075f, middle), new Vector3(0.004f, 0.01f, length - 0.06f), metal, layer, false);
        Block(bedroll, "Lining", new Vector3(0f, 0.07f, head + 0.0015f), new Vector3(0.76f, 0.04f, 0.003f), bagLining, layer, false);

        // The bag's top: the 0.03 mat plus the 0.12 bag.
        float top = 0.03f + 0.12f;
        for (int i = 1; i <= 5; i++)
        {
            // Five seams spaced over the length minus the fold: the first at -0.695, the last at
            // 0.265.
            float z = foot + (length - 0.13f) * i / 6f;
            NoShadow(Block(bedroll, "Quilting", new Vector3(0f, top + 0.0015f, z), new Vector3(0.71f, 0.003f, 0.012f), bagSeam, layer, false));
        }
        // The folded-back part covers the last 0.13 before the head, with its edge just at the
        // fold's foot end.
        NoShadow(Block(bedroll, "FoldLining", new Vector3(0f, top + 0.006f, head - 0.065f), new Vector3(0.77f, 0.012f, 0.13f), bagLining, layer, false));
        NoShadow(Block(bedroll, "FoldEdge", new Vector3(0f, top + 0.007f, head - 0.13f - 0.006f), new Vector3(0.77f, 0.016f, 0.016f), sleepingBag, layer, false));
        NoShadow(Block(bedroll, "ZipPull", new Vector3(-0.416f, 0.07f, head - 0.06f), new Vector3(0.006f, 0.03f, 0.014f), metal, layer, false));
        NoShadow(Block(bedroll, "Patch", new Vector3(0.1804f, top + 0.0015f, foot + 0.13f), new Vector3(0.1f, 0.003f, 0.06f), bagPatch, layer, false));
        // The pillow spans 0.67 to 0.94, just past the bag's head and inside the mat's end at
        // 0.975.
        Cushion(bedroll, new Vector3(0f, 0.03f, 0.805f), 0.6f, 0.27f, 0.1f, 0.05f, pillow, layer);
    }

    private void BuildRug(GameObject room, int layer)
    {
        var rugObject = new GameObject("Rug") { layer = layer };
        rugObject.transform.SetParent(room.transform, false);
        rugObject.transform.localPosition = new Vector3(0.1f, 0f, 0f);
        // A rug 3.6 wide, set 10 cm toward +x.
        rugObject.AddComponent<MeshFilter>().sharedMesh = RugMesh(3.6f, RugDepth, RugThick);
        rugObject.AddComponent<MeshRenderer>().sharedMaterial = rug;
    }
}
