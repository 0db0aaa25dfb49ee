/*
 * Holds the state shared by the partial PocketDimension behaviour. Per-instance dictionaries keyed
 * by cell or slot track the built interiors, their parts and their last-use times, and fixed
 * arrays of length MaxRooms hold per-slot flags. Static tables hold animation keys, colours, audio
 * file lists and caches of generated meshes and materials that every instance reuses. The helper
 * methods build materials, lathed vertex rings and placed primitives through Block, Round and
 * Group, and DropOthers destroys every built interior except the one cell given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DigitalRuby.ThunderAndLightning;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

#pragma warning disable CS0618

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        private readonly Dictionary<ulong, (int slot, int since)> beersHad = new();

        private readonly Dictionary<int, float> beerAdUntil = new();

        private readonly List<SlicedBuild> builds = new();
        private readonly Stopwatch buildClock = new();

        private readonly Dictionary<int, Cabin> cabins = new();
        private readonly Dictionary<int, float> cabinLastUsed = new();

        private readonly Dictionary<int, bool[]> curtainsDrawn = new();

        private readonly Dictionary<int, Calendar> calendars = new();

        private readonly Dictionary<int, Chair> chairs = new();
        /// <summary>
        /// Starts at -1, which no slot array can use as an index; lookingAtWardrobe, hideCell,
        /// hideIndex, peekCell, cutSlot and lookingAtTape start the same way.
        /// </summary>
        private int seatedCell = -1;

        private readonly Dictionary<int, BatteryBank> banks = new();

        private readonly Dictionary<int, WallClock> clocks = new();
        private readonly Dictionary<int, Lamp> lamps = new();
        private readonly HashSet<int> bedMoved = new();

        private readonly Dictionary<Collider, int> debugButtons = new();

        private readonly Dictionary<int, GameObject> rooms = new();

        private readonly Dictionary<int, Collider> exits = new();

        private readonly HashSet<int> occupied = new();

        private readonly Dictionary<int, Fridge> fridges = new();

        private readonly Dictionary<int, int> radioTuned = new();
        private readonly Dictionary<int, AudioSource> radios = new();
        private readonly Dictionary<int, Collider> radioColliders = new();
        private readonly Dictionary<int, bool> radioWasOn = new();

        /// <summary>
        /// Lit stays null until the dial's lit state has been set once.
        /// </summary>
        private readonly Dictionary<int, (Renderer Dial, Transform Needle, bool? Lit)> radioDials = new();

        /// <summary>
        /// Starts at -99 seconds, well before Time.time, which begins at zero, so any elapsed-time
        /// check against it reads as long past; noLeavingTipAt starts the same way.
        /// </summary>
        private float powerOnAt = -99f;

        private readonly Dictionary<int, FairyString> fairies = new();

        private readonly Dictionary<int, List<Collider>> globeStands = new();
        private readonly Dictionary<int, GameObject> standGlobes = new();
        private readonly HashSet<Collider> standGlobeColliders = new();

        private readonly Dictionary<int, Home> homes = new();
        private readonly Dictionary<int, float> homeLastUsed = new();

        private Material[] homeViewOn = Array.Empty<Material>();
        private Material[] homeViewOff = Array.Empty<Material>();
        private Material[] homePicture = Array.Empty<Material>();
        private readonly HashSet<int> homeDoorOpened = new();
        private int lookingAtWardrobe = -1;

        private int hideCell = -1;
        private int hideIndex = -1;

        private readonly Dictionary<int, float> homeDarkAt = new();

        private int homePictureNext = 3;

        private readonly Dictionary<ulong, NetworkObject> lanternFor = new();

        private readonly Dictionary<int, Lining> linings = new();
        private readonly Dictionary<int, float> liningLastUsed = new();

        private readonly List<GameObject> propTemplates = new();
        private readonly List<Item> propItems = new();
        private readonly List<(Item item, Vector3 local)> realPropsBuilding = new();
        /// <summary>
        /// Starts from the PocketFogPath constant.
        /// </summary>
        private float pocketFogNow = PocketFogPath;
        private readonly Dictionary<int, int> liningLootDay = new();
        private readonly Dictionary<int, int> poolsLootDay = new();
        private readonly List<Vector3> lootSpotsBuilding = new();

        private readonly Dictionary<int, GrabbableObject> homeKnives = new();

        private readonly Dictionary<int, NetworkObject> notes = new();

        private readonly Dictionary<int, Coroutine> zipperOpening = new();

        private readonly Dictionary<int, int> patchworkHealth = new();
        private readonly Dictionary<int, int> patchworkDeadOn = new();
        private readonly Dictionary<ulong, int> facilityHealth = new();

        private readonly Dictionary<int, Peephole> peepholes = new();
        private int peekCell = -1;

        private readonly Dictionary<int, Pocket> pockets = new();
        private readonly Dictionary<int, float> pocketLastUsed = new();
        private readonly HashSet<int> pocketZip = new();

        private readonly List<Vector3> pocketGiantSpots = new();

        private readonly Dictionary<int, Pools> poolSpaces = new();
        private readonly Dictionary<int, float> poolsLastUsed = new();
        private readonly Dictionary<int, Wader> waders = new();
        private readonly HashSet<int> poolZip = new();

        private readonly Dictionary<ulong, int> slotOfBag = new();
        /// <summary>
        /// These per-slot arrays are all sized MaxRooms, so any slot index written into slotOfBag
        /// must lie between 0 and MaxRooms - 1.
        /// </summary>
        private readonly ulong[] bagInSlot = new ulong[MaxRooms];
        private readonly bool[] slotUsed = new bool[MaxRooms];
        private readonly float[] slotLastUsed = new float[MaxRooms];
        private readonly bool[] radioOff = new bool[MaxRooms];
        private readonly bool[] lampOff = new bool[MaxRooms];

        private readonly bool[] secretOpen = new bool[MaxRooms];

        private readonly bool[] tunnelOpen = new bool[MaxRooms];

        private readonly byte[] radioStation = new byte[MaxRooms];

        /// <summary>
        /// Static, so the three pine meshes are shared by every instance instead of being built per
        /// room.
        /// </summary>
        private static readonly UnityEngine.Mesh[] pineMeshes = new UnityEngine.Mesh[3];

        private readonly Dictionary<ulong, SavedRoom> savedRooms = new();
        private readonly Dictionary<int, Secret> secrets = new();
        private int cutSlot = -1;
        private readonly Dictionary<int, Transform> bulbPivots = new();
        /// <summary>
        /// Of these five poses, only MugLips and MugSip have a non-zero fourth value.
        /// </summary>
        private static readonly MugKey MugHidden = new(0.17f, -0.48f, 0.36f, 0f);
        private static readonly MugKey MugHold = new(0.06f, -0.2f, 0.4f, 0f);
        private static readonly MugKey MugRest = new(0.17f, -0.22f, 0.36f, 0f);
        private static readonly MugKey MugLips = new(0.03f, -0.085f, 0.16f, -48f);
        private static readonly MugKey MugSip = new(0.025f, -0.075f, 0.15f, -60f);

        private static readonly Vector3 MugWrist = new(0.085f, -0.03f, -0.035f);
        private readonly Dictionary<int, BagMotion> motion = new();
        private static readonly Vector3 KettleSpoutTip = new(0.161f, 0.14f, 0f);
        private readonly Dictionary<int, List<Collider>> shelves = new();
        private readonly Dictionary<GrabbableObject, int> displayed = new();
        private readonly HashSet<GrabbableObject> keep = new();
        private readonly List<GrabbableObject> stale = new();
        private readonly Dictionary<AudioSource, Relayed> relayed = new();
        private readonly List<AudioSource> soundCandidates = new();
        private readonly List<AudioSource> extraSounds = new();
        private readonly Dictionary<AudioSource, PlayerControllerB> voiceOwners = new();
        private readonly Dictionary<int, bool> audioOnlyCache = new();
        private readonly List<(int slot, BeltBagItem bag)> nearbyBags = new();
        private readonly List<AudioSource> finished = new();
        private readonly Dictionary<PlayerControllerB, Vector3> fullSize = new();
        private readonly Dictionary<PlayerControllerB, float> fullStep = new();

        private readonly Dictionary<PlayerControllerB, Coroutine> resizing = new();
        private readonly Dictionary<int, (bool[,] solid, bool[,] red)> liningMazes = new();
        /// <summary>
        /// The first colour has the same value as LanternWarm.
        /// </summary>
        private static readonly Color[] FairyColors = { new(1f, 0.82f, 0.55f), new(1f, 0.55f, 0.18f), new(1f, 0.3f, 0.25f), new(0.45f, 1f, 0.45f), new(0.4f, 0.6f, 1f) };
        private float noLeavingTipAt = -99f;
        private readonly Dictionary<int, Tape> tapes = new();

        /// <summary>
        /// Both arrays have nine entries, matching the lengths of TapeFiles and tapeClips, so one
        /// index addresses the same tape in all four.
        /// </summary>
        private readonly bool[] tapeHeard = new bool[9];
        private readonly bool[] tapeFound = new bool[9];
        private int lookingAtTape = -1;
        private readonly Dictionary<int, Collider> tunnelDoors = new();

        private static readonly Color Ink = new(0.14f, 0.12f, 0.11f);
        /// <summary>
        /// Named entries run from index 1 to 4.
        /// </summary>
        private static readonly string[] DebugNames = { "", "the lining", "the linen pools", "the fabric home", "the pocket" };
        /// <summary>
        /// Starts at -1, which as an int bit mask has every bit set.
        /// </summary>
        private static int wornBagMask = -1;
        private static readonly Dictionary<InteractTrigger, BeltBagItem> triggerToBag = new();
        private static readonly List<BeltBagItem> allBags = new();
        /// <summary>
        /// Dictionary lookups use Vector3.Equals, which compares components exactly, so sizes that
        /// differ only by float rounding each get their own cached mesh.
        /// </summary>
        private static readonly Dictionary<Vector3, Mesh> tiledCubes = new();
        /// <summary>
        /// DrinkKeyTime adds a stretch to keys 4 to 6 only. Keys 3 and 4 are built with the same
        /// first value, so any stretch opens a gap of that length between them.
        /// </summary>
        private static readonly CanKey[] DrinkPath =
        {
            new(0f, 0f, 0f, 0f, 0f),
            new(0.3f, 0.13f, -0.15f, 0.34f, 0f),
            new(0.75f, 0.13f, -0.15f, 0.34f, 0f),
            new(1.1f, 0.02f, -0.06f, 0.15f, -80f),
            new(1.1f, 0.02f, -0.05f, 0.14f, -125f),
            new(1.35f, 0.17f, -0.16f, 0.34f, -20f),
            new(1.5f, 0.24f, -0.1f, 0.46f, -10f)
        };
        private static readonly Vector3 RightWrist = new(0.047f, -0.04f, -0.05f);
        private static readonly Color RocketRed = new(0.6f, 0.13f, 0.1f);
        private static readonly (string File, string Name)[] Stations =
        {
            ("Lotuswaters.mp3", "Lotuswaters"),
            ("2004 Ur Mall.mp3", "2004 Ur Mall"),
            ("aquatic ambience.mp3", "aquatic ambience"),
            ("my thoughts are stored on a USB drive.mp3", "my thoughts are stored on a USB drive"),
            ("lease.mp3", "lease"),
            ("miieditor.mp3", "miieditor")
        };
        /// <summary>
        /// Filled by index in parallel with Stations, so entry i holds the clip for
        /// Stations[i].File.
        /// </summary>
        private static readonly AudioClip[] stationClips = new AudioClip[Stations.Length];
        /// <summary>
        /// Seven points with every coordinate between 0 and 1, in rows at 0.25, 0.5 and 0.75
        /// holding two, three and two points.
        /// </summary>
        private static readonly Vector2[] CushionButtons = { new(0.3f, 0.25f), new(0.7f, 0.25f), new(0.14f, 0.5f), new(0.5f, 0.5f), new(0.86f, 0.5f), new(0.3f, 0.75f), new(0.7f, 0.75f) };
        private static readonly Color PowerColour = new(0.95f, 0.76f, 0.48f);
        private static readonly Dictionary<Material, Material> seeThrough = new();
        private static readonly Color PresenceColour = new(0.78f, 0.62f, 0.6f);
        private static readonly Color PassedColour = new(0.82f, 0.85f, 0.88f);
        internal static readonly Color LanternWarm = new(1f, 0.82f, 0.55f);
        private static readonly string[] PropNames = { "Flashlight", "Pro-flashlight", "Shovel", "Walkie-talkie", "Lockpicker", "Boombox", "Stun grenade", "Spray paint", "TZP-Inhalant", "Zap gun", "Radar-booster", "Weed killer", "Key", "Jetpack", "Extension ladder" };
        private static readonly Color PoolsHaze = new(0.55f, 0.68f, 0.72f);
        /// <summary>
        /// Each listed character maps to a string of fifteen 0/1 characters. A lookup for a
        /// character not listed here finds no entry.
        /// </summary>
        private static readonly Dictionary<char, string> PouchGlyphs = new()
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
            [' '] = "000000000000000"
        };
        private static readonly Dictionary<BeltBagItem, float> bagOpenUntil = new();
        /// <summary>
        /// Keyed by three floats and a flag compared exactly, so one mesh is cached per distinct
        /// parameter set.
        /// </summary>
        private static readonly Dictionary<(float, float, float, bool), Mesh> lenses = new();
        private static readonly List<Transform> strayGlows = new();
        private static readonly Vector3 HiddenItemPosition = new(3000f, -400f, 3000f);
        private static readonly float[] BoardTops = { 0.45f, 1.05f, 1.65f };
        /// <summary>
        /// Index 3 holds null, so that tape has no file name; anything loading clips from this
        /// array has to skip it.
        /// </summary>
        private static readonly string[] TapeFiles = { "recording2.mp3", "recording1.mp3", "recording4.mp3", null, "recording8.mp3", "recording3.mp3", "recording5.mp3", "recording6.mp3", "recording7.mp3" };
        private static readonly AudioClip[] tapeClips = new AudioClip[9];
        private static readonly Vector3 CassetteAt = new(0.0036f, -0.0461f, 0.0298f);
        private static readonly Dictionary<float, Mesh> gables = new();

        /// <summary>
        /// With a texture the tint is white, so the texture shows its own colours; without one, c
        /// becomes the colour. For example, SolidMaterial(s, "Wood", brown, 0.2f) gives a brown
        /// untextured material.
        /// </summary>
        private static Material SolidMaterial(Shader shader, string name, Color c, float smooth, Texture2D tex = null)
        {
            return NewMaterial(shader, name, tex, tex != null ? Color.white : c, smooth);
        }

        /// <summary>
        /// Uses a fixed smoothness of 0.3. The emissive colour is set only when the shader has an
        /// _EmissiveColor property.
        /// </summary>
        private static Material GlowMaterial(Shader shader, string name, Color c, Color glow)
        {
            Material m = NewMaterial(shader, name, null, c, 0.3f);
            if (m.HasProperty("_EmissiveColor"))
            {
                m.SetColor("_EmissiveColor", glow);
            }
            try
            {
                // HDMaterial.ValidateMaterial lets HDRP update the material's keywords for the
                // changed properties. Any exception it throws is swallowed, so the material is
                // returned either way.
                HDMaterial.ValidateMaterial(m);
            }
            catch
            {
            }
            return m;
        }

        /// <summary>
        /// For each neighbouring pair of profile points, adds two fresh rings of 29 vertices (28
        /// segments plus a repeated seam vertex at a full turn) and 56 triangles. Indices start at
        /// verts.Count, so the rings can be appended to lists that already hold other geometry. A
        /// three-point profile adds 116 vertices and 336 triangle indices, and a profile with fewer
        /// than two points adds nothing.
        /// </summary>
        private static void LatheRings(List<Vector3> verts, (float r, float y)[] profile, List<int> tris)
        {
            for (int i = 0; i + 1 < profile.Length; i++)
            {
                int start = verts.Count;
                for (int k = 0; k < 2; k++)
                {
                    for (int j = 0; j <= 28; j++)
                    {
                        float angle = j / 28f * Mathf.PI * 2f;
                        (float r, float y) p = profile[i + k];
                        verts.Add(new Vector3(Mathf.Cos(angle) * p.r, p.y, Mathf.Sin(angle) * p.r));
                    }
                }
                for (int j = 0; j < 28; j++)
                {
                    int a = start + j;
                    // Adding 29 steps from vertex a on the lower ring to the vertex at the same
                    // angle on the upper ring.
                    int b = a + 28 + 1;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            }
        }

        private static readonly Mesh[] cobwebMeshes = new Mesh[4];
        /// <summary>
        /// For keys 0 to 3 returns the key's own time; for keys 4 to 6 adds the stretch. With a
        /// stretch of 0.5, key 3 is unchanged while keys 4, 5 and 6 each move 0.5 later.
        /// </summary>
        private static float DrinkKeyTime(int k, float stretch)
        {
            return DrinkPath[k].Time + (k > 3 ? stretch : 0f);
        }

        /// <summary>
        /// Gives 0 at t = 0 and t = 1, and 1 at t = 0.5. It stays near 1 across the middle and
        /// falls steeply at the ends: t = 0.25 gives 1 - 0.0625 = 0.9375. It goes negative outside
        /// 0 to 1; t = 1.5 gives -15.
        /// </summary>
        internal static float Plateau(float t)
        {
            return 1f - Mathf.Pow(Mathf.Abs(2f * t - 1f), 4f);
        }

        /// <summary>
        /// Places the ceiling light at local height zero under root; the layer is passed through
        /// unchanged.
        /// </summary>
        private void HomeLamp(GameObject root, float x, float z, float lumen, int layer)
        {
            HomeCeilingLight(root, new Vector3(x, 0f, z), lumen, layer);
        }
        /// <summary>
        /// Parents to parent when one is given, otherwise to g. The piece never collides, casts no
        /// shadow, and its local rotation is replaced by the given angles.
        /// </summary>
        private static GameObject PanelPiece(GameObject g, int layer, string name, Vector3 at, Vector3 size, Material m, float tiltX = 0f, float yaw = 0f, float roll = 0f, GameObject parent = null)
        {
            GameObject go = Block(parent ?? g, name, at, size, m, layer, false);
            go.transform.localRotation = Quaternion.Euler(tiltX, yaw, roll);
            NoShadow(go);
            return go;
        }

        private static GameObject RodPiece(GameObject g, int layer, string name, Vector3 at, float radius, float length, Material m, Vector3 euler)
        {
            // Uses 2 × radius for x and z and length / 2 for y. This matches Unity's built-in
            // cylinder, which is one unit wide and two units tall, if Round applies this size as
            // the scale. Radius 0.05 and length 1 give (0.1, 0.5, 0.1).
            GameObject go = Round(g, name, at, new Vector3(radius * 2f, length / 2f, radius * 2f), PrimitiveType.Cylinder, m, layer);
            go.transform.localRotation = Quaternion.Euler(euler);
            NoShadow(go);
            return go;
        }

        /// <summary>
        /// Returns the cell's recorded dark time plus 20 seconds; 20 is the same value SleepDelay
        /// returns. Dark at 100 gives 120. With no entry, the current time is used, so at time 50
        /// it returns 70, and the result keeps moving with each call.
        /// </summary>
        private float SleepAt(int cell)
        {
            float t;
            return (homeDarkAt.TryGetValue(cell, out t) ? t : Time.time) + 20f;
        }

        internal static float SleepDelay()
        {
            return 20f;
        }

        /// <summary>
        /// Changes only the alpha of _BaseColor and keeps the RGB. Null materials and those without
        /// that property are skipped.
        /// </summary>
        private static void FadeAll(IEnumerable<Material> fading, float alpha)
        {
            foreach (Material m in fading)
            {
                if (m != null && m.HasProperty("_BaseColor"))
                {
                    Color c = m.GetColor("_BaseColor");
                    c.a = alpha;
                    m.SetColor("_BaseColor", c);
                }
            }
        }

        /// <summary>
        /// At u = 0 the base is black and emissive is zero; at u = 1 both reach their targets.
        /// Color.Lerp clamps u to 0–1, but the emissive product does not, so u above 1 brightens
        /// emissive past emissiveTo.
        /// </summary>
        private static void FadeToward(Material fading, bool hasBase, Color baseTo, bool hasEmissive, Color emissiveTo, float u)
        {
            if (hasBase)
            {
                fading.SetColor("_BaseColor", Color.Lerp(Color.black, baseTo, u));
            }
            if (hasEmissive)
            {
                fading.SetColor("_EmissiveColor", emissiveTo * u);
            }
        }

        /// <summary>
        /// Places the group at floor height zero under root, turned by yaw.
        /// </summary>
        private static GameObject HomePiece(GameObject root, string name, float x, float z, float yaw, int layer)
        {
            return Group(root, name, new Vector3(x, 0f, z), yaw, layer);
        }

        /// <summary>
        /// Only non-colliding blocks have their shadows turned off; colliding blocks keep the
        /// defaults.
        /// </summary>
        private static GameObject BlockPiece(GameObject g, int layer, string name, Vector3 at, Vector3 size, Material m, bool collide = false)
        {
            GameObject go = Block(g, name, at, size, m, layer, collide);
            if (!collide)
            {
                NoShadow(go);
            }
            return go;
        }

        private static void PaperMark(GameObject paper, int layer, string name, Vector3 at, Vector3 size, Material m, float yaw = 0f)
        {
            // Raised by 0.0015 above the paper's surface so the mark does not z-fight with it.
            GameObject go = Block(paper, name, at + new Vector3(0f, 0.0015f, 0f), size, m, layer, false);
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            NoShadow(go);
        }

        /// <summary>
        /// Keeps only the entry for cell mine, destroying the root objects of all the others and
        /// removing their entries from both dictionaries. A null root is skipped but its entries
        /// are still removed. If mine has no entry, everything is dropped, and the used entry for
        /// mine is left untouched.
        /// </summary>
        internal static void DropOthers<T>(Dictionary<int, T> built, Dictionary<int, float> used, int mine, Func<T, GameObject> root)
        {
            // The keys are copied first because removing entries while enumerating Dictionary.Keys
            // throws InvalidOperationException.
            foreach (int cell in new List<int>(built.Keys))
            {
                if (cell == mine)
                {
                    continue;
                }
                GameObject r = root(built[cell]);
                if (r != null)
                {
                    UnityEngine.Object.Destroy(r);
                }
                built.Remove(cell);
                used.Remove(cell);
            }
        }

        /// <summary>
        /// depth is shared through ref, and each stroke moves it 0.00005 further along -z. Starting
        /// from 0, the first stroke sits at z = -0.00005 and the second at -0.0001, so later
        /// strokes lie in front of earlier ones instead of sharing a plane.
        /// </summary>
        private static void SprayStroke(GameObject parent, int layer, ref float depth, Vector2 p, Vector2 size, float angle)
        {
            depth += 0.00005f;
            GameObject g = Block(parent, "Paint", new Vector3(p.x, p.y, -depth), new Vector3(size.x, size.y, 0.002f), sprayGreen, layer, false);
            g.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            NoShadow(g);
        }
        /// <summary>
        /// Pivot and anchors sit at the top centre of the card, so y is measured from the card's
        /// top edge. With y = -40, the row's top edge sits 40 units below the card's top.
        /// </summary>
        private static RectTransform CardRow(GameObject card, string name, Vector2 size, float y)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(card.transform, false);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = new Vector2(0f, y);
            return rt;
        }
        /// <summary>
        /// NextDouble returns a value in [0, 1), so the result falls in [a, b). Pr(rng, 2, 5) with
        /// 0.5 drawn gives 3.5, and b less than a simply reverses the range.
        /// </summary>
        private float Pr(System.Random rng, float a, float b)
        {
            return a + (float)rng.NextDouble() * (b - a);
        }

        /// <summary>
        /// Takes the mesh from the object's MeshFilter, so the object needs one. The same object is
        /// returned so the call can wrap a creation call.
        /// </summary>
        internal static GameObject WithMeshCollider(GameObject go)
        {
            MeshCollider c = go.AddComponent<MeshCollider>();
            c.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
    }
}
