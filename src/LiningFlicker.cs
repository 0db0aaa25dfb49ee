using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Runtime.CompilerServices;

namespace BagOfHolding
{
    /// A failing ceiling lamp: now and then it cuts out for a split second, keeps
    /// quivering in a few more, and once in a while sits unlit for a few seconds before
    /// it comes back - and while it hangs dark, its hum goes out with it.
    internal sealed class LiningFlicker : MonoBehaviour
    {
        /// <summary>
        /// Pending (time, lit) switches. They are appended in rising time order, so only the front
        /// is ever checked.
        /// </summary>
        private readonly List<(float, bool)> switches = new List<(float, bool)>();
        private Light lamp;
        private Renderer glass;
        private Material lit;
        private Material unlit;
        private AudioSource hum;
        private System.Random rng;
        private bool on = true;
        private float nextTrouble;

        internal void Init(Light light, Renderer panel, Material litGlass, Material darkGlass,
                           AudioSource buzz, int seed)
        {
            lamp = light;
            glass = panel;
            lit = litGlass;
            unlit = darkGlass;
            hum = buzz;
            // Seeded, so two lamps with the same seed flicker identically.
            rng = new System.Random(seed);
            // The first trouble comes 1–7 s after Init. Before Init, lamp is null and Update does
            // nothing.
            nextTrouble = Time.time + 1f + R(6f);
        }

        private void Update()
        {
            if (lamp == null) return;
            float now = Time.time;
            if (switches.Count == 0 && now >= nextTrouble)
            {
                float at = now;
                // 30% of troubles are dead stretches. Of those, 35% stay dark 2–5 s and the rest
                // 0.5–1.8 s.
                if (rng.NextDouble() < 0.3) // a dead stretch: off a couple of seconds, back with a burst
                {
                    // Next's upper bound is exclusive: 0–2 blinks before the dark spell, 1–3 after
                    // it, and 1–4 in a plain flicker.
                    for (int i = rng.Next(0, 3); i > 0; i--) Blink(ref at);
                    switches.Add((at, false));
                    at += rng.NextDouble() < 0.35 ? 2f + R(3f) : 0.5f + R(1.3f);
                    switches.Add((at, true));
                    at += 0.05f + R(0.15f);
                    for (int i = rng.Next(1, 4); i > 0; i--) Blink(ref at);
                    nextTrouble = at + 4f + R(10f);
                }
                else
                {
                    for (int i = rng.Next(1, 5); i > 0; i--) Blink(ref at);
                    nextTrouble = at + 1.5f + R(6f);
                }
            }
            // Several switches due in the same frame are all applied in order, and the last one
            // decides what shows.
            while (switches.Count > 0 && now >= switches[0].Item1)
            {
                Show(switches[0].Item2);
                switches.RemoveAt(0);
            }
        }

        private void Blink(ref float at)
        {
            switches.Add((at, false));
            at += 0.03f + R(0.1f);
            switches.Add((at, true));
            at += 0.04f + R(0.18f);
        }

        private void Show(bool state)
        {
            // No-op when nothing changes, so the light, glass and hum are only touched on real
            // transitions.
            if (on == state) return;
            on = state;
            lamp.enabled = state;
            if (glass != null) glass.sharedMaterial = state ? lit : unlit;
            // The hum sits at 0.11 while lit.
            if (hum != null) hum.volume = state ? 0.11f : 0f;
        }

        private float R(float max) => (float)rng.NextDouble() * max;
    }

    /// Now and then the lamp's hanging flex gives a single lazy swing - one shallow arc,
    /// then settled still again.
    internal sealed class LiningDraught : MonoBehaviour
    {
        private const float Length = 2.2f; // seconds for one swing
        private float next;
        private float start;

        private void Start() => next = Time.time + UnityEngine.Random.Range(3f, 9f);

        private void Update()
        {
            float now = Time.time;
            // A start of 0 means idle, so a swing begins only once next has passed.
            if (start <= 0f && now >= next) start = now;
            if (start <= 0f) return;
            float t = (now - start) / Length;
            if (t >= 1f)
            {
                // Snaps back to rest so that no small angle is left over from the last frame.
                transform.localRotation = Quaternion.identity;
                start = 0f;
                next = now + UnityEngine.Random.Range(5f, 14f);
                return;
            }
            // The arc goes 0→1→0 over 2.2 s, so the swing starts and ends at rest. The wobble
            // factor runs 0.5–1.3, so the largest tilt is about 1.3 × 1.6 ≈ 2.1 degrees.
            float arc = Mathf.Sin(t * Mathf.PI);
            float swing = arc * (0.9f + 0.4f * Mathf.Sin(t * Mathf.PI * 5f));
            transform.localRotation = Quaternion.Euler(swing * 1.6f, 0f, 0f);
        }
    }
}
