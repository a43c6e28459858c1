// Stand-in for TextMeshPro (Unity.TextMeshPro.dll): text components that hold their text and
// style, and measure it with a plain fixed-width rule (half the font size per character, 1.2 times
// the font size per line, rich-text tags not counted). Nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset = new TMP_FontAsset { name = "Default Font", material = new Material("_OutlineWidth", "_OutlineColor", "_FaceDilate", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness") { name = "Default Font Material" } };
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// Does nothing in this stub, unlike TextMeshPro, which recomputes the material's scale
        /// ratios from its outline, dilate and underlay settings.
        /// </summary>
        public static void UpdateShaderRatios(Material material) { }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tags = new Regex("<[^>]*>");
        string value = "";
        public virtual string text { get { return value; } set { this.value = value ?? ""; } }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72;
        public bool richText = true, enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public Vector4 margin;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public float characterSpacing, lineSpacing, paragraphSpacing;
        public FontStyles fontStyle;

        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity); }
        /// <summary>Width of the longest line and height of all lines, wrapping at width when
        /// wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            int lines = 0; float widest = 0;
            foreach (string line in plain.Split('\n'))
            {
                float w = line.Length * charWidth;
                // Wrapping cuts a line into equal widths with no regard to word breaks, unlike
                // TextMeshPro, which breaks at spaces: 10 characters at size 36 (w 180) in a width
                // of 100 give ceil(1.8) = 2 lines and a width of 100.
                int count = textWrappingMode != TextWrappingModes.NoWrap && width > 0 && !float.IsInfinity(width) && w > width ? (int)Math.Ceiling(w / width) : 1;
                lines += count; widest = Math.Max(widest, count > 1 ? width : w);
            }
            return new Vector2(widest, lines * lineHeight);
        }
        /// <summary>
        /// Empty in this stub, unlike TextMeshPro, which recalculates the mesh padding.
        /// </summary>
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public LineType lineType;
        public ContentType contentType;
        public bool readOnly, customCaretColor;
        public Color caretColor;
        public int caretWidth = 1, characterLimit;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        /// <summary>Setting the text as typing does: trimmed to the character limit, shown, and
        /// announced to the listeners when it changed.</summary>
        public string text
        {
            get { return value; }
            set { string before = this.value; SetTextWithoutNotify(value); if (before != this.value) onValueChanged.Invoke(this.value); }
        }
        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = value;
        }
    }
}
