/*
 * Contract for operating-system notifications: initialize, query, request or ensure permission,
 * open system settings, and show a notification with a bool result. Clicks come back through
 * NotificationClicked with their payload.
 */
namespace VelteLin.Core.Services;

public interface IOsNotificationService
{
    bool IsSupported { get; }
    event Action<OsNotificationPayload>? NotificationClicked;
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<OsNotificationPermissionStatus> GetPermissionStatusAsync(CancellationToken cancellationToken = default);
    Task<OsNotificationPermissionStatus> RequestPermissionAsync(CancellationToken cancellationToken = default);
    Task<OsNotificationPermissionStatus> EnsurePermissionAsync(CancellationToken cancellationToken = default);
    Task OpenSystemSettingsAsync(CancellationToken cancellationToken = default);
    bool Show(OsNotificationRequest request);
}
