/*
 * Opening a URI reports success as a bool; the no-op launcher opens nothing and always returns
 * false.
 */
namespace VelteLin.Core.Services;

public interface IUriLauncher
{
    Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default);
}

public sealed class NullUriLauncher : IUriLauncher
{
    public Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
