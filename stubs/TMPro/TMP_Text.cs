// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: the text and its settings stored, with approximate layout data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] private protected string m_text = string.Empty;
        [SerializeField] private protected TMP_FontAsset m_fontAsset;
        [SerializeField] private protected Material m_sharedMaterial;
        [SerializeField] private protected float m_fontSize = 36f;
        [SerializeField] private protected float m_fontSizeMin = 18f;
        [SerializeField] private protected float m_fontSizeMax = 72f;
        [SerializeField] private protected bool m_enableAutoSizing;
        [SerializeField] private protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private protected int m_maxVisibleCharacters = 99999;
        [SerializeField] private protected float m_lineSpacing;
        [SerializeField] private protected Vector4 m_margin;
        [SerializeField] private protected bool m_isRichText = true;

        [NonSerialized] private protected TMP_TextInfo m_textInfo;
        private bool m_layoutDirty = true;

        internal bool havePropertiesChanged { get; set; }

        public virtual string text
        {
            get => m_text;
            set
            {
                string next = value ?? string.Empty;
                if (m_text == next)
                    return;
                m_text = next;
                MarkChanged();
            }
        }

        private protected void MarkChanged()
        {
            havePropertiesChanged = true;
            m_layoutDirty = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        /// <summary>
        /// Every setter routed through here marks the text changed even when the new value equals
        /// the old one, whereas TextMeshPro's own property setters return early on an unchanged
        /// value.
        /// </summary>
        private T Changed<T>(ref T field, T value)
        {
            field = value;
            MarkChanged();
            return value;
        }

        public TMP_FontAsset font { get => m_fontAsset; set => Changed(ref m_fontAsset, value); }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null); set => m_sharedMaterial = value; }

        public override Material material { get => fontSharedMaterial != null ? fontSharedMaterial : base.material; set => fontSharedMaterial = value; }

        public float fontSize { get => m_fontSize; set => Changed(ref m_fontSize, value); }
        public float fontSizeMin { get => m_fontSizeMin; set => Changed(ref m_fontSizeMin, value); }
        public float fontSizeMax { get => m_fontSizeMax; set => Changed(ref m_fontSizeMax, value); }
        /// <summary>
        /// Auto-sizing is only stored in this stub, and layout always uses fontSize. TextMeshPro
        /// instead shrinks or grows the size between fontSizeMin and fontSizeMax to fit the rect.
        /// </summary>
        public bool enableAutoSizing { get => m_enableAutoSizing; set => Changed(ref m_enableAutoSizing, value); }
        public FontStyles fontStyle { get => m_fontStyle; set => Changed(ref m_fontStyle, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => Changed(ref m_textAlignment, value); }

        internal HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }

        internal VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }

        internal TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => Changed(ref m_TextWrappingMode, value); }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        /// <summary>
        /// The overflow mode is stored but never applied, so text is never truncated, ellipsized or
        /// split into pages as TextMeshPro does, and pageCount stays 1.
        /// </summary>
        public TextOverflowModes overflowMode { get => m_overflowMode; set => Changed(ref m_overflowMode, value); }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => Changed(ref m_maxVisibleCharacters, value); }
        public bool richText { get => m_isRichText; set => Changed(ref m_isRichText, value); }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Reading textInfo here rebuilds the layout data whenever the text or a setting
                // has changed. TextMeshPro keeps the data from the last mesh generation until
                // ForceMeshUpdate or the next canvas rebuild refreshes it.
                EnsureLayout();
                return m_textInfo;
            }
        }

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);

        /// <summary>TMP's SetText format: {n} is argument n; {n:d} shows d decimals; {n:00.0} is a custom number format.</summary>
        private static string Format(string source, params float[] args)
        {
            if (source == null)
                return string.Empty;
            var sb = new StringBuilder(source.Length + 16);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '{')
                {
                    int close = source.IndexOf('}', i + 1);
                    if (close > i)
                    {
                        string inner = source.Substring(i + 1, close - i - 1);
                        string indexPart = inner;
                        string spec = null;
                        int colon = inner.IndexOf(':');
                        if (colon >= 0)
                        {
                            indexPart = inner.Substring(0, colon);
                            spec = inner.Substring(colon + 1);
                        }
                        if (int.TryParse(indexPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int argIndex) && argIndex >= 0 && argIndex < args.Length)
                        {
                            sb.Append(FormatNumber(args[argIndex], spec));
                            i = close;
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string FormatNumber(float value, string spec)
        {
            if (string.IsNullOrEmpty(spec))
                return value.ToString(CultureInfo.InvariantCulture);
            if (spec.Length == 1 && char.IsDigit(spec[0]))
                return value.ToString("F" + spec, CultureInfo.InvariantCulture);
            return value.ToString(spec, CultureInfo.InvariantCulture);
        }

        internal string GetParsedText() => m_isRichText ? TextMetrics.StripTags(m_text) : m_text;

        // ---- layout ----

        private float WrapWidth
        {
            get
            {
                if (!enableWordWrapping || rectTransform == null)
                    return 0f;
                float width = rectTransform.rect.width - m_margin.x - m_margin.z;
                return width > 0f ? width : 0f;
            }
        }

        private float LineHeight => m_fontSize * TextMetrics.LineHeightFactor + m_lineSpacing * m_fontSize * 0.01f;

        private void EnsureLayout()
        {
            if (m_textInfo == null)
            {
                m_textInfo = new TMP_TextInfo(this);
                m_layoutDirty = true;
            }
            if (!m_layoutDirty)
                return;
            m_layoutDirty = false;
            BuildTextInfo(m_textInfo);
        }

        /// <summary>Fills the character and line data from the parsed text with the stand-in's measure: every
        /// character (linefeeds and spaces too) in order, placed by alignment inside the rect and margins.</summary>
        private void BuildTextInfo(TMP_TextInfo info)
        {
            info.Clear();
            string parsed = GetParsedText();
            List<(int start, int end)> lines = TextMetrics.Break(parsed, m_fontSize, WrapWidth);
            // Every character advances by half the font size and every line is 1.2 font sizes
            // tall, where TextMeshPro reads glyph advances, kerning and line metrics from the font
            // asset.
            float charWidth = m_fontSize * TextMetrics.CharacterWidthFactor;
            float lineHeight = LineHeight;
            int total = parsed.Length;
            if (info.characterInfo.Length < total + 1)
                info.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(total + 1)];
            if (info.lineInfo.Length < lines.Count + 1)
                info.lineInfo = new TMP_LineInfo[Mathf.NextPowerOfTwo(lines.Count + 1)];

            Rect rect = rectTransform != null ? rectTransform.rect : new Rect();
            float areaLeft = rect.xMin + m_margin.x;
            float areaWidth = Mathf.Max(0f, rect.width - m_margin.x - m_margin.z);
            float areaTop = rect.yMax - m_margin.y;
            float areaHeight = Mathf.Max(0f, rect.height - m_margin.y - m_margin.w);
            float textHeight = lines.Count * lineHeight;
            VerticalAlignmentOptions vertical = verticalAlignment;
            float top = areaTop;
            if (vertical == VerticalAlignmentOptions.Middle || vertical == VerticalAlignmentOptions.Geometry || vertical == VerticalAlignmentOptions.Capline)
                top = areaTop - (areaHeight - textHeight) * 0.5f;
            else if (vertical == VerticalAlignmentOptions.Bottom || vertical == VerticalAlignmentOptions.Baseline)
                top = areaTop - (areaHeight - textHeight);
            HorizontalAlignmentOptions horizontal = horizontalAlignment;
            float scale = m_fontSize / (m_fontAsset != null && m_fontAsset.faceInfo.pointSize > 0 ? m_fontAsset.faceInfo.pointSize : 90f);

            int words = 0;
            int spaces = 0;
            for (int lineNumber = 0; lineNumber < lines.Count; lineNumber++)
            {
                (int first, int last) = lines[lineNumber];
                int advancing = 0;
                int trailingSpaces = 0;
                for (int k = first; k <= last; k++)
                {
                    char ch = parsed[k];
                    if (ch == '\n' || ch == '\r')
                        continue;
                    advancing++;
                    trailingSpaces = char.IsWhiteSpace(ch) ? trailingSpaces + 1 : 0;
                }
                float lineWidth = (advancing - trailingSpaces) * charWidth;
                float left = areaLeft;
                // Justified and flush alignments fall through to left alignment in this stub,
                // while TextMeshPro spreads the words of those lines across the width.
                if (horizontal == HorizontalAlignmentOptions.Center || horizontal == HorizontalAlignmentOptions.Geometry)
                    left = areaLeft + (areaWidth - lineWidth) * 0.5f;
                else if (horizontal == HorizontalAlignmentOptions.Right)
                    left = areaLeft + areaWidth - lineWidth;
                // Ascender and descender sit at fixed fractions (0.8 and 0.2) of the font size
                // around the baseline, instead of the font face's own metrics that TextMeshPro
                // uses.
                float baseline = top - (lineNumber + 1) * lineHeight + m_fontSize * 0.2f;
                float ascender = baseline + m_fontSize * 0.8f;
                float descender = baseline - m_fontSize * 0.2f;
                int visible = 0;
                int firstVisible = -1;
                int lastVisible = -1;
                bool inWord = false;
                float pen = left;
                for (int index = first; index <= last; index++)
                {
                    char ch = parsed[index];
                    bool advances = ch != '\n' && ch != '\r';
                    bool isVisible = advances && !char.IsWhiteSpace(ch) && !char.IsControl(ch) && index < m_maxVisibleCharacters;
                    float x = pen;
                    float width = advances ? charWidth : 0f;
                    // Indices here count characters of the text with tags stripped, whereas
                    // TextMeshPro's characterInfo index points into the source text, tags
                    // included.
                    info.characterInfo[index] = new TMP_CharacterInfo
                    {
                        character = ch,
                        index = index,
                        stringLength = 1,
                        fontAsset = m_fontAsset,
                        pointSize = m_fontSize,
                        lineNumber = lineNumber,
                        pageNumber = 0,
                        vertexIndex = index * 4,
                        origin = x,
                        xAdvance = x + width,
                        ascender = ascender,
                        baseLine = baseline,
                        descender = descender,
                        bottomLeft = new Vector3(x, descender, 0f),
                        topLeft = new Vector3(x, ascender, 0f),
                        topRight = new Vector3(x + width, ascender, 0f),
                        bottomRight = new Vector3(x + width, descender, 0f),
                        aspectRatio = 1f,
                        scale = scale,
                        color = color,
                        style = m_fontStyle,
                        isVisible = isVisible,
                    };
                    pen += width;
                    if (advances && !char.IsWhiteSpace(ch))
                    {
                        visible++;
                        if (firstVisible < 0)
                            firstVisible = index;
                        lastVisible = index;
                        if (!inWord)
                            words++;
                        inWord = true;
                    }
                    else
                    {
                        if (ch == ' ')
                            spaces++;
                        inWord = false;
                    }
                }
                info.lineInfo[lineNumber] = new TMP_LineInfo
                {
                    characterCount = last - first + 1,
                    visibleCharacterCount = visible,
                    firstCharacterIndex = first,
                    firstVisibleCharacterIndex = firstVisible,
                    lastCharacterIndex = last,
                    lastVisibleCharacterIndex = lastVisible < 0 ? last : lastVisible,
                    length = lineWidth,
                    lineHeight = lineHeight,
                    ascender = ascender,
                    baseline = baseline,
                    descender = descender,
                    maxAdvance = lineWidth,
                    width = areaWidth,
                    marginLeft = m_margin.x,
                    marginRight = m_margin.z,
                    alignment = horizontal,
                    lineExtents = new Extents(new Vector2(left, descender), new Vector2(left + lineWidth, ascender)),
                };
            }
            info.characterCount = total;
            info.lineCount = lines.Count;
            info.wordCount = words;
            info.spaceCount = spaces;
            info.pageCount = 1;
            info.materialCount = 1;
        }

        /// <summary>
        /// The ignoreActiveState flag is ignored and no mesh is built, so this only refreshes the
        /// layout data. TextMeshPro regenerates the text geometry and skips inactive objects unless
        /// that flag is set.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (forceTextReparsing)
                m_layoutDirty = true;
            EnsureLayout();
            havePropertiesChanged = false;
        }

        public override void SetVerticesDirty()
        {
            m_layoutDirty = true;
            base.SetVerticesDirty();
        }

        private float MeasureWidth(string value) => TextMetrics.Width(m_isRichText ? TextMetrics.StripTags(value) : value, m_fontSize) + m_margin.x + m_margin.z;

        private float MeasureHeight(string value, float width)
        {
            string parsed = m_isRichText ? TextMetrics.StripTags(value) : value;
            if (string.IsNullOrEmpty(parsed))
                return 0f;
            float wrap = enableWordWrapping && width > 0f ? Mathf.Max(0f, width - m_margin.x - m_margin.z) : 0f;
            return TextMetrics.Break(parsed, m_fontSize, wrap).Count * LineHeight + m_margin.y + m_margin.w;
        }

        public virtual float preferredWidth => MeasureWidth(m_text);

        public virtual float preferredHeight => MeasureHeight(m_text, rectTransform != null ? rectTransform.rect.width : 0f);

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual int layoutPriority => 0;

        public override void SetAllDirty()
        {
            m_layoutDirty = true;
            base.SetAllDirty();
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement { }
}
