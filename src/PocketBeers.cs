using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BagOfHolding;

/// <summary>
/// Owns a mesh we build, so it is released with its object.
/// </summary>
internal sealed class OwnedMesh : MonoBehaviour
{
    /// <summary>
    /// Destroyed with this component, so don't assign a mesh other objects still use.
    /// </summary>
    public Mesh Mesh;

    private void OnDestroy()
    {
        if (Mesh != null)
        {
            Object.Destroy(Mesh);
        }
    }
}

/// <summary>
/// Tiny oscillating drift for objects resting in the pool: a gentle bob, tilt and slow
/// spin around the local pose captured in <see cref="Init"/>.
/// </summary>
internal sealed class PoolBob : MonoBehaviour
{
    private Vector3 home;
    private Quaternion facing;
    private float phase;
    private float drift;

    /// <summary>
    /// The same seed gives the same phase and spin: phase 0 to 10, drift −3 to 3 degrees per
    /// second.
    /// </summary>
    internal void Init(int seed)
    {
        System.Random rng = new System.Random(seed);
        home = transform.localPosition;
        facing = transform.localRotation;
        phase = (float)rng.NextDouble() * 10f;
        drift = ((float)rng.NextDouble() * 2f - 1f) * 3f;
    }

    private void Update()
    {
        float t = Time.time + phase;
        // Bob of ±0.012 units, one cycle about every 7 s (2π/0.9).
        transform.localPosition = home + Vector3.up * (Mathf.Sin(t * 0.9f) * 0.012f);
        transform.localRotation = facing * Quaternion.Euler(
            Mathf.Sin(t * 0.6f) * 2.5f, Time.time * drift, Mathf.Cos(t * 0.7f) * 2.5f);
    }
}
