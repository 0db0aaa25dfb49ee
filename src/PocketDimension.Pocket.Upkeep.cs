/*
 * Keeps the pocket areas under the rooms alive only while players are inside them. Each
 * UpdatePocket call maps every live player's position to a pocket cell through PocketAt and stamps
 * that cell's last-used time. It then builds the pocket at once or through a queued coroutine, and
 * tears down cells that have been idle for ten seconds. PocketBuild puts each pocket under one
 * persistent root, copies scratch fields that the building code fills in into a Pocket, and stores
 * it in pockets. The return zip's open state lives in pocketZip, so rebuilt pockets show it open.
 * The local player dropping below the pit line is killed during a round, or faded back to their
 * room otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // The pocket a position lies in, or -1 outside every pocket.
    internal static int PocketAt(Vector3 p)
    {
        // The pocket band is y 1365 to 1435 and within 45 of LiningZ on z; anything outside that
        // slab belongs to no pocket.
        if (p.y < 1365f || p.y > 1435f || Mathf.Abs(p.z - LiningZ) > 45f)
        {
            return -1;
        }
        // The nearest cell index comes from rounding the x offset over the lining spacing. For
        // example, an x offset of 2.4 spacings rounds to cell 2, which is then accepted only if it
        // is a valid room index and x lies within 38 of that cell's centre.
        var k = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
        return k is < 0 or >= MaxRooms || Mathf.Abs(p.x - PocketCenter(k).x) > 38f ? -1 : k;
    }

    /// <summary>
    /// Spawn-style spot for a cell: 0.1 above the centre and 34.6 toward negative z from it.
    /// </summary>
    private static Vector3 PocketArrival(int cell)
    {
        return PocketCenter(cell) + new Vector3(0f, 0.1f, -34.6f);
    }

    /// <summary>
    /// For each call, every controlled, living player inside a pocket keeps that pocket alive and
    /// gets it built. Afterwards, idle pockets are destroyed, and the pit check runs for the local
    /// player.
    /// </summary>
    private void UpdatePocket()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (var player in players)
            {
                // Dead or uncontrolled player slots never keep a pocket alive or trigger a build.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }
                var k = PocketAt(player.transform.position);
                if (k < 0)
                {
                    continue;
                }
                // Unscaled time is used, so the ten-second idle timeout is measured in real time
                // regardless of Time.timeScale.
                pocketLastUsed[k] = Time.unscaledTime;
                if (IsRoomHost)
                {
                    HostLantern(player, k);
                }
                // When SeenHere is true for the player, the pocket is built immediately; otherwise
                // the build is queued and spread out through EnsurePocketSoon.
                if (SeenHere(player))
                {
                    EnsurePocket(k);
                }
                else
                {
                    EnsurePocketSoon(k);
                }
            }
        }
        // Pockets nobody has been in for ten seconds are taken down.
        List<int> gone = null;
        // Keys to remove are collected first because a Dictionary cannot be modified while it is
        // being enumerated. A built pocket with no last-used entry at all is also treated as idle.
        foreach (var kv in pockets)
        {
            if (!pocketLastUsed.TryGetValue(kv.Key, out var last) || Time.unscaledTime - last > 10f)
            {
                (gone ??= new List<int>()).Add(kv.Key);
            }
        }

        if (gone != null)
        {
            foreach (var k in gone)
            {
                // Unity's overloaded null check also skips a root that was already destroyed
                // elsewhere.
                if (pockets[k].Root != null)
                {
                    Destroy(pockets[k].Root);
                }
                _ = pockets.Remove(k);
                _ = pocketLastUsed.Remove(k);
            }
        }
        UpdatePits();
    }

    /// <summary>
    /// Destroys every built pocket and forgets all last-used times, so the next UpdatePocket starts
    /// from nothing.
    /// </summary>
    private void DestroyPocket()
    {
        foreach (var p in pockets.Values)
        {
            if (p.Root != null)
            {
                Destroy(p.Root);
            }
        }
        pockets.Clear();
        pocketLastUsed.Clear();
    }

    /// <summary>
    /// Does nothing if a live root already exists for the cell or NoProgression is set. Otherwise
    /// it hands BuildNow a factory for the PocketBuild coroutine.
    /// </summary>
    private void EnsurePocket(int cell)
    {
        if (pockets.TryGetValue(cell, out var p) && p.Root != null)
        {
            return;
        }
        if (NoProgression)
        {
            return;
        }
        BuildNow(Area.Pocket, cell, () => PocketBuild(cell));
    }

    private void EnsurePocketSoon(int cell)
    {
        if (pockets.TryGetValue(cell, out var p) && p.Root != null)
        {
            return;
        }
        // Unlike EnsurePocket, this also skips a cell whose build is already queued, so repeated
        // calls on later updates do not stack duplicate builds.
        if (NoProgression || BuildQueued(Area.Pocket, cell))
        {
            return;
        }
        BuildSoon(Area.Pocket, cell, PocketBuild(cell));
    }

    /// <summary>
    /// Creates the pocket's base material set once; the pocketDirt check makes every later call a
    /// no-op.
    /// </summary>
    private void EnsurePocketMaterials()
    {
        // Copies fabric and scales its base colour channel by channel while keeping alpha. For
        // example, a fabric colour of (0.5, 0.5, 0.5) with shade (0.40, 0.36, 0.30) gives (0.20,
        // 0.18, 0.15). Smoothness is set to 0.04 where the shader has it.
        Material Soiled(string name, Color shade)
        {
            var m = new Material(fabric)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The base colour is read from _BaseColor when the shader exposes it, with
            // Material.color as the fallback; the same choice is made when writing.
            var c = fabric.HasProperty("_BaseColor") ? fabric.GetColor("_BaseColor") : fabric.color;
            var v = new Color(c.r * shade.r, c.g * shade.g, c.b * shade.b, c.a);
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", v);
            }
            else
            {
                m.color = v;
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", 0.04f);
            }
            return m;
        }
        if (pocketDirt != null)
        {
            return;
        }
        pocketDirt = Soiled("BagPocketDirt", new Color(0.40f, 0.36f, 0.30f));
        pocketGrime = Soiled("BagPocketGrime", new Color(0.20f, 0.18f, 0.15f));
        var shader = fabric.shader;
        pocketFray = NewMaterial(shader, "BagPocketFray", null, new Color(TubWaterY, 0.36f, 0.40f), 0.05f);
        pocketRust = NewMaterial(shader, "BagPocketRust", null, new Color(0.30f, 0.11f, 0.07f), 0.30f);
        pocketTear = NewMaterial(shader, "BagPocketTear", null, new Color(0.30f, 0.32f, 0.36f), 0.10f);
        if (pocketTear.HasProperty("_EmissiveColor"))
        {
            // The tear's emissive colour is half of the given colour, and it is set only on
            // shaders that have _EmissiveColor.
            pocketTear.SetColor("_EmissiveColor", new Color(0.32f, 0.35f, SmallChairWidth) * 0.5f);
        }

        try
        {
            // Any exception from HDRP validation is swallowed, so the material setup still
            // completes.
            UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(pocketTear);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The coroutine may start well after it was queued, so it rechecks both the built state and
    /// NoProgression before doing any work.
    /// </summary>
    private IEnumerator PocketBuild(int cell)
    {
        if (pockets.TryGetValue(cell, out var made) && made.Root != null)
        {
            yield break;
        }
        if (NoProgression)
        {
            yield break;
        }
        // Every material set the building code draws on is created before any geometry, since each
        // Ensure call only fills in what is missing.
        EnsureMaterials();
        EnsureCutEdge();
        EnsureLiningMaterials();
        EnsureLampMaterials();
        EnsurePocketMaterials();
        if (roomRoot == null)
        {
            // One shared parent survives scene loads through DontDestroyOnLoad, and every pocket
            // root hangs under it.
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            DontDestroyOnLoad(roomRoot);
        }
        var layer = RoomLayer;

        var root = new GameObject($"BagPocket{cell}") { layer = layer };
        root.transform.SetParent(roomRoot.transform, false);
        root.transform.position = PocketCenter(cell);
        BuildingRoot(root);

        var pocket = new Pocket { Root = root };
        // These fields are scratch outputs that BuildPocket fills in. They are reset before the
        // nested build so values from an earlier pocket cannot leak into this one.
        pocketHoleBuilt = pocketSlideBuilt = null;
        pocketZipBuilt = null;
        pocketGiantBuilt = Vector3.zero;
        pocketGiantSpots.Clear();
        // Yielding the nested enumerator makes this coroutine wait until BuildPocket has finished
        // before it reads the scratch fields.
        yield return BuildPocket(root, cell, layer);

        pocket.GiantAt = pocketGiantBuilt;
        // The collected spots are copied into a new list. If none were recorded, the single giant
        // position is used, so GiantSpots always has at least one entry.
        pocket.GiantSpots = [.. pocketGiantSpots];
        if (pocket.GiantSpots.Count == 0)
        {
            pocket.GiantSpots.Add(pocketGiantBuilt);
        }

        pocket.Hole = pocketHoleBuilt;
        pocket.Slide = pocketSlideBuilt;
        pocket.Zip = pocketZipBuilt;
        pocketHoleBuilt = pocketSlideBuilt = null;
        pocketZipBuilt = null;
        // A zip that was opened before this pocket was last torn down is shown open again on
        // rebuild.
        if (pocket.Zip != null && pocketZip.Contains(cell))
        {
            ShowZipOpen(pocket.Zip);
        }
        // The pocket is registered only after construction completes, so the built-state checks
        // see it only once it is whole.
        pockets[cell] = pocket;

        // Only the room host spawns the patchwork, and only when PatchworkAway is false for this
        // area and cell.
        if (IsRoomHost && !PatchworkAway((int)Area.Pocket, cell))
        {
            _ = StartCoroutine(
                SpawnPatchworkLater(
                    (int)Area.Pocket,
                    cell,
                    root,
                    pocket.GiantSpots,
                    at => SpawnPocketPatchwork(cell, at)
                )
            );
        }
        Plugin.Log.LogInfo($"Built the pocket under room {cell}{BuildTook()}.");
    }

    // A circle perturbed by noise seeded from the pit, so every pit has
    // its own ragged rim.
    private static float PitRadius(Pit pit, float angle)
    {
        // Mathf.PerlinNoise returns roughly 0 to 1, so the rim radius varies between about 0.8 and
        // 1.2 times pit.Radius. Sampling along a circle through cos and sin makes angle 0 and 2π
        // give the same value, so the rim closes without a seam.
        return pit.Radius
            * (0.8f + (0.4f * Mathf.PerlinNoise(pit.Phase + (Mathf.Cos(angle) * 1.4f), pit.Phase * 0.7f + (Mathf.Sin(angle) * 1.4f))));
    }

    /// <summary>
    /// Signed distance from the ragged rim: negative inside the pit, positive outside. The pit
    /// centre's y component holds the world z.
    /// </summary>
    private static float PitEdge(Pit pit, float x, float z)
    {
        var dx = x - pit.Centre.x;
        var dz = z - pit.Centre.y;
        return Mathf.Sqrt((dx * dx) + (dz * dz)) - PitRadius(pit, Mathf.Atan2(dz, dx));
    }

    // A rusted frame with a flap hinged at each side of the gap, each
    // flap carrying its zip tape, and a slider at the bottom.
    private PoolZipParts PocketZipDoor(GameObject root, Vector3 mid, int layer)
    {
        const float gap = ZipDoorWidth;
        const float height = 2.4f;
        const float depth = PocketWall;
        var door = Group(root, "ZipSeam", mid, 0f, layer);
        // The frame sits just proud of the wall's front face: half the wall depth plus 0.015
        // toward negative z.
        var z = -(depth / 2f + 0.015f);
        foreach (var side in new[] { -1f, 1f })
        {
            NoShadow(
                Block(
                    door,
                    "Jamb",
                    new Vector3(side * (gap / 2f + 0.04f), height / 2f, z),
                    new Vector3(TubSide, height, 0.03f),
                    pocketRust,
                    layer,
                    false
                )
            );
        }
        NoShadow(
            Block(
                door,
                "Head",
                new Vector3(0f, height + 0.04f, z),
                new Vector3(gap + DroneVolume, TubSide, 0.03f),
                pocketRust,
                layer,
                false
            )
        );
        var parts = new PoolZipParts();
        // Each flap pivots at its hinge x. Its cloth extends a quarter-gap toward the centre, and
        // its width is half the gap minus FridgeDoorGap, so the two flaps meet in the middle. The
        // cloth colliders are what PocketZipLook matches against.
        Transform Flap(string name, float hinge, float dir)
        {
            var flap = Group(door, name, new Vector3(hinge, 0f, 0f), 0f, layer);
            var cloth = Block(
                flap,
                "Cloth",
                new Vector3(dir * gap / 4f, height / 2f, 0f),
                new Vector3(gap / 2f - FridgeDoorGap, height - ScreamChance, 0.05f),
                pocketDirt,
                layer
            );
            parts.Colliders.Add(cloth.GetComponent<Collider>());
            var tape = Group(flap, "Teeth", Vector3.zero, 0f, layer);
            var n = 0;
            // Teeth are placed every 0.035 up the flap, which gives about 67 rows for a 2.4-tall
            // door. Each row has a tooth on both faces, and every other row is shifted 0.008 so
            // the rows alternate.
            for (var h = 0.04f; h < height - 0.03f; h += 0.035f)
            {
                foreach (var s in new[] { -1f, 1f })
                {
                    NoShadow(
                        Block(
                            tape,
                            "Tooth",
                            new Vector3(dir * (gap / 2f - RugThick - ((n % 2) * 0.008f)), h, s * 0.027f),
                            new Vector3(0.026f, 0.016f, PipingRadius),
                            pocketRust,
                            layer,
                            false
                        )
                    );
                }
                n++;
            }
            foreach (var s in new[] { -1f, 1f })
            {
                NoShadow(
                    Block(
                        tape,
                        "Tape",
                        new Vector3(dir * (gap / 2f - 0.03f), height / 2f, s * 0.0262f),
                        new Vector3(0.04f, height - 0.02f, FridgeDoorInset),
                        pocketRust,
                        layer,
                        false
                    )
                );
            }
            Merge(tape);
            return flap.transform;
        }
        // The left flap hinges at the left jamb and opens toward positive x; the right flap
        // mirrors it.
        parts.FlapLeft = Flap("FlapLeft", -gap / 2f, 1f);
        parts.FlapRight = Flap("FlapRight", gap / 2f, -1f);
        // The slider starts 0.15 up and slightly in front of the seam; Unzip is given these parts
        // when the zip opens.
        var slider = Group(door, "Slider", new Vector3(0f, 0.15f, -0.04f), 0f, layer);
        _ = Block(slider, "Body", Vector3.zero, new Vector3(0.06f, TubSide, 0.03f), metal, layer, false);
        NoShadow(
            Block(
                slider,
                "Pull",
                new Vector3(0f, -0.075f, -0.012f),
                new Vector3(0.035f, CushionThick, 0.008f),
                pocketRust,
                layer,
                false
            )
        );
        parts.Slider = slider.transform;
        return parts;
    }

    // Whoever looks at a closed return zip is told how to open it. The
    // prompt is theirs alone.
    private bool PocketZipLook(PlayerControllerB player, Collider looked)
    {
        // The cell comes from the looker's own position, so only a collider belonging to the zip
        // of the pocket they stand in counts.
        var cell = PocketAt(player.transform.position);
        if (cell < 0 || !pockets.TryGetValue(cell, out var pocket) || pocket.Zip == null || !pocket.Zip.Colliders.Contains(looked))
        {
            return false;
        }
        // Returning true even for an already-open zip claims the look and blanks the tip instead
        // of letting another handler show one.
        lookingAtPocketZip = !pocketZip.Contains(cell);
        player.cursorTip.text = lookingAtPocketZip ? "Unzip : [" + InteractKey() + "]" : "";
        return true;
    }

    /// <summary>
    /// Works only right after PocketZipLook flagged a closed zip, and clears that flag so a single
    /// look cannot trigger twice.
    /// </summary>
    private bool HandlePocketZipInteract(PlayerControllerB player)
    {
        if (!lookingAtPocketZip)
        {
            return false;
        }
        lookingAtPocketZip = false;
        var cell = PocketAt(player.transform.position);
        // Even when nothing happens, true is returned so the interact press is consumed.
        if (cell < 0 || pocketZip.Contains(cell) || player.inSpecialInteractAnimation)
        {
            return true;
        }
        // The zip opens locally first. The host then relays the event and a client sends it to the
        // host; OpenPocketZip ignores the copy that comes back.
        OpenPocketZip(cell);
        if (IsRoomHost)
        {
            RelayEvent(RoomMessage.PocketZip, (ulong)cell, ulong.MaxValue);
        }
        else
        {
            SendToHost(RoomMessage.PocketZip, (ulong)cell);
        }
        return true;
    }

    private void OpenPocketZip(int cell)
    {
        // The range check guards cell numbers arriving over the network. HashSet.Add returns false
        // for a cell already open, which makes repeated or echoed open messages do nothing.
        if (cell is < 0 or >= MaxRooms || !pocketZip.Add(cell))
        {
            return;
        }
        // If the pocket is not built right now, only the set is updated, and PocketBuild shows the
        // zip open when it rebuilds.
        if (pockets.TryGetValue(cell, out var pocket) && pocket.Zip != null && pocket.Zip.Slider != null)
        {
            _ = StartCoroutine(Unzip(pocket.Zip));
        }
    }

    // A small room behind the seam, with the return slide's mouth on
    // its far wall.
    private void BuildPocketRoom(GameObject root, Vector3 door, int cell, int layer)
    {
        // Seeding from the cell gives each cell its own layout, repeated whenever LayoutRandom
        // returns the same value. Every draw from rng, including those inside FurnishPocketRoom,
        // shifts later draws, so reordering steps changes the layout.
        var rng = new System.Random(LayoutRandom(7717 + (cell * 53)));
        float R(float a, float s)
        {
            return a + ((float)rng.NextDouble() * (s - a));
        }
        const float t = 0.6f;
        const float width = 7f;
        const float depth = 6f;
        const float height = PocketRoomTall;
        // The room is 7 wide, centred on the door's x, and runs 6 deep from the door plane toward
        // positive z.
        var minX = door.x - (width / 2f);
        var maxX = door.x + (width / 2f);
        var near = door.z;
        var far = near + depth;
        var cx = door.x;
        var cz = (near + far) / 2f;
        var holder = Group(root, "SeamRoom", Vector3.zero, 0f, layer);

        // The floor's top face is at y 0. It is widened by one wall thickness per side so it runs
        // under both side walls.
        Block(holder, "Floor", new Vector3(cx, -0.15f, cz), new Vector3(width + (2f * t), 0.3f, depth), pocketGrime, layer);
        Block(
            holder,
            "Ceiling",
            new Vector3(cx, height + 0.15f, cz),
            new Vector3(width + (2f * t), 0.3f, depth + t),
            pocketGrime,
            layer
        );
        EnsureHomeMaterials();
        PocketRoomFarWall(holder, cx, far, width, height, t, 0.06f, layer);
        // The side walls stand just outside the room bounds, each centred half a thickness beyond
        // minX or maxX.
        foreach (var wx in new[] { minX - (t / 2f), maxX + (t / 2f) })
        {
            _ = Block(
                holder,
                "Wall",
                new Vector3(wx, height / 2f, cz),
                new Vector3(t, height + 0.6f, depth),
                pocketDirt,
                layer
            );
        }
        FurnishPocketRoom(holder, cell, rng, minX, maxX, near, far, height, layer);

        // Nine rag spheres are heaped near the door-side corner at maxX, with random offsets and
        // sizes.
        var rags = Group(holder, "Rags", new Vector3(maxX - 0.8f, 0f, near + 0.9f), 0f, layer);
        for (var i = 0; i < 9; i++)
        {
            _ = Round(
                rags,
                "Rag",
                new Vector3(R(-0.5f, 0.5f), R(0.05f, 0.25f), R(-0.5f, 0.5f)),
                new Vector3(R(0.3f, 0.7f), R(0.12f, 0.3f), R(0.3f, 0.7f)),
                PrimitiveType.Sphere,
                pocketFray,
                layer
            );
        }
        Merge(rags);
        var slide = Group(holder, "SlideTop", new Vector3(cx, 0f, far), 180f, layer);
        // pocketSlideBuilt is the scratch field that PocketBuild copies into Pocket.Slide once
        // BuildPocket has finished.
        pocketSlideBuilt = SlideMouth(slide, 0.06f, layer, false);
    }

    /// <summary>
    /// Checks only the local player and never starts a second fall while one is running or while
    /// visit is null.
    /// </summary>
    private void UpdatePits()
    {
        var player = WheelController.LocalPlayer;
        if (player == null || pitFalling || visit == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return;
        }
        var pos = player.transform.position;
        var cell = PocketAt(pos);
        // Inside the pocket band, which ends at 1435, a body below 1414 is treated as having
        // dropped into a pit.
        if (cell < 0 || pos.y > 1414f)
        {
            return;
        }
        // StartCoroutine runs FellIntoPit up to its first yield straight away, so pitFalling is
        // already set before the next check.
        _ = StartCoroutine(FellIntoPit(player, cell));
    }

    // During a round the fall kills; otherwise the player is faded back
    // to their room.
    private IEnumerator FellIntoPit(
        PlayerControllerB player,
        int cell,
        string what = "Fell into one of the pocket's pits.",
        bool fakeDeath = false
    )
    {
        // The flag stays set until the fade has finished, blocking any further pit triggers.
        pitFalling = true;
        Plugin.Log.LogInfo(what);
        var round = StartOfRound.Instance;
        if (round != null && !round.inShipPhase)
        {
            // Outside the ship phase, the player is killed by gravity. Two frames pass so the
            // death can register before isPlayerDead is checked.
            player.KillPlayer(Vector3.down * 20f, false, CauseOfDeath.Gravity, 0);
            yield return null;
            yield return null;
        }
        // This branch runs when the player is still alive, either in the ship phase or because the
        // kill did not take. It waits for any running fade so the new one does not overlap it.
        if (player != null && !player.isPlayerDead)
        {
            while (fading)
            {
                yield return null;
            }
            Plugin.Log.LogInfo("No one can die here: back to the room.");

            // Both branches move the player to the spawn point of the room MyRoom returns for this
            // cell, facing 180. The fake death adds a big camera shake and passes FadeThrough a
            // different set of arguments.
            if (fakeDeath)
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                }
                FadeThrough(
                    () =>
                    {
                        var room = MyRoom(cell);
                        EnsureRoom(room);
                        Move(player, SpawnPoint(room), 180f, true, MoveKind.Snap);
                    },
                    5f,
                    true,
                    0f,
                    true
                );
            }
            else
            {
                FadeThrough(
                    () =>
                    {
                        var room = MyRoom(cell);
                        EnsureRoom(room);
                        Move(player, SpawnPoint(room), 180f, true, MoveKind.Snap);
                    },
                    0f,
                    true,
                    5f,
                    false
                );
            }
            // Shaken is started only if the fade actually began.
            if (fading)
            {
                _ = StartCoroutine(Shaken(player));
            }
            while (fading)
            {
                yield return null;
            }
        }
        pitFalling = false;
    }

    /// <summary>
    /// Creates this material set once, guarded on pocketTissue.
    /// </summary>
    private void EnsurePocketCoverMaterials()
    {
        if (pocketTissue != null)
        {
            return;
        }
        var shader = fabric.shader;
        pocketTissue = NewMaterial(shader, "BagPocketTissue", null, new Color(0.60f, 0.60f, CalendarTall), 0f);
        pocketNote = NewMaterial(shader, "BagPocketNote", null, new Color(TubWaterY, 0.40f, 0.31f), 0.05f);
        pocketNoteInk = NewMaterial(shader, "BagPocketNoteInk", null, new Color(0.13f, 0.18f, 0.14f), 0.05f);
        pocketCard = NewMaterial(shader, "BagPocketCard", null, new Color(SmallChairWidth, 0.17f, 0.12f), 0.05f);
        pocketStriker = NewMaterial(shader, "BagPocketStriker", null, new Color(DroneVolume, 0.11f, TubSide), 0.02f);
        pocketPencil = NewMaterial(shader, "BagPocketPencil", null, new Color(0.6f, 0.44f, 0.1f), 0.3f);
        pocketWood = NewMaterial(shader, "BagPocketWood", null, new Color(0.52f, 0.40f, 0.27f), 0.05f);
        pocketEraser = NewMaterial(shader, "BagPocketEraser", null, new Color(0.52f, 0.29f, 0.30f), 0.05f);
    }

    /// <summary>
    /// Creates this set once, guarded on pocketCopper. It needs EnsurePocketMaterials to have run
    /// first, because the patch material is copied from pocketDirt.
    /// </summary>
    private void EnsurePocketDetailMaterials()
    {
        if (pocketCopper != null)
        {
            return;
        }
        var shader = fabric.shader;
        // Shared helper for the metal materials: it sets _Metallic to 0.8 wherever the shader
        // supports it.
        Material Metal(string name, Color colour, float smooth)
        {
            var m = NewMaterial(shader, name, null, colour, smooth);
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0.8f);
            }
            return m;
        }
        pocketCopper = Metal("BagPocketCopper", new Color(TubWaterY, 0.20f, 0.12f), 0.35f);
        pocketSilver = Metal("BagPocketSilver", new Color(0.36f, 0.36f, TubWaterY), 0.40f);
        pocketTarnish = Metal("BagPocketTarnish", new Color(0.17f, 0.15f, 0.12f), 0.20f);
        pocketBrass = Metal("BagPocketBrass", new Color(ShrinkSeconds, 0.30f, 0.13f), 0.35f);
        pocketLint = NewMaterial(shader, "BagPocketLint", null, new Color(0.40f, SmallChairWidth, 0.48f), 0f);
        pocketCrumb = NewMaterial(shader, "BagPocketCrumb", null, new Color(SmallChairWidth, 0.33f, 0.21f), 0.05f);
        pocketPaper = NewMaterial(shader, "BagPocketPaper", null, new Color(0.52f, 0.50f, 0.43f), 0.10f);
        pocketInk = NewMaterial(shader, "BagPocketInk", null, new Color(0.2f, 0.19f, 0.2f), 0.05f);
        pocketButton = NewMaterial(shader, "BagPocketButton", null, new Color(0.26f, TubSide, 0.06f), 0.55f);
        pocketScratch = NewMaterial(shader, "BagPocketScratch", null, new Color(0.04f, 0.035f, 0.03f), 0f);
        pocketRope = NewMaterial(shader, "BagPocketRope", null, new Color(0.3f, FridgeSignWidth, 0.15f), 0.05f);
        pocketBedroll = NewMaterial(shader, "BagPocketBedroll", null, new Color(0.17f, 0.21f, 0.13f), 0.05f);
        pocketPatch = new Material(pocketDirt) { name = "BagPocketPatch", hideFlags = HideFlags.HideAndDontSave };
        var sp = pocketDirt.HasProperty("_BaseColor") ? pocketDirt.GetColor("_BaseColor") : pocketDirt.color;
        // The patch is tinted from the dirt colour. For example, dirt of (0.20, 0.18, 0.15)
        // becomes about (0.15, 0.153, 0.158): slightly bluer and darker.
        sp = new Color(sp.r * 0.75f, sp.g * 0.85f, sp.b * 1.05f, sp.a);
        if (pocketPatch.HasProperty("_BaseColor"))
        {
            pocketPatch.SetColor("_BaseColor", sp);
        }
        else
        {
            pocketPatch.color = sp;
        }
        pocketRugWorn = new Material(pocketPatch) { name = "BagPocketRugWorn", hideFlags = HideFlags.HideAndDontSave };
        // The worn rug is darkened again from the patch colour rather than from the dirt colour.
        var wr = new Color(sp.r * 0.62f, sp.g * 0.6f, sp.b * CalendarTall, sp.a);
        if (pocketRugWorn.HasProperty("_BaseColor"))
        {
            pocketRugWorn.SetColor("_BaseColor", wr);
        }
        else
        {
            pocketRugWorn.color = wr;
        }
    }

    // A camp against a side wall, clear of the pits: a bedroll with its
    // straps, cans and a lantern, a tally of days scratched on the wall,
    // and a rope staked beside the nearest pit and hanging down into it.
    private void BuildPocketCamp(
        GameObject root,
        int layer,
        System.Random rng,
        Func<float, float, float> ground,
        Func<float, float, float, bool> nearPit,
        System.Collections.Generic.List<Pit> pits,
        System.Collections.Generic.List<Vector3> taken,
        Func<GameObject, string, Vector3, Vector3, float, Material, GameObject> rod
    )
    {
        float R(float a, float s)
        {
            return a + ((float)rng.NextDouble() * (s - a));
        }
        // Up to 40 random spots are tried, and the first one clear of pits is used. If every try
        // fails, campWall stays null and no camp, tally or rope is built.
        var half = PocketHalf;
        campWall = null;
        for (var tries = 0; tries < 40; tries++)
        {
            var sx = rng.NextDouble() < 0.5 ? -1f : 1f;
            // The camp's x is 2.2 in from the left or right wall, and its z keeps 12 clear of the
            // front and back walls.
            var x = sx * (half - 2.2f);
            var z = R(-half + 12f, half - 12f);
            // Converts positions local to the camp into world terrain height, so the items placed
            // inside the camp group, which sits at y 0, rest on the ground.
            float G(float lx, float lz)
            {
                return ground(x + lx, z + lz);
            }

            if (nearPit(x, z, 4f))
            {
                continue;
            }
            // The chosen spot is recorded in taken, and campWall marks the point on the wall the
            // camp backs onto.
            taken.Add(new Vector3(x, z, 3f));
            campWall = new Vector3(sx * half, 0f, z);
            var camp = Group(root, "Camp", new Vector3(x, 0f, z), 0f, layer);
            // side points away from the wall, so the bedroll, cans and lantern spread into the
            // room.
            var side = -sx;
            _ = Round(
                    camp,
                    "Bedroll",
                    new Vector3(side * 0.6f, G(side * 0.6f, 0f) + 0.2f, 0f),
                    new Vector3(SmallChairWidth, 0.85f, SmallChairWidth),
                    PrimitiveType.Cylinder,
                    pocketBedroll,
                    layer
                )
                .transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            foreach (var bz in new[] { -0.45f, 0.45f })
            {
                _ = Round(
                        camp,
                        "Strap",
                        new Vector3(side * 0.6f, G(side * 0.6f, bz) + 0.2f, bz),
                        new Vector3(0.44f, FridgeWall, 0.44f),
                        PrimitiveType.Cylinder,
                        pocketScratch,
                        layer
                    )
                    .transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            }
            _ = Round(
                camp,
                "Rag",
                new Vector3(side * 0.6f, G(side * 0.6f, 1.1f) + TubSide, 1.1f),
                new Vector3(0.5f, DroneVolume, 0.35f),
                PrimitiveType.Sphere,
                pocketPatch,
                layer
            );
            for (var i = 0; i < 6; i++)
            {
                var can = MakeCan(camp, layer);
                var cx = side * R(1.3f, 2.2f);
                var cz = R(CalendarX, 1.6f);
                // Of the six cans, only the first two stand upright.
                if (i < 2)
                {
                    // Standing cans; the rest lie on their sides.
                    can.transform.localPosition = new Vector3(cx, G(cx, cz) + 0.0615f, cz);
                    can.transform.localRotation = Quaternion.Euler(0f, R(0f, DoorSpeed), 0f);
                }
                else
                {
                    // Lying cans are raised by CanRadius so their sides rest on the ground.
                    can.transform.localPosition = new Vector3(cx, G(cx, cz) + CanRadius, cz);
                    can.transform.localRotation =
                        Quaternion.Euler(0f, R(0f, DoorSpeed), 0f) * Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
                }
                OpenCan(can);
            }
            var lanternModel = MakeLanternModel(camp, layer, out var lanternChimney);
            LanternGlass(lanternChimney, false);
            var lx = side * 1.5f;
            var lz = -1.9f;
            lanternModel.transform.localPosition = new Vector3(lx, G(lx, lz) + 0.07f, lz);
            lanternModel.transform.localRotation =
                Quaternion.Euler(0f, R(0f, DoorSpeed), 0f) * Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            var days = Group(root, "Days", Vector3.zero, 0f, layer);
            // The tally has 23 to 31 strokes, since Next(9) yields 0 to 8. The marks are scratched
            // just inside the wall at height 1.05, starting 1.3 behind the camp on z.
            var strokes = 23 + rng.Next(9);
            var startX = sx * (half - PipingRadius);
            var startZ = z - 1.3f;
            var floor = 1.05f;
            for (var d = 0; d < strokes; d++)
            {
                // Groups of five run along the wall: marks 0 to 3 are upright strokes, and mark 4
                // is a longer stroke tilted 62° across them. For example, 23 strokes make four
                // full groups plus three strokes.
                var row = d / 5;
                var mark = d % 5;
                var rz = startZ + (row * SmallChairWidth * -sx);
                if (mark < 4)
                {
                    _ = Round(
                            days,
                            "Day",
                            new Vector3(startX, floor + R(-0.02f, 0.02f), rz + (mark * 0.07f * -sx)),
                            new Vector3(0.008f, R(0.26f, 0.32f), FlipFlopTop),
                            PrimitiveType.Cube,
                            pocketScratch,
                            layer
                        )
                        .transform.localRotation = Quaternion.Euler(R(-5f, 5f), 0f, 0f);
                }
                else
                {
                    _ = Round(
                            days,
                            "Five",
                            new Vector3(startX, floor, rz + (0.105f * -sx)),
                            new Vector3(0.008f, 0.40f, FlipFlopTop),
                            PrimitiveType.Cube,
                            pocketScratch,
                            layer
                        )
                        .transform.localRotation = Quaternion.Euler(62f * sx, 0f, 0f);
                }
            }
            Merge(days);
            if (pits.Count > 0)
            {
                // Picks the pit whose centre is closest to the camp; when two are equally close,
                // the earlier one in the list is kept.
                var nearest = pits[0];
                foreach (var q in pits)
                {
                    if (Vector2.Distance(q.Centre, new Vector2(x, z)) < Vector2.Distance(nearest.Centre, new Vector2(x, z)))
                    {
                        nearest = q;
                    }
                }
                // The rope is laid along the line from the pit centre toward the camp, using the
                // ragged rim radius at that angle.
                var away = new Vector2(x, z) - nearest.Centre;
                var ang = Mathf.Atan2(away.y, away.x);
                var r = PitRadius(nearest, ang);
                var outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var centre = new Vector3(nearest.Centre.x, 0f, nearest.Centre.y);
                // The stake stands on the ground 1.1 beyond the rim. It is parented to root, so it
                // is not merged with the rope group.
                var stake = centre + (outward * (r + 1.1f));
                stake.y = ground(stake.x, stake.z);
                var rope = Group(root, "Rope", Vector3.zero, 0f, layer);
                _ = Round(
                        root,
                        "Stake",
                        stake + (Vector3.up * 0.2f),
                        new Vector3(0.07f, 0.28f, 0.07f),
                        PrimitiveType.Cylinder,
                        pocketRope,
                        layer
                    )
                    .transform.localRotation = Quaternion.Euler(R(-8f, 8f), 0f, R(-8f, 8f));
                // The rope runs in three segments: from the stake top to just over the lip, then
                // down and 1 inside the rim, then straight down 14 into the pit.
                var lip = centre + (outward * (r + 0.05f));
                lip.y = ground(lip.x, lip.z) - 0.05f;
                var top = stake + (Vector3.up * 0.32f);
                _ = rod(rope, "Rope", top, lip, 0.035f, pocketRope);
                var down = centre + (outward * (r - 1f));
                down.y = lip.y - 0.7f;
                _ = rod(rope, "Rope", lip, down, 0.035f, pocketRope);
                _ = rod(rope, "Rope", down, down + new Vector3(0f, -14f, 0f), 0.035f, pocketRope);
                Merge(rope);
            }
            // Returning after the first successful spot means at most one camp is built.
            return;
        }
    }
}
