/*
 * Checks TextNavigation, which maps a caret offset in CR-separated text to a 1-based line and
 * column, and maps a line number to the offset where that line starts.
 */
using QuietPad.Core;

namespace QuietPad.Core.Tests;

public class TextNavigationTests
{
    [Fact]
    public void Caret_line_and_column_and_go_to_line()
    {
        const string text = "ab\rcd\r";

        Assert.Equal((2, 2), TextNavigation.GetLineColumn(text, 4));
        Assert.Equal(3, TextNavigation.GetLineStartIndex(text, 2));
        // The trailing CR opens an empty third line that starts at offset 6, the text length.
        Assert.Equal(6, TextNavigation.GetLineStartIndex(text, 3));
    }

    [Fact]
    public void Out_of_range_positions_clamp_and_missing_lines_give_minus_one()
    {
        Assert.Equal((1, 1), TextNavigation.GetLineColumn("ab", -5));
        // Offset 99 clamps to the end of "bc".
        Assert.Equal((2, 3), TextNavigation.GetLineColumn("a\rbc", 99));
        Assert.Equal(0, TextNavigation.GetLineStartIndex("", 1));
        Assert.Equal(-1, TextNavigation.GetLineStartIndex("a\rb", 3));
        Assert.Equal(-1, TextNavigation.GetLineStartIndex("a\rb", 0));
    }
}
