/*
 * Contract for app self-update: check for and download a pending version, expose state with a
 * change event, then apply and restart.
 */
namespace VelteLin.Core.Services;

public interface IAppUpdateService
{
    bool IsSupported { get; }
    string CurrentVersion { get; }
    string? PendingVersion { get; }
    bool IsUpdateReady { get; }
    bool IsChecking { get; }
    string? LastError { get; }
    event Action? StateChanged;

    Task CheckAndDownloadAsync(CancellationToken cancellationToken = default);
    void ApplyAndRestart();
}
