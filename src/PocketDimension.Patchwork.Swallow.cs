/*
 * Runs the timed coroutines for the Patchwork creature: a delayed spawn placed away from players,
 * the scripted capture of the local player, and the dark hunt in a fabric home.
 * SpawnPatchworkLater waits, skips the spawn if a live body already holds that zone and cell, and
 * then picks a spot. Swallowed moves the player frame by frame through the hold, an optional
 * strangle and the swallow. It ends by rescue, throw-off, abort, death, or a fade back to the
 * cell's spawn point, and it shares the swallowing, swallowedBy, throwOff, rescued and rescueThen
 * fields, which it resets on every exit. TheDark waits for the cell's dark time, lets the hunter
 * run, then sends it back and clears the home.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using TMPro;

namespace BagOfHolding
{
internal sealed partial class PocketDimension : MonoBehaviour
{
        /// <summary>
        /// After PatchworkComesAfter seconds, the spawn is dropped if root is destroyed, there are
        /// no spots, or PatchworkAway is true for this zone and cell; otherwise exactly one point
        /// goes to spawn.
        /// </summary>
        private IEnumerator SpawnPatchworkLater(int zone, int cell, GameObject root, List<Vector3> spots, Action<Vector3> spawn)
        {
            yield return new WaitForSeconds(PatchworkComesAfter);
            if (root == null || spots.Count == 0 || PatchworkAway(zone, cell)) {
                yield break;
            }
            // Only one live Patchwork per zone and cell: any existing body that is not Dying
            // cancels this spawn.
            foreach (PatchworkBody working in PatchworkBody.All) {
                if (working != null && !working.Dying && working.Zone == zone && working.Cell == cell) {
                    yield break;
                }
            }
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            VoiceScope voice = new VoiceScope { root = root, players = players };
            List<Vector3> away = new List<Vector3>();
            // The fallback tracks the spot whose nearest player is farthest away, starting from
            // spots[0] so that some spot is always chosen.
            Vector3 fallback = spots[0];
            float farthest = -1f;
            foreach (Vector3 spot in spots) {
                float nearest = NearestPlayer(spot, ref voice);
                if (nearest >= PatchworkSpawnsAway) {
                    away.Add(spot);
                }
                if (nearest > farthest) {
                    farthest = nearest;
                    fallback = spot;
                }
            }
            // A random spot at least PatchworkSpawnsAway from everyone is preferred, else the
            // farthest one. For example, spots 5, 12 and 30 m away with a 10 m threshold give a
            // random choice between 12 and 30; with a 40 m threshold the 30 m spot is used.
            Vector3 point = away.Count > 0 ? away[UnityEngine.Random.Range(0, away.Count)] : fallback;
            Plugin.Log.LogInfo($"Patchwork's come in, {NearestPlayer(point, ref voice):0} m from anyone.");
            spawn(point);
        }

        private IEnumerator Swallowed(PatchworkBody walk, GameNetcodeStuff.PlayerControllerB player)
        {
            // The shared flags are reset first, and the loop checks throwOff and rescued every
            // frame, so setting either one ends the hold early.
            swallowing = true;
            swallowedBy = walk;
            throwOff = false;
            rescued = false;
            rescueThen = null;
            // The cell to return to is looked up in lining, then home, then pocket; if all give
            // -1, the final fade skips the move.
            int cell = LiningAt(player.transform.position);
            if (cell < 0) {
                cell = HomeAt(player.transform.position);
            }
            if (cell < 0) {
                cell = PocketAt(player.transform.position);
            }
            Plugin.Log.LogInfo("Caught by Patchwork.");
            // Input locks are saved so that each exit path restores them exactly as they were
            // found.
            bool moveBefore = player.disableMoveInput;
            bool lookBefore = player.disableLookInput;
            player.disableMoveInput = true;
            player.disableLookInput = true;
            if (player.isCrouching) {
                player.Crouch(false);
            }
            if (HUDManager.Instance != null) {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
            Transform eyes = player.gameplayCamera.transform;
            Vector3 feet = player.transform.position;
            Vector3 toEye = eyes.position - player.transform.position;
            // gap is how far in front of the creature the player is held, scaled by Bigness;
            // RoomToHold gives the inward direction and how far the creature must step back from a
            // wall.
            float gap = HeldOut * walk.Bigness;
            (Vector3 inward, float stride) = RoomToHold(walk, player, gap);
            Vector3 standFrom = walk.transform.position;
            Vector3 standTo = standFrom - inward * stride;
            Vector3 mark = walk.ChestPoint - inward * stride;
            if (stride > ScreamChance && !walk.Leads) {
                PatchworkNet.Ask(walk, PatchworkNet.Asks.Slide, player, 0f, standTo);
            }
            // The gap shrinks to just short of any obstacle, but never below 0.9 m; a hit at 1.5 m
            // gives a gap of 1.4.
            if (ThrowCast(walk, mark, 0.35f, inward, gap, HoldMask(walk), out RaycastHit hit)) {
                gap = Mathf.Max(0.9f, hit.distance - 0.1f);
            }
            // toEye is subtracted so that the eyes, not the feet, end up at the hold point.
            Vector3 hold = mark + inward * gap - toEye + Vector3.up * TubSide;
            if (stride > ScreamChance) {
                Plugin.Log.LogDebug($"Patchwork steps back {stride:0.0} m off the wall to hold you.");
            }
            float bodyFrom = player.transform.eulerAngles.y;
            float eyeFrom = eyes.localEulerAngles.x;
            StartOfRound round = StartOfRound.Instance;
            // A strangle happens only mid-round, with deaths allowed and health above StrangleTo;
            // otherwise a strangling creature eats at once.
            bool strangling = walk.Strangles && round != null && !round.inShipPhase && round.allowLocalPlayerDeath && player.health > StrangleTo;
            bool choke = strangling;
            bool breaking = false;
            float torn = 0f;
            int heldHealth = player.health;
            int loses = 0;
            float fight = 0f;
            float tug = 0f;
            // veto is the seconds of struggle until the darkness peaks, at least 1. Health 100
            // with a StrangleTo of 20 gives 16, and the strangle gives out by 19 s.
            float veto = Mathf.Max(1f, (player.health - StrangleTo) / 5f);
            float forcedDrop = 0f;
            Vector3 breakFrom = hold;
            walk.ChokingHere = strangling;
            CanvasGroup strangleDark = strangling ? StrangleDark() : null;
            if (walk.Strangles && !strangling) {
                walk.Eat(player, 0f);
            }
            float at = 0f;
            // at only advances while not choking or breaking, or during the first 0.5 s, so
            // strangle time does not use up the 2.85 s.
            while (at < 2.85f) {
                if (player == null || player.isPlayerDead || walk == null || walk.Dying || throwOff || rescued) {
                    break;
                }
                bool grasped = choke && at >= 0.5f;
                // While choking, a held item is discarded at most every 0.3 s; a throw is logged
                // instead of ending the coroutine.
                if (choke && player.currentlyHeldObjectServer != null && Time.time >= forcedDrop) {
                    forcedDrop = Time.time + 0.3f;
                    try {
                        player.DiscardHeldObject();
                    } catch (Exception e) {
                        Plugin.Log.LogDebug("Couldn't drop what was held, strangled: " + e.Message);
                    }
                }
                if (!choke && strangleDark != null) {
                    strangleDark.alpha = Mathf.MoveTowards(strangleDark.alpha, 0f, Time.deltaTime * 2.5f);
                }
                if (grasped) {
                    fight += Time.deltaTime;
                    tug += Time.deltaTime;
                    // Once per second of grasp, up to StrangleDamage is dealt, never taking health
                    // below StrangleTo. loses counts ticks in a row where health did not drop.
                    if (tug >= 1f) {
                        tug -= 1f;
                        int taken = Mathf.Min(StrangleDamage, player.health - StrangleTo);
                        if (taken > 0) {
                            player.DamagePlayer(taken, false, true, CauseOfDeath.Strangulation);
                        }
                        loses = player.health < heldHealth ? 0 : loses + 1;
                        heldHealth = player.health;
                        if (HUDManager.Instance != null) {
                            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                        }
                    }
                    if (strangleDark != null) {
                        strangleDark.alpha = StrangleDarkest * Mathf.Clamp01(fight / veto);
                    }
                    // The strangle ends at the health floor, after two ticks in a row without
                    // loss, or at veto plus 3 s; a 0.7 s break-free phase then leads into Eat.
                    if (player.health <= StrangleTo || loses >= 2 || fight > veto + 3f) {
                        choke = false;
                        breaking = true;
                        walk.ChokingHere = false;
                    }
                }
                if (breaking) {
                    torn += Time.deltaTime;
                    if (torn >= 0.7f) {
                        breaking = false;
                        walk.Eat(player, at);
                    }
                }
                Vector3 throatAim = walk.ChestPoint;
                // yawT blends the aim from face to chest: 0 while choking, easing 0 to 1 over the
                // break, and 1 otherwise.
                float yawT = strangling ? (choke ? 0f : breaking ? EaseOut(torn / 0.7f) : 1f) : 1f;
                Vector3 toward = Vector3.Lerp(walk.FacePoint, throatAim, yawT) - eyes.position;
                float yawTo = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                Vector3 flat = new Vector2(toward.x, toward.z);
                float pitchTo = -Mathf.Atan2(toward.y, flat.magnitude) * Mathf.Rad2Deg;
                // swing eases over the first 0.5 s, turning the body, pitching the camera and
                // carrying the feet to the hold point together.
                float swing = EaseOut(at / 0.5f);
                if (stride > ScreamChance && at <= 0.6f) {
                    Vector3 ground = Vector3.Lerp(standFrom, standTo, swing);
                    walk.transform.position = new Vector3(ground.x, walk.transform.position.y, ground.z);
                }
                player.transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(bodyFrom, yawTo, swing), 0f);
                Vector3 look = eyes.localEulerAngles;
                eyes.localEulerAngles = new Vector3(Mathf.LerpAngle(eyeFrom, pitchTo, swing), look.y, look.z);
                Vector3 deep = throatAim + walk.transform.forward * (0.06f * Mathf.Max(2f, walk.Bigness)) - toEye;
                Vector3 front = throatAim + inward * (gap * 0.45f) - toEye + Vector3.up * 0.04f;
                // EaseOut clamps negative inputs to 0, so draw and tuck stay 0 until their offsets
                // from GrabTurn have passed.
                float draw = EaseOut((at - GrabTurn - FangsOut) / 1.05f);
                float tuck = EaseOut((at - GrabTurn - GrabStare) / GrabSwallow);
                walk.MawWanted = !choke && !breaking && at >= 0.3f ? 1f : 0f;
                // Phases: feet to hold in the first 0.5 s, then hold toward front, then front into
                // deep on a cubic ease once tuck starts; choke and break override this below.
                player.transform.position = tuck > 0f ? Vector3.Lerp(front, deep, tuck * tuck * tuck)
                    : at < 0.5f ? Vector3.Lerp(feet, hold, swing)
                    : Vector3.Lerp(hold, front, draw * draw);
                if (choke && at >= 0.5f) {
                    // clutch is the ease-out of fight/veto, drawing the player from hold toward
                    // the pinch point, with a sine jitter of size RugThick.
                    float clutch = 1f - (1f - Mathf.Clamp01(fight / veto)) * (1f - Mathf.Clamp01(fight / veto));
                    Vector3 pinch = walk.FacePoint + inward * (StrangleClose * walk.Bigness) + Vector3.down * 0.05f - toEye;
                    breakFrom = Vector3.Lerp(hold, pinch, clutch);
                    float sx = Time.time;
                    player.transform.position = breakFrom + new Vector3(Mathf.Sin(sx * 23f), Mathf.Sin(sx * 19f + 1f), Mathf.Sin(sx * 17f + 2f)) * RugThick;
                } else if (breaking) {
                    player.transform.position = Vector3.Lerp(breakFrom, hold, EaseOut(torn / 0.7f));
                }
                if (tuck > 0f && HUDManager.Instance != null && UnityEngine.Random.value < TubSide) {
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                }
                // Fall values are zeroed every frame so that being carried never registers as a
                // fall.
                player.fallValueUncapped = player.fallValue = 0f;
                player.takingFallDamage = false;
                yield return null;
                // This parses as (!choke && !breaking) || at < 0.5.
                if (!choke && !breaking || at < 0.5f) {
                    at += Time.deltaTime;
                }
            }
            if (walk != null) {
                walk.ChokingHere = false;
            }
            // On a rescue the player is dropped onto ground found up to 60 m below, and the flags
            // and input are restored. rescueThen is read and cleared before it is invoked, so the
            // callback sees it as null.
            if (rescued && player != null && !player.isPlayerDead && walk != null && !walk.Dying) {
                Vector3 landed = player.transform.position;
                if (Physics.Raycast(landed + (Vector3.up * 0.5f), Vector3.down, out RaycastHit down, 60f, HoldMask(walk), QueryTriggerInteraction.Ignore)) {
                    landed = down.point;
                }
                player.transform.position = landed;
                player.fallValueUncapped = player.fallValue = 0f;
                Physics.SyncTransforms();
                player.disableMoveInput = moveBefore;
                player.disableLookInput = lookBefore;
                swallowing = false;
                swallowedBy = null;
                rescued = false;
                Plugin.Log.LogInfo("Saved from Patchwork.");
                walk.LetGo();
                Action after = rescueThen;
                rescueThen = null;
                after?.Invoke();
                yield break;
            }
            // ThrownOff restores input through its callback; the flags are cleared only after it
            // finishes.
            if (throwOff && player != null && !player.isPlayerDead && walk != null && !walk.Dying) {
                yield return ThrownOff(walk, player, delegate {
                    if (player != null) {
                        player.disableMoveInput = moveBefore;
                        player.disableLookInput = lookBefore;
                    }
                });
                swallowing = false;
                swallowedBy = null;
                throwOff = false;
                yield break;
            }
            // The capture is aborted if the player or creature is gone or dying, with no kill.
            if (player == null || player.isPlayerDead || walk == null || walk.Dying) {
                if (player != null) {
                    player.disableMoveInput = moveBefore;
                    player.disableLookInput = lookBefore;
                }
                swallowing = false;
                swallowedBy = null;
                throwOff = false;
                rescued = false;
                rescueThen = null;
                if (walk != null) {
                    walk.LetGo();
                }
                yield break;
            }
            if (HUDManager.Instance != null) {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
            }
            if (goreClip != null) {
                PlayInHead(goreClip);
            }
            // Outside the ship phase the player is killed by Mauling, using SwallowedBodyAt when
            // it gives a position; two frames pass before the death is checked.
            StartOfRound round2 = StartOfRound.Instance;
            if (round2 != null && !round2.inShipPhase) {
                Vector3? body = SwallowedBodyAt();
                player.disableMoveInput = moveBefore;
                player.disableLookInput = lookBefore;
                if (body.HasValue) {
                    player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, body.Value, false);
                } else {
                    player.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling);
                }
                yield return null;
                yield return null;
            }
            // If the player is still alive, for example in the ship phase, they are faded back to
            // the cell instead.
            if (!(player != null) || player.isPlayerDead) {
                if (walk != null) {
                    walk.LetGo();
                }
                swallowing = false;
                swallowedBy = null;
                throwOff = false;
                rescued = false;
                rescueThen = null;
                yield break;
            }
            // A running fade is allowed to finish first. If fading is still set after FadeThrough,
            // Shaken runs; otherwise input is restored here directly.
            while (fading) {
                yield return null;
            }
            Plugin.Log.LogInfo("Swallowed by the Lining, but no one can die here: back to the room.");
            FadeThrough(delegate {
                if (player != null) {
                    player.disableMoveInput = moveBefore;
                    player.disableLookInput = lookBefore;
                    if (cell >= 0) {
                        Move(player, SpawnPoint(cell), SpawnFacing, true, MoveKind.Snap);
                    }
                }
            }, 5f, true, 0f, true);
            if (fading) {
                StartCoroutine(Shaken(player));
            } else {
                if (player != null) {
                    player.disableMoveInput = moveBefore;
                    player.disableLookInput = lookBefore;
                }
            }
            if (walk != null) {
                walk.LetGo();
            }
            swallowing = false;
            swallowedBy = null;
            throwOff = false;
            rescued = false;
            rescueThen = null;
        }

        /// <summary>
        /// The hunt in a home only starts if the home was not already hunted or passed when the
        /// dark arrives.
        /// </summary>
        private IEnumerator TheDark(Home home, int cell)
        {
            // One frame passes before the nav is built.
            yield return null;
            if (home.Root != null && !home.Nav.valid) {
                BuildHomeNav(home, cell);
            }
            while (home.Root != null && Time.time < DarkStartsAt(cell) - 5f) {
                yield return null;
            }
            if (home.Root == null || home.Hunted || home.Passed) {
                yield break;
            }
            // The hunter is spawned only if at least 4 s of dark remain, timed for the dark start
            // but at least 2 s from now.
            if (Time.time < DarkStartsAt(cell) + DarkLasts() - 4f) {
                SpawnHomePatchwork(home, cell, Mathf.Max(DarkStartsAt(cell), Time.time + 2f));
            }
            while (home.Root != null && Time.time < DarkStartsAt(cell)) {
                yield return null;
            }
            if (home.Root == null) {
                DropHomeNav(home);
                yield break;
            }
            float since = DarkStartsAt(cell);
            float end = since + DarkLasts();
            home.Hunted = true;
            TMP_FontAsset lastFont = null;
            bool engagedOnce = false;
            // Before the hunter engages, the hunt ends at end; once it has engaged, it ends only
            // when it disengages, even past end. lastFont keeps the cursor font for the message
            // below.
            while (home.Root != null && home.Hunter != null) {
                PlayerControllerB player2 = WheelController.LocalPlayer;
                if (player2 != null && player2.cursorTip != null) {
                    lastFont = player2.cursorTip.font;
                }
                if (home.Hunter.Engaged) {
                    engagedOnce = true;
                }
                if (engagedOnce ? !home.Hunter.Engaged : Time.time >= end) {
                    break;
                }
                yield return null;
            }
            // The hunter gets up to 30 s to walk out and is then destroyed either way.
            if (home.Hunter != null && home.HunterOut != null) {
                home.Hunter.GoBack(home.HunterOut);
                float since2 = 0f;
                while (home.Root != null && home.Hunter != null && since2 < 30f) {
                    yield return null;
                    since2 += Time.deltaTime;
                }
                if (home.Hunter != null) {
                    UnityEngine.Object.Destroy(home.Hunter.gameObject);
                }
            }
            DropHomeNav(home);
            if (home.Root == null) {
                yield break;
            }
            // The message shows only if the local player is hiding in this cell.
            if (Hiding && hideCell == cell) {
                Plugin.Log.LogInfo("Patchwork's gone from the fabric home: safe to come out.");
                ShowHomeMessage("The presence fades...", PassedColour, lastFont, 3.2f, 2.4f);
            }
            LetTheDarkPass(home);
        }

        private float DarkStartsAt(int cell)
        {
            // The dark starts SleepDelay seconds before the cell's sleep time.
            return SleepAt(cell) - SleepDelay();
        }

        private static float DarkLasts()
        {
            return HuntAtLeast;
        }

        private static float EaseOut(float x)
        {
            // Quadratic ease-out on a clamped input: 0.5 gives 0.75, and anything at or below 0
            // gives 0.
            x = Mathf.Clamp01(x);
            return 1f - (1f - x) * (1f - x);
        }
}
}
