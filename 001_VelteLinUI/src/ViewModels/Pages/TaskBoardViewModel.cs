/*
 * Holds the state of a single task board page, split across partial class files, as fields only.
 * Each field marked [ObservableProperty] is turned by the CommunityToolkit source generator into a
 * public property that raises change notifications, while plain private fields carry state that is
 * not bound directly. The fields fall into groups for the board and its filters, task detail
 * editing, the dashboard summary, list editing, revision media and uploads, project settings,
 * calendar refresh, subtasks, project content with a music player and viewer, and timeline layout
 * sizes.
 */
using System;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages
{
    public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
    {
        private const string SubtitleLanguageCode = "tr";

        /// <summary>
        /// Readonly, so it can only be assigned in a constructor and stays the same object for the
        /// page's whole lifetime.
        /// </summary>
        private readonly AppServices _services;
        /// <summary>
        /// Unlike the fields around it this one is not readonly, so it can be replaced after
        /// construction.
        /// </summary>
        private TaskDeliveryViewModel _delivery;
        /// <summary>
        /// These readonly delegates are fixed at construction; the four Action&lt;string&gt; fields
        /// each take a single string argument when invoked.
        /// </summary>
        private readonly Action _goBack;
        private readonly Action<string> _openChannel;
        private readonly Action<string> _openScenario;
        private readonly Action<string> _openAsset;
        private readonly Action<string> _openVideoReview;

        /// <summary>
        /// Set this and the other generated properties through their PascalCase properties (for
        /// example IsLoading) rather than the underscore field, or bound views will not be notified
        /// of the change.
        /// </summary>
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _showBoardFilterPanel;
        [ObservableProperty] private bool _showSubtasks;
        [ObservableProperty] private BoardFilterOptionViewModel _selectedBoardStatusFilter;
        [ObservableProperty] private BoardFilterOptionViewModel _selectedBoardAssigneeFilter;
        [ObservableProperty] private TaskCardViewModel _selectedTask;
        [ObservableProperty] private bool _showTaskDetail;
        [ObservableProperty] private bool _isLoadingComments;
        [ObservableProperty] private bool _isSendingComment;
        [ObservableProperty] private bool _isDetailBusy;
        [ObservableProperty] private bool _showDeleteDialog;
        [ObservableProperty] private bool _showEditTitleDialog;
        [ObservableProperty] private string _preferredCreateColumnId;
        [ObservableProperty] private bool _isLoadingChat;
        [ObservableProperty] private string _projectChatChannelId;
        [ObservableProperty] private bool _showProjectChatPanel;
        [ObservableProperty] private SceneBoardViewModel _embeddedSceneBoard;
        [ObservableProperty] private ChannelStreamViewModel _embeddedProjectChat;
        [ObservableProperty] private bool _isLoadingBreakdown;
        [ObservableProperty] private bool _breakdownRequirementsMet;
        [ObservableProperty] private int _breakdownValidAttachmentCount;
        [ObservableProperty] private bool _showBreakdownDoneGate;
        /// <summary>
        /// Both viewport sizes start at 0 until something assigns them, so any code that divides by
        /// or lays out against them must handle the zero case.
        /// </summary>
        [ObservableProperty] private double _viewportWidth;
        [ObservableProperty] private double _viewportHeight;

        /// <summary>
        /// A fixed user-facing message held as a compile-time constant, so every use shares the
        /// same text.
        /// </summary>
        private const string ParentDoneReason =
            "Ana görev tamamlandı; alt görevi yeniden açmak için önce ana görevi geri alın.";
        private string _initialTaskId;
        private string _pendingDoneColumnId;
        private string _projectOwnerId;
        private bool _projectIsPassive;
        private bool _projectIsCompleted;

        // ----------------------------------------------------------------
        // Pano özeti (anasayfa paneli): görevlerin durumuna göre
        // sayaçlar / ilerleme.
        // ----------------------------------------------------------------
        [ObservableProperty] private double _dashboardWidth;
        [ObservableProperty] private int _dashboardTotalTasks;
        [ObservableProperty] private int _dashboardCompletedCount;
        [ObservableProperty] private int _dashboardIncompleteCount;
        [ObservableProperty] private int _dashboardOverdueCount;
        [ObservableProperty] private int _dashboardUnassignedCount;
        [ObservableProperty] private int _dashboardSectionCount;
        [ObservableProperty] private int _dashboardPendingCount;
        [ObservableProperty] private int _dashboardUpcomingCount;
        [ObservableProperty] private int _dashboardPercent;
        [ObservableProperty] private DashboardPerson _dashboardPerson;
        private VelteLin.Core.Models.Project _dashboardProject;
        /// <summary>
        /// A plain int with no change notification, unlike the dashboard counters above it.
        /// </summary>
        private int _dashboardActivityRequest;

        // detaydaki alanları göstermek/düzenlemek için
        private bool _suppressDetailSave;
        [ObservableProperty] private MoveColumnItemViewModel _selectedStatusColumn;
        [ObservableProperty] private ProjectSection _selectedDetailSection;
        [ObservableProperty] private DateTime? _detailStartDate;
        [ObservableProperty] private DateTime? _detailDueDate;
        [ObservableProperty] private bool _detailIsPrivate;
        /// <summary>
        /// NotifyPropertyChangedFor makes every change to IsSavingDetail also raise a change
        /// notification for CanChangeDetailSelections, so bindings to that derived property
        /// refresh; without the attribute they would keep a stale value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanChangeDetailSelections))]
        private bool _isSavingDetail;
        private string _detailPickerTaskId;

        [ObservableProperty] private bool _isLoadingFiles;

        [ObservableProperty] private bool _groupListByStop;
        private bool _loadingListStops;
        private bool _suppressListDateSave;
        [ObservableProperty] private bool _showRevisionTasks;
        [ObservableProperty] private string _preferredCreateSectionId;
        [ObservableProperty] private TaskCardViewModel _listQuickEditTask;
        [ObservableProperty] private DateTime? _listEditStartDate;
        [ObservableProperty] private DateTime? _listEditDueDate;

        private string _projectFolderId;

        /// <summary>
        /// A constant page size of 10 items.
        /// </summary>
        private const int RevisionPageSize = 10;
        /// <summary>
        /// Each CancellationTokenSource field holds at most one source at a time; assigning a new
        /// one does not cancel or dispose the previous one by itself.
        /// </summary>
        private CancellationTokenSource _revisionMediaCts;
        private CancellationTokenSource _revisionLoadCts;
        /// <summary>
        /// Avalonia's DispatcherTimer raises its Tick on the UI dispatcher thread, so tick handlers
        /// can touch bound properties directly.
        /// </summary>
        private DispatcherTimer _revisionProcessingTimer;
        private string _activeRevisionVideoFileId;
        private string _loadedRevisionMediaFileId;
        private VideoPlaybackViewModel _revisionPlayback;
        [ObservableProperty] private bool _isLoadingRevision;
        [ObservableProperty] private bool _isRevisionUploading;
        [ObservableProperty] private double _revisionUploadProgress;
        [ObservableProperty] private bool _isRevisionUploadIndeterminate;
        /// <summary>
        /// A plain int with no change notification, separate from the observable upload flags and
        /// progress around it.
        /// </summary>
        private int _revisionUploadGeneration;
        [ObservableProperty] private bool _isRevisionSaving;
        [ObservableProperty] private bool _isRevisionTaskSaving;
        [ObservableProperty] private bool _isBulkRevisionProcessing;
        [ObservableProperty] private bool _revisionVideoCollapsed;
        [ObservableProperty] private bool _showBulkRevisionPanel;
        [ObservableProperty] private ProjectSection _selectedRevisionSection;
        [ObservableProperty] private ProjectMember _selectedRevisionAssignee;

        [ObservableProperty] private bool _isLoadingSettings;
        [ObservableProperty] private bool _isSavingProjectSettings;
        [ObservableProperty] private bool _isDeletingProject;
        [ObservableProperty] private bool _showDeleteProjectConfirm;
        [ObservableProperty] private UserSummary _selectedUserToAdd;
        [ObservableProperty] private RoleSimple _selectedRoleToAdd;
        [ObservableProperty] private bool _settingsIsPrivate;
        [ObservableProperty] private bool _settingsIsCompleted;
        [ObservableProperty] private bool _settingsIsPassive;
        [ObservableProperty] private bool _settingsRoleBasedTaskVisibility;
        [ObservableProperty] private DateTime? _settingsStartDate;
        [ObservableProperty] private DateTime? _settingsEndDate;

        [ObservableProperty] private bool _isLoadingCalendar;
        private DateTimeOffset _calendarLastRefresh;
        private string _calendarScopeKey;
        private string _calendarRangeKey;
        private bool _calendarRefreshInProgress;
        private bool _calendarRefreshQueued;

        private string _subtaskPanelTaskId;
        /// <summary>
        /// As with IsSavingDetail, changes to IsCreatingSubtask also notify CanAddSubtask so
        /// bindings to that computed property re-evaluate.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddSubtask))]
        private bool _isCreatingSubtask;

        private VelteLin.Core.Models.Project _contentProject;
        private ProjectContentFolders _contentFolders;
        private bool _contentPresenceHooked;
        /// <summary>
        /// LibVLC and MediaPlayer from LibVLCSharp both implement IDisposable and wrap native
        /// resources.
        /// </summary>
        private LibVLC _contentMusicLibVlc;
        private bool _contentMusicReady;
        private string _contentMusicUrl;
        [ObservableProperty] private bool _isLoadingContent;
        [ObservableProperty] private bool _contentMusicAvailable;
        [ObservableProperty] private bool _isContentMusicPlaying;
        [ObservableProperty] private double _contentMusicProgress;
        /// <summary>
        /// Exposing the MediaPlayer as an observable property lets a view bind to it and pick up a
        /// replaced player instance.
        /// </summary>
        [ObservableProperty] private MediaPlayer _contentMusicPlayer;
        [ObservableProperty] private bool _showContentViewer;
        [ObservableProperty] private bool _isLoadingContentViewer;
        [ObservableProperty] private bool _contentViewerHasText;
        private ContentFileItemViewModel _contentViewerFile;
        private bool _suppressContentMusicSeek;
        /// <summary>
        /// Nullable, so null can stand for no stored position; LibVLC's MediaPlayer.Position is a
        /// float fraction from 0 to 1 of the media length.
        /// </summary>
        private float? _pendingContentMusicPosition;
        [ObservableProperty] private bool _isSavingContentText;

        /// <summary>
        /// These public constants are in Avalonia device-independent units and are compiled into
        /// any referencing code, so changing them requires rebuilding those callers. For scale, a
        /// label column plus the 14 default weeks spans 224 + 14 × 168 = 2576 units wide.
        /// </summary>
        public const double TimelineHeaderHeight = 48d;
        public const double TimelineLabelColumnWidth = 224d;
        public const double TimelineWeekColumnWidth = 168d;
        public const double TimelineSectionHeight = 40d;
        public const double TimelineRowHeight = 40d;
        /// <summary>
        /// Private, unlike the public layout constants above, so only this class sees the default
        /// week count.
        /// </summary>
        private const int DefaultTimelineWeeks = 14;
        private bool _timelineDidAutoFit;
    }
}
