using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// A burning lump of wood in the centre of the bunker. Some flames, some tongues, and a light that
/// flickers with them.
/// </summary>
internal sealed class CabinFire : MonoBehaviour
{
    public Transform[] Flames = System.Array.Empty<Transform>();
    public Transform[] Tongues = System.Array.Empty<Transform>();
    public ParticleSystem Sparks;
    public UnityEngine.Light Light;

    /// <summary>The Light's HD additional data, so its intensity can follow the fire.</summary>
    public UnityEngine.Rendering.HighDefinition.HDAdditionalLightData Hd;

    /// <summary>The light's base intensity.</summary>
    public float Lumen;

    private Vector3[] sizes = System.Array.Empty<Vector3>();
    private Vector3[] places = System.Array.Empty<Vector3>();
    private Vector3[] tongueSizes = System.Array.Empty<Vector3>();
    private Vector3 lightAt;
    private float pop;

    private void Start()
    {
        // Base scales and positions are cached once here. Flames and Tongues must not change
        // length after Start, because Update indexes these arrays by the same i.
        sizes = new Vector3[Flames.Length];
        places = new Vector3[Flames.Length];
        for (var i = 0; i < Flames.Length; i++)
        {
            sizes[i] = Flames[i].localScale;
            places[i] = Flames[i].localPosition;
        }

        tongueSizes = new Vector3[Tongues.Length];
        for (var i = 0; i < Tongues.Length; i++)
        {
            tongueSizes[i] = Tongues[i].localScale;
        }

        if (Light != null)
        {
            lightAt = Light.transform.localPosition;
        }
    }

    private void Update()
    {
        var t = Time.time;
        var player = WheelController.LocalPlayer;
        var eye = player != null && player.gameplayCamera != null
            ? player.gameplayCamera.transform
            : null;

        // A little gust every once in a while: flare and cast a few sparks.
        if (UnityEngine.Random.value < Time.deltaTime * 0.9f)
        {
            if (Sparks != null)
            {
                Sparks.Emit(UnityEngine.Random.Range(5, 14));
            }

            pop = UnityEngine.Random.Range(0.25f, 0.5f);
        }

        // A flare decays at 2.5 a second, so a 0.5 pop has died out in 0.2 s.
        pop = Mathf.MoveTowards(pop, 0f, Time.deltaTime * 2.5f);

        // The tongues stretch and narrow on noise, lean a little either way and turn slowly.
        for (var i = 0; i < Tongues.Length; i++)
        {
            var tongue = Tongues[i];
            if (tongue == null)
            {
                continue;
            }

            var wave = Mathf.PerlinNoise((t * 3.6f) + (i * 5.1f), i * 2.3f);
            var ripple = Mathf.PerlinNoise((t * 11f) + (i * 1.3f), 7f + i);
            var height = 0.6f + (wave * 0.65f) + ((ripple - 0.5f) * 0.3f) + (pop * 0.5f);
            var across = 1.15f - (wave * 0.3f);
            var size = tongueSizes[i];
            tongue.localScale = new Vector3(size.x * across, size.y * height, size.z * across);

            var sideways = (Mathf.PerlinNoise((t * 2.7f) + i, 3f) - 0.5f) * 26f;
            var lean = (Mathf.PerlinNoise(5f, (t * 2.9f) + (i * 2f)) - 0.5f) * 26f;
            tongue.localRotation = Quaternion.Euler(sideways, (i * 47f) + (t * 40f), lean);
        }

        for (var i = 0; i < Flames.Length; i++)
        {
            var flame = Flames[i];
            if (flame == null)
            {
                continue;
            }

            var n = Mathf.PerlinNoise((t * 3.1f) + (i * 7.3f), i * 1.7f);
            var wander = Mathf.PerlinNoise(i * 3.3f, (t * 2.2f) + i) - 0.5f;
            var size = sizes[i];
            var height = size.y * (0.65f + (n * 0.7f));
            flame.localScale = new Vector3(size.x * (0.85f + ((1f - n) * 0.3f)), height, 1f);
            // Lifting by half the new height makes taller flames grow upward from their base
            // rather than downward.
            flame.localPosition = places[i] + new Vector3(wander * 0.03f, height / 2f, 0f);

            // Each flame card turns to face the camera, on the yaw only.
            if (eye != null)
            {
                var away = flame.position - eye.position;
                away.y = 0f;
                // Skips a near-zero direction, where LookRotation has no direction to face.
                if (away.sqrMagnitude > 0.0001f)
                {
                    flame.rotation = Quaternion.LookRotation(away, Vector3.up);
                }
            }
        }

        if (Light != null)
        {
            // Ranges from about 0.72 to 1.22 of Lumen, plus up to 0.3 more during a gust.
            var shine = 0.72f + (0.38f * Mathf.PerlinNoise(t * 7f, 0.3f))
                + (0.12f * Mathf.PerlinNoise(t * 19f, 5f)) + (pop * 0.6f);
            if (Hd != null)
            {
                Hd.SetIntensity(Lumen * shine, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            }

            Light.transform.localPosition = lightAt + new Vector3(
                (Mathf.PerlinNoise(t * 4f, 2f) - 0.5f) * 0.06f,
                (Mathf.PerlinNoise(3f, t * 5f) - 0.5f) * 0.05f,
                0f);
        }
    }
}

/// <summary>
/// Destroys the mesh along with the object that uses it, since nothing else lets it go.
/// </summary>
internal sealed class MeshCleanup : MonoBehaviour
{
    /// <summary>
    /// The mesh must belong to this object alone; anything else still using it loses it when this
    /// object is destroyed.
    /// </summary>
    public Mesh Mesh;

