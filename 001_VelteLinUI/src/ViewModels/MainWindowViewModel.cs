/*
 * Runs a one-time service startup capped at 20 seconds, then shows either the login view or the
 * main shell and swaps views when the auth state changes or a child view asks to navigate. After
 * startup it requests desktop permissions and may show an in-app banner offering system
 * notifications. The banner's commands save the user's choice to app settings. IsInitializing
 * stays true until the first view is chosen, so auth events raised during startup do not replace
 * that view.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Linked with the caller's token in InitializeCoreAsync, so startup ends at whichever comes
    /// first.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(20);
    private readonly AppServices _services;
    /// <summary>
    /// Holds the single startup run; it stays null until the first InitializeAsync call.
    /// </summary>
    private Task? _initializationTask;

    [ObservableProperty]
    private bool _isInitializing = true;

    [ObservableProperty]
    private ViewModelBase? _currentViewModel;

    [ObservableProperty]
    private string _windowTitle = "VelteLin";

    [ObservableProperty]
    private bool _showOsNotificationPrompt;

    [ObservableProperty]
    private bool _osNotificationDontShowAgain;

    [ObservableProperty]
    private string _osNotificationPromptBody =
        "Zallelor can show Windows and macOS banners for mentions, tasks, and messages.";

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
        _services.AuthService.AuthStateChanged += OnAuthStateChanged;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Later callers get the same task and never start a second run; their cancellation tokens
        // are ignored.
        _initializationTask ??= InitializeCoreAsync(cancellationToken);
        return _initializationTask;
    }

    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        startup.CancelAfter(StartupTimeout);
        try
        {
            await _services.InitializeAsync(startup.Token);
        }
        catch (OperationCanceledException) when (startup.IsCancellationRequested)
        {
            _services.AuthService.StartupError = "Sunucu bağlantısı zaman aşımına uğradı. Sunucu ayarlarını kontrol edin.";
        }
        catch (Exception ex)
        {
            // Keeps an error message that startup already recorded and uses the exception text
            // only when none was set.
            _services.AuthService.StartupError ??= ex.Message;
        }

        WindowTitle = _services.AuthService.SiteConfig?.SiteName ?? "VelteLin";
        SettingsViewModel.ApplyTheme(_services.AppSettings.ThemeVariant);
        ShowInitialView();

        // Cleared only after the first view is set, so OnAuthStateChanged starts reacting only
        // from this point.
        IsInitializing = false;
        // Fire-and-forget: the window is usable while permission requests and the banner check
        // run.
        _ = RequestStartupPermissionsSafeAsync();
    }

    private async Task RequestStartupPermissionsSafeAsync()
    {
        // Hardware/filesystem permissions first, then the banner
        // permission prompt.
        try
        {
            // Failures here are swallowed so the notification banner check below still runs.
            await DesktopStartupPermissions.RequestWhenReadyAsync(
                App.UiHost,
                CancellationToken.None);
        }
        catch
        {
        }

        try
        {
            await MaybeShowOsNotificationPromptAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the optional enable banner after the first window is ready,
    /// unless the user muted it earlier or notifications are already
    /// enabled. Uses a custom message prompt (not OS dialog buttons).
    /// </summary>
    private async Task MaybeShowOsNotificationPromptAsync()
    {
        var settings = _services.AppSettings;
        var osNotifications = _services.OsNotifications;

        if (!osNotifications.IsSupported)
        {
            return;
        }

        // Once muted, the banner never shows, but an enabled setting still triggers a permission
        // request.
        if (settings.OsNotificationPromptMuted)
        {
            if (settings.OsNotificationsEnabled)
            {
                await osNotifications.EnsurePermissionAsync();
            }

            return;
        }

        var status = await osNotifications.GetPermissionStatusAsync();
        // The banner is skipped only when the setting is on and the OS reports Authorized; any
        // other status with the setting on still shows it.
        if (settings.OsNotificationsEnabled &&
            status == OsNotificationPermissionStatus.Authorized)
        {
            return;
        }

        OsNotificationPromptBody = status == OsNotificationPermissionStatus.Denied
            ? "System notifications are turned off. Enable them so Zallelor can show Windows / macOS banners for mentions, tasks, and messages."
            : "Zallelor can show Windows and macOS banners for mentions, tasks, and messages. Enable system notifications?";

        // Resets the checkbox so an earlier choice does not carry into this showing.
        OsNotificationDontShowAgain = false;
        ShowOsNotificationPrompt = true;
    }

    [RelayCommand]
    private async Task EnableOsNotificationsAsync()
    {
        ShowOsNotificationPrompt = false;
        try
        {
            // Settings are saved before the OS permission request, so the choice is kept even if
            // that request fails.
            _services.AppSettings.OsNotificationsEnabled = true;
            if (OsNotificationDontShowAgain)
            {
                _services.AppSettings.OsNotificationPromptMuted = true;
            }

            await _services.AppSettings.SaveAsync();

            var status = await _services.OsNotifications.EnsurePermissionAsync();

            // A denied permission cannot be granted from the app, so the user is sent to the
            // system settings instead.
            if (status == OsNotificationPermissionStatus.Denied)
            {
                await _services.OsNotifications.OpenSystemSettingsAsync();
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void DismissOsNotificationPrompt()
    {
        ShowOsNotificationPrompt = false;
        if (OsNotificationDontShowAgain)
        {
            // Runs the mute command without awaiting it, and only when the user ticked the
            // checkbox.
            _ = MuteOsNotificationPromptAsync();
        }
    }

    [RelayCommand]
    private async Task MuteOsNotificationPromptAsync()
    {
        ShowOsNotificationPrompt = false;
        OsNotificationDontShowAgain = true;
        try
        {
            _services.AppSettings.OsNotificationPromptMuted = true;
            await _services.AppSettings.SaveAsync();
        }
        catch
        {
        }
    }

    private void OnAuthStateChanged()
    {
        // Startup calls ShowInitialView itself once services are ready.
        if (IsInitializing)
        {
            return;
        }

        // Post queues the view change on the UI thread instead of running it on the thread that
        // raised the event.
        Dispatcher.UIThread.Post(ShowInitialView);
    }

    private void ShowInitialView()
    {
        if (CurrentViewModel is IAsyncDisposable asyncDisposable)
        {
            // Disposal of the outgoing view model is started but not awaited before the next one
            // is assigned.
            _ = asyncDisposable.DisposeAsync().AsTask();
        }

        // The shell needs both a true IsAuthenticated and a loaded CurrentUser; if either is
        // missing, the login view is shown.
        CurrentViewModel = _services.AuthService.IsAuthenticated && _services.AuthService.CurrentUser is not null
            ? new MainShellViewModel(_services)
            : CreateLoginViewModel();
    }

    /// <summary>
    /// Passes the register and settings callbacks so the login view can switch the window's current
    /// view.
    /// </summary>
    private LoginViewModel CreateLoginViewModel() =>
        new(_services, ShowRegister, ShowSettings);

    private void ShowRegister() =>
        CurrentViewModel = new RegisterViewModel(_services, ShowLogin);

    private void ShowLogin() =>
        CurrentViewModel = CreateLoginViewModel();

    private void ShowSettings() =>
        CurrentViewModel = new SettingsViewModel(_services, ShowLogin, true);
}
