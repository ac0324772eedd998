/*
 * Converts stored book text with inline markers into a right-to-left, justified WPF FlowDocument
 * styled from a ThemePalette. Build first cuts off a footnote block, found either by a
 * "[[FOOTNOTES]]" marker or by an older separator-and-label form. It then turns each remaining
 * line into a spacer, a heading or a body paragraph. AppendFormattedInlines splits each line
 * around bold and footnote tokens, and AddTextWithSearch hands the plain pieces to
 * HighlightHelper. The first search-match Run found in document order, body first and then
 * footnotes, is returned with the document so the caller can bring it into view.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObsaRex.Services
{
    public static class UnicodeFlowDocumentBuilder
    {
        /// <summary>
        /// Matches either a bold span or an inline footnote span. The lazy ".*?" ends each span at
        /// the nearest closing tag, so nested tokens are not supported. Singleline lets a span
        /// cross a newline.
        /// </summary>
        private static readonly Regex InlineTokenRegex = new Regex(
            @"(\[\[B\]\].*?\[\[/B\]\]|\[\[FN\]\].*?\[\[/FN\]\])",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Returns a null FirstMatch when no searched text is found or when the content is empty. A
        /// false highlightHeadings turns off both plain-heading detection and the heading
        /// background bar.
        /// </summary>
        public static (FlowDocument Document, Run? FirstMatch) Build(
            string? contentText,
            string? searchQuery,
            ThemePalette palette,
            double baseFontSize = 21,
            bool highlightHeadings = true,
            HashSet<string>? tocTitles = null)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(28, 18, 28, 26),
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Justify,
                FontFamily = new FontFamily("Jameel Noori Nastaleeq, Traditional Arabic, Segoe UI"),
                FontSize = baseFontSize,
                Foreground = ThemeService.HexBrush(palette.TextPrimary)
            };

            // Leading line breaks are dropped so the document does not open with spacer
            // paragraphs.
            string text = (contentText ?? "").TrimStart('\r', '\n');
            if (string.IsNullOrWhiteSpace(text))
            {
                // Empty or whitespace-only content still yields a document with one empty
                // paragraph.
                doc.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                return (doc, null);
            }

            string body = text;
            string footnotesText = "";

            // The explicit marker takes priority. The older separator form is looked for only when
            // the marker is missing, first with "\n" and then with "\r\n" after the rule line.
            int footnotesIndex = text.IndexOf("[[FOOTNOTES]]", StringComparison.Ordinal);
            if (footnotesIndex >= 0)
            {
                body = text.Substring(0, footnotesIndex).TrimEnd('\r', '\n');
                footnotesText = text.Substring(footnotesIndex + "[[FOOTNOTES]]".Length).Trim('\r', '\n');
            }
            else
            {
                int legacyIndex = text.IndexOf("────────────────────────\nحاشیہ:", StringComparison.Ordinal);
                if (legacyIndex < 0)
                {
                    legacyIndex = text.IndexOf("────────────────────────\r\nحاشیہ:", StringComparison.Ordinal);
                }

                if (legacyIndex >= 0)
                {
                    body = text.Substring(0, legacyIndex).TrimEnd('\r', '\n');
                    // Everything from the separator onward becomes footnote text. Every copy of
                    // the rule line and of the label is removed from it, not just the first.
                    footnotesText = text.Substring(legacyIndex)
                        .Replace("────────────────────────", "")
                        .Replace("حاشیہ:", "")
                        .Trim('\r', '\n');
                }
            }

            Run? firstMatch = null;
            // StringSplitOptions.None keeps blank lines, so each one becomes a short spacer
            // paragraph.
            string[] lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            foreach (string rawLine in lines)
            {
                string line = rawLine;
                if (string.IsNullOrWhiteSpace(line))
                {
                    doc.Blocks.Add(new Paragraph
                    {
                        Margin = new Thickness(0, 0, 0, 6),
                        LineHeight = baseFontSize * 0.9
                    });
                    continue;
                }

                int headingLevel = 0;
                bool centered = false;
                string trimmed = line.Trim();

                if (trimmed.StartsWith("[[H1]]") && trimmed.EndsWith("[[/H1]]"))
                {
                    headingLevel = 1;
                    // Tag lengths set the cut: "[[H1]]Title[[/H1]]" has length 18, so Substring(6,
                    // 18 − 6 − 7 = 5) gives "Title". The H2, H3 and C branches work the same way,
                    // with 5 and 6 for the centring tags.
                    line = trimmed.Substring(6, trimmed.Length - 6 - 7);
                }
                else if (trimmed.StartsWith("[[H2]]") && trimmed.EndsWith("[[/H2]]"))
                {
                    headingLevel = 2;
                    line = trimmed.Substring(6, trimmed.Length - 6 - 7);
                }
                else if (trimmed.StartsWith("[[H3]]") && trimmed.EndsWith("[[/H3]]"))
                {
                    headingLevel = 3;
                    line = trimmed.Substring(6, trimmed.Length - 6 - 7);
                }
                else if (trimmed.StartsWith("[[C]]") && trimmed.EndsWith("[[/C]]"))
                {
                    centered = true;
                    line = trimmed.Substring(5, trimmed.Length - 5 - 6);
                }
                else if (highlightHeadings && IsLikelyPlainHeading(trimmed, tocTitles))
                {
                    headingLevel = 2;
                    line = trimmed;
                }

                if (headingLevel > 0)
                {
                    // With the default base of 21, levels 1, 2 and 3 get 26, 24 and 22.5. Level
                    // 2's line height is then 24 × 1.55 = 37.2.
                    double hFontSize = headingLevel == 1 ? baseFontSize + 5 : (headingLevel == 2 ? baseFontSize + 3 : baseFontSize + 1.5);
                    var pHead = new Paragraph
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        TextAlignment = TextAlignment.Left,
                        FontSize = hFontSize,
                        FontWeight = FontWeights.Bold,
                        Foreground = ThemeService.HexBrush(palette.AccentPrimary),
                        LineHeight = hFontSize * 1.55,
                        Margin = new Thickness(0, 10, 0, 8),
                        Padding = highlightHeadings ? new Thickness(12, 6, 14, 6) : new Thickness(0, 2, 0, 2)
                    };

                    if (highlightHeadings)
                    {
                        pHead.Background = ThemeService.HexBrush("#FEF3C7");
                        pHead.BorderBrush = ThemeService.HexBrush(palette.AccentSecondary);
                        pHead.BorderThickness = new Thickness(0, 0, 4, 0);
                    }

                    Run? match = AppendFormattedInlines(pHead.Inlines, line, searchQuery, baseFontSize, palette, forceBold: true);
                    // Only the first match across the whole document is kept, so later paragraphs
                    // never replace it.
                    if (firstMatch == null)
                    {
                        firstMatch = match;
                    }

                    doc.Blocks.Add(pHead);
                    continue;
                }

                var paragraph = new Paragraph
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = new Thickness(0, 0, 0, 8),
                    LineHeight = baseFontSize * 1.72,
                    TextAlignment = centered ? TextAlignment.Center : TextAlignment.Justify
                };

                Run? pMatch = AppendFormattedInlines(paragraph.Inlines, line, searchQuery, baseFontSize, palette, forceBold: false);
                if (firstMatch == null)
                {
                    firstMatch = pMatch;
                }

                doc.Blocks.Add(paragraph);
            }

            if (!string.IsNullOrWhiteSpace(footnotesText))
            {
                var section = new Section
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = new Thickness(0, 18, 0, 0),
                    Padding = new Thickness(12, 10, 12, 8),
                    BorderBrush = ThemeService.HexBrush(palette.CardBorder),
                    BorderThickness = new Thickness(0, 1.5, 0, 0),
                    Background = ThemeService.HexBrush(palette.ReaderToolbarBg)
                };

                var heading = new Paragraph(new Run("حاشیہ:"))
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Left,
                    FontSize = Math.Max(14, baseFontSize * 0.88),
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemeService.HexBrush(palette.AccentPrimary),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                section.Blocks.Add(heading);

                // Blank footnote lines are dropped here, unlike in the body. Footnote lines skip
                // AppendFormattedInlines, so any bold or footnote tokens in them show as literal
                // text.
                string[] footLines = footnotesText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string footLine in footLines)
                {
                    var pFoot = new Paragraph
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        TextAlignment = TextAlignment.Justify,
                        FontSize = Math.Max(13, baseFontSize * 0.80),
                        LineHeight = Math.Max(22, baseFontSize * 1.4),
                        Foreground = ThemeService.HexBrush(palette.TextSecondary),
                        Margin = new Thickness(0, 0, 0, 4)
                    };

                    Run? fMatch = HighlightHelper.PopulateInlines(pFoot.Inlines, footLine.Trim(), searchQuery);
                    if (firstMatch == null)
                    {
                        firstMatch = fMatch;
                    }

                    section.Blocks.Add(pFoot);
                }

                doc.Blocks.Add(section);
            }

            return (doc, firstMatch);
        }

        /// <summary>
        /// Lines longer than 75 characters are never headings. An exact table-of-contents title
        /// counts as a heading before the punctuation check, so it passes even with a final stop or
        /// comma.
        /// </summary>
        private static bool IsLikelyPlainHeading(string trimmed, HashSet<string>? tocTitles)
        {
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Length > 75)
            {
                return false;
            }

            if (tocTitles != null && tocTitles.Contains(trimmed))
            {
                return true;
            }

            // A line ending with the Urdu full stop, a period, the Arabic comma or a comma is
            // taken as prose.
            if (trimmed.EndsWith("۔") || trimmed.EndsWith(".") || trimmed.EndsWith("،") || trimmed.EndsWith(","))
            {
                return false;
            }

            // Otherwise a heading must start with one of the listed words followed by a space, or
            // be exactly one of the listed single titles.
            return trimmed.StartsWith("باب ")
                || trimmed.StartsWith("فصل ")
                || trimmed.StartsWith("عنوان ")
                || trimmed.StartsWith("کتاب ")
                || trimmed == "مقدمہ"
                || trimmed == "پیش لفظ"
                || trimmed == "فہرست"
                || trimmed == "خاتمہ";
        }

        private static Run? AppendFormattedInlines(
            System.Windows.Documents.InlineCollection inlines,
            string text,
            string searchQuery,
            double baseFontSize,
            ThemePalette palette,
            bool forceBold)
        {
            Run? firstMatch = null;
            int lastIndex = 0;

            // Text before, between and after tokens goes to AddTextWithSearch with forceBold, so
            // heading lines come out fully bold. lastIndex marks the end of the last handled
            // token.
            foreach (Match match in InlineTokenRegex.Matches(text))
            {
                if (match.Index > lastIndex)
                {
                    string plain = text.Substring(lastIndex, match.Index - lastIndex);
                    Run? m = AddTextWithSearch(inlines, plain, searchQuery, forceBold);
                    if (firstMatch == null)
                    {
                        firstMatch = m;
                    }
                }

                string token = match.Value;
                if (token.StartsWith("[[B]]") && token.EndsWith("[[/B]]"))
                {
                    // "[[B]]" plus "[[/B]]" is 11 characters: "[[B]]abc[[/B]]" has length 14,
                    // giving Substring(5, 3) = "abc".
                    string inner = token.Substring(5, token.Length - 11);
                    Run? m = AddTextWithSearch(inlines, inner, searchQuery, isBold: true);
                    if (firstMatch == null)
                    {
                        firstMatch = m;
                    }
                }
                else if (token.StartsWith("[[FN]]") && token.EndsWith("[[/FN]]"))
                {
                    // "[[FN]]" plus "[[/FN]]" is 13 characters. The footnote text is wrapped as "
                    // (text)" and shown as a small bold superscript. It is added as a plain Run
                    // and never searched, so it cannot become the first match.
                    string inner = token.Substring(6, token.Length - 13);
                    var fnRun = new Run(" (" + inner + ")")
                    {
                        FontSize = Math.Max(11, baseFontSize * 0.72),
                        FontWeight = FontWeights.Bold,
                        Foreground = ThemeService.HexBrush(palette.AccentSecondary),
                        BaselineAlignment = BaselineAlignment.Superscript
                    };
                    inlines.Add(fnRun);
                }

                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < text.Length)
            {
                string remaining = text.Substring(lastIndex);
                Run? m = AddTextWithSearch(inlines, remaining, searchQuery, forceBold);
                if (firstMatch == null)
                {
                    firstMatch = m;
                }
            }

            return firstMatch;
        }

        private static Run? AddTextWithSearch(System.Windows.Documents.InlineCollection inlines, string text, string searchQuery, bool isBold)
        {
            // The inline count before HighlightHelper runs marks where the new inlines begin, so
            // bolding touches only this call's pieces and leaves earlier text in the paragraph as
            // it was.
            int startCount = inlines.Count;
            Run? first = HighlightHelper.PopulateInlines(inlines, text, searchQuery);

            if (isBold)
            {
                int count = 0;
                foreach (Inline inline in inlines)
                {
                    // Only top-level Run inlines are bolded, so text HighlightHelper places inside
                    // other inline types keeps its own weight.
                    if (count >= startCount && inline is Run r)
                    {
                        r.FontWeight = FontWeights.Bold;
                    }

                    count++;
                }
            }

            return first;
        }
    }
}
