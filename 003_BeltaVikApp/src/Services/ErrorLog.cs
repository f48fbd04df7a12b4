using Avalonia.Threading;

namespace BeltaVik.App.Services;

/// <summary>
/// An exception that escaped a view model or a binding lands in errors.log and the running
/// window keeps answering.
/// </summary>
public static class ErrorLog
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "BeltaVik", "errors.log");

    /// <summary>The log is kept small: it is for diagnosis, not a second copy of the app's data.</summary>
    private const long MaxBytes = 262_144;

    /// <summary>Each write goes through one lock, so two faults reporting at once can't
    /// corrupt the file.</summary>
    private static readonly Lock Gate = new();

    public static void Watch()
    {
        Dispatcher.UIThread.UnhandledException += OnDispatcher;
        TaskScheduler.UnobservedTaskException += OnUnobserved;
        AppDomain.CurrentDomain.UnhandledException += OnDomain;
    }

    public static void Write(Exception? error)
    {
        if (error is null) return;
        var line = $"{DateTimeOffset.UtcNow:O} “beltavik?” {AppVersion.Number}{Environment.NewLine}{error}"
            + $"{Environment.NewLine}{Environment.NewLine}";
        lock (Gate)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath, line);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // Losing a diagnostic is not worth losing the window that was about to recover.
            }
    }

    /// <summary>Mark the exception observed, so one broken binding cannot end the process.</summary>
    private static void OnDispatcher(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Write(e.Exception);
        e.Handled = true;
    }

    private static void OnUnobserved(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Write(e.Exception);
        e.SetObserved();
    }

    private static void OnDomain(object? sender, UnhandledExceptionEventArgs e)
    {
        Write(e.ExceptionObject as Exception);
    }
}
