// Stand-in for the Unity engine's text package, TextMeshPro (namespace TMPro): text components
// that hold their text and settings. Nothing is drawn; the line count is an estimate from the
// text's length, font size and box width.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        Center = 0x202
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public class TMP_TextInfo
    {
        public int lineCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public float characterSpacing { get; set; }

        /// <summary>The size of a font point in the text's own units.</summary>
        internal abstract float PointSize { get; }

        public void ForceMeshUpdate()
        {
        }

        /// <summary>Counts lines: each line break starts one, and wrapping starts another whenever
        /// the line (at about half a point size per character) is wider than the box.</summary>
        public TMP_TextInfo GetTextInfo(string text)
        {
            var info = new TMP_TextInfo();
            float width = rectTransform.sizeDelta.x;
            float perChar = 0.5f * fontSize * PointSize + characterSpacing * 0.01f * fontSize * PointSize;
            foreach (string line in (text ?? "").Split('\n'))
            {
                int wraps = enableWordWrapping && width > 0f && perChar > 0f ? (int)Math.Ceiling(line.Length * perChar / width) : 1;
                info.lineCount += Math.Max(wraps, 1);
            }
            return info;
        }
    }

    /// <summary>Text in the world, where a point is a tenth of a unit.</summary>
    public class TextMeshPro : TMP_Text
    {
        internal override float PointSize => 0.1f;
    }

    /// <summary>Text on a canvas, where a point is a pixel.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
        internal override float PointSize => 1f;
    }
}
