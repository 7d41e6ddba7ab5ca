/*
 * Holds the observable state behind the project task board and wires it together when the view
 * model is built. The constructor stores the navigation callbacks and creates three content kind
 * columns that share the ProjectMembers collection. It subscribes to layout, theme and dashboard
 * timer events, resolves the starting view, and then starts either the content-only load or the
 * full board load. Layout and viewport changes fan out into property-change notifications so
 * bindings re-read the derived size and visibility properties. ApplyEnabledFeatures gates which
 * tabs and list groupings are allowed, falling back to the board view when the current one is not.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;
using LibVLCSharp.Shared;
using LayoutBreakpoints = VelteLin.UI.Services.LayoutState;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Free-text board filter; starts empty, so no text narrowing applies until the user types.
    /// </summary>
    [ObservableProperty]
    private string _boardFilterSearch = string.Empty;

    /// <summary>
    /// Status and assignee filters use the sentinel value "all" as their starting selection rather
    /// than an empty string.
    /// </summary>
    [ObservableProperty]
    private string _boardFilterStatus = "all";

    [ObservableProperty]
    private string _boardFilterAssignee = "all";

    /// <summary>
    /// Option rows for the status and assignee filter pickers; the collection instances are fixed
    /// and only their contents change.
    /// </summary>
    public ObservableCollection<BoardFilterOptionViewModel> BoardStatusFilters { get; } = new();
    public ObservableCollection<BoardFilterOptionViewModel> BoardAssigneeFilters { get; } = new();
    /// <summary>
    /// Media files used by the files tab, kept as a plain list because it is not bound directly.
    /// </summary>
    private List<AppFile> _filesTabMediaFiles = new();

    [ObservableProperty]
    private string _detailTab = "details";

    [ObservableProperty]
    private string _breakdownErrorMessage = string.Empty;

    public ObservableCollection<string> BreakdownMissingRows { get; } = new();

    [ObservableProperty]
    private string _breakdownEpisodeCode = string.Empty;

    [ObservableProperty]
    private string _breakdownFilenameExample = string.Empty;

    /// <summary>
    /// Progress view for the calendar, created once with its Turkish title and refreshed again on
    /// theme switches through RefreshCalendarProgress.
    /// </summary>
    public ProductionDetailViewModel CalendarProgress { get; } =
        new ProductionDetailViewModel("Section ve task ilerlemesi");

    [ObservableProperty]
    private string _calendarErrorMessage = string.Empty;

    [ObservableProperty]
    private string _calendarRangeLabel = string.Empty;

    public ObservableCollection<CalendarDayGroupViewModel> CalendarDayGroups { get; } = new();
    /// <summary>
    /// Calendar events keyed by id with ordinal comparison, so ids that differ only in case are
    /// kept as separate entries.
    /// </summary>
    private readonly Dictionary<string, CalendarEvent> _calendarEventsById = new(StringComparer.Ordinal);

    public ObservableCollection<TaskCommentRow> CommentRows { get; } = new();

    public ObservableCollection<PendingTaskCommentFile> CommentFiles { get; } = new();

    public ObservableCollection<DirectoryUserViewModel> CommentMentionCandidates { get; } = new();
    /// <summary>
    /// Presence values keyed by user id, also compared ordinally.
    /// </summary>
    private Dictionary<string, string> _contentPresenceByUserId = new(StringComparer.Ordinal);
    [ObservableProperty]
    private string _contentErrorMessage = string.Empty;

    [ObservableProperty]
    private string _contentStatusMessage = string.Empty;

    /// <summary>
    /// Music position and duration labels start at "00:00" so the player shows a zero time before
    /// any track is loaded.
    /// </summary>
    [ObservableProperty]
    private string _contentMusicPositionLabel = "00:00";

    [ObservableProperty]
    private string _contentMusicDurationLabel = "00:00";

    [ObservableProperty]
    private string _contentMusicTrackLabel = string.Empty;

    [ObservableProperty]
    private string _contentViewerTitle = string.Empty;

    [ObservableProperty]
    private string _contentViewerSubtitle = string.Empty;

    [ObservableProperty]
    private string _contentViewerText = string.Empty;

    [ObservableProperty]
    private string _contentViewerMessage = string.Empty;
    /// <summary>
    /// Getter-only with a completed default: it is replaced in the constructor only in content-only
    /// mode, so awaiting it in full board mode returns at once.
    /// </summary>
    public Task InitialContentLoad { get; } = Task.CompletedTask;

    /// <summary>
    /// Content kind selected at start; it matches the id given to ScriptsColumn in the constructor.
    /// </summary>
    [ObservableProperty]
    private string _selectedContentKind = "scripts";

    /// <summary>
    /// Last saved content text, kept apart from the bound text and not raised as a property change.
    /// </summary>
    private string _savedContentText = string.Empty;

    [ObservableProperty]
    private string _projectName = "Project";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _commentDraft = string.Empty;

    [ObservableProperty]
    private string _newTaskTitle = string.Empty;

    [ObservableProperty]
    private string _deleteDialogMessage = string.Empty;

    [ObservableProperty]
    private string _reminderAtDraft = string.Empty;

    [ObservableProperty]
    private string _reminderNoteDraft = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusMessageIsSuccess = true;

    /// <summary>
    /// Current main view; the constructor sets it from the normalized initial view, and
    /// ApplyEnabledFeatures resets it to "board" when the tab is unavailable.
    /// </summary>
    [ObservableProperty]
    private string _viewLayout = "board";

    [ObservableProperty]
    private string _editTitleDraft = string.Empty;

    [ObservableProperty]
    private string _chatStatusMessage = string.Empty;

    /// <summary>
    /// Board columns whose task cards get their theme colors re-applied in
    /// RefreshSectionThemeColors.
    /// </summary>
    public ObservableCollection<BoardColumnViewModel> Columns { get; } = new();
    public ObservableCollection<SectionTaskGroupViewModel> SectionGroups { get; } = new();
    public ObservableCollection<TimelineTaskItemViewModel> TimelineTasks { get; } = new();
    public ObservableCollection<TimelineDayHeaderViewModel> TimelineDayHeaders { get; } = new();
    public ObservableCollection<Message> ChatMessages { get; } = new();

    public ObservableCollection<ProjectSection> Sections { get; } = new();
    public ObservableCollection<TaskComment> Comments { get; } = new();
    public ObservableCollection<MoveColumnItemViewModel> MoveTargets { get; } = new();
    public ObservableCollection<TaskAttachment> Attachments { get; } = new();
    public ObservableCollection<TaskReminderItemViewModel> Reminders { get; } = new();
    /// <summary>
    /// Feature names from the server; replaced as a whole by ApplyEnabledFeatures and never null
    /// after that call.
    /// </summary>
    private IReadOnlyList<string> _enabledFeatures = Array.Empty<string>();
    /// <summary>
    /// Full task list kept apart from the filtered collections bound to the views.
    /// </summary>
    private List<ProjectTask> _allTasks = new();

    /// <summary>
    /// Default schedule label is shown until tasks with dates are loaded.
    /// </summary>
    [ObservableProperty]
    private string _projectScheduleLabel = "Task tarihleri henüz girilmedi";

    [ObservableProperty]
    private IReadOnlyList<ProgressSegment> _dashboardSegments = Array.Empty<ProgressSegment>();

    [ObservableProperty]
    private string _dashboardCompletionLabel = "0 / 0";

    [ObservableProperty]
    private string _dashboardCompletionHint = "Henüz görev yok";

    [ObservableProperty]
    private string _dashboardApprovalHint = "Onay bekleyen görev yok";

    [ObservableProperty]
    private string _dashboardDueHint = "Bugün teslim yok";

    [ObservableProperty]
    private string _dashboardActivityMessage = "";

    [ObservableProperty]
    private string _dashboardAttentionTitle = "Müdahale gereken işler";

    [ObservableProperty]
    private string _dashboardFilter = "attention";

    /// <summary>
    /// Default period equals the first entry of DashboardPeriods, so the period picker starts on a
    /// valid option.
    /// </summary>
    [ObservableProperty]
    private string _dashboardPeriod = "7 gün";
    /// <summary>
    /// Dashboard refresh timer with a one-minute interval; the constructor only attaches the Tick
    /// handler and does not start it.
    /// </summary>
    private readonly DispatcherTimer _dashboardTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private List<ProjectTaskActivity> _dashboardActivity = new();
    private string _dashboardActivityError = "";

    public ObservableCollection<DashboardPerson> DashboardPeople { get; } = new();
    /// <summary>
    /// Period choices for the dashboard, kept as display strings that are also used as values.
    /// </summary>
    public string[] DashboardPeriods { get; } = { "7 gün", "14 gün", "30 gün" };
    public ObservableCollection<DashboardRow> DashboardAttention { get; } = new();
    public ObservableCollection<DashboardRow> DashboardUpcoming { get; } = new();
    public ObservableCollection<DashboardRow> DashboardDependencies { get; } = new();
    public ObservableCollection<DashboardRow> DashboardContent { get; } = new();
    public ObservableCollection<DashboardRow> DashboardActivityRows { get; } = new();
    public ObservableCollection<DashboardSummaryRow> DashboardSections { get; } = new();
    public ObservableCollection<DashboardSummaryRow> DashboardTeam { get; } = new();
    public ObservableCollection<DashboardStatusStatViewModel> DashboardStatusStats { get; } = new();

    public ObservableCollection<TaskAssigneeChipViewModel> AssigneeChips { get; } = new();
    public ObservableCollection<TaskPriorityOptionViewModel> PriorityOptions { get; } = new();

    [ObservableProperty]
    private string _detailSaveError = string.Empty;

    /// <summary>
    /// Preferred detail pane width in pixels; the minimum and maximum bounds are exposed separately
    /// and recomputed on viewport change.
    /// </summary>
    private double _preferredTaskDetailWidth = 520;
    /// <summary>
    /// Picker for task dependencies, set up once with its placeholder and icon.
    /// </summary>
    public SearchMultiSelectViewModel DependencyPicker { get; } = new()
    {
        Placeholder = "Görev ara ve ekle…",
        IconKind = MaterialIconKind.Sitemap
    };

    /// <summary>
    /// Picker for people to notify, configured the same way as DependencyPicker.
    /// </summary>
    public SearchMultiSelectViewModel NotificationPicker { get; } = new()
    {
        Placeholder = "Kişi ara ve ekle…",
        IconKind = MaterialIconKind.AccountMultiple
    };

    [ObservableProperty]
    private string _filesErrorMessage = string.Empty;

    public ObservableCollection<ProjectFileItemViewModel> TaskFileItems { get; } = new();
    public ObservableCollection<ProjectFileItemViewModel> ChatFileItems { get; } = new();
    /// <summary>
    /// Stops used when the list view is grouped by stop; their groups are published through
    /// StopGroups.
    /// </summary>
    private List<ProjectStop> _listStops = new();

    public ObservableCollection<SectionTaskGroupViewModel> StopGroups { get; } = new();
    /// <summary>
    /// Ids of collapsed list sections, compared ordinally; the timeline keeps its own separate set.
    /// </summary>
    private readonly HashSet<string> _collapsedSectionIds = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _listAssigneeQuery = string.Empty;

    public ObservableCollection<TaskAssigneeChipViewModel> ListAssigneeOptions { get; } = new();

    /// <summary>
    /// Revision comment per task id, replaced as a whole rather than mutated.
    /// </summary>
    private Dictionary<string, VideoComment> _revisionCommentByTaskId = new();
    private readonly List<RevisionTaskItemViewModel> _filteredRevisionTasks = new();
    private readonly List<AppFile> _revisionGalleryFiles = new();
    /// <summary>
    /// Number of revision tasks shown, starting at one page of RevisionPageSize.
    /// </summary>
    private int _revisionVisibleLimit = RevisionPageSize;

    [ObservableProperty]
    private string _revisionUploadStatus = string.Empty;

    [ObservableProperty]
    private string _revisionUploadFileName = string.Empty;

    public ObservableCollection<RevisionTaskItemViewModel> RevisionTasks { get; } = new();
    public ObservableCollection<RevisionVideoChipViewModel> RevisionVideos { get; } = new();

    [ObservableProperty]
    private string _revisionErrorMessage = string.Empty;

    [ObservableProperty]
    private string _revisionFilter = "all";

    [ObservableProperty]
    private string _revisionSearch = string.Empty;

    [ObservableProperty]
    private string _revisionTaskTitle = string.Empty;

    [ObservableProperty]
    private string _revisionTaskContent = string.Empty;

    /// <summary>
    /// Timecode draft starts at zero in minutes:seconds:milliseconds form.
    /// </summary>
    [ObservableProperty]
    private string _revisionTaskTimecode = "00:00:000";

    [ObservableProperty]
    private string _bulkRevisionInput = string.Empty;

    [ObservableProperty]
    private string _bulkRevisionStatus = string.Empty;

    [ObservableProperty]
    private bool _deleteProjectFiles = true;

    [ObservableProperty]
    private string _deleteProjectErrorMessage = string.Empty;

    [ObservableProperty]
    private string _settingsErrorMessage = string.Empty;

    [ObservableProperty]
    private string _settingsProjectName = string.Empty;

    [ObservableProperty]
    private string _settingsDescription = string.Empty;

    /// <summary>
    /// Season and episode numbers are decimal, as numeric input controls bind them, and both start
    /// at 1.
    /// </summary>
    [ObservableProperty]
    private decimal _settingsSeasonNumber = 1;

    [ObservableProperty]
    private decimal _settingsEpisodeNumber = 1;

    [ObservableProperty]
    private string _settingsStatus = "Active";

    /// <summary>
    /// Status values offered in project settings; the default SettingsStatus "Active" is the first
    /// of them.
    /// </summary>
    public IReadOnlyList<string> ProjectStatusOptions { get; } = new[] { "Active", "Passive", "Complete" };

    [ObservableProperty]
    private string _settingsOwnerName = string.Empty;

    public ObservableCollection<ProjectMember> ProjectMembers { get; } = new();
    public ObservableCollection<RoleSimple> ProjectAllowedRoles { get; } = new();

    public ObservableCollection<UserSummary> AvailableUsersToAdd { get; } = new();

    public ObservableCollection<RoleSimple> AvailableRolesToAdd { get; } = new();
    public ObservableCollection<SubtaskItemViewModel> SelectedSubtasks { get; } = new();

    [ObservableProperty]
    private string _newSubtaskTitle = string.Empty;

    /// <summary>
    /// Changing the hidden subtask note also raises a change for HasSelectedHiddenSubtasks, so
    /// bindings on that flag update together with the note.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedHiddenSubtasks))]
    private string _selectedHiddenSubtaskNote = string.Empty;
    public ObservableCollection<TimelineDependencyViewModel> TimelineDependencies { get; } = new();
    public ObservableCollection<TimelineSectionGroupViewModel> TimelineGroups { get; } = new();
    public ObservableCollection<TimelineWeekHeaderViewModel> TimelineWeekHeaders { get; } = new();
    /// <summary>
    /// Collapsed section ids for the timeline, kept apart from the list view's set so each view
    /// collapses on its own.
    /// </summary>
    private readonly HashSet<string> _timelineCollapsedSectionIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Timeline focus starts at the start of the current week, not at today.
    /// </summary>
    [ObservableProperty]
    private DateTime _timelineFocusDate = StartOfWeek(DateTime.Today);

    [ObservableProperty]
    private int _timelineScaleWeeks = DefaultTimelineWeeks;

    [ObservableProperty]
    private double _timelineWeekWidth = TimelineWeekColumnWidth;
    public VideoTaskSettingsViewModel NewVideoTask { get; } = new();

    public VideoTaskSettingsViewModel DetailVideoTask { get; } = new();

    /// <summary>
    /// Only services, projectId, projectName and goBack are required; every other callback and the
    /// initial view, task and mode default to null or false.
    /// </summary>
    public TaskBoardViewModel(AppServices services, string projectId, string projectName, Action goBack,
        Action<string>? openChannel = null, Action<string>? openScenario = null, Action<string>? openAsset = null,
        Action<string>? openVideoReview = null, string? initialView = null, string? initialTaskId = null, bool contentOnly = false)
    {
        _services = services;
        // Comment rows are initialized before any overlay or gallery setup that follows.
        InitializeCommentRows();
        IsContentOnly = contentOnly;
        _initialTaskId = initialTaskId;
        _goBack = goBack;
        _openChannel = openChannel;
        _openScenario = openScenario;
        _openAsset = openAsset;
        _openVideoReview = openVideoReview;
        // The overlays also receive the video review callback that was just stored in
        // _openVideoReview.
        InitializeBoardOverlays(openVideoReview);
        InitializeAttachmentGallery();
        BindCommentPreviewGallery();
        // ---------- Content section: three kind columns (subtitles/scripts/music) ----------
        SubtitlesColumn = new ContentKindColumnViewModel(
            "subtitles",
            "Altyazı",
            MaterialIconKind.ShieldCheck,
            ProjectMembers);
        // All three columns are handed the same ProjectMembers instance, so member changes are
        // seen by each of them.
        ScriptsColumn = new ContentKindColumnViewModel(
            "scripts",
            "Senaryo",
            MaterialIconKind.ScriptTextOutline,
            ProjectMembers);
        MusicColumn = new ContentKindColumnViewModel(
            "music",
            "Müzik",
            MaterialIconKind.Music,
            ProjectMembers);
        // Attaches OnContentColumnChanged to each column in ContentColumns so property changes on
        // a column reach this view model.
        foreach (var column in ContentColumns)
        {
            column.PropertyChanged += OnContentColumnChanged;
        }

        ProjectId = projectId;
        // A null project name falls back to "Project".
        ProjectName = projectName ?? "Project";
        // The reminder draft is prefilled from DefaultReminderAt so the form opens with a ready
        // value.
        ReminderAtDraft = DefaultReminderAt();
        // Subscribed before the first view is resolved, so later breakpoint changes trigger the
        // pane and viewport notifications.
        Layout.PropertyChanged += OnLayoutChanged;
        // A null or blank initial view falls back to the app's default project view before it is
        // normalized; for example "Whiteboard" becomes "canva".
        var resolvedView = NormalizeProjectView(string.IsNullOrWhiteSpace(initialView)
            ? _services.AppSettings.DefaultProjectView
            : initialView);
        // "chat" is never used as the layout: the board is shown underneath and the chat is opened
        // through OpenProjectChatAsync.
        ViewLayout = resolvedView == "chat" ? "board" : resolvedView;
        if (resolvedView == "chat")
        {
            // The chat open is not awaited, so the constructor returns while it is still running.
            _ = OpenProjectChatAsync();
        }

        // Re-brush section canvases on explicit theme switches.
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged += OnActualThemeVariantChanged;

        // Only the tick handler is attached here; the timer's one-minute interval is set on the
        // field.
        _dashboardTimer.Tick += DashboardTick;

        // In content-only mode the content load task is kept in InitialContentLoad and the method
        // returns, so LoadAsync is not started.
        if (IsContentOnly)
        {
            InitialContentLoad = LoadContentAsync();
            return;
        }

        // The full load is started but not awaited; the constructor returns before any data
        // arrives.
        _ = LoadAsync();
    }

    /// <summary>
    /// Raised by the application on theme variant change; it simply reapplies colors across the
    /// views.
    /// </summary>
    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        RefreshSectionThemeColors();
    }

    /// <summary>
    /// Walks every themed surface: the selected task, calendar progress, content columns, each
    /// board card, each list section and stop group with its tasks, then the timeline groups. List
    /// tasks have their meta recomputed through ApplyTaskListMeta instead of a color refresh.
    /// </summary>
    private void RefreshSectionThemeColors()
    {
        SelectedTask?.RefreshThemeColors();
        RefreshCalendarProgress();
        foreach (var column in ContentColumns) column.RefreshThemeColors();
        foreach (var column in Columns)
            foreach (var card in column.Tasks) card.RefreshThemeColors();
        foreach (var group in SectionGroups.Concat(StopGroups))
        {
            group.RefreshThemeColors();
            foreach (var task in group.Tasks)
            {
                ApplyTaskListMeta(task);
            }
        }
        foreach (var group in TimelineGroups) group.RefreshThemeColors();
    }

    /// <summary>
    /// Trims and lowercases the view name with the invariant culture, maps "whiteboard" to "canva",
    /// and returns it only if it is a known view; for example "  Timeline" gives "timeline" and
    /// "kanban" gives "board".
    /// </summary>
    private static string NormalizeProjectView(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized == "whiteboard")
        {
            normalized = "canva";
        }

        return normalized is "board" or "files" or "canva" or "list" or "chat" or "timeline" or "calendar"
            or "revision" or "settings" or "dashboard" or "content"
            ? normalized
            : "board";
    }

    /// <summary>
    /// Only the compact, wide, mode and width properties of the layout state matter; other property
    /// names are ignored.
    /// </summary>
    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LayoutBreakpoints.IsCompact)
            or nameof(LayoutBreakpoints.IsWide)
            or nameof(LayoutBreakpoints.Mode)
            or nameof(LayoutBreakpoints.Width))
        {
            NotifyPaneVisibility();
            NotifyViewportDrivenLayout();
        }
    }

    /// <summary>
    /// Keeps the current height, so only a width change can trigger an update.
    /// </summary>
    public void UpdateViewportWidth(double width)
    {
        UpdateViewportSize(width, ViewportHeight);
    }

    /// <summary>
    /// A dimension counts as changed only when it is positive and differs by at least one unit; for
    /// example a width going from 800 to 800.4 is ignored, and so is a width of 0.
    /// </summary>
    public void UpdateViewportSize(double width, double height)
    {
        var widthChanged = width > 0 && Math.Abs(width - ViewportWidth) >= 1;
        var heightChanged = height > 0 && Math.Abs(height - ViewportHeight) >= 1;
        if (!widthChanged && !heightChanged)
        {
            return;
        }

        // Only the dimensions that changed are written, then the derived layout notifications are
        // raised once for both.
        if (widthChanged)
        {
            ViewportWidth = width;
        }

        if (heightChanged)
        {
            ViewportHeight = height;
        }

        NotifyViewportDrivenLayout();
    }

    /// <summary>
    /// Recomputes nothing itself; it raises change events so bindings re-read the computed pane
    /// widths, dashboard and content grid column counts, board column sizes and revision layout
    /// switches.
    /// </summary>
    private void NotifyViewportDrivenLayout()
    {
        OnPropertyChanged(nameof(DetailPaneWidth));
        OnPropertyChanged(nameof(TaskDetailMinimumWidth));
        OnPropertyChanged(nameof(TaskDetailMaximumWidth));
        OnPropertyChanged(nameof(CanResizeTaskDetail));
        OnPropertyChanged(nameof(DashboardMetricColumns));
        OnPropertyChanged(nameof(DashboardPanelColumns));
        OnPropertyChanged(nameof(ContentGridColumns));
        OnPropertyChanged(nameof(ContentKindGridColumns));
        OnPropertyChanged(nameof(VisibleContentGridColumns));
        OnPropertyChanged(nameof(BoardContentWidth));
        OnPropertyChanged(nameof(BoardColumnWidth));
        OnPropertyChanged(nameof(BoardColumnBodyHeight));
        OnPropertyChanged(nameof(UseCompactRevisionForm));
        OnPropertyChanged(nameof(UseWideRevisionTable));
        OnPropertyChanged(nameof(UseCompactRevisionCards));
        OnPropertyChanged(nameof(RevisionPlayerHeight));
        OnPropertyChanged(nameof(RevisionTopMaxHeight));
        OnPropertyChanged(nameof(RevisionCardColumns));
    }

    /// <summary>
    /// Raises change events for the pane visibility and placement properties, then chains into the
    /// viewport notifications because pane widths depend on the same breakpoints.
    /// </summary>
    private void NotifyPaneVisibility()
    {
        OnPropertyChanged(nameof(IsCompactLayout));
        OnPropertyChanged(nameof(IsWideLayout));
        OnPropertyChanged(nameof(ShowRightPane));
        OnPropertyChanged(nameof(ShowBoardPane));
        OnPropertyChanged(nameof(ShowDetailPane));
        OnPropertyChanged(nameof(ShowProjectChatPane));
        OnPropertyChanged(nameof(ShowCompactBack));
        OnPropertyChanged(nameof(CanReopenDetail));
        OnPropertyChanged(nameof(BoardColumnSpan));
        OnPropertyChanged(nameof(DetailColumn));
        OnPropertyChanged(nameof(DetailColumnSpan));
        OnPropertyChanged(nameof(DetailPaneWidth));
        OnPropertyChanged(nameof(BoardPaneMargin));
        OnPropertyChanged(nameof(ShowOpenChatButton));
        OnPropertyChanged(nameof(CanOpenProjectChatInMain));
        NotifyViewportDrivenLayout();
    }

    /// <summary>
    /// The generated command calls the goBack callback given to the constructor.
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        _goBack();
    }

    /// <summary>
    /// Reloads the whole board through LoadAsync and awaits it, unlike the fire-and-forget load in
    /// the constructor.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Does nothing when no task is selected, so the detail pane never opens empty.
    /// </summary>
    [RelayCommand]
    private void OpenTaskDetail()
    {
        if (SelectedTask is null) return;

        ShowTaskDetail = true;
    }

    /// <summary>
    /// Closes the detail pane if it is open, otherwise opens it through OpenTaskDetail with its
    /// null check.
    /// </summary>
    [RelayCommand]
    private void ToggleTaskDetail()
    {
        if (ShowTaskDetail)
        {
            CloseTaskDetail();
            return;
        }

        OpenTaskDetail();
    }

    /// <summary>
    /// _enabledFeatures is set first because CanGroupListByStop and the tab availability checks
    /// read it. A null list counts as no features. Stop grouping is switched off when no longer
    /// allowed, the layout falls back to "board" when its tab is gone, and an open chat panel is
    /// closed when the chat tab is hidden.
    /// </summary>
    private void ApplyEnabledFeatures(IReadOnlyList<string>? features)
    {
        _enabledFeatures = features ?? Array.Empty<string>();
        OnPropertyChanged(nameof(CanGroupListByStop));
        if (!CanGroupListByStop)
        {
            GroupListByStop = false;
        }

        NotifyTabVisibility();
        if (!TabIsAvailable(ViewLayout))
        {
            ViewLayout = "board";
        }

        if (ShowProjectChatPanel && !ShowChatTab)
        {
            CloseProjectChatPanel();
        }
    }
}
