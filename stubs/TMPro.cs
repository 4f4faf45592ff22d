/*
 * Stand-in for TextMeshPro: a text graphic with its font, size, style and alignment, whose
 * preferred size is a plain estimate from the character count and the font size (rich-text tags
 * not counted, lines wrapped at a given width), and an input field that has the keyboard while the
 * event system has it selected.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center,
        Right,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>The size the text asks for: half the font size a character, 1.2 a line, wrapped at width when it is above 0.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float widest = 0f;
            int lines = 0;
            foreach (string line in Tags.Replace(text ?? "", "").Split('\n'))
            {
                float w = line.Length * fontSize * 0.5f;
                int wraps = width > 0f && w > width ? (int)Math.Ceiling(w / width) : 1;
                lines += wraps;
                widest = Math.Max(widest, width > 0f ? Math.Min(w, width) : w);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public bool isFocused => isActiveAndEnabled && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
