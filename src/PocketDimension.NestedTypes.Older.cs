/*
 * Declares the plain data holders the pocket dimension keeps for its props, such as calendars,
 * lamps, fridges, closets, homes and visits. It also holds a builder that turns sagging strands
 * into one double-sided cobweb mesh, and small static helpers that add named parts under a parent
 * object. The layout helpers share a LayoutContext: a main random stream, a separate jitter
 * stream, a list of claimed floor rectangles and a list of water areas. BuildPool uses them to lay
 * out a pool room inside a grid rectangle, and the order of its draws from plan.Rng decides the
 * whole layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using TMPro;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        sealed class Calendar
        {
            public Renderer[] Boxes;
            public GameObject[] Crosses;
            public TextMeshPro Title;
            public TextMeshPro Footer;
            public string Shown = "";
        }

        sealed class Chair
        {
            public Transform Root;
            public readonly List<Collider> Colliders = new List<Collider>();
        }

        sealed class BatteryBank
        {
            public GameObject Root;
            public Renderer[] Leds;
            public Light Glow;
        }

        sealed class WallClock { public Transform Hour, Minute; }

        /// <summary>
        /// Collects vertices, normals and triangle indices from any number of strands into shared
        /// lists, and Build turns them into a single mesh. The facing vector is the web plane's
        /// normal: it tilts the sag and sets the ribbon's width direction.
        /// </summary>
        sealed class WebBuilder
        {
            readonly Vector3 facing;
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<int> triangles = new List<int>();

            public WebBuilder(Vector3 facing) { this.facing = facing; }

            // One sagging strand: 6 segments, drawn for both faces.
            public void Thread(Vector3 p, Vector3 q, float sag)
            {
                // The droop points mostly down and slightly against facing, scaled by sag times
                // length. The factor 4t(1-t) is 0 at both ends and 1 at the midpoint, so the ends
                // stay fixed. Example: length 2 and sag 0.1 give a droop of 0.2; the midpoint
                // moves 0.2 and the point at t=1/6 moves about 0.111.
                float length = Vector3.Distance(p, q);
                Vector3 droop = (Vector3.down * 0.6f - facing * 0.4f).normalized * (sag * length);
                var points = new Vector3[7];
                for (int i = 0; i <= 6; i++)
                {
                    float t = i / 6f;
                    points[i] = Vector3.Lerp(p, q, t) + droop * (4f * t * (1f - t));
                }
                // Each face gets its own copy of the vertices so that it can carry its own normal,
                // +facing or -facing.
                for (int side = 0; side < 2; side++)
                {
                    Vector3 normal = side == 0 ? facing : -facing;
                    // rim is the index of this pass's first vertex. Point i owns vertices rim+2i
                    // and rim+2i+1.
                    int rim = vertices.Count;
                    for (int i = 0; i <= 6; i++)
                    {
                        // The tangent is taken from the neighbouring points and clamped at the
                        // ends, so point 0 uses points[1]-points[0] and point 6 uses
                        // points[6]-points[5].
                        Vector3 along = points[Mathf.Min(i + 1, 6)] - points[Mathf.Max(i - 1, 0)];
                        // The offset is perpendicular to both facing and the tangent, which keeps
                        // the ribbon flat in the web plane. Its half-width of 0.00125 makes the
                        // ribbon 0.0025 wide.
                        Vector3 ring = Vector3.Cross(facing, along).normalized * 0.00125f;
                        vertices.Add(points[i] - ring);
                        vertices.Add(points[i] + ring);
                        normals.Add(normal);
                        normals.Add(normal);
                    }
                    for (int i = 0; i < 6; i++)
                    {
                        // The quad between points i and i+1 uses the four vertices j to j+3: the
                        // two edge vertices of point i, then the two of point i+1.
                        int j = rim + i * 2;
                        int j1 = j + 1, j2 = j + 2, j3 = j + 3;
                        // The first triangle's winding is tested against this side's normal and
                        // flipped if it disagrees. Each face then has the front-face orientation
                        // its normal implies, whichever way the strand runs.
                        if (Vector3.Dot(Vector3.Cross(vertices[j1] - vertices[j], vertices[j2] - vertices[j]), normal) >= 0f)
                        { triangles.AddRange(new[] { j, j1, j2, j1, j3, j2 }); }
                        else
                        { triangles.AddRange(new[] { j, j2, j1, j1, j2, j3 }); }
                    }
                }
            }

            /// <summary>
            /// With Unity's default 16-bit index format a mesh holds at most 65,535 vertices. At 28
            /// vertices per strand, that is 2,340 strands. All triangles go into submesh 0, so the
            /// mesh takes one material.
            /// </summary>
            public Mesh Build()
            {
                Mesh mesh = new Mesh();
                mesh.name = "BagRoomCobweb";
                // HideAndDontSave keeps the mesh out of the hierarchy and out of saved scenes.
                // Unity does not unload such objects on its own, so the holder has to destroy it.
                mesh.hideFlags = HideFlags.HideAndDontSave;
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        sealed class Lamp
        {
            public Light Light;
            public Renderer[] Glass;
            public Transform Lever;
            public Collider Switch;
            /// <summary>
            /// Nullable, so besides true and false it has a third state, null, which callers can
            /// test for.
            /// </summary>
            public bool? Shown;
            public readonly List<(Light, Renderer)> Others = new List<(Light, Renderer)>();
        }

        sealed class ClosetParts
        {
            public Transform Bed;
            public Vector3 BedHome;
            public readonly List<Collider> BedColliders = new List<Collider>();
            public Collider Hole;
            public Vector3 Return;
            public float ReturnYaw;
        }

        sealed class Visit
        {
            public BeltBagItem Bag;
            public Vector3 EntryPosition;
            public float EntryRotation;
            public bool EntryInFactory;
            public Vector3 BagPositionAtEntry;
        }

        /// <summary>
        /// One keyframe for a can: a time, the can top's position and a tilt, with the position
        /// built from three separate floats.
        /// </summary>
        readonly struct CanKey
        {
            public readonly float Time;
            public readonly Vector3 Top;
            public readonly float Tilt;
            public CanKey(float time, float x, float y, float z, float tilt)
            {
                Time = time; Top = new Vector3(x, y, z); Tilt = tilt;
            }
        }

        sealed class Fridge
        {
            public Transform Door;
            public readonly List<Collider> Colliders = new List<Collider>();
            public Light InsideLight;
            public GameObject TakenCan;
            public Vector3 Spot;
            public int Openers;
            public float Angle;
        }

        sealed class Home
        {
            public GameObject Root;
            public Transform FrontHinge;
            public readonly List<Collider> FrontDoor = new List<Collider>();
            public readonly List<HomeWindow> Windows = new List<HomeWindow>();
            public readonly List<(Light, HDAdditionalLightData, float)> Lights = new List<(Light, HDAdditionalLightData, float)>();
            public readonly List<(Renderer, Material)> Glows = new List<(Renderer, Material)>();
            public readonly List<HomeWardrobe> Wardrobes = new List<HomeWardrobe>();
            public readonly List<AudioSource> Clocks = new List<AudioSource>();
            public readonly List<(Light, Renderer, Material)> Lamps = new List<(Light, Renderer, Material)>();
            public readonly List<Renderer> Voids = new List<Renderer>();
            public (Light, Renderer) Glowstick;
            public Collider Doorway;
            public Transform FrontWall;
            public float DoorX, DoorZ;
            public StalkerWalk Hunter;
            public Vector3[] HunterOut;
            public UnityEngine.AI.NavMeshDataInstance Nav;
            public bool Dark, Black, Passed, Hunted;
        }

        readonly struct Gap
        {
            public readonly GapKind Kind;
            public readonly float At, Width, Bottom, Top;
            public readonly float Into;

            /// <summary>
            /// Into is optional and defaults to 1 when callers leave it out.
            /// </summary>
            public Gap(GapKind kind, float at, float width, float bottom, float top, float into = 1f)
            {
                Kind = kind; At = at; Width = width; Bottom = bottom; Top = top; Into = into;
            }
        }

        sealed class Lining
        {
            public GameObject Root;
            public Collider Door;
            public ClosetParts Closet;
        }

        sealed class Peephole
        {
            public Collider Pull;
            public Transform PullPiece;
            public GameObject ClosedTeeth;
            public GameObject Open;
            public Renderer View;
            public Vector3 PullClosed, PullOpen;
        }

        // What a room's furnishing shares: its root, random streams, claimed floor and water.
        sealed class LayoutContext
        {
            /// <summary>
            /// Rng drives every layout choice, while Spots is read only by Jitter, so jitter draws
            /// never shift the Rng sequence. Taken holds claimed floor rectangles in root-local x
            /// and z, where a Rect's y is the z axis. Waters holds world-space water areas with
            /// their surface heights.
            /// </summary>
            public GameObject Root;
            public int Layer;
            public System.Random Rng;
            public System.Random Spots;
            public List<Rect> Taken;
            public List<(Rect, float)> Waters;
            public Vector3 Origin;
            public float Cell, Half, Wall, Depth, Height;
        }

        /// <summary>
        /// Lays a run of length len along x or along z, with the height always on y. Example:
        /// RunSize(1, 0.2, false, 3) gives (0.2, 1, 3).
        /// </summary>
        static Vector3 RunSize(float h, float deep, bool alongX, float len)
        {
            return alongX ? new Vector3(len, h, deep) : new Vector3(deep, h, len);
        }

        static GameObject Piece(GameObject g, int layer, string name, Vector3 at, Vector3 size, Material m,
            float tiltX = 0f, float yaw = 0f, float roll = 0f, GameObject parent = null)
        {
            // The part goes under parent when one is given, otherwise under g, and the collide
            // flag passed is false. The rotation set next replaces its local rotation.
            GameObject piece = Block(parent ?? g, name, at, size, m, layer, false);
            piece.transform.localRotation = Quaternion.Euler(tiltX, yaw, roll);
            NoShadow(piece);
            return piece;
        }

        static GameObject Rod(GameObject g, int layer, string name, Vector3 at, float radius, float length, Material m, Vector3 euler)
        {
            // The size follows Unity's cylinder primitive, which is 2 units tall and 1 unit
            // across. That is why the length is halved and the radius doubled.
            GameObject rod = Round(g, name, at, new Vector3(radius * 2f, length / 2f, radius * 2f), PrimitiveType.Cylinder, m, layer);
            rod.transform.localRotation = Quaternion.Euler(euler);
            NoShadow(rod);
            return rod;
        }

        float HuntDeadline(int cell)
        {
            // Gives 20 seconds after the time recorded in homeDarkAt for this cell, or 20 seconds
            // from now if the cell has no entry. Example: a home that went dark at 100 gives 120.
            return (homeDarkAt.TryGetValue(cell, out float since) ? since : Time.time) + 20f;
        }

        internal static float BreathingLength()
        {
            // The result is never below 20 seconds. A 35 s clip gives 35, a 12 s clip gives 20,
            // and with no clip the 10 s fallback is also raised to 20.
            return Mathf.Max(breathingClip != null ? breathingClip.length : 10f, 20f);
        }

        static GameObject Part(GameObject g, int layer, string name, Vector3 at, Vector3 size, Material m, bool collide = false)
        {
            GameObject part = Block(g, name, at, size, m, layer, collide);
            // Parts that collide keep their shadows. Only parts without colliders go through
            // NoShadow.
            if (!collide)
            {
                NoShadow(part);
            }
            return part;
        }

        static void Decal(GameObject sheet, int layer, string name, Vector3 at, Vector3 size, Material m, float yaw = 0f)
        {
            // The 0.0015 lift along the sheet's local y keeps the decal just above the surface it
            // lies on. Only yaw is applied.
            GameObject decal = Block(sheet, name, at + new Vector3(0f, 0.0015f, 0f), size, m, layer, false);
            decal.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            NoShadow(decal);
        }

        // Each stroke sits a hair in front of the last so overlaps never fight.
        static void Spray(GameObject g, int layer, ref float depth, Vector2 p, Vector2 size, float angle)
        {
            // depth is advanced before it is used, and it is passed by ref, so strokes on one
            // sheet must share the same variable. Example: from 0, the strokes sit at z -0.00005,
            // then -0.0001, and so on.
            depth += 5e-05f;
            GameObject stroke = Block(g, "Paint", new Vector3(p.x, p.y, -depth), new Vector3(size.x, size.y, 0.002f), sprayGreen, layer, false);
            stroke.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            NoShadow(stroke);
        }

        static RectTransform CardRow(Transform card, string name, Vector2 size, float y)
        {
            // SetParent with false keeps the new row's local values instead of preserving a world
            // position.
            var row = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            row.SetParent(card, false);
            var top = new Vector2(0.5f, 1f);
            row.pivot = top;
            // Pivot and both anchors sit at the top centre, so sizeDelta is the row's real size
            // and y is measured from the card's top edge; negative values move the row down.
            row.anchorMin = row.anchorMax = top;
            row.sizeDelta = size;
            row.anchoredPosition = new Vector2(0f, y);
            return row;
        }

        float Range(LayoutContext plan, float from, float to)
        {
            // Uniform in [from, to). Each call uses up one Rng draw.
            return from + (float)plan.Rng.NextDouble() * (to - from);
        }

        bool Chance(LayoutContext plan, double p)
        {
            // NextDouble lies in [0, 1), so p of 0 or less is never true and p of 1 or more is
            // always true. Each call uses up one draw whatever the result.
            return plan.Rng.NextDouble() < p;
        }

        void Reserve(LayoutContext plan, Vector3 center, Vector2 size)
        {
            // Claims the rectangle centred on center, with size.x along x and size.y along z,
            // without checking for overlaps.
            plan.Taken.Add(new Rect(center.x - size.x / 2f, center.z - size.y / 2f, size.x, size.y));
        }

        bool IsFree(LayoutContext plan, Rect area)
        {
            // Rect.Overlaps is strict, so rectangles that only share an edge count as free. An
            // empty Taken list frees everything.
            foreach (Rect taken in plan.Taken)
            {
                if (area.Overlaps(taken))
                {
                    return false;
                }
            }
            return true;
        }

        // Keeps the piece only where its footprint is still free; otherwise it is removed.
        bool TryPlace(LayoutContext plan, GameObject piece, float margin)
        {
            // FloorArea gives the footprint with margin, relative to the room root's world
            // position.
            Rect area = FloorArea(piece, plan.Root.transform.position, margin);
            if (!IsFree(plan, area))
            {
                // DestroyImmediate removes the piece at once, so callers must not use it after a
                // false result. A rejected piece still used up its random draws.
                UnityEngine.Object.DestroyImmediate(piece);
                return false;
            }
            plan.Taken.Add(area);
            return true;
        }

        bool TryPlaceAt(LayoutContext plan, GameObject piece, Vector3 localPoint, float size)
        {
            // Moves a point from the piece's local space into the root's local space and checks a
            // square of side size centred there. Example: a ladder checks a 0.9 square centred 0.3
            // behind its origin.
            Vector3 spot = plan.Root.transform.InverseTransformPoint(piece.transform.TransformPoint(localPoint));
            var area = new Rect(spot.x - size / 2f, spot.z - size / 2f, size, size);
            if (!IsFree(plan, area))
            {
                UnityEngine.Object.DestroyImmediate(piece);
                return false;
            }
            plan.Taken.Add(area);
            return true;
        }

        void AddWater(LayoutContext plan, Rect area, float surface)
        {
            // Converts by translation alone: the area's x and y gain Origin.x and Origin.z, and
            // the surface gains Origin.y. Example: x 2 with Origin (10, 0, 5) gives x 12.
            plan.Waters.Add((new Rect(area.x + plan.Origin.x, area.y + plan.Origin.z, area.width, area.height), plan.Origin.y + surface));
        }

        float Jitter(LayoutContext plan)
        {
            // Uniform in [-0.8, 0.8), drawn from Spots so it leaves the main layout stream
            // untouched.
            return (float)plan.Spots.NextDouble() * 1.6f - 0.8f;
        }

        void BuildPool(LayoutContext plan, RectInt r)
        {
            GameObject root = plan.Root;
            int layer = plan.Layer;
            float depth = plan.Depth;

            // Grid indices become root-local metres, centred by Half. The basin is inset by half a
            // wall plus 1.6 on every side. Example: Cell 4, Half 10, xMin 1, xMax 4 and Wall 0.4
            // give x0 -6, x1 6, px0 -4.2, px1 4.2 and a width of 8.4.
            float x0 = r.xMin * plan.Cell - plan.Half;
            float x1 = r.xMax * plan.Cell - plan.Half;
            float z0 = r.yMin * plan.Cell - plan.Half;
            float z1 = r.yMax * plan.Cell - plan.Half;
            float px0 = x0 + plan.Wall / 2f + 1.6f;
            float px1 = x1 - plan.Wall / 2f - 1.6f;
            float pz0 = z0 + plan.Wall / 2f + 1.6f;
            float pz1 = z1 - plan.Wall / 2f - 1.6f;
            float cx = (px0 + px1) / 2f;
            float cz = (pz0 + pz1) / 2f;
            float width = px1 - px0;
            float length = pz1 - pz0;

            // Deck around the basin, then its floor, liner and drain.
            float deck = depth + 0.3f;
            // The deck's top is at y 0. The front and back slabs span the full x range, while the
            // side slabs only cover the basin's length, so the corners are not covered twice.
            float deckY = -deck / 2f;
            Block(root, "Deck", new Vector3((x0 + x1) / 2f, deckY, (z0 + pz0) / 2f), new Vector3(x1 - x0, deck, pz0 - z0), poolTile, layer, true);
            Block(root, "Deck", new Vector3((x0 + x1) / 2f, deckY, (pz1 + z1) / 2f), new Vector3(x1 - x0, deck, z1 - pz1), poolTile, layer, true);
            Block(root, "Deck", new Vector3((x0 + px0) / 2f, deckY, cz), new Vector3(px0 - x0, deck, length), poolTile, layer, true);
            Block(root, "Deck", new Vector3((px1 + x1) / 2f, deckY, cz), new Vector3(x1 - px1, deck, length), poolTile, layer, true);
            // The pool floor's top sits at -depth. The liners go from there up to -0.04 and lie
            // 0.01 thick just inside each basin edge.
            Block(root, "PoolFloor", new Vector3(cx, -depth - 0.15f, cz), new Vector3(width, 0.3f, length), poolBlue, layer, true);

            float linerHeight = depth - 0.04f;
            float linerY = -depth + linerHeight / 2f;
            NoShadow(Block(root, "Liner", new Vector3(cx, linerY, pz0 + 0.005f), new Vector3(width, linerHeight, 0.01f), poolBlue, layer, false));
            NoShadow(Block(root, "Liner", new Vector3(cx, linerY, pz1 - 0.005f), new Vector3(width, linerHeight, 0.01f), poolBlue, layer, false));
            NoShadow(Block(root, "Liner", new Vector3(px0 + 0.005f, linerY, cz), new Vector3(0.01f, linerHeight, length), poolBlue, layer, false));
            NoShadow(Block(root, "Liner", new Vector3(px1 - 0.005f, linerY, cz), new Vector3(0.01f, linerHeight, length), poolBlue, layer, false));
            NoShadow(Block(root, "Drain", new Vector3(cx + width * 0.25f, -depth + 0.006f, cz), new Vector3(0.45f, 0.012f, 0.45f), radioGrille, layer, false));

            // The long axis decides the orientation of everything below; when width and length are
            // equal, x wins.
            bool alongX = width >= length;
            float run = alongX ? width : length;
            float across = alongX ? length : width;

            // The ramp sits at the shallow end, with a hand rail down one side.
            bool shallowLow = Chance(plan, 0.5);
            Vector3 rampAt = alongX ? new Vector3(shallowLow ? px0 : px1, 0f, cz) : new Vector3(cx, 0f, shallowLow ? pz0 : pz1);
            float rampYaw = alongX ? (shallowLow ? 90f : 270f) : (shallowLow ? 0f : 180f);
            GameObject ramp = Group(root, "Ramp", rampAt, rampYaw, layer);
            // The ramp drops by depth over 3 m of floor. The slab is the hypotenuse sqrt(9 +
            // depth²) plus 0.04, and its centre is pushed back half its 0.2 thickness along the
            // normal, so its top runs from 0 at z 0 to -depth at z 3. Example: depth 2 gives about
            // 33.7° and a length of about 3.65.
            float slope = Mathf.Atan2(depth, 3f);
            Block(ramp, "Slope",
                new Vector3(0f, -depth / 2f - 0.1f * Mathf.Cos(slope), 1.5f - 0.1f * Mathf.Sin(slope)),
                new Vector3(across, 0.2f, Mathf.Sqrt(9f + depth * depth) + 0.04f),
                poolBlue, layer, true).transform.localRotation = Quaternion.Euler(slope * Mathf.Rad2Deg, 0f, 0f);

            float railX = (Chance(plan, 0.5) ? 1f : -1f) * (across / 2f - 0.35f);
            // railDip is 0.9 above the slope's surface at z 0.1, so the third rail segment runs
            // parallel to the ramp. The four segments are: a post up, a short step forward, the
            // run down the slope, and a drop to the floor.
            float railDip = 0.9f - depth * 0.1f / 3f;
            Rail(ramp, new Vector3(railX, 0f, -0.25f), new Vector3(railX, 0.9f, -0.25f), metal, layer, 0.025f);
            Rail(ramp, new Vector3(railX, 0.9f, -0.25f), new Vector3(railX, railDip, 0.1f), metal, layer, 0.025f);
            Rail(ramp, new Vector3(railX, railDip, 0.1f), new Vector3(railX, 0.9f - depth, 3f), metal, layer, 0.025f);
            Rail(ramp, new Vector3(railX, 0.9f - depth, 3f), new Vector3(railX, -depth, 3f), metal, layer, 0.025f);
            // This 3 m strip across the shallow end keeps lamps, columns and floats off the ramp.
            Rect rampArea = alongX
                ? new Rect(shallowLow ? px0 : px1 - 3f, pz0, 3f, length)
                : new Rect(px0, shallowLow ? pz0 : pz1 - 3f, width, 3f);

            // The visible water at -0.14 and the registered water area share the same height.
            NoShadow(Block(root, "Water", new Vector3(cx, -0.14f, cz), new Vector3(width, 0.02f, length), water, layer, false));
            AddWater(plan, new Rect(px0, pz0, width, length), -0.14f);
            // The long-edge strips overhang the basin by 0.2 and run past the corners. The
            // short-edge strips fill the space between them, each with a 0.03 lip over the basin.
            Coping(plan, px0 - 0.2f, px1 + 0.2f, pz0 - 0.2f, pz0 + 0.03f);
            Coping(plan, px0 - 0.2f, px1 + 0.2f, pz1 - 0.03f, pz1 + 0.2f);
            Coping(plan, px0 - 0.2f, px0 + 0.03f, pz0 + 0.03f, pz1 - 0.03f);
            Coping(plan, px1 - 0.03f, px1 + 0.2f, pz0 + 0.03f, pz1 - 0.03f);

            // Lamps are spaced every 3.2 m along both long walls, 0.55 below the deck. Example: a
            // run of 8.4 gives positions -2.2 and 1.0 on each side.
            for (float s = -run / 2f + 2f; s < run / 2f - 1f; s += 3.2f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 lampAt = alongX
                        ? new Vector3(cx + s, -0.55f, side < 0f ? pz0 + 0.012f : pz1 - 0.012f)
                        : new Vector3(side < 0f ? px0 + 0.012f : px1 - 0.012f, -0.55f, cz + s);
                    Vector3 lampSize = alongX ? new Vector3(0.3f, 0.18f, 0.01f) : new Vector3(0.01f, 0.18f, 0.3f);
                    if (!rampArea.Contains(new Vector2(lampAt.x, lampAt.z)))
                    {
                        NoShadow(Block(root, "PoolLamp", lampAt, lampSize, skylight, layer, false));
                    }
                }
            }

            // A giant zipper along one edge, partly undone.
            bool zipLow = Chance(plan, 0.5);
            float zipOffset = zipLow ? -0.085f : 0.085f;
            Vector3 zipAt = alongX
                ? new Vector3(cx, 0.012f, (zipLow ? pz0 : pz1) + zipOffset)
                : new Vector3((zipLow ? px0 : px1) + zipOffset, 0.012f, cz);
            GameObject zipper = Group(root, "Zipper", zipAt, alongX ? 0f : 90f, layer);
            float zipRun = run - 0.3f;
            // The slider sits between -30% and +35% of the zipper's length from its centre. Teeth
            // alternate sides every 0.035 m; teeth past the slider spread to 0.045, while the
            // others stay meshed at 0.011. Example: a run of 8.4 gives about 232 teeth.
            float slider = Range(plan, -0.3f, 0.35f) * zipRun;
            int tooth = 0;
            for (float x = -zipRun / 2f; x < zipRun / 2f; x += 0.035f, tooth++)
            {
                float toothSide = (tooth & 1) == 0 ? 1f : -1f;
                Block(zipper, "Tooth", new Vector3(x, 0.005f, toothSide * (x > slider ? 0.045f : 0.011f)), new Vector3(0.022f, 0.01f, 0.03f), metal, layer, false);
            }
            // Merge runs after the teeth are built and before the slider and pull are added. Both
            // the zipper offset and the pull point away from the water.
            Merge(zipper);
            float pullSide = zipLow ? -1f : 1f;
            NoShadow(Block(zipper, "Slider", new Vector3(slider, 0.018f, 0f), new Vector3(0.07f, 0.03f, 0.08f), metal, layer, false));
            NoShadow(Block(zipper, "Pull", new Vector3(slider + 0.01f, 0.026f, pullSide * 0.14f), new Vector3(0.05f, 0.012f, 0.2f), redPlastic, layer, false));

            var columns = new List<Vector3>();
            // Columns stand only on interior grid corners of r. They are skipped where their 1.2 m
            // square meets the ramp strip, and otherwise appear with 65% chance. Each one reaches
            // from -depth up to Height.
            for (int i = r.xMin + 1; i < r.xMax; i++)
            {
                for (int j = r.yMin + 1; j < r.yMax; j++)
                {
                    var corner = new Vector3(i * plan.Cell - plan.Half, 0f, j * plan.Cell - plan.Half);
                    if (!new Rect(corner.x - 0.6f, corner.z - 0.6f, 1.2f, 1.2f).Overlaps(rampArea) && Chance(plan, 0.65))
                    {
                        Block(root, "Column", new Vector3(corner.x, (plan.Height - depth) / 2f, corner.z), new Vector3(0.5f, plan.Height + depth, 0.5f), poolTile, layer, true);
                        NoShadow(Block(root, "ColumnBand", new Vector3(corner.x, 1.4f, corner.z), new Vector3(0.54f, 0.07f, 0.54f), redPlastic, layer, false));
                        columns.Add(corner);
                    }
                }
            }

            // One or two ladders are placed, kept 1.2 m from the ends and another 3 m from the
            // shallow end. A ladder whose square is already taken is destroyed.
            int ladders = 1 + plan.Rng.Next(2);
            for (int n = 0; n < ladders; n++)
            {
                bool near = Chance(plan, 0.5);
                float from = -run / 2f + 1.2f + (shallowLow ? 3f : 0f);
                float to = run / 2f - 1.2f - (shallowLow ? 0f : 3f);
                if (to <= from)
                {
                    break;
                }
                float along = Range(plan, from, to);
                Vector3 ladderAt = alongX
                    ? new Vector3(cx + along, 0f, near ? pz0 : pz1)
                    : new Vector3(near ? px0 : px1, 0f, cz + along);
                float ladderYaw = alongX ? (near ? 0f : 180f) : (near ? 90f : 270f);
                GameObject ladder = Group(root, "Ladder", ladderAt, ladderYaw, layer);
                PoolLadder(ladder, layer);
                TryPlaceAt(plan, ladder, new Vector3(0f, 0f, -0.3f), 0.9f);
            }

            // The deep end gets the inlet, and on long pools perhaps a diving board.
            Vector3 deepEnd = alongX ? new Vector3(shallowLow ? px1 : px0, 0f, cz) : new Vector3(cx, 0f, shallowLow ? pz1 : pz0);
            // The board faces away from the ramp. When a board is present, the inlet moves
            // sideways by 28% of the width across so the two stay apart.
            bool hasBoard = run >= 9f && Chance(plan, 0.6);
            if (hasBoard)
            {
                GameObject board = Group(root, "DivingBoard", deepEnd, rampYaw + 180f, layer);
                DivingBoard(board, layer);
                TryPlaceAt(plan, board, new Vector3(0f, 0f, -0.6f), 1.2f);
            }
            GameObject inlet = Group(root, "Inlet", deepEnd + Vector3.up * -0.07f, rampYaw + 180f, layer);
            inlet.transform.localPosition += inlet.transform.localRotation * new Vector3(hasBoard ? across * 0.28f : 0f, 0f, 0.012f);
            PoolInlet(inlet, layer);
            // The basin is reserved only after the ladders and board have been checked, so later
            // furniture cannot land over the water.
            Reserve(plan, new Vector3(cx, 0f, cz), new Vector2(width + 0.1f, length + 0.1f));

            // Chairs and loungers stand 0.8 m out from the two long edges. Loungers are tried
            // every 2.3 m, with a random 180° flip and up to 4° of skew.
            float back = 0.8f;
            foreach (bool first in new[] { true, false })
            {
                if (Chance(plan, 0.45))
                {
                    Vector3 chairAt = alongX
                        ? new Vector3(cx + Range(plan, -1f, 1f), 0f, first ? pz0 - back : pz1 + back)
                        : new Vector3(first ? px0 - back : px1 + back, 0f, cz + Range(plan, -1f, 1f));
                    float chairYaw = alongX ? (first ? 0f : 180f) : (first ? 90f : 270f);
                    GameObject chair = Group(root, "LifeguardChair", chairAt, chairYaw, layer);
                    LifeguardChair(chair, plan.Rng, layer);
                    TryPlace(plan, chair, 0.05f);
                }
                for (float s = -run / 2f + 1.1f; s < run / 2f - 1f; s += 2.3f)
                {
                    if (Chance(plan, 0.5))
                    {
                        Vector3 loungerAt = alongX
                            ? new Vector3(cx + s, 0f, first ? pz0 - back : pz1 + back)
                            : new Vector3(first ? px0 - back : px1 + back, 0f, cz + s);
                        float loungerYaw = (alongX ? 90f : 0f) + (Chance(plan, 0.5) ? 180f : 0f) + Range(plan, -4f, 4f);
                        GameObject lounger = Group(root, "Lounger", loungerAt, loungerYaw, layer);
                        Lounger(lounger, layer);
                        if (Chance(plan, 0.3))
                        {
                            Towels(Group(lounger, "Towels", new Vector3(0f, 0.39f, 0.55f), Range(plan, -20f, 20f), layer), plan.Rng, layer);
                        }
                        TryPlace(plan, lounger, 0.05f);
                    }
                }
            }

            // A parasol is tried at each of the four deck corners with 40% chance.
            foreach (float x in new[] { px0 - back, px1 + back })
            {
                foreach (float z in new[] { pz0 - back, pz1 + back })
                {
                    if (Chance(plan, 0.4))
                    {
                        GameObject parasol = Group(root, "Parasol", new Vector3(x, 0f, z), Range(plan, 0f, 360f), layer);
                        Parasol(parasol, layer);
                        TryPlace(plan, parasol, -0.6f);
                    }
                }
            }

            // A few floats, kept off the ramp and clear of the columns.
            int floats = 1 + plan.Rng.Next(3);
            for (int n = 0; n < floats; n++)
            {
                // Each float gets up to 8 tries at a spot inside the basin, 0.7 in from the edges,
                // off the ramp strip and at least 1 m from every built column. If all 8 fail, that
                // float is left out. Its height of -0.13 puts it just above the water.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    var floatAt = new Vector3(Range(plan, px0 + 0.7f, px1 - 0.7f), -0.13f, Range(plan, pz0 + 0.7f, pz1 - 0.7f));
                    if (rampArea.Contains(new Vector2(floatAt.x, floatAt.z)))
                    {
                        continue;
                    }
                    bool clear = true;
                    foreach (Vector3 column in columns)
                    {
                        if (Vector2.Distance(new Vector2(column.x, column.z), new Vector2(floatAt.x, floatAt.z)) < 1f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear)
                    {
                        continue;
                    }
                    GameObject toy = Group(root, "Floating", floatAt, Range(plan, 0f, 360f), layer);
                    if (Chance(plan, 0.55))
                    {
                        Ring(toy, Vector3.zero, plan.Rng, layer, true);
                    }
                    else
                    {
                        Noodle(toy, plan.Rng, layer);
                    }
                    toy.AddComponent<PoolBob>().Init(plan.Rng.Next());
                    break;
                }
            }
        }

        void Coping(LayoutContext plan, float a0, float a1, float b0, float b1)
        {
            // a0 to a1 is the x range and b0 to b1 the z range. The strip is 0.012 thick and its
            // top is at 0.012.
            NoShadow(Block(plan.Root, "Coping", new Vector3((a0 + a1) / 2f, 0.006f, (b0 + b1) / 2f), new Vector3(a1 - a0, 0.012f, b1 - b0), redPlastic, plan.Layer, false));
        }

        internal static float Ease(float x)
        {
            // Clamps the input to [0, 1] and applies 3x² − 2x³. Example: 0.25 gives 0.15625, and
            // any input at or beyond 1 gives 1.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));
        }
    }
}
