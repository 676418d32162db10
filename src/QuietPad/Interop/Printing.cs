/*
 * Prints plain text through the Win32 print dialog and GDI. ShowPrintDialog returns a printer DC,
 * or 0, and Print consumes that DC and deletes it. Print scales a font to the printer's resolution
 * and computes margins and line height. It then wraps the text to the printable width with
 * WrapLines and ExpandTabs and draws it page by page.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static QuietPad.Interop.Native;
namespace QuietPad.Interop;
internal static class Printing
{
    private const uint PD_NOCURRENTPAGE = 0x00800000;
    private const uint OUT_DEFAULT_PRECIS = 0;
    private const uint DEFAULT_QUALITY = 0;
    /// <summary>
    /// Margin in inches on each side, multiplied by the device's dots per inch to get pixels.
    /// </summary>
    private const double margin = 0.984251968503937;

    public static nint ShowPrintDialog(nint owner)
    {
        unsafe
        {
            var d = new PRINTDLGEXW
            {
                lStructSize = (uint)sizeof(PRINTDLGEXW),
                hwndOwner = owner,
                Flags = PD_RETURNDC | PD_NOSELECTION | PD_NOPAGENUMS | PD_USEDEVMODECOPIESANDCOLLATE | PD_NOCURRENTPAGE,
                nCopies = 1u,
                nStartPage = uint.MaxValue,
            };
            // Both global memory blocks are freed before the HRESULT is checked, so a failing
            // dialog does not leave them allocated.
            int hr = PrintDlgEx(&d);
            if (d.hDevMode != 0) GlobalFree(d.hDevMode);
            if (d.hDevNames != 0) GlobalFree(d.hDevNames);
            Marshal.ThrowExceptionForHR(hr);
            // Any outcome other than printing, such as cancel, deletes the returned DC and yields
            // 0 instead.
            if (d.dwResultAction != PD_RESULT_PRINT)
            {
                if (d.hDC != 0) DeleteDC(d.hDC);
                return 0;
            }
            return d.hDC;
        }
    }
    public static unsafe void Print(nint hdc, string title, string text, string font, double pointSize, bool bold, bool italic)
    {
        int logPels = GetDeviceCaps(hdc, LOGPIXELSY);
        // A negative height requests character height, so 12 points at 600 dpi gives 12*600/72 =
        // 100, which becomes -100.
        int height = -(int)Math.Round(pointSize * logPels / 72);
        nint hFont = CreateFont(height, 0, 0, 0, bold ? FW_BOLD : FW_NORMAL, (uint)(italic ? 1 : 0), 0, 0, DEFAULT_CHARSET, OUT_DEFAULT_PRECIS, CLIP_DEFAULT_PRECIS, DEFAULT_QUALITY, DEFAULT_PITCH, font);
        nint old = SelectObject(hdc, hFont);
        try
        {
            int dpiX = GetDeviceCaps(hdc, LOGPIXELSX), dpiY = GetDeviceCaps(hdc, LOGPIXELSY);
            // Margins become device pixels and then shift by the physical offset, because drawing
            // coordinates start at the printable area, not the paper edge.
            int left = (int)(margin * dpiX) - GetDeviceCaps(hdc, PHYSICALOFFSETX);
            int top = (int)(margin * dpiY) - GetDeviceCaps(hdc, PHYSICALOFFSETY);
            int right = GetDeviceCaps(hdc, PHYSICALWIDTH) - (int)(margin * dpiX) - GetDeviceCaps(hdc, PHYSICALOFFSETX);
            int bottom = GetDeviceCaps(hdc, PHYSICALHEIGHT) - (int)(margin * dpiY) - GetDeviceCaps(hdc, PHYSICALOFFSETY);
            GetTextMetrics(hdc, out var tm);
            int lineHeight = tm.tmHeight + tm.tmExternalLeading;
            // At least one line per page keeps the page loop advancing even when the margins leave
            // room for less than a line.
            int linesPerPage = Math.Max(1, (bottom - top) / lineHeight);
            var lines = WrapLines(hdc, text, right - left);
            fixed (char* titlePtr = title)
            {
                DOCINFOW di = new() { cbSize = sizeof(DOCINFOW), lpszDocName = titlePtr };
                if (StartDoc(hdc, &di) <= 0) return;
            }
            for (int i = 0; i < lines.Count || i == 0; i += linesPerPage)
            {
                if (StartPage(hdc) <= 0) { AbortDoc(hdc); return; }
                int y = top;
                for (int j = i; j < Math.Min(lines.Count, i + linesPerPage); j++)
                {
                    fixed (char* p = lines[j]) TextOut(hdc, left, y, p, lines[j].Length);
                    y += lineHeight;
                }
                EndPage(hdc);
            }
            EndDoc(hdc);
        }
        finally { SelectObject(hdc, old); DeleteObject(hFont); DeleteDC(hdc); }
    }
    private static List<string> WrapLines(nint hdc, string text, int width)
    {
        var result = new List<string>();
        foreach (string paragraph in text.Split('\r'))
        {
            string line = ExpandTabs(paragraph);
            while (true)
            {
                unsafe
                {
                    int fit;
                    fixed (char* p = line) GetTextExtentExPoint(hdc, p, line.Length, width, out fit, null, out _);
                    if (fit >= line.Length) { result.Add(line); break; }
                    // Forcing at least one character guarantees progress when nothing fits the
                    // width.
                    fit = Math.Max(1, fit);
                    int space = line.LastIndexOf(' ', fit - 1, fit);
                    // Breaks after the last space within the fitting text. For "hello world" with
                    // fit 8, the space at index 5 gives cut 6, which emits "hello" and continues
                    // with "world". With no space, or a space only at index 0, the line is hard
                    // cut at fit.
                    int cut = space > 0 ? space + 1 : fit;
                    result.Add(line[..cut].TrimEnd());
                    line = line[cut..];
                }
            }
        }
        return result;
    }
    private static string ExpandTabs(string s)
    {
        if (!s.Contains('\t')) return s;
        var sb = new System.Text.StringBuilder(s.Length + 16);
        foreach (char c in s)
            if (c == '\t') sb.Append(' ', 8 - sb.Length % 8);
            else sb.Append(c);
        return sb.ToString();
    }
}
