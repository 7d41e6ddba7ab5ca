/*
 * Tests the admin panel and the department settings overlay against a shared server fixture,
 * inside HeadlessUi.RunAsync. A test drives commands and properties the way the view would, then
 * checks both the view model's state and what the server returns through the admin's ApiClient.
 * Because the server is shared across the "stub" collection, each test creates its own users,
 * departments and names with random suffixes and does not depend on data from other tests. Loads
 * started by tab or section changes run asynchronously, so tests wait with Until or Raised before
 * asserting.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The admin panel and the department settings overlay against the stand-in.</summary>
[Collection("stub")]
public sealed class AdminPageTests(StubFixture stub)
{
    /// <summary>Completes when the view model next raises the property (a load's last step).</summary>
    private static Task Raised(System.ComponentModel.INotifyPropertyChanged vm, string property)
    {
        // TrySetResult allows the property to be raised more than once. The task must be created
        // before the command that starts the load, otherwise the event can pass unseen. WaitAsync
        // turns a missing event into a TimeoutException after 5 seconds instead of a hang.
        var raised = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == property) raised.TrySetResult(); };
        return raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>The page as AdminModule builds it: null (refused) without admin access.</summary>
    private static AdminViewModel? Panel(AppServices services, Action<Department>? openDepartmentSettings = null) =>
        MainShellViewModel.HasAdminAccess(services.AuthService.CurrentUser)
            ? new AdminViewModel(services, null, openDepartmentSettings ?? (_ => { }))
            : null;

    /// <summary>Opens a section from the panel's own navigation and waits for its load.</summary>
    private static async Task<AdminViewModel> OpenAsync(AdminViewModel panel, string section)
    {
        // Lets any load already running finish before switching section, then waits until both
        // loading and busy have cleared; a leftover error message fails the helper at once.
        await Until(() => !panel.IsLoading);
        panel.GoToSectionCommand.Execute(section);
        await Until(() => !panel.IsLoading && !panel.IsBusy);
        Assert.Equal(string.Empty, panel.ErrorMessage);
        return panel;
    }

    /// <summary>The department settings overlay as the shell holds it.</summary>
    private static DepartmentSettingsViewModel Settings(AppServices services) =>
        new(services, () => services.DepartmentContext.RefreshAsync());

    /// <summary>
    /// Six random hex characters in upper case give each department its own code; the listed
    /// features are enabled when it is created.
    /// </summary>
    private static async Task<Department> DepartmentAsync(AppServices admin, params string[] features) =>
        await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest
        {
            Code = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(), Name = "Dept " + Guid.NewGuid().ToString("N")[..4],
            EnabledFeatures = [.. features],
        });

    [Fact]
    public Task The_users_section_lists_accounts_and_sets_a_role() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync("Rol " + Guid.NewGuid().ToString("N")[..6]);
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin);
        // The role belongs to the new department, so its option label below combines the
        // department name and the role name.
        var lead = await admin.ApiClient.CreateAdminRoleAsync(new AdminRoleCreateRequest { Name = "Lead", DepartmentId = department.Id });
        var panel = await OpenAsync(Panel(admin)!, "Users");

        // The user is picked by display name, which carries a random suffix and so is unique on
        // the shared server.
        panel.SelectedUser = panel.Users.Single(u => u.DisplayName == artist.AuthService.CurrentUser!.DisplayName);
        panel.UserRoleOptions.Single(o => o.Id == lead.Id).IsSelected = true;
        await panel.SetUserRoleCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, panel.ErrorMessage);
        Assert.Contains(lead.Id, panel.SelectedUser!.RoleIds);
        Assert.Contains($"{department.Name} · Lead", panel.UserRoleOptions.Where(o => o.IsSelected).Select(o => o.Name));
        // The server's admin user list is read back so the role is confirmed on the server, not
        // only in the panel.
        Assert.Contains("Lead", (await admin.ApiClient.ListAdminUsersAsync()).Single(u => u.Id == panel.SelectedUser.Id).Roles);
    });

    [Fact]
    public Task A_new_department_opens_in_its_settings_where_a_feature_is_enabled() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        Department? opened = null;
        var panel = await OpenAsync(Panel(admin, d => opened = d)!, "Departments");
        var code = "an" + Guid.NewGuid().ToString("N")[..4];
        panel.NewDepartmentCode = code;
        // The code is entered in lower case and the name is padded; the opened department must
        // come back with the code upper-cased and the name trimmed.
        panel.NewDepartmentName = " Animasyon ";
        await panel.CreateDepartmentCommand.ExecuteAsync(null);
        Assert.NotNull(opened);
        Assert.Equal(string.Empty, panel.NewDepartmentCode);
        Assert.Equal((code.ToUpperInvariant(), "Animasyon"), (opened!.Code, opened.Name));
        Assert.Contains(panel.Departments, d => d.Id == opened.Id);

        var settings = Settings(admin);
        settings.Open(opened!);
        // The Folders tab stays hidden until the folder-template feature is saved for the
        // department.
        Assert.False(settings.CanShowFolders);
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabFeatures);
        // The feature list loads after the tab is selected, so the test waits for rows before
        // toggling one.
        await Until(() => settings.Features.Count > 0);
        settings.Features.Single(f => f.Key == Features.FilesFolderTemplate).IsEnabled = true;
        await settings.SaveFeaturesCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, settings.ErrorMessage);
        Assert.True(settings.CanShowFolders);
        Assert.Contains(Features.FilesFolderTemplate,
            (await admin.ApiClient.AdminListDepartmentsAsync()).Single(d => d.Id == opened!.Id).EnabledFeatures);
    });

    [Fact]
    public Task A_tag_added_in_department_settings_is_offered_to_the_files_and_an_empty_name_is_refused() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin, Features.FilesFolderTemplate);
        var settings = Settings(admin);
        settings.Open(department);
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabTags);
        Assert.True(settings.ShowTags);

        // A whitespace-only name disables CanAddTag, and running the command anyway must not
        // create a tag on the server.
        settings.NewTagName = "  ";
        Assert.False(settings.CanAddTag);
        await settings.AddTagCommand.ExecuteAsync(null);
        Assert.Empty(await admin.ApiClient.ListTagsAsync(department.Id));

        var name = "Onaylı " + Tag();
        // The padded name must be stored trimmed, and the input is cleared only after a successful
        // add.
        settings.NewTagName = " " + name + " ";
        await settings.AddTagCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, settings.ErrorMessage);
        Assert.Equal(string.Empty, settings.NewTagName);
        var tag = Assert.Single(settings.Tags);
        Assert.Equal(name, tag.Name);
        Assert.Equal([name], (await admin.ApiClient.ListTagsAsync(department.Id)).Select(t => t.Name));

        await settings.DeleteTagCommand.ExecuteAsync(tag);
        Assert.Empty(settings.Tags);
        Assert.Empty(await admin.ApiClient.ListTagsAsync(department.Id));
    });

    [Fact]
    public Task A_stop_without_a_name_and_the_last_role_moved_down_are_refused_without_a_success_message() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin, "project.stops");
        var settings = Settings(admin);
        settings.Open(department);
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabRoles);
        settings.NewRoleName = "Animatör";
        await settings.AddRoleCommand.ExecuteAsync(null);
        // A successful add sets a status message. Moving the last role down has nowhere to go, so
        // the message is cleared and no success is reported.
        Assert.Equal("Rol eklendi.", settings.StatusMessage);
        settings.SelectedRole = settings.Roles.Last();
        await settings.MoveRoleDownCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, settings.StatusMessage);

        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabStops);
        await Until(() => settings.StopsLoaded);
        // A blank stop name is refused before any request: the status stays empty and the server
        // has no stops.
        settings.DepartmentStopName = " ";
        await settings.SaveDepartmentStopCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, settings.StatusMessage);
        Assert.Empty(await admin.ApiClient.ListDepartmentStopsAsync(department.Id));
    });

    [Fact]
    public Task An_announcement_is_posted_for_everyone() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var panel = await OpenAsync(Panel(admin)!, "Announcements");
        Assert.True(panel.ShowAnnouncementsTab);
        var title = "Bakım " + Guid.NewGuid().ToString("N")[..6];
        // The title is stored trimmed. A different, newly created user must then see the
        // announcement, which shows it is posted for everyone and not only the admin.
        panel.AnnouncementTitle = "  " + title + " ";
        panel.AnnouncementBody = "Sunucu cuma akşamı kapalı.";
        await panel.CreateAnnouncementCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, panel.ErrorMessage);
        Assert.Equal(string.Empty, panel.AnnouncementTitle);
        Assert.Contains(panel.Announcements, a => a.Title == title);
        var artist = await stub.Server.NewUserAsync("Reader");
        Assert.Contains(await artist.ApiClient.ListAnnouncementsAsync(), a => a.Title == title && a.Body == "Sunucu cuma akşamı kapalı.");
    });

    [Fact]
    public Task A_banned_address_cannot_sign_in_until_it_is_unbanned() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var panel = await OpenAsync(Panel(admin)!, "Security");
        // Loopback is where the test clients reach the server from, so this ban blocks any new
        // sign-in until it is lifted.
        panel.NewBanIpAddress = "127.0.0.1";
        panel.NewBanReason = "test";
        try
        {
            await panel.AddIpBanCommand.ExecuteAsync(null);
            Assert.Equal(string.Empty, panel.ErrorMessage);
            Assert.Equal(string.Empty, panel.NewBanIpAddress);
            var ban = Assert.Single(panel.IpBans, b => b.IpAddress == "127.0.0.1");
            var refused = await stub.Server.ClientAsync();
            var error = await Assert.ThrowsAnyAsync<Exception>(() => refused.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword));
            Assert.Contains("banned", error.Message);

            await panel.RemoveIpBanCommand.ExecuteAsync(ban);
            Assert.DoesNotContain(panel.IpBans, b => b.IpAddress == "127.0.0.1");
            await (await stub.Server.ClientAsync()).AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);
        }
        finally
        {
            // Removes the ban even if an assertion failed, so later tests in the shared collection
            // can still sign in. ContinueWith swallows the error when the ban is already gone.
            await admin.ApiClient.DeleteAdminIpBanAsync("127.0.0.1").ContinueWith(_ => { });
        }
    });

    [Fact]
    public Task A_deleted_file_is_listed_in_the_trash_and_restored() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var path = Path.Combine(Directory.CreateTempSubdirectory("veltelin-trash-").FullName, $"storyboard-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "sahne 1");
        // The file is uploaded and then deleted through the API, so the Trash section already
        // holds it when the panel opens.
        var file = await admin.ApiClient.UploadFileAsync(path);
        await admin.ApiClient.DeleteFileAsync(file.Id);

        var panel = await OpenAsync(Panel(admin)!, "Trash");
        Assert.True(panel.ShowTrashTab);
        panel.SelectedTrashItem = panel.TrashItems.Single(t => t.Id == file.Id);
        Assert.True(panel.SelectedTrashItem.IsFile);
        await panel.RestoreTrashCommand.ExecuteAsync(null);

        Assert.Equal("Restored.", panel.StatusMessage);
        Assert.DoesNotContain(panel.TrashItems, t => t.Id == file.Id);
        // After the restore, the file can be fetched again under its original name.
        Assert.Equal(file.Name, (await admin.ApiClient.GetFileAsync(file.Id))?.Name);
    });

    [Fact]
    public Task A_manual_score_shows_in_the_leaderboard() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync("Puan " + Guid.NewGuid().ToString("N")[..6]);
        var admin = await stub.Server.AdminAsync();
        var panel = await OpenAsync(Panel(admin)!, "Scoring");
        // "adjust" and "board" are the scoring sub-tab keys. Points are entered as text and parsed
        // on submit.
        panel.SetScoringTabCommand.Execute("adjust");
        panel.ScoringAdjustUser = panel.Users.Single(u => u.Id == artist.AuthService.CurrentUser!.Id);
        panel.ScoringAdjustPoints = "7";
        panel.ScoringAdjustNote = "Teslim";
        await panel.SubmitScoringAdjustCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, panel.ErrorMessage);
        Assert.Contains(panel.ScoringAdjustments, e => e.UserId == artist.AuthService.CurrentUser!.Id && e.Points == 7);

        panel.SetScoringTabCommand.Execute("board");
        // The leaderboard loads after the tab switch, so the test waits until the user's row
        // appears.
        await Until(() => panel.ScoringLeaderboard.Any(e => e.UserId == artist.AuthService.CurrentUser!.Id));
        Assert.Equal(7, panel.ScoringLeaderboard.Single(e => e.UserId == artist.AuthService.CurrentUser!.Id).Points);
    });

    [Fact]
    public Task A_folder_template_node_and_a_naming_rule_stay_after_reopening() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var department = await DepartmentAsync(admin, Features.FilesFolderTemplate, Features.FilesNamingRules);
        var settings = Settings(admin);
        settings.Open(department);

        // Raised is subscribed before the tab switch, so the change in HasFolderRows at the end of
        // the load is not missed.
        var folders = Raised(settings, nameof(settings.HasFolderRows));
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabFolders);
        await folders;
        settings.BeginAddRootFolderCommand.Execute(null);
        settings.NewRootFolderName = " Renders ";
        // The root folder name is stored trimmed. The child is added through the row's own input
        // and commit command.
        await settings.CommitAddRootFolderCommand.ExecuteAsync(null);
        var root = Assert.Single(settings.FolderRows);
        settings.BeginAddChildFolderCommand.Execute(root);
        root.NewChildName = "Final";
        await settings.CommitAddChildFolderCommand.ExecuteAsync(root);
        Assert.Equal(string.Empty, settings.ErrorMessage);

        var naming = Raised(settings, nameof(settings.HasNamingRules));
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabNaming);
        await naming;
        // Extensions are separated by "|", and the pattern is a regular expression stored exactly
        // as entered.
        settings.NewRuleExtensions = "psd|tif";
        settings.NewRulePattern = "^EP\\d+_.*$";
        await settings.AddNamingRuleCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, settings.ErrorMessage);

        // A fresh overlay opened on the department as re-listed from the server shows that the
        // folder tree and the rule were persisted, not only kept in the first view model.
        var reopened = Settings(admin);
        reopened.Open((await admin.ApiClient.AdminListDepartmentsAsync()).Single(d => d.Id == department.Id));
        reopened.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabFolders);
        await Until(() => reopened.FolderRows.Count == 1);
        Assert.Equal("Renders", reopened.FolderRows[0].Name);
        Assert.Equal(["Final"], reopened.FolderRows[0].Children.Select(c => c.Name));
        reopened.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabNaming);
        await Until(() => reopened.NamingRules.Count == 1);
        Assert.Equal(("psd|tif", "^EP\\d+_.*$"), (reopened.NamingRules[0].Extensions, reopened.NamingRules[0].Pattern));
    });

    [Fact]
    public Task The_panel_refuses_an_empty_role_set_and_out_of_range_scores_without_a_request() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync("Sınır " + Guid.NewGuid().ToString("N")[..6]);
        var admin = await stub.Server.AdminAsync();
        var panel = await OpenAsync(Panel(admin)!, "Users");
        panel.SelectedUser = panel.Users.Single(u => u.Id == admin.AuthService.CurrentUser!.Id);
        // Clearing every role on the admin's own account must be refused with a status message,
        // and the server must still list the Admin role.
        foreach (var option in panel.UserRoleOptions) option.IsSelected = false;
        await panel.SetUserRoleCommand.ExecuteAsync(null);
        Assert.Equal("Select at least one role.", panel.StatusMessage);
        Assert.Contains("Admin", (await admin.ApiClient.ListAdminUsersAsync()).Single(u => u.Id == panel.SelectedUser.Id).Roles);

        await OpenAsync(panel, "Scoring");
        await panel.SubmitScoringAdjustCommand.ExecuteAsync(null);
        Assert.Equal("Kullanıcı seçin.", panel.ErrorMessage);
        panel.ScoringAdjustUser = panel.Users.Single(u => u.Id == artist.AuthService.CurrentUser!.Id);
        // Zero, values past ±100, a decimal and non-numeric text are all rejected with the same
        // range message.
        foreach (var points in new[] { "0", "101", "-101", "1.5", "yedi" })
        {
            panel.ScoringAdjustPoints = points;
            await panel.SubmitScoringAdjustCommand.ExecuteAsync(null);
            Assert.Equal("Puan −100…+100 arasında ve sıfır olmamalı.", panel.ErrorMessage);
        }
        panel.ScoringAdjustPoints = "-100";
        await panel.SubmitScoringAdjustCommand.ExecuteAsync(null);
        // -100 is accepted at the edge of the range. The user is new, so exactly one event on the
        // server proves the rejected inputs sent no request.
        Assert.Equal([-100], (await admin.ApiClient.ListAdminScoreEventsAsync(artist.AuthService.CurrentUser!.Id)).Select(e => e.Points));
    });

    [Fact]
    public Task Template_folders_move_among_siblings_and_parents_and_never_under_their_own_child() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var settings = Settings(admin);
        settings.Open(await DepartmentAsync(admin, Features.FilesFolderTemplate));
        var loaded = Raised(settings, nameof(settings.HasFolderRows));
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabFolders);
        await loaded;
        foreach (var name in new[] { "A", "B", "C" })
        {
            settings.BeginAddRootFolderCommand.Execute(null);
            settings.NewRootFolderName = name;
            await settings.CommitAddRootFolderCommand.ExecuteAsync(null);
        }
        // Row searches the whole tree, because rows move between the root level and child lists.
        FolderLayoutRow Row(string name) => FolderLayoutTree.Flatten(settings.FolderRows).Single(r => r.Name == name);
        string Roots() => string.Join(",", settings.FolderRows.Select(r => r.Name));

        // Trace from A,B,C: moving C up gives A,C,B. B is already last and A already first, so
        // moving them further changes nothing.
        await settings.MoveFolderUpCommand.ExecuteAsync(Row("C"));
        Assert.Equal("A,C,B", Roots());
        await settings.MoveFolderDownCommand.ExecuteAsync(Row("B"));
        await settings.MoveFolderUpCommand.ExecuteAsync(Row("A"));
        Assert.Equal("A,C,B", Roots());

        // A moves under B and leaves the roots. Moving B under its own child A is refused, so A
        // keeps B as its parent.
        await settings.MoveFolderUnderAsync(Row("A"), Row("B"));
        Assert.Equal("C,B", Roots());
        Assert.Same(Row("B"), Row("A").Parent);
        await settings.MoveFolderUnderAsync(Row("B"), Row("A"));
        Assert.Same(Row("B"), Row("A").Parent);
        // A goes back to the root list at the end, giving C,B,A, and moving it up gives C,A,B.
        await settings.MoveFolderToRootAsync(Row("A"));
        Assert.Equal("C,B,A", Roots());
        await settings.MoveFolderUpCommand.ExecuteAsync(Row("A"));
        Assert.Equal("C,A,B", Roots());

        // With C now under B, the delete question counts one subfolder. Confirming it removes B
        // together with C, leaves only A, and closes the overlay.
        await settings.MoveFolderUnderAsync(Row("C"), Row("B"));
        settings.RequestDeleteFolderCommand.Execute(Row("B"));
        Assert.Equal("“B” klasörü ve içindeki 1 alt klasör silinsin mi?", settings.FolderDeleteQuestion);
        await settings.ConfirmDeleteFolderCommand.ExecuteAsync(null);
        Assert.Equal("A", Roots());
        Assert.False(settings.ShowFolderDeleteConfirm);
        Assert.Equal(string.Empty, settings.ErrorMessage);
    });

    [Fact]
    public Task A_department_has_one_done_board_column_and_unique_column_ids() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var settings = Settings(admin);
        settings.Open(await DepartmentAsync(admin));
        var loaded = Raised(settings, nameof(settings.HasTemplateSections));
        settings.SelectTabCommand.Execute(DepartmentSettingsViewModel.TabProjectTemplate);
        await loaded;
        // Column ids are the labels in lower case. The first column added becomes the done column.
        foreach (var label in new[] { "Yapılacak", "Bitti" })
        {
            settings.NewBoardColumnLabel = label;
            await settings.AddBoardColumnCommand.ExecuteAsync(null);
        }
        Assert.Equal([("yapılacak", true), ("bitti", false)], settings.TemplateBoardColumns.Select(c => (c.ColumnId, c.IsDoneColumn)));

        // Marking the second column as done clears the first, so only one column holds the flag.
        await settings.SetDoneBoardColumnCommand.ExecuteAsync(settings.TemplateBoardColumns[1]);
        Assert.Equal([false, true], settings.TemplateBoardColumns.Select(c => c.IsDoneColumn));
        Assert.Equal(string.Empty, settings.BoardColumnMessage);

        // " Bitti! " is trimmed, lowered and stripped of punctuation to the id "bitti", which
        // already exists; the error is shown and the server still has two columns.
        settings.NewBoardColumnLabel = " Bitti! ";
        await settings.AddBoardColumnCommand.ExecuteAsync(null);
        Assert.Equal("'bitti' kolon kimliği bu departmanda zaten var.", settings.ErrorMessage);
        Assert.Equal(2, (await admin.ApiClient.GetDefaultBoardColumnsAsync(settings.DepartmentId)).Count);
    });

    [Fact]
    public void The_daily_report_zip_holds_a_file_for_each_of_two_people_with_one_name()
    {
        // Both people share one display name but have different ids and messages.
        DailyReportUser Person(string id) => new() { UserId = id, UserName = "Ali Veli", MessagesSent = [new() { ChannelId = "genel", Content = id }] };

        var zip = DailyReportMarkdownHelper.BuildDailyReportZip(new DailyReport { Date = "2026-12-14", Users = [Person("u1"), Person("u2")] });

        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
        // Three distinct entry names means neither person's file overwrote the other's, with one
        // entry besides the two.
        Assert.Equal(3, archive.Entries.Select(e => e.FullName).Distinct().Count());
    }

    [Fact]
    public void A_feature_whose_requirement_is_off_is_unavailable_down_the_chain()
    {
        DepartmentFeatureDef Def(string key, string module, string? parent = null, params string[] requires) =>
            new() { Key = key, Label = key, ModuleKey = module, ParentKey = parent, Requires = [.. requires] };
        // folder_template is left out of the enabled set, while folder_rules requires it and
        // naming_rules requires folder_rules.
        var groups = DepartmentFeatureTree.Build(
            [
                Def("files.folder_rules", "files", null, "files.folder_template"), Def("files.naming_rules", "files", null, "files.folder_rules"),
                Def("files.folder_template", "files"), Def("project.timeline", "projects", "projects", "projects"), Def("projects", "projects"),
                Def("chat", "chat"),
            ],
            ["files.folder_rules", "files.naming_rules", "projects", "project.timeline"]);

        // The projects group comes first even though the files definitions are listed first.
        // project.timeline is nested under projects at depth 1 through its parent key.
        Assert.Equal(["projects", "files", "chat"], groups.Select(g => g.ModuleKey));
        Assert.Equal([("projects", 0), ("project.timeline", 1)], groups[0].Rows.Select(r => (r.Key, r.Depth)));
        var rows = groups.SelectMany(g => g.Rows).ToDictionary(r => r.Key);
        Assert.True(rows["project.timeline"].IsAvailable);
        // folder_rules is enabled but unavailable because its requirement is off. naming_rules is
        // unavailable because its requirement, folder_rules, is itself unavailable.
        Assert.False(rows["files.folder_rules"].IsAvailable);
        Assert.False(rows["files.naming_rules"].IsAvailable);

        rows["files.folder_template"].IsEnabled = true;
        // ApplyRequirements recomputes availability from the current IsEnabled values; turning
        // projects off then makes project.timeline unavailable.
        DepartmentFeatureTree.ApplyRequirements([.. rows.Values]);
        Assert.True(rows["files.naming_rules"].IsAvailable);
        rows["projects"].IsEnabled = false;
        DepartmentFeatureTree.ApplyRequirements([.. rows.Values]);
        Assert.False(rows["project.timeline"].IsAvailable);
    }
}
