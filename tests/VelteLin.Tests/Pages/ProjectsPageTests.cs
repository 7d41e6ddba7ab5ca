/*
 * Exercises the projects list, task board, timeline and episodes list view models against the
 * server. ProjectAsync makes a project with one section, and BoardAsync builds a board for it and
 * waits until its columns exist. CreateTaskAsync creates tasks straight through the API, with
 * dates written as yyyy-MM-dd. The tests go from user commands to checks on the view models'
 * collections and on stored records. These include the rules that keep a task in its column until
 * its dependency and subtasks are done and approved.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The project pages against the stand-in, each view model built as ProjectsModule builds it.</summary>
[Collection("stub")]
public sealed class ProjectsPageTests(StubFixture stub)
{
    [Fact]
    public Task A_project_created_from_the_list_is_listed_and_opens_its_board() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var opened = new List<(string Id, string Name, string? View)>();
        var list = new ProjectsListViewModel(admin,
            openTaskBoard: (projectId, projectName, initialView) => opened.Add((projectId, projectName, initialView)));
        await Until(() => !list.IsLoading);
        // [..14] keeps "Pilot " plus 8 hex digits of the Guid; the search below uses name[6..],
        // the hex part alone.
        var name = $"Pilot {Guid.NewGuid():N}"[..14];

        list.BeginCreateCommand.Execute(null);
        Assert.True(list.ShowCreateDialog);
        list.CreateName = name;
        await list.ConfirmCreateCommand.ExecuteAsync(null);

        Assert.False(list.ShowCreateDialog);
        Assert.Equal(string.Empty, list.ErrorMessage);
        var card = Assert.Single(list.Cards, c => c.Name == name);
        list.SearchText = name[6..];
        // Searching by the hex suffix alone must still match, narrowing Cards to the new project.
        Assert.Equal([card.ProjectId], list.Cards.Select(c => c.ProjectId));
        list.OpenProjectCommand.Execute(list.Cards[0]);
        // Opening from the list passes no initial view, so the third value is null.
        Assert.Equal([(card.ProjectId, name, (string?)null)], opened);
    });

    /// <summary>A new project with one section.</summary>
    private static async Task<(Project Project, ProjectSection Section)> ProjectAsync(AppServices admin, string sectionName)
    {
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Bölüm {Guid.NewGuid():N}"[..14] });
        var section = await admin.ApiClient.CreateProjectSectionAsync(project!.Id, new CreateSectionRequest { Name = sectionName, SortOrder = 0 });
        return (project, section);
    }

    /// <summary>The project's board as ProjectsModule opens it, once loaded.</summary>
    private static async Task<TaskBoardViewModel> BoardAsync(AppServices admin, Project project, string? initialView = null)
    {
        var board = new TaskBoardViewModel(admin, project.Id, project.Name,
            goBack: () => { },
            openChannel: _ => { },
            openScenario: _ => { },
            openAsset: _ => { },
            openVideoReview: _ => { },
            initialView, null);
        // The wait also needs at least one column, since the tests index Columns[0] and Columns[1]
        // straight away.
        await Until(() => !board.IsLoading && board.Columns.Count > 0);
        return board;
    }

    private static Task<ProjectTask> CreateTaskAsync(AppServices admin, Project project, ProjectSection section, string title,
        DateTime? start = null, DateTime? due = null, string? parentId = null) =>
        admin.ApiClient.CreateTaskAsync(new CreateTaskRequest
        {
            ProjectId = project.Id, SectionId = section.Id, Title = title, ParentTaskId = parentId,
            StartDate = start?.ToString("yyyy-MM-dd"), DueDate = due?.ToString("yyyy-MM-dd"),
        });

    [Fact]
    public Task A_task_added_to_a_section_moves_column_and_takes_a_comment_a_reminder_and_a_subtask() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var (project, _) = await ProjectAsync(admin, "Animatik");
        var board = await BoardAsync(admin, project);
        var section = Assert.Single(board.SectionGroups, g => g.SectionName == "Animatik");

        // The composer opens on the section group, and the same group is passed to
        // ConfirmCreateInSectionCommand with its title.
        board.BeginCreateInSectionCommand.Execute(section);
        Assert.True(section.IsComposerOpen);
        section.ComposerTitle = "Sahne 12 layout";
        await board.ConfirmCreateInSectionCommand.ExecuteAsync(section);

        Assert.Equal(string.Empty, board.ErrorMessage);
        var card = Assert.Single(board.Columns[0].Tasks);
        Assert.Equal("Sahne 12 layout", card.Title);
        Assert.Equal(["Sahne 12 layout"], board.SectionGroups.Single(g => g.SectionName == "Animatik").Tasks.Select(t => t.Title));

        await board.SelectTaskCommand.ExecuteAsync(card);
        // MoveTaskCommand acts on the selected task, so SelectTaskCommand runs first. Assert.Same
        // checks that the card object itself moves between columns.
        await board.MoveTaskCommand.ExecuteAsync(board.Columns[1].Column.ColumnId);
        Assert.Empty(board.Columns[0].Tasks);
        Assert.Same(card, Assert.Single(board.Columns[1].Tasks));

        // The comment, reminder and subtask commands all act on the task selected above and take
        // their text from the draft properties.
        board.CommentDraft = "Kamera açısı değişecek";
        await board.AddCommentCommand.ExecuteAsync(null);
        Assert.Equal(["Kamera açısı değişecek"], board.Comments.Select(c => c.Content));

        board.ReminderNoteDraft = "Yönetmene göster";
        await board.AddReminderCommand.ExecuteAsync(null);
        Assert.Equal(["Yönetmene göster"], board.Reminders.Select(r => r.Note));

        board.NewSubtaskTitle = "Arka plan";
        await board.AddSubtaskCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, board.DetailSaveError);
        Assert.Equal(["Arka plan"], board.SelectedSubtasks.Select(s => s.Title));

        await board.RefreshCommand.ExecuteAsync(null);
        // After reloading from the server, the task stays in its new column and reports one
        // subtask, and the subtask does not show as a card in the first column.
        Assert.Equal((1, 0), (board.Columns[1].Tasks.Single().Task.SubtaskCount, board.Columns[0].Tasks.Count));
    });

    [Fact]
    public Task The_timeline_draws_each_task_over_its_dates_and_a_resize_saves_new_dates() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var (project, section) = await ProjectAsync(admin, "Animasyon");
        // monday is the next Monday after today, never today itself. (DayOfWeek + 6) % 7 counts
        // days since Monday, and 7 minus that gives the days ahead. For example, a Wednesday is 3,
        // giving 2 days since Monday and 5 days ahead; on a Monday the result is 7.
        var monday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        var layout = await CreateTaskAsync(admin, project, section, "Layout", monday, monday.AddDays(2));
        var animation = await CreateTaskAsync(admin, project, section, "Animasyon 1", monday.AddDays(3), monday.AddDays(9));
        // The dependency on Layout is what later yields the prerequisite label and the single
        // dependency line.
        await admin.ApiClient.UpdateTaskAsync(animation.Id, new UpdateTaskRequest { DependencyTaskIds = [layout.Id] });

        var board = await BoardAsync(admin, project, "timeline");

        Assert.True(board.IsTimelineView);
        var day = board.TimelineDayWidth;
        // offset is the pixel distance from the timeline's focus date to monday: whole days times
        // TimelineDayWidth.
        var offset = (monday - board.TimelineFocusDate).Days * day;
        var rows = Assert.Single(board.TimelineGroups).Tasks;
        var layoutRow = rows.Single(r => r.Title == "Layout");
        var animationRow = rows.Single(r => r.Title == "Animasyon 1");
        // Each bar spans its inclusive day range, inset 4 pixels on each side. Layout covers
        // monday to monday+2, three days, so it starts at offset + 4 and is 3 × day − 8 wide.
        // Animasyon 1 starts three days later and covers seven days.
        Assert.Equal((offset + 4, 3 * day - 8), (layoutRow.BarLeft, layoutRow.BarWidth));
        Assert.Equal((offset + 3 * day + 4, 7 * day - 8), (animationRow.BarLeft, animationRow.BarWidth));
        Assert.Equal("← 1 ön koşul", animationRow.DependencyLabel);
        Assert.Single(board.TimelineDependencies);

        // Stretching Layout's due date to monday+4 makes it five days long, hence 5 × day − 8, and
        // the stored DueDate becomes that date.
        await board.SaveTimelineResizeAsync(layoutRow, monday, monday.AddDays(4));

        Assert.Equal(5 * day - 8, board.TimelineGroups.Single().Tasks.Single(r => r.Title == "Layout").BarWidth);
        Assert.Equal(monday.AddDays(4).ToString("yyyy-MM-dd"), (await admin.ApiClient.GetTaskAsync(layout.Id)).DueDate);
    });

    [Fact]
    public Task Episodes_are_listed_by_season_and_one_opens_in_the_content_editor() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var opened = new List<string>();
        // As ProjectsModule builds the list for an account with episodes.
        var list = new EpisodesListViewModel(admin,
            (projectId, projectName, initialView) => opened.Add(projectId),
            (projectId, projectName) => { },
            openScenario: _ => { },
            openVideo: _ => { });
        await Until(() => !list.IsLoading);
        // The 8-character tag keeps these episodes apart from others on the server, and the search
        // below narrows the list to them.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Season 2 is created before season 1, so the ascending tab order checked below cannot
        // come from creation order.
        foreach (var (season, episode) in new[] { (2, 1), (1, 2) })
        {
            list.BeginCreateCommand.Execute(null);
            (list.CreateName, list.CreateSeason, list.CreateEpisode) = ($"{tag} S{season}E{episode}", $"{season}", $"{episode}");
            await list.ConfirmCreateCommand.ExecuteAsync(null);
        }
        list.SearchText = tag;

        // The tabs come sorted by season number with the first one selected, so only the S1E2 card
        // is shown.
        Assert.Equal([1, 2], list.SeasonTabs.Select(t => t.SeasonNumber));
        Assert.Equal([$"{tag} S1E2"], list.Cards.Select(c => c.Name));
        list.SelectSeasonCommand.Execute(list.SeasonTabs[1]);
        var card = Assert.Single(list.Cards);
        Assert.Equal($"{tag} S2E1", card.Name);

        await list.SelectEpisodeCommand.ExecuteAsync(card);
        var editor = list.EpisodeEditor!;
        // InitialContentLoad is awaited so that ContentErrorMessage is read after the editor's
        // first content load.
        await editor.InitialContentLoad;
        Assert.Equal((card.ProjectId, true), (editor.ProjectId, editor.IsContentOnly));
        Assert.Equal(string.Empty, editor.ContentErrorMessage);
        await list.CloseEpisodeEditorCommand.ExecuteAsync(null);
        Assert.Null(list.EpisodeEditor);
        // Back on the list, which reloads on its first season.
        var first = Assert.Single(list.Cards);
        // OpenEpisodeContentCommand goes through the first callback with the project id, unlike
        // SelectEpisodeCommand, which opened the embedded editor.
        list.OpenEpisodeContentCommand.Execute(first);
        Assert.Equal([first.ProjectId], opened);
    });

    [Fact]
    public Task A_task_leaves_its_column_only_once_its_dependency_and_subtasks_are_done_and_approved() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var (project, section) = await ProjectAsync(admin, "Animatik");
        var layout = await CreateTaskAsync(admin, project, section, "Layout");
        var animation = await CreateTaskAsync(admin, project, section, "Animasyon");
        var render = await CreateTaskAsync(admin, project, section, "Render");
        await CreateTaskAsync(admin, project, section, "Işık", parentId: render.Id);
        await admin.ApiClient.UpdateTaskAsync(animation.Id, new UpdateTaskRequest { DependencyTaskIds = [layout.Id] });
        var board = await BoardAsync(admin, project);
        TaskCardViewModel Card(string title) => board.Columns.SelectMany(c => c.Tasks).Single(t => t.Title == title);
        // Move selects the card, clears any earlier error and returns the error the move leaves,
        // so each check sees only its own message.
        async Task<string> Move(string title, string columnId)
        {
            await board.SelectTaskCommand.ExecuteAsync(Card(title));
            board.ErrorMessage = string.Empty;
            await board.MoveTaskCommand.ExecuteAsync(columnId);
            return board.ErrorMessage;
        }

        // Animasyon depends on Layout, which is not done yet, so the move is refused and the
        // message names Layout.
        Assert.Equal("Önce tamamlanıp onaylanmalı: Layout", await Move("Animasyon", "in_progress"));
        // Render has one open subtask, Işık, so moving Render to done is refused with a count of 0
        // of 1.
        Assert.Equal("Önce alt görevler tamamlanıp onaylanmalı (0/1 tamamlandı): Işık", await Move("Render", "done"));
        Assert.Equal(string.Empty, await Move("Layout", "done"));
        // Moving Layout to done succeeds but only starts approval, at pending_supervisor. A task
        // still waiting for approval keeps blocking its dependent.
        Assert.Equal("pending_supervisor", Card("Layout").Task.DoneApprovalStatus);
        Assert.Equal("Önce tamamlanıp onaylanmalı: Layout", await Move("Animasyon", "in_progress"));
        Assert.Equal((1, 0), (board.DashboardPendingCount, board.DashboardCompletedCount));

        // Approval takes two calls: the first moves pending_supervisor to pending_director, and
        // the second moves it to approved.
        await board.ApproveTaskDoneCommand.ExecuteAsync(Card("Layout"));
        Assert.Equal("pending_director", Card("Layout").Task.DoneApprovalStatus);
        await board.ApproveTaskDoneCommand.ExecuteAsync(Card("Layout"));
        Assert.Equal("approved", Card("Layout").Task.DoneApprovalStatus);

        // Once Layout is approved, the dependent move goes through and the card's status becomes
        // in_progress.
        Assert.Equal(string.Empty, await Move("Animasyon", "in_progress"));
        Assert.Equal("in_progress", Card("Animasyon").Task.Status);
        // The approved task is no longer pending; the two open top-level tasks still need attention.
        Assert.Equal((0, 1, 2), (board.DashboardPendingCount, board.DashboardCompletedCount, board.DashboardAttention.Count));
    });
}
