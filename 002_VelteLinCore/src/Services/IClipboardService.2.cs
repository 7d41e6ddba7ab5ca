namespace VelteLin.Core.Services;

public interface IClipboardService
{
    Task SetTextAsync(string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the clipboard holds no text.
    /// </summary>
    Task<string?> GetTextAsync(CancellationToken cancellationToken = default);
}
