using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding;

internal sealed class HomeWindow : MonoBehaviour
{
    public Renderer?[] Views = System.Array.Empty<Renderer?>();
    public Material? On;
    public Material? Off;

    private readonly List<float> steps = new();
    private float next;
    private float started;
    private int step;
    private bool gone;

    private void Start()
    {
        // The first blink comes 5–40 s after start.
        next = Time.time + Random.Range(5f, 40f);
    }

    /// <summary>Lit windows go dead at the glass, and don't come back.</summary>
    public void GoOut(Material dead)
    {
        gone = true;
        steps.Clear();
        foreach (var view in Views)
        {
            if (view != null)
            {
                view.sharedMaterial = dead;
            }
        }
    }

    private void Update()
    {
        // After GoOut the window never changes again.
        if (gone) return;
        if (steps.Count == 0)
        {
            if (Time.time < next) return;

            started = Time.time;
            step = 0;
            // Builds 1–3 blinks as off-then-on times counted from started; the int Range excludes
            // 4. For example: off at 0, on at 0.1, off at 0.17, on at 0.25.
            var at = 0f;
            for (var n = Random.Range(1, 4); n > 0; n--)
            {
                steps.Add(at);
                at += Random.Range(0.04f, 0.14f);
                steps.Add(at);
                at += Random.Range(0.04f, 0.1f);
            }

            // Playback starts on the next frame.
            return;
        }

        while (step < steps.Count && Time.time - started >= steps[step])
        {
            // Even steps switch off, odd steps switch back on.
            Show(step % 2 == 1);
            step++;
        }

        // After the last step the window is left on, with the next blink 12–60 s away.
        if (step >= steps.Count)
        {
            steps.Clear();
            Show(true);
            next = Time.time + Random.Range(12f, 60f);
        }
    }

    private void Show(bool on)
    {
        foreach (var view in Views)
        {
            if (view != null)
            {
                view.sharedMaterial = on ? On : Off;
            }
        }
    }
}

/// <summary>
/// A wardrobe's root and its colliders.
/// </summary>
internal sealed class HomeWardrobe
{
    public readonly Transform Root;
    public readonly List<Collider> Colliders;

    public HomeWardrobe(Transform root, List<Collider> colliders)
    {
        Root = root;
        Colliders = colliders;
    }
}

/// <summary>
/// A glare at a doorway: a light and a card, faded in and out by SetLevel. The light turns toward the local
/// player when they're close in front of the door, and the card always faces the camera.
/// </summary>
internal sealed class DoorwayGlare : MonoBehaviour
{
    public Light? Light;
    public HDAdditionalLightData? Hd;
    public float Lumen;
    public Renderer? Card;     // a camera-facing plane shown in the opening
    public Material? CardMaterial;
    public Color CardColor;
    private float level;

    /// <summary>0..1: switches the light and card and sets their intensity and colour.</summary>
    public void SetLevel(float u)
    {
        level = Mathf.Clamp01(u);
        // Anything above 0.001 counts as lit. The colour below scales with level, so the card
        // fades with the light.
        var lit = level > 0.001f;
        if (Light != null) Light.enabled = lit;
        if (Hd != null) Hd.SetIntensity(Lumen * level, LightUnit.Lumen);
        if (Card != null) Card.enabled = lit;
        if (CardMaterial != null && CardMaterial.HasProperty("_UnlitColor"))
        {
            CardMaterial.SetColor("_UnlitColor", CardColor * level);
        }
    }

