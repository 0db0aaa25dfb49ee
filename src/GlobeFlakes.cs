/*
 * Animates snowflakes inside a globe. On start it gathers the direct children named "Flake",
 * clones 18 more from them, and gives each flake a random radius, angle, fall speed, phase and
 * spin. Each frame every flake is placed in local space on a ring that turns, sinks from Top to
 * Bottom and wraps back to Top. If no flakes are found, the component disables itself.
 */
using System;
using UnityEngine;

namespace BagOfHolding;

// Snow inside the globe: the part's flakes plus copies of them, drifting down a ring-shaped column and recycling at the top.
internal sealed class GlobeFlakes : MonoBehaviour
{
    /// <summary>
    /// Top and Bottom bound a flake's local height, so one full fall covers 0.132.
    /// </summary>
    private const float Top = 0.232f;
    private const float Bottom = 0.10f;
    /// <summary>
    /// Inner and Outer bound the random ring radius each flake starts with.
    /// </summary>
    private const float Inner = 0.045f;
    private const float Outer = 0.064f;

    private Transform[] flakes = Array.Empty<Transform>();
    private float[] radius = Array.Empty<float>();
    private float[] angle = Array.Empty<float>();
    private float[] speed = Array.Empty<float>();
    private float[] phase = Array.Empty<float>();   // staggers a flake's recycling out of step with the others
    private float[] spin = Array.Empty<float>();    // each flake's own turn about the globe's axis

    private const int Extra = 18;

    private void Start()
    {
        System.Collections.Generic.List<Transform> list = new();
        foreach (Transform child in transform) if (child.name == "Flake") list.Add(child);
        // Stops Update from running and keeps the cloning loop from taking a modulo by zero.
        if (list.Count == 0) { enabled = false; return; }
        for (int i = 0; i < Extra; i++)
        {
            // Copies cycle through the originals, so with 4 originals the copies come from flakes
            // 0, 1, 2, 3, 0 and so on. Passing false keeps each copy's local pose.
            GameObject copy = UnityEngine.Object.Instantiate(list[i % list.Count].gameObject, transform, false);
            copy.name = "Flake";
            list.Add(copy.transform);
        }
        int count = list.Count;
        flakes = list.ToArray();
        radius = new float[count]; angle = new float[count]; speed = new float[count];
        phase = new float[count]; spin = new float[count];
        for (int i = 0; i < count; i++)
        {
            radius[i] = UnityEngine.Random.Range(Inner, Outer);
            angle[i] = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            speed[i] = UnityEngine.Random.Range(0.008f, 0.016f);
            // Drawn within one fall span, so flakes start at different heights.
            phase[i] = UnityEngine.Random.Range(0f, Top - Bottom);
            // About four in five flakes turn one way and the rest turn the other.
            spin[i] = UnityEngine.Random.Range(0.15f, 0.4f) * (UnityEngine.Random.value < 0.8f ? 1f : -1f);
        }
    }

    private void Update()
    {
        float time = Time.time;
        float dt = Time.deltaTime;
        for (int i = 0; i < flakes.Length; i++)
        {
            Transform flake = flakes[i];
            // Skips flakes that have been destroyed since Start.
            if (flake == null) continue;
            angle[i] = angle[i] + spin[i] * dt;
            // This is the distance fallen in the current cycle. With speed 0.01, time 5 and phase
            // 0.05 it is 0.1 % 0.132 = 0.1, so y is 0.132.
            float distance = (time * speed[i] + phase[i]) % (Top - Bottom);
            float y = Top - distance;
            float wander = Mathf.Sin(time * 0.9f + i * 1.7f) * 0.006f;
            // the column narrows toward the top
            float taper = Mathf.Lerp(Outer + 0.012f, 0.062f, Mathf.InverseLerp(0.16f, Top, y));
            // The radius cap runs from 0.076 at a height of 0.16 or below down to 0.062 at Top.
            float r = Mathf.Min(radius[i] + wander, taper);
            flake.localPosition = new Vector3(Mathf.Cos(angle[i]) * r, y + Mathf.Sin(time * 1.3f + i) * 0.003f, Mathf.Sin(angle[i]) * r);
        }
    }
}
