using System;

namespace QuietPad.Core;

/// <summary>Represents a text match range.</summary>
/// <param name="Index">The start index of the match.</param>
/// <param name="Length">The length of the match.</param>
public readonly record struct TextMatch(int Index, int Length)
{
    /// <summary>Gets the end index of the match (Index + Length).</summary>
    public int End => Index + Length;
}
