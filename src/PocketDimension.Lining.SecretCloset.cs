/*
 * Builds the darkness around the bag lining and the hidden closet behind one of its walls. The
 * darkness has two parts, each created inactive and kept across scene loads: a top-priority global
 * HDRP volume with black constant-colour fog, and a black sphere turned inside out.
 * DestroyLiningDark later clears the darkVolume, darkShell and darkFog fields. Wall decoration and
 * closet placement draw on a caller's System.Random and a shared list of claimed floor rectangles,
 * so the results depend on the order of calls. BuildSecretCloset cuts the closet's opening through
 * the back wall, furnishes the closet, and records the pieces the rest of the class needs in
 * closetBuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Returns the darkness volume inactive and hands back its Fog override through fogOut, so the
    /// caller can keep a handle on the fog without searching the profile.
    /// </summary>
    static GameObject BuildDarkVolume(out Fog fogOut)
    {
        GameObject darkObject = new("BagLiningDarkness");
        // Kept across scene loads, so it lives until DestroyLiningDark removes it.
        DontDestroyOnLoad(darkObject);
        // Copies the layer of the first global Volume found, so cameras whose volume layer mask
        // already picks up the scene's global volume also pick up this one. If there is no global
        // volume, the default layer stays.
        foreach (Volume found in FindObjectsOfType<Volume>())
            if (found.isGlobal)
            {
                darkObject.layer = found.gameObject.layer;
                break;
            }

        // The profile is made at runtime rather than loaded as an asset. Add<Fog>(true) marks
        // every fog parameter as overridden, and the Override calls below then set the values.
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "BagLiningDarkness";
        Fog fog = profile.Add<Fog>(true);
        fog.enabled.Override(true);
        // With colour, tint and albedo all black, the fog only darkens what it covers. DarkFogPath
        // sets how quickly it thickens, since a shorter mean free path gives denser fog.
        fog.colorMode.Override(FogColorMode.ConstantColor);
        fog.color.Override(Color.black);
        fog.tint.Override(Color.black);
        fog.meanFreePath.Override(DarkFogPath);
        // Limits the fog to heights from 1520 to 1560 and to distances up to 120.
        fog.baseHeight.Override(1520f);
        fog.maximumHeight.Override(1560f);
        fog.maxFogDistance.Override(120f);
        // Volumetric fog is off, so only the plain distance fog is applied.
        fog.enableVolumetricFog.Override(false);
        fog.albedo.Override(Color.black);
        fogOut = fog;
        Volume volume = darkObject.AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 1000 at full weight lets this profile's fog settings win over any
        // lower-priority global volume while the object is active.
        volume.priority = 1000f;
        volume.weight = 1f;
        volume.sharedProfile = profile;
        darkObject.SetActive(false);
        return darkObject;
    }

    /// <summary>
    /// Returns an inactive black sphere, scaled to 60, whose faces point inward so it can be seen
    /// from inside.
    /// </summary>
    GameObject BuildDarkShell()
    {
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Works on a copy of the primitive's shared mesh, because changing the shared mesh would
        // change every sphere primitive. The temporary sphere is destroyed once the copy is made.
        Mesh shell = Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);
        Destroy(sphere);
        int[] ring = shell.triangles;
        // Swapping the last two indices of each triangle reverses its winding, so front faces
        // point inward. For example, triangle (0,1,2) becomes (0,2,1).
        for (int i = 0; i < ring.Length; i += 3)
            (ring[i + 1], ring[i + 2]) = (ring[i + 2], ring[i + 1]);
        shell.triangles = ring;
        Vector3[] norms = shell.normals;
        // The normals are negated to match the new winding, so the inner surface is lit as a front
        // face.
        for (int i = 0; i < norms.Length; i++)
            norms[i] = -norms[i];
        shell.normals = norms;
        // Sets explicit local bounds of size 2 around the origin. At scale 60 these span 120
        // units.
        shell.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        shell.name = "BagLiningDarkShell";
        // Must run before fabric.shader is read further down.
        EnsureMaterials();
        GameObject darkShell = new("BagLiningDarkShell") { layer = RoomLayer };
        DontDestroyOnLoad(darkShell);
        darkShell.transform.localScale = Vector3.one * 60f;
        darkShell.AddComponent<MeshFilter>().sharedMesh = shell;
        MeshRenderer renderer = darkShell.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = NewMaterial(fabric.shader, "BagLiningDark", null, Color.black, 0f);
        // The shell neither casts nor receives shadows.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        darkShell.SetActive(false);
        return darkShell;
    }

    /// <summary>
    /// Destroys whichever dark objects still exist, then nulls all three fields so the builders can
    /// be run again. The != null checks use Unity's overloaded equality, so objects that were
    /// already destroyed are skipped.
    /// </summary>
    void DestroyLiningDark()
    {
        if (darkVolume != null) Destroy(darkVolume);
        if (darkShell != null) Destroy(darkShell);
        darkVolume = darkShell = null;
        darkFog = null;
    }

    /// <summary>
    /// Decorates both faces of one wall panel centred at mid and lying along X or Z. The
    /// decorations are seams with stitches, patches, and one random mark type per slot. Items that
    /// reserve floor space check and extend marks, so they never overlap space claimed earlier,
    /// including space claimed on other walls.
    /// </summary>
    void DetailWall(GameObject root, Vector3 mid, bool alongX, float length,
                    List<Rect> marks, System.Random rng, int layer)
    {
        // Returns a uniform float in [a, it) drawn from the shared rng.
        float Range(float a, float it)
        {
            return a + (float)rng.NextDouble() * (it - a);
        }

        float panel = LiningWall;
        float height = LiningTall;
        // Usable span along the wall. Lateral offsets below stay within ±run/2 around mid.
        float run = length - panel;
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 normal = alongX ? new Vector3(0f, 0f, side) : new Vector3(side, 0f, 0f);
            Vector3 face = mid + normal * (panel / 2f);
            // Chooses a yaw whose local +Z equals the face normal: 0 for +Z, 180 for −Z, 90 for +X
            // and 270 for −X. Small positive local z offsets therefore stand slightly proud of the
            // face.
            float yaw = alongX ? (side > 0f ? 0f : 180f) : (side > 0f ? 90f : 270f);
            Vector3 along = alongX ? Vector3.right : Vector3.forward;
            Vector3 localAlong = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            // Flips a local x offset when the face's local right runs against the world along
            // direction. For example, on the −Z face the yaw is 180 and local right is −X, so
            // Sign(0.012f) returns −0.012.
            float Sign(float lx)
            {
                return Vector3.Dot(localAlong, along) > 0f ? lx : -lx;
            }
            GameObject Spot(string name, float lateral, float width)
            {
                Vector3 p = face + along * lateral;
                return Group(root, name, p, yaw, layer);
            }
            // Reserves a strip 0.24 deep across the face point and width long along the wall. The
            // rectangle's x maps to world x and its y to world z. Returns false and records
            // nothing if the strip overlaps any existing mark.
            bool Free(float lateral, float width)
            {
                Vector3 p = face + along * lateral;
                Rect claim = alongX ? new Rect(p.x - width / 2f, p.z - 0.12f, width, 0.24f)
                                    : new Rect(p.x - 0.12f, p.z - width / 2f, 0.24f, width);
                foreach (Rect mark in marks)
                    if (claim.Overlaps(mark))
                        return false;
                marks.Add(claim);
                return true;
            }
            // Skips faces outside the 60-unit square, allowing a small tolerance past 30, so
            // outward faces of perimeter walls stay bare.
            if (Mathf.Abs(face.x) > 30.01f || Mathf.Abs(face.z) > 30.01f)
                continue;

            // The first seam falls 1.2 to 2.2 in from the left end, later seams follow every 1.6
            // to 2.4, and none is placed within 0.4 of the right end.
            for (float s = -run / 2f + Range(1.2f, 2.2f); s < run / 2f - 0.4f; s += Range(1.6f, 2.4f))
            {
                GameObject seam = Spot("Seam", s, 0.02f);
                // Centre (height+0.16)/2 with size height−0.16 makes the line run from 0.16 up to
                // the full height. Stitches are then added every 0.11, starting at 0.25.
                NoShadow(Block(seam, "Line", new Vector3(0f, (height + 0.16f) / 2f, 0.003f),
                               new Vector3(0.014f, height - 0.16f, 0.006f), this.seam, layer, false));
                for (float dy = 0.25f; dy < height - 0.1f; dy += 0.11f)
                    NoShadow(Block(seam, "Stitch", new Vector3(Sign(0.012f), dy, 0.004f),
                                   new Vector3(0.022f, 0.006f, 0.004f), this.seam, layer, false));
            }

            // The patch count grows with length. For example, run 5 gives 1.1 plus noise in [−0.3,
            // 0.7), which rounds to 1 or 2. The run > 1 guard keeps the lateral range from
            // inverting.
            int patches = Mathf.RoundToInt(run * 0.22f + Range(-0.3f, 0.7f));
            for (int i = 0; i < patches && run > 1f; i++)
            {
                float width = Range(0.22f, 0.75f);
                float depth = Range(0.2f, 0.65f);
                float lateral = Range(-run / 2f + 0.5f, run / 2f - 0.5f);
                // A patch that would overlap is dropped without a retry, so patches is only an
                // upper bound.
                if (!Free(lateral, width))
                    continue;
                GameObject spot = Spot("Patch", lateral, width);
                WallPatch(spot, new Vector3(0f, Range(0.35f, height - 0.5f), 0f),
                          width, depth, Range(-12f, 12f), rng, layer);
            }

            int marksOnWall = Mathf.RoundToInt(run * 0.22f + Range(-0.4f, 0.6f));
            // The run > 1.2 guard keeps the ±0.6 inset range valid.
            for (int j = 0; j < marksOnWall && run > 1.2f; j++)
            {
                float lateral = Range(-run / 2f + 0.6f, run / 2f - 0.6f);
                // Cumulative thresholds give stain 30%, tear 12%, outlet 20%, vent 18% and frame
                // 20%. Stains and tears never call Free, so they reserve no space and may overlap
                // other items.
                double pick = rng.NextDouble();
                if (pick < 0.3)
                {
                    float size = Range(0.3f, 1.2f);
                    // Six stains in ten sit low, at size×0.4+0.18. The rest sit between 0.8 and
                    // height−0.6.
                    float height2 = rng.NextDouble() < 0.6 ? size * 0.4f + 0.18f : Range(0.8f, height - 0.6f);
                    GameObject spot = Spot("Stain", lateral, size);
                    for (int b = 0; b < 3; b++)
                    {
                        // Three blots are stacked, each 0.0008 further out, so they are not
                        // coplanar.
                        GameObject blob = Block(spot, "Blot",
                            new Vector3(Range(-0.15f, 0.15f) * size, height2 + Range(-0.2f, 0.2f) * size,
                                        0.002f + b * 0.0008f),
                            new Vector3(size * Range(0.5f, 1f), size * Range(0.4f, 0.9f), 0.002f), stain, layer, false);
                        blob.transform.localRotation = Quaternion.Euler(0f, 0f, Range(0f, 90f));
                        NoShadow(blob);
                    }
                }
                else if (pick < 0.42)
                {
                    float length2 = Range(0.25f, 0.8f);
                    GameObject spot = Block(Spot("Tear", lateral, 0.1f), "Slit",
                        new Vector3(0f, Range(0.5f, height - 0.6f), 0.003f),
                        new Vector3(0.03f, length2, 0.006f), cutEdge, layer, false);
                    spot.transform.localRotation = Quaternion.Euler(0f, 0f, Range(-25f, 25f));
                    NoShadow(spot);
                }
                else if (pick < 0.62)
                {
                    if (!Free(lateral, 0.2f))
                        continue;
                    GameObject spot = Spot("Outlet", lateral, 0.1f);
                    NoShadow(Block(spot, "Plate", new Vector3(0f, 0.32f, 0.008f),
                                   new Vector3(0.08f, 0.12f, 0.016f), redPlastic, layer, false));
                    foreach (float plugY in new[] { 0.295f, 0.345f })
                        foreach (float gx in new[] { -0.012f, 0.012f })
                            NoShadow(Block(spot, "Slot", new Vector3(gx, plugY, 0.0165f),
                                           new Vector3(0.004f, 0.014f, 0.002f), radioGrille, layer, false));
                }
                else if (pick < 0.8)
                {
                    if (!Free(lateral, 0.6f))
                        continue;
                    GameObject spot = Spot("Vent", lateral, 0.5f);
                    // Vents sit near the top, 0.32 below the ceiling height.
                    float middle = height - 0.32f;
                    NoShadow(Block(spot, "Back", new Vector3(0f, middle, 0.004f),
                                   new Vector3(0.46f, 0.22f, 0.008f), radioGrille, layer, false));
                    NoShadow(Block(spot, "Frame", new Vector3(0f, middle + 0.12f, 0.018f),
                                   new Vector3(0.52f, 0.025f, 0.03f), redPlastic, layer, false));
                    NoShadow(Block(spot, "Frame", new Vector3(0f, middle - 0.12f, 0.018f),
                                   new Vector3(0.52f, 0.025f, 0.03f), redPlastic, layer, false));
                    // The slats sit 0.04 apart from middle−0.08 to middle+0.09, giving five slats,
                    // each tilted 35° about X.
                    for (float slat = middle - 0.08f; slat <= middle + 0.09f; slat += 0.04f)
                    {
                        GameObject blade = Block(spot, "Slat", new Vector3(0f, slat, 0.016f),
                                                  new Vector3(0.48f, 0.012f, 0.028f), redPlastic, layer, false);
                        blade.transform.localRotation = Quaternion.Euler(35f, 0f, 0f);
                        NoShadow(blade);
                    }
                }
                else
                {
                    float width = Range(0.45f, 0.9f);
                    float frameH = Range(0.38f, 0.7f);
                    // Reserves 0.2 beyond the frame width. The frame is hung between 1.45 and 1.75
                    // and rolled up to ±7°.
                    if (!Free(lateral, width + 0.2f))
                        continue;
                    GameObject spot = Group(Spot("Frame", lateral, width), "Hung",
                                            new Vector3(0f, Range(1.45f, 1.75f), 0f), 0f, layer);
                    spot.transform.localRotation = Quaternion.Euler(0f, 0f, Range(-7f, 7f));
                    NoShadow(Block(spot, "Inside", new Vector3(0f, 0f, 0.006f),
                                   new Vector3(width - 0.06f, frameH - 0.06f, 0.004f), stain, layer, false));
                    // The top and bottom bars take the full width. The uprights are 0.08 shorter
                    // so they fit between them.
                    foreach (float top in new[] { -1f, 1f })
                        NoShadow(Block(spot, "Side", new Vector3(0f, top * (frameH / 2f - 0.02f), 0.015f),
                                       new Vector3(width, 0.04f, 0.03f), redPlastic, layer, false));
                    foreach (float upright in new[] { -1f, 1f })
                        NoShadow(Block(spot, "Side", new Vector3(upright * (width / 2f - 0.02f), 0f, 0.015f),
                                       new Vector3(0.04f, frameH - 0.08f, 0.03f), redPlastic, layer, false));
                }
            }
        }
    }

    /// <summary>
    /// Draws interior grid lines across the 60-wide ceiling, one pair per tile boundary. For
    /// example, with 6 tiles the lines fall at −20, −10, 0, 10 and 20. The outer edges get no line.
    /// </summary>
    void CeilingSeams(GameObject root, int layer)
    {
        const float width = 60f;
        const float ceiling = LiningTall - 0.003f;
        for (int line = 1; line < LiningTiles; line++)
        {
            float offset = line * (width / LiningTiles) - width / 2f;
            NoShadow(Block(root, "CeilingSeam", new Vector3(offset, ceiling, 0f),
                           new Vector3(0.018f, 0.006f, width), seam, layer, false));
            // Lines along X sit 0.001 lower than those along Z, so crossings are not coplanar.
            NoShadow(Block(root, "CeilingSeam", new Vector3(0f, ceiling - 0.001f, offset),
                           new Vector3(width, 0.006f, 0.018f), seam, layer, false));
        }
    }

    /// <summary>
    /// Picks a column index in the last row m. Columns marked inRoom are skipped. Each remaining
    /// column counts its set flags among east[i−1,m], east[i,m] and north[i,m−1], with edge columns
    /// checking only the neighbour that exists. Columns with exactly one set flag are preferred.
    /// Otherwise any remaining column is used, and if none remain, any column at all. Exactly one
    /// rng.Next call is made. Reading north[i, m−1] needs LiningTiles of at least 2.
    /// </summary>
    static int ChooseSecretTile(bool[,] inRoom, bool[,] east, bool[,] north, System.Random rng)
    {
        int n = LiningTiles, m = n - 1;
        List<int> corner = new(), any = new();
        for (int i = 0; i < n; i++)
        {
            if (inRoom[i, m])
                continue;
            int sealed_ = (i > 0 && east[i - 1, m] ? 1 : 0) + (i < n - 1 && east[i, m] ? 1 : 0) + (north[i, m - 1] ? 1 : 0);
            (sealed_ == 1 ? corner : any).Add(i);
        }
        List<int> pool = corner.Count > 0 ? corner : any;
        return pool.Count > 0 ? pool[rng.Next(pool.Count)] : rng.Next(n);
    }

    /// <summary>
    /// Builds the closet behind the back wall at z = 30, above the chosen tile. The wall and keep
    /// callbacks belong to the caller. The method fills closetBuilt with the bed, its start
    /// position, the crawl-hole collider and the return pose.
    /// </summary>
    void BuildSecretCloset(GameObject root, int cell, Vector3 tile,
        Action<Vector3, Vector3> wall, Action<Vector3, Vector2> keep,
        List<Rect> marks, int layer)
    {
        const float panel = LiningWall;
        const float height = LiningTall;
        const float wallZ = 30f;
        const float door = 2f;
        const float cz = wallZ + panel / 2f;
        // Two wall pieces run from tile.x±2 to tile.x±(0.55+panel/2). This leaves an opening
        // centred on the tile for the 1.12-wide loose panel.
        wall(new Vector3(tile.x - door, 0f, wallZ), new Vector3(tile.x - 0.55f - panel / 2f, 0f, wallZ));
        wall(new Vector3(tile.x + 0.55f + panel / 2f, 0f, wallZ), new Vector3(tile.x + door, 0f, wallZ));
        // Passes keep a point 1.1 toward +Z from the tile and a size of 1.6 by 1.8.
        keep(tile + new Vector3(0f, 0f, door - 0.9f), new Vector3(1.6f, 1.8f));

        // The panel's pivot sits at the top, so children hang down with negative y. The fabric
        // spans from the top down to FlapGap above the floor.
        GameObject panel_ = Group(root, "LoosePanel", new Vector3(tile.x, height, wallZ), 0f, layer);
        Block(panel_, "Fabric", new Vector3(0f, -(height - FlapGap) / 2f, 0f),
              new Vector3(1.12f, height - FlapGap, panel), fabric, layer, false);
        // These trims sit on the panel's −Z, room-side face.
        NoShadow(Block(panel_, "Skirting", new Vector3(0f, -height + FlapGap + 0.08f, -panel / 2f - RugThick),
                       new Vector3(1.12f, 0.16f, 0.024f), redPlastic, layer, false));
        NoShadow(Block(panel_, "Rail", new Vector3(0f, -height + 1.05f, -panel / 2f - 0.011f),
                       new Vector3(1.12f, 0.05f, 0.018f), redPlastic, layer, false));
        NoShadow(Block(panel_, "Seam", new Vector3(0f, -height / 2f, -panel / 2f - 0.003f),
                       new Vector3(RugThick, height - 0.2f, 0.006f), seam, layer, false));
        // A fixed seed makes the frayed threads identical on every build and leaves the shared rng
        // untouched.
        System.Random tear = new(4);
        for (int i = 0; i < 5; i++)
        {
            GameObject cut = Block(panel_, "Thread",
                new Vector3((float)tear.NextDouble() * 0.04f - 0.02f, -height + 0.22f + (float)tear.NextDouble() * 0.5f, -panel / 2f - 0.006f),
                new Vector3(0.004f, 0.05f + (float)tear.NextDouble() * 0.07f, 0.004f), cutEdge, layer, false);
            cut.transform.localRotation = Quaternion.Euler(0f, 0f, (float)tear.NextDouble() * 40f - 20f);
            NoShadow(cut);
        }
        panel_.AddComponent<LiningDraught>();

        // Placed on the room-side face at floor level, at the foot of the loose panel.
        FlapSpill(root, new Vector3(tile.x, 0f, wallZ - panel / 2f), layer);
        SprayArrow(root, new Vector3(tile.x - 0.55f - panel - 0.45f, 1.35f, wallZ - panel / 2f), marks, layer);

        // The closet's origin is at the wall's far face, and its local +Z runs away from the room.
        GameObject closet = Group(root, "Closet", new Vector3(tile.x, 0f, cz), 0f, layer);
        const float w = ClosetWidth;
        const float d = ClosetDepth;
        // Floor and ceiling are wider by two panels and run from −panel/2 to d+panel/2 in local z,
        // so they overlap the side walls and the back wall.
        Block(closet, "Floor", new Vector3(0f, -panel / 2f, d / 2f), new Vector3(w + 2f * panel, panel, d + panel), cutEdge, layer);
        Block(closet, "Ceiling", new Vector3(0f, height + panel / 2f, d / 2f), new Vector3(w + 2f * panel, panel, d + panel), fabric, layer);
        // The crawl hole, the tally marks and the bed all use the same x, −w/2+0.56.
        const float holeX = -w / 2f + 0.56f;
        Collider hole = CrawlHole(closet, new Vector3(0f, 0f, d + panel / 2f), 0f, w + 2f * panel, holeX, height, panel, fabric, layer);
        // This group is yawed −90°, so its local X runs along the closet's +Z and its local Z
        // along −X. That explains the depth range d…d+panel and the negated holeX.
        GameObject holeRing = Group(closet, "HoleEdges", Vector3.zero, -90f, layer);
        BuildCutEdges(holeRing, layer, d, d + panel, -holeX, 0.8f, 0.75f, 13);
        foreach (float side in new[] { -1f, 1f })
            Block(closet, "Side", new Vector3(side * (w / 2f + panel / 2f), height / 2f, d / 2f),
                  new Vector3(panel, height, d + panel), fabric, layer);
        foreach (float side in new[] { -1f, 1f })
            NoShadow(Block(closet, "Skirting", new Vector3(side * (w / 2f - RugThick), 0.08f, d / 2f),
                           new Vector3(0.024f, 0.16f, d), redPlastic, layer, false));
        // The back skirting is split around the hole, ±0.4 about holeX. With holeX = −w/2+0.56,
        // the left piece is 0.16 long, above its 0.01 minimum. The right piece runs w−0.96 to the
        // side wall.
        float holeLeft = holeX - 0.4f;
        float holeRight = holeX + 0.4f;
        if (holeLeft + w / 2f > 0.01f)
            NoShadow(Block(closet, "Skirting", new Vector3((-w / 2f + holeLeft) / 2f, 0.08f, d - RugThick),
                           new Vector3(holeLeft + w / 2f, 0.16f, 0.024f), redPlastic, layer, false));
        NoShadow(Block(closet, "Skirting", new Vector3((holeRight + w / 2f) / 2f, 0.08f, d - RugThick),
                       new Vector3(w / 2f - holeRight, 0.16f, 0.024f), redPlastic, layer, false));

        // A fixed seed keeps the tally jitter the same on every build. The outer loop runs once: a
        // row of four strokes with a slash, then a row of two.
        System.Random tally = new(17);
        float posterX = -w / 2f + 0.56f;
        for (int sheet = 0; sheet < 1; sheet++)
            for (int line = 0; line < 2; line++)
            {
                Vector3 at = new(posterX - 0.2f + line * 0.3f + (float)tally.NextDouble() * 0.04f,
                                 1.45f + (float)tally.NextDouble() * 0.04f,
                                 d - 0.004f);
                int count = line == 1 ? 2 : 4;
                for (int L = 0; L < count; L++)
                {
                    GameObject dash = Block(closet, "Tally", at + new Vector3(L * 0.045f, 0f, 0f),
                                            new Vector3(0.012f, 0.2f, 0.004f), seam, layer, false);
                    dash.transform.localRotation = Quaternion.Euler(0f, 0f, (float)tally.NextDouble() * 8f - 4f);
                    NoShadow(dash);
                }
                if (count >= 4)
                {
                    // Offset 0.0675 is the midpoint of four strokes spaced 0.045 apart, which span
                    // 0 to 0.135. The slash is set 0.001 in front of the strokes.
                    GameObject mark = Block(closet, "Tally", at + new Vector3(0.0675f, 0f, -0.001f),
                                            new Vector3(0.012f, 0.27f, 0.004f), seam, layer, false);
                    mark.transform.localRotation = Quaternion.Euler(0f, 0f, 62f);
                    NoShadow(mark);
                }
            }

        GameObject chair = Group(closet, "Chair", new Vector3(0.25f, 0f, d - 0.85f), 8f, layer);
        LiningChair(chair, redPlastic, layer, true);

        GameObject bed = Group(closet, "Bed", new Vector3(-w / 2f + 0.56f, 0f, d - 1.06f), 180f, layer);
        Bed(bed, layer);
        // KnifeLooks may return null, in which case the bed gets no knife. The copy's whole
        // hierarchy is moved to the closet layer.
        GameObject knifeArt = KnifeLooks();
        if (knifeArt != null)
        {
            GameObject knife = Instantiate(knifeArt, bed.transform, false);
            foreach (Transform part in knife.GetComponentsInChildren<Transform>())
                part.gameObject.layer = layer;
            // The yaw is applied before the bounds are measured, because the bounds depend on it.
            // The shift then puts the bounds' bottom at y 0.46 and centres x and z on (0, 0.02).
            // For example, a box.min.y of 0.44 moves the knife up by 0.02.
            knife.transform.localPosition = new Vector3(0f, 0.47f, 0.02f);
            knife.transform.localRotation = Quaternion.Euler(0f, 35f, 0f);
            MeshFilter[] meshes = knife.GetComponentsInChildren<MeshFilter>();
            Bounds box = BoundsIn(bed.transform, new List<MeshFilter>(meshes));
            Vector3 resting = new(0f, 0.46f, 0.02f);
            knife.transform.localPosition += new Vector3(resting.x - box.center.x,
                                                         resting.y - box.min.y,
                                                         resting.z - box.center.z);
        }
        // Return is converted with TransformPoint, so it holds the world position at build time.
        closetBuilt = new ClosetParts
        {
            Bed = bed.transform,
            BedHome = bed.transform.localPosition,
            Hole = hole,
            Return = closet.transform.TransformPoint(new Vector3(0.7f, 0.1f, 1.3f)),
            ReturnYaw = 315f
        };
        // Only colliders on objects named exactly "Headboard" are added to BedColliders.
        foreach (Collider collider in bed.GetComponentsInChildren<Collider>())
            if (collider.gameObject.name == "Headboard")
                closetBuilt.BedColliders.Add(collider);

        BuildClosetTape(chair, cell, layer);
        ClosetLamp(bed,
            new Vector3(0.24f, 0.46f, 0.52f),
            25f,
            layer);
        ClosetCans(closet, w, d, layer);
        ClosetRations(closet, w, layer);
    }

    /// <summary>
    /// Builds a small hand lamp on parent. Its body material is created on first use and reused by
    /// later lamps.
    /// </summary>
    void ClosetLamp(GameObject parent, Vector3 at, float yaw, int layer)
    {
        EnsureLampMaterials();
        if (lampBody is null)
            lampBody = NewMaterial(fabric.shader, "BagClosetLampBody", null, new Color(0.17f, 0.24f, 0.15f), 0.35f);
        const float height = 0.33f;
        const float shadeRadius = 0.055f;
        GameObject rig = Group(parent, "HandLamp", at, yaw, layer);
        Round(rig, "Base", new Vector3(0f, 0.05f, 0f), new Vector3(0.15f, 0.05f, 0.15f),
              PrimitiveType.Cylinder, lampBody, layer);
        Round(rig, "Rim", new Vector3(0f, 0.105f, 0f), new Vector3(0.13f, 0.006f, 0.13f),
              PrimitiveType.Cylinder, metal, layer);
        NoShadow(Round(rig, "Glass", new Vector3(0f, 0.17f, 0f), new Vector3(0.105f, 0.06f, 0.105f),
                       PrimitiveType.Cylinder, bulbGlass, layer));
        // Four guard bars surround the glass at 90° steps, just outside shadeRadius.
        foreach (float angle in new[] { 0f, 90f, 180f, 270f })
        {
            Vector3 spoke = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, shadeRadius + 0.003f);
            NoShadow(Round(rig, "Guard", new Vector3(spoke.x, 0.17f, spoke.z), new Vector3(0.008f, 0.062f, 0.008f),
                           PrimitiveType.Cylinder, lampBody, layer));
        }
        Round(rig, "Cap", new Vector3(0f, 0.245f, 0f), new Vector3(0.13f, 0.018f, 0.13f),
              PrimitiveType.Cylinder, lampBody, layer);
        Round(rig, "Knob", new Vector3(0f, 0.268f, 0f), new Vector3(0.03f, 0.008f, 0.03f),
              PrimitiveType.Cylinder, metal, layer);
        // Two uprights run from the cap to the top at ±shadeRadius, and a crossbar joins them to
        // form the handle.
        foreach (float side in new[] { -1f, 1f })
            Rail(rig, new Vector3(side * shadeRadius, 0.255f, 0f), new Vector3(side * shadeRadius, height, 0f), metal, layer, 0.006f);
        Rail(rig, new Vector3(-shadeRadius, height, 0f), new Vector3(shadeRadius, height, 0f), metal, layer, 0.006f);

        GameObject glow = new("ClosetLight") { layer = layer };
        glow.transform.SetParent(rig.transform, false);
        glow.transform.localPosition = new Vector3(0f, 0.18f, 0f);
        // Range is set both on the Light and on HDAdditionalLightData so the two stay consistent.
        // HDRP takes its intensity from SetIntensity, here 240 lumens.
        Light sun = glow.AddComponent<Light>();
        sun.type = LightType.Point;
        sun.color = new Color(1f, 0.86f, 0.66f);
        sun.range = 5.5f;
        sun.shadows = LightShadows.Soft;
        HDAdditionalLightData lamp = glow.AddComponent<HDAdditionalLightData>();
        lamp.SetIntensity(240f, LightUnit.Lumen);
        lamp.range = 5.5f;
    }

    /// <summary>
    /// Adds a shadowless 150° spot light just above the floor at wallFace, nudged 0.02 toward +Z.
    /// It aims back along −Z and slightly down, with a range of 2.4.
    /// </summary>
    static void FlapSpill(GameObject root, Vector3 wallFace, int layer)
    {
        GameObject spillObject = new("FlapSpill") { layer = layer };
        spillObject.transform.SetParent(root.transform, false);
        spillObject.transform.localPosition = wallFace + new Vector3(0f, 0.036f, 0.02f);
        spillObject.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -0.28f, -1f));
        Light spill = spillObject.AddComponent<Light>();
        spill.type = LightType.Spot;
        spill.spotAngle = 150f;
        spill.color = new Color(1f, 0.86f, 0.66f);
        spill.range = 2.4f;
        spill.shadows = LightShadows.None;
        HDAdditionalLightData lit = spillObject.AddComponent<HDAdditionalLightData>();
        lit.SetIntensity(CoreLumens, LightUnit.Lumen);
        lit.range = 2.4f;
    }

    /// <summary>
    /// Each tuple gives x, z, yaw, whether the can lies on its side, and a height scale. All five
    /// cans sit near the closet's back right corner, at large x and z.
    /// </summary>
    void ClosetCans(GameObject closet, float w, float d, int layer)
    {
        EnsureFridgeMaterials();
        (float, float, float, bool, float)[] spots = {
            (w / 2f - 0.25f, d - 0.28f, 15f, false, 1f),
            (w / 2f - 0.14f, d - 0.45f, 80f, false, 1f),
            (w / 2f - 0.42f, d - 0.2f, 40f, true, 1f),
            (w / 2f - 0.46f, d - 0.47f, -30f, false, 0.42f),
            (w / 2f - 0.2f, d - 0.7f, 110f, true, 1f)
        };
        foreach (var (x, z, yaw, down, scale) in spots)
        {
            GameObject tin = MakeCan(closet, layer);
            tin.name = "EmptyCan";
            OpenCan(tin);
            // The rest height is doubled because the cans are scaled ×2. An upright full can sits
            // at 2×CanHalfHeight, a lying one at 2×CanRadius.
            float rest = down ? CanRadius : CanHalfHeight * scale;
            tin.transform.localPosition = new Vector3(x, rest * 2f, z);
            // A can with scale below 1 is crushed: squashed to 0.42 in height, widened to 1.12 and
            // 1.05, and tipped 5° and −4°.
            tin.transform.localRotation = Quaternion.Euler(scale < 1f ? 5f : 0f, yaw,
                                                           down ? 90f : (scale < 1f ? -4f : 0f));
            tin.transform.localScale = (scale < 1f ? new Vector3(1.12f, scale, 1.05f) : Vector3.one) * 2f;
        }
    }
}
