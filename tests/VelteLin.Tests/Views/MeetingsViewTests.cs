using Avalonia.Controls;
using Avalonia.Threading;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The meetings page's own layout code, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class MeetingsViewTests(StubFixture stub)
{
    [Fact]
    public Task The_page_shows_one_two_or_three_panes_by_width() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = "Kurgu " + Tag(), Code = Tag(), EnabledFeatures = ["meetings"] }))!;
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(department.Id);
        var meetings = new MeetingsViewModel(admin, openFile: _ => { }, initialize: true);
        await Until(() => meetings.Groups.Count == 3 && !meetings.IsBusy);
        await meetings.BeginEditorCommand.ExecuteAsync("create");
        meetings.EditorTitle = "Bölüm 4 okuma";
        await meetings.SaveEditorCommand.ExecuteAsync(null);
        var view = new MeetingsView { DataContext = meetings };
        var window = new Window { Content = view };
        window.Show();

        string Layout(double width)
        {
            window.Width = width;
            Dispatcher.UIThread.RunJobs();
            var workspace = view.FindControl<Grid>("Workspace")!;
            var shown = new[] { "RoomPane", "MainPane", "SummaryPane" }.Where(name => view.FindControl<Control>(name)!.IsVisible);
            return string.Join(",", workspace.ColumnDefinitions.Select(c => c.Width.ToString())) + " " + string.Join("+", shown);
        }

        Assert.Equal("1*,0,0 MainPane", Layout(700));
        Assert.Equal("260,1*,0 RoomPane+MainPane", Layout(1000));
        Assert.Equal("260,1*,290 RoomPane+MainPane+SummaryPane", Layout(1400));
        window.Close();
        await meetings.DisposeAsync();
    });
}
