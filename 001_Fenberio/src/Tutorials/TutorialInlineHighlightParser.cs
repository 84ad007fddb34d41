/*
 * Strips circle highlight tags from tutorial text and records which visible characters each tag
 * enclosed, so a renderer can later draw a sprite behind them. Parse walks the source once. It
 * copies plain characters and other rich-text tags into the output and counts only the characters
 * that would be displayed. A circle opening pushes its start position onto a stack and a closing
 * pops it, so nested tags pair innermost first. Every circle boundary also inserts two spaces that
 * count as visible characters. Ranges come back sorted by start, measured in visible characters
 * rather than output string indices.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// A highlighted run: Start and Length count visible characters only, so rich-text tags are
    /// excluded and a surrogate pair counts as one. SpriteIndex is -1 when the tag carried no
    /// usable number.
    /// </summary>
    public readonly struct TutorialInlineHighlightRange
    {
        public TutorialInlineHighlightRange(int start, int length, int spriteIndex)
        {
            Start = start;
            Length = length;
            SpriteIndex = spriteIndex;
        }

        public int Start { get; }
        public int Length { get; }
        public int SpriteIndex { get; }
    }

    public sealed class TutorialInlineHighlightParseResult
    {
        public TutorialInlineHighlightParseResult(
            string text,
            IReadOnlyList<TutorialInlineHighlightRange> ranges)
        {
            // Null text becomes empty and null ranges become an empty array, so consumers never
            // need null checks.
            Text = text ?? string.Empty;
            Ranges = ranges ?? Array.Empty<TutorialInlineHighlightRange>();
        }

        public string Text { get; }
        public IReadOnlyList<TutorialInlineHighlightRange> Ranges { get; }
    }

    public static class TutorialInlineHighlightParser //解析内联高亮标签
    {
        private const string OpeningName = "circle";
        private const string ClosingTag = "</circle>";
        private const string OutsideSpacing = "  ";

        /// <summary>
        /// Example: "Tap &lt;circle=1&gt;Go&lt;/circle&gt;!" yields "Tap   Go  !" and one range (6,
        /// 2, 1). "Tap " counts 4, and the opening spaces bring the count to 6. "Go" takes it to 8,
        /// and the closing spaces and "!" follow.
        /// </summary>
        public static TutorialInlineHighlightParseResult Parse(string source)
        {
            // A null source still ends up as empty Text, because the result constructor replaces
            // null.
            if (string.IsNullOrEmpty(source))
            {
                return new TutorialInlineHighlightParseResult(
                    source,
                    Array.Empty<TutorialInlineHighlightRange>());
            }

            StringBuilder clean = new StringBuilder(source.Length);
            List<TutorialInlineHighlightRange> ranges = new List<TutorialInlineHighlightRange>();
            Stack<OpenRange> openRanges = new Stack<OpenRange>();
            int visibleCharacterCount = 0;

            int index = 0;
            while (index < source.Length)
            {
                if (TryReadOpeningTag(source, index, out int openingEnd, out int spriteIndex))
                {
                    // The spacer is emitted before the push, so the range starts after the spaces
                    // and the highlight excludes them.
                    EmitOutsideSpacing(clean, ref visibleCharacterCount);
                    openRanges.Push(new OpenRange(visibleCharacterCount, spriteIndex));
                    index = openingEnd + 1;
                    continue;
                }

                // A closing tag with no matching opening is dropped from the output and inserts no
                // spacer.
                if (StartsWith(source, index, ClosingTag))
                {
                    if (openRanges.Count > 0)
                    {
                        OpenRange openRange = openRanges.Pop();
                        int length = visibleCharacterCount - openRange.Start;
                        // An empty pair such as "<circle></circle>" produces no range but still
                        // inserts both spacers.
                        if (length > 0)
                        {
                            ranges.Add(new TutorialInlineHighlightRange(
                                openRange.Start,
                                length,
                                openRange.SpriteIndex));
                        }

                        EmitOutsideSpacing(clean, ref visibleCharacterCount);
                    }

                    index += ClosingTag.Length;
                    continue;
                }

                // Preserve other rich text tags; they add no visible characters.
                if (source[index] == '<')
                {
                    // A '<' with no later '>' falls through and is counted as one visible
                    // character.
                    int closingBracket = source.IndexOf('>', index + 1);
                    if (closingBracket >= 0)
                    {
                        clean.Append(source, index, closingBracket - index + 1);
                        index = closingBracket + 1;
                        continue;
                    }
                }

                char visibleCharacter = source[index];
                clean.Append(visibleCharacter);
                index++;

                // A surrogate pair is appended together and counted once, as one displayed
                // character.
                if (char.IsHighSurrogate(visibleCharacter)
                    && index < source.Length
                    && char.IsLowSurrogate(source[index]))
                {
                    clean.Append(source[index]);
                    index++;
                }

                visibleCharacterCount++;
            }

            // Tags still open at the end close at the end of the text, innermost first, and each
            // one appends its trailing spacer.
            while (openRanges.Count > 0) //未闭合标签
            {
                OpenRange openRange = openRanges.Pop();
                int length = visibleCharacterCount - openRange.Start;
                if (length > 0)
                {
                    ranges.Add(new TutorialInlineHighlightRange(
                        openRange.Start,
                        length,
                        openRange.SpriteIndex));
                }

                EmitOutsideSpacing(clean, ref visibleCharacterCount);
            }

            ranges.Sort((left, right) => left.Start.CompareTo(right.Start));
            return new TutorialInlineHighlightParseResult(clean.ToString(), ranges);
        }

        /// <summary>
        /// Recognises "&lt;circle&gt;" and "&lt;circle=N&gt;" case-insensitively, with whitespace
        /// trimmed inside the brackets; on success, end is the index of '&gt;'. A body like "circle
        /// = 2" does not start with "circle=", so it is kept as an ordinary tag. A non-numeric
        /// value still opens a range, with spriteIndex -1.
        /// </summary>
        private static bool TryReadOpeningTag(
            string source,
            int start,
            out int end,
            out int spriteIndex)
        {
            end = -1;
            spriteIndex = -1;
            if (start >= source.Length || source[start] != '<')
            {
                return false;
            }

            end = source.IndexOf('>', start + 1);
            if (end < 0)
            {
                return false;
            }

            string body = source.Substring(start + 1, end - start - 1).Trim();
            if (string.Equals(body, OpeningName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!body.StartsWith("circle=", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!int.TryParse(
                    body.Substring(OpeningName.Length + 1).Trim(),
                    out spriteIndex))
            {
                spriteIndex = -1;
            }

            return true;
        }

        private static bool StartsWith(string source, int index, string value)
        {
            // The length check comes first so Compare never reads past the end. The comparison
            // ignores case, so "</CIRCLE>" also closes a range.
            return index + value.Length <= source.Length
                && string.Compare(
                    source,
                    index,
                    value,
                    0,
                    value.Length,
                    StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// The spacer length is added to the count because the spaces become real characters in the
        /// displayed text.
        /// </summary>
        private static void EmitOutsideSpacing(StringBuilder output, ref int visibleCharacterCount)
        {
            output.Append(OutsideSpacing);
            visibleCharacterCount += OutsideSpacing.Length;
        }

        /// <summary>
        /// Pending start, in visible characters, and the sprite index of a tag still waiting for
        /// its closing.
        /// </summary>
        private readonly struct OpenRange
        {
            public OpenRange(int start, int spriteIndex)
            {
                Start = start;
                SpriteIndex = spriteIndex;
            }

            public int Start { get; }
            public int SpriteIndex { get; }
        }
    }
}
