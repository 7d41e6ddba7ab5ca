using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;

namespace VelteLin.UI.Modules;

/// <summary>
/// The notifications feature: the bell inbox dock in the chrome plus the "Gelen kutusu" page, and the bell-row /
/// inbox-card click → jump-target mapping (pending registrations → admin, mentions → the channel, otherwise the
/// referenced project/task).
/// </summary>
public sealed class NotificationsModule : ShellModule
{
    private IShellHost? _host;
    private NotificationDockViewModel? _dock;

    public override string Key => "notifications";

    public override IReadOnlyList<ShellNavItem> NavItems =>
        [new("notifications", "Gelen kutusu", "InboxOutline", SortOrder: 10)];

    /// <summary>
    /// The dock only exists between Attach and Detach, so before Attach or after Detach the module
    /// contributes no bell chrome.
    /// </summary>
    public override IReadOnlyList<ShellChrome> Chrome => _dock is null
        ? []
        : [new(ChromeSlot.BottomDock, _dock, View: () => new NotificationDockView())];

    public override ViewModelBase? CreatePage(string navId)
    {
        if (navId != "notifications" || _dock is null)
        {
            return null;
        }

        // Closing the panel first keeps the dock and the inbox page from showing the same list at
        // once; the refresh is fire-and-forget, so the page can open on the previous contents.
        _dock.IsPanelOpen = false;                   // opening the page closes the dock panel
        _ = _dock.RefreshAsync();                    // and refreshes
        return new InboxViewModel(_dock);
    }

    public override string? NavIdFor(ViewModelBase page) => page is InboxViewModel ? "notifications" : null;

    public override void Attach(IShellHost host)
    {
        _host = host;
        _dock = new NotificationDockViewModel(
            host.Services,
            navigate: OpenTarget,
            openSettings: () => host.Dispatch("page.open", "settings"),
            viewAll: () => host.Dispatch("page.open", "notifications"));
        // The first load is fire-and-forget, so live notifications can arrive before it completes
        // and are handled by IngestLiveNotification.
        _ = _dock.RefreshAsync();
        // Detach removes this handler through the stored host, so Detach must run before _host is
        // cleared, or the event keeps this module alive.
        host.Services.UserEvents.NotificationReceived += OnLiveNotification;
    }

    public override void Detach()
    {
        if (_host is not null)
        {
            _host.Services.UserEvents.NotificationReceived -= OnLiveNotification;
        }

        _dock = null;
        _host = null;
    }

    /// <summary>
    /// A live event after Detach finds a null dock and is dropped.
    /// </summary>
    private void OnLiveNotification(UserEventNotification evt) => _dock?.IngestLiveNotification(evt);

    private void OpenTarget(Notification notification)
    {
        var host = _host;
        if (host is null)
        {
            return;
        }

        // The order of checks sets precedence: admin kinds win, a mention without a channel id
        // falls through to the project, and anything without a project lands on the dashboard.
        if (Is(notification.Kind, "pending_registration") || Is(notification.Kind, "contact_form"))
        {
            host.Dispatch("page.open", "admin");
        }
        else if (Is(notification.Kind, "mention") && !string.IsNullOrWhiteSpace(notification.ChannelId))
        {
            host.Dispatch("channel.open", notification.ChannelId!);
        }
        else if (!string.IsNullOrWhiteSpace(notification.ProjectId))
        {
            // the "projects" module listens for this intent and navigates to its task board; scene notifications start on the Canva tab.
            host.Dispatch("task.open", new OpenTaskBoardIntent(
                notification.ProjectId!, null, notification.TaskId,
                notification.Kind.StartsWith("scene_") ? "canva" : null));
        }
        else
        {
            host.Dispatch("page.open", "dashboard");
        }
    }

    /// <summary>
    /// Kinds compare without regard to case, but the "scene_" prefix check uses the default
    /// culture-sensitive, case-sensitive comparison.
    /// </summary>
    private static bool Is(string? kind, string expected) =>
        string.Equals(kind, expected, StringComparison.OrdinalIgnoreCase);
}
