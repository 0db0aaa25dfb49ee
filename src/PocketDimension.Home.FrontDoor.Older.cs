/*
 * Builds a backpack model and a lit glowstick out of primitive parts, and runs a home's front-door
 * event through to darkness. HomeEventLook sets the lookingAt flags and cursor tip for whatever
 * the player aims at in their home cell, and HandleHomeInteract consumes those flags on the
 * interact key. Opening the door records the cell in homeDoorOpened, which gates every later look,
 * and starts FrontDoorOpens; that chains Swing and Wait legs and ends in GoDark, which fades the
 * windows, lamps and lights. HomeEventAlreadyHappened applies the same dark end state at once, and
 * GoBlack goes further by also putting out the glowstick.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    /// <summary>
    /// The bag's own room — a world carried on your back.
    /// </summary>
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>The pack you look into: canvas walls and lining, a strapped lid, pockets, webbing and harness.</summary>
        void Backpack(GameObject root, int layer)
        {
            // Called before any part is built, since every part below takes one of the pack or
            // home material fields.
            EnsureBedroomMaterials();
            var pack = new GameObject("Pack") { layer = layer };
            pack.transform.SetParent(root.transform, false);
            // Every part is parented under this object, so this small tilt leans the whole pack.
            pack.transform.localRotation = Quaternion.Euler(-4f, 0f, 3f);
            // Half the outer footprint of 0.22 by 0.15, the same as the Bottom slab; the walls and
            // rim are placed inward from these half sizes.
            float halfWide = 0.11f;
            float halfDeep = 0.075f;

            // Slab positions are centres and sizes are full extents, so a 0.008 thick slab centred
            // at 0.004 rests on y = 0.
            Slab("Bottom", new Vector3(0f, 0.004f, 0f), new Vector3(0.22f, 0.008f, 0.15f), packCanvas, 0f, 0f, 0f, null);
            Slab("BottomLining", new Vector3(0f, 0.009f, 0f), new Vector3(0.204f, 0.002f, 0.134f), packLining, 0f, 0f, 0f, null);
            foreach (float side in new[] { -1f, 1f })
            {
                Slab(side > 0f ? "Front" : "Back", new Vector3(0f, 0.2f, side * (halfDeep - 0.004f)), new Vector3(0.22f, 0.4f, 0.008f), packCanvas, 0f, 0f, 0f, null);
                // The wall's inner face is at 0.075 - 0.008 = 0.067, so this 0.002 lining centred
                // at 0.066 spans 0.065 to 0.067 and sits flush against it.
                Slab("Lining", new Vector3(0f, 0.2f, side * (halfDeep - 0.008f - 0.001f)), new Vector3(0.204f, 0.392f, 0.002f), packLining, 0f, 0f, 0f, null);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                Slab("Side", new Vector3(side * (halfWide - 0.004f), 0.2f, 0f), new Vector3(0.008f, 0.4f, 0.15f), packCanvas, 0f, 0f, 0f, null);
                Slab("Lining", new Vector3(side * (halfWide - 0.008f - 0.001f), 0.2f, 0f), new Vector3(0.002f, 0.392f, 0.134f), packLining, 0f, 0f, 0f, null);
            }
            // Rotating 90 about X lays the cylinder's length along Z, so the 0.15 tube runs the
            // full depth of the bottom side edge.
            foreach (float side in new[] { -1f, 1f })
                Tube("Corner", new Vector3(side * (halfWide - 0.012f), 0.014f, 0f), 0.016f, 0.15f, packCanvas, new Vector3(90f, 0f, 0f));
            Slab("Base", new Vector3(0f, 0.022f, 0f), new Vector3(0.226f, 0.04f, 0.156f), packWebbing, 0f, 0f, 0f, null);
            foreach (float x in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -1f, 1f })
                {
                    // Four vertical edge tubes, each 0.38 long and centred at 0.21, spanning y
                    // 0.02 to 0.40 up to the rim.
                    Tube("Edge", new Vector3(x * (halfWide - 0.0077f), 0.21f, z * (halfDeep - 0.0077f)), 0.014f, 0.38f, packCanvas, Vector3.zero);
                    // The scale is a diameter of 2 × 0.017, matching the rim tubes' radius, so
                    // each sphere rounds off a rim corner joint.
                    NoShadow(Round(pack, "RimCorner", new Vector3(x * (halfWide - 0.0068f), 0.396f, z * (halfDeep - 0.0068f)), Vector3.one * 0.017f * 2f, PrimitiveType.Sphere, packCanvas, layer));
                }
            }
            foreach (float z in new[] { -1f, 1f })
                Tube("Rim", new Vector3(0f, 0.396f, z * (halfDeep - 0.0068f)), 0.017f, 0.2064f, packCanvas, new Vector3(0f, 0f, 90f));
            foreach (float x in new[] { -1f, 1f })
                Tube("Rim", new Vector3(x * (halfWide - 0.0068f), 0.396f, 0f), 0.017f, 0.1364f, packCanvas, new Vector3(90f, 0f, 0f));

            // the collar above the rim, leaning out
            foreach (float z in new[] { -1f, 1f })
            {
                // The tilt sign follows the side (z × 11 about X here, -x × 11 about Z below), so
                // each collar panel's top tips away from the opening.
                Slab("Collar", new Vector3(0f, 0.429f, z * (halfDeep + 0.012f)), new Vector3(0.21f, 0.07f, 0.0056f), packCanvas, z * 11f, 0f, 0f, null);
                // Moved 0.0048 back toward the opening so the lining lies on the inner face of the
                // tilted collar panel.
                Slab("CollarLining", new Vector3(0f, 0.429f, z * (halfDeep + 0.012f - 0.0048f)), new Vector3(0.2f, 0.06f, 0.002f), packLining, z * 11f, 0f, 0f, null);
            }
            foreach (float x in new[] { -1f, 1f })
            {
                Slab("Collar", new Vector3(x * (halfWide + 0.012f), 0.429f, 0f), new Vector3(0.0056f, 0.07f, 0.14f), packCanvas, 0f, 0f, -x * 11f, null);
                Slab("CollarLining", new Vector3(x * (halfWide + 0.012f - 0.0048f), 0.429f, 0f), new Vector3(0.002f, 0.06f, 0.13f), packLining, 0f, 0f, -x * 11f, null);
            }

            // Just above the collar centre at 0.429, so the cord ring sits around the collar's
            // top.
            float cordY = 0.46f;
            foreach (float z in new[] { -1f, 1f })
                Tube("Drawcord", new Vector3(0f, cordY, z * (halfDeep + 0.032f)), 0.0035f, 0.25f, packWebbing, new Vector3(0f, 0f, 90f));
            foreach (float x in new[] { -1f, 1f })
                Tube("Drawcord", new Vector3(x * (halfWide + 0.032f), cordY, 0f), 0.0035f, 0.18f, packWebbing, new Vector3(90f, 0f, 0f));
            // Two loose ends and a lock hang below the cord on the front face, slightly angled in
            // opposite directions.
            Tube("CordEnd", new Vector3(0.02f, cordY - 0.04f, halfDeep + 0.036f), 0.003f, 0.08f, packWebbing, new Vector3(0f, 0f, 8f));
            Tube("CordEnd", new Vector3(0.032f, cordY - 0.035f, halfDeep + 0.036f), 0.003f, 0.07f, packWebbing, new Vector3(0f, 0f, -6f));
            Slab("CordLock", new Vector3(0.026f, cordY - 0.065f, halfDeep + 0.038f), new Vector3(0.016f, 0.022f, 0.012f), packWebbing, 0f, 0f, 0f, null);

            // the lid, thrown back over the rear wall
            var lid = new GameObject("Lid") { layer = layer };
            lid.transform.SetParent(pack.transform, false);
            lid.transform.localPosition = new Vector3(0f, 0.396f, -halfDeep);
            // At 112 degrees about X, the lid's local +Z (along which its parts extend from the
            // hinge) points mostly down and slightly back, so the lid hangs over the rear wall.
            lid.transform.localRotation = Quaternion.Euler(112f, 0f, 0f);
            Slab("Lid", new Vector3(0f, 0.0175f, 0.085f), new Vector3(0.236f, 0.035f, 0.17f), packCanvas, 0f, 0f, 0f, lid);
            // Made with Round directly because Tube always parents to the pack; the Y scale of
            // 0.118 gives a 0.236 cylinder, the lid's width, laid along X at the lid's far edge.
            GameObject lidEdge = Round(lid, "LidEdge", new Vector3(0f, 0.0175f, 0.17f), new Vector3(0.035f, 0.118f, 0.035f), PrimitiveType.Cylinder, packCanvas, layer);
            lidEdge.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(lidEdge);
            Slab("LidZip", new Vector3(0f, 0.036f, 0.085f), new Vector3(0.19f, 0.002f, 0.005f), packWebbing, 0f, 0f, 0f, lid);
            Slab("LidPull", new Vector3(0.08f, 0.037f, 0.097f), new Vector3(0.007f, 0.003f, 0.02f), homeSteel, 0f, 0f, 0f, lid);
            foreach (float x in new[] { -0.065f, 0.065f })
            {
                // Placed past the lid's 0.17 edge, so the straps and buckles dangle beyond it.
                Slab("LidStrap", new Vector3(x, 0.0175f, 0.22f), new Vector3(0.022f, 0.004f, 0.1f), packWebbing, 14f, 0f, 0f, lid);
                Slab("LidBuckle", new Vector3(x, 0.0055f, 0.27f), new Vector3(0.03f, 0.008f, 0.024f), packWebbing, 14f, 0f, 0f, lid);
            }

            // the front pocket and its webbing
            float front = halfDeep + 0.025f;
            // The height of 0.205 centred at 0.1375 spans y 0.035 to 0.24.
            Slab("FrontPocket", new Vector3(0f, 0.1375f, halfDeep + 0.0125f), new Vector3(0.19f, 0.205f, 0.025f), packCanvas, 0f, 0f, 0f, null);
            Slab("PocketFlap", new Vector3(0f, 0.22f, front + 0.003f), new Vector3(0.194f, 0.06f, 0.008f), packCanvas, -6f, 0f, 0f, null);
            Slab("FlapEdge", new Vector3(0f, 0.19f, front + 0.006f), new Vector3(0.192f, 0.004f, 0.008f), packWebbing, 0f, 0f, 0f, null);
            // Rows at y 0.065, 0.11 and 0.155.
            for (int row = 0; row < 3; row++)
            {
                float y = 0.065f + row * 0.045f;
                Slab("Webbing", new Vector3(0f, y, front + 0.002f), new Vector3(0.186f, 0.018f, 0.004f), packWebbing, 0f, 0f, 0f, null);
                // The loop runs inclusive of 5, giving six tacks 0.0372 apart from -0.093 to
                // 0.093, so the outer two land on the row's ends.
                for (int tack = 0; tack <= 5; tack++)
                    Slab("Tack", new Vector3(-0.093f + tack * 0.186f / 5f, y, front + 0.0045f), new Vector3(0.003f, 0.02f, 0.002f), packCanvas, 0f, 0f, 0f, null);
            }
            foreach (float x in new[] { -0.05f, 0.05f })
            {
                Slab("FrontStrap", new Vector3(x, 0.1675f, front + 0.007f), new Vector3(0.02f, 0.225f, 0.004f), packWebbing, 0f, 0f, 0f, null);
                Slab("FrontBuckle", new Vector3(x, 0.165f, front + 0.011f), new Vector3(0.03f, 0.03f, 0.008f), packWebbing, 0f, 0f, 0f, null);
                Slab("BuckleBar", new Vector3(x, 0.165f, front + 0.0155f), new Vector3(0.024f, 0.004f, 0.002f), homeSteel, 0f, 0f, 0f, null);
            }
            // These two rows sit on the pack wall itself, above the pocket's top at 0.24.
            foreach (float y in new[] { 0.285f, 0.33f })
                Slab("Webbing", new Vector3(0f, y, halfDeep + 0.003f), new Vector3(0.17f, 0.016f, 0.004f), packWebbing, 0f, 0f, 0f, null);

            // side pockets and compression straps
            foreach (float side in new[] { -1f, 1f })
            {
                // A pocket 0.044 wide centred 0.022 outside the wall spans from the wall face
                // outward.
                float pocketX = side * (halfWide + 0.022f);
                Slab("SidePocket", new Vector3(pocketX, 0.11f, 0.005f), new Vector3(0.044f, 0.18f, 0.12f), packCanvas, 0f, 0f, 0f, null);
                Slab("SideFlap", new Vector3(side * (halfWide + 0.026f), 0.19f, 0.005f), new Vector3(0.05f, 0.04f, 0.124f), packCanvas, 0f, 0f, -side * 6f, null);
                Slab("SideStrap", new Vector3(side * (halfWide + 0.047f), 0.13f, 0.005f), new Vector3(0.004f, 0.16f, 0.018f), packWebbing, 0f, 0f, 0f, null);
                Slab("SideBuckle", new Vector3(side * (halfWide + 0.05f), 0.16f, 0.005f), new Vector3(0.006f, 0.026f, 0.026f), packWebbing, 0f, 0f, 0f, null);
                Slab("Compression", new Vector3(side * (halfWide + 0.002f), 0.3f, 0f), new Vector3(0.006f, 0.02f, 0.154f), packWebbing, 0f, 0f, 0f, null);
                Slab("CompressionBuckle", new Vector3(side * (halfWide + 0.006f), 0.3f, halfDeep * 0.4f), new Vector3(0.006f, 0.026f, 0.03f), packWebbing, 0f, 0f, 0f, null);
            }

            // the harness at the back
            Tube("Handle", new Vector3(0f, 0.39f, -halfDeep - 0.012f), 0.006f, 0.06f, packWebbing, new Vector3(0f, 0f, 90f));
            Slab("BackPad", new Vector3(0f, 0.22f, -halfDeep - 0.008f), new Vector3(0.18f, 0.24f, 0.014f), packCanvas, 0f, 0f, 0f, null);
            foreach (float side in new[] { -1f, 1f })
            {
                float strapX = side * 0.05f;
                // The Z tilt is mirrored by side, so the two shoulder straps splay symmetrically.
                Slab("Shoulder", new Vector3(strapX, 0.248f, -halfDeep - 0.03f), new Vector3(0.05f, 0.248f, 0.022f), packCanvas, -6f, 0f, side * 3f, null);
                Slab("ShoulderEdge", new Vector3(strapX, 0.248f, -halfDeep - 0.042f), new Vector3(0.054f, 0.248f, 0.004f), packWebbing, -6f, 0f, side * 3f, null);
                Slab("ShoulderWebbing", new Vector3(strapX + side * 0.01f, 0.08f, -halfDeep - 0.04f), new Vector3(0.02f, 0.13f, 0.004f), packWebbing, 0f, 0f, side * 10f, null);
                Slab("Adjuster", new Vector3(strapX + side * 0.014f, 0.108f, -halfDeep - 0.044f), new Vector3(0.028f, 0.02f, 0.008f), packWebbing, 0f, 0f, 0f, null);
                // The hip belt wings are yawed ±25 degrees, mirrored, to wrap forward around the
                // wearer.
                Slab("HipBelt", new Vector3(side * (halfWide - 0.01f), 0.012f, -halfDeep - 0.05f), new Vector3(0.1f, 0.022f, 0.06f), packCanvas, 0f, -side * 25f, 0f, null);
                Slab("HipBeltEdge", new Vector3(side * (halfWide + 0.02f), 0.013f, -halfDeep - 0.07f), new Vector3(0.06f, 0.024f, 0.008f), packWebbing, 0f, -side * 25f, 0f, null);
            }
            // A single buckle, on the +X side only, at a fixed 30 degree yaw.
            Slab("HipBuckle", new Vector3(halfWide + 0.08f, 0.01f, -halfDeep - 0.1f), new Vector3(0.036f, 0.012f, 0.03f), packWebbing, 0f, 30f, 0f, null);

            // A null parent means the pack; the full size goes to Round as scale, and the rotation
            // is applied afterwards about the part's own centre.
            void Slab(string name, Vector3 at, Vector3 size, Material material, float rx, float ry, float rz, GameObject parent)
            {
                GameObject part = Round(parent != null ? parent : pack, name, at, size, PrimitiveType.Cube, material, layer);
                part.transform.localRotation = Quaternion.Euler(rx, ry, rz);
                NoShadow(part);
            }

            // Unity's cylinder primitive is 2 units tall and 1 across, so a Y scale of length ×
            // 0.5 and an XZ scale of radius × 2 give the stated size; for example, an Edge tube
            // with radius 0.014 and length 0.38 gets a scale of (0.028, 0.19, 0.028).
            void Tube(string name, Vector3 at, float radius, float length, Material material, Vector3 euler)
            {
                GameObject part = Round(pack, name, at, new Vector3(radius * 2f, length * 0.5f, radius * 2f), PrimitiveType.Cylinder, material, layer);
                part.transform.localRotation = Quaternion.Euler(euler);
                NoShadow(part);
            }
        }

        /// <summary>A lit glowstick lying on its side: tube, metal caps, a loop, and its green light.</summary>
        void Glowstick(GameObject g, int layer)
        {
            EnsureBedroomMaterials();
            // A Y scale of 0.0525 gives a 0.105 long tube 0.018 across; centred at y 0.009 and
            // turned 90 about Z, it lies along X resting on the ground.
            GameObject tube = Round(g, "Glowstick", new Vector3(0f, 0.009f, 0f), new Vector3(0.018f, 0.0525f, 0.018f), PrimitiveType.Cylinder, glowOn, layer);
            tube.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            NoShadow(tube);
            foreach (float end in new[] { -1f, 1f })
            {
                // The tube ends at ±0.0525, so a 0.01 cap centred at 0.0565 overlaps the end
                // slightly and is a little wider to read as a sleeve.
                GameObject cap = Round(g, "Cap", new Vector3(end * 0.0565f, 0.009f, 0f), new Vector3(0.0198f, 0.005f, 0.0198f), PrimitiveType.Cylinder, glowCap, layer);
                cap.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                NoShadow(cap);
            }
            // A flat disc just past the +X cap, almost on the ground.
            NoShadow(Round(g, "Loop", new Vector3(0.0665f, 0.002f, 0f), new Vector3(0.016f, 0.002f, 0.016f), PrimitiveType.Cylinder, glowCap, layer));

            var lightObject = new GameObject("GlowLight") { layer = layer };
            lightObject.transform.SetParent(g.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.08f, 0.02f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 1f, 0.4f);
            light.shadows = LightShadows.None;
            light.range = 2.6f;
            // The HDRP light data is what carries the intensity here, in lumens, and its range is
            // set to the same 2.6 as the Light.
            HDAdditionalLightData hd = lightObject.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(45f, LightUnit.Lumen);
            hd.range = 2.6f;
            // Recording the light and tube renderer on the home being built is what lets
            // SetGlowstick reach them later; with no homeBuilding, nothing is recorded.
            if (homeBuilding != null)
                homeBuilding.Glowstick = (light, tube.GetComponent<Renderer>());
        }

        /// <summary>
        /// Enables or disables the stored light and swaps the tube between glowOn and glowOff,
        /// skipping either part if it is null.
        /// </summary>
        void SetGlowstick(Home home, bool on)
        {
            (Light light, Renderer tube) = home.Glowstick;
            if (light != null) light.enabled = on;
            if (tube != null) tube.sharedMaterial = on ? glowOn : glowOff;
        }

        /// <summary>
        /// Any negative hideCell means the player is not hiding.
        /// </summary>
        bool Hiding => hideCell >= 0;

        /// <summary>
        /// Returns true once it has claimed the collider, having set one lookingAt flag and the
        /// cursor tip, and false when the collider is none of the home's interactables.
        /// </summary>
        bool HomeEventLook(PlayerControllerB player, Collider looked)
        {
            // A player outside any home cell, or in a cell with no built home, gets false at once.
            int cell = HomeAt(player.transform.position);
            if (cell < 0 || !homes.TryGetValue(cell, out Home home)) return false;

            if (home.FrontDoor.Contains(looked))
            {
                // The door is still claimed after it opens, but with the flag off and a blank tip,
                // so it offers nothing.
                lookingAtFrontDoor = !homeDoorOpened.Contains(cell);
                player.cursorTip.text = lookingAtFrontDoor ? $"Open the front door : [{InteractKey()}]" : "";
                return true;
            }
            // Only the front door can be looked at until this cell's door has been opened.
            if (!homeDoorOpened.Contains(cell)) return false;

            // The doorway is offered only while the home is Passed or Hunted.
            if ((home.Passed || home.Hunted) && home.Doorway != null && looked == home.Doorway)
            {
                lookingAtDoorway = true;
                player.cursorTip.text = $"Go through : [{InteractKey()}]";
                return true;
            }
            for (int i = 0; i < home.Wardrobes.Count; i++)
            {
                if (!home.Wardrobes[i].Colliders.Contains(looked)) continue;
                // During a hunt, wardrobes still claim the look but clear the index and the tip,
                // so hiding cannot start.
                if (home.Hunted)
                {
                    lookingAtWardrobe = -1;
                    player.cursorTip.text = "";
                    return true;
                }
                lookingAtWardrobe = i;
                player.cursorTip.text = $"Hide : [{InteractKey()}]";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Precedence is hiding, then front door, then doorway, then wardrobe; each flag is cleared
        /// before it is acted on, so one press acts once.
        /// </summary>
        bool HandleHomeInteract(PlayerControllerB player)
        {
            // While hiding, any interact press comes out, whatever is being looked at.
            if (Hiding)
            {
                ComeOutOfHiding(player);
                return true;
            }
            if (lookingAtFrontDoor)
            {
                lookingAtFrontDoor = false;
                int c = HomeAt(player.transform.position);
                // The cell is recomputed at press time; if the door is already open or the player
                // is busy in a special animation, the press is consumed without opening.
                if (c < 0 || homeDoorOpened.Contains(c) || player.inSpecialInteractAnimation) return true;
                // The door opens locally first; a host then relays the event, while a client sends
                // it to the host.
                OpenFrontDoor(c);
                if (IsRoomHost)
                    RelayEvent(RoomMessage.HomeDoor, (ulong)c, ulong.MaxValue);
                else
                    SendToHost(RoomMessage.HomeDoor, (ulong)c);
                return true;
            }
            if (lookingAtDoorway)
            {
                lookingAtDoorway = false;
                GoThroughDoorway(player);
                return true;
            }
            if (lookingAtWardrobe >= 0)
            {
                // The index is copied before it is reset to -1, which is the value GoIntoHiding
                // receives.
                int w = lookingAtWardrobe;
                lookingAtWardrobe = -1;
                GoIntoHiding(player, w);
                return true;
            }
            return false;
        }

        void OpenFrontDoor(int cell)
        {
            // Only cells 0 to 7 are accepted, and HashSet.Add returns false for a cell already
            // open, so a repeated call does nothing.
            if (cell < 0 || cell >= 8 || !homeDoorOpened.Add(cell)) return;
            // Records when darkness is due; GoDark later overwrites this with the actual time.
            homeDarkAt[cell] = Time.time + DoorTakes;

            doomed = goingIntoHiding = false;

            // Without a built home or hinge here, only the state above is recorded and no
            // animation runs.
            if (homes.TryGetValue(cell, out Home home) && home.FrontHinge != null)
                StartCoroutine(FrontDoorOpens(home, cell));
        }

        /// <summary>
        /// The door: a creak and a few degrees, a wait on the jam, a second creak, then it swings
        /// wide and slams, settles, and the home goes dark.
        /// </summary>
        IEnumerator FrontDoorOpens(Home home, int cell)
        {
            Transform hinge = home.FrontHinge;
            if (hinge == null) yield break;
            // Generated clips are made on first use and cached in their fields.
            if (creakClip == null) creakClip = MakeCreak(1, 4.6f);
            if (creakShortClip == null) creakShortClip = MakeCreak(2, 1.6f);
            if (slamClip == null) slamClip = MakeSlam();
            Vector3 stand = hinge.position + Vector3.up * 1.4f;

            AudioClip opening = doorCreakClip != null ? doorCreakClip : creakClip;
            // With a recorded creak, the first leg lasts the clip length minus 0.2, clamped to 1.5
            // to 6 seconds (a 3 s clip gives 2.8 s, a 0.5 s clip gives 1.5 s); otherwise it lasts
            // 4.5 s.
            float takes = doorCreakClip != null ? Mathf.Clamp(doorCreakClip.length - 0.2f, 1.5f, 6f) : 4.5f;
            PlayHomeSound(stand, opening, 0.90f, 1f, 16f);

            // The shape adds a shudder of sin(k × 23) × 0.25 × (1 - k) degrees, at most a quarter
            // degree, fading to none as the leg ends.
            yield return StartCoroutine(Swing(hinge, 0f, 9f, takes, (k, a) => a + Mathf.Sin(k * 23f) * 0.25f * (1f - k)));
            yield return StartCoroutine(Wait(2.2f));
            if (doorCreakClip != null)
                PlayHomeSoundFor(stand, doorCreakClip, 0.75f, 0.85f, 16f, 1.6f);
            else
                PlayHomeSound(stand, creakShortClip, 0.80f, 0.92f, 16f);
            // The door creeps from 9 to 15 degrees over StrandedAfter seconds.
            yield return StartCoroutine(Swing(hinge, 9f, 15f, StrandedAfter, null));
            yield return StartCoroutine(Wait(0.9f));
            // This shape discards the smoothstep for a k × k ease-in, so the door accelerates into
            // the slam; at k = 0.5 it stands at 15 + 89 × 0.25 = 37.25 degrees.
            yield return StartCoroutine(Swing(hinge, 15f, 104f, 1.1f, (k, a) => Mathf.Lerp(15f, 104f, k * k)));
            // Swing exits quietly when the hinge is destroyed, so it is checked again before the
            // slam sound plays.
            if (hinge == null) yield break;
            PlayHomeSound(stand, slamClip, 1f, 1f, 30f);
            // A rebound to 99 and a settle at 101; 101 is also the angle HomeEventAlreadyHappened
            // sets.
            yield return StartCoroutine(Swing(hinge, 104f, 99f, 0.25f, null));
            yield return StartCoroutine(Swing(hinge, 99f, 101f, 0.3f, null));
            yield return StartCoroutine(GoDark(home, cell));
        }

        /// <summary>
        /// Adds each frame's deltaTime until the total reaches seconds; zero or negative seconds
        /// finish without yielding.
        /// </summary>
        static IEnumerator Wait(float seconds)
        {
            for (float time = 0f; time < seconds; time += Time.deltaTime) yield return null;
        }

        /// <summary>One leg of the door's swing, from one yaw to another, optionally reshaped.</summary>
        static IEnumerator Swing(Transform hinge, float from, float to, float seconds, System.Func<float, float, float> shape)
        {
            // k runs from 0 toward 1, the angle is smoothstep-eased, and shape receives k and the
            // eased angle and returns the final yaw. Time advances after each yield, so the first
            // frame shows k = 0, and the last line snaps to the target unless the hinge is gone.
            float time = 0f;
            while (time < seconds)
            {
                if (hinge == null) yield break;
                float k = time / seconds;
                float a = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, k));
                if (shape != null) a = shape(k, a);
                hinge.localRotation = Quaternion.Euler(0f, a, 0f);
                yield return null;
                time += Time.deltaTime;
            }
            if (hinge != null) hinge.localRotation = Quaternion.Euler(0f, to, 0f);
        }

        /// <summary>
        /// The dark, drawn from the door out: each window goes out at its own moment, each lamp
        /// switches off, and the lights fade with a flicker.
        /// </summary>
        IEnumerator GoDark(Home home, int cell)
        {
            if (home.Root == null) yield break;
            // Dark is set and the timestamp updated before anything fades, so the home counts as
            // dark from this moment.
            home.Dark = true;
            homeDarkAt[cell] = Time.time;
            StopClocks(home);
            // TheDark runs alongside this fade and is not awaited.
            StartCoroutine(TheDark(home, cell));
            PlayerControllerB local = WheelController.LocalPlayer;
            // The warning is shown only to a living local player standing in this very cell, and
            // only while visit is set.
            if (local != null && visit != null && !local.isPlayerDead
                && HomeAt(local.transform.position) == cell)
            {
                Plugin.Log.LogInfo("A presence is coming to the fabric home.");
                ShowHomeMessage("You feel a presence approaching. Hide.", PresenceColour,
                    local.cursorTip != null ? local.cursorTip.font : null, 4f);
            }

            if (powerDownClip == null) powerDownClip = MakePowerDown();
            if (home.FrontHinge != null)
                PlayHomeSound(home.FrontHinge.position + Vector3.up, powerDownClip, 0.9f, 1f, CellSize);
            // Windows go out at random times in 0 to 1.4 s and lamps in 0.3 to 2 s; a time of -1
            // marks each one done, so it fires once.
            var outAt = new List<float>();
            foreach (HomeWindow w in home.Windows) outAt.Add(Random.Range(0f, 1.4f));
            var lampOffAt = new List<float>();
            foreach (var lamp in home.Lamps) lampOffAt.Add(Random.Range(0.3f, 2f));

            bool glowsOut = false;
            const float takes = 3.9f;
            // Over 3.9 s the lights fade during the first 2.4 s by (time/2.4)², so at 1.2 s t =
            // 0.5 and the level is 0.75. Until t reaches 1, each frame has a 12% chance of
            // dropping to 20–70% of that level as a flicker.
            for (float time = 0f; time < takes; time += Time.deltaTime)
            {
                // Stops if the home's root has been destroyed mid-fade.
                if (home.Root == null) yield break;
                for (int i = 0; i < home.Windows.Count; i++)
                {
                    if (outAt[i] >= 0 && time >= outAt[i])
                    {
                        if (home.Windows[i] != null) home.Windows[i].GoOut(homeViewDead);
                        outAt[i] = -1f;
                    }
                }
                for (int i = 0; i < home.Lamps.Count; i++)
                {
                    if (lampOffAt[i] >= 0 && time >= lampOffAt[i])
                    {
                        SwitchOffLamp(home.Lamps[i]);
                        lampOffAt[i] = -1f;
                    }
                }
                float t = Mathf.Clamp01(time / 2.4f);
                float level = Mathf.Lerp(1f, 0f, t * t);
                if (t < 1f && Random.value < 0.12f) level *= Random.Range(0.2f, 0.7f);
                SetHomeLights(home, level);
                // Fires once, at t > 0.5, which is 1.2 s in, swapping every glow to the void
                // material.
                if (!glowsOut && t > 0.5f)
                {
                    glowsOut = true;
                    foreach ((Renderer glow, Material _) in home.Glows)
                        if (glow != null) glow.sharedMaterial = homeVoid;
                }
                yield return null;
            }
            // Leaves the lights exactly at zero, whatever the last frame's level was.
            SetHomeLights(home, 0f);
        }

        /// <summary>
        /// Disables the lamp's light and gives its bulb the material held in the tuple's third
        /// item; null parts are skipped.
        /// </summary>
        static void SwitchOffLamp((Light source, Renderer bulb, Material on) lamp)
        {
            if (lamp.source != null) lamp.source.enabled = false;
            if (lamp.bulb != null) lamp.bulb.sharedMaterial = lamp.on;
        }

        static void StopClocks(Home home)
        {
            foreach (AudioSource s in home.Clocks) if (s != null) s.Stop();
        }

        /// <summary>
        /// Each light is set to its own stored maximum times level, so a level of 0.5 halves every
        /// light; lights lacking either component are skipped.
        /// </summary>
        static void SetHomeLights(Home home,
            float level)
        {
            foreach ((Light source, HDAdditionalLightData hd, float max) in home.Lights)
                if (source != null && hd != null) hd.SetIntensity(max * level, LightUnit.Lumen);
        }

        /// <summary>Into a home whose door is already open: dark, windows gone.</summary>
        void HomeEventAlreadyHappened(Home home, int cell)
        {
            // The same end state as GoDark, applied at once: no sounds, no warning and no flicker,
            // with the door placed at its final 101 degrees.
            StartCoroutine(TheDark(home, cell));
            StopClocks(home);
            // Each deconstructed lamp is re-packed into a tuple for SwitchOffLamp.
            foreach ((Light source, Renderer bulb, Material on) in home.Lamps) SwitchOffLamp(((source, bulb, on)));
            if (home.FrontHinge != null) home.FrontHinge.localRotation = Quaternion.Euler(0f, 101f, 0f);
            home.Dark = true;
            foreach (HomeWindow w in home.Windows) if (w != null) w.GoOut(homeViewDead);
            foreach ((Renderer glow, Material _) in home.Glows) if (glow != null) glow.sharedMaterial = homeVoid;
            SetHomeLights(home, 0f);
        }

        /// <summary>
        /// Marks the home Black and goes beyond GoDark by also putting out the glowstick; windows
        /// and lamps are left as they are.
        /// </summary>
        void GoBlack(Home home)
        {
            home.Black = true;
            SetHomeLights(home, 0f);
            SetGlowstick(home, false);
            foreach ((Renderer glow, Material _) in home.Glows)
                if (glow != null) glow.sharedMaterial = homeVoid;
        }
    }
}
