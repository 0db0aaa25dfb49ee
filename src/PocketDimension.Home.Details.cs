/*
 * Fills a home with furniture under one root object, building every piece from boxes, rounded
 * primitives and rails placed in each piece's local space. BuildHomeFurniture creates a yawed
 * group per piece at a fixed floor spot and hands it to a builder such as Rug, Sofa, SideTable,
 * Bookcase or Counters, which fills it with parts. Small helpers like PanelFront, BrassKnob,
 * BarPull and Keyhole add detail to those pieces. The one Random passed in is drawn in call order
 * by Bookcase and the toy blocks, so the order of the calls fixes the layout for a given seed.
 * Pictures take their material from a shared counter, and lamps register with homeBuilding when it
 * is set.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Places every room's pieces at fixed positions relative to root, in the room's floor plan
    /// coordinates. The rng sequence is consumed by the first bookcase, the second, the nursery
    /// blocks, then the nursery shelf, in that order, so inserting any rng-drawing call earlier
    /// shifts all later results.
    /// </summary>
    void BuildHomeFurniture(
        GameObject root, Random rng, int layer, int cell)
    {
        // Most pieces stand on the floor, so the group is placed at height 0 and only x, z and yaw
        // vary.
        GameObject At(string name, float x, float z, float yaw) =>
            Group(root, name, new Vector3(x, 0f, z), yaw, layer);

        // These run before any builder, so whatever they prepare is in place when the pieces below
        // read the home materials.
        EnsureHomeFurnitureMaterials();
        EnsureWood();

        // ---- lounge, with the reading nook behind it ----------------------

        Rug(At("Rug", -8f, -5.6f, 0f), 3f, 2.4f, homeRugA, layer);
        Sofa(At("Sofa", -8f, -3.6f, 180f), 1.9f, layer);
        Sofa(At("Armchair", -10.6f, -5.6f, 90f), 0.9f, layer);
        CoffeeTable(At("CoffeeTable", -8f, -5.6f, 0f), layer);
        TvStand(At("Tv", -7.6f, -8.68f, 0f), layer);
        SideTable(At("SideTable", -6.55f, -3.5f, 180f), layer, true);
        Plant(At("Plant", -4.6f, -8.5f, 0f), 1.1f, layer);
        // The two bookcases sit 1.05 apart along x against the same wall, each drawing its books
        // from rng in turn.
        Bookcase(At("Bookcase", -11.3f, 8.76f, 180f), 1f, 1.9f, rng, layer);
        Bookcase(At("Bookcase", -10.25f, 8.76f, 180f), 1f, 1.9f, rng, layer);
        Sofa(At("ReadingChair", -6.4f, 7.2f, 200f), 0.9f, layer);
        SideTable(At("ReadingTable", -5.3f, 8.3f, 180f), layer, true);
        Rug(At("Rug", -7.2f, 6.8f, 0f), 2.4f, 2f, homeRugB, layer);
        Plant(At("Plant", -9.25f, 8.5f, 0f), 1.3f, layer);
        Picture(root, new Vector3(-11.92f, 1.6f, -2.6f), 90f, 0.9f, 0.6f, layer, true);
        Picture(root, new Vector3(-4.08f, 1.55f, -5.6f), -90f, 1.1f, 0.7f, layer, true);

        // ---- kitchen and bedroom: units along the wall, the table, the
        // double bed with a nightstand either side ---------------------------

        Counters(At("Counters", -0.5f, 8.925f, 180f), 6.8f, layer);
        HomeFridge(At("Fridge", 3.45f, 8.55f, 180f), layer);

        DiningTable(At("Table", 0f, 4.6f, 90f), layer);
        // The bed's nightstands below are placed at z 3.3 and 5.9, 1.3 either side of the bed's z
        // of 4.6.
        GameObject beds = At("Bed", 10.865f, 4.6f, -90f);
        DoubleBed(beds, layer);
        foreach (float z in new[] { 3.3f, 5.9f })
        {
            SideTable(At("Nightstand", 11.6f, z, -90f), layer, true);
        }
        Rug(At("Rug", 9.6f, 4.6f, 90f), 2.6f, 2.2f, homeRugB, layer);
        Drawers(At("Drawers", 4.4149995f, 6f, 90f), layer);
        // The wardrobe group is kept so the tape, glowstick and backpack are parented to it and
        // placed in its local space.
        GameObject wardrobe = At("Wardrobe", 9.6f, 8.615f, 180f);
        Wardrobe(wardrobe, layer);
        // The tape is added only when NoLore is false; the glowstick and backpack are added either
        // way.
        if (!NoLore)
        {
            BuildHomeTape(wardrobe, cell, 0.3f, layer);
        }
        Glowstick(Group(wardrobe, "Glowstick", new Vector3(-0.2f, 0f, 0.43f), 18f, layer), layer);
        Backpack(Group(wardrobe, "Backpack", new Vector3(0.72f, 0f, 0.02f), 10f, layer), layer);
        Picture(root, new Vector3(4.09f, 1.6f, 3.2f), 90f, 0.7f, 0.5f, layer, false);

        // ---- bathroom ----------------------------------------------------

        BathroomTiles(root, layer);
        Bathtub(At("Bath", -2f, -8.535f, 0f), layer);
        Toilet(At("Toilet", -3.605f, -5.4f, 90f), layer);
        Vanity(At("Basin", -0.33499998f, -4.2f, -90f), layer);
        // Built with Group rather than At so the mat can be lifted 0.008 off the floor.
        Rug(Group(root, "BathMat", new Vector3(-2f, 0.008f, -7.65f), 0f, layer), 0.9f, 0.55f, homeTowel, layer);

        // ---- guest room ----------------------------------------------------

        SingleBed(At("Bed", 4.5f, -7.8650002f, 0f), homeDuvet, layer, homeTowel, false);
        SideTable(At("Nightstand", 3.45f, -8.6f, 0f), layer, true);
        Wardrobe(At("Wardrobe", 0.385f, -3.6f, 90f), layer);
        Drawers(At("Drawers", 5.665f, -4.6f, -90f), layer);

        // ---- nursery: the bed, a toy box, blocks and a ball on the rug ------

        Rug(At("Rug", 3.2f, -5.2f, 0f), 2f, 1.6f, homeRugA, layer);
        SingleBed(At("Bed", 11.365f, -7.8650002f, 0f), homeToyB, layer, null, true);
        ToyBox(At("ToyBox", 8f, -8.55f, 0f), layer);
        Rug(At("Rug", 8.6f, -5.4f, 0f), 2.2f, 2.2f, homeToyC, layer);
        // Seven scattered blocks on the nursery rug, their x drawn in 8.2 to 9.4 and z in -5.8 to
        // -4.8. Colours cycle by i % 3, so blocks 0, 3 and 6 use homeToyA. Block 6 is raised 0.1
        // (one block height) so it rests on top of the others.
        for (int i = 0; i < 7; i++)
        {
            Material[] colours =
            {
                homeToyA, homeToyB, homeToyC
            };
            GameObject block = Block(
                root,
                "Block",
                new Vector3(
                    8.2f + (float)rng.NextDouble() * 1.2f,
                    0.05f + (i == 6 ? 0.1f : 0f),
                    -5.8f + (float)rng.NextDouble() * 1f),
                Vector3.one * 0.1f,
                colours[i % 3],
                layer,
                false);
            // A quarter turn covers every distinct yaw of a cube, so 0 to 90 degrees is enough.
            // Each block consumes three rng draws in total.
            block.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 90f, 0f);
        }
        Round(
            root,
            "Ball",
            new Vector3(9.4f, 0.12f, -4.6f),
            Vector3.one * 0.24f,
            PrimitiveType.Sphere,
            homeToyA,
            layer);
        Desk(At("Desk", 6.375f, -6.3f, 90f), layer);
        // Reuses Bookcase for a short, narrow shelf; at 1.1 tall it gets three bays.
        Bookcase(At("Shelf", 11f, -1.235f, 180f), 0.9f, 1.1f, rng, layer);

        // ---- frames, the doormat, a plant and the clock --------------------

        Picture(root, new Vector3(2.5f, 1.55f, 0.915f), 180f, 0.6f, 0.45f, layer, false);
        Picture(root, new Vector3(9.8f, 1.55f, 0.915f), 180f, 0.8f, 0.55f, layer, true);
        Picture(root, new Vector3(4.2f, 1.55f, -0.915f), 0f, 0.6f, 0.8f, layer, false);
        Picture(root, new Vector3(11.1f, 1.55f, -0.915f), 0f, 0.55f, 0.4f, layer, true);
        Rug(At("Doormat", 11.4f, 0f, 90f), 1f, 0.6f, homeRugA, layer);
        Plant(At("Plant", 3.55f, 1.5f, 0f), 0.8f, layer);
        HomeClock(root, new Vector3(-2f, 1.9f, 0.915f), 180f, layer);
    }

    /// <summary>
    /// Two slabs: the rug, 0.012 thick, centred at 0.006 so it rests on the floor, and a border
    /// 0.04 wider on each side and thinner, so only its rim shows around the rug. The border takes
    /// homeRugA only when the rug is homeRugB; any other material, such as homeTowel or homeToyC,
    /// gets a homeRugB border.
    /// </summary>
    void Rug(GameObject g, float w, float d, Material mat, int layer)
    {
        NoShadow(Block(g, "Rug", new Vector3(0f, 0.006f, 0f), new Vector3(w, 0.012f, d), mat, layer, false));
        // A border in the other rug colour around it.
        NoShadow(Block(
            g,
            "Border",
            new Vector3(0f, 0.004f, 0f),
            new Vector3(w + 0.08f, 0.008f, d + 0.08f),
            homeRugB == mat ? homeRugA : homeRugB,
            layer,
            false));
    }

    /// <summary>
    /// Builds a sofa, or an armchair at a narrow width, from a base, back, two arms, seat and back
    /// cushions, and four feet, all scaled from width.
    /// </summary>
    void Sofa(GameObject g, float width, int layer)
    {
        Block(g, "Base", new Vector3(0f, 0.22f, 0f), new Vector3(width, 0.36f, 0.85f), homeSofa, layer, true);
        Block(g, "Back", new Vector3(0f, 0.62f, -0.34f), new Vector3(width, 0.5f, 0.18f), homeSofa, layer, true);
        // Arms are 0.18 thick and inset by half that, so their outer faces line up with the sofa's
        // edges at plus and minus width / 2.
        foreach (float side in new[] { -1f, 1f })
        {
            Block(
                g,
                "Arm",
                new Vector3(side * (width / 2f - 0.09f), 0.52f, 0f),
                new Vector3(0.18f, 0.3f, 0.85f),
                homeSofa,
                layer,
                true);
        }

        // Seats wider than 1.2 get two cushions. For width 1.9 the inner width is 1.54, cw is 0.77
        // and the cushions centre at x -0.385 and 0.385. For width 0.9 one 0.54 cushion sits at x
        // 0.
        int cushions = width > 1.2f ? 2 : 1;
        float cw = (width - 0.36f) / cushions;
        for (int i = 0; i < cushions; i++)
        {
            float x = -(width - 0.36f) / 2f + cw * (i + 0.5f);
            Block(g, "Cushion", new Vector3(x, 0.46f, 0.06f), new Vector3(cw - 0.02f, 0.12f, 0.64f), homeSofa, layer, false);
            // The back cushions tilt back 8 degrees about x.
            Block(
                g,
                "BackCushion",
                new Vector3(x, 0.68f, -0.2f),
                new Vector3(cw - 0.04f, 0.38f, 0.12f),
                homeSofa,
                layer,
                false)
                .transform.localRotation = Quaternion.Euler(-8f, 0f, 0f);
        }

        // Four feet, one inset 0.06 in from each side at each front and back corner.
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sz in new[] { -0.36f, 0.36f })
            {
                NoShadow(Block(
                    g,
                    "Foot",
                    new Vector3(sx * (width / 2f - 0.06f), 0.02f, sz),
                    new Vector3(0.05f, 0.04f, 0.05f),
                    homeOak,
                    layer,
                    false));
            }
        }
    }

    /// <summary>
    /// The top spans heights 0.40 to 0.44, so the 0.4 legs rise from the floor to its underside.
    /// </summary>
    void CoffeeTable(GameObject g, int layer)
    {
        Block(g, "Top", new Vector3(0f, 0.42f, 0f), new Vector3(1.1f, 0.04f, 0.6f), homeOak, layer, true);
        Block(g, "Shelf", new Vector3(0f, 0.12f, 0f), new Vector3(1f, 0.02f, 0.5f), homeOak, layer, false);
        foreach (float sx in new[] { -0.5f, 0.5f })
        {
            foreach (float sz in new[] { -0.25f, 0.25f })
            {
                Block(
                    g,
                    "Leg",
                    new Vector3(sx, 0.2f, sz),
                    new Vector3(0.04f, 0.4f, 0.04f),
                    homeOak,
                    layer,
                    false);
            }
        }

        // Centred at 0.455, half the book's 0.03 above the top surface at 0.44.
        Block(
            g,
            "Book",
            new Vector3(-0.25f, 0.455f, 0.05f),
            new Vector3(0.22f, 0.03f, 0.3f),
            homeToyB,
            layer,
            false)
            .transform.localRotation = Quaternion.Euler(0f, 12f, 0f);
        // Unity's cylinder primitive is 2 units tall, so a y scale of 0.045 gives a 0.09 mug whose
        // centre at 0.485 puts its base on the 0.44 surface.
        Round(
            g,
            "Mug",
            new Vector3(0.3f, 0.485f, -0.1f),
            new Vector3(0.08f, 0.045f, 0.08f),
            PrimitiveType.Cylinder,
            homePorcelain,
            layer);
    }

    void TvStand(GameObject g, int layer)
    {
        Block(g, "Stand", new Vector3(0f, 0.25f, 0f), new Vector3(1.5f, 0.5f, 0.42f), homeOak, layer, true);
        foreach (float dx in new[] { -0.375f, 0.375f })
        {
            // Two doors, each 0.7 wide, centred at x -0.375 and 0.375, just proud of the stand's
            // front face at z 0.21.
            NoShadow(Block(
                g,
                "Door",
                new Vector3(dx, 0.25f, 0.212f),
                new Vector3(0.7f, 0.42f, 0.006f),
                homeTrim,
                layer,
                false));
        }

        Block(g, "TvFoot", new Vector3(0f, 0.52f, 0f), new Vector3(0.36f, 0.04f, 0.22f), homeBlack, layer, false);
        Block(g, "TvNeck", new Vector3(0f, 0.6f, -0.02f), new Vector3(0.06f, 0.14f, 0.04f), homeBlack, layer, false);
        Block(g, "Tv", new Vector3(0f, 0.98f, 0f), new Vector3(1.24f, 0.72f, 0.06f), homeBlack, layer, true);
        // Offset 0.031 so the screen sits just in front of the set's front face at 0.03.
        NoShadow(Block(
            g,
            "Screen",
            new Vector3(0f, 0.98f, 0.031f),
            new Vector3(1.18f, 0.66f, 0.002f),
            homeScreen,
            layer,
            false));
    }

    /// <summary>
    /// A small cabinet: four legs, a body with one panelled drawer front and a knob, a top, and a
    /// lower shelf with a book. The lamp, when asked for, stands on the top.
    /// </summary>
    void SideTable(GameObject g, int layer, bool lamp)
    {
        foreach (float sz in new[] { -1f, 1f })
        {
            foreach (float sy in new[] { -1f, 1f })
            {
                // The last argument is true only for the pair of legs at positive z.
                Block(
                    g,
                    "Leg",
                    new Vector3(sz * 0.2f, 0.14f, sy * 0.175f),
                    new Vector3(0.04f, 0.28f, 0.04f),
                    homeOak,
                    layer,
                    sy > 0f);
            }
        }

        // The body covers heights 0.28 to 0.53, right above the 0.28 legs, and the top lies at
        // 0.525 to 0.55.
        Block(g, "Body", new Vector3(0f, 0.405f, 0f), new Vector3(0.45f, 0.25f, 0.4f), homeOak, layer, true);
        Block(g, "Top", new Vector3(0f, 0.5375f, 0.005f), new Vector3(0.48f, 0.025f, 0.43f), homeOak, layer, true);
        NoShadow(Block(g, "TopEdge", new Vector3(0f, 0.524f, 0.22f), new Vector3(0.48f, 0.006f, 0.006f), homeOakDark, layer, false));
        NoShadow(Block(
            g,
            "Gap",
            new Vector3(0f, 0.405f, 0.2005f),
            new Vector3(0.41f, 0.2f, 0.002f),
            homeBlack,
            layer,
            false));
        // A single panel on a 0.4 by 0.19 front gives a panel height of 0.12, above PanelFront's
        // 0.03 cut-off.
        PanelFront(g, new Vector3(0f, 0.405f, 0.2f), 0.4f, 0.19f, 1, null, layer);
        BrassKnob(g, new Vector3(0f, 0.405f, 0.218f), layer);

        // The lower shelf carries a book; the top keeps clear for the lamp.
        Block(g, "Shelf", new Vector3(0f, 0.08f, 0f), new Vector3(0.4f, 0.02f, 0.35f), homeOak, layer, false);
        NoShadow(Block(
            g,
            "Book",
            new Vector3(0.03f, 0.105f, 0.01f),
            new Vector3(0.2f, 0.03f, 0.27f),
            homeToyB,
            layer,
            false));
        NoShadow(Block(
            g,
            "BookPages",
            new Vector3(0.03f, 0.105f, 0.0105f),
            new Vector3(0.19f, 0.024f, 0.262f),
            homeSheet,
            layer,
            false));
        // Without a lamp the table ends here, with its lower shelf and book already built.
        if (!lamp)
        {
            return;
        }

        // The lamp: a porcelain base, a metal stem, the shade, and a light
        // just under the shade.
        Round(g, "LampBase", new Vector3(0f, 0.6f, 0f), new Vector3(0.12f, 0.06f, 0.12f), PrimitiveType.Sphere, homePorcelain, layer);
        NoShadow(Round(g, "LampStem", new Vector3(0f, 0.7f, 0f), new Vector3(0.02f, 0.1f, 0.02f), PrimitiveType.Cylinder, metal, layer));
        GameObject shade = Round(g, "LampShade", new Vector3(0f, 0.86f, 0f), new Vector3(0.28f, 0.1f, 0.28f), PrimitiveType.Cylinder, homeShade, layer);
        NoShadow(shade);
        Light lamplight = HomeLight(g, new Vector3(0f, 0.84f, 0f), 160f, 4f, layer, true);
        // Only when homeBuilding is set, the lamp's light, its shade renderer and the homeShadeOff
        // material are added to its Lamps list; otherwise the lamp is built but not registered.
        homeBuilding?.Lamps.Add((
            lamplight,
            shade.GetComponent<MeshRenderer>(),
            homeShadeOff));
    }

    // A flat front with raised, beaded panels stacked up it; the top panel
    // can be a mirror instead.
    void PanelFront(GameObject g, Vector3 c, float w, float h, int panels, Material topPanel, int layer)
    {
        // The flat front is always drawn; panels come only if they fit.
        NoShadow(Block(g, "Front", c + new Vector3(0f, 0f, 0.009f), new Vector3(w, h, 0.018f), homeOak, layer, false));
        float panelW = w - 0.07f;
        // Panels share the height left after 0.035 gaps below, between and above them. For h 0.19
        // and one panel that is 0.19 - 0.07 = 0.12. If it falls under 0.03 the front is left
        // plain.
        float panelH = (h - 0.035f * (panels + 1)) / panels;
        if (panelH < 0.03f)
        {
            return;
        }

        for (int i = 0; i < panels; i++)
        {
            // The panel centre steps up from the bottom of the front by one gap plus half a panel,
            // then by panel plus gap for each panel below it.
            Vector3 centre = new Vector3(
                c.x,
                c.y - h / 2f + 0.035f + panelH / 2f + i * (panelH + 0.035f),
                c.z + 0.018f);
            // Four beads frame each panel: top and bottom beads span its width plus 0.024, side
            // beads span its height.
            foreach (float side in new[] { -1f, 1f })
            {
                NoShadow(Block(
                    g,
                    "Bead",
                    centre + new Vector3(0f, side * (panelH / 2f + 0.006f), 0.003f),
                    new Vector3(panelW + 0.024f, 0.012f, 0.006f),
                    homeOakDark,
                    layer,
                    false));
                NoShadow(Block(
                    g,
                    "Bead",
                    centre + new Vector3(side * (panelW / 2f + 0.006f), 0f, 0.003f),
                    new Vector3(0.012f, panelH, 0.006f),
                    homeOakDark,
                    layer,
                    false));
            }

            // Only the top panel can be a mirror, and only when topPanel is given. A mirror fills
            // the whole bead frame, while a wooden panel is inset 0.015 on every side.
            bool mirror = topPanel != null && i == panels - 1;
            NoShadow(Block(
                g,
                mirror ? "Mirror" : "Panel",
                centre + new Vector3(0f, 0f, 0.002f),
                mirror
                    ? new Vector3(panelW, panelH, 0.004f)
                    : new Vector3(panelW - 0.03f, panelH - 0.03f, 0.004f),
                mirror ? topPanel : homeOak,
                layer,
                false));
        }
    }

    // A brass bar handle on two posts, upright or lying along the front.
    void BarPull(GameObject g, Vector3 at, float length, bool upright, int layer)
    {
        // The two posts sit length / 2 either way along this axis, and the bar joins their outer
        // ends 0.025 out from the front.
        Vector3 along = upright ? Vector3.up : Vector3.right;
        foreach (float end in new[] { -1f, 1f })
        {
            Vector3 post = at + along * (end * length / 2f);
            Rail(g, post, post + new Vector3(0f, 0f, 0.025f), homeBrass, layer, 0.005f);
            NoShadow(Round(
                g,
                "PullPlate",
                post + new Vector3(0f, 0f, 0.001f),
                new Vector3(0.018f, 0.018f, 0.004f),
                PrimitiveType.Sphere,
                homeBrass,
                layer));
        }

        Rail(
            g,
            at - along * (length / 2f) + new Vector3(0f, 0f, 0.025f),
            at + along * (length / 2f) + new Vector3(0f, 0f, 0.025f),
            homeBrass,
            layer,
            0.006f);
    }

    void BrassKnob(GameObject g, Vector3 at, int layer)
    {
        GameObject plate = Round(
            g,
            "KnobPlate",
            at + new Vector3(0f, 0f, 0.002f),
            new Vector3(0.035f, 0.002f, 0.035f),
            PrimitiveType.Cylinder,
            homeBrass,
            layer);
        // The cylinder primitive's axis is y, so a 90 degree turn about x lays the flat plate
        // against the front, facing out along z.
        plate.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        NoShadow(plate);
        Rail(g, at, at + new Vector3(0f, 0f, 0.016f), homeBrass, layer, 0.006f);
        NoShadow(Round(
            g,
            "Knob",
            at + new Vector3(0f, 0f, 0.022f),
            new Vector3(0.03f, 0.03f, 0.022f),
            PrimitiveType.Sphere,
            homeBrass,
            layer));
    }

    /// <summary>
    /// A brass plate with a slot and a round top in black, layered 0.001 to 0.0025 in front of the
    /// surface so each part shows over the one behind.
    /// </summary>
    void Keyhole(GameObject g, Vector3 at, int layer)
    {
        NoShadow(Block(g, "Escutcheon", at + new Vector3(0f, 0f, 0.001f), new Vector3(0.024f, 0.04f, 0.002f), homeBrass, layer, false));
        NoShadow(Block(g, "Keyhole", at + new Vector3(0f, -0.004f, 0.0025f), new Vector3(0.005f, 0.016f, 0.001f), homeBlack, layer, false));
        NoShadow(Round(
            g,
            "KeyholeTop",
            at + new Vector3(0f, 0.006f, 0.0025f),
            new Vector3(0.009f, 0.009f, 0.001f),
            PrimitiveType.Sphere,
            homeBlack,
            layer));
    }

    void Plant(GameObject g, float tall, int layer)
    {
        Round(g, "Pot", new Vector3(0f, 0.16f, 0f), new Vector3(0.32f, 0.16f, 0.32f), PrimitiveType.Cylinder, homePot, layer);
        // The cylinder primitive is 2 units tall, so a y scale of tall / 2 centred at tall / 2
        // gives a stem from the floor to height tall.
        NoShadow(Round(
            g,
            "Stem",
            new Vector3(0f, tall / 2f, 0f),
            new Vector3(0.025f, tall / 2f, 0.025f),
            PrimitiveType.Cylinder,
            homeLeaf,
            layer));

        // Seeded by the plant's height, so the same plant grows the same way.
        Random leafRng = new Random((int)(tall * 1000f));
        // Seven leaf clumps climb from 0.45 of the height up to the full height, each turned 2.4
        // radians from the last. That step keeps successive clumps from lining up over a small
        // number of turns. Each is scaled by 0.8 to 1.2 from leafRng.
        for (int i = 0; i < 7; i++)
        {
            float y = tall * (0.45f + 0.55f * i / 6f);
            float angle = i * 2.4f;
            Round(
                g,
                "Leaves",
                new Vector3(Mathf.Cos(angle) * 0.12f, y, Mathf.Sin(angle) * 0.12f),
                new Vector3(0.32f, 0.18f, 0.28f) * (0.8f + (float)leafRng.NextDouble() * 0.4f),
                PrimitiveType.Sphere,
                homeLeaf,
                layer);
        }
    }

    /// <summary>
    /// Two sides, a back, evenly spaced shelves, and books stood along each bay from the shared
    /// rng.
    /// </summary>
    void Bookcase(GameObject g, float width, float tall, Random rng, int layer)
    {
        foreach (float sx in new[] { -1f, 1f })
        {
            Block(
                g,
                "Side",
                new Vector3(sx * (width / 2f - 0.01f), tall / 2f, 0f),
                new Vector3(0.02f, tall, 0.32f),
                homeOak,
                layer,
                true);
        }

        Block(g, "Back", new Vector3(0f, tall / 2f, -0.155f), new Vector3(width, tall, 0.01f), homeOak, layer, false);

        // Shelves evenly spaced about 0.38 apart, two bays at the least.
        int bays = Mathf.Max(2, Mathf.RoundToInt(tall / 0.38f));
        float bay = tall / bays;
        Material[] colours =
        {
            homeToyA,
            homeToyB,
            homeToyC,
            homeDuvet,
            homeLeaf,
            homeSheet
        };
        // There is one more shelf than there are bays. The clamp keeps the bottom and top shelves
        // inside the case. After the top shelf the loop stops, so no books go above it.
        for (int s = 0; s <= bays; s++)
        {
            float shelfY = s * bay;
            Block(
                g,
                "Shelf",
                new Vector3(
                    0f,
                    Mathf.Clamp(shelfY, 0.01f, tall - 0.01f),
                    0f),
                new Vector3(width - 0.02f, 0.02f, 0.32f),
                homeOak,
                layer,
                false);
            if (s == bays)
            {
                break;
            }

            // Books standing in the bay, now and then a gap.
            float x = -width / 2f + 0.04f;
            // Books stop 0.08 short of the right side. Each step draws a width of 0.025 to 0.055,
            // a height of 60 to 88 percent of the bay and a gap roll before anything is placed,
            // and one more draw picks the colour when a book is placed.
            while (x < width / 2f - 0.08f)
            {
                float w = 0.025f + (float)rng.NextDouble() * 0.03f;
                float h = bay * (0.6f + (float)rng.NextDouble() * 0.28f);
                if (rng.NextDouble() < 0.12)
                {
                    x += 0.08f; // a gap on the shelf
                    continue;
                }

                NoShadow(Block(
                    g,
                    "Book",
                    new Vector3(x + w / 2f, shelfY + 0.01f + h / 2f, 0.02f),
                    new Vector3(w, h, 0.22f),
                    colours[rng.Next(colours.Length)],
                    layer,
                    false));
                // The 0.003 spacing leaves a hairline between neighbouring books.
                x += w + 0.003f;
            }
        }
    }

    /// <summary>
    /// A frame with a picture quad set just in front of it. When landscape is true the frame is
    /// oak; otherwise it is black.
    /// </summary>
    void Picture(GameObject root, Vector3 at, float yaw, float w, float h, int layer, bool landscape)
    {
        GameObject g = Group(root, "Picture", at, yaw, layer);
        NoShadow(Block(g, "Frame", new Vector3(0f, 0f, 0.012f), new Vector3(w + 0.07f, h + 0.07f, 0.024f), landscape ? homeOak : homeBlack, layer, false));
        GameObject canvas = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The quad's collider is destroyed, so only the frame block is part of the picture's
        // physical shape.
        Object.Destroy(canvas.GetComponent<Collider>());
        canvas.name = "Canvas";
        canvas.layer = layer;
        canvas.transform.SetParent(g.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 0f, 0.0255f);
        // Unity's quad shows its face toward -z, so a half turn makes it face out from the frame,
        // 0.0015 in front of the frame's front at 0.024.
        canvas.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        canvas.transform.localScale = new Vector3(w, h, 1f);
        // homePictureNext is shared across calls and advances once per picture, so the six
        // materials are handed out in the order Picture is called, wrapping after six.
        canvas.GetComponent<MeshRenderer>().sharedMaterial = homePicture[homePictureNext++ % 6];
    }

    /// <summary>
    /// Builds a run of kitchen units along z 0, with the front toward positive z. The run has base
    /// carcasses, a counter top with a real hole over the sink, cupboard doors, a sink and tap, a
    /// hob and oven, wall cupboards and a few items on top.
    /// </summary>
    void Counters(GameObject g, float length, int layer)
    {
        // Units run along the wall. The run splits around the sink bay,
        // which is a real hole.
        float units = 0.31f;
        float sinkX = -0.5f;
        float sinkLeft = sinkX - 0.27f;
        float sinkRight = sinkX + 0.27f;
        float lip = units - 0.19f;
        float lipBack = units + 0.19f;
        const float sinkD = 0.54f;
        float left = -length / 2f;
        float right = length / 2f;
        const float topH = 0.86f;
        const float basesLo = 0.68f;

        // Base carcasses either side of the sink bay, and a low one under it.
        Block(g, "Base", new Vector3((left + sinkLeft) / 2f, topH / 2f, units), new Vector3(sinkLeft - left, topH, 0.6f), homeCabinet, layer, true);
        Block(g, "Base", new Vector3((sinkRight + right) / 2f, topH / 2f, units), new Vector3(right - sinkRight, topH, 0.6f), homeCabinet, layer, true);
        Block(g, "Base", new Vector3(sinkX, basesLo / 2f, units), new Vector3(sinkD, basesLo, 0.6f), homeCabinet, layer, true);
        Block(g, "BaseFront", new Vector3(sinkX, (basesLo + topH) / 2f, 0.6f), new Vector3(sinkD, topH - basesLo, 0.02f), homeCabinet, layer, true);
        NoShadow(Block(g, "Kick", new Vector3(0f, 0.05f, 0.59f), new Vector3(length, 0.1f, 0.01f), homeBlack, layer, false));

        // The counter top: off the front of the bases, tucked to the wall,
        // with the sink bay left out of it.
        float topY = 0.88f;
        float topFront = 0f;
        float topBack = 0.64f;
        Block(g, "Top", new Vector3((left - 0.01f + sinkLeft) / 2f, topY, (topFront + topBack) / 2f), new Vector3(sinkLeft - left + 0.01f, 0.04f, topBack - topFront), homeCounter, layer, true);
        Block(g, "Top", new Vector3((sinkRight + right + 0.01f) / 2f, topY, (topFront + topBack) / 2f), new Vector3(right + 0.01f - sinkRight, 0.04f, topBack - topFront), homeCounter, layer, true);
        Block(g, "Top", new Vector3(sinkX, topY, (topFront + lip) / 2f), new Vector3(sinkD, 0.04f, lip - topFront), homeCounter, layer, true);
        Block(g, "Top", new Vector3(sinkX, topY, (lipBack + topBack) / 2f), new Vector3(sinkD, 0.04f, topBack - lipBack), homeCounter, layer, true);

        // Cupboard doors along the run, with a handle near the right hand
        // edge of each.
        int doors = Mathf.RoundToInt(length / 0.6f);
        float dor = length / doors;
        for (int i = 0; i < doors; i++)
        {
            float x = -length / 2f + dor * (i + 0.5f);
            NoShadow(Block(g, "Door", new Vector3(x, 0.5f, 0.615f), new Vector3(dor - 0.02f, 0.66f, 0.01f), homeCabinet, layer, false));
            NoShadow(Block(g, "Handle", new Vector3(x + dor / 2f - 0.07f, 0.72f, 0.63f), new Vector3(0.015f, 0.12f, 0.015f), metal, layer, false));
        }

        // The sink in the bay between the units.
        SinkBasin(
            g,
            new Vector3(sinkX, 0.9f, units),
            sinkD,
            0.38f,
            0.19f,
            layer);
        // The tap stands on the top strip toward the wall, 0.035 in from the edge of the hole.
        SinkTap(g, new Vector3(sinkX, 0.9f, lip - 0.035f), layer);

        // The hob: four rings, with the oven front and its knobs below.
        float hob = 2.4f;
        // The hob sits at x 2.4, clear of the sink, with four rings at plus and minus 0.14 in x
        // and 0.13 in z around its centre.
        NoShadow(Block(g, "Hob", new Vector3(hob, 0.903f, units), new Vector3(0.6f, 0.006f, 0.55f), homeBlack, layer, false));
        foreach (float dx in new[] { -0.14f, 0.14f })
        {
            foreach (float dz in new[] { -0.13f, 0.13f })
            {
                NoShadow(Round(
                    g,
                    "Ring",
                    new Vector3(hob + dx, 0.907f, units + dz),
                    new Vector3(0.18f, 0.002f, 0.18f),
                    PrimitiveType.Cylinder,
                    radioGrille,
                    layer));
            }
        }

        NoShadow(Block(g, "Oven", new Vector3(hob, 0.48f, 0.617f), new Vector3(0.58f, 0.6f, 0.012f), homeBlack, layer, false));
        // Four knobs at hob offsets -0.21, -0.07, 0.07 and 0.21, in a row above the oven front.
        for (int n = 0; n < 4; n++)
        {
            NoShadow(Round(g, "Knob", new Vector3(hob - 0.21f + n * 0.14f, 0.84f, 0.63f), new Vector3(0.035f, 0.01f, 0.035f), PrimitiveType.Cylinder, metal, layer));
        }

        // Wall cupboards over the run, kept clear of the space over the sink.
        foreach ((float left, float right) span in new[]
        {
            (-length / 2f, sinkX - 0.8f),
            (sinkX + 0.8f, length / 2f)
        })
        {
            // Wall cupboards leave 0.8 clear either side of the sink and skip any span narrower
            // than 0.3. For length 6.8 the spans are -3.4 to -1.3 and 0.3 to 3.4.
            if (span.right - span.left < 0.3f)
            {
                continue;
            }

            Block(
                g,
                "WallCupboard",
                new Vector3(
                    (span.left + span.right) / 2f,
                    1.8f,
                    0.18f),
                new Vector3(span.right - span.left, 0.7f, 0.34f),
                homeCabinet,
                layer,
                true);
            // Each span gets doors about 0.5 wide and at least one. The 2.1 span rounds 4.2 to 4
            // doors and the 3.1 span rounds 6.2 to 6.
            int wn = Mathf.Max(
                1,
                Mathf.RoundToInt((span.right - span.left) / 0.5f));
            for (int i = 0; i < wn; i++)
            {
                float x = span.left
                    + (span.right - span.left) * (i + 0.5f) / wn;
                NoShadow(Block(
                    g,
                    "Door",
                    new Vector3(x, 1.8f, 0.352f),
                    new Vector3(
                        (span.right - span.left) / wn - 0.02f,
                        0.66f,
                        0.006f),
                    homeCabinet,
                    layer,
                    false));
                // Wall cupboard handles sit low, at 1.55, and 0.06 in from each door's left edge.
                NoShadow(Block(g, "Handle", new Vector3(x - (span.right - span.left) / wn / 2f + 0.06f, 1.55f, 0.36f), new Vector3(0.015f, 0.1f, 0.015f), metal, layer, false));
            }
        }

        // Kettle and a bowl of fruit, and a tea towel hung on the oven front.
        Kettle(Group(g, "Kettle", new Vector3(-1.2f, 0.9f, 0.25f), 200f, layer), layer);
        FruitBowl(Group(
            g,
            "FruitBowl",
            new Vector3(-2.2f, 0.9f, 0.3f),
            15f,
            layer), layer);
        // The towel hangs on the oven front at the hob's x, just in front of the oven at 0.617.
        NoShadow(Block(
            g,
            "TeaTowel",
            new Vector3(hob, 0.72f, 0.632f),
            new Vector3(0.22f, 0.3f, 0.006f),
            homeTowel,
            layer,
            false));
    }
}
