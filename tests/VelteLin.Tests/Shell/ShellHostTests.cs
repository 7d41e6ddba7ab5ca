/*
 * Builds MainShellViewModel on an admin or member session with a chosen active department. It
 * checks how the shell routes nav ids and intents to module pages and how it gates modules by
 * department features and admin rights. It also covers signing out and the supervision profile
 * panel. ShellAsync stores the department id in settings before constructing the shell and waits
 * for the dashboard, which every test starts from. DepartmentAsync enables only the feature keys
 * it is given, so each test controls which modules attach.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Shell;

/// <summary>The shell host's rules, through the real modules of ShellModuleCatalog.</summary>
[Collection("stub")]
public sealed class ShellHostTests(StubFixture stub)
{
    /// <summary>
    /// These feature keys are enabled on the routing test's department; with all of them on, every
    /// nav id in that test's table must be present.
    /// </summary>
    private static readonly string[] AllFeatures =
        ["projects", "project.list", "project.dashboard", "project.production_overview", "project.stops", "animation.episodes", "workspace.calendar", "meetings"];

    private static async Task<MainShellViewModel> ShellAsync(AppServices services, string departmentId)
    {
        // The department id is stored before the shell is constructed, so the new shell starts in
        // that department.
        services.AppSettings.ActiveDepartmentId = departmentId;
        var shell = new MainShellViewModel(services);
        await Until(() => shell.CurrentPage is DashboardViewModel);
        return shell;
    }

    private static async Task<Department> DepartmentAsync(AppServices admin, params string[] features) =>
        (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = "Dept " + Tag(), Code = Tag(), EnabledFeatures = [.. features] }))!;

    [Fact]
    public Task Each_nav_id_opens_its_modules_page_and_an_intent_reaches_its_module() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin, AllFeatures);
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Pilot " + Tag(), DepartmentId = department.Id });
        await using var shell = await ShellAsync(admin, department.Id);

        // Maps each nav id to the page type it must open; production-overview and episodes both
        // land on EpisodesListViewModel.
        var expected = new Dictionary<string, Type>
        {
            ["dashboard"] = typeof(DashboardViewModel),
            ["notifications"] = typeof(InboxViewModel),
            ["files"] = typeof(FileExplorerViewModel),
            ["episodes"] = typeof(EpisodesListViewModel),
            ["planner"] = typeof(EpisodesViewModel),
            ["calendar"] = typeof(CalendarViewModel),
            ["meetings"] = typeof(MeetingsViewModel),
            ["manager-dashboard"] = typeof(ManagerDashboardViewModel),
            ["production-overview"] = typeof(EpisodesListViewModel),
            ["director-panel"] = typeof(DirectorPanelViewModel),
            ["admin"] = typeof(AdminViewModel),
            ["settings"] = typeof(SettingsViewModel),
        };
        // Converts the nav view models to ShellNavItem records through Nav so that
        // ShellNavTree.Ids can include nested children; an id found only under a parent still
        // counts.
        var navIds = ShellNavTree.Ids(shell.NavItems.Select(Nav)).ToList();
        foreach (var (navId, pageType) in expected)
        {
            Assert.Contains(navId, navIds);
            // The page may be built asynchronously, so the test waits for the expected type and
            // then checks that ActiveNavId followed.
            shell.Dispatch(ShellIntents.PageOpen, navId);
            await Until(() => shell.CurrentPage?.GetType() == pageType);
            Assert.Equal(navId, shell.ActiveNavId);
        }

        // A TaskOpen intent carrying the project must open a task board bound to that project's
        // id.
        shell.Dispatch(ShellIntents.TaskOpen, new OpenTaskBoardIntent(project.Id, project.Name));
        await Until(() => shell.CurrentPage is TaskBoardViewModel);
        Assert.Equal(project.Id, ((TaskBoardViewModel)shell.CurrentPage!).ProjectId);
    });

    [Fact]
    public Task A_module_whose_feature_the_department_lacks_is_not_attached_until_a_department_has_it() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var plain = await DepartmentAsync(admin);
        var withMeetings = await DepartmentAsync(admin, "meetings");
        await using var shell = await ShellAsync(admin, plain.Id);

        // With no features enabled, meetings is missing from the nav. Both a PageOpen for it and a
        // MeetingOpen intent leave the dashboard in place.
        Assert.DoesNotContain("meetings", shell.NavItems.Select(n => n.Id));
        shell.Dispatch(ShellIntents.PageOpen, "meetings");
        shell.Dispatch(ShellIntents.MeetingOpen, null);
        Assert.IsType<DashboardViewModel>(shell.CurrentPage);

        // Selecting a department that has meetings attaches the module on the same shell, so the
        // nav gains it and PageOpen now works.
        await admin.DepartmentContext.SelectAsync(withMeetings.Id);
        Assert.Contains("meetings", shell.NavItems.Select(n => n.Id));
        shell.Dispatch(ShellIntents.PageOpen, "meetings");
        await Until(() => shell.CurrentPage is MeetingsViewModel);
    });

    [Fact]
    public Task Only_admins_get_the_admin_panel() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin);
        var member = await stub.Server.NewUserAsync("Member " + Tag());
        // HasAdminAccess is true for the admin, false for a newly registered member and false for
        // a null user.
        Assert.True(MainShellViewModel.HasAdminAccess(admin.AuthService.CurrentUser));
        Assert.False(MainShellViewModel.HasAdminAccess(member.AuthService.CurrentUser));
        Assert.False(MainShellViewModel.HasAdminAccess(null));

        await using var shell = await ShellAsync(member, department.Id);
        // A member asking for the admin page stays on the dashboard and is shown a toast instead.
        shell.Dispatch(ShellIntents.PageOpen, "admin");
        Assert.IsType<DashboardViewModel>(shell.CurrentPage);
        Assert.Equal("Admin access required.", shell.ToastMessage);
    });

    [Fact]
    public Task Signing_out_drops_the_session() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin);
        await using var shell = await ShellAsync(admin, department.Id);

        // The logout takes effect asynchronously, so the test waits until the auth service reports
        // signed out and then checks that the current user is cleared.
        shell.Dispatch(ShellIntents.SessionLogout);
        await Until(() => !admin.AuthService.IsAuthenticated);
        Assert.Null(admin.AuthService.CurrentUser);
    });

    [Fact]
    public Task A_supervision_profile_opened_from_the_directory_shows_in_the_shell_with_the_persons_late_task() => HeadlessUi.RunAsync(async () =>
    {
        var ece = await stub.Server.NewUserAsync("Ece " + Tag());
        var eceId = ece.AuthService.CurrentUser!.Id;
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin, "projects");
        // The second user becomes a department member and is assigned a task due two days before
        // today, which is what the profile must count as late.
        await admin.ApiClient.AdminSetDepartmentMembersAsync(department.Id, new SetDepartmentMembersRequest
        {
            UserIds = [admin.AuthService.CurrentUser!.Id, eceId],
        });
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Pilot " + Tag(), DepartmentId = department.Id });
        await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest
        {
            ProjectId = project.Id, Title = "Layout", AssigneeId = eceId, DueDate = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"),
        });
        await using var shell = await ShellAsync(admin, department.Id);

        // The shared user directory resolves the member. Opening the supervision profile from it
        // must fill the shell's own SupervisionProfile, holding the same person instance.
        var directory = UserDirectory.Shared(admin);
        await directory.EnsureLoadedAsync();
        var person = directory.Resolve(eceId, null);
        Assert.True(person.CanViewSupervision);
        await person.OpenSupervisionProfileCommand.ExecuteAsync(null);

        var profile = shell.SupervisionProfile;
        Assert.True(profile.IsVisible);
        Assert.Same(person, profile.Person);
        await Until(() => profile.HasProfile);
        Assert.Null(profile.ErrorMessage);
        // One overdue task gives the label "1 Gecikmiş", and the open task list holds just the
        // task titled Layout.
        Assert.Equal("1 Gecikmiş", profile.LateLabel);
        Assert.Equal(["Layout"], profile.OpenTasks.Select(t => t.Title));
        profile.CloseCommand.Execute(null);
        Assert.False(profile.IsVisible);
    });

    /// <summary>
    /// Recursively copies a nav view model and all its children into ShellNavItem records, keeping
    /// id, label and icon.
    /// </summary>
    private static ShellNavItem Nav(ShellNavItemViewModel item) =>
        new(item.Id, item.Label, item.Icon) { Children = [.. item.Children.Select(Nav)] };
}
