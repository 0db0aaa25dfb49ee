/*
 * Handles a player's time in a fabric home: the dark passing, being caught in it, hiding in a
 * wardrobe, a stalker walking in on a nav mesh, short-lived sound objects, generated sound clips
 * and lazily made furniture materials. Hiding state lives in hideCell and hideIndex: GoIntoHiding
 * sets them inside a fade callback, HiddenIn reads them, and StopHiding resets them to -1. Each
 * frame UpdateHiding and then LateUpdateHiding pin the player to the wardrobe's spot. Shared flags
 * such as doomed and goingIntoHiding gate the entry points, so a fade or a catch in progress
 * blocks new moves.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Ends a home's hunt: it clears the home's dark flags, sets its lights to 0.03, relights the
    /// glowstick and cuts any breathing voice. It then puts back each glow renderer's stored
    /// material and turns every void renderer white; renderers destroyed since being recorded are
    /// skipped.
    /// </summary>
    private void LetTheDarkPass(Home home)
    {
        home.Black = false;
        home.Hunted = false;
        home.Passed = true;
        // Clearing goingIntoHiding here also covers a hiding fade that began before the dark
        // passed.
        doomed = goingIntoHiding = false;
        SetHomeLights(home, 0.03f);
        SetGlowstick(home, true);
        StopBreathing();
        foreach ((Renderer renderer, Material original) in home.Glows)
        {
            if (renderer != null) renderer.sharedMaterial = original;
        }
        foreach (Renderer renderer in home.Voids)
        {
            if (renderer != null) renderer.sharedMaterial = homeVoidWhite;
        }
    }

    // A hunt that ends before it can: out in the dark with nowhere to hide.
    private IEnumerator Taken(PlayerControllerB player)
    {
        // doomed is set first so that GoIntoHiding refuses to start once the catch has begun.
        doomed = true;
        StopBreathing();
        Plugin.Log.LogInfo("Caught out in the fabric home's dark.");
        if (demonClip != null) PlayDemon(demonClip);
        if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        // The 1.4 second pause lets the scream and shake play before the outcome, and any of the
        // checks that follow may end it early.
        yield return StartCoroutine(Wait(1.4f));
        // Another player, a dead one or a destroyed one stops the catch here, and only the local
        // player goes further.
        if (player == null || player.isPlayerDead || WheelController.LocalPlayer != player) yield break;
        if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
        if (Seated) StandUp(player, false);
        StartOfRound round = StartOfRound.Instance;
        // Players are never killed in orbit or with no round; they are sent back to the room once
        // any running fade has finished.
        if (round == null || round.inShipPhase)
        {
            while (fading) yield return null;
            TakenInOrbit(player);
            yield break;
        }
        // This passes 1 when more than one ragdoll entry exists and 0 otherwise.
        int owner = round != null && round.playerRagdolls != null && round.playerRagdolls.Count > 1 ? 1 : 0;
        // The push points mostly backward and upward with up to 0.5 of random jitter, and is then
        // normalized and scaled so the body is thrown at a speed of 14.
        Vector3 push = (Random.insideUnitSphere * 0.5f - player.transform.forward + Vector3.up * 0.7f).normalized * 14f;
        // Any exception from the blood effect is swallowed so that the kill still happens.
        try { player.DropBlood(Vector3.up, true); }
        catch
        {
        }
        player.KillPlayer(push, true, CauseOfDeath.Mauling, owner);
        yield return null; // Let the ragdoll register its own death.
        yield return null;
        while (fading) yield return null; // Give back only after the ending, so a sent ghost wakes in the home.
        // If the kill did not take and the player is still alive and local, they are sent back to
        // the room as a fallback.
        if (player != null && !player.isPlayerDead && WheelController.LocalPlayer == player) TakenInOrbit(player);
    }

    // A player taken in the dark keeps their life; they are back in the room.
    private void TakenInOrbit(PlayerControllerB player)
    {
        // A player outside every home is left where they are, and nothing is faded.
        int cell = HomeAt(player.transform.position);
        if (cell < 0) return;
        Plugin.Log.LogInfo("Taken in the fabric home's dark, but no one can die here: back to the room.");
        FadeThrough(() =>
        {
            // Inside the fade callback the seat, the hiding state and the crouch are all undone
            // before the snap, so the player arrives standing at the room's spawn point, and
            // doomed is cleared only then.
            if (Seated) StandUp(player, false);
            if (Hiding) StopHiding(player);
            if (player.isCrouching) player.Crouch(false);
            Move(player, SpawnPoint(cell), SpawnFacing, true, MoveKind.Snap);
            doomed = false;
        }, 0f, true, 5f);
    }

    // A voice under a threat, started `from` seconds into the clip.
    private AudioSource PlayBreathing(AudioClip clip, float from)
    {
        // The object survives scene loads, so a voice that started before a load keeps playing.
        GameObject gameObject = new("BagHomeBreathing");
        DontDestroyOnLoad(gameObject);
        AudioSource voice = gameObject.AddComponent<AudioSource>();
        // A spatialBlend of 0 makes the voice 2D, so it sounds the same wherever the listener
        // stands.
        voice.spatialBlend = 0f;
        voice.bypassReverbZones = true;
        voice.clip = clip;
        voice.volume = 1f;
        if (sfxMixer != null) voice.outputAudioMixerGroup = sfxMixer;
        // The start time is kept between 0 and 0.1 seconds before the end: for a 3 second clip, a
        // `from` of 5 becomes 2.9.
        voice.time = Mathf.Clamp(from, 0f, Mathf.Max(0f, clip.length - 0.1f));
        voice.Play();
        // The object destroys itself 0.5 seconds after the rest of the clip finishes; with a 3
        // second clip started at 1 second, that is after 2.5 seconds.
        Object.Destroy(gameObject, clip.length - voice.time + 0.5f);
        return voice;
    }

    private void StopBreathing()
    {
        // Destroying the object also stops the sound, and nulling the field lets repeated calls do
        // nothing.
        if (breathing != null) Destroy(breathing.gameObject);
        breathing = null;
    }

    /// <summary>
    /// A 2D scream that lasts through scene loads and is destroyed 0.5 seconds after the clip ends.
    /// </summary>
    private void PlayDemon(AudioClip clip)
    {
        GameObject gameObject = new("BagHomeDemon");
        DontDestroyOnLoad(gameObject);
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.bypassReverbZones = true;
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.PlayOneShot(clip);
        Destroy(gameObject, clip.length + 0.5f);
    }

    /// <summary>
    /// Sends the player from the doorway back to their home's spawn point. The guard refuses while
    /// a fade or a swallow is running, when the player is dead or held by an enemy, or when they
    /// stand in no home.
    /// </summary>
    private void GoThroughDoorway(PlayerControllerB player)
    {
        int cell = HomeAt(player.transform.position);
        if (cell < 0 || fading || swallowing || player.isPlayerDead || player.inAnimationWithEnemy != null) return;
        FadeThrough(() =>
        {
            if (Hiding) StopHiding(player);
            if (player.isCrouching) player.Crouch(false);
            Move(player, SpawnPoint(cell), SpawnFacing, true, MoveKind.Snap);
        }, 0.5f, false, 0f);
    }

    // The friend walks in from the back of the home and downstage to your front door.
    private void SpawnHomePatchwork(Home home, int cell, float inBy)
    {
        // `wall` is assigned but only the field is checked; a home that already has a hunter gets
        // no second one.
        Transform wall = home.FrontWall;
        if (home.Root == null || home.FrontWall == null || home.Hunter != null) return;
        // Maps a distance along the home root's local z axis to a world point: `at` is 3.2 behind
        // the door, `threshold` is the doorway and `spot` lies BagOpenFor along the same line.
        Vector3 unseen(float z) => home.Root.TransformPoint(new Vector3(0f, 0f, z));
        Vector3 at = unseen(-3.2f), threshold = unseen(0f), spot = unseen(BagOpenFor);
        // The nav mesh is built before the stalker exists because UseNavMesh is set on it below.
        BuildHomeNav(home, cell);
        int layer = RoomLayer;
        GameObject folk = Group(home.Root, "Patchwork", Vector3.zero, 0f, layer); // its room's scale on its own anchor.
        // Dividing by HomeScale cancels the home root's scale, so the stalker keeps its normal
        // size under a scaled parent.
        folk.transform.localScale = Vector3.one / HomeScale;
        Vector3 ahead = spot - at;
        // The world yaw from `at` toward `spot`, minus the group's own yaw, gives a local angle: a
        // path along world +z with the group turned 90 degrees gives -90.
        float face = Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg - folk.transform.eulerAngles.y; // now in its own yard.
        StalkerWalk hunter = BuildStalker(folk, folk.transform.InverseTransformPoint(at), face, layer);
        hunter.Stalks = true;
        // Only colliders on the room layer count as walls for the stalker.
        hunter.WallMask = 1 << layer;
        hunter.Scream = () => monsterScreamClip;
        hunter.UseNavMesh = true;
        hunter.OnlyLocal = true;
        hunter.DoorAt = threshold;
        // The stalker thinks it is inside only while HomeAt puts a point in this same cell.
        hunter.InHere = point => HomeAt(point) == cell;
        hunter.IsHidden = HidesFromHere;
        hunter.RoamSpot = RoamSpot;
        hunter.Caught = PatchworkCaught;
        hunter.EnterBy = inBy;
        // It walks in through the doorway to the spot; HunterOut stores the same path reversed, so
        // leaving retraces it back to `at`.
        hunter.ComeIn([threshold, spot]);
        home.Hunter = hunter;
        home.HunterOut = [spot, threshold, at];
        Plugin.Log.LogInfo("Patchwork has come into the fabric home.");
    }

    // He weaves his way through the patchwork rooms once its nav mesh is built.
    private void BuildHomeNav(Home home, int cell)
    {
        // Any earlier mesh for this home is removed first, so rebuilding never stacks two meshes.
        DropHomeNav(home);
        try
        {
            // The box is raised 2 metres above the home's centre and spans 38.32 by 8 by 29.74.
            Vector3 center = HomeCenter(cell) + new Vector3(0f, 2f, 0f);
            Vector3 size = new(38.32f, 8f, 29.74f);
            List<NavMeshBuildSource> sources = [];
            // Colliders moved this frame are synced first so that the collected geometry matches
            // where they are now.
            Physics.SyncTransforms();
            NavMeshBuilder.CollectSources(new Bounds(center, size), 1 << RoomLayer,
                NavMeshCollectGeometry.PhysicsColliders, 0, [], sources); // their own layer, so the cube stays out.
            // Agent type 0's settings are copied and then given their own radius, height, climb
            // and slope.
            NavMeshBuildSettings settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.45f; settings.agentHeight = 2f; settings.agentClimb = 0.3f;
            settings.agentSlope = 40f;
            // The build bounds are centred at the origin and placed at `center` with no rotation,
            // so the box stays lined up with the world axes.
            NavMeshData data = NavMeshBuilder.BuildNavMeshData(settings, sources, new Bounds(Vector3.zero, size), center, Quaternion.identity);
            if (data != null) home.Nav = NavMesh.AddNavMeshData(data);
        }
        catch (System.Exception exception)
        {
            // After a failure home.Nav stays at the default that DropHomeNav left, so it reads as
            // not valid.
            Plugin.Log.LogWarning("Couldn't build the fabric home's nav mesh: " + exception.Message);
        }
    }

    private static void DropHomeNav(Home home)
    {
        // Resetting to default means a second drop, or a later valid check, sees no mesh.
        if (home.Nav.valid) home.Nav.Remove();
        home.Nav = default;
    }

    // One home's lights: off, so everything in it counts as dark.
    private bool HomeIsDark(int cell) => homes.TryGetValue(cell, out Home home) && home.Dark;

    private void GoIntoHiding(PlayerControllerB player, int index)
    {
        int cell = HomeAt(player.transform.position);
        // The player must be in a home that has a wardrobe at this index and must not already be
        // hiding.
        if (cell < 0 || Hiding || !homes.TryGetValue(cell, out Home home) || index >= home.Wardrobes.Count) return;
        // Hiding is refused during a special animation, on a ladder, when held by an enemy, while
        // grabbing, when dead, once doomed, during a fade, or while this home is being hunted.
        if (player.inSpecialInteractAnimation || player.isClimbingLadder || player.inAnimationWithEnemy != null
            || player.isGrabbingObjectAnimation || player.isPlayerDead || doomed || fading || home.Hunted) return;
        HomeWardrobe wardrobe = home.Wardrobes[index];
        // goingIntoHiding marks the fade in progress, and the callback clears it first so that an
        // early return cannot leave it set.
        goingIntoHiding = true;
        FadeThrough(() =>
        {
            goingIntoHiding = false;
            // A wardrobe destroyed during the fade cancels the hide, and the hide indices stay
            // unset.
            if (wardrobe.Root == null) return;
            hideCell = cell;
            hideIndex = index;
            if (!player.isCrouching) player.Crouch(true);
            // Snap onto the interior spot rather than stepping in through the door with the parent's rig.
            Move(player, HideSpot(wardrobe), wardrobe.Root.eulerAngles.y, true, MoveKind.Snap);
            // With the special interact flag set, the look clamp below holds: a 60 degree
            // horizontal limit and vertical limits of 50 and -50.
            player.inSpecialInteractAnimation = true;
            player.clampLooking = true;
            player.minVerticalClamp = 50f;
            player.maxVerticalClamp = -50f;
            player.horizontalClamp = 60f;
            // The yaw is from 0 to 360, so it fits in a short.
            player.UpdateSpecialAnimationValue(true, (short)wardrobe.Root.eulerAngles.y, 0f, false);
        }, 0f, false, 0f);
    }

    private void ComeOutOfHiding(PlayerControllerB player)
    {
        if (fading) return;
        // The wardrobe is captured before the fade because StopHiding resets the indices, after
        // which HiddenIn returns null.
        HomeWardrobe inside = HiddenIn();
        FadeThrough(() =>
        {
            StopHiding(player);
            if (inside == null || inside.Root == null) return;
            if (player.isCrouching) player.Crouch(false);
            // The exit point is 0.85 in front of the wardrobe on its local z axis and 0.02 up, so
            // the player lands facing the same way as the wardrobe.
            Vector3 door = inside.Root.TransformPoint(new Vector3(0f, 0.02f, 0.85f));
            Move(player, door, inside.Root.eulerAngles.y, true, MoveKind.Snap);
        }, 0f, false, 0f);
    }

    private void StopHiding(PlayerControllerB player)
    {
        // The indices are reset and the breathing stopped even when the player is null, so the
        // hiding state always ends.
        hideCell = hideIndex = -1;
        StopBreathing();
        if (player == null) return;
        player.inSpecialInteractAnimation = false;
        // The camera's local rotation is zeroed only when the look was clamped, so any tilt left
        // from inside the wardrobe is dropped.
        if (player.clampLooking && player.gameplayCamera != null)
            player.gameplayCamera.transform.localEulerAngles = Vector3.zero;
        player.clampLooking = false;
        player.UpdateSpecialAnimationValue(false, (short)0, 0f, false);
    }

    private HomeWardrobe HiddenIn()
    {
        // This returns null when not hiding, when the stored cell has no home, or when the index
        // is past the home's wardrobe list.
        return Hiding && homes.TryGetValue(hideCell, out Home home) && hideIndex < home.Wardrobes.Count
            ? home.Wardrobes[hideIndex] : null;
    }

    // Crouched inside the cabinet, head raised to see out the opening.
    private static Vector3 HideSpot(HomeWardrobe wardrobe)
    {
        // The offset is in the wardrobe's local space: 0.305 up and 0.02 back from its root.
        return wardrobe.Root.TransformPoint(new Vector3(0f, 0.305f, -0.02f));
    }

    // Also re-pinned after the suit's own holding code runs, or it wins the frame.
    private static void PinInWardrobe(PlayerControllerB player, HomeWardrobe wardrobe)
    {
        // Only the wardrobe's yaw is used, so a tilted wardrobe still leaves the player upright.
        player.transform.SetPositionAndRotation(HideSpot(wardrobe), Quaternion.Euler(0f, wardrobe.Root.eulerAngles.y, 0f));
    }

    private void UpdateHiding(PlayerControllerB player)
    {
        if (!Hiding || player == null) return;
        HomeWardrobe wardrobe = HiddenIn();
        // Hiding ends on its own when the visit is gone, the player dies or loses control, an
        // enemy grabs them, or the wardrobe disappears; otherwise the player is pinned in place.
        if (visit == null || player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null || wardrobe == null || wardrobe.Root == null) StopHiding(player);
        else PinInWardrobe(player, wardrobe);
    }

    // Written over the player's own line last, so nothing rewrites it.
    private void LateUpdateHiding(PlayerControllerB player)
    {
        HomeWardrobe wardrobe = HiddenIn();
        if (wardrobe == null || wardrobe.Root == null) return;
        PinInWardrobe(player, wardrobe);
        // The exit prompt is rewritten every late frame with the current interact key.
        player.cursorTip.text = "Get out : [" + InteractKey() + "]";
    }

    // A one-shot in the home, heard out to `reach`.
    private void PlayHomeSound(Vector3 at, AudioClip clip, float volume, float pitch, float reach)
    {
        // The sound is 3D with linear falloff, full volume within 2 metres and silent past
        // `reach`, with Doppler turned off.
        GameObject soundSource = new("HomeSound") { transform = { position = at } };
        AudioSource voice = soundSource.AddComponent<AudioSource>();
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.minDistance = 2f;
        voice.maxDistance = reach;
        voice.dopplerLevel = 0f;
        voice.pitch = pitch;
        if (sfxMixer != null) voice.outputAudioMixerGroup = sfxMixer;
        voice.PlayOneShot(clip, volume);
        // Pitch changes how long a clip plays, so the lifetime is length divided by pitch plus
        // 0.2: a 2 second clip at pitch 2 lives 1.2 seconds.
        Object.Destroy(soundSource, clip.length / pitch + 0.2f);
    }

    /// <summary>
    /// Like PlayHomeSound, but the clip plays as a normal source and is cut after `seconds` by
    /// StopSoundAfter rather than by its length.
    /// </summary>
    private void PlayHomeSoundFor(Vector3 at, AudioClip clip, float volume, float pitch, float reach, float seconds)
    {
        GameObject soundObject = new("HomeSound") { transform = { position = at } };
        AudioSource voice = soundObject.AddComponent<AudioSource>();
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.minDistance = 2f;
        voice.maxDistance = reach;
        voice.dopplerLevel = 0f;
        voice.pitch = pitch;
        voice.volume = volume;
        voice.clip = clip;
        if (sfxMixer != null) voice.outputAudioMixerGroup = sfxMixer;
        voice.Play();
        StartCoroutine(StopSoundAfter(voice, seconds));
    }

    private static IEnumerator StopSoundAfter(AudioSource source, float seconds)
    {
        float time = 0f;
        // Frame times are added up until `seconds` have passed, and the loop ends early if the
        // source is destroyed.
        while (time < seconds && source != null)
        {
            yield return null;
            time += Time.deltaTime;
        }
        // The fade starts from the current volume and eases to zero over 0.25 seconds before the
        // object is destroyed.
        float from = source != null ? source.volume : 0f;
        time = 0f;
        while (time < 0.25f && source != null) // a short ease, so a long ember fades out instead of stopping short
        {
            source.volume = Mathf.Lerp(from, 0f, time / 0.25f);
            yield return null;
            time += Time.deltaTime;
        }
        if (source != null) Destroy(source.gameObject);
    }

    // A wood floor creaking under a weight that shifts: a low tone carrying the
    // warp of the board, a second sounding higher with the warp finer, and a third
    // resonance catching as each grain slips past; the snap rate drifts, which
    // is what makes it read as wood taking a step rather than a sample repeating.
    private static AudioClip MakeCreak(int seed, float seconds)
    {
        const int rate = 44100;
        // The sample count is the sample rate times the length: 0.5 seconds gives 22050 samples.
        int samples = (int)(rate * seconds);
        float[] data = new float[samples];
        // The seeded generator makes a given seed always produce the same creak.
        System.Random random = new(seed * 977);
        float dt = 1f / rate;
        // Two partials: a plank's warp carries several rates at once.
        const float k1 = 3267.2563f;
        const float k2 = 8670.796f;
        float x1 = 0f, v1 = 0f, x2 = 0f, v2 = 0f;
        float noise = 0f, noiseV = 0f;
        double phase = 0d;
        float peak = 0.0001f;
        // Three damped oscillators are stepped by updating velocity, then position, and are kicked
        // only on snaps.
        for (int i = 0; i < samples; i++)
        {
            float time = i * dt;
            float u = time / seconds;
            // The snap rate drifts as the weight shifts.
            float rate0 = 14f + 70f * Mathf.PerlinNoise(time * 1.3f, seed * 3.1f);
            phase += rate0 * dt;
            float snap = 0f;
            // The phase counts whole cycles, so each crossing of 1 fires one snap with a strength
            // from 0.5 to 1.
            if (phase >= 1d) // each grain of wood that slips past taps once
            {
                phase -= 1d;
                snap = 0.5f + (float)random.NextDouble() * 0.5f;
            }
            // The damping term 0.036 times k, as a fraction of the critical 2k, gives a damping
            // ratio of 0.018, so k1 rings a long time; the snap adds velocity scaled by k.
            v1 += (-k1 * k1 * x1 - 0.036f * k1 * v1) * dt + snap * k1 * 0.6f;
            x1 += v1 * dt;
            v2 += (-k2 * k2 * x2 - 0.06f * k2 * v2) * dt + snap * k2 * 0.25f;
            x2 += v2 * dt;
            // A third resonance by the same equation, more damped.
            const float kn = 1193.8053f;
            // kn gives about 190 Hz, and its 0.1 damping term dies out fastest of the three.
            noiseV += (-kn * kn * noise - 0.1f * kn * noiseV) * dt + snap * kn * 0.8f;
            noise += noiseV * dt;
            // Attack, hold, ease off; the end comes short of the clip's own edge.
            float env = Mathf.Sqrt(Mathf.Clamp01(u * 8f))
                      * Mathf.Clamp01((1f - u) * 5f)
                      * (0.6f + 0.4f * Mathf.PerlinNoise(time * 3f, seed));
            float value = (x1 * 0.6f + x2 * 0.3f + noise * 0.5f) * env;
            data[i] = value;
            peak = Mathf.Max(peak, Mathf.Abs(value));
        }
        // Each sample is divided by the loudest one so the peak sits at 0.8; peak starts at 0.0001
        // so a silent buffer is never divided by zero.
        for (int i = 0; i < samples; i++) data[i] = data[i] / peak * 0.8f;
        AudioClip clip = AudioClip.Create("BagHomeCreak" + seed, samples, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // A door taking its own weight: the frame slipping deep in the wood, warping
    // and settling into the jamb.
    private static AudioClip MakeSlam()
    {
        const int rate = 44100;
        // The clip is one second long, and the fixed seed 77 makes every call give the same slam.
        float[] data = new float[rate];
        System.Random random = new(77);
        float peak = 0.0001f;
        for (int i = 0; i < rate; i++)
        {
            float u = i / (float)rate;
            float n = (float)random.NextDouble() * 2f - 1f; // one source for the noise
            // The frame dropping: a low slide under one deep knock, a squeeze
            // into the jamb as it settles, and a smack once it is home.
            float base0 = Mathf.Sin(2f * Mathf.PI * (58f - 20f * u) * u) * Mathf.Exp(-u * 7f);
            // The 240 Hz squeeze dies far faster than the base, and the noise smack faster still.
            float settle = Mathf.Sin(2f * Mathf.PI * 240f * u) * Mathf.Exp(-u * 26f) * 0.6f;
            float smack = n * Mathf.Exp(-u * 60f) * 0.7f;
            // Grain giving way all at once, fading just as the base finds home.
            float warp = n * Mathf.Exp(-u * 9f) * 0.12f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 31f * u));
            float value = base0 + settle + smack + warp;
            data[i] = value;
            peak = Mathf.Max(peak, Mathf.Abs(value));
        }
        // The peak is scaled to 0.9.
        for (int i = 0; i < rate; i++) data[i] = data[i] / peak * 0.9f;
        AudioClip clip = AudioClip.Create("BagHomeSlam", rate, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // A circuit with a fault in it: the hum walking down in pitch and level as
    // the mains give out.
    private static AudioClip MakePowerDown()
    {
        const int rate = 44100;
        // 3 seconds at 44100 gives 132300 samples.
        const int samples = (int)(rate * 3f);
        float[] data = new float[samples];
        double phase = 0;
        float peak = 0.0001f;
        for (int i = 0; i < samples; i++)
        {
            float time = i / (float)rate;
            float u = time / 3f;
            // The square root makes the pitch fall fast at first: a quarter of the way in it is
            // already at 74 Hz, halfway from 120 to 28.
            float freq = Mathf.Lerp(120f, 28f, Mathf.Sqrt(u));
            // Frequency is added in cycles per sample, so a changing pitch stays smooth without
            // jumps in phase.
            phase += freq / rate;
            float wave = (float)(phase * 2d * System.Math.PI);
            // The hum goes first, then only the deep tone is left under it
            float env = Mathf.Pow(1f - u, 1.6f)
                * Mathf.Clamp01(time * 30f);
            // The second and third harmonics at 0.35 and 0.15 add body to the base tone, and the
            // result is scaled to a 0.7 peak below.
            float value = (Mathf.Sin(wave) + 0.35f * Mathf.Sin(wave * 2f) + 0.15f * Mathf.Sin(wave * 3f)) * env;
            data[i] = value;
            peak = Mathf.Max(peak, Mathf.Abs(value));
        }
        for (int i = 0; i < samples; i++) data[i] = data[i] / peak * 0.7f;
        AudioClip clip = AudioClip.Create("BagHomePowerDown", samples, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private void EnsureHomeFurnitureMaterials()
    {
        // Only the first material is checked; all the others are made in the same pass, so a
        // non-null sofa means the whole set exists.
        if (homeSofa != null) return;
        // Every material is built on the shader of the `fabric` material, which must be set before
        // the first call.
        Shader shader = fabric.shader;
        Material M(string name, Color c, float smooth) => NewMaterial(shader, name, null, c, smooth);
        homeSofa = M("BagHomeSofa", new Color(0.71f, 0.64f, 0.53f), 0.1f);
        homeOak = M("BagHomeOak", new Color(0.62f, 0.46f, 0.31f), 0.35f);
        homeCounter = M("BagHomeCounter", new Color(0.55f, 0.54f, 0.52f), 0.55f);
        homeCabinet = M("BagHomeCabinet", new Color(0.78f, 0.82f, 0.76f), 0.3f);
        homeBlack = M("BagHomeBlack", new Color(0.05f, 0.05f, 0.05f), 0.4f);
        homeScreen = M("BagHomeScreen", new Color(0.02f, 0.025f, 0.03f), 0.9f);
        homePorcelain = M("BagHomePorcelain", new Color(0.95f, 0.95f, 0.94f), 0.8f);
        homeMirror = M("BagHomeMirror", new Color(0.62f, 0.68f, 0.72f), 0.95f);
        // Metallic is set only where the shader has that property.
        if (homeMirror.HasProperty("_Metallic")) homeMirror.SetFloat("_Metallic", 0.9f);
        homeDuvet = M("BagHomeDuvet", new Color(0.78f, 0.7f, 0.58f), 0.1f);
        homeSheet = M("BagHomeSheet", new Color(0.93f, 0.92f, 0.9f), 0.1f);
        homeTowel = M("BagHomeTowel", new Color(0.62f, 0.74f, 0.82f), 0.05f);
        homeRugA = M("BagHomeRugA", new Color(0.66f, 0.42f, 0.32f), 0.05f);
        homeRugB = M("BagHomeRugB", new Color(0.82f, 0.76f, 0.62f), 0.05f);
        homeLeaf = M("BagHomeLeaf", new Color(0.2f, 0.42f, 0.2f), 0.3f);
        homePot = M("BagHomePot", new Color(0.66f, 0.38f, 0.26f), 0.2f);
        homeShade = M("BagHomeShade", new Color(0.95f, 0.88f, 0.74f), 0.1f);
        if (homeShade.HasProperty("_EmissiveColor"))
        {
            // The shade glows at three times a warm colour, and any error from HDRP material
            // validation is swallowed so the set is still finished.
            homeShade.SetColor("_EmissiveColor", new Color(1f, 0.82f, 0.55f) * 3f);
            try { HDMaterial.ValidateMaterial(homeShade); }
            catch
            {
            }
        }
        // Dimmed is called after the emissive colour is set, so it works from the glowing shade.
        homeShadeDim = Dimmed(homeShade, "BagHomeShadeDim");
        homeShadeOff = M("BagHomeShadeOff", new Color(0.62f, 0.56f, 0.46f), 0.1f);
        homeToyA = M("BagHomeToyA", new Color(0.85f, 0.3f, 0.25f), 0.5f);
        homeToyB = M("BagHomeToyB", new Color(0.25f, 0.5f, 0.85f), 0.5f);
        homeToyC = M("BagHomeToyC", new Color(0.95f, 0.78f, 0.25f), 0.5f);
        homeVase = M("BagHomeVase", new Color(0.55f, 0.66f, 0.72f), 0.75f);
        homeStem = M("BagHomeStem", new Color(0.33f, 0.52f, 0.25f), 0.2f);
        homePetalPink = M("BagHomePetalPink", new Color(0.93f, 0.55f, 0.66f), 0.15f);
        homePetalCream = M("BagHomePetalCream", new Color(0.97f, 0.93f, 0.84f), 0.15f);
        homeBowlWood = M("BagHomeBowlWood", new Color(0.55f, 0.36f, 0.2f), 0.5f);
        homeBowlInside = M("BagHomeBowlInside", new Color(0.4f, 0.25f, 0.13f), 0.4f);
        homeApple = M("BagHomeApple", new Color(0.72f, 0.09f, 0.08f), 0.65f);
        homeOrange = M("BagHomeOrange", new Color(0.96f, 0.5f, 0.08f), 0.3f);
        homePear = M("BagHomePear", new Color(0.66f, 0.74f, 0.26f), 0.45f);
        homeBanana = M("BagHomeBanana", new Color(0.96f, 0.84f, 0.3f), 0.35f);
        homeGrape = M("BagHomeGrape", new Color(0.33f, 0.13f, 0.36f), 0.6f);
        homeFruitStalk = M("BagHomeFruitStalk", new Color(0.32f, 0.22f, 0.12f), 0.2f);
        homeSteel = M("BagHomeSteel", new Color(0.7f, 0.72f, 0.74f), 0.85f);
        if (homeSteel.HasProperty("_Metallic")) homeSteel.SetFloat("_Metallic", 0.8f);
        homeKettle = M("BagHomeKettle", new Color(0.86f, 0.85f, 0.8f), 0.7f);
        homeKettleWater = M("BagHomeKettleWater", new Color(0.45f, 0.6f, 0.7f), 0.95f);
        homeNotePaper = M("BagHomeNotePaper", new Color(0.99f, 0.9f, 0.42f), 0.05f);
        homeMagnet = M("BagHomeMagnet", new Color(0.8f, 0.15f, 0.12f), 0.6f);
        homeOakDark = M("BagHomeOakDark", new Color(0.48f, 0.34f, 0.22f), 0.4f);
    }
}