    private void OnDestroy()
    {
        if (Mesh != null)
        {
            UnityEngine.Object.Destroy(Mesh);
        }
    }
}

/// <summary>
/// The bunker's curtains: two panels that slide together to close the window and apart to open it.
/// </summary>
internal sealed class CabinCurtain : MonoBehaviour
{
    public readonly Transform[] Panels = new Transform[2];
    public readonly List<Collider> Colliders = new List<Collider>();
    public int Window;
    public float Outer;
    public float OpenWidth;

    /// <summary>Whether the curtain should be drawn.</summary>
    public bool Closed;

    /// <summary>
    /// -1 means not yet placed: the first Update jumps straight to the target instead of drawing
    /// from open.
    /// </summary>
    private float shut = -1f;

    /// <summary>Snap it to where it should be, without going through a draw.</summary>
    public void Snap()
    {
        shut = Closed ? 1f : 0f;
        Apply();
    }

    private void Update()
    {
        var target = Closed ? 1f : 0f;
        // MoveTowards lands exactly on the target, so the exact compare stops the work once the
        // move is done.
        if (shut == target)
        {
            return;
        }

        // 0.8 seconds to draw or open the whole thing.
        shut = Mathf.MoveTowards(shut < 0f ? target : shut, target, Time.deltaTime / 0.8f);
        Apply();
    }

    private void Apply()
    {
        var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shut));
        var width = Mathf.Lerp(OpenWidth, Outer, t);

        for (var i = 0; i < 2; i++)
        {
            var panel = Panels[i];
            if (panel == null)
            {
                continue;
            }

            var side = i == 0 ? -1f : 1f;
            var at = panel.localPosition;
            // Each panel's outer edge stays at ±Outer while its width changes. With Outer 1 and
            // OpenWidth 0.2, an open panel sits at ±0.9 (spanning 0.8 to 1), and a closed one sits
            // at ±0.5, so the two meet in the middle.
            panel.localPosition = new Vector3(side * (Outer - (width / 2f)), at.y, at.z);

            var size = panel.localScale;
            panel.localScale = new Vector3(width, size.y, size.z);
        }
    }
}

/// <summary>
/// The candle's flame: wobbles about on noise, changes height and width with it, and its light
/// dims in step.
/// </summary>
internal sealed class CandleFlicker : MonoBehaviour
{
    /// <summary>The light beside the flame.</summary>
    public UnityEngine.Rendering.HighDefinition.HDAdditionalLightData Hd;

    /// <summary>The light's base intensity.</summary>
    public float Lumen;

    private Vector3 size;
    private float seed;

    private void Start()
    {
        size = transform.localScale;
        // A random seed per candle keeps the candles from flickering in step.
        seed = UnityEngine.Random.Range(0f, 100f);
    }

    private void Update()
    {
        var t = Time.time + seed;
        var n = Mathf.PerlinNoise(t * 2.3f, seed);
        var m = Mathf.PerlinNoise(seed, t * 9f);

        var height = 0.8f + (n * 0.35f) + ((m - 0.5f) * 0.25f);
        transform.localScale = new Vector3(size.x * (1.1f - (n * 0.2f)), size.y * height,
            size.z * (1.1f - (n * 0.2f)));

        transform.localRotation = Quaternion.Euler(
            (Mathf.PerlinNoise(t * 1.7f, 3f) - 0.5f) * 14f,
            t * 30f,
            (Mathf.PerlinNoise(5f, t * 1.9f) - 0.5f) * 14f);

        if (Hd != null)
        {
            // Intensity stays between about 0.75 and 1.15 of Lumen.
            Hd.SetIntensity(Lumen * (0.75f + (0.3f * n) + (0.1f * m)),
                UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        }
    }
}

/// <summary>
/// The mantel clock: sets its hands to the company's time once a second.
/// </summary>
internal sealed class MantelClockHands : MonoBehaviour
{
    public Transform Hour;
    public Transform Minute;

    private float next;

    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }

        // next starts at 0, so the hands are set on the first frame and then once a second.
        next = Time.time + 1f;
        var minutes = PocketDimension.CompanyMinutes();

