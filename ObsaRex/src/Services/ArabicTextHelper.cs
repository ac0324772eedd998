/*
 * Folds Arabic-script text to one form for search matching: diacritics and tatweel are dropped,
 * letter variants are mapped to a single letter, and every other character is lowercased.
 * ContainsNormalized compares two strings only after both have passed through Normalize.
 */
using System.Text;

namespace ObsaRex.Services;

public static class ArabicTextHelper
{
    public static string Normalize(string input)
    {
        // Null, empty and whitespace-only input all give an empty string.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var sb = new StringBuilder(input.Length);

        foreach (var ch in input)
        {
            // These code points are removed outright, so the output can be shorter than the input.
            if ((ch >= '\u064B' && ch <= '\u065F') || ch == '\u0670' || ch == '\u0640')
            {
                continue; // remove diacritics and kashida
            }

            // Each remaining character maps to exactly one character, e.g. "كتابة" becomes
            // "کتابہ".
            switch (ch)
            {
                case '\u0623': // أ
                case '\u0625': // إ
                case '\u0622': // آ
                case '\u0671': // ٱ
                    sb.Append('\u0627'); // ا
                    continue;
                case '\u0649': // ى
                case '\u064A': // ي
                case '\u06CC': // ی
                case '\u06D2': // ے
                    sb.Append('\u06CC'); // ی
                    continue;
                case '\u0629': // ة
                case '\u06C3': // ۃ
                    sb.Append('\u06C1'); // ہ
                    continue;
                case '\u0647': // ه
                    sb.Append('\u06C1'); // ہ
                    continue;
                case '\u0624': // ؤ
                    sb.Append('\u0648'); // و
                    continue;
                case '\u0626': // ئ
                    sb.Append('\u06CC'); // ی
                    continue;
                case '\u0643': // ك
                    sb.Append('\u06A9'); // ک
                    continue;
                default:
                    sb.Append(char.ToLowerInvariant(ch));
                    continue;
            }
        }

        // Only outer whitespace is trimmed; inner spaces are kept.
        return sb.ToString().Trim();
    }

    public static bool ContainsNormalized(string source, string query)
    {
        // An empty query gives false rather than matching everything.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(query))
            return false;

        var normalizedSource = Normalize(source);
        var normalizedQuery = Normalize(query);
        return normalizedSource.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase);
    }
}
