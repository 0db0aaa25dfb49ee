using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        private IEnumerator BuildPocketMarks(GameObject root, int cell, int layer, Func<float, float, float> ground,
            Func<float, float, float, bool> nearPit)
        {
            EnsureLiningClutterMaterials();
            EnsureBloodMaterials();
            // Every mark below draws from this one generator in a fixed order, so adding, removing
            // or reordering a draw changes every mark after it.
            Random rng = new Random(LayoutRandom(70123 + cell * 4513));
            // parented to the cell root — the same cleanup sweep takes them with everything else when the room closes
            GameObject g = Group(root, "Marks", Vector3.zero, 0f, layer);
            float half = 35.2f;                                              //the floor's half-extent
            int mask = 1 << layer;                                           //the pocket's own spatial plane — its wall ray is masked to it
            ScatterScope scatter = new ScatterScope { rng = rng, half = half, nearPit = nearPit, ground = ground, root = root, g = g, mask = mask, layer = layer };
            Physics.SyncTransforms();                                        //the floor carries no collider until late; SyncTransforms puts its authored world transform out to
                                                                             //the collider, so this frame's ray tests the floor in its true place rather than its last one

            // The floor stains.
            if (floorStains != null && floorStains.Length > 0)
            {
                for (int i = 0; i < PocketStains; i++)
                {
                    // A rejected spot still uses up its draws and is not retried, so PocketStains
                    // is an upper bound on the stain count.
                    if (!RoomyFlat(out Vector3 o, out Vector3 n, ref scatter)) continue;
                    Material m = floorStains[rng.Next(floorStains.Length)];
                    // The product of two uniform draws leans toward zero, so widths run from 0.5
                    // to 2.5 but cluster low; for example, 0.5 × 0.5 × 2 gives 1.0.
                    float sw = 0.5f + (float)rng.NextDouble() * (float)rng.NextDouble() * 2f;                  // irregular, and mostly small
                    // Height is 60–100% of the width.
                    float sh = sw * (0.6f + (float)rng.NextDouble() * 0.4f);                                     // not as round as a decal
                    PlaceDecal(g, "Stain", o + n * 0.05f, Lean(n,
                        (float)rng.NextDouble() * DoorSpeed) * Quaternion.Euler(90f, 0f, 0f), sw, sh, 0.15f, m, layer);
                    // This pauses a frame every 20 spots, but a skipped spot also skips its pause.
                    if (i % 20 == 19) yield return null;
                }
            }

            for (int i = 0; i < PocketScratches; i++)
            {
                if (!RoomyFlat(out Vector3 o, out Vector3 n, ref scatter)) continue;
                float len = 0.3f + (float)rng.NextDouble() * 1.1f;
                float yaw = (float)rng.NextDouble() * 180f;
                GameObject scratch = Group(g, "Scratches", o, yaw, layer);
                // Each scratch gets 2–5 strokes.
                int coats = 2 + rng.Next(4);
                // Offsets are centred on the group: 3 coats sit at −1, 0 and +1 spacings. Each
                // coat is raised 0.0003 so no two share a plane.
                for (int k = 0; k < coats; k++)
                    Shape(scratch, "Scratch",
                        new Vector3((k - (coats - 1) / 2f) * (FridgeWall + (float)rng.NextDouble() * 0.03f),
                            RugThick + k * 0.0003f, (float)(rng.NextDouble() - 0.5) * len * 0.3f),
                        new Vector3(PipingRadius + (float)rng.NextDouble() * 0.008f, 0.0004f,
                            len * (0.5f + (float)rng.NextDouble() * 0.5f)), PrimitiveType.Cube,
                        (float)rng.NextDouble() < 0.3f ? floorScuffDark : floorScuff, ref scatter).transform.localRotation
                        = Quaternion.Euler(0f, ((float)rng.NextDouble() - 0.5f) * 8f, 0f);
                if (i % 20 == 19) yield return null;
            }

            // Small holes in the lining, each with its frayed fibres.
            for (int i = 0; i < PocketSmallHoles; i++)
            {
                if (!RoomyFlat(out Vector3 o, out Vector3 n, ref scatter)) continue;
                float w = 0.04f + (float)rng.NextDouble() * 0.12f;
                float yaw = (float)rng.NextDouble() * DoorSpeed;
                GameObject hole = Group(g, "SmallHole", o, yaw, layer);
                Shape(hole, "Hole", new Vector3(0, RugThick, 0),
                    new Vector3(w * 2f, 0.0004f, w * 2f * (0.6f + (float)rng.NextDouble() * 0.4f)),
                    PrimitiveType.Cylinder, liningHoleDark, ref scatter);                   // flat in the floor
                // Each hole gets 4–8 fibres.
                int fibres = 4 + rng.Next(5);
                for (int k = 0; k < fibres; k++)
                {
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;                   // every fibre hangs at the hole's own ring
                    float len = 0.02f + (float)rng.NextDouble() * 0.04f;
                    Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));   // this hole's own — the part runs along this, under the lining
                    // The fibre starts at 0.9 of the hole's radius and is pulled back by 0.3 of
                    // its length, so its root tucks under the lining's edge.
                    Shape(hole, "Fray", new Vector3(0, 0.015f, 0) + outward * (w * 0.9f) - outward * len * 0.3f,
                        new Vector3(0.02f + (float)rng.NextDouble() * 0.03f, PipingRadius, len), PrimitiveType.Cube,
                        pocketGrime ?? cutEdge, ref scatter).transform.localRotation
                        = Quaternion.LookRotation(-outward)
                          * Quaternion.Euler(-(float)rng.NextDouble() * 15f, ((float)rng.NextDouble() - 0.5f) * 30f, 0f);
                }
                if (i % 20 == 19) yield return null;
            }

            // The blood splashes on the floor and the smears on the walls.
            if (bloodFloor != null && bloodFloor.Length > 0)
            {
                for (int i = 0; i < PocketBloodOnGround; i++)
                {
                    if (!RoomyFlat(out Vector3 o, out Vector3 n, ref scatter)) continue;
                    float sz = 0.6f + (float)rng.NextDouble() * 0.9f;
                    PlaceDecal(g, "Splash", o + n * 0.05f,
                        Lean(n, (float)rng.NextDouble() * DoorSpeed) * Quaternion.Euler(90f, 0f, 0f), sz, sz, 0.15f,
                        bloodFloor[rng.Next(bloodFloor.Length)], layer);
                    if (i % 20 == 19) yield return null;
                }
            }
            if (bloodWall != null && bloodWall.Length > 0)
            {
                // The 600-try cap ends the loop even when few rays land on a usable wall, so fewer
                // than PocketBloodOnWalls smears can result.
                for (int i = 0, tried = 0; i < PocketBloodOnWalls && tried < 600; tried++)
                {
                    int side = rng.Next(4);
                    // Along runs from −35 to 35.
                    float along = ((float)rng.NextDouble() * 2f - 1f) * 35f;                   // most of the way along
                    Vector3 dir, o;
                    switch (side)
                    {
                        case 0:  dir = Vector3.right;   o = new Vector3(-PocketHalf, 0f, along); break;    // west wall
                        case 1:  dir = Vector3.left;    o = new Vector3(PocketHalf, 0f, along); break;     // east wall
                        case 2:  dir = Vector3.back;    o = new Vector3(along, 0f, PocketHalf); break;     // north wall
                        default: dir = Vector3.forward; o = new Vector3(along, 0f, -PocketHalf); break;    // south wall
                    }
                    Vector3 centre = o + dir * 1.5f; // a little into the room, so the hit is that side's own wall and not the one beside it in a corner
                    float top = ground(centre.x, centre.z);
                    float size = 0.55f + (float)rng.NextDouble() * 0.6f; // 55–115 cm
                    // The bottom edge starts at least 15 cm above the ground at the ray's start,
                    // plus up to 1.6 m more.
                    float height = top + size * 0.5f + 0.15f + (float)rng.NextDouble() * 1.6f; // reaching up only
                    // The ray starts 1.5 m inside the wall and reaches 3 m, so it finds that
                    // wall's face only when the wall stands within that reach.
                    if (Physics.Raycast(root.transform.TransformPoint(new Vector3(centre.x, height, centre.z)),
                                        root.transform.TransformDirection(-dir), out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore)
                        && hit.collider != null && hit.collider.name == "Wall"                    // only the room's own wall
                        && FitsOnWall(hit, size, mask))
                    {
                        Vector3 p = root.transform.InverseTransformPoint(hit.point);
                        // The ground is sampled 0.3 m into the room from the hit, and the smear
                        // must clear it by 5 cm.
                        if (p.y - size * 0.5f >= ground(p.x + dir.x * 0.3f,          // the hit's own bottom edge, not just its centre, clear of the floor
                                                        p.z + dir.z * 0.3f) + 0.05f)
                        {
                            Vector3 normal = root.transform.InverseTransformDirection(hit.normal); // exactly the wall's face, square to it
                            PlaceDecal(g, "Smear", p + normal * 0.05f,
                                Quaternion.LookRotation(-normal, Vector3.up), size, size, 0.15f,
                                bloodWall[rng.Next(bloodWall.Length)], layer);
                            // The counter grows only on a placed smear; failed tries count only
                            // toward the cap.
                            i++;
                            if (i % 20 == 19) yield return null;
                        }
                    }
                }
            }
        }
    }
}
