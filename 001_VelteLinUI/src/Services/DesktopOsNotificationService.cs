using System.Diagnostics;
using System.Text.Json;
using VelteLin.Core.Services;

namespace VelteLin.UI.Services;

/// <summary>
/// Desktop OS notifications: Windows toasts through <see cref="WindowsToastNotifications"/>, and on
/// Linux the freedesktop notification service through the system's <c>notify-send</c> (libnotify),
/// when it is on the PATH. Elsewhere, or on Linux without notify-send, it reports itself
/// unsupported and shows nothing. Desktop systems ask no permission, so a supported service
/// reports Authorized.
/// </summary>
public sealed class DesktopOsNotificationService : IOsNotificationService
{
    private const string AppUserModelId = "VelteLin.Desktop";
    private readonly string? _notifySend = OperatingSystem.IsLinux() ? FindOnPath("notify-send") : null;

    public bool IsSupported => OperatingSystem.IsWindows() || _notifySend is not null;

    public event Action<OsNotificationPayload>? NotificationClicked;

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsToastNotifications.EnsureAppUserModelId(AppUserModelId);
            WindowsToastNotifications.SetActivatedCallback(json => RaiseClicked(Deserialize(json)));
        }

        return Task.CompletedTask;
    }

    public Task<OsNotificationPermissionStatus> GetPermissionStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(IsSupported ? OsNotificationPermissionStatus.Authorized : OsNotificationPermissionStatus.Unsupported);

    public Task<OsNotificationPermissionStatus> RequestPermissionAsync(CancellationToken cancellationToken = default) =>
        GetPermissionStatusAsync(cancellationToken);

    public Task<OsNotificationPermissionStatus> EnsurePermissionAsync(CancellationToken cancellationToken = default) =>
        GetPermissionStatusAsync(cancellationToken);

    public Task OpenSystemSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Linux desktops have no common settings address for notifications.
        if (OperatingSystem.IsWindows())
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true }); }
            catch { }
        }

        return Task.CompletedTask;
    }

    public bool Show(OsNotificationRequest request)
    {
        if (OperatingSystem.IsWindows())
        {
            return WindowsToastNotifications.Show(AppUserModelId, request.Title, request.Body, request.Tag ?? string.Empty,
                JsonSerializer.Serialize(request.Payload));
        }

        return _notifySend is not null && ShowWithNotifySend(_notifySend, request);
    }

    private bool ShowWithNotifySend(string notifySend, OsNotificationRequest request)
    {
        // --wait keeps notify-send running until the banner closes; it prints the action name when
        // the banner is clicked.
        var start = new ProcessStartInfo(notifySend)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var arg in new[] { "--app-name=VelteLin", "--wait", "--action=default=Open", request.Title, request.Body })
            start.ArgumentList.Add(arg);
        try
        {
            var process = Process.Start(start);
            if (process is null) return false;
            var payload = request.Payload;
            _ = Task.Run(async () =>
            {
                using (process)
                {
                    var output = await process.StandardOutput.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    if (output.Trim() == "default") RaiseClicked(payload);
                }
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void RaiseClicked(OsNotificationPayload? payload)
    {
        if (payload is not null) NotificationClicked?.Invoke(payload);
    }

    private static OsNotificationPayload? Deserialize(string json)
    {
        try { return JsonSerializer.Deserialize<OsNotificationPayload>(json); }
        catch { return null; }
    }

    private static string? FindOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
}
