/*
 * Runs the local player's ways into, around and out of the belt-bag pocket dimension. Open-key and
 * interact presses arrive through HandleKey and HandleInteract, which either act at once or arm a
 * hold: lookingAtCrawl, jumpHoldBag or leaveHold. UpdateCrawlHold and UpdateJumpHold add
 * Time.deltaTime on each call, so their timing assumes one call per frame. Finished holds lead to
 * Crawl, JumpIntoHeld or SqueezeOut. Crawl and the debug buttons move the player between the
 * lining, pools, home and pocket zones inside a FadeThrough callback, while Enter and Leave cross
 * between the world and the dimension. The flags squeezing, fading, jumpingIn and visit block most
 * actions while one transition is under way.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace BagOfHolding {

    internal sealed partial class PocketDimension : MonoBehaviour {
        /// <summary>
        /// Returns true when the interact press is consumed and false to let HandleInteract try its
        /// next handler. Looking at a bed in an unmoved lining cell pushes that bed locally and
        /// then shares the push: the host relays it with ulong.MaxValue as the sender argument, and
        /// a client sends it to the host.
        /// </summary>
        private bool HandleCrawlInteract(PlayerControllerB player) {
            // Looking at a crawl spot only swallows the press. The crawl itself needs a held
            // interact, which UpdateCrawlHold counts.
            if (lookingAtCrawl != 0) {
                return true;
            }
            if (!lookingAtBed) {
                return false;
            }
            // A negative cell means the player is not in a lining. That, a bed already pushed, or
            // a busy animation still returns true, so no later handler reacts to the same press.
            int cell = LiningAt(player.transform.position);
            if (cell < 0 || bedMoved.Contains(cell) || player.inSpecialInteractAnimation) {
                return true;
            }
            MoveBed(cell);
            if (IsRoomHost) {
                RelayEvent(RoomMessage.Bed, (ulong)cell, ulong.MaxValue);
            } else {
                SendToHost(RoomMessage.Bed, (ulong)cell);
            }
            lookingAtBed = false;
            return true;
        }
        /// <summary>
        /// Safe to call twice for the same cell, because bedMoved.Add returns false for a
        /// duplicate. This lets the local push and a later echoed Bed message meet without sliding
        /// twice. Cells outside 0..MaxRooms-1 are ignored. The cell is marked as moved even when
        /// its lining or bed is not built, in which case no slide is started.
        /// </summary>
        private void MoveBed(int cell) {
            if (cell < 0 || cell >= MaxRooms || !bedMoved.Add(cell)) {
                return;
            }
            if (linings.TryGetValue(cell, out var lining) && lining.Closet != null && lining.Closet.Bed != null) {
                StartCoroutine(SlideBed(lining.Closet));
            }
        }
        /// <summary>
        /// Slides the bed from where it is now to BedHome pushed BedPush units along local back,
        /// over BedSlideTime seconds, using SmoothStep easing with a damped sine wobble added.
        /// Example: at t = 0.5, wobble = 0.5 + 0.03·sin(4.5π)·0.5 = 0.515, which is then clamped
        /// and eased.
        /// </summary>
        private IEnumerator SlideBed(ClosetParts closet) {
            // The scrape clip is built on first use and kept, so MakeScrape runs at most once
            // while scrapeClip holds it.
            scrapeClip ??= MakeScrape();
            PlayAt(closet.Bed.position + Vector3.up * 0.3f, scrapeClip, 0.85f, 1f);
            Vector3 from = closet.Bed.localPosition;
            Vector3 to = closet.BedHome + Vector3.back * BedPush;
            for (float time = 0f; time < BedSlideTime; time += Time.deltaTime) {
                // Unity's null check is also true for a destroyed Transform, so the slide stops
                // quietly if the room is torn down partway through.
                if (closet.Bed == null) {
                    yield break;
                }
                float t = time / BedSlideTime;
                float wobble = t + 0.03f * Mathf.Sin(t * Mathf.PI * 9f) * (1f - t);
                closet.Bed.localPosition = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(wobble)));
                yield return null;
            }
            // The loop stops before t reaches 1, so the bed is set exactly on the target at the
            // end.
            if (closet.Bed != null) {
                closet.Bed.localPosition = to;
            }
        }
        /// <summary>
        /// Any frame where the hold breaks sets progress back to zero, so holds never carry over. A
        /// break can be looking away, a squeeze or fade, a special animation, or releasing
        /// interact. The HUD fill shows crawlHeld / CrawlHoldTime, so half the hold time fills half
        /// the ring.
        /// </summary>
        private void UpdateCrawlHold(PlayerControllerB player) {
            HUDManager hud = HUDManager.Instance;
            bool holding = lookingAtCrawl != 0 && player != null && !squeezing && !fading && !player.inSpecialInteractAnimation && InteractHeld();
            if (!holding) {
                crawlHeld = 0f;
                if (crawlFillShown) {
                    HideCrawlFill(hud);
                }
                return;
            }
            crawlHeld += Time.deltaTime;
            if (hud != null) {
                if (hud.holdInteractionCanvasGroup != null) {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null) {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(crawlHeld / CrawlHoldTime);
                }
                crawlFillShown = true;
            }
            if (crawlHeld < CrawlHoldTime) {
                return;
            }
            // kind is copied before lookingAtCrawl is cleared. Clearing it means the next frame
            // starts a fresh hold instead of crawling again straight away.
            int kind = lookingAtCrawl;
            crawlHeld = 0f;
            lookingAtCrawl = 0;
            HideCrawlFill(hud);
            Crawl(player, kind);
        }
        /// <summary>
        /// Clears the flag even when there is no HUD, so UpdateCrawlHold does not call this again
        /// every frame. It also zeroes the HUD's own holdFillAmount along with the visible ring.
        /// </summary>
        private void HideCrawlFill(HUDManager hud) {
            crawlFillShown = false;
            if (hud == null) {
                return;
            }
            hud.holdFillAmount = 0f;
            if (hud.holdInteractionFillAmount != null) {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud.holdInteractionCanvasGroup != null) {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
        }
        /// <summary>
        /// Reads the game's "Interact" action directly. Passing false to FindAction returns null
        /// when the action is absent. A missing settings object, a missing action or any exception
        /// counts as not pressed, which cancels the hold.
        /// </summary>
        private static bool InteractHeld() {
            try {
                var settings = IngamePlayerSettings.Instance;
                InputAction interact = settings != null && settings.playerInput != null ? settings.playerInput.actions.FindAction("Interact", false) : null;
                return interact != null && interact.IsPressed();
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Picks the destination by kind and keeps the same cell number across zones. Deeper goes
        /// from a pocket or pools cell to home, LinerOut goes from the lining to the pocket, and
        /// the rest go from the pocket (Shallower) or from pools to the lining. Each target room is
        /// built on demand by its Ensure call and stamped with Time.unscaledTime inside the
        /// FadeThrough callback.
        /// </summary>
        private void Crawl(PlayerControllerB player, int kind) {
            // With progression off, no crawl of any kind happens.
            if (NoProgression) {
                return;
            }
            if (kind == CrawlWay.Deeper) {
                int cell = PocketAt(player.transform.position);
                if (cell < 0) {
                    cell = PoolsAt(player.transform.position);
                }
                if (cell < 0) {
                    return;
                }
                // The delay from PlaySliding goes to FadeThrough so the move lines up with the
                // sliding sound. The other branches pass 0.
                float delay = PlaySliding();
                FadeThrough(() => {
                    EnsureHome(cell);
                    homeLastUsed[cell] = Time.unscaledTime;
                    Move(player, HomeArrival(cell), HomeArrivalYaw, true, MoveKind.Snap);
                }, delay, false, 0f, true);
            } else if (kind == CrawlWay.LinerOut) {
                int cell = LiningAt(player.transform.position);
                if (cell < 0) {
                    return;
                }
                Rustle(player.transform.position);
                FadeThrough(() => {
                    EnsurePocket(cell);
                    pocketLastUsed[cell] = Time.unscaledTime;
                    Move(player, PocketArrival(cell), 0f, true, MoveKind.Snap);
                    Rustle(PocketArrival(cell));
                }, 0f, false, 0f, false);
            } else {
                int cell = kind == CrawlWay.Shallower ? PocketAt(player.transform.position) : PoolsAt(player.transform.position);
                if (cell < 0) {
                    return;
                }
                Rustle(player.transform.position);
                FadeThrough(() => {
                    // Arriving through a crawl counts this cell's bed as already pushed. A later
                    // MoveBed for the cell then does nothing, and HandleCrawlInteract treats the
                    // bed as moved.
                    bedMoved.Add(cell);
                    EnsureLining(cell);
                    liningLastUsed[cell] = Time.unscaledTime;
                    ClosetParts closet = linings.TryGetValue(cell, out var lining) ? lining.Closet : null;
                    // With no closet built, the player goes to LiningArrival facing yaw 0 instead
                    // of the closet's return spot and yaw.
                    Vector3 arrival = closet != null ? closet.Return : LiningArrival(cell);
                    Move(player, arrival, closet != null ? closet.ReturnYaw : 0f, true, MoveKind.Snap);
                    Rustle(arrival);
                }, 0f, false, 0f, false);
            }
        }
        /// <summary>
        /// Plays the sliding clip as a 2D one-shot on a holder that survives scene loads and is
        /// destroyed 0.2 s after the clip ends. ignoreListenerPause keeps it audible while the
        /// listener is paused. It returns the fade delay: clip length minus 0.525 s, never below
        /// 0.5. Example: a 2.0 s clip gives 1.475, and a 0.8 s clip gives 0.5. With no clip the
        /// delay is 1.2.
        /// </summary>
        private float PlaySliding() {
            if (slidingClip == null) {
                return 1.2f;
            }
            var holder = new GameObject("BagSliding");
            DontDestroyOnLoad(holder);
            var source = holder.AddComponent<AudioSource>();
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true;
            if (sfxMixer != null) {
                source.outputAudioMixerGroup = sfxMixer;
            }
            source.PlayOneShot(slidingClip, 0.9f);
            Destroy(holder, slidingClip.length + 0.2f);
            return Mathf.Max(0.5f, slidingClip.length - 0.3f - 0.225f);
        }
        /// <summary>
        /// Builds a mono scrape clip at Rate samples per second. White noise goes through two
        /// one-pole low-pass filters, and their difference forms a band, which a rectified sine
        /// judder modulates. Every 1900 samples the judder depth is redrawn in 0.45..1.0. The fixed
        /// seed makes every build sound identical.
        /// </summary>
        private static AudioClip MakeScrape() {
            const int length = 59535;
            var samples = new float[length];
            var random = new System.Random(8);
            float rough = 0f;
            float smooth = 0f;
            float grip = 1f;
            for (int n = 0; n < length; n++) {
                float t = n / (float)Rate;
                float white = (float)random.NextDouble() * 2f - 1f;
                rough += (white - rough) * 0.25f;
                smooth += (rough - smooth) * 0.03f;
                float band = rough - smooth;
                if (n % 1900 == 0) {
                    grip = 0.45f + (float)random.NextDouble() * 0.55f;
                }
                float judder = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(100.53097f * t)) * grip;
                // Fades in over TubSide seconds and out so it reaches zero at 1.35 s. Example: t =
                // 1.2 gives (1.35 − 1.2) / 0.3 = 0.5 for the tail factor.
                float envelope = Mathf.Clamp01(t / TubSide) * Mathf.Clamp01((1.35f - t) / 0.3f);
                float creak = Mathf.Sin(439.823f * t) * Mathf.Exp(-t * ScreamAway) * 0.6f;
                samples[n] = band * 3.2f * judder * envelope + creak;
            }
            // peak starts above zero so silent output cannot divide by zero. Every sample is then
            // scaled so the loudest one sits at 0.85.
            float peak = 0.001f;
            foreach (float sample in samples) {
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            }
            for (int n = 0; n < length; n++) {
                samples[n] *= 0.85f / peak;
            }
            AudioClip clip = AudioClip.Create("BagBedScrape", length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
        /// <summary>
        /// Two holds share jumpHeld, jumpFillShown and the HUD ring. When leaveHold is set, the
        /// leave hold runs while inside; otherwise the jump-into-held-bag hold runs. Only one can
        /// be active, because leaveHold is checked first.
        /// </summary>
        private void UpdateJumpHold(PlayerControllerB player) {
            HUDManager hud = HUDManager.Instance;
            if (leaveHold) {
                UpdateLeaveHold(player, hud);
                return;
            }
            if (jumpHoldBag == null) {
                if (jumpFillShown) {
                    HideJumpFill(hud);
                }
                return;
            }
            // HeldBagToJumpInto is checked again every frame, so swapping items, becoming unable
            // to enter, or releasing the open key cancels the jump.
            if (player == null || !WheelController.OpenKeyHeld || squeezing || fading || jumpingIn || visit != null || HeldBagToJumpInto(player) != jumpHoldBag) {
                jumpHoldBag = null;
                HideJumpFill(hud);
                return;
            }
            jumpHeld += Time.deltaTime;
            if (hud != null) {
                if (hud.holdInteractionCanvasGroup != null) {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null) {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(jumpHeld / JumpHoldTime);
                }
                jumpFillShown = true;
            }
            if (jumpHeld < JumpHoldTime) {
                return;
            }
            // jumpHoldBag is cleared before the coroutine starts, so the jump fires only once per
            // hold.
            BeltBagItem bag = jumpHoldBag;
            jumpHoldBag = null;
            HideJumpFill(hud);
            StartCoroutine(JumpIntoHeld(player, bag));
        }
        /// <summary>
        /// Cancels if the player dies, lets go, or stops being inside. When finished, it starts
        /// SqueezeOut and keeps the routine in squeezeRoutine.
        /// </summary>
        private void UpdateLeaveHold(PlayerControllerB player, HUDManager hud) {
            if (player == null || !WheelController.OpenKeyHeld || squeezing || fading || visit == null || player.isPlayerDead) {
                leaveHold = false;
                HideJumpFill(hud);
                return;
            }
            jumpHeld += Time.deltaTime;
            if (hud != null) {
                if (hud.holdInteractionCanvasGroup != null) {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null) {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(jumpHeld / JumpHoldTime);
                }
                jumpFillShown = true;
            }
            if (jumpHeld < JumpHoldTime) {
                return;
            }
            leaveHold = false;
            HideJumpFill(hud);
            // PatchworkNear is checked again at the end because it can become true during the
            // hold; if so, the finished hold does nothing.
            if (PatchworkNear(player)) {
                return;
            }
            squeezeRoutine = StartCoroutine(SqueezeOut(player));
        }
        /// <summary>
        /// Same reset as HideCrawlFill, but for the jump flag; the two share the HUD ring.
        /// </summary>
        private void HideJumpFill(HUDManager hud) {
            jumpFillShown = false;
            if (hud == null) {
                return;
            }
            hud.holdFillAmount = 0f;
            if (hud.holdInteractionFillAmount != null) {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud.holdInteractionCanvasGroup != null) {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
        }
        /// <summary>
        /// A held bag counts only if the player may enter now, the bag is not inside another bag,
        /// and its NetworkObject is spawned.
        /// </summary>
        private static BeltBagItem HeldBagToJumpInto(PlayerControllerB player) {
            if (!CanEnterNow(player) || player.currentlyHeldObjectServer is not BeltBagItem bag) {
                return null;
            }
            if (bag.insideAnotherBeltBag != null || bag.NetworkObject == null || !bag.NetworkObject.IsSpawned) {
                return null;
            }
            return bag;
        }
        /// <summary>
        /// Sets jumpingIn, waits until the end of the frame, and drops the bag. It then waits up to
        /// 2 s of real time for the throw to finish and the bag to stop counting as held or
        /// pocketed. Everything is checked again before Enter, so a timeout with the bag still held
        /// just gives up.
        /// </summary>
        private IEnumerator JumpIntoHeld(PlayerControllerB player, BeltBagItem bag) {
            jumpingIn = true;
            yield return new WaitForEndOfFrame();
            if (player.currentlyHeldObjectServer == bag) {
                player.DiscardHeldObject(false, null, default(Vector3), true);
            }
            float until = Time.realtimeSinceStartup + 2f;
            // && binds tighter than ||, so the last test is "held by this player and pocketed"
            // taken together.
            while ((GameAccess.ThrowingObject.Invoke(player) || bag.isHeld || bag.playerHeldBy == player && bag.isPocketed) && Time.realtimeSinceStartup < until) {
                yield return null;
            }
            jumpingIn = false;
            // bag == null is also true when the bag was destroyed during the wait.
            if (bag == null || bag.isHeld || bag.isPocketed || visit != null || !CanEnterNow(player)) {
                yield break;
            }
            Enter(player, bag);
        }
        private static bool DebugZoneButtons => Plugin.DebugZoneButtons.Value;
        /// <summary>
        /// Built only when the DebugZoneButtons setting is on. The panel has four buttons whose
        /// colliders map to codes 1 lining, 2 pools, 3 home and 4 pocket, stacked 0.12 apart from y
        /// = 0.14 down to y = −0.22. The label font is taken from the local player's cursor tip and
        /// is null when that is not available.
        /// </summary>
        private void BuildDebugButtons(GameObject room, int layer) {
            if (!DebugZoneButtons) {
                return;
            }
            float depth = 2.5f;
            GameObject panel = Group(room, "DebugZones", new Vector3(1.05f, 2.2f, depth - ScreamChance), 0f, layer);
            Block(panel, "Plate", Vector3.zero, new Vector3(0.36f, TubHigh, 0.02f), metal, layer, false);
            TMP_FontAsset font = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null ? WheelController.LocalPlayer.cursorTip.font : null;
            Text(panel, "Label", new Vector3(0f, 0.235f), new Vector2(0.32f, 0.05f), "DEBUG", Color.red, font, layer);
            Material[] colours = {
                DebugColour(new Color(0.75f, 0.12f, 0.1f)),
                DebugColour(new Color(0.2f, 0.55f, 0.85f)),
                DebugColour(new Color(0.85f, 0.75f, 0.3f)),
                DebugColour(new Color(0.35f, 0.25f, 0.18f))
            };
            for (int where = 1; where <= 4; where++) {
                float y = 0.14f - (where - 1) * 0.12f;
                GameObject button = Block(panel, "Button", new Vector3(-0.09f, y, -0.02f), new Vector3(0.1f, 0.1f, 0.03f), colours[where - 1], layer, true);
                debugButtons[button.GetComponent<Collider>()] = where;
                string label = where switch {
                    1 => "LINING",
                    2 => "POOLS",
                    3 => "HOME",
                    _ => "POCKET"
                };
                Text(panel, "Name", new Vector3(0.07f, y), new Vector2(0.2f, 0.06f), label, Color.white, font, layer).transform.localPosition = new Vector3(0.07f, y, -0.012f);
            }
        }
        /// <summary>
        /// Uses the fabric material's shader so the buttons are lit like the rest of the room.
        /// </summary>
        private Material DebugColour(Color colour) {
            return NewMaterial(fabric.shader, "BagDebugButton", null, colour, 0.5f);
        }
        /// <summary>
        /// Returns false for any collider that is not a debug button, so other look checks can run.
        /// Otherwise it stores the code and writes the prompt, indexing DebugNames by that same
        /// code.
        /// </summary>
        private bool DebugLook(PlayerControllerB player, Collider looked) {
            if (!DebugZoneButtons || !debugButtons.TryGetValue(looked, out int where)) {
                return false;
            }
            lookingAtDebug = where;
            player.cursorTip.text = NoProgression ? "[Debug] (progression's off)" : "[Debug] Go to " + DebugNames[where] + " : [" + InteractKey() + "]";
            return true;
        }
        /// <summary>
        /// Clears lookingAtDebug and consumes the press even when nothing happens. Every button
        /// goes to cell 0 of its zone, whatever cell the player is in, but the player must be
        /// inside some cell.
        /// </summary>
        private bool HandleDebugInteract(PlayerControllerB player) {
            if (lookingAtDebug == 0) {
                return false;
            }
            int where = lookingAtDebug;
            lookingAtDebug = 0;
            int cell = CellAt(player.transform.position);
            if (NoProgression || cell < 0 || player.inSpecialInteractAnimation) {
                return true;
            }
            Rustle(player.transform.position);
            FadeThrough(() => {
                // Code 3 (home) has no case of its own and is handled by default.
                switch (where) {
                    case 1:
                        EnsureLining(0);
                        liningLastUsed[0] = Time.unscaledTime;
                        Move(player, LiningArrival(0), 0f, true, MoveKind.Snap);
                        break;
                    case 2:
                        EnsurePools(0);
                        poolsLastUsed[0] = Time.unscaledTime;
                        Move(player, PoolsArrival(0), 0f, true, MoveKind.Snap);
                        break;
                    case 4:
                        EnsurePocket(0);
                        pocketLastUsed[0] = Time.unscaledTime;
                        Move(player, PocketArrival(0), 0f, true, MoveKind.Snap);
                        break;
                    default:
                        EnsureHome(0);
                        homeLastUsed[0] = Time.unscaledTime;
                        Move(player, HomeArrival(0), HomeArrivalYaw, true, MoveKind.Snap);
                        break;
                }
            }, 0f, false, 0f, false);
            return true;
        }
        public bool Inside => visit != null;
        /// <summary>
        /// Makes this the shared Instance and hooks RelaySounds so it runs before each render.
        /// </summary>
        private void Awake() {
            Instance = this;
            Application.onBeforeRender += RelaySounds;
        }
        /// <summary>
        /// Handles the open-key press and returns true when it is consumed. Inside, the press arms
        /// the leave hold unless PatchworkNear swallows it. Pending entries, jumps and squeezes
        /// also swallow it. A hovered floor bag, or failing that a worn bag, is entered at once.
        /// Otherwise a held bag arms the jump hold. false lets the key fall through.
        /// </summary>
        public bool HandleKey(PlayerControllerB player) {
            if (squeezing) {
                return true;
            }
            if (visit != null) {
                if (PatchworkNear(player)) {
                    return true;
                }
                leaveHold = true;
                jumpHeld = 0f;
                return true;
            }
            if (pendingEnter != null) {
                return true;
            }
            if (jumpingIn) {
                return true;
            }
            BeltBagItem bag = HoveredFloorBag(player) ?? HoveredWornBag(player, out _);
            if (bag == null) {
                BeltBagItem held = HeldBagToJumpInto(player);
                if (held == null) {
                    return false;
                }
                jumpHoldBag = held;
                jumpHeld = 0f;
                return true;
            }
            Enter(player, bag);
            return true;
        }
        /// <summary>
        /// Works only while inside. The first handler to claim the press wins. Furniture handlers
        /// run even during a fade, but the checks after fading, which move between rooms or exit,
        /// are blocked until it ends. The exit squeeze is the last fallback.
        /// </summary>
        public bool HandleInteract(PlayerControllerB player) {
            if (squeezing) {
                return true;
            }
            if (visit == null) {
                return false;
            }
            if (HandleChairInteract(player)) {
                return true;
            }
            if (HandleRadioInteract()) {
                return true;
            }
            if (HandleSwitchInteract()) {
                return true;
            }
            if (HandleGeneratorInteract(player)) {
                return true;
            }
            if (HandleFridgeInteract(player)) {
                return true;
            }
            if (HandleTapeInteract(player)) {
                return true;
            }
            if (HandleGlobeStandInteract(player)) {
                return true;
            }
            if (HandleShelfInteract(player)) {
                return true;
            }
            if (fading) {
                return true;
            }
            if (HandleHomeInteract(player)) {
                return true;
            }
            if (HandleCabinInteract(player)) {
                return true;
            }
            if (HandleDebugInteract(player)) {
                return true;
            }
            if (HandlePoolZipInteract(player)) {
                return true;
            }
            if (HandlePocketZipInteract(player)) {
                return true;
            }
            if (HandleCrawlInteract(player)) {
                return true;
            }
            if (HandleLiningDoorInteract(player)) {
                return true;
            }
            if (!lookingAtExit) {
                return false;
            }
            squeezeRoutine = StartCoroutine(SqueezeOut(player));
            return true;
        }
        /// <summary>
        /// Follows the host-synced settings, so the feature is off unless a sync is active and it
        /// is enabled.
        /// </summary>
        private static bool Enabled => HostSync.Active && HostSync.Current.PocketDimension;
        /// <summary>
        /// Finds the bag through its use trigger and accepts only a loose bag: not held, pocketed,
        /// carried by an enemy or nested, and spawned on the network.
        /// </summary>
        private static BeltBagItem HoveredFloorBag(PlayerControllerB player) {
            if (!CanEnterNow(player)) {
                return null;
            }
            InteractTrigger trigger = player.hoveringOverTrigger;
            if (trigger == null) {
                return null;
            }
            BeltBagItem bag = BagForTrigger(trigger);
            if (bag == null) {
                return null;
            }
            if (bag.isHeld || bag.isPocketed || bag.playerHeldBy != null || bag.isHeldByEnemy || bag.insideAnotherBeltBag != null) {
                return null;
            }
            if (bag.NetworkObject == null || !bag.NetworkObject.IsSpawned) {
                return null;
            }
            return bag;
        }
        /// <summary>
        /// Rejects the player while they are dead, not controlled, animating, on a ladder,
        /// grabbing, or caught by an enemy, and also while the ship is leaving.
        /// </summary>
        private static bool CanEnterNow(PlayerControllerB player) {
            if (!Enabled || player.isPlayerDead || !player.isPlayerControlled || player.inSpecialInteractAnimation || player.isClimbingLadder || player.isGrabbingObjectAnimation || player.inAnimationWithEnemy != null) {
                return false;
            }
            StartOfRound round = StartOfRound.Instance;
            return round != null && !round.shipIsLeaving;
        }
        /// <summary>
        /// Sorts RaycastAll hits nearest first, because RaycastAll returns them in no set order.
        /// The player's own colliders are skipped. The first other hit decides the result: scenery
        /// gives null, a dead or uncontrolled player or one inside a cell gives null, and otherwise
        /// it gives that player's worn bag. wornBagMask is built once and uses a negative value to
        /// mean not yet built.
        /// </summary>
        private static BeltBagItem HoveredWornBag(PlayerControllerB player, out PlayerControllerB wearer) {
            wearer = null;
            if (!CanEnterNow(player) || player.gameplayCamera == null) {
                return null;
            }
            if (wornBagMask < 0) {
                wornBagMask = LayerMask.GetMask("Player", "Room", "Colliders");
            }
            Transform eye = player.gameplayCamera.transform;
            RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, WornBagReach, wornBagMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits) {
                PlayerControllerB other = hit.collider.GetComponentInParent<PlayerControllerB>();
                if (other == player) {
                    continue;
                }
                if (other == null) {
                    return null;
                }
                if (!other.isPlayerControlled || other.isPlayerDead || CellAt(other.transform.position) >= 0) {
                    return null;
                }
                BeltBagItem bag = WornBag(other);
                if (bag == null) {
                    return null;
                }
                wearer = other;
                return bag;
            }
            return null;
        }
        /// <summary>
        /// Looks in order at the held item, then ItemOnlySlot, then ItemSlots from first to last.
        /// Each candidate must be unnested and spawned.
        /// </summary>
        private static BeltBagItem WornBag(PlayerControllerB who) {
            static bool Usable(BeltBagItem bag) {
                return bag.insideAnotherBeltBag == null && bag.NetworkObject != null && bag.NetworkObject.IsSpawned;
            }
            if (who.currentlyHeldObjectServer is BeltBagItem held && Usable(held)) {
                return held;
            }
            if (who.ItemOnlySlot is BeltBagItem slotted && Usable(slotted)) {
                return slotted;
            }
            if (who.ItemSlots == null) {
                return null;
            }
            foreach (GrabbableObject item in who.ItemSlots) {
                if (item is BeltBagItem bag && Usable(bag)) {
                    return bag;
                }
            }
            return null;
        }
        /// <summary>
        /// True only when another living, controlled player outside the dimension holds the bag and
        /// it is the same bag WornBag would pick for them, so a second bag in their slots does not
        /// count.
        /// </summary>
        private static bool WornByOther(BeltBagItem bag, PlayerControllerB player) {
            PlayerControllerB holder = bag.playerHeldBy;
            return holder != null && holder != player && holder.isPlayerControlled && !holder.isPlayerDead && CellAt(holder.transform.position) < 0 && WornBag(holder) == bag;
        }
        /// <summary>
        /// Rebuilds both caches from a full scene search and pushes nextBagScan one second ahead.
        /// </summary>
        private static void RescanBags() {
            nextBagScan = Time.unscaledTime + 1f;
            triggerToBag.Clear();
            allBags.Clear();
            foreach (BeltBagItem bag in FindObjectsOfType<BeltBagItem>()) {
                allBags.Add(bag);
                if (bag.useBagTrigger != null) {
                    triggerToBag[bag.useBagTrigger] = bag;
                }
            }
        }
        /// <summary>
        /// A cached entry is reused only if that bag still owns the trigger, because a stale or
        /// destroyed entry fails the check. A parent lookup is tried next and cached. A full rescan
        /// runs at most once per second, limited by nextTriggerScan.
        /// </summary>
        private static BeltBagItem BagForTrigger(InteractTrigger trigger) {
            if (triggerToBag.TryGetValue(trigger, out var known) && known != null && known.useBagTrigger == trigger) {
                return known;
            }
            BeltBagItem parent = trigger.GetComponentInParent<BeltBagItem>();
            if (parent != null && parent.useBagTrigger == trigger) {
                return triggerToBag[trigger] = parent;
            }
            if (Time.unscaledTime < nextTriggerScan) {
                return null;
            }
            nextTriggerScan = Time.unscaledTime + 1f;
            RescanBags();
            return triggerToBag.TryGetValue(trigger, out var found) ? found : null;
        }
        /// <summary>
        /// A negative result from RoomForEntering means there is no room for this bag, and nothing
        /// happens.
        /// </summary>
        private void Enter(PlayerControllerB player, BeltBagItem bag) {
            int cell = RoomForEntering(bag);
            if (cell >= 0) {
                GoInto(player, bag, cell);
            }
        }
        /// <summary>
        /// Ignored while squeezing, so only one squeeze routine is in squeezeRoutine at a time.
        /// </summary>
        private void GoInto(PlayerControllerB player, BeltBagItem bag, int cell) {
            if (squeezing) {
                return;
            }
            squeezeRoutine = StartCoroutine(SqueezeIn(player, bag, cell));
        }
        /// <summary>
        /// Stands up and stops hiding first, then clears visit before moving, so Inside is already
        /// false during the move. The exit point and its factory flag come from the visit, and the
        /// player faces the entry rotation. Reverb is only changed when the exit side differs from
        /// the entry side.
        /// </summary>
        private void Leave(PlayerControllerB player, MoveKind kind = MoveKind.Snap) {
            if (Seated) {
                StandUp(player, false);
            }
            if (Hiding) {
                StopHiding(player);
            }
            Visit left = visit;
            visit = null;
            lookingAtExit = false;
            if (left == null) {
                return;
            }
            var (exit, inFactory) = ExitPoint(left);
            Move(player, exit, left.EntryRotation, inFactory, kind);
            if (inFactory != left.EntryInFactory) {
                MatchAmbience(player, exit, inFactory);
            }
        }
        /// <summary>
        /// Does the same cleanup as Leave but does not move the player, who has already been moved,
        /// and logs the departure.
        /// </summary>
        private void LeftWithoutZipper(PlayerControllerB player) {
            if (Seated) {
                StandUp(player, false);
            }
            if (Hiding) {
                StopHiding(player);
            }
            visit = null;
            lookingAtExit = false;
            Plugin.Log.LogInfo("Moved out of the belt bag by something else (a teleporter?); no longer inside.");
        }
        /// <summary>
        /// Does nothing if a sphere just above the exit point overlaps a reverb trigger not flagged
        /// elevatorTriggerForProps. Otherwise it applies the preset of the nearest entrance whose
        /// isEntranceToBuilding equals insideFactory and whose preset index is valid, comparing
        /// squared distances. Any exception is logged as a warning instead of thrown.
        /// </summary>
        private static void MatchAmbience(PlayerControllerB player, Vector3 position, bool insideFactory) {
            try {
                foreach (Collider collider in Physics.OverlapSphere(position + Vector3.up, 0.2f, -1, QueryTriggerInteraction.Collide)) {
                    AudioReverbTrigger reverb = collider.GetComponent<AudioReverbTrigger>();
                    if (reverb != null && !reverb.elevatorTriggerForProps) {
                        return;
                    }
                }
                AudioReverbPresets presets = FindObjectOfType<AudioReverbPresets>();
                if (presets == null || presets.audioPresets == null) {
                    return;
                }
                EntranceTeleport nearest = null;
                float best = float.MaxValue;
                foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>()) {
                    if (entrance.isEntranceToBuilding == insideFactory && entrance.audioReverbPreset >= 0 && entrance.audioReverbPreset < presets.audioPresets.Length) {
                        float distance = (entrance.transform.position - position).sqrMagnitude;
                        if (distance < best) {
                            best = distance;
                            nearest = entrance;
                        }
                    }
                }
                if (nearest != null) {
                    presets.audioPresets[nearest.audioReverbPreset].ChangeAudioReverbForPlayer(player);
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("Couldn't set the sound and weather for where you came out: " + e.Message);
            }
        }
    }
}
