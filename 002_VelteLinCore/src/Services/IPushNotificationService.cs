/*
 * Declares push support as a capability flag, an initialisation step and a device-token query; the
 * no-op implementation reports unsupported, completes initialisation at once and always returns a
 * null token.
 */
namespace VelteLin.Core.Services;

public interface IPushNotificationService
{
    bool IsSupported { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<string?> GetDeviceTokenAsync(CancellationToken cancellationToken = default);
}

public sealed class NullPushNotificationService : IPushNotificationService
{
    public bool IsSupported => false;

    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task<string?> GetDeviceTokenAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
