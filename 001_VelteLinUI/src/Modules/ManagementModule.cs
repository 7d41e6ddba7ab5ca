/*
 * Builds a "Paneller" nav group whose children and pages depend on shell feature checks. Three
 * combined flags each decide both whether a child nav item is listed and whether CreatePage will
 * build its page. With no host attached every flag is false, so the group has no children.
 * NavIdFor tells the production overview apart from other EpisodesListViewModel pages by its
 * IsProductionOverviewPage flag.
 */
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

public sealed class ManagementModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "management";

    /// <summary>
    /// Each flag is re-evaluated on every read, so nav items and page creation follow the current
    /// feature set rather than the one at attach time.
    /// </summary>
    private bool HasOverview => (_host?.HasFeature("project.production_overview") ?? false)
                             && (_host?.HasFeature("project.stops") ?? false)
                             && (_host?.HasFeature("project.list") ?? false);

    private bool HasDashboard => (_host?.HasFeature("projects") ?? false)
                              && (_host?.HasFeature("project.dashboard") ?? false);

    private bool HasDirector => (_host?.HasFeature("projects") ?? false)
                             && (_host?.HasFeature("project.list") ?? false);

    public override IReadOnlyList<ShellNavItem> NavItems =>
    [
        new("management", "Paneller", "ViewDashboardOutline", SortOrder: 75)
        {
            DisableWhenEmpty = true,
            Children = DashboardItems()
        }
    ];

    public override void Attach(IShellHost host) => _host = host;

    public override void Detach() => _host = null;

    private IReadOnlyList<ShellNavItem> DashboardItems()
    {
        var items = new List<ShellNavItem>();
        // For example, with "projects" and "project.list" on but "project.dashboard" off,
        // HasDirector holds and HasDashboard fails. Only the director item is listed, plus the
        // episodes item if "animation.episodes" is also on.
        if (HasDirector && _host!.HasFeature("animation.episodes"))
            items.Add(new ShellNavItem("episodes", "Episodes List", "PlaylistPlay", "project.list"));
        if (HasDashboard)
            items.Add(new ShellNavItem("manager-dashboard", "Proje Yöneticisi", "ViewDashboardOutline", "project.dashboard"));
        if (HasOverview)
            items.Add(new ShellNavItem("production-overview", "Üretim Genel Bakışı", "ChartTimelineVariant", "project.production_overview"));
        if (HasDirector)
            items.Add(new ShellNavItem("director-panel", "Yönetmen Paneli", "MovieOpenOutline", "project.list"));
        return items;
    }

    public override ViewModelBase? CreatePage(string navId)
    {
        // Each branch re-checks its flag, so a nav id whose feature has since been turned off
        // yields null. The property pattern also binds a non-null host for the lambdas to capture.
        if (navId == "director-panel" && HasDirector && _host is { } directorHost)
            return new DirectorPanelViewModel(directorHost.Services, directorHost.Dispatch);

        if (navId == "manager-dashboard" && HasDashboard && _host is { } dashboardHost)
            return new ManagerDashboardViewModel(
                dashboardHost.Services,
                request => dashboardHost.Dispatch("task.open", request with { ReturnNavId = "manager-dashboard" }),
                id => dashboardHost.Dispatch("meeting.open", id),
                () => dashboardHost.Dispatch("page.open", "calendar"),
                embedded: true);

        if (navId == "production-overview" && HasOverview && _host is { } host)
            return new EpisodesListViewModel(
                host.Services,
                openTaskBoard: (projectId, projectName, view) => host.Dispatch(
                    "task.open",
                    new OpenTaskBoardIntent(projectId, projectName, View: view, ReturnNavId: "production-overview")),
                openSceneBoard: (_, _) => { },
                openVideo: id => host.Dispatch("video.review", id))
            {
                IsProductionOverviewPage = true,
                ShowStatusPanel = true
            };

        return null;
    }

    public override string? NavIdFor(ViewModelBase page) => page switch
    {
        ManagerDashboardViewModel => "manager-dashboard",
        DirectorPanelViewModel => "director-panel",
        EpisodesListViewModel { IsProductionOverviewPage: true } => "production-overview",
        _ => null
    };
}
