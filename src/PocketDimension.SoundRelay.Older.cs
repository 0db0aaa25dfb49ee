using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
  // ---- hearing ----

  private void RelaySounds()
  {
    var round = StartOfRound.Instance;
    if (!Enabled || round == null || round.audioListener == null || rooms.Count == 0)
    {
      if (relayed.Count > 0) RestoreAllSounds();
      return;
    }

    var ear       = round.audioListener.transform.position;
    int earCell   = CellAt(ear);
    var surround  = earCell >= 0 ? BagForCell(earCell) : null;

    // An ear outside every room notices each occupied bag within earshot; a
    // sound inside one of their rooms is then heard at that bag.
    nearbyBags.Clear();
    // Nearby bags are only gathered for an ear outside every room; inside one, the surrounding bag
    // is used instead.
    if (earCell < 0)
      foreach (int cell in occupied)
      {
        var item = BagForCell(cell);
        if (item != null && Vector3.Distance(ear, item.transform.position) <= 8f)
          nearbyBags.Add((cell, item));
      }

    if (surround == null && nearbyBags.Count == 0)
    {
      if (relayed.Count > 0) RestoreAllSounds();
      return;
    }

    if (Time.unscaledTime >= nextSoundScan) ScanSounds(round);

    extraSounds.RemoveAll(s => s == null);
    // Mark and sweep: every relay not reached again this frame is restored below.
    foreach (var r in relayed.Values) r.Seen = false;

    foreach (var source in soundCandidates) Consider(source, earCell, surround);
    foreach (var source in extraSounds) Consider(source, earCell, surround);

    // Every sound keeps its own relay, so several radios and several voices
    // all come through at once.
    finished.Clear();
    // Keys are copied out first because Restore removes entries from relayed while it runs.
    foreach (var pair in relayed) if (!pair.Value.Seen) finished.Add(pair.Key);
    foreach (var source in finished) Restore(source);

    ResetVoicesIfNeeded();
  }

  private void Consider(AudioSource source, int earCell, BeltBagItem surroundingBag)
  {
    // Sources mostly 2D (spatial blend below 0.5) barely depend on position, so moving them is
    // skipped.
    if (source == null || !source.isPlaying ||
        !source.gameObject.activeInHierarchy || source.spatialBlend < 0.5f) return;
    // A source in both candidate lists is handled once per frame.
    if (relayed.TryGetValue(source, out var kept) && kept.Seen) return;

    PlayerControllerB speaker = null;
    voiceOwners.TryGetValue(source, out speaker);
    // A dead or uncontrolled speaker is not marked seen, so the sweep below gives its voice back.
    if (speaker != null && (speaker.isPlayerDead || !speaker.isPlayerControlled)) return;
    var where = TruePosition(source, kept, speaker);

    int heardIn = RoomCellAt(where);

    Vector3? muffledAt = null;
    if (surroundingBag != null)
    {
      // Listening from inside a bag: what is said near the bag, outside any
      // room, reaches this one.
      if (heardIn < 0 && Vector3.Distance(where, surroundingBag.transform.position) <= 8f)
        muffledAt = OutsideTheWalls(earCell, surroundingBag.transform.position, where);
    }
    else if (heardIn >= 0)
    {
      // Listening out beyond a bag: what is being said inside one of the bags
      // in earshot reaches this ear, the room it is said in deciding which.
      foreach (var (cell, item) in nearbyBags)
        if (cell == heardIn)
        {
          // The sound's offset from its room's centre, 1.2 m lower, is shrunk to 8% around the
          // bag. A voice 5 m from the centre ends up 0.4 m off the bag.
          muffledAt = item.transform.position
              + Vector3.up * SitInFrontOfBack
              + (where - CellCenter(cell) - Vector3.up * 1.2f) * 0.08f;
          break;
        }
    }

    if (muffledAt == null) return;
    // Begin runs only the first time a sound is relayed, so the values it saves are the originals,
    // not the muffled ones.
    if (kept == null) kept = Begin(source, speaker);

    kept.Seen = true;
    kept.Transform.position = muffledAt.Value;
    Muffle(kept);

    if (kept.Radio)
    {
      // Reapplied every frame while relayed; Restore puts the saved volume and distance back.
      source.volume = 0.275f;
      source.maxDistance = 4.5f;
    }
  }

  /// <summary>
  /// Where the sound really is. A player's voice follows the head; any other
  /// source that is already relayed is found from where it rests.
  /// </summary>
  private static Vector3 TruePosition(AudioSource source, Relayed r, PlayerControllerB owner)
  {
    if (owner != null)
      return owner.playerGlobalHead != null
          ? owner.playerGlobalHead.position : owner.transform.position + Vector3.up * 1.6f;
    // A relayed source has been moved to its muffled spot, so its real place comes from the saved
    // rest position, not its transform.
    if (r == null) return source.transform.position;
    return r.Parent != null ? r.Parent.TransformPoint(r.Rest) : r.Rest;
  }

  /// <summary>
  /// A position just outside the bag room's walls on the sound's side.
  /// </summary>
  private static Vector3 OutsideTheWalls(int cell, Vector3 bag, Vector3 sound)
  {
    var delta = sound - bag;
    var flat = new Vector3(delta.x, 0f, delta.z);
    float span = flat.magnitude;
    // Below 5 cm the flat offset has no usable direction, so forward is used instead of dividing
    // by almost nothing.
    var direction = span > 0.05f ? flat / span : Vector3.forward;
    // The distance from the room's centre to the edge of a square of half-width 2.9 along this
    // direction. Straight along x it is 2.9. On the diagonal (0.707, 0.707) it is about 4.1, the
    // corner. The 1e-3 floor keeps the division finite.
    float past = 2.9f / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.z), 1e-3f);
    // Half the height difference is kept, clamped to 0.3–3.3. A drop of 4 m gives -0.6, which
    // becomes 0.3. A rise of 2 m gives 2.4.
    float height = Mathf.Clamp(1.4f + delta.y * 0.5f, 0.3f, 3.3f);
    // Farther sounds sit farther out: 0.6 of their flat distance is added past the wall. A sound 5
    // m away along x lands 2.9 + 3 = 5.9 m from the centre.
    return CellCenter(cell) + direction * (past + span * 0.6f) + Vector3.up * height;
  }

  /// <summary>Starts relaying one sound, remembering how to put it back.</summary>
  private Relayed Begin(AudioSource source, PlayerControllerB owner)
  {
    var transform = source.transform;
    var kept = new Relayed
    {
      Transform = transform,
      Parent    = transform.parent,
      Rest      = transform.parent != null ? transform.localPosition : transform.position,
      Voice     = owner,
    };

    // The occluder's override and the lowpass settings are kept to give back;
    // a lowpass filter the source did not have is added and later destroyed.
    kept.Occlude = source.GetComponent<OccludeAudio>();
    if (kept.Occlude != null)
    {
      kept.OldOverride = kept.Occlude.overridingLowPass;
      kept.OldOverrideValue = kept.Occlude.lowPassOverride;
    }
    kept.Lowpass = source.GetComponent<AudioLowPassFilter>();
    if (kept.Lowpass == null)
    {
      kept.Lowpass = source.gameObject.AddComponent<AudioLowPassFilter>();
      kept.AddedLowpass = true;
    }
    else
    {
      kept.OldLowpassEnabled = kept.Lowpass.enabled;
      kept.OldCutoff = kept.Lowpass.cutoffFrequency;
      kept.OldResonance = kept.Lowpass.lowpassResonanceQ;
    }

    // Matched by reference against the known radios. The old volume and distance are saved here,
    // before Consider changes them.
    foreach (var radio in radios.Values) if (radio == source)
      { kept.Radio = true; kept.OldVolume = source.volume; kept.OldMaxDistance = source.maxDistance; break; }

    relayed[source] = kept;
    return kept;
  }

  private static void Muffle(Relayed r)
  {
    if (r.Occlude != null)
    {
      r.Occlude.overridingLowPass = true;
      r.Occlude.lowPassOverride = MuffledCutoff;
    }
    if (r.Lowpass != null)
    {
      r.Lowpass.enabled = true;
      r.Lowpass.cutoffFrequency = MuffledCutoff;
      r.Lowpass.lowpassResonanceQ = 1;
    }
    if (r.Voice != null && r.Voice.voicePlayerState != null)
      r.Voice.voicePlayerState.Volume = 0.6f;
  }

  /// <summary>Puts one sound back where it belongs and gives its filter back.</summary>
  private void Restore(AudioSource source)
  {
    if (!relayed.TryGetValue(source, out var r)) return;
    // The entry is removed before the null check, so destroyed sources still leave the map.
    relayed.Remove(source);
    if (source == null || r.Transform == null) return;

    // For a voice the game sets this every frame again.
    if (r.Voice == null)
    {
      if (r.Parent != null) r.Transform.localPosition = r.Rest;
      else r.Transform.position = r.Rest;
    }
    if (r.Occlude != null)
    {
      r.Occlude.overridingLowPass = r.OldOverride;
      r.Occlude.lowPassOverride = r.OldOverrideValue;
    }
    if (r.Lowpass != null)
    {
      // A filter this code added is destroyed; an existing one gets its three saved settings back.
      if (r.AddedLowpass) UnityEngine.Object.Destroy(r.Lowpass);
      else { r.Lowpass.cutoffFrequency = r.OldCutoff; r.Lowpass.lowpassResonanceQ = r.OldResonance; r.Lowpass.enabled = r.OldLowpassEnabled; }
    }
    if (r.Radio)
    {
      source.volume = r.OldVolume;
      source.maxDistance = r.OldMaxDistance;
    }
    if (r.Voice != null) voicesNeedReset = true;
  }

  /// <summary>
  /// Lets the game recompute the voice effects once a relayed voice has been
  /// given back.
  /// </summary>
  private void ResetVoicesIfNeeded()
  {
    if (!voicesNeedReset) return;
    voicesNeedReset = false;
    try { if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerVoiceEffects(); }
    catch (Exception e) { Plugin.Log.LogDebug("Couldn't reset voice effects: " + e.Message); }
  }

  private void RestoreAllSounds()
  {
    finished.Clear();
    finished.AddRange(relayed.Keys);
    foreach (var source in finished) Restore(source);
    relayed.Clear();
    ResetVoicesIfNeeded();
  }

  /// <summary>Every so often, look over what could be there to hear.</summary>
  private void ScanSounds(StartOfRound round)
  {
    // FindObjectsOfType walks the whole scene, so the scan runs at most every 0.5 s.
    nextSoundScan = Time.unscaledTime + 0.5f;

    voiceOwners.Clear();
    if (round.allPlayerScripts != null)
      foreach (var player in round.allPlayerScripts)
        if (player != null && !player.IsOwner && player.currentVoiceChatAudioSource != null)
          voiceOwners[player.currentVoiceChatAudioSource] = player;

    soundCandidates.Clear();
    foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
    {
      if (voiceOwners.ContainsKey(source) || IsAudioOnly(source)) soundCandidates.Add(source);
    }
    // The cache is keyed by instance id and bounded. Past 4096 entries it is emptied and sources
    // are decided again.
    if (audioOnlyCache.Count > 4096) audioOnlyCache.Clear();
  }

  /// <summary>
  /// A source whose object has nothing to show or hit and is neither the bag's
  /// zipper, an item, an enemy nor a player. Decided once per source.
  /// </summary>
  private bool IsAudioOnly(AudioSource source)
  {
    int id = source.GetInstanceID();
    if (audioOnlyCache.TryGetValue(id, out bool known)) return known;

    var owner = source.gameObject;
    // The object named BagZip is never audio-only, whatever it carries.
    if (owner.name == "BagZip") return audioOnlyCache[id] = false;
    bool ordinary =
        owner.GetComponentInChildren<Renderer>(true) == null &&
        owner.GetComponentInChildren<Collider>(true) == null &&
        owner.GetComponent<Rigidbody>() == null &&
        owner.GetComponent<NetworkObject>() == null &&
        owner.GetComponent<GrabbableObject>() == null &&
        owner.GetComponent<EnemyAI>() == null &&
        owner.GetComponent<PlayerControllerB>() == null;
    return audioOnlyCache[id] = ordinary;
  }

  // ---- the resize ----

  /// <summary>Shrinks a player into a bag and, if that works, into its room.</summary>
  private IEnumerator SqueezeIn(PlayerControllerB player, BeltBagItem bag, int cell)
  {
    squeezing = true;
    var from = player.transform.position;
    float facing = player.transform.eulerAngles.y;
    bool inFactory = player.isInsideFactory;

    var bagAt = bag.transform.position;
    SendMove(player, bagAt, 0f, inFactory, MoveKind.Shrink);
    ShowOpening(bagAt, bag);

    bool made = false;
    // The target follows the bag while it moves and falls back to where it stood if the bag is
    // destroyed.
    yield return Pull(player,
        () => bag != null ? bag.transform.position : bagAt,
        () => bag != null && StillEnterable(player, bag),
        ok => made = ok);
    squeezing = false;

    if (!made || bag == null)
    {
      Unshrink(player);
      yield break;
    }

    // The room exists before the visit is recorded and the player is moved into it.
    EnsureRoom(cell);
    visit = new Visit
    {
      Bag = bag, EntryPosition = from, EntryRotation = facing,
      EntryInFactory = inFactory, BagPositionAtEntry = bagAt,
    };
    Move(player, SpawnPoint(cell), SpawnFacing, grow: true, MoveKind.Grow);
    if (HUDManager.Instance != null)
      HUDManager.Instance.DisplayTip("Inside the belt bag",
          "Hold " + KeyName() + " or use the zipper to climb back out.", false, false, "LC_Tip1");
  }

  /// <summary>
  /// Leaving the bag, through the zipper when it is close.
  /// </summary>
  private IEnumerator SqueezeOut(PlayerControllerB player)
  {
    squeezing = true;
    if (Seated) StandUp(player, back: false);

    // The zip is only there up close: anywhere else you squeeze out at your
    // own feet.
    int at = RoomCellAt(player.transform.position);
    // Within 8 m of the zipper the pull goes there; otherwise it goes to the player's own feet.
    var zipper = at >= 0 && Vector3.Distance(player.transform.position, ZipperPoint(at)) < 8f
        ? ZipperPoint(at) : player.transform.position;
    SendMove(player, zipper, 0f, inFactory: true, MoveKind.Shrink);
    ShowOpening(zipper, null);

    bool made = false;
    yield return Pull(player, () => zipper, () => visit != null, ok => made = ok);
    squeezing = false;

    if (!made || visit == null)
    {
      Unshrink(player);
      yield break;
    }
    Leave(player, MoveKind.Grow);
  }

  /// <summary>
  /// Shrinks a player toward a point while their movement is held, and
  /// reports whether it got all the way.
  /// </summary>
  private IEnumerator Pull(PlayerControllerB player, Func<Vector3> toward,
                           Func<bool> still, Action<bool> done)
  {
    StopResize(player);
    var full = FullSize(player);
    var start = player.transform.position;
    // The original value is only taken when nothing is being held yet. Otherwise an overlapping
    // pull would record the held true as the value to give back.
    if (!holdingMovement) moveBefore = player.disableMoveInput;
    holdingMovement = true;
    player.disableMoveInput = true;

    bool ok = true;
    try
    {
      // Time advances after the yield, so the first frame is still at full size. The easing is u²,
      // a slow start: halfway through, the player has covered a quarter of the way at scale 0.765.
      for (float t = 0; t < ShrinkSeconds;)
      {
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || !still())
        { ok = false; break; }
        float u = t / ShrinkSeconds;
        float eased = u * u;
        SetSize(player, full, Mathf.Lerp(1f, 0.06f, eased));
        player.transform.position = Vector3.Lerp(start, toward(), eased);
        // Position is written directly every frame, so falling state is zeroed to keep it from
        // adding up into fall damage.
        player.fallValue = player.fallValueUncapped = 0;
        player.takingFallDamage = false;
        yield return null;
        t += Time.deltaTime;
      }
      // The loop ends before u reaches 1, so the final size is set exactly.
      if (ok && player != null) SetSize(player, full, 0.06f);
    }
    finally
    {
      holdingMovement = false;
      if (player != null)
      {
        player.disableMoveInput = moveBefore;
        player.fallValue = player.fallValueUncapped = 0;
      }
      // done receives false whenever a check failed or the player is gone.
      done(ok && player != null);
    }
  }

  /// <summary>
  /// Grows a player back where they stand and tells the others.
  /// </summary>
  private void Unshrink(PlayerControllerB player)
  {
    if (player == null) return;
    StartResize(player, grow: true);
    SendMove(player, player.transform.position, player.transform.eulerAngles.y,
        player.isInsideFactory, MoveKind.Unshrink);
  }

  /// <summary>
  /// Changes a player's size, replacing any resize already running for them.
  /// </summary>
  private void StartResize(PlayerControllerB player, bool grow)
  {
    StopResize(player);
    // Any running resize for this player is stopped first, so only one routine drives their scale.
    resizing[player] = StartCoroutine(grow ? Grow(player) : ShrinkOther(player));
  }

  private void StopResize(PlayerControllerB player)
  {
    if (resizing.TryGetValue(player, out var routine) && routine != null) StopCoroutine(routine);
    resizing.Remove(player);
  }

  /// <summary>
  /// The size a player had before any resize, remembered together with their
  /// step offset until they are full size again.
  /// </summary>
  private Vector3 FullSize(PlayerControllerB player)
  {
    if (!fullSize.TryGetValue(player, out var full))
    {
      fullSize[player] = full = player.transform.localScale;
      if (player.thisController != null) fullStep[player] = player.thisController.stepOffset;
    }
    return full;
  }

  /// <summary>
  /// Scales a player, and scales their step with them. The step is lowered
  /// before the scale changes and raised only after it.
  /// </summary>
  private void SetSize(PlayerControllerB player, Vector3 full, float factor)
  {
    var controller = player.thisController;
    if (controller == null || !fullStep.TryGetValue(player, out float step))
    {
      player.transform.localScale = full * factor;
      return;
    }
    // The step shrinks before the scale does and grows only after it, so it never outruns the body
    // for a frame. Min caps it at the full step while Grow overshoots past 1. At factor 0.06, a
    // step of 0.5 becomes 0.03.
    float low = step * Mathf.Min(1f, factor);
    if (low < controller.stepOffset) controller.stepOffset = low;
    player.transform.localScale = full * factor;
    if (low > controller.stepOffset) controller.stepOffset = low;
  }

  /// <summary>
  /// Swells back up from tiny, with a little overshoot at the end.
  /// </summary>
  private IEnumerator Grow(PlayerControllerB player)
  {
    var full = FullSize(player);
    const float seconds = 0.3f;
    for (float t = 0; t < seconds && player != null; t += Time.deltaTime)
    {
      float u = t / seconds;
      float eased = 1 - (1 - u) * (1 - u) * (1 - u);
      // Ease-out cubic, stretched by 1.06 and pulled back by 0.06·u², so it overshoots slightly
      // and ends exactly at 1. At u = 0.8 the factor is about 1.012.
      SetSize(player, full, Mathf.LerpUnclamped(0.06f, 1f, eased * 1.06f - 0.06f * u * u));
      yield return null;
    }
    // The loop stops short of u = 1, so full size is set outright.
    if (player != null) SetSize(player, full, 1f);
    // Once full size is reached the remembered size and step are dropped, so a later resize reads
    // the current scale afresh.
    fullSize.Remove(player);
    fullStep.Remove(player);
    resizing.Remove(player);
  }

  /// <summary>
  /// Shrinks another player, and grows them back after StrandedAfter unless
  /// something else resizes them first, so a lost message does not leave
  /// them tiny.
  /// </summary>
  private IEnumerator ShrinkOther(PlayerControllerB player)
  {
    var full = FullSize(player);
    for (float t = 0; t < ShrinkSeconds && player != null; t += Time.deltaTime)
    {
      float u = t / ShrinkSeconds;
      SetSize(player, full, Mathf.Lerp(1f, 0.06f, u * u));
      yield return null;
    }
    if (player == null) yield break;
    SetSize(player, full, 0.06f);
    yield return new WaitForSeconds(StrandedAfter);
    // Taken out of the map first, because the StopResize inside StartResize would otherwise stop
    // this very routine.
    resizing.Remove(player);
    if (player != null) StartResize(player, grow: true);
  }

  private void RestoreAllSizes()
  {
    if (squeezeRoutine != null) StopCoroutine(squeezeRoutine);
    squeezeRoutine = null;
    // Give back the movement held during a squeeze.
    if (holdingMovement && WheelController.LocalPlayer != null)
      WheelController.LocalPlayer.disableMoveInput = moveBefore;
    holdingMovement = false;

    foreach (var routine in resizing.Values) if (routine != null) StopCoroutine(routine);
    resizing.Clear();

    // Sizes go back to 1 before the maps are cleared, since SetSize needs the remembered step to
    // restore it.
    foreach (var (player, full) in fullSize)
      if (player != null) SetSize(player, full, 1f);
    fullSize.Clear();
    fullStep.Clear();
    squeezing = false;
  }

  // ---- the felt ----

  private void EnsureStalkerMaterials()
  {
    // One material guards the whole set: once the canvas exists, everything below has been made.
    if (stalkerCanvas != null) return;
    var lit = fabric.shader;
    stalkerCanvas = NewMaterial(lit, "BagStalkerFelt", MakeFeltTexture(), Color.white, 0.06f);
    stalkerCanvasDark = new Material(stalkerCanvas)
    {
      name = "BagStalkerFabricDark", hideFlags = HideFlags.HideAndDontSave,
    };
    // A shader without _BaseColor leaves the copy at its source colour.
    if (stalkerCanvasDark.HasProperty("_BaseColor"))
      stalkerCanvasDark.SetColor("_BaseColor", stalkerCanvasDark.GetColor("_BaseColor") * 0.6f);

    stalkerStitch = NewMaterial(lit, "BagStalkerStitch", null,
        new Color(LabelHalfHeight, 0.045f, PoolsLoopVolume), FloodDepth);
    // The button is made from the room's own red plastic, so the reds match.
    redPlastic ??= BagRedPlastic() ?? NewMaterial(lit, "BagLiningRedPlastic",
        null, new Color(TableSize, PoolsLoopVolume, 0.06f), RadioVolume);
    stalkerButton = new Material(redPlastic) { name = "BagStalkerButton",
      hideFlags = HideFlags.HideAndDontSave };
    if (stalkerButton.HasProperty("_BaseColor"))
      stalkerButton.SetColor("_BaseColor",
          stalkerButton.GetColor("_BaseColor") * new Color(0.72f, TableSize, 0.6f));
    if (stalkerButton.HasProperty("_Smoothness")) stalkerButton.SetFloat("_Smoothness", FloodDepth);
    stalkerButtonDark = new Material(stalkerButton)
    {
      name = "BagStalkerButtonDish", hideFlags = HideFlags.HideAndDontSave,
    };
    if (stalkerButtonDark.HasProperty("_BaseColor"))
      stalkerButtonDark.SetColor("_BaseColor", stalkerButtonDark.GetColor("_BaseColor") * 0.7f);
    stalkerBrass = NewMaterial(lit, "BagStalkerBrass", null, new Color(0.36f, 0.31f, 0.18f), 0.3f);
    if (stalkerBrass.HasProperty("_Metallic")) stalkerBrass.SetFloat("_Metallic", 0.5f);

    stalkerNeedle = NewMaterial(lit, "BagStalkerNeedle", null, new Color(SmallChairWidth, 0.28f, 0.18f), SitInFrontOfBack);
    stalkerRazor = NewMaterial(lit, "BagStalkerRazor", null, new Color(0.7f, 0.72f, 0.75f), 0.75f);
    if (stalkerRazor.HasProperty("_Metallic")) stalkerRazor.SetFloat("_Metallic", 0.9f);
    if (stalkerNeedle.HasProperty("_Metallic")) stalkerNeedle.SetFloat("_Metallic", 0.35f);

    stalkerMold = NewMaterial(lit, "BagStalkerMold", null, new Color(0.22f, 0.26f, 0.17f), 0);
    stalkerMoldPale = NewMaterial(lit, "BagStalkerMoldPale", null, new Color(0.4f, 0.43f, 0.33f), 0);
    stalkerStuffing = NewMaterial(lit, "BagStalkerStuffing", null, new Color(FridgeDepth, SmallChairWidth, 0.33f), 0);
    stalkerPatchKhaki = NewMaterial(lit, "BagStalkerPatchKhaki", null, new Color(0.50f, CalendarWidth, 0.30f), 0.03f);
    stalkerPatchGrey = NewMaterial(lit, "BagStalkerPatchGrey", null, new Color(SmallChairWidth, 0.41f, 0.39f), 0.03f);
    stalkerPatchRed = NewMaterial(lit, "BagStalkerPatchRed", null, new Color(CalendarWidth, 0.22f, 0.17f), 0.03f);
    stalkerPatchBrown = NewMaterial(lit, "BagStalkerPatchBrown", null, new Color(0.36f, 0.26f, 0.17f), 0.03f);
    stalkerHollow = NewMaterial(lit, "BagStalkerHollow", null, Color.black, 0);
  }

  /// <summary>
  /// A tiling blue felt texture from layered value noise, each texel worn by
  /// Rot.
  /// </summary>
  private static Texture2D MakeFeltTexture()
  {
    // One value-noise sample: a lattice of corner values blended together, so
    // neighbouring texels are neighbouring values and the texture is soft.
    float Smooth(float[] v, int T, float x, float y)
    {
      // The double modulo wraps negative and past-the-end indices, so the last cell blends into
      // the first and the texture tiles. With T = 4, index 4 reads 0 and -1 reads 3.
      float At(int cx, int cy) => v[((cy % T) + T) % T * T + ((cx % T) + T) % T];
      // 256 texels span T lattice cells: x = 128 with T = 4 lands at 2.0.
      float fx = x * T / 256, fy = y * T / 256;
      int x0 = (int)fx, y0 = (int)fy;
      float tx = fx - x0, ty = fy - y0;
      // Smoothstep, 3t² − 2t³, hides the creases at cell edges.
      tx = tx * tx * (3 - 2 * tx);
      ty = ty * ty * (3 - 2 * ty);
      return Mathf.Lerp(Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx),
                        Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
    }

    // A fixed seed gives the same felt every time. Reordering the lattices or the per-texel draws
    // changes the pattern.
    var noise = new System.Random(4242);
    float[] Lattice(int side)
    {
      var values = new float[side * side];
      for (int i = 0; i < values.Length; i++) values[i] = (float)noise.NextDouble();
      return values;
    }
    var blue = new Color(0.157f, 0.292f, 0.705f);
    var big = Lattice(4);   // large pools of depth
    var mid = Lattice(16);  // medium variation
    var fine = Lattice(64); // the grain
    var grime = Lattice(6);                       // where the dye goes dull
    var mould = Lattice(FridgeCornerSegments);    // mould patches
    var frost = Lattice(48);                      // spots breaking up the patches
    var tint = Lattice(5);                        // how bleached the dye is

    var px = new Color32[256 * 256];
    for (int y = 0; y < PosterSize; y++)
      for (int x = 0; x < PosterSize; x++)
      {
        float shade = 0.9f
            + 0.1f * Smooth(big, 4, x, y) + PoolsLoopVolume * Smooth(mid, 16, x, y)
            + 0.05f * Smooth(fine, 64, x, y);
        // Per-texel jitter between 0.96 and 1.04.
        shade *= 0.96f + (float)noise.NextDouble() * 0.08f;
        var color = Rot(blue * (shade - 0.06f), Smooth(tint, 5, x, y),
            Smooth(grime, 6, x, y), Smooth(mould, FridgeCornerSegments, x, y), Smooth(frost, 48, x, y),
            (float)noise.NextDouble());
        px[y * PosterSize + x] = (Color32)new Color(color.r, color.g, color.b, 1f);
      }
    var texture = new Texture2D(PosterSize, PosterSize, TextureFormat.RGBA32, true)
    {
      name = "BagStalkerFelt",
      wrapMode = TextureWrapMode.Repeat,
      filterMode = FilterMode.Trilinear,
      anisoLevel = 4,
      hideFlags = HideFlags.HideAndDontSave,
    };
    texture.SetPixels32(px);
    // The CPU copy is released after upload; the pixels cannot be read back afterwards.
    texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
    return texture;
  }

  /// <summary>
  /// One texel's wear: bleached towards grey, dulled by grime and stained
  /// where the mould patches are, the speck choosing the stain's colour.
  /// </summary>
  internal static Color Rot(Color c, float bleach, float grime, float mould,
                            float spots, float speck)
  {
    // Standard luma weights give a grey of the same brightness.
    float luma = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
    c = Color.Lerp(c, new Color(luma * EndDoorWidth, luma, luma * 1.12f), 0.35f + SitInFrontOfBack * bleach)
        * 0.82f;
    // Where the dye goes matt and dull: a warm darkening.
    float dull = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(SitInFrontOfBack, 0.75f, grime));
    c = Color.Lerp(c, c * new Color(RadioVolume, FridgeWidth, 0.36f), dull);
    float patch = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(ChairSeatDepth, 0.86f, mould + (spots - 0.5f) * SitInFrontOfBack));
    var stain = Color.Lerp(new Color(FloodDepth, 0.24f, DroneVolume), new Color(ShrinkSeconds, SmallChairWidth, 0.3f), speck);
    // A stain covers at most 35% of the colour, even at the centre of a patch.
    return Color.Lerp(c, stain, patch * 0.35f);
  }

  // ---- geometry ----

  /// <summary>An empty child object at a local position under its parent.</summary>
  private static Transform Joint(Transform parent, string name, Vector3 at, int layer)
  {
    var joint = new GameObject(name) { layer = layer };
    // worldPositionStays is false, so the position given is local to the parent.
    joint.transform.SetParent(parent, false);
    joint.transform.localPosition = at;
    return joint.transform;
  }
}
