using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace QuietPad;

// Tints the window title bar caption buttons to match the app theme: dark glyphs on a
// light background, light glyphs on a dark one.
internal static class TitleBarTheming
{
    public static void Apply(AppWindow appWindow, ElementTheme theme)
    {
        // Anything other than Dark, Default included, gets the light colours.
        var dark = theme == ElementTheme.Dark;
        var bar = appWindow.TitleBar;
        // Transparent backgrounds let the title bar's own background show behind the buttons.
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
        bar.ButtonInactiveForegroundColor = dark
            ? Windows.UI.Color.FromArgb(255, 113, 113, 113)
            : Windows.UI.Color.FromArgb(255, 155, 155, 155);
        // Hover and pressed fills are low-alpha white on dark or black on light; 0x0F is about 6%
        // opacity.
        bar.ButtonHoverBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x09, 0x00, 0x00, 0x00);
        // Copied after it is set above, so hover and pressed glyphs match the normal glyph colour.
        bar.ButtonHoverForegroundColor = bar.ButtonForegroundColor;
        bar.ButtonPressedBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x0A, 255, 255, 255)
            : Windows.UI.Color.FromArgb(0x06, 0, 0, 0);
        bar.ButtonPressedForegroundColor = bar.ButtonForegroundColor;
    }
}
