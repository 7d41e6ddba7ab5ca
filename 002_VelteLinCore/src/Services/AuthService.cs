using System.Net;
using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// The signed-in user: sign-in, registration, the session restored at start, the profile and the
/// site config. AuthStateChanged is raised when the user signs in, is restored or is signed out.
/// </summary>
public sealed class AuthService
{
    private readonly IApiClient _api;
    private readonly ITokenStore _tokenStore;

    public AuthService(IApiClient api, ITokenStore tokenStore)
    {
        _api = api;
        _tokenStore = tokenStore;
    }

    public event Action? AuthStateChanged;

    public MeResponse? CurrentUser { get; private set; }
    public SiteConfig? SiteConfig { get; set; }
    /// <summary>Why the start could not reach the server; shown on the sign-in screen.</summary>
    public string? StartupError { get; set; }
    public bool IsAuthenticated => !string.IsNullOrEmpty(_tokenStore.AccessToken);

    /// <summary>Loads the site config and, when tokens were stored, the user they belong to. A
    /// session the server no longer knows is cleared; a server that can't be reached throws and
    /// keeps the tokens for the next start.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        SiteConfig = await _api.GetSiteConfigAsync(cancellationToken);
        if (!IsAuthenticated)
            return;
        try
        {
            CurrentUser = await _api.GetMeAsync(cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _tokenStore.ClearAsync(cancellationToken);
            CurrentUser = null;
        }

        RaiseAuthStateChanged();
    }

    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var tokens = await _api.LoginAsync(new LoginRequest { Email = email, Password = password }, cancellationToken);
        await _tokenStore.SaveAsync(tokens.AccessToken, tokens.RefreshToken, cancellationToken);
        CurrentUser = await _api.GetMeAsync(cancellationToken);
        RaiseAuthStateChanged();
    }

    /// <summary>Creates the account; one that comes back active is signed in straight away,
    /// one waiting for an admin is not.</summary>
    public async Task<RegisterResponse> RegisterAsync(
        string email, string password, string displayName, string? inviteToken = null, CancellationToken cancellationToken = default)
    {
        var response = await _api.RegisterAsync(new RegisterRequest
        {
            Email = email,
            Password = password,
            DisplayName = displayName,
            InviteToken = inviteToken,
        }, cancellationToken);
        if (response.IsActive)
            await LoginAsync(email, password, cancellationToken);
        return response;
    }

    public Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default) =>
        _api.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword }, cancellationToken);

    public async Task UpdateProfileAsync(string? displayName, string? avatarPath, bool? listAutoExpandEnabled, CancellationToken cancellationToken = default) =>
        CurrentUser = await _api.UpdateMeAsync(new UpdateMeRequest
        {
            DisplayName = displayName,
            AvatarPath = avatarPath,
            ListAutoExpandEnabled = listAutoExpandEnabled,
        }, cancellationToken);

    /// <summary>Uploads the image as a file and makes that file the avatar.</summary>
    public async Task UploadAvatarAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var file = await _api.UploadFileAsync(filePath, cancellationToken: cancellationToken);
        await UpdateProfileAsync(null, file.Id, null, cancellationToken);
    }

    public async Task UpdateManualStatusAsync(string? status, CancellationToken cancellationToken = default) =>
        CurrentUser = await _api.UpdateStatusAsync(new UpdateStatusRequest { ManualStatus = status }, cancellationToken);

    public async Task SetActivityTrackingOptOutAsync(bool optOut, CancellationToken cancellationToken = default)
    {
        var response = await _api.SetActivityTrackingOptOutAsync(optOut, cancellationToken);
        if (CurrentUser is not null)
            CurrentUser.ActivityTrackingOptOut = response.OptOut;
    }

    public Task DeleteMyActivityDataAsync(CancellationToken cancellationToken = default) =>
        _api.DeleteMyActivityDataAsync(cancellationToken);

    /// <summary>Signs out on this device: the stored tokens are dropped and the user is
    /// gone.</summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await _tokenStore.ClearAsync(cancellationToken);
        CurrentUser = null;
        RaiseAuthStateChanged();
    }

    /// <summary>JwtAuthHandler gave up refreshing: the tokens are gone, so the user is signed
    /// out.</summary>
    public void HandleSessionExpired()
    {
        CurrentUser = null;
        RaiseAuthStateChanged();
    }

    public void RaiseAuthStateChanged() => AuthStateChanged?.Invoke();
}
