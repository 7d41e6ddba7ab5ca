/*
 * Reacts to changes in the board page's observable selection, mode and editing properties.
 * Choosing a canvas item marks it as selected among scenes, backgrounds and notes, then derives
 * the selected scene. That scene change loads its layout into the edit fields and refreshes its
 * comments. Choosing a group marks the matching groups, clears the item selection and reapplies
 * the filter. Mode and zoom flags re-raise the properties that depend on them, and editing note
 * text refreshes the mention candidates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>選択中のシーン（変わるたびに詳細の数値を入れ替える）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedScene))]
    [NotifyPropertyChangedFor(nameof(ShowSceneInfo))]
    [NotifyPropertyChangedFor(nameof(CanMoveSceneUp))]
    [NotifyPropertyChangedFor(nameof(CanMoveSceneDown))]
    private SceneCardViewModel? _selectedScene;

    partial void OnSelectedSceneChanged(SceneCardViewModel? value)
    {
        // A null scene hides the detail pane. Any non-null scene shows it, even one with no layout
        // state.
        ShowDetail = value is not null;

        if (value?.LayoutState is { } ls)
        {
            EditX = ls.X;
            EditY = ls.Y;
            EditWidth = ls.Width;
            EditHeight = ls.Height;
        }
        else
        {
            // A scene without layout state gets position 0,0 and the default size, so the edit
            // fields never keep the previous scene's numbers.
            EditX = 0;
            EditY = 0;
            EditWidth = DefaultLayoutWidth;
            EditHeight = DefaultLayoutHeight;
        }

        RefreshSceneComments();

        UpdateLockLabel();
        OnPropertyChanged(nameof(HasSelectedScene));
        OnPropertyChanged(nameof(ShowSceneInfo));
        OnPropertyChanged(nameof(CanMoveSceneUp));
        OnPropertyChanged(nameof(CanMoveSceneDown));
    }

    /// <summary>選択中のキャンバス要素（シーンはSelectedSceneと同期）。</summary>
    [ObservableProperty]
    private CanvasItemViewModel? _selectedItem;

    partial void OnSelectedItemChanged(CanvasItemViewModel? value)
    {
        // When _settingSelection is true, the IsSelected flags are left as they are and only the
        // derived state below is updated.
        if (!_settingSelection)
        {
            // ReferenceEquals ensures only the exact instance is marked. A null value deselects
            // every scene, background and note.
            foreach (CanvasItemViewModel i in _allScenes.Cast<CanvasItemViewModel>().Concat(_allBackgrounds).Concat(_allNotes))
            {
                i.IsSelected = ReferenceEquals(i, value);
            }
        }

        SelectNote(value as SceneNoteViewModel);
        // "#008B8B" is used when nothing is selected or the item has no asset state.
        EditFrameColor = value?.AssetState?.FrameColor ?? "#008B8B";

        // A background item resolves to the scene it belongs to, so picking a scene's background
        // also selects that scene. Any other item type sets SelectedScene to null.
        SelectedScene = value as SceneCardViewModel ?? (value as SceneBackgroundItemViewModel)?.Scene;
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(DeleteSelectedLabel));
        NotifySelection();
    }

    /// <summary>シーン群。選択するとボード上でフィルタされる。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedGroup))]
    [NotifyPropertyChangedFor(nameof(CanMoveGroupUp))]
    [NotifyPropertyChangedFor(nameof(CanMoveGroupDown))]
    private SceneGroupItemViewModel? _selectedGroup;

    partial void OnSelectedGroupChanged(SceneGroupItemViewModel? value)
    {
        // NotifyHistory runs before the suppression check, so it runs for every group change,
        // including suppressed ones.
        NotifyHistory();

        if (_suppressGroupSelection)
        {
            return;
        }

        foreach (SceneGroupItemViewModel g in Groups)
        {
            // Groups are matched by Id rather than by reference, so another instance with the same
            // Id is also marked selected.
            g.IsSelected = value is not null && g.Id == value.Id;
        }

        // Clearing the group empties the rename box instead of leaving it null.
        RenameGroupName = value?.Name ?? "";
        ClearSelection();
        ApplyGroupFilter();
        OnPropertyChanged(nameof(HasSelectedGroup));
        OnPropertyChanged(nameof(CanMoveGroupUp));
        OnPropertyChanged(nameof(CanMoveGroupDown));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBackNavigation))]
    [NotifyPropertyChangedFor(nameof(ShowProjectTitle))]
    private bool _isEmbedded;

    partial void OnIsEmbeddedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBackNavigation));
        OnPropertyChanged(nameof(ShowProjectTitle));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStrip))]
    [NotifyPropertyChangedFor(nameof(FocusModeTip))]
    private bool _isCanvasFocusMode;

    partial void OnIsCanvasFocusModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowStrip));
        OnPropertyChanged(nameof(FocusModeTip));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBackNavigation))]
    [NotifyPropertyChangedFor(nameof(ShowStrip))]
    [NotifyPropertyChangedFor(nameof(ShowSceneInfo))]
    [NotifyPropertyChangedFor(nameof(FullScreenTip))]
    private bool _isCanvasFullScreen;

    partial void OnIsCanvasFullScreenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBackNavigation));
        OnPropertyChanged(nameof(ShowStrip));
        OnPropertyChanged(nameof(ShowSceneInfo));
        OnPropertyChanged(nameof(FullScreenTip));
    }

    partial void OnCanvasZoomChanged(double value)
    {
        // The board size depends on zoom, so it is recalculated before the zoom-related labels and
        // flags are raised.
        RecalculateBoardSize();
        OnPropertyChanged(nameof(CanvasZoomLabel));
        OnPropertyChanged(nameof(CanZoomInCanvas));
        OnPropertyChanged(nameof(CanZoomOutCanvas));
    }


    partial void OnActiveToolChanged(string value)
    {
        // Only the "note", "label" and "progress" tools turn on note adding. Every other tool
        // turns it off.
        IsAddingNote = value is "note" or "label" or "progress";
        OnPropertyChanged(nameof(IsDrawing));
        OnPropertyChanged(nameof(IsErasing));
        OnPropertyChanged(nameof(ShowToolOptions));
    }

    partial void OnEditNoteContentChanged(string value)
    {
        // Candidates are rebuilt from scratch on each edit. When there is no active mention token,
        // the list stays empty.
        NoteMentionCandidates.Clear();
        string? tok = MentionParser.ActiveToken(value);
        if (tok is not null)
        {
            // Each search returns at most 8 directory users for the current token.
            foreach (DirectoryUserViewModel u in UserDirectory.Shared(_services).Search(tok, 8))
            {
                NoteMentionCandidates.Add(u);
            }
        }
        OnPropertyChanged(nameof(ShowNoteMentions));
    }
}
