namespace QuietPad.Core;

/// <summary>Represents decoded text with metadata.</summary>
/// <param name="Text">The decoded text.</param>
/// <param name="Encoding">The detected file encoding.</param>
/// <param name="LineEnding">The detected line ending style.</param>
public sealed record DecodedText(string Text, FileEncoding Encoding, LineEnding LineEnding);
