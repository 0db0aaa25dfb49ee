/*
 * Builds the fixed fittings of the home scene: a hinged front door sealed by a void box, fake
 * windows, ceiling and point lights, a red slide panel with a ringed hole, the chute below it, and
 * the shared materials they use. Every builder hangs its pieces under a given parent and layer
 * and, when homeBuilding exists, registers colliders, lights, glows and HomeWindow instances there
 * so other code can drive them later. EnsureHomeMaterials must run first, because the builders
 * read homeViewOn, homeViewOff, homeTrim, homeBrass and the other material fields it fills.
 */
using System;
using System.Collections.Generic;
using LethalConfig;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Fills the wall gap from g0 to g1 with a door that stands top minus SeamWidth tall and can
    /// swing. The void boxes behind it and a thin stop collider give the doorway an interior
    /// without any real space beyond it.
    /// </summary>
    private void ShutFrontDoor(GameObject wall, float g0, float g1, float top, int layer)
    {
        // Void pieces use the black homeVoid material, cast no shadow and are listed in
        // homeBuilding.Voids so their renderers can be reached as a group.
        void Void(string name, Vector3 at, Vector3 size)
        {
            var v = Block(wall, name, at, size, homeVoid, layer, false);
            NoShadow(v);
            homeBuilding?.Voids.Add(v.GetComponent<Renderer>());
        }

        // The 0.01 trim leaves a small gap against the jambs; for g0 = 1 and g1 = 2 this gives w =
        // 0.99 and c = 1.5.
        var w = g1 - g0 - 0.01f;
        var c = (g0 + g1) / 2f;
        var d = top - SeamWidth;
        // The hinge sits on the gap's +x edge and the leaf is shifted back by half the width, so
        // the door is centred in the gap but turns about that edge.
        var hinge = Group(wall, "FrontDoorHinge", new Vector3(c + w / 2f, 0f, 0f), 0f, layer);
        var leaf = Group(hinge, "FrontDoorLeaf", new Vector3(-w / 2f, 0f, 0f), 0f, layer);
        var body = Block(leaf, "FrontDoor", new Vector3(0f, d / 2f, 0f), new Vector3(w, d, 0.06f), homeFrontDoor,
            layer, true);
        var screens = new List<Renderer>();
        // Each pass dresses one face of the 0.06-thick door; an offset of 0.031 puts trim just
        // outside the 0.03 half-thickness so it does not sink into the body.
        foreach (var side in new[] { -1f, 1f })
        {
            var outward = side * 0.031f;
            foreach (var x in new[] { -0.22f, PocketDroneVolume })
                NoShadow(Block(leaf, "Panel", new Vector3(x, 0.55f, outward), new Vector3(0.32f, PocketDronePitch, 0.008f),
                    homeFrontDoor, layer, false));

            foreach (var x in new[] { -0.22f, PocketDroneVolume })
                NoShadow(Block(leaf, "Panel", new Vector3(x, 1.25f, outward), new Vector3(0.32f, SmallChairWidth, 0.008f),
                    homeFrontDoor, layer, false));

            // The glass panel on each face shows outside view 0; both renderers go into screens so
            // the HomeWindow below can switch them together.
            var light = Block(leaf, "Light", new Vector3(0f, 1.8f, outward), new Vector3(0.6f, 0.36f, PipingRadius),
                homeViewOn[0], layer, false);
            NoShadow(light);
            screens.Add(light.GetComponent<MeshRenderer>());
            NoShadow(Block(leaf, "LightBar", new Vector3(0f, 1.8f, outward * MouthWidth), new Vector3(0.03f, 0.36f, 0.008f),
                homeTrim, layer, false));
            NoShadow(Block(leaf, "KickPlate", new Vector3(0f, CushionThick, outward * 1.1f),
                new Vector3(w - 0.06f, DroneVolume, FridgeDoorGap), homeBrass, layer, false));
            // Knob, knob plate and bolt sit CushionThick in from the -w/2 edge, which is the free
            // edge opposite the hinge.
            NoShadow(Round(leaf, "Knob", new Vector3(-w / 2f + CushionThick, 1f, side * 0.07f), Vector3.one * 0.07f,
                PrimitiveType.Sphere, homeBrass, layer));
            NoShadow(Block(leaf, "KnobPlate", new Vector3(-w / 2f + CushionThick, 1f, side * 0.035f),
                new Vector3(0.06f, 0.18f, 0.008f), homeBrass, layer, false));
        }

        NoShadow(Block(leaf, "Letterbox", new Vector3(0f, 0.95f, 0.037f),
            new Vector3(0.3f, 0.07f, 0.01f), homeBrass, layer, false));
        // The spyhole, letterbox and bolt are built only on the +z face, so unlike the trim they
        // appear once.
        var hole = Round(leaf, "Spyhole", new Vector3(0f, 1.55f, 0.036f), new Vector3(0.03f, PipingRadius, 0.03f),
            PrimitiveType.Cylinder, homeBrass, layer);
        hole.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
        NoShadow(hole);
        NoShadow(Block(leaf, "Bolt", new Vector3(-w / 2f + CushionThick, 1.2f, 0.04f), new Vector3(0.05f, 0.05f, 0.02f),
            homeBrass, layer, false));
        var window = leaf.AddComponent<HomeWindow>();
        window.Views = screens.ToArray();
        window.On = homeViewOn[0];
        window.Off = homeViewOff[0];
        const float doorZ = -0.075f;
        // Back, sides, top and bottom form a box 3 wide and 5 deep that opens toward the door at
        // doorZ and spans doorZ to about doorZ - 5.
        Void("VoidBack", new Vector3(c, LiningTall / 2f - 0.3f, doorZ - 5f - 0.1f), new Vector3(3f, LiningTall, 0.2f));
        foreach (var side in new[] { -1f, 1f })
            Void("VoidSide", new Vector3(c + side * 1.4f, LiningTall / 2f - 0.3f, doorZ - 2.5f),
                new Vector3(0.2f, LiningTall, 5f));
        Void("VoidTop", new Vector3(c, 3.2f, doorZ - 2.5f), new Vector3(3f, 0.2f, 5f));
        Void("VoidBottom", new Vector3(c, -0.4f, doorZ - 2.5f), new Vector3(3f, 0.2f, 5f));
        // The stop is 0.1 wider than the leaf and as tall as the gap, placed just behind the door
        // line, so it covers the whole opening.
        var stop = new GameObject("DoorwayStop") { layer = layer };
        stop.transform.SetParent(wall.transform, false);
        stop.transform.localPosition = new Vector3(c, top / 2f, doorZ - 0.06f);
        var stopCol = stop.AddComponent<BoxCollider>();
        stopCol.size = new Vector3(w + 0.1f, top, 0.05f);
        if (homeBuilding != null)
        {
            homeBuilding.Doorway = stopCol;
            homeBuilding.FrontWall = wall.transform;
            homeBuilding.DoorX = c;
            homeBuilding.DoorZ = doorZ;
            homeBuilding.Glare = BuildDoorwayGlare(wall, c, doorZ, 5f, top, layer);
        }

        // The door body's collider and the hinge transform are recorded so the door can be found
        // and turned later.
        if (homeBuilding != null)
        {
            homeBuilding.FrontDoor.Add(body.GetComponent<Collider>());
            homeBuilding.FrontHinge = hinge.transform;
            homeBuilding.Windows.Add(window);
        }
    }

    /// <summary>
    /// Fills a wall gap with a window that shows an outside picture on both faces, a pane between
    /// the two faces, glazing bars and, when it is high enough, sills.
    /// </summary>
    private void FakeWindow(GameObject wall, float g0, float g1, float bottom, float top, int layer)
    {
        var w = g1 - g0;
        var h = top - bottom;
        var cx = (g0 + g1) / 2f;
        var cy = (bottom + top) / 2f;
        // Views are handed out in turn, so with three views and homeViewNext at 5 this window gets
        // style 2 and the counter moves to 6.
        var style = homeViewNext++ % homeViewOn.Length;
        var screens = new List<Renderer>();
        // Two quads face opposite ways (yaw 0 and 180) at ±FridgeDoorInset, so the picture reads
        // from inside and from outside the wall.
        foreach (var toward in new[] { 0f, 180f })
        {
            var view = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's own collider is removed so the view quads are visual only.
            Destroy(view.GetComponent<Collider>());
            view.name = "View";
            view.layer = layer;
            view.transform.SetParent(wall.transform, false);
            view.transform.localPosition =
                new Vector3(cx, cy, (toward == 0f ? -1 : 1) * FridgeDoorInset);
            view.transform.localRotation = Quaternion.Euler(0f, toward, 0f);
            view.transform.localScale = new Vector3(w, h, 1f);
            var mr = view.GetComponent<MeshRenderer>();
            mr.sharedMaterial = homeViewOn[style];
            mr.shadowCastingMode = ShadowCastingMode.Off;
            screens.Add(mr);
        }

        // The pane fills the full gap at the wall's centre plane, between the two view quads.
        Block(wall, "Glass", new Vector3(cx, cy, 0f), new Vector3(w, h, FridgeDoorGap),
            homeWall, layer, true);
        foreach (var off in new[] { -1f, 1f })
        {
            var z = off * 0.02f;
            NoShadow(Block(wall, "Bar", new Vector3(cx, cy, z), new Vector3(0.035f, h, 0.02f),
                homeTrim, layer, false));
            // The crossbar sits 10% of the height above the centre; for bottom 0.9 and top 2.1
            // that puts it at y = 1.62.
            NoShadow(Block(wall, "Bar", new Vector3(cx, cy + h * 0.1f, z),
                new Vector3(w, 0.035f, 0.02f), homeTrim, layer, false));
            // Openings that start 0.2 or lower, such as those reaching the floor, get no sill.
            if (bottom > 0.2f)
                NoShadow(Block(wall, "Sill", new Vector3(cx, bottom - 0.02f, off * 0.105000004f),
                    new Vector3(w + 0.2f, 0.04f, TubSide), homeTrim, layer, false));
        }

        var window = wall.AddComponent<HomeWindow>();
        window.Views = screens.ToArray();
        window.On = homeViewOn[style];
        window.Off = homeViewOff[style];
        homeBuilding?.Windows.Add(window);
    }

    /// <summary>
    /// Hangs a ceiling fitting and shade at HomeTall, with a point light 0.3 below the ceiling that
    /// reaches 9 units before scaling.
    /// </summary>
    private void HomeCeilingLight(GameObject root, Vector3 at, float lumen, int layer)
    {
        var baseY = HomeTall;
        NoShadow(Round(root, "Fitting", new Vector3(at.x, baseY - 0.015f, at.z), new Vector3(SmallChairWidth, 0.015f, SmallChairWidth),
            PrimitiveType.Cylinder, homeTrim, layer));
        var shade = Round(root, "Shade", new Vector3(at.x, baseY - 0.05f, at.z), new Vector3(0.36f, 0.06f, 0.36f),
            PrimitiveType.Sphere, bulbGlass, layer);
        NoShadow(shade);
        // The shade is paired with bulbGlassDim so its glow can be swapped for the dimmed copy.
        homeBuilding?.Glows.Add((shade.GetComponent<MeshRenderer>(), bulbGlassDim));
        HomeLight(root, new Vector3(at.x, baseY - 0.3f, at.z), lumen, 9f, layer);
    }

    /// <summary>
    /// Creates a warm, shadowless HDRP point light. Both the Light and its HDAdditionalLightData
    /// get the scaled range, and the brightness is set in lumens.
    /// </summary>
    private Light HomeLight(GameObject parent, Vector3 at, float lumen, float range, int layer, bool lamp = false)
    {
        var go = new GameObject("HomeLight") { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.83f, 0.62f);
        light.shadows = LightShadows.None;
        // Range and brightness are scaled by HomeScale, so at a scale of 2 a request for 800 lumen
        // and range 9 becomes 1600 lumen and range 18.
        range *= HomeScale;
        lumen *= HomeScale;
        light.range = range;
        var hd = go.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(lumen, LightUnit.Lumen);
        hd.range = range;
        // Only non-lamp lights are listed in homeBuilding.Lights, together with their scaled
        // lumen; lamp lights are returned but not listed.
        if (!lamp)
            homeBuilding?.Lights.Add((light, hd, lumen));
        return light;
    }

    /// <summary>
    /// Builds the square red slide front with its top 0.65 above bottom, a framed border, a round
    /// hole and two legs, and returns the front's collider.
    /// </summary>
    private Collider SlidePanel(GameObject g, float bottom, int layer)
    {
        var y = bottom + 0.65f;
        var panel = Block(g, "SlidePanel", new Vector3(0f, y, 0.1f), new Vector3(SlideSize, SlideSize, SlideDeep), redPlastic, layer,
            true);
        foreach (var side in new[] { -1f, 1f })
        {
            NoShadow(Block(g, "Edge", new Vector3(side * 0.63f, y, 0.202f), new Vector3(0.04f, SlideSize - 0.08f, 0.004f),
                slideEdge, layer, false));
            NoShadow(Block(g, "Edge", new Vector3(0f, y + side * 0.63f, 0.202f), new Vector3(SlideSize - 0.08f, 0.04f, 0.004f),
                slideEdge, layer, false));
        }

        // 24 short blocks around a circle of diameter SlideHole form the rim. Each block is
        // rotated by its own angle so its long side runs along the circle, and it is one
        // twenty-fourth of the circumference plus 0.01 long so neighbouring blocks overlap.
        for (var i = 0; i < 24; i++)
        {
            var angle = i * 2f * Mathf.PI / 24f;
            var rim = Block(g, "Rim",
                new Vector3(Mathf.Cos(angle) * SlideHole / 2f, y + Mathf.Sin(angle) * SlideHole / 2f, 0.212f),
                new Vector3(0.06f, Mathf.PI * SlideHole / 24f + 0.01f, 0.025f), slideEdge, layer, false);
            rim.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
            NoShadow(rim);
        }

        // Two thin discs are turned to face +z; the darker, smaller one sits 0.003 further forward
        // so it covers the centre of the lighter one.
        foreach (var (size, lift, mat) in new[] { (SlideHole, 0.004f, slideInside), (0.684f, 0.007f, holeDarkHome) })
        {
            var disc = Round(g, "Inside", new Vector3(0f, y, 0.2f + lift), new Vector3(size, 0.002f, size),
                PrimitiveType.Cylinder, mat, layer);
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            NoShadow(disc);
        }

        // A cylinder primitive is 2 units tall at scale 1, so a y-scale of bottom/2 centred at
        // bottom/2 reaches from the floor to the panel. The 0.01 minimum keeps the scale above
        // zero when bottom is 0.
        foreach (var side in new[] { -1f, 1f })
            NoShadow(Round(g, "Foot", new Vector3(side * 0.53f, bottom / 2f, 0.1f),
                new Vector3(0.08f, Mathf.Max(0.01f, bottom / 2f), 0.08f), PrimitiveType.Cylinder, metal, layer));

        return panel.GetComponent<Collider>();
    }

    /// <summary>
    /// Builds the lower exit: a mouth, a tilted chute and a flat lip, with legs down to the floor.
    /// </summary>
    private void SlideBottom(GameObject g, int layer)
    {
        SlideMouth(g, SlideOutBottom, layer, true);
        var run = 2.5f;
        var drop = 0.76f;
        // A drop of 0.76 over a run of 2.5 gives a pitch of about 16.9 degrees and a length of
        // about 2.61. A positive x rotation tips +z downward, so the chute falls from y 1.12 at z
        // 0.2 to y 0.36 at z 2.7.
        var pitch = Mathf.Atan2(drop, run) * Mathf.Rad2Deg;
        var length = Mathf.Sqrt(run * run + drop * drop);
        var chute = Group(g, "Chute", new Vector3(0f, 1.12f, 0.2f), 0f, layer);
        chute.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        Block(chute, "Bed", new Vector3(0f, -0.03f, length / 2f), new Vector3(0.9f, 0.06f, length), redPlastic, layer,
            true);
        foreach (var side in new[] { -1f, 1f })
            Block(chute, "Side", new Vector3(side * 0.48f, 0.1f, length / 2f), new Vector3(0.06f, 0.26f, length),
                redPlastic, layer, true);

        // The lip starts where the chute ends, at y 0.36 and z 2.7, and runs 0.55 further flat.
        var lip = Group(g, "Lip", new Vector3(0f, 0.36f, 2.7f), 0f, layer);
        Block(lip, "Bed", new Vector3(0f, -0.03f, 0.275f), new Vector3(0.9f, 0.06f, 0.55f), redPlastic, layer, true);
        foreach (var side in new[] { -1f, 1f })
        {
            Block(lip, "Side", new Vector3(side * 0.48f, 0.1f, 0.275f), new Vector3(0.06f, 0.26f, 0.55f), redPlastic,
                layer, true);
            NoShadow(Block(lip, "Leg", new Vector3(side * 0.4f, -0.18f, 0.47f), new Vector3(0.06f, 0.36f, 0.06f), metal,
                layer, false));
            // At z 1.45, halfway along the run, the chute is at about 0.74, so these 0.74-tall
            // legs meet its underside.
            NoShadow(Block(g, "Leg", new Vector3(side * 0.4f, 0.37f, 1.45f), new Vector3(0.06f, 0.74f, 0.06f), metal,
                layer, false));
        }
    }

    /// <summary>
    /// Makes a hidden, unsaved copy of a material with its emission cut to 2.5% and its base colour
    /// halved.
    /// </summary>
    private static Material Dimmed(Material from, string name)
    {
        var m = new Material(from);
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        if (m.HasProperty("_EmissiveColor"))
            m.SetColor("_EmissiveColor", m.GetColor("_EmissiveColor") * 0.025f);
        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", m.GetColor("_BaseColor") * 0.5f);
        // Validation failures are ignored, and the copy is returned either way.
        try
        {
            HDMaterial.ValidateMaterial(m);
        }
        catch
        {
        }

        return m;
    }

    /// <summary>
    /// Builds the home materials once, all on the fabric material's shader, plus one on, off and
    /// picture material for each of the OutsideViews generated outside textures.
    /// </summary>
    private void EnsureHomeMaterials()
    {
        // homeWall is the first material set, so a non-null value means this has already run.
        if (homeWall != null) return;
        var s = fabric.shader;
        homeWall = NewMaterial(s, "BagHomeWall", null, new Color(0.9f, 0.89f, 0.86f), 0.12f);
        homeTrim = NewMaterial(s, "BagHomeTrim", null, new Color(0.96f, 0.95f, 0.93f), 0.35f);
        homeCeiling = NewMaterial(s, "BagHomeCeiling", null, new Color(0.93f, 0.92f, 0.9f), 0.05f);
        slideEdge = NewMaterial(s, "BagSlideEdge", null, new Color(0.78f, 0.16f, 0.12f), 0.6f);
        slideInside = NewMaterial(s, "BagSlideInside", null, new Color(0.04f, 0.06f, 0.18f), 0.4f);
        holeDarkHome = NewMaterial(s, "BagSlideDeep", null, new Color(0.005f, 0.006f, 0.02f), 0f);
        homeFrontDoor = NewMaterial(s, "BagHomeFrontDoor", null, new Color(0.26f, 0.4f, 0.34f), 0.45f);
        homeBrass = NewMaterial(s, "BagHomeBrass", null, new Color(0.78f, 0.6f, 0.28f), 0.8f);
        if (homeBrass.HasProperty("_Metallic")) homeBrass.SetFloat("_Metallic", 0.85f);
        homeVoid = NewMaterial(s, "BagHomeVoid", null, Color.black, 0f);
        homeVoidWhite = NewMaterial(s, "BagHomeVoidWhite", null, new Color(0.8f, 0.8f, 0.82f), 0f);
        if (homeVoidWhite.HasProperty("_EmissiveColor"))
            homeVoidWhite.SetColor("_EmissiveColor", new Color(0.9f, 0.9f, 0.95f) * 4f);
        try
        {
            HDMaterial.ValidateMaterial(homeVoidWhite);
        }
        catch
        {
        }

        homeViewDead = NewMaterial(s, "BagHomeViewDead", null, new Color(0.015f, 0.018f, 0.022f), 0.7f);
        bulbGlassDim = Dimmed(bulbGlass, "BagHomeBulbDim");
        homeViewOn = new Material[OutsideViews];
        homeViewOff = new Material[OutsideViews];
        homePicture = new Material[OutsideViews];
        // Each view's texture is used as the lit window's emissive map and colour at 7x emission,
        // as the darker off tint, and as a framed picture.
        for (var i = 0; i < OutsideViews; i++)
        {
            var tex = MakeOutsideTexture(i);
            var lit = homeViewOn[i] =
                NewMaterial(s, $"BagHomeView{i}", tex, Color.white, 0.5f);
            if (lit.HasProperty("_EmissiveColorMap"))
                lit.SetTexture("_EmissiveColorMap", tex);
            if (lit.HasProperty("_EmissiveColor"))
                lit.SetColor("_EmissiveColor", Color.white * 7f);
            try
            {
                HDMaterial.ValidateMaterial(lit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"Couldn't light up the home's windows: {e.Message}");
            }

            homeViewOff[i] = NewMaterial(s, $"BagHomeViewOff{i}", tex, new Color(0.16f, 0.18f, 0.17f), 0.5f);
            homePicture[i] =
                NewMaterial(s, $"BagHomePicture{i}", tex, new Color(0.85f, 0.82f, 0.74f), 0.2f);
        }
    }
}
