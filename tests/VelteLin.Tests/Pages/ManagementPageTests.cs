/*
 * Checks the manager dashboard and the director panel over one stored project set up by
 * StoredProjectAsync. That helper creates a department and makes it the active one in
 * DepartmentContext. It then adds three tasks: one due two days ago, one due today and one due in
 * three days. The first two are assigned to the admin and the last is left unassigned. Each test
 * reads the counts and rows the view model derives from those tasks, runs a row's command and
 * checks the intent it produces.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.Modules;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The management panels as ManagementModule creates them, against the stand-in.</summary>
[Collection("stub")]
public sealed class ManagementPageTests(StubFixture stub)
{
    /// <summary>The admin in a new department holding one project with an overdue, a due-today
    /// and an unassigned task.</summary>
    internal static async Task<(AppServices Admin, Project Project, ProjectTask Overdue)> StoredProjectAsync(StubServerHost server)
    {
        var admin = await server.AdminAsync();
        var tag = PageTestKit.Tag();
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Animasyon {tag}", Code = tag }))!;
        // Refreshing first loads a department list that includes the one just created, so it can
        // then be selected.
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(department.Id);
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Bölüm {tag}", DepartmentId = department.Id }))!;
        var me = admin.AuthService.CurrentUser!.Id;
        // Day gives the date offset from today in yyyy-MM-dd, the form DueDate takes; Day(-2) is
        // two days ago.
        string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");
        var overdue = await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project.Id, Title = "Layout", AssigneeId = me, DueDate = Day(-2) });
        await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project.Id, Title = "Renk", AssigneeId = me, DueDate = Day(0) });
        await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project.Id, Title = "Kurgu", DueDate = Day(3) });
        return (admin, project, overdue);
    }

    [Fact]
    public Task The_manager_dashboard_counts_a_stored_projects_tasks_and_opens_the_overdue_one() => HeadlessUi.RunAsync(async () =>
    {
        var (admin, project, overdue) = await StoredProjectAsync(stub.Server);
        var opened = new List<OpenTaskBoardIntent>();
        var dashboard = new ManagerDashboardViewModel(admin, opened.Add, _ => { }, () => { }, embedded: true);
        await PageTestKit.Until(() => dashboard.Projects.Any(p => p.Id == project.Id) && !dashboard.IsLoading);
        dashboard.SelectedProject = dashboard.Projects.Single(p => p.Id == project.Id);

        // Layout is the overdue task, Renk is due today and Kurgu is unassigned, each counted
        // once. None is done, so CompletedCount is 0.
        Assert.Equal((1, 1, 1, 2, 0), (dashboard.OverdueCount, dashboard.DueTodayCount, dashboard.UnassignedCount, dashboard.RiskCount, dashboard.CompletedCount));
        var row = Assert.Single(dashboard.Attention);
        // Under the default filter only the overdue task is listed, with its project and assignee
        // in the subtitle and marked as danger.
        Assert.Equal(("Layout", $"{project.Name} · Admin", "2 gün gecikmiş", true), (row.Title, row.Subtitle, row.Badge, row.IsDanger));
        row.Command.Execute(null);
        // Running the row's command hands the board an intent naming the project and the overdue
        // task.
        Assert.Equal(new OpenTaskBoardIntent(project.Id, project.Name, overdue.Id), Assert.Single(opened));
        var schedule = Assert.Single(dashboard.Schedule);
        Assert.Equal(("+2 gün", "1 geciken / 3 tarihli açık görev", 7), (schedule.Label, schedule.Detail, schedule.Maximum));
        Assert.Equal(("Admin", "2 açık görev · 1 gecikmiş · 0 duran"), (Assert.Single(dashboard.Team).Title, dashboard.Team[0].Subtitle));

        // The unassigned filter switches Attention to Kurgu, the one task with no assignee.
        dashboard.SetFilterCommand.Execute("unassigned");
        Assert.Equal(["Kurgu"], dashboard.Attention.Select(r => r.Title));
        await dashboard.DisposeAsync();
    });

    [Fact]
    public Task The_director_panel_lists_a_stored_projects_risks_and_deliveries_and_opens_the_risky_task() => HeadlessUi.RunAsync(async () =>
    {
        var (admin, project, overdue) = await StoredProjectAsync(stub.Server);
        var dispatched = new List<(string Intent, object? Argument)>();
        var panel = new DirectorPanelViewModel(admin, (intent, argument) => dispatched.Add((intent, argument)));
        // InitialLoad is awaited directly instead of polled, so the checks run after the panel's
        // first load.
        await panel.InitialLoad;

        Assert.Equal(("", false), (panel.ErrorMessage, panel.IsBusy));
        // Only the stored project follows the all-projects entry, since the active department
        // holds nothing else.
        Assert.Equal(["Tüm projeler", project.Name], panel.Projects.Select(p => p.Name));
        string Rows(string key) => string.Join(", ", panel.Groups.Single(g => g.Key == key).Items.Select(r => $"{r.Title} ({r.Subtitle})"));
        Assert.Equal($"Layout ({project.Name} · Admin)", Rows("risks"));
        // Both tasks that are not overdue count as upcoming. The unassigned Kurgu has no assignee
        // part in its subtitle.
        Assert.Equal($"Renk ({project.Name} · Admin), Kurgu ({project.Name})", Rows("upcoming"));
        Assert.Equal(("", "Bekleyen onay yok."), (Rows("approvals"), panel.Groups.Single(g => g.Key == "approvals").EmptyText));

        panel.Groups.Single(g => g.Key == "risks").Items[0].Command.Execute(null);
        // The risky row dispatches task.open with the project, the task id and the source name
        // director-panel.
        Assert.Equal(("task.open", new OpenTaskBoardIntent(project.Id, project.Name, overdue.Id, null, "director-panel")), Assert.Single(dispatched));
        await panel.DisposeAsync();
    });
}
