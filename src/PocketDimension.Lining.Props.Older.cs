/*
 * Builds the pocket dimension's furniture, the item-shaped props left lying about in it, and its
 * sound and darkness, all from plain geometry and generated audio. Furniture methods lay fixed
 * sets of blocks under a parent group in that group's local space. EnsurePropTemplates fills one
 * hidden shelf, kept across scene loads, with mesh-only copies made by LooksOf; DropProp later
 * clones these onto a floor, and FloorArea measures placed pieces. UpdateLiningAmbience and
 * UpdateLiningDark use LiningAt or PoolsAt on each call to see where the listener or camera is,
 * create their persistent objects on first need, and then fade or toggle them. The Destroy methods
 * remove those objects and clear the fields, so the next update builds them again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding;

// Furniture builders, lining props, ambience and darkness for the pocket dimension.
internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Seat base and back across the full 1.9 width, arms at x = ±0.86, and four feet on a 1.7 by
    /// 0.7 grid of corners that go through NoShadow.
    /// </summary>
    private void Sofa(GameObject g, int layer)
    {
        Block(g, "Base", new Vector3(0f, 0.25f, 0f), new Vector3(1.9f, 0.34f, 0.85f), cushion, layer, true);
        Block(g, "Back", new Vector3(0f, 0.65f, -0.33f), new Vector3(1.9f, 0.5f, 0.2f), cushion, layer, true);
        foreach (float x in new[] { -0.86f, 0.86f })
        {
            Block(g, "Arm", new Vector3(x, 0.55f, 0.04f), new Vector3(0.18f, 0.28f, 0.78f), cushion, layer, false);
        }
        foreach (float x in new[] { -0.85f, 0.85f })
        {
            foreach (float z in new[] { -0.35f, 0.35f })
            {
                NoShadow(Block(g, "Foot", new Vector3(x, 0.04f, z), new Vector3(0.07f, 0.08f, 0.07f), redPlastic, layer, false));
            }
        }
    }

    /// <summary>
    /// The shelves are 1.04 wide, twice the sides' x of 0.52, so each shelf ends at a side's centre
    /// line. The sides are 1.9 tall and centred at 0.95, so they stand from the floor up to 1.9.
    /// </summary>
    private void Shelves(GameObject g, int layer)
    {
        // Two sides and four shelves.
        foreach (float x in new[] { -0.52f, 0.52f })
        {
            Block(g, "Side", new Vector3(x, 0.95f, 0f), new Vector3(0.04f, 1.9f, 0.42f), metal, layer, true);
        }
        foreach (float y in new[] { 0.08f, 0.6f, 1.12f, 1.64f })
        {
            Block(g, "Shelf", new Vector3(0f, y, 0f), new Vector3(1.04f, 0.03f, 0.4f), wood, layer, false);
        }
    }

    /// <summary>
    /// The 0.03-thick base centred at 0.015 rests on y = 0, the 1.5 pole spans 0.03 to 1.53, and
    /// the shade is centred just above the pole's top.
    /// </summary>
    private void FloorLamp(GameObject g, int layer)
    {
        NoShadow(Block(g, "Base", new Vector3(0f, 0.015f, 0f), new Vector3(0.3f, 0.03f, 0.3f), redPlastic, layer, false));
        NoShadow(Block(g, "Pole", new Vector3(0f, 0.78f, 0f), new Vector3(0.03f, 1.5f, 0.03f), metal, layer, false));
        Round(g, "Shade", new Vector3(0f, 1.55f, 0f), new Vector3(0.42f, 0.13f, 0.42f), PrimitiveType.Cylinder, redPlastic, layer);
    }

    /// <summary>
    /// Stacks 1 to 3 boxes, since rng.Next(3) gives 0 to 2. Each box has a 0.4 to 0.65 side, ±0.05
    /// of x/z jitter and ±15° of yaw, all drawn from the rng it is given. With sizes 0.5 then 0.6,
    /// the centres land at 0.25 and 0.8.
    /// </summary>
    private void Boxes(GameObject g, System.Random rng, int layer)
    {
        float y = 0f;
        int boxes = 1 + rng.Next(3);
        for (int i = 0; i < boxes; i++)
        {
            float size = 0.4f + (float)rng.NextDouble() * 0.25f;
            Block(g, "Box", new Vector3((float)rng.NextDouble() * 0.1f - 0.05f, y + size / 2f, (float)rng.NextDouble() * 0.1f - 0.05f),
                new Vector3(size, size, size * 0.85f), cardboard, layer, true).transform.localRotation =
                Quaternion.Euler(0f, (float)rng.NextDouble() * 30f - 15f, 0f);
            // Moves up by the full height so the next box's bottom rests on this one's top. In the
            // example above y ends at 1.1.
            y += size;
        }
    }

    private void Bed(GameObject g, int layer)
    {
        // A bed: frame, mattress laid on it, a headboard and a pillow.
        Block(g, "Frame", new Vector3(0f, 0.15f, 0f), new Vector3(1.05f, 0.30f, 2.05f), wood, layer, true);
        // The frame's top is at 0.30 and the mattress is centred at 0.38 with height 0.16, so it
        // sits exactly on the frame. The headboard at z = -1 lines up with the frame's end, 2.05 /
        // 2 out.
        Block(g, "Mattress", new Vector3(0f, 0.38f, 0.02f), new Vector3(0.95f, 0.16f, 1.9f), fabric, layer, false);
        Block(g, "Headboard", new Vector3(0f, 0.6f, -1f), new Vector3(1.05f, 1f, 0.06f), wood, layer, true);
        Block(g, "Pillow", new Vector3(0f, 0.5f, -0.75f), new Vector3(0.6f, 0.1f, 0.3f), cutEdge, layer, false);
    }

    private void Cabinet(GameObject g, int layer)
    {
        // A filing cabinet with drawer seams and handles.
        Block(g, "Body", new Vector3(0f, 0.65f, 0f), new Vector3(0.5f, 1.3f, 0.6f), metal, layer, true);
        // Seams sit at z 0.302, just in front of the body's face at 0.3 (half of 0.6). Handles
        // stand a little further out at 0.31.
        foreach (float y in new[] { 0.3f, TableSize, 0.94f, 1.22f })
        {
            NoShadow(Block(g, "Drawer", new Vector3(0f, y, 0.302f), new Vector3(0.44f, 0.008f, 0.006f), radioGrille, layer, false));
        }
        foreach (float y in new[] { 0.45f, 0.78f, 1.08f })
        {
            NoShadow(Block(g, "Handle", new Vector3(0f, y, 0.31f), new Vector3(0.14f, 0.02f, 0.02f), redPlastic, layer, false));
        }
    }

    /// <summary>
    /// The group stands 0.16 in z in front of wallFace. The 2.16-tall jambs reach the floor, and
    /// the head overlaps their tops. The door takes tunnelDoor when it is set and cutEdge
    /// otherwise.
    /// </summary>
    private void FakeDoor(GameObject root, Vector3 wallFace, int layer)
    {
        // A door that leads nowhere: jambs, head, door and knob. Decorative only.
        GameObject g = Group(root, "DoorToNowhere", wallFace + new Vector3(0f, 0f, 0.16f), 0f, layer);
        foreach (float x in new[] { -0.5f, 0.5f })
        {
            NoShadow(Block(g, "Jamb", new Vector3(x, 1.08f, 0.02f), new Vector3(0.1f, 2.16f, 0.06f), redPlastic, layer, false));
        }
        NoShadow(Block(g, "Head", new Vector3(0f, 2.2f, 0.02f), new Vector3(1.1f, 0.1f, 0.06f), redPlastic, layer, false));
        Block(g, "Door", new Vector3(0f, 1.07f, 0.012f), new Vector3(0.9f, 2.12f, 0.03f), tunnelDoor ?? cutEdge, layer, false);
        NoShadow(Block(g, "Knob", new Vector3(0.34f, 1.0f, 0.045f), new Vector3(0.06f, 0.06f, 0.05f), metal, layer, false));
    }

    // ---- lining props: mesh-only copies of the game's own items, to leave lying about ----------
    private void EnsurePropTemplates()
    {
        // A non-null shelf means the templates were already built, even if none qualified, so the
        // catalogue is scanned at most once.
        if (propShelf != null)
        {
            return;
        }
        List<Item> catalogue = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList : null;
        // Returns before creating the shelf, so a later call can try again once the item list
        // exists.
        if (catalogue == null)
        {
            return;
        }
        propShelf = new GameObject("BagLiningProps");
        // Inactive so the templates under it are never drawn. Each template is still active
        // itself, so clones placed under an active parent do show.
        propShelf.SetActive(false);
        DontDestroyOnLoad(propShelf);
        foreach (Item item in catalogue)
        {
            // Only items whose itemName appears in PropNames are copied. Null items and items with
            // no spawn prefab are skipped.
            if (item == null || item.spawnPrefab == null || System.Array.IndexOf(PropNames, item.itemName) < 0)
            {
                continue;
            }
            // LooksOf returns null when no renderer qualifies, and such items are simply left out.
            GameObject looks = LooksOf(item.spawnPrefab, propShelf.transform);
            if (looks != null)
            {
                propTemplates.Add(looks);
            }
        }
        Plugin.Log.LogInfo($"Lining: {propTemplates.Count} kinds of equipment to leave lying about.");
    }

    // A mesh-only copy of a pickup for standing about as decoration: the prefab's own solid
    // renderers and none of the gameplay, under a child that carries the item's resting rotation
    // and the prefab's scale.
    private static GameObject LooksOf(GameObject prefab, Transform parent)
    {
        GameObject copy = new(prefab.name);
        copy.transform.SetParent(parent, false);
        GameObject looks = new("Looks");
        Transform t = looks.transform;
        t.SetParent(copy.transform, false);
        // The root-relative matrices below leave out the prefab root's own scale, so it is
        // restored here on Looks.
        t.localScale = prefab.transform.localScale;
        GrabbableObject grabbable = prefab.GetComponent<GrabbableObject>();
        Vector3 resting = grabbable != null && grabbable.itemProperties != null
            ? grabbable.itemProperties.restingRotation : Vector3.zero;
        // The resting rotation goes on Looks, leaving the outer copy's rotation free for the yaw
        // DropProp sets.
        t.localRotation = Quaternion.Euler(resting);
        Transform sourceRoot = prefab.transform;
        // Multiplying this by each renderer's localToWorld gives that renderer's pose relative to
        // the prefab root. The flattened children then keep their arrangement wherever the prefab
        // itself sits.
        Matrix4x4 toRoot = sourceRoot.worldToLocalMatrix;
        int kept = 0;
        List<string> used = new();
        List<string> left = new();
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Skips disabled renderers and those that ActiveInPrefab rejects.
            if (!r.enabled || !ActiveInPrefab(r.transform, sourceRoot))
            {
                continue;
            }
            // Only a MeshRenderer with a MeshFilter mesh yields geometry. Any other renderer, or
            // one with unsolid materials, is listed as left out.
            Mesh mesh = r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh == null || !SolidLooking(r.sharedMaterials))
            {
                left.Add(r.name);
                continue;
            }
            used.Add(r.name);
            Matrix4x4 m = toRoot * r.transform.localToWorldMatrix;
            GameObject child = new(r.name);
            Transform ct = child.transform;
            ct.SetParent(t, false);
            // Column 3 of the matrix is the translation.
            ct.localPosition = m.GetColumn(3);
            ct.localRotation = m.rotation;
            ct.localScale = m.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The mesh and materials are shared with the prefab by reference, not copied.
            child.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            kept++;
        }
        Plugin.Log.LogInfo($"Lining: {prefab.name} kept [{string.Join(", ", used)}], left out [{string.Join(", ", left)}].");
        // A copy with no kept renderers is destroyed, so callers only ever receive props that have
        // something to draw.
        if (kept == 0)
        {
            Destroy(copy);
            return null;
        }
        return copy;
    }

    // Every material must draw solid: no unlit, particle, decal, transparent, additive, fog or
    // volumetric shader, nothing at render queue 2450 or later, no transparent surface type.
    // A missing material or shader counts as against.
    private static bool SolidLooking(Material[] materials)
    {
        // An empty material list counts as not solid.
        if (materials.Length == 0)
        {
            return false;
        }
        foreach (Material m in materials)
        {
            if (m == null || m.shader == null)
            {
                return false;
            }
            // The name is lower-cased, so each test is a case-insensitive substring match; "volum"
            // catches both volume and volumetric names.
            string shader = m.shader.name.ToLowerInvariant();
            if (shader.Contains("unlit") || shader.Contains("particle") || shader.Contains("decal")
                || shader.Contains("transparent") || shader.Contains("additive") || shader.Contains("fog")
                || shader.Contains("volum"))
            {
                return false;
            }
            // 2450 is Unity's AlphaTest queue, so alpha-tested cutouts are refused along with
            // everything drawn after them.
            if (m.renderQueue >= 2450)
            {
                return false;
            }
            // An HDRP-style surface type of 1 means transparent; comparing with 0.5 treats the
            // stored float as a flag.
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f)
            {
                return false;
            }
            if (m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
            {
                return false;
            }
        }
        return true;
    }
    // A copy of a prop at the point and yaw, on the given layer, lifted so that its lowest point
    // sits just above the floor.
    private static GameObject DropProp(GameObject root, GameObject template, Vector3 at, float yaw, int layer)
    {
        // worldPositionStays false places the clone in root's local space, so at and yaw are
        // relative to root.
        GameObject copy = Instantiate(template, root.transform, false);
        copy.transform.localPosition = at;
        copy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        List<MeshFilter> filters = new(copy.GetComponentsInChildren<MeshFilter>());
        // Sets the layer on every transform, including the clone itself.
        foreach (Transform t in copy.GetComponentsInChildren<Transform>())
        {
            t.gameObject.layer = layer;
        }
        Bounds b = BoundsIn(root.transform, filters);
        // Takes BoundsIn's minimum as a height in root space and lifts the clone so its lowest
        // point ends at 0.004. A lowest point at -0.12 raises it by 0.124.
        copy.transform.localPosition += Vector3.up * (0.004f - b.min.y);
        return copy;
    }

    // The floor rectangle (x, z relative to origin) a piece covers, from the world bounds of its
    // renderers, widened by the margin on every side.
    private static Rect FloorArea(GameObject piece, Vector3 origin, float margin)
    {
        bool any = false;
        Bounds whole = default;
        foreach (Renderer r in piece.GetComponentsInChildren<Renderer>())
        {
            // The first renderer seeds the box; encapsulating into the default Bounds would
            // wrongly pull in the world origin.
            if (!any) { whole = r.bounds; any = true; }
            else { whole.Encapsulate(r.bounds); }
        }
        if (!any)
        {
            // With no renderer found, the area is just the margin square around the piece's
            // position.
            whole = new Bounds(piece.transform.position, Vector3.zero);
        }
        // With bounds spanning x 1 to 3, origin x 0 and margin 0.5, the rectangle starts at x 0.5
        // and is 3 wide.
        return new Rect(whole.min.x - origin.x - margin, whole.min.z - origin.z - margin,
            whole.size.x + 2f * margin, whole.size.z + 2f * margin);
    }

    // ---- ambience: a drone while inside a lining, quieter far along, and distant knocks --------
    private void UpdateLiningAmbience()
    {
        StartOfRound sor = StartOfRound.Instance;
        Vector3? at = sor != null && sor.audioListener != null ? sor.audioListener.transform.position : (Vector3?)null;
        // -1 means no lining, which also covers a disabled state or no listener.
        int bag = at.HasValue && Enabled ? LiningAt(at.Value) : -1;
        // Inside a lining the target is 0.16, dropping to 0.05 once the listener is past z = 2430.
        float want = bag < 0 ? 0f : (at.Value.z > 2430f ? 0.05f : 0.16f);

        // Created once, kept across loads, and non-spatial. The volume starts at 0 so it fades in;
        // the clip is generated once and cached.
        if (want > 0f && drone == null)
        {
            GameObject go = new("BagLiningDrone");
            DontDestroyOnLoad(go);
            drone = go.AddComponent<AudioSource>();
            drone.clip = droneClip ??= MakeDrone();
            drone.loop = true;
            drone.spatialBlend = 0f;
            drone.volume = 0f;
            if (sfxMixer != null) { drone.outputAudioMixerGroup = sfxMixer; }
        }
        if (drone != null)
        {
            // Moves at 0.12 per second, so fading in to 0.16 takes about 1.3 s and dropping to
            // 0.05 about 0.9 s.
            drone.volume = Mathf.MoveTowards(drone.volume, want, Time.deltaTime * 0.12f);
            if (want > 0f && !drone.isPlaying)
            {
                drone.Play();
            }
            // Stops only after the volume has reached zero, so the drone never cuts off mid-sound.
            if (want <= 0f && drone.volume <= 0f && drone.isPlaying)
            {
                drone.Stop();
            }
        }

        // Knocks happen only at the full 0.16 level. Leaving resets the timer, so each fresh entry
        // waits again.
        if (bag < 0 || want < 0.16f)
        {
            nextKnock = 0f;
            return;
        }
        Vector3 listener = at.Value;
        if (nextKnock <= 0f)
        {
            // The first knock comes 12 to 30 s after arriving; later ones are 18 to 50 s apart.
            nextKnock = Time.time + Random.Range(12f, 30f);
        }
        if (Time.time < nextKnock)
        {
            return;
        }
        nextKnock = Time.time + Random.Range(18f, 50f);
        // A random bearing, 14 to 24 m away horizontally and 0.2 to 1.8 m above the listener.
        Vector3 at1 = listener + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(14f, 24f) + Vector3.up * Random.Range(0.2f, 1.8f);
        // A 30% chance of one knock; otherwise the integer Random.Range gives 2 to 4, because its
        // upper bound is exclusive.
        StartCoroutine(Knocks(at1, Random.value < 0.3f ? 1 : Random.Range(2, 5)));
    }

    /// <summary>
    /// A 3D source with linear rolloff, full volume within 6 m and silent beyond 40 m. A single
    /// knock is the heavy kind: pitch 0.55 at full volume. Runs of knocks vary their pitch and play
    /// at 0.75.
    /// </summary>
    private IEnumerator Knocks(Vector3 at, int count)
    {
        knockClip ??= MakeKnock();
        GameObject go = new("BagLiningKnock");
        go.transform.position = at;
        AudioSource source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 6f;
        source.maxDistance = 40f;
        source.dopplerLevel = 0f;
        if (sfxMixer != null) { source.outputAudioMixerGroup = sfxMixer; }
        bool heavy = count == 1;
        for (int i = 0; i < count; i++)
        {
            source.pitch = heavy ? 0.55f : Random.Range(0.92f, 1.06f);
            source.PlayOneShot(knockClip, heavy ? 1f : 0.75f);
            yield return new WaitForSeconds(Random.Range(0.28f, 0.45f));
        }
        // A quarter-second clip at pitch 0.55 lasts about 0.45 s, so the 1.5 s delay lets the last
        // knock finish.
        Destroy(go, 1.5f);
    }

    // An eight-second looping hum: two close low tones and one an octave up, swelling slowly,
    // over a soft noise wash that is crossfaded at the loop point.
    private static AudioClip MakeDrone()
    {
        const int rate = 44100;
        // The noise runs 9 s, one second longer than the clip, to supply the tail used in the loop
        // crossfade.
        float[] shore = new float[rate * 9];
        // A fixed seed gives the same noise on every build.
        System.Random rng = new(11);
        float y = 0f, low = 0f;
        for (int i = 0; i < shore.Length; i++)
        {
            // A leaky random walk: a small random step, then a division by 1.02 that pulls it back
            // toward zero. The next line low-passes the walk.
            y = (y + 0.02f * ((float)rng.NextDouble() * 2f - 1f)) / 1.02f;
            low += (y - low) * 0.05f;
            shore[i] = low * 9f;
        }
        float[] data = new float[rate * 8];
        for (int n = 0; n < data.Length; n++)
        {
            float t = n / (float)rate;
            float w = 2f * Mathf.PI * t;
            // In the first second, the noise fades in while shore[8 s + n] fades out. At n = 0 the
            // clip plays shore[data.Length], which directly follows the last sample played, so the
            // loop seam is continuous.
            float lap = n < rate ? shore[n] * (n / (float)rate) + shore[data.Length + n] * (1 - n / (float)rate) : shore[n];
            // The swell has an 8 s period, one cycle per loop. The tones complete 328, 332 and 657
            // cycles in 8 s, all whole numbers, so every part joins at the loop.
            float swell = 0.75f + 0.25f * Mathf.Sin(w / 8f);
            data[n] = swell * (0.32f * Mathf.Sin(w * 41f) + 0.22f * Mathf.Sin(w * 41.5f + 0.7f)
                                + BubblesVolume * Mathf.Sin(w * 82.125f))
                      + 0.5f * lap;
        }
        // Peak-normalises to 0.9. The 0.001 floor keeps a silent buffer from dividing by zero.
        float ms = 0.001f;
        foreach (float v in data)
        {
            ms = Mathf.Max(ms, Mathf.Abs(v));
        }
        for (int n = 0; n < data.Length; n++)
        {
            data[n] *= 0.9f / ms;
        }
        AudioClip clip = AudioClip.Create("BagLiningDrone", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // A quarter-second knock: a low thump, a higher second tone and a short rasp, each dying fast.
    private static AudioClip MakeKnock()
    {
        const int rate = 44100;
        // 11025 samples at 44100 Hz make a quarter second, and the fixed seed 3 keeps the rasp the
        // same on every build.
        float[] data = new float[rate / 4];
        System.Random rng = new(3);
        float rasp = 0f;
        for (int n = 0; n < data.Length; n++)
        {
            float t = n / (float)rate;
            // The noise is low-passed before use, which softens the rasp.
            rasp += ((float)rng.NextDouble() * 2f - 1f - rasp) * 0.15f;
            float body = Mathf.Sin((2f * Mathf.PI) * 95f * t) * Mathf.Exp(-t * 28f);
            float second = Mathf.Sin((2f * Mathf.PI) * 230f * t) * Mathf.Exp(-t * 55f) * 0.4f;
            float over = rasp * Mathf.Exp(-t * 90f) * 0.6f;
            data[n] = 0.8f * (body + second + over);
        }
        AudioClip clip = AudioClip.Create("BagLiningKnock", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
    /// <summary>
    /// Only the source's object goes; the cached clip stays for reuse, and the null field lets the
    /// next update recreate the source.
    /// </summary>
    private void DestroyLiningAmbience()
    {
        if (drone != null)
        {
            Destroy(drone.gameObject);
        }
        drone = null;
    }

    // ---- darkness: black fog inside a lining with a black shell around the camera, a grey haze
    //      in the pools ----------------------------------------------------------------------------
    private void UpdateLiningDark()
    {
        StartOfRound sor = StartOfRound.Instance;
        Camera cam = sor != null && sor.activeCamera != null ? sor.activeCamera : Camera.main;
        // Mode 1 means inside a lining and 2 means in the pools; the lining test runs first and
        // wins.
        int mode = !Enabled || cam == null ? 0
            : LiningAt(cam.transform.position) >= 0 ? 1
            : PoolsAt(cam.transform.position) >= 0 ? 2 : 0;
        // Hides rather than destroys, so the objects are reused on return.
        if (mode == 0)
        {
            if (darkVolume != null && darkVolume.activeSelf) { darkVolume.SetActive(false); }
            if (darkShell != null && darkShell.activeSelf) { darkShell.SetActive(false); }
            return;
        }
        if (darkVolume == null)
        {
            darkVolume = BuildDarkVolume(out darkFog);
            // A fresh volume is built black, so darkMode is set to 1 to match; if the mode is 2,
            // the next block recolours it.
            darkMode = 1;
        }
        // Fog settings are rewritten only when the mode changes.
        if (darkMode != mode && darkFog != null)
        {
            Color c = mode == 1 ? Color.black : PoolsHaze;
            darkFog.color.Override(c);
            darkFog.tint.Override(c);
            darkFog.albedo.Override(c);
            darkFog.meanFreePath.Override(mode == 1 ? 12f : 16f);
            darkMode = mode;
        }
        if (!darkVolume.activeSelf)
        {
            darkVolume.SetActive(true);
        }
        if (mode == 1)
        {
            if (darkShell == null)
            {
                darkShell = BuildDarkShell();
            }
            if (!darkShell.activeSelf) { darkShell.SetActive(true); }
            // The shell follows the camera on each call.
            darkShell.transform.position = cam.transform.position;
        }
        else if (darkShell != null && darkShell.activeSelf)
        {
            darkShell.SetActive(false);
        }
    }

    private static GameObject BuildDarkVolume(out UnityEngine.Rendering.HighDefinition.Fog fogOut)
    {
        GameObject go = new("BagLiningDarkness");
        DontDestroyOnLoad(go);
        // On the layer of the first global volume found in the scene.
        foreach (UnityEngine.Rendering.Volume v in FindObjectsOfType<UnityEngine.Rendering.Volume>())
        {
            if (v.isGlobal)
            {
                go.layer = v.gameObject.layer;
                break;
            }
        }
        UnityEngine.Rendering.VolumeProfile profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
        profile.name = "BagLiningDarkness";
        UnityEngine.Rendering.HighDefinition.Fog fog = profile.Add<UnityEngine.Rendering.HighDefinition.Fog>(true);
        fog.enabled.Override(true);
        // Black constant-colour fog with a 12 m mean free path, out to 120 m, no volumetrics.
        fog.colorMode.Override(UnityEngine.Rendering.HighDefinition.FogColorMode.ConstantColor);
        fog.color.Override(Color.black);
        fog.tint.Override(Color.black);
        fog.meanFreePath.Override(12f);
        fog.baseHeight.Override(1520f);
        fog.maximumHeight.Override(1560f);
        fog.maxFogDistance.Override(120f);
        fog.enableVolumetricFog.Override(false);
        fog.albedo.Override(Color.black);
        fogOut = fog;
        UnityEngine.Rendering.Volume vol = go.AddComponent<UnityEngine.Rendering.Volume>();
        vol.isGlobal = true;
        // A priority of 1000 makes it win over global volumes with lower priority.
        vol.priority = 1000f;
        vol.weight = 1f;
        vol.sharedProfile = profile;
        // Left inactive until UpdateLiningDark turns it on.
        go.SetActive(false);
        return go;
    }

    // An inside-out sphere around the camera, drawn black on the room's layer.
    private GameObject BuildDarkShell()
    {
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Works on a copy so the built-in sphere mesh is not altered; the temporary primitive is
        // then removed.
        Mesh mesh = Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);
        Destroy(sphere);
        int[] tris = mesh.triangles;
        // Swapping two indices per triangle reverses the winding, so the faces point inward and
        // can be seen from inside.
        for (int i = 0; i < tris.Length; i += 3)
        {
            (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
        }
        mesh.triangles = tris;
        Vector3[] normals = mesh.normals;
        for (int i = 0; i < normals.Length; i++)
        {
            // Normals are flipped to match the inward faces.
            normals[i] = -normals[i];
        }
        mesh.normals = normals;
        // Bounds of -1 to 1 are set by hand, larger than the unit sphere's own.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        mesh.name = "BagLiningDarkShell";
        // Called before fabric's shader is read below.
        EnsureMaterials();
        GameObject go = new("BagLiningDarkShell") { layer = RoomLayer };
        DontDestroyOnLoad(go);
        // The primitive sphere is 1 across, so a scale of 60 gives a 30 m radius around the
        // camera.
        go.transform.localScale = Vector3.one * 30f * 2f;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer rend = go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = NewMaterial(fabric.shader, "BagLiningDark", null, Color.black, 0f);
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// With the fields cleared, the next UpdateLiningDark builds both objects again; a fresh volume
    /// sets darkMode itself.
    /// </summary>
    private void DestroyLiningDark()
    {
        if (darkVolume != null) { Destroy(darkVolume); }
        if (darkShell != null) { Destroy(darkShell); }
        darkVolume = darkShell = null;
        darkFog = null;
    }
}
