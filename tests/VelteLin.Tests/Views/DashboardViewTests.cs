/*
 * Checks DashboardView for an artist with one task assigned by the admin and due today. It covers
 * the metric buttons, the overview row that opens the task board, and where the side column sits
 * in the grid at a wide and at a narrow window width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The home page, built in code by DashboardView, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class DashboardViewTests(StubFixture stub)
{
    [Fact]
    public Task An_assigned_task_shows_with_its_counters_opens_its_board_and_the_side_column_drops_below_when_narrow() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var admin = await stub.Server.AdminAsync();
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Pilot " + Tag() });
        await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project!.Id, Title = "Layout S03", AssigneeId = artist.AuthService.CurrentUser!.Id, DueDate = DateTime.Today.ToString("yyyy-MM-dd") });
        string? opened = null;
        var dashboard = new DashboardViewModel(artist, openTaskBoard: (id, _) => opened = id, initialize: true);
        await Until(() => !dashboard.IsLoading);
        var view = new DashboardView { DataContext = dashboard };
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var counters = view.GetVisualDescendants().OfType<MetricButton>().ToDictionary(m => m.Label, m => m.Value);
        // Counters are keyed by each MetricButton's label, and the single new task counts both as
        // a new assignment and as due today.
        Assert.Equal((1, 1), (counters["Yeni atamalar"], counters["Bugün teslim"]));
        var row = view.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("overview-row"));
        Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Layout S03");
        // Running the row's command calls the openTaskBoard callback, which records the project
        // id.
        row.Command!.Execute(row.CommandParameter);
        Assert.Equal(project.Id, opened);

        var side = view.GetVisualDescendants().OfType<StackPanel>().Single(p => p.Name == "SideColumn");
        Assert.Equal((1, 0), (Grid.GetColumn(side), Grid.GetRow(side)));
        // Narrowing the window from 1400 to 900 and running pending jobs moves the side column
        // from column 1 of row 0 to column 0 of row 1.
        window.Width = 900;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((0, 1), (Grid.GetColumn(side), Grid.GetRow(side)));
        window.Close();
        dashboard.StopRefresh();
    });
}
