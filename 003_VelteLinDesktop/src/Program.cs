using Avalonia;
using VelteLin.Core.Services;
using VelteLin.UI;
using VelteLin.UI.Services;
using System.Diagnostics;

namespace VelteLin.Desktop;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks run first, since install, update and uninstall launches may exit here
        // before any app setup.
        Velopack.VelopackApp.Build().Run();

        // Windows console default codepage (CP437) mojibakes Russian messages.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // The session starts before any handler is attached, so a crash from this point on has a
        // session to be written into.
        var crash = CrashLogService.Default;
        crash.BeginSession();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportFatal("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ReportFatal("TaskScheduler.UnobservedTaskException", e.Exception, isTerminating: false);
            // Marking the exception observed keeps it from escalating after it has been reported.
            e.SetObserved();
        };

        PlatformHooks.AppUpdateService = new VelteLin.Desktop.Services.VelopackAppUpdateService();
        PlatformHooks.OsNotifications = new DesktopOsNotificationService();

        // A LibVLC failure is only logged, so the app still starts without it.
        try { LibVlcBootstrap.EnsureInitialized(); }
        catch (Exception ex) { Console.Error.WriteLine($"[LibVLC] bootstrap warning: {ex.Message}"); }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            ReportFatal("Main", ex, isTerminating: true);
            // A startup crash ends with exit code 1 instead of 0.
            Environment.ExitCode = 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<VelteLin.UI.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .AfterSetup(_ =>
            {
                Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                {
                    ReportFatal("Dispatcher.UIThread.UnhandledException", e.Exception, isTerminating: false);
                    // Marking it handled keeps the UI thread alive after a non-terminating report.
                    e.Handled = true;
                };
            });

    private static void ReportFatal(string source, Exception? ex, bool isTerminating)
    {
        // Persist to disk FIRST — if the dispatcher is gone the Trace.WriteLine calls below
        // can themselves throw, and we'd lose the report. This way the crash survives even a
        // hard process kill.
        try { CrashLogService.Default.Report(source, ex, isTerminating); } catch { }

        // The exception may be null because AppDomain hands over an object that need not be an
        // Exception.
        var text = ex?.ToString() ?? "(null exception)";
        Console.Error.WriteLine();
        Console.Error.WriteLine("========== VelteLin.Desktop CRASH ==========");
        Console.Error.WriteLine($"Source: {source}");
        Console.Error.WriteLine($"Terminating: {isTerminating}");
        Console.Error.WriteLine(text);
        Console.Error.WriteLine("==============================================");
        Console.Error.Flush();
        System.Diagnostics.Trace.WriteLine($"[CRASH:{source}] {text}");

        // After the crash is safely on disk we can opportunistically try to upload — but ONLY
        // for non-terminating crashes. A terminating crash is about to take the process down;
        // any fire-and-forget HTTP call would be killed mid-flight.
        if (!isTerminating) TryFlushPendingFireAndForget();
    }

    /// <summary>Best-effort upload, never blocks the original crash report path.</summary>
    private static void TryFlushPendingFireAndForget()
    {
        try
        {
            var services = VelteLin.UI.App.Services;
            // Upload needs a signed-in user; with no services yet or no session, reports stay
            // queued.
            if (services is null || !services.AuthService.IsAuthenticated) return;
            // The task is discarded so the crash path never waits on the network.
            _ = CrashReportUploader.FlushPendingAsync(services.ApiClient);
        }
        catch { }
    }
}
