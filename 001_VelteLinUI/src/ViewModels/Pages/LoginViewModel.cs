/*
 * Drives a sign-in screen. The constructor fills display state from cached site config, any
 * startup error and saved settings, then starts a logo download and a server reachability probe
 * without waiting for either. A reachable probe clears the auth service's shared startup error,
 * refreshes site config and logo, and loads registration flags. An unreachable probe or a failed
 * probe writes a fixed message into that service and pins it in the error banner. The login
 * command checks the fields, calls the auth service, saves the remember-email choice, and turns
 * exceptions into messages by exception type and HTTP status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// LoginAsync compares a failure message to this constant to decide whether to pin it, so
    /// DescribeHttpLoginFailure must return this exact instance.
    /// </summary>
    private const string UnreachableMessage =
        "Cannot reach Zallelor API at the configured URL. Open Server settings and point to the backend.";

    private readonly AppServices _services;
    private readonly Action _showRegister;
    private readonly Action _showSettings;
    /// <summary>
    /// True while the banner holds a connectivity message, which ClearAttemptError leaves in place
    /// when the email or password changes; after construction it changes only through SetError.
    /// </summary>
    private bool _errorIsConnectivity;

    public LoginViewModel(AppServices services, Action showRegister, Action showSettings)
    {
        _services = services;
        _showRegister = showRegister;
        _showSettings = showSettings;

        SiteName = services.AuthService.SiteConfig?.SiteName ?? "Zallelor";
        ErrorMessage = services.AuthService.StartupError ?? string.Empty;
        // A startup error present at construction is treated as connectivity, so typing does not
        // erase it; a later reachable probe clears it.
        _errorIsConnectivity = !string.IsNullOrWhiteSpace(ErrorMessage);
        RememberMe = services.AppSettings.RememberEmail;

        // The saved email is restored only when remembering is on and a non-blank email was
        // stored.
        if (RememberMe && !string.IsNullOrWhiteSpace(services.AppSettings.SavedLoginEmail))
            Email = services.AppSettings.SavedLoginEmail;

        // Labels are filled before the probe runs so the status line has text while checking.
        RefreshConnectionLabels();

        // Neither task is awaited, so the screen is usable at once; the logo load here uses
        // whatever SiteConfig was cached before the probe.
        _ = LoadLogoAsync();
        _ = CheckServerConnectionAsync();
    }

    public bool HasLogo => LogoImage is not null;

    /// <summary>
    /// Reads the service's StartupError rather than ErrorMessage, so changes to that value need an
    /// explicit OnPropertyChanged for this property.
    /// </summary>
    public bool HasBackendError =>
        !string.IsNullOrWhiteSpace(_services.AuthService.StartupError);

    /// <summary>
    /// In Avalonia a PasswordChar of '\0' turns masking off, so the text shows in clear.
    /// </summary>
    public char PasswordChar => IsPasswordVisible ? '\0' : '•';

    public string PasswordRevealLabel => IsPasswordVisible ? "Hide password" : "Show password";

    public string SubtitleText =>
        BootstrapRequired ? "No accounts yet — create the first admin" : "Sign in to your workspace";

    public string RegisterButtonText =>
        BootstrapRequired ? "Create admin account" : "Create account";

    public string ConnectionStatusText => IsCheckingConnection
        ? "Checking server…"
        : IsServerReachable
            ? "Connected · " + ConnectionLabel
            : "Unreachable · " + ConnectionLabel;

    public string SubmitButtonText => IsBusy ? "Signing in…" : "Sign in";
    public bool ShowConnectedDot => !IsCheckingConnection && IsServerReachable;
    public bool ShowDisconnectedDot => !IsCheckingConnection && !IsServerReachable;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _registrationEnabled;

    [ObservableProperty]
    private bool _bootstrapRequired;

    [ObservableProperty]
    private string _siteName = "Zallelor";

    [ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? _logoImage;

    [ObservableProperty]
    private bool _rememberMe = true;

    [ObservableProperty]
    private bool _isPasswordVisible;

    [ObservableProperty]
    private bool _showForgotPasswordDialog;

    /// <summary>
    /// Starts true so the status reads "Checking server…" from the first render.
    /// </summary>
    [ObservableProperty]
    private bool _isCheckingConnection = true;

    [ObservableProperty]
    private bool _isServerReachable;

    [ObservableProperty]
    private string _connectionLabel = string.Empty;

    [ObservableProperty]
    private string _serverUrl = string.Empty;

    private void RefreshConnectionLabels()
    {
        ServerUrl = _services.AppSettings.BackendBaseUrl.TrimEnd('/');
        ConnectionLabel = FormatRouteLabel(_services.AppSettings, _services.LanConnectOverride);
    }

    private async Task CheckServerConnectionAsync()
    {
        IsCheckingConnection = true;
        RefreshConnectionLabels();

        try
        {
            var reachable = await NetworkRouteResolver.ProbeZallelorApiAsync(
                ServerUrl,
                _services.LanConnectOverride);

            IsServerReachable = reachable;

            if (reachable)
            {
                _services.AuthService.StartupError = null;
                OnPropertyChanged(nameof(HasBackendError));
                // Only a pinned connectivity message is cleared; a credential or validation error
                // already shown stays.
                if (_errorIsConnectivity)
                    SetError(string.Empty);

                RefreshConnectionLabels();
                // Site config is refreshed first so the logo reload inside it and the screen use
                // the server's current values.
                await RefreshSiteConfigSafeAsync();
                await LoadRegistrationSettingAsync();
            }
            else
            {
                _services.AuthService.StartupError = UnreachableMessage;
                SetError(UnreachableMessage, isConnectivity: true);
                // Registration and bootstrap flags are reset so the screen offers no options the
                // server has not confirmed.
                RegistrationEnabled = false;
                BootstrapRequired = false;
            }
        }
        catch
        {
            IsServerReachable = false;
            _services.AuthService.StartupError = UnreachableMessage;
            SetError(UnreachableMessage, isConnectivity: true);
            RegistrationEnabled = false;
            BootstrapRequired = false;
        }
        finally
        {
            // Runs on every path so the status text and dots leave the checking state.
            IsCheckingConnection = false;
        }
    }

    private async Task RefreshSiteConfigSafeAsync()
    {
        try
        {
            var config = await _services.ApiClient.GetSiteConfigAsync();
            _services.AuthService.SiteConfig = config;
            // A blank server name keeps the current SiteName.
            if (!string.IsNullOrWhiteSpace(config.SiteName))
                SiteName = config.SiteName;

            await LoadLogoAsync();
        }
        catch
        {
            // Keep cached site metadata when server is unreachable.
        }
    }

    private static string FormatRouteLabel(IAppSettings settings, LanConnectOverride lanOverride)
    {
        // Only exactly "lan" or "wan" map to a route name; any other value, null included, shows
        // Manual.
        var mode = settings.LastResolvedRoute switch
        {
            "lan" => "LAN",
            "wan" => "WAN",
            _ => "Manual",
        };

        var baseUrl = settings.BackendBaseUrl.TrimEnd('/');
        if (string.Equals(settings.LastResolvedRoute, "lan", StringComparison.OrdinalIgnoreCase)
            && lanOverride.IsActive
            && lanOverride.Address is not null)
        {
            return $"{mode} · {baseUrl} → {lanOverride.Address}:{lanOverride.Port}";
        }

        return $"{mode} · {baseUrl}";
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    [RelayCommand]
    private void ShowForgotPassword()
    {
        ShowForgotPasswordDialog = true;
    }

    [RelayCommand]
    private void CloseForgotPassword()
    {
        ShowForgotPasswordDialog = false;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Stops a second sign-in from starting while one is in flight, since the command can fire
        // again before IsBusy reaches the view.
        if (IsBusy)
            return;

        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            SetError("Enter your email and password.");
            return;
        }

        // The old message is cleared and unpinned before each attempt.
        SetError(string.Empty);
        IsBusy = true;
        try
        {
            // The email is trimmed but the password is sent as typed.
            await _services.AuthService.LoginAsync(Email.Trim(), Password);
            _services.AuthService.StartupError = null;
            // The remember choice and email are saved only after a successful login; a failed
            // attempt leaves settings untouched.
            _services.AppSettings.RememberEmail = RememberMe;
            _services.AppSettings.SavedLoginEmail =
                RememberMe ? Email.Trim() : string.Empty;
            await _services.AppSettings.SaveAsync();
        }
        catch (Exception ex)
        {
            var message = DescribeLoginFailure(ex);
            // Only the unreachable message is pinned; credential and server errors clear on the
            // next edit.
            SetError(message, isConnectivity: message == UnreachableMessage);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any edit to either field clears a non-connectivity error.
    /// </summary>
    partial void OnEmailChanged(string value) => ClearAttemptError();
    partial void OnPasswordChanged(string value) => ClearAttemptError();

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(SubmitButtonText));

    partial void OnBootstrapRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(SubtitleText));
        OnPropertyChanged(nameof(RegisterButtonText));
    }

    partial void OnLogoImageChanged(Avalonia.Media.Imaging.Bitmap? value) => OnPropertyChanged(nameof(HasLogo));

    partial void OnIsPasswordVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PasswordChar));
        OnPropertyChanged(nameof(PasswordRevealLabel));
    }

    partial void OnIsCheckingConnectionChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(ShowConnectedDot));
        OnPropertyChanged(nameof(ShowDisconnectedDot));
    }

    partial void OnIsServerReachableChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(ShowConnectedDot));
        OnPropertyChanged(nameof(ShowDisconnectedDot));
    }

    partial void OnConnectionLabelChanged(string value) => OnPropertyChanged(nameof(ConnectionStatusText));

    /// <summary>
    /// Shows <paramref name="message"/> in the ErrorMessage banner. Connectivity
    /// failures are pinned so they survive edits to the email and password
    /// fields; other errors clear on next input.
    /// </summary>
    private void SetError(string message, bool isConnectivity = false)
    {
        // An empty message always unpins, so SetError(string.Empty) fully resets the banner state.
        _errorIsConnectivity = isConnectivity && !string.IsNullOrEmpty(message);
        ErrorMessage = message;
    }

    private void ClearAttemptError()
    {
        if (!_errorIsConnectivity && !string.IsNullOrEmpty(ErrorMessage))
            ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Turns a sign-in exception into a user-facing message. Network errors
    /// without a status are reported as unreachable; HTTP errors are
    /// separated by status so a server fault is never blamed on the user.
    /// </summary>
    private static string DescribeLoginFailure(Exception ex) => ex switch
    {
        HttpRequestException http => DescribeHttpLoginFailure(http),
        TaskCanceledException or TimeoutException =>
            "The server did not answer in time. Check your connection and try again.",
        _ => "Sign in failed. Check your connection and try again.",
    };

    private static string DescribeHttpLoginFailure(HttpRequestException ex)
    {
        // A missing status code means no HTTP response came back, so it is reported as
        // unreachable.
        if (ex.StatusCode is not { } code)
            return UnreachableMessage;

        // The Forbidden cases are told apart by case-insensitive substrings of the exception
        // message, tried in order before the generic Forbidden text.
        var detail = ex.Message ?? string.Empty;
        return code switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Incorrect email or password.",
            System.Net.HttpStatusCode.Forbidden when Mentions(detail, "membership_passive") =>
                "Your account is not active yet. Ask your workspace admin to activate it.",
            System.Net.HttpStatusCode.Forbidden when Mentions(detail, "IP blocked") =>
                "This device is blocked after too many failed sign-in attempts. Wait a while, or ask your workspace admin to lift the block.",
            System.Net.HttpStatusCode.Forbidden =>
                "Access denied. Ask your workspace admin to check your account.",
            System.Net.HttpStatusCode.UnprocessableEntity =>
                "Enter a valid email address.",
            System.Net.HttpStatusCode.NotFound =>
                "The configured server has no Zallelor sign-in endpoint. Check the URL in Server settings.",
            _ when (int)code >= 500 =>
                "The server could not complete sign in. Try again shortly.",
            _ => $"Sign in failed ({(int)code}). Try again.",
        };
    }

    private static bool Mentions(string message, string token) =>
        message.Contains(token, StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void GoToRegister() => _showRegister();

    [RelayCommand]
    private void GoToSettings() => _showSettings();

    private async Task LoadRegistrationSettingAsync()
    {
        try
        {
            // Both flags come from one response, so the subtitle and button text switch together.
            var result = await _services.ApiClient.GetRegistrationEnabledAsync();
            RegistrationEnabled = result.RegistrationEnabled;
            BootstrapRequired = result.BootstrapRequired;
        }
        catch
        {
            // On failure, registration is hidden rather than guessed.
            RegistrationEnabled = false;
            BootstrapRequired = false;
        }
    }

    private async Task LoadLogoAsync()
    {
        // With no cached config or a blank logo URL the method returns early and LogoImage keeps
        // its current value.
        var logoUrl = ResolveLogoUrl(
            _services.AuthService.SiteConfig?.LogoUrl);

        if (logoUrl == null)
            return;

        try
        {
            using var client = new HttpClient();
            // Caps the download at 10 seconds so a slow server cannot leave the load pending
            // indefinitely.
            client.Timeout = TimeSpan.FromSeconds(10);

            var bytes = await client.GetByteArrayAsync(logoUrl);

            await using var stream = new MemoryStream(bytes);

            // A download or decode failure goes to the catch, which clears the logo.
            var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);

            await Dispatcher.UIThread.InvokeAsync(() =>
                LogoImage = bitmap);
        }
        catch
        {
            // Any failure sets LogoImage to null on the UI thread, which turns HasLogo false.
            await Dispatcher.UIThread.InvokeAsync(() =>
                LogoImage = null);
        }
    }

    private string? ResolveLogoUrl(string? logoUrl)
    {
        if (string.IsNullOrWhiteSpace(logoUrl))
            return null;

        if (logoUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            logoUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return logoUrl;
        }

        return _services.AppSettings.BackendBaseUrl.TrimEnd('/') +
               "/" +
               logoUrl.TrimStart('/');
    }
}
