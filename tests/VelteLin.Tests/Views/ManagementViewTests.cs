/*
 * Renders management pages in headless Avalonia windows, on view models built as the shell builds
 * them. It checks the text drawn from server data and clicks controls to confirm they reach the
 * view model or the server. Show hosts a view with its view model as the window's DataContext and
 * flushes the UI queue. Texts collects the text of every visible TextBlock under a visual. Each
 * test waits for loading to finish before inspecting the tree, and flushes the dispatcher again
 * after each state change so bindings and templates catch up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Pages;
using VelteLin.UI.Controls;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The manager dashboard, director panel, admin panel and department settings views
/// under Avalonia.Headless, on view models made as the shell makes them.</summary>
[Collection("stub")]
public sealed class ManagementViewTests(StubFixture stub)
{
    private static Window Show(Control view, object viewModel)
    {
        // The DataContext is set on the window and inherited by the view, so the view's bindings
        // resolve against viewModel.
        var window = new Window { Width = 1400, Height = 900, Content = view, DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Hidden blocks are filtered out, so text in collapsed sections or other tabs cannot satisfy
    /// an assertion. Null Text values are kept in the sequence.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual view) =>
        view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    [Fact]
    public Task The_dashboards_show_a_stored_projects_figures_and_rows_in_their_templates() => HeadlessUi.RunAsync(async () =>
    {
        // StoredProjectAsync supplies an admin and a project that already has stored data. The
        // third element is not used here.
        var (admin, project, _) = await ManagementPageTests.StoredProjectAsync(stub.Server);
        // embedded: true and no-op callbacks keep navigation out of the test.
        var dashboard = new ManagerDashboardViewModel(admin, _ => { }, _ => { }, () => { }, embedded: true);
        var managerView = new ManagerDashboardView();
        var window = Show(managerView, dashboard);
        await Until(() => dashboard.Projects.Any(p => p.Id == project.Id) && !dashboard.IsLoading);
        // Selecting the project fills the detail part of the template. RunJobs draws the new texts
        // before Texts reads them.
        dashboard.SelectedProject = dashboard.Projects.Single(p => p.Id == project.Id);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Layout", Texts(managerView));
        var risk = managerView.GetVisualDescendants().OfType<MetricButton>().Single(m => m.Label == "Riskte");
        // The metric button's visible texts are compared in tree order: the value, then the label,
        // then the caption.
        Assert.Equal(["2", "Riskte", "Gecikmiş, duran veya sahipsiz"], Texts(risk));
        window.Close();

        var dispatched = new List<string>();
        // The dispatch callback records each action id, so the click below can be checked without
        // anything being opened.
        var panel = new DirectorPanelViewModel(admin, (i, _) => dispatched.Add(i));
        // InitialLoad is awaited instead of polled, so the panel's data is in place before the
        // view is shown.
        await panel.InitialLoad;
        var directorView = new DirectorPanelView();
        window = Show(directorView, panel);
        var risks = directorView.GetVisualDescendants().OfType<MetricButton>().Single(m => m.Label == "Aktif riskler");
        Assert.Equal("1", Texts(risks).First());
        // A click on the row's empty part (its icon column) opens the risky task.
        var row = directorView.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is DirectorRow { Title: "Layout" });
        // The row may be scrolled out of sight. Bringing it into view and flushing layout gives it
        // real window coordinates.
        row.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var at = row.TranslatePoint(new Point(16, 16), window)!.Value;
        window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        // Exactly one recorded dispatch, task.open, shows the click reached the row's own action
        // and nothing else fired.
        Assert.Equal(["task.open"], dispatched);
        window.Close();
        // Both view models are async-disposable and are disposed after their windows close.
        await dashboard.DisposeAsync();
        await panel.DisposeAsync();
    });

    [Fact]
    public Task The_invitations_and_s3_sections_show_their_data() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var bucket = "yedek-" + Tag();
        // A unique bucket name lets the later wait tell this config apart from others written to
        // the shared server.
        await admin.ApiClient.UpdateS3BackupConfigAsync(new S3BackupConfigUpdate { Bucket = bucket, Region = "eu-central-1" });
        var panel = new AdminViewModel(admin, AdminSection.Invitations, _ => { });
        var view = new AdminView();
        var window = Show(view, panel);
        // Waiting for users to load confirms that the invitations section's data arrived before
        // its heading is checked.
        await Until(() => !panel.IsLoading && panel.Users.Count > 0);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Davetler", Texts(view));

        // Switching section reloads the panel. The wait ends only when the bucket saved above
        // reaches the view model, and a visible text box must then show it.
        panel.GoToSectionCommand.Execute("S3");
        await Until(() => !panel.IsLoading && panel.S3Bucket == bucket);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(view.GetVisualDescendants().OfType<TextBox>(), t => t.Text == bucket && t.IsEffectivelyVisible);
        window.Close();
    });

    [Fact]
    public Task The_admin_rows_drawn_in_code_start_the_page_commands() => HeadlessUi.RunAsync(async () =>
    {
        // A separate user is created so that a scoring adjustment can be made and removed for
        // someone other than the admin.
        var artist = await stub.Server.NewUserAsync("Satır " + Tag());
        var admin = await stub.Server.AdminAsync();
        var artistId = artist.AuthService.CurrentUser!.Id;
        // One 4-point adjustment gives the adjustments list a row for this user, whose Sil button
        // is clicked below.
        await admin.ApiClient.AdjustAdminScoreAsync(new AdminScoreAdjustRequest { UserId = artistId, Points = 4, Note = "Teslim" });
        var panel = new AdminViewModel(admin, AdminSection.Scoring, _ => { });
        var view = new AdminView();
        var window = Show(view, panel);
        await Until(() => !panel.IsLoading);
        // Adjustments are on their own scoring tab, so that tab is selected before waiting for the
        // row.
        panel.SetScoringTabCommand.Execute("adjust");
        await Until(() => panel.ScoringAdjustments.Any(e => e.UserId == artistId));
        // Scrolls the button into view, flushes layout and clicks its centre.
        void Click(Button button)
        {
            button.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
            window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        }
        // Finds the one visible button whose DataContext passes the predicate and, if content is
        // given, whose content equals it. Single throws when zero or several buttons match, so
        // each call must name a unique button. Jobs are flushed first so that buttons drawn by the
        // last change are present.
        Button Row(Func<object?, bool> item, string? content = null)
        {
            Dispatcher.UIThread.RunJobs();
            return view.GetVisualDescendants().OfType<Button>().Single(b => item(b.DataContext) && b.IsEffectivelyVisible && (content is null || Equals(b.Content, content)));
        }

        Click(Row(d => d is AdminScoreEvent e && e.UserId == artistId, "Sil"));
        await Until(() => panel.ScoringAdjustments.All(e => e.UserId != artistId));
        // The server must also have no score events left for the user, not only the view model.
        Assert.Empty(await admin.ApiClient.ListAdminScoreEventsAsync(artistId));

        panel.GoToSectionCommand.Execute("Workers");
        await Until(() => !panel.IsLoading && panel.Workers.Count > 0);
        // Clicking the trash_purge worker row switches the panel from the worker list to that
        // worker's detail.
        Click(Row(d => d is WorkerStatusItem { Id: "trash_purge" }));
        Assert.True(panel.ShowWorkerDetail);
        Assert.Contains("Trash purge", Texts(view));
        // Any DataContext is accepted here, so the Kapat content alone picks out the button.
        Click(Row(_ => true, "Kapat"));
        Assert.True(panel.ShowWorkerList);
        window.Close();
    });

    [Fact]
    public Task Enter_in_the_new_folder_editor_adds_the_template_folder() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        // The department enables the folder template feature, which the folders tab below depends
        // on.
        var department = await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest
        {
            Code = Tag().ToUpperInvariant(), Name = "Klasör " + Tag(), EnabledFeatures = [Features.FilesFolderTemplate],
        });
        var settings = new DepartmentSettingsViewModel(admin, () => admin.DepartmentContext.RefreshAsync());
        var view = new DepartmentSettingsView();
        var window = Show(view, settings);
        settings.Open(department);
        var loaded = new TaskCompletionSource();
        // The handler is attached before the tab is selected, so the HasFolderRows change raised
        // by the load cannot be missed. The five-second timeout bounds the wait.
        settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(settings.HasFolderRows)) loaded.TrySetResult(); };
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabFolders);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(5));

        settings.BeginAddRootFolderCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // The editor for a new root folder is the one text box tagged root.
        var editor = view.GetVisualDescendants().OfType<TextBox>().Single(t => Equals(t.Tag, "root"));
        editor.Text = "Renders";
        // Enter is raised directly on the editor as a KeyDown routed event, without any need for
        // focus.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => settings.FolderRows.Any(r => r.Name == "Renders"));
        // A successful add also ends adding mode.
        Assert.False(settings.IsAddingRootFolder);
        window.Close();
    });
}
