/*
 * Flickers a set of renderers between the On and Off materials in short random bursts. The first
 * burst comes 5–40 s after Start, and later bursts come 12–60 s apart, until GoOut swaps in a dead
 * material for good.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BagOfHolding
{
    internal sealed class HomeWindow : MonoBehaviour
    {
        // ── Behaviour ────────────────────────────────────────────────────
        public Material On;
        public Material Off;
        public Renderer[] Views = System.Array.Empty<Renderer>();
        private float next;
        private float started;
        private readonly List<float> steps = new List<float>();
        private int step;
        private bool gone;

        private void Start()
        {
            // Quiet for a while after entering.
            next = Time.time + Random.Range(5f, 40f);
        }

        // One-way: never comes back.
        public void GoOut(Material dead)
        {
            gone = true;
            steps.Clear();
            foreach (Renderer view in Views) if (view != null) view.sharedMaterial = dead;
        }

        private void Update()
        {
            if (gone) return;
            if (steps.Count == 0)
            {
                if (Time.time < next) return;
                started = Time.time;
                step = 0;
                float at = 0f;
                // One to three drops, since the integer Random.Range excludes its upper bound.
                int drops = Random.Range(1, 4);
                for (int i = 0; i < drops; i++)
                {
                    // Each drop adds an off time, then an on time; even steps switch off and odd
                    // ones switch on, e.g. off at 0 s and back on at 0.1 s.
                    steps.Add(at); at += Random.Range(0.04f, 0.14f);
                    steps.Add(at); at += Random.Range(0.04f, 0.10f);
                }
                // The burst is only built here; playback starts on the next frame, timed from
                // started.
                return;
            }

            // Loops so that a long frame plays every step that came due, in order.
            while (step < steps.Count && Time.time - started >= steps[step])
            {
                Show(step % 2 == 1);
                step++;
            }
            if (step >= steps.Count)
            {
                steps.Clear();
                Show(true);
                next = Time.time + Random.Range(12f, 60f);
            }
        }

        private void Show(bool on)
        {
            foreach (Renderer view in Views)
                if (view != null) view.sharedMaterial = on ? On : Off;
        }
    }
}
