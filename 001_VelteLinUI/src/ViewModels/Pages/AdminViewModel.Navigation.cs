/*
 * Holds the bindable state of the admin panel and handles moving between its sections and tabs,
 * along with the first group of user, invite, registration and announcement commands. The
 * top-level sidebar has fewer entries than AdminSection has values. A subsection such as Trash or
 * ErrorLogs is shown by selecting its parent section and setting that parent's tab string, and
 * both the constructor and GoToSection do this mapping. The action commands return early while
 * IsBusy is set and run their work through RunBusyAsync. They call ApiClient, reload or patch the
 * affected collection, and report the result in StatusMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _statsLabel = string.Empty;
    /// <summary>
    /// Dashboard figures start as an em dash, so until a value is assigned the view shows a dash
    /// rather than empty text.
    /// </summary>
    [ObservableProperty] private string _activeUsersValue = "—";
    [ObservableProperty] private string _activeUsersHint = string.Empty;
    [ObservableProperty] private string _totalFilesValue = "—";
    [ObservableProperty] private string _storageValue = "—";
    [ObservableProperty] private string _systemStatusLabel = "—";
    [ObservableProperty] private string _storageStatusLabel = "—";
    [ObservableProperty] private string _workersStatusLabel = "—";

    [ObservableProperty] private bool _showAdminNav = true;

    /// <summary>
    /// These are the eleven top-level entries of the admin sidebar. Subsections such as Trash,
    /// LoginSecurity, ErrorLogs or Presence have no entry of their own and are highlighted through
    /// their parent. Sections[0] (Overview) is the fallback item chosen in the constructor.
    /// </summary>
    public ObservableCollection<AdminSectionItem> Sections { get; } =
    [
        new(AdminSection.Overview, "Genel Bakış", MaterialIconKind.ViewDashboardOutline),
        new(AdminSection.Users, "Kullanıcılar", MaterialIconKind.AccountMultipleOutline),
        new(AdminSection.Departments, "Departmanlar", MaterialIconKind.OfficeBuildingOutline),
        new(AdminSection.Storage, "Depolama", MaterialIconKind.DatabaseOutline),
        new(AdminSection.Workers, "Çalışanlar", MaterialIconKind.ClockOutline),
        new(AdminSection.Reports, "İzleme", MaterialIconKind.ChartLineVariant),
        new(AdminSection.Security, "Güvenlik", MaterialIconKind.ShieldLockOutline),
        new(AdminSection.Notifications, "Bildirimler", MaterialIconKind.BellOutline),
        new(AdminSection.ProjectViews, "Görünürlük", MaterialIconKind.EyeOutline),
        new(AdminSection.Contact, "İletişim", MaterialIconKind.EmailOutline),
        new(AdminSection.Scoring, "Puan Sistemi", MaterialIconKind.Trophy)
    ];

    public ObservableCollection<AdminUserRowViewModel> Users { get; } = [];

    private readonly List<AdminRole> _userRoles = [];
    /// <summary>
    /// SetUserRoleAsync sends the ids of the checked options. ActivateUserAsync looks here for a
    /// checked system-admin option.
    /// </summary>
    public ObservableCollection<UserRoleOptionViewModel> UserRoleOptions { get; } = [];
    [ObservableProperty] private string _inviteTokenMessage = string.Empty;
    /// <summary>
    /// StorageTab is set to "storage" or "trash" in this code, and SetStorageTab accepts no other
    /// value.
    /// </summary>
    [ObservableProperty] private string _storageTab = "storage";
    [ObservableProperty] private string _announcementTitle = string.Empty;
    [ObservableProperty] private string _announcementBody = string.Empty;
    public ObservableCollection<Announcement> Announcements { get; } = [];

    public ObservableCollection<Department> Departments { get; } = [];
    [ObservableProperty] private string _newDepartmentCode = string.Empty;
    [ObservableProperty] private string _newDepartmentName = string.Empty;

    /// <summary>
    /// The error log paging starts on page 1.
    /// </summary>
    [ObservableProperty] private int _errorLogPage = 1;

    [ObservableProperty] private string _errorLogPageLabel = string.Empty;
    [ObservableProperty] private string _activityQuery = string.Empty;
    public ObservableCollection<AdminEvent> ActivityEvents { get; } = [];

    public ObservableCollection<AdminEvent> SecurityEvents { get; } = [];

    public ObservableCollection<AdminIpBan> IpBans { get; } = [];
    [ObservableProperty] private string _systemHealthLabel = string.Empty;
    [ObservableProperty] private string _serverCpuLabel = string.Empty;
    [ObservableProperty] private string _serverMemoryLabel = string.Empty;
    [ObservableProperty] private string _serverDiskLabel = string.Empty;
    [ObservableProperty] private string _securitySummaryLabel = string.Empty;
    [ObservableProperty] private string _newBanIpAddress = string.Empty;
    [ObservableProperty] private string _newBanReason = string.Empty;
    [ObservableProperty] private string _newBanDurationMinutes = string.Empty;
    [ObservableProperty] private int _messageUnreadReminderSeconds = 300;
    [ObservableProperty] private int _breakIdleSeconds = 300;
    [ObservableProperty] private bool _workHoursEnabled = true;
    [ObservableProperty] private string _workHoursStart = "09:00";
    [ObservableProperty] private string _workHoursEnd = "18:00";
    [ObservableProperty] private int _loginMaxAttempts = 5;
    [ObservableProperty] private int _loginLockoutWindowMinutes = 15;
    [ObservableProperty] private string _loginBanDurationMinutes = string.Empty;
    [ObservableProperty] private string _storageRoot = string.Empty;
    [ObservableProperty] private string _newStoragePath = string.Empty;
    [ObservableProperty] private string _storageMigrationLabel = string.Empty;
    /// <summary>
    /// VisibilityTab is "views" or "sidebar" in this code. GoToSection sets "sidebar" for
    /// SidebarNav and "views" for ProjectViews.
    /// </summary>
    [ObservableProperty] private string _visibilityTab = "views";
    /// <summary>
    /// OpsTab is set to "reports", "errors", "activity" or "server" by GoToSection, one value for
    /// each section folded into Reports.
    /// </summary>
    [ObservableProperty] private string _opsTab = "reports";
    /// <summary>
    /// WorkspaceTab is set to "notifications", "announcements" or "presence", matching the sections
    /// folded into Notifications.
    /// </summary>
    [ObservableProperty] private string _workspaceTab = "notifications";
    public ObservableCollection<AdminActivityRow> ActivityRows { get; } = [];
    public ObservableCollection<AdminIdToggleViewModel> SidebarNavToggles { get; } = [];
    public ObservableCollection<AdminIdToggleViewModel> ProjectViewToggles { get; } = [];
    [ObservableProperty] private string _newMcpKeyName = string.Empty;
    /// <summary>
    /// The key lifetime and the scoring values below are held as strings bound to text input, not
    /// as numbers.
    /// </summary>
    [ObservableProperty] private string _newMcpKeyDays = "30";
    [ObservableProperty] private bool _newMcpKeyAllowWrite = true;
    [ObservableProperty] private string _newMcpKeySecret = string.Empty;
    public ObservableCollection<McpKey> McpKeys { get; } = [];
    [ObservableProperty] private string _storageSummary = string.Empty;
    [ObservableProperty] private int _cleanupVersionRetentionCount = 10;
    [ObservableProperty] private int _cleanupUnusedFilesDays = 365;
    [ObservableProperty] private double _cleanupUnusedFilesMinSizeMb = 100;
    [ObservableProperty] private int _trashRetentionDays = 30;
    public ObservableCollection<AdminStorageUserRow> StorageTopUsers { get; } = [];

    public ObservableCollection<AdminStorageFileRow> StorageLargestFiles { get; } = [];

    [ObservableProperty] private string _errorLogQuery = string.Empty;
    /// <summary>
    /// The default "all" is the first entry of ErrorLogCategoryFilters, so the filter starts on a
    /// listed choice.
    /// </summary>
    [ObservableProperty] private string _errorLogCategoryFilter = "all";
    [ObservableProperty] private string _errorLogDetail = string.Empty;
    public ObservableCollection<AdminErrorLog> ErrorLogs { get; } = [];
    public string[] ErrorLogCategoryFilters { get; } = ["all", "server", "client"];

    public ObservableCollection<WorkerStatusItem> Workers { get; } = [];

    [ObservableProperty] private string _workersRedisLabel = string.Empty;
    [ObservableProperty] private string _workerDetailStatusLabel = string.Empty;
    [ObservableProperty] private string _workerDetailError = string.Empty;
    [ObservableProperty] private string _workerDetailSummary = string.Empty;
    public ObservableCollection<WorkerDetailFieldRow> WorkerDetailFields { get; } = [];
    public ObservableCollection<WorkerDetailFieldRow> WorkerDetailMetrics { get; } = [];

    [ObservableProperty] private string _s3Bucket = string.Empty;
    [ObservableProperty] private string _s3Prefix = string.Empty;
    [ObservableProperty] private string _s3Region = "us-east-1";
    [ObservableProperty] private string _s3EndpointUrl = string.Empty;
    [ObservableProperty] private string _s3AccessKeyId = string.Empty;
    [ObservableProperty] private string _s3SecretAccessKey = string.Empty;
    [ObservableProperty] private int _s3ScheduleIntervalHours = 24;
    [ObservableProperty] private string _s3JobStatusLabel = string.Empty;
    public ObservableCollection<S3BackupItem> S3Backups { get; } = [];

    [ObservableProperty] private string _trashTab = "files";
    [ObservableProperty] private string _trashSearch = string.Empty;
    [ObservableProperty] private string _trashPageLabel = string.Empty;
    public string[] TrashTabs { get; } = ["files", "folders"];
    public ObservableCollection<TrashItemViewModel> TrashItems { get; } = [];

    /// <summary>
    /// The date is nullable, so it can be cleared. It starts as the local date at the moment this
    /// view model is created.
    /// </summary>
    [ObservableProperty] private DateTime? _reportDate = DateTime.Today;
    public ObservableCollection<ReportDepartmentOption> ReportDepartmentOptions { get; } = [];
    public ObservableCollection<DailyReportUserRow> DailyReportUsers { get; } = [];

    public ObservableCollection<AdminSessionRow> Sessions { get; } = [];

    [ObservableProperty] private string _contactStatusFilter = "all";
    [ObservableProperty] private string _contactQuery = string.Empty;
    /// <summary>
    /// ContactStatusFilter starts on "all", the first of these choices.
    /// </summary>
    public string[] ContactStatusFilters { get; } = ["all", "unread", "read"];
    public ObservableCollection<ContactMessage> ContactMessages { get; } = [];

    [ObservableProperty] private string _scoringTab = "rules";
    [ObservableProperty] private bool _userScoringEnabled = true;
    [ObservableProperty] private string _userScoringMinSessionHours = "8";
    [ObservableProperty] private string _pointsSessionDailyGoal = "3";
    [ObservableProperty] private string _pointsTaskApproved = "1";
    /// <summary>
    /// The rejected and overdue defaults are negative, so those events subtract points.
    /// </summary>
    [ObservableProperty] private string _pointsTaskRejected = "-1";
    [ObservableProperty] private string _pointsTaskOverdueDaily = "-2";
    [ObservableProperty] private string _scoringAdjustPoints = "1";
    [ObservableProperty] private string _scoringAdjustNote = string.Empty;
    [ObservableProperty] private string _scoringResetNote = string.Empty;
    public ObservableCollection<AdminScoringRule> ScoringRules { get; } = [];
    public ObservableCollection<AdminScoreEvent> ScoringAdjustments { get; } = [];
    public ObservableCollection<AdminLeaderboardPeriod> ScoringPeriods { get; } = [];
    public ObservableCollection<UserScoreLeaderboardEntry> ScoringLeaderboard { get; } = [];

    /// <summary>
    /// The optional callback is stored for opening a department's settings. A null initialSection
    /// opens Overview.
    /// </summary>
    public AdminViewModel(AppServices services, AdminSection? initialSection = null,
        Action<Department>? openDepartmentSettings = null)
    {
        _services = services;
        _openDepartmentSettings = openDepartmentSettings;
        var section = initialSection ?? AdminSection.Overview;
        // Three subsections are turned into their parent plus a tab here. For example, Trash
        // becomes Storage with StorageTab "trash", and Announcements becomes Notifications with
        // WorkspaceTab "announcements".
        if (section == AdminSection.Trash)
        {
            StorageTab = "trash";
            section = AdminSection.Storage;
        }
        else if (section == AdminSection.SidebarNav)
        {
            VisibilityTab = "sidebar";
            section = AdminSection.ProjectViews;
        }
        else if (section == AdminSection.Announcements)
        {
            WorkspaceTab = "announcements";
            section = AdminSection.Notifications;
        }
        // Any other subsection value is kept as it is. The lookup below then finds no item for it
        // and falls back to Sections[0], while RefreshSectionSelection still highlights the parent
        // entry.
        SelectedSection = section;
        SelectedSectionItem = Sections.FirstOrDefault(s => s.Section == SelectedSection) ?? Sections[0];
        RefreshSectionSelection();
        // Layout changes are forwarded so the properties that depend on layout can be re-read by
        // the view.
        Layout.PropertyChanged += OnLayoutChanged;
        // A constructor cannot await, so the first load is started and its task is discarded.
        _ = LoadSectionAsync();
    }

    private void OnLayoutChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the IsCompact and IsWide changes matter here, and any other Layout property change
        // is ignored.
        if (e.PropertyName == nameof(LayoutState.IsCompact) || e.PropertyName == nameof(LayoutState.IsWide))
            NotifyLayout();
    }

    /// <summary>
    /// This raises change notifications for the six properties that derive from the layout flags,
    /// so bindings re-read them after a breakpoint change.
    /// </summary>
    private void NotifyLayout()
    {
        OnPropertyChanged(nameof(IsCompactLayout));
        OnPropertyChanged(nameof(IsWideLayout));
        OnPropertyChanged(nameof(ShowSideNav));
        OnPropertyChanged(nameof(CanOpenSideNav));
        OnPropertyChanged(nameof(SideNavWidth));
        OnPropertyChanged(nameof(ContentMargin));
    }

    private void RefreshSectionSelection()
    {
        // This maps the current section to the sidebar entry that owns it. For example, Activity
        // maps to Reports and StorageCleanup maps to Storage, and top-level sections map to
        // themselves.
        var visualSection = SelectedSection switch
        {
            AdminSection.LoginSecurity => AdminSection.Security,
            AdminSection.Trash or AdminSection.StoragePath or AdminSection.StorageCleanup => AdminSection.Storage,
            AdminSection.Branding => AdminSection.Users,
            AdminSection.ErrorLogs or AdminSection.Activity or AdminSection.Server => AdminSection.Reports,
            AdminSection.SidebarNav => AdminSection.ProjectViews,
            AdminSection.Announcements or AdminSection.Presence => AdminSection.Notifications,
            _ => SelectedSection
        };
        // Exactly one entry is marked selected when visualSection matches an item. When it matches
        // none, no entry is marked.
        foreach (var s in Sections)
            s.IsSelected = s.Section == visualSection;
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadSectionAsync();

    [RelayCommand]
    private void ToggleAdminNav() => ShowAdminNav = !ShowAdminNav;

    [RelayCommand]
    private void SelectSection(AdminSectionItem? item)
    {
        // A null item is ignored. Otherwise this only assigns SelectedSectionItem.
        if (item is null) return;
        SelectedSectionItem = item;
    }

    [RelayCommand]
    private void GoToSection(string? section)
    {
        // The name is matched ignoring case, so "errorlogs" and "ErrorLogs" both work. A null or
        // unknown name leaves everything unchanged.
        if (!Enum.TryParse<AdminSection>(section, true, out var target)) return;

        // The tab properties are set before SelectedSection changes, so the parent section opens
        // on the requested tab. For example, "Server" sets OpsTab to "server" and then selects
        // Reports.
        if (target is AdminSection.SidebarNav or AdminSection.ProjectViews)
            VisibilityTab = target == AdminSection.SidebarNav ? "sidebar" : "views";
        // Reports itself falls to the default arm and resets OpsTab to "reports", so a direct jump
        // always lands on the section's first tab.
        if (target is AdminSection.ErrorLogs or AdminSection.Activity or AdminSection.Server or AdminSection.Reports)
            OpsTab = target switch
            {
                AdminSection.ErrorLogs => "errors",
                AdminSection.Activity => "activity",
                AdminSection.Server => "server",
                _ => "reports",
            };
        // Notifications itself resets WorkspaceTab to "notifications", in the same way.
        if (target is AdminSection.Announcements or AdminSection.Presence or AdminSection.Notifications)
            WorkspaceTab = target switch
            {
                AdminSection.Announcements => "announcements",
                AdminSection.Presence => "presence",
                _ => "notifications",
            };
        // StoragePath, StorageCleanup and S3 have no tab of their own and open on the "storage" tab.
        if (target is AdminSection.Storage or AdminSection.Trash or AdminSection.StoragePath
            or AdminSection.StorageCleanup or AdminSection.S3)
            StorageTab = target switch
            {
                AdminSection.Trash => "trash",
                _ => "storage",
            };

        // This applies the same parent mapping as RefreshSectionSelection plus S3, so
        // SelectedSection is only ever assigned a section with its own sidebar entry from this
        // command. For example, S3 becomes Storage.
        var normalized = target switch
        {
            AdminSection.LoginSecurity => AdminSection.Security,
            AdminSection.Trash or AdminSection.StoragePath or AdminSection.StorageCleanup or AdminSection.S3 => AdminSection.Storage,
            AdminSection.SidebarNav => AdminSection.ProjectViews,
            AdminSection.ErrorLogs or AdminSection.Activity or AdminSection.Server => AdminSection.Reports,
            AdminSection.Announcements or AdminSection.Presence => AdminSection.Notifications,
            AdminSection.Branding => AdminSection.Users,
            _ => target
        };
        SelectedSection = normalized;
    }

    [RelayCommand]
    private void SetStorageTab(string? tab)
    {
        // Any other string, including null, is ignored and keeps the current tab.
        if (tab is "storage" or "trash") StorageTab = tab;
    }

    [RelayCommand]
    private async Task SetUserRoleAsync()
    {
        // The guard requires a chosen user, and it drops a click that arrives while another
        // operation is running.
        if (SelectedUser is null || IsBusy) return;
        var selected = UserRoleOptions.Where(o => o.IsSelected).Select(o => o.Id).ToList();
        // An empty role set is rejected locally and never reaches the server.
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one role.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var updated = await _services.ApiClient.UpdateAdminUserRoleAsync(SelectedUser.Id, selected);
            // The server's answer, not the local checkbox state, is applied to the user. The
            // options are then rebuilt from it, and the message lists the roles the server
            // returned.
            SelectedUser.Apply(updated);
            RebuildUserRoleOptions();
            StatusMessage = $"Roles set to {string.Join(", ", updated.Roles)}.";
        });
    }

    [RelayCommand]
    private async Task ActivateUserAsync()
    {
        if (SelectedUser is null || IsBusy) return;
        await RunBusyAsync(async () =>
        {
            // The id is read once, so the role update and the activation both target the same
            // user.
            var id = SelectedUser.Id;
            // The system-admin role is added only when its option is checked. It is merged into
            // the user's current RoleIds, and Distinct removes a repeat. For example, RoleIds [2]
            // with system-admin id 1 gives [2, 1], while [1, 2] stays [1, 2]. Other checked
            // options are not sent.
            var sysAdmin = UserRoleOptions.FirstOrDefault(o => o.IsSystemAdmin && o.IsSelected);
            if (sysAdmin is not null)
            {
                var updatedRoles = SelectedUser.RoleIds.Append(sysAdmin.Id).Distinct().ToList();
                await _services.ApiClient.UpdateAdminUserRoleAsync(id, updatedRoles);
            }

            // The role update is awaited before activation, and the user list is reloaded
            // afterwards so the row shows the new state.
            await _services.ApiClient.ActivateAdminUserAsync(id);
            await LoadUsersAsync();
            StatusMessage = "Üyelik onaylandı.";
        });
    }

    [RelayCommand]
    private async Task DeactivateUserAsync()
    {
        if (SelectedUser is null || IsBusy) return;
        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.DeactivateAdminUserAsync(SelectedUser.Id);
            // The list is reloaded instead of patching the row, so the row reflects what the
            // server returns.
            await LoadUsersAsync();
            StatusMessage = "User deactivated.";
        });
    }

    [RelayCommand]
    private async Task CreateInviteAsync()
    {
        if (IsBusy) return;

        await RunBusyAsync(async () =>
        {
            // The token is kept in InviteTokenMessage for display and is also copied, and the
            // message includes the expiry the server returned.
            var invite = await _services.ApiClient.CreateAdminInviteAsync(24);
            InviteTokenMessage = invite.Token;
            await CopyTextAsync(invite.Token);
            StatusMessage = $"Invite created (expires {invite.ExpiresAt}). Token copied.";
        });
    }

    [RelayCommand]
    private async Task SaveRegistrationAsync()
    {
        if (IsBusy) return;
        await RunBusyAsync(async () =>
        {
            // Only the registration flag is sent. The returned value then overwrites the local
            // one, so the toggle shows what was actually saved.
            var saved = await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                RegistrationEnabled = RegistrationEnabled
            });
            RegistrationEnabled = saved.RegistrationEnabled;
            StatusMessage = RegistrationEnabled ? "Registration enabled." : "Registration disabled.";
        });
    }

    [RelayCommand]
    private async Task CreateAnnouncementAsync()
    {
        if (IsBusy) return;
        await RunBusyAsync(async () =>
        {
            // Blank or whitespace-only fields are sent as null, and other text is trimmed. For
            // example, "  Hello " is sent as "Hello".
            await _services.ApiClient.CreateAdminAnnouncementAsync(new AdminAnnouncementCreateRequest
            {
                Title = string.IsNullOrWhiteSpace(AnnouncementTitle) ? null : AnnouncementTitle.Trim(),
                Body = string.IsNullOrWhiteSpace(AnnouncementBody) ? null : AnnouncementBody.Trim()
            });
            // The inputs are cleared only after the create call returns. If it throws, the lines
            // below do not run and the typed text stays.
            AnnouncementTitle = string.Empty;
            AnnouncementBody = string.Empty;
            await LoadAnnouncementsAsync();
            StatusMessage = "Announcement created.";
        });
    }
}
