using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

/// <summary>
/// The projects feature: the project / episode list, the planner dashboard, the task and scene boards, plus the
/// scenario editor target.
///
/// One sidebar entry, "Proje Yönetimi", whose children are the project list (only for accounts without episodes),
/// "Episodes" (the <b>planner</b>) and "Calendar".
/// </summary>
public sealed class ProjectsModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "projects";
    public override IReadOnlyList<string> FeatureKeys => ["projects"];

    /// <remarks>
    /// An account with episodes reaches its list through the planner, so the list child is left out; any other
    /// account gets the "Projects" child above "Episodes" and "Calendar".
    /// </remarks>
    public override IReadOnlyList<ShellNavItem> NavItems
    {
        get
        {
            // The list child is left out when the account has episodes, so a ProjectsListViewModel
            // page is only reachable for accounts without them.
            ShellNavItem board = new("projects", "Proje Yönetimi", "FolderMultipleOutline", "projects", 40)
            {
                Children =
                [
                    .. HasEpisodes ? [] : new[] { new ShellNavItem("episodes", ProjectListLabel, "PlaylistPlay", "project.list", 10) },
                    new ShellNavItem("planner", "Episodes", "ViewDashboardOutline", "animation.episodes", 20),
                    new ShellNavItem("calendar", "Calendar", "CalendarMonthOutline", "workspace.calendar", 30),
                ],
            };

            return [board];
        }
    }

    public override void Attach(IShellHost host)
    {
        _host = host;

        // other modules open a project task board by id through this intent.
        host.OnIntent("task.open", arg =>
        {
            // The intent handler stays registered after Detach, so it checks the feature again on
            // every dispatch.
            if (!host.HasFeature("projects"))
            {
                return;
            }

            if (arg is OpenTaskBoardIntent request)
            {
                OpenTaskBoard(request.ProjectId, request.ProjectName, request.View,
                    request.ReturnNavId is { } returnNav ? () => { host.Dispatch("page.open", returnNav); return Task.CompletedTask; } : null,
                    request.TaskId);
            }
            else if (arg is string projectId && projectId.Length > 0)
            {
                OpenTaskBoard(projectId, null);
            }
        });
    }

    public override void Detach() => _host = null;

    /// <summary>
    /// Only "episodes" and "planner" build pages here; "calendar" and the parent "projects" id
    /// return null from this module.
    /// </summary>
    public override ViewModelBase? CreatePage(string navId) => navId switch
    {
        "episodes" => ProjectList(),
        "planner" => Planner(),
        _ => null,
    };

    public override string? NavIdFor(ViewModelBase page) => page switch
    {
        EpisodesListViewModel { IsProductionOverviewPage: true } => null,
        EpisodesListViewModel or ProjectsListViewModel => "episodes",
        EpisodesViewModel => "planner",
        _ => null,
    };

    // ----- the two entries -------------------------------------------------------------------------------

    /// <summary>"Episodes List" when the account has episodes, otherwise the original "Projects".</summary>
    private string ProjectListLabel => HasEpisodes ? "Episodes List" : "Projects";

    /// <summary>True when the logged-in account has the episodes feature.</summary>
    private bool HasEpisodes => _host?.HasFeature("animation.episodes") ?? false;

    /// <summary>The project list — episodes for accounts that have them, plain projects otherwise.</summary>
    private ViewModelBase ProjectList()
    {
        var host = Host();
        return HasEpisodes
            ? new EpisodesListViewModel(host.Services,
                (projectId, projectName, initialView) => OpenTaskBoard(projectId, projectName, initialView, () => ShowPlannerAsync()),
                ScenarioBoard,
                openScenario: OpenScenario,
                openVideo: id => host.Dispatch("video.review", id))
            : new ProjectsListViewModel(host.Services,
                openTaskBoard: (projectId, projectName, initialView) => OpenTaskBoard(projectId, projectName, initialView, () => ShowPlannerAsync()));

        void ScenarioBoard(string projectId, string projectName) =>
            OpenSceneBoard(projectId, projectName, () => ShowPlannerAsync());
    }

    /// <summary>The planner dashboard.</summary>
    private EpisodesViewModel Planner()
    {
        var host = Host();
        return new EpisodesViewModel(host.Services,
            openBoard: (projectId, projectName) => OpenTaskBoard(projectId, projectName, initialView: null, goBack: () => ShowPlannerAsync()),
            openScenarios: (projectId, projectName) => OpenSceneBoard(projectId, projectName, () => ShowPlannerAsync()),
            onOpenScenario: OpenScenario);
    }

    /// <summary>
    /// Navigation takes a factory, so each return builds a fresh page instead of reusing an old
    /// instance.
    /// </summary>
    private Task ShowProjectListAsync() => Host().NavigateAsync(ProjectList);

    private Task ShowPlannerAsync() => Host().NavigateAsync(Planner);

    /// <remarks><paramref name="goBack"/> is where the board's back arrow returns; without it, the project list.
    /// <paramref name="initialTaskId"/> is the task the board opens on.</remarks>
    private void OpenTaskBoard(string projectId, string? projectName, string? initialView = null, Func<Task>? goBack = null, string? initialTaskId = null)
    {
        var host = Host();
        _ = host.NavigateAsync(() =>
            new TaskBoardViewModel(host.Services, projectId, projectName,
                goBack: () => (goBack ?? ShowProjectListAsync)(),
                openChannel: id => host.Dispatch("channel.open", id),
                openScenario: OpenScenario,
                openAsset: id => host.Dispatch("file.open", id),
                openVideoReview: id => host.Dispatch("video.review", id),
                initialView, initialTaskId));
    }

    /// <param name="goBack">Where the Canva board's back arrow returns; without it, the project list.</param>
    private void OpenSceneBoard(string projectId, string projectName, Func<Task>? goBack = null)
    {
        var host = Host();
        _ = host.NavigateAsync(() =>
            new SceneBoardViewModel(host.Services, projectId, projectName,
                onBack: () => (goBack ?? ShowProjectListAsync)()));
    }

    private void OpenScenario(string fileId)
    {
        var host = Host();
        // The scenario editor always returns to the project list, whichever page opened it.
        _ = host.NavigateAsync(() =>
            new ScenarioEditorViewModel(host.Services, fileId, onBack: () => ShowProjectListAsync()));
    }

    /// <summary>
    /// Every navigation helper throws if it runs before Attach or after Detach.
    /// </summary>
    private IShellHost Host() => _host ?? throw new InvalidOperationException("ProjectsModule is not attached.");
}
