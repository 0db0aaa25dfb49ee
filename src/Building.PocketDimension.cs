/*
 * Builds pocket-dimension scenery and effects out of scaled primitives: an oak desk dressed with
 * books, a toy lorry, a child's drawing, crayons, pencils and a chair; a ticking wall clock; and a
 * bulb hung from the ceiling on a swinging pivot. It also shows a fading on-screen message, and
 * provides lining helpers that map between lining cells and world positions. The builders share
 * the helpers Block, Round and Group, which take a parent object and a position, and NoShadow,
 * which strips shadow casting from small parts. Materials and clips are read from fields, and the
 * lamp materials and the tick sound are created lazily on first use and then reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using PrimitiveType = UnityEngine.PrimitiveType;
using StartOfRound = global::StartOfRound;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        // -- the desk: fixtures, and then the decoration ----------------------
        /// <summary>
        /// A small oak desk: a pedestal of three drawers, a shelf of books and a
        /// toy lorry at the back, a child's drawing with crayons on the top, a
        /// pot of pencils, and a chair.
        /// </summary>
        private void Desk(GameObject g, int layer)
        {
            const float top = 0.68f;
            Material wood = homeOak;
            Block(g, "Top", new Vector3(0f, top, 0f),
                  new Vector3(1f, LabelHalfHeight, 0.5f), wood, layer, true);
            GameObject topEdge = Round(g, "TopEdge", new Vector3(0f, top, SitInFrontOfBack),
                                       new Vector3(LabelHalfHeight, 0.5f, LabelHalfHeight),
                                       PrimitiveType.Cylinder, wood, layer);
            topEdge.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(topEdge);
            // The pedestal is centred at y 0.33 with a y size of 0.66, so it stands from the floor
            // up to the top; it spans x from -0.48 to -0.12.
            Block(g, "Pedestal", new Vector3(-0.3f, 0.33f, -0.005f),
                  new Vector3(0.36f, 0.66f, 0.47f), wood, layer, true);
            NoShadow(Block(g, "PedestalKick", new Vector3(-0.3f, FridgeWall, 0.243f),
                           new Vector3(0.36f, 0.05f, PipingRadius), homeOakDark, layer, false));
            // A thin dark panel just behind the drawer fronts, seen through the spaces between
            // them as the gaps.
            NoShadow(Block(g, "Gaps", new Vector3(-0.3f, 0.36f, 0.2405f),
                           new Vector3(0.33f, 0.6f, 0.002f), homeBlack, layer, false));

            // three drawers, each with a brass pull and a knob
            Material[] knobs = { homeToyA, homeToyB, homeToyC };
            for (int p = 0; p < 3; p++)
            {
                // Drawer p runs from low to low + 0.19 and is centred at their midpoint, so each
                // front is 0.19 tall and the next one starts FloodDepth higher; knobs[p] gives
                // each of the three drawers its own knob colour.
                float low = ButtonPull + p * FloodDepth;
                float high = low + 0.19f;
                Vector3 at = new Vector3(-0.3f, (low + high) / 2f, 0.24f);
                PanelFront(g, at, 0.32f, high - low, 1, null, layer);
                // The pull runs from FlipFlopTop to 0.034 in front of the drawer centre, and the
                // knob sits at 0.042, just past the pull's end.
                Rail(g, at + new Vector3(0f, 0f, FlipFlopTop),
                     at + new Vector3(0f, 0f, 0.034f), homeBrass, layer, PipingRadius);
                NoShadow(Round(g, "Knob", at + new Vector3(0f, 0f, 0.042f),
                               new Vector3(0.034f, 0.034f, 0.026f),
                               PrimitiveType.Sphere, knobs[p], layer));
            }

            // two legs at the open end, tied to the pedestal by a rail and a back panel
            const float legX = 0.47f;
            // Both legs stand at x = legX, the end opposite the pedestal, at z = ±0.215.
            foreach (float side in new[] { -1f, 1f })
            {
                Block(g, "Leg", new Vector3(legX, 0.33f, side * 0.215f),
                      new Vector3(0.045f, 0.66f, 0.045f), wood, layer, true);
            }
            // Width legX + 0.12 = 0.59, centred at (-0.12 + 0.47) / 2 = 0.175, spans x = -0.12 to
            // 0.47, from the pedestal's inner face to the legs; the back panel uses the same span.
            NoShadow(Block(g, "FrontRail", new Vector3((-0.12f + legX) / 2f, 0.635f, 0.22f),
                           new Vector3(legX + 0.12f, 0.05f, 0.02f), wood, layer, false));
            Block(g, "BackPanel", new Vector3((-0.12f + legX) / 2f, SmallChairWidth, -0.22f),
                  new Vector3(legX + 0.12f, SmallChairWidth, 0.02f), wood, layer, true);
            NoShadow(Block(g, "Footrest", new Vector3(legX, CushionThick, 0f),
                           new Vector3(0.03f, 0.03f, 0.42f), homeOakDark, layer, false));

            // a shelf at the back of the desk
            const float az = -0.19f;
            // Uprights at both ends and at x = 0.1 split the shelf into a long left bay for the
            // books and a short right bay, where the lorry sits at x 0.3.
            foreach (float x in new[] { -0.49f, 0f + 0.1f, 0.49f })
                NoShadow(Block(g, "ShelfSide", new Vector3(x, 0.82f, az), new Vector3(0.02f, 0.24f, BubblesVolume), wood, layer, false));
            NoShadow(Block(g, "ShelfTop", new Vector3(0f, EndDoorWidth, az + SeamWidth),
                           new Vector3(1f, 0.02f, 0.13f), wood, layer, false));
            NoShadow(Block(g, "ShelfBack", new Vector3(0f, 0.82f, -0.245f),
                           new Vector3(1f, 0.24f, ScreamChance), homeOakDark, layer, false));

            // A fixed seed of 11 makes the book row come out the same every time the desk is
            // built.
            var rng = new System.Random(11);
            Material[] dust = { homeToyA, homeToyB, homeToyC, homeLeaf, homeRugA };
            float x0 = -0.47f;
            int n = 0;
            // Books are packed left to right from x = -0.47 until x0 reaches -0.12. Each book gets
            // a random thickness t and height hh, is centred half its thickness past x0 and stands
            // on the shelf at 0.7. x0 then moves on by t plus a 0.003 gap, and colours cycle
            // through dust by n % 5.
            while (x0 < -0.12f)
            {
                float t = FridgeWall + (float)rng.NextDouble() * 0.02f;
                float hh = 0.14f + (float)rng.NextDouble() * PoolsLoopVolume;
                NoShadow(Block(g, "Book", new Vector3(x0 + t / 2f, 0.7f + hh / 2f, az + SeamWidth),
                               new Vector3(t, hh, CushionThick), dust[n % dust.Length], layer, false));
                x0 += t + 0.003f;
                n++;
            }
            // one leaning on the rest
            float lean = 24f;
            // The final book is 0.03 thick and tilted 24° about z. Its centre is moved by 0.015
            // and 0.08 projected through the angle (at 24° about 0.046 along x and 0.079 up) from
            // x0 + 0.004. This makes it lean against the row's end instead of cutting into the
            // shelf.
            float a = Mathf.Deg2Rad * lean;
            GameObject book = Block(g, "Book", new Vector3(x0 + 0.004f + 0.015f * Mathf.Cos(a) + 0.08f * Mathf.Sin(a),
                                    0.7f + 0.015f * Mathf.Sin(a) + 0.08f * Mathf.Cos(a),
                                    az + SeamWidth),
                                   new Vector3(0.03f, DroneVolume, CushionThick), homeToyB, layer, false);
            book.transform.localRotation = Quaternion.Euler(0f, 0f, lean);
            NoShadow(book);

            // a toy crane-lorry left on the shelf
            GameObject car = Group(g, "ToyCar", new Vector3(0.3f, 0.7f, az + ScreamChance), 15f, layer);
            // The lorry's parts are placed in the group's local space, so the group's 15° yaw
            // turns the whole toy together.
            NoShadow(Block(car, "Body", new Vector3(0f, 0.022f, 0f), new Vector3(0.1f, FridgeWall, 0.05f), homeToyA, layer, false));
            NoShadow(Block(car, "Cab", new Vector3(-0.01f, 0.045f, 0f), new Vector3(0.05f, 0.022f, 0.044f), homeToyA, layer, false));
            NoShadow(Block(car, "Windows", new Vector3(-0.01f, 0.046f, 0f), new Vector3(0.052f, RugThick, 0.046f), homeKettleWater, layer, false));
            foreach (float wx in new[] { -0.03f, 0.03f })
                foreach (float wz in new[] { -0.027f, 0.027f })
                {
                    GameObject w = Round(car, "Wheel", new Vector3(wx, RugThick, wz),
                                         new Vector3(0.024f, 0.004f, 0.024f),
                                         PrimitiveType.Cylinder, homeBlack, layer);
                    w.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
                    NoShadow(w);
                }

            // the drawing on the desk top, plain geometry lying on a sheet of paper
            GameObject paper = Group(g, "Drawing", new Vector3(-0.12f, 0.701f, 0.06f), -8f, layer);
            // Every mark is a child of paper, so the sheet's -8° yaw and its height over the desk
            // carry the whole drawing.
            NoShadow(Block(paper, "Paper", Vector3.zero, new Vector3(0.3f, 0.002f, 0.21f), homeSheet, layer, false));

            // A local helper that captures paper and layer from Desk. It adds a flat block to the
            // sheet, turns it about the vertical axis and removes its shadow.
            void Stroke(string name, Vector3 where, Vector3 size, Material colour, float yaw)
            {
                GameObject stroke = Block(paper, name, where, size, colour, layer, false);
                stroke.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                NoShadow(stroke);
            }

            // the sun, drawn from the centre outward
            NoShadow(Round(paper, "Sun", new Vector3(CushionThick, 0.0015f, -0.06f),
                           new Vector3(0.05f, 0.0006f, 0.05f), PrimitiveType.Cylinder, homeToyC, layer));
            // Eight rays at 45° steps, each centred 0.038 from the sun. A yaw of -ang turns the
            // block's long local x axis to (cos ang, 0, sin ang), the same direction as its
            // offset, so every ray points outward. For example, ray 2 (90°) sits at z -0.06 +
            // 0.038 and runs along z.
            for (int ray = 0; ray < 8; ray++)
            {
                float ang = ray * 45f;
                float rad = 0.038f;
                Stroke("SunRay", new Vector3(CushionThick + Mathf.Cos(ang * Mathf.Deg2Rad) * rad, 0f,
                                             -0.06f + Mathf.Sin(ang * Mathf.Deg2Rad) * rad),
                       new Vector3(0.016f, 0.0006f, 0.003f), homeToyC, -ang);
            }
            // the house, the roof, the door, and the grass
            Stroke("House", new Vector3(-0.05f, 0f, FridgeWall),
                   new Vector3(0.08f, 0.0006f, 0.06f), homeToyA, 0f);
            // The roof, and then the door, are raised by 0.0002 and 0.0004 over the house stroke,
            // so the overlapping flat strokes stack in a fixed order instead of flickering. The
            // 45° yaw turns the roof square into a diamond.
            Stroke("Roof", new Vector3(-0.05f, 0.0002f, -0.012f),
                   new Vector3(0.06f, 0.0006f, 0.06f), homeToyB, 45f);
            Stroke("Door", new Vector3(-0.05f, 0.0004f, LabelHalfHeight),
                   new Vector3(0.016f, 0.0006f, 0.03f), homeOakDark, 0f);
            Stroke("Grass", new Vector3(0f, 0f, 0.078f),
                   new Vector3(0.27f, 0.0006f, 0.014f), homeLeaf, 0f);

            // crayons beside it
            foreach (var (cx, cz, cy, mat) in new[] {
                (BubblesVolume, 0.1f, 12f, homeToyA),
                (0.17f, 0.03f, -30f, homeToyB),
                (0.24f, 0.11f, 75f, homeLeaf),
                (0.06f, -0.05f, 160f, homeToyC),
            })
                Crayon(Group(g, "Crayon", new Vector3(cx, 0.7f, cz), cy, layer), mat, layer);

            // The crayon box is built in its own yawed group: a box, a coloured stripe on its
            // front face, and a thin lid standing at the back. Five crayons stand in it, each a
            // short cylinder with a sphere point above the box.
            GameObject cbox = Group(g, "CrayonBox", new Vector3(0.27f, 0.7f, -0.06f), -10f, layer);
            NoShadow(Block(cbox, "Box", new Vector3(0f, SeamGap, 0f), new Vector3(0.11f, PoolsLoopVolume, 0.045f), homeToyC, layer, false));
            NoShadow(Block(cbox, "Stripe", new Vector3(0f, SeamGap, 0.0235f), new Vector3(0.11f, 0.02f, 0.002f), homeLeaf, layer, false));
            NoShadow(Block(cbox, "Lid", new Vector3(0f, 0.085f, -0.03f),
                           new Vector3(0.11f, LabelHalfHeight, 0.003f), homeToyC, layer, false));
            // The crayons in the box are spaced 0.02 apart in x, starting at -0.04.
            foreach (var (cx, mat) in new[] {
                (-0.04f, homeToyB), (-0.02f, homePetalPink), (0f, homeToyA),
                (0.02f, homeLeaf), (LabelHalfHeight, homeOakDark),
            })
            {
                NoShadow(Round(cbox, "Inside", new Vector3(cx, 0.072f, 0f),
                               new Vector3(RugThick, 0.008f, RugThick),
                               PrimitiveType.Cylinder, mat, layer));
                NoShadow(Round(cbox, "Point", new Vector3(cx, 0.082f, 0f),
                               new Vector3(0.009f, ScreamChance, 0.009f),
                               PrimitiveType.Sphere, mat, layer));
            }

            // a mug of pencils
            var pot = new Vector3(SmallChairWidth, 0.7f, -0.08f);
            // A cylinder primitive is two units tall, so a y size of 0.045 centred 0.045 up makes
            // the pot 0.09 high, from 0.7 to 0.79. The thin rim disc at 0.089 caps its top.
            NoShadow(Round(g, "PencilPot", pot + new Vector3(0f, 0.045f, 0f),
                           new Vector3(ButtonPull, 0.045f, ButtonPull), PrimitiveType.Cylinder, homeToyB, layer));
            NoShadow(Round(g, "PencilPotRim", pot + new Vector3(0f, 0.089f, 0f),
                           new Vector3(0.068f, 0.003f, 0.068f), PrimitiveType.Cylinder, homeSheet, layer));
            // pencils at different angles, not all dead vertical, so the pot
            // reads as a mug of pencils rather than a cylinder stood on end
            var pencils = new[]
            {
                (rx: -10f, px: -0.012f, pz: 0.008f),
                (rx: 8f, px: RugThick, pz: -0.006f),
                (rx: 4f, px: 0f, pz: 0.014f),
            };
            foreach (var p in pencils)
            {
                // the pencil's point is a separate sphere at the end of the cylinder
                Vector3 at = pot + new Vector3(p.px, 0.1f, p.pz);
                // Each pencil's centre is 0.1 above the pot base. It is tilted rx about x and -rx
                // about z, so the three lean apart.
                GameObject pencil = Round(g, "Pencil", at, new Vector3(0.008f, 0.075f, 0.008f),
                       PrimitiveType.Cylinder, homeToyC, layer);
                pencil.transform.localRotation = Quaternion.Euler(p.rx, 0f, p.rx * -1f);
                NoShadow(pencil);
                // The tip offset is rotated by the pencil's own local rotation, so it follows the
                // tilt. This works because the pencil and tip share the parent g. At 0.078 it sits
                // just past the cylinder's 0.075 half-length.
                Vector3 tipAt = at + pencil.transform.localRotation * new Vector3(0f, 0.078f, 0f);
                NoShadow(Round(g, "PencilTip", tipAt, new Vector3(0.008f, ScreamChance, 0.008f),
                               PrimitiveType.Sphere, homeBowlWood, layer));
            }

            HomeChair(Group(g, "Chair", new Vector3(DroneVolume, 0f, RadioVolume),
                            SpawnFacing, layer), layer);
        }
        /// <summary>
        /// Builds one crayon in g's local space, so the caller's Group sets where it lies on the
        /// desk and how it is turned. Every part shares y 0.0065 as its axis height.
        /// </summary>
        private void Crayon(GameObject g, Material colour, int layer)
        {
            // a stump, its paper wrapper, two bands and a sharpened point, all
            // around one axis, so it reads as a crayon at any distance.
            GameObject wax = Round(g, "Wax", new Vector3(0f, 0.0065f, 0f),
                   new Vector3(0.013f, LabelHalfHeight, 0.013f),
                   PrimitiveType.Cylinder, colour, layer);
            wax.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(wax);
            // The wrapper's radius of 0.013975 is just over the wax's 0.013, so it covers the wax
            // without flickering. It is shifted 0.006 back, leaving the front of the wax bare.
            GameObject paper = Round(g, "Wrapper", new Vector3(-0.006f, 0.0065f, 0f),
                   new Vector3(0.013975f, 0.028f, 0.013975f),
                   PrimitiveType.Cylinder, colour, layer);
            paper.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(paper);
            foreach (float ox in new[] { -0.028f, 0.016f })
            {
                // The bands are wider again, at 0.014625, so they show over the wrapper at x
                // -0.028 and 0.016.
                GameObject ring = Round(g, "Band", new Vector3(ox, 0.0065f, 0f),
                       new Vector3(0.014625f, 0.002f, 0.014625f),
                       PrimitiveType.Cylinder, homeBlack, layer);
                ring.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
                NoShadow(ring);
            }
            NoShadow(Round(g, "Point", new Vector3(0.043f, 0.0065f, 0f),
                           new Vector3(RugThick, 0.0104f, 0.0104f),
                           PrimitiveType.Sphere, colour, layer));
        }
        private void HomeClock(GameObject root, Vector3 at, float yaw, int layer)
        {
            // Every clock part is a child of the yawed group, so the face, hands and sound move
            // with at and yaw.
            GameObject cafe = Group(root, "Clock", at, yaw, layer);
            // a wooden rim and cream face
            Round(cafe, "Rim", new Vector3(0f, 0f, 0.02f), new Vector3(0.34f, 0.02f, 0.34f),
                  PrimitiveType.Cylinder, homeOak, layer).transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            Round(cafe, "Face", new Vector3(0f, 0f, 0.042f), new Vector3(0.3f, 0.002f, 0.3f),
                  PrimitiveType.Cylinder, homeSheet, layer).transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            // Marks are placed every 30° at radius BubblesVolume. Sin drives x and cos drives y,
            // so mark 0 sits at twelve o'clock.
            for (int m = 0; m < PoolTiles; m++)
            {
                float ang = m * 30f * Mathf.Deg2Rad;
                NoShadow(Block(cafe, "Mark", new Vector3(Mathf.Sin(ang) * BubblesVolume, Mathf.Cos(ang) * BubblesVolume, 0.046f),
                               new Vector3(0.008f, 0.008f, 0.002f), homeBlack, layer, false));
            }
            Block(cafe, "Hour", new Vector3(FridgeWall, 0.02f, 0.048f), new Vector3(RugThick, PoolsLoopVolume, 0.002f), homeBlack, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, -50f);
            Block(cafe, "Minute", new Vector3(-0.03f, -0.035f, 0.05f), new Vector3(0.008f, 0.1f, 0.002f), homeBlack, layer, false).transform.localRotation = Quaternion.Euler(0f, 0f, 140f);
            AudioSource click = cafe.AddComponent<AudioSource>();
            // A loaded clockTickClip wins. Otherwise the tick is synthesized once and cached in
            // tickClip, so later clocks share that clip.
            click.clip = clockTickClip != null ? clockTickClip : (tickClip ?? (tickClip = MakeTick()));
            click.loop = true;
            click.spatialBlend = 1f;
            // Linear rolloff falls to silence at maxDistance, so the tick fades out across the
            // room instead of lingering.
            click.rolloffMode = AudioRolloffMode.Linear;
            click.minDistance = 1f;
            click.maxDistance = 15.73f;     // about the whole room, and no further
            // Doppler is off so the player's movement never bends the tick's pitch.
            click.dopplerLevel = 0f;
            click.volume = 0.3f;
            if (sfxMixer != null)
                click.outputAudioMixerGroup = sfxMixer;
            click.Play();
            // When homeBuilding exists, each clock's source is recorded in its Clocks list; when
            // it is null, the clock just plays.
            homeBuilding?.Clocks.Add(click);
        }

        private static AudioClip MakeTick()
        {
            // 88200 samples, the same count given to AudioClip.Create below.
            var wav = new float[44100 * 2];
            // A fixed seed makes the noise, and so the tick, identical on every build.
            var rng = new System.Random(PoolTiles);
            // a tick and a tock, each a knock then a rasp
            foreach (var (at, f) in new[] { (0, 3200f), (Rate, 2600f) })
                for (int n = 0; n < 44100 / 40; n++)
                {
                    // Each burst lasts 44100 / 40 = 1102 samples: a sine at f (3200 for the tick,
                    // 2600 for the tock) at weight 0.6, plus noise at 0.4, under an exp(-260 ti)
                    // envelope. By the burst's end, at ti ≈ 0.025, that envelope is e^-6.5 ≈
                    // 0.0015, so each knock dies away fast.
                    float ti = n / 44100f;
                    float noise = (float)rng.NextDouble() * 2f - 1f;
                    wav[at + n] = (Mathf.Sin(6.2831855f * f * ti) * 0.6f + noise * 0.4f)
                                  * Mathf.Exp(-ti * 260f);
                }
            // The clip's frequency is Rate, so the tock written at sample Rate plays one second
            // after the tick.
            var clip = AudioClip.Create("BagHomeTick", 88200, 1, Rate, false);
            clip.SetData(wav, 0);
            return clip;
        }

        // -- a line of text on the screen -------------------------------------
        /// <summary>
        /// A line of text on its own overlay canvas, faded in and out and removed
        /// again, held for <paramref name="hold"/> seconds.
        /// </summary>
        private void ShowHomeMessage(string message, Color colour, TMP_FontAsset font,
                                     float hold = 3.2f)
        {
            // The call returns at once; a later message replaces an earlier one still on screen.
            StartCoroutine(HomeMessage(message, colour, font, hold));
        }

        private IEnumerator HomeMessage(string message, Color colour, TMP_FontAsset font,
                                        float hold)
        {
            // Waits for any fade to finish, then gives up if the visit has ended or the player is
            // no longer attached.
            while (fading)
                yield return null;
            if (visit == null || !attached)
                yield break;
            // Only one card exists at a time: a newer message destroys the older card, which also
            // ends the older coroutine's loop.
            if (homeMessageCard != null)
                Destroy(homeMessageCard);

            var card = new GameObject("BagHomeMessage");
            homeMessageCard = card;
            // The card survives scene loads, so this coroutine must destroy it when the message
            // ends.
            DontDestroyOnLoad(card);
            var canvas = card.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 401;
            var scaler = card.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // matchWidthOrHeight = 1 scales by screen height alone, so the text keeps the same
            // share of the height on any aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            var group = card.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = group.blocksRaycasts = false;

            var at = new GameObject("Message", typeof(RectTransform)).GetComponent<RectTransform>();
            at.SetParent(card.transform, false);
            at.anchorMin = at.anchorMax = at.pivot = new Vector2(0.5f, 0.5f);
            at.sizeDelta = new Vector2(RoomHeight, 120f);
            // The resting spot is 60 units above centre; shake and drift are added to it each
            // frame.
            var rest = new Vector2(0f, 60f);
            at.anchoredPosition = rest;
            var label = at.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
                label.font = font;
            label.text = message;
            label.fontSize = 42f;
            label.fontStyle = FontStyles.Italic;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.characterSpacing = 4f;
            label.color = colour;
            label.raycastTarget = false;
            // a drop shadow and a faint outline, so the line reads on any background
            var cast = at.gameObject.AddComponent<Shadow>();
            cast.effectColor = new Color(0f, 0f, 0f, 0.9f);
            cast.effectDistance = new Vector2(2f, -2f);
            var edge = at.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0f, 0f, 0f, RadioVolume);
            edge.effectDistance = new Vector2(StrandedAfter, StrandedAfter);

            // a line that fades in with a slight flicker, is shaken a little in
            // its first two seconds, and then drifts down as it fades out.
            float life = 1.4f + hold + 2.4f, t = 0f;
            // The loop stops when life runs out, the card is gone, or another message has replaced
            // it. With the default hold of 3.2, life is 7.0 s: fade in over 0–1.4, full until 4.6,
            // fade out until 7.0.
            while (t < life && card != null && homeMessageCard == card)
            {
                float a = t < 1.4f ? Mathf.SmoothStep(0f, 1f, t / 1.4f)
                    : t < 1.4f + hold ? 1f
                    : Mathf.SmoothStep(1f, 0f, (t - 1.4f - hold) / 2.4f);
                // The flicker multiplies alpha by 0.9 plus up to 0.1 of slow noise.
                a *= 0.9f + 0.1f * Mathf.PerlinNoise(t * 6f, 0.3f);
                group.alpha = a;
                // Shake amplitude eases from 3 at t = 0 to 0.4 from t = 2 on; at t = 1 it is 1.7.
                float rattle = Mathf.Lerp(3f, 0.4f, Mathf.Clamp01(t / 2f));
                // The clamped drift term is 0 until the fade-out starts, then sinks the line
                // linearly, by up to 8 units at the end.
                at.anchoredPosition = rest + new Vector2(
                    (Mathf.PerlinNoise(t * 9f, 1.7f) - 0.5f) * rattle,
                    (Mathf.PerlinNoise(2.9f, t * 9f) - 0.5f) * rattle
                        - Mathf.Lerp(0f, 8f, Mathf.Clamp01((t - 1.4f - hold) / 2.4f)));
                yield return null;
                // Unscaled time keeps the message moving when the time scale is changed. The 0.05
                // cap stops a long frame from skipping the fade. t advances after the yield, so
                // the first frame is drawn at alpha 0.
                t += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            }
            if (card != null)
                Destroy(card);
            // The field is cleared only if it still points at this card, so a newer message's card
            // is not forgotten.
            if (homeMessageCard == card)
                homeMessageCard = null;
        }

        // -- a bulb hung on a cord from the ceiling ---------------------------
        private void BuildHangingBulb(GameObject room, int cell, Vector3 bulbCenter,
                                      float ceiling, int layer)
        {
            EnsureLampMaterials();
            NoShadow(Block(room, "Rose", new Vector3(bulbCenter.x, ceiling - ScreamChance, bulbCenter.z),
                           new Vector3(0.1f, 0.02f, 0.1f), metal, layer, false));
            // The pivot sits just under the rose and is stored per cell, so the bulb can be swung
            // about that point; a second bulb for the same cell overwrites the entry.
            var pivot = new GameObject("BulbPivot") { layer = layer };
            pivot.transform.SetParent(room.transform, false);
            pivot.transform.localPosition = new Vector3(bulbCenter.x, ceiling - 0.02f, bulbCenter.z);
            bulbPivots[cell] = pivot.transform;
            var bulb = new GameObject("HangingBulb") { layer = layer };
            bulb.transform.SetParent(pivot.transform, false);
            // The offset cancels the pivot's height, so the bulb lands exactly at bulbCenter in
            // room space.
            bulb.transform.localPosition = new Vector3(0f, bulbCenter.y - (ceiling - 0.02f), 0f);
            // a cord from the rose (the pivot's origin) down to the glass, so
            // it reads straight at every pose of the swing.
            const float glassRadius = 0.125f;
            // The cord spans from the top of the glass to the pivot. For a ceiling of 3 and a bulb
            // at 2.2, cordLength = 0.8 - 0.145 = 0.655, centred 0.4525 above the bulb, so its top
            // meets the pivot 0.78 up.
            float cordLength = ceiling - bulbCenter.y - glassRadius - 0.02f;
            NoShadow(Block(bulb, "Cord", new Vector3(0f, glassRadius + cordLength / 2f, 0f),
                           new Vector3(RugThick, cordLength, RugThick), cord, layer, false));
            NoShadow(Block(bulb, "Socket", new Vector3(0f, CushionThick, 0f),
                           new Vector3(0.045f, PoolsLoopVolume, 0.045f), metal, layer, false));
            var glass = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glass.name = "Bulb";
            glass.layer = layer;
            glass.transform.SetParent(bulb.transform, false);
            // Unity's sphere primitive has a diameter of 1, so this scale gives the glass a radius
            // of BulbRadius.
            glass.transform.localScale = Vector3.one * BulbRadius * 2f;
            // The collider is removed so the glass neither blocks nor catches anything as it
            // swings.
            Object.Destroy(glass.GetComponent<Collider>());
            glass.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
            NoShadow(glass);
            // the bulb's neck above the sphere, so it reads as a bulb rather
            // than a glowing ball on a string.
            var neck = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            neck.name = "BulbNeck";
            neck.layer = layer;
            neck.transform.SetParent(bulb.transform, false);
            neck.transform.localPosition = new Vector3(0f, glassRadius * 0.33f, 0f);
            neck.transform.localScale = new Vector3(0.05f, 0.06f, 0.05f);
            Object.Destroy(neck.GetComponent<Collider>());
            neck.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
            NoShadow(neck);
            var lightHost = new GameObject("BulbLight") { layer = layer };
            // The light is parented to the glass, so it moves with every swing of the pivot.
            lightHost.transform.SetParent(glass.transform, false);
            lightHost.transform.localPosition = Vector3.zero;
            var light = lightHost.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.93f, 0.82f);
            light.range = 8f;
            light.shadows = LightShadows.Soft;
            // The HDRP data sets the actual output: 900 lumens, the same 8 range, and a shape
            // radius equal to the bulb's, which sizes its highlights and shadow softness to the
            // glass.
            var hd = lightHost.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(900f, LightUnit.Lumen);
            hd.range = 8f;
            hd.shapeRadius = BulbRadius;
            hd.shadowNearPlane = 0.02f;
            // If shadow setup throws, this is only logged at debug, and the lamp is still built
            // and registered.
            try { hd.EnableShadows(true); hd.SetShadowResolution(512); }
            catch (Exception e) { Plugin.Log.LogDebug($"Couldn't turn on the bulb's shadows: {e.Message}"); }
            // The light and both glass renderers are handed over together for this cell.
            RegisterLamp(cell, light, new Renderer[] { glass.GetComponent<MeshRenderer>(), neck.GetComponent<MeshRenderer>() });
        }

        // turns off shadow casting on the object's renderer, if it has one
        private static void NoShadow(GameObject go)
        {
            var mesh = go.GetComponent<Renderer>();
            if (mesh != null)
                mesh.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void EnsureLampMaterials()
        {
            // Both materials are made once and reused. If either is missing, both are remade.
            if (cord != null && bulbGlass != null) return;
            // The shader is borrowed from fabric, so fabric must already be set before the first
            // bulb is built.
            var lit = fabric.shader;
            cord = NewMaterial(lit, "BagRoomLampCord", null, new Color(0.08f, 0.08f, 0.08f), 0.3f);
            var hot = new Color(1f, 0.88f, TableSize);
            bulbGlass = NewMaterial(lit, "BagRoomBulb", null, hot, 0.9f);
            // give the glass real emissive inputs, and let HDRP validate the
            // material once they are set.
            if (bulbGlass.HasProperty("_EmissiveColor"))
            {
                bulbGlass.SetColor("_EmissiveColor", hot * 60f);
                try { HDMaterial.ValidateMaterial(bulbGlass); }
                catch (Exception e) { Plugin.Log.LogDebug($"Couldn't validate the bulb material: {e.Message}"); }
            }
            // Shaders that instead use _EmissionColor need the _EMISSION keyword and get a milder
            // ×3. Both branches run if both properties exist.
            if (bulbGlass.HasProperty("_EmissionColor"))
            {
                bulbGlass.EnableKeyword("_EMISSION");
                bulbGlass.SetColor("_EmissionColor", hot * 3f);
            }
        }

        // -- the lining ---------------------------------------------------------
        /// <summary>
        /// Centre of lining <paramref name="cell"/>.
        /// </summary>
        private static Vector3 LiningCenter(int cell)
        {
            // Cells sit in a row along x, LiningSpacing apart; cell 3 is at GridOrigin + 3 ×
            // LiningSpacing.
            return new Vector3(GridOrigin + cell * LiningSpacing, RoomHeight, LiningZ);
        }

        /// <summary>
        /// The lining cell that <paramref name="p"/> lies in, or -1 if none.
        /// </summary>
        internal static int LiningAt(Vector3 p)
        {
            // A point outside the height band of 1495–1510, or more than 35 off LiningZ in z, is
            // in no lining.
            if (p.y < 1495f || p.y > 1510f || Mathf.Abs(p.z - LiningZ) > 35f)
                return -1;
            // Rounding picks the nearest cell; for example, an x of 2.4 spacings past GridOrigin
            // gives cell 2. Cells outside 0–7, or points more than 35 from that cell's centre in
            // x, return -1.
            int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
            if (cell < 0 || cell >= 8 || Mathf.Abs(p.x - LiningCenter(cell).x) > 35f)
                return -1;
            return cell;
        }

        private static Vector3 LiningTileCenter(int i, int j)
        {
            // Tiles are 4 units wide and counted from -30. Tile (0, 0) is centred at (-28, 0,
            // -28), and tile (7, 0) at (2, 0, -28).
            return new Vector3((i + 0.5f) * 4f - 30f, 0f, (j + 0.5f) * 4f - 30f);
        }

        private static Vector3 LiningArrival(int cell)
        {
            // The arrival point is tile (7, 0)'s centre, lifted 0.1 and moved 0.2 toward -z;
            // relative to the lining centre that is (2, 0.1, -28.2).
            return LiningCenter(cell) + LiningTileCenter(7, 0) + new Vector3(0f, 0.1f, -0.2f);
        }

        private static Vector3 TunnelArrival(int cell)
        {
            // A fixed offset from the cell's centre, lifted 0.1.
            return CellCenter(cell) + new Vector3(28.9f, 0.1f, -0.95f);
        }
    }
}
