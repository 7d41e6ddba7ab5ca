/*
 * Headless UI test that creates a project, a member and a task through the admin API client, then
 * shows the task board view on that project. It selects the task so the detail pane lists assignee
 * chips, then clicks the member's chip. It checks both the board's chip state and the task as the
 * server returns it, so the click must reach the API.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The task board's detail pane, built partly in code, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class TaskDetailViewTests(StubFixture stub)
{
    [Fact]
    public Task Clicking_a_members_chip_assigns_the_task_to_them() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var artistId = artist.AuthService.CurrentUser!.Id;
        var admin = await stub.Server.AdminAsync();
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Detail " + Tag() });
        await admin.ApiClient.AddProjectMemberAsync(project!.Id, artistId);
        var task = await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project.Id, Title = "Layout" });
        var board = new TaskBoardViewModel(admin, project.Id, project.Name, goBack: () => { }, initialView: "board");
        // The board loads asynchronously; the window is shown only once columns exist.
        await Until(() => !board.IsLoading && board.Columns.Count > 0);
        var window = new Window { Width = 1600, Height = 900, Content = new TaskBoardView { DataContext = board } };
        window.Show();
        // Single() relies on the new project holding only the one task created above.
        board.SelectTaskCommand.Execute(board.Columns.SelectMany(c => c.Tasks).Single());
        await Until(() => board.AssigneeChips.Any(c => c.UserId == artistId));
        // Runs pending dispatcher jobs so the chip buttons exist and have bounds before the
        // visual-tree search below.
        Dispatcher.UIThread.RunJobs();

        var chip = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Classes.Contains("detail-assignee-chip") && b.DataContext is TaskAssigneeChipViewModel { UserId: { } id } && id == artistId);
        // Centre of the chip; an 80 by 24 chip gives (40, 12) before translation to window
        // coordinates.
        var centre = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        await Until(() => board.AssigneeChips.Any(c => c.UserId == artistId && c.IsSelected));
        // Reads the task back from the server, so a chip that only looks selected without saving
        // the assignment fails the test.
        Assert.Equal(artistId, (await admin.ApiClient.GetTaskAsync(task!.Id))!.AssigneeId);
        window.Close();
    });
}
