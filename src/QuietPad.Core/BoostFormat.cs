/*
 * Expands a replacement template against one regex Match and returns the built text. Format
 * creates a single-use instance that holds a cursor (_position) into the format string and an
 * output builder, then runs Sequence over the whole template. Sequence reads one character at a
 * time and hands off to Dollar, Escape, Conditional or a nested group, and each of these moves the
 * shared cursor past what it reads. All output goes through Literal, which applies pending case
 * changes and drops characters while an untaken conditional branch is being skipped. Group lookups
 * go through GroupByNumber, which uses the optional BoostPattern when one is given.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuietPad.Core;

/// <summary>
/// Perl/Boost-style replacement-string processor: <c>$n</c> (single digit or
/// <c>${n}</c>), <c>$&amp;</c>, <c>$`</c>, <c>$'</c>, <c>$+</c> / <c>$+{name}</c>,
/// <c>$^N</c>, <c>$$</c>, plus <c>(?n:…)</c> conditionals, <c>\1–\9</c>,
/// <c>\u \l \U \L \E</c> case control, <c>\n</c>, <c>\t</c> and
/// <c>\xNN</c>/<c>\x{NNNN}</c>.
/// </summary>
public sealed class BoostFormat {
	/// <summary>
	/// Bare words after '$', such as $MATCH, are matched as an ordinal prefix, so "$MATCHES" gives
	/// the match followed by the literal "ES".
	/// </summary>
	private static readonly (string Token, Func<BoostFormat, string> Value)[] NamedPlaceholders = new (string, Func<BoostFormat, string>)[] {
		("LAST_SUBMATCH_RESULT", f => f.LastSubmatch),
		("LAST_PAREN_MATCH", f => f.LastParenMatch),
		("POSTMATCH", f => f.PostMatch),
		("PREMATCH", f => f.PreMatch),
		("MATCH", f => f._match.Value),
	};

	private enum CaseMode { None, Upper, Lower }

	private readonly string _format;
	private readonly Match _match;
	private readonly string _input;
	private readonly int _previousMatchEnd;
	private readonly BoostPattern _groups;
	private readonly StringBuilder _output = new();

	private int _position;
	/// <summary>
	/// Counts how deeply untaken branches are nested; while it is above zero Literal discards
	/// characters, but parsing still moves the cursor.
	/// </summary>
	private int _suppressed;
	private CaseMode _mode = CaseMode.None;
	private CaseMode _next = CaseMode.None;

	private BoostFormat(Match match, string input, string format, int previousMatchEnd, BoostPattern groups) {
		_groups = groups;
		_match = match;
		_input = input;
		_format = format;
		_previousMatchEnd = previousMatchEnd;
	}

	public static string Format(Match match, string input, string format, int previousMatchEnd = 0,
		BoostPattern groups = null!) {
		var processor = new BoostFormat(match, input, format, previousMatchEnd, groups);
		processor.Sequence(stopAtColon: false, inGroup: false);
		return processor._output.ToString();
	}

	/// <summary>Processes format up to an unescaped <c>:</c> or <c>)</c>.</summary>
	private void Sequence(bool stopAtColon, bool inGroup) {
		while (_position < _format.Length) {
			char c = _format[_position];
			switch (c) {
				// ')' ends only a parenthesised group and ':' ends only a true branch; anywhere
				// else both fall through to default and are copied literally.
				case ')' when inGroup:
				case ':' when stopAtColon:
					return;
				// Parentheses group text without being emitted themselves; a missing ')' just lets
				// the inner Sequence run to the end of the format.
				case '(':
					++_position;
					Sequence(stopAtColon: false, inGroup: true);
					if (_position < _format.Length && _format[_position] == ')') {
						++_position;
					}
					continue;
				// Conditional moves the cursor only when it returns true, so on false the next
				// case emits the '?' as a literal.
				case '?' when Conditional(inGroup):
					continue;
				case '?':
					Literal(_format[_position++]);
					continue;
				case '$':
					Dollar();
					continue;
				case '\\':
					Escape();
					continue;
				default:
					Literal(c);
					++_position;
					continue;
			}
		}
	}

	/// <summary><c>(?n:true-part:false-part)</c>. <c>inGroup</c> is passed on
	/// to both branches.</summary>
	private bool Conditional(bool inGroup) {
		// For "(?1a:b)" the cursor is on '?', number points at '1', and after points at 'a'.
		var number = _position + 1;
		Group? group;
		int after;
		if (number < _format.Length && char.IsAsciiDigit(_format[number])) {
			group = GroupByNumber(_format[number] - '0');
			after = number + 1;
		} else if (number < _format.Length && _format[number] == '{') {
			int close = _format.IndexOf('}', number);
			if (close <= 0) {
				return false;
			}
			string name = _format[(number + 1)..close];
			bool numeric = int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var groupNumber);
			// A name that is not numeric is looked up as a named group; an unknown name yields an
			// unsuccessful group, which selects the false branch.
			group = numeric ? GroupByNumber(groupNumber) : _match.Groups[name];
			after = close + 1;
		} else {
			return false;
		}

		bool matched = group is { Success: true };
		_position = after;
		// The true branch stops at ':'; the false branch runs to ')' inside a group, otherwise to
		// the end. For "(?1a:b)" with group 1 unmatched, "a" is skipped and "b" is emitted.
		Branch(matched, stopAtColon: true, inGroup);
		if (_position < _format.Length && _format[_position] == ':') {
			++_position;
			Branch(!matched, stopAtColon: false, inGroup);
		}
		return true;
	}

	/// <summary>Formats a conditional branch, or parses past it without
	/// producing output.</summary>
	private void Branch(bool taken, bool stopAtColon, bool inGroup) {
		// A counter rather than a flag, so nested skipped branches restore suppression correctly
		// as each one finishes.
		if (!taken) {
			++_suppressed;
		}
		Sequence(stopAtColon, inGroup);
		if (!taken) {
			--_suppressed;
		}
	}

	/// <summary>Handles <c>$n</c>, <c>${n}</c>, <c>$&amp;</c>, <c>$`</c>,
	/// <c>$'</c>, <c>$+</c>, <c>$+{name}</c> and <c>$^N</c>. A bare <c>$</c>
	/// that spells nothing is emitted literally.</summary>
	private void Dollar() {
		var i = _position + 1;
		char c = i < _format.Length ? _format[i] : '\0';
		switch (c) {
			// Only one digit is read: "$12" is group 1 followed by a literal "2"; use "${12}" for
			// group 12.
			case >= '0' and <= '9':
				Text(GroupText(c - '0'));
				_position += 2;
				return;
			case '$':
				Literal('$');
				_position += 2;
				return;
			case '&':
				Text(_match.Value);
				_position += 2;
				return;
			case '`':
				Text(PreMatch);
				_position += 2;
				return;
			case '\'':
				Text(PostMatch);
				_position += 2;
				return;
			case '+': {
				// If "$+{" has no closing brace, it falls back to plain $+, and the "{…" text is
				// then read as ordinary format.
				if (i + 1 < _format.Length && _format[i + 1] == '{') {
					int close = _format.IndexOf('}', i + 1);
					if (close > 0) {
						var group = _match.Groups[_format[(i + 2)..close]];
						Text(group is { Success: true } ? group.Value : "");
						_position = close + 1;
						return;
					}
				}
				Text(LastParenMatch);
				_position += 2;
				return;
			}
			case '^' when i + 1 < _format.Length && _format[i + 1] == 'N':
				Text(LastSubmatch);
				_position += 3;
				return;
			// Unknown braced content breaks out to the word scan, which cannot match '{', so '$'
			// is emitted and the braces are re-read as text.
			case '{': {
				int close = _format.IndexOf('}', i);
				if (close > 0) {
					string? text = BracedPlaceholder(_format[(i + 1)..close]);
					if (text != null) {
						Text(text);
						_position = close + 1;
						return;
					}
				}
				break;
			}
		}
		foreach (var (token, value) in NamedPlaceholders) {
			if (string.CompareOrdinal(_format, i, token, 0, token.Length) == 0) {
				Text(value(this));
				_position = i + token.Length;
				return;
			}
		}
		Literal('$');
		++_position;
	}

	/// <summary>Placeholder contents inside <c>${…}</c>: a group number or one
	/// of the boost placeholder words.</summary>
	private string? BracedPlaceholder(string name) {
		// Inside braces the words need a '^' prefix, unlike the bare form. NumberStyles.None
		// rejects signs and spaces, so "${-1}" returns null.
		switch (name) {
			case "^MATCH":
				return _match.Value;
			case "^PREMATCH":
				return PreMatch;
			case "^POSTMATCH":
				return PostMatch;
			case "^LAST_PAREN_MATCH":
				return LastParenMatch;
			case "^LAST_SUBMATCH_RESULT":
				return LastSubmatch;
		}
		return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? GroupText(number) : null;
	}

	/// <summary>Backslash escape handling.</summary>
	private void Escape() {
		var i = _position + 1;
		if (i >= _format.Length) {
			Literal('\\');
			++_position;
			return;
		}
		char c = _format[i];
		// Both characters are consumed before the switch, so each case only consumes anything
		// extra it reads.
		_position += 2;
		switch (c) {
			// \0 is not a backreference; it reaches default and emits '0'.
			case >= '1' and <= '9':
				Text(GroupText(c - '0'));
				return;
			case 'u':
				_next = CaseMode.Upper;
				return;
			case 'l':
				_next = CaseMode.Lower;
				return;
			case 'U':
				_mode = CaseMode.Upper;
				return;
			case 'L':
				_mode = CaseMode.Lower;
				return;
			case 'E':
				_mode = CaseMode.None;
				return;
			case 'a':
				Literal('\a');
				return;
			case 'e':
				Literal('\u001b');
				return;
			case 'f':
				Literal('\f');
				return;
			case 'n':
				Literal('\n');
				return;
			case 'r':
				Literal('\r');
				return;
			case 't':
				Literal('\t');
				return;
			case 'v':
				Literal('\v');
				return;
			case 'c':
				if (_position >= _format.Length) {
					// A dangling \c is emitted as a literal c.
					Literal('c');
					return;
				}
				// The control character is the code modulo 32: 'A' (65) and 'a' (97) both give
				// U+0001.
				Literal((char)(_format[_position++] % 32));
				return;
			case 'x':
				HexEscape();
				return;
			default:
				// Any other escaped character stands for itself, so \\, \$, \(, \: and \? emit
				// their second character.
				Literal(c);
				return;
		}
	}

	/// <summary><c>\xNN</c> / <c>\x{NNNN}</c>. Without braces at most two hex
	/// digits are consumed. Without a valid code point a literal <c>x</c> is
	/// emitted.</summary>
	private void HexEscape() {
		var start = _position;
		int end;
		// Without a closing '}', the unbraced path sees '{' as a non-hex character, emits 'x', and
		// leaves '{' to be read as text.
		int close = _position < _format.Length && _format[_position] == '{' ? _format.IndexOf('}', _position) : -1;
		if (close > 0) {
			start = _position + 1;
			end = close;
			_position = close + 1;
		} else {
			end = start;
			// At most two digits are taken: "\x414" gives 'A' (0x41) followed by "4".
			while (end < _format.Length && end - start < 2 && char.IsAsciiHexDigit(_format[end])) {
				++end;
			}
			_position = end;
		}
		// Surrogates and values above 0x10FFFF are rejected before ConvertFromUtf32 is called.
		// Oversized digit strings fail TryParse. In the failing case the digits already consumed
		// are dropped, and only 'x' is emitted.
		if (end > start && int.TryParse(_format.AsSpan(start, end - start), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
			&& code is >= 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF)) {
			Text(char.ConvertFromUtf32(code));
		} else {
			Literal('x');
		}
	}

	/// <summary>Non-participating groups read as "", and a reference to a group
	/// the pattern doesn't have refers to an always non-participating group.</summary>
	private Group? GroupByNumber(int number) {
		// Without a BoostPattern, a number out of range gives null, which GroupText reads as "".
		if (_groups == null) {
			return number >= 0 && number < _match.Groups.Count ? _match.Groups[number] : null;
		}
		return _groups.Get(_match, number);
	}

	/// <summary>
	/// Group 0 is not counted, so LastParenMatch reads the highest-numbered group.
	/// </summary>
	private int GroupCount => _groups?.GroupCount ?? _match.Groups.Count - 1;

	private string GroupText(int number) {
		var group = GroupByNumber(number);
		return group is { Success: true } ? group.Value : "";
	}

	private string PreMatch {
		get {
			// Math.Min keeps the slice from being inverted; with the default of 0 it covers all
			// input before the match.
			int start = Math.Min(_previousMatchEnd, _match.Index);
			return _input[start..(_match.Index)];
		}
	}

	private string PostMatch => _input[(_match.Index + _match.Length)..];

	private string LastParenMatch => GroupText(GroupCount);

	/// <summary>The participating group whose match ends last; on a tie the
	/// lower-numbered group wins.</summary>
	private string LastSubmatch {
		get {
			Group? last = null;
			for (var n = 1; n <= GroupCount; ++n) {
				if (GroupByNumber(n) is not { Success: true } group) {
					continue;
				}
				// The strict '>' keeps the earlier group on a tie: groups spanning 0–5 and 3–5
				// both end at 5, so group 1 is kept.
				if (last == null || group.Index + group.Length > last.Index + last.Length) {
					last = group;
				}
			}
			return last?.Value ?? "";
		}
	}

	private void Text(string text) {
		foreach (var c in text) {
			Literal(c);
		}
	}

	private void Literal(char c) {
		if (_suppressed > 0) {
			return;
		}
		// With "\U\lab", 'a' takes the one-shot lower case and 'b' the upper mode, giving "aB".
		var mode = _next != CaseMode.None ? _next : _mode;
		_next = CaseMode.None;
		_output.Append(mode switch {
			CaseMode.Upper => char.ToUpperInvariant(c),
			CaseMode.Lower => char.ToLowerInvariant(c),
			_ => c,
		});
	}
}
