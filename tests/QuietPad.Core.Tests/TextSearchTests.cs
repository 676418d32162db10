/*
 * Checks TextSearch over editor text whose breaks are lone CRs. Normal mode matches the text
 * literally, Extended mode first expands backslash escapes with Unescape, and RegularExpression
 * mode reads \n as the CR break. Each query carries match-case, wrap-around and
 * dot-matches-newline flags. FindNext and FindPrevious return a TextMatch of start and length or
 * null, and ReplacementFor checks that the selection is a whole match before returning its
 * replacement.
 */
using QuietPad.Core;

namespace QuietPad.Core.Tests;

public class TextSearchTests
{
    /// <summary>
    /// Offsets used below: "two" at 4 and 14, breaks at 7 and 17, "three" from 8.
    /// </summary>
    const string Text = "One two\rthree two\rfour";

    static SearchQuery Regex(string pattern, bool dotMatchesNewline = false) =>
        new(pattern, SearchMode.RegularExpression, DotMatchesNewline: dotMatchesNewline);

    [Fact]
    public void FindNext_finds_in_normal_extended_and_regular_expression_mode()
    {
        Assert.Equal(new TextMatch(4, 3), TextSearch.FindNext(Text, new("TWO"), 0));
        // The escaped \n matches the CR at 7, so the match spans 6 characters: the break plus
        // "three".
        Assert.Equal(new TextMatch(7, 6), TextSearch.FindNext(Text, new(@"\nthree", SearchMode.Extended), 0));
        // From 9, "three" has already started, so the first t-word followed by a break is "two\r"
        // at 14, length 4.
        Assert.Equal(new TextMatch(14, 4), TextSearch.FindNext(Text, Regex(@"t\w+\n"), 9));
    }

    [Fact]
    public void Match_case_and_dot_matches_newline_are_honoured()
    {
        Assert.Null(TextSearch.FindNext(Text, new("TWO", MatchCase: true), 0));
        // By default the dot does not match the CR break.
        Assert.Null(TextSearch.FindNext("a\rb", Regex("a.b"), 0));
        Assert.Equal(new TextMatch(0, 3), TextSearch.FindNext("a\rb", Regex("a.b", dotMatchesNewline: true), 0));
    }

    [Fact]
    public void Find_wraps_around_only_when_asked()
    {
        // No "two" starts at or after 15, so the search wraps to the one at 4.
        Assert.Equal(new TextMatch(4, 3), TextSearch.FindNext(Text, new("two"), 15));
        Assert.Null(TextSearch.FindNext(Text, new("two", WrapAround: false), 15));
        // From 17, the match at 14 ends exactly at the start point and is found; from 4, nothing
        // ends earlier, so the search wraps to the last match.
        Assert.Equal(new TextMatch(14, 3), TextSearch.FindPrevious(Text, new("two"), 17));
        Assert.Equal(new TextMatch(14, 3), TextSearch.FindPrevious(Text, new("two"), 4));
        Assert.Null(TextSearch.FindPrevious(Text, new("two", WrapAround: false), 4));
        // Regex searches ignore case unless MatchCase is set, so "one" finds "One" after wrapping.
        Assert.Equal(new TextMatch(0, 3), TextSearch.FindNext(Text, Regex("one"), 5));
        Assert.Equal(new TextMatch(14, 3), TextSearch.FindPrevious(Text, Regex(@"t\w+"), 4));
    }

    [Fact]
    public void Validate_reports_what_stops_a_search()
    {
        Assert.Equal("Enter text to find.", TextSearch.Validate(new("")));
        // In Normal mode "(" is literal, so it passes validation.
        Assert.Null(TextSearch.Validate(new("(")));
        Assert.StartsWith("Invalid regular expression: ", TextSearch.Validate(Regex("(")));
        // These verbs get their own message instead of the generic parse error.
        Assert.Equal("Backtracking control verbs like (*SKIP) and (*FAIL) aren't supported.", TextSearch.Validate(Regex("(*FAIL)")));
    }

    [Fact]
    public void Replace_one_and_replace_all_with_a_boost_format()
    {
        var query = Regex(@"(\w+) (\w+)");

        Assert.Equal("world-Hello", TextSearch.ReplacementFor("Hello world", query, "$2-$1", new(0, 11)));
        // The selection (0,5) is not a whole match of the pattern, so nothing is replaced.
        Assert.Null(TextSearch.ReplacementFor("Hello world", query, "$2-$1", new(0, 5)));
        // Both "word word" pairs are swapped; "four" has no second word, so the count is 2.
        Assert.Equal("two-One\rtwo-three\rfour", TextSearch.ReplaceAll(Text, query, "$2-$1", out int count));
        Assert.Equal(2, count);
    }

    [Fact]
    public void Literal_replace_follows_mode_and_case()
    {
        Assert.Equal("--", TextSearch.ReplacementFor("aXb", new("x"), "--", new(1, 1)));
        Assert.Null(TextSearch.ReplacementFor("aXb", new("x", MatchCase: true), "--", new(1, 1)));
        Assert.Equal("a--b--c", TextSearch.ReplaceAll("aXbxc", new("x"), "--", out int count));
        Assert.Equal(2, count);
        // Extended mode unescapes the replacement too, so \n inserts a CR break.
        Assert.Equal("a\rb\rc", TextSearch.ReplaceAll("a\tb\tc", new(@"\t", SearchMode.Extended), @"\n", out _));
        // In Normal mode the replacement is literal and "$1" is not treated as a group reference.
        Assert.Equal("a$1b", TextSearch.ReplaceAll("axb", new("x"), "$1", out _));
    }

    [Fact]
    public void Extended_escapes_give_their_characters_and_leave_bad_ones_as_typed()
    {
        Assert.Equal("ABCDE\t\0\\", TextSearch.Unescape(@"\x41\u0042\o103\d068\b01000101\t\0\\"));
        // An unknown escape, non-hex digits and a too-short \x sequence are all kept exactly as
        // typed.
        Assert.Equal(@"\q\xZZ\x4", TextSearch.Unescape(@"\q\xZZ\x4"));
    }
}
