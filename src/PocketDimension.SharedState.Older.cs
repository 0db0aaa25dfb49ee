/*
 * Builds pieces of the pocket room and holds the state the rest of the class shares. Tunnel bulbs
 * are built from a cord block, a glass sphere and an HDRP point light; wired bulbs are handed to
 * the cell's lamp so the switch drives them. A seeded procedural texture gives the old-wood
 * material, which is created lazily and reused. The vaulted ceiling and its two gables are
 * generated as meshes and cached in static fields, so every room shares them. Zip plays a one-off
 * positional zipper sound, borrowing clips from a belt bag the first time it is needed.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Hangs a cord, a bulb sphere and an unshadowed point light below the ceiling point. The
    /// sphere and light end up with the given colour, lumens and range. Only wired bulbs (onSwitch)
    /// are registered with the cell's lamp through AddToLamp. Unwired bulbs use tunnelBulb, which
    /// is one material shared by all of them, so the emissive colour written by the latest call
    /// shows on every unwired bulb.
    /// </summary>
    private void TunnelBulb(GameObject tunnel, int cell, Vector3 ceiling, Color colour, float lumens, float range, bool onSwitch, int layer)
    {
        // Must run first: bulbGlass is read here, and its shader is reused for tunnelBulb.
        EnsureLampMaterials();
        Material glass = bulbGlass;
        if (!onSwitch)
        {
            // Unwired switch: lit in its true colour, no shared-emissive trick
            // (that wash only reads as a lit lamp).
            if (tunnelBulb == null)
                tunnelBulb = NewMaterial(bulbGlass.shader, "BagTunnelBulb", null, colour, 0.9f);
            // Shaders without an _EmissiveColor property keep only the base colour set by
            // NewMaterial.
            if (tunnelBulb.HasProperty("_EmissiveColor"))
                tunnelBulb.SetColor("_EmissiveColor", colour * 4f);
            glass = tunnelBulb;
        }
        // The cord block is 0.3 tall and centred 0.15 below the ceiling, so it spans from the
        // ceiling down to 0.3 below it. The bulb centre sits at -0.344, which is 0.194 lower
        // still.
        NoShadow(Block(tunnel, "Cord", ceiling + new Vector3(0f, -0.15f, 0f),
            new Vector3(RugThick, 0.3f, RugThick), cord, layer, false));
        GameObject bulb = Round(tunnel, "Bulb", ceiling + new Vector3(0f, -0.15f - 0.194f, 0f),
            Vector3.one * BulbRadius * 1.6f, PrimitiveType.Sphere, glass, layer);
        NoShadow(bulb);
        GameObject bulbLightObject = new GameObject("TunnelLight") { layer = layer };
        bulbLightObject.transform.SetParent(bulb.transform, false);
        Light bulbLight = bulbLightObject.AddComponent<Light>();
        bulbLight.type = LightType.Point;
        bulbLight.color = colour;
        bulbLight.range = range;
        bulbLight.shadows = LightShadows.None;
        // HDRP reads its intensity from HDAdditionalLightData, so the lumen value and range are
        // set here as well as on the plain Light.
        HDAdditionalLightData bulbHD = bulbLightObject.AddComponent<HDAdditionalLightData>();
        bulbHD.SetIntensity(lumens, LightUnit.Lumen);
        bulbHD.range = range;
        if (onSwitch)
            AddToLamp(cell, bulbLight, bulb.GetComponent<MeshRenderer>());
    }

    /// <summary>
    /// Creates the wood material once per instance. It reuses fabric's shader, so fabric must
    /// already exist.
    /// </summary>
    private void EnsureWood()
    {
        if (wood != null)
            return;
        wood = NewMaterial(fabric.shader, "BagRoomOldWood", MakeOldWoodTexture(PosterSize), Color.white, 0.06f);
    }

    /// <summary>
    /// Plank grain running the same way across the whole wall, not one piece of grain per cube:
    /// wavy rings, a colder stain, lighter veins and thin knot streaks.
    /// </summary>
    private static Texture2D MakeOldWoodTexture(int size)
    {
        // Repeat wrap lets the grain tile across the wall. The true flag allocates mipmaps, which
        // Apply(true) at the end fills in.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "BagRoomOldWood", wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave };
        Color light = new Color(0.43f, 0.32f, 0.22f);
        Color grain = new Color(0.24f, 0.165f, 0.11f);
        Color blue = new Color(0.16f, 0.13f, 0.1f);
        // The fixed seed makes the knots and plank shades come out the same every time the texture
        // is built.
        System.Random rnd = new System.Random(1931);
        // knots: (start height, drift, start along, run length, strength)
        (float U, float V, float A, float B, float E)[] knots = new(float, float, float, float, float)[22];
        // Each knot draws a start height in 0–1, a drift in ±0.15, a start along in 0–1, a run
        // length of 0.1–0.45 and a strength of 0.25–0.75.
        for (int knotN = 0;knotN < knots.Length;knotN++) knots[knotN] = ((float)rnd.NextDouble(), ((float)rnd.NextDouble() - 0.5f) * 0.3f, (float)rnd.NextDouble(), 0.1f + (float)rnd.NextDouble() * 0.35f, 0.25f + (float)rnd.NextDouble() * 0.5f);
        // One random shade per pixel row, blended with its neighbour below to vary brightness from
        // board to board.
        float[] plankShade = new float[size];
        for (int plankIndex = 0;plankIndex < size;plankIndex++) plankShade[plankIndex] = (float)rnd.NextDouble();
        Color[] pixels = new Color[size * size];
        for (int uI = 0;uI < size;uI++)
            for (int v = 0;v < size;v++)
            {
                // u runs along the board (texture column) and y runs across it (texture row), both
                // in 0–1.
                float u = (float)uI / size, y = (float)v / size;
                // Three sine waves bend the rings by at most 0.05+0.025+0.012 = 0.087 of the
                // texture height. Every term has whole-number frequencies, so the pattern still
                // tiles.
                float displace =
                    0.05f * Mathf.Sin(2f * Mathf.PI * (2f * u + 0.3f)) +
                    0.025f * Mathf.Sin(2f * Mathf.PI * (5f * u + 3f * y)) +
                    0.012f * Mathf.Sin(2f * Mathf.PI * (11f * u));
                // Nine rings across the height. Cubing the value thins the dark bands; for
                // example, a mid value of 0.5 becomes 0.125.
                float mark = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (9f * (y + displace)));
                mark = Mathf.Pow(mark, 3f);
                float lengthGrain = Mathf.Lerp(plankShade[v], plankShade[(v + 1) % size], 0.5f) - 0.5f;
                // Even at the darkest ring the colour goes only 75% of the way from light to
                // grain.
                Color col = Color.Lerp(light, grain, mark * 0.75f);
                col *= 1f + lengthGrain * 0.12f;
                // a streak of colder wood wandering the length of the board
                float stain = 0.5f + 0.25f * Mathf.Sin(2f * Mathf.PI * (u + 2f * y)) * Mathf.Sin(2f * Mathf.PI * (3f * u - y + 0.2f))
                    + 0.25f * Mathf.Sin(2f * Mathf.PI * (2f * u + 3f * y + 0.6f));
                // The stain sum stays within 0–1. SmoothStep starts at 0.45, and at most half of
                // the cold colour is mixed in.
                col = Color.Lerp(col, blue, Mathf.SmoothStep(0.45f, 0.95f, stain) * 0.5f);
                // the odd vein lifter, grain answering grain
                float vein = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (3f * u + y + 0.1f)) * Mathf.Sin(2f * Mathf.PI * (u - 2f * y + 0.4f));
                // Veins lighten only where the product sits in the top fifth (above 0.8), by at
                // most 35%.
                col = Color.Lerp(col, light * 1.12f, Mathf.SmoothStep(0.8f, 1f, vein) * 0.35f);
                foreach (var knot in knots)
                {
                    // Distance past the knot's start along the board, wrapped so a knot can run
                    // off one edge and continue from the other.
                    float along = Mathf.Repeat(u - knot.A, 1f);
                    if (along > knot.B) continue;
                    // The streak's height drifts by V for each unit travelled along, wrapped into
                    // 0–1.
                    float centre = Mathf.Repeat(knot.U + knot.V * along, 1f);
                    float across = Mathf.Abs(y - centre);
                    // Wrapped vertical distance, converted to pixels. Only rows within 1.2 px are
                    // lightened; right on the centre the blend weight is E × 0.6.
                    across = Mathf.Min(across, 1f - across) * size;
                    if (across < 1.2f) col = Color.Lerp(col, light * 1.2f, (1f - across / 1.2f) * knot.E * 0.6f);
                }
                col.a = 1f;
                // Row-major layout: row v, column uI.
                pixels[v * size + uI] = col;
            }
        tex.SetPixels(pixels);
        tex.Apply(true);
        return tex;
    }

    private readonly Dictionary<ulong, (int, int)> beersHad = new Dictionary<ulong, (int, int)>();
    private readonly Dictionary<int, Calendar> calendars = new Dictionary<int, Calendar>();
    private readonly Dictionary<int, Chair> chairs = new Dictionary<int, Chair>();
    private int seatedCell = -1;
    private readonly Dictionary<int, BatteryBank> banks = new Dictionary<int, BatteryBank>();
    private readonly Dictionary<int, WallClock> clocks = new Dictionary<int, WallClock>();
    private readonly Dictionary<int, Lamp> lamps = new Dictionary<int, Lamp>();
    private readonly HashSet<int> bedMoved = new HashSet<int>();
    private readonly Dictionary<Collider, int> debugButtons = new Dictionary<Collider, int>();
    private readonly Dictionary<int, GameObject> rooms = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, Collider> exits = new Dictionary<int, Collider>();
    private readonly HashSet<int> occupied = new HashSet<int>();
    private readonly Dictionary<int, Fridge> fridges = new Dictionary<int, Fridge>();
    private readonly Dictionary<int, int> radioTuned = new Dictionary<int, int>();
    private readonly Dictionary<int, AudioSource> radios = new Dictionary<int, AudioSource>();
    private readonly Dictionary<int, Collider> radioColliders = new Dictionary<int, Collider>();
    private readonly Dictionary<int, bool> radioWasOn = new Dictionary<int, bool>();
    private readonly Dictionary<int, Home> homes = new Dictionary<int, Home>();
    private readonly Dictionary<int, float> homeLastUsed = new Dictionary<int, float>();
    private Material[] homeViewOn = Array.Empty<Material>();
    private Material[] homeViewOff = Array.Empty<Material>();
    private Material[] homePicture = Array.Empty<Material>();
    private readonly HashSet<int> homeDoorOpened = new HashSet<int>();
    private int lookingAtWardrobe = -1;
    private int hideCell = -1;
    private int hideIndex = -1;
    private readonly Dictionary<int, float> homeDarkAt = new Dictionary<int, float>();
    private int homePictureNext = 3;
    private readonly Dictionary<int, Lining> linings = new Dictionary<int, Lining>();
    private readonly Dictionary<int, float> liningLastUsed = new Dictionary<int, float>();
    private readonly List<GameObject> propTemplates = new List<GameObject>();
    private readonly Dictionary<int, int> liningLootDay = new Dictionary<int, int>();
    private readonly Dictionary<int, int> poolsLootDay = new Dictionary<int, int>();
    private readonly List<Vector3> lootSpotsBuilding = new List<Vector3>();
    private readonly Dictionary<int, GrabbableObject> homeKnives = new Dictionary<int, GrabbableObject>();
    private readonly Dictionary<int, NetworkObject> notes = new Dictionary<int, NetworkObject>();
    private readonly Dictionary<int, Coroutine> zipperOpening = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, Peephole> peepholes = new Dictionary<int, Peephole>();
    private int peekCell = -1;
    private readonly Dictionary<int, Pools> poolSpaces = new Dictionary<int, Pools>();
    private readonly Dictionary<int, float> poolsLastUsed = new Dictionary<int, float>();
    private readonly Dictionary<int, Wader> waders = new Dictionary<int, Wader>();
    private readonly HashSet<int> poolZip = new HashSet<int>();
    private readonly Dictionary<ulong, int> slotOfBag = new Dictionary<ulong, int>();
    /// <summary>
    /// slotOfBag and bagInSlot hold the same pairing in both directions, so any change to one must
    /// be mirrored in the other. The following eight-entry arrays share this size.
    /// </summary>
    private readonly ulong[] bagInSlot = new ulong[8];
    private readonly bool[] slotUsed = new bool[8];
    private readonly float[] slotLastUsed = new float[8];
    private readonly bool[] radioOff = new bool[8];
    private readonly bool[] lampOff = new bool[8];
    private readonly bool[] secretOpen = new bool[8];
    private readonly bool[] tunnelOpen = new bool[8];
    private readonly byte[] radioStation = new byte[8];
    private readonly Dictionary<ulong, SavedRoom> savedRooms = new Dictionary<ulong, SavedRoom>();
    private readonly Dictionary<int, Secret> secrets = new Dictionary<int, Secret>();
    private int cutSlot = -1;
    private readonly Dictionary<int, Transform> bulbPivots = new Dictionary<int, Transform>();
    private readonly Dictionary<int, BagMotion> motion = new Dictionary<int, BagMotion>();
    private readonly Dictionary<int, List<Collider>> shelves = new Dictionary<int, List<Collider>>();
    private readonly Dictionary<GrabbableObject, int> displayed = new Dictionary<GrabbableObject, int>();
    private readonly HashSet<GrabbableObject> keep = new HashSet<GrabbableObject>();
    private readonly List<GrabbableObject> stale = new List<GrabbableObject>();
    private readonly Dictionary<AudioSource, Relayed> relayed = new Dictionary<AudioSource, Relayed>();
    private readonly List<AudioSource> soundCandidates = new List<AudioSource>();
    private readonly List<AudioSource> extraSounds = new List<AudioSource>();
    private readonly Dictionary<AudioSource, PlayerControllerB> voiceOwners = new Dictionary<AudioSource, PlayerControllerB>();
    private readonly Dictionary<int, bool> audioOnlyCache = new Dictionary<int, bool>();
    private readonly List<(int, BeltBagItem)> nearbyBags = new List<(int, BeltBagItem)>();
    private readonly List<AudioSource> finished = new List<AudioSource>();
    private readonly Dictionary<PlayerControllerB, Vector3> fullSize = new Dictionary<PlayerControllerB, Vector3>();
    private readonly Dictionary<PlayerControllerB, float> fullStep = new Dictionary<PlayerControllerB, float>();
    private readonly Dictionary<PlayerControllerB, Coroutine> resizing = new Dictionary<PlayerControllerB, Coroutine>();
    private float noLeavingTipAt = -99f;
    private readonly Dictionary<int, Tape> tapes = new Dictionary<int, Tape>();
    /// <summary>
    /// Five entries, matching TapeFiles and tapeClips.
    /// </summary>
    private readonly bool[] tapeHeard = new bool[5];
    private int lookingAtTape = -1;
    private readonly Dictionary<int, Collider> tunnelDoors = new Dictionary<int, Collider>();

    private static readonly Color Ink = new Color(0.14f, 0.12f, 0.11f);
    private static readonly Mesh[] cobwebMeshes = new Mesh[4];
    private static readonly Color[] FairyColors = new Color[]
    {
        new Color(1f, 0.82f, 0.55f),
        new Color(1f, 0.55f, 0.18f),
        new Color(1f, 0.3f, 0.25f),
        new Color(0.45f, 1f, 0.45f),
        new Color(0.4f, 0.6f, 1f),
    };
    private static readonly string[] DebugNames = new string[] { "", "the lining", "the linen pools", "the fabric home" };

    private static int wornBagMask = -1;
    private static readonly Dictionary<InteractTrigger, BeltBagItem> triggerToBag = new Dictionary<InteractTrigger, BeltBagItem>();
    private static readonly List<BeltBagItem> allBags = new List<BeltBagItem>();

    /// <summary>
    /// Static mesh caches like this one and lenses outlive any single room and are keyed by the
    /// shape parameters.
    /// </summary>
    private static readonly Dictionary<Vector3, Mesh> tiledCubes = new Dictionary<Vector3, Mesh>();

    private static readonly CanKey[] DrinkPath = new[]
    {
        new CanKey(0.00f, 0.00f, 0.00f, 0.00f, 0.00f),
        new CanKey(0.30f, 0.13f, -0.15f, 0.34f, 0.00f),
        new CanKey(0.75f, 0.13f, -0.15f, 0.34f, 0.00f),
        new CanKey(1.10f, 0.02f, -0.06f, 0.15f, -80f),
        new CanKey(1.10f, 0.02f, -0.05f, 0.14f, -125f),
        new CanKey(1.35f, 0.17f, -0.16f, 0.34f, -20f),
        new CanKey(1.50f, 0.24f, -0.10f, 0.46f, -10f),
    };

    private static readonly Vector3 RightWrist = new Vector3(0.047f, -0.04f, -0.05f);

    private static readonly (string, string)[] Stations = new (string, string)[]
    {
        ("Lotuswaters.mp3", "Lotuswaters"),
        ("2004 Ur Mall.mp3", "2004 Ur Mall"),
        ("aquatic ambience.mp3", "aquatic ambience"),
        ("my thoughts are stored on a USB drive.mp3", "my thoughts are stored on a USB drive"),
    };
    /// <summary>
    /// One entry per station, in the same order as Stations.
    /// </summary>
    private static readonly AudioClip[] stationClips = new AudioClip[Stations.Length];

    private static readonly Vector2[] CushionButtons = new Vector2[]
    {
        new Vector2(0.3f, 0.25f),
        new Vector2(0.7f, 0.25f),
        new Vector2(0.14f, 0.5f),
        new Vector2(0.5f, 0.5f),
        new Vector2(0.86f, 0.5f),
        new Vector2(0.3f, 0.75f),
        new Vector2(0.7f, 0.75f),
    };
    private static readonly Color PresenceColour = new Color(0.78f, 0.62f, 0.6f);
    private static readonly Color PassedColour = new Color(0.82f, 0.85f, 0.88f);

    private static readonly string[] PropNames = new string[]
    {
        "Flashlight", "Pro-flashlight", "Shovel", "Walkie-talkie", "Lockpicker", "Boombox", "Stun grenade", "Spray paint",
        "TZP-Inhalant", "Zap gun", "Radar-booster", "Weed killer", "Key", "Jetpack", "Extension ladder",
    };
    private static readonly Color PoolsHaze = new Color(0.55f, 0.68f, 0.72f);

    private static readonly Dictionary<char, string> PouchGlyphs = new Dictionary<char, string>
    {
        ['M'] = "101111111101101",
        ['E'] = "111100110100111",
        ['A'] = "010101111101101",
        ['L'] = "100100100100111",
        ['R'] = "110101110101101",
        ['D'] = "110101101101110",
        ['Y'] = "101101010010010",
        ['T'] = "111010010010010",
        ['O'] = "010101101101010",
        ['N'] = "110101101101101",
        ['U'] = "101101101101111",
        ['1'] = "010110010010111",
        ['4'] = "101101111001001",
        ['-'] = "000000111000000",
        [','] = "000000000010100",
        [' '] = "000000000000000",
    };
    private static readonly Dictionary<BeltBagItem, float> bagOpenUntil = new Dictionary<BeltBagItem, float>();
    private static readonly Dictionary<(float, float, float, bool), Mesh> lenses = new Dictionary<(float, float, float, bool), Mesh>();
    private static readonly Vector3 HiddenItemPosition = new Vector3(3000f, -400f, 3000f);
    private static readonly float[] BoardTops = new float[] { 0.45f, 1.05f, 1.65f };
    /// <summary>
    /// The fourth entry has no file name, so the list must stay the same length as tapeClips and
    /// tapeHeard.
    /// </summary>
    private static readonly string[] TapeFiles = new string[] { "recording2.mp3", "recording.mp3", "recording3.mp3", null, "recording4.mp3" };
    private static readonly AudioClip[] tapeClips = new AudioClip[5];

    // ----- the vault -----
    //
    // The vault's profile is a circular arc of fixed radius whose crown sits at 4.6m, meeting
    // the 3.6m wall tops at |x| = 2.5m, extruded 5m deep with a gable at each end.

    private static float VaultRadius => 3.625f;
    /// <summary>
    /// 4.6 − 3.625 = 0.975. At x = ±2.5 the arc height is 0.975 + √(3.625² − 2.5²) = 0.975 + 2.625
    /// = 3.6, which lands exactly on the wall tops.
    /// </summary>
    private static float VaultCentreY => 4.6f - VaultRadius;
    private static float CrownHeight => 4.6f;

    /// <summary>Height of the vault's profile at a given X, the circular arc described above.</summary>
    private static float CeilingAt(float x)
    {
        // Outside the arc's span the profile is the flat wall top. At x = 0 the formula below
        // gives 0.975 + 3.625 = 4.6, the crown.
        if (Mathf.Abs(x) >= 2.5f) return 3.6f;
        float R = VaultRadius;
        return VaultCentreY + Mathf.Sqrt(R * R - x * x);
    }

    private void BuildVault(GameObject room, int layer)
    {
        // zEnd = 2.8, so the shell overhangs 0.3 past each 2.5 inner face. The gables fill those
        // 0.3-thick slabs at each end.
        float thick = 0.3f, zExt = 5f;
        float zEnd = zExt / 2f + thick;
        // VaultShell builds its mesh on the first call and returns that cached mesh afterwards,
        // whatever arguments are passed later.
        Solid(room, "Ceiling", VaultShell(zEnd, thick), layer);
        Solid(room, "GableBack", Gable(-zEnd, -zExt / 2f), layer);
        Solid(room, "GableFront", Gable(zExt / 2f, zEnd), layer);
    }

    /// <summary>
    /// The same mesh drives both rendering and the MeshCollider, so the shell and gables block
    /// movement exactly where they are drawn. fabric must be set before this runs.
    /// </summary>
    private void Solid(GameObject room, string name, Mesh mesh, int layer)
    {
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(room.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = fabric;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    private static Mesh VaultShell(float zEnd, float thickness)
    {
        if (vaultShell != null)
            return vaultShell;
        MeshBits bits = new MeshBits();
        float R = VaultRadius, cy = VaultCentreY;
        // The angle is measured from straight up: 0 is the crown, and positive angles lean toward
        // +X.
        Vector3 On(float radius, float angle, float z) =>
            new Vector3(radius * Mathf.Sin(angle), cy + radius * Mathf.Cos(angle), z);
        // The half-angle at which the arc reaches x = 2.5: asin(2.5 / 3.625) ≈ 0.76 rad.
        float reach = Mathf.Asin(2.5f / R);
        for (int face = 0; face < 2; face++)
        {
            bool lower = face == 0;
            // Face 0 is the underside seen from the room, at radius R. Face 1 is the top,
            // thickness further out.
            float radius = lower ? R : R + thickness;
            // The second face's vertices follow the first's, so its quad indices are offset by
            // this count.
            int baseIndex = bits.Count;
            for (int n = 0; n <= VaultSegments; n++)
            {
                float angle = Mathf.Lerp(-reach, reach, n / (float)VaultSegments);
                // The inner face's normals point back toward the arc centre (into the room); the
                // outer face's point away from it.
                Vector3 normal = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * (lower ? -1f : 1f);
                // Arc length is used for U, so the fabric texture keeps the same scale over the
                // curve; V is the depth z.
                float u = radius * angle;
                bits.Add(On(radius, angle, -zEnd), normal, new Vector2(u, -zEnd));
                bits.Add(On(radius, angle, zEnd), normal, new Vector2(u, zEnd));
            }
            for (int n = 0; n < VaultSegments; n++)
            {
                // Each step adds two vertices, at -zEnd and +zEnd. Indices i and i+1 are one edge
                // of a strip, and i+2 and i+3 are the next edge.
                int i = baseIndex + n * 2;
                bits.Quad(i, i + 1, i + 3, i + 2, bits.Normal(i));
            }
        }
        // cap the two ends that meet the gables
        for (int side = -1; side <= 1; side += 2)
        {
            // End caps fill the ring between the inner and outer radius at ±zEnd and face outward
            // along Z.
            Vector3 outward = new Vector3(0f, 0f, side);
            for (int n = 0; n < VaultSegments; n++)
            {
                float a0 = Mathf.Lerp(-reach, reach, n / (float)VaultSegments);
                float a1 = Mathf.Lerp(-reach, reach, (n + 1) / (float)VaultSegments);
                bits.FlatQuad(On(R, a0, side * zEnd), On(R, a1, side * zEnd),
                    On(R + thickness, a1, side * zEnd), On(R + thickness, a0, side * zEnd), outward, true);
            }
        }
        // and the two cut edges down to the walls
        for (int side = -1; side <= 1; side += 2)
        {
            float a = side * reach;
            // This normal is the arc's tangent at the cut, pointing away from the crown, so each
            // side edge faces down toward its wall.
            Vector3 across = new Vector3(Mathf.Cos(a) * side, -Mathf.Sin(a) * side, 0f);
            bits.FlatQuad(On(R, a, -zEnd), On(R, a, zEnd),
                On(R + thickness, a, zEnd), On(R + thickness, a, -zEnd), across, false);
        }
        return vaultShell = bits.Build("BagRoomVault");
    }

    /// <summary>
    /// Gable end wall at one Z end: the strip from the wall tops up to the vault profile,
    /// flat-shaded like the ceiling's cut edges rather than smoothed.
    /// </summary>
    private static readonly Dictionary<float, Mesh> gables = new Dictionary<float, Mesh>();

    private static Mesh Gable(float z0, float z1)
    {
        // The null check also catches a cached mesh that has since been destroyed, since Unity
        // treats destroyed objects as null. The cache is keyed only by z0.
        if (gables.TryGetValue(z0, out Mesh cached) && cached != null)
            return cached;
        MeshBits bits = new MeshBits();
        float top = 3.6f;
        // Two faces make each gable a slab: the z0 face looks toward -Z and the z1 face toward +Z.
        // For Gable(-2.8, -2.5) the +Z face at -2.5 is the one facing into the room.
        for (int face = 0; face < 2; face++)
        {
            float z = face == 0 ? z0 : z1;
            Vector3 normal = new Vector3(0f, 0f, face == 0 ? -1f : 1f);
            for (int n = 0; n < VaultSegments; n++)
            {
                // The strips are evenly spaced in x, and each strip's top follows CeilingAt at its
                // two ends, rising from the 3.6 wall top to the arc.
                float x0 = Mathf.Lerp(-2.5f, 2.5f, n / (float)VaultSegments);
                float x1 = Mathf.Lerp(-2.5f, 2.5f, (n + 1) / (float)VaultSegments);
                bits.FlatQuad(new Vector3(x0, top, z), new Vector3(x1, top, z),
                    new Vector3(x1, CeilingAt(x1), z), new Vector3(x0, CeilingAt(x0), z), normal, true);
            }
        }
        return gables[z0] = bits.Build("BagRoomGable");
    }

    private static UnityEngine.Vector3 ZipperPoint(int cell)
    {
        // 1.4 up from the cell centre and 2.3 along +Z, which puts it 0.2 in front of the front
        // gable's inner face at 2.5.
        return CellCenter(cell) + new UnityEngine.Vector3(0f, 1.4f, 2.3f);
    }

    private void Zip(UnityEngine.Vector3 at, BeltBagItem bag)
    {
        // Clips are fetched once and then reused. If no belt bag with zip sounds can be found, the
        // call returns silently and the next call tries again.
        if (zipClips == null || zipClips.Length == 0)
        {
            if (bag == null) bag = UnityEngine.Object.FindObjectOfType<BeltBagItem>();
            if (bag == null || bag.unzipBagSFX == null || bag.unzipBagSFX.Length == 0) return;
            zipClips = bag.unzipBagSFX;
            FindSfxMixer(bag);
        }
        // The integer Random.Range excludes its upper bound, so any index in the array can be
        // picked.
        AudioClip clip = zipClips[UnityEngine.Random.Range(0, zipClips.Length)];
        if (clip == null) return;
        // Parked beside the hole it was opened at, spatial so the wearer gets the pan and falloff
        // (minDistance 1.5 keeps the full volume their own hand makes).
        GameObject zip = new GameObject("BagZip") { transform = { position = at } };
        AudioSource source = zip.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        // Full volume out to 1.5 m, fading linearly to silence at 12 m.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = 12f;
        source.dopplerLevel = 0f;
        source.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.PlayOneShot(clip, 0.9f);
        // A lower pitch plays the clip longer, so the lifetime is divided by pitch. For example, a
        // 1 s clip at pitch 0.94 lasts about 1.06 s, and the object is removed at about 1.26 s.
        UnityEngine.Object.Destroy(zip, clip.length / source.pitch + 0.2f);
    }
}
