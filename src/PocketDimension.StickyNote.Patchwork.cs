/*
 * Handles the host-side and shared pieces around the bag's rooms. It drops loot onto the floor and
 * builds a sticky-note material from the game's own note, wiping its writing and printing an
 * embedded image over it. On the host it spawns a networked note in each occupied pocket room. It
 * briefly shows openings, either a zipper door or a nearby bag's mouth, and tracks the health of
 * the patchwork bodies. Hits are packed into one ulong, only the host decides kills, and each kill
 * marks the body dead for the day and may drop an eye. Shared state lives in dictionaries keyed by
 * cell, packed key, bag or network id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // ---- Loot ----------------------------------------------------------------------

    /// <summary>Leaves an item on the floor below a spot (or exactly at it). False when there's no floor under the
    /// spot or the spot itself is inside something.</summary>
    bool SpawnLoot(Item item, Vector3 at, int value, bool exact = false)
    {
        // Pushes moved transforms into the physics scene first, so the raycast and sphere check
        // see colliders moved since the last physics step.
        Physics.SyncTransforms();
        var from = at + Vector3.up * 1.2f;
        Vector3 ground;
        if (exact) ground = at;
        else
        {
            // The ray starts 1.2 above the spot and is 3 long, so it finds room floor up to 1.8
            // below the spot and only hits the room layer.
            if (!Physics.Raycast(from, Vector3.down, out var hit, 3f, 1 << RoomLayer, QueryTriggerInteraction.Ignore))
                return false;
            // The overlap test is made at the ray's start, 1.2 above the spot, not at the spot
            // itself.
            if (Physics.CheckSphere(from, 0.2f, 1 << RoomLayer, QueryTriggerInteraction.Ignore)) return false;
            ground = hit.point;
        }
        // Lifts the item by its own verticalOffset above the floor hit, so it rests on the
        // surface.
        var spot = ground + Vector3.up * item.verticalOffset;
        GameObject go = null;
        try
        {
            go = Object.Instantiate(item.spawnPrefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var grabbable = go.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                // Both fall targets are set to the spawn spot and the landed flags are set, so the
                // item starts out as already resting there rather than dropping.
                grabbable.startFallingPosition = spot;
                grabbable.targetFloorPosition = spot;
                grabbable.fallTime = 1f;
                grabbable.hasHitGround = true;
                grabbable.reachedFloorTarget = true;
                grabbable.isInFactory = true;
            }
            var netObject = go.GetComponent<NetworkObject>();
            netObject.Spawn();
            lootSpawned = grabbable;
            // The scrap value is only synced when it is positive and the prefab has a
            // GrabbableObject, using one-element arrays for the single object.
            if (grabbable != null && value > 0 && RoundManager.Instance != null)
                RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { netObject }, new[] { value });
            Plugin.Log.LogInfo($"Left a {item.itemName}{(value > 0 ? $" (worth {value})" : "")} lying in the bag's hidden places.");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't leave a {item.itemName} lying about: {e.Message}");
            // Any partly created object is destroyed so no unspawned copy is left in the scene.
            if (go != null) Object.Destroy(go);
            return true;
        }
    }

    // ---- The sticky note -----------------------------------------------------------

    internal static Mesh NoteMesh { get; private set; }
    /// <summary>
    /// The three note properties are set together only at the end of a successful EnsureNote. The
    /// material is a private, hidden copy, while the mesh is shared with the game's prefab.
    /// </summary>
    internal static Material NoteMaterial { get; private set; }
    internal static GameObject NoteSource { get; private set; }

    /// <summary>Builds the note's look from the game's own sticky note, with its writing wiped and ours printed on.</summary>
    internal static bool EnsureNote(bool retry = false)
    {
        // Once all three are cached, later calls return at once without rebuilding.
        if (NoteMaterial != null && NoteMesh != null && NoteSource != null) return true;
        if (noteFailed && !retry) return false;
        // The flag is raised before any work, so every early return below leaves it set and later
        // calls give up unless asked to retry.
        noteFailed = true;
        var source = FindVanillaNote();
        var renderer = source != null ? source.GetComponent<MeshRenderer>() : null;
        var filter = source != null ? source.GetComponent<MeshFilter>() : null;
        if (renderer == null || filter == null || filter.sharedMesh == null || renderer.sharedMaterial == null)
        {
            Plugin.Log.LogDebug("Couldn't find the game's sticky note; no note in the pocket rooms.");
            return false;
        }
        var original = renderer.sharedMaterial;
        // Prefers the HDRP base colour map and falls back to the material's main texture.
        var paperTexture = original.HasProperty("_BaseColorMap") ? original.GetTexture("_BaseColorMap") : original.mainTexture;
        var writing = LoadEmbeddedImage(NoteResource);
        if (paperTexture == null || writing == null) return false;
        var texture = RewriteNote(paperTexture, writing);
        // The embedded image is only needed while baking, so it is destroyed once its pixels are
        // in the new texture.
        Object.Destroy(writing);
        // Copies the game's material so the game's own note keeps its look; both texture slots are
        // filled when present.
        var material = new Material(original) { name = "BagRoomStickyNote", hideFlags = HideFlags.HideAndDontSave };
        if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        NoteMesh = filter.sharedMesh;
        NoteMaterial = material;
        NoteSource = source;
        noteFailed = false;
        return true;
    }

    static GameObject FindVanillaNote()
    {
        // Looks first in the round's item list, then scans every loaded GameObject, which includes
        // prefabs and inactive objects, for a match that has a mesh and a GrabbableObject.
        var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList : null;
        if (items != null)
            foreach (var item in items)
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.name == "StickyNoteItem")
                    return item.spawnPrefab;
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go != null && go.name == "StickyNoteItem" && go.GetComponent<MeshFilter>() != null
                && go.GetComponent<GrabbableObject>() != null)
                return go;
        return null;
    }

    static Texture2D RewriteNote(Texture paper, Texture2D writing)
    {
        var w = paper.width;
        var h = paper.height;
        // The paper is drawn through a temporary render target and read back, so its pixels can be
        // read even when the source texture itself is not readable.
        var temporary = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Graphics.Blit(paper, temporary);
        RenderTexture.active = temporary;
        var result = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
        {
            name = "BagRoomStickyNote",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        result.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        // Restores the previously active render target before releasing the temporary one.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);

        var pixels = result.GetPixels32();
        WipeNote(pixels, w, h);
        var ink = writing.GetPixels32();
        // When sizes match, ink pixels are read by index. Otherwise the image is sampled
        // bilinearly at each pixel's centre, for example u = 0.5/1024 for x = 0 on a 1024-wide
        // paper.
        var sameSize = writing.width == w && writing.height == h;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var i = y * w + x;
            var c = sameSize ? ink[i] : (Color32)writing.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
            // Fully clear ink pixels leave the paper untouched.
            if (c.a == 0) continue;
            // Standard over-blend that keeps the paper's alpha. With ink alpha 128 the weight is
            // about 0.502, so black ink over a red of 240 gives 119.
            var alpha = c.a / 255f;
            var under = pixels[i];
            pixels[i] = new Color32(
                (byte)(c.r * alpha + under.r * (1f - alpha)),
                (byte)(c.g * alpha + under.g * (1f - alpha)),
                (byte)(c.b * alpha + under.b * (1f - alpha)),
                under.a);
        }
        result.SetPixels32(pixels);
        // Rebuilds mipmaps and marks the texture no longer readable, dropping its CPU-side pixel
        // copy.
        result.Apply(true, true);
        return result;
    }

    /// <summary>Paints over the game's own writing on the note: anything far enough from the paper's usual colour,
    /// grown by a few pixels, is filled with the nearest clean paper around it and a little grain.</summary>
    static void WipeNote(Color32[] pixels, int w, int h)
    {
        // The cleaned area is scaled from a 1024×512 layout. On a 1024×512 texture it spans x
        // 4–495 and y 6–505, and on 2048×1024 it spans x 8–991 and y 12–1011.
        var left = 4 * w / 1024;
        var right = 496 * w / 1024;
        var bottom = h - 506 * h / 512;
        var top = h - 6 * h / 512;
        // Every read below uses this untouched copy, so pixels already painted over never feed
        // back into later fills.
        var source = (Color32[])pixels.Clone();

        var reds = new List<int>();
        var greens = new List<int>();
        var blues = new List<int>();
        // Every fourth pixel in each direction is sampled, and the paper colour is the median of
        // each channel taken separately.
        for (var y = bottom; y < top; y += 4)
        for (var x = left; x < right; x += 4)
        {
            var p = source[y * w + x];
            reds.Add(p.r);
            greens.Add(p.g);
            blues.Add(p.b);
        }
        reds.Sort();
        greens.Sort();
        blues.Sort();
        var mid = reds.Count / 2;
        int paperR = reds[mid], paperG = greens[mid], paperB = blues[mid];

        var ink = new bool[w * h];
        for (var y = bottom; y < top; y++)
        for (var x = left; x < right; x++)
        {
            var p = source[y * w + x];
            int dr = p.r - paperR, dg = p.g - paperG, db = p.b - paperB;
            // 1444 is 38 squared, so a pixel counts as writing when its RGB distance from the
            // paper median exceeds 38.
            ink[y * w + x] = dr * dr + dg * dg + db * db > 1444;
        }

        // Grows each writing pixel 3 to the left and right, then the next pass grows that 3 up and
        // down. Together they mark a 7×7 square around every writing pixel, clipped to the area.
        var wide = new bool[w * h];
        for (var y = bottom; y < top; y++)
        for (var x = left; x < right; x++)
        {
            if (!ink[y * w + x]) continue;
            for (var d = -3; d <= 3; d++)
                if (x + d >= left && x + d < right) wide[y * w + x + d] = true;
        }

        var wiped = new bool[w * h];
        for (var y = bottom; y < top; y++)
        for (var x = left; x < right; x++)
        {
            if (!wide[y * w + x]) continue;
            for (var d = -3; d <= 3; d++)
                if (y + d >= bottom && y + d < top) wiped[(y + d) * w + x] = true;
        }

        // A fixed seed makes the grain identical every time the note is built.
        var random = new System.Random(3);
        for (var y = bottom; y < top; y++)
        for (var x = left; x < right; x++)
        {
            if (!wiped[y * w + x]) continue;
            int sumR = 0, sumG = 0, sumB = 0, found = 0;
            // Walks right, left, up and down, up to 60 pixels each, to the first pixel that is not
            // being wiped. It averages whichever of those four it reaches inside the area.
            for (var dir = 0; dir < 4; dir++)
            {
                var dx = dir == 0 ? 1 : dir == 1 ? -1 : 0;
                var dy = dir == 2 ? 1 : dir == 3 ? -1 : 0;
                int sx = x, sy = y;
                for (var step = 0; step < 60; step++)
                {
                    sx += dx;
                    sy += dy;
                    if (sx < left || sx >= right || sy < bottom || sy >= top) break;
                    if (wiped[sy * w + sx]) continue;
                    var p = source[sy * w + sx];
                    sumR += p.r;
                    sumG += p.g;
                    sumB += p.b;
                    found++;
                    break;
                }
            }
            // Multiplies the colour by a factor between 0.965 and 1.035, so a red of 200 ends up
            // between 193 and 207.
            var grain = 1f + ((float)random.NextDouble() * 2f - 1f) * 0.035f;
            // With no clean neighbour within reach, the median paper colour is used instead.
            var r = found > 0 ? (float)sumR / found : paperR;
            var g = found > 0 ? (float)sumG / found : paperG;
            var b = found > 0 ? (float)sumB / found : paperB;
            pixels[y * w + x] = new Color32(
                (byte)Mathf.Clamp(r * grain, 0f, 255f),
                (byte)Mathf.Clamp(g * grain, 0f, 255f),
                (byte)Mathf.Clamp(b * grain, 0f, 255f),
                255);
        }
    }

    /// <summary>
    /// Fixed offset from the cell's centre where the note is placed.
    /// </summary>
    static Vector3 NoteSpot(int cell) => CellCenter(cell) + new Vector3(-2.498f, 0.45f, -2.3f);

    /// <summary>
    /// Faces the note toward +x, then tilts it 5 degrees about its forward axis.
    /// </summary>
    static Quaternion NoteFacing => Quaternion.LookRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0f, 0f, -5f);

    /// <summary>Host only: a note in every occupied pocket room that hasn't got one.</summary>
    void UpdateNotes(HashSet<int> occupiedCells)
    {
        var net = network;
        // Only the server spawns notes. After one spawn failure the flag stops every later call
        // from trying again.
        if (noteSpawnFailed || net == null || !net.IsServer || NoteItem.Prefab == null || NoteItem.Properties == null)
            return;
        foreach (var cell in occupiedCells)
        {
            // A note that was destroyed or despawned is replaced, and a live one is left alone.
            if (notes.TryGetValue(cell, out var existing) && existing != null && existing.IsSpawned) continue;
            var go = Object.Instantiate(NoteItem.Prefab, NoteSpot(cell), NoteFacing);
            var netObject = go.GetComponent<NetworkObject>();
            try
            {
                netObject.Spawn();
                notes[cell] = netObject;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't put the sticky note in pocket room {cell}: {e.Message}");
                Object.Destroy(go);
                noteSpawnFailed = true;
            }
        }
    }

    // ---- Openings ------------------------------------------------------------------

    /// <summary>Shows an opening toward a spot: the zipper door of the room there, or else the nearest bag's mouth,
    /// opened for a moment.</summary>
    void ShowOpening(Vector3 toward, BeltBagItem bag = null)
    {
        var cell = CellAt(toward);
        // A target within 0.5 of a room's zipper point opens that room's zipper door instead of a
        // bag.
        if (cell >= 0 && Vector3.Distance(toward, ZipperPoint(cell)) < 0.5f)
        {
            OpenZipperDoor(cell);
            return;
        }
        if (bag == null)
        {
            // Without a given bag, the nearest one within 1.5 of the target is used.
            var best = 1.5f;
            foreach (var b in Object.FindObjectsOfType<BeltBagItem>())
            {
                if (b == null) continue;
                var d = Vector3.Distance(b.transform.position, toward);
                if (d < best) { best = d; bag = b; }
            }
        }
        if (bag == null || bag.beltBagAnimator == null) return;
        // The deadline is refreshed on each call, so a repeated opening extends the time
        // CloseBagLater and HoldBagOpen see.
        bagOpenUntil[bag] = Time.time + BagOpenFor;
        bag.beltBagAnimator.SetBool("Opened", true);
        StartCoroutine(CloseBagLater(bag));
    }

    IEnumerator CloseBagLater(BeltBagItem bag)
    {
        yield return new WaitForSeconds(1.35f);
        // The wait is fixed at 1.35 seconds. The bag only closes if its latest deadline has
        // passed, so an earlier coroutine does nothing after the bag was reopened.
        if (bag == null || !bagOpenUntil.TryGetValue(bag, out var u) || Time.time < u) yield break;
        bagOpenUntil.Remove(bag);
        // A bag a player is currently looking into is left open.
        if (bag.beltBagAnimator != null && bag.currentPlayerChecking == null)
            bag.beltBagAnimator.SetBool("Opened", false);
    }

    /// <summary>Keeps a bag's animator open while it's still meant to be showing an opening.</summary>
    internal static void HoldBagOpen(BeltBagItem bag)
    {
        if (bag.beltBagAnimator == null || !bagOpenUntil.TryGetValue(bag, out var until)) return;
        // Re-asserts the open state while the deadline lasts, so other writes to the animator
        // don't shut it early.
        if (Time.time < until) bag.beltBagAnimator.SetBool("Opened", true);
    }

    void OpenZipperDoor(int cell)
    {
        // Nothing happens while this cell is being peeked through, or when it has no peephole with
        // an open piece.
        if (peekCell == cell || !peepholes.TryGetValue(cell, out var peep) || peep.Open == null) return;
        // A door already animating is restarted from the beginning rather than run twice.
        if (zipperOpening.TryGetValue(cell, out var was) && was != null) StopCoroutine(was);
        zipperOpening[cell] = StartCoroutine(ZipperDoor(cell, peep));
    }

    IEnumerator ZipperDoor(int cell, Peephole peep)
    {
        // The dark material is built once and reused for every door.
        zipperDark ??= NewMaterial(fabric.shader, "BagZipperDark", null, new Color(0.01f, 0.01f, 0.012f), 0f);
        peep.Open.SetActive(true);
        if (peep.ClosedTeeth != null) peep.ClosedTeeth.SetActive(false);
        if (peep.View != null) peep.View.sharedMaterial = zipperDark;
        // Slides the pull along a smoothstep curve over ZipperParting seconds. It stops early if
        // the pull is gone or a peek at this cell begins.
        for (var t = 0f; t < ZipperParting; t += Time.deltaTime)
        {
            if (peep.PullPiece == null || peekCell == cell) break;
            peep.PullPiece.localPosition = Vector3.Lerp(peep.PullClosed, peep.PullOpen,
                Mathf.SmoothStep(0f, 1f, t / ZipperParting));
            yield return null;
        }
        if (peep.PullPiece != null && peekCell != cell) peep.PullPiece.localPosition = peep.PullOpen;
        yield return new WaitForSeconds(ZipperOpenFor);
        zipperOpening.Remove(cell);
        // If a peek started meanwhile, the door is left as the peek set it.
        if (peekCell == cell) yield break;
        if (peep.Open != null) peep.Open.SetActive(false);
        if (peep.ClosedTeeth != null) peep.ClosedTeeth.SetActive(true);
        if (peep.PullPiece != null) peep.PullPiece.localPosition = peep.PullClosed;
    }

    // ---- The things inside ----------------------------------------------------------

    static int PatchworkHealth => Mathf.Clamp(Plugin.PatchworkHealth.Value, 1, 12);

    // zone: 0 = a lining room, 1 = the pocket you can crawl into, 2 = the facility world (one body, no cell)
    static int PatchworkKey(int zone, int cell) => (cell & 127) | (zone << 7);
    /// <summary>
    /// The key puts the cell in the low 7 bits and the zone above them. Zone 1, cell 5 gives 133,
    /// which fits the 8-bit field used in hit payloads.
    /// </summary>
    static ulong BagNetId(int zone, int cell) => PatchworkNet.BagId(PatchworkKey(zone, cell));

    /// <summary>
    /// A body counts as away when its key was marked dead on the current day.
    /// </summary>
    bool PatchworkAway(int zone, int cell)
        => patchworkDeadOn.TryGetValue(PatchworkKey(zone, cell), out var day) && day == Today;

    static Vector3 PatchworkZoneCentre(int zone, int cell)
        => zone == 1 ? PocketCenter(cell) : LiningCenter(cell);

    // Position packing — centimetres so a room-local spot survives the trip. Works for negatives too.
    static ulong Centimetres(float v) => (ushort)(short)Mathf.Clamp(Mathf.RoundToInt(v * 100f), -32000, 32000);
    /// <summary>
    /// Values are stored as 16-bit two's-complement centimetres clamped to ±320 m. For example,
    /// −1.234 becomes −123, which is stored as 0xFF85 and read back as −1.23.
    /// </summary>
    static float FromCentimetres(ulong bits) => ((short)(ushort)(bits & 0xFFFF)) / 100f;

    void ResetPatchworks()
    {
        // Clears every health, death and network record, so all bodies start fresh.
        patchworkHealth.Clear(); patchworkDeadOn.Clear();
        facilityHealth.Clear();
        PatchworkNet.Clear();
    }

    /// <summary>A shot at one (every hit, from any client — the host is the only one who decides whether it counts,
    /// since only the host knows the total). Sent as one packed ulong on the room's own channel.</summary>
    internal void PatchworkHurt(PatchworkBody body, int damage)
    {
        // Bodies already dying or without a zone or cell, and non-positive damage, are ignored.
        if (body == null || body.Dying || body.Zone < 0 || body.Cell < 0 || damage <= 0) return;
        // The facility one has no cell to speak of — its health's tracked by its own network id.
        if (body.Zone == FacilityZone)
        {
            if (PatchworkNet.IsHost) HostNetHurt(body, damage, body.transform.position);
            else PatchworkNet.Ask(body, PatchworkNet.Asks.Hurt, null, damage, body.transform.position);
            return;
        }
        // The position is taken relative to the zone centre so it fits the 16-bit fields.
        var local = body.transform.position - PatchworkZoneCentre(body.Zone, body.Cell);
        // Layout: bits 0–7 hold the key, bits 8–11 the damage capped at 15, and bits 16–31, 32–47
        // and 48–63 the x, y and z in centimetres.
        var payload = ((ulong)PatchworkKey(body.Zone, body.Cell))
            | ((ulong)Mathf.Min(damage, 15) << 8)
            | (Centimetres(local.x) << 16) | (Centimetres(local.y) << 32) | (Centimetres(local.z) << 48);
        if (IsRoomHost) HostPatchworkHit(payload);
        else SendToHost(RoomMessage.PatchworkHit, payload);
    }

    void HostPatchworkHit(ulong payload)
    {
        if (!Enabled) return;
        // Decodes the key from the payload's low byte, then rejects any cell beyond the room count
        // and any zone above 1.
        var key = (int)(payload & 0xFF);
        var cell = key & 127;
        var zone = key >> 7;
        if (cell >= MaxRooms || zone > 1) return;
        if (PatchworkAway(zone, cell)) return;
        // Health starts at GiantHealth in the pocket and at the configured 1–12 in a lining. With
        // 3 health, a hit of 2 stores 1, and a second hit of 2 reaches −1 and kills it.
        var left = (patchworkHealth.TryGetValue(key, out var h) ? h : zone == 1 ? GiantHealth : PatchworkHealth) - (int)((payload >> 8) & 0x0F);
        if (left > 0) { patchworkHealth[key] = left; return; }
        patchworkHealth.Remove(key);
        Plugin.Log.LogInfo($"Patchwork's been killed ({(zone == 1 ? "the pocket's" : "the lining's")}, room {cell}).");
        // Other clients are told of the death before it is applied here.
        RelayEvent(RoomMessage.PatchworkDeath, (ulong)key, ulong.MaxValue);
        PatchworkDied(key);
        // The eye drops where the killing shot landed, rebuilt from the payload's centimetres.
        var drop = PatchworkZoneCentre(zone, cell) + new Vector3(
            FromCentimetres(payload >> 16), FromCentimetres(payload >> 32), FromCentimetres(payload >> 48));
        HostPatchworkEye(zone, drop);
    }

    /// <summary>Leaves the eye where it fell — once per zone, ever.</summary>
    void HostPatchworkEye(int zone, Vector3 at)
    {
        var eye = PatchworkEyeItem.Properties;
        // Needs a host that spawns loot, a loaded eye item, and a zone that has not yet been given
        // one.
        if (!HostSpawnsLoot || eye == null || PatchworkEyeSave.Given(zone)) return;
        // The zone is marked as given before spawning, so a failed spawn is not retried.
        PatchworkEyeSave.Give(zone);
        // Integer Range excludes its upper bound, so the value is 120 to 160.
        var value = UnityEngine.Random.Range(120, 161);
        // First tries a floor found below a point 0.3 higher, and places the eye exactly at the
        // spot if that fails.
        if (!SpawnLoot(eye, at + Vector3.up * 0.3f, value)) SpawnLoot(eye, at, value, exact: true);
    }

    /// <summary>The host's count of the hurt on the facility's one; only the host ends it.</summary>
    internal void HostNetHurt(PatchworkBody body, int damage, Vector3 at)
    {
        if (body == null || body.Dying || body.Zone != FacilityZone || damage <= 0) return;
        // Facility health is keyed by network id and starts at the configured value, with each hit
        // capped at 15 like room hits.
        var left = (facilityHealth.TryGetValue(body.NetId, out var h) ? h : PatchworkHealth) - Mathf.Min(damage, 15);
        if (left > 0) { facilityHealth[body.NetId] = left; return; }
        facilityHealth.Remove(body.NetId);
        Plugin.Log.LogInfo($"Patchwork-facility has been killed.");
        HostKillFacilityPatchwork(body);
        HostPatchworkEye(FacilityZone, at);
    }

    /// <summary>Ends it, here and on everyone's screen.</summary>
    internal void HostKillFacilityPatchwork(PatchworkBody body)
    {
        if (body == null || body.Dying) return;
        // Remote clients are told first, then the body sinks here.
        PatchworkNet.SendDeath(body);
        StartCoroutine(PatchworkSinks(body));
    }

    /// <summary>The remote end of HostKillFacilityPatchwork.</summary>
    internal void NetDied(PatchworkBody body)
    {
        // A body already dying is not sunk twice.
        if (body != null && !body.Dying) StartCoroutine(PatchworkSinks(body));
    }

    /// <summary>The facility's one, made where an enemy was spawned: it stalks on the nav mesh and roams between
    /// that enemy's AI nodes.</summary>
    internal FacilityPatchworkWalk SpawnFacilityPatchwork(PatchworkEnemy enemy)
    {
        // Falls back to layer 19 when no layer named Enemies exists.
        var enemiesLayer = LayerMask.NameToLayer("Enemies"); var layer = enemiesLayer >= 0 ? enemiesLayer : 19;
        var go = new GameObject("BagOfHolding Patchwork-facility");
        var walk = BuildStalker<FacilityPatchworkWalk>(go, enemy.transform.position,
            enemy.transform.eulerAngles.y, layer, 1.2f, true, 1f);
        walk.Stalks = true;
        walk.UseNavMesh = true;
        walk.RoamDrawn = 0.35f;
        var wall = LayerMask.NameToLayer("InteractableObject");
        // The mask always includes layers 0, 8 and 11, plus the interactable layer when it exists.
        walk.WallMask = (1 << 0) | (1 << 8) | (1 << 11) | (wall >= 0 ? (1 << wall) : 0);
        walk.Scream = () => monsterScreamClip;
        walk.Maw = () => gapingMawClip;
        walk.MawOpens = () => openingMawClip;
        walk.Strangle = () => strangleClip;
        walk.StrangleBreath = () => strangleBreathClip;
        walk.Caught = PatchworkCaught;
        walk.InHere = p => p.y < -80f && p.x < 1500f;
        // Picks a random AI node from the source enemy, and returns the walker's own position when
        // the enemy is gone or has no nodes.
        walk.RoamSpot = () =>
        {
            var nodes = enemy != null ? enemy.allAINodes : null;
            var node = nodes != null && nodes.Length > 0 ? nodes[UnityEngine.Random.Range(0, nodes.Length)] : null;
            return node != null ? node.transform.position : walk.transform.position;
        };
        walk.Zone = FacilityZone;
        walk.Cell = 0;
        // Ties the walker to an id derived from the spawning enemy's network id.
        walk.Share(PatchworkNet.FacilityId(enemy.NetworkObjectId));
        return walk;
    }

    /// <summary>A remote's copy of one the host has spawned in a lining room or a pocket.</summary>
    internal void NetSpawnBag(ulong id, Vector3 at, float yaw)
    {
        // Same key layout as a hit payload: cell in the low 7 bits and zone above them.
        var key = (int)(id & 0xFF);
        var cell = key & 127;
        var zone = key >> 7;
        // No copy is made for a body already killed today.
        if (cell >= MaxRooms || PatchworkAway(zone, cell)) return;
        PatchworkBody body = null;
        // The host's world position is turned into a position local to the room's root before the
        // body is built there.
        if (zone == LiningZone && linings.TryGetValue(cell, out var lining) && lining.Root != null)
            body = SpawnLiningPatchwork(lining.Root, RoomLayer, cell, lining.Root.transform.InverseTransformPoint(at));
        else if (zone == PocketZone && pockets.TryGetValue(cell, out var pocket) && pocket.Root != null)
            body = SpawnPocketPatchwork(cell, pocket.Root.transform.InverseTransformPoint(at));
        if (body != null) body.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>The one that's swallowing someone right now, if any.</summary>
    internal static PatchworkBody HeldHereBy
        => Instance != null && Instance.swallowing ? Instance.swallowedBy : null;

    /// <summary>Someone's pulled its catch free; it's stunned for a while afterwards.</summary>
    internal void FreedBy(PatchworkBody walk, PlayerControllerB by, float seconds)
    {
        // Only the body currently swallowing someone can be freed.
        if (walk == null || HeldHereBy != walk) return;
        // The stun is applied in the rescue's callback, after the catch is released.
        RescueFrom(walk, () =>
        {
            if (walk != null && seconds > 0f) walk.StunFor(by, seconds);
        });
    }

    void PatchworkDied(int key)
    {
        var cell = key & 127;
        var zone = key >> 7;
        // Recording the day makes PatchworkAway reject further hits and spawns for this key until
        // Today changes.
        patchworkDeadOn[key] = Today;
        // Iterates over a copy, so changes to All while the sinking starts don't disturb the loop.
        foreach (var body in PatchworkBody.All.ToArray())
            if (body != null && body.Zone == zone && body.Cell == cell) StartCoroutine(PatchworkSinks(body));
    }
}
