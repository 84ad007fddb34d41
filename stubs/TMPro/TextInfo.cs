// Stand-in for TextMeshPro's text layout data (TMP_TextInfo, TMP_CharacterInfo, TMP_LineInfo) and an approximate text measure.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        [SerializeField] internal int index;
        [SerializeField] internal int stringLength;
        public TMP_FontAsset fontAsset;
        [SerializeField] internal float pointSize;
        public int lineNumber;
        [SerializeField] internal int pageNumber;
        [SerializeField] internal int vertexIndex;
        [SerializeField] internal Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        [SerializeField] internal Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        [SerializeField] internal float aspectRatio;
        public float scale;
        [SerializeField] internal Color32 color;
        [SerializeField] internal FontStyles style;
        public bool isVisible;
    }

    public struct TMP_LineInfo
    {
        [SerializeField] internal int characterCount;
        [SerializeField] internal int visibleCharacterCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        [SerializeField] internal int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        [SerializeField] internal float length;
        [SerializeField] internal float lineHeight;
        [SerializeField] internal float ascender;
        [SerializeField] internal float baseline;
        [SerializeField] internal float descender;
        [SerializeField] internal float maxAdvance;
        [SerializeField] internal float width;
        [SerializeField] internal float marginLeft;
        [SerializeField] internal float marginRight;
        [SerializeField] internal HorizontalAlignmentOptions alignment;
        [SerializeField] internal Extents lineExtents;
    }

    internal struct Extents
    {
        [SerializeField] internal Vector2 min;
        [SerializeField] internal Vector2 max;

        public Extents(Vector2 min, Vector2 max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class TMP_TextInfo
    {
        internal TMP_Text textComponent;
        public int characterCount;
        internal int spriteCount;
        internal int spaceCount;
        internal int wordCount;
        internal int linkCount;
        public int lineCount;
        internal int pageCount;
        internal int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];

        public TMP_TextInfo() { }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        internal void Clear()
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
        internal const float CharacterWidthFactor = 0.5f;
        internal const float LineHeightFactor = 1.2f;

        internal static string StripTags(string text)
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

        /// <summary>
        /// Any bracketed text of 1 to 128 characters starting with a letter, '/' or '#' counts as a
        /// tag and is removed, while TextMeshPro removes only tags it recognizes and shows unknown
        /// ones as plain text.
        /// </summary>
        private static bool IsTag(string inner)
        {
            if (inner.Length == 0 || inner.Length > 128)
                return false;
            char first = inner[0];
            return char.IsLetter(first) || first == '/' || first == '#';
        }

        /// <summary>Breaks the text into lines as index ranges [start, end] that together hold every character:
        /// a line ends with its linefeed, and a wrapped line keeps the space it broke at.</summary>
        internal static List<(int start, int end)> Break(string text, float fontSize, float wrapWidth)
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
        internal static List<string> Lines(string text, float fontSize, float wrapWidth)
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

        internal static float Width(string text, float fontSize)
        {
            float widest = 0f;
            foreach (string line in Lines(text, fontSize, 0f))
                widest = Mathf.Max(widest, line.Length * fontSize * CharacterWidthFactor);
            return widest;
        }
    }
}
