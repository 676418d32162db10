using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;

namespace QuietPad.Core;

/// <summary>Handles encoding detection, decoding, and encoding of text files.</summary>
public static class TextFileCodec
{
    static TextFileCodec()
    {
        // Without this provider, Encoding.GetEncoding throws NotSupportedException for most
        // Windows code pages, including the ANSI code page used below.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Gets the display name for a file encoding.</summary>
    /// <param name="encoding">The file encoding.</param>
    /// <returns>The display name (e.g., "UTF-8", "ANSI").</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the encoding is unsupported.</exception>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "Unsupported is unreachable in save")]
    public static string DisplayName(FileEncoding encoding) => encoding switch
    {
        FileEncoding.Utf8 => "UTF-8",
        FileEncoding.Utf8Bom => "UTF-8 with BOM",
        FileEncoding.Utf16LE => "UTF-16 LE",
        FileEncoding.Utf16BE => "UTF-16 BE",
        FileEncoding.Ansi => "ANSI",
        _ => throw new ArgumentOutOfRangeException(nameof(encoding)),
    };

    /// <summary>Gets the display name for a line ending style.</summary>
    /// <param name="lineEnding">The line ending style.</param>
    /// <returns>The display name (e.g., "Windows (CRLF)").</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the line ending is unsupported.</exception>
    public static string DisplayName(LineEnding lineEnding) => lineEnding switch
    {
        LineEnding.CRLF => "Windows (CRLF)",
        LineEnding.LF => "Unix (LF)",
        LineEnding.CR => "Macintosh (CR)",
        _ => throw new ArgumentOutOfRangeException(nameof(lineEnding)),
    };

    /// <summary>Decodes text bytes with automatic encoding detection.</summary>
    /// <param name="data">The raw text bytes.</param>
    /// <returns>The decoded text with encoding metadata.</returns>
    public static DecodedText Decode(ReadOnlySpan<byte> data)
    {
        (FileEncoding encoding, int skip) = DetectEncoding(data);

        string text = GetEncoding(encoding).GetString(data[skip..]);

        // Line ending is detected on the text before normalization. Detecting it afterwards would
        // report CR for every file that has a line break.
        return new(NormalizeLineEndings(text), encoding, DetectLineEnding(text.AsSpan()));
    }

    /// <summary>Encodes text to bytes using the specified encoding and line ending.</summary>
    /// <param name="text">The text to encode.</param>
    /// <param name="encoding">The target file encoding.</param>
    /// <param name="lineEnding">The target line ending style.</param>
    /// <returns>The encoded bytes including preamble if applicable.</returns>
    public static byte[] Encode(string text, FileEncoding encoding, LineEnding lineEnding)
    {
        string normalized = ApplyLineEnding(text, lineEnding);
        Encoding enc = GetEncoding(encoding);

        // UTF8Encoding(true) would supply a BOM for plain UTF-8 as well, so the preamble is
        // written only for the encodings that keep one. ANSI has no preamble.
        byte[] preamble = encoding is FileEncoding.Utf8Bom or FileEncoding.Utf16LE or FileEncoding.Utf16BE
            ? enc.GetPreamble() : [];
        byte[] payload = new byte[preamble.Length + enc.GetByteCount(normalized)];
        preamble.CopyTo(payload, 0);

        // GetBytes never writes the preamble, so the payload starts right after it.
        enc.GetBytes(normalized, 0, normalized.Length, payload, preamble.Length);
        return payload;
    }

    /// <summary>Checks if text can be encoded losslessly in the target encoding.</summary>
    /// <param name="text">The text to check.</param>
    /// <param name="encoding">The target file encoding.</param>
    /// <returns><see langword="true"/> if the text can be encoded without loss; otherwise, <see langword="false"/>.</returns>
    public static bool CanEncodeLosslessly(string text, FileEncoding encoding)
    {
        // Only ANSI is checked; every other choice is a Unicode form.
        if (encoding is not FileEncoding.Ansi)
        {
            return true;
        }

        // ExceptionFallback makes unmappable characters throw instead of turning into replacement
        // characters. Encode uses the default fallback and would substitute them without a sign.
        Encoding enc = Encoding.GetEncoding(GetACP(), EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

        try
        {
            _ = enc.GetByteCount(text);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>Detects the file encoding from a byte buffer.</summary>
    /// <param name="data">The raw text bytes to analyze.</param>
    /// <returns>Tuple of detected encoding and number of bytes to skip (BOM length).</returns>
    /// <remarks>
    /// Detection order:
    /// 1. BOM (UTF-8, UTF-16 LE, UTF-16 BE)
    /// 2. UTF-16 without BOM (heuristic: many null bytes pattern)
    /// 3. UTF-8 validation (no BOM)
    /// 4. Fallback to ANSI (system code page)
    /// </remarks>
    public static (FileEncoding Encoding, int PreambleBytes) DetectEncoding(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith<byte>([0xEF, 0xBB, 0xBF]))
        {
            return (FileEncoding.Utf8Bom, 3);
        }

        if (data.StartsWith<byte>([0xFF, 0xFE]))
        {
            return (FileEncoding.Utf16LE, 2);
        }

        if (data.StartsWith<byte>([0xFE, 0xFF]))
        {
            return (FileEncoding.Utf16BE, 2);
        }

        // This runs before UTF-8 validation because ASCII-range UTF-16 text is full of NUL bytes,
        // which are valid UTF-8.
        if (LooksLikeUtf16WithoutBom(data, out bool bigEndian))
        {
            return (bigEndian ? FileEncoding.Utf16BE : FileEncoding.Utf16LE, 0);
        }

        // Pure ASCII, and empty data, are reported as UTF-8 without BOM.
        if (Utf8.IsValid(data))
        {
            return (FileEncoding.Utf8, 0);
        }

        return (FileEncoding.Ansi, 0);
    }

    /// <summary>Detects the line ending style from text content.</summary>
    /// <param name="text">The text to analyze.</param>
    /// <returns>The detected line ending style; defaults to <see cref="LineEnding.CRLF"/> if none found.</returns>
    public static LineEnding DetectLineEnding(ReadOnlySpan<char> text)
    {
        // Only the first break decides, so a mixed file takes the style of its first line. Text
        // with no break defaults to CRLF.
        int i = text.IndexOfAny('\r', '\n');

        if (i < 0)
        {
            return LineEnding.CRLF;
        }

        if (text[i] is '\n')
        {
            return LineEnding.LF;
        }

        // A CR as the last character counts as CR.
        return i + 1 < text.Length && text[i + 1] is '\n' ? LineEnding.CRLF : LineEnding.CR;
    }

    /// <summary>Normalizes all line endings to CR.</summary>
    /// <param name="text">The text to normalize.</param>
    /// <returns>The text with all line endings normalized to CR.</returns>
    public static string NormalizeLineEndings(string text)
    {
        // Text without LF is already normalized and is returned as the same instance.
        if (!text.Contains('\n'))
        {
            return text;
        }

        // CRLF must be collapsed first. Replacing LF first would turn each CRLF into two CRs,
        // which is two line breaks.
        return text.Replace("\r\n", "\r").Replace('\n', '\r');
    }

    /// <summary>Applies the specified line ending style to text.</summary>
    /// <param name="text">The text to process.</param>
    /// <param name="lineEnding">The target line ending style.</param>
    /// <returns>The text with line endings applied.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the line ending is unsupported.</exception>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "default unreachable")]
    public static string ApplyLineEnding(string text, LineEnding lineEnding)
    {
        // Normalizing first keeps CRLF input from becoming CR CR LF when CRLF is the target.
        string normalized = NormalizeLineEndings(text);

        return lineEnding switch
        {
            LineEnding.CR => normalized,
            LineEnding.LF => normalized.Replace('\r', '\n'),
            LineEnding.CRLF => normalized.Replace("\r", "\r\n"),
            _ => throw new ArgumentOutOfRangeException(nameof(lineEnding)),
        };
    }

    /// <summary>
    /// The BOM flag here only affects GetPreamble. Encode decides whether to write it.
    /// </summary>
    private static Encoding GetEncoding(FileEncoding encoding) => encoding switch
    {
        FileEncoding.Utf8 or FileEncoding.Utf8Bom => new UTF8Encoding(true),
        FileEncoding.Utf16LE => new UnicodeEncoding(false, true),
        FileEncoding.Utf16BE => new UnicodeEncoding(true, true),
        FileEncoding.Ansi => Encoding.GetEncoding(GetACP()),
        _ => throw new ArgumentOutOfRangeException(nameof(encoding)),
    };

    private static bool LooksLikeUtf16WithoutBom(ReadOnlySpan<byte> data, out bool bigEndian)
    {
        bigEndian = false;

        // An odd length cannot be UTF-16, and fewer than 4 bytes is too little to judge.
        if (data.Length < 4 || data.Length % 2 is not 0)
        {
            return false;
        }

        // Only the first 4096 bytes are sampled. The count is kept even so data[i + 1] stays in
        // range.
        int sample = Math.Min(data.Length, 4096) & ~1;
        int even = 0;
        int odd = 0;

        for (int i = 0; i < sample; i += 2)
        {
            if (data[i] is 0)
            {
                even++;
            }

            if (data[i + 1] is 0)
            {
                odd++;
            }
        }

        int pairs = sample / 2;

        // Zero high bytes at odd offsets mean little-endian. For 4096 bytes (2048 pairs), this
        // needs more than 819 odd zeros and fewer than 103 even zeros.
        if (odd > pairs * 0.4 && even < pairs * 0.05)
        {
            return true;
        }

        if (even > pairs * 0.4 && odd < pairs * 0.05)
        {
            bigEndian = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// This returns the system ANSI code page id from kernel32, a Windows library.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GetACP();
}
