using System;
using System.Diagnostics.CodeAnalysis;

namespace QuietPad.Core;

/// <summary>Provides text navigation and line/column computation utilities.</summary>
public static class TextNavigation
{
    /// <summary>Computes the 1-based line and column position for a given index.</summary>
    /// <param name="text">The text content.</param>
    /// <param name="index">The 0-based caret index.</param>
    /// <returns>Tuple of 1-based line and column numbers.</returns>
    public static (int Line, int Column) GetLineColumn(string text, int index)
    {
        // Out-of-range indexes clamp to the start or end instead of throwing.
        index = Math.Clamp(index, 0, text.Length);

        ReadOnlySpan<char> before = text.AsSpan(0, index);
        // CR is the only break counted, so text must be in normalized form. For "ab\rcd" at index
        // 4, this gives line 2 and column 2.
        int line = before.Count('\r') + 1;
        int start = before.LastIndexOf('\r') + 1;

        return (line, index - start + 1);
    }

    /// <summary>Gets the index of the start of a specific 1-based line number.</summary>
    /// <param name="text">The text content.</param>
    /// <param name="lineIndex">The 1-based line number.</param>
    /// <returns>The index of the line start, or -1 if not found.</returns>
    public static int GetLineStartIndex(string text, int lineIndex)
    {
        if (lineIndex < 1)
        {
            return -1;
        }

        int n = 0;

        for (int line = 1; line < lineIndex; line++)
        {
            int next = text.IndexOf('\r', n);
            // A line past the last one gives -1. Line 1 is always 0, even for empty text.
            if (next < 0)
            {
                return -1;
            }

            n = next + 1;
        }

        return n;
    }
}
