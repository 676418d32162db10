/*
 * Binds a settings page to an AppSettings object. Show loads the theme, font and update controls
 * while _loading mutes their change handlers; after that, each user edit is written back into that
 * object and raises SettingsChanged so the host can react. Font edits also refresh a preview
 * scaled from points to DIPs. Update checks and installs go through the optional Updates host, and
 * their results drive the status line and the available-version panel. Edits are ignored until
 * Show has supplied the settings.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using QuietPad.Core;
using QuietPad.Core.Updates;
using QuietPad.Interop;
using Windows.UI.Text;

namespace QuietPad;

public sealed partial class SettingsPage : UserControl
{
    // Point sizes offered in the size drop-down.
    static readonly double[] Sizes = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

    // Theme buttons are laid out Light / Dark / System.
    static readonly AppTheme[] ThemeOrder = { AppTheme.Light, AppTheme.Dark, AppTheme.System };

    /// <summary>
    /// Target of every handler's writes; it stays null until Show, so handlers do nothing before
    /// then.
    /// </summary>
    AppSettings? _settings;
    /// <summary>
    /// Set while Show assigns control values, so the Toggled and SelectionChanged handlers those
    /// assignments fire neither write back nor raise SettingsChanged.
    /// </summary>
    bool _loading;

    // The update service is supplied by the app; may be null.
    internal IUpdateHost? Updates { get; set; }

    public event EventHandler? SettingsChanged;
    public event EventHandler? BackRequested;

    public SettingsPage()
    {
        this.InitializeComponent();
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"QuietPad {v?.ToString(3)}";
    }

    public void Show(AppSettings settings)
    {
        _settings = settings;
        _loading = true;
        try
        {
            // A theme missing from ThemeOrder gives -1, which clears the selection; Theme_Changed
            // ignores a negative index.
            ThemeButtons.SelectedIndex = Array.IndexOf(ThemeOrder, settings.Theme);

            // Items are added only on the first Show; later calls just reselect.
            if (FamilyBox.Items.Count == 0)
            {
                foreach (var f in InstalledFonts.GetFamilies())
                    FamilyBox.Items.Add(f);
            }
            // Matching ignores case; with no match the selection is null, and Font_Changed then
            // keeps the stored family.
            FamilyBox.SelectedItem = InstalledFonts.GetFamilies().FirstOrDefault(f =>
                f.Equals(settings.FontFamily, StringComparison.OrdinalIgnoreCase));

            // Bold is the 2 and italic the 1 of the index: regular 0, italic 1, bold 2, bold
            // italic 3. Font_Changed decodes the same way.
            StyleBox.SelectedIndex = (settings.FontBold ? 2 : 0) + (settings.FontItalic ? 1 : 0);

            if (SizeBox.Items.Count == 0)
            {
                foreach (var s in Sizes)
                    SizeBox.Items.Add(s.ToString());
            }
            // Only exact list sizes match; a stored 13 gives -1 and the box falls back to 11
            // (index 3), while the setting itself keeps 13 until the font is edited.
            var idx = Array.IndexOf(Sizes, settings.FontSizePoints);
            if (idx < 0) idx = Array.IndexOf(Sizes, 11.0);
            SizeBox.SelectedIndex = idx;

            AutoUpdateSwitch.IsOn = settings.CheckForUpdates;
        }
        finally
        {
            _loading = false;
        }
        // Built from the stored settings, so the preview shows the real size even when the box
        // fell back to 11.
        UpdatePreview();
        ShowUpdateResult(Updates?.LastResult);
        Visibility = Visibility.Visible;
        BackButton.Focus(FocusState.Programmatic);
    }

    // Shows the page and scrolls the Updates section into view, focusing the
    // install button when an update is available.
    public void ShowUpdates(AppSettings settings)
    {
        Show(settings);
        // Queued at low priority so the scroll and focus run after Show has finished and moved
        // focus to BackButton.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // A ratio of 0.3 places the card about a third of the way down the viewport rather
            // than at its top edge.
            UpdatesCard.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 0.3 });
            if (AvailablePanel.Visibility == Visibility.Visible)
                InstallUpdateButton.Focus(FocusState.Programmatic);
        });
    }

    private void AutoUpdate_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading || _settings is null) return;
        _settings.CheckForUpdates = AutoUpdateSwitch.IsOn;
        SettingsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (Updates is null) return;
        // Disabled during the await so checks don't overlap; the finally block re-enables it even
        // if the check throws.
        CheckUpdatesButton.IsEnabled = false;
        CheckingRing.IsActive = true;
        UpdateStatusText.Text = "Checking...";
        try
        {
            var result = await Updates.CheckForUpdatesAsync();
            ShowUpdateResult(result);
        }
        finally
        {
            CheckingRing.IsActive = false;
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (Updates is null) return;
        InstallUpdateButton.IsEnabled = false;
        CheckUpdatesButton.IsEnabled = false;
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        UpdateStatusText.Text = "Downloading...";
        // Progress<double> raises its reports on the context captured here, so the bar is set on
        // the UI thread. A null error clears the status line.
        var error = await Updates.InstallUpdateAsync(new Progress<double>(p =>
        {
            DownloadProgress.Value = p;
        }));
        DownloadProgress.Visibility = Visibility.Collapsed;
        InstallUpdateButton.IsEnabled = true;
        CheckUpdatesButton.IsEnabled = true;
        UpdateStatusText.Text = error ?? "";
    }

    // Renders a check result above the button: the available version and its notes,
    // a status line, or nothing when idle.
    void ShowUpdateResult(UpdateCheckResult? result)
    {
        // The panel appears only when an update is reported and a manifest came with it.
        AvailablePanel.Visibility = result is { Status: UpdateStatus.UpdateAvailable, Manifest: not null }
            ? Visibility.Visible : Visibility.Collapsed;
        // A null result (no host or no check yet) gives an empty line. UpToDate shows the version
        // by cutting the "QuietPad " prefix off VersionText.
        UpdateStatusText.Text = result?.Status switch
        {
            UpdateStatus.UpToDate => $"QuietPad is up to date ({VersionText.Text["QuietPad ".Length..]}).",
            UpdateStatus.Error => result.Error ?? "Couldn't check for updates.",
            _ => ""
        };
        if (result is { Status: UpdateStatus.UpdateAvailable, Manifest: { } m })
        {
            AvailableTitle.Text = $"QuietPad {m.Version} is available";
            AvailableNotes.Text = m.Notes ?? "";
            AvailableNotes.Visibility = string.IsNullOrWhiteSpace(m.Notes)
                ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _settings is null || ThemeButtons.SelectedIndex < 0) return;
        _settings.Theme = ThemeOrder[ThemeButtons.SelectedIndex];
        SettingsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void Font_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _settings is null) return;
        if (FamilyBox.SelectedItem is string family)
            _settings.FontFamily = family;
        // Decodes the style index: 2 and 3 are bold, 1 and 3 italic.
        _settings.FontBold = StyleBox.SelectedIndex >= 2;
        _settings.FontItalic = StyleBox.SelectedIndex % 2 == 1;
        // -1 means nothing is selected, so the stored size is kept.
        if (SizeBox.SelectedIndex >= 0)
            _settings.FontSizePoints = Sizes[SizeBox.SelectedIndex];

        UpdatePreview();
        SettingsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    void UpdatePreview()
    {
        if (_settings is null) return;
        PreviewText.FontFamily = new FontFamily(_settings.FontFamily);
        PreviewText.FontWeight = _settings.FontBold ? FontWeights.Bold : FontWeights.Normal;
        PreviewText.FontStyle = _settings.FontItalic ? FontStyle.Italic : FontStyle.Normal;
        // Points = 1/72 inch; convert to DIPs at 96 DPI (1 point = 96/72 DIP).
        PreviewText.FontSize = _settings.FontSizePoints * 96.0 / 72.0;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private void Back_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marked handled so the key press isn't processed further after going back.
        args.Handled = true;
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
