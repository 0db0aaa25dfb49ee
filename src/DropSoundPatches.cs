using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// Stops putting an item in a bag before its drop sound has finished from cutting it off.
///
/// When the item's drop clip was still playing, the item's <c>AudioSource</c> is stopped
/// and a copy of it plays on from the same place, at the same spot, and is destroyed when
/// its remainder is done. Drops whose sound already finished are left alone.
/// </summary>
internal static class DropSoundPatches
{
    static readonly Dictionary<GrabbableObject, float> dropStarted = new Dictionary<GrabbableObject, float>();

    /// <summary>Drops whose finish never came through would otherwise sit here forever.</summary>
    const int TrackingCap = 64;

    [HarmonyPostfix, HarmonyPatch(typeof(GrabbableObject), "PlayDropSFX")]
    static void NoteDrop(GrabbableObject __instance)
    {
        if (__instance == null || __instance.itemProperties == null || __instance.itemProperties.dropSFX == null)
        {
            return;
        }

        // Past the cap everything is dropped, including drops still pending; those simply lose
        // their carry-over.
        if (dropStarted.Count > TrackingCap)
        {
            dropStarted.Clear();
        }
        // A repeated drop overwrites the start time with the latest one.
        dropStarted[__instance] = UnityEngine.Time.time;
    }

    /// <summary>
    /// A prefix, so it runs before the bag takes the item, while its source is still playing.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(BeltBagItem), "PutObjectInBagLocalClient")]
    static void FinishDropSound(GrabbableObject gObject)
    {
        if (gObject == null || !dropStarted.TryGetValue(gObject, out float startTime))
        {
            return;
        }
        // Removed whether or not the sound is carried over, so each drop is handled once.
        dropStarted.Remove(gObject);

        AudioClip clip = gObject.itemProperties != null ? gObject.itemProperties.dropSFX : null;
        AudioSource source = gObject.GetComponent<AudioSource>();
        if (clip == null || source == null || !source.isPlaying)
        {
            return;
        }

        // Play time so far, at the source's own speed.
        float elapsed = (UnityEngine.Time.time - startTime) * UnityEngine.Mathf.Abs(source.pitch);
        // Less than 20 ms left isn't carried over. For example, 0.3 s at pitch 1.5 is 0.45 s into
        // the clip.
        if (elapsed >= clip.length - 0.02f)
        {
            return;
        }

        // A separate object at the item's position, so the sound keeps playing after the item goes
        // into the bag.
        var go = new GameObject("BagOfHolding.DropSound") { transform = { position = gObject.transform.position } };
        var cut = go.AddComponent<AudioSource>();
        cut.outputAudioMixerGroup = source.outputAudioMixerGroup;
        cut.spatialBlend = source.spatialBlend;
        cut.rolloffMode = source.rolloffMode;
        if (source.rolloffMode == AudioRolloffMode.Custom)
        {
            cut.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
        cut.minDistance = source.minDistance;
        cut.maxDistance = source.maxDistance;
        cut.dopplerLevel = source.dopplerLevel;
        cut.spread = source.spread;
        cut.priority = source.priority;
        cut.volume = source.volume;
        cut.pitch = source.pitch;
        cut.clip = clip;
        cut.time = UnityEngine.Mathf.Clamp(elapsed, 0f, clip.length - 0.02f);
        cut.Play();

        source.Stop();
        // Remaining clip time divided by pitch gives real time, plus a 0.1 s margin. A 1 s clip at
        // 0.45 s and pitch 1.5 is destroyed after about 0.47 s.
        UnityEngine.Object.Destroy(go, (clip.length - elapsed) / UnityEngine.Mathf.Max(0.01f, UnityEngine.Mathf.Abs(source.pitch)) + 0.1f);
    }
}