        if (Minute != null)
        {
            // For example, 90 minutes puts the minute hand at 30/60, which is 180°.
            Minute.localRotation = Quaternion.Euler(0f, 0f,
                ((minutes % 60f) / 60f) * 360f);
        }

        if (Hour != null)
        {
            // For example, 90 minutes is 1.5 hours, which puts the hour hand at 1.5/12 of a turn,
            // 45°.
            Hour.localRotation = Quaternion.Euler(0f, 0f,
                ((minutes / 60f) % 12f / 12f) * 360f);
        }
    }
}

/// <summary>
/// The tea's effect: faster stamina regeneration for a while, within the current round.
/// </summary>
internal static class TeaBuff
{
    private const float Duration = 300f;
    private const float StaminaComesBack = 1.5f;
    private static StartOfRound round;
    /// <summary>
    /// -1 is always behind Time.time, so the tea starts out inactive.
    /// </summary>
    private static float until = -1f;

    /// <summary>
    /// Whether the tea is active in this round.
    /// </summary>
    internal static bool Active => Time.time < until && round != null && round == StartOfRound.Instance;

    /// <summary>
    /// The stamina regeneration multiplier.
    /// </summary>
    internal static float Regen => Active ? StaminaComesBack : 1f;

    /// <summary>
    /// Starts the tea's effect.
    /// </summary>
    internal static void Begin()
    {
        until = Time.time + Duration;
        round = StartOfRound.Instance;
    }

    internal static void End()
    {
        until = -1f;
        round = null;
    }
}

/// <summary>
/// Keeps whoever's in the pocket dimension from being put back in the ship for being out of
/// bounds, and hands interacting, knife swings and dropping items there to the pocket dimension.
/// </summary>
internal static class PocketDimensionPatches
{
    /// <summary>
    /// Returning false skips the game's teleport, but only while the local player is inside the
    /// pocket dimension.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
    private static bool KeepInBag() =>
        PocketDimension.Instance == null || !PocketDimension.Instance.Inside;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
    private static bool Interact(PlayerControllerB __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (!context.performed || __instance != WheelController.LocalPlayer
            || PocketDimension.Instance == null)
        {
            return true;
        }

        // The handler reports whether it took the interact; anything else goes to the game.
        return !PocketDimension.Instance.HandleInteract(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
    private static void KnifeSwung(KnifeItem __instance, bool cancel)
    {
        var player = __instance.playerHeldBy;
        // A cancelled swing, or one by anyone but the local player, is left to the game alone.
        if (cancel || player == null || player != WheelController.LocalPlayer
            || PocketDimension.Instance == null)
        {
            return;
        }

        PocketDimension.Instance.KnifeSwung(player);
    }

    private static GrabbableObject ejecting;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
    private static bool Discard(PlayerControllerB __instance,
        UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // Cleared on every call, so an early return never leaves an item from an earlier discard
        // for the postfix below to eject.
        ejecting = null;
        if (!context.performed || __instance != WheelController.LocalPlayer
            || PocketDimension.Instance == null || !PocketDimension.Instance.Inside)
        {
            return true;
        }

        var held = __instance.currentlyHeldObjectServer;
        // These items go through the game's discard even inside the bag.
        if (held is LanternItem || held is MiniApparatusItem)
        {
            // Lanterns and mini apparatus keep the game's own discard.
            return true;
        }

        if (PocketDimension.Instance.CanEject(__instance, held))
        {
            // Remembered only when the game's own discard is let through, so the postfix ejects it
            // after the game has let go of it.
            ejecting = held;
            return true;
        }

        // Holding something inside a bag: store it into that bag if it's allowed there.
        var worn = BagOfHolding.PocketDimension.BagYoureIn(__instance);
        if (held != null && worn != null && BagHands.Instance != null)
        {
            // Non-scrap items and items with no properties are stored; scrap is stored only if it
            // counts as an allowed weapon.
            if (held.itemProperties == null || !held.itemProperties.isScrap
                || BagStoragePatches.IsAllowedWeapon(held))
            {
                var stowed = BagHands.Instance.StoreInto(__instance, worn);
                if (stowed != null && HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip("Belt Bag", stowed, false, false, "LC_Tip1");
                }

                // The game's discard is skipped even when StoreInto returns null.
                return false;
            }
        }

        // Anything not handled above is never put down inside; the player only sees a tip.
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.DisplayTip("Inside the belt bag",
                "There's nowhere to put that down in here.", false, false, "LC_Tip1");
        }

        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
    private static void Discarded(PlayerControllerB __instance)
    {
        // Read and cleared together, so one discard ejects an item at most once.
        var item = ejecting;
        ejecting = null;
        if (item == null || PocketDimension.Instance == null)
        {
            return;
        }

        PocketDimension.Instance.Ejected(__instance, item);
    }
}
