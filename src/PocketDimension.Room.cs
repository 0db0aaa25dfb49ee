/*
 * Sets up and drives each room's fairy lights and synthesises the generator's sounds.
 * CollectFairyLights stores a room's lights and bulb renderers in fairies, keyed by cell.
 * UpdateFairyLights then switches them with PowerLive and only does the work when the stored Shown
 * flag differs. The hum and start clips are built once by Synth and cached in static fields.
 * GlobeSpot places the globe relative to a cell's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace BagOfHolding;

internal sealed partial class PocketDimension
{
    /// <summary>Gathers a room's fairy lights and the lit materials of their bulbs.</summary>
    private void CollectFairyLights(GameObject room, int cell)
    {
        // Searches inactive children too, and takes the first transform named "FairyLights".
        var group = room.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "FairyLights")?.gameObject;
        // A room without the group, or with no fairyBulbs set, gets no entry, so UpdateFairyLights
        // never touches it.
        if (group == null || fairyBulbs == null) return;

        var fairy = new FairyString();
        fairy.Lights.AddRange(group.GetComponentsInChildren<Light>(true));
        foreach (var renderer in group.GetComponentsInChildren<Renderer>(true))
            if (Array.IndexOf(fairyBulbs, renderer.sharedMaterial) >= 0)
                fairy.Bulbs.Add((renderer, renderer.sharedMaterial));
        fairies[cell] = fairy;
    }

    /// <summary>Lights or darkens each occupied room's fairy string, from whether it has power.</summary>
    private void UpdateFairyLights(HashSet<int> occupiedCells)
    {
        foreach (var pair in fairies)
        {
            // Empty rooms are skipped and keep whatever state they last had.
            if (!occupiedCells.Contains(pair.Key)) continue;
            var on = PowerLive(pair.Key);
            var fairy = pair.Value;
            // Compares with the recorded state, so lights and materials change only when power
            // flips.
            if (fairy.Shown == on) continue;
            fairy.Shown = on;
            foreach (var light in fairy.Lights)
                if (light != null) light.enabled = on;
            foreach (var (renderer, lit) in fairy.Bulbs)
                if (renderer != null) renderer.sharedMaterial = on ? lit : bulbDark;
        }
    }

    /// <summary>
    ///     The batteries' hum: a few low sines with a little filtered noise in it, synthesised
    ///     rather than loaded.
    /// </summary>
    private static AudioClip GeneratorHumClip()
    {
        if (humClipGen != null) return humClipGen;

        float last = 0;
        return humClipGen = Synth("GeneratorHum", 1f, (t, rng) =>
        {
            var tone = Mathf.Sin(t * 2 * Mathf.PI * 60) * 0.45f + Mathf.Sin(t * 2 * Mathf.PI * 120) * 0.25f
                       + Mathf.Sin(t * 2 * Mathf.PI * 180) * TubSide;
            // A slow low-pass filter (coefficient 0.05) turns white noise into a low rumble under
            // the sines.
            last += (((float)rng.NextDouble() * 2 - 1) - last) * 0.05f;
            return (tone + last * 0.3f) * 0.6f;
        });
    }

    /// <summary>The start roar: a couple of cranks, then it catches and fades out.</summary>
    private static AudioClip GeneratorStartClip()
    {
        if (startClip != null) return startClip;

        float phase = 0, beat = 0, low = 0;
        return startClip = Synth("GeneratorStart", 3.9f, (t, rng) =>
        {
            // The crank rate climbs from 3 to 26 beats per second over 3.5 s. Each beat wraps at
            // 1, and the kick decays as exp(-9 * beat) within it.
            var rate = Mathf.Lerp(3f, 26f, Mathf.SmoothStep(0, 1, t / 3.5f));
            beat += rate / 44100f;
            if (beat >= 1) beat--;
            var kick = Mathf.Exp(-beat * 9f);
            low += (((float)rng.NextDouble() * 2 - 1) - low) * TubSide;

            phase += 0.0012471655f;
            // The steady tone only fades in once 0.8 s have passed.
            var catchUp = Mathf.Sin(phase * 2 * Mathf.PI) * Mathf.SmoothStep(0, 1, (t - 0.8f) / HomeTall);
            // Fades out over the last 0.4 s: at t = 3.7 the factor is 0.5.
            var fade = Mathf.Clamp01((3.9f - t) / 0.4f);
            return (low * kick * 2.4f + Mathf.Sin(phase * Mathf.PI) * kick * 0.5f + catchUp * 0.4f) * fade;
        });
    }

    private static float StandX => 1.4f;
    private static float StandZ => -2.35f;

    private static Vector3 GlobeSpot(int cell)
    {
        return CellCenter(cell) + new Vector3(StandX, StandTop, StandZ + ScreamChance);
    }
}
