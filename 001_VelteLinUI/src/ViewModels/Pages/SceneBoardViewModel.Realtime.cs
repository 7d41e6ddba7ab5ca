/*
 * Keeps the scene board's canvas in step with local edits and with other users: a per-group
 * undo/redo history, filtering of scenes and backgrounds by the selected group, board sizing,
 * asynchronous thumbnail and background loading, and a websocket session whose events update the
 * board. Undo histories live in _histories, keyed by group id, and _historyGate lets only one undo
 * or redo run at a time. Loaders compare a generation number against _thumbnailLoadGeneration
 * after each await, so a newer load or DisposeAsync makes earlier runs stop and free what they
 * fetched. Websocket handlers post their work to the UI thread before touching collections or
 * bound properties.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Comments;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    #region Canvas undo

    /// <summary>
    /// Undo is scoped to the selected group: this is null when no group is selected or when that
    /// group has no recorded edit yet.
    /// </summary>
    private CanvasHistory? CurrentHistory
    {
        get
        {
            SceneGroupItemViewModel? group = SelectedGroup;
            return group is null
                ? null
                : _histories.GetValueOrDefault(group.Id);
        }
    }

    /// <summary>
    /// With no history the lifted comparison null &gt; 0 is false, so both flags read false instead
    /// of throwing.
    /// </summary>
    public bool CanUndo => CurrentHistory?.Undo.Count > 0;
    public bool CanRedo => CurrentHistory?.Redo.Count > 0;

    /// <summary>
    /// Concurrent execution is allowed at the command level; StepHistoryAsync serialises the steps
    /// itself through _historyGate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo), AllowConcurrentExecutions = true)]
    private Task UndoAsync() => StepHistoryAsync(undo: true);

    [RelayCommand(CanExecute = nameof(CanRedo), AllowConcurrentExecutions = true)]
    private Task RedoAsync() => StepHistoryAsync(undo: false);

    /// <summary>
    /// Pops the newest edit from one stack, awaits its Undo or Redo delegate and pushes it onto the
    /// opposite stack only if that succeeds; if it throws, the edit is already off the source stack
    /// and is not added to the target, and the error is shown instead.
    /// </summary>
    private async Task StepHistoryAsync(bool undo)
    {
        await _historyGate.WaitAsync();
        try
        {
            CanvasHistory? scoped = CurrentHistory;
            // Stepping is skipped while busy, saving, resizing or dragging, so history is never
            // replayed over a pending operation; returning here still releases the gate through
            // the outer finally.
            if (scoped is null || IsBusy || IsSaving || _isCanvasResizing || _moveOrigins.Count > 0) return;

            (List<CanvasEdit> from, List<CanvasEdit> to) = undo
                ? (scoped.Undo, scoped.Redo)
                : (scoped.Redo, scoped.Undo);
            if (from.Count == 0) return;

            // Stacks are LIFO: undoing after edits A then B reverts B, leaving Undo=[A] and
            // Redo=[B]; a redo then moves B back to Undo.
            CanvasEdit edit = from[^1];
            from.RemoveAt(from.Count - 1);
            // _eraseEdit is cleared here just as Record clears it whenever the history changes.
            _eraseEdit = null;
            IsBusy = true;
            ErrorMessage = string.Empty;
            try
            {
                await (undo ? edit.Undo() : edit.Redo());
                to.Add(edit);
                StatusMessage = edit.Label + (undo ? " geri alındı." : " yinelendi.");
            }
            catch (Exception error)
            {
                ErrorMessage = $"{edit.Label} {(undo ? "geri alınamadı" : "yinelenemedi")}: {error.Message}";
            }
            finally
            {
                IsBusy = false;
                // Runs even after a failed step, so CanUndo, CanRedo and both commands are
                // re-evaluated against the stacks as they now stand.
                NotifyHistory();
            }
        }
        finally
        {
            _historyGate.Release();
        }
    }

    /// <summary>
    /// Creates a group's history on first use. When Undo already holds HistoryLimit edits, one more
    /// removes the oldest at index 0, so the count stays at HistoryLimit. A new edit clears Redo,
    /// because redoing older edits on top of it would no longer apply.
    /// </summary>
    private void Record(string groupId, CanvasEdit edit)
    {
        if (!_histories.TryGetValue(groupId, out CanvasHistory? history))
            _histories[groupId] = history = new CanvasHistory();

        history.Undo.Add(edit);
        if (history.Undo.Count > HistoryLimit) history.Undo.RemoveAt(0);
        history.Redo.Clear();
        _eraseEdit = null;
        NotifyHistory();
    }

    /// <summary>
    /// Both the bound properties and the commands' CanExecute must be raised, otherwise the buttons
    /// keep their old enabled state.
    /// </summary>
    private void NotifyHistory()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each pair holds an item and its placement before the change; the current placement comes
    /// from Placement.Of. Unchanged items are dropped and the rest become one undoable edit, so a
    /// multi-item move undoes in a single step. The closures keep only item keys and placements,
    /// not the view models.
    /// </summary>
    private void RecordPlacements(string label, params IEnumerable<(CanvasItemViewModel Item, Placement Target)> changed)
    {
        var changes = changed.Select(c => (Key: ItemKey.Of(c.Item), c.Item.GroupId, Before: c.Target, After: Placement.Of(c.Item)))
            .Where(c => c.Before != c.After)
            .ToArray();
        if (changes.Length == 0) return;

        // The whole batch is recorded in the history of the first changed item's group.
        Record(changes[0].GroupId, new CanvasEdit(label,
            () => PlaceAsync(changes.Select(c => (c.Key, c.Before))),
            () => PlaceAsync(changes.Select(c => (c.Key, c.After)))));
    }

    #endregion

    /// <summary>
    /// An explicit BackgroundFile with a non-blank Id wins. Otherwise the first state whose Role is
    /// "background" (any case) supplies a file id, looked up in the workspace assets. An unknown id
    /// still yields a minimal file that uses the id as its name, and a blank or missing id yields
    /// null.
    /// </summary>
    private static SceneAssetFile? ResolveBackgroundFile(
        ProjectSceneWorkspace workspace, ProjectScene scene, List<SceneAssetState>? states)
    {
        if (scene.BackgroundFile is not null && !string.IsNullOrWhiteSpace(scene.BackgroundFile.Id))
            return scene.BackgroundFile;

        SceneAssetState? backgroundState = states?.FirstOrDefault(s =>
            string.Equals(s.Role, "background", StringComparison.OrdinalIgnoreCase));
        if (backgroundState is null || string.IsNullOrWhiteSpace(backgroundState.FileId)) return null;

        return workspace.AssetsById.TryGetValue(backgroundState.FileId, out SceneAssetFile? file)
            ? file
            : new SceneAssetFile { Id = backgroundState.FileId, Name = backgroundState.FileId };
    }

/// <summary>
/// Rebuilds the visible Scenes and Backgrounds from the full lists, showing everything when no
/// group is selected. The open detail closes if its scene was filtered out. RebuildCanvasItems must
/// run before RecalculateBoardSize, which measures CanvasItems.
/// </summary>
void ApplyGroupFilter()
    {
        Scenes.Clear();
        Backgrounds.Clear();

        IEnumerable<SceneCardViewModel>        scenes = _allScenes;
        IEnumerable<SceneBackgroundItemViewModel> bgs = _allBackgrounds;

        if (SelectedGroup is not null)
        {
            scenes = scenes.Where(s => s.GroupId == SelectedGroup.Id);
            bgs    = bgs.Where(b => b.GroupId == SelectedGroup.Id);
        }

        foreach (SceneCardViewModel s in scenes) Scenes.Add(s);
        foreach (SceneBackgroundItemViewModel b in bgs) Backgrounds.Add(b);

        if (SelectedScene is not null && Scenes.All(s => s.Id != SelectedScene.Id))
            CloseDetail();

        RefreshCursorVisibility();
        RebuildCanvasItems();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanMoveSceneUp));
        OnPropertyChanged(nameof(CanMoveSceneDown));
        RecalculateBoardSize();
    }

    /// <summary>
    /// The board only grows: each side becomes the largest of its current size, the viewport
    /// converted to canvas units plus padding, and the furthest item edge plus padding, with item
    /// extents starting at 880×480. Example: a 1600-pixel-wide viewport at zoom 2 gives 800 +
    /// BoardPadding, while an item at X 900 with width 300 gives 1200 + BoardPadding, so the width
    /// becomes at least the latter.
    /// </summary>
    void RecalculateBoardSize()
    {
        double requiredWidth = 880;
        double requiredHeight = 480;
        foreach (CanvasItemViewModel item in CanvasItems)
        {
            requiredWidth  = Math.Max(requiredWidth, item.CanvasX + item.CanvasWidth);
            requiredHeight = Math.Max(requiredHeight, item.CanvasY + item.CanvasHeight);
        }

        BoardWidth  = Math.Max(Math.Max(BoardWidth, _viewportWidth / CanvasZoom + BoardPadding), requiredWidth + BoardPadding);
        BoardHeight = Math.Max(Math.Max(BoardHeight, _viewportHeight / CanvasZoom + BoardPadding), requiredHeight + BoardPadding);
    }

    /// <summary>
    /// Stores the viewport so later recalculations also account for it, then grows the board to
    /// fill it at the current zoom.
    /// </summary>
    public void SetCanvasViewport(double width, double height)
    {
        _viewportWidth = width;
        _viewportHeight = height;
        RecalculateBoardSize();
    }

    /// <summary>
    /// Grows the board just enough to hold the given point plus padding, without rescanning items;
    /// it never shrinks.
    /// </summary>
    public void EnsureCanvasSpace(double right, double bottom)
    {
        BoardWidth  = Math.Max(BoardWidth, right + BoardPadding);
        BoardHeight = Math.Max(BoardHeight, bottom + BoardPadding);
    }

    /// <summary>
    /// Incrementing the generation invalidates any earlier run still awaiting. Sticker loads are
    /// started without being awaited. Scenes are copied to a list first, so changes to _allScenes
    /// during the awaits don't disturb the loop.
    /// </summary>
    private async Task LoadSceneThumbnailsAsync()
    {
        int generation = ++_thumbnailLoadGeneration;

        // Load sticker bitmaps first
        foreach (SceneNoteViewModel note in _allNotes.Where(n => n.IsSticker))
            LoadStickerAsync(note);

        // Then the scene layouts
        List<SceneCardViewModel> allScenes = _allScenes.ToList();
        foreach (SceneCardViewModel scene in allScenes)
        {
            if (generation != _thumbnailLoadGeneration) return;
            try
            {
                // A missing layout size is passed as 0.
                Bitmap? bitmap = await MediaThumbnailLoader.LoadBitmapAsync(_services, new AppFile
                {
                    Id = scene.LayoutFileId,
                    Name = scene.Name,
                    MimeType = scene.LayoutMimeType,
                    SizeBytes = scene.LayoutSizeBytes ?? 0
                }, cancellationToken: default);
                // A newer load or disposal started during the await, so the bitmap just decoded is
                // freed rather than attached to a stale scene.
                if (generation != _thumbnailLoadGeneration)
                {
                    bitmap?.Dispose();
                    return;
                }
                scene.SetThumbnail(bitmap);

                // Load raw bytes for GIFs so they can be animated
                if (scene.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                    || scene.LayoutMimeType == "image/gif")
                {
                    // GIF layouts also keep their full file bytes for animation; the bytes are
                    // dropped if the generation changed while downloading.
                    byte[] bytes = await _services.ApiClient.DownloadFileAsync(scene.LayoutFileId);
                    if (generation != _thumbnailLoadGeneration) return;
                    scene.AnimationBytes = bytes;
                }
                // Size correction needs real pixel dimensions, so it runs only when a bitmap was
                // decoded.
                if (bitmap is not null)
                    EnsureReadableCanvasSize(scene, bitmap);
            }
            catch { /* thumbnail failure is not critical */ }

            // Runs outside the try above, so a failed layout thumbnail still lets the scene's
            // background load.
            await LoadSceneBackgroundAsync(scene, generation);
        }
        if (generation == _thumbnailLoadGeneration)
            RecalculateBoardSize();
    }

    /// <summary>
    /// A scene without a background id has any shown background cleared. Otherwise this follows the
    /// same generation checks as the layout loader, and failures are swallowed so the scene loop
    /// continues.
    /// </summary>
    private async Task LoadSceneBackgroundAsync(SceneCardViewModel scene, int generation)
    {
        if (string.IsNullOrWhiteSpace(scene.BackgroundFileId))
        {
            scene.SetBackgroundImage(null);
            return;
        }
        try
        {
            Bitmap? bitmap = await MediaThumbnailLoader.LoadBitmapAsync(_services, new AppFile
            {
                Id = scene.BackgroundFileId,
                Name = scene.BackgroundFileName ?? scene.BackgroundFileId,
                MimeType = scene.BackgroundMimeType,
                SizeBytes = scene.BackgroundSizeBytes ?? 0
            });
            if (generation != _thumbnailLoadGeneration)
            {
                bitmap?.Dispose();
                return;
            }
            scene.SetBackgroundImage(bitmap);
            if (scene.BackgroundMimeType == "image/gif"
                || (scene.BackgroundFileName?.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                byte[] bytes = await _services.ApiClient.DownloadFileAsync(scene.BackgroundFileId);
                if (generation == _thumbnailLoadGeneration)
                    scene.BackgroundAnimationBytes = bytes;
            }
        }
        catch { }
    }

    /// <summary>
    /// Only scenes with a side under 80 are resized. The bitmap is scaled to fit within
    /// DefaultLayoutWidth by 656 with its aspect ratio kept, then each side is raised to at least
    /// 80. Example: for a 200×1312 bitmap where the height term is the smaller, scale is 656/1312 =
    /// 0.5, giving 100×656. Math.Max(1, …) prevents division by zero for an empty pixel size.
    /// </summary>
    private static void EnsureReadableCanvasSize(SceneCardViewModel scene, Bitmap bitmap)
    {
        if (scene.CanvasWidth >= 80 && scene.CanvasHeight >= 80) return;

        int sourceWidth = Math.Max(1, bitmap.PixelSize.Width);
        int sourceHeight = Math.Max(1, bitmap.PixelSize.Height);
        double scale = Math.Min(DefaultLayoutWidth / sourceWidth, 656 / (double)sourceHeight);
        double width = Math.Max(80, sourceWidth * scale);
        double height = Math.Max(80, sourceHeight * scale);
        scene.SetCanvasSize(width, height);
    }

    /// <summary>
    /// Any existing socket is disposed first, so event handlers are never attached twice; without
    /// an access token the board stays offline. Every handler posts to the UI thread before
    /// changing state.
    /// </summary>
    private async Task ConnectWsAsync()
    {
        await DisconnectWsAsync();

        string? token = _services.TokenStore.AccessToken;
        if (string.IsNullOrWhiteSpace(token)) return;

        _webSocket = new SceneBoardWebSocketService
        {
            // Refresh the session immediately before connecting
            // so a long-running canvas survives access-token expiry.
            AccessTokenProvider = async ct =>
            {
                // The refreshed token is read back from the token store after the refresh
                // completes.
                await _services.JwtHandler.RefreshAccessTokenAsync(ct);
                return _services.TokenStore.AccessToken;
            }
        };

        _webSocket.Connected    += () => Dispatcher.UIThread.Post(() => IsConnected = true);
        _webSocket.Disconnected += () => Dispatcher.UIThread.Post(() =>
        {
            IsConnected = false;
            // Remote cursors are cleared on disconnect so stale positions do not linger.
            RemoteCursors.Clear();
        });

        _webSocket.WorkspaceJoined += ws      => Dispatcher.UIThread.Post(() => ApplyWorkspace(ws));
        _webSocket.CursorMoved     += pres    => Dispatcher.UIThread.Post(() => UpdateCursor(pres));
        _webSocket.PresenceChanged += users   => Dispatcher.UIThread.Post(() =>
        {
            // A presence event carries the full user list, so cursors are replaced rather than
            // merged.
            RemoteCursors.Clear();
            foreach (ScenePresence presence in users) UpdateCursor(presence);
        });
        _webSocket.UserLeft        += id      => Dispatcher.UIThread.Post(() => RemoveCursor(id));
        _webSocket.NoteUpdated     += note    => Dispatcher.UIThread.Post(() => UpsertNote(note));
        _webSocket.NoteDeleted     += id      => Dispatcher.UIThread.Post(() => RemoveNote(id));
        // Reconcile structure (groups / scenes / backgrounds / z-order) with the server.
        _webSocket.StructureChanged += ()     => Dispatcher.UIThread.Post(() => ReloadWorkspaceSafeAsync());
        // Another user moved/resized a scene or background they hold.
        _webSocket.TransformUpdated += (sceneId, state) => Dispatcher.UIThread.Post(() =>
        {
            // A remote transform for the scene this user is resizing is ignored, so it cannot undo
            // the local resize mid-gesture.
            if (_isCanvasResizing && SelectedScene?.Id == sceneId) return;
            CanvasItemViewModel? item = FindCanvasItem(sceneId, state.Role);
            if (item is null) return;
            // Never let an inbound update fight with an in-progress drag.
            if (_moveOrigins.ContainsKey(item)) return;
            ApplyAssetState(item, state);
            // When the updated item is the open scene card, the editor's position and size fields
            // are synced to the new state as well.
            if (item is SceneCardViewModel && SelectedScene?.Id == sceneId)
            {
                EditX = state.X; EditY = state.Y; EditWidth = state.Width; EditHeight = state.Height;
                UpdateLockLabel();
            }
            RecalculateBoardSize();
        });
        // Another user acquired / released a scene or background lock.
        _webSocket.AssetLocked   += (sceneId, state) => Dispatcher.UIThread.Post(() => ApplyRemoteLockState(sceneId, state));
        _webSocket.AssetUnlocked += (sceneId, state) => Dispatcher.UIThread.Post(() => ApplyRemoteLockState(sceneId, state));
        // Comments posted on the visible scene appear without polling.
        _webSocket.CommentCreated += (sceneId, comment) => Dispatcher.UIThread.Post(() =>
        {
            UpsertComment(sceneId, comment);
            if (SelectedScene?.Id == sceneId) CommentThread.Refresh();
        });
        _webSocket.CommentUpdated += (sceneId, comment) => Dispatcher.UIThread.Post(() =>
        {
            UpsertComment(sceneId, comment);
            if (SelectedScene?.Id == sceneId) CommentThread.Refresh();
        });
        _webSocket.CommentDeleted += (sceneId, commentId) => Dispatcher.UIThread.Post(() =>
        {
            RemoveComment(sceneId, commentId);
            if (SelectedScene?.Id == sceneId) CommentThread.Refresh();
        });

        // The token read above is passed explicitly for this connection.
        await _webSocket.ConnectAsync(ProjectId, token, _services.AppSettings.BackendBaseUrl, _services.LanConnectOverride);
    }

    /// <summary>
    /// Role "background" matches a background by its SceneId; any other role matches a scene card
    /// by its own Id.
    /// </summary>
    private CanvasItemViewModel? FindCanvasItem(string sceneId, string role) =>
        string.Equals(role, "background", StringComparison.OrdinalIgnoreCase)
            ? _allBackgrounds.FirstOrDefault(b => b.SceneId == sceneId)
            : _allScenes.FirstOrDefault(s => s.Id == sceneId);

    /// <summary>Fold the authoritative <c>SceneAssetState</c> from a lock or
    /// unlock event into the scene/background plus the open editor.</summary>
    private void ApplyRemoteLockState(string sceneId, SceneAssetState state)
    {
        CanvasItemViewModel? item = FindCanvasItem(sceneId, state.Role);
        if (item is null) return;
        ApplyAssetState(item, state);
        if (item is SceneCardViewModel && SelectedScene?.Id == sceneId)
            UpdateLockLabel();
    }

    /// <summary>
    /// StructureChanged starts this without awaiting it, so exceptions are caught here and shown in
    /// ErrorMessage instead of being lost.
    /// </summary>
    private async Task ReloadWorkspaceSafeAsync()
    {
        try { await ReloadWorkspaceAsync(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// The list for a scene is created on first use. An existing comment with the same Id is
    /// replaced and moved to the end; if duplicates exist, only the first match is removed.
    /// </summary>
    private void UpsertComment(string sceneId, SceneBoardComment comment)
    {
        if (!_commentsByScene.TryGetValue(sceneId, out List<SceneBoardComment>? comments))
        {
            comments = [];
            _commentsByScene[sceneId] = comments;
        }

        SceneBoardComment? existing = comments.FirstOrDefault(c => c.Id == comment.Id);
        if (existing is not null) comments.Remove(existing);
        comments.Add(comment);
    }

    /// <summary>
    /// Nothing happens when the scene has no cached comments.
    /// </summary>
    private void RemoveComment(string sceneId, string commentId)
    {
        if (_commentsByScene.TryGetValue(sceneId, out List<SceneBoardComment>? comments))
            comments.RemoveAll(c => c.Id == commentId);
    }

    /// <summary>
    /// Attaching null when no scene is selected detaches the thread from any previous scene.
    /// </summary>
    private void RefreshSceneComments() =>
        CommentThread.Attach(SelectedScene is null ? null : new SceneCommentSource(this, SelectedScene.Id));

    /// <summary>Tooltip plus label for the open scene's layout lock — "Kilidi
    /// aç" when the current user holds it, the holder's name when someone else
    /// does, "Layout'u kilitle" otherwise.</summary>
    private void UpdateLockLabel()
    {
        SceneAssetState? state = SelectedScene?.LayoutState;
        if (state is null || string.IsNullOrWhiteSpace(state.LockedById))
            LockLabel = "Layout'u kilitle";
        else
        {
            // When no user is signed in, me is null, so any holder is shown as another user.
            string? me = _services.AuthService.CurrentUser?.Id;
            LockLabel = state.LockedById == me
                ? "Kilidi aç"
                : (state.LockedByName ?? "Başka kullanıcı") + " kilitledi";
        }
    }

    /// <summary>
    /// Safe to call repeatedly: with no socket it just sets IsConnected to false.
    /// </summary>
    private async Task DisconnectWsAsync()
    {
        if (_webSocket is not null)
        {
            await _webSocket.DisposeAsync();
            _webSocket = null;
        }
        IsConnected = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Bumping the generation makes any in-flight loader dispose what it fetched and stop
        // before touching the scenes cleared below.
        _thumbnailLoadGeneration++;
        // Free the sticker bitmaps immediately
        foreach (SceneNoteViewModel note in _allNotes) note.ClearImage();
        await DisconnectWsAsync();
        foreach (SceneCardViewModel scene in _allScenes)
            scene.SetThumbnail(null);
    }
}
