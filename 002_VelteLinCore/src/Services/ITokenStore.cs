namespace VelteLin.Core.Services;

/// <summary>The signed-in session's tokens. Null tokens mean signed out.</summary>
public interface ITokenStore
{
    string? AccessToken { get; }
    string? RefreshToken { get; }
    Task LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
