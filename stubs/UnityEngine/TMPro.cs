// Stand-in for TextMesh Pro (namespace TMPro): TMP_Text and TextMeshProUGUI as data holders with a rough text
// measure, TMP_FontAsset with its glyph set, and the enums the plugin sets (the newer textWrappingMode API).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { MidlineLeft = 4097, Center = 514 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }

        // A rough measure with no font metrics: each character half the font size wide, lines 1.2 sizes high;
        // rich-text tags take no room.
        public Vector2 GetPreferredValues(string text)
        {
            string shown = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            string[] lines = shown.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : UnityEngine.Object
    {
        // The glyphs the font has (stand-in data): the printable ASCII ones unless set otherwise.
        public string characters = "";

        public TMP_FontAsset()
        {
            for (char c = ' '; c <= '~'; c++) characters += c;
        }

        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) => characters.IndexOf(character) >= 0;
    }
}
