/*
 * Rewrites a Boost-syntax regular expression as an equivalent .NET pattern string, in one pass
 * that the constructor runs. NumberGroups first scans the whole pattern and records every
 * capturing group, in order, in _groups. This lets numbered backreferences and conditions resolve
 * while the main loop runs, even ones that point forward. Next then reads one token at a time from
 * _position and appends its translation to _out. Along the way it keeps _lastAtomStart at the
 * output offset of the latest quantifiable item, and keeps _groupStarts as a stack of the offsets
 * of open groups. Once the text is built, ApplyKeepOut rewrites any \K, and Get later uses the
 * same group map to read a Boost group number out of a .NET Match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuietPad.Core;

/// <summary>Converts a Boost ECMAScript regular expression to one .NET can run with the same results.</summary>
public sealed partial class BoostPattern
{
    /// <summary>
    /// The source pattern, read both by the NumberGroups pre-pass and by the token loop through
    /// _position.
    /// </summary>
    private readonly string _pattern;
    /// <summary>
    /// The .NET pattern under construction. Quantifier can insert into it at _lastAtomStart, so
    /// offsets recorded before that point may shift.
    /// </summary>
    private readonly StringBuilder _out = new();
    /// <summary>
    /// Output offsets where each still-open group began. CloseGroup pops one so that a quantifier
    /// after ")" can wrap the whole group.
    /// </summary>
    private readonly Stack<int> _groupStarts = new();
    /// <summary>
    /// One entry per capturing group in Boost order. Named groups store their name with Number 0,
    /// and unnamed ones store their count among unnamed groups only, which is how .NET numbers
    /// them. For "(a)(?&lt;x&gt;b)(c)" this holds [(null,1), ("x",0), (null,2)], so Boost group 3
    /// is .NET group 2.
    /// </summary>
    private readonly List<(string Name, int Number)> _groups = new();
    private int _position;
    /// <summary>
    /// Capturing groups opened so far during translation, used only to resolve relative
    /// backreferences such as \k-1.
    /// </summary>
    private int _groupsOpened;
    /// <summary>
    /// Output offset where the last atom, class or closed group begins. It is -1 when nothing can
    /// be quantified, which is the case right after "|", "(" or \K.
    /// </summary>
    private int _lastAtomStart = -1;
    /// <summary>
    /// Output offset of a \K, or -1 when the pattern has none.
    /// </summary>
    private int _keepOutSplit = -1;
    /// <summary>
    /// Set when "|" appears outside every group. ApplyKeepOut refuses \K in that case.
    /// </summary>
    private bool _topLevelAlternation;

    // POSIX collating element names for punctuation and control characters.
    private static readonly Dictionary<string, char> CharacterNames = new(StringComparer.Ordinal)
    {
        ["NUL"] = '\0', ["SOH"] = '\x01', ["STX"] = '\x02', ["ETX"] = '\x03', ["EOT"] = '\x04',
        ["ENQ"] = '\x05', ["ACK"] = '\x06', ["alert"] = '\a', ["BEL"] = '\a', ["backspace"] = '\b', ["BS"] = '\b',
        ["tab"] = '\t', ["HT"] = '\t', ["newline"] = '\n', ["LF"] = '\n', ["vertical-tab"] = '\v', ["VT"] = '\v',
        ["form-feed"] = '\f', ["FF"] = '\f', ["carriage-return"] = '\r', ["CR"] = '\r', ["SO"] = '\x0E', ["SI"] = '\x0F',
        ["DLE"] = '\x10', ["DC1"] = '\x11', ["DC2"] = '\x12', ["DC3"] = '\x13', ["DC4"] = '\x14', ["NAK"] = '\x15',
        ["SYN"] = '\x16', ["ETB"] = '\x17', ["CAN"] = '\x18', ["EM"] = '\x19', ["SUB"] = '\x1A', ["ESC"] = '\x1B',
        ["IS4"] = '\x1C', ["FS"] = '\x1C', ["IS3"] = '\x1D', ["GS"] = '\x1D', ["IS2"] = '\x1E', ["RS"] = '\x1E',
        ["IS1"] = '\x1F', ["US"] = '\x1F', ["space"] = ' ', ["exclamation-mark"] = '!', ["quotation-mark"] = '"',
        ["number-sign"] = '#', ["dollar-sign"] = '$', ["percent-sign"] = '%', ["ampersand"] = '&', ["apostrophe"] = '\'',
        ["left-parenthesis"] = '(', ["right-parenthesis"] = ')', ["asterisk"] = '*', ["plus-sign"] = '+', ["comma"] = ',',
        ["hyphen"] = '-', ["hyphen-minus"] = '-', ["period"] = '.', ["full-stop"] = '.', ["slash"] = '/', ["solidus"] = '/',
        ["zero"] = '0', ["one"] = '1', ["two"] = '2', ["three"] = '3', ["four"] = '4', ["five"] = '5', ["six"] = '6',
        ["seven"] = '7', ["eight"] = '8', ["nine"] = '9', ["colon"] = ':', ["semicolon"] = ';', ["less-than-sign"] = '<',
        ["equals-sign"] = '=', ["greater-than-sign"] = '>', ["question-mark"] = '?', ["commercial-at"] = '@',
        ["left-square-bracket"] = '[', ["backslash"] = '\\', ["reverse-solidus"] = '\\', ["right-square-bracket"] = ']',
        ["circumflex"] = '^', ["circumflex-accent"] = '^', ["underscore"] = '_', ["low-line"] = '_', ["grave-accent"] = '`',
        ["left-brace"] = '{', ["left-curly-bracket"] = '{', ["vertical-line"] = '|', ["right-brace"] = '}',
        ["right-curly-bracket"] = '}', ["tilde"] = '~', ["DEL"] = '\x7F'
    };

    /// <summary>
    /// The order matters: _groups must be complete before the loop, because DotNetGroupReference
    /// checks numbers against its full count.
    /// </summary>
    public BoostPattern(string pattern)
    {
        _pattern = pattern;
        NumberGroups();
        while (_position < _pattern.Length)
        {
            Next();
        }
        // The \K split is applied last, to the finished output, because it wraps everything before
        // one offset.
        DotNetPattern = ApplyKeepOut(_out.ToString());
    }

    public string DotNetPattern { get; }

    /// <summary>
    /// Counts every capturing group, named or not, in Boost numbering.
    /// </summary>
    public int GroupCount => _groups.Count;

    /// <summary>Maps a Boost group number onto the matching .NET group.</summary>
    public Group? Get(Match m, int i)
    {
        // Group 0 is the whole match, and Match is itself a Group.
        if (i == 0) return m;
        // Numbers outside the pattern's groups give null instead of throwing.
        if (i < 1 || i > _groups.Count) return null;
        var (name, number) = _groups[i - 1];
        // A named group is looked up by name because .NET numbers named groups after all unnamed
        // ones, so its Boost number would point at the wrong group.
        return name is not null ? m.Groups[name] : m.Groups[number];
    }

    /// <summary>
    /// Only counts capturing parentheses. It skips escapes, \Q...\E runs, character classes,
    /// comments, condition headers and non-capturing (? and (* constructs.
    /// </summary>
    private void NumberGroups()
    {
        var number = 0;
        for (var i = 0; i < _pattern.Length; i++)
        {
            var ch = _pattern[i];
            if (ch == '\\')
            {
                // A quoted run is skipped up to the "E" of \E, and the loop's i++ then steps past
                // it. With no \E, the rest of the pattern is quoted.
                if (At(i, @"\Q"))
                {
                    var end = _pattern.IndexOf(@"\E", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? _pattern.Length : end + 1;
                }
                else
                {
                    // Skips the escaped character, so \( is not counted as a group.
                    i++;
                }
                continue;
            }
            if (ch == '[')
            {
                // Parentheses inside [...] are literal, so the scan jumps to the class's closing
                // bracket.
                i = EndOfCharacterClass(i);
                continue;
            }
            if (ch != '(')
            {
                continue;
            }
            if (NamedGroupHeader(i) is var (name, next))
            {
                // Named groups are kept by name. Their Number stays 0 and is never used.
                _groups.Add((name, 0));
                continue;
            }
            if (At(i, "(?#"))
            {
                var close = _pattern.IndexOf(')', i);
                // IndexOf searches from i, so the match is never before i. An unterminated comment
                // swallows the rest of the pattern.
                i = Math.Max(i, close >= 0 ? close : _pattern.Length);
                continue;
            }
            // The condition of (?(1)...) or (?(<name>)...) is not a group, so it is skipped whole.
            if (At(i, "(?(") && !At(i, "(?(?"))
            {
                // IndexOf gives -1 when there is no ")", and Math.Max then leaves i where it was,
                // so the scan simply continues. A lookaround condition such as (?(?=x)...) is
                // excluded here and is handled by the next check instead.
                i = Math.Max(i, _pattern.IndexOf(')', i + 3));
                continue;
            }
            // Constructs such as (?:, (?=, (?>, (?i) and (?P=name) don't capture.
            if (At(i, "(?") || At(i, "(*"))
            {
                continue;
            }
            _groups.Add((null, ++number));
        }
    }

    /// <summary>
    /// Recognises (?&lt;name&gt;, (?P&lt;name&gt; and (?'name'. It returns the name and the index
    /// just past the closing delimiter. For "(?&lt;word&gt;x)" at 0 it gives ("word", 8).
    /// </summary>
    private (string Name, int Next)? NamedGroupHeader(int i)
    {
        int start;
        char closing;
        // (?<= and (?<! share the (?< prefix but are lookbehinds, not names.
        if (At(i, "(?<") && !At(i, "(?<=") && !At(i, "(?<!"))
        {
            start = i + 3;
            closing = '>';
        }
        else if (At(i, "(?P<"))
        {
            start = i + 4;
            closing = '>';
        }
        else if (At(i, "(?'"))
        {
            start = i + 3;
            closing = '\'';
        }
        else
        {
            return null;
        }
        var end = _pattern.IndexOf(closing, start);
        // A missing delimiter, or an empty name such as "(?<>", gives null, and the group is then
        // treated as another (? construct.
        if (end <= start)
        {
            return null;
        }
        return (_pattern[start..end], end + 1);
    }

    /// <summary>The index of a character class's closing bracket, past nested classes and [:name:] brackets.</summary>
    private int EndOfCharacterClass(int start)
    {
        var i = start + 1;
        if (i < _pattern.Length && _pattern[i] == '^')
        {
            i++;
        }
        if (i < _pattern.Length && _pattern[i] == ']')
        {
            i++; // A leading ] doesn't close the class.
        }
        while (i < _pattern.Length)
        {
            if (_pattern[i] == '\\')
            {
                // Skips an escaped character, so \] doesn't end the class.
                i++;
            }
            else if (_pattern[i] == '[' && BracketExpressionEnd(i) is var end && end > 0)
            {
                // end is the inner expression's closing "]", and the i++ below moves past it, so
                // the "]" in "[:alpha:]" isn't taken as the outer close.
                i = end;
            }
            else if (_pattern[i] == ']')
            {
                return i;
            }
            i++;
        }
        // An unclosed class runs to the end of the pattern, which also ends the NumberGroups loop.
        return _pattern.Length;
    }

    /// <summary>The index of [:...:], [.....] or [=...=]'s closing delimiter, or -1 if there isn't one.</summary>
    private int BracketExpressionEnd(int i)
    {
        if (i + 1 >= _pattern.Length || _pattern[i + 1] is not (':' or '.' or '='))
        {
            return -1;
        }
        // For "[:alpha:]" this finds ":]" and returns the index of its "]", one past the colon.
        var close = _pattern.IndexOf($"{_pattern[i + 1]}]", i + 2, StringComparison.Ordinal);
        return close >= 0 ? close + 1 : -1;
    }

    private void Next()
    {
        // Any character not handled below, such as ".", "^" or "$", is copied as it stands.
        var ch = _pattern[_position];
        switch (ch)
        {
            case '\\':
                Escape();
                break;
            case '[':
                CharacterClass();
                break;
            case '(':
                OpenGroup();
                break;
            case ')':
                CloseGroup();
                break;
            case '|':
                if (_groupStarts.Count == 0)
                {
                    // Only top-level alternation matters, because ApplyKeepOut can only split the
                    // pattern as a whole.
                    _topLevelAlternation = true;
                }
                _out.Append('|');
                // Nothing before "|" may be made possessive by a quantifier that follows it.
                _lastAtomStart = -1;
                _position++;
                break;
            case '*' or '+' or '?':
                Quantifier(ch.ToString(), _position + 1);
                break;
            // A brace counts as a quantifier only in the forms {n}, {n,} and {n,m}. Anything else
            // falls through to default and is copied as a literal atom.
            case '{' when QuantifierEnd(_position) is > 0 and var end:
                Quantifier(_pattern[_position..end], end);
                break;
            default:
                Atom(ch.ToString());
                _position++;
                break;
        }
    }

    private void Atom(string text)
    {
        // Remembers where the atom starts, so a following possessive quantifier can wrap it.
        _lastAtomStart = _out.Length;
        _out.Append(text);
    }

    /// <summary>The index just past a {n}, {n,} or {n,m} quantifier, or -1 if the brace is a literal.</summary>
    private int QuantifierEnd(int i)
    {
        // For "{2,5}x" at i the match is "{2,5}", which has length 5, so the result is i + 5.
        var m = Regex.Match(_pattern[i..], @"^\{\d+(,\d*)?\}");
        return m.Success ? i + m.Length : -1;
    }

    private void Quantifier(string quantifier, int next)
    {
        _position = next;
        // A "+" after a quantifier makes it possessive. The last atom and its quantifier are
        // wrapped in an atomic group, so "a*+" becomes "(?>a*)".
        if (_position < _pattern.Length && _pattern[_position] == '+' && _lastAtomStart >= 0)
        {
            _out.Insert(_lastAtomStart, "(?>").Append(quantifier).Append(')');
            _position++;
            return;
        }
        _out.Append(quantifier);
        // A lazy "?" has the same syntax in .NET, so it is copied directly.
        if (_position < _pattern.Length && _pattern[_position] == '?')
        {
            _out.Append('?');
            _position++;
        }
    }

    private void OpenGroup()
    {
        if (At(_position, "(*"))
        {
            throw new NotSupportedException("Backtracking control verbs like (*SKIP) and (*FAIL) aren't supported.");
        }
        if (At(_position, "(?|"))
        {
            throw new NotSupportedException("Branch reset groups (?|...) aren't supported.");
        }
        if (At(_position, "(?R)") || At(_position, "(?&") || At(_position, "(?P>") ||
            Regex.IsMatch(_pattern[_position..], @"^\(\?[-+]?\d+\)"))
        {
            throw new NotSupportedException("Recursion like (?R), (?1) and (?&name) isn't supported.");
        }
        if (At(_position, "(?#"))
        {
            var end = _pattern.IndexOf(')', _position);
            // Comments are dropped from the output, and an unterminated comment consumes the rest
            // of the pattern.
            _position = end < 0 ? _pattern.Length : end + 1;
            return;
        }
        if (At(_position, "(?P="))
        {
            var end = _pattern.IndexOf(')', _position);
            if (end < 0)
            {
                throw new ArgumentException("Missing ) after (?P=name.");
            }
            // (?P=name) is a named backreference, written the .NET way as \k<name>.
            Atom(@"\k<" + _pattern[(_position + 4)..end] + ">");
            _position = end + 1;
            return;
        }
        // Every group, capturing or not, pushes its start here so that CloseGroup can pop it.
        _groupStarts.Push(_out.Length);
        if (NamedGroupHeader(_position) is var (name, next))
        {
            // Only capturing groups are counted, which matches how NumberGroups numbers them.
            _groupsOpened++;
            _out.Append("(?<").Append(name).Append('>');
            _position = next;
        }
        else if (At(_position, "(?("))
        {
            Condition();
        }
        else if (At(_position, "(?"))
        {
            // Other (? constructs, such as (?:, (?=, (?> or inline flags, share the .NET syntax.
            // Only "(?" is written here, and the rest is read as ordinary tokens.
            _out.Append("(?");
            _position += 2;
        }
        else
        {
            _groupsOpened++;
            _out.Append('(');
            _position++;
        }
        // A quantifier right after "(" has no atom inside the group to wrap.
        _lastAtomStart = -1;
    }

    /// <summary>
    /// The start of a conditional group (?(condition)yes|no). The condition is a Boost group number,
    /// &lt;name&gt; or 'name', or a lookaround assertion.
    /// </summary>
    private void Condition()
    {
        // Index of the first character after "(?(".
        var start = _position + 3;
        if (At(start, "?"))
        {
            // A lookaround condition is the same in .NET, so only "(?" is written here and the
            // assertion is translated next as a group of its own.
            _out.Append("(?");
            _position += 2;
            return;
        }
        var end = _pattern.IndexOf(')', start);
        if (end < 0)
        {
            throw new ArgumentException("Missing ) after (?(.");
        }
        var condition = _pattern[start..end];
        // Any bare condition starting with R is read as a recursion test, because a name has to be
        // in <...> or '...'.
        if (condition == "DEFINE" || condition.StartsWith('R'))
        {
            throw new NotSupportedException("Recursion conditions like (?(R) and (?(DEFINE) aren't supported.");
        }
        // A group number goes through the group map, so it names the same group in .NET.
        object reference = condition.Length > 0 && condition.All(char.IsAsciiDigit) ? ParseNumber(condition)
            : condition.Length > 2 && (condition[0], condition[^1]) is ('<', '>') or ('\'', '\'') ? condition[1..^1]
            : throw new ArgumentException($"({condition}) isn't a valid condition.");
        // In "(?<x>a)(b)(?(2)c|d)", group 2 maps to .NET group 1, so the output is "(?(1)c|d)". A
        // quoted name is written without its delimiters.
        _out.Append("(?(").Append(DotNetGroupReference(reference)).Append(')');
        _position = end + 1;
    }

    private void CloseGroup()
    {
        // A ")" with no open group has no start on the stack, so its own position is used.
        var start = _groupStarts.Count > 0 ? _groupStarts.Pop() : _out.Length;
        _out.Append(')');
        _position++;
        // A quantifier after ")" then applies to the whole group, so "(ab)*+" becomes "(?>(ab)*)".
        _lastAtomStart = start;
    }

    private void Escape()
    {
        // A backslash at the very end is copied on its own.
        if (_position + 1 >= _pattern.Length)
        {
            _out.Append('\\');
            _position++;
            return;
        }
        var ch = _pattern[_position + 1];
        _position += 2;
        switch (ch)
        {
            // \E outside a quoted run is dropped.
            case 'Q':
                Quoted(false);
                break;
            case 'E':
                break;
            case 'r':
                // Both \r and the pair \r\n are written as one \n.
                if (At(_position, @"\n"))
                {
                    _position += 2; // \r\n
                }
                Atom(@"\n");
                break;
            case 'R': // Any line break.
                Atom(@"(?:\n|\x0B|\f|\x85|\u2028|\u2029)");
                break;
            case 'h':
                Atom(@"[\t\p{Zs}]");
                break;
            case 'H':
                Atom(@"[^\t\p{Zs}]");
                break;
            case 'v':
                Atom(@"[\n\x0B\f\r\x85\u2028\u2029]");
                break;
            case 'V':
                Atom(@"[^\n\x0B\f\r\x85\u2028\u2029]");
                break;
            case 'l':
                Atom(@"\p{Ll}");
                break;
            case 'L':
                Atom(@"\P{Ll}");
                break;
            case 'u':
                Atom(@"\p{Lu}");
                break;
            case 'U':
                Atom(@"\P{Lu}");
                break;
            case '<':
                Atom(@"\b(?=\w)"); // Start of word.
                break;
            case '>':
                Atom(@"\b(?<=\w)"); // End of word.
                break;
            case '`':
                Atom(@"\A");
                break;
            case 'Z': // End of buffer, or line breaks before it.
                Atom(@"(?=[\n\x0B\f\r\x85\u2028\u2029]*\z)");
                break;
            case 'X': // A character with its combining marks.
                Atom(@"(?>\P{M}\p{M}*)");
                break;
            case 'C': // One code unit.
                Atom(".");
                break;
            case 'K': // Everything matched so far isn't part of the result.
                // ApplyKeepOut splits the whole output at one offset, which only works when \K
                // stands outside every group.
                if (_groupStarts.Count > 0)
                {
                    throw new NotSupportedException("\\K is only supported outside groups.");
                }
                _keepOutSplit = _out.Length;
                // An atom before \K can't be quantified across the split.
                _lastAtomStart = -1;
                break;
            case 'x':
                Atom(HexEscape());
                break;
            case >= '1' and <= '9':
                // Only one digit is read, so "\12" is group 1 followed by a literal "2". The
                // number goes through the group map, and may refer to a group that opens later.
                Atom(@"\k<" + DotNetGroupReference(ch - '0') + ">");
                break;
            case 'k':
            case 'g':
                Atom(@"\k<" + DotNetGroupReference(Backreference()) + ">");
                break;
            case '0':
                Atom(OctalEscape());
                break;
            case '\'':
                Atom(@"\z");
                break;
            case 'P' or 'p':
                Atom(PropertyEscape(ch == 'P', false));
                break;
            default:
                // Escapes such as \d, \w, \b, \t, \n and escaped punctuation mean the same in
                // .NET.
                Atom(@"\" + ch); // A literal control character, literal character, or escaped punctuation.
                break;
        }
    }

    /// <summary>Copies a \Q...\E run, or to the end of the pattern if there's no closing \E.</summary>
    private void Quoted(bool inClass)
    {
        var end = _pattern.IndexOf(@"\E", _position, StringComparison.Ordinal);
        // Without a closing \E, the quoted text runs to the end of the pattern.
        var text = _pattern[_position..(end < 0 ? _pattern.Length : end)];
        _position = end < 0 ? _pattern.Length : end + 2;
        if (inClass)
        {
            foreach (var ch in text)
            {
                // Each character is escaped for use inside a class, so "]" or "-" stays literal.
                _out.Append(EscapeInClass(ch));
            }
            return;
        }
        // All characters but the last are written as plain text. The last one goes in as an atom,
        // so a quantifier after \E applies to that character only: "\Qa.b\E*" becomes "a\." and
        // then "b*".
        if (text.Length > 1)
        {
            _out.Append(Regex.Escape(text[..^1]));
        }
        if (text.Length > 0)
        {
            Atom(Regex.Escape(text[^1..]));
        }
    }

    private string HexEscape()
    {
        string digits;
        // \x{...} takes any number of hex digits up to the brace.
        if (_position < _pattern.Length && _pattern[_position] == '{')
        {
            var end = _pattern.IndexOf('}', _position);
            if (end < 0)
            {
                throw new ArgumentException("Missing } after \\x{.");
            }
            digits = _pattern[(_position + 1)..end];
            _position = end + 1;
        }
        else
        {
            var end = _position;
            // The short form takes at most two hex digits, so "\x414" is \x41 followed by "4".
            while (end < _pattern.Length && end - _position < 2 && char.IsAsciiHexDigit(_pattern[end]))
            {
                end++;
            }
            digits = _pattern[_position..end];
            _position = end;
        }
        // An empty digit string fails TryParse, so a bare \x throws. HexNumber accepts no sign.
        if (!int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code) || code > 0x10FFFF)
        {
            throw new ArgumentException("\\x{" + digits + "} isn't a valid character code.");
        }
        return CharacterCode(code);
    }

    /// <summary>The 1-3 octal digits after \0.</summary>
    private string OctalEscape()
    {
        var end = _position;
        var value = 0;
        // Reads up to three octal digits, so "\0101" gives 65. A bare \0 gives 0.
        while (end < _pattern.Length && end - _position < 3 && _pattern[end] is >= '0' and <= '7')
        {
            value = value * 8 + (_pattern[end++] - '0');
        }
        _position = end;
        return CharacterCode(value);
    }

    private static string CharacterCode(int code) => code > 0xFFFF
        ? "(?:" + string.Concat(char.ConvertFromUtf32(code).Select(c => $@"\u{((int)c).ToString("X4", CultureInfo.InvariantCulture)}")) + ")"
        : $@"\u{code:X4}";

    /// <summary>The reference after \k or \g, as a group number (1-based) or a group name.</summary>
    /// <remarks>Accepts \k1, \k-1 (relative to the groups opened so far), \k{name}, \k&lt;name&gt; and \k'name'.</remarks>
    private object Backreference()
    {
        string name;
        if (_position < _pattern.Length && (_pattern[_position] == '\'' || _pattern[_position] == '<' || _pattern[_position] == '{'))
        {
            // The closing delimiter depends on the opening one: > for <, } for {, and ' for '.
            var closing = _pattern[_position] == '<' ? '>' : _pattern[_position] == '{' ? '}' : '\'';
            var end = _pattern.IndexOf(closing, _position + 1);
            if (end < 0)
            {
                throw new ArgumentException($"Missing {closing} in a backreference.");
            }
            name = _pattern[(_position + 1)..end];
            _position = end + 1;
        }
        else
        {
            var end = _position;
            // An optional leading "-" marks a relative reference.
            if (end < _pattern.Length && _pattern[end] == '-')
            {
                end++;
            }
            while (end < _pattern.Length && char.IsAsciiDigit(_pattern[end]))
            {
                end++;
            }
            name = _pattern[_position..end];
            _position = end;
        }
        if (name.StartsWith('-') && int.TryParse(name.AsSpan(1), out var relative))
        {
            // A relative reference counts back from the groups opened so far. With 3 opened, -1
            // gives 3 and -2 gives 2. A result below 1 is rejected later by DotNetGroupReference.
            return _groupsOpened - relative + 1;
        }
        // NumberStyles.None rejects signs and spaces, so only plain digits become a number. Any
        // other non-empty text is used as a group name.
        return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number
            : name.Length > 0 ? name
            : throw new ArgumentException("Empty backreference.");
    }

    /// <summary>
    /// A name passes through unchanged. A Boost number is checked against _groups and turned into
    /// the .NET name or number of the same group.
    /// </summary>
    private string DotNetGroupReference(object reference)
    {
        if (reference is string name)
        {
            return name;
        }
        var number = (int)reference;
        if (number < 1 || number > _groups.Count)
        {
            throw new ArgumentException($"There is no group {number} to refer back to.");
        }
        var group = _groups[number - 1];
        return group.Name ?? group.Number.ToString(CultureInfo.InvariantCulture);
    }

    private static int ParseNumber(string digits) => int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>\p{Name}, \P{Name} and the one-letter \pX form. POSIX class names become character classes.</summary>
    private string PropertyEscape(bool negated, bool inClass)
    {
        string name;
        if (_position < _pattern.Length && _pattern[_position] == '{')
        {
            var end = _pattern.IndexOf('}', _position);
            if (end < 0)
            {
                throw new ArgumentException("Missing } after \\p{.");
            }
            // The braced form takes everything up to "}", for example \p{Lu} gives "Lu".
            name = _pattern[(_position + 1)..end];
            _position = end + 1;
        }
        else
        {
            // The short form takes exactly one character. At the end of the pattern the name is
            // empty.
            name = _position < _pattern.Length ? _pattern[_position].ToString() : "";
            _position++;
        }
        // POSIX names are matched without regard to case, so \p{Alpha} and \p{alpha} both give
        // "\p{L}".
        var posix = PosixClass(name);
        if (posix is not null)
        {
            if (!inClass)
            {
                // Outside a class, the POSIX content is bracketed, so \P{digit} becomes
                // "[^\p{Nd}]".
                return (negated ? "[^" : "[") + posix + "]";
            }
            if (negated)
            {
                // A negated set can't be merged into the enclosing positive class.
                throw new NotSupportedException($@"\P{{{name}}} can't be used inside [...]; use [^...] instead.");
            }
            return posix;
        }
        // Any other name is passed on as a .NET Unicode category or block.
        return (negated ? @"\P{" : @"\p{") + name + "}";
    }

    private void CharacterClass()
    {
        // The whole class is one atom for a following quantifier.
        _lastAtomStart = _out.Length;
        _out.Append('[');
        _position++;
        if (_position < _pattern.Length && _pattern[_position] == '^')
        {
            _out.Append('^');
            _position++;
        }
        if (_position < _pattern.Length && _pattern[_position] == ']')
        {
            _out.Append(@"\]"); // A leading ] is literal.
            _position++;
        }
        while (_position < _pattern.Length && _pattern[_position] != ']')
        {
            var ch = _pattern[_position];
            if (ch == '[' && BracketExpressionEnd(_position) is var end && end > 0)
            {
                var marker = _pattern[_position + 1];
                // The name lies between the two marker characters, so "[[:digit:]x]" gives
                // "digit", which becomes \p{Nd}.
                var name = _pattern[(_position + 2)..(end - 1)];
                _out.Append(marker switch
                {
                    ':' => PosixClass(name) ?? throw new ArgumentException($"Unknown character class [:{name}:]."),
                    '=' => EquivalenceClass(name),
                    _ => EscapeInClass(CollatingElement(name)[0])
                });
                _position = end + 1;
                continue;
            }
            if (ch == '\\')
            {
                ClassEscape();
                continue;
            }
            // A lone "[" is escaped so .NET keeps it literal.
            _out.Append(ch == '[' ? @"\[" : ch.ToString());
            _position++;
        }
        // An unclosed class is still closed in the output, and _position moves past the end.
        _out.Append(']');
        _position++;
    }

    private void ClassEscape()
    {
        if (_position + 1 >= _pattern.Length)
        {
            // A trailing backslash becomes an escaped literal backslash.
            _out.Append(@"\\");
            _position++;
            return;
        }
        var ch = _pattern[_position + 1];
        _position += 2;
        switch (ch)
        {
            case 'Q':
                Quoted(true);
                break;
            case 'r':
                _out.Append(@"\n");
                break;
            case 'h':
                _out.Append(@"\t\p{Zs}");
                break;
            case 'v':
                _out.Append(@"\n\x0B\f\r\x85\u2028\u2029");
                break;
            case 'H' or 'V':
                // These are negated sets, which can't be merged into the enclosing class.
                throw new NotSupportedException($@"\{ch} can't be used inside [...]; use [^...] instead.");
            case 'l':
                _out.Append(@"\p{Ll}");
                break;
            case 'L':
                _out.Append(@"\P{Ll}");
                break;
            case 'u':
                _out.Append(@"\p{Lu}");
                break;
            case 'U':
                _out.Append(@"\P{Lu}");
                break;
            case 'x':
                var code = HexEscape();
                // A character above U+FFFF is written as a (?:...) group of two code units, and a
                // .NET class can't hold that.
                _out.Append(code[0] == '(' ? throw new NotSupportedException("Characters above U+FFFF can't be used inside [...].") : code);
                break;
            case '0':
                _out.Append(OctalEscape());
                break;
            case 'P' or 'p':
                _out.Append(PropertyEscape(ch == 'P', true));
                break;
            case 'E':
                break;
            default:
                // Escapes such as \d, \w, \] or \- are copied as they stand.
                _out.Append('\\').Append(ch);
                break;
        }
    }

    /// <summary>POSIX character class names and their one-letter aliases. Null if the name isn't one.</summary>
    private static string? PosixClass(string name) => name.ToLowerInvariant() switch
    {
        "alnum" => @"\p{L}\p{Nd}",
        "alpha" => @"\p{L}",
        "blank" or "h" => @"\t\p{Zs}",
        "cntrl" => @"\p{Cc}",
        "digit" or "d" => @"\p{Nd}",
        "graph" => @"\p{L}\p{M}\p{N}\p{P}\p{S}",
        "lower" or "l" => @"\p{Ll}",
        "print" => @"\p{L}\p{M}\p{N}\p{P}\p{S}\p{Zs}",
        "punct" => @"\p{P}\p{S}",
        "space" or "s" => @"\s",
        "upper" or "u" => @"\p{Lu}",
        "unicode" => "\u0100-\uFFFF",
        "word" or "w" => @"\w",
        "xdigit" => "0-9A-Fa-f",
        _ => null
    };

    /// <summary>[=a=] matches any character that decomposes to the same base letter as a.</summary>
    private static string EquivalenceClass(string name)
    {
        // Decomposition into NFD splits off accents, and the first code unit, lowercased, is taken
        // as the base letter.
        var element = name.Length == 1 ? name : CollatingElement(name);
        var baseLetter = char.ToLowerInvariant(element.Normalize(NormalizationForm.FormD)[0]);
        var matches = new StringBuilder();
        // Only U+0020 to U+024F is scanned. [=e=] then takes in e, E, é, È and the other accented
        // forms of e in that range.
        for (var code = 0x20; code <= 0x24F; code++)
        {
            if (char.ToLowerInvariant(((char)code).ToString().Normalize(NormalizationForm.FormD)[0]) == baseLetter)
            {
                matches.Append(EscapeInClass((char)code));
            }
        }
        // When nothing in the range matches, the element itself is used.
        return matches.Length > 0 ? matches.ToString() : EscapeInClass(element[0]);
    }

    /// <summary>
    /// A single character stands for itself, and longer names are looked up in CharacterNames.
    /// </summary>
    private static string CollatingElement(string name)
        => name.Length == 1 ? name
         : CharacterNames.TryGetValue(name, out var ch) ? ch.ToString()
         : throw new NotSupportedException($"The collating element [.{name}.] isn't supported.");

    /// <summary>Escapes a literal for a character class, writing control and whitespace characters as \uXXXX.</summary>
    private static string EscapeInClass(char c) => c switch
    {
        '[' or ']' or '^' or '-' or '\\' => @"\" + c,
        _ when char.IsControl(c) || char.IsWhiteSpace(c) => $@"\u{(int)c:X4}",
        _ => c.ToString()
    };

    /// <summary>
    /// Turns everything before \K into a lookbehind, so it must match but isn't part of the result.
    /// Not supported together with a top-level alternation.
    /// </summary>
    private string ApplyKeepOut(string pattern)
    {
        // The pattern has no \K, so nothing changes.
        if (_keepOutSplit < 0)
        {
            return pattern;
        }
        if (_topLevelAlternation)
        {
            throw new NotSupportedException(@"\K can't be combined with a top-level | alternative.");
        }
        // "foo\Kbar" has its split at 3, so the result is "(?<=foo)bar". .NET lookbehinds can be
        // of any length, so the prefix is used as written.
        return "(?<=" + pattern[.._keepOutSplit] + ")" + pattern[_keepOutSplit..];
    }

    /// <summary>
    /// True when text occurs at index i, comparing ordinally. A comparison that runs past the end
    /// of the pattern counts as no match.
    /// </summary>
    private bool At(int i, string text)
        => string.CompareOrdinal(_pattern, i, text, 0, text.Length) == 0;
}
