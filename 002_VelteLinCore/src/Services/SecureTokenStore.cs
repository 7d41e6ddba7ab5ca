using System.Text.Json;
using VelteLin.Core.Json;

namespace VelteLin.Core.Services;

/// <summary>
/// Keeps the tokens as JSON in the user's application-data folder (VelteLin/tokens.json), readable
/// by the user only where the file system has Unix permissions.
/// </summary>
public sealed class SecureTokenStore : ITokenStore
{
    private readonly string _path;

    public SecureTokenStore(string? appRoot = null)
    {
        _path = Path.Combine(
            appRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "VelteLin"),
            "tokens.json");
    }

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return;
        try
        {
            await using var stream = File.OpenRead(_path);
            var saved = await JsonSerializer.DeserializeAsync<StoredTokens>(stream, ApiJsonOptions.Default, cancellationToken);
            AccessToken = saved?.AccessToken;
            RefreshToken = saved?.RefreshToken;
        }
        catch (JsonException)
        {
            AccessToken = RefreshToken = null;
        }
    }

    public async Task SaveAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        await using var stream = new FileStream(_path, options);
        await JsonSerializer.SerializeAsync(stream, new StoredTokens(accessToken, refreshToken), ApiJsonOptions.Default, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        AccessToken = RefreshToken = null;
        File.Delete(_path);
        return Task.CompletedTask;
    }

    private sealed record StoredTokens(string? AccessToken, string? RefreshToken);
}
