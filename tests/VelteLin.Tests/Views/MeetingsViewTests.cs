/*
 * Checks the meetings view's width-driven layout and its start and end confirmation flow in
 * headless Avalonia windows. Each test creates a department with the meetings feature and makes it
 * the current one. It waits for the view model's three groups to load, then creates one meeting
 * through the editor. The first test resizes the window and reads the workspace grid's column
 * widths and which panes are visible. The second clicks buttons by their text and checks both the
 * warning shown and the status stored on the server.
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

/// <summary>The meetings page's own layout code, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class MeetingsViewTests(StubFixture stub)
{
    [Fact]
    public Task The_page_shows_one_two_or_three_panes_by_width() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        // Each department gets a unique name and code from Tag, which keeps tests on the shared
        // server apart.
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = "Kurgu " + Tag(), Code = Tag(), EnabledFeatures = ["meetings"] }))!;
        // The context is refreshed so the new department is known before it is selected.
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(department.Id);
        var meetings = new MeetingsViewModel(admin, openFile: _ => { }, initialize: true);
        // Three groups mark the initial load as done, and IsBusy must also clear before the editor
        // is used.
        await Until(() => meetings.Groups.Count == 3 && !meetings.IsBusy);
        // The editor is opened in create mode, given a title and saved, so the page has a meeting
        // to show.
        await meetings.BeginEditorCommand.ExecuteAsync("create");
        meetings.EditorTitle = "Bölüm 4 okuma";
        await meetings.SaveEditorCommand.ExecuteAsync(null);
        var view = new MeetingsView { DataContext = meetings };
        var window = new Window { Content = view };
        window.Show();

        // Sets the window width and flushes layout. It returns the grid's column widths joined by
        // commas and the names of the visible panes joined by plus signs, for example "260,1*,0
        // RoomPane+MainPane" at width 1000.
        string Layout(double width)
        {
            window.Width = width;
            Dispatcher.UIThread.RunJobs();
            var workspace = view.FindControl<Grid>("Workspace")!;
            var shown = new[] { "RoomPane", "MainPane", "SummaryPane" }.Where(name => view.FindControl<Control>(name)!.IsVisible);
            return string.Join(",", workspace.ColumnDefinitions.Select(c => c.Width.ToString())) + " " + string.Join("+", shown);
        }

        // At 700 only the main pane shows and fills the grid. At 1000 a 260-wide room pane is
        // added, and at 1400 a 290-wide summary pane appears as well.
        Assert.Equal("1*,0,0 MainPane", Layout(700));
        Assert.Equal("260,1*,0 RoomPane+MainPane", Layout(1000));
        Assert.Equal("260,1*,290 RoomPane+MainPane+SummaryPane", Layout(1400));
        window.Close();
        await meetings.DisposeAsync();
    });

    [Fact]
    public Task The_host_starts_and_ends_a_meeting_from_its_page_after_a_warning() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = "Ses " + Tag(), Code = Tag(), EnabledFeatures = ["meetings"] }))!;
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(department.Id);
        var meetings = new MeetingsViewModel(admin, openFile: _ => { }, initialize: true);
        await Until(() => meetings.Groups.Count == 3 && !meetings.IsBusy);
        await meetings.BeginEditorCommand.ExecuteAsync("create");
        meetings.EditorTitle = "Bölüm 5 kayıt";
        await meetings.SaveEditorCommand.ExecuteAsync(null);
        var window = new Window { Width = 1400, Height = 900, Content = new MeetingsView { DataContext = meetings } };
        window.Show();

        // Matches only visible text blocks, so a warning that is hidden does not count.
        bool Shows(string text) => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);
        // Clicks the one visible button with exactly this content, then waits for the view model
        // to stop being busy so the next step sees the result.
        async Task Click(string content)
        {
            Dispatcher.UIThread.RunJobs();
            var button = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, content) && b.IsEffectivelyVisible);
            var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            await Until(() => !meetings.IsBusy);
        }

        await Click("Başlat");
        // Başlat shows a warning first, and nothing changes until Kaydet confirms it.
        Assert.True(Shows("Toplantı aktif olacak ve katılımcılar mesaj gönderebilecek."));
        await Click("Kaydet");
        // The status is read back from the server, so the confirmation must have reached the API
        // and not only the view.
        Assert.Equal("active", (await admin.ApiClient.GetMeetingAsync(meetings.Selected!.Id))!.Status);

        await Click("Bitir");
        Assert.True(Shows("Oda geçmişe taşınacak. Mesajlar, kararlar ve dosyalar korunacak; sohbet salt okunur olacak."));
        await Click("Kaydet");
        Assert.Equal("ended", (await admin.ApiClient.GetMeetingAsync(meetings.Selected!.Id))!.Status);
        // After the meeting ends, layout is flushed so the completed label is drawn before it is
        // checked.
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows("Tamamlandı"));
        window.Close();
        await meetings.DisposeAsync();
    });
}
