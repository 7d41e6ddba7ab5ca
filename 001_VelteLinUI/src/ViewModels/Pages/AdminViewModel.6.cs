/*
 * Declares the admin page's bindable state as partial properties marked [ObservableProperty], so
 * CommunityToolkit.Mvvm's source generator supplies their bodies and raises PropertyChanged
 * whenever a different value is assigned. Text values start as placeholders such as "--" or
 * "CHECKING", and flags start at fixed defaults, so a bound view has something to show before real
 * data arrives. No value here is computed from another.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    /// <summary>
    /// Null means no section is chosen; like every property here, it notifies only when the new
    /// value differs from the current one.
    /// </summary>
    [ObservableProperty]
    public partial AdminSectionItem? SelectedSectionItem { get; set; }

    [ObservableProperty]
    public partial string StatsLabel { get; set; } = "STORAGE_CAPACITY_";

    [ObservableProperty]
    public partial string ActiveUsersValue { get; set; } = "--";

    [ObservableProperty]
    public partial string ActiveUsersHint { get; set; } = "Loading user access...";

    /// <summary>
    /// "--" marks a count or size that has not been filled in yet, the same placeholder the active
    /// users and storage values use.
    /// </summary>
    [ObservableProperty]
    public partial string TotalFilesValue { get; set; } = "--";

    [ObservableProperty]
    public partial string StorageValue { get; set; } = "--";

    [ObservableProperty]
    public partial string SystemStatusLabel { get; set; } = "CHECKING";

    [ObservableProperty]
    public partial string StorageStatusLabel { get; set; } = "CHECKING";

    [ObservableProperty]
    public partial string WorkersStatusLabel { get; set; } = "CHECKING";

    [ObservableProperty]
    public partial bool ShowAdminNav { get; set; } = true;

    /// <summary>
    /// The two health flags start apart: the system counts as healthy and the workers as unhealthy
    /// until each is assigned, so a view bound to both first shows different states.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSystemHealthy { get; set; } = true;

    [ObservableProperty]
    public partial bool AreWorkersHealthy { get; set; } = false;

    [ObservableProperty]
    public partial AdminUserRowViewModel? SelectedUser { get; set; }

    [ObservableProperty]
    public partial string InviteTokenMessage { get; set; } = "Existing token authorization in progress...";

    [ObservableProperty]
    public partial bool RegistrationEnabled { get; set; } = true;

    [ObservableProperty]
    public partial string StorageTab { get; set; } = "orphaned";

    [ObservableProperty]
    public partial AdminAnnouncement? SelectedAnnouncement { get; set; }

    [ObservableProperty]
    public partial string AnnouncementTitle { get; set; } = "Announcement";

    [ObservableProperty]
    public partial string AnnouncementBody { get; set; } = "Send an important update to every signed-in user.";

    [ObservableProperty]
    public partial string NewDepartmentCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NewDepartmentName { get; set; } = string.Empty;

    /// <summary>
    /// Paging starts at 1 to match the "Page 1" label below; they are separate properties, so
    /// setting one leaves the other unchanged.
    /// </summary>
    [ObservableProperty]
    public partial int ErrorLogPage { get; set; } = 1;

    [ObservableProperty]
    public partial string ErrorLogPageLabel { get; set; } = "Page 1";

    [ObservableProperty]
    public partial string ActivityQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SystemHealthLabel { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ServerCpuLabel { get; set; } = "SERVER_COMPUTE";

    [ObservableProperty]
    public partial string ServerMemoryLabel { get; set; } = "SERVER_MEMORY";

    [ObservableProperty]
    public partial string ServerDiskLabel { get; set; } = "SERVER_DISK";

    [ObservableProperty]
    public partial string SecuritySummaryLabel { get; set; } = "SYSTEM_STATUS_HEALTHY";

    [ObservableProperty]
    public partial string NewBanIpAddress { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NewBanReason { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text, so whatever is typed, including an empty entry, is stored as is.
    /// </summary>
    [ObservableProperty]
    public partial string NewBanDurationMinutes { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool MessageUnreadReminderEnabled { get; set; } = false;

    /// <summary>
    /// 300 seconds is five minutes; this interval pairs with the reminder flag above, which starts
    /// off.
    /// </summary>
    [ObservableProperty]
    public partial int MessageUnreadReminderSeconds { get; set; } = 300;
}
