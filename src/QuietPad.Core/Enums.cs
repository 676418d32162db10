/*
 * Plain enums listing the choices for text encoding, line endings, search mode and app theme.
 */
namespace QuietPad.Core;

public enum FileEncoding
{
    Utf8,
    Utf8Bom,
    Utf16LE,
    Utf16BE,
    Ansi,
}

public enum LineEnding
{
    CRLF,
    LF,
    CR,
}

public enum SearchMode
{
    Normal,
    Extended,
    RegularExpression,
}

public enum AppTheme
{
    System,
    Light,
    Dark,
}
