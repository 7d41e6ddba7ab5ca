/*
 * Creates a meeting in a new department as the admin through the meetings view model's editor,
 * then opens it as the invited user. InDepartmentAsync refreshes the department list and selects
 * one. Both users are made members and switched into that department before their view models are
 * built. The editor is used twice: first in create mode with one invitee ticked, then in agenda
 * mode with one item added. After the last save EditorMode is empty.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The meetings page as MeetingsModule creates it, against the stand-in.</summary>
[Collection("stub")]
public sealed class MeetingsPageTests(StubFixture stub)
{
    private static async Task InDepartmentAsync(AppServices services, string departmentId)
    {
        await services.DepartmentContext.RefreshAsync();
        await services.DepartmentContext.SelectAsync(departmentId);
    }

    [Fact]
    public Task A_meeting_created_with_an_agenda_item_and_a_participant_reaches_the_invited_user() => HeadlessUi.RunAsync(async () =>
    {
        var tag = PageTestKit.Tag();
        var admin = await stub.Server.AdminAsync();
        var guest = await stub.Server.NewUserAsync($"Ece {tag}");
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Kurgu {tag}", Code = tag }))!;
        await admin.ApiClient.AdminSetDepartmentMembersAsync(department.Id, new SetDepartmentMembersRequest
        {
            UserIds = [admin.AuthService.CurrentUser!.Id, guest.AuthService.CurrentUser!.Id],
        });
        await InDepartmentAsync(admin, department.Id);
        var meetings = new MeetingsViewModel(admin, openFile: _ => { }, initialize: true);
        // Waiting for three groups means the meeting list has loaded; one of those groups,
        // planned, receives the new meeting.
        await PageTestKit.Until(() => meetings.Groups.Count == 3 && !meetings.IsBusy);

        await meetings.BeginEditorCommand.ExecuteAsync("create");
        meetings.EditorTitle = "Bölüm 3 okuma";
        // Only the guest is ticked, yet the admin is still listed among the participants below.
        meetings.Invitees.Single(u => u.User.Id == guest.AuthService.CurrentUser.Id).IsSelected = true;
        await meetings.SaveEditorCommand.ExecuteAsync(null);
        await meetings.BeginEditorCommand.ExecuteAsync("agenda");
        meetings.AddAgendaCommand.Execute(null);
        meetings.AgendaEditor[0].Title = "Animatik";
        await meetings.SaveEditorCommand.ExecuteAsync(null);

        Assert.Equal(("", "", "Bölüm 3 okuma"), (meetings.ErrorMessage, meetings.EditorMode, meetings.Selected!.Title));
        Assert.Equal(("Animatik", "1"), (Assert.Single(meetings.Agenda).Title, meetings.Agenda[0].Number));
        Assert.Equal("Animatik", meetings.AgendaSummary);
        Assert.Equal([("Admin", "accepted"), ($"Ece {tag}", "pending")],
            meetings.Participants.Select(p => (p.Name, p.Data.Invitation)).OrderBy(p => p.Item1, StringComparer.Ordinal));
        Assert.Equal("Bölüm 3 okuma", Assert.Single(meetings.Groups.Single(g => g.Key == "planned").Rooms).Data.Title);

        await InDepartmentAsync(guest, department.Id);
        // initialMeetingId makes the guest's view model open the new meeting directly, where
        // ShowInvitation is expected to be true.
        var invited = new MeetingsViewModel(guest, openFile: _ => { }, initialize: true, initialMeetingId: meetings.Selected.Id);
        await PageTestKit.Until(() => invited.Selected is not null && !invited.IsBusy);
        Assert.Equal((true, "Bölüm 3 okuma"), (invited.ShowInvitation, invited.Selected!.Title));
        await meetings.DisposeAsync();
        await invited.DisposeAsync();
    });
}
