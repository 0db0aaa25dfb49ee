/*
 * Builds a hidden pool room reached through a zip door, opens that door and syncs the opening
 * across players, makes the unzip sound and a poster texture in code, and gives each bag one of
 * the pocket rooms. PoolZipDoor returns the flaps, slider and flap colliders in a PoolZipParts.
 * PoolZipLook and HandlePoolZipInteract use those colliders to detect a look and an interact, and
 * OpenPoolZip runs the Unzip coroutine, which ends in the same pose ShowZipOpen sets. Rooms are
 * numbered cells 0 to 7: the host assigns them through HostAssign, while a client asks the host
 * and finishes entering in FinishPendingEnter once slotOfBag has the answer.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BagOfHolding
{

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds the closed zip door under root at mid. It makes a wall with a 1.2-wide, 2.4-tall
    /// opening, red trim on both faces and two cloth flaps that close the opening. It returns the
    /// flap pivots, the slider and the flap colliders, so later code can detect looks at the door
    /// and animate it open.
    /// </summary>
    PoolZipParts PoolZipDoor(GameObject root, Vector3 mid, int layer)
    {
        // wall is the door's depth, open the width of the opening and tall its height. The lintel
        // below fills from tall up to 4.2.
        float wall = 0.3f, open = 1.2f, tall = 2.4f;
        var zip = Group(root, "ZipDoor", mid, 0f, layer);

        // Wall on either side of the opening, lintel above it.
        float spare = (5f - open) / 2f;
        // spare is (5 − 1.2) / 2 = 1.9. Each side piece is centred at ±(0.6 + 0.95) = ±1.55, so
        // together with the opening the wall spans 5 across.
        foreach (float side in new[] { -1f, 1f })
            PoolWallPiece(zip, side * (open / 2f + spare / 2f), spare, layer);
        // Centred at (2.4 + 4.2) / 2 = 3.3 with height 1.8, so the lintel runs from the top of the
        // opening up to 4.2.
        Block(zip, "Lintel", new Vector3(0f, (tall + 4.2f) / 2f, 0f),
            new Vector3(open, 4.2f - tall, wall), fabric, layer);

        foreach (float side in new[] { -1f, 1f })
            NoShadow(Block(zip, "Reveal", new Vector3(side * (open / 2f - SeamWidth), tall / 2f, 0f),
                new Vector3(ScreamChance, tall, wall), cutEdge, layer, false));
        // Red trim down the jambs and across the head, on both faces.
        foreach (float z in new[] { -1f, 1f })
        {
            // Pushes the trim 0.015 past each face of the wall so it sits on the surface and
            // doesn't cut into it.
            float face = z * (wall / 2f + 0.015f);
            foreach (float side in new[] { -1f, 1f })
                NoShadow(Block(zip, "Jamb", new Vector3(side * (open / 2f + LabelHalfHeight), tall / 2f, face),
                    new Vector3(0.08f, tall, 0.03f), redPlastic, layer, false));
            NoShadow(Block(zip, "Head", new Vector3(0f, tall + LabelHalfHeight, face),
                new Vector3(open + DroneVolume, 0.08f, 0.03f), redPlastic, layer, false));
        }

        var parts = new PoolZipParts();
        // Pivot the flap at its hinge so it swings open from the door's
        // edge.
        Transform Flap(string name, float hinge, float dir)
        {
            // The pivot sits on the hinge edge and the cloth is offset by dir × open/4 = ±0.3 from
            // it. Each flap therefore covers half the opening, and the two halves meet at the
            // centre with a hairline gap.
            var pivot = Group(zip, name, new Vector3(hinge, 0f, 0f), 0f, layer);
            var cloth = Block(pivot, "Cloth", new Vector3(dir * open / 4f, tall / 2f, 0f),
                new Vector3(open / 2f - 0.004f, tall - ScreamChance, 0.05f), fabric, layer);
            // Only the cloth colliders go into Colliders, so PoolZipLook reacts to the flaps and
            // not to the wall or trim.
            parts.Colliders.Add(cloth.GetComponent<Collider>());
            var teeth = Group(pivot, "Teeth", Vector3.zero, 0f, layer);
            int i = 0;
            // Teeth run up the closing edge every SeamGap. Odd rows sit 0.008 further back from
            // the edge, so the left and right rows stagger like interlocking teeth.
            for (float y = LabelHalfHeight; y < tall - 0.03f; y += SeamGap, i++)
                foreach (float side in new[] { -1f, 1f })
                    NoShadow(Block(teeth, "Tooth", new Vector3(dir * (open / 2f - RugThick - i % 2 * 0.008f), y, side * 0.027f),
                        new Vector3(0.026f, 0.016f, PipingRadius), redPlastic, layer, false));
            // Tape down the closing edges.
            foreach (float side in new[] { -1f, 1f })
                NoShadow(Block(teeth, "Tape", new Vector3(dir * (open / 2f - 0.03f), tall / 2f, side * 0.0262f),
                    new Vector3(LabelHalfHeight, tall - 0.02f, 0.003f), redPlastic, layer, false));
            Merge(teeth);
            return pivot.transform;
        }
        // Left hinge at −0.6 with dir +1 and right hinge at +0.6 with dir −1, so both flaps grow
        // inward from their own jamb.
        parts.FlapLeft = Flap("FlapLeft", -open / 2f, 1f);
        parts.FlapRight = Flap("FlapRight", open / 2f, -1f);

        // The slider starts low on the closed zip.
        var slider = Group(zip, "Slider", new Vector3(0f, 0.15f, -0.04f), 0f, layer);
        Block(slider, "Body", Vector3.zero, new Vector3(0.06f, 0.08f, 0.03f), metal, layer, false);
        NoShadow(Block(slider, "Pull", new Vector3(0f, -0.075f, -0.012f),
            new Vector3(SeamGap, CushionThick, 0.008f), redPlastic, layer, false));
        parts.Slider = slider.transform;
        return parts;
    }

    // Open state: slider up on the flap edge, both flaps folded away.
    static void ShowZipOpen(PoolZipParts zip)
    {
        // The slider has to ride on the left flap before the flaps rotate. Otherwise it would stay
        // floating at the seam after the cloth swings away.
        SliderOntoFlap(zip);
        zip.FlapLeft.localRotation = Quaternion.Euler(0f, -85f, 0f);
        zip.FlapRight.localRotation = Quaternion.Euler(0f, ZipFlapOpen, 0f);
    }

    // The slider moves onto the left flap, in the flap's own frame, so it
    // swings with the cloth.
    static void SliderOntoFlap(PoolZipParts zip)
    {
        // Returns early if the slider is already on the flap, so calling this twice leaves it
        // where it is.
        if (zip.Slider.parent == zip.FlapLeft) return;
        float depth = zip.Slider.localPosition.z; // keep clear of the cloth
        zip.Slider.SetParent(zip.FlapLeft, false);
        // In the flap's frame the hinge is the origin, and the hinge is at −0.6 in the door's
        // frame. So x = 0.565 puts the slider at about −0.035 in the door's frame, right beside
        // the central seam where it finished sliding.
        zip.Slider.localPosition = new Vector3(0.565f, ZipSliderHigh, depth);
        zip.Slider.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Returns true when looked is one of the flap colliders of the pool in the player's current
    /// cell. It then shows the unzip tip only while that cell's zip is still closed. Once the zip
    /// is open it still claims the look but clears the tip, so nothing else shows a tip on the open
    /// flaps.
    /// </summary>
    bool PoolZipLook(PlayerControllerB player, Collider looked)
    {
        int cell = PoolsAt(player.transform.position);
        Pools space;
        if (cell < 0 || !poolSpaces.TryGetValue(cell, out space) ||
            space.Zip == null || !space.Zip.Colliders.Contains(looked)) return false;

        // lookingAtPoolZip is the flag HandlePoolZipInteract checks, so an interact only opens a
        // door that a look found closed.
        lookingAtPoolZip = !poolZip.Contains(cell);
        player.cursorTip.text = lookingAtPoolZip ? "Unzip : [" + InteractKey() + "]" : "";
        return true;
    }

    /// <summary>
    /// Returns false only if no closed zip was being looked at, which leaves the interact to other
    /// handlers. In every other case it consumes the interact, even when it ends up opening
    /// nothing.
    /// </summary>
    bool HandlePoolZipInteract(PlayerControllerB player)
    {
        if (!lookingAtPoolZip) return false;
        // Clears the flag first, so one press gives at most one open even if the checks below
        // fail.
        lookingAtPoolZip = false;
        int cell = PoolsAt(player.transform.position);
        // Checks the cell again from the player's current position: it may have changed since the
        // look, or the zip may have been opened meanwhile. A player who is busy in a special
        // interact animation is also ignored.
        if (cell < 0 || poolZip.Contains(cell) || player.inSpecialInteractAnimation)
            return true;

        // Opens locally first. The host then passes the event on with ulong.MaxValue as the third
        // argument, while a client sends it to the host.
        OpenPoolZip(cell);
        if (IsRoomHost) RelayEvent(RoomMessage.PoolZip, (ulong)cell, ulong.MaxValue);
        else SendToHost(RoomMessage.PoolZip, (ulong)cell);
        return true;
    }

    void OpenPoolZip(int cell)
    {
        // Ignores cells outside 0 to 7. Add reports a cell that is already open, so a repeated
        // message, or our own event coming back, doesn't replay the animation.
        if (cell < 0 || cell >= 8 || !poolZip.Add(cell)) return;
        Pools space;
        // The open state is recorded even when that cell's room hasn't been built yet. In that
        // case only the animation is skipped.
        if (poolSpaces.TryGetValue(cell, out space) && space.Zip != null &&
            space.Zip.Slider != null) StartCoroutine(Unzip(space.Zip));
    }
    /// <summary>
    /// Plays the unzip sound, then spends 1.1 seconds easing the slider from 0.15 up to
    /// ZipSliderHigh. It then spends 0.9 seconds swinging the flaps open and finally snaps to the
    /// exact open pose.
    /// </summary>
    System.Collections.IEnumerator Unzip(PoolZipParts zip)
    {
        // The clip is generated once and cached in unzipClip for every later unzip.
        if (unzipClip == null) unzipClip = MakeUnzip();
        // The sound comes from 1.2 above the slider's starting point, roughly mid-height on the
        // door.
        PlayAt(zip.Slider.position + Vector3.up * 1.2f, unzipClip, 0.9f, 1f);

        // Slide the zip up, then swing both flaps open.
        float depth = zip.Slider.localPosition.z;
        const float travel = 1.1f, swing = 0.9f;
        float time = 0f;
        while (time < travel)
        {
            // The room can be destroyed while this coroutine is still running, and the check here
            // stops it from touching destroyed transforms.
            if (zip.Slider == null) yield break; // the room was torn down
            zip.Slider.localPosition = new Vector3(0f,
                Mathf.Lerp(0.15f, ZipSliderHigh, Mathf.SmoothStep(0f, 1f, time / travel)), depth);
            yield return null;
            // time is added after the yield, so the first frame draws the start pose at time 0.
            time += Time.deltaTime;
        }
        if (zip.Slider == null || zip.FlapLeft == null) yield break;
        SliderOntoFlap(zip);

        time = 0f;
        while (time < swing)
        {
            if (zip.FlapLeft == null) yield break; // the room was torn down
            // eased² × (3 − 2·eased) is the smoothstep curve. At eased = 0.5 it gives 0.5, and it
            // starts and ends with zero speed.
            float eased = time / swing, curve = eased * eased * (3f - 2f * eased);
            zip.FlapLeft.localRotation = Quaternion.Euler(0f, -ZipFlapOpen * curve, 0f);
            // The right flap only reaches 93% of the left flap's angle, so the two swing slightly
            // unevenly.
            zip.FlapRight.localRotation = Quaternion.Euler(0f, ZipFlapOpen * curve * 0.93f, 0f);
            yield return null;
            time += Time.deltaTime;
        }
        // The loop stops a frame short of the end, so the final pose is set here from ShowZipOpen.
        if (zip.FlapLeft != null) ShowZipOpen(zip);
    }

    // Grimy copies of the pool materials: tinted darker and made matte,
    // plus a stain material.
    void EnsureGrimeMaterials()
    {
        // Copies a material, tagged HideAndDontSave, and darkens its colour by shade. It uses
        // _BaseColor when the shader has it and the plain color otherwise, and drops _Smoothness
        // to 0.15 for a matte look.
        Material Aged(Material from, string name, Color shade)
        {
            var m = new Material(from) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * shade);
            else m.color *= shade;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.15f);
            return m;
        }
        // grimeTile is made in the same pass as grimeBlue and poolStain, so a non-null grimeTile
        // means all three exist.
        if (grimeTile != null) return;
        grimeTile = Aged(poolTile, "BagPoolGrimeTile", new Color(0.78f, 0.74f, 0.6f));
        grimeBlue = Aged(poolBlue, "BagPoolGrimeBlue", new Color(TableSize, ChairSeatDepth, RadioVolume));
        poolStain = NewMaterial(fabric.shader, "BagPoolStain", null,
            new Color(FloodDepth, 0.21f, 0.15f), 0.05f);
    }

    // The hidden pool room behind the zip door: a sunken pool ringed by a
    // deck, a ramp down into it, a closed slide and a hanging lamp.
    void BuildSecretPool(GameObject root, Vector3 door, int cell, int layer)
    {
        EnsureGrimeMaterials();
        // Seeded from the cell, so each cell's stains and tilts come out the same every time. For
        // example, cell 2 gives seed 9001 + 74 = 9075.
        var rng = new System.Random(9001 + cell * 37); // same room every load

        float wall = 0.3f, deckW = 4.2f, cube = 9f, depth = SecretPoolDepth, drop = 1.6f;
        // The room is 9 wide, centred on the door, and starts just behind the door's back face.
        // inner is the door plane plus half the wall depth.
        float left = door.x - cube / 2f, right = door.x + cube / 2f, inner = door.z + wall / 2f;
        float backWall = inner + depth, midX = door.x, midZ = (inner + backWall) / 2f;

        var room = Group(root, "SecretPool", Vector3.zero, 0f, layer);
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        // A deck slab with its top at floor level.
        void Deck(float x1, float x2, float z1, float z2) =>
            Block(room, "Deck", new Vector3((x1 + x2) / 2f, -drop / 2f, (z1 + z2) / 2f),
                new Vector3(x2 - x1, drop, z2 - z1), grimeTile, layer);

        // Back and sides only: the zip door is the front wall.
        PoolWallPiece(Group(room, "Wall", new Vector3(midX, 0f, backWall + wall / 2f), 0f, layer),
            0f, cube + 2f * wall, layer);
        // Side walls sit half a wall depth outside the room edges and are rotated by
        // HomeArrivalYaw to run front to back.
        foreach (float x in new[] { left - wall / 2f, right + wall / 2f })
            PoolWallPiece(Group(room, "Wall", new Vector3(x, 0f, midZ),
                HomeArrivalYaw, layer), 0f, depth, layer);
        Block(room, "Ceiling", new Vector3(midX, deckW + 0.15f, midZ),
            new Vector3(cube + 2f * wall, 0.3f, depth + 2f * wall), grimeTile, layer);

        // The pool is inset 1.2 from each side, 1.7 from the front and 1.1 from the back. With
        // cube = 9 that makes it 6.6 wide and depth − 2.8 long.
        float deckLeft = left + 1.2f, deckRight = right - 1.2f;
        float poolFront = inner + 1.7f, poolBack = backWall - 1.1f;
        // Four slabs: full-width strips in front of and behind the pool, and two side strips
        // between them. They tile the floor around the pool without overlap.
        Deck(left, right, inner, poolFront);
        Deck(left, right, poolBack, backWall);
        Deck(left, deckLeft, poolFront, poolBack);
        Deck(deckRight, right, poolFront, poolBack);

        // The pool itself, sunk below the deck, lined on all four sides.
        float poolL = deckRight - deckLeft, poolD = poolBack - poolFront;
        Block(room, "PoolFloor", new Vector3(midX, -drop - 0.15f,
            (poolFront + poolBack) / 2f), new Vector3(poolL, 0.3f, poolD), grimeBlue, layer);
        // Each liner runs from the pool floor at −drop up to −LabelHalfHeight, just under the deck
        // surface. Each one is set ScreamChance in from its edge of the pool.
        float liner = drop - LabelHalfHeight, lz = -drop + liner / 2f;
        NoShadow(Block(room, "Liner", new Vector3(midX, lz, poolFront + ScreamChance),
            new Vector3(poolL, liner, 0.02f), grimeBlue, layer, false));
        NoShadow(Block(room, "Liner", new Vector3(midX, lz, poolBack - ScreamChance),
            new Vector3(poolL, liner, 0.02f), grimeBlue, layer, false));
        NoShadow(Block(room, "Liner", new Vector3(deckLeft + ScreamChance, lz, (poolFront + poolBack) / 2f),
            new Vector3(0.02f, liner, poolD), grimeBlue, layer, false));
        NoShadow(Block(room, "Liner", new Vector3(deckRight - ScreamChance, lz, (poolFront + poolBack) / 2f),
            new Vector3(0.02f, liner, poolD), grimeBlue, layer, false));
        // The trim strips are 0.24 wide and lie on the four pool edges at height RugThick. The
        // front and back strips are 0.24 longer than the pool so they cover the corners.
        foreach (float z in new[] { poolFront, poolBack }) NoShadow(Block(room, "Trim", new Vector3(midX,
            RugThick, z), new Vector3(poolL + 0.24f, 0.024f, 0.24f), redPlastic, layer, false));
        foreach (float x in new[] { deckLeft, deckRight }) NoShadow(Block(room, "Trim", new Vector3(x,
            RugThick, (poolFront + poolBack) / 2f), new Vector3(0.24f, 0.024f, poolD), redPlastic, layer, false));

        // The ramp down into the pool, along the back.
        float runAngle = Mathf.Atan2(drop, 4.2f) * Mathf.Rad2Deg, rampLen = Mathf.Sqrt(drop * drop + 4.2f * 4.2f);
        // The ramp runs 4.2 along x while falling drop = 1.6. That gives a slope of atan2(1.6,
        // 4.2) ≈ 20.9° and a length of √(1.6² + 4.2²) ≈ 4.49. Its 1.2-wide strip sits against the
        // back edge, with 0.02 of clearance from the liner.
        float rampZ = poolBack - 0.6f - 0.02f;
        // DoorTall is used here as the ramp's x offset from the pool's left edge.
        Block(room, "Ramp", new Vector3(deckLeft + DoorTall, -drop / 2f - 0.05f, rampZ),
            new Vector3(rampLen, 0.1f, 1.2f), grimeTile, layer).transform.localRotation =
            Quaternion.Euler(0f, 0f, -runAngle);
        // Fill blocks under the ramp so there's no gap beneath it.
        const int poolTreads = 6;
        // Six columns of width 0.7 fill the 4.2 run, and each one reaches 0.06 below the ramp's
        // line at its right edge. For example, i = 0 gives 1.6 × 5/6 − 0.06 ≈ 1.27. The last
        // column works out to −0.06, so it is skipped, which leaves five blocks.
        for (int i = 0; i < poolTreads; i++)
        {
            float yTop = drop * (1f - (i + 1) / (float)poolTreads) - 0.06f;
            if (yTop <= 0.02f) continue;
            Block(room, "RampFill", new Vector3(deckLeft + 4.2f * (i + 0.5f) / poolTreads,
                -drop + yTop / 2f, rampZ), new Vector3(0.7f, yTop, 1.2f), grimeBlue, layer, false);
        }
        // The handrail runs 0.9 above the ramp's slope, on the ramp's front edge (rampZ − 0.6).
        // FridgeWall is passed as the thickness.
        Rail(room, new Vector3(deckLeft, 0.9f, rampZ - 0.6f), new Vector3(deckLeft + 4.2f,
            -drop + 0.9f, rampZ - 0.6f), metal, layer, FridgeWall);
        // Posts at the top, middle and bottom of the rail.
        foreach (float t in new[] { 0f, 0.5f, 1f })
        {
            // Each post stands on the ramp line at the same t, so the tops of the posts meet the
            // rail.
            var at = new Vector3(deckLeft + 4.2f * t, -drop * t, rampZ - 0.6f);
            Rail(room, at, at + Vector3.up * 0.9f, metal, layer, FridgeWall);
        }

        // A drain grate on the pool floor.
        float floodY = -drop;
        NoShadow(Block(room, "Drain", new Vector3(midX + 1.2f, floodY + 0.004f, (poolFront + poolBack) / 2f - 0.4f),
            new Vector3(0.36f, 0.008f, 0.36f), radioGrille, layer, false));

        // Stains on the pool floor, a waterline round the liner, and a
        // puddle.
        for (int i = 0; i < 9; i++)
        {
            // Stains are kept 0.5 inside the side edges and away from the ramp strip at the back.
            // Their size and yaw come from the seeded rng, so they stay the same for the cell.
            var s = Block(room, "Stain", new Vector3(R(deckLeft + 0.5f, deckRight - 0.5f), floodY + 0.002f,
                R(poolFront + 0.4f, poolBack - 1.2f - FloodDepth)), new Vector3(R(0.3f, 1.1f), 0.003f,
                R(FloodDepth, 0.8f)), poolStain, layer, false);
            s.transform.localRotation = Quaternion.Euler(0f, R(0f, SpawnFacing), 0f);
            NoShadow(s);
        }
        // The waterline bands sit 0.32 below the deck, 0.022 in from each pool edge, just in front
        // of the liners.
        foreach (float lz2 in new[] { poolFront + 0.022f, poolBack - 0.022f })
            NoShadow(Block(room, "Waterline", new Vector3(midX, -0.32f, lz2),
                new Vector3(poolL, CushionThick, 0.004f), poolStain, layer, false));
        foreach (float lx in new[] { deckLeft + 0.022f, deckRight - 0.022f })
            NoShadow(Block(room, "Waterline", new Vector3(lx, -0.32f, (poolFront + poolBack) / 2f),
                new Vector3(0.004f, CushionThick, poolD), poolStain, layer, false));
        // A puddle on the pool floor.
        var puddle = Block(room, "Puddle", new Vector3(midX + 1.4f, floodY + PipingRadius,
            (poolFront + poolBack) / 2f - RadioVolume), new Vector3(BagOpenFor, PipingRadius, 0.9f), water, layer, false);
        puddle.transform.localRotation = Quaternion.Euler(0f, 23f, 0f);
        NoShadow(puddle);

        // A lounger with its tape, and a ring beside it.
        var lounger = Group(room, "Lounger", new Vector3(deckRight - 1.7f, floodY,
            poolFront + 1.1f), 270f + R(-8f, 8f), layer);
        Lounger(lounger, layer);
        BuildPoolTape(lounger, cell, layer);
        var ring = Group(room, "Ring", new Vector3(deckRight - 2.9f, floodY + 0.05f,
            poolFront + 0.7f), 0f, layer);
        // this.Ring is written out in full because the local ring variable is also in scope here.
        this.Ring(ring, Vector3.zero, rng, layer, false);

        // An inlet grille in the pool wall.
        NoShadow(Block(room, "Inlet", new Vector3(deckRight - RugThick,
            -0.25f, (poolFront + poolBack) / 2f), new Vector3(0.02f, 0.18f, 0.3f),
            radioGrille, layer, false));

        // The sign on the back wall: the slide is closed.
        var sign = Group(room, "Sign", new Vector3(midX, ClockHeight, backWall - 0.02f), 0f, layer);
        Block(sign, "Board", new Vector3(0f, 0f, 0.008f), new Vector3(PeekCentreY, TableSize, 0.016f), whitePlastic, layer, false);
        NoShadow(Block(sign, "Border", new Vector3(0f, 0f, RugThick),
            new Vector3(2f, 0.72f, 0.008f), redPlastic, layer, false));
        // The sign borrows the font of the local player's cursor tip when there is one, and
        // otherwise passes null.
        var signFont = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
            ? WheelController.LocalPlayer.cursorTip.font : null;
        Text(sign, "Closed", new Vector3(0f, 0.08f), new Vector2(1.7f, 0.3f),
            "SLIDE CLOSED", new Color(0.72f, 0.08f, 0.06f), signFont, layer).fontStyle = FontStyles.Bold;
        Text(sign, "Until", new Vector3(0f, -0.18f), new Vector2(1.6f, 0.13f),
            "UNTIL FURTHER NOTICE", Ink, signFont, layer);

        // The slide's top, coming through the back wall.
        EnsureHomeMaterials();
        var fromRoom = Group(room, "SlideTop", new Vector3(midX, 0f, backWall),
            SpawnFacing, layer);
        // The slide group faces SpawnFacing from the back wall. Its result is stored in
        // slideBuilt.
        slideBuilt = SlidePanel(fromRoom, 0.06f, layer);

        // A bulb hanging on its cord from the ceiling, with its light.
        EnsureLampMaterials();
        var lamp = new Vector3(midX - 0.6f, deckW - 0.9f, midZ + 0.3f);
        // The cord runs from the ceiling level deckW down to the bulb, and the light hangs 0.15
        // below the bulb's centre.
        Rail(room, lamp, new Vector3(lamp.x, deckW, lamp.z), cord, layer, PipingRadius);
        NoShadow(Round(room, "Bulb", lamp + Vector3.down * 0.05f,
            new Vector3(CushionThick, 0.06f, CushionThick), PrimitiveType.Sphere, bulbGlass, layer));
        var plight = new GameObject("SecretPoolLight") { layer = layer };
        plight.transform.SetParent(room.transform, false);
        plight.transform.localPosition = lamp + Vector3.down * 0.15f;
        var lt = plight.AddComponent<Light>();
        lt.type = LightType.Point;
        lt.color = new Color(1f, 0.78f, 0.52f);
        lt.shadows = LightShadows.Soft;
        lt.range = 12f;
        // The game renders with HDRP, which reads intensity and range from HDAdditionalLightData.
        // So the range is set on both this component and the Light.
        var hl = plight.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        hl.SetIntensity(380f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        hl.range = 12f;
    }

    /// <summary>
    /// Makes the unzip sound as mono samples, generated at 44100 per second. 50715 samples come to
    /// about 1.15 s, matching the slider's 1.1 s travel. Each tooth gives a click that decays fast,
    /// on top of high-passed noise, and the whole clip is normalised to a peak of 0.8.
    /// </summary>
    static AudioClip MakeUnzip()
    {
        const int samples = 50715;
        var data = new float[samples];
        var rng = new System.Random(77);
        float phase = 0f;
        float noise = 0f;
        for (int i = 0; i < samples; i++)
        {
            // The teeth click at a rate that rises and falls over the pull;
            // the level fades in and out at the ends. Noise minus its
            // low-passed copy gives a fabric rasp.
            float time = (float)i / 44100f, u = time / MouthWidth;
            // The click rate follows a part sine from 45 Hz up to 150 and partly back as u goes
            // from 0 to 1. The 0.85 keeps the curve from returning all the way to 45.
            float hz = Mathf.Lerp(45f, 150f, Mathf.Sin(u * Mathf.PI * 0.85f));
            phase += hz / 44100f;
            // The fractional part of phase restarts at each tooth, so env jumps to 1 and decays by
            // e^−22 over one tooth period.
            float env = Mathf.Exp(-(phase - Mathf.Floor(phase)) * 22f);
            float raw = (float)rng.NextDouble() * 2f - 1f;
            noise += (raw - noise) * 0.35f; // one-pole low-pass
            // Ramps up over the first LabelHalfHeight seconds and fades out over the last
            // BubblesVolume seconds before MouthWidth.
            float hack = Mathf.Clamp01(time / LabelHalfHeight) * Mathf.Clamp01((MouthWidth - time) / BubblesVolume); // attack and taper
            data[i] = (raw - noise) * (SitInFrontOfBack + env) * hack;
        }
        // The floor of 0.001 keeps the normalising divide finite if every sample is silent.
        float peak = 0.001f;
        foreach (float s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
        for (int i = 0; i < samples; i++) data[i] *= 0.8f / peak;
        var clip = AudioClip.Create("BagPoolUnzip", samples, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // A poster taped to the wall by the mouth, its corners held by tape.
    void BuildPoster(GameObject room, int layer)
    {
        // posterFailed latches after one failed load, so a missing image isn't retried and logged
        // on every build.
        if (posterFailed) return;
        if (posterMaterial == null)
        {
            var tex = MakePosterTexture();
            // The poster and tape materials are created together and cached for every room that
            // shows the poster.
            if (tex == null) { posterFailed = true; return; }
            posterMaterial = NewMaterial(fabric.shader, "BagRoomPoster", tex, Color.white, 0.08f);
            tapeMaterial = NewMaterial(fabric.shader, "BagRoomPosterTape", null,
                new Color(0.78f, 0.72f, RadioVolume), 0.3f);
        }
        // On the side wall, turned to face into the room.
        var sheet = new GameObject("Poster") { layer = layer };
        sheet.transform.SetParent(room.transform, false);
        // The poster sits 2.494 across on the room's side wall. It is turned −90° to face into the
        // room and then rolled 1.2° so it hangs a little crooked.
        sheet.transform.localPosition = new Vector3(-2.494f, PosterCenterHeight, 0f);
        // Turned to the wall, then hung slightly crooked.
        sheet.transform.localRotation = Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(0f, 0f, 1.2f);
        var page = GameObject.CreatePrimitive(PrimitiveType.Quad);
        page.name = "Sheet";
        page.layer = layer;
        page.transform.SetParent(sheet.transform, false);
        page.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
        // The quad's collider is removed, so the poster can't block or catch players' looks.
        Object.Destroy(page.GetComponent<Collider>());
        page.GetComponent<MeshRenderer>().sharedMaterial = posterMaterial;
        // A strip of tape across each corner.
        float mid = ShrinkSeconds;
        // Tape strips go at (±ShrinkSeconds, ±ShrinkSeconds). They are turned by sx·sy·45° so each
        // strip lies diagonally across its corner.
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sy in new[] { -1f, 1f })
                Block(sheet, "Tape", new Vector3(sx * mid, sy * mid, -0.003f),
                    new Vector3(0.13f, LabelHalfHeight, 0.002f), tapeMaterial, layer, false).transform
                    .localRotation = Quaternion.Euler(0f, 0f, sx * sy * 45f);
    }

    // The poster texture: the embedded image, tinted and posterized, on
    // warm paper with fibres, folds, stains and darkened edges.
    static Texture2D MakePosterTexture()
    {
        // Returns null when the embedded image can't be loaded, and BuildPoster then gives up for
        // good.
        var logo = LoadEmbeddedImage(PosterResource);
        if (logo == null) return null;
        // The buffer holds 65536 = 256² colours, and u and v divide by 256. Both assume PosterSize
        // is 256.
        var pix = new Color[65536];
        // Warm paper.
        Color paper = new Color(0.84f, 0.80f, 0.69f);
        // Each tine entry is a stain: x and y are its centre in UV, and z is its radius.
        Vector3[] tine =
        {
            new Vector3(0.78f, 0.22f, 0.13f),
            new Vector3(0.18f, 0.83f, CushionThick),
            new Vector3(0.6f, TableSize, PoolsLoopVolume),
        };
        for (int y = 0; y < PosterSize; y++)
            for (int x = 0; x < PosterSize; x++)
            {
                float u = (x + 0.5f) / 256f, v = (y + 0.5f) / 256f;
                Color c;
                // The image fills the middle band, with margins of BulbRadius on the left and
                // 0.055 on the right, and 0.075 at the bottom and 0.055 at the top. The divides by
                // 0.89 and 0.87 stretch that band back over the image's full 0–1 range.
                if (u > BulbRadius && u < 0.945f && v > 0.075f && v < 0.945f)
                {
                    // Partly desaturated, tinted, then posterized.
                    c = logo.GetPixelBilinear((u - BulbRadius) / 0.89f, (v - 0.075f) / 0.87f);
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    // SitInFrontOfBack sets how far the pixel is pulled toward its own grey.
                    c = Color.Lerp(c, new Color(lum, lum, lum), SitInFrontOfBack);
                    c = new Color(PoolsLoopVolume + c.r * 0.82f, PoolsLoopVolume + c.g * 0.8f, 0.06f + c.b * 0.72f);
                    c = Posterize(c, 28f);
                }
                else c = paper;
                // Fibres, folds and darkened edges.
                float fiber = (Hash(x, y) - 0.5f) * PoolsLoopVolume + (Hash(x / 4, y / 4 + 999) - 0.5f) * 0.05f;
                float fold = Crease((float)u, 0.5f) + Crease((float)v, 0.52f) * 0.8f;
                float taint = 0f;
                foreach (var t in tine)
                {
                    // A soft round stain around each point, with a little
                    // noise in it.
                    float r = Vector2.Distance(new Vector2((float)u, (float)v),
                        new Vector2(t.x, t.y)) / t.z;
                    // Each stain fades as 1 − r², so it is strongest at the centre and zero at its
                    // radius. A little 3×3-block noise makes the edges blotchy.
                    if (r < 1f) taint += (1f - r * r) * DroneVolume * (0.6f + 0.4f * Hash(x / 3, y / 3 + 77));
                }
                float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                // Pixels within CushionThick of any border are darkened by up to 22%, reaching the
                // full amount at the very edge.
                float corner = Mathf.Clamp01(1f - edge / CushionThick) * 0.22f;
                float gain = 1f + fiber - fold - corner;
                // Stains remove more blue than red, which tints them brown.
                c = new Color((c.r * gain) - taint * 0.6f, (c.g * gain) - taint * 0.75f,
                    (c.b * gain) - taint, 1f);
                pix[y * PosterSize + x] = c;
            }
        // The source image is only sampled here, so it is destroyed once the loop is done, as
        // LoadEmbeddedImage expects of its callers.
        UnityEngine.Object.Destroy(logo);
        var tex = new Texture2D(PosterSize, PosterSize, TextureFormat.RGBA32, true);
        tex.name = "BagRoomPoster";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 2;
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixels(pix);
        // Builds the mipmaps, then frees the CPU copy, which makes the texture unreadable from
        // then on.
        tex.Apply(true, true);
        return tex;
    }
    // Loads an image embedded in the assembly into a hidden Texture2D that
    // the caller destroys. Null if it is missing or unreadable.
    internal static Texture2D LoadEmbeddedImage(string resource)
    {
        try
        {
            // The resource name must match the embedded resource's full manifest name.
            using (var stream = typeof(PocketDimension).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) { Plugin.Log.LogWarning("Embedded image " + resource + " is missing from the mod."); return null; }
                var bytes = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked for, so it loops until the buffer
                // is full or the stream ends.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The 2×2 size is only a start: LoadImage replaces it with the image's real size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (!UnityEngine.ImageConversion.LoadImage(tex, bytes, false))
                {
                    Plugin.Log.LogWarning("Couldn't read the embedded image " + resource + ".");
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't load " + resource + ": " + e.Message); return null; }
    }
    /// <summary>
    /// Rounds each channel to the nearest step of 1/levels. With 28 levels, 0.51 × 28 = 14.28
    /// rounds to 14, which gives 0.5. Alpha is not carried over, so the result is opaque.
    /// </summary>
    static Color Posterize(Color c, float levels) => new Color(Mathf.Round(c.r * levels) / levels,
        Mathf.Round(c.g * levels) / levels, Mathf.Round(c.b * levels) / levels);
    // A fold line: a narrow peak with an offset dip beside it, across
    // either axis.
    static float Crease(float t, float at)
    {
        // d is measured in pixels across the 256-wide texture. The peak has a standard deviation
        // of 1 pixel, and the dip is centred 2 pixels past it. So each fold is a thin
        // bright-then-dark line, and since the caller subtracts this value, it reads as shadowed
        // then lit.
        float d = (t - at) * 256f;
        return Mathf.Exp(-(d * d) / 2f) * BubblesVolume - Mathf.Exp(-(d - 2f) * (d - 2f) / 3f) * 0.06f;
    }
    /// <summary>
    /// Integer hash of a pixel coordinate, giving a value from 0 to 1. The same x and y always give
    /// the same value, so the paper texture comes out the same on every build.
    /// </summary>
    static float Hash(int x, int y)
    {
        int h = x * 374761393 + y * 668265263;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return ((uint)(h ^ (int)((uint)h >> 16))) / 4294967295f;
    }

    /// <summary>
    /// Eight rooms, the same as the 0–7 cell range that OpenPoolZip accepts.
    /// </summary>
    static string RoomsFullTip => string.Format("All {0} pocket rooms are in use. Wait for someone to climb out of another bag.", 8);

    int SlotOf(BeltBagItem bag)
    {
        int slot;
        // −1 when the bag is null, not networked yet, or not assigned a room.
        return bag != null && bag.NetworkObject != null && slotOfBag.TryGetValue(bag.NetworkObjectId, out slot) ? slot : -1;
    }

    /// <summary>
    /// Offline play (no network) counts as hosting, so one player assigns rooms directly.
    /// </summary>
    bool IsRoomHost => network == null || network.IsServer;

    // The walk-in's room: host assigns its own bag, a client asks the host
    // and waits for the answer. -1 means not yet: no room gets spent on a
    // bag that isn't actually entering.
    int RoomForEntering(BeltBagItem bag)
    {
        // While one request is still waiting, every other entry returns −1, so a client never has
        // two rooms requested at once.
        if (pendingEnter != null) return -1; // one request at a time
        int cell = SlotOf(bag);
        if (IsRoomHost)
        {
            // On the host a room is only spent here, at the moment the bag is actually entered. −1
            // means all eight are in use.
            cell = HostAssign(bag.NetworkObjectId);
            if (cell < 0) ShowTip(RoomsFullTip);
            return cell;
        }
        // A client sends the request even when it already knows the bag's slot. It goes in at once
        // with that known slot, and only waits when the slot is unknown.
        SendToHost(RoomMessage.Request, bag.NetworkObjectId);
        if (cell >= 0) return cell;
        pendingEnter = bag;
        // pendingSince records when the wait began.
        pendingSince = Time.unscaledTime;
        return -1;
    }

    // The answer arrived: walk in with that room.
    void FinishPendingEnter()
    {
        var bag = pendingEnter;
        if (bag == null) return;
        int cell = SlotOf(bag);
        // The bag still has no room, so the request stays pending for a later answer.
        if (cell < 0) return;
        pendingEnter = null;
        var player = WheelController.LocalPlayer;
        // The request is cleared first. The player is then checked again, because they may be
        // gone, already inside a room, or no longer able to enter this bag.
        if (player == null || visit != null || !StillEnterable(player, bag)) return;
        GoInto(player, bag, cell);
    }
}

}
