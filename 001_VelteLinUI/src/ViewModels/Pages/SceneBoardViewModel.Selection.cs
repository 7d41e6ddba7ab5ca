/*
 * Tracks other users' live cursors on the board and manages selecting several canvas items and
 * dragging them together. Presence updates create or refresh one cursor per remote user, and a
 * cursor is shown only when it belongs to the currently selected group. Selection lives in each
 * item's IsSelected flag, and the derived selection properties are recomputed on every read and
 * announced through NotifySelection. A drag starts with BeginSelectionMove, which records each
 * selected item's starting position in _moveOrigins. MoveSelection then offsets the items from
 * those origins, and the drag ends with either CancelSelectionMove, which restores the origins, or
 * EndSelectionMoveAsync.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core.Models;
using SkiaSharp;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.InteropServices;


namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    private void UpdateCursor(ScenePresence presence)
    {
        // Presence events from the signed-in user are ignored, so the local user never gets a
        // cursor of their own.
        if (presence.UserId == _services.AuthService.CurrentUser?.Id) return;

        var cursor = RemoteCursors.FirstOrDefault(c => c.UserId == presence.UserId);
        if (cursor is null)
        {
            cursor = new SceneCursorViewModel(presence.UserId);
            RemoteCursors.Add(cursor);
        }

        cursor.GroupId = presence.GroupId;
        // A missing coordinate keeps the last known value, but the cursor is then marked inactive
        // below.
        cursor.X = presence.CursorX ?? cursor.X;
        cursor.Y = presence.CursorY ?? cursor.Y;
        var scene = _allScenes.FirstOrDefault(s => s.Id == presence.SceneId);
        cursor.Label = scene is null ? presence.UserName : $"{presence.UserName} · {scene.Name}";
        cursor.Active = presence.Visible && presence.CursorX is not null && presence.CursorY is not null;
        // RefreshCursorVisibility reapplies this same rule to every cursor.
        cursor.IsVisible = cursor.Active && cursor.GroupId == SelectedGroup?.Id;
    }

    private void RemoveCursor(string userId)
    {
        var cursor = RemoteCursors.FirstOrDefault(c => c.UserId == userId);
        if (cursor is not null) RemoteCursors.Remove(cursor);
    }

    private void RefreshCursorVisibility()
    {
        foreach (var cursor in RemoteCursors)
            cursor.IsVisible = cursor.Active && cursor.GroupId == SelectedGroup?.Id;
    }

    public IReadOnlyList<CanvasItemViewModel> SelectedItems => CanvasItems.Where(i => i.IsSelected).ToArray();
    public int SelectedCount => SelectedItems.Count;
    public bool HasMultipleSelection => SelectedCount > 1;
    public string SelectionSummary => $"{SelectedCount} öğe seçili · Sürükleyerek birlikte taşıyın";

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedItems));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasMultipleSelection));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(DeleteSelectedLabel));
    }

    public void SetSelection(IEnumerable<CanvasItemViewModel> items)
    {
        // Items that are not in CanvasItems are dropped. The loop then clears IsSelected on every
        // scene, background and note that was not passed in.
        var selected = items.Where(CanvasItems.Contains).ToHashSet();
        foreach (var item in _allScenes.Cast<CanvasItemViewModel>().Concat(_allBackgrounds).Concat(_allNotes))
            item.IsSelected = selected.Contains(item);

        // The flag is raised only while SelectedItem is assigned, and the finally block lowers it
        // even if the setter throws. SelectedItem is set only when exactly one item is selected.
        _settingSelection = true;
        try { SelectedItem = selected.Count == 1 ? selected.Single() : null; }
        finally { _settingSelection = false; }
        NotifySelection();
    }

    public void ToggleSelection(CanvasItemViewModel item) => SetSelection(item.IsSelected
        ? SelectedItems.Where(i => i != item) : SelectedItems.Append(item));

    [RelayCommand]
    private void ClearSelection() => SetSelection([]);

    [RelayCommand]
    private void SelectAll() => SetSelection(CanvasItems);

    public bool BeginSelectionMove(CanvasItemViewModel item)
    {
        // A new drag is refused while saving, while busy, or while origins from an earlier drag
        // are still recorded.
        if (IsSaving || IsBusy || _moveOrigins.Count > 0) return false;
        // Grabbing an unselected item replaces the selection with that item alone.
        if (!item.IsSelected) SetSelection([item]);
        if (SelectedItems.Any(i => !CanResizeItem(i)))
        {
            ErrorMessage = "Seçimde başka bir kullanıcının kilitlediği öğe var. Önce seçimden çıkarın.";
            return false;
        }
        foreach (var i in SelectedItems) _moveOrigins[i] = (i.CanvasX, i.CanvasY);
        _isCanvasResizing = true;
        return _moveOrigins.Count > 0;
    }

    public void MoveSelection(double dx, double dy)
    {
        if (_moveOrigins.Count == 0) return;
        // The offset is clamped so the leftmost origin cannot go below 0. For example, origins at
        // X 30 and 80 with dx -50 give dx -30, moving the items to 0 and 50.
        dx = Math.Max(dx, -_moveOrigins.Values.Min(p => p.X));
        dy = Math.Max(dy, -_moveOrigins.Values.Min(p => p.Y));
        foreach (var (item, o) in _moveOrigins) MoveCanvasItem(item, o.X + dx, o.Y + dy);
    }

    public void CancelSelectionMove()
    {
        // The origins are restored, and a workspace reload that was deferred during the drag runs
        // now.
        foreach (var (item, o) in _moveOrigins) item.SetCanvasPosition(o.X, o.Y);
        _moveOrigins.Clear();
        _isCanvasResizing = false;
        RecalculateBoardSize();
        if (_reloadAfterMove)
        {
            _reloadAfterMove = false;
            _ = ReloadWorkspaceSafeAsync();
        }
    }

    public async Task EndSelectionMoveAsync()
    {
        _isCanvasResizing = false;
        // When nothing actually moved, the origins are cleared without saving. Otherwise
        // MoveCanvasItemsAsync handles the recorded origins.
        if (_moveOrigins.Count == 0 || !_moveOrigins.Any(kv => kv.Key.CanvasX != kv.Value.X || kv.Key.CanvasY != kv.Value.Y))
        {
            _moveOrigins.Clear();
            NotifySelection();
            return;
        }

        await MoveCanvasItemsAsync();
    }
}
