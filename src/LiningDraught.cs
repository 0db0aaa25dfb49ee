/*
 * Swings the object briefly about its local X axis. It first waits 3 to 9 seconds, then swings for
 * 2.2 seconds, then rests 5 to 14 seconds before the next swing. A start of 0 means it is resting.
 */
using UnityEngine;

namespace BagOfHolding;

internal sealed class LiningDraught : MonoBehaviour
{
    private float next;
    private float start;
    private const float Length = 2.2f;

    private void Start()
    {
        next = Time.time + Random.Range(3f, 9f);
    }

    private void Update()
    {
        var now = Time.time;
        if (start <= 0f && now >= next)
        {
            start = now;
        }

        if (start <= 0f)
        {
            return;
        }

        var t = (now - start) / Length;
        if (t >= 1f)
        {
            transform.localRotation = Quaternion.identity;
            start = 0f;
            next = now + Random.Range(5f, 14f);
            return;
        }

        // At t = 0.5, both sines are 1, so the swing is 1.3 and the tilt is 2.08°.
        var swing = Mathf.Sin(t * Mathf.PI) * (0.9f + 0.4f * Mathf.Sin(t * Mathf.PI * 5f));
        transform.localRotation = Quaternion.Euler(swing * 1.6f, 0f, 0f);
    }
}
