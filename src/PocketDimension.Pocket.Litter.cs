/*
 * Fills a pocket's root object with litter, spreading the work over several frames by yielding
 * between stages: a camp, coins, a key, a button, a cover, lint, receipts, crumbs, and seams and
 * patches on the walls. One seeded System.Random drives every draw, and one PocketDressing carries
 * it, the pocket half-size, the pit test and the shared list of taken spots to every stage.
 * Because of that shared list, later TryPlace calls see what earlier stages claimed. Most stages
 * build their pieces under one group and call Merge on it before the next yield.
 */
using System;
using System.Collections;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Coroutine that must be run as one, since each stage relies on the draws and taken spots left
    /// by the stages before it. ground(x, z) gives the floor height used to seat every piece,
    /// nearPit(x, z, margin) rejects spots by pit, and doorX keeps wall dressing clear of the door
    /// on the +z wall.
    /// </summary>
    private IEnumerator BuildPocketDetail(GameObject root, int cell, int layer,
        Func<float, float, float> ground, Func<float, float, float, bool> nearPit,
        System.Collections.Generic.List<Pit> pits, Vector2 arrival, Vector2 door, float doorX)
    {
        EnsurePocketDetailMaterials();
        EnsureFridgeMaterials();
        // The seed depends only on cell, so a given cell always starts the same draw sequence. For
        // example, cell 2 passes 91373 + 15838 = 107211 to LayoutRandom. Adding, removing or
        // reordering any draw below shifts the placement of everything after it.
        var rng = new System.Random(LayoutRandom(91373 + cell * 7919));
        var half = PocketHalf;
        // Upper height bound for the creases and wall patches placed at the end.
        const float cushionFloor = 10f;

        // The same list goes to BuildPocketCamp and to the dressing, so the camp and all later
        // litter share one record of occupied spots.
        var taken = new System.Collections.Generic.List<Vector3>();
        var dressing = new PocketDressing { rng = rng, half = half, nearPit = nearPit, arrival = arrival, door = door, taken = taken, layer = layer, root = root, owner = this };

        // The camp is built first so its spots are already taken when coins and other pieces look
        // for room. It gets dressing.Rod to draw its rods.
        BuildPocketCamp(root, layer, rng, ground, nearPit, pits, taken, dressing.Rod);

        yield return null;
        // Stored on the dressing as well as locally, because Coin takes no group argument. The
        // coins are merged together further down.
        var faces = dressing.faces = Group(root, "CoinFaces", Vector3.zero, 0f, layer);
        // Six attempts; an attempt whose TryPlace fails is skipped, so fewer than six coins may
        // appear. Attempts 0 and 3 use silver and the rest copper.
        for (var i = 0; i < 6; i++)
        {
            var d = dressing.Range(GiantBig, 4.6f);
            // Thickness scales with the diameter.
            var dy = d * dressing.Range(0.07f, CushionThick);
            if (!dressing.TryPlace(d / 2f, 4f, out var cx, out var cz))
            {
                continue;
            }

            // A random yaw is applied on top of a tilt about x, so each coin leans in a random
            // direction.
            var rot = Quaternion.Euler(0f, dressing.Range(0f, DoorSpeed), 0f) * Quaternion.Euler(dressing.Range(6f, ThrowGravity), 0f, 0f);
            dressing.Coin(new Vector3(cx, ground(cx, cz) + dy * 0.1f, cz), rot, d, dy, i % 3 == 0 ? pocketSilver : pocketCopper);
        }

        // One large coin stood on edge. It is rolled about z, and its centre is lifted by half its
        // diameter less 0.45, which is 1.65, so its rim sinks slightly into the floor.
        if (dressing.TryPlace(2.4f, 5f, out var bx, out var bz))
        {
            var d = 4.2f;
            var tall = TubWaterY;
            var rot = Quaternion.Euler(0f, dressing.Range(0f, DoorSpeed), 0f)
                      * Quaternion.Euler(0f, 0f, HomeArrivalYaw - dressing.Range(6f, 12f));
            dressing.Coin(new Vector3(bx, ground(bx, bz) + d / 2f - 0.45f, bz), rot, d, tall, pocketCopper);
        }

        // A stack of three coins with diameters 3.2, 3.05 and 2.9. Their centres sit at sg + 0.03,
        // 0.29 and 0.55, each jittered sideways. Only the top coin tilts noticeably, and the
        // middle one is silver.
        if (dressing.TryPlace(2f, 5f, out var sx, out var sz))
        {
            var sg = ground(sx, sz);
            for (var k = 0; k < 3; k++)
            {
                var sd = 3.2f - k * 0.15f;
                var dy = 0.26f;
                var at = new Vector3(sx + dressing.Range(-0.25f, 0.25f), sg + dy * (k + 0.5f) - 0.1f, sz + dressing.Range(-0.25f, 0.25f));
                var rot = Quaternion.Euler(0f, dressing.Range(0f, DoorSpeed), 0f)
                          * Quaternion.Euler(k == 2 ? dressing.Range(5f, 9f) : dressing.Range(0f, 2f), 0f, 0f);
                dressing.Coin(at, rot, sd, dy, k == 1 ? pocketSilver : pocketCopper);
            }
        }

        Merge(faces);

        yield return null;
        // A key with five bits.
        if (dressing.TryPlace(3.6f, 6f, out var kx, out var kz))
        {
            // The key group gets a random yaw, then a small roll of up to 4 degrees on top of it.
            var key = Group(root, "Key", new Vector3(kx, ground(kx, kz) + 0.12f, kz), dressing.Range(0f, DoorSpeed), layer);
            key.transform.localRotation *= Quaternion.Euler(0f, 0f, dressing.Range(-4f, 4f));
            WithMeshCollider(Round(key, "Bow", new Vector3(-2.2f, 0f, 0f),
                new Vector3(2.4f, DroneVolume, 2.4f), PrimitiveType.Cylinder, pocketBrass, layer));
            NoShadow(Round(key, "Hole", new Vector3(-2.75f, SeamWidth, 0f),
                new Vector3(0.6f, 0.6f * 0.27f, 0.6f), PrimitiveType.Cylinder, pocketScratch, layer));
            Block(key, "Shank", new Vector3(0.6f, 0f, 0f), new Vector3(3.6f, 0.3f, 0.5f), pocketBrass, layer, true);
            // Heights of the five bits. Each bit is centred at 0.25 + height/2, so its inner edge
            // meets the shank's edge at z = 0.25. The bits are spaced by their own width, so
            // neighbouring bits touch.
            float[] bits = { 0.55f, 0.3f, 0.7f, 0.45f, 0.6f };
            for (var j = 0; j < bits.Length; j++)
            {
                Block(key, "Bit", new Vector3(1f + j * ShrinkSeconds, 0f, 0.25f + bits[j] / 2f),
                    new Vector3(ShrinkSeconds, 0.3f, bits[j]), pocketBrass, layer, true);
            }
        }

        // A button with four holes, two crossed threads and a loose end.
        if (dressing.TryPlace(1.6f, 5f, out var buttonX, out var buttonZ))
        {
            var sideLen = GiantBig;
            var thick = 0.36f;
            // Passed by ref to CornerAt to give the thread end points used below.
            var slab = new SlabScope { thick = thick };
            var tilt = Quaternion.Euler(0f, dressing.Range(0f, DoorSpeed), 0f) * Quaternion.Euler(dressing.Range(8f, 16f), 0f, 0f);
            var at = new Vector3(buttonX, ground(buttonX, buttonZ) + 0.04f, buttonZ);
            WithMeshCollider(Round(root, "Button", at, new Vector3(sideLen, thick / 2f, sideLen),
                PrimitiveType.Cylinder, pocketButton, layer)).transform.localRotation = tilt;
            // The hole and thread groups copy the disc's position and tilt, so the holes and
            // threads stay on its face.
            var holes = Group(root, "ButtonBits", at, 0f, layer);
            holes.transform.localRotation = tilt;
            for (var k = 0; k < 4; k++)
            {
                // Places the holes at 45, 135, 225 and 315 degrees on a circle of radius 0.36.
                var ang = k * (Mathf.PI / 2f) + Mathf.PI / 4f;
                NoShadow(Round(holes, "Hole", new Vector3(Mathf.Cos(ang) * 0.36f, thick / 2f + FridgeDoorInset, Mathf.Sin(ang) * 0.36f),
                    new Vector3(FridgeSignWidth, FridgeDoorGap, FridgeSignWidth), PrimitiveType.Cylinder, pocketScratch, layer));
            }

            var threads = Group(root, "ButtonThread", at, 0f, layer);
            threads.transform.localRotation = tilt;
            // The two threads cross diagonally, one from corner 0 to 2 and one from 1 to 3.
            dressing.Rod(threads, "Thread", CornerAt(0, ref slab), CornerAt(2, ref slab), 0.07f, pocketFray);
            dressing.Rod(threads, "Thread", CornerAt(1, ref slab), CornerAt(3, ref slab), 0.07f, pocketFray);
            // and the loose end that stitches to nothing
            dressing.Rod(threads, "Loose", CornerAt(0, ref slab), CornerAt(0, ref slab) + new Vector3(0.9f, 0.5f, 0.3f), 0.06f, pocketFray);
            // The second leg of the loose end starts where the first leg ends, so the two rods
            // join into one bent thread.
            dressing.Rod(threads, "Loose", CornerAt(0, ref slab) + new Vector3(0.9f, 0.5f, 0.3f),
                CornerAt(0, ref slab) + new Vector3(1.6f, -0.1f, 0.8f), 0.06f, pocketFray);
        }

        yield return null;
        // Yielding the nested enumerator makes Unity run the cover stage to completion before lint
        // starts. Its TryPlace delegate shares the same taken spots.
        yield return BuildPocketCover(root, layer, rng, ground, dressing.TryPlace);

        // Lint clumps with fibres; the large ones get a collider.
        var lint = Group(root, "Lint", Vector3.zero, 0f, layer);
        // Eighteen attempts, each with an extra 0.6 passed to TryPlace.
        for (var i = 0; i < 18; i++)
        {
            var size = dressing.Range(0.7f, 2.4f);
            if (!dressing.TryPlace(size * 0.9f, size * 0.6f + 0.3f, out var lxz, out var lzz, 0.6f))
            {
                continue;
            }

            var lg = ground(lxz, lzz);
            // Two to five fluffs per clump, since rng.Next(4) gives 0 to 3.
            var fluffCount = 2 + rng.Next(4);
            for (var k = 0; k < fluffCount; k++)
            {
                // The first fluff is full size and the rest are 45 to 75 percent of it.
                var m = k == 0 ? size : size * dressing.Range(0.45f, 0.75f);
                var at = new Vector3(lxz + dressing.Range(-0.5f, 0.5f) * size, lg + m * 0.28f, lzz + dressing.Range(-0.5f, 0.5f) * size);
                Round(lint, "Fluff", at, new Vector3(m, m * dressing.Range(0.55f, 0.8f), m * dressing.Range(0.8f, 1.1f)),
                    PrimitiveType.Sphere, pocketLint, layer)
                    .transform.localRotation = Quaternion.Euler(0f, dressing.Range(0f, 180f), 0f);
            }

            // Fibre count grows with size: 0.7 gives 6 fibres and 2.4 gives 22.
            for (var k = 0; k < Mathf.RoundToInt(size * 9f); k++)
            {
                // The y component is drawn from at least 0.1 before normalising, so fibres point
                // upward.
                var dir = new Vector3(dressing.Range(-1f, 1f), dressing.Range(0.1f, 1f), dressing.Range(-1f, 1f)).normalized;
                var from = new Vector3(lxz, lg + size * 0.25f, lzz) + dir * size * ShrinkSeconds;
                dressing.Rod(lint, "Fibre", from, from + dir * dressing.Range(0.2f, 0.6f) + Vector3.up * dressing.Range(-0.1f, 0.15f),
                    dressing.Range(0.015f, 0.03f), pocketLint);
            }

            // Only clumps larger than 1.4 get a collider, with radius 0.36 times size. It sits on
            // a bare object under root, not in the lint group.
            if (size > 1.4f)
            {
                var solid = new GameObject("LintSolid") { layer = layer };
                solid.transform.SetParent(root.transform, false);
                solid.transform.localPosition = new Vector3(lxz, lg, lzz);
                solid.AddComponent<SphereCollider>().radius = size * 0.36f;
            }
        }

        Merge(lint);

        yield return null;
        // Receipts folded from a long paper, ink printed down their length.
        var receipt = Group(root, "Receipt", Vector3.zero, 0f, layer);
        var ink = Group(root, "ReceiptInk", Vector3.zero, 0f, layer);
        for (var k = 0; k < 3; k++)
        {
            // The first receipt uses FridgeCornerSegments; the others get 4 to 6 segments.
            var segments = k == 0 ? FridgeCornerSegments : 4 + rng.Next(3);
            var wave = new ck { k = k };
            var strand = new cl { segments = segments };
            const float fold = 0.9f;
            var wide = dressing.Range(1.4f, 1.8f);
            if (!dressing.TryPlace(segments * fold / 2f, segments * fold / 2f + 1f, out var ox, out var oz))
            {
                continue;
            }

            var yaw = dressing.Range(0f, DoorSpeed);
            var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Backs off half the strip length so the strip is centred on the placed spot.
            var start = new Vector3(ox, 0f, oz) - dir * (segments * fold / 2f);
            // Height above ground at the strip's first end. Each segment ends at a new lift, which
            // then becomes the next segment's start height, so adjacent folds meet.
            var h = dressing.Jag(0, ref wave, ref strand);
            for (var i = 0; i < segments; i++)
            {
                var lift = dressing.Jag(i + 1, ref wave, ref strand);
                var from = start + dir * (i * fold);
                var to = start + dir * ((i + 1) * fold);
                from.y = ground(from.x, from.z) + h;
                to.y = ground(to.x, to.z) + lift;

                // A temporary transform used only to orient the sheet and print. They are moved
                // into the receipt and ink groups with their world pose kept, then the fold is
                // destroyed.
                var fold2 = new GameObject("Fold");
                fold2.transform.SetParent(root.transform, false);
                fold2.transform.localPosition = (from + to) / 2f;
                fold2.transform.localRotation = Quaternion.LookRotation(to - from, Vector3.up)
                                                * Quaternion.Euler(0f, 0f, dressing.Range(-7f, 7f));
                Block(fold2, "Sheet", Vector3.zero, new Vector3(wide, 0.02f, Vector3.Distance(from, to) + 0.04f),
                    pocketPaper, layer, false).transform.SetParent(receipt.transform, true);
                for (var j = 0; j < 3; j++)
                {
                    // About 30 percent of the three print lines per fold are left out.
                    if (rng.NextDouble() < 0.3)
                    {
                        continue;
                    }

                    var ln = wide * dressing.Range(0.3f, 0.75f);
                    // Lines start 0.15 in from the sheet's left edge, so they read as left-aligned
                    // text of varying length.
                    Round(fold2, "Print", new Vector3(-wide / 2f + 0.15f + ln / 2f, RugThick, ChairBackZ + j * 0.3f),
                        new Vector3(ln, FridgeDoorGap, 0.06f), PrimitiveType.Cube, pocketInk, layer)
                        .transform.SetParent(ink.transform, true);
                }

                Destroy(fold2);
                h = lift;
            }
        }

        Merge(receipt);
        Merge(ink);

        yield return null;
        // Crumbs, kept off the pits and the arrival spot.
        var crumbs = Group(root, "Crumbs", Vector3.zero, 0f, layer);
        // Stops after 110 crumbs or 220 tries, whichever comes first. Crumbs skip TryPlace, so
        // they check only pits and the arrival distance, not taken spots.
        for (int c = 0, placed = 0; c < 220 && placed < 110; c++)
        {
            var x = dressing.Range(-half + 1f, half - 1f);
            var z = dressing.Range(-half + 1f, half - 1f);
            if (nearPit(x, z, 0.6f) || Vector2.Distance(new Vector2(x, z), arrival) < PatchworkSinkTime)
            {
                continue;
            }

            var d = dressing.Range(TubSide, 0.45f);
            Round(crumbs, "Crumb", new Vector3(x, ground(x, z) + d * 0.2f, z),
                    new Vector3(d, d * dressing.Range(0.5f, 0.9f), d * dressing.Range(0.6f, 1.2f)), PrimitiveType.Cube, pocketCrumb, layer)
                .transform.localRotation = Quaternion.Euler(dressing.Range(0f, DoorSpeed), dressing.Range(0f, DoorSpeed), dressing.Range(0f, DoorSpeed));
            placed++;
        }

        Merge(crumbs);

        yield return null;
        // Joints and patches along the walls.
        var stitches = dressing.stitches = Group(root, "Stitches", Vector3.zero, 0f, layer);
        var creases = dressing.creases = Group(root, "Seams", Vector3.zero, 0f, layer);
        var patches = dressing.patches = Group(root, "Patches", Vector3.zero, 0f, layer);
        // -1 and +1 pick the two opposite walls, first at x = ±half, then at z = ±half.
        foreach (var dir in new[] { -1f, 1f })
        {
            for (var i = 0; i < 3; i++)
            {
                var at = new Vector3(dir * half, 0f, dressing.Range(-half + 3f, half - 3f));
                // Creases and patches on the x walls are dropped where AwayFromCamp rejects them.
                if (dressing.AwayFromCamp(at))
                {
                    dressing.Crease(at, new Vector3(-dir, 0f, 0f), 0f, cushionFloor);
                }
            }

            for (var i = 0; i < 2; i++)
            {
                var h = dressing.Range(2f, 4f);
                var w = dressing.Range(1.5f, 3f);
                // Patch height is kept between w/2 + 0.6 and cushionFloor - w/2 - 0.8, so the
                // whole patch stays on the wall.
                var at = new Vector3(dir * half, dressing.Range(w / 2f + 0.6f, cushionFloor - w / 2f - 0.8f),
                    dressing.Range(-half + 4f, half - 4f));
                if (dressing.AwayFromCamp(at))
                {
                    dressing.Patch(at, new Vector3(-dir, 0f, 0f), h, w);
                }
            }

            for (var i = 0; i < 2; i++)
            {
                var x = dressing.Range(-half + 3f, half - 3f);
                // keep off both openings
                if (dir < 0f && Mathf.Abs(x) < 3f)
                {
                    continue;
                }

                if (dir > 0f && Mathf.Abs(x - doorX) < 4f)
                {
                    continue;
                }

                dressing.Crease(new Vector3(x, 0f, dir * half), new Vector3(0f, 0f, -dir), 0f, cushionFloor);
            }

            var h2 = dressing.Range(2f, 3.5f);
            var w2 = dressing.Range(1.5f, 2.5f);
            var x2 = dressing.Range(-half + 4f, half - 4f);
            // The clearance adds half the patch's length along the wall. For example, with h2 = 3
            // on the -z wall, any x2 within 5 of centre is skipped.
            var nearOpening = dir < 0f ? Mathf.Abs(x2) <= 3.5f + h2 / 2f : Mathf.Abs(x2 - doorX) <= 4f + h2 / 2f;
            if (!nearOpening)
            {
                dressing.Patch(new Vector3(x2, dressing.Range(w2 / 2f + 0.8f, cushionFloor - w2 / 2f - 1f), dir * half),
                    new Vector3(0f, 0f, -dir), h2, w2);
            }
        }

        Merge(stitches);
        Merge(creases);
        Merge(patches);

        // Clears the shared campWall field once all the wall dressing is done.
        campWall = null;
    }
}
