using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BagOfHolding;

/// <summary>
/// The bag's rooms and the spaces built around them.
/// </summary>
sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>Shows one of the bag's little home messages: shaky letters drawn over the screen, then faded out.
    /// <paramref name="hold"/> is measured from when the letters are drawn.</summary>
    System.Collections.IEnumerator HomeMessage(string message, Color colour, TMP_FontAsset font, float hold, float fadeOut) {
        while (fading) yield return null;
        if (visit == null || !attached) {
            Plugin.Log.LogInfo($"Not showing \"{message}\": {(visit == null ? "not in a bag" : "not connected")}.");
            yield break;
        }
        Plugin.Log.LogInfo($"Showing \"{message}\" (font: {(font != null ? font.name : "none")}).");
        if (homeMessageCard != null) Destroy(homeMessageCard);
        const float drawTime = 1.4f, lettersTop = 60f, lettersHeight = 120f;
        GameObject card = new("BagHomeMessage");
        homeMessageCard = card;
        DontDestroyOnLoad(card);
        Canvas canvas = card.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 401;
        CanvasScaler scaler = card.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scaling by height alone keeps the letters the same size against screen height on any
        // aspect ratio.
        scaler.matchWidthOrHeight = 1f;
        CanvasGroup group = card.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        // The message never takes clicks.
        group.interactable = group.blocksRaycasts = false;
        RectTransform rect = new GameObject("Message", typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(card.transform, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(RoomHeight, lettersHeight);
        Vector2 resting = new(0f, lettersTop);
        rect.anchoredPosition = resting;
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.text = message; text.fontSize = 42f; text.fontStyle = FontStyles.Italic;
        text.alignment = TextAlignmentOptions.Center; text.enableWordWrapping = false;
        text.characterSpacing = 4f; text.color = colour; text.raycastTarget = false;
        Shadow rim = rect.gameObject.AddComponent<Shadow>(); rim.effectColor = new Color(0f, 0f, 0f, 0.9f); rim.effectDistance = new Vector2(2f, -2f);
        Outline scratch = rect.gameObject.AddComponent<Outline>(); scratch.effectColor = new Color(0f, 0f, 0f, 0.55f); scratch.effectDistance = new Vector2(1.5f, 1.5f);
        float total = drawTime + hold + fadeOut;
        // Unscaled time keeps the message moving while the game's time scale is changed. Each step
        // is capped at 0.05s, so a long hitch can't skip the fade-in, and below 20fps the message
        // takes longer than total.
        for (float time = 0f; time < total; time += Mathf.Min(Time.unscaledDeltaTime, 0.05f)) {
            // A newer message destroys this card or takes over homeMessageCard, and this loop then
            // stops so two messages never run at once.
            if (card == null || homeMessageCard != card) break;
            float alpha = time < drawTime ? Mathf.SmoothStep(0f, 1f, time / drawTime)
                : time < drawTime + hold ? 1f
                : Mathf.SmoothStep(1f, 0f, (time - drawTime - hold) / fadeOut);
            // Scales alpha between about 0.9 and 1.
            alpha *= 0.9f + 0.1f * Mathf.PerlinNoise(time * 6f, 0.3f);    // the flicker
            group.alpha = alpha;
            // The shake eases from 3 to 0.4 over two seconds, then stays at 0.4.
            float shake = Mathf.Lerp(3f, 0.4f, Mathf.Clamp01(time / (drawTime + 0.6f)));
            rect.anchoredPosition = resting + new Vector2(
                (Mathf.PerlinNoise(time * 9f, TubLength) - 0.5f) * shake,
                (Mathf.PerlinNoise(2.9f, time * 9f) - 0.5f) * shake - Mathf.Lerp(0f, 8f, Mathf.Clamp01((time - drawTime - hold) / fadeOut)));
            yield return null;
        }
        if (card != null) Destroy(card);
        // Clear the field only if it still points at this card, or a newer message would be
        // forgotten.
        if (homeMessageCard == card) homeMessageCard = null;
    }

    /// <summary>If this player's standing in a bath, they go under it.</summary>
    void UpdateTub(PlayerControllerB player) {
        if (player == null || tubSinking || fading || squeezing || visit == null || NoProgression || Time.time < tubAgain) return;
        if (player.isPlayerDead || !player.isPlayerControlled || player.inSpecialInteractAnimation || player.isClimbingLadder) return;
        int cell = HomeAt(player.transform.position);
        if (cell < 0 || !homes.TryGetValue(cell, out Home home) || home.Tub == null) return;
        Vector3 local = home.Tub.InverseTransformPoint(player.transform.position);
        // The box is in the tub's local units: within 0.77 along its length, 0.30 across, and not
        // above 0.48. It has no floor.
        if (Mathf.Abs(local.x) > 0.8f - 0.03f || Mathf.Abs(local.z) > 0.30f || local.y > TubInBelow) return;
        // StartCoroutine runs the sink up to its first yield before returning, so tubSinking is
        // already set and a second check in the same frame stops at the first guard.
        StartCoroutine(SinkThroughTub(player, cell, home.Tub));
    }

    /// <summary>Sinks the player under the bath's water and down into the pools; if they don't get there, they're put
    /// back where they stood.</summary>
    System.Collections.IEnumerator SinkThroughTub(PlayerControllerB player, int cell, Transform tub) {
        tubSinking = true;
        // Keep the earlier setting so it is restored rather than forced back on.
        bool moveBefore = player.disableMoveInput;
        player.disableMoveInput = true;
        Vector3 start = player.transform.position;
        Vector3 water = tub.TransformPoint(new Vector3(0f, TubWaterY, 0f));
        PlayAt(new Vector3(start.x, water.y, start.z), SplashClip(), 0.9f, 1f);
        if (bubblesClip != null) PlayAt(new Vector3(start.x, water.y, start.z), bubblesClip, 0.8f, 1f);
        Plugin.Log.LogInfo("Into the bath's water: down into the linen pools.");
        bool arrived = false, faded = false;
        float t = 0f;
        while (!arrived) {
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) break;
            t += Time.deltaTime;
            // The fade starts once, at 1.3s, when the easing has taken them about 1.15 down; only
            // its callback sets arrived.
            if (!faded && t >= 1.3f) {
                // Arrive in the pools under cover of the fade.
                faded = true;
                FadeThrough(() => {
                    arrived = true;
                    EnsurePools(cell);
                    poolsLastUsed[cell] = Time.unscaledTime;
                    Vector3 at = PoolsArrival(cell);
                    Move(player, at, 0f, true, MoveKind.Snap);
                    // The snap down to the pools shouldn't count as a fall.
                    player.fallValue = player.fallValueUncapped = 0f;
                    PlayAt(at + Vector3.up * 2.5f, SplashClip(), 0.6f, 1.1f);
                }, 0.5f, false, 0f, false);
            }
            if (t > 8f) break;    // don't hold them under the water forever if anything's gone strange
            // Easing down into the water beats dropping straight under it.
            float c = Mathf.Clamp01(t / 2f);
            // Smoothstep over two seconds, 1.6 down in all: 0.8 at one second.
            player.transform.position = start + Vector3.down * (TubSinkDepth * c * c * (3f - 2f * c));
            // Reset every frame so the easing down never builds up fall damage.
            player.fallValue = player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            yield return null;
        }
        if (player != null) {
            player.disableMoveInput = moveBefore;
            if (!arrived && !player.isPlayerDead && HomeAt(player.transform.position) >= 0) {
                player.transform.position = start;     // didn't make it down to the pools: up and out the way you came
                // Where the player is put back still lies inside the tub's box, so without this
                // five-second wait they would start sinking again on the next frame.
                tubAgain = Time.time + 5f;
            }
        }
        // Reached on every way out of the loop, so the tub works again afterwards.
        tubSinking = false;
    }

    /// <summary>The bath's soapsuds: a loose scatter of puffs over the water, with a clear bit where the duck is.</summary>
    void BathSuds(GameObject g, float inLength, float inWide, Vector3 duck, int layer) {
        bathSuds ??= NewMaterial(fabric.shader, "BagBathSuds", MakeSudsTexture(),
            new Color(0.97f, 0.97f, 0.98f), 0.35f);
        // A fixed seed, so every build of the suds gets the same scatter.
        System.Random rng = new(8086);
        GameObject suds = Group(g, "Suds", Vector3.zero, 0f, layer);
        float hx = inLength / 2f, hz = inWide / 2f;
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        // The clear space round the duck grows with the puff: a 0.1 puff stays 0.125 away.
        bool ByDuck(float x, float z, float size) =>
            new Vector2(x - duck.x, z - duck.z).magnitude < 0.075f + size * 0.5f;
        // A clear patch of water, where the top layer of suds is thinned out.
        List<Vector2> patches = new() { new(R(-hx * .6f, -hx * .2f), R(-hz * .5f, hz * .5f)) };
        // True when the point is at least TubSide from every patch centre.
        bool Dry(float x, float z) => patches.All(p => new Vector2(x - p.x, z - p.y).magnitude >= TubSide);
        // Froth: flattened puffs of about the same size, kept inside the tub and off the duck.
        void Puff(float x, float z, float size, float lift) {
            // Puffs stay inside the walls by 0.4 of their size; the duck check comes after, on the
            // clamped spot.
            x = Mathf.Clamp(x, -hx + size * 0.4f, hx - size * 0.4f);
            z = Mathf.Clamp(z, -hz + size * 0.4f, hz - size * 0.4f);
            if (ByDuck(x, z, size)) return;
            GameObject bubble = Round(suds, "Sud",
                new Vector3(x, TubWaterY + lift + size * 0.1f, z), new Vector3(size * R(0.85f, 1.2f), size * R(0.35f, 0.6f), size * R(0.85f, 1.2f)),
                PrimitiveType.Sphere, bathSuds, layer);
            bubble.transform.localRotation = Quaternion.Euler(0f, R(0f, 360f), 0f);
        }
        // A scattered top layer, a second lower layer, and a few small heaps.
        for (int i = 0; i < 190; i++) {
            float x = R(-hx, hx), z = R(-hz, hz);
            // Every draw comes from one seeded generator in a fixed order, so adding, removing or
            // reordering any R call reshuffles every puff after it. Inside the clear patch, 70% of
            // top puffs are skipped.
            if (!Dry(x, z) && rng.NextDouble() < 0.70) continue;
            Puff(x, z, R(0.06f, 0.15f), 0f);
        }
        for (int i = 0; i < 80; i++) Puff(R(-hx * .9f, hx * .9f), R(-hz * .85f, hz * .85f), R(0.07f, 0.13f), R(0.02f, 0.035f));
        for (int i = 0; i < 9; i++) {
            float x = R(-hx * .85f, hx * .85f), z = R(-hz * .7f, hz * .7f);
            // Heaps hold 4 to 6 puffs, each 12% smaller and 0.022 higher than the one below.
            for (int n = 4 + rng.Next(3), k = 0; k < n; k++)
                Puff(x + R(-.06f, .06f), z + R(-.05f, .05f), R(0.07f, 0.12f) * (1f - k * 0.12f), 0.015f + k * 0.022f);
        }
        // A few little loose bubbles on the surface.
        for (int i = 0; i < 50; i++) {
            float x = R(-hx + 0.02f, hx - 0.02f), z = R(-hz + 0.02f, hz - 0.02f), s = R(RugThick, 0.026f);
            if (ByDuck(x, z, s)) continue;
            Round(suds, "Bubble", new Vector3(x, TubWaterY + s * 0.35f, z), Vector3.one * s, PrimitiveType.Sphere, bathSuds, layer);
        }
        Merge(suds);
    }

    /// <summary>A sudsy tile for the bath: ringed bubbles with a spot of light in each, each a different size.</summary>
    static Texture2D MakeSudsTexture() {
        System.Random rng = new(4242);
        (float X, float Y, float R)[] bubbles = new (float, float, float)[PocketScratches];
        for (int i = 0; i < bubbles.Length; i++)
            bubbles[i] = ((float)rng.NextDouble() * 128f, (float)rng.NextDouble() * 128f, 2.5f + (float)rng.NextDouble() * 9f);
        return NewPattern("BagBathSudsBubbles", 128, 128, (x, y) => {
            float cream = 0.97f;
            foreach ((float cx, float cy, float r) in bubbles) {
                float dx = Mathf.Abs(x - cx), dy = Mathf.Abs(y - cy);
                // Distances wrap across the 128px tile, so a bubble over one edge carries on at
                // the opposite edge and the tile repeats without seams. With x=2 and cx=126, dx is
                // min(124, 4) = 4.
                dx = Mathf.Min(dx, 128f - dx); dy = Mathf.Min(dy, 128f - dy);
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // Min keeps overlapping rings at 0.80 rather than darker or lighter.
                if (Mathf.Abs(dist - r) < 0.9f) { cream = Mathf.Min(cream, 0.80f); }
                else if (new Vector2(x - cx + r * 0.35f, y - cy - r * 0.35f).magnitude < r * 0.18f) { cream = 1f; }
            }
            return new Color(cream, cream, cream * 1.01f, 1f);
        });
    }

    /// <summary>An upside-down copy of the bath hung over the pools' arrival, with nothing on it to collide with.</summary>
    void HangTubOverArrival(GameObject root, int layer) {
        EnsureHomeFurnitureMaterials();
        // The tub hangs over the arrival tile; it's only for show.
        Vector3 center = PoolTileCenter(PoolEntranceTile, 0) + new Vector3(0f, PoolTall, CalendarX);
        GameObject overhead = Group(root, "BathOverhead", center, 0f, layer);
        // Flipped upside down.
        overhead.transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
        overhead.transform.localScale = Vector3.one * 1.43f;
        Bathtub(overhead, layer);
        // Destroy takes effect at the end of the frame, so these colliders still exist until then.
        foreach (Collider cc in overhead.GetComponentsInChildren<Collider>()) Destroy(cc);   // the interaction is on the real tub
    }

    /// <summary>A lamp for the room: a cord down from a rose on the ceiling with a lit bulb at the end, hung from a
    /// pivot so it can swing.</summary>
    void BuildHangingBulb(GameObject room, int cell, Vector3 bulbCenter, float ceiling, int layer) {
        EnsureLampMaterials();
        GameObject rose = Block(room, "Rose", new Vector3(bulbCenter.x, ceiling - ScreamChance, bulbCenter.z),
            new Vector3(0.10f, 0.02f, 0.10f), metal, layer, false);
        NoShadow(rose);
        GameObject pivot = new("BulbPivot") { layer = layer };
        pivot.transform.SetParent(room.transform, false);
        pivot.transform.localPosition = new Vector3(bulbCenter.x, ceiling - 0.02f, bulbCenter.z);
        // One pivot per cell; building another lamp for the cell replaces the stored one.
        bulbPivots[cell] = pivot.transform;
        GameObject drop = new("HangingBulb") { layer = layer };
        drop.transform.SetParent(pivot.transform, false);
        // The pivot has no rotation yet, so this offset puts the bulb exactly at bulbCenter;
        // turning the pivot then swings the whole drop.
        drop.transform.localPosition = new Vector3(0f, bulbCenter.y - pivot.transform.localPosition.y, 0f);
        const float r = 0.125f;
        // The cord runs from the top of the bulb to the pivot. With ceiling 3 and bulb at 2.4, len
        // is 0.455, and its top at 0.125 + 0.455 = 0.58 meets the pivot at 2.98. The ceiling must
        // be at least 0.145 above the bulb's centre or len goes negative.
        float len = ceiling - bulbCenter.y - r - 0.02f;
        GameObject cordPiece = Block(drop, "Cord", new Vector3(0f, r + len / 2f, 0f), new Vector3(0.018f, len, 0.018f), cord, layer, false);
        NoShadow(cordPiece);
        GameObject socket = Block(drop, "Socket", new Vector3(0f, CushionThick, 0f), new Vector3(0.045f, 0.07f, 0.045f), metal, layer, false);
        NoShadow(socket);
        GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        ball.name = "Bulb";
        ball.layer = layer;
        ball.transform.SetParent(drop.transform, false);
        ball.transform.localScale = Vector3.one * BulbRadius * 2f;
        Destroy(ball.GetComponent<Collider>());
        ball.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
        NoShadow(ball);
        GameObject neck = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        neck.name = "BulbNeck";
        neck.layer = layer;
        neck.transform.SetParent(drop.transform, false);
        neck.transform.localPosition = new Vector3(0f, r * 0.33f, 0f);
        neck.transform.localScale = new Vector3(0.05f, 0.06f, 0.05f);
        Destroy(neck.GetComponent<Collider>());
        neck.GetComponent<MeshRenderer>().sharedMaterial = bulbGlass;
        NoShadow(neck);
        GameObject light = new("BulbLight") { layer = layer };
        light.transform.SetParent(ball.transform, false);
        light.transform.localPosition = Vector3.zero;
        Light bulbLight = light.AddComponent<Light>();
        bulbLight.type = LightType.Point; bulbLight.color = new Color(1f, 0.93f, 0.82f); bulbLight.range = 8f; bulbLight.shadows = LightShadows.Soft;
        UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd = light.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        hd.SetIntensity(450f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen); hd.range = 8f; hd.shapeRadius = BulbRadius;
        hd.shadowNearPlane = 0.02f;
        // If shadows can't be set, the bulb still lights, only without them.
        try { hd.EnableShadows(true); hd.SetShadowResolution(512); } catch (Exception e) { Plugin.Log.LogDebug($"Couldn't turn on the bulb's shadows: {e.Message}"); }
        RegisterLamp(cell, bulbLight, new[] { ball.GetComponent<MeshRenderer>(), neck.GetComponent<MeshRenderer>() });
    }
    static void NoShadow(GameObject go) { Renderer r = go.GetComponent<Renderer>(); if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }

    void EnsureLampMaterials() {
        if (cord != null && bulbGlass != null) return;
        Shader s = fabric.shader;
        cord = NewMaterial(s, "BagRoomLampCord", null, new Color(0.10f, 0.10f, 0.10f), 0.3f);
        Color bulbColour = new(1f, 0.88f, 0.62f);
        bulbGlass = NewMaterial(s, "BagRoomBulb", null, bulbColour, 0.9f);
        // Covers both emission property names, whichever the shader has; the HDRP one is validated
        // so its keywords follow the new colour.
        if (bulbGlass.HasProperty("_EmissiveColor")) {
            bulbGlass.SetColor("_EmissiveColor", bulbColour * 60f);
            try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(bulbGlass); } catch (Exception e) { Plugin.Log.LogDebug($"Couldn't validate the bulb material: {e.Message}"); }
        }
        if (bulbGlass.HasProperty("_EmissionColor")) { bulbGlass.EnableKeyword("_EMISSION"); bulbGlass.SetColor("_EmissionColor", bulbColour * 3f); }
    }
    void EnsureLanternMaterials() {
        // All three lantern materials are made together, so one check is enough.
        if (lanternMetal != null) return;
        EnsureMaterials();
        Shader s = fabric.shader;
        lanternMetal = NewMaterial(s, "BagLanternMetal", null, new Color(0.11f, CushionThick, 0.07f), 0.45f);
        // Glass: dark and dull while it's out, glowing when it's lit.
        lanternDark = NewMaterial(s, "BagLanternGlassOff", null, new Color(0.25f, PocketDroneVolume, 0.17f), 0.85f);
        lanternLit = NewMaterial(s, "BagLanternGlass", null, LanternWarm, 0.85f);
        if (lanternLit.HasProperty("_EmissiveColor")) {
            lanternLit.SetColor("_EmissiveColor", LanternWarm * CellSize);
            try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(lanternLit); } catch { }
        }
        if (lanternLit.HasProperty("_EmissionColor")) { lanternLit.EnableKeyword("_EMISSION"); lanternLit.SetColor("_EmissionColor", LanternWarm * 3f); }
    }

    /// <summary>The lantern itself: a round base, four slim posts, a glass cage under a small cap, a
    /// chimney on it, and the ring it hangs by.</summary>
    internal GameObject MakeLanternModel(GameObject parent, int layer, out MeshRenderer glass) {
        EnsureLanternMaterials();
        GameObject model = new("LanternModel") { layer = layer };
        GameObject made(string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material mat) {
            GameObject g = Round(model, name, at, scale, shape, mat, layer);
            NoShadow(g);
            return g;
        }
        model.transform.SetParent(parent.transform, false);
        made("Base", new Vector3(0f, 0.015f, 0f), new Vector3(0.13f, 0.015f, 0.13f), PrimitiveType.Cylinder, lanternMetal);
        GameObject pane = made("Glass", new Vector3(0f, 0.12f, 0f), new Vector3(0.095f, CushionThick, 0.095f), PrimitiveType.Cylinder, lanternLit);
        // Handed back so LanternGlass can switch it between lit and dark.
        glass = pane.GetComponent<MeshRenderer>();
        for (int i = 0; i < 4; i++) {
            float a = i * Mathf.PI / 2f + Mathf.PI / 4f;
            NoShadow(Block(model, "Post", new Vector3(Mathf.Cos(a) * 0.052f, 0.12f, Mathf.Sin(a) * 0.052f), new Vector3(0.018f, 0.19f, 0.018f), lanternMetal, layer, false));
        }
        made("Cap", new Vector3(0f, 0.218f, 0f), new Vector3(0.12f, 0.018f, 0.12f), PrimitiveType.Cylinder, lanternMetal);
        made("Chimney", new Vector3(0f, 0.234f, 0f), new Vector3(0.05f, ScreamChance, 0.05f), PrimitiveType.Cylinder, lanternMetal);
        // Seven links along a half circle, 0.045 wide and 0.03 tall, each turned to follow the
        // arc.
        for (int i = 0; i <= 6; i++) {
            float a = Mathf.PI * i / 6f;
            GameObject link = Block(model, "Ring", new Vector3(Mathf.Cos(a) * 0.045f, 0.236f + Mathf.Sin(a) * 0.03f, 0f),
                new Vector3(0.026f, CordRadius, CordRadius), lanternMetal, layer, false);
            link.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + HomeArrivalYaw);
            NoShadow(link);
        }
        return model;
    }
    internal void LanternGlass(MeshRenderer glass, bool lit) {
        Material m = lit ? lanternLit : lanternDark;
        // glass must not be null; nothing changes before the materials exist or when it already
        // matches.
        if (m != null && glass.sharedMaterial != m) glass.sharedMaterial = m;
    }

    /// <summary>Whose lantern this is: the person's Steam ID, or - running it free, with no Steam - their network
    /// client ID with the top bit set so the two can't ever be the same number.</summary>
    static ulong LanternOwner(PlayerControllerB player) =>
        player.playerSteamId == 0 ? (1UL << 63) | player.actualClientId : player.playerSteamId;

    /// <summary>The host puts this person's lantern down in the pocket under this room, once, at one of eight spots
    /// set by their client ID.</summary>
    void HostLantern(PlayerControllerB player, int cell) {
        NetworkManager manager = network;
        if (lanternSpawnFailed || manager == null || !manager.IsServer || LanternItem.Prefab == null || LanternItem.Properties == null)
            return;
        ulong owner = LanternOwner(player);
        // One lantern per owner while it is still spawned; a destroyed or despawned one is put out
        // again.
        if (lanternFor.TryGetValue(owner, out NetworkObject existing) && existing != null && existing.IsSpawned) return;
        // Client IDs that differ by 8 share a spot. Slot 5 is column 1, row 1: x 0.9 + 0.45 =
        // 1.35, z -33.9 + 0.45 = -33.45.
        int slot = (int)(player.playerClientId % 8);   // eight floor spots in two rows of four
        Vector3 at = PocketCenter(cell) + new Vector3(0.9f + (slot % 4) * 0.45f, 0f, -33.9f + (slot / 4) * 0.45f);
        GameObject made = Instantiate(LanternItem.Prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        NetworkObject net = made.GetComponent<NetworkObject>();
        try {
            net.Spawn();
            lanternFor[owner] = net;
            Plugin.Log.LogInfo($"Put out a lantern for {player.playerUsername} in the pocket under room {cell}.");
        }
        catch (Exception e) {
            Plugin.Log.LogWarning($"Couldn't put out a lantern in the pocket: {e.Message}");
            Destroy(made);
            // Destroy the instance that never spawned.
            lanternSpawnFailed = true;     // once it's failed, don't keep trying (or logging it)
        }
    }

    /// <summary>How far the fog lets you see from <paramref name="eye"/>: 8m with nothing lit around, further the closer
    /// a lit lantern or a stray glow is.</summary>
    static float PocketFogFor(Vector3 eye) {
        float glow = 0f;
        foreach (LanternItem item in LanternItem.All) {
            if (item == null || !item.Lit) continue;
            float d = Vector3.Distance(eye, item.GlowAt);
            float near = 1f - Mathf.InverseLerp(16f, CellSize, d);
            if (near > glow) glow = near;
        }
        // Walk backwards so removing destroyed glows doesn't skip the next entry.
        for (int i = strayGlows.Count - 1; i >= 0; i--) {
            Transform t = strayGlows[i];
            if (t == null) { strayGlows.RemoveAt(i); continue; }
            // Stray glows count fully within 4m, not at all past 10m, and never above 0.7. At 7m
            // that gives 0.5 × 0.7 = 0.35.
            float near = (1f - Mathf.InverseLerp(4f, StrayLightReach, Vector3.Distance(eye, t.position))) * StrayFogShare;
            if (near > glow) glow = near;
        }
        // Only the strongest single source counts; several nearby lights don't add up.
        return Mathf.Lerp(PocketFogPath, LanternFogPath, glow);   // 8m where nothing can light it, long and gentle next to anything lit
    }

    /// <summary>Mixes the layout seed into a fixed seed.</summary>
    static int LayoutRandom(int fixedSeed) => fixedSeed + layoutSeed * 92821;

    /// <summary>On the room's host, follows the saved layout seed and, when it has changed, takes it up and sends
    /// the table out.</summary>
    void UpdateLayoutSeed() {
        if (!IsRoomHost) return;
        int serverSeed = LayoutSave.Seed;
        if (serverSeed == layoutSeed) return;
        SetLayoutSeed(serverSeed);
        BroadcastTable();
    }

    /// <summary>Takes up a new layout seed, and hands the linings, pockets, pools and homes over to be rebuilt, along
    /// with which of each the local player is standing in.</summary>
    void SetLayoutSeed(int seed) {
        // Repeating the same seed rebuilds nothing.
        if (seed == layoutSeed) return;
        layoutSeed = seed;
        PlayerControllerB me = WheelController.LocalPlayer;
        // A missing or dead player is given a point far below everything, so no space counts as
        // the one they're standing in.
        Vector3 standAt = me != null && !me.isPlayerDead ? me.transform.position : new Vector3(0f, -10000f, 0f);
        DropOthers(linings, liningLastUsed, LiningAt(standAt), l => l.Root);
        DropOthers(pockets, pocketLastUsed, PocketAt(standAt), p => p.Root);
        DropOthers(poolSpaces, poolsLastUsed, PoolsAt(standAt), p => p.Root);
        DropOthers(homes, homeLastUsed, HomeAt(standAt), h => h.Root);
    }

    /// <summary>Where the lining for a given pantry cell lies, well away from everything else.</summary>
    static Vector3 LiningCenter(int cell) => new(GridOrigin + cell * LiningSpacing, RoomHeight, LiningZ);

    /// <summary>Which lining, if any, a world point is in.</summary>
    internal static int LiningAt(Vector3 p) {
        // A lining's space runs from 5 below to 10 above RoomHeight and 35 either side of LiningZ.
        if (p.y < RoomHeight - 5f || p.y > RoomHeight + 10f || Mathf.Abs(p.z - LiningZ) > 35f) return -1;
        int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
        // Only cells 0 to 7 exist, and a point more than 35 from the nearest centre in x is
        // outside.
        return cell is < 0 or >= 8 || Mathf.Abs(p.x - LiningCenter(cell).x) > 35f ? -1 : cell;
    }

    /// <summary>Where one of the lining's tiles' centres is, relative to its own cell's centre on the floor.</summary>
    static Vector3 LiningTileCenter(int i, int j) =>
        new((i + 0.5f) * 4f - 30f, 0f, (j + 0.5f) * 4f - 30f);

    /// <summary>Where someone arriving at the lining is put.</summary>
    static Vector3 LiningArrival(int cell) => LiningCenter(cell) + LiningTileCenter(7, 0) + new Vector3(0f, 0.1f, -0.2f);

    /// <summary>Where someone stepping into the tunnel lands.</summary>
    static Vector3 TunnelArrival(int cell) => CellCenter(cell) + new Vector3(28.9f, 0.1f, -0.95f);
}
