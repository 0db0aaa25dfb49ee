namespace BagOfHolding;

using System;
using System.Collections;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Resizing players, and the Lining's Patchwork.
/// </summary>
internal sealed partial class PocketDimension
{
    /// <summary>
    /// Shrinks the player over ShrinkSeconds while pulling them toward toward(), and calls done
    /// exactly once, with true only if the shrink ran to the end with the player still present.
    /// </summary>
    private IEnumerator Pull(PlayerControllerB player, Func<Vector3> toward, Func<bool> still, Action<bool> done)
    {
        // Stops any Grow or ShrinkOther first so two coroutines never fight over this player's
        // scale.
        StopResize(player);
        // Read before any scaling, so the cached full size is the unshrunk one.
        var full = FullSize(player);
        var start = player.transform.position;
        // Only the first of overlapping holds records moveBefore; a later one would otherwise save
        // the already-disabled input as the "before" state.
        if (!holdingMovement) moveBefore = player.disableMoveInput;
        holdingMovement = true;
        player.disableMoveInput = true;
        var ok = true;
        try
        {
            var t = 0f;
            while (t < ShrinkSeconds)
            {
                // Checked before each step, so a death, a loss of control or still() going false
                // stops the pull at whatever size it has reached.
                if (player == null || player.isPlayerDead || !player.isPlayerControlled || !still())
                {
                    ok = false;
                    break;
                }
                var u = t / ShrinkSeconds;
                // Ease-in: halfway through the time is only a quarter of the way, e.g. scale 1 →
                // 0.765 and a quarter of the distance.
                var k = u * u;
                SetSize(player, full, Mathf.Lerp(1f, ShrunkTo, k));
                // toward() is read every frame, so the pull follows a target that moves.
                player.transform.position = Vector3.Lerp(start, toward(), k);
                // Zeroed every frame so the drop while being pulled never builds up fall damage.
                player.fallValue = player.fallValueUncapped = 0f;
                player.takingFallDamage = false;
                yield return null;
                // Advanced after the yield, so the first frame draws at t = 0, full size.
                t += Time.deltaTime;
            }
            // The loop stops before u reaches 1, so snap to the exact doll size.
            if (ok && player != null) SetSize(player, full, ShrunkTo);
        }
        finally
        {
            // Runs on both a break and a normal end, so movement input always goes back to what it
            // was before the hold.
            holdingMovement = false;
            if (player != null)
            {
                player.disableMoveInput = moveBefore;
                player.fallValue = player.fallValueUncapped = 0f;
            }
            // done gets false on any abort, including the player being gone.
            done(ok && player != null);
        }
    }

    private void Unshrink(PlayerControllerB player)
    {
        if (player == null) return;
        StartResize(player, true);
        // Grows locally and tells the others, at the player's current spot, so every client
        // unshrinks them in place.
        SendMove(player, player.transform.position, player.transform.eulerAngles.y, player.isInsideFactory, MoveKind.Unshrink);
    }

    // Put your size back when you step out, and make everyone else's look right in here.
    private void StartResize(PlayerControllerB player, bool grow)
    {
        StopResize(player);
        // One resize coroutine per player; the dictionary entry is what StopResize and
        // RestoreAllSizes use to cancel it.
        resizing[player] = StartCoroutine(grow ? Grow(player) : ShrinkOther(player));
    }

    private void StopResize(PlayerControllerB player)
    {
        if (resizing.TryGetValue(player, out var co) && co != null) StopCoroutine(co);
        // Safe when there is no entry.
        resizing.Remove(player);
    }

    private Vector3 FullSize(PlayerControllerB player)
    {
        // Cached on first use only: later calls return the stored full size even while the player
        // is shrunk. The cache is cleared at the end of Grow and in RestoreAllSizes.
        if (!fullSize.TryGetValue(player, out var size))
        {
            fullSize[player] = size = player.transform.localScale;
            if (player.thisController != null) fullStep[player] = player.thisController.stepOffset; // the character's own
        }
        return size;
    }

