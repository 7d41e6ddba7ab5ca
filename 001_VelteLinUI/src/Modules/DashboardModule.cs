/*
 * Builds a fresh dashboard page each time the "dashboard" nav id is requested. Every link on the
 * page is wired to a shell intent rather than to another module. The page never learns which
 * module handles channels, DMs, tasks, meetings or the planner, chat and notification pages; it
 * only names the intent or page id.
 */
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

public sealed class DashboardModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "dashboard";

    public override IReadOnlyList<ShellNavItem> NavItems =>
    [
        new("dashboard", "Ana sayfa", "HomeOutline")
    ];

    public override void Attach(IShellHost host) => _host = host;

    public override void Detach() => _host = null;

    public override ViewModelBase? CreatePage(string navId) =>
        navId == "dashboard" ? Dashboard() : null;

    public override string? NavIdFor(ViewModelBase page) =>
        page is DashboardViewModel ? "dashboard" : null;

    private DashboardViewModel Dashboard()
    {
        var host = _host ?? throw new InvalidOperationException("DashboardModule is not attached.");
        return new DashboardViewModel(
            host.Services,
            openChannel: id => host.Dispatch("channel.open", id),
            openDm: id => host.Dispatch("dm.open", id),
            openPlanner: () => host.Dispatch("page.open", "planner"),
            openChat: () => host.Dispatch("page.open", "chat"),
            openTaskBoard: (projectId, projectName) => host.Dispatch("task.open", new OpenTaskBoardIntent(projectId, projectName)),
            openMeeting: id => host.Dispatch("meeting.open", id),
            openNotifications: () => host.Dispatch("page.open", "notifications"),
            initialize: true,
            openCalendarTask: (projectId, projectName, taskId) => host.Dispatch(
                "task.open", new OpenTaskBoardIntent(projectId, projectName, taskId, null, "dashboard")));
    }
}
