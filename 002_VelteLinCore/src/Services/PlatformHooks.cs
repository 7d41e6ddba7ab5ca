namespace VelteLin.Core.Services;

/// <summary>
/// Platform services the program's start hands to CreateAppServices (updates, OS notifications);
/// null where the platform has none.
/// </summary>
public static class PlatformHooks
{
    public static IAppUpdateService? AppUpdateService { get; set; }
    public static IOsNotificationService? OsNotifications { get; set; }
}

/// <summary>No updater on this platform: nothing to check, nothing to apply.</summary>
public sealed class NullAppUpdateService : IAppUpdateService
{
    public bool IsSupported => false;
    public string CurrentVersion { get; } = typeof(NullAppUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public string? PendingVersion => null;
    public bool IsUpdateReady => false;
    public bool IsChecking => false;
    public string? LastError => null;
    public event Action? StateChanged { add { } remove { } }
    public Task CheckAndDownloadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void ApplyAndRestart() { }
}

/// <summary>No OS notifications on this platform: permission is Unsupported and Show does
/// nothing.</summary>
public sealed class NullOsNotificationService : IOsNotificationService
{
    public bool IsSupported => false;
    public event Action<OsNotificationPayload>? NotificationClicked { add { } remove { } }
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<OsNotificationPermissionStatus> GetPermissionStatusAsync(CancellationToken cancellationToken = default) => Unsupported;
    public Task<OsNotificationPermissionStatus> RequestPermissionAsync(CancellationToken cancellationToken = default) => Unsupported;
    public Task<OsNotificationPermissionStatus> EnsurePermissionAsync(CancellationToken cancellationToken = default) => Unsupported;
    public Task OpenSystemSettingsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public bool Show(OsNotificationRequest request) => false;
    private static Task<OsNotificationPermissionStatus> Unsupported => Task.FromResult(OsNotificationPermissionStatus.Unsupported);
}