    // A shrunk character's feet sit above the floor, and the controller then steps them down in
    // one jump - a hard bump and a bit of fall damage. Let the controller drop with the feet, and
    // put the full step back once the player is normal size again.
    private void SetSize(PlayerControllerB player, Vector3 full, float factor)
    {
        var controller = player.thisController;
        // With no controller or no recorded step, only the scale changes.
        if (controller == null || !fullStep.TryGetValue(player, out var step)) { player.transform.localScale = full * factor; return; }
        // Step scales with size but never above the character's own, even when Grow overshoots
        // past factor 1; e.g. a step of 0.4 at factor 0.06 gives 0.024.
        var low = step * Mathf.Min(1f, factor);
        // Lowered before the scale shrinks and raised only after it grows, so the step is never
        // larger than the size it is set for.
        if (low < controller.stepOffset) controller.stepOffset = low;
        player.transform.localScale = full * factor;
        if (low > controller.stepOffset) controller.stepOffset = low;
    }

    private IEnumerator Grow(PlayerControllerB player)
    {
        var full = FullSize(player);
        for (var t = 0f; t < GrowSeconds && player != null; t += Time.deltaTime)
        {
            // Quickly out to a bit more than full size, then settle back the last bit.
            var u = t / GrowSeconds;
            // Ease-out cubic: fast at first, slowing at the end.
            var k = 1f - (1f - u) * (1f - u) * (1f - u);
            // Overshoots slightly and returns to exactly 1 at u = 1. E.g. at u = 0.8, k = 0.992,
            // and 0.992·1.06 − 0.06·0.64 ≈ 1.013, giving factor ≈ 1.012.
            SetSize(player, full, Mathf.LerpUnclamped(ShrunkTo, 1f, k * 1.06f - 0.06f * u * u));
            yield return null;
        }
        // The loop ends short of u = 1, so set full size exactly.
        if (player != null) SetSize(player, full, 1f);
        // Dropping the cache makes the next shrink record the size afresh.
        fullSize.Remove(player);
        fullStep.Remove(player);
        resizing.Remove(player);
    }

    // Another player coming in here shrinks to their doll size along with everything else.
    private IEnumerator ShrinkOther(PlayerControllerB player)
    {
        var full = FullSize(player);
        for (var t = 0f; t < ShrinkSeconds && player != null; t += Time.deltaTime)
        {
            var u = t / ShrinkSeconds;
            // Same ease-in curve as Pull, but the player stays where they are.
            SetSize(player, full, Mathf.Lerp(1f, ShrunkTo, u * u));
            yield return null;
        }
        if (player == null) yield break;
        SetSize(player, full, ShrunkTo); // at their doll size now
        // Keep them that size for a bit, then grow them back where they are.
        yield return new WaitForSeconds(StrandedAfter);
        // Removes this coroutine's own entry first, so the StopResize inside StartResize doesn't
        // stop the coroutine that is still running this line.
        resizing.Remove(player);
        if (player != null) StartResize(player, true);
    }

    // Everyone's sizes go back to normal.
    private void RestoreAllSizes()
    {
        if (squeezeRoutine != null) StopCoroutine(squeezeRoutine);
        squeezeRoutine = null;
        // Input is put back only if a hold was active; otherwise moveBefore may be stale.
        if (holdingMovement && WheelController.LocalPlayer != null) WheelController.LocalPlayer.disableMoveInput = moveBefore;
        holdingMovement = false;
        // Every resize coroutine is stopped before sizes are reset, so none can rescale a player
        // afterwards.
        foreach (var co in resizing.Values)
            if (co != null) StopCoroutine(co);
        resizing.Clear();
        // Only players that were ever resized have an entry, so only they are put back to full
        // size.
        foreach (var kv in fullSize)
            if (kv.Key != null) SetSize(kv.Key, kv.Value, 1f);
        fullSize.Clear();
        fullStep.Clear();
        squeezing = false;
        DestroySqueezeFade();
    }

