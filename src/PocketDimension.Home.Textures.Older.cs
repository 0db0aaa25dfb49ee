/*
 * Builds the pocket dimension's home and bathroom look: lazily created materials, procedurally
 * painted textures, ceiling and point lights, a slide and tiled bathroom surfaces.
 * EnsureHomeMaterials and EnsureBathroomMaterials each return early once their first field is set,
 * so later calls reuse the same materials. BathroomTiles calls EnsureBathroomMaterials itself
 * before it uses them. Textures are painted into Color arrays on the CPU from fixed seeds, so
 * every run produces the same pictures, and are then uploaded with mipmaps. Ceiling lights and
 * non-lamp lights are recorded in homeBuilding's Glows and Lights lists when homeBuilding is set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
namespace BagOfHolding {
  internal sealed partial class PocketDimension : MonoBehaviour {
    /// <summary>
    /// Only homeWall is checked, and it is assigned first, so once it is non-null the whole set is
    /// treated as built. Every material uses fabric's shader. Each of the six outside textures is
    /// shared by three materials.
    /// </summary>
    void EnsureHomeMaterials() {
      if (homeWall != null) return;
      var shader = fabric.shader;
      homeWall = NewMaterial(shader, "BagHomeWall", null, new Color(0.90f, 0.89f, 0.86f), BubblesVolume);
      homeTrim = NewMaterial(shader, "BagHomeTrim", null, new Color(0.96f, EndDoorWidth, 0.93f), 0.35f);
      homeCeiling = NewMaterial(shader, "BagHomeCeiling", null, new Color(0.93f, SmallChairBackTop, 0.90f), 0.05f);
      slideEdge = NewMaterial(shader, "BagSlideEdge", null, new Color(0.78f, DroneVolume, BubblesVolume), 0.6f);
      slideInside = NewMaterial(shader, "BagSlideInside", null, new Color(LabelHalfHeight, 0.06f, 0.18f), 0.4f);
      holeDarkHome = NewMaterial(shader, "BagSlideDeep", null, new Color(SeamWidth, PipingRadius, 0.02f), 0f);
      homeFrontDoor = NewMaterial(shader, "BagHomeFrontDoor", null, new Color(0.26f, 0.40f, 0.34f), 0.45f);
      homeBrass = NewMaterial(shader, "BagHomeBrass", null, new Color(0.78f, 0.60f, 0.28f), 0.8f);
      // Metallic is set only when the shader exposes the property, so a shader without it is left
      // unchanged.
      if (homeBrass.HasProperty("_Metallic")) homeBrass.SetFloat("_Metallic", 0.85f);
      homeVoid = NewMaterial(shader, "BagHomeVoid", null, Color.black, 0f);
      homeVoidWhite = NewMaterial(shader, "BagHomeVoidWhite", null, new Color(0.8f, 0.8f, 0.82f), 0f);
      if (homeVoidWhite.HasProperty("_EmissiveColor")) homeVoidWhite.SetColor("_EmissiveColor", new Color(0.90f, 0.90f, EndDoorWidth) * 1.6f);
      // Validation errors are swallowed, so the white void keeps its emissive colour even if
      // validation throws.
      try { HDMaterial.ValidateMaterial(homeVoidWhite); } catch { }
      homeViewDead = NewMaterial(shader, "BagHomeViewDead", null, new Color(0.015f, 0.018f, 0.022f), 0.7f);
      // This copy of bulbGlass has emission cut to 2.5% and base colour halved, and
      // HomeCeilingLight pairs it with each shade.
      bulbGlassDim = Dimmed(bulbGlass, "BagHomeBulbDim");
      homeViewOn = new Material[6]; homeViewOff = new Material[6]; homePicture = new Material[6];
      // For index i there is a lit window (emissive map plus a strong emissive colour), an unlit
      // window (dark tinted base) and a picture (warm tint, low smoothness), all on texture t.
      for (int i = 0; i < 6; i++) {
        var t = MakeOutsideTexture(i);

        var on = homeViewOn[i] = NewMaterial(shader, "BagHomeView" + i, t, Color.white, 0.5f);
        if (on.HasProperty("_EmissiveColorMap")) on.SetTexture("_EmissiveColorMap", t);
        if (on.HasProperty("_EmissiveColor")) on.SetColor("_EmissiveColor", Color.white * 7f);
        // Unlike the other validations, a failure here is logged as a warning and the loop still
        // goes on to build the off and picture materials.
        try { HDMaterial.ValidateMaterial(on); } catch (Exception e) { Plugin.Log.LogWarning($"Couldn't light up the home's windows: {e.Message}"); }

        homeViewOff[i] = NewMaterial(shader, "BagHomeViewOff" + i, t, new Color(0.16f, 0.18f, 0.17f), 0.5f);

        homePicture[i] = NewMaterial(shader, "BagHomePicture" + i, t, new Color(0.85f, 0.82f, 0.74f), 0.2f);
      }
    }

    /// <summary>
    /// The fitting and the shade hang from the ceiling height HomeTall, and the light sits 0.30
    /// below it with range 9, before HomeLight applies HomeScale.
    /// </summary>
    void HomeCeilingLight(GameObject root, Vector3 at, float lumen, int layer) {
      float top = HomeTall; NoShadow(Round(root, "Fitting", new(at.x, top - 0.015f, at.z), new(0.42f, 0.015f, 0.42f), PrimitiveType.Cylinder, homeTrim, layer));
      var shade = Round(root, "Shade", new(at.x, top - 0.05f, at.z), new(0.36f, 0.06f, 0.36f), PrimitiveType.Sphere, bulbGlass, layer);
      NoShadow(shade);
      // The shade's renderer is stored with its dim material; when homeBuilding is null nothing is
      // recorded.
      homeBuilding?.Glows.Add((shade.GetComponent<MeshRenderer>(), bulbGlassDim));
      HomeLight(root, new Vector3(at.x, top - 0.30f, at.z), lumen, 9f, layer);
    }

    /// <summary>
    /// Lumen and range are both multiplied by HomeScale, and the range is written to Light and to
    /// HDAdditionalLightData so the two agree. Lamps are not added to Lights. For other lights the
    /// recorded lumen is the scaled value.
    /// </summary>
    Light HomeLight(GameObject parent, Vector3 at, float lumen, float range, int layer, bool lamp = false) {
      var l = new GameObject("HomeLight") { layer = layer };
      l.transform.SetParent(parent.transform, false);
      l.transform.localPosition = at;
      var light = l.AddComponent<Light>();
      light.type = LightType.Point; light.color = new Color(1f, 0.83f, TableSize); light.shadows = LightShadows.None;
      const float s = HomeScale;
      lumen *= s; range *= s;
      light.range = range;
      var hd = l.AddComponent<HDAdditionalLightData>();
      hd.SetIntensity(lumen, LightUnit.Lumen);
      hd.range = range;
      if (!lamp) homeBuilding?.Lights.Add((light, hd, lumen));
      return light;
    }

    /// <summary>
    /// The panel is centred 0.65 above bottom with height 1.3, so it rises from bottom to bottom +
    /// 1.3. Its trim sits at z 0.202 to 0.212, just ahead of z 0.2. The caller receives the panel's
    /// collider.
    /// </summary>
    Collider SlidePanel(GameObject g, float bottom, int layer) {
      float mid = bottom + 0.65f;
      var panel = Block(g, "SlidePanel", new(0f, mid, 0.1f), new(1.3f, 1.3f, 0.2f), redPlastic, layer, true);
      // For f = -1 and 1 this adds one vertical and one horizontal strip, four strips in all,
      // framing the panel 0.63 from its centre.
      foreach (float f in new[] { -1f, 1f }) {
        NoShadow(Block(g, "Edge", new(f * 0.63f, mid, 0.202f), new(0.04f, 1.22f, 0.004f), slideEdge, layer, false));
        NoShadow(Block(g, "Edge", new(0f, mid + f * 0.63f, 0.202f), new(1.22f, 0.04f, 0.004f), slideEdge, layer, false));
      }
      // There are 24 segments on a circle of diameter 0.95. Each is the arc length π·0.95/24 ≈
      // 0.124 tall plus 0.01 of overlap, and it is turned by its angle so its long side runs along
      // the tangent. For example, n = 6 gives angle π/2, a position of (0, mid + 0.475) and a 90°
      // turn.
      for (int n = 0; n < 24; n++) {
        float angle = n * 2f * Mathf.PI / 24f;
        var rim = Block(g, "Rim", new(Mathf.Cos(angle) * 0.95f / 2f, mid + Mathf.Sin(angle) * 0.95f / 2f, 0.212f), new(0.06f, Mathf.PI * 0.95f / 24f + 0.01f, 0.025f), slideEdge, layer, false);
        rim.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
        NoShadow(rim);
      }
      // The outer disc (0.95) and the inner dark disc (0.684) are lifted 0.004 and 0.007 so the
      // inner one sits in front. The 90° X rotation turns each cylinder's axis toward Z.
      foreach (var (size, lift, mat) in new[] { (0.95f, 0.004f, slideInside), (0.684f, 0.007f, holeDarkHome) }) {
        var disc = Round(g, "Inside", new(0f, mid, 0.2f + lift), new(size, 0.002f, size), PrimitiveType.Cylinder, mat, layer);
        disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        NoShadow(disc);
      }
      // Feet are centred at bottom/2 and scaled by bottom/2, with a floor of 0.01 so that a bottom
      // of 0 still gives a visible foot. With SlideBottom's 0.95, that is 0.475.
      foreach (float f in new[] { -1f, 1f })
        NoShadow(Round(g, "Foot", new(f * 0.53f, bottom / 2f, 0.1f), new(0.08f, Mathf.Max(0.01f, bottom / 2f), 0.08f), PrimitiveType.Cylinder, metal, layer));
      return panel.GetComponent<Collider>();
    }

    /// <summary>
    /// The chute drops 0.76 over a run of 2.5. The pitch is atan2(0.76, 2.5) ≈ 16.9° and the length
    /// is √6.8276 ≈ 2.613. A positive X rotation tips +Z downward, so starting at (y 1.12, z 0.2)
    /// the chute ends near (y 0.36, z 2.7), where the lip starts.
    /// </summary>
    void SlideBottom(GameObject g, int layer) {
      SlidePanel(g, 0.95f, layer);
      float run = 2.5f, drop = 0.76f;
      float pitch = Mathf.Atan2(drop, run) * Mathf.Rad2Deg, length = Mathf.Sqrt(run * run + drop * drop);
      var chute = Group(g, "Chute", new(0f, 1.12f, 0.2f), 0f, layer);
      chute.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
      // Bed and sides are centred at length/2 inside the rotated group, so they reach from the
      // chute's origin to its far end.
      Block(chute, "Bed", new(0f, -0.03f, length / 2f), new(0.9f, 0.06f, length), redPlastic, layer, true);
      foreach (float f in new[] { -1f, 1f })
        Block(chute, "Side", new(f * 0.48f, 0.1f, length / 2f), new(0.06f, 0.26f, length), redPlastic, layer, true);
      var lip = Group(g, "Lip", new(0f, 0.36f, 2.7f), 0f, layer);
      Block(lip, "Bed", new(0f, -0.03f, 0.275f), new(0.9f, 0.06f, 0.55f), redPlastic, layer, true);
      foreach (float f in new[] { -1f, 1f }) {
        Block(lip, "Side", new(f * 0.48f, 0.1f, 0.275f), new(0.06f, 0.26f, 0.55f), redPlastic, layer, true);
        NoShadow(Block(lip, "Leg", new(f * 0.4f, -0.18f, 0.47f), new(0.06f, 0.36f, 0.06f), metal, layer, false));
        // These legs stand at z 1.45, about halfway along the run, where the chute is near 1.12 −
        // 0.38 = 0.74 high. That matches their 0.74 height centred at 0.37.
        NoShadow(Block(g, "Leg", new(f * 0.4f, 0.37f, 1.45f), new(0.06f, 0.74f, 0.06f), metal, layer, false));
      }
    }

    /// <summary>
    /// The clone is hidden and not saved. Emission is scaled by 0.025 and base colour by 0.5, and
    /// only properties the shader has are changed. Validation errors are ignored.
    /// </summary>
    static Material Dimmed(Material from, string name) {
      var m = new Material(from) { name = name, hideFlags = HideFlags.HideAndDontSave };
      if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", m.GetColor("_EmissiveColor") * 0.025f);
      if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * 0.5f);
      try { HDMaterial.ValidateMaterial(m); } catch { }
      return m;
    }

    // One of six countryside views: 1 a row of trees, 2 a pond, 3 a tree close up, 4 a picket fence, 5 mountains.
    static Texture2D MakeOutsideTexture(int variant) {
      // Clamp wrapping keeps the edges of the picture from blending with the opposite side when
      // sampled.
      var tex = new Texture2D(256, 160, TextureFormat.RGBA32, true) {
        name = "BagHomeOutside" + variant, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
      };
      var pixels = new Color[256 * 160];
      // The seed is 55 + variant·101, so variant 0 uses 55 and variant 5 uses 560, and each view
      // is the same on every run.
      var rng = new System.Random(55 + variant * 101);
      bool treeLine = variant == 1, pond = variant == 2, nearTree = variant == 3, fence = variant == 4, mountains = variant == 5;

      // Every R call consumes the shared generator, so reordering or adding calls changes every
      // value drawn after that point.
      float R(float min, float max) => min + (float)rng.NextDouble() * (max - min);
      // The tree line fixes a nearly flat far horizon at 0.44 so its 40 crowns sit level.
      float farBase = treeLine ? 0.44f : R(0.42f, 0.5f);
      float farAmp = treeLine ? 0.008f : R(0.03f, 0.07f);
      float farF = R(0.8f, 1.8f), farP = R(0f, 6.28f);
      float nearBase = treeLine || fence ? R(0.3f, 0.36f) : R(0.24f, 0.32f);
      float nearAmp = treeLine || fence ? 0.01f : R(0.04f, 0.09f);
      float nearF = R(0.5f, 1.1f), nearP = R(0f, 6.28f);
      // Far and Near are height curves in 0–1 texture space built from sums of sines over x, with
      // y measured upward from the bottom row.
      float Far(float at) => farBase + farAmp * Mathf.Sin(at * 6.28f * farF + farP) + farAmp * 0.35f * Mathf.Sin(at * 6.28f * 3.3f + farP * 2f);
      float Near(float at) => nearBase + nearAmp * Mathf.Sin(at * 6.28f * nearF + nearP) + 0.012f * Mathf.Sin(at * 6.28f * 4.1f + nearP);
      // Peaks ranges from 0.58 up to 0.75.
      float Peaks(float at) => 0.58f + 0.12f * Mathf.Abs(Mathf.Sin(at * 6.28f * 1.4f + farP)) + 0.05f * Mathf.Abs(Mathf.Sin(at * 6.28f * 3.7f));

      // Distances multiply x by 1.6, the 256/160 aspect ratio, so the sun and cloud puffs come out
      // round rather than stretched.
      var sun = new Vector2(R(0.12f, 0.88f), R(0.72f, 0.9f));
      var clouds = new List<(float x, float y, float r)>();
      // This adds 2 to 5 clouds, each made of two overlapping puffs, the second shifted right and
      // shrunk.
      for (int n = 0, count = 2 + rng.Next(4); n < count; n++) {
        float cx = R(0f, 1f), cy = R(0.74f, 0.94f), cr = R(0.05f, 0.09f);
        clouds.Add((cx, cy, cr));
        clouds.Add((cx + R(0.04f, 0.08f), cy - R(0f, 0.03f), cr * R(0.6f, 0.9f)));
      }
      var trees = new List<(float x, float r)>();
      // With the tree line, 40 trees are spaced n/39 apart with small jitter; otherwise 4 to 11
      // trees are placed at random.
      for (int n = 0, count = treeLine ? 40 : 4 + rng.Next(8); n < count; n++)
        trees.Add((treeLine ? n / 39f + R(-0.01f, 0.01f) : R(0f, 1f), treeLine ? R(0.025f, 0.04f) : R(0.016f, 0.04f)));
      var flowers = new List<Vector2>();
      if (treeLine || fence)
        for (int n = 0; n < 160; n++) flowers.Add(new Vector2(R(0f, 1f), R(0f, nearBase - 0.02f)));
      // The pond and trunk positions are drawn for every variant but are used only by theirs.
      float pondX = R(0.3f, 0.7f), pondHalf = R(0.18f, 0.28f);
      float trunkX = rng.Next(2) == 0 ? R(0.04f, 0.14f) : R(0.86f, 0.96f);
      var flowerColours = new[] { new Color(1f, 0.95f, 0.5f), new Color(1f, 0.98f, 0.98f), new Color(0.95f, 0.6f, 0.75f) };
      float skyTint = R(-0.04f, 0.04f);

      // Layers are painted from back to front: sky, sun glow, clouds, mountains, far hills, trees,
      // pond, near ground with flowers, fence and near tree. Each matching later test overwrites
      // c.
      for (int row = 0; row < 160; row++) {
        for (int col = 0; col < 256; col++) {
          float x = col / 255f, y = row / 159f;
          float far = Far(x), near = Near(x);
          // The sky gradient is flat below y 0.4 and reaches full blue at the top.
          float t = Mathf.Clamp01((y - 0.4f) / 0.6f);
          var c = Color.Lerp(new Color(0.86f, 0.94f, 1f), new Color(0.42f + skyTint, 0.66f, 0.96f - skyTint), Mathf.Pow(t, 0.7f));
          float toSun = Vector2.Distance(new Vector2(x * 1.6f, y), new Vector2(sun.x * 1.6f, sun.y));
          c = Color.Lerp(c, new Color(1f, 0.99f, 0.9f), Mathf.Clamp01(1f - toSun / 0.18f) * 0.9f);
          foreach (var (cx, cy, cr) in clouds) {
            float d = Vector2.Distance(new Vector2(x * 1.6f, y * 1.2f), new Vector2(cx * 1.6f, cy * 1.2f));
            // A cloud covers fully for d ≤ cr/2 and fades to nothing at cr. For example, cr 0.08
            // and d 0.06 give (0.02/0.08)·2 = 0.5, so the blend weight is 0.425.
            c = Color.Lerp(c, Color.white, Mathf.Clamp01((cr - d) / cr * 2f) * 0.85f);
          }
          if (mountains) {
            float peak = Peaks(x);
            if (y < peak)
              c = y > peak - 0.035f ? new Color(0.95f, 0.97f, 1f) : Color.Lerp(new Color(0.5f, 0.6f, 0.72f), new Color(0.62f, 0.7f, 0.8f), Mathf.Clamp01((y - far) / (peak - far)));
          }
          if (y < far)
            c = Color.Lerp(new Color(0.38f, 0.66f, 0.3f), new Color(0.5f, 0.76f, 0.38f), Mathf.Clamp01((y - near) / Mathf.Max(0.01f, far - near)));
          foreach (var (tx, tr) in trees) {
            float crown = Far(tx) + tr * 0.8f;
            if (Vector2.Distance(new Vector2(x * 1.6f, y), new Vector2(tx * 1.6f, crown)) < tr && y > near)
              c = Color.Lerp(new Color(0.15f, 0.38f, 0.14f), new Color(0.24f, 0.5f, 0.2f), (y - crown + tr) / (2f * tr));
          }
          if (pond) {
            // The pond is an ellipse with half-width pondHalf and half-height 0.04, centred 0.035
            // above the near line.
            float px = (x - pondX) / pondHalf, py = (y - (near + 0.035f)) / 0.04f;
            if (px * px + py * py < 1f && y > near - 0.01f)
              c = Color.Lerp(new Color(0.55f, 0.75f, 0.92f), new Color(0.75f, 0.88f, 0.98f), Mathf.Clamp01(0.5f + py * 0.5f + 0.06f * Mathf.Sin(x * 180f)));
          }
          if (y < near) {
            c = Color.Lerp(new Color(0.24f, 0.55f, 0.16f), new Color(0.36f, 0.7f, 0.24f), y / near);
            for (int n = 0; n < flowers.Count; n++) {
              var f = flowers[n];
              // Flowers grow with height, from 0.004 at y = 0 to 0.007 at y = 0.3. They are 0.62
              // as wide as tall, take their colour from the index mod 3, and the first hit wins.
              float size = 0.004f + f.y * 0.01f;
              if (Mathf.Abs(x - f.x) < size * 0.62f && Mathf.Abs(y - f.y) < size) { c = flowerColours[n % 3]; break; }
            }
          }
          if (fence) {
            // There are 14 periods across the width. A picket fills the first 0.28 of a period and
            // is pointed, with its tip at along 0.14 reaching 0.2 + 0.14·0.25 = 0.235. The rails
            // lie at 0.06 and 0.15, ±0.012.
            float along = Mathf.Repeat(x * 14f, 1f);
            bool picket = along < 0.28f && y < 0.2f + (along < 0.14f ? along : 0.28f - along) * 0.25f;
            bool rail = (Mathf.Abs(y - 0.06f) < 0.012f || Mathf.Abs(y - 0.15f) < 0.012f) && y < 0.2f;
            if (picket || rail) c = Color.Lerp(new Color(0.86f, 0.86f, 0.82f), Color.white, Mathf.Clamp01(along * 3f));
          }
          if (nearTree) {
            // The trunk's half-width is 0.035 above y 0.35 and widens to 0.056 at the bottom. It
            // stops at 0.75, and Repeat(u·40) gives the bark stripes.
            float u = (x - trunkX) * 1.6f;
            if (Mathf.Abs(u) < 0.035f + (0.35f - Mathf.Min(y, 0.35f)) * 0.06f && y < 0.75f)
              c = Color.Lerp(new Color(0.3f, 0.2f, 0.12f), new Color(0.42f, 0.3f, 0.18f), Mathf.Repeat(u * 40f, 1f) * 0.5f);
            foreach (var (lx, ly, lr) in new[] { (0f, 0.86f, 0.26f), (0.18f, 0.95f, 0.2f), (-0.16f, 0.92f, 0.2f), (0.05f, 0.72f, 0.16f) }) {
              if (Vector2.Distance(new Vector2(u, y), new Vector2(lx, ly)) < lr)
                c = Color.Lerp(new Color(0.12f, 0.34f, 0.12f), new Color(0.26f, 0.52f, 0.2f), Mathf.Clamp01((y - ly + lr) / (2f * lr) * 0.8f + 0.1f * Mathf.Sin(x * 90f + y * 70f)));
            }
          }
          // Indexing by row·256 + col matches SetPixels' order, where the bottom row comes first,
          // so y increases upward.
          pixels[row * 256 + col] = c;
        }
      }
      tex.SetPixels(pixels);
      tex.Apply(true);
      return tex;
    }

    /// <summary>
    /// The wall and the border each call MakeTileTexture(false), so two identical textures are
    /// generated.
    /// </summary>
    void EnsureBathroomMaterials() {
      if (bathFloor != null) return;
      var shader = fabric.shader;
      bathFloor = NewMaterial(shader, "BagBathFloor", MakeTileTexture(true), Color.white, 0.55f);
      bathWall = NewMaterial(shader, "BagBathWall", MakeTileTexture(false), Color.white, 0.8f);
      bathBorder = NewMaterial(shader, "BagBathBorder", MakeTileTexture(false), new Color(0.35f, 0.55f, 0.78f), 0.8f);
      bathMirror = NewMaterial(shader, "BagBathMirror", MakeMirrorTexture(), Color.white, 0.9f);
      bathTowel = NewMaterial(shader, "BagBathTowel", MakeTowelTexture(), Color.white, 0.02f);
      bathChrome = NewMaterial(shader, "BagBathChrome", null, new Color(0.82f, 0.84f, 0.86f), 0.92f);
      if (bathChrome.HasProperty("_Metallic")) bathChrome.SetFloat("_Metallic", 0.55f);
      bathGrout = NewMaterial(shader, "BagBathGrout", null, new Color(0.8f, 0.8f, 0.78f), 0.3f);
    }

    /// <summary>
    /// Repeat wrapping lets the pattern tile. The pixel delegate is called once per texel, row by
    /// row from the bottom.
    /// </summary>
    static Texture2D NewPattern(string name, int w, int h, Func<int, int, Color> pixel) {
      var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) {
        name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave
      };
      var pixels = new Color[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) pixels[y * w + x] = pixel(x, y);
      tex.SetPixels(pixels);
      tex.Apply(true);
      return tex;
    }

    /// <summary>
    /// On a 256-pixel texture the floor has 4×4 tiles of 64 with 3-pixel grout. The wall has 4×8
    /// tiles of 64×32 with 2-pixel grout, and odd rows are offset by half a tile.
    /// </summary>
    static Texture2D MakeTileTexture(bool floor) {
      int tileW = 64, tileH = floor ? 64 : 32, grout = floor ? 3 : 2;
      var rng = new System.Random(floor ? 21 : 34);
      var shade = new float[64];
      for (int i = 0; i < shade.Length; i++) shade[i] = (float)rng.NextDouble();
      var groutColour = floor ? new Color(0.58f, 0.6f, 0.6f) : new Color(0.8f, 0.8f, 0.79f);
      return NewPattern(floor ? "BagBathFloorTiles" : "BagBathWallTiles", 256, 256, (x, y) => {
        int row = y / tileH;
        // The modulo wraps shifted columns so the offset rows still line up across the Repeat
        // seam. For example, x 10, y 40 gives row 1, across 42, column 0, u 42, v 8, which is tile
        // rather than grout.
        int across = floor ? x : (x + (row % 2 == 1 ? tileW / 2 : 0)) % 256;
        int column = across / tileW, u = across % tileW, v = y % tileH;
        if (u < grout || v < grout) return groutColour;
        // Each tile's brightness comes from one of 64 seeded values chosen by (row·7 + column·3)
        // mod 64.
        float jitter = shade[(row * 7 + column * 3) % shade.Length];
        var tile = floor ? ((row + column) % 2 == 0 ? new Color(0.93f, 0.93f, 0.9f) : new Color(0.7f, 0.77f, 0.82f)) : new Color(0.95f, 0.96f, 0.95f);
        // The bevel goes from 0 at the grout edge to 1 four pixels in, darkening tile edges by up
        // to 10%.
        float bevel = Mathf.Clamp01(Mathf.Min(Mathf.Min(u - grout, tileW - 1 - u), Mathf.Min(v - grout, tileH - 1 - v)) / 4f);
        // The glaze brightens wall tiles by up to 0.04 toward their top edge.
        float glaze = floor ? 0f : Mathf.Clamp01((float)(v - grout) / (tileH - grout)) * 0.04f;
        float k = (0.96f + jitter * 0.05f) * (0.9f + 0.1f * bevel) + glaze;
        return new Color(tile.r * k, tile.g * k, tile.b * k, 1f);
      });
    }

    static Texture2D MakeMirrorTexture() {
      return NewPattern("BagBathMirror", 128, 128, (x, y) => {
        float u = x / 128f, v = y / 128f;
        // Two diagonal streaks sharpened by powers 6 and 12 are added on top of a vertical
        // blue-grey gradient.
        float streak = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + v) * Mathf.PI * 2f)), 6f) * 0.12f
                     + Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + v + 0.3f) * Mathf.PI * 2f)), 12f) * 0.07f;
        var c = Color.Lerp(new Color(0.58f, 0.66f, 0.72f), new Color(0.8f, 0.86f, 0.9f), v);
        return new Color(c.r + streak, c.g + streak, c.b + streak, 1f);
      });
    }

    static Texture2D MakeTowelTexture() {
      var rng = new System.Random(5);
      var noise = new float[128 * 128];
      for (int i = 0; i < noise.Length; i++) noise[i] = (float)rng.NextDouble();
      return NewPattern("BagBathTowel", 128, 128, (x, y) => {
        float v = y / 128f;
        // Four pale stripes are placed by v, so they run across the texture rows. Seeded per-texel
        // noise sets the brightness between 0.9 and 1.02.
        bool stripe = (v > 0.12f && v < 0.16f) || (v > 0.2f && v < 0.22f) || (v > 0.78f && v < 0.8f) || (v > 0.84f && v < 0.88f);
        var c = stripe ? new Color(0.95f, 0.95f, 0.93f) : new Color(0.55f, 0.7f, 0.82f);
        float k = 0.9f + noise[y * 128 + x] * 0.12f;
        return new Color(c.r * k, c.g * k, c.b * k, 1f);
      });
    }

    void BathroomTiles(GameObject root, int layer) {
      EnsureBathroomMaterials();
      const float inset = 0.075f;
      // The room spans x −4 to 0 and z −9 to −1, inset by 0.075 on every side.
      float minX = -4f + inset, maxX = 0f - inset, minZ = -9f + inset, maxZ = -1f - inset;
      NoShadow(Block(root, "BathFloor", new((minX + maxX) / 2f, 0.004f, (minZ + maxZ) / 2f), new(maxX - minX, 0.008f, maxZ - minZ), bathFloor, layer, false));
      // The wall at maxZ is split into two pieces, leaving an opening from x −2.52 to −1.48.
      TileWall(true, maxZ, -1f, minX, -2.52f, root, layer);
      TileWall(true, maxZ, -1f, -1.48f, maxX, root, layer);
      TileWall(true, minZ, 1f, minX, maxX, root, layer);
      TileWall(false, minX, 1f, minZ, maxZ, root, layer);
      TileWall(false, maxX, -1f, minZ, maxZ, root, layer);
    }
  }
}
