/*
 * Manages each pocket room's sticky note and its zipper peephole. FindVanillaNote locates the
 * game's note prefab. RewriteNote copies the note's paper into a readable texture, WipeNote paints
 * over the old writing, and new writing is blended on top. UpdateNotes lets the server keep one
 * networked note per occupied room. Bag openings are timed through the shared static bagOpenUntil
 * map, which ShowOpening, CloseBagLater and HoldBagOpen all read or write. BuildPeephole and Lens
 * build the zipper opening, and OpenPeek, UpdatePeek and ClosePeek drive a peek camera through it
 * while EarToPeek and EarBack move the audio listener onto that camera and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>The vanilla sticky note prefab: found in the item list, else among the
        /// loaded objects by name.</summary>
        private static GameObject FindVanillaNote()
        {
            // The item list is used only when both StartOfRound.Instance and its allItemsList
            // exist; otherwise the search skips straight to the scene-wide scan.
            var all = StartOfRound.Instance != null
                && StartOfRound.Instance.allItemsList != null
                    ? StartOfRound.Instance.allItemsList.itemsList : null;
            // The first item whose spawn prefab is named "StickyNoteItem" wins, even if later
            // entries share that name.
            if (all != null)
                foreach (var it in all)
                    if (it != null && it.spawnPrefab != null
                        && it.spawnPrefab.name == "StickyNoteItem")
                        return it.spawnPrefab;
            // Fallback: Resources.FindObjectsOfTypeAll also returns inactive objects and loaded
            // assets. A match must also carry both a MeshFilter and a GrabbableObject, so other
            // objects with the same name are passed over.
            foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>())
                if (o != null && o.name == "StickyNoteItem"
                    && o.GetComponent<MeshFilter>() != null
                    && o.GetComponent<GrabbableObject>() != null)
                    return o;
            // Null when neither search finds it, so callers must handle a missing prefab.
            return null;
        }
        /// <summary>Our writing over the vanilla paper: blit into a temp RT,
        /// pixels pulled back, wiped, drawn, applied.</summary>
        private static Texture2D RewriteNote(Texture paper, Texture2D writing)
        {
            // The result always has the paper's size; writing of any other size is resampled to
            // fit.
            int w = paper.width, h = paper.height;
            // ReadPixels reads only from the active render texture, so the paper is first blitted
            // into a temporary 8-bit sRGB target of the same size.
            var rt = RenderTexture.GetTemporary(
                w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render texture is saved so it can be restored right after the
            // read.
            var before = RenderTexture.active;
            Graphics.Blit(paper, rt);
            RenderTexture.active = rt;
            // Created with mipmaps and in sRGB (linear false). HideAndDontSave keeps it out of the
            // hierarchy and out of saved scenes, so whoever receives it owns its lifetime.
            var own = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
            {
                name = "BagRoomStickyNote",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            // Copies the whole active target into the texture's CPU-side pixels, starting at its
            // bottom-left corner.
            own.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = before;
            // Restoring the active target before releasing it means the temporary texture is no
            // longer current when it goes back to the pool.
            RenderTexture.ReleaseTemporary(rt);
            var canvas = own.GetPixels32();
            // The vanilla strokes are painted over before any new ink is laid down, so the new
            // writing never mixes with the old.
            WipeNote(canvas, w, h);
            var wrote = writing.GetPixels32();
            // With matching sizes each pixel is read by index. Otherwise the writing is sampled
            // bilinearly at the pixel's centre; with w = 1024, column 0 samples u = 0.5/1024.
            bool sameSize = writing.width == w && writing.height == h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    var ink = sameSize
                        ? wrote[i]
                        : (Color32)writing.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
                    // Fully transparent ink leaves the paper pixel exactly as WipeNote left it.
                    if (ink.a == 0) continue;
                    // Straight alpha blend per channel, truncated to a byte. Ink r = 0 at a = 128
                    // gives a ≈ 0.502, so paper r = 240 becomes 240 × 0.498 ≈ 119.5, stored as
                    // 119. The paper's own alpha is kept.
                    float a = ink.a / 255f;
                    var pap = canvas[i];
                    canvas[i] = new Color32(
                        (byte)(ink.r * a + pap.r * (1f - a)),
                        (byte)(ink.g * a + pap.g * (1f - a)),
                        (byte)(ink.b * a + pap.b * (1f - a)),
                        pap.a);
                }
            own.SetPixels32(canvas);
            // Apply(true, true) rebuilds the mipmaps and then marks the texture unreadable,
            // releasing its CPU copy; GetPixels on it would fail after this.
            own.Apply(true, true);
            return own;
        }

        /// <summary>Clears the vanilla writing. Paper colour = median colour of the
        /// writing region; stroke pixels = those more than 38 off it, grown by 3 and
        /// filled from the paper around them.</summary>
        private static void WipeNote(Color32[] pixels, int w, int h)
        {
            // The region's corners, in pixels.
            int left = 4 * w / 1024, right = 496 * w / 1024;
            // The writing area is set on a 1024×512 layout and scaled with integer division. Rows
            // are counted from the top and turned into Texture2D rows, which start at the bottom.
            // At 1024×512 this gives x 4..495 and rows 6..505; at 2048×1024 it gives x 8..991 and
            // rows 12..1011.
            int top = h - 506 * h / 512, bottom = h - 6 * h / 512;

            // 0 is paper: the median colour in the region.
            var orig = (Color32[])pixels.Clone();
            var rs = new List<int>(); var gs = new List<int>(); var bs = new List<int>();
            // Samples only every fourth pixel in each direction, about 1/16 of the area, to find
            // the paper colour.
            for (int y = top; y < bottom; y += 4)
                for (int x = left; x < right; x += 4)
                {
                    var col = orig[y * w + x];
                    rs.Add(col.r); gs.Add(col.g); bs.Add(col.b);
                }
            // Each channel is sorted on its own, so the median colour need not match any actual
            // pixel. With an even count, rs.Count / 2 picks the upper of the two middle values.
            rs.Sort(); gs.Sort(); bs.Sort();
            int mid = rs.Count / 2;
            int pr = rs[mid], pg = gs[mid], pb = bs[mid];

            // 1 is ink: every pixel farther than 38 from that colour.
            var ink = new bool[w * h];
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    var col = orig[y * w + x];
                    int dr = col.r - pr, dg = col.g - pg, db = col.b - pb;
                    // Squared distance against 38² = 1444 avoids a square root. Paper
                    // (240,230,200) against a pixel (200,200,200) gives 1600 + 900 + 0 = 2500,
                    // which counts as ink.
                    ink[y * w + x] = dr * dr + dg * dg + db * db > 38 * 38;
                }

            // 2 For the dilation: a pixel joins the fill within 3 of an ink one.
            var near = new bool[w * h];
            // Dilation done in two passes: the ink is spread ±3 columns into near, then near is
            // spread ±3 rows into fill. Together each ink pixel marks a 7×7 square, clipped to the
            // region.
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    if (!ink[y * w + x]) continue;
                    for (int d = -3; d <= 3; d++)
                    {
                        int nx = x + d;
                        if (nx >= left && nx < right) near[y * w + nx] = true;
                    }
                }
            var fill = new bool[w * h];
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    if (!near[y * w + x]) continue;
                    for (int d = -3; d <= 3; d++)
                    {
                        int ny = y + d;
                        if (ny >= top && ny < bottom) fill[ny * w + x] = true;
                    }
                }

            // The fill.
            var rng = new System.Random(3);
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    if (!fill[y * w + x]) continue;

                    // 3 Walk out along each axis to the first non-fill pixel and average
                    // the samples found.
                    int sr = 0, sg = 0, sb = 0, samples = 0;
                    // The four axis directions are walked in turn: x−1, x+1, y−1 and y+1. Each can
                    // add at most one sample, so samples ranges from 0 to 4.
                    for (int axis = 0; axis < 4; axis++)
                    {
                        int dx = axis == 0 ? -1 : axis == 1 ? 1 : 0;
                        int dy = axis == 2 ? -1 : axis == 3 ? 1 : 0;
                        int px = x, py = y;
                        // A walk stops at the first pixel outside fill and takes its colour from
                        // orig. If it hits the region's edge first, or goes 60 steps, it adds
                        // nothing.
                        for (int step = 0; step < 60; step++)
                        {
                            px += dx; py += dy;
                            if (px < left || px >= right || py < top || py >= bottom)
                                break;
                            if (!fill[py * w + px])
                            {
                                var col = orig[py * w + px];
                                sr += col.r; sg += col.g; sb += col.b;
                                samples++;
                                break;
                            }
                        }
                    }

                    // 4 A little multiplicative jitter per pixel, to break up the banding.
                    float jitter = 1f + ((float)rng.NextDouble() * 2f - 1f) * 0.035f;
                    // A pixel with no samples, fully inside a fill wider than 60 pixels or cut off
                    // by the region's edges, falls back to the median paper colour.
                    float ar = samples > 0 ? sr / (float)samples : pr;
                    float ag = samples > 0 ? sg / (float)samples : pg;
                    float ab = samples > 0 ? sb / (float)samples : pb;
                    // Refilled pixels are always given full alpha, whatever the paper's alpha was.
                    pixels[y * w + x] = new Color32(
                        (byte)Mathf.Clamp(ar * jitter, 0f, 255f),
                        (byte)Mathf.Clamp(ag * jitter, 0f, 255f),
                        (byte)Mathf.Clamp(ab * jitter, 0f, 255f), 255);
                }
        }

        /// <summary>
        /// A fixed offset from the cell's centre, so every room's note sits at the same spot
        /// relative to its room.
        /// </summary>
        private static Vector3 NoteSpot(int cell) =>
            CellCenter(cell) + new Vector3(-2.498f, 0.45f, -2.3f);

        /// <summary>
        /// Faces along +x with world up, then rolled 5 degrees about its own forward axis so the
        /// note hangs slightly crooked.
        /// </summary>
        private static Quaternion NoteFacing
        {
            get
            {
                return Quaternion.LookRotation(Vector3.right, Vector3.up)
                    * Quaternion.Euler(0f, 0f, -5f);
            }
        }

        /// <summary>The server spawns the sticky note, one per occupied room, and spawns
        /// it again once it's gone. A failed spawn stops further attempts.</summary>
        private void UpdateNotes(HashSet<int> occupiedCells)
        {
            var net = network;
            // Only the server spawns notes. Once noteSpawnFailed is set, this method returns at
            // once on every later call.
            if (noteSpawnFailed || net == null || !net.IsServer
                || NoteItem.Prefab == null || NoteItem.Properties == null)
                return;
            // A cell gets a new note when none is recorded, when the recorded object has been
            // destroyed (Unity null), or when it is no longer network-spawned. Cells that drop out
            // of occupiedCells keep their entries here.
            foreach (int cell in occupiedCells)
                if (!notes.TryGetValue(cell, out var written) || written == null
                    || !written.IsSpawned)
                {
                    var obj = Instantiate(NoteItem.Prefab, NoteSpot(cell), NoteFacing);
                    var netObj = obj.GetComponent<NetworkObject>();
                    // The note is recorded only after Spawn succeeds, so a failed spawn leaves the
                    // cell's previous entry unchanged.
                    try { netObj.Spawn(); notes[cell] = netObj; }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Couldn't put the sticky note in pocket " +
                            "room " + cell + ": " + ex.Message);
                        // Destroys the local, never-spawned instance so no stray copy stays in the
                        // scene.
                        Destroy(obj);
                        noteSpawnFailed = true;
                    }
                }
        }
        /// <summary>Near a room's zipper, that zipper opens; otherwise the given bag, or
        /// the nearest one in reach, opens for a moment.</summary>
        private void ShowOpening(Vector3 toward, BeltBagItem bag = null)
        {
            int cell = CellAt(toward);
            // The zipper wins only when the point lies in a valid cell and within 0.5 units of
            // that cell's zipper.
            if (cell >= 0 && Vector3.Distance(toward, ZipperPoint(cell)) < 0.5f)
            {
                OpenZipperDoor(cell);
                return;
            }
            if (bag == null)
            {
                // Only bags strictly closer than StrandedAfter can be chosen. FindObjectsOfType
                // scans the whole scene on every call that comes without a bag.
                float best = StrandedAfter;
                foreach (var b in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
                {
                    if (b == null) continue;
                    float d = Vector3.Distance(b.transform.position, toward);
                    if (d < best) { best = d; bag = b; }
                }
            }
            if (bag == null || bag.beltBagAnimator == null) return;
            // Each call moves the deadline later, so repeated openings of one bag keep pushing
            // back when it closes.
            bagOpenUntil[bag] = Time.time + BagOpenFor;

            bag.beltBagAnimator.SetBool("Opened", true);
            // Every call starts its own closing coroutine. Ones started earlier wake before the
            // newest deadline and exit without closing.
            StartCoroutine(CloseBagLater(bag));
        }

        /// <summary>Closes the bag again once its opening has run out.</summary>
        private IEnumerator CloseBagLater(BeltBagItem bag)
        {
            // The extra 0.05 s makes sure Time.time has passed the deadline set by the call that
            // started this coroutine.
            yield return new WaitForSeconds(BagOpenFor + 0.05f);

            // The latest opening wins, and a bag someone is looking into stays open.
            if (bag == null || !bagOpenUntil.TryGetValue(bag, out float until)
                || Time.time < until)
                yield break;
            // Removing the entry also stops HoldBagOpen from forcing this bag open again.
            bagOpenUntil.Remove(bag);

            // A bag that a player is currently checking is left open, even though its entry is
            // already gone.
            if (bag.beltBagAnimator != null && bag.currentPlayerChecking == null)
                bag.beltBagAnimator.SetBool("Opened", false);
        }

        /// <summary>Keeps the bag's animator open while its opening lasts.</summary>
        internal static void HoldBagOpen(BeltBagItem bag)
        {
            // Does nothing for bags with no entry. Once the deadline has passed it also does
            // nothing and leaves the entry for CloseBagLater to remove.
            if (bag.beltBagAnimator == null || !bagOpenUntil.TryGetValue(bag, out float until))
                return;
            if (Time.time < until)
                bag.beltBagAnimator.SetBool("Opened", true);
        }
        private void OpenZipperDoor(int cell)
        {
            // Skipped while this cell is being peeked through, because the peek already holds the
            // opening open; also skipped when the cell has no built peephole.
            if (peekCell == cell || !peepholes.TryGetValue(cell, out var hole)
                || hole.Open == null) return;
            // A running animation for the same cell is stopped and replaced, so two coroutines
            // never move the same pull at once.
            if (zipperOpening.TryGetValue(cell, out var going) && going != null)
                StopCoroutine(going);
            zipperOpening[cell] = StartCoroutine(ZipperDoor(cell, hole));
        }
        private IEnumerator ZipperDoor(int cell, Peephole hole)
        {

            // The dark lens material is built once, on first use, and shared by every room.
            if (zipperDark is null)
                zipperDark = NewMaterial(fabric.shader, "BagZipperDark", null,
                    new Color(0.01f, 0.01f, 0.012f), 0f);
            hole.Open.SetActive(true);
            if (hole.ClosedTeeth != null) hole.ClosedTeeth.SetActive(false);
            // During a plain zipper opening the lens shows this near-black material instead of the
            // peek feed.
            if (hole.View != null) hole.View.sharedMaterial = zipperDark;
            // The pull slides over 0.3 s along a smoothstep curve; at t = 0.15 it is exactly
            // halfway. The slide stops early if the pull is gone or a peek on this cell has begun.
            for (float t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                if (hole.PullPiece == null || peekCell == cell) break;
                hole.PullPiece.localPosition =
                    Vector3.Lerp(hole.PullClosed, hole.PullOpen, Mathf.SmoothStep(0f, 1f, t / 0.3f));
                yield return null;
            }
            if (hole.PullPiece != null && peekCell != cell) hole.PullPiece.localPosition = hole.PullOpen;
            // After reaching open, the zipper stays open for 1.1 s before closing.
            yield return new WaitForSeconds(1.1f);
            zipperOpening.Remove(cell);
            // If a peek has started on this cell, the door is left as OpenPeek set it. The
            // zipperOpening entry is already cleared, so OpenZipperDoor can run again later.
            if (peekCell == cell) yield break;
            if (hole.Open != null) hole.Open.SetActive(false);
            if (hole.ClosedTeeth != null) hole.ClosedTeeth.SetActive(true);
            if (hole.PullPiece != null) hole.PullPiece.localPosition = hole.PullClosed;
        }
        private void BuildPeephole(GameObject room, int cell, GameObject closedTeeth,
            GameObject pull, int layer)
        {
            // hw is half the room's 5-unit width. The opening spans heights crestBottom to
            // crestPeak, and the teeth fill the wall above and below that gap.
            float hw = 5f / 2f;
            float outerW = hw - 0.08f;
            const float crestBottom = 1f;
            const float crestPeak = 2.8f;

            // IsPeekPull compares the player's looked-at collider with this one, so the pull must
            // keep this collider for the peek prompt to appear.
            var bc = pull.AddComponent<BoxCollider>();
            bc.size = new Vector3(MouthTall, 1.4f, 3f);
            var hole = new Peephole
            {
                Pull = bc,
                PullPiece = pull.transform,
                ClosedTeeth = closedTeeth,
                PullClosed = pull.transform.localPosition,
                PullOpen = new Vector3(0f, crestBottom - 0.06f, pull.transform.localPosition.z)
            };
            var open = new GameObject("ZipperOpen") { layer = layer };
            open.transform.SetParent(room.transform, false);
            float toothZ = hw - CushionThick;
            // Two strips of teeth: one from the floor up to crestBottom, one from crestPeak up to
            // CrownHeight, each centred on its span. That leaves the opening between 1 and 2.8
            // bare.
            Block(open, "ZipperTeeth", new Vector3(0f, crestBottom / 2f, toothZ),
                new Vector3(0.06f, crestBottom, 0.02f), metal, layer, false);
            Block(open, "ZipperTeeth",
                new Vector3(0f, (crestPeak + CrownHeight) / 2f, toothZ),
                new Vector3(0.06f, CrownHeight - crestPeak, 0.02f), metal, layer, false);
            const float lensH = 0.45f;
            const float lensV = 0.9f;

            var view = new GameObject("PeekView") { layer = layer };
            view.transform.SetParent(open.transform, false);
            // The lens is placed 0.003 inside the outer wall, and the lip below 0.005 inside, so
            // the lip sits 0.002 nearer the room's centre than the lens.
            view.transform.localPosition = new Vector3(0f, PeekCentreY, outerW - 0.003f);
            view.AddComponent<MeshFilter>().sharedMesh = Lens(lensH, lensV, 0f, true);
            var vr = view.AddComponent<MeshRenderer>();
            vr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            hole.View = vr;

            // A raised ring around the lens, then the teeth along its edge.
            var lip = new GameObject("PeekLip") { layer = layer };
            lip.transform.SetParent(open.transform, false);
            lip.transform.localPosition = new Vector3(0f, PeekCentreY, outerW - 0.005f);
            lip.AddComponent<MeshFilter>().sharedMesh =
                Lens(lensH + 0.03f, lensV + 0.03f, 0.03f, false);
            lip.AddComponent<MeshRenderer>().sharedMaterial = zipper;
            NoShadow(lip);
            // side −1 and +1 build the left and right halves. Angles run from −π/2 to π/2 in 40
            // steps, so each half gets 41 teeth along an ellipse 0.02 larger than the lens radii.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i <= 40; i++)
                {
                    float a = Mathf.Lerp(-Mathf.PI / 2f, Mathf.PI / 2f, i / 40f);
                    float rx = lensH + 0.02f, ry = lensV + 0.02f;
                    var pos = new Vector3(side * rx * Mathf.Cos(a),
                        PeekCentreY + ry * Mathf.Sin(a), toothZ - 0.004f);
                    // n is the ellipse point's derivative with respect to a, which is its tangent.
                    // Adding 90 degrees turns the tooth's local x axis across the edge, so its
                    // 0.03 side points outward.
                    var n = new Vector2(-side * rx * Mathf.Sin(a), ry * Mathf.Cos(a));
                    var tooth = Block(open, "Tooth", pos,
                        new Vector3(0.03f, RugThick, RugThick), metal, layer, false);
                    tooth.transform.localRotation =
                        Quaternion.Euler(0f, 0f, Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg + 90f);
                    NoShadow(tooth);
                }
            // Built inactive and stored in peepholes; ZipperDoor and OpenPeek switch it on.
            open.SetActive(false);
            hole.Open = open;
            peepholes[cell] = hole;
        }

        /// <summary>A flat lens facing -z: a filled oval with UVs, or a ring of the given
        /// width. Meshes are cached by their parameters.</summary>
        private static Mesh Lens(float rx, float ry, float ring, bool uv)
        {
            // A squashed ellipse: |cos t| is raised to the power 1.4, which pulls the sides in
            // everywhere except at t = 0 and π. At t = π/4, 0.707 becomes about 0.616 of sx.
            Vector3 Edge(float t, float sx, float sy)
            {
                var c = Mathf.Cos(t);
                return new Vector3(Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 1.4f) * sx,
                    Mathf.Sin(t) * sy, 0f);
            }
            // Keyed on all four arguments with exact float equality. A cached mesh that has since
            // been destroyed is rebuilt and replaces its entry.
            var key = (rx, ry, ring, uv);
            if (lenses.TryGetValue(key, out var cached) && cached != null) return cached;
            const int n = 48;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            if (ring <= 0f)
            {
                // Filled oval: a triangle fan from the centre to 48 rim points. The UVs map the
                // −rx..rx and −ry..ry extent onto 0..1.
                verts.Add(Vector3.zero);
                uvs.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i < n; i++)
                {
                    var p = Edge(i / (float)n * Mathf.PI * 2f, rx, ry);
                    verts.Add(p);
                    uvs.Add(new Vector2(0.5f + p.x / (2f * rx), 0.5f + p.y / (2f * ry)));
                }
                for (int i = 0; i < n; i++)
                    tris.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % n });
            }
            else
            {
                // Ring: each rim step adds an inner point, ring units in from both radii, and an
                // outer point. Their UVs are fixed at 0 and 1 and carry no position.
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)n * Mathf.PI * 2f;
                    verts.Add(Edge(t, rx - ring, ry - ring));
                    verts.Add(Edge(t, rx, ry));
                    uvs.Add(Vector2.zero);
                    uvs.Add(Vector2.one);
                }
                for (int i = 0; i < n; i++)
                {
                    // Each segment joins two consecutive inner/outer pairs with two triangles. c
                    // wraps to 0 on the last segment; for i = 47 this gives a = 94, b = 95, c = 0,
                    // d = 1.
                    int a = i * 2, b = a + 1, c = (a + 2) % (n * 2), d = c + 1;
                    tris.AddRange(new[] { a, b, c, b, d, c });
                }
            }
            // Any triangle whose edge cross product has positive z gets two indices swapped.
            // Afterwards all are wound clockwise as seen from −z, which Unity draws as
            // front-facing from that side.
            for (int i = 0; i < tris.Count; i += 3)
                if (Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]],
                    verts[tris[i + 2]] - verts[tris[i]]).z > 0f)
                    (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            // HideAndDontSave, and held only by the static lenses cache, so one mesh is shared by
            // every caller with the same arguments.
            var mesh = new Mesh { name = "BagRoomPeekLens", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            var normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return lenses[key] = mesh;
        }
        private bool IsPeekPull(PlayerControllerB player, Collider looked)
        {
            int cell = CellAt(player.transform.position);
            // Only the pull of the room the player is standing in counts. A player outside any
            // cell (cell −1) never matches.
            return cell >= 0 && peepholes.TryGetValue(cell, out var hole) && hole.Pull == looked;
        }
        /// <summary>
        /// The prompt switches to closing only while the open peek belongs to the player's current
        /// room.
        /// </summary>
        private string PeekPrompt(PlayerControllerB player) =>
            peekCell >= 0 && peekCell == CellAt(player.transform.position)
            ? "Zip it back up : [R]"
            : "Peek outside : [R]";
        private void UpdatePeekKey(PlayerControllerB player)
        {
            // R is ignored unless the player is looking at the exit during a visit and is not
            // typing, not in the terminal and not in the quick menu.
            if (!lookingAtExit || player == null || visit is null || player.isTypingChat
                || player.inTerminalMenu || player.quickMenuManager == null
                || player.quickMenuManager.isMenuOpen) return;
            var k = Keyboard.current;
            if (k is null || !k[Key.R].wasPressedThisFrame) return;
            var cell = CellAt(player.transform.position);
            if (cell < 0) return;
            // R toggles: it closes the peek when this room's peek is open, and otherwise opens one
            // here.
            if (peekCell == cell) ClosePeek();
            else OpenPeek(player, cell);
        }
        private void OpenPeek(PlayerControllerB player, int cell)
        {
            var bag = CurrentBag;
            // No peek while the bag is inside another bag, or when this room has no built opening.
            if (bag == null || bag.insideAnotherBeltBag != null
                || !peepholes.TryGetValue(cell, out var hole) || hole.Open == null) return;
            // If the peek camera cannot be set up, a tip is shown and nothing else changes.
            if (!EnsurePeekCamera(player))
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("Belt Bag", "The zipper's stuck.", false, false, "LC_Tip1");
                return;
            }
            // Any earlier peek is closed first. quietly skips its Zip call, so only the Zip for
            // this opening plays.
            ClosePeek(quietly: true);
            peekCell = cell;
            hole.Open.SetActive(true);
            if (hole.ClosedTeeth != null) hole.ClosedTeeth.SetActive(false);
            if (hole.PullPiece != null) hole.PullPiece.localPosition = hole.PullOpen;
            if (hole.View != null) hole.View.sharedMaterial = peekMaterial;
            Zip(ZipperPoint(cell) + Vector3.up * 0.3f, bag);
            // UpdatePeek may close the new peek at once if any of its checks fail, resetting
            // peekCell. The check that follows keeps the listener from moving in that case.
            UpdatePeek(player);
            if (peekCell != cell) return;
            EarToPeek();
        }
        /// <summary>Moves the audio listener onto the peek camera, remembering where it
        /// sat before.</summary>
        private void EarToPeek()
        {
            var listener = StartOfRound.Instance != null
                ? StartOfRound.Instance.audioListener : null;
            // Skipped when the listener is already on the peek camera, so a second call cannot
            // overwrite the saved home with the peek camera itself.
            if (listener == null || peekCamera == null
                || listener.transform.parent == peekCamera.transform) return;
            earHome = listener.transform.parent;
            // earHadHome remembers whether there was a parent at all. Later, a null earHome can
            // then mean either no parent or a parent that was destroyed.
            earHadHome = earHome != null;
            earHomePosition = listener.transform.localPosition;
            earHomeRotation = listener.transform.localRotation;
            listener.transform.SetParent(peekCamera.transform, false);
            listener.transform.localPosition = Vector3.zero;
            listener.transform.localRotation = Quaternion.identity;
        }
        private void EarBack()
        {
            var listener = StartOfRound.Instance != null
                ? StartOfRound.Instance.audioListener : null;
            // If the listener is not on the peek camera, only the saved home is dropped; its
            // position and rotation are left alone.
            if (listener == null || peekCamera == null
                || listener.transform.parent != peekCamera.transform)
            {
                earHome = null;
                return;
            }
            // Back where it was; if that parent is gone, onto the local player's camera.
            var home = earHome;
            // The old parent was destroyed, so the local player's gameplay camera is used instead,
            // at zero offset.
            if (home == null && earHadHome)
            {
                var me = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                home = me != null && me.gameplayCamera != null
                    ? me.gameplayCamera.transform : null;
                earHomePosition = Vector3.zero;
                earHomeRotation = Quaternion.identity;
            }
            // With no parent to return to, home is null and SetParent puts the listener at the
            // scene root.
            listener.transform.SetParent(home, false);
            listener.transform.localPosition = earHomePosition;
            listener.transform.localRotation = earHomeRotation;
            earHome = null;
        }

        private void ClosePeek(bool quietly = false)
        {
            // Returns at once when no peek is open, so repeated calls are harmless and EarBack is
            // not run.
            if (peekCell < 0) return;
            if (peepholes.TryGetValue(peekCell, out var hole))
            {
                if (hole.Open != null) hole.Open.SetActive(false);
                if (hole.ClosedTeeth != null) hole.ClosedTeeth.SetActive(true);
                if (hole.PullPiece != null) hole.PullPiece.localPosition = hole.PullClosed;
                // The closing Zip plays only when not quiet and the room still exists.
                if (!quietly && rooms.ContainsKey(peekCell))
                    Zip(ZipperPoint(peekCell) + Vector3.up * 0.3f, CurrentBag);
            }
            peekCell = -1;
            // The camera is only disabled, not destroyed, so a later peek can reuse it.
            if (peekCamera != null) peekCamera.enabled = false;
            EarBack();
        }
        private void UpdatePeek(PlayerControllerB player)
        {
            if (peekCell < 0) return;
            var bag = CurrentBag;
            // The peek closes if the player dies, leaves the room, moves more than 3.5 units from
            // the zipper, or if the bag is gone or nested in another bag. It closes quietly only
            // when there is no player or no visit.
            if (player == null || visit is null || bag == null
                || bag.insideAnotherBeltBag != null || player.isPlayerDead
                || CellAt(player.transform.position) != peekCell
                || !peepholes.TryGetValue(peekCell, out var hole) || hole.Open == null
                || Vector3.Distance(player.transform.position, ZipperPoint(peekCell)) > 3.5f
                || peekCamera == null)
            {
                ClosePeek(quietly: player == null || visit is null);
                return;
            }
            var held = bag.playerHeldBy;
            // The view turns with the holder's yaw when the bag is held, and with the bag's own
            // yaw otherwise. Pitch and roll come only from the player's look.
            float bagYaw = held != null ? held.transform.eulerAngles.y
                : bag.transform.eulerAngles.y;
            var rot = Quaternion.Euler(0f, bagYaw, 0f);
            // The look is taken relative to the room's facing.
            var toWorld = rooms.TryGetValue(peekCell, out var room) && room != null
                ? room.transform.rotation : Quaternion.identity;
            // The player's camera rotation is expressed in the room's frame, then applied on top
            // of the bag's yaw. Turning inside the room turns the outside view by the same amount.
            var toRoom = Quaternion.Inverse(toWorld) * player.gameplayCamera.transform.rotation;
            peekCamera.transform.SetPositionAndRotation(
                bag.transform.position + Vector3.up * 0.12f + rot * Vector3.forward * 0.12f,
                rot * toRoom);
            // The camera renders only while the lens renderer is visible to some camera, or always
            // when there is no lens renderer.
            peekCamera.enabled = hole.View == null || hole.View.isVisible;
        }
    }
}
