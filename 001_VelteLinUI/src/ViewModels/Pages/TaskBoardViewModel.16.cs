using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    [ObservableProperty]
    private DateTime? detailDueDate;

    [ObservableProperty]
    private bool detailIsPrivate;

    /// <summary>
    /// This starts as an empty string rather than null, so bindings always get text. The other
    /// message and status strings here follow the same rule.
    /// </summary>
    [ObservableProperty]
    private string detailSaveError = "";

    /// <summary>
    /// CanChangeDetailSelections is computed from this flag, so changing it must also raise a
    /// change notice for that property. Without this, bound selectors would keep their old enabled
    /// state while a save runs or after it ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeDetailSelections))]
    private bool isSavingDetail;

    [ObservableProperty]
    private bool isLoadingFiles;

    [ObservableProperty]
    private string filesErrorMessage = "";

    [ObservableProperty]
    private bool groupListByStop;

    [ObservableProperty]
    private bool showRevisionTasks = true;

    [ObservableProperty]
    private string? preferredCreateSectionId;

    [ObservableProperty]
    private TaskCardViewModel? listQuickEditTask;

    [ObservableProperty]
    private string listAssigneeQuery = "";

    [ObservableProperty]
    private DateTime? listEditStartDate;

    [ObservableProperty]
    private DateTime? listEditDueDate;

    [ObservableProperty]
    private bool isLoadingRevision;

    [ObservableProperty]
    private bool isRevisionUploading;

    [ObservableProperty]
    private double revisionUploadProgress;

    [ObservableProperty]
    private string revisionUploadStatus = "";

    [ObservableProperty]
    private string revisionUploadFileName = "";

    /// <summary>
    /// This flag covers uploads whose progress can't be measured, where RevisionUploadProgress has
    /// no meaningful value to show.
    /// </summary>
    [ObservableProperty]
    private bool isRevisionUploadIndeterminate;

    [ObservableProperty]
    private bool isRevisionSaving;

    [ObservableProperty]
    private bool isRevisionTaskSaving;

    [ObservableProperty]
    private bool isBulkRevisionProcessing;

    [ObservableProperty]
    private bool revisionVideoCollapsed;

    [ObservableProperty]
    private bool showBulkRevisionPanel;

    [ObservableProperty]
    private string revisionErrorMessage = "";

    /// <summary>
    /// The revision list opens on the "open" filter, so tasks outside that filter stay hidden until
    /// the user switches it.
    /// </summary>
    [ObservableProperty]
    private string revisionFilter = "open";

    [ObservableProperty]
    private string revisionSearch = "";

    [ObservableProperty]
    private string revisionTaskTitle = "";

    [ObservableProperty]
    private string revisionTaskContent = "";

    [ObservableProperty]
    private string revisionTaskTimecode = "";

    [ObservableProperty]
    private string bulkRevisionInput = "";

    [ObservableProperty]
    private string bulkRevisionStatus = "";

    [ObservableProperty]
    private ProjectSection? selectedRevisionSection;

    [ObservableProperty]
    private ProjectMember? selectedRevisionAssignee;
}
