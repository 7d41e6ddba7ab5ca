/*
 * Declares observable state for several admin panels: worker job details, S3 backup settings, the
 * trash list, daily report download, contact messages, and scoring rules with manual point
 * adjustments. The CommunityToolkit generator turns each private field into a public property that
 * raises change notifications, so the view can bind to it. Defaults give placeholder text or empty
 * values before any data is assigned.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using Material.Icons;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    /// <summary>
    /// The worker detail label starts as a placeholder, while the error and summary start empty.
    /// </summary>
    [ObservableProperty]
    private string _workerDetailStatusLabel = "No job selected";

    [ObservableProperty]
    private string _workerDetailError = string.Empty;

    [ObservableProperty]
    private string _workerDetailSummary = string.Empty;

    [ObservableProperty]
    private string _s3Bucket = "nd-replica";

    [ObservableProperty]
    private string _s3Prefix = "backups/daily";

    [ObservableProperty]
    private string _s3Region = "rgw";

    [ObservableProperty]
    private string _s3EndpointUrl = "https://storage.example";

    /// <summary>
    /// Both credential fields start empty; whether a secret is configured is kept apart in
    /// S3SecretConfigured.
    /// </summary>
    [ObservableProperty]
    private string _s3AccessKeyId = string.Empty;

    [ObservableProperty]
    private string _s3SecretAccessKey = string.Empty;

    [ObservableProperty]
    private bool _s3ScheduleEnabled;

    /// <summary>
    /// The schedule interval is a whole number of hours and defaults to 24.
    /// </summary>
    [ObservableProperty]
    private int _s3ScheduleIntervalHours = 24;

    [ObservableProperty]
    private string _s3JobStatusLabel = "Not saved";

    [ObservableProperty]
    private bool _s3SecretConfigured;

    /// <summary>
    /// The trash and scoring tabs start from constants defined on the class.
    /// </summary>
    [ObservableProperty]
    private string _trashTab = AdminViewModel.TrashTabActivityFeed;

    [ObservableProperty]
    private string _trashSearch = string.Empty;

    [ObservableProperty]
    private string _trashPageLabel = "No items";

    [ObservableProperty]
    private TrashItemViewModel? _selectedTrashItem;

    /// <summary>
    /// The report date is nullable, so null means no date has been chosen.
    /// </summary>
    [ObservableProperty]
    private DateTime? _reportDate;

    [ObservableProperty]
    private bool _isDailyReportDownloading;

    [ObservableProperty]
    private string _contactStatusFilter = "local";

    [ObservableProperty]
    private string _contactQuery = string.Empty;

    [ObservableProperty]
    private VelteLin.Core.Models.ContactMessage? _selectedContact;

    [ObservableProperty]
    private string _scoringTab = AdminViewModel.ScoringTabRules;

    [ObservableProperty]
    private VelteLin.Core.Models.AdminLeaderboardPeriod _selectedScoringPeriod = VelteLin.Core.Models.AdminLeaderboardPeriod.Day;

    [ObservableProperty]
    private bool _userScoringEnabled;

    /// <summary>
    /// These scoring settings are held as strings rather than numbers and start empty.
    /// </summary>
    [ObservableProperty]
    private string _userScoringMinSessionHours = string.Empty;

    [ObservableProperty]
    private string _pointsSessionDailyGoal = string.Empty;

    [ObservableProperty]
    private string _pointsTaskApproved = string.Empty;

    [ObservableProperty]
    private string _pointsTaskRejected = string.Empty;

    [ObservableProperty]
    private string _pointsTaskOverdueDaily = string.Empty;

    [ObservableProperty]
    private string? _scoringCurrentFloor = "Floor: --";

    /// <summary>
    /// The adjustment amount is text that starts as "0".
    /// </summary>
    [ObservableProperty]
    private string _scoringAdjustPoints = "0";

    [ObservableProperty]
    private string _scoringAdjustNote = string.Empty;

    /// <summary>
    /// The user to adjust is nullable and starts unset.
    /// </summary>
    [ObservableProperty]
    private AdminUserRowViewModel? _scoringAdjustUser;
}
