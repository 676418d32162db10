/*
 * Runs the editor window. It opens and saves text through TextFileCodec and keeps the current
 * path, encoding and line ending in fields, so a save writes the file back the way it was read;
 * the title and status bar show these fields. Find, replace and go-to act on the Editor's text and
 * selection through TextSearch and TextNavigation. Every message goes through ShowDialogAsync,
 * which waits for the content to load and lets only one ContentDialog show at a time. Save As
 * drives the shell's COM save dialog with an added encoding list, and a settings change is saved
 * and applied at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuietPad.Core;
using QuietPad.Core.Updates;
using QuietPad.Interop;
using Windows.UI.Text;
using WinRT.Interop;

namespace QuietPad;

public sealed partial class MainWindow : Window
{
    // The shell's FileSaveDialog class, and the ids of the encoding drop-down and its labelled group.
    static readonly Guid FileSaveDialogClass = new("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");
    /// <summary>
    /// Ids this code gives to the custom controls inside the save dialog; they must differ from
    /// each other. The items inside the list use FileEncoding values as their ids.
    /// </summary>
    const uint EncodingGroupId = 1;
    const uint EncodingBoxId = 2;
    // HRESULT_FROM_WIN32(ERROR_CANCELLED): what IModalWindow.Show returns when the user cancels.
    const int Cancelled = unchecked((int)0x800704C7);
    /// <summary>
    /// Asks GetDisplayName for the item's full file-system path.
    /// </summary>
    const uint SIGDN_FILESYSPATH = 0x80058000;
    /// <summary>
    /// Wraps raw COM pointers in the generated interface proxies.
    /// </summary>
    static readonly StrategyBasedComWrappers s_comWrappers = new();

    /// <summary>
    /// Settings_SettingsChanged saves and reapplies this same instance, which is the one handed to
    /// SettingsView.
    /// </summary>
    readonly AppSettings _settings = SettingsStore.Load();
    readonly UpdateHost _updates = new();
    /// <summary>
    /// Completes once the content has loaded; dialogs wait for it, since they need its XamlRoot.
    /// </summary>
    readonly TaskCompletionSource _loaded = new();
    // ContentDialog shows one dialog at a time, so they take turns.
    readonly SemaphoreSlim _dialogTurn = new(1, 1);
    /// <summary>
    /// A null path marks an untitled document. New documents default to UTF-8 with CRLF; opening a
    /// file replaces all three fields, while Save As changes the path and encoding but keeps the
    /// line ending.
    /// </summary>
    string? _path;
    FileEncoding _encoding = FileEncoding.Utf8;
    LineEnding _lineEnding = LineEnding.CRLF;

    public MainWindow()
    {
        // Must run first, because the named elements used below exist only after it.
        InitializeComponent();
        SettingsView.Updates = _updates;
        SettingsView.BackRequested += Settings_BackRequested;
        SettingsView.SettingsChanged += Settings_SettingsChanged;
        ApplySettings();
        // For a new window this titles it "Untitled - QuietPad".
        ShowDocument();
    }

    /// <summary>
    /// Used for the title, the default name in Save As and the print job's name.
    /// </summary>
    string DocumentName => _path is null ? "Untitled" : Path.GetFileName(_path);

    /// <summary>
    /// The HWND that owns the shell save dialog and the print dialog.
    /// </summary>
    nint Handle => WindowNative.GetWindowHandle(this);

    public async Task OpenFromCommandLineAsync(string path)
    {
        DecodedText decoded;
        try
        {
            decoded = TextFileCodec.Decode(await File.ReadAllBytesAsync(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The current document stays as it was, because the fields are set only after a
            // successful read.
            await ShowDialogAsync($"Couldn't open {path}. {e.Message}");
            return;
        }
        (_path, _encoding, _lineEnding) = (path, decoded.Encoding, decoded.LineEnding);
        Editor.Text = decoded.Text;
        ShowDocument();
    }

    // Titles the window with the file name and fills the status bar.
    void ShowDocument()
    {
        Title = $"{DocumentName} - QuietPad";
        LineEndingText.Text = TextFileCodec.DisplayName(_lineEnding);
        EncodingText.Text = TextFileCodec.DisplayName(_encoding);
        ShowPosition();
    }

    void ShowPosition()
    {
        // The caret is taken as the selection's start.
        var (line, column) = TextNavigation.GetLineColumn(Editor.Text, Editor.SelectionStart);
        PositionText.Text = $"Ln {line}, Col {column}";
    }

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e) => ShowPosition();

    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        // TrySetResult, rather than SetResult, does not throw if Loaded fires again; completing
        // the task releases any dialog already waiting. Below, only an UpdateAvailable result with
        // a manifest brings up the offer; errors and up-to-date results stay silent.
        _loaded.TrySetResult();
        // The automatic check runs once at start and offers what it finds.
        if (_settings.CheckForUpdates
            && await _updates.CheckForUpdatesAsync() is { Status: UpdateStatus.UpdateAvailable, Manifest: { } manifest }
            && await ShowDialogAsync($"QuietPad {manifest.Version} is available.", "Show update"))
            SettingsView.ShowUpdates(_settings);
    }

    // Shows a message; with a primary button it asks, and tells whether that button was chosen.
    async Task<bool> ShowDialogAsync(object content, string? primary = null, string title = "QuietPad")
    {
        // XamlRoot is unset before loading, so a dialog requested earlier, such as an open error
        // from the command line, waits here.
        await _loaded.Task;
        // A second caller waits until the first dialog closes; the finally block frees the turn
        // even if ShowAsync throws.
        await _dialogTurn.WaitAsync();
        try
        {
            // An empty PrimaryButtonText hides that button, so a plain message shows only OK and
            // returns false.
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = title,
                Content = content,
                PrimaryButtonText = primary ?? "",
                CloseButtonText = primary is null ? "OK" : "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Closing with Cancel, OK or Escape counts as not chosen.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            _dialogTurn.Release();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // An untitled document goes through Save As; otherwise the file is written again in its
        // current encoding.
        if (_path is null) await SaveAsAsync();
        else await SaveToAsync(_path, _encoding);
    }

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();

    // The shell's save dialog with an Encoding drop-down beside the file name.
    async Task SaveAsAsync()
    {
        // CoCreateInstance hands back a pointer with one reference. The wrapper takes its own
        // reference, so Marshal.Release below drops the raw one.
        Marshal.ThrowExceptionForHR(Native.CoCreateInstance(FileSaveDialogClass, 0, Native.CLSCTX_INPROC_SERVER,
            typeof(IFileSaveDialog).GUID, out var unknown));
        var dialog = (IFileSaveDialog)s_comWrappers.GetOrCreateObjectForComInstance(unknown, CreateObjectFlags.UniqueInstance);
        Marshal.Release(unknown);
        // The cast makes the wrapper query the same COM object for the customization interface.
        var customize = (IFileDialogCustomize)dialog;
        customize.StartVisualGroup(EncodingGroupId, "Encoding:");
        customize.AddComboBox(EncodingBoxId);
        // Each list item's id is the enum's numeric value, so the selection read back later casts
        // straight to FileEncoding.
        foreach (var encoding in Enum.GetValues<FileEncoding>())
            customize.AddControlItem(EncodingBoxId, (uint)encoding, TextFileCodec.DisplayName(encoding));
        customize.EndVisualGroup();
        // Preselects the document's current encoding.
        customize.SetSelectedControlItem(EncodingBoxId, (uint)_encoding);
        dialog.SetFileName(DocumentName);

        // Show blocks until the dialog closes and returns an HRESULT instead of throwing. A cancel
        // returns quietly, and any other failure throws.
        int hr = dialog.Show(Handle);
        if (hr == Cancelled) return;
        Marshal.ThrowExceptionForHR(hr);
        dialog.GetResult(out var item);
        // The ! is there because the out string is declared nullable.
        item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
        customize.GetSelectedControlItem(EncodingBoxId, out var chosen);
        // The chosen encoding may differ from _encoding; SaveToAsync keeps it only if the write
        // succeeds.
        await SaveToAsync(path!, (FileEncoding)chosen);
    }

    async Task SaveToAsync(string path, FileEncoding encoding)
    {
        // The text is read once, so the check and the write use the same text.
        var text = Editor.Text;
        // Encode would replace what the encoding can't hold without a sign, so the user is asked first.
        if (!TextFileCodec.CanEncodeLosslessly(text, encoding) && !await ShowDialogAsync(
            $"Some characters can't be saved as {TextFileCodec.DisplayName(encoding)} and will be replaced. Save anyway?", "Save"))
            return;
        try
        {
            // The line ending stays the one read from the file, or CRLF for a new document.
            await File.WriteAllBytesAsync(path, TextFileCodec.Encode(text, encoding, _lineEnding));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await ShowDialogAsync($"Couldn't save {path}. {e.Message}");
            return;
        }
        (_path, _encoding) = (path, encoding);
        ShowDocument();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // A handle of 0 means no printer DC came back, for example after a cancel, and nothing is
        // printed.
        var hdc = Printing.ShowPrintDialog(Handle);
        if (hdc != 0)
            Printing.Print(hdc, DocumentName, Editor.Text, _settings.FontFamily, _settings.FontSizePoints, _settings.FontBold, _settings.FontItalic);
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsView.Show(_settings);

    private void Settings_BackRequested(object? sender, EventArgs e)
    {
        // The settings view lies over the editor; hiding it hands focus back to the editor.
        SettingsView.Visibility = Visibility.Collapsed;
        Editor.Focus(FocusState.Programmatic);
    }

    private void Settings_SettingsChanged(object? sender, EventArgs e)
    {
        // Written to disk before the change is applied to the window.
        SettingsStore.Save(_settings);
        ApplySettings();
    }

    // The font as SettingsPage previews it, and the theme on the content and the title bar's buttons.
    void ApplySettings()
    {
        Editor.FontFamily = new FontFamily(_settings.FontFamily);
        Editor.FontWeight = _settings.FontBold ? FontWeights.Bold : FontWeights.Normal;
        Editor.FontStyle = _settings.FontItalic ? FontStyle.Italic : FontStyle.Normal;
        // Points to device-independent pixels: a point is 1/72 inch and a XAML unit 1/96 inch, so
        // the default 11 pt becomes about 14.67.
        Editor.FontSize = _settings.FontSizePoints * 96.0 / 72.0;
        // AppTheme.System maps to Default, which follows the app's theme.
        var theme = _settings.Theme switch
        {
            AppTheme.Light => ElementTheme.Light,
            AppTheme.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        Root.RequestedTheme = theme;
        // RequestedTheme does not reach the title bar's caption buttons, so they are themed
        // separately.
        TitleBarTheming.Apply(AppWindow, theme);
    }

    private void Find_Click(object sender, RoutedEventArgs e) => ShowFindPanel(FindBox);

    private void Replace_Click(object sender, RoutedEventArgs e) => ShowFindPanel(ReplaceBox);

    /// <summary>
    /// Find and Replace open the same panel and differ only in which box takes focus.
    /// </summary>
    void ShowFindPanel(TextBox focus)
    {
        FindPanel.Visibility = Visibility.Visible;
        focus.Focus(FocusState.Programmatic);
    }

    private void CloseFind_Click(object sender, RoutedEventArgs e)
    {
        FindPanel.Visibility = Visibility.Collapsed;
        Editor.Focus(FocusState.Programmatic);
    }

    // The query the panel describes, or null once the reason it can't run is shown.
    SearchQuery? Query()
    {
        // ModeBox lists the modes in SearchMode's order.
        var query = new SearchQuery(FindBox.Text, (SearchMode)ModeBox.SelectedIndex, MatchCaseBox.IsChecked == true,
            WrapAroundBox.IsChecked == true, DotNewlineBox.IsChecked == true);
        // An invalid query shows its reason, and a valid one clears any earlier status.
        var error = TextSearch.Validate(query);
        FindStatusText.Text = error ?? "";
        return error is null ? query : null;
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindMatch(forward: true);

    private void FindPrevious_Click(object sender, RoutedEventArgs e) => FindMatch(forward: false);

    // Searches on from the end of the selection, or back from its start.
    void FindMatch(bool forward)
    {
        if (Query() is not { } query) return;
        // Searching forward from the selection's end skips the current match: a selection at 5 of
        // length 3 searches from 8. Searching backward starts at the selection's start.
        var match = forward
            ? TextSearch.FindNext(Editor.Text, query, Editor.SelectionStart + Editor.SelectionLength)
            : TextSearch.FindPrevious(Editor.Text, query, Editor.SelectionStart);
        // A hit is shown by selecting it.
        if (match is { } m) Editor.Select(m.Index, m.Length);
        else FindStatusText.Text = "Not found.";
    }

    private void ReplaceOne_Click(object sender, RoutedEventArgs e)
    {
        if (Query() is not { } query) return;
        // Captured before the replacement changes the selection.
        var start = Editor.SelectionStart;
        // A selection that isn't a match is left alone; either way the next match is selected.
        if (TextSearch.ReplacementFor(Editor.Text, query, ReplaceBox.Text, new TextMatch(start, Editor.SelectionLength)) is { } replacement)
        {
            Editor.SelectedText = replacement;
            // Putting the caret after the inserted text makes the next search start beyond it.
            // This way, replacing "a" with "aa" doesn't match inside the new text.
            Editor.Select(start + replacement.Length, 0);
        }
        FindMatch(forward: true);
    }

    private void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        if (Query() is not { } query) return;
        var text = TextSearch.ReplaceAll(Editor.Text, query, ReplaceBox.Text, out int count);
        // The editor's text is assigned only when something changed.
        if (count > 0) Editor.Text = text;
        FindStatusText.Text = $"Replaced {count}.";
    }

    private async void GoTo_Click(object sender, RoutedEventArgs e)
    {
        // Prefilled with the caret's current line.
        var box = new TextBox { Header = "Line number", Text = TextNavigation.GetLineColumn(Editor.Text, Editor.SelectionStart).Line.ToString() };
        if (!await ShowDialogAsync(box, "Go To", "Go To Line")) return;
        // An entry that isn't a number becomes -1, so it gets the same message as a line that
        // GetLineStartIndex answers with a negative index.
        var index = int.TryParse(box.Text, out var line) ? TextNavigation.GetLineStartIndex(Editor.Text, line) : -1;
        if (index < 0)
        {
            await ShowDialogAsync($"There is no line {box.Text}.");
            return;
        }
        // Places the caret at the start of the line with nothing selected.
        Editor.Select(index, 0);
        Editor.Focus(FocusState.Programmatic);
    }
}
