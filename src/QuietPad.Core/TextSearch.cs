/*
 * Finds and replaces text in a document string in three modes: literal, extended literal (the
 * pattern and replacement go through Unescape and line-ending normalization), and regular
 * expressions translated by BoostPattern into .NET syntax. Regex work runs on a copy of the text
 * in which every '\r' becomes '\n', so Multiline anchors see the line breaks. Replaced regex
 * output is mapped back by turning every '\n' into '\r'. CreateRegex keeps only the most recently
 * built regex in a static field, which Validate, the find methods and the replace methods all
 * share.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QuietPad.Core;

public static class TextSearch
{
    /// <summary>
    /// Passed to every Regex built here; a match that runs longer throws
    /// RegexMatchTimeoutException, which none of these methods catch.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The pattern text is stored with the compiled regex so that a later query can be compared
    /// against the pattern the regex was built from.
    /// </summary>
    private sealed record CompiledRegex(Regex Regex, BoostPattern Groups, string Pattern);
    /// <summary>
    /// Holds a single entry, so alternating FindNext and FindPrevious rebuilds the regex each time
    /// because RightToLeft changes the options.
    /// </summary>
    private static CompiledRegex? _lastRegex;

    /// <summary>
    /// Returns a message to show the user, or null when the query can run; a valid regex is
    /// compiled and left in the cache as a side effect.
    /// </summary>
    public static string? Validate(SearchQuery query)
    {
        if (query.Pattern.Length == 0) return "Enter text to find.";
        if (query.Mode != SearchMode.RegularExpression) return null;
        try { CreateRegex(query, false); return null; }
        catch (NotSupportedException ex) { return ex.Message; }
        catch (ArgumentException ex) { return "Invalid regular expression: " + ex.Message; }
    }

    public static TextMatch? FindNext(string text, SearchQuery query, int start)
    {
        // Clamping lets callers pass a caret position beyond the text without IndexOf or Match
        // throwing.
        start = Math.Clamp(start, 0, text.Length);
        if (query.Mode == SearchMode.RegularExpression)
        {
            var regex = CreateRegex(query, false).Regex;
            var target = ToRegexSpace(text);
            var match = regex.Match(target, start);
            // Wrapping restarts the search at index 0; it is skipped when start is already 0,
            // because the first search then covered the whole text.
            if (!match.Success && query.WrapAround && start > 0) match = regex.Match(target);
            return match.Success ? new TextMatch(match.Index, match.Length) : null;
        }
        var needle = LiteralNeedle(query);
        if (needle.Length == 0) return null;
        var comparison = Comparison(query);
        int index = text.IndexOf(needle, start, comparison);
        if (index < 0 && query.WrapAround && start > 0) index = text.IndexOf(needle, comparison);
        return index < 0 ? null : new TextMatch(index, needle.Length);
    }

    public static TextMatch? FindPrevious(string text, SearchQuery query, int start)
    {
        start = Math.Clamp(start, 0, text.Length);
        if (query.Mode == SearchMode.RegularExpression)
        {
            var regex = CreateRegex(query, true).Regex;
            var target = ToRegexSpace(text);
            // With RightToLeft, start is where the search begins moving left, so only matches
            // ending at or before start are found.
            var match = regex.Match(target, start);
            // Wrapping searches again from the end of the text; it is skipped when start is
            // already at the end.
            if (!match.Success && query.WrapAround && start < text.Length) match = regex.Match(target, target.Length);
            return match.Success ? new TextMatch(match.Index, match.Length) : null;
        }
        var needle = LiteralNeedle(query);
        if (needle.Length == 0) return null;
        var comparison = Comparison(query);
        // Slicing to start means a match must end at or before the caret: for "abab" with needle
        // "ab" and start 3, the result is 0, not 2.
        int index = text.AsSpan(0, start).LastIndexOf(needle.AsSpan(), comparison);
        if (index < 0 && query.WrapAround && start < text.Length) index = text.LastIndexOf(needle, comparison);
        return index < 0 ? null : new TextMatch(index, needle.Length);
    }

    /// <summary>
    /// Returns the replacement only while the selection is still exactly a match, and null
    /// otherwise, so callers can avoid overwriting stale text.
    /// </summary>
    public static string? ReplacementFor(string text, SearchQuery query, string replacement, TextMatch selected)
    {
        if (query.Mode == SearchMode.RegularExpression)
        {
            var target = ToRegexSpace(text);
            var compiled = CreateRegex(query, false);
            // Matching from the selection start and requiring the same index and length rejects a
            // match that starts there but is longer or shorter; previousEnd is 0 because a single
            // replacement has no preceding match.
            var match = compiled.Regex.Match(target, selected.Index);
            return match.Success && match.Index == selected.Index && match.Length == selected.Length
                ? FromRegexSpace(RegexReplacement(match, target, replacement, 0, compiled.Groups)) : null;
        }
        var needle = LiteralNeedle(query);
        if (needle.Length <= 0 || selected.Length != needle.Length ||
            string.Compare(text, selected.Index, needle, 0, needle.Length, Comparison(query)) != 0) return null;
        return LiteralReplacement(query, replacement);
    }

    public static string ReplaceAll(string text, SearchQuery query, string replacement, out int count)
    {
        if (query.Mode == SearchMode.RegularExpression)
        {
            int matches = 0;
            int previousEnd = 0;
            var input = ToRegexSpace(text);
            var compiled = CreateRegex(query, false);
            var result = compiled.Regex.Replace(input, match =>
            {
                matches++;
                // previousEnd holds the end of the preceding match (0 for the first match) and is
                // updated only after formatting, so the current call still sees the old value.
                var replaced = RegexReplacement(match, input, replacement, previousEnd, compiled.Groups);
                previousEnd = match.Index + match.Length;
                return replaced;
            });
            count = matches;
            // With no matches, the original text is returned untouched instead of being passed
            // through FromRegexSpace.
            return count == 0 ? text : FromRegexSpace(result);
        }
        count = 0;
        var needle = LiteralNeedle(query);
        if (needle.Length == 0) return text;
        string replace = LiteralReplacement(query, replacement);
        var comparison = Comparison(query);
        var builder = new StringBuilder(text.Length);
        int offset = 0;
        // Matches are found left to right without overlap: replacing "aa" in "aaa" makes one
        // replacement at 0, then resumes at 2 and finds nothing more.
        while (true)
        {
            int index = text.IndexOf(needle, offset, comparison);
            if (index < 0) break;
            builder.Append(text, offset, index - offset).Append(replace);
            offset = index + needle.Length;
            count++;
        }
        return count == 0 ? text : builder.Append(text, offset, text.Length - offset).ToString();
    }

    public static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            // A trailing backslash is kept as it is.
            if (ch != '\\' || i + 1 == value.Length) { builder.Append(ch); continue; }
            char kind = value[i + 1];
            switch (kind)
            {
                case 'n': builder.Append('\n'); i++; break;
                case 'r': builder.Append('\r'); i++; break;
                case 't': builder.Append('\t'); i++; break;
                case '0': builder.Append('\0'); i++; break;
                // Consuming the second backslash stops it from starting another escape.
                case '\\': builder.Append('\\'); i++; break;
                case 'x' or 'u' or 'o' or 'd' or 'b':
                    var (digits, radix) = kind switch
                    {
                        'x' => (2, 16), 'u' => (4, 16), 'o' => (3, 8), 'd' => (3, 10), _ => (8, 2)
                    };
                    // Takes at most digits characters; too few or invalid digits keep the
                    // backslash literal and the loop continues from the letter, so "\x4" at the
                    // end stays "\x4".
                    if (TryParse(value.AsSpan(i + 2, Math.Min(digits, value.Length - i - 2)), digits, radix, out int code))
                    { builder.Append((char)code); i += 1 + digits; }
                    else builder.Append(ch);
                    break;
                // An unknown escape such as "\q" keeps its backslash, and the next character is
                // then handled on its own.
                default:
                    builder.Append(ch);
                    break;
            }
        }
        return builder.ToString();
    }

    private static bool TryParse(ReadOnlySpan<char> text, int digits, int radix, out int value)
    {
        value = 0;
        if (text.Length != digits) return false;
        foreach (char ch in text)
        {
            // The letters a–f map to 10–15 in every radix, so they pass only the radix-16 check;
            // any other character maps to int.MaxValue and always fails.
            int digit = ch is >= '0' and <= '9' ? ch - '0' :
                ch is >= 'a' and <= 'f' ? ch - 'a' + 10 :
                ch is >= 'A' and <= 'F' ? ch - 'A' + 10 : int.MaxValue;
            if (digit >= radix) return false;
            value = value * radix + digit;
        }
        return value <= 0xffff;
    }

    private static string LiteralNeedle(SearchQuery query) => query.Mode == SearchMode.Extended
        ? TextFileCodec.NormalizeLineEndings(Unescape(query.Pattern)) : query.Pattern;

    private static string LiteralReplacement(SearchQuery query, string replacement) => query.Mode == SearchMode.Extended
        ? TextFileCodec.NormalizeLineEndings(Unescape(replacement)) : replacement;

    private static StringComparison Comparison(SearchQuery query) =>
        query.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// The swap replaces one character with another, so the length is kept and indices found in
    /// this copy apply directly to the original text.
    /// </summary>
    private static string ToRegexSpace(string value) => value.Replace('\r', '\n');
    private static string FromRegexSpace(string value) => value.Replace('\n', '\r');

    private static CompiledRegex CreateRegex(SearchQuery query, bool reverse)
    {
        var options = RegexOptions.CultureInvariant | RegexOptions.Multiline;
        if (!query.MatchCase) options |= RegexOptions.IgnoreCase;
        if (query.DotMatchesNewline) options |= RegexOptions.Singleline;
        if (reverse) options |= RegexOptions.RightToLeft;
        // A cache hit needs both the same pattern and the same options, so toggling case or
        // dot-matches-newline rebuilds the regex.
        if (_lastRegex is { } cached && cached.Regex.Options == options && cached.Pattern == query.Pattern) return cached;
        var boost = new BoostPattern(query.Pattern);
        // The cache is assigned only after the Regex constructor succeeds, so an invalid pattern
        // throws ArgumentException and leaves the previous entry in place.
        return _lastRegex = new(new(boost.DotNetPattern, options, RegexTimeout), boost, query.Pattern);
    }

    /// <summary>
    /// Formatted output is normalized and then returned to regex space with '\n', so the later
    /// FromRegexSpace converts every break in one pass.
    /// </summary>
    private static string RegexReplacement(Match match, string input, string replacement, int previousEnd, BoostPattern groups) =>
        TextFileCodec.NormalizeLineEndings(BoostFormat.Format(match, input, replacement, previousEnd, groups)).Replace('\r', '\n');
}
