namespace QuietPad.Core;

/// <summary>Describes a search request and its options.</summary>
/// <param name="Pattern">The search pattern (can be empty).</param>
/// <param name="Mode">The search mode (Normal, RegularExpression, or Extended).</param>
/// <param name="MatchCase">If <see langword="true"/>, match case sensitively; otherwise, case-insensitive.</param>
/// <param name="WrapAround">If <see langword="true"/>, wrap search around document boundaries.</param>
/// <param name="DotMatchesNewline">If <see langword="true"/>, make '.' match newlines in regular expressions.</param>
public sealed record SearchQuery(string Pattern, SearchMode Mode = SearchMode.Normal,
    bool MatchCase = false, bool WrapAround = true, bool DotMatchesNewline = false);
