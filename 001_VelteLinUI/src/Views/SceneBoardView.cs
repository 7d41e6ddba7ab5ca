/*
 * Handles pointer and drag-and-drop input on a scene board: panning, erasing drawings, marquee
 * selection, freehand ink and arrows, sizing new notes, dragging selected items, resizing through
 * grips, and dropping image files. The press handler picks one gesture, sets its state field
 * (_isPanning, _erasing, _selectingArea, _drawingInk, _drawingNote or _dragItem) and usually
 * captures the pointer on BoardScrollViewer. The move handler then updates whichever gesture is
 * active, and the release handler finishes it and commits the result to the view model. Content
 * positions are measured against BoardCanvas, while panning uses BoardScrollViewer coordinates.
 * Losing pointer capture clears the gesture state, but not the resize state.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;
using System.Collections.Generic;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    private void OnBoardPanPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored while a resize, drag or marquee is already running, because that
        // gesture owns the pointer.
        if (_isResizing || _dragItem is not null || _selectingArea || Vm is null) return;
        var point = e.GetCurrentPoint(BoardScrollViewer).Properties;
        // The middle button pans no matter which tool is active.
        if (point.IsMiddleButtonPressed)
        {
            BeginPan(e);
            return;
        }

        // A right press selects the scene of the item under the pointer and only arms a pan,
        // without capturing the pointer. The pan starts in the move handler after 4 px of travel,
        // so a plain right click never scrolls.
        if (point.IsRightButtonPressed)
        {
            SelectSceneOf(FindCanvasItem(e.Source as Visual));
            _rightPanPending = true;
            _panPointerStart = e.GetPosition(BoardScrollViewer);
            _panOffsetStart = BoardScrollViewer.Offset;
            return;
        }

        // Only a left press gets past this point. The remaining checks run in this order: space or
        // hand pan, eraser, resize grip, marquee tool, ink, note, item press, and finally an
        // empty-area selection or a pan.
        if (!point.IsLeftButtonPressed && !point.IsMiddleButtonPressed) return;
        if (_isSpaceHeld || Vm.ActiveTool == "hand")
        {
            BeginPan(e);
            return;
        }

        // The first erase runs at the press point with _erasePrevious equal to it, so it tests a
        // zero-length segment. Clearing _eraseTouched lets each drawing be erased once per
        // gesture.
        if (point.IsLeftButtonPressed && !_isSpaceHeld &&
            Vm.IsErasing)
        {
            _erasing = true;
            _eraserPointer = e.Pointer;
            _eraseTouched.Clear();
            Vm.BeginEraseGesture();
            _erasePrevious = e.GetPosition(BoardCanvas);
            EraseTo(_erasePrevious);
            UpdateBoardCursor();
            e.Pointer.Capture(BoardScrollViewer);
            e.Handled = true;
            return;
        }

        // A single-selection press on a resize grip is left unhandled here, so it does not also
        // begin a drag, marquee or pan.
        if (point.IsLeftButtonPressed && !_isSpaceHeld && Vm.ActiveTool == "select" &&
            !Vm.HasMultipleSelection && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) &&
            IsPointerOverResizeGrip(e.Source as Visual))
        {
            return;
        }

        // The pressed item is remembered so that a left-button pan that barely moves can still
        // select that item's scene on release.
        _pressedItem = FindCanvasItem(e.Source as Visual);
        if (!_isSpaceHeld && Vm.ActiveTool == "marquee")
        {
            BeginAreaSelection(e);
            return;
        }

        if (point.IsLeftButtonPressed && !_isSpaceHeld && Vm.IsDrawing)
        {
            _drawingInk = true;
            _inkPoints.Clear();
            _inkPoints.Add(e.GetPosition(BoardCanvas));
            UpdateInkPreview();
            e.Pointer.Capture(BoardScrollViewer);
            e.Handled = true;
            return;
        }

        if (point.IsLeftButtonPressed && !_isSpaceHeld && Vm.IsAddingNote)
        {
            _drawingNote = true;
            _noteStart = e.GetPosition(BoardCanvas);
            Canvas.SetLeft(NotePreview, _noteStart.X);
            Canvas.SetTop(NotePreview, _noteStart.Y);
            // Default preview sizes are 600×80 for progress, 120×80 for label and 220×180
            // otherwise. These stay in effect if the pointer never moves.
            NotePreview.Width = Vm.ActiveTool == "progress" ? 600 : Vm.ActiveTool == "label" ? 120 : 220;
            NotePreview.Height = Vm.ActiveTool is "progress" or "label" ? 80 : 180;
            NotePreview.IsVisible = true;
            e.Pointer.Capture(BoardScrollViewer);
            e.Handled = true;
            return;
        }

        if (point.IsLeftButtonPressed && !_isSpaceHeld && _pressedItem is { } item)
        {
            // With Shift, Ctrl or Meta held, the item is toggled in the selection and no drag
            // starts.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                Vm.ToggleSelection(item);
                e.Handled = true;
                return;
            }

            // If the view model refuses the move, the press is still marked handled, so neither a
            // marquee nor a pan begins.
            if (Vm.BeginSelectionMove(item))
            {
                _dragItem = item;
                // The start point is taken relative to this view, so deltas are in screen pixels;
                // the move handler divides them by zoom.
                _dragPointerStart = e.GetPosition(this);
                _dragMoved = false;
                _selectionPointer = e.Pointer;
                e.Pointer.Capture(BoardScrollViewer);
            }
            e.Handled = true;
        }
        else if (!_isSpaceHeld && Vm.ActiveTool == "select")
        {
            BeginAreaSelection(e);
        }
        else
        {
            BeginPan(e);
        }
    }

    private void BeginAreaSelection(PointerPressedEventArgs e)
    {
        if (Vm is not { } viewModel) return;
        _selectingArea = true;
        _selectionStart = e.GetPosition(BoardCanvas);
        // With Shift held, the existing selection is kept and the marquee adds to it; otherwise
        // the marquee starts from an empty selection.
        _selectionBefore = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            ? viewModel.SelectedItems.ToArray()
            : Array.Empty<CanvasItemViewModel>();
        _selectionPointer = e.Pointer;
        UpdateSelectionPreview(_selectionStart);
        SelectionPreview.IsVisible = true;
        e.Pointer.Capture(BoardScrollViewer);
        e.Handled = true;
    }

    private Rect UpdateSelectionPreview(Point point)
    {
        // Normalizing keeps width and height positive when the drag goes up or left.
        var rect = new Rect(_selectionStart, point).Normalize();
        Canvas.SetLeft(SelectionPreview, rect.X);
        Canvas.SetTop(SelectionPreview, rect.Y);
        SelectionPreview.Width = rect.Width;
        SelectionPreview.Height = rect.Height;
        return rect;
    }

    private void FinishAreaSelection(Point point)
    {
        if (Vm is not { } viewModel) return;
        var rect = UpdateSelectionPreview(point);
        var selected = new List<CanvasItemViewModel>(_selectionBefore);
        // A marquee under 4 screen pixels on both axes counts as a click, and the selection
        // becomes only _selectionBefore. For example, at zoom 0.5 a 6×6 canvas rectangle is 3×3 on
        // screen and adds nothing.
        if (rect.Width * viewModel.CanvasZoom >= 4 || rect.Height * viewModel.CanvasZoom >= 4)
        {
            foreach (var frame in BoardCanvas.GetVisualDescendants().OfType<Controls.CanvasItemFrame>())
            {
                // Each frame is hit-tested by its ImageFrame border translated into canvas
                // coordinates. Frames without that border or without a CanvasItemViewModel are
                // skipped.
                var border = frame.FindControl<Border>("ImageFrame");
                var origin = border?.TranslatePoint(new Point(), BoardCanvas);
                if (origin is not { } topLeft || frame.DataContext is not CanvasItemViewModel model) continue;
                if (rect.Intersects(new Rect(topLeft, border!.Bounds.Size))) selected.Add(model);
            }
        }
        _selectingArea = false;
        SelectionPreview.IsVisible = false;
        viewModel.SetSelection(selected);
        // After a marquee finishes, the tool reverts to select.
        viewModel.ActiveTool = "select";
        _selectionPointer?.Capture(null);
        _selectionPointer = null;
    }

    /// <summary>
    /// Aborts a marquee or a drag without committing anything; the drag is rolled back through
    /// CancelSelectionMove.
    /// </summary>
    private void CancelSelectionGesture()
    {
        _selectingArea = false;
        SelectionPreview.IsVisible = false;
        if (_dragItem is not null)
        {
            _dragItem = null;
            Vm?.CancelSelectionMove();
        }
        _selectionPointer?.Capture(null);
        _selectionPointer = null;
    }

    /// <summary>
    /// The pointer position and scroll offset at the start are stored, and every later move is
    /// computed from them rather than accumulated step by step.
    /// </summary>
    private void BeginPan(PointerPressedEventArgs e)
    {
        _isPanning = true;
        _panPointerStart = e.GetPosition(BoardScrollViewer);
        _panOffsetStart = BoardScrollViewer.Offset;
        UpdateBoardCursor();
        e.Pointer.Capture(BoardScrollViewer);
        e.Handled = true;
    }

    private static bool IsPointerOverResizeGrip(Visual? source)
    {
        // Any ancestor carrying the resize-grip class counts, so presses on a grip's child visuals
        // also match.
        for (var visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Control control && control.Classes.Contains("resize-grip")) return true;
        }
        return false;
    }

    private void SelectSceneOf(CanvasItemViewModel? item)
    {
        if (item is null || Vm is null) return;
        Vm.SelectItemCommand.Execute(item);
    }

    private static CanvasItemViewModel? FindCanvasItem(Visual? source)
    {
        // Returns the nearest ancestor bound to a CanvasItemViewModel, or null over empty board.
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            if (current is Control { DataContext: CanvasItemViewModel item }) return item;
        }
        return null;
    }
    private void OnBoardPanPointerMoved(object? sender, PointerEventArgs e)
    {
        // If the right button is released before 4 px of travel, the pending pan is dropped.
        // Otherwise panning starts using the start values recorded at the press, so the first pan
        // step already covers that travel.
        if (_rightPanPending && !_isPanning)
        {
            var disp = e.GetPosition(BoardScrollViewer) - _panPointerStart;
            if (!e.GetCurrentPoint(BoardScrollViewer).Properties.IsRightButtonPressed)
            {
                _rightPanPending = false;
            }
            else if (Math.Abs(disp.X) >= 4 || Math.Abs(disp.Y) >= 4)
            {
                _isPanning = true;
                e.Pointer.Capture(BoardScrollViewer);
            }
        }
        UpdateBoardCursor();
        var point = e.GetPosition(BoardCanvas);
        if (_selectingArea)
        {
            UpdateSelectionPreview(point);
            e.Handled = true;
            return;
        }

        if (_erasing)
        {
            EraseTo(point);
            e.Handled = true;
            return;
        }
        // Cursor updates are sent during ink, note, drag and pan moves, but not during marquee or
        // erasing, which return earlier. The call is not awaited.
        Vm?.SendCursorAsync(point.X, point.Y, FindCanvasItem(e.Source as Visual), true);
        if (_drawingInk && Vm is { } ink)
        {
            var current = e.GetPosition(BoardCanvas);
            // An arrow keeps only two points: the start and the latest end point.
            if (ink.ActiveTool == "arrow")
            {
                if (_inkPoints.Count > 1)
                    _inkPoints[1] = current;
                else
                    _inkPoints.Add(current);
            }
            else if (_inkPoints.Count < 20_000 && (Math.Abs(current.X - _inkPoints[^1].X) + Math.Abs(current.Y - _inkPoints[^1].Y)) >= (0.8))
            {
                // A freehand point is added only while there are fewer than 20,000 points and the
                // Manhattan distance from the last point is at least 0.8. For example, moving from
                // (10,10) to (10.3,10.4) gives 0.7, so the point is dropped.
                _inkPoints.Add(current);
            }
            UpdateInkPreview();
            e.Handled = true;
        }
        else if (_drawingNote)
        {
            var current = e.GetPosition(BoardCanvas);
            // The note's top-left is the smaller corner, clamped at 0, with each side at least 60.
            // For example, start (100,100) and pointer (80,130) give left 80, top 100 and size
            // 60×60.
            var x = Math.Max(0, Math.Min(_noteStart.X, current.X));
            var y = Math.Max(0, Math.Min(_noteStart.Y, current.Y));
            Canvas.SetLeft(NotePreview, x);
            Canvas.SetTop(NotePreview, y);
            NotePreview.Width = Math.Max(60, Math.Abs(current.X - _noteStart.X));
            NotePreview.Height = Math.Max(60, Math.Abs(current.Y - _noteStart.Y));
            e.Handled = true;
        }
        else if (_dragItem is not null && Vm is { } vm)
        {
            var current = e.GetPosition(this);
            var delta = current - _dragPointerStart;
            // The delta is the total offset since the press, not since the last move, so
            // MoveSelection gets an absolute offset. For example, 40 px at zoom 2 is 20 canvas
            // units.
            var canvasDelta = new Point(delta.X / vm.CanvasZoom, delta.Y / vm.CanvasZoom);
            // The 4-pixel threshold is measured in screen pixels (canvasDelta times zoom), so a
            // click without real motion never moves the selection; once passed, _dragMoved keeps
            // every later move applying even if the pointer returns near the start.
            if (_dragMoved || Math.Abs(canvasDelta.X) * vm.CanvasZoom >= (4) || Math.Abs(canvasDelta.Y) * vm.CanvasZoom >= (4))
            {
                _dragMoved = true;
                vm.MoveSelection(canvasDelta.X, canvasDelta.Y);
            }
            e.Handled = true;
        }
        else
        {
            if (!_isPanning) return;
            // The new offset is the start offset minus the pointer travel, so the content follows
            // the pointer. Dragging 50 px right from offset (200,0) gives (150,0).
            PanTo(_panOffsetStart - (e.GetPosition(BoardScrollViewer) - _panPointerStart));
            e.Handled = true;
        }
    }

    private async void OnBoardPanPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _rightPanPending = false;
        if (_selectingArea)
        {
            FinishAreaSelection(e.GetPosition(BoardCanvas));
            e.Handled = true;
            return;
        }

        if (_erasing)
        {
            EraseTo(e.GetPosition(BoardCanvas));
            EndErasing();
            e.Handled = true;
            return;
        }

        if (_drawingInk && Vm is { } ink)
        {
            _drawingInk = false;
            InkPreview.Drawing = null;
            // The points are copied before awaiting, so later edits to _inkPoints cannot change
            // the stored stroke.
            var points = _inkPoints.ToArray();
            e.Pointer.Capture(null);
            if (points.Length > 0)
            {
                // Padding is max(20, 4 × pen width), left and top are clamped at 0, and points are
                // stored relative to the box. For example, with pen width 3 and points spanning X
                // 50–150, left is 30 and width is 150 − 30 + 20 = 140.
                var padding = Math.Max(20, ink.PenWidth * 4);
                var left = Math.Max(0, points.Min(p => p.X) - padding);
                var top = Math.Max(0, points.Min(p => p.Y) - padding);
                await ink.CreateNoteAsync(left, top, points.Max(p => p.X) - left + padding, points.Max(p => p.Y) - top + padding,
                    points.Select(p => new[] { Math.Max(0, p.X - left), Math.Max(0, p.Y - top) }).ToList());
            }
            e.Handled = true;
        }
        else if (_drawingNote && Vm is { } vm)
        {
            _drawingNote = false;
            NotePreview.IsVisible = false;
            e.Pointer.Capture(null);
            // The note takes the preview's final bounds, so a click without movement creates the
            // tool's default size at the press point.
            await vm.CreateNoteAsync(
                Canvas.GetLeft(NotePreview),
                Canvas.GetTop(NotePreview),
                NotePreview.Width,
                NotePreview.Height);
            e.Handled = true;
        }
        else if (_dragItem is not null)
        {
            _dragItem = null;
            _selectionPointer = null;
            e.Pointer.Capture(null);
            if (Vm is { } viewModel)
            {
                // A drag that never passed the 4-pixel threshold is cancelled instead of saved.
                if (_dragMoved)
                    await viewModel.EndSelectionMoveAsync();
                else
                    viewModel.CancelSelectionMove();
            }
            e.Handled = true;
        }
        else
        {
            if (!_isPanning) return;
            var delta = e.GetPosition(BoardScrollViewer) - _panPointerStart;
            // A left-button pan that moved less than 4 px on both axes counts as a click and
            // selects the pressed item's scene.
            if (e.InitialPressMouseButton == MouseButton.Left &&
                Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
            {
                SelectSceneOf(_pressedItem);
            }
            EndPan(e.Pointer);
            e.Handled = true;
        }
    }

    private async void OnBoardPanPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _selectingArea = false;
        SelectionPreview.IsVisible = false;
        _selectionPointer = null;
        _rightPanPending = false;
        _erasing = false;
        _eraserPointer = null;
        // After a lost capture, an active drag is committed, unlike a motionless release, which
        // cancels it.
        if (_dragItem is not null)
        {
            _dragItem = null;
            if (Vm is { } viewModel) await viewModel.EndSelectionMoveAsync();
        }
        _drawingNote = false;
        _drawingInk = false;
        InkPreview.Drawing = null;
        NotePreview.IsVisible = false;
        if (_isPanning) EndPan(null);
    }

    private void EndPan(IPointer? pointer)
    {
        _isPanning = false;
        // Clearing _pressedItem stops a later click-pan from selecting a stale item.
        _pressedItem = null;
        UpdateBoardCursor();
        pointer?.Capture(null);
    }

    private void UpdateBoardCursor()
    {
        var tool = Vm?.ActiveTool;
        // Cursor priority: grabbing while panning, grab with space held or the hand tool, arrow
        // for select or no tool, and a crosshair for everything else.
        var cursor = _isPanning
            ? GrabbingCursor
            : _isSpaceHeld || tool == "hand"
                ? GrabCursor
                : tool is null or "select"
                    ? ArrowCursor
                    : CrossCursor;
        BoardCanvas.Cursor = cursor;
        BoardScrollViewer.Cursor = cursor;
    }

    private void EraseTo(Point point)
    {
        // If erasing mode is switched off mid-gesture, the gesture ends and the pointer capture is
        // released.
        if (Vm is not { IsErasing: true } vm) { EndErasing(); return; }
        // The loop runs over a snapshot, so changes to CanvasItems during erasing do not disturb
        // it.
        foreach (var note in vm.CanvasItems.OfType<SceneNoteViewModel>().Where(n => n.IsDrawing).ToArray())
        {
            if (_eraseTouched.Contains(note.Note.Id)) continue;
            var offset = new Vector(note.CanvasX, note.CanvasY);
            // Tests the segment from the previous point to the current one, shifted into the
            // note's local coordinates. The tolerance is 8 screen pixels in canvas units, so 4 at
            // zoom 2. Each hit note's id is recorded so it is erased once per gesture, and the
            // erase call is not awaited.
            if (Controls.CanvasDrawing.HitsInk(note.Note, new Size(note.CanvasWidth, note.CanvasHeight),
                    _erasePrevious - offset, point - offset, 8 / vm.CanvasZoom))
            {
                _eraseTouched.Add(note.Note.Id);
                vm.EraseDrawingAsync(note);
            }
        }
        _erasePrevious = point;
    }

    private void EndErasing()
    {
        _erasing = false;
        var pointer = _eraserPointer;
        _eraserPointer = null;
        pointer?.Capture(null);
    }

    private void UpdateInkPreview()
    {
        if (Vm is null) return;
        // The preview is a temporary note covering the whole board, with points clamped at 0. Its
        // Kind is the active tool, so arrows and pen strokes render differently.
        InkPreview.Drawing = new VelteLin.Core.Models.SceneNote
        {
            Kind = Vm.ActiveTool,
            Color = Vm.NoteColor,
            StrokeWidth = Vm.PenWidth,
            Tip = Vm.PenTipValue,
            Width = Vm.BoardWidth,
            Height = Vm.BoardHeight,
            Points = _inkPoints.Select(p => new[] { Math.Max(0, p.X), Math.Max(0, p.Y) }).ToList()
        };
    }

    private void OnFileDragOver(object? sender, DragEventArgs e)
    {
        // A copy is accepted only when a group is selected, the view model is idle and the drag
        // contains files.
        e.DragEffects = Vm?.HasSelectedGroup == true && !Vm.IsBusy && e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Vm is null) return;
        // Keeps local paths ending in png, jpg, jpeg, webp or gif, compared case-insensitively;
        // items without a local path are dropped.
        var files = e.DataTransfer.TryGetFiles()?
            .OfType<IStorageFile>()
            .Select(file => file.TryGetLocalPath())
            .Where(path => path is not null)
            .Cast<string>()
            .Where(path => new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .ToList() ?? [];
        if (files.Count == 0)
        {
            Vm.ErrorMessage = "PNG veya JPEG görsellerini bırakın.";
            return;
        }
        await Vm.UploadLayoutPathsAsync(files);
    }

    private void OnResizeGripPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not CanvasItemViewModel item ||
            Vm is not { } vm || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
        // Items the view model will not resize still consume the press, so no drag or selection
        // starts.
        if (!vm.CanResizeItem(item))
        {
            e.Handled = true;
            return;
        }
        _resizeItem = item;
        _resizePointerStart = e.GetPosition(BoardCanvas);
        _resizeOriginWidth = item.CanvasWidth;
        _resizeOriginHeight = item.CanvasHeight;
        _isResizing = true;
        vm.BeginCanvasResize(item);
        // Capturing on the grip routes the following moves to OnResizeGripPointerMoved.
        e.Pointer.Capture(control);
        e.Handled = true;
    }

    private void OnResizeGripPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isResizing || _resizeItem is null || Vm is null) return;
        var point = e.GetPosition(BoardCanvas);
        // The size is the original size plus the total pointer travel in canvas units.
        var width = _resizeOriginWidth + (point.X - _resizePointerStart.X);
        var height = _resizeOriginHeight + (point.Y - _resizePointerStart.Y);
        // Notes, or any item resized with Shift held, size freely. Other items keep their aspect
        // ratio using the larger scale. For example, 200×100 dragged to 260×110 gives a scale of
        // max(1.3, 1.1) = 1.3, so 260×130. Math.Max(1, …) prevents dividing by a zero size.
        if (_resizeItem is SceneNoteViewModel || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            Vm.ResizeCanvasItem(_resizeItem, width, height);
        }
        else
        {
            var scale = Math.Max(width / Math.Max(1, _resizeOriginWidth), height / Math.Max(1, _resizeOriginHeight));
            Vm.ResizeCanvasItem(_resizeItem, _resizeOriginWidth * scale, _resizeOriginHeight * scale);
        }
        e.Handled = true;
    }
}
