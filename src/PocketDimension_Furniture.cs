/*
 * Builds the furniture as trees of child objects. Each method takes a parent GameObject and a
 * layer and places its pieces at fixed offsets in the parent's local space, so the caller's
 * placement of the parent decides where the furniture ends up. DiningTable builds four chairs
 * through HomeChair and a vase through TableFlowers. SinkBasin and SinkTap take their position and
 * size from the caller. The two bed methods only forward numbers and materials to Bed. The methods
 * read material fields and share no other state; the grape sizes come from a generator seeded
 * inside FruitBowl.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Concurrent;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

namespace BagOfHolding
{
    // PocketDimension_Furniture.cs - the household furniture of the pocket dimension: the
    // fridge with its note, the dining table with four chairs and a vase of flowers, the
    // steel sink and its tap, the electric kettle, the fruit bowl and the two beds.
    // Everything is built from the same blocks and rounded primitives as the rest of the
    // pocket; only the large bodies get colliders, and the small details cast no shadow.
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Local z 0.34 is the door face. Every front detail below sits just in front of it: the
        /// line at 0.342, the note at 0.343 and the handles at 0.36.
        /// </summary>
        private void HomeFridge(GameObject g, int layer)
        {
            // The body spans y 0 to 1.8 and z -0.34 to 0.34. It is the only piece here that passes
            // true as Block's last argument.
            Block(g, "Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.75f, 1.8f, 0.68f), homePorcelain, layer, true);
            // The groove is 0.004 deep and centred at 0.342, so it spans z 0.340 to 0.344 and
            // starts exactly on the door face.
            NoShadow(Block(g, "Line", new Vector3(0f, 1.18f, 0.342f), new Vector3(0.74f, 0.008f, 0.004f), homeCounter, layer, false));
            foreach (float handleY in new[] { 0.75f, 1.45f })
            {
                NoShadow(Block(g, "Handle", new Vector3(-0.3f, handleY, 0.36f), new Vector3(0.025f, 0.32f, 0.025f), metal, layer, false));
            }

            // A slightly crooked note held to the door by a magnet.
            GameObject note = Group(g, "Note", new Vector3(0.1f, 1.5f, 0.343f), 180f, layer);
            // The 180 degree yaw turns the note's local -z out from the door, so the curl, magnet
            // and words step towards negative z to sit in front of the paper. The -5 degree roll
            // is what makes it crooked.
            note.transform.localRotation = Quaternion.Euler(0f, 180f, -5f);
            // The paper is 0.002 thick around z 0, so its outer face is at -0.001. The curl at
            // -0.002 and the magnet at -0.006, which is 0.01 deep, both lie in front of that face.
            NoShadow(Block(note, "Paper", Vector3.zero, new Vector3(0.13f, 0.13f, 0.002f), homeNotePaper, layer, false));
            NoShadow(Block(note, "Curl", new Vector3(0f, -0.058f, -0.002f), new Vector3(0.13f, 0.014f, 0.002f), homeNotePaper, layer, false));
            NoShadow(Round(note, "Magnet", new Vector3(0.035f, 0.05f, -0.006f), new Vector3(0.028f, 0.028f, 0.01f), PrimitiveType.Sphere, homeMagnet, layer));

            // The font is borrowed from the local player's cursorTip only when both exist.
            // Otherwise null is handed to Text.
            TMP_FontAsset font = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
                ? WheelController.LocalPlayer.cursorTip.font
                : null;
            TextMeshPro words = Text(note, "Words", new Vector3(0f, -0.006f), new Vector2(0.11f, 0.095f), "Don't forget to buy milk <u>this time</u>!", new Color(0.12f, 0.16f, 0.38f), font, layer);
            words.fontStyle = FontStyles.Italic;
            words.enableWordWrapping = true;
            // The z of -0.003 puts the words 2 mm in front of the paper's outer face. They end up
            // between the paper and the centre of the magnet.
            words.transform.localPosition = new Vector3(0f, -0.006f, -0.003f);
        }

        private void DiningTable(GameObject g, int layer)
        {
            // The top is 0.04 thick around y 0.74, so its underside is at 0.72 and its upper face
            // at 0.76.
            Block(g, "Top", new Vector3(0f, 0.74f, 0f), new Vector3(1.6f, 0.04f, 0.9f), homeOak, layer, true);
            // The legs are inset from the top's half-size of 0.8 by 0.45. They are 0.72 tall and
            // centred at 0.36, so each runs from the floor to the underside.
            foreach (float legX in new[] { -0.72f, 0.72f })
            {
                foreach (float legZ in new[] { -0.38f, 0.38f })
                {
                    Block(g, "Leg", new Vector3(legX, 0.36f, legZ), new Vector3(0.05f, 0.72f, 0.05f), homeOak, layer, false);
                }
            }

            // Two chairs along each long side, facing the table.
            foreach (float chairX in new[] { -0.4f, 0.4f })
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // The side sign picks both z and yaw. A chair's back posts sit at local z
                    // -0.19. At z -0.62 with yaw 0 the back lands at -0.81; at +0.62 with yaw 180
                    // it flips to +0.81. Either way the seat faces the table.
                    GameObject chair = Group(g, "Chair", new Vector3(chairX, 0f, side * 0.62f), side > 0f ? 180f : 0f, layer);
                    HomeChair(chair, layer);
                }
            }

            // The vase group sits at y 0.76, the upper face of the top.
            TableFlowers(Group(g, "Flowers", new Vector3(0.05f, 0.76f, -0.04f), 20f, layer), layer);
        }

        /// <summary>
        /// top is the centre of the opening at rim height, and deep is measured down from it. The
        /// walls stay inside the w by d footprint, and the lips reach outside it.
        /// </summary>
        private void SinkBasin(GameObject g, Vector3 top, float w, float d, float deep, int layer)
        {
            float bottom = top.y - deep;
            Material steel = homeSteel;

            // The side walls are 0.012 thick and inset by half that. With w 0.5, the left wall is
            // centred at x -0.244 and spans -0.25 to -0.238, so its outer face lies on the
            // footprint edge.
            Block(g, "SinkSide", new Vector3(top.x - w / 2f + 0.006f, bottom + deep / 2f, top.z), new Vector3(0.012f, deep, d), steel, layer, true);
            Block(g, "SinkSide", new Vector3(top.x + w / 2f - 0.006f, bottom + deep / 2f, top.z), new Vector3(0.012f, deep, d), steel, layer, true);
            // The front and back walls span the full width w, so they overlap the side walls at
            // the corners and leave no gap.
            Block(g, "SinkSide", new Vector3(top.x, bottom + deep / 2f, top.z - d / 2f + 0.006f), new Vector3(w, deep, 0.012f), steel, layer, true);
            Block(g, "SinkSide", new Vector3(top.x, bottom + deep / 2f, top.z + d / 2f - 0.006f), new Vector3(w, deep, 0.012f), steel, layer, true);
            // The floor's upper face is at bottom + 0.012. The drain and plug heights below are
            // measured from that value.
            Block(g, "SinkBottom", new Vector3(top.x, bottom + 0.006f, top.z), new Vector3(w, 0.012f, d), steel, layer, true);

            // The lip is 0.006 thick and centred 0.003 above top, so its underside rests at top.y.
            float lipY = top.y + 0.003f;
            // The centre at w/2 + 0.01 makes the 0.03 wide lip span w/2 - 0.005 to w/2 + 0.025. It
            // overlaps the wall top by 5 mm. The length d + 0.06 covers the front and back lips'
            // outer reach.
            NoShadow(Block(g, "SinkLip", new Vector3(top.x - w / 2f - 0.015f + 0.005f, lipY, top.z), new Vector3(0.03f, 0.006f, d + 0.06f), steel, layer, false));
            NoShadow(Block(g, "SinkLip", new Vector3(top.x + w / 2f + 0.015f - 0.005f, lipY, top.z), new Vector3(0.03f, 0.006f, d + 0.06f), steel, layer, false));
            NoShadow(Block(g, "SinkLip", new Vector3(top.x, lipY, top.z - d / 2f - 0.015f + 0.005f), new Vector3(w, 0.006f, 0.03f), steel, layer, false));
            NoShadow(Block(g, "SinkLip", new Vector3(top.x, lipY, top.z + d / 2f + 0.015f - 0.005f), new Vector3(w, 0.006f, 0.03f), steel, layer, false));

            // The drain disc is 1 mm above the floor face and 0.03 towards -z from the centre.
            Vector3 drain = new Vector3(top.x, bottom + 0.012f + 0.001f, top.z - 0.03f);
            NoShadow(Round(g, "Drain", drain, new Vector3(0.075f, 0.002f, 0.075f), PrimitiveType.Cylinder, steel, layer));
            // The hole and the crossed bars are raised 1.5 mm and 3 mm above the drain, so each
            // layer sits above the one beneath.
            NoShadow(Round(g, "DrainHole", drain + Vector3.up * 0.0015f, new Vector3(0.05f, 0.002f, 0.05f), PrimitiveType.Cylinder, homeBlack, layer));
            NoShadow(Block(g, "DrainBar", drain + Vector3.up * 0.003f, new Vector3(0.05f, 0.002f, 0.006f), steel, layer, false));
            NoShadow(Block(g, "DrainBar", drain + Vector3.up * 0.003f, new Vector3(0.006f, 0.002f, 0.05f), steel, layer, false));

            // The plug lies in a corner, its chain sagging over to the drain.
            Vector3 plug = new Vector3(top.x + w / 2f - 0.06f, bottom + 0.012f + 0.006f, top.z + d / 2f - 0.07f);
            // The plug is inset 0.06 from the +x wall and 0.07 from the +z wall, 6 mm above the
            // floor face.
            NoShadow(Round(g, "Plug", plug, new Vector3(0.045f, 0.006f, 0.045f), PrimitiveType.Cylinder, homeBlack, layer));
            // The links use along = 1/8 to 7/8. They stop short of both ends, so no link lands on
            // the plug or drain centre.
            for (int link = 0; link < 7; link++)
            {
                float along = (link + 1) / 8f;
                // The lift is 0.004 + 0.004·sin(π·along). At along 1/8 it is about 0.0055, and at
                // along 1/2 it is 0.008, the highest point of the chain.
                Vector3 linkAt = Vector3.Lerp(plug, drain, along) + Vector3.up * (0.004f + Mathf.Sin(along * Mathf.PI) * 0.004f);
                NoShadow(Round(g, "PlugChain", linkAt, Vector3.one * 0.008f, PrimitiveType.Sphere, steel, layer));
            }
        }

        private void SinkTap(GameObject g, Vector3 foot, int layer)
        {
            Material steel = homeSteel;
            // The base is centred 0.008 up with a y scale of 0.008. This is the same half-height
            // convention the kettle rings rely on, so the base starts at foot.
            NoShadow(Round(g, "TapBase", foot + new Vector3(0f, 0.008f, 0f), new Vector3(0.06f, 0.008f, 0.06f), PrimitiveType.Cylinder, steel, layer));
            // The riser goes straight up from 0.01 to 0.17. The arc below starts exactly at its
            // top.
            Rail(g, foot + Vector3.up * 0.01f, foot + Vector3.up * 0.17f, steel, layer, 0.014f);

            // The neck bends over in a half circle towards the basin.
            Vector3 arcCentre = foot + new Vector3(0f, 0.17f, 0.08f);
            // At angle 0 the arc formula gives arcCentre + (0, 0, -0.08), which equals this point,
            // so the first arc segment joins the riser.
            Vector3 point = foot + Vector3.up * 0.17f;
            // Eight steps of 22.5 degrees each. Step 4 reaches the highest point at y 0.25, z
            // 0.08, and step 8 ends back at y 0.17, z 0.16. Each step's end becomes the next
            // step's start.
            for (int step = 1; step <= 8; step++)
            {
                float angle = Mathf.PI * step / 8f;
                Vector3 next = arcCentre + new Vector3(0f, Mathf.Sin(angle) * 0.08f, -Mathf.Cos(angle) * 0.08f);
                Rail(g, point, next, steel, layer, 0.011f);
                point = next;
            }
            // The outlet drops 0.04 from the arc's end to y 0.13. The dark nozzle sits 5 mm below
            // that, at 0.125.
            Rail(g, point, point + Vector3.down * 0.04f, steel, layer, 0.012f);
            NoShadow(Round(g, "TapNozzle", point + Vector3.down * 0.045f, new Vector3(0.022f, 0.006f, 0.022f), PrimitiveType.Cylinder, homeBlack, layer));

            // The lever hub sits on the side of the riser at half its height. The lever rises from
            // it towards +x.
            Vector3 leverHub = foot + new Vector3(0.022f, 0.09f, 0f);
            NoShadow(Round(g, "TapLeverHub", leverHub, new Vector3(0.024f, 0.014f, 0.024f), PrimitiveType.Sphere, steel, layer));
            Rail(g, leverHub, leverHub + new Vector3(0.07f, 0.035f, 0.01f), steel, layer, 0.006f);
        }

        private void Kettle(GameObject g, int layer)
        {
            // Local helper that pairs Round with NoShadow and returns the piece, so callers can
            // still set its rotation.
            GameObject Shadowless(string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material by)
            {
                GameObject piece = Round(g, name, at, scale, shape, by, layer);
                NoShadow(piece);
                return piece;
            }

            Material shell = homeKettle;
            // The stand's y scale of 0.009 makes it 0.018 tall under the half-height convention.
            // That is why the body stack starts at height 0.018.
            Shadowless("KettleStand", new Vector3(0f, 0.009f, 0f), new Vector3(0.18f, 0.009f, 0.18f), PrimitiveType.Cylinder, homeBlack);
            Shadowless("KettleCord", new Vector3(0f, 0.004f, -0.11f), new Vector3(0.012f, 0.004f, 0.05f), PrimitiveType.Sphere, homeBlack);

            // The body is a stack of cylinders narrowing towards the lid.
            float height = 0.018f;
            (float Width, float Tall)[] rings =
            {
                (0.165f, 0.012f),
                (0.16f, 0.07f),
                (0.152f, 0.05f),
                (0.142f, 0.04f),
                (0.13f, 0.03f),
            };
            // Each ring is centred at height + tall/2 with a y scale of tall/2, and the next ring
            // starts where it ends. The heights sum to 0.202, so height finishes at 0.22. The lid,
            // rim and knob are placed from that value.
            foreach ((float width, float tall) in rings)
            {
                Shadowless("KettleBody", new Vector3(0f, height + tall / 2f, 0f), new Vector3(width, tall / 2f, width), PrimitiveType.Cylinder, shell);
                height += tall;
            }

            // The band is centred at 0.024, on the first ring (0.018 to 0.030), and is 3 mm wider
            // than that ring.
            Shadowless("KettleBottomBand", new Vector3(0f, 0.024f, 0f), new Vector3(0.168f, 0.004f, 0.168f), PrimitiveType.Cylinder, homeSteel);
            Shadowless("KettleLid", new Vector3(0f, height, 0f), new Vector3(0.128f, 0.03f, 0.128f), PrimitiveType.Sphere, shell);
            Shadowless("KettleLidRim", new Vector3(0f, height + 0.001f, 0f), new Vector3(0.132f, 0.002f, 0.132f), PrimitiveType.Cylinder, homeSteel);
            Shadowless("KettleKnob", new Vector3(0f, height + 0.017f, 0.01f), new Vector3(0.035f, 0.01f, 0.022f), PrimitiveType.Sphere, homeBlack);

            // The widest ring is 0.16 across, so its surface is at x 0.08. The 0.006 thick window
            // at 0.078 spans 0.075 to 0.081 and stands 1 mm proud.
            NoShadow(Block(g, "KettleWindow", new Vector3(0.078f, 0.1f, 0f), new Vector3(0.006f, 0.13f, 0.022f), homeKettleWater, layer, false));
            // Four marks at y 0.055, 0.085, 0.115 and 0.145 stay inside the window's height of
            // 0.035 to 0.165. At x 0.0815 they lie just past the window face.
            for (int mark = 0; mark < 4; mark++)
            {
                NoShadow(Block(g, "KettleMark", new Vector3(0.0815f, 0.055f + mark * 0.03f, 0.009f), new Vector3(0.002f, 0.003f, 0.01f), homeBlack, layer, false));
            }

            // The spout is tilted 55 degrees about x, so it leans forward towards +z.
            Shadowless("KettleSpout", new Vector3(0f, 0.17f, 0.075f), new Vector3(0.04f, 0.03f, 0.03f), PrimitiveType.Cylinder, shell).transform.localRotation = Quaternion.Euler(55f, 0f, 0f);
            Shadowless("KettleSpoutMouth", new Vector3(0f, 0.19f, 0.094f), new Vector3(0.03f, 0.008f, 0.018f), PrimitiveType.Sphere, homeBlack);

            // The handle loops from low on the back up and over to the lid.
            Material handle = homeBlack;
            // The handle is four rails. It starts on the back at z -0.075 and goes out to -0.12,
            // up to y 0.17, over to y 0.215, then down to end at y 0.2, z -0.06 above the lid.
            Vector3 handleFoot = new Vector3(0f, 0.05f, -0.075f);
            Vector3 handleEnd = new Vector3(0f, 0.2f, -0.06f);
            Rail(g, handleFoot, handleFoot + new Vector3(0f, 0f, -0.045f), handle, layer, 0.012f);
            Rail(g, handleFoot + new Vector3(0f, 0f, -0.045f), new Vector3(0f, 0.17f, -0.115f), handle, layer, 0.014f);
            Rail(g, new Vector3(0f, 0.17f, -0.115f), new Vector3(0f, 0.215f, -0.1f), handle, layer, 0.014f);
            Rail(g, new Vector3(0f, 0.215f, -0.1f), handleEnd, handle, layer, 0.012f);

            // The switch sits under the handle's lower arm at the back.
            Shadowless("KettleSwitch", new Vector3(0f, 0.045f, -0.125f), new Vector3(0.022f, 0.012f, 0.02f), PrimitiveType.Sphere, homeBlack);
            Shadowless("KettleSwitchLight", new Vector3(0f, 0.052f, -0.132f), new Vector3(0.008f, 0.004f, 0.006f), PrimitiveType.Sphere, homeToyB);
        }

        private void FruitBowl(GameObject g, int layer)
        {
            GameObject Shadowless(string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material by)
            {
                GameObject piece = Round(g, name, at, scale, shape, by, layer);
                NoShadow(piece);
                return piece;
            }

            // A banana is a shallow curve, thickest in the middle.
            Vector3 BananaPoint(float along)
            {
                // x runs from 0 to 0.2, and y is 0.032·((2a−1)²−1). That gives 0 at both ends and
                // -0.032 at a = 0.5, so both ends curve up.
                return new Vector3(0.2f * along, 0.032f * ((2f * along - 1f) * (2f * along - 1f) - 1f), 0f);
            }

            float BananaThickness(float along)
            {
                // At a = 0.5 the thickness is 0.034. At either end |2a−1| = 1, so it falls to
                // 0.034·0.25 = 0.0085.
                return 0.034f * (1f - 0.75f * Mathf.Pow(Mathf.Abs(2f * along - 1f), 3f));
            }

            // The foot, three side rings and rim widen from 0.11 to 0.31 as they rise, giving the
            // bowl its flared outline.
            Shadowless("BowlFoot", new Vector3(0f, 0.008f, 0f), new Vector3(0.11f, 0.008f, 0.11f), PrimitiveType.Cylinder, homeBowlWood);
            Shadowless("BowlSide", new Vector3(0f, 0.028f, 0f), new Vector3(0.17f, 0.014f, 0.17f), PrimitiveType.Cylinder, homeBowlWood);
            Shadowless("BowlSide", new Vector3(0f, 0.05f, 0f), new Vector3(0.24f, 0.012f, 0.24f), PrimitiveType.Cylinder, homeBowlWood);
            Shadowless("BowlSide", new Vector3(0f, 0.068f, 0f), new Vector3(0.29f, 0.01f, 0.29f), PrimitiveType.Cylinder, homeBowlWood);
            Shadowless("BowlRim", new Vector3(0f, 0.08f, 0f), new Vector3(0.31f, 0.006f, 0.31f), PrimitiveType.Cylinder, homeBowlWood);
            // The rim spans y 0.074 to 0.086. This 0.27 wide disc spans 0.0845 to 0.0885, so it
            // shows just above the rim's upper face.
            Shadowless("BowlInside", new Vector3(0f, 0.0865f, 0f), new Vector3(0.27f, 0.002f, 0.27f), PrimitiveType.Cylinder, homeBowlInside);

            Vector3 apple = new Vector3(-0.06f, 0.12f, 0.035f);
            // The apple's y scale of 0.066 puts its lowest point at 0.12 − 0.033 = 0.087, resting
            // on the inside disc.
            Shadowless("Apple", apple, new Vector3(0.074f, 0.066f, 0.074f), PrimitiveType.Sphere, homeApple);
            Shadowless("AppleDip", apple + new Vector3(0f, 0.03f, 0f), new Vector3(0.022f, 0.008f, 0.022f), PrimitiveType.Sphere, homeFruitStalk);
            Shadowless("AppleBottom", apple + new Vector3(0f, -0.031f, 0f), new Vector3(0.016f, 0.005f, 0.016f), PrimitiveType.Sphere, homeFruitStalk);
            Shadowless("AppleStalk", apple + new Vector3(0.003f, 0.041f, 0f), new Vector3(0.004f, 0.011f, 0.004f), PrimitiveType.Cylinder, homeFruitStalk).transform.localRotation = Quaternion.Euler(0f, 0f, -18f);
            Shadowless("AppleLeaf", apple + new Vector3(0.016f, 0.046f, 0.004f), new Vector3(0.03f, 0.004f, 0.014f), PrimitiveType.Sphere, homeStem).transform.localRotation = Quaternion.Euler(0f, -25f, 20f);

            Vector3 orange = new Vector3(0.055f, 0.123f, 0.045f);
            Shadowless("Orange", orange, new Vector3(0.074f, 0.071f, 0.074f), PrimitiveType.Sphere, homeOrange);
            Shadowless("OrangeTop", orange + new Vector3(0f, 0.035f, 0f), new Vector3(0.014f, 0.004f, 0.014f), PrimitiveType.Sphere, homeStem);

            Vector3 pear = new Vector3(0f, 0.121f, -0.06f);
            Shadowless("Pear", pear, new Vector3(0.068f, 0.066f, 0.068f), PrimitiveType.Sphere, homePear);
            // A smaller sphere set 0.042 higher forms the pear's narrow top.
            Shadowless("PearTop", pear + new Vector3(0.004f, 0.042f, 0f), new Vector3(0.044f, 0.052f, 0.044f), PrimitiveType.Sphere, homePear);
            Shadowless("PearStalk", pear + new Vector3(0.008f, 0.077f, 0f), new Vector3(0.004f, 0.012f, 0.004f), PrimitiveType.Cylinder, homeFruitStalk).transform.localRotation = Quaternion.Euler(0f, 0f, -12f);

            // A bunch of three bananas fanning out from one stalk.
            Vector3 bunch = new Vector3(-0.1f, 0.199f, 0.03f);
            // The shared stalk is tilted 70 degrees about z and sits just behind the point where
            // all three bananas start.
            GameObject bananaStalk = Round(g, "BananaStalk", bunch + new Vector3(-0.014f, 0.006f, 0f), new Vector3(0.016f, 0.016f, 0.016f), PrimitiveType.Cylinder, homeFruitStalk, layer);
            bananaStalk.transform.localRotation = Quaternion.Euler(0f, 0f, 70f);
            NoShadow(bananaStalk);
            for (int bananaIndex = 0; bananaIndex < 3; bananaIndex++)
            {
                // The middle banana is raised 0.012. The yaw 2 + (i−1)·13 gives -11, 2 and 15
                // degrees, so the three fan out.
                GameObject banana = Group(g, "Banana", bunch + new Vector3(0f, bananaIndex == 1 ? 0.012f : 0f, 0f), 2f + (bananaIndex - 1) * 13f, layer);
                // Multiplying onto the existing rotation adds a -10, 0 or +10 degree roll about x
                // after the yaw.
                banana.transform.localRotation *= Quaternion.Euler((bananaIndex - 1) * 10f, 0f, 0f);
                // Each of the 12 segments runs between two BananaPoint samples. Its thickness is
                // taken at the segment midpoint, and half of that is passed to Rail.
                for (int segment = 0; segment < 12; segment++)
                {
                    float start = segment / 12f;
                    float end = (segment + 1) / 12f;
                    float thickness = BananaThickness((start + end) / 2f);
                    // Segments 0 and 1 end at 0.083 and 0.167, both under 0.17, so only those two
                    // take homePear, at the stalk end.
                    Material skin = end < 0.17f ? homePear : homeBanana;
                    Rail(banana, BananaPoint(start), BananaPoint(end), skin, layer, thickness / 2f);
                    // Spheres sized to the thickness at each inner joint fill the seams between
                    // segments. The first start point is covered by the neck instead.
                    if (segment > 0)
                    {
                        NoShadow(Round(banana, "BananaJoint", BananaPoint(start), Vector3.one * BananaThickness(start), PrimitiveType.Sphere, skin, layer));
                    }
                }
                NoShadow(Round(banana, "BananaTip", BananaPoint(1f) + new Vector3(0.004f, 0.002f, 0f), new Vector3(0.012f, 0.012f, 0.012f), PrimitiveType.Sphere, homeFruitStalk, layer));
                NoShadow(Round(banana, "BananaNeck", BananaPoint(0f), Vector3.one * 0.012f, PrimitiveType.Sphere, homeFruitStalk, layer));
            }

            // A bunch of grapes tapering from the stalk to its tip, always sized the same way.
            Random grapeSizes = new Random(7);
            // The bunch runs from the top near the centre out to the tip at x 0.18, about 3 cm
            // lower.
            Vector3 grapesTop = new Vector3(0.06f, 0.122f, -0.05f);
            Vector3 grapesTip = new Vector3(0.18f, 0.093f, -0.1f);
            Shadowless("GrapeStalk", grapesTop + new Vector3(-0.012f, 0.012f, 0.004f), new Vector3(0.005f, 0.016f, 0.005f), PrimitiveType.Cylinder, homeFruitStalk).transform.localRotation = Quaternion.Euler(0f, 0f, 60f);
            // Five rings at along 0, 0.25, 0.5, 0.75 and 1. The radius shrinks from 0.032 to
            // 0.0112. The counts round to 6, 5, 4, 3 and 2 grapes.
            for (int ring = 0; ring < 5; ring++)
            {
                float along = ring / 4f;
                // The centre line drops an extra 0.012·along², so the tip hangs 0.012 below the
                // straight line.
                Vector3 ringCentre = Vector3.Lerp(grapesTop, grapesTip, along) + Vector3.down * (0.012f * along * along);
                float ringRadius = 0.032f * (1f - 0.65f * along);
                int grapeCount = Mathf.Max(1, Mathf.RoundToInt(6f * (1f - 0.7f * along)));
                for (int grape = 0; grape < grapeCount; grape++)
                {
                    // Adding ring·0.5 shifts each ring by half a step, so grapes in neighbouring
                    // rings do not line up.
                    float angle = (grape + ring * 0.5f) * Mathf.PI * 2f / grapeCount;
                    Vector3 offset = new Vector3(0f, Mathf.Cos(angle) * ringRadius * 0.8f, Mathf.Sin(angle) * ringRadius);
                    if (grapeCount == 1)
                    {
                        offset = Vector3.zero;
                    }
                    // Sizes come from the seeded generator in draw order. Adding or removing a
                    // grape changes the size of every grape built after it.
                    float size = 0.024f + (float)grapeSizes.NextDouble() * 0.005f;
                    Shadowless("Grape", ringCentre + offset, new Vector3(size, size * 1.1f, size), PrimitiveType.Sphere, homeGrape);
                }
            }
        }

        private void TableFlowers(GameObject g, int layer)
        {
            // The vase is stacked bottom-up, from a foot at 0.006 to a lip at 0.195. The dark
            // mouth disc at 0.2 closes the opening.
            NoShadow(Round(g, "VaseFoot", new Vector3(0f, 0.006f, 0f), new Vector3(0.075f, 0.006f, 0.075f), PrimitiveType.Cylinder, homeVase, layer));
            NoShadow(Round(g, "VaseBelly", new Vector3(0f, 0.068f, 0f), new Vector3(0.13f, 0.125f, 0.13f), PrimitiveType.Sphere, homeVase, layer));
            NoShadow(Round(g, "VaseShoulder", new Vector3(0f, 0.12f, 0f), new Vector3(0.085f, 0.03f, 0.085f), PrimitiveType.Sphere, homeVase, layer));
            NoShadow(Round(g, "VaseNeck", new Vector3(0f, 0.16f, 0f), new Vector3(0.048f, 0.035f, 0.048f), PrimitiveType.Cylinder, homeVase, layer));
            NoShadow(Round(g, "VaseLip", new Vector3(0f, 0.195f, 0f), new Vector3(0.064f, 0.006f, 0.064f), PrimitiveType.Cylinder, homeVase, layer));
            NoShadow(Round(g, "VaseMouth", new Vector3(0f, 0.2f, 0f), new Vector3(0.04f, 0.002f, 0.04f), PrimitiveType.Cylinder, homeBlack, layer));

            // Each stem: direction around the vase, lean away from upright, length, pink or cream.
            Vector3 stemBase = new Vector3(0f, 0.19f, 0f);
            (float Around, float Lean, float Length, bool Pink)[] stems =
            {
                (0f, 6f, 0.25f, true),
                (75f, 22f, 0.21f, false),
                (150f, 17f, 0.23f, true),
                (220f, 25f, 0.18f, false),
                (295f, 15f, 0.22f, true),
            };
            // All stems start from stemBase at y 0.19, inside the neck, and spread out from there.
            for (int stemIndex = 0; stemIndex < stems.Length; stemIndex++)
            {
                (float around, float lean, float length, bool pink) = stems[stemIndex];
                float aroundRad = around * Mathf.Deg2Rad;
                float leanRad = lean * Mathf.Deg2Rad;
                // This is a direction on the unit sphere: lean from vertical, turned around y by
                // around. For (75, 22) it gives about (0.097, 0.927, 0.362).
                Vector3 direction = new Vector3(Mathf.Sin(leanRad) * Mathf.Cos(aroundRad), Mathf.Cos(leanRad), Mathf.Sin(leanRad) * Mathf.Sin(aroundRad));
                Quaternion tilt = Quaternion.FromToRotation(Vector3.up, direction);

                // The cylinder is centred half a length along the direction with a y scale of
                // length/2. After the tilt, it runs from stemBase to the flower.
                GameObject stem = Round(g, "Stem", stemBase + direction * (length / 2f), new Vector3(0.007f, length / 2f, 0.007f), PrimitiveType.Cylinder, homeStem, layer);
                stem.transform.localRotation = tilt;
                NoShadow(stem);

                // Only stems 1 and 3 get a leaf. It sits 45 percent up the stem, pushed 0.025
                // sideways in the stem's own frame.
                if (stemIndex % 2 == 1)
                {
                    GameObject leaf = Round(g, "Leaf", stemBase + direction * (length * 0.45f) + tilt * new Vector3(0.025f, 0f, 0f), new Vector3(0.055f, 0.006f, 0.022f), PrimitiveType.Sphere, homeLeaf, layer);
                    leaf.transform.localRotation = tilt * Quaternion.Euler(0f, 0f, 30f);
                    NoShadow(leaf);
                }

                // The head is a bare GameObject given the layer and parented with
                // worldPositionStays false, so its localPosition is relative to the vase group.
                GameObject flower = new GameObject("Flower");
                flower.layer = layer;
                flower.transform.SetParent(g.transform, false);
                flower.transform.localPosition = stemBase + direction * length;
                // The horizontal part is scaled by 1.6 before normalising, so heads tip further
                // than their stems. A 25 degree stem gives a head at about 37 degrees.
                Vector3 facing = new Vector3(direction.x * 1.6f, direction.y, direction.z * 1.6f).normalized;
                flower.transform.localRotation = Quaternion.FromToRotation(Vector3.up, facing);
                NoShadow(Round(flower, "Middle", new Vector3(0f, 0.004f, 0f), new Vector3(0.022f, 0.012f, 0.022f), PrimitiveType.Sphere, homeToyC, layer));
                NoShadow(Round(flower, "Base", new Vector3(0f, -0.008f, 0f), new Vector3(0.018f, 0.014f, 0.018f), PrimitiveType.Sphere, homeStem, layer));

                // Pink flowers get six wider petals; cream ones get eight narrower ones.
                int petalCount = pink ? 6 : 8;
                for (int petalIndex = 0; petalIndex < petalCount; petalIndex++)
                {
                    // The stemIndex·0.3 offset turns each flower's petal ring a little, so
                    // neighbouring heads do not match.
                    float angle = (petalIndex + stemIndex * 0.3f) * 360f / petalCount;
                    Vector3 petalAt = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad)) * 0.022f;
                    Vector3 petalScale = pink ? new Vector3(0.042f, 0.007f, 0.026f) : new Vector3(0.04f, 0.006f, 0.017f);
                    GameObject petal = Round(flower, "Petal", petalAt, petalScale, PrimitiveType.Sphere, pink ? homePetalPink : homePetalCream, layer);
                    // The -angle yaw points the petal's long x axis along petalAt. The 18 degree
                    // roll, applied first, raises its outer end so the petals cup upward.
                    petal.transform.localRotation = Quaternion.Euler(0f, -angle, 0f) * Quaternion.Euler(0f, 0f, 18f);
                    NoShadow(petal);
                }
            }

            // This petal lies on the table, 3 mm above the vase group's base, apart from the
            // flowers.
            GameObject fallenPetal = Round(g, "FallenPetal", new Vector3(0.13f, 0.003f, 0.06f), new Vector3(0.04f, 0.004f, 0.025f), PrimitiveType.Sphere, homePetalPink, layer);
            fallenPetal.transform.localRotation = Quaternion.Euler(0f, 35f, 0f);
            NoShadow(fallenPetal);
        }

        private void HomeChair(GameObject g, int layer)
        {
            // The seat is the only chair piece passed true. Its upper face is at 0.47.
            Block(g, "Seat", new Vector3(0f, 0.45f, 0f), new Vector3(CalendarWidth, 0.04f, SmallChairWidth), homeOak, layer, true);
            foreach (float legX in new[] { -0.19f, 0.19f })
            {
                foreach (float legZ in new[] { -0.18f, 0.18f })
                {
                    // The legs are 0.43 tall and centred at 0.215, so they reach the seat's
                    // underside at 0.43.
                    NoShadow(Block(g, "Leg", new Vector3(legX, 0.215f, legZ), new Vector3(0.035f, 0.43f, 0.035f), homeOak, layer, false));
                }
            }
            foreach (float postX in new[] { -0.19f, 0.19f })
            {
                // The back posts run from 0.47 to 0.93, starting at the seat's upper face at the
                // back edge z -0.19.
                NoShadow(Block(g, "BackPost", new Vector3(postX, 0.7f, -0.19f), new Vector3(0.035f, 0.46f, 0.035f), homeOak, layer, false));
            }
            // The rail spans y 0.80 to 0.92, between the tops of the two posts.
            NoShadow(Block(g, "BackRail", new Vector3(0f, 0.86f, -0.19f), new Vector3(SmallChairWidth, 0.12f, 0.025f), homeOak, layer, false));
        }

        private void DoubleBed(GameObject g, int layer)
        {
            // DoubleBed and SingleBed differ only in the numbers and materials they pass to Bed.
            Bed(g, 1.6f, 2.1f, 1.15f, homeDuvet, homeRugA, 2, true, false, layer);
        }

        /// <summary>
        /// The caller chooses the cover. throwOver and teddy pass through unchanged, so omitting
        /// them sends null and false to Bed.
        /// </summary>
        private void SingleBed(GameObject g, Material cover, int layer, Material throwOver = null, bool teddy = false)
        {
            Bed(g, 1f, 2.05f, 0.95f, cover, throwOver, 1, false, teddy, layer);
        }
    }
}
