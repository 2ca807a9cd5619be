// Stand-in for TextMeshPro's text widget (plain, not TextMeshPro's code): the fields the plug-in
// sets, and a measurement of wrapped text from an average glyph width and line height.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : MonoBehaviour
    {
        // Average glyph width and line height, as parts of the font size.
        private const float GlyphWidth = 0.5f, LineHeight = 1.2f;
        private static readonly Regex Tag = new Regex("<(/?)([a-z]+)(?:=([0-9.]+)%)?[^>]*>", RegexOptions.IgnoreCase);

        public string text;
        public float fontSize = 36f;
        public bool richText = true, enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The size the text takes at the current font size, wrapped at the width.
        /// Tags take no room; a line under &lt;size=N%&gt; is scaled by it.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float widest = 0f, total = 0f, scale = 1f;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // The line's height follows the largest size opened in it, else the size it starts in.
                float lineScale = scale, opened = 0f;
                foreach (Match m in Tag.Matches(raw))
                {
                    if (!m.Groups[2].Value.Equals("size", StringComparison.OrdinalIgnoreCase)) continue;
                    scale = m.Groups[1].Value == "/" ? 1f : float.Parse(m.Groups[3].Value,
                        System.Globalization.CultureInfo.InvariantCulture) / 100f;
                    if (m.Groups[1].Value != "/") opened = Math.Max(opened, scale);
                }
                if (opened > 0f) lineScale = opened;
                string line = Tag.Replace(raw, "");
                float glyph = fontSize * GlyphWidth * lineScale;
                int perLine = Math.Max(1, (int)(width / glyph));
                int lines = 1, used = 0;
                foreach (string word in line.Split(' '))
                {
                    int len = word.Length;
                    if (used > 0 && used + 1 + len <= perLine) { used += 1 + len; continue; }
                    if (used > 0) lines++;
                    // A word longer than a line breaks over as many lines as it needs.
                    lines += Math.Max(0, (len - 1) / perLine);
                    used = len - (len - 1) / perLine * perLine;
                }
                widest = Math.Max(widest, Math.Min(line.Length, perLine) * glyph);
                total += lines * fontSize * LineHeight * lineScale;
            }
            return new Vector2(widest, total);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
