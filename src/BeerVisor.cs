using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// The beer's screen effect: a tinted vignette at the edges that grows with
/// <see cref="BeerBuff.Glow"/>, stronger and redder past a glow of 1.
///
/// Per-client: only the drinker sees their own visor.
/// </summary>
internal sealed class BeerVisor : MonoBehaviour
{
    static BeerVisor instance;

    Texture2D vignetteTexture;

    const float VignetteAlpha = 0.42f;
    const float SecondBeerAlpha = 0.20f;

    /// <summary>Creates the overlay once; it lives until the game process does.</summary>
    internal static void Ensure()
    {
        if (instance != null)
        {
            return;
        }

        var go = new GameObject("BagOfHolding.BeerVisor") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        instance = go.AddComponent<BeerVisor>();
    }

    void Awake()
    {
        vignetteTexture = MakeVignetteTexture(256);
    }

    void OnGUI()
    {
        GUI.depth = 10;
        float glow = LocalAlive() ? BeerBuff.Glow : 0f;
        if (Event.current.type != EventType.Repaint || glow <= 0f)
        {
            return;
        }

        Color prev = GUI.color;
        // Glow 0.5 gives alpha 0.21, 1 gives 0.42, and 2 or more gives 0.62.
        float alpha = VignetteAlpha * Mathf.Clamp01(glow) + SecondBeerAlpha * Mathf.Clamp01(glow - 1f);
        // Green drops from 0.82 to 0.68 as glow goes from 1 to 2, tinting the edges redder.
        GUI.color = new Color(1f, Mathf.Lerp(0.82f, 0.68f, Mathf.Clamp01(glow - 1f)), 0.25f, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), vignetteTexture);
        // Restored so later GUI drawing isn't tinted.
        GUI.color = prev;
    }

    static bool LocalAlive()
    {
        var mgr = GameNetworkManager.Instance;
        var local = mgr != null ? mgr.localPlayerController : null;
        return local != null && !local.isPlayerDead && local.isPlayerControlled;
    }

    /// <summary>
    /// White, transparent at the centre, fading smoothly to opaque from a normalised
    /// radius of <see cref="VignetteAlpha"/> out to the corners.
    /// </summary>
    static Texture2D MakeVignetteTexture(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2f - 1f;
                float ny = (y + 0.5f) / size * 2f - 1f;
                // Divided by √2 so the corners reach 1; the edge midpoints sit at about 0.71.
                float r = Mathf.Sqrt(nx * nx + ny * ny) / Mathf.Sqrt(2f);
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(VignetteAlpha, 1f, r));
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        texture.Apply();
        return texture;
    }
}
