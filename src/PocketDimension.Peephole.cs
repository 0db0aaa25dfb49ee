/*
 * Sinks dead patchworks into the floor, builds the giant patchwork and its button eye, and runs
 * each pocket room's zipper peephole. Each room gets a peephole: a look-at collider on the zipper
 * pull and a hidden opening whose oval lens shows a render texture. Pressing the key while looking
 * at the pull opens the peephole, and peekCell records which room is open, or -1 when none is.
 * While a peek is open, UpdatePeek sets the peek camera from the bag's position and the player's
 * look. The audio listener moves onto that camera and returns to its earlier parent when the peek
 * closes. Meshes, the camera, its texture and its material are each built once and then reused.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // The Patchwork sinks into the floor, wobbling and darkening, then goes.
    private IEnumerator PatchworkSinks(PatchworkBody body)
    {
        // Die is called before any animation starts, so the rest of the coroutine only changes
        // visuals and removes the body.
        body.Die();

        var t = body.transform;
        var rag = body.Zone == 1;
        // The fade target follows Zone: zone 2 gets a dark grey, zone 1 (rag) gets a brown, and
        // any other zone gets a colour whose green channel is PocketDroneVolume.
        var gone = body.Zone == 2 ? new Color(0.15f, 0.14f, 0.13f)
            : rag ? new Color(0.3f, 0.27f, 0.23f) : new Color(0.13f, PocketDroneVolume, 0.52f);
        var renderers = body.GetComponentsInChildren<Renderer>();
        // The highest renderer bound, never lower than the pivot, sets how far the body must sink
        // to vanish. For example, pivot y 0 and a top at 2.1 give a depth of 2.5, including the
        // extra 0.4.
        var top = t.position.y;
        foreach (var r in renderers)
            if (r != null) top = Mathf.Max(top, r.bounds.max.y);
        var depth = top - t.position.y + 0.4f;
        // Each renderer's starting colour comes from its shared material's _BaseColor, or white if
        // there is none. The fade is then applied through a property block so the shared materials
        // themselves are never edited.
        var from = new Color[renderers.Length];
        for (var i = 0; i < renderers.Length; i++)
        {
            var m = renderers[i] != null ? renderers[i].sharedMaterial : null;
            from[i] = m != null && m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
        }
        var block = new MaterialPropertyBlock();

        // The stain under it.
        GameObject stain = null;
        // The stain is parented to the body's parent rather than the body, so it outlives the body
        // and can shrink after the body is destroyed. No stain is made without a material or a
        // parent.
        var mat = rag ? pocketGrime : stalkerCanvasDark;
        var stainSize = 2.2f * body.Bigness;
        if (mat != null && t.parent != null)
        {
            stain = Round(t.parent.gameObject, "PatchworkSinking",
                t.parent.InverseTransformPoint(t.position + Vector3.up * RugThick),
                new Vector3(ScreamChance, FridgeDoorInset, ScreamChance), PrimitiveType.Cylinder, mat, t.gameObject.layer);
            NoShadow(stain);
        }

        var start = t.position;
        var turn = t.rotation;
        // A random sign decides which side the body tips toward as it goes down.
        var lean = Random.value < 0.5f ? 1f : -1f;
        for (float e = 0f; e < PatchworkSinkTime; e += Time.deltaTime)
        {
            // If the body is destroyed elsewhere mid-animation, the loop stops and the stain's
            // fade-out still runs.
            if (body == null) break;
            // felt stays 0 until PatchworkSinkFrom and then ramps to 1 over RugDepth seconds.
            // Before that the body only shakes, and the shake of up to 2.2 degrees dies away as
            // felt nears 1.
            var felt = Mathf.Clamp01((e - PatchworkSinkFrom) / RugDepth);
            var shake = Mathf.Sin(e * 41f) * 2.2f * (1f - felt);
            // This is a smoothstep curve, so the body eases in and out: at felt 0.5 it has sunk
            // half the depth.
            t.position = start + Vector3.down * (felt * felt * (3f - 2f * felt) * depth);
            // The body pitches forward by up to 14 degrees and rolls by up to 7 degrees toward the
            // chosen lean side.
            t.rotation = turn * Quaternion.Euler(14f * felt + shake, 0f, lean * 7f * felt + shake * 0.6f);
            // The colour fades over 3.375 seconds of the loop, independent of the sinking curve.
            var a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(e / 3.375f));
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].GetPropertyBlock(block);
                block.SetColor("_BaseColor", Color.Lerp(from[i], gone, a));
                renderers[i].SetPropertyBlock(block);
            }
            if (stain != null)
            {
                // The stain grows to its full width of 2.2 times Bigness in its first 1.6 seconds.
                var s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(e / 1.6f)) * stainSize;
                stain.transform.localScale = new Vector3(s, FridgeDoorInset, s);
            }
            yield return null;
        }
        if (body != null) Destroy(body.gameObject);

        // The stain goes last of all.
        for (var e = 0f; e < 1.5f && stain != null; e += Time.deltaTime)
        {
            // After the body is gone, the stain shrinks from full width to zero over 1.5 seconds,
            // using the same easing curve.
            var s = (1f - Mathf.SmoothStep(0f, 1f, e / 1.5f)) * stainSize;
            stain.transform.localScale = new Vector3(s, FridgeDoorInset, s);
            yield return null;
        }
        if (stain != null) Destroy(stain);
    }

    // The big one, that stalks inside a pocket room.
    private GiantPatchworkWalk SpawnPocketPatchwork(int cell, Vector3 at)
    {
        // This returns null when the pocket is unknown, its root is gone, or PatchworkAway(1,
        // cell) is true, so callers must handle null.
        if (!pockets.TryGetValue(cell, out var pocket) || pocket.Root == null || PatchworkAway(1, cell)) return null;
        var layer = RoomLayer;
        var stalker = BuildStalker<GiantPatchworkWalk>(pocket.Root, at, 180f, layer, GiantBig, false, StalkerShape.GiantThick);
        stalker.Stalks = true;
        // Only the room's own layer counts as wall for this stalker.
        stalker.WallMask = 1 << layer;
        // The clips are supplied as lambdas, so the fields are read each time they are needed
        // rather than captured now.
        stalker.Scream = () => monsterScreamClip;
        stalker.Maw = () => gapingMawClip;
        stalker.MawOpens = () => openingMawClip;
        stalker.Caught = PatchworkCaught;
        // A touch wider, since it's a big one.
        stalker.GrabRange *= GiantBig;
        var centre = PocketCenter(cell);
        // The stalker counts as inside only while in this cell, within PocketHalf of the pocket
        // centre on z, and no more than 4 units below the centre.
        stalker.InHere = (p) => PocketAt(p) == cell && Mathf.Abs(p.z - centre.z) < PocketHalf && p.y > centre.y - 4f;
        stalker.Zone = 1;
        stalker.Cell = cell;
        // The network id is built from zone 1 and this cell, matching the Zone and Cell set just
        // above.
        stalker.Share(BagNetId(1, cell));
        return stalker;
    }

    // The patchwork's eye: a felt patch with a button sewn on it.
    internal GameObject MakePatchworkEyeModel(GameObject parent, int layer)
    {
        // Both material sets must exist before the Round and Block calls below read them.
        EnsureMaterials();
        EnsureStalkerMaterials();
        var eye = new GameObject("PatchworkEye") { layer = layer };
        eye.transform.SetParent(parent.transform, false);
        // The felt backing.
        var r = Round(eye, "Felt", new Vector3(PipingRadius, 0.002f, -0.004f), new Vector3(0.175f, 0.002f, 0.161f), PrimitiveType.Cylinder, stalkerCanvas, layer);
        // The felt backing is turned 17 degrees so it does not line up with the rest of the patch.
        r.transform.localRotation = Quaternion.Euler(0f, 17f, 0f);
        // Darker patches scattered round it.
        for (var i = 0; i < 5; i++)
        {
            // The angles are 0.4, 1.71, 3.02, 4.33 and 5.64 radians. The widths cycle through
            // 0.035, 0.0441 and 0.0532 as i % 3 steps.
            var angle = i * 1.31f + 0.4f;
            Round(eye, "Felt", new Vector3(Mathf.Cos(angle) * 0.07f * MouthWidth, 0.0018f, Mathf.Sin(angle) * 0.07f * 1.1f), new Vector3(0.07f * (0.5f + 0.13f * (i % 3)), 0.0018f, 0.0294f), PrimitiveType.Cylinder, stalkerCanvasDark, layer);
        }
        Round(eye, "Stuffing", new Vector3(-0.0805f, 0.008f, 0.0385f), new Vector3(0.03f, RugThick, 0.024f), PrimitiveType.Sphere, stalkerStuffing, layer);

        // The button in the middle, with its dish.
        Round(eye, "Button", new Vector3(0f, 0.014f, 0f), new Vector3(0.14f, ScreamChance, 0.14f), PrimitiveType.Cylinder, stalkerButton, layer);
        Round(eye, "Dish", new Vector3(0f, 0.0245f, 0f), new Vector3(0.105f, 0.001f, 0.105f), PrimitiveType.Cylinder, stalkerButtonDark, layer);

        // The four holes in the button.
        foreach (var (hx, hz) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
        {
            // The holes sit at plus or minus 0.017 on x and z, just above the dish top at 0.0245
            // so they show over it.
            Round(eye, "Hole", new Vector3(hx * 0.017f, 0.0252f, hz * 0.017f), new Vector3(0.011f, 0.0008f, 0.011f), PrimitiveType.Cylinder, stalkerHollow, layer);
        }
        // The thread crossed over the holes.
        var edge = 0.048076004f;
        foreach (var turn in new[] { 45f, -45f })
        {
            Block(eye, "Thread", new Vector3(0f, 0.026f, 0f), new Vector3(edge, WebThread, FridgeDoorGap), stalkerStitch, layer, false).transform.localRotation = Quaternion.Euler(0f, turn, 0f);
        }
        foreach (var (x, length) in new (float, float)[] { (0.3f, 0.07f), (2.5f, 0.05f), (4.4f, DialSpan) })
        {
            // Each strand is centred on a ray at angle x and pushed out by half its length, so it
            // starts near the patch edge. The yaw is negated because Unity's y rotation turns the
            // opposite way to the x–z angle used for placement, and the extra 12 degrees skews
            // each strand off that ray.
            Block(eye, "Strand", new Vector3(Mathf.Cos(x) * (0.07f + length / 2f - ScreamChance), 0.0055f, Mathf.Sin(x) * (0.07f + length / 2f - ScreamChance)), new Vector3(length, 0.0022f, 0.0022f), stalkerStitch, layer, false).transform.localRotation = Quaternion.Euler(0f, -x * Mathf.Rad2Deg + 12f, 0f);
        }
        // Shadows are turned off on every piece at once, including those the calls above made.
        foreach (var renderer in eye.GetComponentsInChildren<Renderer>())
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        return eye;
    }

    // The peephole: a pull to look at on the closed zipper, and an opening in the
    // wall that shows what the peek camera sees while it's open.
    private void BuildPeephole(GameObject room, int cell, GameObject closedTeeth, GameObject pull, int layer)
    {
        var walls = 5f;
        // The lens is placed at inner less FridgeDoorInset on z, and the lip sits behind it at
        // inner less SeamWidth.
        var inner = walls / 2f - TubSide;
        var tab = 1f;

        // The pull: one invisible trigger to look at.
        var pullAt = pull.AddComponent<BoxCollider>();
        pullAt.size = new Vector3(2.6f, 1.4f, 3f);

        // PullClosed records where the pull starts so ClosePeek can put it back. PullOpen lifts it
        // to the top of the lower teeth at x 0.
        var peep = new Peephole
        {
            Pull = pullAt,
            PullPiece = pull.transform, ClosedTeeth = closedTeeth,
            PullClosed = pull.transform.localPosition,
            PullOpen = new Vector3(0f, tab - 0.06f, pull.transform.localPosition.z)
        };

        // The peeped state: a zipper opening of its own, set back a touch from the
        // wall it's in, shown only while peeping.
        var open = new GameObject("ZipperOpen") { layer = layer };
        open.transform.SetParent(room.transform, false);
        var setBack = walls / 2f - CushionThick;
        // The zipper's teeth below and above the opening.
        Block(open, "ZipperTeeth", new Vector3(0f, tab / 2f, setBack), new Vector3(0.06f, tab, 0.02f), metal, layer, false);
        var vBase = GiantBig;
        // The upper teeth run from vBase to CrownHeight and the lower ones from 0 to tab, leaving
        // the opening between them.
        Block(open, "ZipperTeeth", new Vector3(0f, (vBase + CrownHeight) / 2f, setBack), new Vector3(0.06f, CrownHeight - vBase, 0.02f), metal, layer, false);
        var eyeView = new GameObject("PeekView") { layer = layer };
        eyeView.transform.SetParent(open.transform, false);
        eyeView.transform.localPosition = new Vector3(0f, PeekCentreY, inner - FridgeDoorInset);
        // The filled oval has half-sizes 0.45 by 0.9 with UVs, and the lip is a 0.03-wide ring
        // that is 0.03 larger on each axis.
        eyeView.AddComponent<MeshFilter>().sharedMesh = Lens(0.45f, 0.9f, 0f, true);
        var screen = eyeView.AddComponent<MeshRenderer>();
        screen.shadowCastingMode = ShadowCastingMode.Off;
        peep.View = screen;
        // The lip of the seam around it.
        var lip = new GameObject("PeekLip") { layer = layer };
        lip.transform.SetParent(open.transform, false);
        lip.transform.localPosition = new Vector3(0f, PeekCentreY, inner - SeamWidth);
        lip.AddComponent<MeshFilter>().sharedMesh = Lens(0.45f + 0.03f, 0.9f + 0.03f, 0.03f, false);
        lip.AddComponent<MeshRenderer>().sharedMaterial = zipper;
        NoShadow(lip);
        // Teeth running round each side of the opening, turned along its edge.
        for (var side = -1; side <= 1; side += 2)
        {
            // Each side lays 41 teeth (steps 0 to 40), with side -1 covering the left half of the
            // oval and +1 the right half.
            for (var step = 0; step <= 40; step++)
            {
                var phi = Mathf.Lerp(-Mathf.PI / 2f, Mathf.PI / 2f, step / CellSize);
                var rx = 0.47f;
                var ry = 0.91999996f;
                var at = new Vector3(side * rx * Mathf.Cos(phi), PeekCentreY + ry * Mathf.Sin(phi), setBack - FridgeDoorGap);
                // along is the derivative of the tooth position with respect to phi, so its Atan2
                // gives the edge direction each tooth is turned to.
                var along = new Vector2(-side * rx * Mathf.Sin(phi), ry * Mathf.Cos(phi));
                var tooth = Block(open, "Tooth", at, new Vector3(0.03f, RugThick, RugThick), metal, layer, false);
                tooth.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg + HomeArrivalYaw);
                NoShadow(tooth);
            }
        }
        // The opening starts hidden, and only OpenPeek shows it.
        open.SetActive(false);
        peep.Open = open;
        // Building again for the same cell replaces that cell's earlier entry.
        peepholes[cell] = peep;
    }

    /// <summary>
    /// Builds an oval mesh in the x–y plane. With ring at or below 0 it is a filled fan of 48 rim
    /// points; otherwise it is a band of that width inside the outer edge. Meshes are cached by all
    /// four arguments.
    /// </summary>
    private static Mesh Lens(float rx, float ry, float ring, bool uv)
    {
        Vector3 Edge(float at, float sx, float sy)
        {
            // An oval, pinched in a little at the sides.
            var c = Mathf.Cos(at);
            var s = Mathf.Sin(at);
            // Raising |cos| to the power 1.4 pulls the sides inward: at 45 degrees, cos 0.707
            // becomes about 0.616.
            return new Vector3(Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 1.4f) * sx, s * sy, 0f);
        }
        var key = (rx, ry, ring, uv);
        // A cached mesh that Unity has since destroyed compares equal to null, so it gets rebuilt.
        if (lenses.TryGetValue(key, out var cached) && cached != null) return cached;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        if (ring <= 0)
        {
            verts.Add(Vector3.zero);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (var i = 0; i < 48; i++)
            {
                var at = i * Mathf.PI * 2f / 48f;
                var p = Edge(at, rx, ry);
                verts.Add(p);
                // The UVs map the oval's bounding box onto 0 to 1, so the whole texture is
                // stretched across the opening.
                uvs.Add(new Vector2(0.5f + p.x / (2f * rx), 0.5f + p.y / (2f * ry)));
            }
            for (var i = 0; i < 48; i++) tris.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % 48 });
        }
        else
        {
            for (var i = 0; i < 48; i++)
            {
                float at = i * Mathf.PI * 2f / 48f;
                verts.Add(Edge(at, rx - ring, ry - ring));
                verts.Add(Edge(at, rx, ry));
                uvs.Add(Vector2.zero);
                uvs.Add(Vector2.one);
            }
            for (var i = 0; i < 48; i++)
            {
                // Vertices come in inner/outer pairs, and the modulo 96 wraps the last quad back
                // to the first pair to close the band.
                int a = i * 2, b = a + 1, c = (a + 2) % 96, d = c + 1;
                tris.AddRange(new[] { a, b, c, b, d, c });
            }
        }
        // Any triangle whose cross product points toward +z has its winding flipped, so every
        // triangle ends up with the same winding, matching the backward normals set below.
        for (var i = 0; i < tris.Count; i += 3)
        {
            if (Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]).z > 0) { (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]); }
        }
        var mesh = new Mesh { name = "BagRoomPeekLens", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        var normals = new Vector3[verts.Count];
        for (var i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
        mesh.normals = normals;
        mesh.RecalculateBounds();
        lenses[key] = mesh;
        return mesh;
    }

    // Peeping: the key at the closed zipper opens it, at the open one zips it shut.
    // ------------------------------------------------------------------ peeping

    private bool IsPeekPull(GameNetcodeStuff.PlayerControllerB player, Collider looked)
    {
        // The pull only counts if it belongs to the room the player is standing in.
        var cell = CellAt(player.transform.position);
        return cell >= 0 && peepholes.TryGetValue(cell, out var peep) && peep.Pull == looked;
    }

    /// <summary>
    /// The prompt offers to close only when the open peek is in the player's own room.
    /// </summary>
    private string PeekPrompt(GameNetcodeStuff.PlayerControllerB player)
        => peekCell >= 0 && peekCell == CellAt(player.transform.position) ? "Zip it back up : [R]" : "Peek outside : [R]";

    private void UpdatePeekKey(GameNetcodeStuff.PlayerControllerB player)
    {
        // The key is ignored unless the player is looking at the exit, and also while chat, the
        // terminal or the quick menu is open.
        if (!lookingAtExit || player == null || visit == null || player.isTypingChat || player.inTerminalMenu
            || player.quickMenuManager == null || player.quickMenuManager.isMenuOpen) return;
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard[(Key)VaultSegments].wasPressedThisFrame) return;
        var cell = CellAt(player.transform.position);
        if (cell < 0) return;
        // Pressing the key in the room already peeking closes the peek; in any other room it opens
        // one there.
        if (peekCell == cell) ClosePeek();
        else OpenPeek(player, cell);
    }

    // Open the zipper: the opening shows, and the pull slides out of the way.
    private void OpenPeek(GameNetcodeStuff.PlayerControllerB player, int cell)
    {
        var bag = CurrentBag;
        // Nothing happens without a current bag, with a bag held inside another belt bag, or with
        // no peephole opening in this cell.
        if (bag == null || bag.insideAnotherBeltBag != null || !peepholes.TryGetValue(cell, out var peep) || peep.Open == null) return;
        if (!EnsurePeekCamera(player))
        {
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Belt Bag", "The zipper's stuck.", false, false, "LC_Tip1");
            return;
        }
        // Any other open peek is shut quietly first, so only one is ever open and only the new one
        // makes a sound.
        ClosePeek(quietly: true);
        peekCell = cell;
        peep.Open.SetActive(true);
        if (peep.ClosedTeeth != null) peep.ClosedTeeth.SetActive(false);
        if (peep.PullPiece != null) peep.PullPiece.localPosition = peep.PullOpen;
        if (peep.View != null) peep.View.sharedMaterial = peekMaterial;
        Zip(ZipperPoint(cell) + Vector3.up * 0.3f, bag);
        UpdatePeek(player);
        // UpdatePeek can close the peek straight away if its checks fail, so the listener only
        // moves if the peek survived that first update.
        if (peekCell == cell) EarToPeek();       // the sound really comes from in there
    }

    // Zip it shut again: the opening goes, the teeth come back.
    private void ClosePeek(bool quietly = false)
    {
        if (peekCell < 0) return;
        if (peepholes.TryGetValue(peekCell, out var peep))
        {
            if (peep.Open != null) peep.Open.SetActive(false);
            if (peep.ClosedTeeth != null) peep.ClosedTeeth.SetActive(true);
            if (peep.PullPiece != null) peep.PullPiece.localPosition = peep.PullClosed;
            // The zip sound is skipped when closing quietly or when the room is no longer known.
            if (!quietly && rooms.ContainsKey(peekCell))
                Zip(ZipperPoint(peekCell) + Vector3.up * 0.3f, CurrentBag);
        }
        peekCell = -1;
        // Disabling the camera stops it rendering until the next peek is opened.
        if (peekCamera != null) peekCamera.enabled = false;
        EarBack();
    }

    // ----------------------------------------------------- ears through the camera

    // While the zipper is open the audio listener rides on the peek camera, so you
    // hear what is around the bag; closing the peek puts it back where it was.

    private void EarToPeek()
    {
        var listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
        // Returning when the listener is already on the peek camera keeps earHome from being
        // overwritten with the camera itself.
        if (listener == null || peekCamera == null || listener.transform.parent == peekCamera.transform) return;
        earHome = listener.transform.parent;
        // earHadHome tells a listener that had no parent apart from one whose parent has since
        // been destroyed.
        earHadHome = earHome != null;
        earHomePosition = listener.transform.localPosition;
        earHomeRotation = listener.transform.localRotation;
        listener.transform.SetParent(peekCamera.transform, false);
        listener.transform.localPosition = Vector3.zero;
        listener.transform.localRotation = Quaternion.identity;
    }

    // Puts the listener back where it was, or on your own camera if that is gone.
    private void EarBack()
    {
        var listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
        // If the listener is not on the peek camera there is nothing to undo, so only the saved
        // home is cleared.
        if (listener == null || peekCamera == null || listener.transform.parent != peekCamera.transform) { earHome = null; return; }
        var home = earHome;
        // If the saved parent has been destroyed, the listener goes to the local player's gameplay
        // camera at zero offset. With no player it is left unparented.
        if (home == null && earHadHome) // everything that was there has moved on
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            home = player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
            earHomePosition = Vector3.zero;
            earHomeRotation = Quaternion.identity;
        }
        listener.transform.SetParent(home, false);
        listener.transform.localPosition = earHomePosition;
        listener.transform.localRotation = earHomeRotation;
        earHome = null;
    }

    // Aim the camera from the bag: the holder's heading, turned by where you look
    // inside the room.
    private void UpdatePeek(GameNetcodeStuff.PlayerControllerB player)
    {
        if (peekCell < 0) return;
        var bag = CurrentBag;
        if (player == null || visit == null || bag == null || bag.insideAnotherBeltBag != null || player.isPlayerDead
            || CellAt(player.transform.position) != peekCell || !peepholes.TryGetValue(peekCell, out var peep)
            || peep.Open == null || Vector3.Distance(player.transform.position, ZipperPoint(peekCell)) > PeekReach
            || peekCamera == null)
        {
            ClosePeek(quietly: player == null || visit == null);
            return;
        }
        var holder = bag.playerHeldBy;
        // The bag's heading comes from whoever holds it, or from the bag itself when no one does.
        var yaw = holder != null ? holder.transform.eulerAngles.y : bag.transform.eulerAngles.y;
        var bagYaw = Quaternion.Euler(0f, yaw, 0f);
        var view = rooms.TryGetValue(peekCell, out var r) && r != null ? r.transform.rotation : Quaternion.identity;
        // The player's look is taken relative to the room's rotation, so looking toward the room's
        // forward makes the camera face the bag's forward.
        var facing = Quaternion.Inverse(view) * player.gameplayCamera.transform.rotation;
        peekCamera.transform.SetPositionAndRotation(
            bag.transform.position + Vector3.up * 0.12f + bagYaw * Vector3.forward * 0.12f,
            bagYaw * facing);
        // The camera only renders while the lens is visible to some camera. With no lens renderer
        // it always renders.
        peekCamera.enabled = peep.View == null || peep.View.isVisible;
    }

    // The peek camera and the texture it draws into, made the first time they're needed.
    private bool EnsurePeekCamera(GameNetcodeStuff.PlayerControllerB player)
    {
        // The texture, camera and material are each built only if missing, so a partial earlier
        // attempt is completed rather than redone.
        if (peekCamera != null && peekMaterial != null) return true;
        var source = player.gameplayCamera;
        if (source == null) return false;
        if (peekTexture == null)
        {
            peekTexture = new RenderTexture(PeekTextureWidth, PeekTextureHeight, 24)
            { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
            peekTexture.Create();
        }
        if (peekCamera == null)
        {
            var holder = new GameObject("BagOfHolding.PeekCamera") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(holder);
            peekCamera = holder.AddComponent<Camera>();
            // Settings are copied from the player's camera first, then redirected to the texture.
            // A failure copying the HDRP data is logged and does not stop the peek.
            peekCamera.CopyFrom(source);
            peekCamera.targetTexture = peekTexture;
            peekCamera.fieldOfView = HomeArrivalYaw;
            peekCamera.nearClipPlane = 0.05f;
            var data = holder.AddComponent<HDAdditionalCameraData>();
            var copied = source.GetComponent<HDAdditionalCameraData>();
            if (copied != null)
            {
                try { copied.CopyTo(data); }
                catch (System.Exception e) { Plugin.Log.LogDebug($"Couldn't copy the camera settings for peeking: {e.Message}"); }
            }
            // The camera starts disabled, and UpdatePeek decides when it renders.
            peekCamera.enabled = false;
        }
        if (peekMaterial == null)
            peekMaterial = MakePeekMaterial();
        // Success rests on the material: without it, OpenPeek shows the stuck-zipper tip instead.
        return peekMaterial != null;
    }

    // The monitor's own material and picture, pointed at our texture instead. If
    // anything along that road is missing, an unlit HDRP material of our own will do.
    private Material MakePeekMaterial()
    {
        var screen = StartOfRound.Instance != null ? StartOfRound.Instance.securityCameraScreen : null;
        Material material = null;
        Texture pictureOnIt = null;
        if (screen != null)
        {
            // Material is taken from the security monitor when available, from its own screen
            // material or else its first camera view.
            material = screen.onScreenMat;
            if (material == null && screen.cameraViews != null && screen.cameraViews.Length > 0)
                material = screen.cameraViews[0].cameraMaterial;
            pictureOnIt = screen.cam != null ? screen.cam.targetTexture : null;
        }
        Material own;
        var swapped = false;
        if (material != null)
        {
            own = new Material(material) { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
            foreach (var prop in own.GetTexturePropertyNames())
            {
                var tex = own.GetTexture(prop);
                if (tex == null) continue;
                // Any texture slot holding the monitor's picture, or any render texture at all, is
                // pointed at the peek texture instead.
                if (tex == pictureOnIt || tex is RenderTexture)
                {
                    own.SetTexture(prop, peekTexture);
                    swapped = true;
                }
            }
        }
        else
        {
            var shader = Shader.Find("HDRP/Unlit");
            // Without the HDRP unlit shader there is no material, and the peek cannot open.
            if (shader == null) return null;
            own = new Material(shader) { name = "BagOfHoldingPeek", hideFlags = HideFlags.HideAndDontSave };
        }
        // If no slot was swapped, the common colour and emissive map names are filled wherever the
        // shader has them.
        if (!swapped)
        {
            foreach (var prop in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex", "_EmissiveColorMap" })
            {
                if (own.HasProperty(prop)) own.SetTexture(prop, peekTexture);
            }
        }
        Plugin.Log.LogDebug($"Peek screen: {(material != null ? $"{material.name} / {material.shader.name}" : "HDRP/Unlit")}, picture {(swapped ? "swapped" : "set")}");
        return own;
    }

    private void DestroyPeek()
    {
        // The camera, texture, material and cached meshes are kept; only the open state and the
        // per-room peepholes are cleared.
        ClosePeek(quietly: true);
        peepholes.Clear();
    }

    /// <summary>
    /// Pocket cells sit in a row along x, LiningSpacing apart from GridOrigin, at a fixed y and z.
    /// </summary>
    private static Vector3 PocketCenter(int cell) => new(GridOrigin + cell * LiningSpacing, PocketY, LiningZ);
}
