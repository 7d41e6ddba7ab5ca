/*
 * Declares async clipboard text get and set with cancellation, plus a no-op implementation whose
 * set completes at once and discards the text and whose get always yields null.
 */
namespace VelteLin.Core.Services;

public interface IClipboardService
{
    Task SetTextAsync(string text, CancellationToken cancellationToken = default);
    Task<string?> GetTextAsync(CancellationToken cancellationToken = default);
}

public sealed class NullClipboardService : IClipboardService
{
    public Task SetTextAsync(string text, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task<string?> GetTextAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
