using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BagOfHolding;

/// <summary>
/// The wheel on screen: one sector per entry around the screen's centre, each with its item's
/// icon, the hovered one lit, and a title with a line under it in the middle. WheelController
/// decides what it shows and which sector is hovered.
/// </summary>
internal sealed class WheelView
{
    /// <summary>
    /// Distance of the icons from the centre at scale 1, in pixels.
    /// </summary>
    private const float Radius = 220f;
    private const float IconSize = 72f;
    /// <summary>
    /// Within this many pixels of the centre (at scale 1) no sector is pointed at.
    /// </summary>
    private const float DeadZone = 60f;

    private static readonly Color Idle = new Color(0f, 0f, 0f, 0.55f);
    private static readonly Color Lit = new Color(0.9f, 0.75f, 0.3f, 0.85f);

    private readonly GameObject root;
    private readonly RectTransform ring;
    private readonly TextMeshProUGUI title;
    private readonly TextMeshProUGUI sub;
    private readonly List<Image> plates = new List<Image>();
    private float scale = 1f;

    public WheelView(TMP_FontAsset font)
    {
        // Not kept across scene loads: a new scene takes the view with it, and Alive turns false.
        root = new GameObject("BagOfHoldingWheel");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 300;

        ring = Piece("Ring", root.transform, Vector2.zero, Vector2.zero);
        title = Label("Title", new Vector2(0f, 12f), new Vector2(300f, 36f), 26f, font);
        sub = Label("Sub", new Vector2(0f, -26f), new Vector2(300f, 60f), 16f, font);
        root.SetActive(false);
    }

    /// <summary>False once its UI is gone.</summary>
    public bool Alive => root != null;

    /// <summary>Rebuilds the sectors, one per entry, in order clockwise from the top.</summary>
    public void SetItems(List<BagEntry> entries, TMP_FontAsset font)
    {
        foreach (var plate in plates)
        {
            if (plate != null) Object.Destroy(plate.gameObject);
        }
        plates.Clear();
        if (font != null)
        {
            title.font = font;
            sub.font = font;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            float angle = i * 360f / entries.Count * Mathf.Deg2Rad;
            var at = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * Radius;
            var plate = Piece("Sector" + i, ring, at, new Vector2(IconSize, IconSize)).gameObject.AddComponent<Image>();
            plate.color = Idle;
            plate.raycastTarget = false;

            var item = entries[i].Item;
            var icon = item != null && item.itemProperties != null ? item.itemProperties.itemIcon : null;
            var picture = Piece("Icon", plate.transform, Vector2.zero, new Vector2(IconSize * 0.8f, IconSize * 0.8f)).gameObject.AddComponent<Image>();
            picture.sprite = icon;
            picture.raycastTarget = false;
            // Without an icon the sector shows nothing but its plate.
            picture.enabled = icon != null;
            plates.Add(plate);
        }
    }

    public void Show(float wheelScale)
    {
        scale = wheelScale;
        ring.localScale = Vector3.one * wheelScale;
        root.SetActive(true);
    }

    public void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    public void Destroy()
    {
        if (root != null) Object.Destroy(root);
    }

    /// <summary>Lights the sector at index; -1 lights none.</summary>
    public void SetHovered(int index)
    {
        for (int i = 0; i < plates.Count; i++)
        {
            if (plates[i] != null) plates[i].color = i == index ? Lit : Idle;
        }
    }

    public void SetLabel(string heading, string line)
    {
        title.text = heading;
        sub.text = line;
    }

    /// <summary>
    /// The sector pointed at by an offset from the screen's centre, in pixels: -1 in the centre's
    /// dead zone or when there are no sectors. Sector 0 is at the top, the rest follow clockwise.
    /// </summary>
    public int SectorAt(Vector2 offset, int count)
    {
        if (count <= 0 || offset.magnitude < DeadZone * scale) return -1;
        // Clockwise from straight up, 0 to 360.
        float angle = Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg;
        if (angle < 0f) angle += 360f;
        float width = 360f / count;
        // Each sector is centred on its icon, so half a sector is added before dividing.
        return (int)((angle + width * 0.5f) / width) % count;
    }

    private TextMeshProUGUI Label(string name, Vector2 at, Vector2 size, float fontSize, TMP_FontAsset font)
    {
        var text = Piece(name, ring, at, size).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = fontSize;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = true;
        text.color = Color.white;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>A UI piece centred on its parent, at an offset from the parent's centre.</summary>
    private static RectTransform Piece(string name, Transform parent, Vector2 at, Vector2 size)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = at;
        rect.sizeDelta = size;
        return rect;
    }
}
