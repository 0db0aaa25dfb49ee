/*
 * Runs several upkeep jobs of the pocket dimension: a per-visitor daily beer ration handed out
 * from room fridges, radio ads tied to it, moving dead bodies into bag rooms, a time-sliced build
 * queue, and snow-globe cabins. A beer request goes from RequestBeer to HostBeer, which spawns a
 * networked beer, counts it per sender and day, and replies so the requester's GrabBeer can pick
 * it up. Builds share a queue and the buildingNow field: BuildSoon queues, UpdateBuilds advances
 * the head by one slice, and BuildNow drains the queue first. UpdateCabins keeps occupied cabins
 * built and destroys those left empty for ten seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    internal bool IsInRoomOf(BeltBagItem bag, Vector3 point)
    {
        // A negative cell means the point is in no room, so the bag comparison is skipped.
        int cell = CellAt(point);
        return cell >= 0 && BagForCell(cell) == bag;
    }

    #region Beers

    /// <summary>
    /// Day stamp for beer counts, so counts read as zero once the day changes; falls back to 0 when
    /// the round or its stats are missing.
    /// </summary>
    private static int Today =>
        StartOfRound.Instance != null && StartOfRound.Instance.gameStats != null
            ? StartOfRound.Instance.gameStats.daysSpent
            : 0;

    /// <summary>
    /// myBeers is (day, count); a count stamped with another day reads as 0, e.g. (3, 2) on day 4
    /// gives 0.
    /// </summary>
    private int MyBeersToday => myBeers.Item1 == Today ? myBeers.Item2 : 0;

    /// <summary>
    /// Prepares the shared and fridge materials, then builds a bare can under parent on layer;
    /// TossEmpty uses it for the thrown empty.
    /// </summary>
    internal GameObject MakeBeerModel(GameObject parent, int layer)
    {
        EnsureMaterials();
        EnsureFridgeMaterials();
        return MakeCan(parent, layer);
    }

    /// <summary>
    /// The waiting flag and timestamp let UpdateBeerRequest drop an unanswered request. A client
    /// packs the cell into the low byte and the player's id into bits 8–15: cell 3 with player 2
    /// sends 0x203 = 515.
    /// </summary>
    private void RequestBeer(int cell, PlayerControllerB player)
    {
        waitingForBeer = true;
        beerAskedAt = Time.unscaledTime;
        if (IsRoomHost) HostBeer(cell, player, network != null ? network.LocalClientId : 0ul);
        else SendToHost(RoomMessage.WantBeer, (uint)cell | (player.playerClientId & 0xFFu) << 8);
    }

    /// <summary>The host's side: two beers a day per visitor.</summary>
    private void HostBeer(int cell, PlayerControllerB player, ulong sender)
    {
        // Decides whether the reply is a direct call or a network message; without a network
        // everything counts as local.
        bool fromHost = network == null || sender == network.LocalClientId;
        // A stored count only counts if stamped today: (2, 1) gives 1 on day 2 and 0 on day 3.
        int had = beersHad.TryGetValue(sender, out var mine) && mine.Item1 == Today ? mine.Item2 : 0;
        NetworkObject? beer = null;
        // A beer spawns only when the feature is on, the sender is under the limit, the cell has a
        // fridge and the beer prefab and properties are loaded; otherwise the refusal below runs.
        if (Enabled && had < BeersPerDay && fridges.TryGetValue(cell, out var fridge)
            && BeerItem.Prefab != null && BeerItem.Properties != null)
        {
            var instance = Object.Instantiate(BeerItem.Prefab, fridge.Spot,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            beer = instance.GetComponent<NetworkObject>();
            // A failed Spawn destroys the instance and nulls beer, so the sender is refused and
            // nothing is counted.
            try { beer.Spawn(destroyWithScene: false); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't hand out a beer: {e.Message}"); Object.Destroy(instance); beer = null; }
        }
        if (beer == null)
        {
            if (fromHost) NoBeerForYou();
            else SendTo(sender, RoomMessage.NoBeer, 0UL);
            return;
        }
        // The count rises only after a successful spawn.
        beersHad[sender] = (Today, had + 1);
        OpenFridge(cell);
        // Other clients open the same fridge through the relayed event.
        RelayEvent(RoomMessage.FridgeOpen, (uint)cell, ulong.MaxValue);
        HostBeerAd(cell);
        // The requester gets the network id rather than the object and looks it up itself in
        // GrabBeer.
        if (fromHost) ReceiveBeer(beer.NetworkObjectId);
        else SendTo(sender, RoomMessage.GiveBeer, beer.NetworkObjectId);
    }

    private void OpenFridge(int cell)
    {
        // Coroutines can't be started on an inactive behaviour, so an inactive one skips the
        // animation.
        if (fridges.TryGetValue(cell, out var fridge) && isActiveAndEnabled)
            StartCoroutine(OpenFridgeFor(fridge));
    }

    private IEnumerator OpenFridgeFor(Fridge fridge)
    {
        // Openers is a counter so overlapping openings keep the door open; the taken can is hidden
        // 0.3 s in, and the count drops 1 s in, clamped at zero.
        fridge.Openers++;
        yield return new WaitForSeconds(0.3f);
        if (fridge.TakenCan != null) fridge.TakenCan.SetActive(false);
        yield return new WaitForSeconds(0.7f);
        fridge.Openers = Mathf.Max(0, fridge.Openers - 1);
    }

    private void ReceiveBeer(ulong beerId)
    {
        waitingForBeer = false;
        // The local tally mirrors the host's per-sender count and is reset by the same day stamp.
        myBeers = (Today, MyBeersToday + 1);
        StartCoroutine(GrabBeer(beerId));
    }

    private IEnumerator GrabBeer(ulong beerId)
    {
        var net = network;
        // Polls the spawned objects each frame for up to 3 unscaled seconds, waiting for the
        // beer's id to appear.
        float until = Time.unscaledTime + 3f;
        NetworkObject? found = null;
        while (net != null && Time.unscaledTime < until
            && !net.SpawnManager.SpawnedObjects.TryGetValue(beerId, out found)) yield return null;
        yield return null;
        var player = WheelController.LocalPlayer;
        var beer = found != null ? found.GetComponent<BeerItem>() : null;
        // Any of these leaves the beer standing at the fridge spot instead of being picked up.
        if (player == null || beer == null || beer.isHeld || player.isPlayerDead
            || player.isGrabbingObjectAnimation || GameAccess.FirstEmptyItemSlot(player, null) == -1) yield break;
        BagRetrieval.Grab(player, beer);
    }

    private void NoBeerForYou()
    {
        waitingForBeer = false;
        // A refusal fills the local tally to the limit, so MyBeersToday reads full until the day
        // changes.
        myBeers = (Today, BeersPerDay);
        ShowTip("That's enough for today.");
    }

    /// <summary>
    /// Clears a request left unanswered for BeerRequestTimeout seconds, so a lost reply doesn't
    /// keep waitingForBeer set.
    /// </summary>
    private void UpdateBeerRequest() { if (waitingForBeer && Time.unscaledTime - beerAskedAt > BeerRequestTimeout) waitingForBeer = false; }

    internal void CrackBeer(BeerItem beer)
    {
        PlayAt(beer.transform.position, OpenClip, 0.8f, 1f);
        // Opens the beer's first child model; a beer with no children passes null.
        OpenCan(beer.transform.childCount > 0 ? beer.transform.GetChild(0).gameObject : null);
    }

    internal float GulpBeer(BeerItem beer)
    {
        PlayDrinking(beer.transform);
        // The length lets the caller time the drinking; 1.2 s is used when the clip is missing.
        return drinkClip != null ? drinkClip.length : 1.2f;
    }

    internal void TossEmpty(BeerItem beer, PlayerControllerB drinker)
    {
        // A fresh can, doubled in size and opened, is detached while keeping its world pose, and
        // the held beer's meshes are hidden.
        var can = MakeBeerModel(beer.gameObject, RoomLayer);
        can.transform.localScale = Vector3.one * 2f;
        OpenCan(can);
        can.transform.SetParent(null, true);
        beer.EnableItemMeshes(false);
        var forward = drinker.transform.forward;
        // Throw velocity is 2.4 forward, 1.8 up and 0.8 sideways; Cross(up, forward) points to the
        // drinker's right for a level forward.
        Toss(can, forward * 2.4f + Vector3.up * 1.8f + Vector3.Cross(Vector3.up, forward).normalized * 0.8f);
    }

    private void HostBeerAd(int cell)
    {
        // Host-side throttle: nothing plays until beerAdFreeAt passes.
        if (Time.unscaledTime < beerAdFreeAt) return;
        // The commercial is picked only once per save and not under NoLore; otherwise the jingle
        // plays. The save is marked heard before playing.
        bool commercial = commercialClip != null && !NoLore && !RocketBeerAdSave.Heard();
        var clip = commercial ? commercialClip : jingleClip;
        if (clip == null) return;
        if (commercial) RocketBeerAdSave.Hear();
        // The next ad waits at least the cooldown and at least the clip's length, so ads never
        // overlap.
        beerAdFreeAt = Time.unscaledTime + Mathf.Max(BeerAdCooldown, clip.length);
        // Cell in the low byte, bit 8 flags the commercial: cell 5 with the commercial sends 261.
        ulong payload = (uint)cell | (commercial ? 256ul : 0ul);
        PlayBeerAd(payload);
        RelayEvent(RoomMessage.BeerAd, payload, ulong.MaxValue);
    }

    private void PlayBeerAd(ulong payload)
    {
        // Decodes the same layout HostBeerAd builds, on the host and on every client that gets the
        // relay.
        int cell = (int)(payload & 0xFFul);
        bool commercial = (payload & 256ul) != 0ul;
        var clip = commercial ? commercialClip : jingleClip;
        if (clip == null || !fridges.TryGetValue(cell, out var fridge)) return;
        if (commercial) Plugin.Log.LogInfo("Rocket Beer's commercial is playing (once a save).");
        // A temporary speaker 0.6 above the fridge spot, fully 3D with linear falloff from 2 to 15
        // m and no doppler; it is destroyed 0.2 s after the clip ends.
        var speaker = new GameObject(commercial ? "RocketBeerCommercial" : "RocketBeerJingle");
        speaker.transform.position = fridge.Spot + Vector3.up * 0.6f;
        var source = speaker.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 15f;
        source.dopplerLevel = 0f;
        if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
        source.clip = clip;
        source.volume = commercial ? CommercialVolume : JingleVolume;
        source.Play();
        extraSounds.Add(source);
        Object.Destroy(speaker, clip.length + 0.2f);
        // Stored in scaled Time.time, the same clock BeerAdPlaying checks against.
        beerAdUntil[cell] = Time.time + clip.length;
    }

    private bool BeerAdPlaying(int cell) => beerAdUntil.TryGetValue(cell, out var until) && Time.time < until;

    #endregion

    #region Bodies

    /// <summary>
    /// Returns the lowest used cell of the 8 that still has a bag, or -1.
    /// </summary>
    private int FirstBagRoom()
    {
        for (int cell = 0; cell < 8; cell++)
            if (slotUsed[cell] && BagForCell(cell) != null) return cell;
        return -1;
    }

    /// <summary>
    /// Drops a swallowed body into the first bag room, else the room MyRoom(-1) gives; null if
    /// neither exists. The point is BodyDrop above the spawn point and BodyIn toward -z.
    /// </summary>
    private Vector3? SwallowedBodyAt()
    {
        int cell = FirstBagRoom();
        if (cell < 0) cell = MyRoom(-1);
        if (cell < 0) return null;
        return SpawnPoint(cell) + new Vector3(0f, BodyDrop, -BodyIn);
    }

    /// <summary>
    /// positionOffset arrives as a world target; for a room cell, the room is built and transforms
    /// synced so physics sees its colliders, then the target becomes an offset from the body's
    /// current position.
    /// </summary>
    internal static void PlaceBody(PlayerControllerB dead, ref Vector3 positionOffset)
    {
        if (dead == null || dead.thisPlayerBody == null) return;
        int cell = RoomCellAt(positionOffset);
        // Targets outside any room cell leave positionOffset unchanged.
        if (cell < 0) return;
        if (Instance != null)
        {
            Instance.EnsureRoom(cell);
            Physics.SyncTransforms();
        }
        positionOffset -= dead.thisPlayerBody.position;
        // An exact zero offset is replaced with a 1 mm lift so the result is never Vector3.zero.
        if (positionOffset == Vector3.zero) positionOffset = Vector3.up * 0.001f;
        Plugin.Log.LogInfo($"Patchwork's meal: {dead.playerUsername}'s body is in bag room {cell}.");
    }

    #endregion

    #region Sliced builds

    /// <summary>
    /// Builds are keyed by the (area, cell) pair; a linear scan is used.
    /// </summary>
    private bool BuildQueued(Area place, int cell)
    {
        foreach (var build in builds)
            if (build.Key == (place, cell)) return true;
        return false;
    }

    /// <summary>
    /// Duplicate keys are ignored; the enumerator is stored untouched until UpdateBuilds or
    /// BuildNow runs it.
    /// </summary>
    private void BuildSoon(Area place, int cell, IEnumerator steps)
    {
        if (BuildQueued(place, cell)) return;
        var build = new SlicedBuild { Key = (place, cell) };
        build.Steps.Push(steps);
        builds.Add(build);
    }

    /// <summary>Builds a pocket chunk complete now, finishing the queued builds ahead of it first.</summary>
    private void BuildNow(Area place, int cell, Func<IEnumerator> steps)
    {
        // Refuses to start a build from inside a running build step.
        if (buildingNow != null)
        {
            Plugin.Log.LogWarning($"Asked to build the {place} behind room {cell} while building something else.");
            return;
        }
        // Drains queued builds in order with no time limit, stopping right after the requested one
        // if it is queued and leaving later ones queued.
        bool queued = BuildQueued(place, cell);
        while (builds.Count > 0)
        {
            var first = builds[0];
            Advance(first, double.MaxValue);
            builds.RemoveAt(0);
            if (first.Key == (place, cell)) return;
        }
        if (queued) return;
        // The factory is only called here, so no enumerator is made when the build was already
        // queued.
        var build = new SlicedBuild { Key = (place, cell) };
        build.Steps.Push(steps());
        Advance(build, double.MaxValue);
    }

    private void UpdateBuilds()
    {
        // Advances only the head build, for up to BuildSliceMs per call, and dequeues it once
        // finished.
        if (builds.Count == 0 || buildingNow != null) return;
        if (Advance(builds[0], BuildSliceMs)) builds.RemoveAt(0);
    }

    /// <summary>Runs a build's steps until they are done or the budget is spent; true once it is finished.</summary>
    private bool Advance(SlicedBuild build, double budgetMs)
    {
        // Steps form a stack: yielding an IEnumerator pushes it so it finishes before its parent
        // resumes, and a finished step is popped. The budget is only checked on other yields such
        // as null, so work between yields can overrun it.
        buildClock.Restart();
        buildingNow = build;
        build.Frames++;
        try
        {
            while (build.Steps.Count > 0)
            {
                var step = build.Steps.Peek();
                if (!step.MoveNext()) build.Steps.Pop();
                else if (step.Current is IEnumerator nested) build.Steps.Push(nested);
                else if (buildClock.Elapsed.TotalMilliseconds >= budgetMs) return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // A failing build disposes its remaining steps, which runs their pending finally
            // blocks, destroys its partial root, and reports finished so it leaves the queue.
            Plugin.Log.LogError($"Building the {build.Key.Item1} behind room {build.Key.Item2} failed: {e}");
            Dispose(build);
            if (build.Root != null) Object.Destroy(build.Root);
            return true;
        }
        finally
        {
            // Time adds up over slices, and buildingNow is cleared even on early return or
            // failure.
            build.Milliseconds += buildClock.Elapsed.TotalMilliseconds;
            buildingNow = null;
        }
    }

    private void BuildingRoot(GameObject root)
    {
        // A step registers its root so failure or cancellation can destroy the half-built object.
        if (buildingNow != null) buildingNow.Root = root;
    }

    private string BuildTook()
    {
        var build = buildingNow;
        if (build == null) return "";
        // Adds earlier slices to the current one: 12 ms over 3 frames gives " (12 ms, over 3
        // frames)"; outside a build it is empty.
        double total = build.Milliseconds + buildClock.Elapsed.TotalMilliseconds;
        return build.Frames <= 1
            ? $" ({total:0} ms)"
            : $" ({total:0} ms, over {build.Frames} frames)";
    }

    private void CancelBuilds()
    {
        foreach (var build in builds)
        {
            Dispose(build);
            if (build.Root != null) Object.Destroy(build.Root);
        }
        builds.Clear();
    }

    private static void Dispose(SlicedBuild build)
    {
        while (build.Steps.Count > 0)
        {
            // Each pop is disposed separately and exceptions are swallowed, so one failing step
            // doesn't stop the rest.
            try { (build.Steps.Pop() as IDisposable)?.Dispose(); }
            catch { }
        }
    }

    private static bool SeenHere(PlayerControllerB player)
    {
        var local = WheelController.LocalPlayer;
        if (local == null) return false;
        // True for the local player, or the player the dead local player is spectating.
        return player == local || (local.isPlayerDead && local.spectatedPlayerScript == player);
    }

    #endregion

    #region Cabins and the snow globe

    /// <summary>
    /// Cabins sit in a row along x, one LiningSpacing per cell, at RoomHeight and CabinZ.
    /// </summary>
    private static Vector3 CabinCenter(int cell) => new Vector3(GridOrigin + cell * LiningSpacing, RoomHeight, CabinZ);

    internal static int CabinAt(Vector3 p)
    {
        // Accepts a height of 1495–1510 and a z within 45.76 of CabinZ, rounds x to the nearest
        // cell, and then requires x within 45.76 of that cell's center; anything else gives -1.
        if (p.y < 1495f || p.y > 1510f || Mathf.Abs(p.z - CabinZ) > 45.76f) return -1;
        int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
        if (cell < 0 || cell >= 8 || Mathf.Abs(p.x - CabinCenter(cell).x) > 45.76f) return -1;
        return cell;
    }

    private static Vector3 CabinArrival(int cell) => CabinCenter(cell) + new Vector3(0f, 0.1f, 1.8589998f);

    private static Vector3 GlobeStandFront(int cell) => CellCenter(cell) + new Vector3(StandX, 0.1f, StandZ + 1.3f);

    private void GoIntoGlobe(PlayerControllerB player, int cell)
    {
        // Blocked under NoProgression or while a fade runs; inside the fade the cabin is built at
        // once and stamped as used so upkeep doesn't expire it before the move.
        if (NoProgression || fading) return;
        FadeThrough(() =>
        {
            EnsureCabin(cell);
            cabinLastUsed[cell] = Time.unscaledTime;
            Move(player, CabinArrival(cell), CabinArrivalYaw, true, MoveKind.Snap);
        }, 0.35f);
    }

    private bool CabinLook(PlayerControllerB player, Collider looked)
    {
        int cell = CabinAt(player.transform.position);
        // Returns false when the player isn't in a built cabin; otherwise the kettle or mug, then
        // the curtains, then the door are checked.
        if (cell < 0 || !cabins.TryGetValue(cell, out var cabin)) return false;
        if ((cabin.Kettle != null && looked == cabin.Kettle) || (cabin.Mug != null && looked == cabin.Mug))
            return KettleLook(player);
        if (CurtainLook(player, cabin, looked)) return true;
        if (cabin.Door != looked) return false;
        lookingAtCabinDoor = true;
        player.cursorTip.text = "Leave the snow globe : [" + InteractKey() + "]";
        return true;
    }

    private bool HandleCabinInteract(PlayerControllerB player)
    {
        // Same order as CabinLook; the door only counts when CabinLook set lookingAtCabinDoor.
        if (HandleKettleInteract(player)) return true;
        if (HandleCurtainInteract(player)) return true;
        if (!lookingAtCabinDoor) return false;
        int cell = CabinAt(player.transform.position);
        if (cell < 0) return true;   // the cabin went underneath somebody: nothing to enter, nothing to warn of
        Rustle(player.transform.position);
        FadeThrough(() =>
        {
            // The room linked to this cabin is built before the player is placed at its globe
            // stand.
            int back = MyRoom(cell);
            EnsureRoom(back);
            Move(player, GlobeStandFront(back), GlobeStandFrontYaw, true, MoveKind.Snap);
        });
        return true;
    }

    /// <summary>Cabin upkeep: keeps the cabins someone is in built, and lets go of the ones nobody has been in for ten seconds.</summary>
    private void UpdateCabins()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
            foreach (var scan in players)
                if (scan != null && scan.isPlayerControlled && !scan.isPlayerDead)
                {
                    // Only living, controlled players keep a cabin alive; a cabin seen by the
                    // local camera is built at once, others are queued for sliced building.
                    int occupied = CabinAt(scan.transform.position);
                    if (occupied >= 0)
                    {
                        cabinLastUsed[occupied] = Time.unscaledTime;
                        if (SeenHere(scan)) EnsureCabin(occupied); else EnsureCabinSoon(occupied);
                    }
                }
        // Expired keys are collected first because removing from cabins inside its foreach would
        // break the enumeration. A cabin with no stamp also expires.
        List<int>? expired = null;
        foreach (var entry in cabins)
            if (!cabinLastUsed.TryGetValue(entry.Key, out var used) || Time.unscaledTime - used > 10f)
                (expired ??= new List<int>()).Add(entry.Key);
        if (expired != null) foreach (var cell in expired)
        {
            if (cabins[cell].Root != null) Object.Destroy(cabins[cell].Root);
            cabins.Remove(cell);
            cabinLastUsed.Remove(cell);
        }
        UpdateCabinAmbience();
    }

    private void DestroyCabins()
    {
        foreach (var cabin in cabins.Values)
            if (cabin.Root != null) Object.Destroy(cabin.Root);
        cabins.Clear();
        cabinLastUsed.Clear();
        DestroyCabinAmbience();
    }

    private void EnsureCabin(int cell)
    {
        // A destroyed root compares as null in Unity, so such a cabin is rebuilt.
        if (cabins.TryGetValue(cell, out var built) && built.Root != null) return;
        if (NoProgression) return;
        BuildNow(Area.Cabin, cell, () => CabinBuild(cell));
    }

    private void EnsureCabinSoon(int cell)
    {
        if (cabins.TryGetValue(cell, out var built) && built.Root != null) return;
        if (NoProgression || BuildQueued(Area.Cabin, cell)) return;
        // The enumerator is created now but does nothing until the queue runs it.
        BuildSoon(Area.Cabin, cell, CabinBuild(cell));
    }

    private IEnumerator CabinBuild(int cell)
    {
        // Rechecked at run time, since a queued build may start after the cabin was built or
        // progression was turned off.
        if (cabins.TryGetValue(cell, out var built) && built.Root != null) yield break;
        if (NoProgression) yield break;
        EnsureMaterials();
        EnsureWood();
        EnsureGlobeMaterials();
        EnsureCabinMaterials();
        EnsureCabinDetailMaterials();
        if (roomRoot == null)
        {
            roomRoot = new GameObject("BagOfHolding Pocket Dimension");
            // The shared root is created on demand and kept across scene loads.
            Object.DontDestroyOnLoad(roomRoot);
        }
        int layer = RoomLayer;
        var root = new GameObject($"BagSnowGlobeCabin{cell}") { layer = layer };
        root.transform.SetParent(roomRoot.transform, false);
        root.transform.position = CabinCenter(cell);
        root.transform.localScale = Vector3.one * CabinScale;
        BuildingRoot(root);
        var reverb = root.AddComponent<AudioReverbZone>();
        reverb.reverbPreset = AudioReverbPreset.Room;
        reverb.minDistance = 5.72f;
        reverb.maxDistance = 8.58f;
        var cabin = new Cabin { Root = root };
        // cabinBuilding is set only while BuildCabin runs and is reset in finally, even when a
        // failed build is disposed.
        cabinBuilding = cabin;
        try
        {
            yield return BuildCabin(root, layer, cabin);
        }
        finally
        {
            cabinBuilding = null;
        }
        // The cabin is registered only after every step succeeds.
        cabins[cell] = cabin;
        Plugin.Log.LogInfo($"Built the snow globe's cabin behind room {cell}{BuildTook()}.");
    }

    /// <summary>
    /// Each yield return null is a point where a time slice may end, splitting the cabin into
    /// walls, fireplace, seating, details and exterior.
    /// </summary>
    private IEnumerator BuildCabin(GameObject root, int layer, Cabin cabin)
    {
        Block(root, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(CabinW, 0.2f, CabinD), cabinFloor, layer, true);
        Block(root, "Ceiling", new Vector3(0f, CabinTall + 0.1f, 0f), new Vector3(6.5f, 0.2f, 5.5f), cabinLog, layer, true);
        foreach (float x in new[] { -1.8f, 0f, 1.8f })
            NoShadow(Block(root, "Beam", new Vector3(x, 2.51f, 0f), new Vector3(0.18f, 0.18f, CabinD), cabinLogDark, layer, false));

        var back = Group(root, "WallBack", new Vector3(0f, 0f, -2.625f), 0f, layer);
        LogWall(back, 6.5f, CabinTall, CabinWall, Array.Empty<(float, float, float, float)>(), layer);
        var front = Group(root, "WallFront", new Vector3(0f, 0f, 2.625f), 180f, layer);
        var frontOpenings = new[]
        {
            (-0.475f, 0.475f, 0f, 2.02f),
            (-2.35f, -1.45f, 0.95f, 1.75f),
            (1.45f, 2.35f, 0.95f, 1.75f),
        };
        LogWall(front, 6.5f, CabinTall, CabinWall, frontOpenings, layer);
        var left = Group(root, "WallLeft", new Vector3(-3.125f, 0f, 0f), 90f, layer);
        var right = Group(root, "WallRight", new Vector3(3.125f, 0f, 0f), -90f, layer);
        var sideOpenings = new[] { (-0.55f, 0.55f, 0.95f, 1.75f) };
        LogWall(left, CabinD, CabinTall, CabinWall, sideOpenings, layer);
        LogWall(right, CabinD, CabinTall, CabinWall, sideOpenings, layer);
        CabinWindow(front, -1.9f, 0.9f, 0.95f, 1.75f, CabinWall, layer);
        CabinWindow(front, 1.9f, 0.9f, 0.95f, 1.75f, CabinWall, layer);
        CabinWindow(left, 0f, 1.1f, 0.95f, 1.75f, CabinWall, layer);
        CabinWindow(right, 0f, 1.1f, 0.95f, 1.75f, CabinWall, layer);
        cabin.Door = CabinDoor(front, 0.95f, 2.02f, CabinWall, layer);
        yield return null;

        BuildFireplace(root, layer, cabin);
        yield return null;

        NoShadow(Round(root, "Rug", new Vector3(0f, 0.004f, -0.55f), new Vector3(2.5f, 0.004f, 2.1f), PrimitiveType.Cylinder, cabinRug, layer));
        NoShadow(Round(root, "RugInner", new Vector3(0f, 0.009f, -0.55f), new Vector3(1.9f, 0.002f, 1.55f), PrimitiveType.Cylinder, cabinRugInner, layer));
        NoShadow(Round(root, "RugMiddle", new Vector3(0f, RugThick, -0.55f), new Vector3(1.1f, 0.002f, 0.9f), PrimitiveType.Cylinder, cabinRug, layer));
        cabin.Chairs.Add(PlushChair(Group(root, "Armchair", new Vector3(-0.95f, 0f, -0.55f), 152f, layer), layer, true));
        cabin.Chairs.Add(PlushChair(Group(root, "Armchair", new Vector3(0.95f, 0f, -0.55f), 208f, layer), layer, false));
        var table = Group(root, "SideTable", new Vector3(0f, 0f, -0.05f), 0f, layer);
        Round(table, "Top", new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.02f, 0.5f), PrimitiveType.Cylinder, wood, layer);
        Round(table, "Stem", new Vector3(0f, 0.25f, 0f), new Vector3(0.06f, 0.25f, 0.06f), PrimitiveType.Cylinder, cabinLogDark, layer);
        Round(table, "Foot", new Vector3(0f, 0.015f, 0f), new Vector3(0.32f, 0.015f, 0.32f), PrimitiveType.Cylinder, cabinLogDark, layer);
        var mug = MakeTeaMug(table, layer, cabinMug);
        mug.transform.localPosition = new Vector3(0.1f, 0.56f, 0.04f);
        mug.transform.localRotation = Quaternion.Euler(0f, 125f, 0f);
        TableBook(Group(table, "Book", new Vector3(-0.08f, 0.51f, -0.05f), -15f, layer), layer);
        yield return null;

        BuildCabinDetail(root, layer);
        yield return null;

        var firewood = Group(root, "Firewood", new Vector3(1.55f, 0f, -2.18f), 0f, layer);
        // Fixed seed 5, so every cabin's woodpile is the same. Rows hold 5, 4, 3 and 2 logs, each
        // shifted half a width and raised width × 0.866 so logs sit in the gaps: row 1 starts at x
        // −0.188, y 0.167.
        var jitter = new System.Random(5);
        const float logWidth = 0.124f;
        for (int row = 0; row < 4; row++)
        {
            for (int i = 0; i < 5 - row; i++)
            {
                float x = -0.25f + row * logWidth / 2f + i * logWidth;
                float y = 0.06f + row * logWidth * 0.866f;
                float z = ((float)jitter.NextDouble() - 0.5f) * 0.03f;
                float length = 0.2f + (float)jitter.NextDouble() * 0.03f;
                Round(firewood, "Log", new Vector3(x, y, z), new Vector3(0.12f, length, 0.12f), PrimitiveType.Cylinder, cabinBark, layer)
                    .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
        }
        foreach (float x in new[] { 0.95f, 1.12f })
            WorkBoot(Group(root, "Boot", new Vector3(x, 0f, 2.2f), 10f + x * 8f, layer), layer);
        CabinLight(root, new Vector3(0f, 2.25f, 0.9f), 110f, 7f, layer);
        BuildCabinOutside(root, layer);
        yield return null;

        // The fire sound starts last, after all geometry exists.
        cabin.Fire = StartCabinFireSound(root);
    }

    #endregion
}
