/*
 * Collects the P/Invoke declarations and structures used for printing, font lookup and COM
 * creation. The structs are passed to native code by pointer in their sequential layout, so every
 * field's type and order must match the native one. Handles and pointers are nint or raw pointers,
 * so the layout follows the process's bitness. The class is unsafe because of the fixed buffer,
 * the pointer fields and the function-pointer callback.
 */
using System.Runtime.InteropServices;
namespace QuietPad.Interop;

/// <summary>
/// The Win32 calls, structures and constants of the print dialog (comdlg32), GDI printing and font
/// enumeration (gdi32), global memory (kernel32) and COM creation (ole32), with the Windows SDK's values
/// and layouts.
/// </summary>
internal static unsafe class Native
{
    /// <summary>
    /// PrintDlgEx option bits: PD_NOSELECTION and PD_NOPAGENUMS grey out the selection and
    /// page-range choices, and PD_RETURNDC makes the dialog return a printer device context in hDC.
    /// </summary>
    public const uint PD_NOSELECTION = 0x00000004;
    public const uint PD_NOPAGENUMS = 0x00000008;
    public const uint PD_RETURNDC = 0x00000100;
    /// <summary>
    /// With this bit, the copy count and collation stay in the DEVMODE for the driver to apply.
    /// </summary>
    public const uint PD_USEDEVMODECOPIESANDCOLLATE = 0x00040000;
    /// <summary>
    /// The dwResultAction value for the Print button. PrintDlgEx returns S_OK on cancel too, so
    /// this field is what decides.
    /// </summary>
    public const uint PD_RESULT_PRINT = 1;

    public const int FW_NORMAL = 400;
    public const int FW_BOLD = 700;
    public const uint DEFAULT_CHARSET = 1;
    public const uint CLIP_DEFAULT_PRECIS = 0;
    public const uint DEFAULT_PITCH = 0;

    // GetDeviceCaps indexes.
    public const int LOGPIXELSX = 88;
    public const int LOGPIXELSY = 90;
    /// <summary>
    /// The PHYSICAL indexes give the paper size and the unprintable margin in device units; the
    /// LOGPIXELS indexes give the device's dots per inch.
    /// </summary>
    public const int PHYSICALWIDTH = 110;
    public const int PHYSICALHEIGHT = 111;
    public const int PHYSICALOFFSETX = 112;
    public const int PHYSICALOFFSETY = 113;

    public const uint CLSCTX_INPROC_SERVER = 1;

    /// <summary>
    /// The caller sets lStructSize to the struct's size and frees hDevMode and hDevNames with
    /// GlobalFree afterwards.
    /// </summary>
    public struct PRINTDLGEXW
    {
        public uint lStructSize;
        public nint hwndOwner;
        public nint hDevMode;
        public nint hDevNames;
        public nint hDC;
        public uint Flags;
        public uint Flags2;
        public uint ExclusionFlags;
        public uint nPageRanges;
        public uint nMaxPageRanges;
        public nint lpPageRanges;
        public uint nMinPage;
        public uint nMaxPage;
        public uint nCopies;
        public nint hInstance;
        public nint lpPrintTemplateName;
        public nint lpCallback;
        public uint nPropertyPages;
        public nint lphPropertyPages;
        public uint nStartPage;
        public uint dwResultAction;
    }

    public struct DOCINFOW
    {
        public int cbSize;
        public char* lpszDocName;
        public char* lpszOutput;
        public char* lpszDatatype;
        public uint fwType;
    }

    /// <summary>
    /// CharSet.Unicode makes the char fields two-byte WCHARs, giving the wide TEXTMETRICW layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TEXTMETRIC
    {
        public int tmHeight;
        public int tmAscent;
        public int tmDescent;
        public int tmInternalLeading;
        public int tmExternalLeading;
        public int tmAveCharWidth;
        public int tmMaxCharWidth;
        public int tmWeight;
        public int tmOverhang;
        public int tmDigitizedAspectX;
        public int tmDigitizedAspectY;
        public char tmFirstChar;
        public char tmLastChar;
        public char tmDefaultChar;
        public char tmBreakChar;
        public byte tmItalic;
        public byte tmUnderlined;
        public byte tmStruckOut;
        public byte tmPitchAndFamily;
        public byte tmCharSet;
    }

    public struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LOGFONTW
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        /// <summary>
        /// Holds a face name of at most 31 characters plus the terminating null.
        /// </summary>
        public fixed char lfFaceName[32];
    }

    [DllImport("comdlg32.dll", EntryPoint = "PrintDlgExW")]
    public static extern int PrintDlgEx(PRINTDLGEXW* lppd);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// With CharSet.Unicode and no EntryPoint, the marshaller binds the wide CreateFontW export,
    /// and likewise GetTextMetricsW below.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateFont(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight,
        uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet, uint iOutPrecision, uint iClipPrecision,
        uint iQuality, uint iPitchAndFamily, string pszFaceName);

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int GetDeviceCaps(nint hdc, int index);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetTextMetrics(nint hdc, out TEXTMETRIC lptm);

    /// <summary>
    /// lpnFit receives how many leading characters fit within nMaxExtent; lpnDx may be null when
    /// per-character extents aren't needed.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetTextExtentExPointW")]
    public static extern bool GetTextExtentExPoint(nint hdc, char* lpszString, int cchString, int nMaxExtent,
        out int lpnFit, int* lpnDx, out SIZE lpSize);

    [DllImport("gdi32.dll", EntryPoint = "TextOutW")]
    public static extern bool TextOut(nint hdc, int x, int y, char* lpString, int c);

    /// <summary>
    /// Returns a positive job id on success. A document begun here ends with EndDoc, or with
    /// AbortDoc on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "StartDocW")]
    public static extern int StartDoc(nint hdc, DOCINFOW* lpdi);

    [DllImport("gdi32.dll")]
    public static extern int StartPage(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int EndPage(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int EndDoc(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int AbortDoc(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// The callback must be a static UnmanagedCallersOnly method; it returns nonzero to keep
    /// enumerating and zero to stop.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "EnumFontFamiliesExW")]
    public static extern int EnumFontFamiliesEx(nint hdc, LOGFONTW* lpLogfont,
        delegate* unmanaged<LOGFONTW*, nint, uint, nint, int> lpProc, nint lParam, uint dwFlags);

    /// <summary>
    /// Returns an HRESULT. ppv receives a raw interface pointer holding one reference, which the
    /// caller must release.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CoCreateInstance(in Guid rclsid, nint pUnkOuter, uint dwClsContext, in Guid riid, out nint ppv);
}
