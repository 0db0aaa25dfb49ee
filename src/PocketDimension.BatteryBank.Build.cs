/*
 * Hands each occupied cell's calendar to UpdateCalendar, lets the player sit on chairs and heal
 * slowly, and builds the generator-style battery bank with its docked charger, lights and hum.
 * Chairs, cabins, calendars and banks are looked up by the integer cell that a world position
 * falls in, through dictionaries this partial class shares. Sitting runs in order: ChairLook
 * records the chair under the crosshair, HandleChairInteract sits or stands on that record,
 * UpdateSitting pins and heals each frame and stands the player up when a condition fails, and
 * LateUpdateSitting pins again and writes the prompt. BuildBatteryBank assembles the bank from
 * primitive helpers and keeps the parts it will later switch in a BatteryBank entry for the cell.
 */
namespace BagOfHolding
{
    using GameNetcodeStuff;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using TMPro;
    using Unity.Netcode;
    using UnityEngine;
    using Rendering = UnityEngine.Rendering.HighDefinition;

    // The pocket dimension: a little shed you are pulled inside of when you grab the bag.
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Walks the cells passed in and forwards each matching calendar to UpdateCalendar; an
        /// empty set, or cells with no calendar entry, do nothing.
        /// </summary>
        private void UpdateCalendars(HashSet<int> occupiedCells)
        {
            // Only the occupied cells have a calendar, and only those get the real date.
            foreach (int cell in occupiedCells)
            {
                // Entries whose Title is still null are passed over, so UpdateCalendar is only
                // handed calendars whose Title is set.
                if (calendars.TryGetValue(cell, out Calendar day) && day.Title != null)
                {
                    UpdateCalendar(day);
                }
            }
        }

        /// <summary>
        /// Creates the five calendar materials on first use, borrowing the shader from fabric, so
        /// fabric must already exist before this runs.
        /// </summary>
        private void EnsureCalendarMaterials()
        {
            // The early return needs all five to be set; if any single one is null, all five are
            // built again and every field is replaced.
            if (this.paper != null
                && this.paperBox != null
                && this.paperToday != null
                && this.paperHeader != null
                && this.inkRed != null)
            {
                return;
            }

            Shader shader = this.fabric.shader;
            // Five flat colours in turn: the paper, a box, the highlighted today box, a red header
            // and red ink.
            this.paper       = NewMaterial(shader, "BagRoomCalendarPaper",  null, new Color(0.84f, 0.81f, 0.73f), 0.1f);
            this.paperBox    = NewMaterial(shader, "BagRoomCalendarBox",    null, new Color(0.93f, 0.92f, 0.87f), 0.1f);
            this.paperToday  = NewMaterial(shader, "BagRoomCalendarToday",  null, new Color(0.96f, 0.78f, 0.28f), 0.1f);
            this.paperHeader = NewMaterial(shader, "BagRoomCalendarHeader", null, new Color(0.62f, 0.10f, 0.08f), 0.15f);
            this.inkRed      = NewMaterial(shader, "BagRoomCalendarInk",    null, new Color(0.72f, 0.06f, 0.05f), 0.2f);
        }

