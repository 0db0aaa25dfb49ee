/*
 * Builds several fixtures inside each pocket-dimension room cell and drives the ones that change:
 * a thrown empty beer can, a quota calendar that reads the game's TimeOfDay, a chair that holds
 * and heals the local player, and a battery bank with its cables. Built pieces are stored in
 * per-cell dictionaries (calendars, chairs, banks), and later per-frame calls look them up by the
 * cell the player stands in. Chair use depends on call order: ChairLook sets lookingAtChair, which
 * HandleChairInteract reads. SitDown sets seatedCell, UpdateSitting then pins, heals or releases
 * the player each frame, and LateUpdateSitting re-pins afterwards. Calendar and bank materials are
 * created lazily and shared by every cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding {
internal sealed partial class PocketDimension : MonoBehaviour {
	/// <summary>
	/// Spawns a loose copy of the held can at double size, hides the held item's meshes so only the
	/// copy shows, and throws it. The vector given to Toss adds 2.4 along the drinker's facing,
	/// PeekHeight upward and 0.8 sideways. With facing (0,0,1), Cross(up, facing) is (1,0,0), so
	/// the can goes to the drinker's right. Normalizing keeps the sideways part at 0.8 even if
	/// facing is tilted.
	/// </summary>
	internal void TossEmpty(BeerItem beer, GameNetcodeStuff.PlayerControllerB drinker) {
		GameObject can = MakeBeerModel(beer.gameObject, RoomLayer);
		can.transform.localScale = Vector3.one * 2f;
		OpenCan(can);
		// Detaching with worldPositionStays true keeps the copy where it was built instead of
		// snapping it to world coordinates.
		can.transform.SetParent(null, true);
		beer.EnableItemMeshes(false);
		Vector3 facing = drinker.transform.forward;
		Toss(can, facing * 2.4f + Vector3.up * PeekHeight + Vector3.Cross(Vector3.up, facing).normalized * 0.8f);
	}
}

// The quota calendar on the wall: a header, a box per day (today's highlighted, the days
// already gone crossed off) and a footer with the quota's progress.
internal sealed partial class PocketDimension : MonoBehaviour {
  /// <summary>
  /// Builds the calendar under the room at the near wall (z -2.5) and stores it in calendars[cell].
  /// Materials must exist before any Block call uses them, and the closing UpdateCalendar fills in
  /// the text and day states immediately.
  /// </summary>
  void BuildCalendar(GameObject room, int cell, int layer) {
    EnsureCalendarMaterials();
    GameObject calendar = new GameObject("QuotaCalendar") { layer = layer };
    calendar.transform.SetParent(room.transform, false);
    calendar.transform.localPosition = new Vector3(CalendarX, CalendarHeight, -2.5f);
    calendar.transform.localRotation = Quaternion.Euler(0f, SpawnFacing, 0f);
    // Borrow the HUD's font when there is one.
    TMP_FontAsset titleFont = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
        ? WheelController.LocalPlayer.cursorTip.font : null;

    // Offset from the calendar's centre used to place the nail, header and title near the top and
    // the footer near the bottom.
    float half = 0.29f;
    // Layers step forward in local z so they don't share a depth: paper at -0.002, header and
    // boxes at -0.0045, crosses at -0.0065, text at -0.008.
    Block(calendar, "Paper", new Vector3(0f, 0f, -0.002f), new Vector3(CalendarWidth, CalendarTall, 0.004f), paper, layer, false);
    // A nail head at the top.
    Block(calendar, "Nail", new Vector3(0f, half + 0.015f, -0.006f), new Vector3(RugThick, RugThick, RugThick), metal, layer, false);
    Block(calendar, "Header", new Vector3(0f, half - 0.05f, -0.0045f),
      new Vector3(0.41f, 0.085f, 0.001f), paperHeader, layer, false);
    Text(calendar, "Heading", new Vector3(0f, half - 0.05f), new Vector2(ShrinkSeconds, ButtonPull), "QUOTA", Color.white, titleFont, layer);
    TextMeshPro title = Text(calendar, "Title", new Vector3(0f, half - BubblesVolume), new Vector2(ShrinkSeconds, SeamGap), "", Ink, titleFont, layer);

    // Days in two columns, top to bottom; an odd last box (the sell day) sits centered.
    int days = QuotaDays();
    // Two boxes per row, rounded up: 4 days give 2 rows, 5 give 3.
    int rows = (days + 1) / 2;
    // Rows share a 0.32 column with 0.02 gaps, capped at 0.13 tall. For 5 days (3 rows) this is
    // (0.32 - 0.04) / 3 ≈ 0.093. For 4 days it would be 0.15, so the cap gives 0.13. For 8 days (4
    // rows) it is 0.065.
    float boxW = 0.19f, boxH = Mathf.Min(0.13f, (0.32f - 0.02f * (rows - 1)) / rows);
    Renderer[] boxes = new Renderer[days];
    GameObject[] crosses = new GameObject[days];
    for (int i = 0; i < days; i++) {
      int row = i / 2, column = i % 2;
      // Columns sit at ±(0.19 + 0.02) / 2 = ±0.105. Only an odd count's final box is centred at x
      // 0.
      float x = i == days - 1 && days % 2 == 1 ? 0f : (column == 0 ? -1f : 1f) * (boxW + 0.02f) / 2f;
      // The first row's top edge is at y 0.13, and each later row drops by one box height plus the
      // 0.02 gap.
      float y = 0.13f - boxH / 2 - row * (boxH + 0.02f);
      GameObject box = Block(calendar, "Day", new Vector3(x, y, -0.0045f), new Vector3(boxW, boxH, 0.001f), paperBox, layer, false);
      boxes[i] = box.GetComponent<Renderer>();
      // The last box is always the sell day, matching the extra day QuotaDays adds.
      string label = i == days - 1 ? "SELL" : $"DAY {i + 1}";
      Text(calendar, "Label", new Vector3(x, y + boxH * 0.22f), new Vector2(boxW - 0.03f, boxH * 0.32f), label, Ink, titleFont, layer);
      // Both strokes hang under one parent, so one SetActive in UpdateCalendar shows or hides the
      // whole X. It starts hidden.
      GameObject cross = new GameObject("Cross") { layer = layer };
      cross.transform.SetParent(calendar.transform, false);
      cross.transform.localPosition = new Vector3(x, y - boxH * 0.08f, -0.0065f);
      // Each stroke is 75% of the box's shorter side, so the X stays inside the box.
      float strike = Mathf.Min(boxW, boxH) * 0.75f;
      foreach (float angle in new[] { CellSize, -40f })
        Block(cross, "Stroke", Vector3.zero, new Vector3(RugThick, strike, 0.001f), inkRed, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, angle);
      cross.SetActive(false);
      crosses[i] = cross;
    }
    TextMeshPro footer = Text(calendar, "Footer", new Vector3(0f, -half + 0.05f), new Vector2(0.39f, PoolsLoopVolume), "", Ink, titleFont, layer);
    // The footer's two lines break only at the explicit newline. Auto-sizing shrinks the text
    // instead of wrapping it.
    footer.enableWordWrapping = false;

    // Boxes and Crosses are indexed by day, which UpdateCalendar relies on when it walks both
    // arrays together.
    calendars[cell] = new Calendar { Boxes = boxes, Crosses = crosses, Title = title, Footer = footer };
    UpdateCalendar(calendars[cell]);
  }

  /// <summary>
  /// Creates one centred TextMeshPro label in the parent's space. The z of at is ignored and forced
  /// to -0.008 so the text sits in front of everything else. Auto-sizing between 0.05 and 2 fits
  /// the text inside the sizeDelta box. TMP's default font stays when no font is given.
  /// </summary>
  static TextMeshPro Text(GameObject parent, string name, Vector3 at, Vector2 size, string text, Color color, TMP_FontAsset font, int layer) {
    GameObject go = new GameObject(name) { layer = layer };
    go.transform.SetParent(parent.transform, false);
    go.transform.localPosition = new Vector3(at.x, at.y, -0.008f);
    TextMeshPro tmp = go.AddComponent<TextMeshPro>();
    if (font != null) tmp.font = font;
    tmp.rectTransform.sizeDelta = size;
    tmp.alignment = TextAlignmentOptions.Center;
    tmp.enableAutoSizing = true;
    tmp.fontSizeMin = 0.05f;
    tmp.fontSizeMax = 2f;
    tmp.color = color;
    tmp.text = text;
    return tmp;
  }

  // How many quota days, sell day included: the deadline's day count plus one.
  static int QuotaDays() {
    TimeOfDay time = TimeOfDay.Instance;
    // Without TimeOfDay or its quota variables, 3 deadline days are assumed, giving 4 boxes. The
    // clamp to 2..8 keeps the calendar at four rows at most. A deadline of 0 still yields 2 boxes.
    return Mathf.Clamp((time != null && time.quotaVariables != null ? time.quotaVariables.deadlineDaysAmount : 3) + 1, 2, 8);
  }

  // Refreshes the calendar of every occupied cell.
  void UpdateCalendars(HashSet<int> occupiedCells) {
    // Calendars that were never built are skipped, as are those whose Title object has been
    // destroyed (Unity reports those as null).
    foreach (int cell in occupiedCells)
      if (calendars.TryGetValue(cell, out Calendar calendar) && calendar.Title != null)
        UpdateCalendar(calendar);
  }

  /// <summary>
  /// Derives today's box, money and days left, joins them into one key, and returns early when the
  /// key matches the last one shown. Calling it every frame therefore only touches text and
  /// materials when something changes.
  /// </summary>
  void UpdateCalendar(Calendar calendar) {
    TimeOfDay time = TimeOfDay.Instance;
    int days = calendar.Boxes.Length;
    // Without TimeOfDay it assumes the quota has just started, so focus lands on day one.
    int left = time != null ? time.daysUntilDeadline : days - 1;
    // With 4 boxes, 3 days left gives focus 0 (DAY 1), and 0 days left gives focus 3 (SELL).
    // Negative values or more days left than boxes are clamped into range.
    int focus = Mathf.Clamp(days - 1 - left, 0, days - 1); // the day being worked on, sell last
    int fulfilled = time != null ? time.quotaFulfilled : 0;
    int quota = time != null ? time.profitQuota : 0;
    int more = time != null ? time.timesFulfilledQuota + 1 : 1; // this quota's number in the chain
    // left is in the key as well as focus because the footer's wording depends on left even when
    // the clamp keeps focus unchanged.
    string config = $"{focus}|{fulfilled}|{quota}|{more}|{left}";
    if (config == calendar.Shown) return;
    calendar.Shown = config;
    calendar.Title.text = $"Quota #{more}";
    // Zero or negative days left both read as the sell day.
    string dayLeft = left <= 0 ? "Sell today!" : left == 1 ? "1 day left" : $"{left} days left";
    // The literal dollar signs are doubled-up text, not interpolation. The size tag shrinks the
    // second line to 70% of the first.
    calendar.Footer.text = $"${fulfilled} / ${quota}\n<size=70%>{dayLeft}</size>";
    for (int i = 0; i < days; i++) {
      // Today's box is highlighted, every earlier day crossed off.
      if (calendar.Boxes[i] != null) calendar.Boxes[i].sharedMaterial = i == focus ? paperToday : paperBox;
      if (calendar.Crosses[i] != null) calendar.Crosses[i].SetActive(i < focus);
    }
  }

  void EnsureCalendarMaterials() {
    // Returns only when all five materials exist. If any one is missing, all five are rebuilt.
    // They use the shader of fabric, which must already be set.
    if (paper != null && paperBox != null && paperToday != null && paperHeader != null && inkRed != null) return;
    Shader shader = fabric.shader;
    paper = NewMaterial(shader, "BagRoomCalendarPaper", null, new Color(0.84f, 0.81f, 0.73f), 0.1f);
    paperBox = NewMaterial(shader, "BagRoomCalendarBox", null, new Color(0.93f, SmallChairBackTop, 0.87f), 0.1f);
    paperToday = NewMaterial(shader, "BagRoomCalendarToday", null, new Color(0.96f, 0.78f, 0.28f), 0.1f);
    paperHeader = NewMaterial(shader, "BagRoomCalendarHeader", null, new Color(TableSize, 0.1f, 0.08f), 0.15f);
    inkRed = NewMaterial(shader, "BagRoomCalendarInk", null, new Color(0.72f, 0.06f, 0.05f), FloodDepth);
  }
}

// Chairs to rest and heal in, and the battery bank on its stool with a charging flashlight
// and cables run up to the ceiling and along the floor.
internal sealed partial class PocketDimension : MonoBehaviour {
  /// <summary>
  /// seatedCell is -1 when nobody is seated. SitDown sets it and StandUp clears it.
  /// </summary>
  bool Seated => seatedCell >= 0;

  // One cell's chair; only the colliders of the parts in "solid" count as looking at it.
  void RegisterChair(int cell, GameObject chair, params GameObject[] solid) {
    Chair set = new Chair { Root = chair.transform };
    foreach (GameObject part in solid) {
      Collider collider;
      if (part.TryGetComponent<Collider>(out collider)) set.Colliders.Add(collider);
    }
    chairs[cell] = set;
  }

  /// <summary>
  /// Only the chair in the player's current cell counts. The result is stored in lookingAtChair for
  /// HandleChairInteract to use, and the prompt is written only on a hit. When the player is
  /// outside every cell, CellAt gives a negative index and this returns false.
  /// </summary>
  bool ChairLook(GameNetcodeStuff.PlayerControllerB player, Collider looked) {
    int cell = CellAt(player.transform.position);
    Chair chair;
    lookingAtChair = cell >= 0 && chairs.TryGetValue(cell, out chair) && chair.Colliders.Contains(looked);
    if (lookingAtChair) player.cursorTip.text = "Sit down : [" + InteractKey() + "]";
    return lookingAtChair;
  }

  // Sit down while looking at a chair, stand up anywhere while seated: you don't have
  // to find it again to leave it.
  bool HandleChairInteract(GameNetcodeStuff.PlayerControllerB player) {
    // While seated, interacting always stands up and steps out, wherever the player is looking.
    if (Seated) { StandUp(player, true); return true; }
    if (!lookingAtChair) return false;
    SitDown(player);
    return true;
  }

  /// <summary>
  /// Looks the chair up again from the player's position rather than trusting lookingAtChair alone,
  /// and returns without effect if the cell has no live chair.
  /// </summary>
  void SitDown(GameNetcodeStuff.PlayerControllerB player) {
    int cell = CellAt(player.transform.position);
    Chair chair;
    if (cell < 0 || !chairs.TryGetValue(cell, out chair) || chair.Root == null) return;
    // No sitting mid-animation, on a ladder, held by an enemy, grabbing something or dead.
    if (player.inSpecialInteractAnimation || player.isClimbingLadder || player.inAnimationWithEnemy != null
     || player.isGrabbingObjectAnimation || player.isPlayerDead) return;
    // Crouching is cancelled first so the sitting pose starts from standing.
    if (player.isCrouching) player.Crouch(false);
    seatedCell = cell;
    // Healing progress starts fresh with each sit.
    healed = 0f;
    // Clearing the look flag keeps the "Sit down" prompt from lingering once seated.
    lookingAtChair = false;
    PinToChair(player, chair);
    // Marking a special animation and clamping the look angles keep the player in the seat with a
    // limited view while seated. StandUp undoes each of these.
    player.inSpecialInteractAnimation = true;
    player.clampLooking = true;
    player.minVerticalClamp = 60f;
    player.maxVerticalClamp = -70f;
    player.horizontalClamp = 80f;
    // A leftover stop trigger from the last stand-up is cleared before the sit trigger so it can't
    // cancel the sit.
    player.playerBodyAnimator.ResetTrigger(StopAnimation);
    player.playerBodyAnimator.SetTrigger(SitAnimation);
    // The chair's yaw is truncated to whole degrees by the cast to short.
    player.UpdateSpecialAnimationValue(true, (short)chair.Root.eulerAngles.y, 0f, false);
  }

  // moveOut steps the player out in front of the chair.
  void StandUp(GameNetcodeStuff.PlayerControllerB player, bool moveOut) {
    // The cell is saved before seatedCell is cleared because the step-out below still needs it.
    // Clearing it first releases the seat even when the player is null.
    int cell = seatedCell;
    seatedCell = -1;
    if (player == null) return;
    player.inSpecialInteractAnimation = false;
    // The camera's local rotation is reset only if look clamping was active, undoing the seated
    // view offset.
    if (player.clampLooking && player.gameplayCamera != null) player.gameplayCamera.transform.localEulerAngles = Vector3.zero;
    player.clampLooking = false;
    if (player.playerBodyAnimator != null) {
      player.playerBodyAnimator.ResetTrigger(SitAnimation);
      player.playerBodyAnimator.SetTrigger(StopAnimation);
    }
    player.UpdateSpecialAnimationValue(false, 0, 0f, false);
    Chair chair;
    if (moveOut && chairs.TryGetValue(cell, out chair) && chair.Root != null) {
      // The player steps out 0.75 along the chair's flattened forward. Height is taken from the
      // cell centre instead of the seat, and the player faces the chair's yaw.
      Vector3 out_ = chair.Root.position + Flat(chair.Root.forward) * 0.75f;
      out_.y = CellCenter(cell).y;
      player.TeleportPlayer(out_, true, chair.Root.eulerAngles.y, false, true);
    }
  }

  /// <summary>
  /// Drops the vertical part and renormalizes, so a tilted chair still gives a unit horizontal
  /// direction. A straight-up vector gives zero.
  /// </summary>
  static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

  static void PinToChair(GameNetcodeStuff.PlayerControllerB player, Chair chair) {
    // The seat point is 0.785 up and 0.03 back in the chair's own space. The rotation keeps only
    // the chair's yaw, so any tilt of the chair never tilts the player.
    Vector3 at = chair.Root.TransformPoint(new Vector3(0f, 0.785f, -0.03f));
    player.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, chair.Root.eulerAngles.y, 0f));
  }

  /// <summary>
  /// Runs each frame while seated. It releases the seat on any listed condition, without stepping
  /// out, then pins the player and heals.
  /// </summary>
  void UpdateSitting(GameNetcodeStuff.PlayerControllerB player) {
    if (!Seated || player == null) return;
    Chair chair;
    // Leaving the room, dying, losing control, being grabbed or leaving the cell ends the seat.
    if (visit == null || player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null
     || CellAt(player.transform.position) != seatedCell || !chairs.TryGetValue(seatedCell, out chair) || chair.Root == null) { StandUp(player, false); return; }
    PinToChair(player, chair);
    // At full health the fraction is dropped, so no healing is banked for later.
    if (player.health >= MaxHealth) { healed = 0f; return; }
    // Heal at the host's rate, whole points at a time.
    healed += HostSync.Current.ChairHealRate * Time.deltaTime;
    int gained = Mathf.FloorToInt(healed);
    if (gained < 1) return;
    healed -= gained;
    player.health = Mathf.Min(MaxHealth, player.health + gained);
    // Critical injury is lifted only once health reaches 20.
    if (player.health >= 20 && player.criticallyInjured) player.MakeCriticallyInjured(false);
    if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(player.health, false);
  }

  /// <summary>
  /// Runs after the frame's movement to pull the player back into the seat, and rewrites the prompt
  /// each frame with a healing note below full health. It does no Seated check itself: with
  /// seatedCell at -1 the lookup finds nothing unless a chair is registered under -1.
  /// </summary>
  void LateUpdateSitting(GameNetcodeStuff.PlayerControllerB player) {
    Chair chair;
    if (!chairs.TryGetValue(seatedCell, out chair) || chair.Root == null) return;
    PinToChair(player, chair);
    player.cursorTip.text = player.health < MaxHealth ? "Stand up : [" + InteractKey() + "]\nResting... (healing)" : "Stand up : [" + InteractKey() + "]";
  }

  /// <summary>
  /// True only while host sync is active and the host has PortableCharger turned on.
  /// </summary>
  static bool ChargerOn => HostSync.Active && HostSync.Current.PortableCharger;

  /// <summary>
  /// The bank stands on a 0.45-high stool near a corner, turned -40° about y. The body's 0.56 × 0.3
  /// × 0.34 size is the same w, h, d passed to BuildBankCrank and BuildBankCables. The finished
  /// parts are stored in banks[cell].
  /// </summary>
  void BuildBatteryBank(GameObject room, int cell, int layer) {
    EnsureBankMaterials();
    GameObject holder = new GameObject("BatteryBank") { layer = layer };
    holder.transform.SetParent(room.transform, false);
    holder.transform.localPosition = new Vector3(1.95f, 0f, -2f);
    holder.transform.localRotation = Quaternion.Euler(0f, -40f, 0f);
    BuildStool(holder, 0.45f, new Vector2(TableSize, SmallChairWidth), layer);

    GameObject bank = new GameObject("Bank") { layer = layer };
    bank.transform.SetParent(holder.transform, false);
    bank.transform.localPosition = new Vector3(0f, 0.45f, 0f);
    Block(bank, "Body", new Vector3(0f, 0.15f, 0f), new Vector3(0.56f, 0.3f, 0.34f), bankBody, layer, true);
    // Four bumpers at the corners.
    foreach (float cx in new[] { -0.28f, 0.28f })
      foreach (float cz in new[] { -0.17f, 0.17f })
        Block(bank, "Bumper", new Vector3(cx, 0.15f, cz), new Vector3(0.042f, 0.32f, 0.042f), bankTrim, layer, false);
    Block(bank, "Skirt", new Vector3(0f, 0.0125f, 0f), new Vector3(0.572f, FridgeWall, 0.352f), bankTrim, layer, false);
    Block(bank, "Band", new Vector3(0f, 0.216f, 0.173f), new Vector3(0.52f, SeamGap, ScreamChance), bankTrim, layer, false);
    // The service panel on the face, with a screw in each corner.
    float pBottom = 0.036f, pTop = 0.201f;
    Block(bank, "Panel", new Vector3(0f, (pBottom + pTop) / 2, 0.171f), new Vector3(0.48f, pTop - pBottom, 0.004f), bankPanel, layer, false);
    foreach (float sx in new[] { -0.225f, 0.225f })
      foreach (float sy in new[] { pBottom + RugThick, pTop - RugThick })
        Disc(bank, "Screw", new Vector3(sx, sy, 0.174f), 0.011f, 0.002f, metal, layer);

    // Two ports at x 0.17 and 0.25, at height 0.105 on the face.
    for (int i = 0; i < 2; i++) {
      float px = 0.17f + i * 0.08f;
      Block(bank, "PortBezel", new Vector3(px, 0.105f, 0.173f), new Vector3(0.062f, 0.036f, 0.004f), bankTrim, layer, false);
      Block(bank, "Port", new Vector3(px, 0.105f, 0.174f), new Vector3(0.05f, FridgeWall, ScreamChance), chargeCord, layer, false);
    }
    // The two tilted strokes share one angle and are offset in x and y to form the bolt mark.
    Block(bank, "Bolt", new Vector3(-0.19f, 0.126f, 0.175f), new Vector3(FridgeWall, 0.08f, ScreamChance), ledOn, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, -25f);
    Block(bank, "Bolt", new Vector3(-0.17f, CushionThick, 0.175f), new Vector3(FridgeWall, 0.08f, ScreamChance), ledOn, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, -25f);
    // Power button with a ring round it.
    Disc(bank, "PowerRing", new Vector3(0.215f, 0.156f, 0.174f), 0.034f, 0.004f, bankTrim, layer);
    Disc(bank, "PowerButton", new Vector3(0.215f, 0.156f, 0.177f), FlipFlopTop, 0.004f, ledOn, layer);
    // Vent slots down both sides.
    foreach (float side in new[] { -1f, 1f })
      for (int v = 0; v < 6; v++)
        Block(bank, "Vent", new Vector3(side * 0.281f, 0.3f * (0.45f + v * 0.075f), -0.01f), new Vector3(0.004f, 0.011f, 0.17f), chargeCord, layer, false);
    Block(bank, "Sticker", new Vector3(-0.2815f, 0.066f, 0f), new Vector3(0.002f, 0.045f, 0.075f), bankSticker, layer, false);
    Block(bank, "StickerStripe", new Vector3(-0.2825f, 0.066f, 0f), new Vector3(0.002f, 0.008f, 0.06f), chargeCord, layer, false);
    // The carry handle on top, on two hinges.
    float hingeZ = -0.135f;
    foreach (float hx in new[] { -0.21f, 0.21f })
      Block(bank, "Hinge", new Vector3(hx, 0.312f, hingeZ), new Vector3(0.03f, 0.024f, ButtonDimple), bankTrim, layer, false);
    Block(bank, "Handle", new Vector3(0f, 0.312f, hingeZ), new Vector3(0.39f, FlipFlopTop, 0.024f), bankTrim, layer, false);
    foreach (float gx in new[] { -0.08f, -0.02f }) Disc(bank, "Grommet", new Vector3(gx, 0.225f, -0.172f), 0.026f, 0.004f, bankTrim, layer);
    Disc(bank, "Input", new Vector3(BubblesVolume, 0.15f, -0.172f), 0.03f, 0.004f, bankTrim, layer);
    Disc(bank, "InputHole", new Vector3(BubblesVolume, 0.15f, -0.174f), 0.014f, 0.003f, chargeCord, layer);
    // This grommet is a cylinder turned about z, unlike the Disc parts, and set on the body's +x
    // side.
    GameObject ventB = Round(bank, "Grommet", new Vector3(0.282f, CushionThick, 0.05f), new Vector3(0.026f, 0.002f, 0.026f), PrimitiveType.Cylinder, bankTrim, layer);
    ventB.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
    NoShadow(ventB);
    BuildBankCrank(bank, 0.56f, 0.3f, layer);
    // Four LEDs in a row on the face.
    Renderer[] leds = new Renderer[4];
    // first = -0.09 + 0.05 = -0.04, so the LEDs sit at x -0.04, 0.02, 0.08 and 0.14. They start
    // with ledOff, and their renderers are kept for the stored bank.
    float gap = 0.06f, first = -gap * 3f / 2f + 0.05f;
    for (int i = 0; i < 4; i++) {
      GameObject led = Block(bank, $"Led{i}", new Vector3(first + i * gap, 0.156f, 0.175f), new Vector3(SeamGap, 0.022f, ScreamChance), ledOff, layer, false);
      leds[i] = led.GetComponent<Renderer>();
    }
    GameObject glowObject = new GameObject("Glow");
    glowObject.transform.SetParent(bank.transform, false);
    glowObject.transform.localPosition = new Vector3(0f, 0.18f, 0.32f);
    Light glow = glowObject.AddComponent<Light>();
    glow.type = LightType.Point;
    glow.color = new Color(0.35f, 1f, 0.45f);
    glow.range = 0.8f;
    // HDRP lights take their intensity through HDAdditionalLightData, so lumens and range are set
    // there as well as on the Light.
    HDAdditionalLightData hdGlow = glowObject.AddComponent<HDAdditionalLightData>();
    hdGlow.SetIntensity(25f, LightUnit.Lumen);
    hdGlow.range = 0.8f;

    // The plug with the charging flashlight in it.
    Vector3 plugBase = new Vector3(0.17f, 0.555f, 0.179f);
    Block(holder, "Plug", plugBase + new Vector3(0f, 0f, ScreamChance), new Vector3(SeamGap, 0.02f, 0.02f), chargeCord, layer, false);
    BuildChargingFlashlight(holder, plugBase + new Vector3(0f, 0f, 0.02f), 0.75f, 0.17f, layer);
    // Cables are parented to the room so their points can be given in the room's wall, floor and
    // ceiling coordinates.
    BuildBankCables(room, holder.transform, 0.45f, 0.56f, 0.3f, 0.34f, layer);
    banks[cell] = new BatteryBank { Root = holder, Leds = leds, Glow = glow };
  }

  // The bank's side crank: mount plate, axle and nut, then an arm angled down with a grip at its end.
  void BuildBankCrank(GameObject bank, float w, float h, int layer) {
    Vector3 at = new Vector3(-w / 2f, h * 0.5f, -0.07f);
    GameObject crank = new GameObject("Crank") { layer = layer };
    // Places a cylinder that runs outward along -x from the mount. from is where it starts and
    // length how far it reaches, so its centre sits at -(from + length/2). The y scale is length/2
    // because Unity's cylinder is two units tall. For example, the axle starts at 0.009 and spans
    // 0.03, ending at 0.039, exactly where the nut begins.
    GameObject Out(string name, float from, float length, float diameter, Material mat, Vector3 offset) {
      GameObject part = Round(crank, name, offset + new Vector3(-(from + length / 2f), 0f, 0f), new Vector3(diameter, length / 2f, diameter), PrimitiveType.Cylinder, mat, layer);
      part.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
      return part;
    }
    crank.transform.SetParent(bank.transform, false);
    crank.transform.localPosition = at;
    Out("CrankPlate", 0.003f, PipingRadius, ButtonPull, bankTrim, Vector3.zero);
    Out("CrankPlateRim", 0.009f, 0.004f, 0.045f, metal, Vector3.zero);
    Out("CrankAxle", 0.009f, 0.03f, FlipFlopTop, metal, Vector3.zero);
    Out("CrankNut", 0.039f, 0.008f, 0.026f, metal, Vector3.zero);
    // The arm points down, tilted 30° about x. The arm block is centred halfway along it, and the
    // pin and grip sit at its 0.1 end.
    Vector3 arm = Quaternion.Euler(30f, 0f, 0f) * Vector3.down;
    float outer = -0.036f;
    Block(crank, "CrankArm", new Vector3(outer, 0f, 0f) + arm * 0.05f, new Vector3(ScreamChance, 0.12f, 0.022f), metal, layer, false).transform.localRotation =
      Quaternion.FromToRotation(Vector3.down, arm);
    Vector3 at_ = arm * 0.1f;
    Out("CrankPin", 0.03f, 0.016f, ScreamChance, metal, at_);
    Out("CrankGrip", 0.042f, BulbRadius, 0.024f, bankTrim, at_);
    Out("CrankGripCap", 0.097f, SeamWidth, FlipFlopTop, metal, at_);
  }

  /// <summary>
  /// Unity's cylinder is two units tall, so half the thickness goes into the y scale while the
  /// diameter fills x and z. Shadows are turned off.
  /// </summary>
  static void Disc(GameObject parent, string name, Vector3 at, float diameter, float thickness, Material mat, int layer) {
    GameObject disc = Round(parent, name, at, new Vector3(diameter, thickness / 2, diameter), PrimitiveType.Cylinder, mat, layer);
    disc.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
    NoShadow(disc);
  }

  // Two cords from the back of the bank up the wall and along the ceiling, and one from its
  // side along the floor to the far wall.
  void BuildBankCables(GameObject room, Transform bank, float seat, float w, float h, float d, int layer) {
    const float radius = 0.008f;

    // A point on the bank in the room's own coordinates.
    Vector3 Bank(float x, float y, float z) => room.transform.InverseTransformPoint(bank.TransformPoint(new Vector3(x, y, z)));
    float CeilingY(float x) => CeilingAt(x) - radius - 0.002f;
    float nearZ = -2.5f + radius + 0.002f;
    float farZ = 2.5f - radius - 0.002f;

    // The first cord leaves the back of the bank, reaches the near wall, climbs it at x 2.4 and
    // ends just below the ceiling.
    Cable(room, layer, new[] {
      Bank(-0.08f, seat + h * 0.75f, -d / 2f - SeamWidth), Bank(-0.08f, seat + h * 0.75f, -d / 2f - 0.06f),
      new Vector3(2.27f, seat + h * 0.78f, nearZ + 0.03f),
      new Vector3(2.36f, seat + h + LabelHalfHeight, nearZ), new Vector3(2.4f, seat + h + 0.22f, nearZ),
      new Vector3(2.4f, (seat + 3.45f) / 2f, nearZ), new Vector3(2.4f, 3.33f, nearZ),
      new Vector3(2.4f, 3.44f, -2.47f)
    });
    // The second cord climbs at x 2.43. Its last 15 points (i 0 to 14) run from the wall corner
    // toward a point LabelHalfHeight from the room's centre, each one following the ceiling height
    // at its own x.
    float cordX = 2.43f;
    List<Vector3> goneRight = new List<Vector3> {
      Bank(-0.02f, seat + h * 0.75f, -d / 2f - SeamWidth), Bank(-0.02f, seat + h * 0.75f, -d / 2f - 0.06f),
      new Vector3(2.3f, seat + h * 0.78f, nearZ + 0.03f),
      new Vector3(2.39f, seat + h + LabelHalfHeight, nearZ), new Vector3(cordX, seat + h + 0.22f, nearZ),
      new Vector3(cordX, (seat + 3.45f) / 2f, nearZ), new Vector3(cordX, CeilingY(cordX) - BubblesVolume, nearZ)
    };
    Vector2 crest = new Vector2(cordX, nearZ), apex = Vector2.zero + (crest - Vector2.zero).normalized * LabelHalfHeight;
    for (int i = 0; i <= 14; i++) { Vector2 step = Vector2.Lerp(crest, apex, i / 14f); goneRight.Add(new Vector3(step.x, CeilingY(step.x), step.y)); }
    Cable(room, layer, goneRight.ToArray());

    float backX = OppositeWallX - 0.3f + ButtonPull;
    float slack = -0.09f;
    // runX works out to 2.5 - 0.008 - 0.002 - 0.06 = 2.43. This third cord leaves the bank's side,
    // drops to the floor, runs along it in z, then rises at z -0.09 and ends at height 0.67 by
    // backX.
    float floor = radius + 0.001f, runX = farZ - 0.06f;
    Cable(room, layer, new[] {
      Bank(w / 2f + FridgeWall, seat + h * 0.3f, 0.05f), Bank(w / 2f + PoolsLoopVolume, seat + h * SitInFrontOfBack, 0.05f),
      Bank(w / 2f + 0.1f, seat * 0.4f, 0.08f), Bank(w / 2f + BubblesVolume, floor, BubblesVolume), new Vector3(runX, floor, Bank(0f, 0f, BubblesVolume).z + SitInFrontOfBack),
      new Vector3(runX, floor, -0.9f),
      new Vector3(runX, floor, slack - SitInFrontOfBack), new Vector3(runX, floor + 0.02f, slack - LabelHalfHeight), new Vector3(runX, FloodDepth, slack),
      new Vector3(runX, 0.45f, slack), new Vector3(runX, ChairSeatDepth, slack), new Vector3(backX + 0.05f, 0.67f, slack), new Vector3(backX + 0.002f, 0.67f, slack)
    });
  }

  // A cable tube through the points, kept just inside the room's walls, floor and ceiling.
  void Cable(GameObject room, int layer, Vector3[] points) {
    GameObject go = new GameObject("BankCable") { layer = layer };
    go.transform.SetParent(room.transform, false);
    const float keepOff = 0.01f;
    go.AddComponent<MeshFilter>().sharedMesh = Tube(points, 0.008f, float.NegativeInfinity, p => {
      float x = Mathf.Min(p.x, 2.5f - keepOff);
      return new Vector3(x, Mathf.Clamp(p.y, keepOff, CeilingAt(x) - keepOff), Mathf.Max(p.z, -2.5f + keepOff));
    });
    go.AddComponent<MeshRenderer>().sharedMaterial = chargeCord;
    NoShadow(go);
  }
}
}
