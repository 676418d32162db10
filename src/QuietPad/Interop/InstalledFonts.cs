using System.Runtime.InteropServices;
using IO = System.IO;
using static QuietPad.Interop.Native;

namespace QuietPad.Interop;

internal static class InstalledFonts
{
    /// <summary>
    /// Starts null; GetFamilies fills it on its first call.
    /// </summary>
    private static List<string>? _cache;

    /// <summary>The installed font family names, sorted, each once, without the vertical '@' names.</summary>
    public static unsafe IReadOnlyList<string> GetFamilies()
    {
        if (_cache is null)
        {
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var handle = GCHandle.Alloc(names);
            nint hdc = CreateCompatibleDC(0);
            try
            {
                // DEFAULT_CHARSET with no face name lists every family, once for each of its character sets.
                var font = new LOGFONTW { lfCharSet = (byte)DEFAULT_CHARSET };
                EnumFontFamiliesEx(hdc, &font, &AddFamily, GCHandle.ToIntPtr(handle), 0);
            }
            finally
            {
                DeleteDC(hdc);
                handle.Free();
            }
            _cache = [.. names];
        }
        return _cache;
    }

    [UnmanagedCallersOnly]
    private static unsafe int AddFamily(LOGFONTW* font, nint metrics, uint fontType, nint names)
    {
        var name = new string(font->lfFaceName);
        // A name starting with '@' is the vertical-writing form of another family.
        if (!name.StartsWith('@'))
            ((SortedSet<string>)GCHandle.FromIntPtr(names).Target!).Add(name);
        // Non-zero goes on to the next font.
        return 1;
    }
}