    // ------------------------------------------------------------------ //
    // The Lining's Patchwork - and the Facility's.
    // ------------------------------------------------------------------ //

    /// <summary>
    /// The felt and everything else the Patchwork is made of, shared by every one of them - the
    /// Lining's and the Facility's. Made the first time one is wanted.
    /// </summary>
    private void EnsureStalkerMaterials()
    {
        Color Clr(StalkerShape.V3 v) => new(v.X, v.Y, v.Z);

        // A copy of a material with its base colour tinted.
        Material Tinted(Material from, Color by, string name)
        {
            var m = new Material(from) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * by);
            return m;
        }
        // Everything below is made once and shared by every Patchwork built afterwards.
        if (stalkerCanvas != null) return;
        EnsureMaterials();

        var lit = fabric.shader;

        // The canvas the body is made of: the felt texture, shared by every piece of the body.
        stalkerCanvas = NewMaterial(lit, "BagStalkerFelt", MakeFeltTexture(), Color.white, 0.06f);
        stalkerCanvasDark = new Material(stalkerCanvas) { name = "BagStalkerFabricDark", hideFlags = HideFlags.HideAndDontSave };
        if (stalkerCanvasDark.HasProperty("_BaseColor")) stalkerCanvasDark.SetColor("_BaseColor", stalkerCanvasDark.GetColor("_BaseColor") * 0.6f);
        stalkerStitch = NewMaterial(lit, "BagStalkerStitch", null, new Color(0.04f, 0.045f, 0.07f), 0.2f);
        // Keeps an existing red plastic, and falls back to a plain red lit material when
        // BagRedPlastic gives none.
        redPlastic ??= BagRedPlastic() ?? NewMaterial(lit, "BagLiningRedPlastic", null, new Color(0.62f, 0.07f, 0.06f), 0.55f);
        stalkerButton = new Material(redPlastic) { name = "BagStalkerButton", hideFlags = HideFlags.HideAndDontSave };
        if (stalkerButton.HasProperty("_BaseColor")) stalkerButton.SetColor("_BaseColor", stalkerButton.GetColor("_BaseColor") * new Color(PocketDronePitch, 0.62f, 0.6f));
        if (stalkerButton.HasProperty("_Smoothness")) stalkerButton.SetFloat("_Smoothness", 0.2f);
        stalkerButtonDark = new Material(stalkerButton) { name = "BagStalkerButtonDish", hideFlags = HideFlags.HideAndDontSave };
        if (stalkerButtonDark.HasProperty("_BaseColor")) stalkerButtonDark.SetColor("_BaseColor", stalkerButtonDark.GetColor("_BaseColor") * 0.7f);
        stalkerBrass = NewMaterial(lit, "BagStalkerBrass", null, new Color(0.36f, 0.31f, 0.18f), 0.3f);
        if (stalkerBrass.HasProperty("_Metallic")) stalkerBrass.SetFloat("_Metallic", 0.5f);
        stalkerNeedle = NewMaterial(lit, "BagStalkerNeedle", null, new Color(SmallChairWidth, 0.28f, 0.18f), 0.25f);
        stalkerRazor = NewMaterial(lit, "BagStalkerRazor", null, new Color(0.7f, PocketDronePitch, 0.75f), 0.75f); // burnished steel
        if (stalkerRazor.HasProperty("_Metallic")) stalkerRazor.SetFloat("_Metallic", 0.9f);
        // The body's openings, shaded darker the deeper they go.
        stalkerDeep1 = NewMaterial(lit, "BagStalkerDeep1", null, new Color(0.36f, 0.31f, 0.18f) * SmallChairWidth, 0.1f);
        stalkerDeep2 = NewMaterial(lit, "BagStalkerDeep2", null, new Color(0.36f, 0.31f, 0.18f) * 0.2f, 0.05f);
        stalkerDeep3 = NewMaterial(lit, "BagStalkerDeep3", null, new Color(0.36f, 0.31f, 0.18f) * TubSide, 0f);
        if (stalkerNeedle.HasProperty("_Metallic")) stalkerNeedle.SetFloat("_Metallic", 0.35f);
        stalkerMold = NewMaterial(lit, "BagStalkerMold", null, new Color(PocketDroneVolume, 0.26f, 0.17f), 0f);
        stalkerMoldPale = NewMaterial(lit, "BagStalkerMoldPale", null, new Color(0.4f, 0.43f, 0.33f), 0f); // the pale patches of the mould, with the wadding
        stalkerStuffing = NewMaterial(lit, "BagStalkerStuffing", null, new Color(FridgeDepth, SmallChairWidth, 0.33f), 0f);
        // Patches in other dyes.
        stalkerPatchKhaki = NewMaterial(lit, "BagStalkerPatchKhaki", null, new Color(0.5f, 0.44f, 0.3f), 0.03f);
        stalkerPatchGrey = NewMaterial(lit, "BagStalkerPatchGrey", null, new Color(SmallChairWidth, 0.41f, 0.39f), 0.03f);
        stalkerPatchRed = NewMaterial(lit, "BagStalkerPatchRed", null, new Color(0.44f, PocketDroneVolume, 0.17f), 0.03f);
        stalkerPatchBrown = NewMaterial(lit, "BagStalkerPatchBrown", null, new Color(0.36f, 0.26f, 0.17f), 0.03f);
        // The inside of the body, and the mouth opening - HDRP "Unlit" black where there is one,
        // otherwise a lit black.
        stalkerHollow = Shader.Find("HDRP/Unlit") is { } hollowShader
            ? new Material(hollowShader) { name = "BagStalkerHollow" }
            : NewMaterial(lit, "BagStalkerHollow", null, Color.black, 0f);
        // Whichever colour property the chosen shader has is set to black.
        if (stalkerHollow.HasProperty("_UnlitColor")) stalkerHollow.SetColor("_UnlitColor", Color.black);
        if (stalkerHollow.HasProperty("_Color")) stalkerHollow.SetColor("_Color", Color.black);
        // Blood, wet and dried.
        stalkerBlood = NewMaterial(lit, "BagStalkerBlood", null, Clr(StalkerShape.BloodColour), 0.62f);
        stalkerBloodDry = NewMaterial(lit, "BagStalkerBloodDry", null, Clr(StalkerShape.BloodDryColour), 0.15f);
        // The Facility's copy: the same pieces, tinted.
        var unshaded = new Color(StalkerShape.FacilityDim, StalkerShape.FacilityDim, StalkerShape.FacilityDim, 1f);
        facilityCanvas = Tinted(stalkerCanvas, Clr(StalkerShape.FacilityFelt), "BagFacilityPatchworkFelt");
        // Made from the already-tinted Facility felt, so it is the darker version of that tint.
        facilityCanvasDark = Tinted(facilityCanvas, new Color(0.6f, 0.6f, 0.6f, 1f), "BagFacilityPatchworkFeltDark");
        // The Facility copies are the Lining's materials with their base colour multiplied by this
        // grey.
        facilityMold = Tinted(stalkerMold, unshaded, "BagFacilityPatchworkMold");
        facilityMoldPale = Tinted(stalkerMoldPale, unshaded, "BagFacilityPatchworkMoldPale");
        facilityStuffing = Tinted(stalkerStuffing, unshaded, "BagFacilityPatchworkStuffing");
        facilityPatchKhaki = Tinted(stalkerPatchKhaki, unshaded, "BagFacilityPatchworkPatchKhaki");
        facilityPatchGrey = Tinted(stalkerPatchGrey, unshaded, "BagFacilityPatchworkPatchGrey");
        facilityPatchRed = Tinted(stalkerPatchRed, unshaded, "BagFacilityPatchworkPatchRed");
        facilityPatchBrown = Tinted(stalkerPatchBrown, unshaded, "BagFacilityPatchworkPatchBrown");
    }

    // The felt texture shared by all of them: a washed-out blue with grime, mould and rust,
    // made from a fixed seed.
    private static Texture2D MakeFeltTexture()
    {
        const int size = 256;
        static float[] Lattice(int pitch, System.Random r)
        {
            var v = new float[pitch * pitch];
            for (var i = 0; i < v.Length; i++) v[i] = (float)r.NextDouble();
            return v;
        }
        static float Smooth(float[] v, int s, float x, float y)
        {
            var n = s;
            // Indices wrap modulo the lattice size, so the noise tiles seamlessly with Repeat
            // wrapping. E.g. x = 255 with n = 4 reads lattice cells 3 and 0.
            float At(int c, int r) => v[((r % n) * n) + (c % n)];
            // Divided by the texture size, so the lattice spans the whole texture.
            var u = x * n / size;
            var w = y * n / size;
            int i = (int)u, j = (int)w;
            var fx = u - i; var fy = w - j;
            // Smoothstep, 3f² − 2f³, hides the seams between lattice cells.
            fx = fx * fx * (3f - (2f * fx));
            fy = fy * fy * (3f - (2f * fy));
            return Mathf.Lerp(Mathf.Lerp(At(i, j), At(i + 1, j), fx), Mathf.Lerp(At(i, j + 1), At(i + 1, j + 1), fx), fy);
        }
        // Fixed seed: the texture is the same every run. Changing the order of the lattices or of
        // the per-pixel NextDouble calls changes every value after that point.
        var rng = new System.Random(4242);
        var blue = new Color(0.157f, 0.292f, 0.705f);
        var bleach = Lattice(4, rng);
        var grime = Lattice(16, rng);
        var mould = Lattice(64, rng);
        var spots = Lattice(6, rng);
        var creases = Lattice(FridgeCornerSegments, rng);
        var weft = Lattice(48, rng);
        var speckle = Lattice(5, rng);
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var big = 0.9f + (0.1f * Smooth(bleach, 4, x, y)) + (0.07f * Smooth(grime, 16, x, y)) + (0.05f * Smooth(mould, 64, x, y));
                big *= 0.96f + ((float)rng.NextDouble() * TubSide);
                var c = Rot(blue * (big - 0.06f), Smooth(speckle, 5, x, y), Smooth(spots, 6, x, y), Smooth(creases, FridgeCornerSegments, x, y), Smooth(weft, 48, x, y), (float)rng.NextDouble());
                pixels[(y * size) + x] = new Color(c.r, c.g, c.b, 1f); // opaque whatever the tint does
            }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        { name = "BagStalkerFelt", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
        tex.SetPixels32(pixels);
        // Builds the mipmaps and frees the CPU copy; after this, pixels can't be read or set
        // again.
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>
    /// One pixel of the felt: washed out towards grey, darkened by grime, and blended towards
    /// rust where the mould is thick.
    /// </summary>
    internal static Color Rot(Color c, float bleach, float grime, float mould, float spots, float speck)
    {
        // Luminance with weights 0.3 / 0.59 / 0.11, used for the grey that the colour is washed
        // toward by 35–60 %.
        var lum = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
        c = Color.Lerp(c, new Color(lum * 0.95f, lum, lum * 1.12f), 0.35f + (0.25f * bleach));
        c *= 0.82f;
        // Darkening ramps in only between grime 0.25 and 0.75.
        var down = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.75f, grime));
        c = Color.Lerp(c, c * new Color(0.55f, 0.48f, 0.36f), down);
        // spots moves the mould threshold by up to ±0.125.
        var face = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ChairSeatDepth, 0.86f, mould + ((spots - 0.5f) * 0.25f)));
        var rust = Color.Lerp(new Color(0.2f, FridgeSignWidth, DroneVolume), new Color(ShrinkSeconds, SmallChairWidth, 0.3f), speck);
        return Color.Lerp(c, rust, face * 0.35f);
    }

    // A joint: an empty transform the pieces hang off.
    private static Transform Joint(Transform parent, string name, Vector3 at, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go.transform;
    }

    private StalkerWalk BuildStalker(GameObject parent, Vector3 at, float yaw, int layer)
        => BuildStalker<StalkerWalk>(parent, at, yaw, layer);

    /// <summary>
    /// Builds a Patchwork from the parts of <see cref="StalkerShape"/>, at the given size and
    /// thickness, in the Lining's or the Facility's materials.
    /// </summary>
    private T BuildStalker<T>(GameObject parent, Vector3 at, float yaw, int layer, float big = 1f, bool facility = false, float thick = 1f) where T : PatchworkBody
    {
        Vector3 V(StalkerShape.V3 v) => new(v.X, v.Y, v.Z);
        EnsureStalkerMaterials();
        var root = Group(parent, "TheLining", at, yaw, layer);
        // The whole creature is 1.2 × big. Parts are placed in local units under this root.
        root.transform.localScale = Vector3.one * 1.2f * big;
        var walk = root.AddComponent<T>();
        walk.Bigness = big;
        var mats = new Dictionary<string, Material>
        {
            // The body's own cloth, in the Facility's tint where it is the Facility's.
            ["fabric"] = facility ? facilityCanvas : stalkerCanvas,
            ["fabricDark"] = facility ? facilityCanvasDark : stalkerCanvasDark,
            ["stitch"] = stalkerStitch,
            ["brass"] = stalkerBrass,
            ["needle"] = stalkerNeedle,
            ["razor"] = stalkerRazor,
            ["hollow"] = stalkerHollow,
            ["deep1"] = stalkerDeep1,
            ["deep2"] = stalkerDeep2,
            ["deep3"] = stalkerDeep3,
            ["button"] = stalkerButton,
            ["buttonDark"] = stalkerButtonDark,
            ["mold"] = facility ? facilityMold : stalkerMold,
            ["moldPale"] = facility ? facilityMoldPale : stalkerMoldPale,
            ["stuffing"] = facility ? facilityStuffing : stalkerStuffing,
            ["patchKhaki"] = facility ? facilityPatchKhaki : stalkerPatchKhaki,
            ["patchGrey"] = facility ? facilityPatchGrey : stalkerPatchGrey,
            ["patchRed"] = facility ? facilityPatchRed : stalkerPatchRed,
            ["patchBrown"] = facility ? facilityPatchBrown : stalkerPatchBrown,
            ["blood"] = stalkerBlood,
            ["bloodDry"] = stalkerBloodDry,
        };
        var shape = StalkerShape.Build(facility, thick);
        var nodes = new Transform[shape.Count];
        foreach (var (p, i) in Indexed(shape))
        {
            // Each part's Parent index must point to an earlier entry, or nodes[p.Parent] is still
            // null.
            var parentNode = p.Parent >= 0 ? nodes[p.Parent] : root.transform;
            if (p.Kind == StalkerShape.Kind.Joint)
            {
                var tr = Joint(parentNode, p.Name, V(p.Pos), layer);
                tr.localRotation = Quaternion.Euler(V(p.Turn));
                walk.Joints[p.Name] = tr;
                nodes[i] = tr;
                if (p.Opens) walk.AddOpening(tr, p);
                continue;
            }
            // Every Material name in StalkerShape must be a key of mats, or the build throws.
            var mat = mats[p.Material];
            GameObject g = p.Kind == StalkerShape.Kind.Box ? Block(parentNode.gameObject, p.Name, V(p.Pos), V(p.Size), mat, layer, false)
                : Round(parentNode.gameObject, p.Name, V(p.Pos), V(p.Size), p.Kind == StalkerShape.Kind.Sphere ? PrimitiveType.Sphere : PrimitiveType.Cylinder, mat, layer);
            g.transform.localRotation = Quaternion.Euler(V(p.Turn));
            if (!p.Shadow) NoShadow(g);
            if (p.Opens) walk.AddOpening(g.transform, p);
            nodes[i] = g.transform;
        }
        // Called once all joints exist.
        walk.Rest();

        // What a scanner is pointed at in here. On ScanNode, which every player's scanner sweeps.
        var node = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") is { } sn && sn >= 0 ? sn : 22 };
        node.transform.SetParent(walk.Joints["Spine2"], false);
        node.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        var scanCollider = node.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = new Vector3(0.6f * thick, 0.9f, 0.4f * thick);
        var scanProps = node.AddComponent<ScanNodeProperties>();
        scanProps.headerText = "Patchwork";
        scanProps.subText = "";
        scanProps.nodeType = 1;
        scanProps.minRange = 1;
        scanProps.maxRange = 30;
        scanProps.requiresLineOfSight = true;
        scanProps.creatureScanID = PatchworkBestiary.ScanId;

        // What hits land on. On Enemies, like every other enemy.
        var triggerLayer = LayerMask.NameToLayer("Enemies") is { } ze && ze >= 0 ? ze : 19;
        var hit = new GameObject("Hitbox") { layer = triggerLayer };
        hit.transform.SetParent(root.transform, false);
        var box = hit.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, ChairBackTop, 0.25f * thick);
        box.size = new Vector3(0.85f * thick, 2.6f, 0.9f * thick);
        hit.AddComponent<StalkerHitbox>().Walk = walk;
        hit.AddComponent<PatchworkZapTarget>().Walk = walk;

        // Its sounds: steps, running and breathing.
        walk.StepSound = () => monsterStepClip;
        walk.RunSound = () => monsterRunClip;
        walk.Breathing = () => monsterBreathClip;
        walk.Mixer = sfxMixer;
        return walk;
    }

    private static IEnumerable<(T piece, int index)> Indexed<T>(List<T> list)
    {
        for (var i = 0; i < list.Count; i++) yield return (list[i], i);
    }

    private void BuildPatchwork(GameObject liningRoot, int layer, int cell)
    {
        // Keep this cell's maze walls.
        var completed = liningMaze;
        // The finished maze is taken once and cleared, so a later tent never picks up this one's
        // walls. A cell without a maze loses any stale entry.
        liningMaze = null;
        if (completed != null) liningMazes[cell] = completed.Value;
        else liningMazes.Remove(cell);
        if (PatchworkAway(0, cell)) return;
        // Clients get their Patchwork from the host.
        if (!IsRoomHost) return; // only the host spawns it
        var spots = PatchworkSpots(liningRoot, layer);
        StartCoroutine(SpawnPatchworkLater(0, cell, liningRoot, spots, at => { SpawnLiningPatchwork(liningRoot, layer, cell, at); }));
    }

    /// <summary>
    /// One Patchwork of the Lining's, standing inside this tent and walking its maze.
    /// </summary>
    private StalkerWalk SpawnLiningPatchwork(GameObject liningRoot, int layer, int cell, Vector3 at)
    {
        var walk = BuildStalker(liningRoot, at, 180f, layer);
        walk.Stalks = true;
        if (liningMazes.TryGetValue(cell, out var m))
            walk.Maze = new StalkerMaze(m.Item1, m.Item2, liningRoot.transform, 4f);
        // The tent's walls are on the same layer the creature is built on.
        walk.WallMask = 1 << layer;
        walk.Scream = () => monsterScreamClip;
        walk.Maw = () => gapingMawClip;
        walk.MawOpens = () => openingMawClip;
        walk.Caught = PatchworkCaught; // what it swallows: a player, here
        walk.Zone = 0;
        walk.Cell = cell;
        // The id is keyed by zone 0 and the cell, so every client maps the same tent to the same
        // creature.
        walk.Share(BagNetId(0, cell));
        return walk;
    }

    private bool PatchworkCaught(PatchworkBody it, PlayerControllerB player)
    {
        // Returning false tells the walker the catch didn't happen; only one swallow runs at a
        // time.
        if (swallowing || fading || player.isPlayerDead || player.inAnimationWithEnemy != null || player.isClimbingLadder) return false;
        StartCoroutine(Swallowed(it, player));
        return true;
    }

    /// <summary>
    /// Where the Patchwork may stand in a walled tent: one open spot per tile, nudged off the
    /// tile's centre if that is blocked.
    /// </summary>
    private static List<Vector3> PatchworkSpots(GameObject liningRoot, int layer)
    {
        // Pushes freshly placed walls into physics before the capsule checks.
        Physics.SyncTransforms();
        var o = liningRoot.transform.position;
        var nudges = new[] { Vector3.zero, new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) };
        var spots = new List<Vector3>();
        for (var row = 0; row < LiningTiles; row++)
            for (var col = 0; col < LiningTiles; col++)
            {
                // No creature is placed on the tile where the player wakes.
                if (row == 7 && col == 0) continue; // the waking spot
                // The first unblocked of the centre and four 1-unit nudges is used; a tile with
                // all five blocked gets no spot.
                foreach (var nudge in nudges)
                {
                    var local = LiningTileCenter(row, col) + nudge;
                    var at = o + local;
                    if (Physics.CheckCapsule(at + (Vector3.up * 0.5f), at + (Vector3.up * 2.9f), 0.6f, 1 << layer, QueryTriggerInteraction.Ignore)) continue;
                    spots.Add(local);
                    break;
                }
            }
        // An empty list is never returned. The fallback is the centre of tile (7,7), even if that
        // spot is blocked.
        if (spots.Count == 0) spots.Add(LiningTileCenter(7, 7));
        return spots;
    }

    // You wake up - and it was not a dream at all.
    private IEnumerator Shaken(PlayerControllerB player)
    {
        while (fading) yield return null;
        var told = false;
        for (var t = 0f; t < ShakenFor; t += Time.deltaTime)
        {
            // Stops if the player dies or is no longer the local player.
            if (player == null || player.isPlayerDead || WheelController.LocalPlayer != player) yield break;
            player.JumpToFearLevel(0.9f, true); // pounding heart and blurring lenses while you read that
            if (!told && t >= BadDreamAfter) // only after a moment
            {
                told = true;
                ShowHomeMessage("It was just a bad dream...right?", PassedColour, player.cursorTip != null ? player.cursorTip.font : null, 3.2f, 2.4f);
            }
            yield return null;
        }
    }

    // ------------------------------------------------------------------ //
    // Being picked up again
    // ------------------------------------------------------------------ //

    // Whether the local player is being held by a Patchwork.
    internal static bool HeldByPatchwork => Instance != null && Instance.swallowing;

    // The Patchwork holding you was struck: mark you rescued from it, and what to do then.
    internal bool RescueFrom(PatchworkBody walk, Action then)
    {
        // The first rescue wins; later ones for the same swallow are refused.
        if (!swallowing || swallowedBy != walk || rescued) return false; // already falling out, or not what had you
        rescued = true;
        rescueThen = then;
        return true;
    }

    /// <summary>
    /// This player struck a Patchwork - tell the others, through the host.
    /// </summary>
    internal void PatchworkStruck(PlayerControllerB by)
    {
        var me = by.playerClientId;
        // The host relays it itself; a client goes through the host.
        if (IsRoomHost) RelayEvent(RoomMessage.PatchworkRescue, me, ulong.MaxValue);
        else SendToHost(RoomMessage.PatchworkRescue, me);
    }

    private void PatchworkRescueHeard(ulong payload)
    {
        // Only the low 8 bits carry the striker's player index.
        var who = (int)(payload & 0xFF);
        var by = PlayerAt(who);
        var walk = swallowedBy;
        // The local player's own strike was already handled where it happened.
        if (by == null || by == WheelController.LocalPlayer || !swallowing || walk == null || walk.Dying) return;
        // Strikes count only within reach, scaled by size: 9 m at Bigness 1, 15 m at Bigness 2.
        if (Vector3.Distance(by.transform.position, walk.transform.position) > 6f * walk.Bigness + 3f) return;
        // The creature may be gone by the time the callback runs, hence the null check.
        RescueFrom(walk, () => { if (walk != null) walk.Struck(by, false); });
    }
}