    private void LateUpdate()
    {
        if (level <= 0.001f) return;
        var player = WheelController.LocalPlayer;
        var cam = player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
        if (cam == null) return;
        var camPos = cam.position;
        var door = transform.parent != null ? transform.parent.forward : transform.forward;

        if (Light != null)
        {
            var lightTransform = Light.transform;
            var toYou = camPos - lightTransform.position;
            // The light points at the camera only when the camera is over half a metre in front
            // along the door's facing and within 40 m. Squared values are compared to avoid a
            // square root. Otherwise it points straight out of the door.
            var deflectTo = Vector3.Dot(toYou, door) > 0.5f && toYou.sqrMagnitude < 40f * 40f ? toYou : door;
            var wanted = Quaternion.LookRotation(deflectTo, Vector3.up);
            // Turns at most 240° per second.
            lightTransform.rotation = Quaternion.RotateTowards(lightTransform.rotation, wanted, 240f * Time.deltaTime);
        }

        if (Card != null)
        {
            var toYou = Card.transform.position - camPos;
            // A near-zero vector would give LookRotation no direction.
            if (toYou.sqrMagnitude > 0.0001f)
            {
                Card.transform.rotation = Quaternion.LookRotation(toYou, Vector3.up);
            }
        }
    }

}

/// <summary>
/// Makes a lamp flicker at random, and now and then drop out for a while, switching its glass panel and its hum
/// along with it.
/// </summary>
internal sealed class LiningFlicker : MonoBehaviour
{
    private Light? lamp;
    private Renderer? glass;
    private Material? lit;
    private Material? unlit;
    private AudioSource? hum;
    private System.Random rng = null!;
    private float nextTrouble;
    private readonly List<(float at, bool lit)> switches = new();
    private bool on = true;

    /// <summary>
    /// Sets up the lamp, its glass panel with lit and dark materials, its hum, and a seeded random.
    /// </summary>
    internal void Init(Light light, Renderer panel, Material litGlass, Material darkGlass, AudioSource buzz, int seed)
    {
        lamp = light;
        glass = panel;
        lit = litGlass;
        unlit = darkGlass;
        hum = buzz;
        rng = new System.Random(seed);
        // The first trouble comes 1–7 s after Init.
        nextTrouble = Time.time + 1f + R(6f);
    }

    private void Update()
    {
        if (lamp == null)
        {
            return;
        }

        var now = Time.time;
        // A new schedule is made only once the last one has played out.
        if (switches.Count == 0 && now >= nextTrouble)
        {
            // Sometimes the lamp goes out for a while, with flickers before and after; otherwise it only flickers.
            var at = now;
            // 30% of the time, 0–2 blinks come first, then an outage of 2–5 s (35% of the time) or
            // 0.5–1.8 s, then 1–3 blinks. Otherwise there are 1–4 blinks. Next's upper bound is
            // exclusive.
            if (rng.NextDouble() < 0.3)
            {
                for (var count = rng.Next(0, 3); count > 0; count--)
                {
                    Blink(ref at);
                }

                switches.Add((at, false));
                at += rng.NextDouble() < 0.35 ? 2f + R(3f) : 0.5f + R(1.3f);
                switches.Add((at, true));
                at += 0.05f + R(0.15f);
                for (var count = rng.Next(1, 4); count > 0; count--)
                {
                    Blink(ref at);
                }

                nextTrouble = at + 4f + R(10f);
            }
            else
            {
                for (var count = rng.Next(1, 5); count > 0; count--)
                {
                    Blink(ref at);
                }

                nextTrouble = at + 1.5f + R(6f);
            }
        }

        // Switches are added in time order, so only the front needs checking.
        while (switches.Count > 0 && now >= switches[0].at)
        {
            Show(switches[0].lit);
            switches.RemoveAt(0);
        }
    }

    private void Blink(ref float at)
    {
        switches.Add((at, false));
        // Off for 0.03–0.13 s, then on for at least 0.04–0.22 s before the next switch.
        at += 0.03f + R(0.1f);
        switches.Add((at, true));
        at += 0.04f + R(0.18f);
    }

    private void Show(bool state)
    {
        // Skips repeat states so the lamp, glass and hum are touched only on a change.
        if (on == state)
        {
            return;
        }

        on = state;
        lamp!.enabled = state;
        if (glass != null)
        {
            glass.sharedMaterial = state ? lit : unlit;
        }

        if (hum != null)
        {
            hum.volume = state ? 0.11f : 0f;
        }
    }

    private float R(float max) => (float)rng.NextDouble() * max;
}
