using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

/// <summary>
/// The pocket dimension: among other things, the doorway glare and the home's furniture.
/// </summary>
internal sealed partial class PocketDimension : MonoBehaviour
{
    // -- See-throughs -----------------------------------------------------

    /// <summary>A transparent copy of a material, made once per source material and
    /// cached.</summary>
    private static Material SeeThrough(Material from)
    {
        // A cached copy that Unity has since destroyed compares equal to null, so it falls through
        // here and is rebuilt rather than handed back dead.
        if (seeThrough.TryGetValue(from, out Material have) && have != null)
        {
            return have;
        }
        Material copy = new(from) { name = from.name + "SeeThrough", hideFlags = HideFlags.HideAndDontSave };
        // If any HDRP step throws, the copy is still cached and returned below. A source that
        // fails once is not retried on later calls.
        try
        {
            // Switches the copy to the transparent surface type. The blend and depth settings
            // below only take effect on a transparent surface.
            HDMaterial.SetSurfaceType(copy, true);
            if (copy.HasProperty("_BlendMode"))
            {
                copy.SetFloat("_BlendMode", 0f);
            }
            if (copy.HasProperty("_EnableBlendModePreserveSpecularLighting"))
            {
                copy.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
            }
            // The translucent pass writes its depth in a prepass.
            if (copy.HasProperty("_TransparentDepthPrepassEnable"))
            {
                copy.SetFloat("_TransparentDepthPrepassEnable", 1f);
            }
            // Runs after every property change so HDRP rebuilds keywords and passes from the final
            // values. Moving it earlier would leave the last settings unapplied.
            HDMaterial.ValidateMaterial(copy);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogDebug($"Couldn't make a see-through {from.name}: {exception.Message}");
        }
        // The copy is stored whether or not the conversion succeeded, so each source maps to
        // exactly one copy.
        seeThrough[from] = copy;
        return copy;
    }

    /// <summary>
    /// A light at the doorway: a shadowed spot set back inside the corridor and a glowing card
    /// over the opening, both dark until the glare's level is raised.
    /// </summary>
    private DoorwayGlare BuildDoorwayGlare(GameObject wall, float cx, float z0, float deep, float top, int layer)
    {
        GameObject host = new("DoorwayGlare") { layer = layer };
        host.transform.SetParent(wall.transform, false);
        DoorwayGlare glare = host.AddComponent<DoorwayGlare>();

        // The spot sits inside the corridor and throws its cone down the way.
        GameObject glareLightPoint = new("GlareLight") { layer = layer };
        glareLightPoint.transform.SetParent(host.transform, false);
        // The spot sits 0.6 in from the corridor's far end. For example z0 = 2 and deep = 3 put it
        // at z = −0.4, facing down the way toward the opening.
        glareLightPoint.transform.localPosition = new Vector3(cx, 1.6f, z0 - deep + 0.6f);
        glareLightPoint.transform.localRotation = Quaternion.identity;

        Light spot = glareLightPoint.AddComponent<Light>();
        spot.type = LightType.Spot;
        spot.color = new Color(0.95f, 0.96f, 1f);
        spot.range = 30f;
        spot.spotAngle = 60f;
        spot.shadows = LightShadows.Soft;
        HDAdditionalLightData spotHd = glareLightPoint.AddComponent<HDAdditionalLightData>();
        spotHd.range = 30f;
        spotHd.SetSpotAngle(60f, CellSize);
        // Starts at 0 lumens and disabled. Only the glare's level turns it on, with Lumen stored
        // below.
        spotHd.SetIntensity(0f, LightUnit.Lumen);
        try
        {
            // Shadow setup can throw. The light still works unshadowed, so the failure is only
            // logged.
            spotHd.EnableShadows(true);
            spotHd.SetShadowResolution(512);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogDebug($"Couldn't turn on the doorway glare's shadows: {exception.Message}");
        }
        spot.enabled = false;

        glare.Light = spot;
        glare.Hd = spotHd;
        glare.Lumen = GlareLumen;

        // A soft unlit card over the opening, so the doorway glows.
        Shader unlit = Shader.Find("HDRP/Unlit");
        if (unlit != null)
        {
            Material cardMaterial = new(unlit) { name = "BagDoorwayGlare", hideFlags = HideFlags.HideAndDontSave };
            // The glow texture is made on first need and shared by later cards.
            if (glareTexture is null)
            {
                glareTexture = MakeGlareTexture();
            }
            if (cardMaterial.HasProperty("_UnlitColorMap"))
            {
                cardMaterial.SetTexture("_UnlitColorMap", glareTexture);
            }
            try
            {
                HDMaterial.SetSurfaceType(cardMaterial, true);
                if (cardMaterial.HasProperty("_BlendMode"))
                {
                    // In HDRP's blend-mode enum 1 is additive, so the card brightens whatever lies
                    // behind it. The see-throughs use 0, which is alpha.
                    cardMaterial.SetFloat("_BlendMode", 1f);
                }
                HDMaterial.ValidateMaterial(cardMaterial);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogDebug($"Couldn't set up the doorway glare's glow: {exception.Message}");
            }
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = "GlareGlow";
            glow.layer = layer;
            // The quad's collider is removed so the card never blocks movement or rays. Destroy
            // takes effect at the end of the frame.
            UnityEngine.Object.Destroy(glow.GetComponent<Collider>());
            glow.transform.SetParent(host.transform, false);
            // The card sits at 55% of the opening's height, for example top = 3 puts it at y =
            // 1.65, and 0.35 inside the opening.
            glow.transform.localPosition = new Vector3(cx, top * 0.55f, z0 - 0.35f);
            glow.transform.localScale = new Vector3(LiningTall, 3.6f, 1f);
            MeshRenderer glowRenderer = glow.GetComponent<MeshRenderer>();
            glowRenderer.sharedMaterial = cardMaterial;
            glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
            glowRenderer.receiveShadows = false;
            glowRenderer.enabled = false;
            glare.Card = glowRenderer;
            glare.CardMaterial = cardMaterial;
            // Tripled past 1 so the HDR card reads as a bright glow rather than flat white.
            glare.CardColor = new Color(1f, 1f, 1f) * 3f;
        }

        // Called only after the light, its HD data and the card are all wired up. This way level 0
        // is applied to every part at once.
        glare.SetLevel(0f);
        return glare;
    }

