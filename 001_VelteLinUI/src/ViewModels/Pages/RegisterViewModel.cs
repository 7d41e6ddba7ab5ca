/*
 * Backs a sign-up form. The constructor fills in the site name and any invite token, then starts
 * an unawaited query asking whether registration is open and whether the server still needs its
 * first admin. The bootstrap flag drives the subtitle, the invite-field visibility and the
 * completion text, so its change hook re-raises those computed properties. The password visibility
 * flag does the same for the mask character and the toggle label. The register command trims the
 * inputs and sends them through the auth service; failures end up in ErrorMessage.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;

namespace VelteLin.UI.ViewModels.Pages;

public partial class RegisterViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action _showLogin;

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _inviteToken = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _registrationComplete;
    [ObservableProperty] private bool _bootstrapRequired;
    [ObservableProperty] private string _siteName = "Zallelor";
    [ObservableProperty] private bool _isPasswordVisible;

    public char PasswordChar => IsPasswordVisible ? '\0' : '•';

    public string PasswordRevealLabel => IsPasswordVisible ? "Hide password" : "Show password";

    public string SubtitleText =>
        BootstrapRequired ? "First account becomes the workspace admin" : "Create your account";

    public bool ShowInviteToken => !BootstrapRequired;

    public string CompletionMessage => BootstrapRequired
        ? "Admin account created. Signing you in…"
        : "Registration complete. You can sign in now after an admin activates your account.";

    public RegisterViewModel(AppServices services, Action showLogin, string? inviteToken = null)
    {
        _services = services;
        _showLogin = showLogin;
        // Falls back to the same default as the field when either the site config or its name is
        // null.
        SiteName = services.AuthService.SiteConfig?.SiteName ?? "Zallelor";
        InviteToken = inviteToken ?? string.Empty;
        _ = LoadBootstrapStateAsync();
    }

    /// <summary>
    /// The toolkit calls this partial hook whenever BootstrapRequired changes. The three computed
    /// properties read that flag but have no notifications of their own, so bound views would keep
    /// stale text without these calls.
    /// </summary>
    partial void OnBootstrapRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(SubtitleText));
        OnPropertyChanged(nameof(ShowInviteToken));
        OnPropertyChanged(nameof(CompletionMessage));
    }

    partial void OnIsPasswordVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PasswordChar));
        OnPropertyChanged(nameof(PasswordRevealLabel));
    }

    /// <summary>Toggles between masked and plain password entry.</summary>
    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    /// <summary>
    /// Creates a new account with email, display name, password, and optional invite token.
    /// </summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        // Ignores repeat invocations while a request is in flight. The finally block resets IsBusy
        // on every path, including failures.
        if (IsBusy) return;
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            var response = await _services.AuthService.RegisterAsync(
                Email.Trim(),
                Password,
                DisplayName.Trim(),
                string.IsNullOrWhiteSpace(InviteToken) ? null : InviteToken.Trim());

            // RegistrationComplete is set only for an account that comes back inactive. For an
            // active account this method neither sets it nor navigates.
            if (!response.IsActive)
                RegistrationComplete = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Returns to the sign-in screen.</summary>
    [RelayCommand]
    private void GoToLogin() => _showLogin();

    /// <summary>Loads server bootstrap/registration state before display.</summary>
    private async Task LoadBootstrapStateAsync()
    {
        try
        {
            var info = await _services.ApiClient.GetRegistrationEnabledAsync();
            BootstrapRequired = info.BootstrapRequired;
            // A disabled registration only produces a message here; RegisterAsync does not check
            // this state and clears ErrorMessage when it runs.
            if (!info.RegistrationEnabled)
                ErrorMessage = "Registration is currently disabled.";
        }
        catch
        {
            // Any failure of the query falls back to normal mode, which keeps the invite token
            // field shown and leaves ErrorMessage untouched.
            BootstrapRequired = false;
        }
    }
}