        /// <summary>
        /// Seated depends on seatedChair alone; seatedCell is set and cleared together with it in
        /// SitDown and StandUp.
        /// </summary>
        private bool Seated => this.seatedChair != null;
        /// <summary>
        /// Finds the chair that owns the looked-at collider in this cell, or null. A negative cell
        /// gives null at once, and a chair in the cell whose colliders do not include the looked-at
        /// one is never returned.
        /// </summary>
        private Chair ChairOf(int cell, Collider looked)
        {
            if (cell < 0)
            {
                return null;
            }

            // The kitchen seat owns its cell; an office seat is in the cabin's list. Either way it is
            // this looked-at chair or it is not the click, so a seat never answers for its neighbour.
            if (this.chairs.TryGetValue(cell, out Chair seat) && seat.Colliders.Contains(looked))
            {
                return seat;
            }

            // A cell can hold a cabin with several office chairs; each is tested against the same
            // collider, and the first match wins.
            if (this.cabins.TryGetValue(cell, out Cabin cabin))
            {
                foreach (Chair c in cabin.Chairs)
                {
                    if (c.Colliders.Contains(looked))
                    {
                        return c;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Records a chair for a cell, keeping the colliders of the given solid parts so ChairOf
        /// can match clicks against them; parts without a Collider are skipped.
        /// </summary>
        private void RegisterChair(int cell, GameObject chair, params GameObject[] solid)
        {
            Chair saved = new Chair { Root = chair.transform };
            foreach (GameObject part in solid)
            {
                if (part.TryGetComponent(out Collider collider))
                {
                    saved.Colliders.Add(collider);
                }
            }

            // The indexer overwrites, so this dictionary holds one chair per cell; a second
            // registration for the same cell replaces the first.
            this.chairs[cell] = saved;
        }
        /// <summary>
        /// Resolves the chair from the player's own cell and the looked-at collider, storing both
        /// the chair and a flag that HandleChairInteract reads later, so this has to run before the
        /// interact is handled. The prompt is written only on a hit, and the return value says
        /// whether a chair took the look.
        /// </summary>
        private bool ChairLook(PlayerControllerB player, Collider looked)
        {
            this.lookedChair = this.ChairOf(CellAt(player.transform.position), looked);
            this.lookingAtChair = this.lookedChair != null;
            if (this.lookingAtChair)
            {
                player.cursorTip.text = $"Sit down : [{InteractKey()}]";
            }

            return this.lookingAtChair;
        }
        /// <summary>
        /// While seated, any interact stands the player up and steps him out. Otherwise it sits
        /// only when the last ChairLook found a chair; false leaves the press for the caller to
        /// handle.
        /// </summary>
        private bool HandleChairInteract(PlayerControllerB player)
        {
            if (this.Seated)
            {
                this.StandUp(player, moveOut: true);
                return true;
            }

            if (!this.lookingAtChair)
            {
                return false;
            }

            this.SitDown(player);
            return true;
        }

        /// <summary>
        /// Sits the player on the chair ChairLook found. It returns quietly on a negative cell, a
        /// missing chair or root, or while the player is busy in another animation, on a ladder,
        /// grabbing something, held by an enemy or dead.
        /// </summary>
        private void SitDown(PlayerControllerB player)
        {
            int cell = CellAt(player.transform.position);
            Chair chair = this.lookedChair;
            if (cell < 0 || chair == null || chair.Root == null)
            {
                return;
            }

            if (player.inSpecialInteractAnimation
                || player.isClimbingLadder
                || player.inAnimationWithEnemy != null
                || player.isGrabbingObjectAnimation
                || player.isPlayerDead)
            {
                return;
            }

            // Crouch is dropped first so the player is not left crouching while seated.
            if (player.isCrouching)
            {
                player.Crouch(false);
            }

            // The heal accumulator restarts at zero for every sit, and clearing lookingAtChair
            // stops the stale look from triggering a second sit.
            this.seatedCell = cell;
            this.seatedChair = chair;
            this.healed = 0f;
            this.lookingAtChair = false;
            PinToChair(player, chair);

            // Flags the player as in a special animation, limits how far he can look, and swaps
            // the stop trigger for the sit trigger.
            player.inSpecialInteractAnimation = true;
            player.clampLooking = true;
            player.minVerticalClamp = 60f;
            player.maxVerticalClamp = -70f;
            player.horizontalClamp = 80f;
            player.playerBodyAnimator.ResetTrigger(StopAnimation);
            player.playerBodyAnimator.SetTrigger(SitAnimation);
            // The yaw is cast to short, which drops the fraction: a chair at 271.8 degrees is sent
            // as 271.
            player.UpdateSpecialAnimationValue(true, (short)chair.Root.eulerAngles.y, 0f, false);
        }

        /// <summary>
        /// Clears the seat state before the null check, so Seated is false afterwards even when no
        /// player is given. The chair is kept in a local first because it is still needed for the
        /// step-out after the field is cleared.
        /// </summary>
        private void StandUp(PlayerControllerB player, bool moveOut)
        {
            Chair chair = this.seatedChair;
            this.seatedCell = -1;
            this.seatedChair = null;
            if (player == null)
            {
                return;
            }

            player.inSpecialInteractAnimation = false;

            // The camera keeps the clamped look otherwise.
            if (player.clampLooking && player.gameplayCamera != null)
            {
                player.gameplayCamera.transform.localEulerAngles = Vector3.zero;
            }

            player.clampLooking = false;
            if (player.playerBodyAnimator != null)
            {
                player.playerBodyAnimator.ResetTrigger(SitAnimation);
                player.playerBodyAnimator.SetTrigger(StopAnimation);
            }

            player.UpdateSpecialAnimationValue(false, 0, 0f, false);

            // Step out in front of the seat.
            if (moveOut && chair != null && chair.Root != null)
            {
                // The stand point lies StandOut along the chair's flattened forward: if StandOut
                // were 0.5 for a chair at the origin facing +z, the player would land at (0, 0,
                // 0.5), turned to the chair's yaw.
                Vector3 standAt = chair.Root.position + Flat(chair.Root.forward) * chair.StandOut;
                player.TeleportPlayer(standAt, true, chair.Root.eulerAngles.y, false, true);
            }
        }

        /// <summary>
        /// Drops the y part and renormalises, giving a horizontal unit direction: (0.6, 0.8, 0)
        /// becomes (1, 0, 0). A vector pointing straight up or down comes back as zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z).normalized;
        }

        /// <summary>
        /// Places the player on the seat. The seat top at BackFront is taken from chair space to
        /// world space, then nudged up by SitAboveSeat and along the flattened forward and right by
        /// SitInFrontOfBack and the chair's SitRight. Only the chair's yaw is copied, so a tilted
        /// chair never tilts the player.
        /// </summary>
        private static void PinToChair(PlayerControllerB player, Chair chair)
        {
            Vector3 seat = chair.Root.TransformPoint(new Vector3(0f, chair.SeatTop, chair.BackFront))
                + Vector3.up * SitAboveSeat
                + Flat(chair.Root.forward) * SitInFrontOfBack
                + Flat(chair.Root.right) * chair.SitRight;
            player.transform.SetPositionAndRotation(seat, Quaternion.Euler(0f, chair.Root.eulerAngles.y, 0f));
        }

        /// <summary>
        /// Runs every frame while seated: stands up without stepping out if the visit has ended,
        /// the player died, lost control, was grabbed, left the seat's cell, or the chair is gone;
        /// otherwise re-pins him and heals.
        /// </summary>
        private void UpdateSitting(PlayerControllerB player)
        {
            if (!this.Seated || player == null)
            {
                return;
            }

            if (this.visit == null
                || player.isPlayerDead
                || !player.isPlayerControlled
                || player.inAnimationWithEnemy != null
                || CellAt(player.transform.position) != this.seatedCell
                || this.seatedChair == null
                || this.seatedChair.Root == null)
            {
                this.StandUp(player, false);
                return;
            }

            Chair chair = this.seatedChair;
            PinToChair(player, chair);

            // Healing is local to the seated player.
            if (player.health >= 100)
            {
                this.healed = 0f;
                return;
            }

            // The rate is the host's word.
            this.healed += HostSync.Current.ChairHealRate * Time.deltaTime;
            int gain = Mathf.FloorToInt(this.healed);
            if (gain < 1)
            {
                return;
            }

            this.healed -= gain;
            // The new health is capped at 100, so a large gain cannot push it past full.
            player.health = Mathf.Min(100, player.health + gain);

            // Refill alone leaves him at full health and hobbling.
            if (player.health >= 20 && player.criticallyInjured)
            {
                player.MakeCriticallyInjured(false);
            }

            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(player.health, false);
            }
        }

        /// <summary>
        /// Pins the player again after the frame's other Update calls have moved him, and keeps the
        /// stand-up prompt in the cursor tip, with a resting note while health is below 100.
        /// </summary>
        private void LateUpdateSitting(PlayerControllerB player)
        {
            Chair chair = this.seatedChair;
            if (chair == null || chair.Root == null)
            {
                return;
            }

            PinToChair(player, chair);
            player.cursorTip.text = player.health < 100
                ? $"Stand up : [{InteractKey()}]\nResting... (healing)"
                : $"Stand up : [{InteractKey()}]";
        }
        /// <summary>
        /// The charger is off whenever HostSync is not active, whatever the PortableCharger setting
        /// says.
        /// </summary>
        private static bool ChargerOn => HostSync.Active && HostSync.Current.PortableCharger;

        /// <summary>
        /// Builds the bank at a fixed spot in the room from primitive helpers and records it in
        /// banks for the cell. Only the body block and the dock pad are added to the bank's
        /// colliders, and the charger, its lights, the LEDs, the power lamp and the hum are kept on
        /// the BatteryBank for later switching.
        /// </summary>
        private void BuildBatteryBank(GameObject room, int cell, int layer)
        {
            // A generator in a tubular frame, with the charger docked on top of it.
            this.EnsureBankMaterials();

            GameObject root = new GameObject("Generator") { layer = layer };
            root.transform.SetParent(room.transform, false);
            root.transform.localPosition = new Vector3(2.12f, 0f, -2.23f);

            BatteryBank bank = new BatteryBank { Root = root };

            // ---------------------------------------------------------------
            // The cage. Four corner posts and a bar around every edge.
            // ---------------------------------------------------------------
            float hx = 0.293f;      // post spacing in x
            // Posts sit at plus and minus hx and hz, so they are 0.586 apart in x and 0.366 in z,
            // centre to centre.
            float hz = 0.183f;      // ...and in z
            foreach (float px in new[] { -hx, hx })
            {
                foreach (float pz in new[] { -hz, hz })
                {
                    Round(root, "FramePost", new Vector3(px, 0.235f, pz),
                        new Vector3(0.034f, 0.205f, 0.034f), PrimitiveType.Cylinder, this.apparatusMetal, layer);

                    // foot
                    Round(root, "Foot", new Vector3(px, 0.015f, pz),
                        new Vector3(0.051f, 0.015f, 0.051f), PrimitiveType.Cylinder, this.chargeCord, layer);
                }
            }

            // The bottom and top rails, laid flat between the posts.
            foreach (float ry in new[] { 0.05f, GenFrame })
            {
                foreach (float pz in new[] { -hz, hz })
                {
                    Round(root, "FrameRail", new Vector3(0f, ry, pz),
                        new Vector3(0.034f, hx, 0.034f), PrimitiveType.Cylinder, this.apparatusMetal, layer)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
                }

                foreach (float px in new[] { -hx, hx })
                {
                    Round(root, "FrameRail", new Vector3(px, ry, 0f),
                        new Vector3(0.034f, hz, 0.034f), PrimitiveType.Cylinder, this.apparatusMetal, layer)
                        .transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
                }
            }

            // The handles on the top rail, which is what makes the thing look carryable.
            foreach (float pz in new[] { -hz, hz })
            {
                Round(root, "Grip", new Vector3(0f, GenFrame, pz),
                    new Vector3(0.0459f, CushionThick, 0.0459f), PrimitiveType.Cylinder, this.chargeCord, layer)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            }

            // ---------------------------------------------------------------
            // The working part: a metal box set inside the frame, with a louvred grille.
            // ---------------------------------------------------------------
            GameObject body = new GameObject("Body") { layer = layer };
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, BulbRadius, 0f);

            float boxWidth = 0.54f; float boxHeight = 0.30f; float boxDepth = 0.32f;
            float boxTop = BulbRadius;

            // Body and Socket are the only Blocks built with the final argument true, and the only
            // ones whose Collider goes into bank.Colliders.
            GameObject visible = Block(body, "Body", new Vector3(0f, boxHeight / 2f, 0f), new Vector3(boxWidth, boxHeight, boxDepth), this.bankBody, layer, true);
            bank.Colliders.Add(visible.GetComponent<Collider>());

            // The skirt it stands on, and the lid.
            Block(body, "Skirt", new Vector3(0f, 0.012f, 0f),
                new Vector3(boxWidth + 0.01f, 0.024f, boxDepth + 0.01f), this.bankTrim, layer, false);
            Block(body, "Lid", new Vector3(0f, boxHeight + PipingRadius, 0f),
                new Vector3(boxWidth + PipingRadius, 0.012f, boxDepth + PipingRadius), this.bankTrim, layer, false);

            // The grille
            float frontZ = boxDepth / 2f;
            Block(body, "GrilleFrame", new Vector3(-0.13f, boxHeight * 0.55f, frontZ + 0.002f), new Vector3(0.22f, 0.18f, 0.004f), this.bankTrim, layer, false);

            // Seven slats start at 0.09 (0.165 minus 0.075) and climb by FridgeWall each.
            for (int i = 0; i < 7; i++)
            {
                Block(body, "Slat", new Vector3(-0.13f, boxHeight * 0.55f - 0.075f + i * FridgeWall, frontZ + 0.005f), new Vector3(0.20f, 0.008f, 0.006f), this.chargeCord, layer, false);
            }

            // ---------------------------------------------------------------
            // The control panel on the right side of the front.
            // ---------------------------------------------------------------
            float panelX = 0.12f;   // right side of the box: bank / charger

            // Plate with a screw at each corner.
            Block(body, "Panel", new Vector3(panelX, boxHeight * 0.55f, frontZ + 0.002f),
                new Vector3(0.24f, 0.19f, FridgeDoorGap), this.bankPanel, layer, false);
            // Screws at x 0.012 and 0.228 and y 0.082 and 0.248, one near each corner of the
            // plate.
            foreach (float sx in new[] { panelX - 0.108f, panelX + 0.108f })
            {
                foreach (float sy in new[] { boxHeight * 0.55f - 0.083f, boxHeight * 0.55f + 0.083f })
                {
                    Disc(body, "Screw", new Vector3(sx, sy, frontZ + 0.005f), 0.009f, 0.002f, this.metal, layer);
                }
            }

            Disc(body, "GaugeBezel", new Vector3(panelX - 0.065f, boxHeight * 0.45f, frontZ + 0.004f), 0.062f, 0.005f, this.apparatusMetal, layer);
            Disc(body, "Gauge", new Vector3(panelX - 0.065f, boxHeight * 0.45f, frontZ + 0.007f), 0.05f, 0.002f, this.gaugeFace, layer);
            Block(body, "Needle", new Vector3(panelX - 0.06f, boxHeight * 0.45f + 0.006f, frontZ + 0.009f), new Vector3(0.003f, 0.02f, 0.001f), this.chargeCord, layer, false)
                .transform.localRotation = Quaternion.Euler(0f, 0f, -40f);

            // A row of charge LEDs.
            Renderer[] leds = new Renderer[4];
            for (int i = 0; i < 4; i++)
            {
                GameObject led = Block(body, $"Led{i}", new Vector3(panelX - 0.075f + i * 0.04f, boxHeight * 0.72f, frontZ + 0.005f), new Vector3(0.026f, 0.016f, 0.008f), this.ledOff, layer, false);
                leds[i] = led.GetComponent<Renderer>();
            }
            bank.Leds = leds;

            Disc(body, "PowerRing", new Vector3(panelX + 0.09f, boxHeight * 0.72f, frontZ + 0.004f), 0.030f, 0.004f, this.bankTrim, layer);
            // The lamp is a thin cylinder turned to face forward; its renderer is kept so its
            // material can be changed later.
            GameObject lamp = Round(body, "PowerLamp", new Vector3(panelX + 0.09f, boxHeight * 0.72f, frontZ + 0.007f),
                new Vector3(0.016f, 0.002f, 0.016f), PrimitiveType.Cylinder, this.powerRed, layer);
            lamp.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            bank.PowerLamp = lamp.GetComponent<Renderer>();

            // Two ports at the bottom of the panel.
            for (int i = 0; i < 2; i++)
            {
                float px = panelX + 0.03f + i * 0.06f;
                Block(body, "PortBezel", new Vector3(px, boxHeight * 0.42f, frontZ + 0.004f), new Vector3(0.05f, 0.03f, 0.004f), this.bankTrim, layer, false);
                Block(body, "Port", new Vector3(px, boxHeight * 0.42f, frontZ + 0.005f), new Vector3(0.04f, 0.02f, 0.008f), this.chargeCord, layer, false);
            }

            // ---------------------------------------------------------------
            // The hazard band along the bottom of the body.
            // ---------------------------------------------------------------
            float bandY = 0.045f;
            float bandW = boxWidth - 0.04f;
            Block(body, "Hazard", new Vector3(0f, bandY, frontZ + 0.002f), new Vector3(bandW, 0.020f, 0.003f), this.bankSticker, layer, false);

            // Diagonal stripes across it
            for (float x = -bandW / 2f + 0.02f; x < bandW / 2f - 0.01f; x += 0.04f)
            {
                Block(body, "HazardBar", new Vector3(x, bandY, frontZ + 0.0035f), new Vector3(0.012f, 0.028f, 0.002f), this.chargeCord, layer, false)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, 35f);
            }

            // Steel rails top and bottom of the band
            Block(body, "HazardTop", new Vector3(0f, bandY + 0.011f, frontZ + FridgeDoorGap), new Vector3(bandW, FridgeDoorInset, FridgeDoorGap), this.bankTrim, layer, false);
            Block(body, "HazardBottom", new Vector3(0f, bandY - 0.011f, frontZ + FridgeDoorGap), new Vector3(bandW, FridgeDoorInset, FridgeDoorGap), this.bankTrim, layer, false);

            // ---------------------------------------------------------------
            // Fin stack up the left side.
            // ---------------------------------------------------------------
            for (int i = 0; i < 6; i++)
            {
                Block(body, "Fin", new Vector3(-boxWidth / 2f - PipingRadius, boxHeight * 0.2f + i * 0.035f, 0.02f),
                    new Vector3(0.012f, 0.008f, boxDepth * 0.7f), this.apparatusMetal, layer, false);
            }

            // The recoil starter with its pull handle.
            this.BuildPullStart(body, boxWidth, boxHeight, layer);

            // A grommet on the right side.
            GameObject gromP = Round(body, "Grommet", new Vector3(boxWidth / 2f + 0.002f, boxHeight * 0.3f, 0.05f),
                new Vector3(0.026f, 0.002f, 0.026f), PrimitiveType.Cylinder, this.bankTrim, layer);
            gromP.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(gromP);
            // And a sticker beside it.
            Block(body, "Sticker", new Vector3(boxWidth / 2f + 0.0015f, boxHeight * 0.62f, -0.04f),
                new Vector3(0.002f, 0.05f, 0.08f), this.bankSticker, layer, false);

            // ---------------------------------------------------------------
            // The back: two grommets, and the exhaust muffler on the lid.
            // ---------------------------------------------------------------
            foreach (float x2 in new[] { -0.08f, -0.02f })
            {
                Disc(body, "Grommet", new Vector3(x2, boxHeight * 0.75f, -boxDepth / 2f - 0.002f), 0.026f, 0.004f, this.bankTrim, layer);
            }

            Round(body, "Muffler", new Vector3(0.12f, boxHeight + 0.035f, -boxDepth / 2f + 0.04f),
                new Vector3(0.05f, 0.09f, 0.05f), PrimitiveType.Cylinder, this.apparatusMetal, layer)
                .transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            foreach (float x3 in new[] { 0.06f, 0.18f })
            {
                Block(body, "MufflerStrap", new Vector3(x3, boxHeight + 0.02f, -boxDepth / 2f + 0.04f), new Vector3(0.012f, 0.03f, 0.056f), this.bankTrim, layer, false);
            }
            // The tailpipe, with its own soot tip.
            Round(body, "ExhaustPipe", new Vector3(0.225f, boxHeight + 0.065f, -boxDepth / 2f + 0.04f),
                new Vector3(0.022f, 0.035f, 0.022f), PrimitiveType.Cylinder, this.apparatusMetal, layer);
            Round(body, "ExhaustSoot", new Vector3(0.225f, boxHeight + 0.1005f, -boxDepth / 2f + 0.04f),
                new Vector3(0.016f, 0.001f, 0.016f), PrimitiveType.Cylinder, this.chargeCord, layer);

            // ---------------------------------------------------------------
            // The dock on top of the box, and the charger standing in it.
            // ---------------------------------------------------------------
            {
                // Applied to the ON glow below in lumens.
                const float glowWatts = 6.25f;

                // The dock sits on the lid's top, left of the panel, above the grille side.
                Vector3 dockOnTop = new Vector3(-0.13f, boxHeight + 0.012f, 0.01f);
                GameObject dock = new GameObject("Dock") { layer = layer };
                dock.transform.SetParent(body.transform, false);
                dock.transform.localPosition = dockOnTop;

                // A pad, a collar ring, a hole and two clamps.
                GameObject dockPad = Block(dock, "Socket", new Vector3(0f, 0.015f, 0f), new Vector3(0.15f, 0.03f, 0.15f), this.bankTrim, layer, true);
                bank.Colliders.Add(dockPad.GetComponent<Collider>());
                Round(dock, "Collar", new Vector3(0f, 0.031f, 0f), new Vector3(0.12f, 0.002f, 0.12f), PrimitiveType.Cylinder, this.bankSticker, layer);
                Round(dock, "Hole", new Vector3(0f, 0.0325f, 0f), new Vector3(0.09f, 0.002f, 0.09f), PrimitiveType.Cylinder, this.chargeCord, layer);
                foreach (float x4 in new[] { -1f, 1f })
                {
                    Block(dock, "Clamp", new Vector3(x4 * 0.066f, 0.08f, 0f), new Vector3(0.012f, 0.10f, 0.026f), this.apparatusMetal, layer, false);
                }

                // A hose running off the dock.
                GameObject hose = new GameObject("Hose") { layer = layer };
                hose.transform.SetParent(dock.transform, false);
                // The hose is a tube mesh along four points, radius 0.011, drawn with the cord
                // material.
                hose.AddComponent<MeshFilter>().sharedMesh = Tube(new[]
                {
                    new Vector3(-0.075f, 0.020f, 0f), new Vector3(-0.110f, 0.030f, -0.020f),
                    new Vector3(-0.120f, 0.020f, -0.090f), new Vector3(-0.100f, -0.005f, -0.120f),
                }, 0.011f, float.NegativeInfinity, null);
                hose.AddComponent<MeshRenderer>().sharedMaterial = this.chargeCord;

                // The charger stands on the pad's top at 0.03; its core renderer comes back
                // through the out parameter and is kept for later.
                GameObject charger = this.MakeMiniApparatusModel(dock, layer, out Renderer coreGlass);

                charger.transform.localPosition = new Vector3(0f, 0.03f, 0f);
                bank.Docked = charger;
                bank.CoreGlass = coreGlass;

                // The charger's own light, inside the core's top.
                GameObject sourceGlow = new GameObject("ApparatusGlow") { layer = layer };
                sourceGlow.transform.SetParent(charger.transform, false);
                sourceGlow.transform.localPosition = new Vector3(0f, 0.12f, 0.12f);   // inside the core's top
                Light bright = sourceGlow.AddComponent<Light>();
                bright.type = LightType.Point;
                bright.color = new Color(1f, 0.62f, 0.22f);
                bright.range = 1.4f;
                bright.shadows = LightShadows.None;
                bank.Core = sourceGlow.AddComponent<Rendering::HDAdditionalLightData>();
                bank.Core.SetIntensity(CoreLumens, Rendering::LightUnit.Lumen);
                bank.Core.range = 1.4f;
                charger.SetActive(false);   // off until switched on

                // The green "ON" glow, off until switched on.
                GameObject glow = new GameObject("Glow");
                glow.transform.SetParent(body.transform, false);
                glow.transform.localPosition = new Vector3(panelX, boxHeight * 0.6f, frontZ + 0.15f);
                Light bankGlow = glow.AddComponent<Light>();
                bankGlow.type = LightType.Point;
                bankGlow.color = new Color(0.35f, 1f, 0.45f);
                bankGlow.range = 0.8f;
                Rendering::HDAdditionalLightData glowHD = glow.AddComponent<Rendering::HDAdditionalLightData>();
                glowHD.SetIntensity(glowWatts, Rendering::LightUnit.Lumen);
                glowHD.range = 0.8f;
                bankGlow.enabled = false;
                bank.Glow = bankGlow;

                // The engine's hum.
                AudioSource hum = root.AddComponent<AudioSource>();
                hum.clip = GeneratorHumClip();
                hum.loop = true;
                hum.spatialBlend = 1f;
                hum.rolloffMode = AudioRolloffMode.Linear;
                hum.minDistance = 0.6f;
                hum.maxDistance = 7f;
                hum.dopplerLevel = 0f;
                hum.volume = PocketDroneVolume;
                if (this.sfxMixer != null)
                {
                    hum.outputAudioMixerGroup = this.sfxMixer;
                }

                bank.Hum = hum;
            }

            // ---------------------------------------------------------------
            // A plug at the front of the box, and a lead to the flashlight.
            // ---------------------------------------------------------------
            Vector3 plug = new Vector3(panelX + 0.03f, boxTop + boxHeight * 0.42f, boxDepth / 2f + 0.009f);
            Block(root, "Plug", plug + new Vector3(0f, 0f, 0.01f), new Vector3(0.03f, 0.018f, 0.02f), this.chargeCord, layer, false);

            // A flashlight that takes a charge standing at the plug end.
            this.BuildChargingFlashlight(root, plug + new Vector3(0f, 0f, 0.02f), boxTop + boxHeight + 0.012f, boxDepth / 2f, layer);

            // The bank's cables.
            this.BuildBankCables(room, root.transform, boxTop, boxWidth, boxHeight, boxDepth, layer);

            // A second bank built for the same cell replaces the first in the dictionary.
            this.banks[cell] = bank;
        }
        /// <summary>
        /// Builds the starter assembly just beyond the left face, at two fifths of the panel's
        /// height band.
        /// </summary>
        private void BuildPullStart(GameObject body, float w, float h, int layer)
        {
            // The recoil starter on the left end, with the rope and handle hanging below it.
            GameObject start = new GameObject("PullStart") { layer = layer };
            // Places a cylinder running outward along -x: it starts at from, extends length, and
            // is centred at -(from + length/2). Recoil with from 0 and length 0.03 is centred at
            // -0.015.
            GameObject Out(string name, float from, float length, float diameter, Material mat, Vector3 offset)
            {
                GameObject part = Round(start, name, offset + new Vector3(-(from + length / 2f), 0f, 0f),
                    new Vector3(diameter, length / 2f, diameter), PrimitiveType.Cylinder, mat, layer);
                part.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
                return part;
            }

            start.transform.SetParent(body.transform, false);
            start.transform.localPosition = new Vector3(-w / 2f - RugThick, h * 0.55f, -0.02f);

            Out("Recoil", 0f, 0.03f, 0.13f, this.bankTrim, Vector3.zero);
            Out("RecoilFace", 0.03f, PipingRadius, 0.10f, this.apparatusMetal, Vector3.zero);
            // Six bolts a sixth of a turn apart (PI/3) on a 0.056 circle in the y-z plane, all at
            // the recoil face.
            for (int bolt = 0; bolt < 6; bolt++)
            {
                float a = bolt * Mathf.PI / 3f;
                Out("Bolt", 0.03f, 0.008f, RugThick, this.metal, new Vector3(0f, Mathf.Cos(a) * 0.056f, Mathf.Sin(a) * 0.056f));
            }

            // The rope hanging from the recoil face, and the handle at its end.
            Vector3 rope = new Vector3(-0.02f, -0.06f, 0.02f);
            Block(start, "StartCord", rope + new Vector3(0f, -0.02f, 0f), new Vector3(0.004f, 0.04f, 0.004f), this.chargeCord, layer, false);
            Block(start, "StartHandle", rope + new Vector3(0f, -0.045f, 0f), new Vector3(0.022f, 0.018f, 0.075f), this.chargeCord, layer, false);
        }
        /// <summary>
        /// Builds the small apparatus upward from its parent's origin and returns it, handing the
        /// core's renderer back through core. It makes sure both material sets exist first, since
        /// it can be called on its own.
        /// </summary>
        internal GameObject MakeMiniApparatusModel(GameObject parent, int layer, out Renderer core)
        {
            // The apparatus, small: a glowing core between two caps, four ribs around it, two bands,
            // and a valve on top.
            this.EnsureMaterials();
            this.EnsureBankMaterials();

            GameObject m = new GameObject("MiniApparatus") { layer = layer };
            m.transform.SetParent(parent.transform, false);

            // y tracks the bottom of the next section: bottom cap 0.028, core region 0.130, top
            // cap 0.028, then the valve.
            float y = 0f;   // bottom

            Round(m, "CapBottom", new Vector3(0, y + 0.014f, 0), new Vector3(0.099f, 0.014f, 0.099f), PrimitiveType.Cylinder, this.apparatusMetal, layer);
            y += 0.028f;

            GameObject coreGo = Round(m, "Core", new Vector3(0, y + ButtonPull, 0), new Vector3(0.0765f, ButtonPull, 0.0765f), PrimitiveType.Cylinder, this.apparatusGlow, layer);
            NoShadow(coreGo);   // the emissive core casts no shadow
            core = coreGo.GetComponent<Renderer>();

            // Four ribs around it.
            for (int i = 0; i < 4; i++)
            {
                // Ribs at 45, 135, 225 and 315 degrees on a radius of 0.0414, each turned so it
                // follows its angle around the core.
                float angle = i * Mathf.PI / 2f + Mathf.PI / 4f;
                GameObject rib = Block(m, "Rib", new Vector3(Mathf.Cos(angle) * 0.045f * 0.92f, y + ButtonPull, Mathf.Sin(angle) * 0.045f * 0.92f),
                    new Vector3(0.011f, 0.13f, 0.011f), this.apparatusMetal, layer, false);
                rib.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            }

            // Bands at a third and two thirds of the core.
            foreach (float s in new[] { 0.33f, 0.66f })
            {
                Round(m, "Band", new Vector3(0, y + 0.130f * s, 0), new Vector3(0.0882f, 0.005f, 0.0882f),
                    PrimitiveType.Cylinder, this.apparatusMetal, layer);
            }

            y += 0.130f;
            Round(m, "CapTop", new Vector3(0, y + 0.014f, 0), new Vector3(0.099f, 0.014f, 0.099f), PrimitiveType.Cylinder, this.apparatusMetal, layer);
            y += 0.028f;
            Round(m, "Valve", new Vector3(0, y + 0.011f, 0), new Vector3(0.045f, 0.011f, 0.045f), PrimitiveType.Cylinder, this.bankTrim, layer);
            Round(m, "ValveTop", new Vector3(0, y + 0.024f, 0), new Vector3(0.028f, 0.004f, 0.028f), PrimitiveType.Cylinder, this.bankSticker, layer);

            return m;
        }
        /// <summary>
        /// A round flat part: a cylinder whose y scale is half the thickness, turned by
        /// HomeArrivalYaw about x and left out of shadow casting.
        /// </summary>
        private static void Disc(GameObject parent, string name, Vector3 at, float diameter, float thickness, Material mat, int layer)
        {
            GameObject disc = Round(parent, name, at, new Vector3(diameter, thickness / 2f, diameter), PrimitiveType.Cylinder, mat, layer);
            disc.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            NoShadow(disc);
        }
    }
}
