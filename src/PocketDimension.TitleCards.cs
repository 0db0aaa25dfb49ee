/*
 * Coroutines for a partial MonoBehaviour: fading new objects into view through see-through
 * material copies, bringing a home's doorway voids up from black to their own colours alongside
 * its glare, showing an animated screen-space title card, loading an MP3 from disk into an
 * AudioClip, and playing a beer being drunk in front of the camera while the right-arm IK follows
 * it. ShowTitle waits on a shared `fading` flag and keeps at most one card alive through the
 * `titleCard` field. FadeIntoView, FadeDoorwayWhite and DrinkInView each put back the materials,
 * arm pose or item meshes they changed when they end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Swaps every renderer's materials, inactive ones included, for SeeThrough copies, raises
    /// their _BaseColor alpha from 0 to 1 over `seconds`, then puts the shared originals back.
    /// </summary>
    private IEnumerator FadeIntoView(GameObject root, float seconds)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        // Indexed like `renderers`, so each renderer gets back exactly the array it had.
        var original = new Material[renderers.Length][];
        var fading = new HashSet<Material>();
        for (int i = 0; i < renderers.Length; i++)
        {
            original[i] = renderers[i].sharedMaterials;
            var copy = new Material[original[i].Length];
            for (int m = 0; m < copy.Length; m++)
            {
                // Null slots stay null in the copy, so the material count and submesh order are
                // unchanged.
                if (original[i][m] == null)
                {
                    continue;
                }
                copy[m] = SeeThrough(original[i][m]);
                fading.Add(copy[m]);
            }
            renderers[i].sharedMaterials = copy;
        }
        // Alpha is zeroed before the first yield, so the objects never show fully opaque for a
        // frame.
        Fade(0);
        // Scaled time; the loop stops early if `root` is destroyed. With seconds = 2 and t = 1,
        // SmoothStep(0, 1, 0.5) gives alpha 0.5.
        for (float t = 0; t < seconds && root != null; t += Time.deltaTime)
        {
            Fade(Mathf.SmoothStep(0, 1, t / seconds));
            yield return null;
        }
        // Renderers may have been destroyed during the fade, hence the null check.
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
            {
                renderers[i].sharedMaterials = original[i];
            }
        }

        void Fade(float level)
        {
            foreach (var material in fading)
            {
                // Copies with no _BaseColor property are left as they are.
                if (material != null && material.HasProperty("_BaseColor"))
                {
                    var color = material.GetColor("_BaseColor");
                    color.a = level;
                    material.SetColor("_BaseColor", color);
                }
            }
        }
    }

    /// <summary>
    /// Lerps a private copy's base and emissive colours from black to the source's own values over
    /// DoorwayFadeWhite, drives the glare with the same eased value, then restores the source on
    /// every void still using the copy. If homeVoidWhite is null, nothing changes.
    /// </summary>
    private IEnumerator FadeDoorwayWhite(Home home)
    {
        if (homeVoidWhite == null)
        {
            yield break;
        }
        // A copy of HomeVoid's own material, never shared with the
        // scene: the thinning only ever touches the copy.
        var source = homeVoidWhite;
        var fading = new Material(source)
        {
            name = "BagHomeVoidFading",
            hideFlags = HideFlags.HideAndDontSave,
        };
        bool hasBase = source.HasProperty("_BaseColor");
        bool hasEmissive = source.HasProperty("_EmissiveColor");
        // Fallbacks only; Fade skips any property the source lacks.
        Color baseTo = hasBase ? source.GetColor("_BaseColor") : Color.white;
        Color emissiveTo = hasEmissive
            ? source.GetColor("_EmissiveColor")
            : Color.black;
        // The copy is set to black before it is assigned, so the voids never flash the full source
        // colours.
        Fade(0);
        home.Glare?.SetLevel(0);
        foreach (var renderer in home.Voids)
        {
            if (renderer != null)
            {
                renderer.sharedMaterial = fading;
            }
        }
        for (float time = 0; time < DoorwayFadeWhite && home.Root != null; time += Time.deltaTime)
        {
            float eased = Mathf.SmoothStep(0, 1, time / DoorwayFadeWhite);
            Fade(eased);
            home.Glare?.SetLevel(eased);
            yield return null;
        }
        // The glare ends at full level even when the loop stopped early because home.Root went
        // null.
        home.Glare?.SetLevel(1);
        foreach (var renderer in home.Voids)
        {
            // Only renderers still holding the copy are reset, so a material assigned meanwhile is
            // kept.
            if (renderer != null && renderer.sharedMaterial == fading)
            {
                renderer.sharedMaterial = source;
            }
        }
        // A HideAndDontSave material is not unloaded automatically, so it must be destroyed here.
        Destroy(fading);

        void Fade(float level)
        {
            if (hasBase)
            {
                fading.SetColor("_BaseColor", Color.Lerp(Color.black, baseTo, level));
            }
            if (hasEmissive)
            {
                fading.SetColor("_EmissiveColor", Color.Lerp(Color.black, emissiveTo, level));
            }
        }
    }

    // ---- animated title cards -------------------------------------
    // Fades an animated title card in, holds it, and fades and removes
    // it, or drops it early if another card takes its place.
    private IEnumerator ShowTitle(string title, TMP_FontAsset font, bool upper = true)
    {
        // Waits while the `fading` flag is set, then one more frame, and gives up if the visit
        // ended or the object is detached.
        while (fading)
        {
            yield return null;
        }
        yield return null;
        if (visit is null || !attached)
        {
            yield break;
        }
        // Only one card exists at a time. Destroying the old card ends its coroutine's loop,
        // because its `card` now compares equal to null and `titleCard` no longer matches it.
        if (titleCard != null)
        {
            Destroy(titleCard);
        }
        GameObject card = new("BagLiningTitle");
        titleCard = card;
        // Keeps the card alive across scene loads; the loop below still removes it.
        DontDestroyOnLoad(card);
        var canvas = card.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 400;
        var scaler = card.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new(1920, 1080);
        // A match of 1 scales by height alone, so layout units are against a 1080-pixel-high
        // screen.
        scaler.matchWidthOrHeight = 1;
        var group = card.AddComponent<CanvasGroup>();
        group.alpha = 0;
        group.interactable = group.blocksRaycasts = false;

        Color cream = new(0.93f, 0.90f, 0.84f);
        // The letters spread apart as the card opens, and the stroke
        // widens into a rule that runs out to two small stars.
        var text = NewUiPiece("Title", new(1600, 130), -110).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.text = upper ? title.ToUpperInvariant() : title;
        text.fontSize = 84;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.color = cream;
        text.raycastTarget = false;
        // A soft dark drop so the letters hold up over bright scenes.
        var shadow = text.gameObject.AddComponent<UnityEngine.UI.Shadow>();
        shadow.effectColor = new(0, 0, 0, 0.8f);
        shadow.effectDistance = new(3, -3);

        var rule = NewUiPiece("Rule", new(0, 2), -248).gameObject.AddComponent<UnityEngine.UI.Image>();
        rule.color = new(cream.r, cream.g, cream.b, 0.75f);
        rule.raycastTarget = false;
        foreach (float side in new[] { -1f, 1f })
        {
            var star = NewUiPiece("End", new(6, 6), -246);
            star.gameObject.AddComponent<UnityEngine.UI.Image>().color = cream;
            star.localRotation = Quaternion.Euler(0, 0, 45);
            star.name = side < 0 ? "EndLeft" : "EndRight";
        }
        // The stars are found by the names set just above; a missing one becomes null and is
        // skipped in the loop.
        var stars = new RectTransform[]
        {
            card.transform.Find("EndLeft") as RectTransform,
            card.transform.Find("EndRight") as RectTransform,
        };

        // Total is 7 seconds: 1.6 s in, 3.2 s held, 2.2 s out.
        const float open = 1.6f, hold = 3.2f, close = 2.2f, total = open + hold + close;
        // Unscaled time keeps the card moving when the time scale changes, and the 0.05 cap means
        // a long frame advances the animation by at most 50 ms. The loop also ends once the card
        // is destroyed or replaced.
        for (float elapsed = 0; elapsed < total && card != null && titleCard == card;
            elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f))
        {
            // E.g. elapsed 0.8 gives SmoothStep(0, 1, 0.5) = 0.5; from 1.6 to 4.8 alpha stays 1,
            // then it falls to 0 at 7.0.
            group.alpha = elapsed < open
                ? Mathf.SmoothStep(0, 1, elapsed / open)
                : elapsed < open + hold
                    ? 1
                    : Mathf.SmoothStep(1, 0, (elapsed - open - hold) / close);
            // Ease-out over the whole 7 s, from ScreamAway to 34: at at = 0.5 the spacing is 0.75
            // of the way there.
            float at = elapsed / total;
            text.characterSpacing = Mathf.Lerp(
                ScreamAway, 34, 1 - (1 - at) * (1 - at));
            // The text rises 12 units, from -122 to -110, during the opening phase only.
            text.rectTransform.anchoredPosition = new(
                0, Mathf.Lerp(-122, -110, Mathf.SmoothStep(0, 1,
                    Mathf.Min(1, elapsed / open))));
            // The rule starts growing at 0.4 s and reaches 760 at 2.6 s. At elapsed 1.5 the ratio
            // is 0.5, so the width is 380.
            float width = Mathf.Lerp(0, 760, Mathf.SmoothStep(0, 1,
                Mathf.Clamp01((elapsed - 0.4f) / 2.2f)));
            rule.rectTransform.sizeDelta = new(width, 2);
            for (int i = 0; i < 2; i++)
            {
                if (stars[i] != null)
                {
                    // Each star sits 10 units past its end of the rule: a width of 380 puts them
                    // at ±200.
                    stars[i].anchoredPosition = new(
                        (i == 0 ? -1 : 1) * (width / 2 + 10), -246);
                }
            }
            yield return null;
        }
        if (card != null)
        {
            Destroy(card);
        }
        // Cleared only if no newer card has replaced this one.
        if (titleCard == card)
        {
            titleCard = null;
        }

        RectTransform NewUiPiece(string name, Vector2 size, float y)
        {
            var piece = new GameObject(name);
            var rt = piece.AddComponent<RectTransform>();
            // worldPositionStays is false, so size and position are taken as local to the card.
            rt.SetParent(card.transform, false);
            rt.localScale = Vector3.one;
            rt.sizeDelta = size;
            rt.anchoredPosition = new(0, y);
            return rt;
        }
    }

    // ---- loading sound effects ------------------------------------
    private static IEnumerator LoadEffect(
        string folder,
        string file,
        Action<AudioClip> loaded)
    {
        // A missing file only logs a warning, and the callback is never called.
        string path = Path.Combine(folder, file);
        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning(
                file + " wasn't found in the mod's audio folder (" + path + ").");
            yield break;
        }
        // The path is sent as a file URI and decoded as MPEG; `using` disposes the request however
        // the coroutine leaves.
        using var request = UnityWebRequestMultimedia.GetAudioClip(
            new Uri(path).AbsoluteUri, AudioType.MPEG);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning("Couldn't load " + file + ": " + request.error);
            yield break;
        }
        var clip = DownloadHandlerAudioClip.GetContent(request);
        clip.name = Path.GetFileNameWithoutExtension(file);
        // Reached only on success, with the clip named after the file minus its extension.
        loaded(clip);
    }

    // ---- reaching into the bag to drink what's inside --------------
    // Holds a beer in front of the gameplay camera and pours it into the
    // player. The hand offset is re-derived every frame from the camera
    // transform.
    internal IEnumerator DrinkInView(
        PlayerControllerB player, BeerItem beer, Func<bool> stillHeld, Action<bool> done)
    {
        // Runs until stillHeld turns false, the camera is gone or the whole path has played, then
        // calls `done` with whether it finished.
        var camera = player.gameplayCamera.transform;
        // Big by the frame, but the hand offset scales with it so the
        // can's edge keeps clearing the lens.
        const float scale = 2f;
        const float halfHeight = BeerHalfHeight * scale;
        // The real can's top in camera space; the first segment starts here, so the can lifts from
        // where it lay.
        Vector3 localPose = camera.InverseTransformPoint(
            beer.transform.position + beer.transform.up * halfHeight);
        var model = MakeBeerModel(player.gameplayCamera.gameObject, RoomLayer);
        model.transform.localScale = Vector3.one * scale;
        beer.EnableItemMeshes(false);

        // The right arm's IK rig reaches for the can while it is held and
        // is put back at rest afterwards.
        var rightArm = player.rightArmProceduralRig;
        Transform thumbAim = rightArm == null ? null : rightArm.data.target;
        // Rest states kept so the finally block can restore the arm and its target.
        float armRestState = rightArm == null ? 0 : rightArm.weight;
        Vector3 aimRestPos = thumbAim == null ? Vector3.zero : thumbAim.localPosition;
        Quaternion aimRestRot = thumbAim == null
            ? Quaternion.identity : thumbAim.localRotation;
        // The target's rotation relative to the camera at the start, reapplied each frame so the
        // grip keeps its angle as the can tilts.
        Quaternion holdOffset = thumbAim == null
            ? Quaternion.identity : Quaternion.Inverse(camera.rotation) * thumbAim.rotation;

        // Without a clip the drink is taken to last 1.2 s.
        float drink = drinkClip == null ? 1.2f : drinkClip.length;
        // Lengthens or shortens segment 3 to 4 so it lasts max(1, drink) seconds; Knot adds this
        // to every knot from index 4. E.g. knots 3 and 4 at 2.0 and 2.5 with a 1.8 s clip give a
        // stretch of 1.3.
        float stretch = Mathf.Max(1f, drink) - (DrinkPath[4].Time - DrinkPath[3].Time);
        float total = DrinkPath[^1].Time + stretch;
        bool opened = false;
        bool drinking = false;
        bool dumped = false;
        float start = Time.time;

        try
        {
            while (stillHeld() && camera != null)
            {
                float t = Time.time - start;
                int segment = 0;
                // Picks the segment whose end knot is not yet reached, capped at Length - 2 so
                // segment + 1 stays in range; past the last knot it stays on the final segment.
                while (segment < DrinkPath.Length - 2 && t >= Knot(segment + 1))
                {
                    segment++;
                }
                float span = Knot(segment + 1) - Knot(segment);
                // A zero-length span jumps straight to its end pose.
                float progress = span > 0
                    ? Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - Knot(segment)) / span)) : 1;
                Vector3 middle = Vector3.Lerp(
                    segment == 0 ? localPose : DrinkPath[segment].Top,
                    DrinkPath[segment + 1].Top, progress);
                Quaternion tilted = Quaternion.Euler(Mathf.Lerp(
                    DrinkPath[segment].Tilt, DrinkPath[segment + 1].Tilt, progress), 0, 0);
                model.transform.localRotation = tilted;
                // The path gives where the can's top goes, so the model is offset back along its
                // tilted axis by the half height.
                model.transform.localPosition = middle - tilted * Vector3.up * halfHeight;
                if (rightArm != null && thumbAim != null)
                {
                    // The IK target is the wrist.
                    thumbAim.position = camera.TransformPoint(
                        model.transform.localPosition + tilted * (RightWrist * scale));
                    thumbAim.rotation = camera.rotation * tilted * holdOffset;
                    // The arm's IK weight ramps from 0 to 1 over the first 0.15 s.
                    rightArm.weight = Mathf.Clamp01(t / 0.15f);
                }
                if (!opened && t >= CrackAt)
                {
                    opened = true;
                    PlayAt(model.transform.position, OpenClip, 0.8f, 1f);
                    OpenCan(model);
                }
                // The drinking sound starts at the stretched time of DrinkKey.
                if (!drinking && t >= Knot(DrinkKey))
                {
                    drinking = true;
                    PlayDrinking(model.transform);
                }
                // Only a full play-through counts as emptied; every other exit leaves `dumped`
                // false.
                if (t >= total)
                {
                    dumped = true;
                    break;
                }
                yield return null;
            }
        }
        finally
        {
            if (rightArm != null)
            {
                rightArm.weight = armRestState;
            }
            if (thumbAim != null)
            {
                thumbAim.localPosition = aimRestPos;
                thumbAim.localRotation = aimRestRot;
            }
            // An emptied can's model is kept and thrown forward, up and to the side.
            if (dumped && camera != null)
            {
                // Once emptied, the can is tossed away.
                Vector3 side = Vector3.Cross(Vector3.up, camera.forward).normalized;
                model.transform.localScale = Vector3.one * scale;
                Toss(model, camera.forward * 2.4f + Vector3.up * 1.8f + side * 0.8f);
            }
            else
            {
                // Otherwise the model is removed and the real item shown again, with its first
                // child opened if the can was cracked during the animation.
                if (model != null)
                {
                    Destroy(model);
                }
                // Put the real item back where it was left, already opened.
                if (beer != null)
                {
                    if (opened)
                    {
                        OpenCan(beer.transform.childCount > 0
                            ? beer.transform.GetChild(0).gameObject : null);
                    }
                    beer.EnableItemMeshes(true);
                }
            }
            done(dumped);
        }

        // Knot times from index 4 onward are shifted by the stretch.
        float Knot(int index) => DrinkPath[index].Time + (index >= 4 ? stretch : 0);
    }
}
