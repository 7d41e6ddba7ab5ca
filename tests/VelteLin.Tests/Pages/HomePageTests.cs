/*
 * Checks the dashboard and the notification dock with two signed-in users. The admin assigns tasks
 * through AssignAsync, and the artist's view models must reflect them. The dashboard test expects
 * only the task assigned to the artist. The dock test takes live notifications into the dock by
 * subscribing its handler, then marks the single notification read through an inbox built over the
 * same dock.
 */
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The home page and the notification dock against the stand-in, built as DashboardModule
/// and NotificationsModule build them.</summary>
[Collection("stub")]
public sealed class HomePageTests(StubFixture stub)
{
    /// <summary>
    /// Each call creates its own tagged project, so every assigned task lands in a separate
    /// project.
    /// </summary>
    private static async Task<ProjectTask> AssignAsync(VelteLin.Core.AppServices admin, string assigneeId, string title)
    {
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Tag()}" });
        return (await admin.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project!.Id, Title = title, AssigneeId = assigneeId }))!;
    }

    [Fact]
    public Task The_dashboard_lists_a_task_assigned_to_the_user() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var admin = await stub.Server.AdminAsync();
        var task = await AssignAsync(admin, artist.AuthService.CurrentUser!.Id, "Layout S01");
        // A task assigned to the admin gives the artist's dashboard something it must leave out.
        await AssignAsync(admin, admin.AuthService.CurrentUser!.Id, "Başkasının işi");
        (string, string?)? opened = null;

        var dashboard = new DashboardViewModel(artist, openChannel: _ => { }, openDm: _ => { }, openPlanner: () => { },
            openChat: () => { }, openTaskBoard: (id, name) => opened = (id, name), openMeeting: _ => { },
            openNotifications: () => { }, initialize: true, openCalendarTask: (_, _, _) => { });
        await Until(() => !dashboard.IsLoading);

        Assert.Equal(string.Empty, dashboard.ErrorMessage);
        var item = Assert.Single(dashboard.AssignedTasks);
        Assert.Equal((task.Id, "Layout S01", false), (item.Id, item.Title, dashboard.ShowEmptyAssignedTasks));
        // The one assignment to the artist is expected to count as new.
        Assert.Equal(1, dashboard.NewAssignmentsCount);
    });

    [Fact]
    public Task A_notification_arrives_in_the_dock_and_is_marked_read_in_the_inbox() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var admin = await stub.Server.AdminAsync();
        var dock = new NotificationDockViewModel(artist, navigate: _ => { }, openSettings: () => { }, viewAll: () => { });
        await dock.RefreshAsync();
        // The handler is subscribed only after the first refresh, so the zero count comes from the
        // loaded list and later changes arrive through IngestLiveNotification.
        artist.UserEvents.NotificationReceived += dock.IngestLiveNotification;
        Assert.Equal((0, true), (dock.UnreadCount, dock.ShowEmpty));

        await AssignAsync(admin, artist.AuthService.CurrentUser!.Id, "Layout S02");
        // Assigning the task is expected to produce one notification for the artist, which arrives
        // through the subscribed handler.
        await Until(() => dock.UnreadCount == 1);

        dock.IsPanelOpen = false;
        await dock.RefreshAsync();
        // The inbox is built over the dock itself, so marking a row read there is expected to
        // lower the dock's UnreadCount as well.
        var inbox = new InboxViewModel(dock);
        var row = Assert.Single(inbox.Notifications.Groups.SelectMany(g => g.Items));
        Assert.Equal(("task_assigned", true), (row.Notification.Kind, row.IsUnread));
        await inbox.Notifications.MarkReadCommand.ExecuteAsync(row);

        Assert.Equal((0, false, null), (dock.UnreadCount, row.IsUnread, dock.ErrorMessage));
        // The stored notification must carry a ReadAt value, which shows that the read mark
        // reached the server.
        Assert.NotNull(Assert.Single(await artist.ApiClient.ListNotificationsAsync()).ReadAt);
    });
}
