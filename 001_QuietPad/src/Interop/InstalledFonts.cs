using IO = System.IO;

namespace QuietPad.Interop;

internal static class InstalledFonts
{
    /// <summary>
    /// Starts null and nothing here ever fills it.
    /// </summary>
    private static List<string>? _cache;
}
