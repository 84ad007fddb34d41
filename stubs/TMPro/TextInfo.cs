// Stand-in for TextMeshPro's text layout data (TMP_TextInfo, TMP_CharacterInfo, TMP_LineInfo) and an approximate text measure.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public TMP_FontAsset fontAsset;
        public int materialReferenceIndex;
        public bool isUsingAlternateTypeface;
        public float pointSize;
        public int lineNumber;
        public int pageNumber;
        public int vertexIndex;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public float aspectRatio;
        public float scale;
        public Color32 color;
        public Color32 underlineColor;
        public Color32 strikethroughColor;
        public Color32 highlightColor;
        public FontStyles style;
        public bool isVisible;
    }

    public struct TMP_LineInfo
    {
        public int controlCharacterCount;
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int wordCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float maxAdvance;
        public float width;
        public float marginLeft;
        public float marginRight;
        public HorizontalAlignmentOptions alignment;
        public Extents lineExtents;
    }

    public struct Extents
    {
        public Vector2 min;
        public Vector2 max;

        public Extents(Vector2 min, Vector2 max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];

        public TMP_TextInfo() { }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        public void Clear()
        {
            characterCount = 0;
            spaceCount = 0;
            wordCount = 0;
            linkCount = 0;
            lineCount = 0;
            pageCount = 0;
            spriteCount = 0;
        }
    }

    /// <summary>The stand-in's text measure: each character is half the font size wide, each line 1.2 times it high.</summary>
    internal static class TextMetrics
    {
        public const float CharacterWidthFactor = 0.5f;
        public const float LineHeightFactor = 1.2f;

        public static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0)
                return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i && IsTag(text.Substring(i + 1, close - i - 1)))
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            if (inner.Length == 0 || inner.Length > 128)
                return false;
            char first = inner[0];
            return char.IsLetter(first) || first == '/' || first == '#';
        }

        /// <summary>Breaks the text into lines as index ranges [start, end] that together hold every character:
        /// a line ends with its linefeed, and a wrapped line keeps the space it broke at.</summary>
        public static List<(int start, int end)> Break(string text, float fontSize, float wrapWidth)
        {
            var lines = new List<(int start, int end)>();
            text ??= string.Empty;
            if (text.Length == 0)
                return lines;
            float charWidth = Mathf.Max(0.0001f, fontSize * CharacterWidthFactor);
            int lineStart = 0;
            int lastSpace = -1;
            int column = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n')
                {
                    lines.Add((lineStart, i));
                    lineStart = i + 1;
                    lastSpace = -1;
                    column = 0;
                    continue;
                }
                if (c == '\r')
                    continue;
                if (wrapWidth > 0f && c != ' ' && column > 0 && (column + 1) * charWidth > wrapWidth + 0.001f)
                {
                    if (lastSpace >= lineStart)
                    {
                        lines.Add((lineStart, lastSpace));
                        column = i - (lastSpace + 1);
                        lineStart = lastSpace + 1;
                    }
                    else
                    {
                        lines.Add((lineStart, i - 1));
                        lineStart = i;
                        column = 0;
                    }
                    lastSpace = -1;
                }
                if (c == ' ')
                    lastSpace = i;
                column++;
            }
            lines.Add((lineStart, text.Length - 1));
            return lines;
        }

        /// <summary>The text of each line (without its linefeed).</summary>
        public static List<string> Lines(string text, float fontSize, float wrapWidth)
        {
            var result = new List<string>();
            text ??= string.Empty;
            foreach ((int start, int end) in Break(text, fontSize, wrapWidth))
            {
                int length = end - start + 1;
                string line = length > 0 ? text.Substring(start, length) : string.Empty;
                result.Add(line.TrimEnd('\n', '\r'));
            }
            if (result.Count == 0)
                result.Add(string.Empty);
            return result;
        }

        public static float Width(string text, float fontSize)
        {
            float widest = 0f;
            foreach (string line in Lines(text, fontSize, 0f))
                widest = Mathf.Max(widest, line.Length * fontSize * CharacterWidthFactor);
            return widest;
        }

        public static float Height(string text, float fontSize, float lineSpacing)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            return Lines(text, fontSize, 0f).Count * fontSize * LineHeightFactor * Mathf.Max(0.01f, lineSpacing);
        }
    }
}
