/*
 * LampFlicker drives an HDRP light. Init stores the references and seeds its own random source.
 * Update queues a flicker episode as timed (time, level) steps, applies each step whose time has
 * passed, multiplies the level by Perlin-noise wander, and passes the result to Show. Show sets
 * the intensity and swaps the shade and bulb materials. OwnedMesh destroys its runtime mesh when
 * its object is destroyed.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace BagOfHolding;

// A lamp that wavers gently and now and then flickers, swapping its shade and bulb materials between lit and dark.
internal sealed class LampFlicker : MonoBehaviour
{
    private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData? light;
    private Light? source;
    private float lumen;

    private Random? rng;
    private Renderer[]? shades;
    private Renderer? bulb;
    private Material? shadeOn, shadeOff, bulbOn, bulbOff;

    private float nextTrouble;
    private float seed;
    private const float Top = 1f;
    /// <summary>
    /// Starting at -1 makes sure the first Show call is applied.
    /// </summary>
    private float shown = -1f;

    /// <summary>
    /// Steps are appended in increasing time, so the front of the list is always the next one due.
    /// </summary>
    private readonly List<(float at, float to)> steps = new();
    private float level = Top;

    internal void Init(UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd, float lumens, int seedValue,
        Renderer[] shadeParts, Material litShade, Material darkShade, Renderer bulbPart, Material litBulb, Material darkBulb)
    {
        light = hd;
        source = hd.GetComponent<Light>();
        lumen = lumens;
        rng = new Random(seedValue);
        seed = (float)rng.NextDouble() * 100f;
        shades = shadeParts;
        shadeOn = litShade; shadeOff = darkShade; bulb = bulbPart; bulbOn = litBulb; bulbOff = darkBulb;
        // The first episode comes 2 to 7 seconds after Init.
        nextTrouble = Time.time + 2f + R(5f);
    }

    private void Update()
    {
        if (light == null) return;
        float now = Time.time;
        // A new episode is planned only once the previous one has fully played out.
        if (steps.Count == 0 && now >= nextTrouble)
        {
            float at = now;
            double kind = rng!.NextDouble();
            // About 20% of episodes go fully dark, with 1 to 2 dips first and 2 to 4 weak ones
            // after.
            if (kind < 0.20)
            {
                // a fall all the way down and back up
                for (int i = rng.Next(1, 3); i > 0; i--) Dip(ref at, 0f);
                steps.Add((at, 0f));
                at += 0.3f + R(1.1f);
                for (int i = rng.Next(2, 5); i > 0; i--) Dip(ref at, R(0.3f));
                steps.Add((at, Top));
                nextTrouble = at + 6f + R(12f);
            }
            else
            {
                // several quick dips, never to black
                for (int i = rng.Next(1, 6); i > 0; i--) Dip(ref at, 0.15f + R(0.55f));
                steps.Add((at, Top));
                // When kind is below 0.6 the next episode follows 1 to 5 seconds after the last
                // step; otherwise it follows after 4 to 13 seconds.
                nextTrouble = at + (kind < 0.6 ? 1f + R(4f) : (4f + R(9f)));
            }
        }
        // Several steps can fall due in one frame; the last of them sets the level.
        while (steps.Count > 0 && now >= steps[0].at) { level = steps[0].to; steps.RemoveAt(0); }

        // everyday wander: a slow swell just under the top and a fast tremble
        float target = level * (0.93f + 0.07f * Mathf.PerlinNoise(seed, now * 1.3f) + 0.02f * (Mathf.PerlinNoise(seed + 40f, now * 14f) - 0.5f));
        Show(target);
    }

    // one dip and back up
    private void Dip(ref float at, float to)
    {
        steps.Add((at, to));
        // The light stays down for 0.03 to 0.12 seconds.
        at += 0.03f + R(0.09f);
        steps.Add((at, Top));
        // There is a gap of 0.04 to 0.24 seconds before the next step.
        at += 0.04f + R(0.2f);
    }

    private void Show(float f)
    {
        // Changes smaller than 0.01 are skipped, so the materials aren't reassigned every frame.
        if (Mathf.Abs(f - shown) < 0.01f) return;
        shown = f;
        // At 0.02 or below the light is switched off and its intensity is left unchanged.
        if (source != null) source.enabled = f > 0.02f;
        if (f > 0.02f) light!.SetIntensity(lumen * f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        // The lit materials show only above 0.35, so shallow dips don't swap them.
        bool lit = f > 0.35f;
        foreach (Renderer part in shades!) if (part != null) part.sharedMaterial = lit ? shadeOn : shadeOff;
        if (bulb != null) bulb.sharedMaterial = lit ? bulbOn : bulbOff;
    }

    private float R(float max) => (float)rng!.NextDouble() * max;
}

// Frees a mesh built at runtime once its object is destroyed.
internal sealed class OwnedMesh : MonoBehaviour
{
    public Mesh? Mesh;
    private void OnDestroy() { if (Mesh != null) UnityEngine.Object.Destroy(Mesh); }
}
