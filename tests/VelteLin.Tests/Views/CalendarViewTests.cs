/*
 * Checks CalendarView's month timeline. The test creates a new project with a task due on the
 * fifteenth of the current month and switches the view to the calendar in month mode. It then
 * reads the day header count and the task bar's position from the visual tree, and reads them
 * again after moving to the next month.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The calendar page's timeline, built in code, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class CalendarViewTests(StubFixture stub)
{
    [Fact]
    public Task The_month_grid_puts_a_tasks_bar_under_its_due_day_and_the_next_month_drops_it() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Pilot " + Tag() });
        var title = "Kabakurgu " + Tag();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project!.Id, Title = title, DueDate = month.AddDays(14).ToString("yyyy-MM-dd") });
        var calendar = new CalendarViewModel(admin);
        await Until(() => !calendar.IsLoading && calendar.Projects.Count > 1);
        var view = new CalendarView { DataContext = calendar };
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();

        void Press(string label)
        {
            // Buttons are found by their text content or, for icon buttons, by their tooltip.
            // Their command is run directly, followed by the dispatcher's pending jobs.
            var button = view.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string ?? ToolTip.GetTip(b) as string) == label);
            button.Command!.Execute(button.CommandParameter);
            Dispatcher.UIThread.RunJobs();
        }
        Border? Bar() => view.GetVisualDescendants().OfType<Border>().SingleOrDefault(b => b.Child is TextBlock { Text: var text } && text == title && b.IsVisible);
        int Days() => view.GetVisualDescendants().OfType<ItemsControl>().First(c => c.ItemsSource == calendar.GanttDayHeaders).GetRealizedContainers().Count();

        Press("Takvim");
        Press("Month");
        // The expected left edge is 14 * 96 + 8 = 1352, where 14 is the due day's offset from the
        // first of the month.
        Assert.Equal((DateTime.DaysInMonth(month.Year, month.Month), 14 * 96 + 8d), (Days(), Canvas.GetLeft(Bar()!)));

        Press("Next");
        await Until(() => !calendar.IsLoading);
        Dispatcher.UIThread.RunJobs();
        // In the next month, the header count follows that month's length and no visible bar
        // carries the title.
        Assert.Equal((DateTime.DaysInMonth(month.AddMonths(1).Year, month.AddMonths(1).Month), null), (Days(), Bar()));
        window.Close();
    });
}
