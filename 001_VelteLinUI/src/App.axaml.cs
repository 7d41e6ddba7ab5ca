/*
 * Sets up the Avalonia application at startup: it loads the XAML, builds the platform services
 * around one shared UI host, and registers them into a single service container. It then attaches
 * a main window or main view, each with a MainWindowViewModel, depending on which application
 * lifetime the platform provides. The host is created first and bound to a concrete window or view
 * only inside the lifetime branches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using VelteLin.Core;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.Views;

namespace VelteLin.UI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Created before the services so that the same host instance can be handed to the file
        // picker, clipboard and URI launcher.
        UiHost = new AvaloniaUiHost();
        // Avalonia services
        var layoutState = new LayoutState();
        var filePicker = new AvaloniaFilePickerService(UiHost);
        var clipboard = new AvaloniaClipboardService(UiHost);
        var uriLauncher = new AvaloniaUriLauncher(UiHost);
        // Desktop default: in-app OS notification fallback, unless a platform has already set its own notifier.
        VelteLin.Core.Services.IOsNotificationService osNotifications = PlatformHooks.OsNotifications ?? new DesktopOsNotificationService();
        // Writing the chosen notifier back means PlatformHooks and the service container share one
        // instance.
        PlatformHooks.OsNotifications = osNotifications;
        Services = ServiceCollectionExtensions.CreateAppServices(filePicker, clipboard, uriLauncher, layoutState, osNotifications: osNotifications);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            // A clean close means the crash log's "exited unexpectedly" sentinel must be removed.
            desktopLifetime.ShutdownRequested += (_, _) =>
            {
                // Errors are swallowed so that a crash-log failure cannot escape the shutdown
                // handler.
                try { CrashLogService.Default.EndSessionClean(); }
                catch { }
            };
            var window = new MainWindow();
            UiHost.Bind(() => window);
            window.DataContext = new MainWindowViewModel(Services);
            desktopLifetime.MainWindow = window;
        }
        else if (ApplicationLifetime is IActivityApplicationLifetime activityLifetime)
        {
            // Each call of this factory builds a new view and view model and rebinds UiHost to
            // that view.
            activityLifetime.MainViewFactory = () =>
            {
                var view = new MainView();
                // The top level is looked up each time the lambda runs, because a view has none
                // until it is attached.
                UiHost.Bind(() => TopLevel.GetTopLevel(view));
                view.DataContext = new MainWindowViewModel(Services);
                return view;
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            var view = new MainView();
            UiHost.Bind(() => TopLevel.GetTopLevel(view));
            view.DataContext = new MainWindowViewModel(Services);
            singleView.MainView = view;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
