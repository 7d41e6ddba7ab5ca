/*
 * Handles editing on the scene board: moving, resizing and zooming canvas items, saving layout
 * geometry, locking layouts, managing scene tabs (groups) and their order, uploading and
 * downloading images, and loading the workspace. Most commands follow one pattern: set IsBusy or
 * IsSaving, clear ErrorMessage, call the API client, then either apply the returned workspace
 * through ApplyWorkspace or reload it, and put any exception message into ErrorMessage. Drag and
 * resize gestures change the item view models locally first. EndCanvasResizeAsync then saves
 * through PersistCanvasTransformAsync and checks ErrorMessage to decide whether to record an undo
 * entry or restore the geometry held in _transformBefore. ApplyWorkspace rebuilds the card,
 * background, note and group view models, carries the current selection over, and is skipped while
 * a move is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Each dimension is raised to MinItemSize if it is smaller, so dragging past the opposite edge
    /// cannot give a zero or negative size.
    /// </summary>
    public void ResizeCanvasItem(CanvasItemViewModel item, double width, double height)
    {
        item.SetCanvasSize(Math.Max(MinItemSize, width), Math.Max(MinItemSize, height));
        // When the resized item is the selected scene card, the edit fields are refreshed from the
        // card's stored size so the side panel matches the canvas.
        if (item is SceneCardViewModel scene && SelectedScene?.Id == scene.Id)
        {
            EditWidth = scene.CanvasWidth;
            EditHeight = scene.CanvasHeight;
        }
        // The board size is recalculated after each geometry change so it reflects the item's new
        // extent.
        RecalculateBoardSize();
    }

    /// <summary>
    /// Only clears the resizing flag; it neither restores geometry nor saves anything.
    /// </summary>
    public void CancelCanvasTransform()
    {
        _isCanvasResizing = false;
    }

    /// <summary>Boyutlandırma bitince geometriyi kaydeder; başarılıysa geri alma kaydı oluşturur,
    /// başarısızsa öğeyi önceki geometrisine döndürür.</summary>
    public async Task EndCanvasResizeAsync(CanvasItemViewModel item)
    {
        try
        {
            // PersistCanvasTransformAsync clears ErrorMessage first and catches its own exceptions
            // into it, so an empty ErrorMessage afterwards means the save succeeded.
            await PersistCanvasTransformAsync(item);
            // Without a captured starting geometry there is nothing to record or roll back, so the
            // method stops after saving.
            if (_transformBefore is not { } before)
                return;

            if (string.IsNullOrEmpty(ErrorMessage))
            {
                // The undo entry pairs the item with the geometry it had before the resize.
                RecordPlacements("Boyutlandırma", [(item, before)]);
                return;
            }

            // On failure the item goes back to the geometry it had when the resize began, and the
            // board size is recalculated to match.
            before.ApplyTo(item);
            RecalculateBoardSize();
        }
        finally
        {
            // This block runs on every path, including the early returns, so the next resize never
            // starts with stale starting geometry.
            _isCanvasResizing = false;
            _transformBefore = null;
        }
    }

    public void MoveCanvasItem(CanvasItemViewModel item, double x, double y)
    {
        // Negative coordinates are clamped to 0, which keeps items off the left and top edges; x =
        // -20, y = 35 becomes (0, 35). The right and bottom edges are not limited here.
        item.SetCanvasPosition(Math.Max(0, x), Math.Max(0, y));
        // Keeps the selected scene's edit fields in step during a drag, using the item's position
        // after clamping.
        if (item is SceneCardViewModel moved && SelectedScene?.Id == moved.Id)
        {
            EditX = item.CanvasX;
            EditY = item.CanvasY;
        }
        RecalculateBoardSize();
    }

    public void AdjustCanvasZoom(double factor)
    {
        // Zoom is multiplicative, so a factor of 1.25 followed by 0.8 returns to the starting zoom
        // unless a limit was hit in between.
        SetCanvasZoom(CanvasZoom * factor);
    }

    private void SetCanvasZoom(double zoom)
    {
        // Zoom is kept between CanvasZoomMin and CanvasZoomMax; for example, a factor of 1.5 at
        // zoom 2.5 gives 3.0, not 3.75.
        CanvasZoom = Math.Clamp(zoom, CanvasZoomMin, CanvasZoomMax);
    }

    /// <summary>Seçili kartın canvas üzerindeki konum düzenlenmiş değerlerini ve ölçeklemeyi yazar.</summary>
    [RelayCommand]
    private async Task SaveLayoutAsync()
    {
        // Saves from the edit fields (EditX, EditY, EditWidth, EditHeight), not from the card's
        // current canvas values. Scale, rotation, z-order and frame color come from the existing
        // layout state, with 1, 1, 0, 0 and null when there is none.
        if (SelectedScene is null)
            return;

        IsSaving = true;
        ErrorMessage = string.Empty;
        try
        {
            var layoutState = SelectedScene.LayoutState;
            // The card and its prior placement are captured before the await, so the result and
            // the undo entry go to this card even if the selection changes during the request.
            var scene = SelectedScene;
            var before = Placement.Of(scene);
            var state = await _services.ApiClient.UpdateSceneAssetStateAsync(ProjectId, SelectedScene.Id, new UpdateAssetStateRequest
            {
                Role = "layout",
                X = EditX,
                Y = EditY,
                Width = EditWidth,
                Height = EditHeight,
                ScaleX = layoutState?.ScaleX ?? 1.0,
                ScaleY = layoutState?.ScaleY ?? 1.0,
                Rotation = layoutState?.Rotation ?? 0.0,
                ZIndex = layoutState?.ZIndex ?? 0,
                FrameColor = layoutState?.FrameColor,
                Persist = true
            });
            // The state returned by the server is applied rather than the edit values, so the card
            // ends with what the server stored.
            scene.ApplyLayoutState(state);
            RecordPlacements("Layout konumu", [(scene, before)]);
            RecalculateBoardSize();
            StatusMessage = "Layout kaydedildi.";
            UpdateLockLabel();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task ToggleLockAsync()
    {
        if (SelectedScene is null)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A layout counts as locked when LockedById is non-blank.
            var isLocked = !string.IsNullOrWhiteSpace(SelectedScene.LayoutState?.LockedById);
            var currentUserId = _services.AuthService.CurrentUser?.Id;
            SceneAssetState state;
            // There are three cases. If the current user holds the lock, it is released. If the
            // layout is unlocked, a lock request is sent. If another user holds it, only the error
            // is set and no request is sent.
            if (isLocked && SelectedScene.LayoutState?.LockedById == currentUserId)
            {
                state = await _services.ApiClient.UnlockSceneAssetAsync(ProjectId, SelectedScene.Id, "layout");
            }
            else if (!isLocked)
            {
                state = await _services.ApiClient.LockSceneAssetAsync(ProjectId, SelectedScene.Id, "layout");
            }
            else
            {
                ErrorMessage = "Layout is locked by another user.";
                // Returning here still runs the finally block, so IsBusy is reset.
                return;
            }

            SelectedScene.ApplyLayoutState(state);
            UpdateLockLabel();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A blank name is sent as null, otherwise the trimmed name is sent. The whole
            // workspace is then reloaded instead of being applied from the response.
            await _services.ApiClient.CreateSceneGroupAsync(ProjectId, string.IsNullOrWhiteSpace(NewGroupName) ? null : NewGroupName.Trim());
            NewGroupName = string.Empty;
            StatusMessage = "Sahne sekmesi oluşturuldu.";
            await ReloadWorkspaceAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateSceneTabAsync()
    {
        // Clearing the name first means this always creates a tab with a null name, whatever was
        // typed into the group name field.
        NewGroupName = string.Empty;
        await CreateGroupAsync();
    }

    [RelayCommand]
    private async Task RenameGroupAsync()
    {
        if (SelectedGroup is null || string.IsNullOrWhiteSpace(RenameGroupName))
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The group and the rename field take the name the server returned, which may differ
            // from the trimmed input.
            var group = await _services.ApiClient.UpdateSceneGroupAsync(ProjectId, SelectedGroup.Id, RenameGroupName.Trim());
            SelectedGroup.Name = group.Name;
            RenameGroupName = group.Name;
            StatusMessage = "Sahne sekmesi yeniden adlandırıldı.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAsync()
    {
        if (SelectedGroup is null)
            return;

        // The last remaining tab cannot be deleted, and this is checked before any request is
        // made.
        if (Groups.Count <= 1)
        {
            ErrorMessage = "Son sahne sekmesi silinemez.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The delete response is a full workspace. ApplyWorkspace falls back to the first
            // group when the selected one no longer exists.
            var workspace = await _services.ApiClient.DeleteSceneGroupAsync(ProjectId, SelectedGroup.Id);
            StatusMessage = "Sahne sekmesi silindi.";
            ApplyWorkspace(workspace);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task MoveGroupUpAsync()
    {
        // CanMoveGroupUp guards index - 1. The two neighbouring ids are swapped and the full list
        // is sent as the new order; with B selected, [A, B, C] becomes [B, A, C].
        if (SelectedGroup is null || !CanMoveGroupUp)
            return;

        var ids = Groups.Select(g => g.Id).ToList();
        var index = ids.IndexOf(SelectedGroup.Id);
        (ids[index - 1], ids[index]) = (ids[index], ids[index - 1]);
        await ReorderGroupsAsync(ids);
    }

    [RelayCommand]
    private async Task MoveGroupDownAsync()
    {
        // This mirrors MoveGroupUpAsync, with CanMoveGroupDown guarding index + 1; with B
        // selected, [A, B, C] becomes [A, C, B].
        if (SelectedGroup is null || !CanMoveGroupDown)
            return;

        var ids = Groups.Select(g => g.Id).ToList();
        var index = ids.IndexOf(SelectedGroup.Id);
        (ids[index + 1], ids[index]) = (ids[index], ids[index + 1]);
        await ReorderGroupsAsync(ids);
    }

    [RelayCommand]
    private async Task MoveSceneUpAsync()
    {
        if (SelectedScene is null || SelectedGroup is null || !CanMoveSceneUp)
            return;

        // The ids come from Scenes, the listed scenes, and are sent with the selected scene
        // swapped with its neighbour.
        var ids = Scenes.Select(s => s.Id).ToList();
        var index = ids.IndexOf(SelectedScene.Id);
        (ids[index - 1], ids[index]) = (ids[index], ids[index - 1]);
        await ReorderScenesInGroupAsync(ids);
    }

    [RelayCommand]
    private async Task MoveSceneDownAsync()
    {
        if (SelectedScene is null || SelectedGroup is null || !CanMoveSceneDown)
            return;

        var ids = Scenes.Select(s => s.Id).ToList();
        var index = ids.IndexOf(SelectedScene.Id);
        (ids[index + 1], ids[index]) = (ids[index], ids[index + 1]);
        await ReorderScenesInGroupAsync(ids);
    }

    [RelayCommand]
    private async Task UploadLayoutsAsync()
    {
        if (SelectedGroup is null)
        {
            ErrorMessage = "Önce bir sahne sekmesi seçin.";
            return;
        }

        // Several files may be picked for layouts. An empty result ends the command without a
        // request.
        var paths = await PickImagePathsAsync("Layout görselleri yükle", true);
        if (paths.Count == 0)
            return;

        await UploadLayoutPathsAsync(paths);
    }

    public async Task UploadLayoutPathsAsync(IReadOnlyList<string> paths)
    {
        // This method is public, so paths can come from other places than the picker. It ignores
        // calls while IsBusy is already set.
        if (SelectedGroup is null || IsBusy || paths.Count == 0)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var workspace = await _services.ApiClient.UploadSceneLayoutsAsync(ProjectId, SelectedGroup.Id, paths);
            // The count in the message is the number of paths sent, not a number returned by the
            // server.
            StatusMessage = $"{paths.Count} layout yüklendi.";
            ApplyWorkspace(workspace);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UploadBackgroundAsync()
    {
        if (SelectedScene is null)
        {
            ErrorMessage = "Önce bir layout seçin.";
            return;
        }

        // The picker allows one file only, and only the first path is sent.
        var paths = await PickImagePathsAsync("Background görseli yükle", false);
        if (paths.Count == 0)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.AssignSceneBackgroundAsync(ProjectId, SelectedScene.Id, paths[0]);
            StatusMessage = "Background yüklendi.";
            // The workspace is reloaded afterwards because the assign call's result is not used.
            await ReloadWorkspaceAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DownloadSelectedLayoutAsync()
    {
        // There is nothing to download unless the selected scene has a layout file id.
        if (SelectedScene is null || string.IsNullOrWhiteSpace(SelectedScene.LayoutFileId))
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var save = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest
            {
                SuggestedFileName = SelectedScene.Name,
                Title = "Layout indir"
            });
            // A cancelled save dialog, or a result with no write delegate, ends quietly; the
            // finally block still clears IsBusy.
            if (save?.OpenWriteAsync is null)
                return;

            // The file is fetched only after a destination has been chosen. Its whole content is
            // held in memory and written in one call.
            var bytes = await _services.ApiClient.DownloadFileAsync(SelectedScene.LayoutFileId);
            await using var stream = await save.OpenWriteAsync(CancellationToken.None);
            await stream.WriteAsync(bytes);
            StatusMessage = "Layout indirildi.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Görsel seçtirir; yerel yolu olmayan dosyaları geçici klasöre kopyalayıp yolunu döndürür.</summary>
    private async Task<List<string>> PickImagePathsAsync(string title, bool allowMultiple)
    {
        // The picker is limited to png, jpg, jpeg, webp and gif files.
        var request = new FileOpenPickRequest
        {
            AllowMultiple = allowMultiple,
            Title = title,
            FileTypes =
            [
                new FilePickTypeFilter
                {
                    Name = "Images",
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif"]
                }
            ]
        };
        var files = await _services.FilePicker.OpenFilesAsync(request);
        if (files.Count == 0)
            return new List<string>();

        var paths = new List<string>();
        foreach (var file in files)
        {
            // Files that have a local path are used where they are.
            if (!string.IsNullOrWhiteSpace(file.LocalPath))
            {
                paths.Add(file.LocalPath);
                continue;
            }

            // Any other file is streamed into a file with the same name in the system temp folder,
            // and that path is used instead.
            var tempPath = Path.Combine(Path.GetTempPath(), file.Name);
            await using var stream = await file.OpenReadAsync(CancellationToken.None);
            await using var temp = File.Create(tempPath);
            await stream.CopyToAsync(temp);
            paths.Add(tempPath);
        }

        if (paths.Count == 0)
            ErrorMessage = "Seçilen dosya yolları okunamadı.";

        return paths;
    }

    private async Task ReorderGroupsAsync(List<string> groupIds)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Reorder requests return the whole workspace, which replaces local state through
            // ApplyWorkspace.
            var workspace = await _services.ApiClient.ReorderSceneGroupsAsync(ProjectId, groupIds);
            StatusMessage = "Sahne sekmeleri yeniden sıralandı.";
            ApplyWorkspace(workspace);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReorderScenesInGroupAsync(List<string> groupSceneIds)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var workspace = await _services.ApiClient.ReorderScenesAsync(ProjectId, groupSceneIds);
            StatusMessage = "Layout sırası güncellendi.";
            ApplyWorkspace(workspace);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PersistCanvasTransformAsync(CanvasItemViewModel item)
    {
        IsSaving = true;
        ErrorMessage = string.Empty;
        try
        {
            // Notes are saved through their own endpoint with the note's request. Every other item
            // is saved as an asset state keyed by its scene id and role.
            if (item is SceneNoteViewModel note)
            {
                var updated = await _services.ApiClient.UpdateSceneNoteAsync(ProjectId, note.Note.Id, note.ToRequest());
                note.Apply(updated);
                RecalculateBoardSize();
                return;
            }

            // Unlike SaveLayoutAsync, this sends the item's current canvas geometry and z-index,
            // not the edit fields.
            var assetState = item.AssetState;
            var state = await _services.ApiClient.UpdateSceneAssetStateAsync(ProjectId, item.SceneId, new UpdateAssetStateRequest
            {
                Role = item.Role,
                X = item.CanvasX,
                Y = item.CanvasY,
                Width = item.CanvasWidth,
                Height = item.CanvasHeight,
                ScaleX = assetState?.ScaleX ?? 1.0,
                ScaleY = assetState?.ScaleY ?? 1.0,
                Rotation = assetState?.Rotation ?? 0.0,
                ZIndex = item.ZIndex,
                FrameColor = assetState?.FrameColor,
                Persist = true
            });
            ApplyAssetState(item, state);
            RecalculateBoardSize();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Only scene cards and background items take the returned state; any other item type is left
    /// unchanged.
    /// </summary>
    private static void ApplyAssetState(CanvasItemViewModel item, SceneAssetState state)
    {
        switch (item)
        {
            case SceneCardViewModel scene:
                scene.ApplyLayoutState(state);
                break;
            case SceneBackgroundItemViewModel background:
                background.ApplyBackgroundState(state);
                break;
        }
    }

    private async Task LoadAsync()
    {
        // The project name is loaded first, then the workspace, then the socket connection. A
        // failure stops the later steps, and IsEmpty is raised in finally so the view updates
        // either way.
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            ProjectName = project.Name;
            var workspace = await _services.ApiClient.GetProjectWorkspaceAsync(ProjectId);
            ApplyWorkspace(workspace);
            await ConnectWsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private async Task ReloadWorkspaceAsync()
    {
        var workspace = await _services.ApiClient.GetProjectWorkspaceAsync(ProjectId);
        ApplyWorkspace(workspace);
    }

    /// <summary>
    /// Workspace verisini kartlara, arka planlara, notlara ve sekmelere işler; seçimi ve
    /// düzenlenmekte olan not alanlarını korur. Taşıma sürerken yenileme ertelenir.
    /// </summary>
    private void ApplyWorkspace(ProjectSceneWorkspace workspace)
    {
        // While _moveOrigins holds items being moved, a rebuild would replace them, so the refresh
        // is skipped and _reloadAfterMove marks it for later.
        if (_moveOrigins.Count > 0)
        {
            _reloadAfterMove = true;
            return;
        }

        // The selection is captured as plain values (scene id and role pairs, ids and note edit
        // fields) because every view model is about to be replaced; they are matched back by those
        // values afterwards.
        var selectedKeys = SelectedItems.Select(i => (i.SceneId, i.Role)).ToHashSet();
        var selectedSceneId = SelectedScene?.Id;
        var selectedNoteId = (SelectedItem as SceneNoteViewModel)?.Note.Id;
        var noteEdits = (EditNoteContent, NoteColor, EditProgress, EditCompleted);
        var selectedRole = SelectedItem?.Role;

        // The old notes' images are cleared before the new note view models replace them.
        foreach (var existing in _allNotes)
            existing.ClearImage();

        _allNotes = workspace.Notes.Select(note => new SceneNoteViewModel(note)).ToList();

        var selectedGroupId = SelectedGroup?.Id;
        // Comment lists are copied into a dictionary keyed by scene id with ordinal comparison.
        _commentsByScene = workspace.CommentsBySceneId.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.Ordinal);

        _allScenes = new List<SceneCardViewModel>();
        _allBackgrounds = new List<SceneBackgroundItemViewModel>();
        // Cards follow SceneOrder, and ids with no entry in Scenes are skipped. A background item
        // is created only for cards that report a background, using the state whose role is
        // "background" in any letter case.
        foreach (var sceneId in workspace.SceneOrder)
        {
            if (!workspace.Scenes.TryGetValue(sceneId, out var scene))
                continue;

            workspace.AssetStatesBySceneId.TryGetValue(sceneId, out var states);
            var layoutState = states?.FirstOrDefault(s => s.Role == "layout");
            var card = new SceneCardViewModel(scene, layoutState, ResolveBackgroundFile(workspace, scene, states));
            _allScenes.Add(card);
            if (card.HasBackground)
            {
                var backgroundState = states?.FirstOrDefault(s => string.Equals(s.Role, "background", StringComparison.OrdinalIgnoreCase));
                _allBackgrounds.Add(new SceneBackgroundItemViewModel(card, backgroundState));
            }
        }

        // The suppression flag stays set while the tabs are rebuilt and SelectedGroup is
        // reassigned. ApplyGroupFilter is then called once, after the flag is cleared.
        _suppressGroupSelection = true;
        Groups.Clear();
        foreach (var groupId in workspace.GroupOrder)
        {
            if (workspace.Groups.TryGetValue(groupId, out var group))
                Groups.Add(new SceneGroupItemViewModel(group));
        }

        // The previous tab is kept if it still exists; otherwise the first tab is chosen, or null
        // when there are none.
        SelectedGroup = Groups.FirstOrDefault(g => g.Id == selectedGroupId) ?? Groups.FirstOrDefault();
        foreach (var group in Groups)
            group.IsSelected = SelectedGroup is not null && group.Id == SelectedGroup.Id;

        RenameGroupName = SelectedGroup?.Name ?? string.Empty;
        _suppressGroupSelection = false;
        ApplyGroupFilter();

        // If the previously selected scene now sits in another tab, the tab is switched under
        // suppression and the filter is reapplied. If the background was selected, its background
        // item is chosen instead of the card.
        if (!string.IsNullOrWhiteSpace(selectedSceneId))
        {
            var match = Scenes.FirstOrDefault(s => s.Id == selectedSceneId)
                        ?? _allScenes.FirstOrDefault(s => s.Id == selectedSceneId);
            if (match is not null)
            {
                if (SelectedGroup?.Id != match.GroupId)
                {
                    _suppressGroupSelection = true;
                    SelectedGroup = Groups.FirstOrDefault(g => g.Id == match.GroupId);
                    _suppressGroupSelection = false;
                    ApplyGroupFilter();
                }

                if (selectedRole == "background")
                    SelectedItem = _allBackgrounds.FirstOrDefault(b => b.SceneId == match.Id);
                else
                    SelectedItem = match;
            }
        }

        // A selected note is found again by id, and the captured edit fields are written back
        // after SelectedItem is set, so unsaved edits survive the refresh.
        if (selectedNoteId is not null)
        {
            SelectedItem = _allNotes.FirstOrDefault(n => n.Note.Id == selectedNoteId);
            if (SelectedItem is not null)
            {
                EditNoteContent = noteEdits.EditNoteContent;
                NoteColor = noteEdits.NoteColor;
                EditProgress = noteEdits.EditProgress;
                EditCompleted = noteEdits.EditCompleted;
            }
        }

        // Multi-selection is restored only when more than one item was selected, matching items by
        // scene id and role.
        if (selectedKeys.Count > 1)
            SetSelection(CanvasItems.Where(i => selectedKeys.Contains((i.SceneId, i.Role))));

        // These derived properties are raised explicitly because they depend on the rebuilt
        // collections.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasSelectedGroup));
        OnPropertyChanged(nameof(CanMoveGroupUp));
        OnPropertyChanged(nameof(CanMoveGroupDown));
        RecalculateBoardSize();
        // Thumbnail loading is started without being awaited.
        LoadSceneThumbnailsAsync();
    }
}
