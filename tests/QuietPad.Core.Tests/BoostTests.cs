/*
 * Checks that the regular-expression mode of TextSearch follows Boost syntax. It covers
 * conditionals, backreference numbering, line and buffer anchors, POSIX class names, and format
 * strings with placeholders and case control, plus patterns Validate reports as unusable. Find
 * runs FindNext without wrapping, and Replace runs a case-sensitive ReplaceAll.
 */
using QuietPad.Core;

namespace QuietPad.Core.Tests;

public class BoostTests
{
    /// <summary>
    /// With wrapping off, null means nothing matched at or after start.
    /// </summary>
    static TextMatch? Find(string text, string pattern, int start = 0) =>
        TextSearch.FindNext(text, new(pattern, SearchMode.RegularExpression, WrapAround: false), start);

    /// <summary>
    /// Case-sensitive, so the case-control tests see letters unchanged unless the format changes
    /// them.
    /// </summary>
    static string Replace(string text, string pattern, string format) =>
        TextSearch.ReplaceAll(text, new(pattern, SearchMode.RegularExpression, MatchCase: true), format, out _);

    [Fact]
    public void Conditional_groups_test_a_group_number_a_name_or_a_lookaround()
    {
        // At 1, group 1 is unset, so the condition takes c and matches "c". Starting at 2, "a"
        // sets group 1 at 3, so b follows and matches "ab".
        Assert.Equal(new TextMatch(1, 1), Find("xc ab", "(a)?(?(1)b|c)"));
        Assert.Equal(new TextMatch(3, 2), Find("xc ab", "(a)?(?(1)b|c)", 2));
        Assert.Equal(new TextMatch(4, 4), Find("say \"hi\"", "(?<q>\")?\\w+(?(<q>)\")", 3));
        Assert.Equal(new TextMatch(4, 4), Find("say 'hi'", "(?'q'')?\\w+(?('q')')", 3));
        Assert.Equal(new TextMatch(2, 2), Find("ab12", @"(?(?=\d)\d+|[a-z]+)", 2));
        // At 2, the character before is b, so the lookbehind fails and the else branch matches the
        // "-".
        Assert.Equal(new TextMatch(2, 1), Find("ab-1", @"(?(?<=-)\d|-)"));
    }

    [Fact]
    public void Condition_is_not_counted_as_a_group()
    {
        // Groups are (a) as 1 and (d) as 2; $+ should give "d", so "cd" becomes "[d]".
        Assert.Equal("[d]", Replace("cd", "(a)?(?(1)b|c)(d)", "[$+]"));
    }

    [Theory]
    [InlineData("(?(R)a|b)", "Recursion conditions like (?(R) and (?(DEFINE) aren't supported.")]
    [InlineData("(?(DEFINE)(?<x>a))", "Recursion conditions like (?(R) and (?(DEFINE) aren't supported.")]
    [InlineData("(?(x)a)", "Invalid regular expression: (x) isn't a valid condition.")]
    [InlineData("(a)(?(2)a)", "Invalid regular expression: There is no group 2 to refer back to.")]
    [InlineData("(?(1", "Invalid regular expression: Missing ) after (?(.")]
    [InlineData(@"[\x{1F600}]", "Characters above U+FFFF can't be used inside [...].")]
    public void Constructs_that_dotnet_cannot_express_are_reported(string pattern, string message)
    {
        Assert.Equal(message, TextSearch.Validate(new(pattern, SearchMode.RegularExpression)));
    }

    [Fact]
    public void Backreferences_follow_boost_numbering()
    {
        Assert.Equal(new TextMatch(1, 2), Find("xaa", @"(a)\1"));
        // Boost numbers the named group 1 and (b) 2; .NET numbers them the other way round.
        Assert.Equal(new TextMatch(4, 3), Find("aba abb", @"(?<y>a)(b)\2"));
    }

    [Fact]
    public void Line_anchors_match_at_every_line_and_buffer_anchors_at_the_ends()
    {
        // A lone \r ends a line, so ^ matches at 8, right after it, and $ matches before it.
        Assert.Equal(new TextMatch(8, 5), Find("one two\rthree four", "^three"));
        Assert.Equal(new TextMatch(4, 3), Find("one two\rthree four", "two$"));
        // \` anchors only at the start of the whole text.
        Assert.Null(Find("one two\rthree four", @"\`three"));
        Assert.Equal("1a\r2b", Replace("a1\rb2", @"^(\w)(\d)$", "$2$1"));
    }

    [Fact]
    public void Character_classes_take_collating_elements_and_posix_names()
    {
        // [.hyphen.] stands for "-", so the run "-x-" matches from 1.
        Assert.Equal(new TextMatch(1, 3), Find("a-x-b", "[[.hyphen.]x]+"));
        Assert.Equal(new TextMatch(2, 2), Find("ab12", "[[:digit:]]+"));
    }

    [Fact]
    public void Format_fills_placeholders()
    {
        // Between the bars, in order: the whole match, group 1, a literal dollar, a hex escape,
        // the text after the match and the text before it.
        Assert.Equal("a[b|b|$|A|c|a]c", Replace("abc", "(b)", "[$&|${1}|$$|\\x41|$'|$`]"));
        // "ab" sets group 1 and gives yes; the lone "b" leaves it unset and gives no.
        Assert.Equal("yes no", Replace("ab b", "(a)?b", "(?1yes:no)"));
        // \n in a format writes "\r".
        Assert.Equal("x\ry", Replace("x y", " ", "\\n"));
    }

    [Fact]
    public void Format_case_control_changes_what_follows()
    {
        Assert.Equal("Hello World", Replace("hello world", @"(\w+)", @"\u$1"));
        // \U upper-cases until \E, so the second $1 stays lower case.
        Assert.Equal("HELLO-hello", Replace("hello", @"(\w+)", @"\U$1\E-$1"));
        // \l lower-cases only the next character.
        Assert.Equal("hELLO", Replace("HELLO", @"(\w+)", @"\l$1"));
    }
}
