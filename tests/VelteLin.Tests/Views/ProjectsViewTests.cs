/*
 * Exercises the task board view's pointer, drag-and-drop, flyout and keyboard handling in headless
 * Avalonia windows, and checks each change on the board's view model and on the server. BoardAsync
 * creates a fresh project with one section and the given tasks, then opens and shows the board in
 * the requested view: board, list or timeline. Centre and Click locate and press controls, and
 * OpenField opens a list row's quick field and returns the controls in its flyout. Tests then wait
 * with Until, because every change is saved through the API and the board reloads afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The task board's own view code, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class ProjectsViewTests(StubFixture stub)
{
    /// <summary>A new project whose tasks are made in its first section, shown on a board in a window.</summary>
    private async Task<(AppServices Admin, TaskBoardViewModel Board, Window Window)> BoardAsync(string view, params (string Title, string? Start, string? Due)[] tasks)
    {
        var admin = await stub.Server.AdminAsync();
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Board " + Tag() });
        // All tasks go into this single section, so the list and timeline views each show one
        // group.
        var section = await admin.ApiClient.CreateProjectSectionAsync(project!.Id, new CreateSectionRequest { Name = "Genel" });
        foreach (var (title, start, due) in tasks)
            await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project.Id, SectionId = section!.Id, Title = title, StartDate = start, DueDate = due });
        var board = new TaskBoardViewModel(admin, project.Id, project.Name, goBack: () => { }, initialView: view);
        // Columns appear only after the load completes. Tests index the columns by position, so
        // they must be present before the window is shown.
        await Until(() => !board.IsLoading && board.Columns.Count > 0);
        var window = new Window { Width = 1400, Height = 900, Content = new TaskBoardView { DataContext = board } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (admin, board, window);
    }

    /// <summary>The centre, in window coordinates, of the first control of type T whose DataContext matches.</summary>
    private static Point Centre<T>(Window window, Func<object?, bool> context) where T : Control
    {
        // The first match in visual tree order is used, so the predicate should select a unique
        // DataContext.
        var control = window.GetVisualDescendants().OfType<T>().First(c => context(c.DataContext));
        return control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
    }

    [Fact]
    public Task Dragging_a_card_onto_another_column_moves_the_task() => HeadlessUi.RunAsync(async () =>
    {
        var (admin, board, window) = await BoardAsync("board", ("Layout", null, null));
        // The card is the Border whose DataContext is a task card. The target column's Border is
        // found by its column view model.
        var card = Centre<Border>(window, c => c is TaskCardViewModel);
        var target = board.Columns[1];
        var column = Centre<Border>(window, c => c == target);

        window.MouseDown(card, MouseButton.Left);
        // The pointer moves to 10%, 50% and 100% of the way, so the view sees intermediate moves
        // and not a single jump before the release.
        foreach (var step in new[] { 0.1, 0.5, 1.0 })
            window.MouseMove(card + (column - card) * step);
        window.MouseUp(column, MouseButton.Left);

        await Until(() => target.Tasks.Any(t => t.Title == "Layout"));
        // The stored task's status must equal the target column's id.
        Assert.Equal(target.Column.ColumnId, (await admin.ApiClient.GetTaskAsync(target.Tasks[0].Task.Id)).Status);
        window.Close();
    });

    [Fact]
    public Task A_task_id_dropped_on_a_column_moves_that_task() => HeadlessUi.RunAsync(async () =>
    {
        var (_, board, window) = await BoardAsync("board", ("Layout", null, null));
        var task = board.Columns[0].Tasks.Single();
        var data = new DataTransfer();
        // The payload is only the task id, under the application string format x-veltelin-task-id,
        // with no card or file attached.
        data.Add(DataTransferItem.Create(DataFormat.CreateStringApplicationFormat("x-veltelin-task-id"), task.Task.Id));
        var column = Centre<Border>(window, c => c == board.Columns[2]);

        // Enter, over and drop are sent in that order at the centre of the third column.
        foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(column, type, data, DragDropEffects.Move);

        await Until(() => board.Columns[2].Tasks.Contains(task));
        window.Close();
    });

    /// <summary>Clicks the centre of a control in its own top level (the window, or a flyout's popup).</summary>
    private static void Click(Control control)
    {
        // A flyout's content lives in its own popup top level. Coordinates are translated into
        // that top level and the mouse events are sent there, not to the window.
        var top = TopLevel.GetTopLevel(control)!;
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        // Flushing after the click lets a flyout opened by the click lay out its content.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The row's quick field in the given column of its grid, and the controls of the flyout it opens.</summary>
    private static async Task<IEnumerable<Control>> OpenField(Window window, string taskId, int column)
    {
        // A change reloads the list, so the row is looked up again once the new one is drawn.
        Button? Field() => window.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(b => b.Classes.Contains("list-quick-field") && Grid.GetColumn(b) == column && b.DataContext is TaskCardViewModel t && t.Task.Id == taskId);
        // The row may still be redrawing after an earlier change, so the lookup is retried until
        // the field exists again.
        await Until(() => Field() is not null);
        var field = Field()!;
        Click(field);
        // The flyout's content is read after it opens, and every control inside it is returned.
        return ((Control)((Flyout)field.Flyout!).Content!).GetVisualDescendants().OfType<Control>();
    }

    [Fact]
    public Task A_list_rows_fields_change_that_tasks_status_assignee_and_due_date() => HeadlessUi.RunAsync(async () =>
    {
        var (admin, board, window) = await BoardAsync("list", ("Layout", null, null));
        var id = board.SectionGroups.Single().Tasks.Single().Task.Id;
        var target = board.Columns[1].Column.ColumnId;
        // The first project member is the assignee chosen below.
        var member = board.ProjectMembers.First().Id;

        ProjectTask Shown() => board.SectionGroups.SelectMany(g => g.Tasks).Single(t => t.Task.Id == id).Task;

        // The status field is in grid column 4, and the button clicked is the move item for the
        // second column's id. Columns 2 and 3 below hold the assignee and due date fields.
        Click((await OpenField(window, id, 4)).OfType<Button>().Single(b => b.DataContext is MoveColumnItemViewModel m && m.ColumnId == target));
        await Until(() => Shown().Status == target);
        Click((await OpenField(window, id, 2)).OfType<Button>().Single(b => b.DataContext is TaskAssigneeChipViewModel c && c.UserId == member));
        await Until(() => Shown().AssigneeId == member);
        (await OpenField(window, id, 3)).OfType<CalendarDatePicker>().Last().SelectedDate = new DateTime(2026, 3, 20);
        // Setting SelectedDate on the last date picker in the flyout saves the date, which the
        // task then holds as a yyyy-MM-dd string.
        await Until(() => Shown().DueDate == "2026-03-20");

        var stored = await admin.ApiClient.GetTaskAsync(id);
        // The stored status, assignee and due date are checked together.
        Assert.Equal((target, member, "2026-03-20"), (stored.Status, stored.AssigneeId, stored.DueDate));
        window.Close();
    });

    [Fact]
    public Task Enter_in_a_columns_composer_adds_the_task_to_that_column() => HeadlessUi.RunAsync(async () =>
    {
        // No tasks are created, so the only task that can appear is the one typed here.
        var (_, board, window) = await BoardAsync("board");
        var column = board.Columns[1];
        // Opening the composer for the second column draws a text box whose DataContext is that
        // column.
        board.BeginCreateInColumnCommand.Execute(column);
        Dispatcher.UIThread.RunJobs();
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.DataContext == column);

        // The box is focused so that the typed text and the Enter key sent through the window
        // reach it.
        box.Focus();
        window.KeyTextInput("Kurgu");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // The board reloads its columns after the create.
        await Until(() => board.Columns[1].Tasks.Any(t => t.Title == "Kurgu"));
        window.Close();
    });

    [Fact]
    public Task Dragging_a_timeline_bars_end_handle_moves_the_due_date_by_whole_days() => HeadlessUi.RunAsync(async () =>
    {
        // Finds the next Monday after today. Sunday gives 7 - 6 = 1 day ahead and Monday gives 7 -
        // 0 = 7, so the start is a Monday one to seven days away.
        var monday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        // The task runs three days, from Monday to Wednesday.
        var (admin, board, window) = await BoardAsync("timeline", ("Layout", $"{monday:yyyy-MM-dd}", $"{monday.AddDays(2):yyyy-MM-dd}"));
        // The end handle is the one Border tagged end.
        var handle = window.GetVisualDescendants().OfType<Border>().Single(b => Equals(b.Tag, "end"));
        var from = handle.TranslatePoint(new Point(handle.Bounds.Width / 2, handle.Bounds.Height / 2), window)!.Value;

        window.MouseDown(from, MouseButton.Left);
        // The drag covers exactly three day widths, so the due date should move three days later.
        window.MouseMove(from + new Point(board.TimelineDayWidth * 3, 0));
        window.MouseUp(from + new Point(board.TimelineDayWidth * 3, 0), MouseButton.Left);

        var id = board.TimelineGroups.Single().Tasks.Single().Card.Task.Id;
        // Monday to Saturday inclusive is six days. The expected width is six day widths less 8,
        // for example 6 × 40 − 8 = 232 with 40-wide days.
        await Until(() => !board.IsSavingDetail && board.TimelineGroups.Single().Tasks.Single().BarWidth == 6 * board.TimelineDayWidth - 8);
        // Wednesday moved three days later is Monday plus five.
        Assert.Equal($"{monday.AddDays(5):yyyy-MM-dd}", (await admin.ApiClient.GetTaskAsync(id)).DueDate);
        window.Close();
    });
}
