/*
 * Highlights search matches inside WPF TextBlocks using the same letter folding as
 * ArabicTextHelper. Setting either attached property rebuilds the TextBlock's inlines from
 * HighlightText and HighlightQuery. FindHighlightRanges folds the text character by character
 * while keeping a map back to the original indices, searches the folded text, and merges hits that
 * overlap or touch; PopulateInlines then splits the text into plain and highlighted Runs at those
 * ranges.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObsaRex.Services;

public static class HighlightHelper
{
    /// <summary>
    /// Frozen in the static constructor, so the same brush instances can be shared by every
    /// highlighted Run.
    /// </summary>
    private static readonly Brush HighlightForeground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
    private static readonly Brush HighlightBackground = new SolidColorBrush(Color.FromRgb(255, 235, 238));

    /// <summary>
    /// Both properties share one change handler, so setting either one re-renders with the current
    /// value of the other; both default to null.
    /// </summary>
    public static readonly DependencyProperty HighlightTextProperty =
        DependencyProperty.RegisterAttached(
            "HighlightText",
            typeof(string),
            typeof(HighlightHelper),
            new PropertyMetadata(null, OnHighlightChanged));

    public static readonly DependencyProperty HighlightQueryProperty =
        DependencyProperty.RegisterAttached(
            "HighlightQuery",
            typeof(string),
            typeof(HighlightHelper),
            new PropertyMetadata(null, OnHighlightChanged));

    static HighlightHelper()
    {
        HighlightForeground.Freeze();
        HighlightBackground.Freeze();
    }

    public static string? GetHighlightText(DependencyObject obj) =>
        (string?)obj.GetValue(HighlightTextProperty);

    public static void SetHighlightText(DependencyObject obj, string? value) =>
        obj.SetValue(HighlightTextProperty, value);

    public static string? GetHighlightQuery(DependencyObject obj) =>
        (string?)obj.GetValue(HighlightQueryProperty);

    public static void SetHighlightQuery(DependencyObject obj, string? value) =>
        obj.SetValue(HighlightQueryProperty, value);

    private static void OnHighlightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlocks are handled; on other elements the values are stored but have no effect.
        // Inlines are cleared first because PopulateInlines only appends.
        if (d is TextBlock textBlock)
        {
            var text = GetHighlightText(textBlock) ?? "";
            var query = GetHighlightQuery(textBlock) ?? "";
            textBlock.Inlines.Clear();
            PopulateInlines(textBlock.Inlines, text, query);
        }
    }

    /// <summary>
    /// The same code points that ArabicTextHelper.Normalize removes.
    /// </summary>
    private static bool IsIgnorableChar(char c) =>
        (c >= '\u064B' && c <= '\u065F') ||
        c == '\u0670' ||
        c == '\u0640';

    /// <summary>
    /// Mirrors the mapping in ArabicTextHelper.Normalize for a single character, so each kept
    /// character of the text takes exactly one position in the folded string.
    /// </summary>
    private static char NormalizeChar(char c)
    {
        switch (c)
        {
            case '\u0623': // أ
            case '\u0625': // إ
            case '\u0622': // آ
            case '\u0671': // ٱ
                return '\u0627'; // ا
            case '\u0649': // ى
            case '\u064A': // ي
            case '\u06CC': // ی
            case '\u06D2': // ے
                return '\u06CC'; // ی
            case '\u0629': // ة
            case '\u06C3': // ۃ
            case '\u0647': // ه
                return '\u06C1'; // ہ
            case '\u0624': // ؤ
                return '\u0648'; // و
            case '\u0626': // ئ
                return '\u06CC'; // ی
            case '\u0643': // ك
                return '\u06A9'; // ک
            default:
                return char.ToLowerInvariant(c);
        }
    }

    /// <summary>
    /// Returns match ranges in original-text indices. Diacritics/kashida are handled by
    /// searching normalized text, then mapping back to the original indices.
    /// </summary>
    public static List<(int Start, int Length)> FindHighlightRanges(string text, string query)
    {
        var ranges = new List<(int, int)>();
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(query))
            return ranges;

        var norm = new StringBuilder(text.Length);
        var indexMap = new List<int>(text.Length);

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (IsIgnorableChar(c))
                continue;
            norm.Append(NormalizeChar(c));
            indexMap.Add(i);
        }

        string normText = norm.ToString();

        void CollectMatches(string term)
        {
            // The query goes through the full Normalize, which also trims it, while the text is
            // folded per character; both use the same letter mappings.
            var normQ = ArabicTextHelper.Normalize(term);
            if (string.IsNullOrEmpty(normQ)) return;

            int searchFrom = 0;
            // Matches for one term never overlap, because the search restarts just past each hit.
            while (searchFrom <= normText.Length - normQ.Length)
            {
                int idx = normText.IndexOf(normQ, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;

                int origStart = indexMap[idx];
                int origEndChar = idx + normQ.Length - 1;
                // The end maps back through the match's last folded character: in the example
                // above, query "bc" gives origStart 1 and origEnd 4, so the range covers the
                // skipped diacritic.
                int origEnd = indexMap[origEndChar] + 1;
                // Diacritics directly after the last matched letter are included, so a highlighted
                // word keeps its marks.
                while (origEnd < text.Length && IsIgnorableChar(text[origEnd]))
                    origEnd++;

                ranges.Add((origStart, origEnd - origStart));
                searchFrom = idx + normQ.Length;
            }
        }

        // Text made only of ignorable characters folds to nothing and gets no ranges; this also
        // keeps an empty indexMap from being read.
        if (normText.Length == 0) return ranges;

        // The whole query is tried first; only when it finds nothing is each space-separated word
        // searched on its own.
        CollectMatches(query);
        if (ranges.Count == 0)
        {
            foreach (var term in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                CollectMatches(term);
        }

        if (ranges.Count <= 1)
            return ranges;

        // Hits from different words can overlap or touch. After sorting by start, a range that
        // begins at or before the previous end is merged into it, e.g. (0,3) and (2,4) become
        // (0,6), and (0,3) and (3,2) become (0,5).
        ranges.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var merged = new List<(int, int)> { ranges[0] };
        for (int i = 1; i < ranges.Count; i++)
        {
            var prev = merged[^1];
            var cur = ranges[i];
            if (cur.Item1 <= prev.Item1 + prev.Item2)
            {
                int end = Math.Max(prev.Item1 + prev.Item2, cur.Item1 + cur.Item2);
                merged[^1] = (prev.Item1, end - prev.Item1);
            }
            else
            {
                merged.Add(cur);
            }
        }

        return merged;
    }

    /// <summary>
    /// Builds highlighted inlines. Returns the first highlight Run for scroll-into-view.
    /// </summary>
    public static Run? PopulateInlines(InlineCollection inlines, string text, string query)
    {
        Run? firstHighlight = null;

        if (string.IsNullOrEmpty(text))
            return null;

        if (string.IsNullOrWhiteSpace(query))
        {
            inlines.Add(new Run(text));
            return null;
        }

        // The ranges come back sorted and non-overlapping, which the loop below relies on to cut
        // the text in order.
        var ranges = FindHighlightRanges(text, query);
        if (ranges.Count == 0)
        {
            inlines.Add(new Run(text));
            return null;
        }

        int lastEnd = 0;
        foreach (var (start, length) in ranges)
        {
            if (start > lastEnd)
                inlines.Add(new Run(text.Substring(lastEnd, start - lastEnd)));

            var run = new Run(text.Substring(start, length))
            {
                Foreground = HighlightForeground,
                Background = HighlightBackground,
                FontWeight = FontWeights.Bold
            };
            inlines.Add(run);
            // Only the first highlighted run is kept as the return value.
            firstHighlight ??= run;
            lastEnd = start + length;
        }

        // Any text after the last match becomes a plain run.
        if (lastEnd < text.Length)
            inlines.Add(new Run(text.Substring(lastEnd)));

        return firstHighlight;
    }
}
