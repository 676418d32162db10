using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.UI.Xaml;
using QuietPad.Core;

namespace QuietPad;

public partial class App : Application
{
    private static Mutex? s_runningMutex;
    private MainWindow? _window;

    public App()
    {
        // The mutex is created with initial ownership false, so it only marks that the program is
        // running; other tools detect it by name.
        TakeRunningMutex();
        InitializeComponent();
        UnhandledException += static (_, e) => LogError(e.Exception);
    }

    /// <summary>
    /// Claims the named running marker. Safe to call repeatedly.
    /// </summary>
    public static void TakeRunningMutex() => s_runningMutex ??= new Mutex(false, "QuietPad.Running");

    public static void ReleaseRunningMutex()
    {
        // Disposing closes the named handle; clearing the field lets TakeRunningMutex create it
        // again.
        s_runningMutex?.Dispose();
        s_runningMutex = null;
    }

    private static void LogError(Exception exception)
    {
        try
        {
            // The log sits in the same directory as the settings file.
            var path = Path.Combine(Path.GetDirectoryName(SettingsStore.DefaultPath)!, "error.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        // A logging failure shouldn't itself surface as an unhandled exception, but don't
        // swallow anything unexpected either.
        catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Must run before creating the window, which loads settings from the new location.
        SettingsStore.MoveLegacySettings();
        _window = new MainWindow();
        _window.Activate();

        // Element 0 is the program path, so only the remaining arguments name a file. They are
        // joined with spaces so an unquoted path split by the shell still opens as one file.
        var fileArgs = Environment.GetCommandLineArgs()[1..];
        if (fileArgs.Length > 0)
            await _window.OpenFromCommandLineAsync(Path.GetFullPath(string.Join(' ', fileArgs)));
    }
}
