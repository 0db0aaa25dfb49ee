/*
 * Runs the blackout event in a home, from the first look at the front door to the hunt and its
 * end. HomeEventLook reads what the player is looking at and sets one of the lookingAt flags and
 * the cursor tip, and HandleHomeInteract later spends that flag, so a look must come before the
 * press. Opening the door marks the cell, swings the hinge through a timed coroutine with
 * synthesized or loaded sounds, and then GoDark puts the lights out. Hiding is held in hideCell
 * and hideIndex, and the per-frame methods keep the player pinned in the wardrobe. The stalker
 * enters through the front wall over a nav mesh baked at runtime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // --- The home ------------------------------------------------------------

    private void SetGlowstick(Home home, bool on)
    {
        (Light light, Renderer renderer) = home.Glowstick;
        // Either half of the glowstick pair may be missing, and each half is switched on its own;
        // the renderer swaps between the glowOn and glowOff materials.
        if (light != null) light.enabled = on;
        if (renderer != null) renderer.sharedMaterial = on ? glowOn : glowOff;
    }

    /// <summary>
    /// hideCell is -1 when nobody is hiding; StopHiding resets it to that value.
    /// </summary>
    private bool Hiding => hideCell >= 0;

    /// <summary>
    /// Returns true when the collider belongs to this home's front door, doorway or a wardrobe, so
    /// the press goes to HandleHomeInteract. The front door is checked before the door-opened gate,
    /// so it still claims the look after opening, only with an empty tip.
    /// </summary>
    private bool HomeEventLook(GameNetcodeStuff.PlayerControllerB player, Collider looked)
    {
        int cell = HomeAt(player.transform.position);
        if (cell < 0 || !homes.TryGetValue(cell, out Home home)) return false;
        if (home.FrontDoor.Contains(looked))
        {
            lookingAtFrontDoor = !homeDoorOpened.Contains(cell);
            player.cursorTip.text = lookingAtFrontDoor ? "Open the front door : [" + InteractKey() + "]" : "";
            return true;
        }
        // The doorway and wardrobes do nothing until this cell's front door has been opened.
        if (!homeDoorOpened.Contains(cell)) return false;
        // The doorway is offered only once the home is hunted or the dark has passed.
        if ((home.Passed || home.Hunted) && home.Doorway != null && looked == home.Doorway)
        {
            lookingAtDoorway = true;
            player.cursorTip.text = "Go through : [" + InteractKey() + "]";
            return true;
        }
        for (int i = 0; i < home.Wardrobes.Count; i++)
        {
            if (!home.Wardrobes[i].Colliders.Contains(looked)) continue;
            // No getting into a wardrobe once the hunt is on.
            if (home.Hunted)
            {
                // Clearing the index stops a wardrobe chosen earlier from being entered by a later
                // press.
                lookingAtWardrobe = -1;
                player.cursorTip.text = "";
                return true;
            }
            lookingAtWardrobe = i;
            player.cursorTip.text = "Hide : [" + InteractKey() + "]";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks run in priority order: while hiding, any press gets the player out, then the front
    /// door, the doorway and the wardrobe are tried. Each flag is cleared before acting, so one
    /// press acts at most once.
    /// </summary>
    private bool HandleHomeInteract(GameNetcodeStuff.PlayerControllerB player)
    {
        if (Hiding)
        {
            ComeOutOfHiding(player);
            return true;
        }
        if (lookingAtFrontDoor)
        {
            lookingAtFrontDoor = false;
            int cell = HomeAt(player.transform.position);
            // Returns true even when nothing happens, so the press is still used up here.
            if (cell < 0 || homeDoorOpened.Contains(cell) || player.inSpecialInteractAnimation) return true;
            OpenFrontDoor(cell);
            // The door opens locally first. The host then relays the event itself, while a client
            // sends it to the host.
            if (IsRoomHost) RelayEvent(RoomMessage.HomeDoor, (ulong)cell, ulong.MaxValue);
            else SendToHost(RoomMessage.HomeDoor, (ulong)cell);
            return true;
        }
        if (lookingAtDoorway)
        {
            lookingAtDoorway = false;
            GoThroughDoorway(player);
            return true;
        }
        if (lookingAtWardrobe >= 0)
        {
            int index = lookingAtWardrobe;
            lookingAtWardrobe = -1;
            GoIntoHiding(player, index);
            return true;
        }
        return false;
    }

    private void OpenFrontDoor(int cell)
    {
        // A cell outside 0..MaxRooms, or one already recorded, makes the call do nothing, so a
        // relayed repeat cannot restart the door. homeDarkAt first holds the expected dark time,
        // and GoDark later overwrites it with the real one.
        if (cell < 0 || cell >= MaxRooms || !homeDoorOpened.Add(cell)) return;
        homeDarkAt[cell] = Time.time + DoorTakes;
        goingIntoHiding = false;
        // Without a home or hinge the cell still counts as opened, but no swing or blackout runs.
        if (homes.TryGetValue(cell, out Home home) && home.FrontHinge != null)
            StartCoroutine(FrontDoorOpens(home, cell));
    }

    // A long creak as it swings a little way, a pause, a shorter creak, then it
    // flies open and slams against the wall before the lights go.
    private IEnumerator FrontDoorOpens(Home home, int cell)
    {
        // Timeline: creak from 0° to 9°, a 2.2 s pause, a second creak to 15°, a 0.9 s pause, a
        // fling to 104°, the slam, a bounce back to 99°, then a settle at 101° before GoDark.
        Transform hinge = home.FrontHinge;
        if (hinge == null) yield break;
        // Generated clips are built once and cached in their fields.
        creakClip ??= MakeCreak(1, 4.6f);
        creakShortClip ??= MakeCreak(2, 1.6f);
        slamClip ??= MakeSlam();
        Vector3 at = hinge.position + Vector3.up * 1.4f;
        AudioClip creak = doorCreakClip != null ? doorCreakClip : creakClip;
        // A loaded creak sets the first swing to its length less 0.2 s, clamped to 1.5–6 s: a 3 s
        // clip gives 2.8 s and an 8 s clip gives 6 s. The generated 4.6 s creak uses a 4.5 s
        // swing.
        float creakTime = doorCreakClip != null ? Mathf.Clamp(doorCreakClip.length - 0.2f, 1.5f, 6f) : 4.5f;
        PlayHomeSound(at, creak, 0.9f, 1f, 16f);
        yield return StartCoroutine(Swing(hinge, 0f, 9f, creakTime,
            (k, angle) => angle + Mathf.Sin(k * 23f) * 0.25f * (1f - k)));
        yield return StartCoroutine(Wait(2.2f));
        // The loaded clip is reused at a lower pitch and cut off after 1.6 s; otherwise the
        // shorter generated creak plays.
        if (doorCreakClip != null) PlayHomeSoundFor(at, doorCreakClip, 0.75f, 0.85f, 16f, 1.6f);
        else PlayHomeSound(at, creakShortClip, 0.8f, 0.92f, 16f);
        yield return StartCoroutine(Swing(hinge, 9f, 15f, 1.5f, null));
        yield return StartCoroutine(Wait(0.9f));
        // The shape replaces the eased angle with a k² ramp, so the door speeds up as it goes: at
        // k = 0.5 it stands at 15 + 89 × 0.25 = 37.25°.
        yield return StartCoroutine(Swing(hinge, 15f, 104f, 1.1f, (k, angle) => Mathf.Lerp(15f, 104f, k * k)));
        // A hinge destroyed during the swings ends Swing quietly; this check keeps the slam and
        // the dark from following.
        if (hinge == null) yield break;
        PlayHomeSound(at, slamClip, 1f, 1f, 30f);
        yield return StartCoroutine(Swing(hinge, 104f, 99f, 0.25f, null));
        yield return StartCoroutine(Swing(hinge, 99f, 101f, 0.3f, null));
        yield return StartCoroutine(GoDark(home, cell));
    }

    private static IEnumerator Wait(float seconds)
    {
        // Adds up frame deltaTime until the total reaches seconds; zero or negative seconds finish
        // without yielding.
        for (float time = 0f; time < seconds; time += Time.deltaTime) yield return null;
    }

    /// <summary>
    /// Eases from one angle to another with SmoothStep about local Y. The optional shape gets the
    /// normalized time k and the eased angle and returns the angle to use. The hinge is snapped to
    /// `to` at the end, so a long last frame cannot leave it short. A zero duration snaps at once.
    /// </summary>
    private static IEnumerator Swing(Transform hinge, float from, float to, float seconds, Func<float, float, float> shape)
    {
        float time = 0f;
        while (time < seconds)
        {
            // If the hinge is destroyed mid-swing, the coroutine ends with no final snap.
            if (hinge == null) yield break;
            float k = time / seconds;
            float angle = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, k));
            if (shape != null) angle = shape(k, angle);
            hinge.localRotation = Quaternion.Euler(0f, angle, 0f);
            yield return null;
            time += Time.deltaTime;
        }
        if (hinge != null) hinge.localRotation = Quaternion.Euler(0f, to, 0f);
    }

    /// <summary>
    /// Marks the home dark and records the real dark time, stops the clocks and starts TheDark
    /// alongside. It then runs a 3.9 s loop that puts out the windows and lamps and dims the
    /// lights.
    /// </summary>
    private IEnumerator GoDark(Home home, int cell)
    {
        if (home.Root == null) yield break;
        home.Dark = true;
        homeDarkAt[cell] = Time.time;
        StopClocks(home);
        StartCoroutine(TheDark(home, cell));
        GameNetcodeStuff.PlayerControllerB local = WheelController.LocalPlayer;
        // The warning is shown only to a living local player standing in this cell while a visit
        // is active.
        if (local != null && visit != null && !local.isPlayerDead && HomeAt(local.transform.position) == cell)
        {
            Plugin.Log.LogInfo("A presence is coming to the fabric home.");
            ShowHomeMessage("You feel a presence approaching. Hide.", PresenceColour,
                local.cursorTip != null ? local.cursorTip.font : null, 4f, 2.4f);
        }
        powerDownClip ??= MakePowerDown();
        if (home.FrontHinge != null)
            PlayHomeSound(home.FrontHinge.position + Vector3.up, powerDownClip, 0.9f, 1f, 40f);
        // Windows and lamps go out one by one, each at its own moment.
        List<float> windowOutAt = new();
        // Windows go out at 0–1.4 s and lamps at 0.3–2 s. After firing, each time becomes -1, so
        // each goes out once.
        for (int i = 0; i < home.Windows.Count; i++) windowOutAt.Add(Random.Range(0f, 1.4f));
        List<float> lampOffAt = new();
        for (int i = 0; i < home.Lamps.Count; i++) lampOffAt.Add(Random.Range(0.3f, 2f));
        bool glowsOut = false;
        for (float time = 0f; time < 3.9f; time += Time.deltaTime)
        {
            if (home.Root == null) yield break;
            for (int i = 0; i < home.Windows.Count; i++)
            {
                if (windowOutAt[i] < 0f || time < windowOutAt[i]) continue;
                if (home.Windows[i] != null) home.Windows[i].GoOut(homeViewDead);
                windowOutAt[i] = -1f;
            }
            for (int i = 0; i < home.Lamps.Count; i++)
            {
                if (lampOffAt[i] < 0f || time < lampOffAt[i]) continue;
                SwitchOffLamp(home.Lamps[i]);
                lampOffAt[i] = -1f;
            }
            // The fade is quadratic over 2.4 s: at 1.2 s fade is 0.5 and the level is 1 − 0.25 =
            // 0.75. While fading, each frame has a 12% chance of a flicker dip to 20–70% of that
            // level.
            float fade = Mathf.Clamp01(time / 2.4f);
            float level = Mathf.Lerp(1f, 0f, fade * fade);
            if (fade < 1f && Random.value < 0.12f) level *= Random.Range(0.2f, 0.7f);
            SetHomeLights(home, level);
            // Glow renderers switch to the void material once, as soon as fade passes 0.5, that is
            // after 1.2 s.
            if (!glowsOut && fade > 0.5f)
            {
                glowsOut = true;
                foreach ((Renderer renderer, Material _) in home.Glows)
                    if (renderer != null) renderer.sharedMaterial = homeVoid;
            }
            yield return null;
        }
        // The last call forces zero, so a flicker on the final frame cannot leave a light on.
        SetHomeLights(home, 0f);
    }

    private static void SwitchOffLamp((Light, Renderer, Material) lamp)
    {
        // Item3 is the material shown once the lamp is off.
        if (lamp.Item1 != null) lamp.Item1.enabled = false;
        if (lamp.Item2 != null) lamp.Item2.sharedMaterial = lamp.Item3;
    }

    private static void StopClocks(Home home)
    {
        foreach (AudioSource clock in home.Clocks)
            if (clock != null) clock.Stop();
    }

    /// <summary>
    /// Each light is scaled from its own stored full intensity in lumens: a level of 0 darkens all
    /// of them, and 1 restores them.
    /// </summary>
    private static void SetHomeLights(Home home, float level)
    {
        foreach ((Light light, HDAdditionalLightData data, float full) in home.Lights)
            if (light != null && data != null) data.SetIntensity(full * level, LightUnit.Lumen);
    }

    // For someone arriving after the door was already opened: everything as the
    // dark left it, at once.
    private void HomeEventAlreadyHappened(Home home, int cell)
    {
        // Gives the same end state as the opened door and GoDark, but with no sound or warning;
        // 101° matches where the swing settles. homeDarkAt is left as it is.
        StartCoroutine(TheDark(home, cell));
        StopClocks(home);
        foreach ((Light, Renderer, Material) lamp in home.Lamps) SwitchOffLamp(lamp);
        if (home.FrontHinge != null) home.FrontHinge.localRotation = Quaternion.Euler(0f, 101f, 0f);
        home.Dark = true;
        foreach (HomeWindow window in home.Windows)
            if (window != null) window.GoOut(homeViewDead);
        foreach ((Renderer renderer, Material _) in home.Glows)
            if (renderer != null) renderer.sharedMaterial = homeVoid;
        SetHomeLights(home, 0f);
    }

    private void LetTheDarkPass(Home home)
    {
        // Setting Passed while clearing Hunted is what lets HomeEventLook keep offering the
        // doorway. Lights come back only to the DarkLights level, and the glows return to their
        // lit materials.
        home.Hunted = false;
        home.Passed = true;
        goingIntoHiding = false;
        SetHomeLights(home, DarkLights);
        SetGlowstick(home, true);
        foreach ((Renderer renderer, Material lit) in home.Glows)
            if (renderer != null) renderer.sharedMaterial = lit;
        StartCoroutine(FadeDoorwayWhite(home));
    }

    private void PlayInHead(AudioClip clip)
    {
        // The holder survives scene loads and is destroyed 0.5 s after the clip ends. The 2D
        // source ignores listener pause, so it still plays while the game is paused.
        GameObject holder = new(InHeadSound);
        DontDestroyOnLoad(holder);
        AudioSource source = holder.AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.bypassReverbZones = true;
        source.ignoreListenerPause = true;
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.PlayOneShot(clip, 1f);
        Destroy(holder, clip.length + 0.5f);
    }

    private void GoThroughDoorway(GameNetcodeStuff.PlayerControllerB player)
    {
        int cell = HomeAt(player.transform.position);
        // The doorway is refused while a fade or swallow is running, or when the player is dead or
        // held by an enemy.
        if (cell < 0 || fading || swallowing || player.isPlayerDead || player.inAnimationWithEnemy != null) return;
        FadeThrough(() =>
        {
            // Inside the fade callback, hiding and crouching are undone first, and the room is
            // made sure to exist before the player snaps to its spawn point facing 180°.
            if (Hiding) StopHiding(player);
            if (player.isCrouching) player.Crouch(false);
            int room = MyRoom(cell);
            EnsureRoom(room);
            Move(player, SpawnPoint(room), 180f, true, MoveKind.Snap);
        }, 0.5f, false, 0f, false);
    }

    // The patchwork comes in through the front wall: from outside it, to the
    // wall itself, and on into the home.
    private void SpawnHomePatchwork(Home home, int cell, float inBy)
    {
        // The visit object is made before the guard and is simply dropped on an early return. The
        // guard allows only one hunter per home.
        PatchworkVisit patchwork = new() { home = home, cell = cell, owner = this };
        if (home.Root == null || home.FrontWall == null || home.Hunter != null) return;
        patchwork.wall = home.FrontWall;
        // WallPoint offsets give a path 3.2 m outside the wall, at the wall and 1.3 m inside. The
        // same three points in reverse become the way out.
        Vector3 outside = patchwork.WallPoint(-3.2f);
        Vector3 door = patchwork.WallPoint(0f);
        Vector3 inside = patchwork.WallPoint(1.3f);
        // The nav mesh is baked only when the home has no valid one.
        if (!home.Nav.valid) BuildHomeNav(home, cell);
        int layer = RoomLayer;
        GameObject body = Group(home.Root, "Patchwork", Vector3.zero, 0f, layer);
        // The inverse of HomeScale keeps the stalker at its own size while it hangs under the
        // scaled home root.
        body.transform.localScale = Vector3.one / HomeScale;
        Vector3 facing = inside - outside;
        // The world yaw from outside toward inside, minus the body's own yaw, gives a local
        // heading. For example, facing +x is 90°, and with the body at 30° the stalker is turned
        // 60°.
        float heading = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg - body.transform.eulerAngles.y;
        StalkerWalk stalker = BuildStalker(body, body.transform.InverseTransformPoint(outside), heading, layer);
        StartCoroutine(FadeIntoView(body, PatchworkFadeIn));
        stalker.Stalks = true;
        // Walls are tested on RoomLayer alone, as a single-bit mask.
        stalker.WallMask = 1 << layer;
        // The clips are passed as lambdas, so each field is read when the stalker asks for it, not
        // now.
        stalker.Scream = () => monsterScreamClip;
        stalker.Maw = () => gapingMawClip;
        stalker.MawOpens = () => openingMawClip;
        stalker.UseNavMesh = true;
        stalker.OnlyLocal = true;
        stalker.DoorAt = door;
        // These callbacks are bound to this visit's home and cell.
        stalker.InHere = patchwork.InHere;
        stalker.IsHidden = patchwork.IsHidden;
        stalker.Louder = patchwork.Louder;
        stalker.RoamSpot = patchwork.RoamSpot;
        stalker.Caught = PatchworkCaught;
        stalker.EnterBy = inBy;
        stalker.ComeIn(new[] { door, inside });
        home.Hunter = stalker;
        home.HunterOut = new[] { inside, door, outside };
        Plugin.Log.LogInfo("Patchwork has come into the fabric home.");
    }

    /// <summary>
    /// Drops any old mesh and collects only RoomLayer physics colliders inside a 38.32 × 8 × 29.74
    /// box centred 2 m above the home. It registers the data before the async bake, so home.Nav is
    /// valid at once while the mesh fills in. Failures are logged rather than thrown, so the hunter
    /// is still spawned.
    /// </summary>
    private void BuildHomeNav(Home home, int cell)
    {
        DropHomeNav(home);
        try
        {
            Vector3 centre = HomeCenter(cell) + Vector3.up * 2f;
            Vector3 size = new(38.32f, 8f, 29.74f);
            List<NavMeshBuildSource> sources = new();
            // Syncs colliders moved this frame, so source collection sees where they are now.
            Physics.SyncTransforms();
            NavMeshBuilder.CollectSources(new Bounds(centre, size), 1 << RoomLayer, NavMeshCollectGeometry.PhysicsColliders,
                0, new List<NavMeshBuildMarkup>(), sources);
            // The settings struct is a copy, so these agent overrides affect only this bake.
            NavMeshBuildSettings settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.45f;
            settings.agentHeight = 2f;
            settings.agentClimb = 0.3f;
            settings.agentSlope = 40f;
            NavMeshData data = new(settings.agentTypeID) { position = centre, rotation = Quaternion.identity };
            home.Nav = NavMesh.AddNavMeshData(data);
            // The bake bounds are centred at zero because they sit in the data's local space,
            // which is already placed at centre.
            NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, new Bounds(Vector3.zero, size));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't build the fabric home's nav mesh: " + e.Message);
        }
    }

    private static void DropHomeNav(Home home)
    {
        if (home.Nav.valid) home.Nav.Remove();
        // Resetting to default makes valid read false, which is what makes SpawnHomePatchwork
        // rebuild the mesh.
        home.Nav = default;
    }

    private bool HomeIsDark(int cell) => homes.TryGetValue(cell, out Home home) && home.Dark;

    // --- Hiding in a wardrobe ------------------------------------------------

    private void GoIntoHiding(GameNetcodeStuff.PlayerControllerB player, int index)
    {
        int cell = HomeAt(player.transform.position);
        // Refuses if the player is already hiding, outside a home, or gives an index past the
        // wardrobe list; the checks that follow also refuse during animations, fades or a hunt.
        if (cell < 0 || Hiding || !homes.TryGetValue(cell, out Home home) || index >= home.Wardrobes.Count) return;
        if (player.inSpecialInteractAnimation || player.isClimbingLadder || player.inAnimationWithEnemy != null
            || player.isGrabbingObjectAnimation || player.isPlayerDead || fading || home.Hunted) return;
        HomeWardrobe wardrobe = home.Wardrobes[index];
        // goingIntoHiding stays true for the length of the fade. It is cleared in the callback,
        // and also by OpenFrontDoor and LetTheDarkPass.
        goingIntoHiding = true;
        FadeThrough(() =>
        {
            goingIntoHiding = false;
            // The wardrobe may have been destroyed during the fade; in that case hiding never
            // starts.
            if (wardrobe.Root == null) return;
            hideCell = cell;
            hideIndex = index;
            if (!player.isCrouching) player.Crouch(true);
            Move(player, HideSpot(wardrobe), wardrobe.Root.eulerAngles.y, true, MoveKind.Snap);
            player.inSpecialInteractAnimation = true;
            player.clampLooking = true;
            // The view is locked within 50° up and down and 60° to either side, around the
            // wardrobe's yaw.
            player.minVerticalClamp = 50f;
            player.maxVerticalClamp = -50f;
            player.horizontalClamp = 60f;
            player.UpdateSpecialAnimationValue(true, (short)wardrobe.Root.eulerAngles.y, 0f, false);
        }, 0f, false, 0f, false);
    }

    private void ComeOutOfHiding(GameNetcodeStuff.PlayerControllerB player)
    {
        if (fading) return;
        // The wardrobe is read before the fade, because StopHiding in the callback clears the
        // indices HiddenIn needs.
        HomeWardrobe wardrobe = HiddenIn();
        FadeThrough(() =>
        {
            StopHiding(player);
            if (wardrobe == null || wardrobe.Root == null) return;
            if (player.isCrouching) player.Crouch(false);
            // The player comes out 0.85 m in front of the wardrobe along its local +z and 0.02 m
            // up; StopHiding has already run even if the wardrobe is gone.
            Vector3 outside = wardrobe.Root.TransformPoint(new Vector3(0f, 0.02f, 0.85f));
            Move(player, outside, wardrobe.Root.eulerAngles.y, true, MoveKind.Snap);
        }, 0f, false, 0f, false);
    }

    private void StopHiding(GameNetcodeStuff.PlayerControllerB player)
    {
        // State is cleared even when there is no player. The camera is re-centred only if the look
        // was clamped.
        hideCell = hideIndex = -1;
        if (player == null) return;
        player.inSpecialInteractAnimation = false;
        if (player.clampLooking && player.gameplayCamera != null)
            player.gameplayCamera.transform.localEulerAngles = Vector3.zero;
        player.clampLooking = false;
        player.UpdateSpecialAnimationValue(false, 0, 0f, false);
    }

    private HomeWardrobe HiddenIn()
    {
        // Returns null when nobody is hiding, the home is missing, or the index is past the list.
        if (!Hiding || !homes.TryGetValue(hideCell, out Home home) || hideIndex >= home.Wardrobes.Count) return null;
        return home.Wardrobes[hideIndex];
    }

    private static Vector3 HideSpot(HomeWardrobe wardrobe) =>
        wardrobe.Root.TransformPoint(new Vector3(0f, 0.305f, -0.02f));

    private static void PinInWardrobe(GameNetcodeStuff.PlayerControllerB player, HomeWardrobe wardrobe) =>
        player.transform.SetPositionAndRotation(HideSpot(wardrobe), Quaternion.Euler(0f, wardrobe.Root.eulerAngles.y, 0f));

    private void UpdateHiding(GameNetcodeStuff.PlayerControllerB player)
    {
        if (!Hiding || player == null) return;
        HomeWardrobe wardrobe = HiddenIn();
        // Hiding ends when the visit is gone, the player dies or loses control, an enemy grabs
        // them, or the wardrobe is destroyed; otherwise the player is pinned again this frame.
        if (visit == null || player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null
            || wardrobe == null || wardrobe.Root == null)
        {
            StopHiding(player);
            return;
        }
        PinInWardrobe(player, wardrobe);
    }

    private void LateUpdateHiding(GameNetcodeStuff.PlayerControllerB player)
    {
        // Needs no Hiding check, since HiddenIn is null when nobody is hiding. Pinning again late
        // overrides movement from earlier in the frame, and the tip is rewritten every frame.
        HomeWardrobe wardrobe = HiddenIn();
        if (wardrobe == null || wardrobe.Root == null) return;
        PinInWardrobe(player, wardrobe);
        player.cursorTip.text = "Get out : [" + InteractKey() + "]";
    }

    // --- Sounds --------------------------------------------------------------

    private void PlayHomeSound(Vector3 at, AudioClip clip, float volume, float pitch, float reach)
    {
        // A 3D one-shot at full volume within 2 m that falls linearly to silence at reach. The
        // holder lives for clip.length / pitch + 0.2 s, because lower pitch plays longer: 4.6 s at
        // 0.9 lasts about 5.31 s.
        GameObject holder = new("HomeSound");
        holder.transform.position = at;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = reach;
        source.dopplerLevel = 0f;
        source.pitch = pitch;
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.PlayOneShot(clip, volume);
        Destroy(holder, clip.length / pitch + 0.2f);
    }

    private void PlayHomeSoundFor(Vector3 at, AudioClip clip, float volume, float pitch, float reach, float seconds)
    {
        // Plays the clip through the source's own clip and volume rather than PlayOneShot, so
        // StopSoundAfter can fade it after the given seconds.
        GameObject holder = new("HomeSound");
        holder.transform.position = at;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = reach;
        source.dopplerLevel = 0f;
        source.pitch = pitch;
        source.volume = volume;
        source.clip = clip;
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.Play();
        StartCoroutine(StopSoundAfter(source, seconds));
    }

    /// <summary>
    /// Waits the given time, then fades linearly from the current volume to zero over 0.25 s and
    /// destroys the holder. A source destroyed early ends both loops.
    /// </summary>
    private static IEnumerator StopSoundAfter(AudioSource source, float seconds)
    {
        float time = 0f;
        while (time < seconds && source != null)
        {
            yield return null;
            time += Time.deltaTime;
        }
        float from = source != null ? source.volume : 0f;
        time = 0f;
        while (time < 0.25f && source != null)
        {
            source.volume = Mathf.Lerp(from, 0f, time / 0.25f);
            yield return null;
            time += Time.deltaTime;
        }
        if (source != null) Destroy(source.gameObject);
    }

    // A door creak: irregular ticks, at a rate that wanders, ringing three
    // damped resonators.
    private static AudioClip MakeCreak(int seed, float seconds)
    {
        // Simulates sample by sample. Ticks arrive at 14–84 per second as Perlin noise wanders,
        // and each tick kicks three damped oscillators at 520, 1380 and 190 Hz. Velocity is
        // updated before position, which keeps them stable. The seed fixes both the noise and the
        // random kicks, so the same seed always gives the same clip.
        int samples = (int)(Rate * seconds);
        float[] data = new float[samples];
        System.Random rng = new(seed * 977);
        const float step = 1f / Rate;
        const float high = 2f * Mathf.PI * 520f;
        const float higher = 2f * Mathf.PI * 1380f;
        const float low = 2f * Mathf.PI * 190f;
        float highAt = 0f, highSpeed = 0f;
        float higherAt = 0f, higherSpeed = 0f;
        float lowAt = 0f, lowSpeed = 0f;
        double tickPhase = 0d;
        // A tiny starting peak keeps the normalizing divide away from zero.
        float peak = 0.0001f;
        for (int n = 0; n < samples; n++)
        {
            float t = n * step;
            float along = t / seconds;
            float ticksPerSecond = 14f + 70f * Mathf.PerlinNoise(t * 1.3f, seed * 3.1f);
            tickPhase += ticksPerSecond * step;
            float kick = 0f;
            // tickPhase gathers ticksPerSecond × step per sample; at 40 ticks per second, a tick
            // fires about every Rate/40 samples, each with a random strength of 0.5–1.
            if (tickPhase >= 1d)
            {
                tickPhase--;
                kick = 0.5f + (float)rng.NextDouble() * 0.5f;
            }
            highSpeed += (-high * high * highAt - 0.036f * high * highSpeed) * step + kick * high * 0.6f;
            highAt += highSpeed * step;
            higherSpeed += (-higher * higher * higherAt - 0.06f * higher * higherSpeed) * step + kick * higher * 0.25f;
            higherAt += higherSpeed * step;
            lowSpeed += (-low * low * lowAt - 0.1f * low * lowSpeed) * step + kick * low * 0.8f;
            lowAt += lowSpeed * step;
            // Rises as a square root over the first eighth, falls over the last fifth, and wobbles
            // between 0.6 and 1. At along 0.05 the rise is √0.4 ≈ 0.63; at along 0.9 the fall is
            // 0.5.
            float envelope = Mathf.Sqrt(Mathf.Clamp01(along * 8f)) * Mathf.Clamp01((1f - along) * 5f)
                * (0.6f + 0.4f * Mathf.PerlinNoise(t * 3f, seed));
            float sample = (highAt * 0.6f + higherAt * 0.3f + lowAt * 0.5f) * envelope;
            data[n] = sample;
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        // Scales the loudest sample to 0.8.
        for (int n = 0; n < samples; n++) data[n] = data[n] / peak * 0.8f;
        AudioClip clip = AudioClip.Create($"BagHomeCreak{seed}", samples, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // One second: a falling thud, a knock, a crack of noise and a short rattle.
    private static AudioClip MakeSlam()
    {
        int samples = Rate;
        float[] data = new float[samples];
        System.Random rng = new(77);
        float peak = 0.0001f;
        for (int n = 0; n < samples; n++)
        {
            float t = n / (float)Rate;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            // The thud's frequency term (58 − 20t)·t falls over time and decays at e^(−7t). The
            // knock and crack decay far faster, and the rattle is noise pulsed at 31 Hz.
            float thud = Mathf.Sin(2f * Mathf.PI * (58f - 20f * t) * t) * Mathf.Exp(-t * 7f);
            float knock = Mathf.Sin(2f * Mathf.PI * 240f * t) * Mathf.Exp(-t * 26f) * 0.6f;
            float crack = noise * Mathf.Exp(-t * 60f) * 0.7f;
            float rattle = noise * Mathf.Exp(-t * 9f) * 0.12f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 31f * t));
            float sample = thud + knock + crack + rattle;
            data[n] = sample;
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        // The fixed seed 77 gives the same slam every time, scaled so its loudest sample is 0.9.
        for (int n = 0; n < samples; n++) data[n] = data[n] / peak * 0.9f;
        AudioClip clip = AudioClip.Create("BagHomeSlam", samples, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // Three seconds of mains hum sagging from 120 Hz down to 28 Hz as it dies.
    private static AudioClip MakePowerDown()
    {
        int samples = Rate * 3;
        float[] data = new float[samples];
        double phase = 0d;
        float peak = 0.0001f;
        for (int n = 0; n < samples; n++)
        {
            float t = n / (float)Rate;
            float along = t / 3f;
            // √along front-loads the drop: at 0.75 s, along is 0.25, √ is 0.5, giving 74 Hz.
            float frequency = Mathf.Lerp(120f, 28f, Mathf.Sqrt(along));
            // Accumulating phase instead of using frequency × t keeps the wave continuous while
            // the pitch slides.
            phase += frequency / Rate;
            float angle = (float)(phase * 2d * Math.PI);
            // Adds 2nd and 3rd harmonics. Amplitude sags as (1 − along)^1.6, after a 1/30 s
            // ramp-in that keeps the start from clicking.
            float sample = (Mathf.Sin(angle) + 0.35f * Mathf.Sin(angle * 2f) + 0.15f * Mathf.Sin(angle * 3f))
                * Mathf.Pow(1f - along, 1.6f) * Mathf.Clamp01(t * 30f);
            data[n] = sample;
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        for (int n = 0; n < samples; n++) data[n] = data[n] / peak * 0.7f;
        AudioClip clip = AudioClip.Create("BagHomePowerDown", samples, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private sealed partial class PatchworkVisit
    {
        /// <summary>
        /// State shared by the visit's callbacks; wall is set only after SpawnHomePatchwork's guard
        /// passes.
        /// </summary>
        public Home home;
        public int cell;
        public PocketDimension owner;
        public Transform wall;
    }
}
