using CommunityToolkit.Mvvm.ComponentModel;

using LibVLCSharp.Shared;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field makes CommunityToolkit.Mvvm generate a public property with
    /// change notification; bindings use the generated property name, so set the property rather
    /// than the field or no change event is raised.
    /// </summary>
    [ObservableProperty]
    private string _contentStatusMessage;

    [ObservableProperty]
    private bool _contentMusicAvailable;

    [ObservableProperty]
    private bool _isContentMusicPlaying;

    [ObservableProperty]
    private string _contentMusicPositionLabel;

    [ObservableProperty]
    private string _contentMusicDurationLabel;

    [ObservableProperty]
    private string _contentMusicTrackLabel;

    [ObservableProperty]
    private double _contentMusicProgress;

    /// <summary>
    /// The player is kept as an observable property so a bound video view can attach to it; null
    /// means no player is attached.
    /// </summary>
    [ObservableProperty]
    private MediaPlayer? _contentMusicPlayer;

    [ObservableProperty]
    private bool _showContentViewer;

    [ObservableProperty]
    private bool _isLoadingContentViewer;

    [ObservableProperty]
    private string _contentViewerTitle;

    [ObservableProperty]
    private string _contentViewerSubtitle;

    [ObservableProperty]
    private string _contentViewerText;

    [ObservableProperty]
    private string _contentViewerMessage;

    [ObservableProperty]
    private bool _contentViewerHasText;

    [ObservableProperty]
    private string _selectedContentKind;

    [ObservableProperty]
    private bool _isSavingContentText;

    [ObservableProperty]
    private string _projectName;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage;

    /// <summary>
    /// Null means no task is selected.
    /// </summary>
    [ObservableProperty]
    private TaskCardViewModel? _selectedTask;

    [ObservableProperty]
    private bool _showTaskDetail;

    [ObservableProperty]
    private string _commentDraft;

    [ObservableProperty]
    private string _newTaskTitle;

    [ObservableProperty]
    private bool _isLoadingComments;

    [ObservableProperty]
    private bool _isDetailBusy;

    [ObservableProperty]
    private bool _showDeleteDialog;

    [ObservableProperty]
    private string _deleteDialogMessage;

    [ObservableProperty]
    private string _reminderAtDraft;

    [ObservableProperty]
    private string _reminderNoteDraft;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _statusMessageIsSuccess;

    [ObservableProperty]
    private string _viewLayout;

    [ObservableProperty]
    private string _editTitleDraft;

    /// <summary>
    /// These partial declarations receive the generator's change callbacks; a declaration with no
    /// implementing body is removed at compile time and costs nothing.
    /// </summary>
    partial void OnContentMusicAvailableChanged(bool value);

    partial void OnContentMusicProgressChanged(double value);

    partial void OnContentViewerTextChanged(string value);

    partial void OnSelectedContentKindChanged(string value);

    partial void OnIsSavingContentTextChanged(bool value);

    /// <summary>
    /// Runs after the selected task has already been stored, so reading SelectedTask inside it
    /// returns the new value.
    /// </summary>
    partial void OnSelectedTaskChanged(TaskCardViewModel? value);

    partial void OnShowTaskDetailChanged(bool value);

    partial void OnCommentDraftChanged(string value);

    partial void OnStatusMessageChanged(string value);

    partial void OnViewLayoutChanged(string value);
}
