/*
 * Loads and edits the admin panel's data through the services' API client, and turns server
 * responses into the observable collections, flags and labels the admin pages bind to.
 * LoadSectionAsync is the entry point: it picks loaders from SelectedSection, and for merged
 * legacy sections it also reads a tab string (StorageTab, WorkspaceTab, VisibilityTab). Commands
 * reach the API either through RunBusyAsync or through their own IsBusy/ErrorMessage handling.
 * After a change they reload the affected list and reselect items by Id. Loaders run while
 * IsLoading is set, commands while IsBusy is set, and both report failures by writing the
 * exception message to ErrorMessage instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    /// <summary>
    /// The IsBusy check stops a second save from starting while another busy action is still
    /// running.
    /// </summary>
    [RelayCommand]
    private async Task SaveAnnouncementAsync()
    {
        if (SelectedAnnouncement == null || IsBusy)
            return;

        // An exception from the update or the reload skips the status line, so "Announcement
        // updated." appears only when both succeed; RunBusyAsync puts the failure into
        // ErrorMessage.
        await RunBusyAsync(async () =>
        {
            // A whitespace-only title or body is sent as null rather than an empty string; other
            // values are trimmed, so "  Hi  " goes out as "Hi".
            await this._services.ApiClient.UpdateAdminAnnouncementAsync(this.SelectedAnnouncement.Id, new AdminAnnouncementUpdateRequest
            {
                Title = string.IsNullOrWhiteSpace(this.AnnouncementTitle) ? null : this.AnnouncementTitle.Trim(),
                Body = string.IsNullOrWhiteSpace(this.AnnouncementBody) ? null : this.AnnouncementBody.Trim(),
            });
            // LoadAnnouncementsAsync reselects by the current Id, so the edited announcement stays
            // selected after the refresh.
            await LoadAnnouncementsAsync();
            StatusMessage = "Announcement updated.";
        });
    }

    [RelayCommand]
    private async Task DeleteAnnouncementAsync()
    {
        if (SelectedAnnouncement == null || IsBusy)
            return;

        await RunBusyAsync(async () =>
        {
            await this._services.ApiClient.DeleteAdminAnnouncementAsync(this.SelectedAnnouncement.Id);
            // The selection is cleared before the reload, so LoadAnnouncementsAsync has no Id to
            // restore and leaves nothing selected.
            SelectedAnnouncement = null;
            await LoadAnnouncementsAsync();
            StatusMessage = "Announcement deleted.";
        });
    }

    /// <summary>
    /// Sets IsLoading rather than IsBusy and clears both messages first. An exception from any
    /// loader ends the switch at that point and becomes ErrorMessage, and a section with no case
    /// here loads nothing.
    /// </summary>
    private async Task LoadSectionAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            switch (SelectedSection)
            {
                case AdminSection.Overview:
                    await LoadOverviewAsync();
                    break;
                case AdminSection.Users:
                case AdminSection.Invitations:
                case AdminSection.Branding:
                    // Branding is merged into the Users node; fall back to users when reached.
                    await LoadUsersAsync();
                    break;
                case AdminSection.Departments:
                    await LoadDepartmentsAsync();
                    break;
                case AdminSection.Storage:
                case AdminSection.Trash:
                case AdminSection.StoragePath:
                case AdminSection.StorageCleanup:
                    // Those legacy nodes now open the Storage page's own tabs; its S3 card comes
                    // with the workers' status.
                    if (StorageTab == "trash") await LoadTrashAsync();
                    else { await LoadStorageAsync(); await LoadWorkersAsync(); }
                    break;
                case AdminSection.Workers:
                    await LoadWorkersAsync();
                    break;
                case AdminSection.S3:
                    // S3 opens the Storage page; its backup settings come with the workers' status.
                    await LoadStorageAsync();
                    await LoadWorkersAsync();
                    break;
                case AdminSection.Reports:
                case AdminSection.ErrorLogs:
                case AdminSection.Activity:
                case AdminSection.Server:
                    await LoadOpsAsync();
                    break;
                case AdminSection.Security:
                case AdminSection.LoginSecurity:
                    await LoadSecurityAsync();
                    // These run one after the other, so if LoadSecurityAsync throws, the MCP keys
                    // are not loaded on this pass.
                    await LoadMcpKeysAsync();
                    break;
                case AdminSection.Announcements:
                case AdminSection.Notifications:
                case AdminSection.Presence:
                    // Notifications / Presence were merged into the Workspace page's tabs.
                    if (WorkspaceTab == "announcements") await LoadAnnouncementsAsync();
                    else await LoadWorkspaceAsync();
                    break;
                case AdminSection.ProjectViews:
                case AdminSection.SidebarNav:
                    // Both merged into the Visibility page's tabs.
                    if (VisibilityTab == "sidebar") await LoadSidebarNavAsync();
                    else await LoadProjectViewsAsync();
                    break;
                case AdminSection.Contact:
                    await LoadContactAsync();
                    break;
                case AdminSection.Scoring:
                    await LoadScoringAsync();
                    break;
            }
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both health flags are reset to false before any request, so a failure leaves them false. The
    /// stats call is not caught here and fails the whole section in LoadSectionAsync, while a
    /// worker-status failure is caught below and the stats labels stay filled.
    /// </summary>
    private async Task LoadOverviewAsync()
    {
        IsSystemHealthy = false;
        AreWorkersHealthy = false;

        var stats = await this._services.ApiClient.GetAdminStatsAsync();

        // Key figures + storage.
        ActiveUsersValue = $"{stats.ActiveUsers}/{stats.TotalUsers}";
        // With 5 of 5 active the first label is used. With 3 of 5 the second reads "2 …". With 0
        // of 0 the TotalUsers > 0 check picks the second label with 0.
        ActiveUsersHint = stats.ActiveUsers == stats.TotalUsers && stats.TotalUsers > 0
            ? "Tüm kullanıcılar aktif"
            : $"{stats.TotalUsers - stats.ActiveUsers} pasif kullanıcı";
        // "N0" formats with the current culture's digit grouping and no decimals.
        TotalFilesValue = stats.TotalFiles.ToString("N0");
        StorageValue = FormatBytes(stats.TotalStorageBytes);
        StorageStatusLabel = $"{StorageValue} kullanılıyor";
        StatsLabel = $"{stats.ActiveUsers}/{stats.TotalUsers} aktif kullanıcı · {stats.TotalFiles} dosya · {StorageValue} kullanılıyor";

        // System / worker health.
        try
        {
            var workers = await this._services.ApiClient.GetWorkersStatusAsync();
            IsSystemHealthy = workers.RedisAvailable;
            SystemStatusLabel = workers.RedisAvailable
                ? "Tüm sistemler çalışıyor"
                : "Redis bağlantısı yok";

            // A worker counts as errored only when its Status contains "error" in any letter case;
            // a null or blank status is not counted.
            var erroredWorkers = workers.Workers.Count(w =>
                !string.IsNullOrWhiteSpace(w.Status) && w.Status.Contains("error", StringComparison.OrdinalIgnoreCase));
            // Healthy needs Redis, at least one worker and no errored ones. With Redis up and zero
            // workers this is false, yet the label below still takes the zero-errors branch.
            AreWorkersHealthy = workers.RedisAvailable && workers.Workers.Count > 0 && erroredWorkers == 0;
            WorkersStatusLabel = erroredWorkers == 0
                ? "Tüm çalışanlar aktif"
                : $"{erroredWorkers} çalışanda sorun var";
        }
        catch
        {
            // Both health flags stay false from the reset at the top of the method.
            SystemStatusLabel = "Durum alınamadı";
            WorkersStatusLabel = "—";
        }
    }

    /// <summary>
    /// The three requests start together and WhenAll waits for all of them; if any fails, the
    /// exception leaves before Users is cleared, so the old rows stay in place.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        var usersTask = this._services.ApiClient.ListAdminUsersAsync();
        var rolesTask = LoadUserRolesAsync();
        var settingsTask = this._services.ApiClient.GetAdminSettingsAsync();
        await Task.WhenAll(usersTask, rolesTask, settingsTask);

        // The Id is captured before the rebuild so the same user can be found again among the new
        // row objects.
        var selectedId = SelectedUser?.Id;
        Users.Clear();
        foreach (var user in (await usersTask).OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Users.Add(new AdminUserRowViewModel(user));
        }

        _userRoles.Clear();
        // Roles are ordered by SortOrder, and ties are broken by name ignoring case.
        foreach (var role in (await rolesTask).OrderBy(r => r.SortOrder).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            _userRoles.Add(role);

        RegistrationEnabled = (await settingsTask).RegistrationEnabled;
        // Falls back to the first row when the previous user is gone, or to null when the list is
        // empty.
        SelectedUser = Users.FirstOrDefault(u => u.Id == selectedId) ?? Users.FirstOrDefault();
        // Runs after SelectedUser is set because the options are built from that user's RoleIds.
        RebuildUserRoleOptions();
    }

    /// <summary>Loads roles across every department (admin API), labelling non-system ones.</summary>
    private async Task<List<AdminRole>> LoadUserRolesAsync()
    {
        // One role request per department, awaited in turn, so the time grows with the number of
        // departments.
        var departments = await this._services.ApiClient.AdminListDepartmentsAsync();
        var roles = new List<AdminRole>();
        foreach (var department in departments)
        {
            var list = await this._services.ApiClient.ListAdminRolesAsync(department.Id);
            foreach (var role in list)
            {
                // This renames the returned role object itself, so a role "Editor" in department
                // "Sales" is stored and shown as "Sales · Editor"; system-admin roles keep their
                // plain name.
                if (!role.IsSystemAdmin)
                    role.Name = $"{department.Name} · {role.Name}";
                // Roles are deduplicated by Id and the first one seen is kept; the Any scan makes
                // this quadratic in the role count.
                if (!roles.Any(existing => existing.Id == role.Id))
                    roles.Add(role);
            }
        }

        return roles;
    }

    /// <summary>
    /// Leaves the option list empty when no user is selected.
    /// </summary>
    private void RebuildUserRoleOptions()
    {
        UserRoleOptions.Clear();
        if (SelectedUser == null)
            return;
        // Role Ids are matched ignoring case when marking which options are already assigned.
        var assigned = new HashSet<string>(SelectedUser.RoleIds, StringComparer.OrdinalIgnoreCase);
        foreach (var role in _userRoles)
            UserRoleOptions.Add(new UserRoleOptionViewModel(role, assigned.Contains(role.Id)));
    }

    /// <summary>
    /// Announcements are listed newest first by CreatedAt. The previous selection is restored by
    /// Id, and if it is gone the selection becomes null; unlike the users list, there is no
    /// fallback to the first item.
    /// </summary>
    private async Task LoadAnnouncementsAsync()
    {
        var selectedId = SelectedAnnouncement?.Id;
        Announcements.Clear();
        foreach (var announcement in (await this._services.ApiClient.ListAdminAnnouncementsAsync())
                     .OrderByDescending(a => a.CreatedAt))
        {
            Announcements.Add(announcement);
        }

        SelectedAnnouncement = Announcements.FirstOrDefault(a => a.Id == selectedId);
    }

    /// <summary>
    /// Sets IsBusy and clears both messages before running the action, turns any exception into
    /// ErrorMessage, and clears IsBusy in finally so a failure cannot leave the page stuck busy.
    /// </summary>
    private async Task RunBusyAsync(System.Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            await action();
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CopyTextAsync(string text)
    {
        await this._services.Clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Uses powers of 1024 and a "0.#" format that drops a trailing zero, formatted with the
    /// current culture. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB" and 500 gives "500
    /// B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0.#} KB";
        // 1024 * 1024 * 1024 is 1073741824, which still fits in int. Anything at or above it is
        // shown in GB with no larger unit, so 2 TiB reads "2048 GB".
        if (bytes < 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.#} GB";
    }

    /// <summary>Visible only on the Departments section.</summary>
    public bool ShowDepartments => SelectedSection == AdminSection.Departments;

    /// <summary>True when the new-department form has both required fields filled.</summary>
    public bool CanCreateDepartment =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewDepartmentCode) && !string.IsNullOrWhiteSpace(NewDepartmentName);

    /// <summary>Fetches every department (admin-only) and refreshes the table.</summary>
    public async Task LoadDepartmentsAsync()
    {
        // Handles its own errors and does not clear StatusMessage, so callers that set a status
        // after it keep theirs; a failure here reaches ErrorMessage and never reaches the caller's
        // catch.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var list = await this._services.ApiClient.AdminListDepartmentsAsync();
            Departments.Clear();
            foreach (var department in list)
                Departments.Add(department);
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // CanCreateDepartment is a computed property that depends on IsBusy, so the view is
            // told to re-read it once IsBusy drops.
            OnPropertyChanged(nameof(CanCreateDepartment));
        }
    }

    /// <summary>Best-effort refresh of the workspace department rail to match a fresh admin list.</summary>
    private async Task RefreshDepartmentRailAsync()
    {
        try
        {
            await this._services.DepartmentContext.RefreshAsync();
        }
        catch (System.Exception)
        {
            // A failed rail refresh shouldn't block the admin flow.
        }
    }

    /// <summary>
    /// Does nothing for a null department, or when no settings callback was supplied.
    /// </summary>
    [RelayCommand]
    private void OpenDepartmentSettings(Department? department)
    {
        if (department != null)
            _openDepartmentSettings?.Invoke(department);
    }

    [RelayCommand]
    private async Task CreateDepartmentAsync()
    {
        // The guard also covers IsBusy, because CanCreateDepartment includes it.
        if (!CanCreateDepartment)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The code is trimmed and upper-cased with invariant rules, so " hr " becomes "HR";
            // the new department starts with no enabled features.
            var created = await this._services.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest
            {
                Code = NewDepartmentCode.Trim().ToUpperInvariant(),
                Name = NewDepartmentName.Trim(),
                EnabledFeatures = []
            });
            // The form is cleared only after the create call succeeds, so a failed create keeps
            // what the user typed.
            NewDepartmentCode = string.Empty;
            NewDepartmentName = string.Empty;
            // The list is reloaded before the rail refresh and the lookup below; if the reload
            // fails, its own catch records the error and the lookup finds nothing.
            await LoadDepartmentsAsync();
            await RefreshDepartmentRailAsync();
            
            StatusMessage = $"{created.Name} oluşturuldu.";
            
            // Sadece veriyi listeye yazmakla kalmıyor, rotuyu Ayarlar sayfasına çeviriyor
            var newlyAdded = Departments.FirstOrDefault(d => d.Id == created.Id);
            // Settings open on the instance from the refreshed list rather than on the create
            // response, and only if the new Id is found there.
            if (newlyAdded != null)
            {
                _openDepartmentSettings?.Invoke(newlyAdded);
            }
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteDepartmentAsync(Department? department)
    {
        // Deletes straight away with no confirmation step in this method; a null argument is
        // ignored.
        if (department == null)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await this._services.ApiClient.AdminDeleteDepartmentAsync(department.Id);
            await LoadDepartmentsAsync();
            await RefreshDepartmentRailAsync();
            // The name comes from the passed object, because the department is no longer in the
            // reloaded list.
            StatusMessage = $"{department.Name} silindi.";
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Visibility sub-tabs ----------------------------------------------------

    public bool ShowProjectViewsTab => VisibilityTab == "views";
    /// <summary>
    /// These flags compare the tab with exact, case-sensitive strings, which must match the values
    /// accepted by the Set*Tab commands below.
    /// </summary>
    public bool ShowSidebarNavTab => VisibilityTab == "sidebar";

    public bool ShowReportsTab => OpsTab == "reports";
    public bool ShowErrorLogsTab => OpsTab == "errors";
    public bool ShowActivityTab => OpsTab == "activity";
    public bool ShowServerTab => OpsTab == "server";

    public bool ShowNotificationsTab => WorkspaceTab == "notifications";
    public bool ShowPresenceTab => WorkspaceTab == "presence";
    public bool ShowAnnouncementsTab => WorkspaceTab == "announcements";

    [RelayCommand]
    private void SetVisibilityTab(string tab)
    {
        // An unknown tab string is ignored and the current tab stays as it was.
        if (tab == "views" || tab == "sidebar")
            VisibilityTab = tab;
    }

    [RelayCommand]
    private void SetOpsTab(string tab)
    {
        // The same rule holds here: only the four listed values change OpsTab.
        if (tab == "reports" || tab == "errors" || tab == "activity" || tab == "server")
            OpsTab = tab;
    }

    [RelayCommand]
    private void SetWorkspaceTab(string tab)
    {
        if (tab == "notifications" || tab == "presence" || tab == "announcements")
            WorkspaceTab = tab;
    }

    // ---- New admin sections loaders ----------------------------------------------

    private async Task LoadOpsAsync()
    {
        // All four Ops panels load one after the other whatever OpsTab shows, and the first
        // failure stops the rest.
        await LoadReportsAsync();
        await LoadErrorLogsAsync();
        await LoadActivityAsync();
        await LoadServerAsync();
    }

    /// <summary>
    /// Fills the settings that the Notifications and Presence loaders below fill separately, using
    /// a single settings request.
    /// </summary>
    private async Task LoadWorkspaceAsync()
    {
        var settings = await this._services.ApiClient.GetAdminSettingsAsync();
        MessageUnreadReminderEnabled = settings.MessageUnreadReminderEnabled;
        MessageUnreadReminderSeconds = settings.MessageUnreadReminderSeconds;
        BreakIdleEnabled = settings.BreakIdleEnabled;
        BreakIdleSeconds = settings.BreakIdleSeconds;
        BreakSuppressNotifications = settings.BreakSuppressNotifications;
        WorkHoursEnabled = settings.WorkHoursEnabled;
        // Blank work-hour values fall back to "09:00" and "18:00", so the fields are never empty.
        WorkHoursStart = string.IsNullOrWhiteSpace(settings.WorkHoursStart) ? "09:00" : settings.WorkHoursStart;
        WorkHoursEnd = string.IsNullOrWhiteSpace(settings.WorkHoursEnd) ? "18:00" : settings.WorkHoursEnd;
    }

    private async Task LoadErrorLogsAsync()
    {
        // The filter value "all", in any letter case, sends no category; any other value is sent
        // trimmed.
        var cat = string.Equals(ErrorLogCategoryFilter, "all", System.StringComparison.OrdinalIgnoreCase)
            ? null
            : ErrorLogCategoryFilter.Trim();

        // The page size is fixed at 40, and a blank search query is sent as null.
        var paged = await this._services.ApiClient.ListAdminErrorLogsAsync(
            ErrorLogPage,
            40,
            string.IsNullOrWhiteSpace(ErrorLogQuery) ? null : ErrorLogQuery.Trim(),
            cat);

        // The page count is clamped to at least 1, so an empty result reads "Page 1/1 · 0 total"
        // when the server returns page 1 and 0 pages.
        ErrorLogPageLabel = $"Page {paged.Page}/{System.Math.Max(paged.Pages, 1)} · {paged.Total} total";
        ErrorLogs.Clear();
        foreach (var log in paged.Items)
            ErrorLogs.Add(log);
        // Selects the first log on the page, or null when the page is empty.
        SelectedErrorLog = ErrorLogs.FirstOrDefault();
    }

    private async Task LoadActivityAsync()
    {
        // Passes 100 along with the report department filter; each event is kept both as the raw
        // item and wrapped as an AdminActivityRow.
        var events = await this._services.ApiClient.ListAdminActivityAsync(
            100,
            departmentIds: ReportDepartmentIdsParam);
        ActivityEvents.Clear();
        ActivityRows.Clear();
        foreach (var item in events)
        {
            ActivityEvents.Add(item);
            ActivityRows.Add(new AdminActivityRow(item));
        }
    }

    private async Task LoadServerAsync()
    {
        // Health and metrics are fetched at the same time, and both must succeed before any label
        // changes.
        var healthTask = this._services.ApiClient.GetAdminSystemHealthAsync();
        var metricsTask = this._services.ApiClient.GetAdminServerMetricsAsync();
        await Task.WhenAll(healthTask, metricsTask);

        var health = await healthTask;
        // Missing numbers show as 0. For example, status "ok" with every count null gives "ok · 0%
        // · passed 0/0", and the step is added only when one is present.
        SystemHealthLabel = $"{health.Status} · {health.HealthPercent ?? 0}% · passed {health.Passed ?? 0}/{health.Total ?? 0}"
                            + (string.IsNullOrWhiteSpace(health.CurrentStep) ? string.Empty : $" · {health.CurrentStep}");

        var metrics = await metricsTask;
        ServerCpuLabel = $"{metrics.CpuPercent:0.#}% CPU";
        ServerMemoryLabel = $"{FormatBytes(metrics.MemoryUsedBytes)} / {FormatBytes(metrics.MemoryTotalBytes)} ({metrics.MemoryPercent:0.#}%)";
        ServerDiskLabel = $"{FormatBytes(metrics.DiskUsedBytes)} / {FormatBytes(metrics.DiskTotalBytes)} ({metrics.DiskPercent:0.#}%)";
    }

    private async Task LoadSecurityAsync()
    {
        // The 30 is passed to the security summary call, and only active IP bans are requested.
        var securityTask = this._services.ApiClient.GetAdminSecurityAsync(30);
        var bansTask = this._services.ApiClient.ListAdminIpBansAsync(activeOnly: true);
        var settingsTask = this._services.ApiClient.GetAdminSettingsAsync();
        await Task.WhenAll(securityTask, bansTask, settingsTask);

        var security = await securityTask;
        SecuritySummaryLabel =
            $"Failed logins 24h: {security.FailedLogins24H} · OK logins: {security.SuccessfulLogins24H} · " +
            $"Role changes 7d: {security.RoleChanges7D} · Banned IPs: {security.BannedIpsCount}";
        SecurityEvents.Clear();
        foreach (var item in security.RecentEvents)
            SecurityEvents.Add(item);

        IpBans.Clear();
        foreach (var ban in await bansTask)
            IpBans.Add(ban);

        var settings = await settingsTask;
        LoginBruteforceEnabled = settings.LoginBruteforceProtectionEnabled;
        LoginMaxAttempts = settings.LoginMaxAttempts;
        LoginLockoutWindowMinutes = settings.LoginLockoutWindowMinutes;
        // A null ban duration is shown as empty text; ParseOptionalInt turns empty text back into
        // null.
        LoginBanDurationMinutes = settings.LoginBanDurationMinutes?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Sets only the unread-reminder fields; LoadWorkspaceAsync fills the same fields along with
    /// the presence ones.
    /// </summary>
    private async Task LoadNotificationsAsync()
    {
        var settings = await this._services.ApiClient.GetAdminSettingsAsync();
        MessageUnreadReminderEnabled = settings.MessageUnreadReminderEnabled;
        MessageUnreadReminderSeconds = settings.MessageUnreadReminderSeconds;
    }

    /// <summary>
    /// Uses the same 09:00/18:00 fallbacks as LoadWorkspaceAsync for blank work hours.
    /// </summary>
    private async Task LoadPresenceAsync()
    {
        var settings = await this._services.ApiClient.GetAdminSettingsAsync();
        BreakIdleEnabled = settings.BreakIdleEnabled;
        BreakIdleSeconds = settings.BreakIdleSeconds;
        BreakSuppressNotifications = settings.BreakSuppressNotifications;
        WorkHoursEnabled = settings.WorkHoursEnabled;
        WorkHoursStart = string.IsNullOrWhiteSpace(settings.WorkHoursStart) ? "09:00" : settings.WorkHoursStart;
        WorkHoursEnd = string.IsNullOrWhiteSpace(settings.WorkHoursEnd) ? "18:00" : settings.WorkHoursEnd;
    }

    private async Task LoadProjectViewsAsync()
    {
        var settings = await this._services.ApiClient.GetAdminSettingsAsync();
        // Marks a toggle as admin-only when its Id appears in the saved admin-only list.
        RebuildIdToggles(ProjectViewToggles, ProjectViewOptions, settings.ProjectViewAdminOnlyIds);
    }

    private async Task LoadSidebarNavAsync()
    {
        var settings = await this._services.ApiClient.GetAdminSettingsAsync();
        RebuildIdToggles(SidebarNavToggles, SidebarNavOptions, settings.SidebarAdminOnlyNavIds);
    }

    /// <summary>
    /// A null migration or a blank status shows the idle label. Otherwise empty parts are skipped,
    /// so status "running" at 40% with target "/data" and no error reads "running · 40% · /data".
    /// </summary>
    private void ApplyStorageMigration(StorageMigrationState? migration)
    {
        if (migration == null || string.IsNullOrWhiteSpace(migration.Status))
        {
            StorageMigrationLabel = "No migration in progress.";
            return;
        }

        StorageMigrationLabel =
            $"{migration.Status} · {migration.ProgressPercent}%" +
            (string.IsNullOrWhiteSpace(migration.TargetPath) ? string.Empty : $" · {migration.TargetPath}") +
            (string.IsNullOrWhiteSpace(migration.Error) ? string.Empty : $" · {migration.Error}");
    }

    /// <summary>
    /// Keeps the order of the options list. Ids are matched case-sensitively here, unlike role Ids,
    /// which ignore case.
    /// </summary>
    private void RebuildIdToggles(ObservableCollection<AdminIdToggleViewModel> target, System.Collections.Generic.IReadOnlyList<(string Id, string Label)> options, System.Collections.Generic.IReadOnlyList<string> adminOnlyIds)
    {
        target.Clear();
        var adminOnly = new System.Collections.Generic.HashSet<string>(adminOnlyIds, System.StringComparer.Ordinal);
        foreach (var (id, label) in options)
            target.Add(new AdminIdToggleViewModel(id, label, adminOnly.Contains(id)));
    }

    /// <summary>
    /// Blank text and non-numeric text both give null; " 15 " is trimmed and gives 15.
    /// </summary>
    private static int? ParseOptionalInt(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return int.TryParse(value.Trim(), out var parsed) ? parsed : null;
    }

    // ---- Error log paging ---------------------------------------------------

    [RelayCommand]
    private async Task SearchErrorLogsPageAsync()
    {
        // A new search always starts again from page 1.
        ErrorLogPage = 1;
        await RunBusyAsync(LoadErrorLogsAsync);
    }

    [RelayCommand]
    private async Task NextErrorLogPageAsync()
    {
        // Moves one page forward and reloads; the label then shows the page the server reports.
        ErrorLogPage += 1;
        await RunBusyAsync(LoadErrorLogsAsync);
    }

    [RelayCommand]
    private async Task PrevErrorLogPageAsync()
    {
        // The page never goes below 1, but the list is reloaded even when it stays at 1.
        if (ErrorLogPage > 1)
            ErrorLogPage -= 1;
        await RunBusyAsync(LoadErrorLogsAsync);
    }
}
