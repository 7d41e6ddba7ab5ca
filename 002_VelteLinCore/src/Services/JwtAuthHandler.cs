using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// Adds the access token to every request that has no Authorization header. When a call answers
/// 401 it refreshes the tokens once through /api/auth/refresh and sends the call again; when the
/// refresh is refused the tokens are cleared and SessionExpired is raised.
/// </summary>
public sealed class JwtAuthHandler : DelegatingHandler
{
    private readonly ITokenStore _tokenStore;
    private readonly IAppSettings _appSettings;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public JwtAuthHandler(ITokenStore tokenStore, IAppSettings appSettings)
    {
        _tokenStore = tokenStore;
        _appSettings = appSettings;
    }

    public event Action? SessionExpired;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sentToken = _tokenStore.AccessToken;
        var ownHeader = request.Headers.Authorization is not null;
        if (!ownHeader && sentToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sentToken);

        var response = await base.SendAsync(request, cancellationToken);
        // Sign-in, registration and refresh answer 401 for wrong credentials; those are not retried.
        if (response.StatusCode != HttpStatusCode.Unauthorized || ownHeader || sentToken is null ||
            request.RequestUri?.AbsolutePath is { } path &&
            (path.EndsWith("/auth/login", StringComparison.Ordinal) || path.EndsWith("/auth/register", StringComparison.Ordinal) || path.EndsWith("/auth/refresh", StringComparison.Ordinal)))
        {
            return response;
        }

        if (!await RefreshAccessTokenAsync(sentToken, cancellationToken))
            return response;

        // The same request object can't be sent twice, so a copy goes out with the new token; its
        // content is the same object, which the framework doesn't dispose after sending.
        response.Dispose();
        using var retry = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content, Version = request.Version };
        foreach (var header in request.Headers)
            retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokenStore.AccessToken);
        return await base.SendAsync(retry, cancellationToken);
    }

    /// <summary>Gets new tokens with the stored refresh token. False when there is none or the
    /// server refuses it (the session is then over).</summary>
    public Task<bool> RefreshAccessTokenAsync(CancellationToken cancellationToken = default) =>
        RefreshAccessTokenAsync(_tokenStore.AccessToken, cancellationToken);

    private async Task<bool> RefreshAccessTokenAsync(string? staleToken, CancellationToken cancellationToken)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Another caller refreshed while this one waited: its token is the fresh one.
            if (_tokenStore.AccessToken is { } current && current != staleToken)
                return true;
            if (string.IsNullOrEmpty(_tokenStore.RefreshToken))
                return false;

            using var refresh = new HttpRequestMessage(HttpMethod.Post, _appSettings.BackendBaseUrl.TrimEnd('/') + "/api/auth/refresh")
            {
                Content = JsonContent.Create(new RefreshRequest { RefreshToken = _tokenStore.RefreshToken }, options: ApiJsonOptions.Default),
            };
            using var response = await base.SendAsync(refresh, cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest)
            {
                await _tokenStore.ClearAsync(cancellationToken);
                SessionExpired?.Invoke();
                return false;
            }

            response.EnsureSuccessStatusCode();
            var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(ApiJsonOptions.Default, cancellationToken);
            if (tokens is null || string.IsNullOrEmpty(tokens.AccessToken))
                return false;
            await _tokenStore.SaveAsync(tokens.AccessToken, string.IsNullOrEmpty(tokens.RefreshToken) ? _tokenStore.RefreshToken! : tokens.RefreshToken, cancellationToken);
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