    private static Texture2D MakeGlareTexture()
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, mipChain: true)
        {
            name = "BagDoorwayGlare",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Maps pixel centres onto −1..1. Pixel 0 lands at −0.992 and pixel 127 at +0.992,
                // so the falloff is symmetric and no pixel sits exactly on the centre.
                float dx = (x + 0.5f) / 128f * 2f - 1f;
                float dy = (y + 0.5f) / 128f * 2f - 1f;
                // Corners reach a distance of about 1.4. The clamp below makes everything past 1
                // fully clear, so the glow is a disc, not a square.
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // 1 in the middle, 0 at the edge, with a hermite ease so no ring shows through.
                float a = Mathf.Clamp01(1f - distance);
                // Smoothstep, 3a² − 2a³. For example a = 0.25 gives 0.156, a = 0.5 stays 0.5, and
                // a = 0.75 gives 0.844. The slope is zero at both ends, so neither the centre nor
                // the rim shows a crease.
                a = a * a * (3f - 2f * a);
                byte value = (byte)Mathf.RoundToInt(a * 255f);
                // All four channels carry the same value, so the fade works whether the shader
                // reads colour or alpha.
                pixels[y * 128 + x] = new Color32(value, value, value, value);
            }
        }
        texture.SetPixels32(pixels);
        // Dropping the CPU copy saves memory, but the pixels can't be read or set again after
        // this.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    // -- Home materials ---------------------------------------------------

    // Couch, table, TV stand and the decorating things: a cozy mid-century pass over the
    // sheet-and-strut look the rest of the bay has.

    private void EnsureHomeFurnitureMaterials()
    {
        // homeSofa is assigned first and serves as the built flag. Every other home material is
        // made only on the same pass, so none of them is rebuilt on later calls.
        if (homeSofa != null)
        {
            return;
        }

        // Every home material uses the bay's cloth shader.
        Shader sh = fabric.shader;
        Material M(string name, Color c, float smooth) => NewMaterial(sh, name, null, c, smooth);
        homeSofa = M("BagHomeSofa", new Color(0.71f, 0.64f, 0.53f), 0.10f);
        homeOak = M("BagHomeOak", new Color(0.62f, FridgeDepth, 0.31f), 0.35f);
        homeCounter = M("BagHomeCounter", new Color(0.55f, 0.54f, 0.52f), 0.55f);
        homeCabinet = M("BagHomeCabinet", new Color(0.78f, 0.82f, TubWide), 0.30f);
        homeBlack = M("BagHomeBlack", new Color(0.05f, 0.05f, 0.05f), 0.40f);
        homeScreen = M("BagHomeScreen", new Color(0.02f, FridgeWall, 0.03f), 0.9f);
        homePorcelain = M("BagHomePorcelain", new Color(0.95f, 0.95f, 0.94f), 0.8f);
        homeMirror = M("BagHomeMirror", new Color(0.62f, 0.68f, PocketDronePitch), 0.95f);
        if (homeMirror.HasProperty("_Metallic"))
        {
            homeMirror.SetFloat("_Metallic", 0.9f);
        }
        homeDuvet = M("BagHomeDuvet", new Color(0.78f, 0.70f, CalendarTall), 0.10f);
        homeSheet = M("BagHomeSheet", new Color(0.93f, SmallChairBackTop, 0.90f), 0.10f);
        homeTowel = M("BagHomeTowel", new Color(0.62f, 0.74f, 0.82f), 0.05f);
        homeRugA = M("BagHomeRugA", new Color(ChairSeatDepth, SmallChairWidth, 0.32f), 0.05f);
        homeRugB = M("BagHomeRugB", new Color(0.82f, TubWide, 0.62f), 0.05f);
        homeLeaf = M("BagHomeLeaf", new Color(0.20f, SmallChairWidth, 0.20f), 0.3f);
        homePot = M("BagHomePot", new Color(ChairSeatDepth, ShrinkSeconds, 0.26f), 0.2f);
        homeShade = M("BagHomeShade", new Color(0.95f, 0.88f, 0.74f), 0.1f);
        if (homeShade.HasProperty("_EmissiveColor"))
        {
            // The shade glows, so it reads as the light at a glance.
            homeShade.SetColor("_EmissiveColor", new Color(1f, 0.82f, 0.55f) * 3f);
            // Validation is best effort here. If it throws, the emissive colour set above stays on
            // the material.
            try { HDMaterial.ValidateMaterial(homeShade); } catch { }
        }
        // Must come after the emissive colour is set, so the dimmed copy starts from the glowing
        // shade.
        homeShadeDim = Dimmed(homeShade, "BagHomeShadeDim");
        homeShadeOff = M("BagHomeShadeOff", new Color(0.62f, TubHigh, FridgeDepth), 0.1f);
        homeToyA = M("BagHomeToyA", new Color(0.85f, 0.30f, 0.25f), 0.5f);
        homeToyB = M("BagHomeToyB", new Color(0.25f, 0.50f, 0.85f), 0.5f);
        homeToyC = M("BagHomeToyC", new Color(0.95f, 0.78f, 0.25f), 0.5f);
        homeVase = M("BagHomeVase", new Color(0.55f, ChairSeatDepth, PocketDronePitch), 0.75f);
        homeStem = M("BagHomeStem", new Color(0.33f, 0.52f, 0.25f), 0.2f);
        homePetalPink = M("BagHomePetalPink", new Color(0.93f, 0.55f, ChairSeatDepth), 0.15f);
        homePetalCream = M("BagHomePetalCream", new Color(0.97f, 0.93f, 0.84f), 0.15f);
        homeBowlWood = M("BagHomeBowlWood", new Color(0.55f, 0.36f, 0.20f), 0.5f);
        homeBowlInside = M("BagHomeBowlInside", new Color(0.40f, 0.25f, 0.13f), 0.4f);
        homeApple = M("BagHomeApple", new Color(PocketDronePitch, CushionThick, TubSide), TubFadeAt);
        homeOrange = M("BagHomeOrange", new Color(0.96f, 0.50f, TubSide), 0.3f);
        homePear = M("BagHomePear", new Color(ChairSeatDepth, 0.74f, 0.26f), 0.45f);
        homeBanana = M("BagHomeBanana", new Color(0.96f, 0.84f, 0.30f), 0.35f);
        homeGrape = M("BagHomeGrape", new Color(0.33f, 0.13f, 0.36f), 0.6f);
        homeFruitStalk = M("BagHomeFruitStalk", new Color(0.32f, PocketDroneVolume, 0.12f), 0.2f);
        homeSteel = M("BagHomeSteel", new Color(0.7f, PocketDronePitch, 0.74f), 0.85f);
        if (homeSteel.HasProperty("_Metallic"))
        {
            homeSteel.SetFloat("_Metallic", 0.8f);
        }
        homeKettle = M("BagHomeKettle", new Color(0.86f, 0.85f, 0.8f), 0.7f);
        homeKettleWater = M("BagHomeKettleWater", new Color(0.45f, 0.6f, 0.7f), 0.95f);
        homeNotePaper = M("BagHomeNotePaper", new Color(0.99f, 0.9f, SmallChairWidth), 0.05f);
        homeMagnet = M("BagHomeMagnet", new Color(0.80f, 0.15f, 0.12f), 0.6f);
        homeOakDark = M("BagHomeOakDark", new Color(0.48f, TubWaterY, PocketDroneVolume), 0.4f);
    }

    // -- Home furniture ---------------------------------------------------

    private void Rug(GameObject g, float w, float d, Material mat, int layer)
    {
        NoShadow(Block(g, "Rug", new Vector3(0f, PipingRadius, 0f), new Vector3(w, RugThick, d), mat, layer, collide: false));
        // The border always takes the other rug colour. A homeRugA rug gets a homeRugB border, and
        // any other material, homeRugB included, gets homeRugA.
        NoShadow(Block(g, "Border", new Vector3(0f, FridgeDoorGap, 0f),
            new Vector3(w + TubSide, 0.008f, d + TubSide),
            homeRugB == mat ? homeRugA : homeRugB, layer, collide: false));
    }

    /// <summary>A two-seat sofa: base, back, plump cushions, arms, shallow feet.</summary>
    private void Sofa(GameObject g, float width, int layer)
    {
        Block(g, "Base", new Vector3(0f, PocketDroneVolume, 0f), new Vector3(width, 0.36f, 0.85f), homeSofa, layer, collide: true);
        Block(g, "Back", new Vector3(0f, 0.62f, -0.34f), new Vector3(width, 0.5f, 0.18f), homeSofa, layer, collide: true);
        foreach (float s in new[] { -1f, 1f })
        {
            Block(g, "Arm", new Vector3(s * (width / 2f - CushionThick), 0.52f, 0f), new Vector3(0.18f, 0.30f, 0.85f), homeSofa, layer, collide: true);
        }
        // Seat cushions (one per seat) and back cushions, each slightly puffed.
        int seats = width > 1.2f ? 2 : 1;
        // The width minus two 0.18 arms. Width 1.8 gives inner 1.44 and two 0.72 slots centred at
        // −0.36 and +0.36. Width 1.0 has one seat, with a 0.64 slot centred at 0.
        float inner = width - 0.36f;
        float gap = inner / seats;
        for (int i = 0; i < seats; i++)
        {
            float x = -inner / 2f + gap * (i + 0.5f);
            // Each cushion is 0.02 narrower than its slot and each back cushion 0.04 narrower,
            // which leaves a visible seam between neighbours.
            Block(g, "Cushion", new Vector3(x, FridgeDepth, 0.06f), new Vector3(gap - 0.02f, 0.12f, 0.64f), homeSofa, layer, collide: false);
            // The back cushions are tipped 8° about X so they lean back into the sofa's back.
            Block(g, "BackCushion", new Vector3(x, 0.68f, -0.20f), new Vector3(gap - 0.04f, ShrinkSeconds, 0.12f), homeSofa, layer, collide: false)
                .transform.localRotation = Quaternion.Euler(-8f, 0f, 0f);
        }
        // Four shallow oak feet.
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sz in new[] { -0.36f, 0.36f })
            {
                NoShadow(Block(g, "Foot", new Vector3(sx * (width / 2f - 0.06f), 0.02f, sz),
                    new Vector3(0.05f, 0.04f, 0.05f), homeOak, layer, collide: false));
            }
        }
    }

    /// <summary>The little coffee table with a lower shelf and a book to put on it.</summary>
    private void CoffeeTable(GameObject g, int layer)
    {
        Block(g, "Top", new Vector3(0f, SmallChairWidth, 0f), new Vector3(1.1f, 0.04f, 0.6f), homeOak, layer, collide: true);
        Block(g, "Shelf", new Vector3(0f, 0.12f, 0f), new Vector3(1.0f, 0.02f, 0.5f), homeOak, layer, collide: false);
        foreach (float sx in new[] { -0.5f, 0.5f })
        {
            foreach (float sz in new[] { -0.25f, 0.25f })
            {
                Block(g, "Leg", new Vector3(sx, 0.2f, sz), new Vector3(0.04f, 0.4f, 0.04f), homeOak, layer, collide: false);
            }
        }
        // A book lying flat, and a mug beside it.
        Block(g, "Book", new Vector3(-0.25f, 0.455f, 0.05f), new Vector3(PocketDroneVolume, 0.03f, 0.3f), homeToyB, layer, collide: false)
            .transform.localRotation = Quaternion.Euler(0f, 12f, 0f);
        Round(g, "Mug", new Vector3(0.3f, 0.485f, -0.1f), new Vector3(TubSide, 0.045f, TubSide), PrimitiveType.Cylinder, homePorcelain, layer);
    }

    /// <summary>The TV stand: a cabinet with two doors, the set's foot and neck, and the set
    /// itself, switched off. The screen faces +Z.</summary>
    private void TvStand(GameObject g, int layer)
    {
        Block(g, "Stand", new Vector3(0f, 0.25f, 0f), new Vector3(1.5f, 0.50f, SmallChairWidth), homeOak, layer, collide: true);
        foreach (float sx in new[] { -0.375f, 0.375f }) // two doors
        {
            NoShadow(Block(g, "Door", new Vector3(sx, 0.25f, 0.212f), new Vector3(0.7f, SmallChairWidth, PipingRadius), homeTrim, layer, collide: false));
        }
        // The set stands on a foot and neck on top of the stand.
        Block(g, "TvFoot", new Vector3(0f, 0.52f, 0f), new Vector3(0.36f, 0.04f, PocketDroneVolume), homeBlack, layer, collide: false);
        Block(g, "TvNeck", new Vector3(0f, 0.60f, -0.02f), new Vector3(0.06f, 0.14f, 0.04f), homeBlack, layer, collide: false);
        Block(g, "Tv", new Vector3(0f, 0.98f, 0f), new Vector3(1.24f, PocketDronePitch, 0.06f), homeBlack, layer, collide: true);
        // The set is 0.06 deep, so its front face is at 0.03. The screen sits at 0.031, just in
        // front of it, so the two faces don't fight for depth.
        NoShadow(Block(g, "Screen", new Vector3(0f, 0.98f, 0.031f), new Vector3(1.18f, ChairSeatDepth, 0.002f), homeScreen, layer, collide: false));
    }

    /// <summary>A side table by the couch: oak legs and body, a drawer front with a brass knob,
    /// a lower shelf with a book, and optionally a small lamp whose light joins the home's
    /// lamps.</summary>
    private void SideTable(GameObject g, int layer, bool lamp)
    {
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sz in new[] { -1f, 1f })
            {
                // Only the front pair of legs (sz > 0) passes collide: true.
                Block(g, "Leg", new Vector3(sx * 0.19999999f, 0.14f, sz * 0.175f), new Vector3(0.04f, 0.28f, 0.04f), homeOak, layer, collide: sz > 0f);
            }
        }
        Block(g, "Body", new Vector3(0f, 0.405f, 0f), new Vector3(0.45f, 0.25f, 0.40f), homeOak, layer, collide: true);
        Block(g, "Top", new Vector3(0f, 0.5375f, SeamWidth), new Vector3(0.48f, FridgeWall, 0.43f), homeOak, layer, collide: true);
        NoShadow(Block(g, "TopEdge", new Vector3(0f, 0.524f, PocketDroneVolume), new Vector3(0.48f, PipingRadius, PipingRadius), homeOakDark, layer, collide: false));
        NoShadow(Block(g, "Gap", new Vector3(0f, 0.405f, 0.2005f), new Vector3(0.41f, 0.2f, 0.002f), homeBlack, layer, collide: false));
        PanelFront(g, new Vector3(0f, 0.405f, 0.20f), 0.39999998f, 0.19f, panels: 1, topPanel: null, layer);
        BrassKnob(g, new Vector3(0f, 0.405f, 0.218f), layer);
        Block(g, "Shelf", new Vector3(0f, TubSide, 0f), new Vector3(0.39999998f, 0.02f, 0.35f), homeOak, layer, collide: false);
        NoShadow(Block(g, "Book", new Vector3(0.03f, 0.105f, ScreamChance), new Vector3(0.2f, 0.03f, 0.27f), homeToyB, layer, collide: false));
        NoShadow(Block(g, "BookPages", new Vector3(0.03f, 0.105f, 0.0105f), new Vector3(0.19f, 0.024f, 0.262f), homeSheet, layer, collide: false));
        if (!lamp)
        {
            return;
        }
        // A small lamp: base, stem and a glowing shade, with its light at the shade.
        Vector3 wickAt = new(0f, 0.84f, 0f);
        Round(g, "LampBase", new Vector3(0f, 0.60f, 0f), new Vector3(0.12f, 0.06f, 0.12f), PrimitiveType.Sphere, homePorcelain, layer);
        // A Unity cylinder is 2 units tall, so a Y scale of 0.1 makes a 0.2 stem spanning
        // 0.60–0.80, from the base up to the shade.
        NoShadow(Round(g, "LampStem", new Vector3(0f, 0.70f, 0f), new Vector3(0.02f, 0.2f * 0.5f, 0.02f), PrimitiveType.Cylinder, metal, layer));
        // The shade's Y scale of 0.1 makes it 0.2 tall, spanning 0.76–0.96, so the light at 0.84
        // sits inside it.
        GameObject shade = Round(g, "LampShade", new Vector3(0f, 0.86f, 0f), new Vector3(0.28f, 0.5f * 0.2f, 0.28f), PrimitiveType.Cylinder, homeShade, layer);
        NoShadow(shade);
        Light light = HomeLight(g, wickAt, 160f, 4f, layer, lamp: true);
        // Registers the light with the shade's renderer and its off material so the lamp can be
        // switched with the others. Without a homeBuilding the light is still made but never
        // registered.
        homeBuilding?.Lamps.Add((light, shade.GetComponent<MeshRenderer>(), homeShadeOff));
    }

    /// <summary>A cabinet front: a back plate and panels framed by beads - one panel for a
    /// drawer front, more for doors. When topPanel is given, the last panel is a mirror of
    /// it. Stands proud of its face, so the panels read as joints rather than paint.</summary>
    private void PanelFront(GameObject g, Vector3 c, float w, float h, int panels, Material topPanel, int layer)
    {
        // A back plate behind the bead frame, so the front has depth.
        NoShadow(Block(g, "Front", c + new Vector3(0f, 0f, 0.009f), new Vector3(w, h, FlipFlopTop), homeOak, layer, collide: false));
        float inner = w - 0.07f;
        // Each panel is framed by 0.035 rails above, below and between. For example h = 0.19 with
        // one panel gives a slot of 0.19 − 0.07 = 0.12.
        float slot = (h - 0.035f * (panels + 1)) / panels;
        // Below 0.03 the panels would be slivers, so only the back plate is kept.
        if (slot < 0.03f)
        {
            return;
        }
        for (int p = 0; p < panels; p++)
        {
            // This is the centre of panel p. With c.y = 0.405, h = 0.19 and slot = 0.12, the
            // single panel centres at 0.405 − 0.095 + 0.035 + 0.06 = 0.405.
            Vector3 at = new(c.x, c.y - h / 2f + 0.035f + slot / 2f + p * (slot + 0.035f), c.z + FlipFlopTop);

            // A joint bead framing the panel: fielded panelling, not one smooth face.
            foreach (float s in new[] { -1f, 1f })
            {
                NoShadow(Block(g, "Bead", at + new Vector3(0f, s * (slot / 2f + PipingRadius), FridgeDoorInset),
                    new Vector3(inner + 0.024f, RugThick, PipingRadius), homeOakDark, layer, collide: false));
                NoShadow(Block(g, "Bead", at + new Vector3(s * (inner / 2f + PipingRadius), 0f, FridgeDoorInset),
                    new Vector3(RugThick, slot, PipingRadius), homeOakDark, layer, collide: false));
            }

            // Only the last panel becomes the mirror, and only when topPanel is given.
            bool last = topPanel != null && p == panels - 1;
            // The mirror fills the whole slot, while oak panels are 0.03 smaller so a margin of
            // frame shows round them.
            NoShadow(Block(g, last ? "Mirror" : "Panel", at + new Vector3(0f, 0f, 0.002f),
                last ? new Vector3(inner, slot, FridgeDoorGap) : new Vector3(inner - 0.03f, slot - 0.03f, FridgeDoorGap),
                last ? topPanel : homeOak, layer, collide: false));
        }
    }

    /// <summary>A brass bar pull: two posts with plates, and a bar across them, running up or
    /// across.</summary>
    private void BarPull(GameObject g, Vector3 at, float length, bool upright, int layer)
    {
        Vector3 along = upright ? Vector3.up : Vector3.right;
        foreach (float sign in new[] { -1f, 1f })
        {
            Vector3 end = at + along * (sign * length / 2f);
            Rail(g, end, end + new Vector3(0f, 0f, FridgeWall), homeBrass, layer, SeamWidth);
            NoShadow(Round(g, "PullPlate", end + new Vector3(0f, 0f, 0.001f),
                new Vector3(FlipFlopTop, FlipFlopTop, FridgeDoorGap), PrimitiveType.Sphere, homeBrass, layer));
        }
        // The bar runs between the post tips, offset forward by the same FridgeWall as the posts,
        // so it meets their ends.
        Rail(g, at - along * (length / 2f) + new Vector3(0f, 0f, FridgeWall), at + along * (length / 2f) + new Vector3(0f, 0f, FridgeWall), homeBrass, layer, PipingRadius);
    }

    /// <summary>A round brass knob on a short stalk, standing proud of the drawer front.</summary>
    private void BrassKnob(GameObject g, Vector3 at, int layer)
    {
        GameObject plate = Round(g, "KnobPlate", at + new Vector3(0f, 0f, 0.002f), new Vector3(0.035f, 0.002f, 0.035f), PrimitiveType.Cylinder, homeBrass, layer);
        plate.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
        NoShadow(plate);
        Rail(g, at, at + new Vector3(0f, 0f, 0.016f), homeBrass, layer, PipingRadius);
        NoShadow(Round(g, "Knob", at + new Vector3(0f, 0f, 0.022f), new Vector3(0.03f, 0.03f, 0.022f), PrimitiveType.Sphere, homeBrass, layer));
    }

    /// <summary>A keyhole escutcheon: a brass plate with a dark slot and a round top.</summary>
    private void Keyhole(GameObject g, Vector3 at, int layer)
    {
        NoShadow(Block(g, "Escutcheon", at + new Vector3(0f, 0f, 0.001f), new Vector3(0.024f, 0.04f, 0.002f), homeBrass, layer, collide: false));
        NoShadow(Block(g, "Keyhole", at + new Vector3(0f, -0.004f, WebThread), new Vector3(SeamWidth, 0.016f, 0.001f), homeBlack, layer, collide: false));
        NoShadow(Round(g, "KeyholeTop", at + new Vector3(0f, PipingRadius, WebThread), new Vector3(0.009f, 0.009f, 0.001f), PrimitiveType.Sphere, homeBlack, layer));
    }

    /// <summary>A stem with a rosette of leaves on top, in a clay pot.</summary>
    private void Plant(GameObject g, float tall, int layer)
    {
        Round(g, "Pot", new Vector3(0f, DroneVolume, 0f), new Vector3(0.32f, DroneVolume, 0.32f), PrimitiveType.Cylinder, homePot, layer);
        NoShadow(Round(g, "Stem", new Vector3(0f, tall / 2f, 0f), new Vector3(FridgeWall, tall / 2f, FridgeWall), PrimitiveType.Cylinder, homeLeaf, layer));
        // Seeded from the height, for example tall 1.2 gives seed 1200. A plant rebuilds
        // identically, but two plants of the same height get identical leaves.
        System.Random lr = new((int)(tall * 1000f)); // same plant, same leaves, every visit
        for (int i = 0; i < 7; i++)
        {
            // The seven clusters climb from 45% of the height (i = 0) to the very top (i = 6).
            float height = tall * (0.45f + 0.55f * i / 6f);
            // 2.4 rad is about 137.5°, the golden angle, so successive clusters never line up in a
            // column.
            float angle = i * 2.4f;
            Round(g, "Leaves", new Vector3(Mathf.Cos(angle) * 0.12f, height, Mathf.Sin(angle) * 0.12f),
                new Vector3(0.32f, 0.18f, 0.28f) * (0.8f + (float)lr.NextDouble() * 0.4f),
                PrimitiveType.Sphere, homeLeaf, layer);
        }
    }

    /// <summary>A wall of books in shelved rows.</summary>
    private void Bookcase(GameObject g, float width, float tall, System.Random rng, int layer)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            Block(g, "Side", new Vector3(side * (width / 2f - ScreamChance), tall / 2f, 0f), new Vector3(0.02f, tall, 0.32f), homeOak, layer, collide: true);
        }
        Block(g, "Back", new Vector3(0f, tall / 2f, -0.155f), new Vector3(width, tall, ScreamChance), homeOak, layer, collide: false);
        // At least two rows, so even a short case has a middle shelf.
        int shelves = Mathf.Max(2, Mathf.RoundToInt(tall / ShrinkSeconds));
        float rowTall = tall / shelves;
        Material[] bookColours = { homeToyA, homeToyB, homeToyC, homeDuvet, homeLeaf, homeSheet };
        // Runs shelves + 1 times. The last pass lays only the top board and stops before adding
        // books to it.
        for (int s = 0; s <= shelves; s++)
        {
            float y = s * rowTall;
            // The clamp pulls the bottom and top boards inside the case instead of centring them
            // on its edges.
            Block(g, "Shelf", new Vector3(0f, Mathf.Clamp(y, ScreamChance, tall - ScreamChance), 0f), new Vector3(width - 0.02f, 0.02f, 0.32f), homeOak, layer, collide: false);
            if (s == shelves)
            {
                break;
            }
            // Books in a shelf: a row of upright spines, and a gap every so often.
            float x = -width / 2f + 0.04f;
            while (x < width / 2f - TubSide)
            {
                // Both random draws happen before the gap check, so a given rng state always
                // yields the same layout. Because rng is passed in, building anything else with it
                // first changes every book.
                float thick = FridgeWall + (float)rng.NextDouble() * 0.03f;
                float tall2 = rowTall * (0.6f + (float)rng.NextDouble() * 0.28f);
                // About one slot in eight is left empty.
                if (rng.NextDouble() < 0.12)
                {
                    x += TubSide; // a gap where one's been taken down
                    continue;
                }
                NoShadow(Block(g, "Book", new Vector3(x + thick / 2f, y + ScreamChance + tall2 / 2f, 0.02f),
                    new Vector3(thick, tall2, PocketDroneVolume), bookColours[rng.Next(bookColours.Length)], layer, collide: false));
                x += thick + FridgeDoorInset;
            }
        }
    }

    /// <summary>Framed art: a frame with a canvas quad in front of it, taking the next of the
    /// picture materials in turn.</summary>
    private void Picture(GameObject root, Vector3 at, float yaw, float w, float h, int layer, bool landscape)
    {
        GameObject pic = Group(root, "Picture", at, yaw, layer);
        NoShadow(Block(pic, "Frame", new Vector3(0f, 0f, RugThick), new Vector3(w + 0.07f, h + 0.07f, 0.024f), landscape ? homeOak : homeBlack, layer, collide: false));
        GameObject canvas = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.Destroy(canvas.GetComponent<Collider>());
        canvas.name = "Canvas";
        canvas.layer = layer;
        canvas.transform.SetParent(pic.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 0f, 0.0255f);
        // A Unity quad faces −Z, so turning it 180° makes the canvas face +Z, the same way as the
        // frame's front.
        canvas.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        canvas.transform.localScale = new Vector3(w, h, 1f);
        // Takes the six picture materials in turn, so the seventh picture repeats the first.
        canvas.GetComponent<MeshRenderer>().sharedMaterial = homePicture[homePictureNext++ % OutsideViews];
    }
}
