/*
 * Drives the calendar view model as a signed-in admin. It waits for the first load and the first
 * saved snapshot, then creates an event at ten o'clock today through the create command. It then
 * selects grid days to check that the event is listed on its own day only and also appears in the
 * saved snapshot.
 */
using VelteLin.Core;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The calendar page against the stand-in, built as CalendarModule builds it.</summary>
[Collection("stub")]
public sealed class CalendarPageTests(StubFixture stub)
{
    [Fact]
    public Task An_event_created_on_a_day_is_listed_on_that_day() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.ClientAsync();
        await admin.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);
        CalendarPageSnapshot? saved = null;
        // The fourth argument receives page snapshots. Keeping the latest one lets the test check
        // that the event reached the saved state, and waiting for a non-null snapshot marks the
        // end of the first load.
        var calendar = new CalendarViewModel(admin, (_, _) => { }, null, snapshot => saved = snapshot);
        await Until(() => !calendar.IsLoading && saved is not null);
        var day = DateTime.Today;
        // [..18] cuts the title to 18 characters: "Seslendirme " is 12 of them, leaving 6 hex
        // digits of the Guid to tell this event apart from others on the shared server.
        var title = $"Seslendirme {Guid.NewGuid():N}"[..18];

        calendar.NewTitle = title;
        calendar.NewStart = day.AddHours(10);
        await calendar.CreateEventCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, calendar.ErrorMessage);
        calendar.SelectGridDayCommand.Execute(calendar.GridCells.Single(c => c.Date == day));

        Assert.Contains(calendar.SelectedDayEvents, e => e.Title == title);
        Assert.Contains(saved!.Events, e => e.Title == title);
        // First picks any grid day other than today, so the event must drop out of
        // SelectedDayEvents once the selection moves there.
        calendar.SelectGridDayCommand.Execute(calendar.GridCells.First(c => c.Date != day));
        Assert.DoesNotContain(calendar.SelectedDayEvents, e => e.Title == title);
    });
}
