/*
 * Builds the clutter scattered through the pocket dimension as a coroutine: thimbles, banknote
 * tents, matchboxes, tissue lumps and pencils, each made of scaled primitives. Each item first
 * asks the place delegate for a spot; when it returns false that item is skipped, so any count in
 * a loop is only a maximum. The shared site scope (root, layer, random source, ground function) is
 * passed by ref into every helper. Groups of small decorative pieces are handed to Merge once
 * filled. The coroutine yields after each category to spread the work over several frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Delegate = System.Delegate;
using Dissonance;
using TMPro;
using Unity.Collections;
using UnityEngine.Events;

namespace BagOfHolding;

sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Coroutine that fills root with clutter on the given layer. rng is used directly and is also
    /// carried in the site scope, so any change to the order or number of random draws shifts every
    /// later value and changes the layout a given seed produces.
    /// </summary>
    IEnumerator BuildPocketCover(GameObject root, int layer, System.Random rng, Func<float, float, float> ground, PocketPlace place)
    {
        // The pocket* materials read below must exist before the first piece is built.
        EnsurePocketCoverMaterials();
        // Every helper below receives this scope by ref, so all of them share one root, layer,
        // random source and ground function.
        var site = new SiteScope { root = root, layer = layer, rng = rng, ground = ground };

        // ---- thimbles -----------------------------------------------------
        for (int i = 0; i < 2; i++)
        {
            // A false result skips this thimble, so zero, one or two may appear.
            if (place(HomeTall, 3.5f, out float x, out float z, 0f))
            {
                GameObject thimble = Planted("Thimble", x, z, 2.4f, ref site);

                Staves(thimble, 0f, 3.6f, 1.87f, DroneVolume,
                          1.5300001f, pocketSilver, true, ref site);

                Staves(thimble, 1.5999999f, 0.4f, 1.97f, 0.12f,
                          1.5300001f, pocketSilver, false, ref site);

                // The dome gets a mesh collider, so the rounded end is solid as well as visible.
                WithMeshCollider(Round(thimble, "Dome",
                           new Vector3(-1.8f, 1.5300001f, 0f), new Vector3(1.3f, 3.9f, 3.9f),
                           PrimitiveType.Sphere, pocketSilver, layer));

                // rows of dimples, every other row offset by half a step
                GameObject dimples = Group(thimble, "Dimples", Vector3.zero, 0, layer);
                // The row counter only picks the start angle. along runs -1.55, -1.23 … 1.01,
                // which gives nine rows; the next step, 1.33, fails the test.
                int row = 0;
                for (float along = -1.55f; along < 1.3f; along += 0.32f, row++)
                {
                    // Even rows start at 0° and odd rows at 10°. With 20° steps, each odd row sits
                    // halfway between the dimples of its neighbours.
                    for (float around = row % 2 == 0 ? 0f : 10f; around < DoorSpeed; around += 20f)
                    {
                        // Angle 0 points straight up and turns about the x axis. The dimple centre
                        // is placed at radius 1.954, just outside the 1.95 surface used in the
                        // test below.
                        Vector3 normal = Quaternion.Euler(around, 0f, 0f) * Vector3.up;
                        // Drops dimples that would sit almost at or below the floor. For example,
                        // at 140° cos is -0.766 and the height is 1.53 - 1.49 = 0.04, so it is
                        // skipped. At 120° the height is 0.555, so it is kept. Roughly the band
                        // from 136° to 224° is left empty.
                        if (1.5300001f + normal.y * 1.95f < 0.15f) continue;
                        Round(dimples, "Dimple",
                              new Vector3(along, 1.5300001f, 0f) + normal * 1.954f,
                              new Vector3(0.17f, 0.05f, 0.17f),
                              PrimitiveType.Sphere, pocketTarnish, layer)
                          .transform.localRotation = Quaternion.Euler(around, 0f, 0f);
                    }
                }
                // Runs only after every dimple of this thimble has been added to the group.
                Merge(dimples);
            }
        }

        // Ends this frame's work before the banknotes are built.
        yield return null;

        // ---- banknotes ----------------------------------------------------
        for (int i = 0; i < 3; i++)
        {
            if (place(HomeTall, 3.5f, out float x, out float z, 0f))
            {
                GameObject tower = Planted("Banknote", x, z, 2.3f, ref site);

                // The two notes form an A-frame. spread is the tilt from horizontal, depth is the
                // apex height and drop is the horizontal reach of each foot. For example, leaf 4
                // at 60° gives depth 3.46 and drop 2.0.
                float leaf = Range(LiningTall, RugDepth, ref site);
                float width = 4.6f;
                float spread = Range(52f, 60f, ref site) * Mathf.Deg2Rad;
                float depth = leaf * Mathf.Sin(spread);
                float drop = leaf * Mathf.Cos(spread);

                GameObject print = Group(tower, "NotePrint", Vector3.zero, 0, layer);
                var prints = new PrintScope { print = print };
                foreach (float lean in new float[] { -1f, 1f })
                {
                    // Each note is centred halfway up and halfway out, then rotated by ±spread
                    // about x. One end lands at height 0, z = ±drop, and the other at height
                    // depth, z = 0, so both notes meet on the ridge.
                    Vector3 at = new Vector3(0f, depth / 2f, lean * drop / 2f);
                    Quaternion turn = Quaternion.Euler(lean * spread * Mathf.Rad2Deg, 0f, 0f);

                    Block(tower, "Note", at, new Vector3(width, 0.05f, leaf), pocketNote, layer, true)
                        .transform.localRotation = turn;
                    Vector3 up = turn * Vector3.up;
                    // Each PrintMark call below receives this note's centre, rotation and up
                    // vector, with offsets measured on the note's plane: x across the width, z
                    // along the leaf.
                    var mark = new MarkScope { at = at, turn = turn, up = up };

                    // a frame just inside the edge of each note
                    foreach (float front in new float[] { -1f, 1f })
                    {
                        // The bars running across the width are shortened by 0.4, and the bars
                        // running along the leaf in the next call are shortened the same way.
                        PrintMark(new Vector3(0f, 0f, front * (leaf / 2f - PocketDroneVolume)), new Vector3(width - 0.4f, ScreamChance, 0.06f),
                                 PrimitiveType.Cube, ref site, ref prints, ref mark);
                        PrintMark(new Vector3(front * (width / 2f - PocketDroneVolume), 0f, 0f), new Vector3(0.06f, ScreamChance, leaf - 0.4f),
                                 PrimitiveType.Cube, ref site, ref prints, ref mark);
                        // Corner patches. Multiplying by -front * lean mirrors the z offset on the
                        // second note. For example, front 1 and lean 1 give x = width/2 - 0.55 and
                        // z = -(leaf/2 - 0.55).
                        PrintMark(new Vector3(front * (width / 2f - 0.55f), 0f, -front * lean * (leaf / 2f - 0.55f)),
                                 new Vector3(0.36f, ScreamChance, 0.28f), PrimitiveType.Cube, ref site, ref prints, ref mark);
                    }

                    PrintMark(new Vector3(width * DroneVolume, 0f, 0f), new Vector3(1.1f, ScreamChance, 1.4f),
                             PrimitiveType.Sphere, ref site, ref prints, ref mark);

                    // Three bars at z -0.32, 0 and 0.32, each with its own random length.
                    for (int chip = 0; chip < 3; chip++)
                        PrintMark(new Vector3(-width * 0.2f, 0f, (chip - 1) * 0.32f),
                                 new Vector3(Range(0.8f, 1.3f, ref site), ScreamChance, 0.1f), PrimitiveType.Cube,
                                 ref site, ref prints, ref mark);
                }

                // Runs after both notes' marks are in the print group.
                Merge(print);
            }
        }

        yield return null;

        // ---- matchboxes ---------------------------------------------------
        for (int i = 0; i < 2; i++)
        {
            // A false result skips this matchbox.
            if (place(4.6f, 5f, out float x, out float z, 0f))
            {
                GameObject group = Planted("Matchbox", x, z, 4f, ref site);

                // Top and bottom plates of the sleeve. The two side walls below close it at z
                // ±1.65.
                Block(group, "Sleeve", new Vector3(0f, ClockHeight, 0f), new Vector3(4.8f, 0.1f, LiningTall), pocketCard, layer, true);
                Block(group, "Sleeve", new Vector3(0f, 0.05f, 0f), new Vector3(4.8f, 0.1f, LiningTall), pocketCard, layer, true);
                foreach (float side in new float[] { -1f, 1f })
                {
                    Block(group, "Sleeve", new Vector3(0f, MouthWidth, side * 1.6500001f),
                          new Vector3(4.8f, 2.3f, 0.1f), pocketCard, layer, true);
                    // The wall at 1.65 is 0.1 thick, so its outer face is at 1.70. The 0.02-thick
                    // striker centred at 1.712 spans 1.702 to 1.722 and sits just outside the
                    // wall.
                    Block(group, "Striker", new Vector3(0f, MouthWidth, side * 1.712f),
                          new Vector3(4.4160004f, 1.38f, 0.02f), pocketStriker, layer, false);
                }

                // the label on top
                Block(group, "Label", new Vector3(0f, 2.312f, 0f), new Vector3(3.4560003f, 0.02f, 2.38f), pocketPaper, layer, false);
                // The label is 0.02 thick at 2.312, so its top is at 2.322. The mark and the print
                // lines at 2.325 sit just above it, and the mark casts no shadow.
                NoShadow(Round(group, "LabelMark", new Vector3(-0.5f, 2.325f, 0f), new Vector3(1.4f, ScreamChance, 1.4f),
                               PrimitiveType.Cylinder, pocketButton, layer));
                // Three print lines spaced SmallChairWidth apart in z, each with a random length.
                for (int line = 0; line < 3; line++)
                    Block(group, "LabelPrint", new Vector3(0.95f, 2.325f, (line - 1) * SmallChairWidth),
                          new Vector3(Range(0.7f, 1.1f, ref site), ScreamChance, 0.14f), pocketInk, layer, false);

                // the drawer, pulled out beside the sleeve
                GameObject drawer = Group(group, "Drawer", new Vector3(Range(-0.6f, 0.6f, ref site), 0f, 3.75f),
                                          Range(-20f, 20f, ref site), layer);
                // The tray is a floor plus four walls. Each wall's height is centred at trayWall /
                // 2, so it stands on y = 0 of the drawer.
                float trayWidth = PatchworkSinkTime;
                float trayLength = 3.1000001f;
                float trayWall = 0.9f;
                Block(drawer, "Tray", new Vector3(0f, 0.04f, 0f), new Vector3(trayWidth, TubSide, trayLength), pocketCard, layer, true);
                foreach (float side in new float[] { -1f, 1f })
                {
                    Block(drawer, "Tray", new Vector3(0f, trayWall / 2f, side * (trayLength / 2f)),
                          new Vector3(trayWidth, trayWall, TubSide), pocketCard, layer, true);
                    Block(drawer, "Tray", new Vector3(side * (trayWidth / 2f), trayWall / 2f, 0f),
                          new Vector3(TubSide, trayWall, trayLength), pocketCard, layer, true);
                }

                // matches in the drawer, and a few spilled on the floor
                for (int match = 0; match < 4; match++)
                    Match(drawer, new Vector3(Range(ChairBackZ, 0.3f, ref site), 0.2f + match * 0.04f, Range(-1.2f, 1.2f, ref site)),
                          Range(-12f, 12f, ref site), 0f, ref site);
                // The spilled matches are parented to the matchbox, not the drawer, and land at
                // negative z, on the side opposite the drawer at z 3.75. Each gets a random yaw
                // and a small random tilt. The drawer matches above are stacked 0.04 apart in
                // height.
                for (int spill = 0; spill < 4; spill++)
                    Match(group, new Vector3(Range(-2.6f, 2.6f, ref site), 0.12f, -(TubLength + Range(0.5f, 2.6f, ref site))),
                          Range(0f, DoorSpeed, ref site), Range(-3f, 3f, ref site), ref site);
            }
        }

        yield return null;

        // ---- tissue lumps -------------------------------------------------
        //
        // Each puff is its own mesh; the puffs also get sphere colliders on a
        // separate object so the lump is solid.
        for (int i = 0; i < 6; i++)
        {
            // A false result skips this lump.
            if (place(2.4f, 3f, out float x, out float z, 0.3f))
            {
                GameObject lump = Planted("Tissue", x, z, 1.8f, ref site);

                GameObject puffs = Group(lump, "TissueSoft", Vector3.zero, 0, layer);
                // Created directly rather than through Group, and parented with worldPositionStays
                // false, so it shares the lump's local origin with the puffs.
                GameObject hull  = new GameObject("TissueSolid") { layer = layer };
                hull.transform.SetParent(lump.transform, false);

                float top = Range(2.4f, 3.1f, ref site);
                // Next(3) returns 0 to 2, giving four to six puffs.
                int puffCount = 4 + rng.Next(3);
                for (int q = 0; q < puffCount; q++)
                {
                    // The first puff is the largest (top), the last is 0.7 × top, and the middle
                    // ones are random.
                    float span = q == 0 ? top : q == puffCount - 1 ? top * 0.7f : Range(1.3f, 2.2f, ref site);
                    // The first puff is centred, the last sits near the top at 0.78 × top, and the
                    // middle ones spread up to 1.3 sideways at a lower height.
                    Vector3 at = q == 0 ? new Vector3(0f, span * 0.36f, 0f)
                        : q == puffCount - 1 ? new Vector3(Range(-0.4f, 0.4f, ref site),
                                                           top * 0.78f,
                                                           Range(-0.4f, 0.4f, ref site))
                        : new Vector3(Range(-1.3f, 1.3f, ref site),
                                      span * 0.3f,
                                      Range(-1.3f, 1.3f, ref site));
                    Vector3 stretch = new Vector3(span,
                                                  span * Range(PocketDronePitch, SmallChairBackTop, ref site),
                                                  span * Range(0.85f, 1.1f, ref site));
                    Round(puffs, "Puff", at, stretch, PrimitiveType.Sphere, pocketTissue, layer)
                        .transform.localRotation = Quaternion.Euler(Range(-15f, 15f, ref site),
                                                                    Range(0f, DoorSpeed, ref site),
                                                                    Range(-15f, 15f, ref site));
                    SphereCollider shape = hull.AddComponent<SphereCollider>();
                    shape.center = at;
                    // For the first puff the centre height and radius are both span × 0.36, so its
                    // collider touches y = 0. For example, top 2.4 gives 0.864 for both. Middle
                    // puffs sit at 0.3 × span and dip slightly below. The radius is smaller than
                    // the visual sphere's span / 2 across.
                    shape.radius = span * 0.36f;

                    // stray flaps lifting off the surface
                    for (int flap = 0; flap < 3; flap++)
                    {
                        // The y range of -0.1 to 1 makes most flaps point outward and up.
                        Vector3 sidewards = new Vector3(Range(-1f, 1f, ref site),
                                                        Range(-0.1f, 1f, ref site),
                                                        Range(-1f, 1f, ref site)).normalized;
                        // Each flap sits 0.4 × span out along its direction, turned to face it and
                        // then tilted.
                        Round(puffs, "Flap", at + sidewards * span * 0.4f,
                              new Vector3(span * Range(0.4f, TubFadeAt, ref site), 0.03f,
                                          span * Range(0.3f, 0.45f, ref site)),
                              PrimitiveType.Cube, pocketTissue, layer)
                            .transform.localRotation = Quaternion.LookRotation(sidewards)
                                * Quaternion.Euler(Range(KettleTip, 50f, ref site), 0f,
                                                   Range(-40f, CellSize, ref site));
                    }
                }

                // Only the visual puffs are merged; the sphere colliders stay on the separate hull
                // object.
                Merge(puffs);
            }
        }

        yield return null;

        // ---- pencils ------------------------------------------------------
        //
        // A hexagonal barrel made of three rotated boxes, a stepped point, and
        // a metal ferrule holding the eraser at the blunt end.
        for (int i = 0; i < 2; i++)
        {
            // A false result skips this pencil.
            if (place(4.9f, 5f, out float x, out float z, 0f))
            {
                GameObject pencil = Planted("Pencil", x, z, 3.5f, ref site);

                float length = Range(5.5f, 7f, ref site);
                float fat    = 0.68f;
                // fat is the hexagon's side length and half its apothem: 0.68 × cos 30° ≈ 0.589.
                // Each box is fat tall and 2 × half deep. Centring the barrel at wood = half -
                // 0.06 sinks the bottom flat 0.06 below y = 0.
                float half   = fat * Mathf.Cos(Mathf.PI / 6f);
                float wood   = half - 0.06f;

                foreach (float turn in new float[] { 30f, HomeArrivalYaw, 150f })
                    Block(pencil, "Pencil", new Vector3(0f, wood, 0f), new Vector3(length, fat, half * 2f),
                          pocketPencil, layer, true).transform.localRotation = Quaternion.Euler(turn, 0f, 0f);

                // the print on the flat facing up
                Block(pencil, "PencilPrint",
                      new Vector3(-length * 0.12f, wood + half + FridgeDoorGap, 0f),
                      new Vector3(length * SmallChairWidth, ScreamChance, 0.12f),
                      pocketInk, layer, false);
                // Six beads, each 0.27 along, step out from the barrel's end. The radius shrinks
                // from 0.925 × half to 0.175 × half. The first four are wood and the last two ink.
                for (int bead = 0; bead < 6; bead++)
                {
                    float ratio = (bead + 0.5f) / 6f;
                    LyingCylinder(pencil, "Point", length / 2f + 0.27f * (bead + 0.5f), wood, 0.28f, half * (1f - ratio * 0.9f),
                         bead < 4 ? pocketWood : pocketInk, ref site);
                }

                // the eraser: a metal ring at the blunt end, and a rubber
                // tip pinched into it
                WithMeshCollider(LyingCylinder(pencil, "Ferrule", -length / 2f - 0.3f, wood, 0.6f, fat * 1.02f, pocketBrass, ref site));
                // Two rims at ±0.15 from the ferrule's centre, slightly wider (1.07 × fat against
                // 1.02).
                foreach (float inset in new float[] { -0.15f, 0.15f })
                    LyingCylinder(pencil, "Ridge", -length / 2f - 0.3f + inset, wood, 0.06f, fat * 1.07f, pocketBrass, ref site);
                // The eraser is centred 0.55 beyond the ferrule's centre.
                WithMeshCollider(LyingCylinder(pencil, "Eraser", -length / 2f - 0.85f, wood, 0.5f, fat * 0.98f, pocketEraser, ref site));
            }
        }

        // Ends the coroutine's final frame of work after the pencils.
        yield return null;
    }
}
