namespace QuietPad.Core;

/// <summary>The settings kept between runs; the defaults apply until the user changes them.</summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; } = AppTheme.System;
    public string FontFamily { get; set; } = "Consolas";
    public bool FontBold { get; set; }
    public bool FontItalic { get; set; }
    public double FontSizePoints { get; set; } = 11;
    public bool CheckForUpdates { get; set; } = true;
}
