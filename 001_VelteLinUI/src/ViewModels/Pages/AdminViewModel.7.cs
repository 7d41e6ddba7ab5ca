/*
 * Holds the admin page's bindable state as partial properties. The CommunityToolkit source
 * generator supplies their bodies and raises property-change notifications on each set, so bound
 * controls refresh. The properties cover break idle detection, a work-hours window, login lockout
 * limits, storage location and migration, tab selection, a form for a new MCP key, cleanup
 * retention rules, error log filtering and selection, and worker status.
 */
using Avalonia.Data.Converters;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    [ObservableProperty] public partial bool BreakIdleEnabled { get; set; }

    [ObservableProperty] public partial int BreakIdleSeconds { get; set; }

    [ObservableProperty] public partial bool BreakSuppressNotifications { get; set; }

    [ObservableProperty] public partial bool WorkHoursEnabled { get; set; }
    [ObservableProperty] public partial string WorkHoursStart { get; set; }

    [ObservableProperty] public partial string WorkHoursEnd { get; set; }

    [ObservableProperty] public partial bool LoginBruteforceEnabled { get; set; }

    [ObservableProperty] public partial int LoginMaxAttempts { get; set; }

    [ObservableProperty] public partial int LoginLockoutWindowMinutes { get; set; }

    /// <summary>
    /// Typed as a string, unlike the int attempt and window counts beside it, so the value stays
    /// text until something converts it.
    /// </summary>
    [ObservableProperty] public partial string LoginBanDurationMinutes { get; set; }

    [ObservableProperty] public partial string StorageRoot { get; set; }

    [ObservableProperty] public partial string NewStoragePath { get; set; }

    [ObservableProperty] public partial string StorageMigrationLabel { get; set; }

    [ObservableProperty] public partial string VisibilityTab { get; set; }

    [ObservableProperty] public partial string OpsTab { get; set; }

    [ObservableProperty] public partial string WorkspaceTab { get; set; }

    [ObservableProperty] public partial string NewMcpKeyName { get; set; }

    /// <summary>
    /// Held as text rather than an int, like the ban duration, so any number here has to be parsed
    /// before use.
    /// </summary>
    [ObservableProperty] public partial string NewMcpKeyDays { get; set; }

    [ObservableProperty] public partial bool NewMcpKeyAllowWrite { get; set; }

    [ObservableProperty] public partial bool NewMcpKeyAllowAdmin { get; set; }

    [ObservableProperty] public partial string NewMcpKeySecret { get; set; }

    [ObservableProperty] public partial string StorageSummary { get; set; }

    [ObservableProperty] public partial bool CleanupVersionRetentionEnabled { get; set; }

    [ObservableProperty] public partial int CleanupVersionRetentionCount { get; set; }

    [ObservableProperty] public partial bool CleanupUnusedFilesEnabled { get; set; }

    [ObservableProperty] public partial int CleanupUnusedFilesDays { get; set; }

    /// <summary>
    /// A double, so a fractional threshold such as 0.5 megabytes can be held.
    /// </summary>
    [ObservableProperty] public partial double CleanupUnusedFilesMinSizeMb { get; set; }

    [ObservableProperty] public partial int TrashRetentionDays { get; set; }

    [ObservableProperty] public partial string ErrorLogQuery { get; set; }

    [ObservableProperty] public partial string ErrorLogCategoryFilter { get; set; }

    /// <summary>
    /// Nullable, so null stands for no selected log entry; the generator also offers partial
    /// OnSelectedErrorLogChanged hooks for reacting to a new selection.
    /// </summary>
    [ObservableProperty] public partial AdminErrorLog? SelectedErrorLog { get; set; }

    [ObservableProperty] public partial string ErrorLogDetail { get; set; }

    [ObservableProperty] public partial string WorkersRedisLabel { get; set; }

    /// <summary>
    /// Nullable, so null stands for no selected worker.
    /// </summary>
    [ObservableProperty] public partial WorkerStatusItem? SelectedWorker { get; set; }
}
