/*
 * Admin page view model that holds the selected admin section, loading and busy flags, health
 * flags, setting toggles and the currently selected user, announcement, log, worker, trash item
 * and contact. The CommunityToolkit source generator turns each [ObservableProperty] field into a
 * public property that raises change notifications. Read-only properties build the page from that
 * state: section flags pick which page is visible, layout values size the side navigation, and
 * SectionDescription gives the header text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    private readonly Core.AppServices _services;
    private readonly Action<Department> _openDepartmentSettings;

    /// <summary>
    /// Starts on Overview, so ShowOverview is true before the user picks any section.
    /// </summary>
    [ObservableProperty]
    private AdminSection _selectedSection = AdminSection.Overview;

    /// <summary>
    /// Only this item feeds SectionDescription; SelectedSection drives the Show* flags, so the two
    /// are separate selections.
    /// </summary>
    [ObservableProperty]
    private AdminSectionItem? _selectedSectionItem;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isSystemHealthy;

    [ObservableProperty]
    private bool _areWorkersHealthy;

    [ObservableProperty]
    private AdminUserRowViewModel? _selectedUser;

    [ObservableProperty]
    private bool _registrationEnabled;

    [ObservableProperty]
    private Announcement? _selectedAnnouncement;

    [ObservableProperty]
    private bool _messageUnreadReminderEnabled;

    [ObservableProperty]
    private bool _breakIdleEnabled;

    [ObservableProperty]
    private bool _breakSuppressNotifications;

    [ObservableProperty]
    private bool _loginBruteforceEnabled;

    [ObservableProperty]
    private bool _newMcpKeyAllowAdmin;

    [ObservableProperty]
    private bool _cleanupVersionRetentionEnabled;

    [ObservableProperty]
    private bool _cleanupUnusedFilesEnabled;

    [ObservableProperty]
    private AdminErrorLog? _selectedErrorLog;

    [ObservableProperty]
    private WorkerStatusItem? _selectedWorker;
    [ObservableProperty]
    private bool _s3ScheduleEnabled;

    [ObservableProperty]
    private bool _s3SecretConfigured;

    [ObservableProperty]
    private TrashItemViewModel? _selectedTrashItem;

    [ObservableProperty]
    private bool _isDailyReportDownloading;

    /// <summary>
    /// A plain field with no generated property, so changing it raises no notification.
    /// </summary>
    private DailyReport? _loadedDailyReport;

    [ObservableProperty]
    private ContactMessage? _selectedContact;

    [ObservableProperty]
    private string? _scoringCurrentFloor;

    [ObservableProperty]
    private AdminUserRowViewModel? _scoringAdjustUser;

    [ObservableProperty]
    private AdminLeaderboardPeriod? _selectedScoringPeriod;

    [ObservableProperty]
    private bool _showScoringResetConfirm;

    /// <summary>
    /// Calls GetLayoutState on every read, so each layout property below reflects the state at the
    /// moment it is read.
    /// </summary>
    public LayoutState Layout => _services.GetLayoutState();
    public bool IsCompactLayout => Layout.IsCompact;
    public bool IsWideLayout => Layout.IsWide;
    /// <summary>
    /// ShowSideNav and CanOpenSideNav never both hold; in a non-wide layout both are false,
    /// whatever ShowAdminNav is.
    /// </summary>
    public bool ShowSideNav => IsWideLayout && ShowAdminNav;
    public bool CanOpenSideNav => IsWideLayout && !ShowAdminNav;
    /// <summary>
    /// Gives 230 when the side nav is shown and 0 otherwise, so the column collapses.
    /// </summary>
    public double SideNavWidth => ShowSideNav ? 230 : 0;
    /// <summary>
    /// Thickness(28, 0) sets 28 on the left and right and 0 on the top and bottom; without the side
    /// nav the horizontal margin drops to 16.
    /// </summary>
    public Avalonia.Thickness ContentMargin => ShowSideNav ? new Avalonia.Thickness(28, 0) : new Avalonia.Thickness(16, 0);

    /// <summary>
    /// A null SelectedSectionItem, or a section with no entry here such as Trash, falls through to
    /// the discard and gives an empty string.
    /// </summary>
    public string SectionDescription => SelectedSectionItem?.Section switch
    {
        AdminSection.Overview => "Sistemin genel durumu ve temel istatistikler",
        AdminSection.Users => "Hesapları, rolleri ve davetleri yönetin",
        AdminSection.Storage => "Depolama kullanımı, temizleme ayarları ve çöp kutusu",
        AdminSection.Workers => "Arka plan çalışanları, yedeklemeler ve hata ayrıntıları",
        AdminSection.Reports => "Raporlar, hata kayıtları, etkinlik ve sunucu sağlığı",
        AdminSection.Security => "Erişim kuralları, giriş koruması ve güvenlik olayları",
        AdminSection.Notifications => "Hatırlatmaları, çalışma durumunu ve duyuruları yönetin",
        AdminSection.ProjectViews => "Yalnızca yöneticilere görünen sekme ve menüleri belirleyin",
        AdminSection.Contact => "İletişim formundan gelen mesajları görüntüleyin",
        AdminSection.Scoring => "Puan kuralları, manuel puanlar ve sıralama dönemleri",
        AdminSection.Departments => "Departmanları, projeleri ve ekip ayarlarını yönetin",
        _ => string.Empty,
    };

    public bool ShowOverview => SelectedSection == AdminSection.Overview;
    /// <summary>
    /// Several sections share one page. For example, Invitations shows the Users page, and
    /// ErrorLogs or Server shows the Reports page.
    /// </summary>
    public bool ShowUsers => SelectedSection is AdminSection.Users or AdminSection.Invitations;
    /// <summary>
    /// S3 shares the storage page with Storage and Trash; which tab is visible inside it is
    /// decided separately by StorageTab.
    /// </summary>
    public bool ShowStorage => SelectedSection is AdminSection.Storage or AdminSection.Trash
        or AdminSection.S3;
    /// <summary>
    /// The comparison is exact and case-sensitive. Any other StorageTab value, including null,
    /// leaves both this flag and ShowTrashTab false.
    /// </summary>
    public bool ShowStorageOverviewTab => StorageTab == "storage";
    public bool ShowTrashTab => StorageTab == "trash";
    public bool ShowWorkers => SelectedSection == AdminSection.Workers;
    public bool ShowReports => SelectedSection is AdminSection.Reports or AdminSection.ErrorLogs or AdminSection.Activity or AdminSection.Server;
    public bool ShowSecurity => SelectedSection is AdminSection.Security or AdminSection.LoginSecurity;
    public bool ShowNotifications => SelectedSection is AdminSection.Announcements or AdminSection.Notifications or AdminSection.Presence;
    public bool ShowVisibility => SelectedSection is AdminSection.ProjectViews or AdminSection.SidebarNav;
    public bool ShowContact => SelectedSection == AdminSection.Contact;
    public bool ShowScoring => SelectedSection == AdminSection.Scoring;
    /// <summary>
    /// Computed on each read from the selection, so it follows SelectedUser only when its change is
    /// also raised for this name.
    /// </summary>
    public bool HasSelectedUser => SelectedUser is not null;
    public bool HasSelectedAnnouncement => SelectedAnnouncement is not null;
}
