/*
 * Checks TextFileCodec, which turns file bytes into editor text and back. Decode picks the
 * encoding from a BOM or the byte pattern, records the first line ending, and turns every break
 * into a lone CR. Encode expands each break into the chosen ending and writes the encoding's BOM
 * if it has one. Characters that ANSI can't hold are written as '?', and CanEncodeLosslessly
 * reports this before saving.
 */
using System.Text;
using QuietPad.Core;

namespace QuietPad.Core.Tests;

public class TextFileCodecTests
{
    [Fact]
    public void Decode_opens_an_ansi_file_with_its_line_ending_and_cr_breaks()
    {
        // Both CRLF pairs become single CRs in the text, and CRLF is kept as the file's ending.
        var decoded = TextFileCodec.Decode([0x63, 0x61, 0x66, 0xE9, 0x0D, 0x0A, 0x78, 0x0D, 0x0A]);

        Assert.Equal(new DecodedText("café\rx\r", FileEncoding.Ansi, LineEnding.CRLF), decoded);
        Assert.Equal("ANSI", TextFileCodec.DisplayName(decoded.Encoding));
    }

    [Fact]
    public void Encode_writes_the_chosen_encoding_and_line_ending()
    {
        // The first two bytes are the UTF-16 little-endian BOM; the lone CR in the input comes out
        // as LF.
        Assert.Equal([0xFF, 0xFE, 0x61, 0, 0x0A, 0, 0x62, 0], TextFileCodec.Encode("a\rb", FileEncoding.Utf16LE, LineEnding.LF));
        Assert.Equal([0xFE, 0xFF, 0, 0x61, 0, 0x0D, 0, 0x0A], TextFileCodec.Encode("a\r", FileEncoding.Utf16BE, LineEnding.CRLF));
        // An LF in the input is also treated as a break and written as a single CR.
        Assert.Equal([0xEF, 0xBB, 0xBF, 0x61, 0x0D], TextFileCodec.Encode("a\n", FileEncoding.Utf8Bom, LineEnding.CR));
        // Plain Utf8 writes no BOM, unlike Utf8Bom on the line above.
        Assert.Equal("é\n"u8.ToArray(), TextFileCodec.Encode("é\r", FileEncoding.Utf8, LineEnding.LF));
        // The ANSI mapping here holds € as one byte, so all three characters survive.
        Assert.Equal([0x63, 0xE9, 0x80], TextFileCodec.Encode("cé€", FileEncoding.Ansi, LineEnding.CRLF));
    }

    [Fact]
    public void CanEncodeLosslessly_warns_only_when_ansi_loses_characters()
    {
        Assert.True(TextFileCodec.CanEncodeLosslessly("café €", FileEncoding.Ansi));
        // Kanji have no ANSI byte, so saving them as ANSI would lose them.
        Assert.False(TextFileCodec.CanEncodeLosslessly("日本", FileEncoding.Ansi));
        Assert.True(TextFileCodec.CanEncodeLosslessly("日本", FileEncoding.Utf8));
        // Each lost character is written as 0x3F, a question mark.
        Assert.Equal([0x3F, 0x3F], TextFileCodec.Encode("日本", FileEncoding.Ansi, LineEnding.CRLF));
    }

    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x61 }, FileEncoding.Utf8Bom, 3)]
    [InlineData(new byte[] { 0xFF, 0xFE, 0x61, 0 }, FileEncoding.Utf16LE, 2)]
    [InlineData(new byte[] { 0xFE, 0xFF, 0, 0x61 }, FileEncoding.Utf16BE, 2)]
    [InlineData(new byte[] { 0x61, 0, 0x62, 0 }, FileEncoding.Utf16LE, 0)]
    [InlineData(new byte[] { 0, 0x61, 0, 0x62 }, FileEncoding.Utf16BE, 0)]
    [InlineData(new byte[] { 0x61, 0, 0x62 }, FileEncoding.Utf8, 0)]
    [InlineData(new byte[] { 0x61, 0, 0x62, 0x63, 0x64, 0x65 }, FileEncoding.Utf8, 0)]
    [InlineData(new byte[] { 0xC3, 0xA9 }, FileEncoding.Utf8, 0)]
    [InlineData(new byte[] { }, FileEncoding.Utf8, 0)]
    [InlineData(new byte[] { 0xC3, 0x28 }, FileEncoding.Ansi, 0)]
    public void DetectEncoding_reads_boms_utf16_without_bom_utf8_and_ansi(byte[] data, FileEncoding encoding, int preamble)
    {
        // DetectEncoding returns the encoding and the BOM length to skip. The cases show that a
        // three-byte or six-byte input with a single zero byte stays Utf8, so one stray zero does
        // not trigger UTF-16 detection. Empty input gives Utf8, and bytes that are not valid UTF-8
        // give Ansi.
        Assert.Equal((encoding, preamble), TextFileCodec.DetectEncoding(data));
    }

    [Fact]
    public void Decode_of_utf16_without_bom_keeps_every_character()
    {
        // BOM-less big-endian bytes are detected from their zero bytes and decoded in full, and
        // the LF becomes a CR.
        var decoded = TextFileCodec.Decode(Encoding.BigEndianUnicode.GetBytes("hi\nthere"));

        Assert.Equal(new DecodedText("hi\rthere", FileEncoding.Utf16BE, LineEnding.LF), decoded);
    }

    [Theory]
    [InlineData("a\r\nb\nc", LineEnding.CRLF)]
    [InlineData("a\nb\r\nc", LineEnding.LF)]
    [InlineData("a\rb", LineEnding.CR)]
    [InlineData("a\r", LineEnding.CR)]
    [InlineData("ab", LineEnding.CRLF)]
    public void DetectLineEnding_takes_the_first_break(string text, LineEnding expected)
    {
        // Only the first break counts, so mixed endings follow whichever comes first; text with no
        // break defaults to CRLF, and a trailing lone CR counts as CR.
        Assert.Equal(expected, TextFileCodec.DetectLineEnding(text));
    }

    [Fact]
    public void Line_endings_are_normalised_to_cr_and_applied_without_doubling()
    {
        Assert.Equal("a\rb\rc\rd", TextFileCodec.NormalizeLineEndings("a\r\nb\nc\rd"));
        // The CRLF already in the text stays one CRLF rather than becoming CR CR LF.
        Assert.Equal("a\r\nb\r\nc", TextFileCodec.ApplyLineEnding("a\r\nb\nc", LineEnding.CRLF));
    }
}
