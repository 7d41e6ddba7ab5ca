/*
 * Backs the scene board page, which holds the canvas items (layouts, backgrounds and notes), the
 * groups, the selection, the zoom and view flags, and the delete confirmation flow. The
 * constructor reads the canvas navigation setting and starts loading without waiting for it.
 * Deleting takes two steps: RequestDeleteSelected snapshots the selection into _deleteSelection
 * and fills the dialog text, then ConfirmDeleteAsync or CancelDelete consumes that snapshot.
 * ConfirmDeleteAsync calls ApiClient once per item, removes deleted notes locally, reloads the
 * workspace only when a non-note item was targeted, and reselects the selected items that
 * survived. Resizing also takes two steps: CanResizeItem checks the item's lock, and
 * BeginCanvasResize records the item's placement before it changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Comments;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    private const double BoardPadding = 320;
    private double _viewportWidth;
    private double _viewportHeight;

    private const double DefaultLayoutWidth = 400;
    private const double DefaultLayoutHeight = 300;
    /// <summary>
    /// BoardWidth and BoardHeight start at these minimum values.
    /// </summary>
    private const double MinBoardWidth = 1200;
    private const double MinBoardHeight = 800;
    /// <summary>
    /// CanZoomInCanvas and CanZoomOutCanvas compare against these limits with a 0.001 tolerance, so
    /// a zoom that floating-point steps leave at 2.9999999 counts as already at the maximum.
    /// </summary>
    private const double CanvasZoomMin = 0.1;
    private const double CanvasZoomMax = 3.0;
    private const double MinItemSize = 60;

    private readonly AppServices _services;
    private readonly Action _goBack;
    private Dictionary<string, List<SceneBoardComment>> _commentsByScene = new();
    private SceneBoardWebSocketService? _webSocket;
    private bool _suppressGroupSelection;
    private int _thumbnailLoadGeneration;
    private bool _isCanvasResizing;
    private Placement? _transformBefore;

    [ObservableProperty]
    private string _projectName = "Scene board";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _showDeleteDialog;

    [ObservableProperty]
    private string _deleteDialogTitle = string.Empty;

    [ObservableProperty]
    private string _deleteDialogMessage = string.Empty;

    [ObservableProperty]
    private bool _showDetail;

    [ObservableProperty]
    private double _editX;

    [ObservableProperty]
    private double _editY;

    [ObservableProperty]
    private double _editWidth = DefaultLayoutWidth;

    [ObservableProperty]
    private double _editHeight = DefaultLayoutHeight;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _lockLabel = "Layout'u kilitle";

    [ObservableProperty]
    private string _newGroupName = string.Empty;

    [ObservableProperty]
    private string _renameGroupName = string.Empty;

    [ObservableProperty]
    private double _boardWidth = MinBoardWidth;

    [ObservableProperty]
    private double _boardHeight = MinBoardHeight;

    [ObservableProperty]
    private double _canvasZoom = 1;

    private readonly Dictionary<string, CanvasHistory> _histories = new();
    private List<SceneNoteViewModel> _allNotes = new();
    private readonly Dictionary<string, string> _restoredNoteIds = new();

    public ObservableCollection<DirectoryUserViewModel> NoteMentionCandidates { get; } = new();
    /// <summary>
    /// The semaphore has a single slot, so at most one holder can enter at a time.
    /// </summary>
    private readonly SemaphoreSlim _historyGate = new(1, 1);
    private const int HistoryLimit = 100;
    private bool _useMouseNavigation;
    private (CanvasEdit Edit, List<NoteSnapshot> Every)? _eraseEdit;

    [ObservableProperty]
    private bool _isAddingNote;

    public CommentThreadViewModel CommentThread { get; }

    public ObservableCollection<SceneGroupItemViewModel> Groups { get; } = new();

    /// <summary>Etkin klavye/mouse tuval gezinti eşleşmesi; ayarlardan bir kez okunur.</summary>
    public bool UseMouseNavigation
    {
        get => _useMouseNavigation;
        set
        {
            // SetProperty returns false when the value is unchanged, so assigning the current
            // value neither rewrites nor saves the setting.
            if (!SetProperty(ref _useMouseNavigation, value)) return;
            if (_services.AppSettings is { } settings)
            {
                // It stores the same two strings that the constructor maps back to this flag.
                settings.CanvasNavigation = value ? "mouse" : "trackpad";
                // The save is not awaited, so the setter returns before the settings are written.
                _ = SaveNavigationAsync(settings);
            }
        }
    }

    private static async Task SaveNavigationAsync(IAppSettings settings)
    {
        // Any save error is swallowed, so the discarded task never faults and a failed save just
        // leaves the change unsaved.
        try { await settings.SaveAsync(); } catch { }
    }

    /// <summary>
    /// While IsLoading is true this stays false, even when no canvas items exist yet.
    /// </summary>
    public bool IsEmpty => !IsLoading && CanvasItems.Count == 0;

    public bool HasSelectedGroup => SelectedGroup is not null;

    public bool HasSelectedScene => SelectedScene is not null;

    /// <summary>
    /// IndexOf returns -1 when the selected group is not in Groups, so CanMoveGroupUp is false and
    /// CanMoveGroupDown is true whenever at least one group exists (-1 &lt; Count - 1 for Count 1).
    /// </summary>
    public bool CanMoveGroupUp => SelectedGroup is not null && Groups.IndexOf(SelectedGroup) > 0;

    public bool CanMoveGroupDown => SelectedGroup is not null && Groups.IndexOf(SelectedGroup) < Groups.Count - 1;

    /// <summary>
    /// The same IndexOf rule applies here, measured against the Scenes collection rather than
    /// Groups.
    /// </summary>
    public bool CanMoveSceneUp => SelectedScene is not null && Scenes.IndexOf(SelectedScene) > 0;

    public bool CanMoveSceneDown => SelectedScene is not null && Scenes.IndexOf(SelectedScene) < Scenes.Count - 1;

    public bool ShowBackNavigation => !IsEmbedded && !IsCanvasFullScreen;

    public bool ShowProjectTitle => !IsEmbedded;

    public bool ShowStrip => !IsCanvasFocusMode && !IsCanvasFullScreen;

    public bool ShowSceneInfo => HasSelectedScene && !IsCanvasFullScreen;

    /// <summary>
    /// CanvasZoom 1.25 gives "125%", and 0.5 gives "50%".
    /// </summary>
    public string CanvasZoomLabel => $"{Math.Round(CanvasZoom * 100)}%";
    public bool CanZoomInCanvas => CanvasZoom < CanvasZoomMax - 0.001;
    public bool CanZoomOutCanvas => CanvasZoom > CanvasZoomMin + 0.001;

    public string FocusModeTip => IsCanvasFocusMode ? "Odaktan çık" : "Tuvali büyüt";
    public string FullScreenTip => IsCanvasFullScreen ? "Tam ekrandan çık (Esc)" : "Tuvali tam ekran yap (F11)";
    public ObservableCollection<SceneCardViewModel> Scenes { get; } = new();
    public ObservableCollection<SceneBackgroundItemViewModel> Backgrounds { get; } = new();
    public ObservableCollection<CanvasItemViewModel> CanvasItems { get; } = new();
    public ObservableCollection<SceneCursorViewModel> RemoteCursors { get; } = new();
    private readonly Dictionary<CanvasItemViewModel, (double X, double Y)> _moveOrigins = new();
    private readonly HashSet<string> _erasingNoteIds = new(StringComparer.Ordinal);
    [ObservableProperty]
    private string _activeTool = "select";
    [ObservableProperty]
    private double _penWidth = 3;
    [ObservableProperty]
    private string _penTip = "Yuvarlak";
    /// <summary>
    /// The default _penTip value "Yuvarlak" is the first entry of this list.
    /// </summary>
    public IReadOnlyList<string> PenTips { get; } = new[] { "Yuvarlak", "Köşeli" };
    [ObservableProperty]
    private string _noteColor = "#FFE58F";
    [ObservableProperty]
    private string _editNoteContent = string.Empty;
    [ObservableProperty]
    private string _editFrameColor = "#008B8B";
    private bool _settingSelection;
    private CanvasItemViewModel[]? _deleteSelection;
    private bool _reloadAfterMove;
    private long _lastCursorSent;
    private bool _sendingCursor;

    private List<SceneCardViewModel> _allScenes = new();
    private List<SceneBackgroundItemViewModel> _allBackgrounds = new();

    [ObservableProperty]
    private int _editProgress;
    [ObservableProperty]
    private bool _editCompleted;

    public SceneBoardViewModel(AppServices services, string projectId, string? projectName, Action? onBack = null, bool embedded = false)
    {
        _services = services;
        // A null callback becomes a no-op, so GoBack can call _goBack without a null check.
        _goBack = onBack ?? (() => { });
        CommentThread = new CommentThreadViewModel(UserDirectory.Shared(services));
        IsEmbedded = embedded;
        ProjectId = projectId;
        ProjectName = projectName ?? "Canva";
        // A missing or unrecognised setting falls back by platform: false (trackpad) on macOS and
        // true (mouse) everywhere else. The field is assigned directly, so the property setter
        // does not run and nothing is saved here.
        _useMouseNavigation = services.AppSettings?.CanvasNavigation switch
        {
            "mouse" => true,
            "trackpad" => false,
            _ => OperatingSystem.IsMacOS() ? false : true,
        };
        // The load is started but not awaited, so the view model exists before its data arrives.
        LoadAsync();
    }

    public string ProjectId { get; }

    [RelayCommand]
    private void GoBack()
    {
        _goBack();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private void ToggleCanvasFocusMode()
    {
        IsCanvasFocusMode = !IsCanvasFocusMode;
    }

    [RelayCommand]
    private void ToggleCanvasFullScreen()
    {
        IsCanvasFullScreen = !IsCanvasFullScreen;
    }

    [RelayCommand]
    private void SelectScene(SceneCardViewModel? scene)
    {
        // A null scene clears the selection by passing an empty array.
        SetSelection(scene is not null ? new CanvasItemViewModel[] { scene } : Array.Empty<CanvasItemViewModel>());
    }

    [RelayCommand]
    private void SelectItem(CanvasItemViewModel? item)
    {
        SetSelection(item is not null ? new[] { item } : Array.Empty<CanvasItemViewModel>());
    }

    [RelayCommand]
    private void SelectGroup(SceneGroupItemViewModel? group)
    {
        // A null group is ignored and the current SelectedGroup stays as it is.
        if (group is not null)
        {
            SelectedGroup = group;
        }
    }

    [RelayCommand]
    private void CloseDetail()
    {
        ShowDetail = false;
        // The detail panel is hidden, the selection is cleared and then the comment thread is
        // detached, so none of them stays pointed at the closed item.
        ClearSelection();
        CommentThread.Attach(null);
    }

    public bool CanDeleteSelected => SelectedCount > 0;

    public string DeleteSelectedLabel
    {
        get
        {
            if (HasMultipleSelection)
            {
                return $"{SelectedCount} öğeyi sil";
            }

            // With one item, a note or a background gets its own label, and every other item (a
            // layout card or no selection) falls to the layout label.
            return SelectedItem switch
            {
                SceneNoteViewModel => "Öğeyi sil",
                SceneBackgroundItemViewModel => "Background'ı sil",
                _ => "Layout'u sil",
            };
        }
    }

    [RelayCommand]
    private void RequestDeleteSelected()
    {
        // The selection is snapshotted here, so confirming acts on the items the dialog described
        // even if the selection changes while the dialog is open.
        _deleteSelection = SelectedItems.ToArray();
        if (HasMultipleSelection)
        {
            DeleteDialogTitle = $"{SelectedCount} öğe silinsin mi?";
            DeleteDialogMessage = "Seçili öğeler tuvalden kaldırılacak. Seçili layout'ların bitmiş PNG ve yorumları da kaldırılır; yüklenen dosyalar Dosyalar'da kalır.";
            ShowDeleteDialog = true;
            return;
        }

        switch (SelectedItem)
        {
            case SceneNoteViewModel note:
                DeleteDialogTitle = "Öğe silinsin mi?";
                // Sticker notes get the message without the Ctrl/⌘+Z undo hint.
                DeleteDialogMessage = note.IsSticker
                    ? "Seçili öğe tuvalden kaldırılacak."
                    : "Seçili öğe tuvalden kaldırılacak. Ctrl/⌘+Z ile geri alabilirsiniz.";
                break;
            case SceneBackgroundItemViewModel background:
                DeleteDialogTitle = "Background silinsin mi?";
                DeleteDialogMessage = "\"" + background.Name + "\" bu sahneden kaldırılacak. Yüklenen dosya Dosyalar'da kalır.";
                break;
            case SceneCardViewModel scene:
                DeleteDialogTitle = "Layout silinsin mi?";
                DeleteDialogMessage = "\"" + scene.Name + "\" layout'u, background'ı ve yorumlarıyla birlikte panodan silinecek. Yüklenen dosya Dosyalar'da kalır.";
                break;
            // For any other item type, or with nothing selected, no dialog is shown.
            default:
                return;
        }

        ShowDeleteDialog = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        ShowDeleteDialog = false;
        // The snapshot is dropped, so a later confirm falls back to the live selection.
        _deleteSelection = null;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // Without a snapshot, for example when the command is invoked directly, the current
        // selection is used. The snapshot is cleared before any await, so it cannot be reused.
        var selected = _deleteSelection ?? SelectedItems.ToArray();
        _deleteSelection = null;
        ShowDeleteDialog = false;
        if (selected.Length == 0) return;

        // A background whose layout is also selected is dropped from the targets, so only the
        // scene delete is sent for that SceneId. Example: selecting layout A and A's background
        // sends a single DeleteSceneAsync call.
        var layouts = selected.OfType<SceneCardViewModel>().Select(i => i.SceneId).ToHashSet();
        var targets = selected
            .Where(i => i is not SceneBackgroundItemViewModel || !layouts.Contains(i.SceneId))
            .ToArray();

        IsBusy = true;
        ErrorMessage = string.Empty;
        var failures = new List<string>();
        var deleted = new HashSet<(string SceneId, string Role)>();
        var deletedNotes = new List<SceneNote>();

        // Items are deleted one at a time. A failure is recorded and the loop moves on, and a
        // failed item is never added to deleted.
        foreach (var item in targets)
        {
            try
            {
                if (item is SceneNoteViewModel note)
                {
                    await _services.ApiClient.DeleteSceneNoteAsync(ProjectId, note.Note.Id);
                    // Notes are removed locally right away, because a note-only delete skips the
                    // workspace reload below.
                    RemoveNote(note.Note.Id);
                    deletedNotes.Add(note.Note);
                }
                else if (item is SceneBackgroundItemViewModel)
                {
                    await _services.ApiClient.RemoveSceneBackgroundAsync(ProjectId, item.SceneId);
                }
                else
                {
                    await _services.ApiClient.DeleteSceneAsync(ProjectId, item.SceneId);
                }

                // Successes are keyed by SceneId and Role, the same pair used below to find
                // surviving items.
                deleted.Add((item.SceneId, item.Role));
            }
            catch (Exception ex)
            {
                failures.Add(ex.Message);
            }
        }

        // Only the notes that the API deleted successfully are recorded, and the call runs even
        // when that list is empty.
        RecordNotesDeleted(deletedNotes);

        try
        {
            // A reload is needed only when a layout or background was targeted.
            if (targets.Any(i => i is not SceneNoteViewModel))
            {
                await ReloadWorkspaceAsync();
            }

            // Items are matched to the original selection by SceneId and Role rather than by
            // reference, and the ones that were deleted are excluded.
            SetSelection(CanvasItems.Where(i =>
                selected.Any(s => s.SceneId == i.SceneId && s.Role == i.Role)
                && !deleted.Contains((i.SceneId, i.Role))));
            // The count includes successes only, so it can be lower than the number of selected
            // items when some deletes failed.
            StatusMessage = $"{deleted.Count} öğe silindi.";
        }
        catch (Exception ex)
        {
            failures.Add(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }

        if (failures.Count > 0)
        {
            // Only the first failure message is shown, even when several deletes failed.
            ErrorMessage = "Silme işlemi tamamlanamadı: " + failures[0];
        }
    }

    public bool CanResizeItem(CanvasItemViewModel item)
    {
        // An item with no lock, or a blank lock, is always resizable. A locked item is resizable
        // only by its locker, so with no signed-in user the comparison against null returns false.
        var currentUserId = _services.AuthService.CurrentUser?.Id;
        var lockedById = item.AssetState?.LockedById;
        if (string.IsNullOrWhiteSpace(lockedById)) return true;
        return string.Equals(lockedById, currentUserId, StringComparison.Ordinal);
    }

    public void BeginCanvasResize(CanvasItemViewModel item)
    {
        // This must be called before the item's size changes, because Placement.Of captures the
        // item's current placement into _transformBefore.
        _isCanvasResizing = true;
        _transformBefore = Placement.Of(item);
        SelectedItem = item;
    }
}
