using System;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace BagOfHolding;

// Gently bobs and slowly turns its object about its starting pose.
internal sealed class PoolBob : MonoBehaviour
{
    private Vector3 home;
    private Quaternion facing;
    private float phase;
    private float drift;

    /// <summary>
    /// The current local pose becomes home, so place the object before calling Init. The same seed
    /// gives the same phase and spin.
    /// </summary>
    internal void Init(int seed)
    {
        Random rng = new(seed);
        home = transform.localPosition;
        facing = transform.localRotation;
        phase = (float)rng.NextDouble() * 10f;
        // The spin rate falls between −3 and 3 degrees per second.
        drift = ((float)rng.NextDouble() * 2f - 1f) * 3f;
    }

    private void Update()
    {
        float time = Time.time + phase;
        // The bob is ±0.012 units with a period of about 7 s.
        transform.localPosition = home + new Vector3(0f, Mathf.Sin(time * 0.9f) * 0.012f, 0f);
        // tilt about the lateral axes, slow spin about the up one
        transform.localRotation = facing * Quaternion.Euler(Mathf.Sin(time * 0.6f) * 2.5f, Time.time * drift, Mathf.Cos(time * 0.7f) * 2.5f);
    }
}
