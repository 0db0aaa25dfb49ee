/*
 * Assembles pieces of the pocket room. It builds a jointed patchwork stalker from a flat part list
 * and finds it a free spawn spot on the lining grid. It also places tape recorders in several
 * furniture spots and builds the hidden tunnel with its curtained door. Each recorder is stored in
 * the shared tapes dictionary under a cell-and-kind key. TapeLook records the recorder being
 * looked at in lookingAtTape, which HandleTapeInteract then reads, so a look check must come
 * before an interact. Playing a tape marks its kind as heard and is passed to the host or relayed
 * onward as a packed cell/kind payload. The recorder model is parsed once from an embedded text
 * mesh, and one tape's clip is synthesised static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BagOfHolding;

sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Each part's Parent index is read from made[] when that part is reached, so a parent must
    /// appear earlier in the list than its children; a negative Parent hangs the part off the root.
    /// Joint parts become bare pivots registered by name in walk.Joints, and other parts become
    /// meshes. The scan node below needs a joint named "Spine2" to have been registered.
    /// </summary>
    StalkerWalk BuildStalker(GameObject parent, Vector3 at, float yaw, int layer)
    {
        Vector3 V(StalkerShape.V3 v) => new Vector3(v.X, v.Y, v.Z);

        // Runs before the lookup table below, which reads the stalker material fields.
        EnsureStalkerMaterials();
        var root = Group(parent, "TheLining", at, yaw, layer);
        // The whole figure is scaled by 1.2, so every position and size in the shape list ends up
        // 20% larger in the world.
        root.transform.localScale = Vector3.one * 1.2f;
        var walk = root.AddComponent<StalkerWalk>();
        // Maps the material names used in the shape list to materials; a part naming a key missing
        // here makes the indexer throw KeyNotFoundException.
        var by = new Dictionary<string, Material>
        {
            ["fabric"] = stalkerCanvas,
            ["fabricDark"] = stalkerCanvasDark,
            ["stitch"] = stalkerStitch,
            ["brass"] = stalkerBrass,
            ["needle"] = stalkerNeedle,
            ["razor"] = stalkerRazor,
            ["hollow"] = stalkerHollow,
            ["button"] = stalkerButton,
            ["buttonDark"] = stalkerButtonDark,
            ["mold"] = stalkerMold,
            ["moldPale"] = stalkerMoldPale,
            ["stuffing"] = stalkerStuffing,
            ["patchKhaki"] = stalkerPatchKhaki,
            ["patchGrey"] = stalkerPatchGrey,
            ["patchRed"] = stalkerPatchRed,
            ["patchBrown"] = stalkerPatchBrown,
        };
        var parts = StalkerShape.Build();
        var made = new Transform[parts.Count];

        foreach (var (part, k) in Indexed(parts))
        {
            var up = part.Parent >= 0 ? made[part.Parent] : root.transform;

            if (part.Kind == StalkerShape.Kind.Joint)
            {
                // Joints carry no mesh, so they are recorded in made[] for their children and skip
                // the material lookup.
                var joint = Joint(up, part.Name, V(part.Pos), layer);
                joint.localRotation = Quaternion.Euler(V(part.Turn));
                walk.Joints[part.Name] = joint;
                made[k] = joint;
                if (part.Opens) walk.AddOpening(joint, part);
                continue;
            }

            var material = by[part.Material];
            // Box parts go through Block; any other mesh kind goes through Round, as a sphere for
            // Sphere and a cylinder otherwise.
            var go = part.Kind == StalkerShape.Kind.Box
                ? Block(up.gameObject, part.Name, V(part.Pos), V(part.Size), material, layer, false)
                : Round(up.gameObject, part.Name, V(part.Pos), V(part.Size),
                    part.Kind == StalkerShape.Kind.Sphere ? PrimitiveType.Sphere : PrimitiveType.Cylinder,
                    material, layer);
            go.transform.localRotation = Quaternion.Euler(V(part.Turn));
            if (part.Shadow == false) NoShadow(go);

            if (part.Opens) walk.AddOpening(go.transform, part);
            made[k] = go.transform;
        }
        // Called only after every joint and opening has been added to the walk.
        walk.Rest();

        // The node the game's scanner reads, hung off the upper spine.
        var scanLayer = LayerMask.NameToLayer("ScanNode");
        // NameToLayer returns -1 for an unknown layer name, and the fixed number is used in that
        // case; the hitbox below falls back the same way.
        var node = new GameObject("ScanNode") { layer = scanLayer >= 0 ? scanLayer : 22 };
        // Passing false keeps the local offset relative to the Spine2 joint rather than keeping
        // the node's world position.
        node.transform.SetParent(walk.Joints["Spine2"], false);
        node.transform.localPosition = new Vector3(0, 0.1f, 0);
        var box = node.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(0.6f, 0.9f, 0.4f);
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = "Patchwork";
        scan.subText = "";
        scan.nodeType = 1;
        scan.minRange = 1;
        scan.maxRange = 30;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = PatchworkBestiary.ScanId;

        // A trigger body on the enemies layer, parented to the root.
        var enemyLayer = LayerMask.NameToLayer("Enemies");
        var foe = new GameObject("Hitbox") { layer = enemyLayer >= 0 ? enemyLayer : 19 };
        foe.transform.SetParent(root.transform, false);
        var hit = foe.AddComponent<BoxCollider>();
        hit.isTrigger = true;
        hit.center = new Vector3(0, ChairBackTop, SitInFrontOfBack);
        hit.size = new Vector3(0.85f, MouthTall, 0.9f);
        var wire = foe.AddComponent<StalkerHitbox>();
        wire.Walk = walk;

        // The clips are passed as lambdas, so the walk reads whatever the clip fields hold when a
        // sound plays, not when the stalker is built.
        walk.StepSound = () => monsterStepClip;
        walk.RunSound = () => monsterRunClip;
        walk.Mixer = sfxMixer;
        return walk;
    }

    /// <summary>
    /// Lazily pairs each element with its index, e.g. [a, b] yields (a, 0) then (b, 1).
    /// </summary>
    static IEnumerable<(T, int)> Indexed<T>(List<T> list)
    {
        for (var i = 0; i < list.Count; i++) yield return (list[i], i);
    }

    /// <summary>
    /// liningMaze is taken and cleared, so a later build sees null and gives its stalker no maze.
    /// WallMask holds just the lining's layer bit, e.g. layer 8 gives 256.
    /// </summary>
    void BuildPatchwork(GameObject liningRoot, int layer)
    {
        // The maze layout is used once and then cleared.
        var maze = liningMaze;
        liningMaze = null;
        var walk = BuildStalker(liningRoot, PatchworkSpawn(liningRoot, layer), SpawnFacing, layer);
        walk.Stalks = true;
        if (maze.HasValue) walk.Maze = new StalkerMaze(maze.Value.Item1, maze.Value.Item2,
            liningRoot.transform, 4f);
        walk.WallMask = 1 << layer;
        walk.Scream = () => monsterScreamClip;
        walk.Caught = PatchworkCaught;
    }

    /// <summary>
    /// Refuses the catch, returning false, while a swallow or fade is already running, or when the
    /// player is dead, held by another enemy animation or on a ladder. Otherwise it starts the
    /// swallow coroutine and reports success.
    /// </summary>
    bool PatchworkCaught(StalkerWalk it, PlayerControllerB player)
    {
        if (swallowing || fading || player.isPlayerDead ||
            player.inAnimationWithEnemy != null || player.isClimbingLadder) return false;

        StartCoroutine(Swallowed(it, player));
        return true;
    }

    // Searches outward from the middle tile in square rings for a spot where a standing
    // capsule fits, nudging a metre each way on every tile.
    static Vector3 PatchworkSpawn(GameObject liningRoot, int layer)
    {
        // Newly built colliders must be synced to their transforms before CheckCapsule can see
        // them where they now stand.
        Physics.SyncTransforms();
        const int middle = 7;
        var origin = liningRoot.transform.position;
        var nudges = new[] { Vector3.zero, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        // Ring r covers only the tiles whose larger axis offset equals r: ring 0 is the middle
        // tile, ring 1 the 8 around it, ring 2 the next 16. Each tile is tried with five nudges,
        // and the first clear capsule wins. Rings 0 to 4 reach tiles 3 to 11 on each axis.
        for (var ring = 0; ring <= 4; ring++)
        for (var dx = -ring; dx <= ring; dx++)
        for (var dz = -ring; dz <= ring; dz++)
        {
            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring) continue;
            foreach (var nudge in nudges)
            {
                var local = LiningTileCenter(middle + dx, middle + dz) + nudge;
                var world = origin + local;
                // The capsule runs from 0.5m to 2.9m above the spot with radius 0.6m. It tests
                // only the lining's layer and ignores triggers.
                if (!Physics.CheckCapsule(world + Vector3.up * 0.5f, world + Vector3.up * 2.9f, 0.6f,
                        1 << layer, QueryTriggerInteraction.Ignore))
                    return local;
            }
        }
        // If every candidate is blocked, the middle tile is returned anyway without a further
        // check.
        return LiningTileCenter(middle, middle);
    }

    /// <summary>
    /// Waits for any fade to finish, then keeps fear at 0.9 every frame for five seconds. It stops
    /// early if the player is gone or dead, or is no longer the local player.
    /// </summary>
    IEnumerator Shaken(PlayerControllerB player)
    {
        while (fading) yield return null;
        var t = 0f;
        while (t < 5f)
        {
            if (player == null || player.isPlayerDead || WheelController.LocalPlayer != player) yield break;
            player.JumpToFearLevel(0.9f, true);
            yield return null;
            t += Time.deltaTime;
        }
    }

    // True while a stalker is within 25m or someone is being swallowed; shows a warning
    // tip at most once every three seconds.
    bool PatchworkNear(PlayerControllerB player)
    {
        // Starts true while a swallow is in progress, so the warning can show with no stalker in
        // range.
        var near = swallowing;
        foreach (var walk in StalkerWalk.All)
        {
            if (walk == null || !walk.isActiveAndEnabled ||
                Vector3.Distance(walk.transform.position, player.transform.position) >= 25f) continue;
            near = true;
        }

        // Within three seconds of the last tip, or with no HUD, a true result is still returned
        // but no tip is shown.
        if (!near || Time.time - noLeavingTipAt <= 3f || HUDManager.Instance == null) return near;
        noLeavingTipAt = Time.time;
        HUDManager.Instance.DisplayTip("There's something close...", "", true, false, "LC_Tip1");
        return true;
    }

    /// <summary>
    /// Kinds run 0 to 4, so each cell owns five consecutive keys, e.g. cell 3, kind 2 gives 17.
    /// </summary>
    static int TapeKey(int cell, int kind) => cell * 5 + kind;

    /// <summary>
    /// Kind 0 is the recorder in the secret room. Like the other placement methods, it registers
    /// nothing when the model failed to load.
    /// </summary>
    void BuildTape(GameObject secret, int cell, float inner, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        var root = Group(secret, "TapeRecorder",
            new Vector3(inner + SmallChairWidth, 0, -2.05f + RecorderFoot(mesh)), 0, layer);
        BuildRecorder(root, cell, 0, layer, false);
    }

    void BuildChairTape(GameObject chair, int cell, float postOuter, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        var root = Group(chair, "TapeRecorder",
            new Vector3(-postOuter - RecorderFoot(mesh), 0, 0.03f), -90, layer);
        BuildRecorder(root, cell, 1, layer, false);
    }

    void BuildClosetTape(GameObject chair, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        var root = Group(chair, "TapeRecorder", new Vector3(0, 0.4725f, 0.03f), 200, layer);
        BuildRecorder(root, cell, 2, layer, true);
    }

    void BuildPoolTape(GameObject lounger, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        // ??= fills slot 3 with generated static only while it is still empty, so the clip is
        // synthesised once.
        tapeClips[3] ??= MakeTapeStatic();
        var root = Group(lounger, "TapeRecorder", new Vector3(0.02f, 0.39f, 0.28f), 12, layer);
        BuildRecorder(root, cell, 3, layer, true);
        var glow = Group(lounger, "Glowstick", new Vector3(-0.1f, 0.39f, TableSize), 35, layer);
        glow.transform.localScale = Vector3.one * HomeScale;
        Glowstick(glow, layer);
    }

    void BuildHomeTape(GameObject wardrobe, int cell, float front, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        var root = Group(wardrobe, "TapeRecorder",
            new Vector3(BubblesVolume, 0, front + 0.02f + RecorderFoot(mesh) / HomeScale), 7, layer);
        root.transform.localScale = Vector3.one / HomeScale;
        BuildRecorder(root, cell, 4, layer, false);
    }

    // Ten seconds of filtered hiss with occasional crackles, faded in and out.
    static AudioClip MakeTapeStatic()
    {
        // 441000 samples at 44100 per second, the divisor used for t, gives ten seconds.
        const int length = 441000;
        var samples = new float[length];
        // A fixed seed makes every call produce the same noise.
        var rng = new System.Random(303);
        float fast = 0, slow = 0, crackle = 0;
        for (var i = 0; i < length; i++)
        {
            var t = i / 44100f;
            var white = (float)rng.NextDouble() * 2 - 1;
            // fast is a quick low-pass of white noise and slow a slower low-pass of fast. Their
            // difference keeps a middle band of the noise, which a slow sine then swells and
            // fades.
            fast += (white - fast) * 0.6f;
            slow += (fast - slow) * ScreamChance;
            var hiss = (fast - slow) * (0.8f + FloodDepth * Mathf.Sin(4.3982296f * t));
            // On average about 17.6 crackles a second start (0.0004 × 44100). Each begins at 0.8
            // to 1.4 and decays by 3% per sample.
            if (rng.NextDouble() < 0.0004) crackle = 0.8f + (float)rng.NextDouble() * 0.6f;
            var pop = crackle * white;
            crackle *= 0.97f;
            // Ramps up over the first 0.15s and down over the last 0.3s, e.g. t = 0.075 gives 0.5.
            var envelope = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((10 - t) / 0.3f);
            samples[i] = (hiss * 0.5f + pop) * envelope;
        }

        // Starting the peak at 0.001 avoids dividing by zero on a silent buffer. The loop then
        // scales the loudest sample to 0.22.
        var peak = 0.001f;
        foreach (var s in samples) peak = Mathf.Max(peak, Mathf.Abs(s));
        for (var i = 0; i < length; i++) samples[i] *= 0.22f / peak;

        var clip = AudioClip.Create("BagTapeStatic", length, 1, Rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    // How far the recorder's base reaches out when it leans back 16 degrees.
    static float RecorderFoot(Mesh mesh) => mesh.bounds.size.y * Mathf.Sin(0.27925268f) + 0.004f;

    /// <summary>
    /// Expects RecorderMesh to be non-null, which every caller checks first. The material is
    /// created on first use and shared by all recorders. A later call for the same cell and kind
    /// replaces the stored tape.
    /// </summary>
    void BuildRecorder(GameObject root, int cell, int kind, int layer, bool flat = false)
    {
        var mesh = RecorderMesh();
        if (recorderMaterial == null)
        {
            recorderMaterial = NewMaterial(fabric.shader, "BagRoomTapeRecorder",
                LoadEmbeddedImage("BagOfHolding.loretape.png"), new Color(0.7f, 0.7f, 0.7f), SmallChairWidth);
            if (recorderMaterial.HasProperty("_Metallic")) recorderMaterial.SetFloat("_Metallic", 0.59f);
        }

        var tape = new Tape { Root = root.transform };
        var bounds = mesh.bounds;
        var lean = new GameObject("Lean") { layer = layer };
        lean.transform.SetParent(root.transform, false);
        // Flat recorders lie fully on their backs. They are raised by half the mesh height so the
        // tipped body does not sink into the surface.
        lean.transform.localRotation = Quaternion.Euler(flat ? -90f : -16f, 0, 0);
        if (flat) lean.transform.localPosition = new Vector3(0, 0, bounds.size.y / 2);

        var body = new GameObject("Recorder") { layer = layer };
        body.transform.SetParent(lean.transform, false);
        // Moves the mesh so its lowest and rearmost bounds sit on the Lean pivot, centred in x,
        // making it tilt about its bottom back edge.
        body.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.min.z);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>().sharedMaterial = recorderMaterial;
        var box = body.AddComponent<BoxCollider>();
        box.center = bounds.center;
        // The collider is the mesh bounds padded on every axis, which makes the recorder easier to
        // target.
        box.size = bounds.size + new Vector3(0.06f, 0.08f, BubblesVolume);
        tape.Colliders.Add(box);
        // Only colliders listed in this tape are matched by TapeLook.
        tapes[TapeKey(cell, kind)] = tape;
    }

    // Reads the embedded model once: "v" lines hold position, normal and uv, "f" lines a triangle.
    static Mesh RecorderMesh()
    {
        // recorderTried stops further attempts after the first, so a missing or broken model
        // returns null on every later call.
        if (recorderMesh != null || recorderTried) return recorderMesh;
        recorderTried = true;
        try
        {
            using var stream = typeof(PocketDimension).Assembly.GetManifestResourceStream("BagOfHolding.loretape.mesh");
            if (stream == null)
            {
                Plugin.Log.LogWarning("The tape recorder's model is missing from the mod.");
                return null;
            }

            using var reader = new StreamReader(stream);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var inv = CultureInfo.InvariantCulture;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var p = line.Split(' ');
                float F(int m) => float.Parse(p[m], inv);
                // Lines need at least nine fields for a vertex or four for a face; any other line
                // is skipped.
                if (p[0] == "v" && p.Length >= 9)
                {
                    vertices.Add(new Vector3(F(1), F(2), F(3)));
                    normals.Add(new Vector3(F(4), F(5), F(6)));
                    uvs.Add(new Vector2(F(7), F(8)));
                }
                else if (p[0] == "f" && p.Length >= 4)
                {
                    // Face indices are used as given, so they must already be zero-based positions
                    // in the vertex list.
                    triangles.Add(int.Parse(p[1], inv));
                    triangles.Add(int.Parse(p[2], inv));
                    triangles.Add(int.Parse(p[3], inv));
                }
            }

            // HideAndDontSave keeps the mesh out of the hierarchy and out of unused-asset
            // unloading.
            var mesh = new Mesh { name = "BagRoomTapeRecorder", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Bounds are needed by BuildRecorder and RecorderFoot. Tangents are computed only
            // after normals and uvs are set.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            recorderMesh = mesh;
        }
        catch (Exception e)
        {
            // A parse failure leaves recorderMesh null; recorderTried is already set, so no retry
            // happens.
            Plugin.Log.LogWarning("Couldn't read the tape recorder's model: " + e.Message);
        }
        return recorderMesh;
    }

    bool TapeLook(PlayerControllerB player, Collider looked)
    {
        // Reset on every call so a stale target from an earlier frame cannot reach
        // HandleTapeInteract.
        lookingAtTape = -1;
        var cell = CellAt(player.transform.position);
        if (cell < 0) return false;

        for (var kind = 0; kind < 5; kind++)
        {
            if (!tapes.TryGetValue(TapeKey(cell, kind), out var tape) || !tape.Colliders.Contains(looked)) continue;
            lookingAtTape = kind;
            var playing = tape.PlayingUntil > Time.time;
            // The prompt is blank once that kind has been heard, while it is playing or when it
            // has no clip. The method still returns true, so the look counts as on a tape.
            player.cursorTip.text = tapeHeard[kind] || playing || tapeClips[kind] == null
                ? ""
                : "Play tape : [" + InteractKey() + "]";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true whenever a tape was targeted, even if nothing plays, which consumes the
    /// interaction.
    /// </summary>
    bool HandleTapeInteract(PlayerControllerB player)
    {
        if (lookingAtTape < 0) return false;
        var kind = lookingAtTape;
        var cell = CellAt(player.transform.position);
        // tapeHeard is per kind, not per cell, so hearing a kind in one cell blocks that kind
        // everywhere.
        if (cell < 0 || tapeHeard[kind] || tapeClips[kind] == null ||
            !tapes.TryGetValue(TapeKey(cell, kind), out var tape) || tape.PlayingUntil > Time.time) return true;

        tapeHeard[kind] = true;
        PlayTape(cell, kind);
        // Cell goes in the low byte and kind in the next, e.g. cell 3, kind 2 gives 3 | 512 = 515.
        // Decoding keeps eight bits each, so only cells 0 to 255 survive the round trip.
        var payload = (uint)cell | (ulong)(uint)kind << 8;
        // The host relays the event onward; a client sends it to the host instead.
        if (IsRoomHost) RelayEvent(RoomMessage.Tape, payload, ulong.MaxValue);
        else SendToHost(RoomMessage.Tape, payload);
        return true;
    }

    void PlayTape(int cell, int kind)
    {
        // Guards against out-of-range kinds, missing clips, unknown or destroyed recorders and
        // replays already in progress.
        if (kind < 0 || kind >= 5) return;
        var clip = tapeClips[kind];
        if (clip == null || !tapes.TryGetValue(TapeKey(cell, kind), out var tape) ||
            tape.Root == null || tape.PlayingUntil > Time.time) return;

        // Setting PlayingUntil to the clip's end blocks a second play, and the Play prompt, until
        // the clip finishes.
        tape.PlayingUntil = Time.time + clip.length;
        Click(tape.Root.position);
        PlayAt(tape.Root.position + Vector3.up * 0.15f, clip, 1f, 1f);
    }

    void PlayTape(ulong payload) => PlayTape((int)(payload & 255), (int)(payload >> 8 & 255));

    // The back wall with its doorway outline, and the hidden way through it: a 25m tunnel of
    // slightly crooked cut panels ending at a fabric door under a bulb.
    (GameObject, GameObject, GameObject) BuildTunnel(GameObject secret, int cell, float inner, int layer)
    {
        // face = inner + 2. The 0.3m wall then spans 2 × 1.4 = 2.8m in z.
        const float thick = 0.3f;
        const float height = 3.6f;
        const float z0 = -0.95f;
        const float length = 25f;
        var face = inner + 2;
        var wallX = face + thick / 2;
        var half = 1.1f + thick;

        var wall = Block(secret, "WallBack", new Vector3(wallX, height / 2, z0),
            new Vector3(thick, height, 2 * half), fabric, layer, true);
        var outline = BuildDoorOutline(secret, face - 0.0015f, z0, MouthWidth, MouthTall, layer);

        var way = new GameObject("TunnelWay") { layer = layer };
        way.transform.SetParent(secret.transform, false);
        // Each side piece is 1.4 - 0.575 = 0.825m deep, which leaves a 1.15m gap in the middle of
        // the 2.8m wall.
        var side = half - 0.575f;
        Block(way, "WallBackSouth", new Vector3(wallX, height / 2, z0 - half + side / 2),
            new Vector3(thick, height, side), fabric, layer, true);
        Block(way, "WallBackNorth", new Vector3(wallX, height / 2, z0 + half - side / 2),
            new Vector3(thick, height, side), fabric, layer, true);
        Block(way, "WallBackLintel", new Vector3(wallX, (MouthTall + height) / 2, z0),
            new Vector3(thick, height - MouthTall, MouthWidth), fabric, layer, true);
        BuildCutEdges(way, layer, face, face + thick, z0, MouthWidth, MouthTall, 11);
        // Starts hidden, and the whole tunnel is a child of this object, so it stays hidden with
        // it.
        way.SetActive(false);

        EnsureCutEdge();
        // Created once and shared with BuildFabricDoor, which makes the same check.
        seam ??= NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(DroneVolume, FloodDepth, 0.3f), 0.1f);

        var tunnel = new GameObject("Tunnel") { layer = layer };
        tunnel.transform.SetParent(way.transform, false);
        var start = face + thick;
        var end = start + length;
        const float width = 1.4f;
        // The floor reaches back SitInFrontOfBack past the tunnel start and is centred over that
        // longer run.
        Block(tunnel, "Floor", new Vector3((start - SitInFrontOfBack + end) / 2, -thick / 2, z0),
            new Vector3(end - start + SitInFrontOfBack, thick, width + 2 * thick), fabric, layer, true);

        // A fixed seed gives the same crooked layout on each build. Adding, removing or reordering
        // any Range call shifts every later random value.
        var rng = new System.Random(23);
        float Range(float from, float to) => from + (float)rng.NextDouble() * (to - from);

        // Builds 25 one-metre segments, the last clipped at the end by Min. Each piece is 3cm
        // longer than its segment, so neighbours overlap.
        for (var step = 0; step < Mathf.CeilToInt(length); step++)
        {
            var from = start + step;
            var to = Mathf.Min(end, from + 1);
            var mid = (from + to) / 2;
            var span = to - from + 0.03f;
            var tall = TunnelTall + Range(-0.06f, 0.05f);

            foreach (var wallSide in new[] { -1f, 1f })
                Block(tunnel, "TunnelWall",
                        new Vector3(mid, tall / 2, z0 + wallSide * (width / 2 + thick / 2 + Range(-0.035f, SeamGap))),
                        new Vector3(span, tall + LabelHalfHeight, thick), cutEdge, layer, true)
                    .transform.localRotation = Quaternion.Euler(wallSide * Range(-2.5f, 2.5f), Range(-1.2f, 1.2f), 0);

            Block(tunnel, "TunnelCeiling", new Vector3(mid, tall + thick / 2, z0 + Range(-0.03f, 0.03f)),
                    new Vector3(span, thick, width + 2 * thick + BubblesVolume), cutEdge, layer, true)
                .transform.localRotation = Quaternion.Euler(Range(-1.5f, StrandedAfter), 0, Range(-0.8f, 0.8f));

            var slashY = tall - 0.003f;
            var slashZ = Range(-0.04f, LabelHalfHeight);
            var slash = Block(tunnel, "CeilingSlash", new Vector3(mid, slashY, z0 + slashZ),
                new Vector3(span, 0.004f, SeamGap), seam, layer, false);
            slash.transform.localRotation = Quaternion.Euler(0, Range(-2f, 2f), 0);
            NoShadow(slash);

            // Tufts hang in pairs on either side of the ceiling slash, at random spacing along the
            // segment.
            for (var x = from + Range(0.02f, BubblesVolume); x < to; x += Range(DroneVolume, 0.3f))
            {
                foreach (var tuftSide in new[] { -1f, 1f })
                {
                    var drop = Range(0.015f, 0.05f);
                    var tuft = Block(tunnel, "SlashTuft",
                        new Vector3(x, slashY - drop / 2, z0 + slashZ + tuftSide * Range(FlipFlopTop, 0.03f)),
                        new Vector3(Range(0.02f, 0.045f), drop, ScreamChance), cutEdge, layer, false);
                    tuft.transform.localRotation =
                        Quaternion.Euler(tuftSide * Range(5f, 30f), Range(-20f, 20f), Range(-15f, 15f));
                    NoShadow(tuft);
                }
            }
        }

        Block(tunnel, "TunnelEnd", new Vector3(end + thick / 2, 1.65f, z0),
            new Vector3(thick, 3.3f, width + 2 * thick + FloodDepth), fabric, layer, true);
        // The door's collider is stored per cell in tunnelDoors.
        tunnelDoors[cell] = BuildFabricDoor(tunnel, new Vector3(end, 0, z0), 0, layer);
        TunnelBulb(tunnel, cell, new Vector3(end - 0.9f, 3.15f, z0), new Color(0.7f, 0.82f, 1f), 260, 4.5f, false, layer);
        return (wall, outline, way);
    }

    // A curtained doorway: staggered panels, hems, a rod and a row of stitches down each side.
    Collider BuildFabricDoor(GameObject parent, Vector3 at, float yaw, int layer)
    {
        EnsureCutEdge();
        seam ??= NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(DroneVolume, FloodDepth, 0.3f), 0.1f);
        if (tunnelDoor == null)
        {
            // A copy of the fabric material made once. The tint goes to _BaseColor when the shader
            // has that property, otherwise to color.
            tunnelDoor = new Material(fabric) { name = "BagTunnelDoor", hideFlags = HideFlags.HideAndDontSave };
            var colour = new Color(RadioVolume, 0.22f, 0.3f);
            if (tunnelDoor.HasProperty("_BaseColor")) tunnelDoor.SetColor("_BaseColor", colour);
            else tunnelDoor.color = colour;
        }

        const float face = -0.004f;
        var width = EndDoorWidth;
        const float tall = 2.4f;
        var half = width / 2;
        var door = Group(parent, "FabricDoor", at, yaw, layer);
        var panel = half / 4;

        foreach (var side in new[] { -1f, 1f })
        {
            for (var i = 0; i < 4; i++)
            {
                // Panel centres sit at (i + 0.5) panel widths from the middle, e.g. i = 3 lands at
                // 7/8 of the half-width.
                var z = side * (panel * (i + 0.5f));
                var back = (i % 2 == 0 ? SeamGap : FlipFlopTop) + (i == 0 ? 0.008f : 0f);
                Block(door, "Curtain", new Vector3(face - back, tall / 2, z),
                        new Vector3(0.016f, tall - LabelHalfHeight, panel + RugThick), tunnelDoor, layer, false)
                    .transform.localRotation = Quaternion.Euler(0, side * (i % 2 == 0 ? 7f : -7f), 0);
            }
        }

        foreach (var side in new[] { -1f, 1f })
            Block(door, "Hem", new Vector3(face - RugThick, tall / 2 + 0.03f, side * (half + 0.03f)),
                new Vector3(0.024f, tall + 0.06f, 0.06f), cutEdge, layer, false);
        Block(door, "Hem", new Vector3(face - RugThick, tall + 0.045f, 0),
            new Vector3(0.024f, CushionThick, width + BubblesVolume), cutEdge, layer, false);
        Round(door, "Rod", new Vector3(face - 0.05f, tall - ScreamChance, 0),
                new Vector3(0.022f, half + 0.06f, 0.022f), PrimitiveType.Cylinder, metal, layer)
            .transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0, 0);

        foreach (var side in new[] { -1f, 1f })
            for (var y = 0.08f; y < tall; y += CushionThick)
                NoShadow(Block(door, "Stitch", new Vector3(face - 0.026f, y, side * (half + 0.03f)),
                    new Vector3(0.003f, SeamGap, PipingRadius), seam, layer, false));

        var box = door.AddComponent<BoxCollider>();
        box.center = new Vector3(face - 0.03f, tall / 2, 0);
        box.size = new Vector3(0.05f, tall, width);
        return box;
    }
}
