/*
 * Handles the scene board's annotations: placing items with rollback, recording note history for
 * undo and redo, choosing tools, keeping the edit fields in step with the selected note, uploading
 * and showing stickers, creating and saving notes, changing frame colours and layers, and sending
 * cursor updates. History entries hold note snapshots and look items up again by key. A restored
 * note gets a new server id, so `_restoredNoteIds` chains old ids to newer ones and
 * `CurrentNoteId` follows that chain, which lets an entry find its note after any number of
 * undo/redo rounds. After `PersistCanvasTransformAsync`, a non-empty `ErrorMessage` is taken as a
 * failed save and the local change is reverted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Resolves each key to its current item, then applies and saves the target placements one item
    /// at a time. If a save fails, only the item that failed goes back to its old placement before
    /// the exception is thrown. Items handled earlier in the loop keep their new placement.
    /// </summary>
    private async Task PlaceAsync(
        IEnumerable<(ItemKey Key, Placement Target)> targets)
    {
        (CanvasItemViewModel Item, Placement Target)[] resolved = targets
            .Select(t => (Item: Resolve(t.Key), t.Target))
            .Where(t => t.Item is not null)
            .Select(t => (t.Item!, t.Target))
            .ToArray();
        // Keys whose items are gone are dropped without error. The method throws only when none of
        // them is left.
        if (resolved.Length == 0)
            throw new InvalidOperationException("Öğe artık tuvalde değil.");
        // The lock check covers every item before anything changes, so one locked item stops the
        // whole placement.
        if (resolved.Any(t => !CanResizeItem(t.Item)))
            throw new InvalidOperationException(
                "Öğe başka bir kullanıcı tarafından kilitlendi.");
        foreach ((CanvasItemViewModel item, Placement target) in resolved)
        {
            // Taken before the target is applied, so the item can be put back if saving fails.
            Placement current = Placement.Of(item);
            target.ApplyTo(item);
            await PersistCanvasTransformAsync(item);
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                current.ApplyTo(item);
                RecalculateBoardSize();
                throw new InvalidOperationException(ErrorMessage);
            }
            // Keeps the edit fields of the selected scene showing the position and size that were
            // just saved.
            if (item is SceneCardViewModel scene
                && SelectedScene?.Id == scene.Id)
            {
                EditX = scene.CanvasX;
                EditY = scene.CanvasY;
                EditWidth = scene.CanvasWidth;
                EditHeight = scene.CanvasHeight;
            }
        }
    }

    /// <summary>
    /// Stickers never get a history entry. For other notes, undo deletes the snapshot and redo
    /// creates it again.
    /// </summary>
    private void RecordNoteCreated(SceneNote note)
    {
        if (note.Kind == "sticker") return;
        var notes = new[] { NoteSnapshot.Of(note) };
        Record(note.GroupId, new CanvasEdit(
            note.Kind is "pen" or "arrow" ? "Çizim" : "Ekleme",
            () => DeleteNotesAsync(notes),
            () => RestoreNotesAsync(notes)));
    }

    /// <summary>
    /// Undo restores the deleted notes and redo deletes them again. The entry is filed under the
    /// first snapshot's group. If every deleted note was a sticker, nothing is recorded.
    /// </summary>
    private void RecordNotesDeleted(IEnumerable<SceneNote> deleted)
    {
        var notes = deleted.Where(n => n.Kind != "sticker")
            .Select(NoteSnapshot.Of).ToArray();
        if (notes.Length == 0) return;
        Record(notes[0].GroupId, new CanvasEdit("Silme",
            () => RestoreNotesAsync(notes),
            () => DeleteNotesAsync(notes)));
    }

    /// <summary>
    /// Clearing the open erase entry makes the next erased stroke start a new history entry.
    /// </summary>
    public void BeginEraseGesture() => _eraseEdit = null;

    /// <summary>
    /// Merges the strokes erased in one gesture into a single history entry. This happens only
    /// while that entry is still the last undo step of `CurrentHistory`. Both closures hold the
    /// same list, so strokes added later are part of its undo and redo. For example, dragging
    /// across three strokes gives one entry with three snapshots.
    /// </summary>
    private void RecordErased(SceneNote note)
    {
        if (_eraseEdit is var (open, notes)
            && ReferenceEquals(CurrentHistory?.Undo.LastOrDefault(), open))
        {
            notes.Add(NoteSnapshot.Of(note));
            return;
        }
        var list = new List<NoteSnapshot> { NoteSnapshot.Of(note) };
        var edit = new CanvasEdit("Silme",
            () => RestoreNotesAsync(list),
            () => DeleteNotesAsync(list));
        Record(note.GroupId, edit);
        _eraseEdit = (edit, list);
    }

    /// <summary>
    /// Nothing is recorded when only non-content fields changed. The key uses role "note", so
    /// `Resolve` follows restored ids when the entry runs.
    /// </summary>
    private void RecordNoteEdited(SceneNote before, SceneNote after)
    {
        NoteSnapshot was = NoteSnapshot.Of(before);
        NoteSnapshot now = NoteSnapshot.Of(after);
        if (was.SameContent(now)) return;
        var key = new ItemKey(after.Id, "note");
        Record(after.GroupId, new CanvasEdit("Düzenleme",
            () => SetNoteContentAsync(key, was),
            () => SetNoteContentAsync(key, now)));
    }

    /// <summary>
    /// Starts from the note's current request, so position and size stay as they are, and replaces
    /// only the content fields from the snapshot. `SelectNote` runs again so the open edit fields
    /// show the restored values.
    /// </summary>
    private async Task SetNoteContentAsync(ItemKey key, NoteSnapshot content)
    {
        CanvasItemViewModel? item = Resolve(key);
        if (item is not SceneNoteViewModel note)
            throw new InvalidOperationException("Öğe artık tuvalde değil.");
        SceneNoteRequest request = note.ToRequest();
        content.CopyContentTo(request);
        SceneNote saved = await _services.ApiClient.UpdateSceneNoteAsync(
            ProjectId, note.Note.Id, request);
        note.Apply(saved);
        if (SelectedNote == note) SelectNote(note);
    }

    /// <summary>
    /// Each snapshot id is mapped to the note's latest server id before it is deleted. The API
    /// calls run one after another.
    /// </summary>
    private async Task DeleteNotesAsync(IEnumerable<NoteSnapshot> notes)
    {
        foreach (NoteSnapshot snap in notes)
        {
            string id = CurrentNoteId(snap.Id);
            await _services.ApiClient.DeleteSceneNoteAsync(ProjectId, id);
            RemoveNote(id);
        }
    }

    /// <summary>
    /// The server gives each recreated note a new id. That id is stored under the end of the old
    /// id's chain, not under the snapshot id. Example: note A is restored as B, so A maps to B.
    /// Redo deletes B. Undo restores it again as C, so B maps to C, and A now resolves to C.
    /// </summary>
    private async Task RestoreNotesAsync(IEnumerable<NoteSnapshot> notes)
    {
        foreach (NoteSnapshot note in notes)
        {
            SceneNote saved = await _services.ApiClient.CreateSceneNoteAsync(
                ProjectId, note.GroupId, note.ToRequest());
            _restoredNoteIds[CurrentNoteId(note.Id)] = saved.Id;
            UpsertNote(saved);
        }
    }

    /// <summary>
    /// Walks the map until an id has no newer entry. An id that was never restored comes back
    /// unchanged.
    /// </summary>
    private string CurrentNoteId(string id)
    {
        while (_restoredNoteIds.TryGetValue(id, out string? next))
            id = next;
        return id;
    }

    /// <summary>
    /// Notes are searched in `_allNotes` rather than `CanvasItems`, so a note hidden by the group
    /// filter is still found. Other roles go through `FindCanvasItem`.
    /// </summary>
    private CanvasItemViewModel? Resolve(ItemKey key) =>
        key.Role == "note"
            ? _allNotes.FirstOrDefault(n => n.Note.Id == CurrentNoteId(key.Id))
            : FindCanvasItem(key.Id, key.Role);

    /// <summary>
    /// Turns the tip label shown in the UI into the API value. Any label other than "Köşeli"
    /// becomes "round".
    /// </summary>
    public string PenTipValue => PenTip == "Köşeli" ? "square" : "round";

    public bool IsDrawing =>
        ActiveTool is "pen" or "arrow";

    public bool IsErasing => ActiveTool == "eraser";

    public bool ShowToolOptions =>
        ActiveTool is not ("select" or "hand" or "eraser" or "marquee");

    [RelayCommand]
    private void SelectTool(string? tool)
    {
        // A null tool falls back to "select".
        ActiveTool = tool ?? "select";
        // When a pen or arrow is chosen and the colour is still "#FFE58F", it is switched to
        // "#2563EB".
        if (IsDrawing && NoteColor == "#FFE58F")
            NoteColor = "#2563EB";
        // The eraser gets its own hint. Select and hand clear the status. Every other tool gets
        // the click-and-drag hint.
        StatusMessage = IsErasing
            ? "Silgi: çizginin veya okun üzerinden sürükleyerek tamamını silin. Esc ile çıkın."
            : ActiveTool is "select" or "hand"
                ? string.Empty
                : "Tuvalde tıklayıp sürükleyin. Esc ile seçim aracına dönün.";
    }

    public SceneNoteViewModel? SelectedNote => SelectedItem as SceneNoteViewModel;
    public bool HasSelectedNote => SelectedNote is not null;
    public bool HasSelectedAsset => SelectedItem?.AssetState is not null;

    public bool ShowNoteMentions => NoteMentionCandidates.Count > 0;

    [RelayCommand]
    private void InsertNoteMention(DirectoryUserViewModel? user)
    {
        if (user is null) return;
        // Swaps the mention token being typed for the chosen user's display name.
        // `ShowNoteMentions` is raised by hand because it is computed from the candidate count.
        EditNoteContent = MentionParser.ReplaceActiveToken(
            EditNoteContent, user.DisplayName);
        NoteMentionCandidates.Clear();
        OnPropertyChanged(nameof(ShowNoteMentions));
    }

    private async Task LoadNoteMentionUsersAsync()
    {
        try
        {
            // Errors go into `ErrorMessage` instead of being thrown, because `SelectNote` starts
            // this call without awaiting it.
            await UserDirectory.Shared(_services).EnsureLoadedAsync();
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
    }

    public bool IsProgressSelected => SelectedNote?.Note.Kind == "progress";
    public bool IsLabelSelected => SelectedNote?.Note.Kind == "label";

    /// <summary>
    /// Pen, arrow and sticker notes have no editable text.
    /// </summary>
    public bool IsNoteTextEditable => SelectedNote?.Note.Kind is
        "note" or "label" or "progress";

    public bool IsStickerSelected => SelectedNote?.IsSticker == true;

    /// <summary>
    /// A null or unknown kind falls back to "POST-IT".
    /// </summary>
    public string SelectedAnnotationTitle => SelectedNote?.Note.Kind switch
    {
        "sticker" => "STICKER / GIF",
        "pen" => "SERBEST KALEM",
        "arrow" => "OK",
        "progress" => "İLERLEME METRESİ",
        "label" => "SAHNE ETİKETİ",
        _ => "POST-IT"
    };

    /// <summary>
    /// Accepts only "#" followed by exactly six hex digits. For example, "#2563EB" passes, while
    /// "#FFF" and "2563EB" fail.
    /// </summary>
    private static bool ValidColor(string color) => System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$");

    /// <summary>
    /// Copies the note's stored values into the shared edit fields. A null note changes no fields
    /// and only raises notifications. The computed selection properties are raised by hand because
    /// they depend on `SelectedItem`.
    /// </summary>
    private void SelectNote(SceneNoteViewModel? note)
    {
        if (note is not null)
        {
            _ = LoadNoteMentionUsersAsync();
            EditNoteContent = note.Note.Content;
            NoteColor = note.Note.Color;
            EditProgress = note.Note.Progress;
            EditCompleted = note.Note.Completed;
            PenWidth = note.Note.StrokeWidth;
            // This is the reverse of `PenTipValue`: any tip other than "square" is shown as
            // "Yuvarlak".
            PenTip = note.Note.Tip == "square" ? "Köşeli" : "Yuvarlak";
        }
        OnPropertyChanged(nameof(SelectedNote));
        OnPropertyChanged(nameof(HasSelectedNote));
        OnPropertyChanged(nameof(HasSelectedAsset));
        OnPropertyChanged(nameof(IsProgressSelected));
        OnPropertyChanged(nameof(IsLabelSelected));
        OnPropertyChanged(nameof(IsNoteTextEditable));
        OnPropertyChanged(nameof(IsStickerSelected));
        OnPropertyChanged(nameof(SelectedAnnotationTitle));
    }

    /// <summary>
    /// Rebuilds the list in draw order: backgrounds, then scenes, then notes of the selected group,
    /// or all notes when no group is selected. The selection is cleared if the selected note is no
    /// longer shown.
    /// </summary>
    private void RebuildCanvasItems()
    {
        CanvasItems.Clear();
        foreach (CanvasItemViewModel item in Backgrounds.Cast<CanvasItemViewModel>()
            .Concat(Scenes)
            .Concat(_allNotes.Where(n => SelectedGroup is null ||
                n.Note.GroupId == SelectedGroup.Id)))
            CanvasItems.Add(item);
        if (SelectedNote is not null && !CanvasItems.Contains(SelectedNote))
            SelectedItem = null;
        NotifySelection();
        OnPropertyChanged(nameof(IsEmpty));
        RecalculateBoardSize();
    }

    /// <summary>
    /// Updates an existing note or adds a new one. During a canvas resize, an incoming update for
    /// the selected note or a note being moved is ignored, so it does not overwrite the gesture in
    /// progress. A new note is shown only if it belongs to the selected group. Its sticker image
    /// loads in the background.
    /// </summary>
    private void UpsertNote(SceneNote note)
    {
        SceneNoteViewModel? current = _allNotes.FirstOrDefault(n => n.Note.Id == note.Id);
        if (current is not null)
        {
            if (_isCanvasResizing && (ReferenceEquals(SelectedItem, current)
                || _moveOrigins.ContainsKey(current))) return;
            current.Apply(note);
        }
        else
        {
            current = new SceneNoteViewModel(note);
            _allNotes.Add(current);
            if (SelectedGroup is null || note.GroupId == SelectedGroup.Id)
                CanvasItems.Add(current);
            _ = LoadStickerAsync(current);
        }
        OnPropertyChanged(nameof(IsEmpty));
        RecalculateBoardSize();
    }

    /// <summary>
    /// An unknown id does nothing. The selection is cleared first, and the current selection set is
    /// applied again after removal so the removed note drops out of it.
    /// </summary>
    private void RemoveNote(string id)
    {
        SceneNoteViewModel? note = _allNotes.FirstOrDefault(n => n.Note.Id == id);
        if (note is null)
            return;
        if (ReferenceEquals(SelectedItem, note))
            SelectedItem = null;
        _allNotes.Remove(note);
        CanvasItems.Remove(note);
        note.ClearImage();
        SetSelection(SelectedItems);
        OnPropertyChanged(nameof(IsEmpty));
        RecalculateBoardSize();
    }

    [RelayCommand]
    private async Task UploadStickersAsync()
    {
        // Stickers are always uploaded into a scene tab, so one must be selected first.
        if (SelectedGroup is null) { ErrorMessage = "Önce bir sahne sekmesi seçin."; return; }
        var paths = await PickImagePathsAsync("Sticker / GIF yükle", true);
        await UploadStickerPathsAsync(paths);
    }

    public async Task UploadStickerPathsAsync(IReadOnlyList<string> paths)
    {
        // The `IsBusy` check keeps a second upload from starting while one is running. The group
        // id is captured so every file goes to the tab that was selected at the start.
        if (SelectedGroup is null || IsBusy || paths.Count == 0) return;
        string groupId = SelectedGroup.Id;
        IsBusy = true; ErrorMessage = string.Empty; ActiveTool = "select";
        int uploaded = 0;
        try
        {
            // Files are uploaded one at a time. A failure stops the rest but keeps the ones
            // already added. The most recently uploaded sticker ends up selected.
            foreach (string path in paths)
            {
                SceneNote note = await _services.ApiClient.UploadSceneStickerAsync(ProjectId, groupId, path);
                UpsertNote(note);
                SelectedItem = _allNotes.First(n => n.Note.Id == note.Id);
                uploaded++;
                StatusMessage = $"{uploaded} sticker eklendi. Tuval üzerinde taşıyabilir ve boyutlandırabilirsiniz.";
            }
        }
        catch (Exception error) { ErrorMessage = error.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadStickerAsync(SceneNoteViewModel item)
    {
        if (!item.IsSticker || item.Note.File is not { } file) return;
        // The generation is captured before the download. If it changed, or the note was removed
        // in the meantime, the downloaded image is thrown away.
        int generation = _thumbnailLoadGeneration;
        try
        {
            byte[] data = await _services.ApiClient.DownloadFileAsync(file.Id);
            if (generation != _thumbnailLoadGeneration ||
                !_allNotes.Contains(item))
                return;
            using var image = new MemoryStream(data);
            item.Thumbnail = new Avalonia.Media.Imaging.Bitmap(image);
            // A file counts as a GIF by its `.gif` extension or its "image/gif" MIME type. Its raw
            // bytes are kept for animation.
            if (file.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                || file.MimeType == "image/gif")
                item.AnimationBytes = data;
        }
        catch (Exception error)
        {
            ErrorMessage = "Sticker yüklenemedi: " + error.Message;
        }
    }

    public async Task EraseDrawingAsync(SceneNoteViewModel note)
    {
        // Only pen or arrow notes that are on the canvas can be erased. `Add` returns false while
        // an erase of the same id is still running, so repeated hits during one drag send only one
        // delete.
        if (!note.IsDrawing || !CanvasItems.Contains(note) ||
            !_erasingNoteIds.Add(note.Note.Id)) return;
        try
        {
            await _services.ApiClient.DeleteSceneNoteAsync(ProjectId, note.Note.Id);
            RemoveNote(note.Note.Id);
            // The erase is recorded only after the server delete succeeded.
            RecordErased(note.Note);
            StatusMessage = "Çizim silindi.";
            ErrorMessage = string.Empty;
        }
        catch (Exception error)
        {
            ErrorMessage = "Çizim silinemedi: " + error.Message;
        }
        finally { _erasingNoteIds.Remove(note.Note.Id); }
    }

    [RelayCommand]
    private void ToggleAddNote() =>
        SelectTool(ActiveTool == "note" ? "select" : "note");

    /// <summary>
    /// Creates a note of the active tool's kind at the given position and size. Position is clamped
    /// to zero or more and size to at least `MinItemSize`. The new note goes one layer above the
    /// highest item: with layers 2 and 5 it gets 6, and on an empty canvas it gets 1.
    /// </summary>
    public async Task CreateNoteAsync(double x, double y, double width, double height,
        List<double[]>? points = null)
    {
        // The kind is read before the tool is reset. Pen and arrow stay active for the next
        // stroke, while every other tool switches back to select even if the method returns early.
        string kind = ActiveTool;
        if (!IsDrawing) ActiveTool = "select";
        if (SelectedGroup is null || kind == "select")
            return;
        if (!ValidColor(NoteColor))
        {
            ErrorMessage = "Renk #RRGGBB biçiminde olmalı.";
            return;
        }

        IsBusy = true;
        try
        {
            try
            {
                SceneNote created = await _services.ApiClient.CreateSceneNoteAsync(ProjectId,
                    SelectedGroup.Id,
                    new SceneNoteRequest
                    {
                        Kind = kind,
                        Color = NoteColor,
                        X = Math.Max(0, x),
                        Y = Math.Max(0, y),
                        Width = Math.Max(MinItemSize, width),
                        Height = Math.Max(MinItemSize, height),
                        Points = points ?? [],
                        StrokeWidth = PenWidth,
                        Tip = PenTipValue,
                        Content = kind == "label" ? "S01" :
                            kind == "progress" ? ProjectName : string.Empty,
                        ZIndex = CanvasItems.Select(i => i.ZIndex).DefaultIfEmpty(0).Max() + 1
                    });
                UpsertNote(created);
                RecordNoteCreated(created);
                // Drawings are not selected, so the user can keep drawing.
                if (kind is not ("pen" or "arrow"))
                    SelectedItem = _allNotes.First(n => n.Note.Id == created.Id);
                StatusMessage = kind is "pen" or "arrow"
                    ? "Çizim kaydedildi."
                    : "Öğe eklendi. Özelliklerini düzenleyip kaydedin.";
            }
            catch (Exception error)
            {
                ErrorMessage = error.Message;
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        // Builds the request from the note and overwrites it with the edit fields. Mentioned user
        // ids are resolved from the shared user directory.
        SceneNoteViewModel? note = SelectedNote;
        if (note is null) return;
        if (!ValidColor(NoteColor))
        {
            ErrorMessage = "Renk #RRGGBB biçiminde olmalı.";
            return;
        }

        IsSaving = true;
        try
        {
            SceneNoteRequest request = note.ToRequest();
            request.Content = EditNoteContent;
            request.MentionedUserIds = MentionParser.ResolveMentionedIds(
                EditNoteContent, UserDirectory.Shared(_services).Users).ToList();
            request.Color = NoteColor; request.Progress = EditProgress;
            request.Completed = EditCompleted;
            request.StrokeWidth = PenWidth; request.Tip = PenTipValue;
            // Captured before `Apply` replaces `note.Note`, so the history entry keeps the content
            // from before the save.
            SceneNote before = note.Note;
            SceneNote saved = await _services.ApiClient.UpdateSceneNoteAsync(
                ProjectId, note.Note.Id, request);
            note.Apply(saved);
            RecordNoteEdited(before, saved);
            StatusMessage = "Post-it kaydedildi.";
            ErrorMessage = string.Empty;
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task SetFrameColorAsync(string? action)
    {
        // Only items that have an asset state and are not locked can change frame colour. The
        // "clear" action sets the colour to null and skips colour validation.
        if (SelectedItem is not { AssetState: { } state } item || !CanResizeItem(item))
            return;
        if (action != "clear" && !ValidColor(EditFrameColor))
        {
            ErrorMessage = "Renk #RRGGBB biçiminde olmalı.";
            return;
        }
        Placement before = Placement.Of(item);
        state.FrameColor = action == "clear" ? null : EditFrameColor;
        await PersistCanvasTransformAsync(item);
        // On a failed save the previous colour is put back. Otherwise the change goes into history
        // as a placement with the earlier frame colour.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            state.FrameColor = before.FrameColor;
        }
        else
        {
            RecordPlacements("Çerçeve rengi",
                (item, before));
        }
    }

    [RelayCommand]
    private async Task ChangeLayerAsync(string? direction)
    {
        CanvasItemViewModel? item = SelectedItem;
        if (item is null || !CanResizeItem(item))
            return;
        Placement before = Placement.Of(item);
        // "back" puts the item one layer below the lowest item and any other value puts it one
        // layer above the highest. With layers 1 to 4, front gives 5 and back gives 0.
        item.ZIndex = direction == "back"
            ? CanvasItems.Min(i => i.ZIndex) - 1
            : CanvasItems.Max(i => i.ZIndex) + 1;
        await PersistCanvasTransformAsync(item);
        if (!string.IsNullOrEmpty(ErrorMessage))
            item.ZIndex = before.ZIndex;
        else
            RecordPlacements("Katman değişikliği", (item, before));
    }

    // Visible cursor updates are sent at most every 50 ms; failures are ignored.
    public async Task SendCursorAsync(double x, double y, CanvasItemViewModel? hovered,
        bool visible = true)
    {
        // Skips the update when there is no socket or a send is still running. Hidden-cursor
        // updates bypass the time check.
        if (_webSocket is null || _sendingCursor) return;
        long now = Environment.TickCount64;
        if (visible && now - _lastCursorSent < 50) return;
        _lastCursorSent = now;
        _sendingCursor = true;
        try
        {
            // The hovered item's scene id is sent, except for notes, which send null.
            await _webSocket.SendCursorAsync(x, y,
                hovered is SceneNoteViewModel ? null : hovered?.SceneId,
                SelectedGroup?.Id, visible);
        }
        catch
        {
        }
        finally { _sendingCursor = false; }
    }
}
