/*
 * Handles pointer input on the task board so a card can be clicked to select it or dragged to
 * another column, and also handles column-level drag-and-drop, focusing the comment input after a
 * mention click, and dropping files onto comments. A press on a card records the card, its task
 * and the press positions, and captures the pointer. With a mouse, moving past a small tolerance
 * starts a drag; touch or pen must hold until a timer fires, and moving too far first cancels the
 * press so the gesture can scroll. While dragging, a bitmap ghost of the card follows the pointer
 * on a drag layer, a 16 ms timer scrolls the board near its edges, and the column under the
 * pointer is highlighted when the view model permits the move. Releasing over a column asks the
 * view model to move the task, a release without movement selects the task, and Escape or a new
 * press resets the drag state through EndBoardDrag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Distance in device-independent units, on either axis, that a touch or pen press may travel
    /// before it is treated as a scroll and abandoned; it applies only before the hold timer has
    /// started a drag.
    /// </summary>
    private const double ScrollCancelThreshold = 28d;
    /// <summary>
    /// Movement on either axis beyond this separates a drag from a click: a mouse press starts a
    /// drag past it, and a release past it does not select the task.
    /// </summary>
    private const double ClickMoveTolerance = 10d;

    /// <summary>
    /// Press state that is valid from a card press until release, cancel or EndBoardDrag;
    /// _pointerPressed gates the move, release and Escape handlers.
    /// </summary>
    private Control? _pressCard;
    private TaskCardViewModel? _pressTask;
    private Point _pressOriginInView;
    private Point _lastPointerInView;
    /// <summary>
    /// Pointer position inside the card at press time, subtracted when placing the ghost so the
    /// card stays under the same spot of the cursor or finger.
    /// </summary>
    private Point _grabOffsetInCard;
    private IPointer? _capturedPointer;
    private DispatcherTimer? _holdTimer;
    private bool _holdDragActive;
    private bool _pointerPressed;
    private Border? _dragGhost;
    private DispatcherTimer? _dragScrollTimer;
    private bool _canDragPress;
    private BoardColumnViewModel? _dropHighlightColumn;
    /// <summary>
    /// Card opacity captured before the drag dims the card to 0.35, so EndBoardDrag can restore it.
    /// </summary>
    private double _sourceCardOpacity;
    private TimelineTaskRowViewModel? _resizingRow;
    private TaskBoardViewModel? _resizeViewModel;
    private IPointer? _resizePointer;
    private Point _resizeOrigin;
    private DateTime _resizeStart;
    private DateTime _resizeEnd;
    private DateTime _previewStart;
    private DateTime _previewEnd;
    private bool _resizeLeft;
    private double _resizeDayWidth;
    /// <summary>
    /// Reports the control's size to the view model on each layout pass, skipping sizes of one unit
    /// or less, such as before the first real layout.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (DataContext is not TaskBoardViewModel viewModel) return;
        if (Bounds.Width <= 1 || Bounds.Height <= 1) return;
        viewModel.UpdateViewportSize(Bounds.Width, Bounds.Height);
    }

    /// <summary>
    /// Starts a possible click or drag: clears any earlier drag, records where the card was
    /// grabbed, and captures the pointer to this view so moves and releases arrive here even
    /// outside the card.
    /// </summary>
    private void TaskCard_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not TaskCardViewModel task)
            return;

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // A press on a button inside the card belongs to that button, so no press state is
        // recorded.
        if (IsNestedButtonSource(e.Source, sender))
            return;

        // Dragging needs the board to allow moves and the task not to be done-locked; without
        // either, the press can still end as a click that selects the task.
        var canDrag = DataContext is TaskBoardViewModel boardForDrag && boardForDrag.CanMoveTask && !task.IsDoneLocked;
        EndBoardDrag(resetOnly: true);

        _canDragPress = canDrag;
        _pressCard = control;
        _sourceCardOpacity = control.Opacity;
        _pressTask = task;
        _pressOriginInView = e.GetPosition(this);
        _lastPointerInView = _pressOriginInView;
        _grabOffsetInCard = e.GetPosition(control);
        _holdDragActive = false;
        _pointerPressed = true;
        _capturedPointer = e.Pointer;
        e.Pointer.Capture(this);
        e.Handled = true;

        // Mouse drags start from movement in OnBoardPointerMoved; touch and pen need a hold, so
        // only they get the timer.
        if (!canDrag || e.Pointer.Type == PointerType.Mouse)
            return;

        _holdTimer = new DispatcherTimer { Interval = HoldDragDelay };
        _holdTimer.Tick += OnHoldTimerTick;
        _holdTimer.Start();
    }

    /// <summary>
    /// Fires once because the timer is stopped first; a drag then starts only if the press is still
    /// live and not already dragging, which covers a release or scroll-cancel that happened before
    /// the tick.
    /// </summary>
    private void OnHoldTimerTick(object? sender, EventArgs e)
    {
        StopHoldTimer();
        if (!_pointerPressed || _pressCard is null || _pressTask is null || _holdDragActive)
            return;

        BeginBoardDrag();
    }

    private void OnBoardPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pointerPressed || _pressCard is null)
            return;

        // Stored so the auto-scroll timer can re-test the position without a new pointer event.
        _lastPointerInView = e.GetPosition(this);
        var delta = _lastPointerInView - _pressOriginInView;

        if (_holdDragActive)
        {
            PositionGhost(_lastPointerInView);
            UpdateDropColumnHighlight(_lastPointerInView);
            e.Handled = true;
            return;
        }

        // Mouse example: pressing at (100,100) and moving to (111,100) gives delta.X of 11, which
        // exceeds 10 and starts the drag if the press allowed it.
        if (e.Pointer.Type == PointerType.Mouse)
        {
            if (_canDragPress && (Math.Abs(delta.X) > ClickMoveTolerance || Math.Abs(delta.Y) > ClickMoveTolerance))
            {
                BeginBoardDrag();
                e.Handled = true;
            }
            return;
        }

        // Touch or pen moving more than 28 units before the hold fires is taken as a scroll: the
        // press is dropped and capture is released so the scroll viewers get the gesture.
        if (Math.Abs(delta.X) > ScrollCancelThreshold || Math.Abs(delta.Y) > ScrollCancelThreshold)
        {
            StopHoldTimer();
            _pointerPressed = false;
            _capturedPointer?.Capture(null);
            _capturedPointer = null;
            _pressCard = null;
            _pressTask = null;
        }
    }

    /// <summary>
    /// async void because it awaits the move; the pressed flag and hold timer are cleared before
    /// the await, so later pointer events ignore this press.
    /// </summary>
    private async void OnBoardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_pointerPressed || _pressCard is null)
            return;

        _pointerPressed = false;
        StopHoldTimer();

        var task = _pressTask;
        var wasDragging = _holdDragActive;
        var releasePoint = e.GetPosition(this);
        var delta = releasePoint - _pressOriginInView;
        var movedEnough = Math.Abs(delta.X) > ClickMoveTolerance || Math.Abs(delta.Y) > ClickMoveTolerance;

        if (wasDragging)
        {
            // The column is found by hit-testing the release point; EndBoardDrag then restores the
            // card and clears the drag state before the move is awaited.
            var targetColumn = FindColumnAtPoint(releasePoint);
            EndBoardDrag(resetOnly: false);
            e.Pointer.Capture(null);
            _capturedPointer = null;
            e.Handled = true;

            if (targetColumn is not null && task is not null && DataContext is TaskBoardViewModel board)
                await board.MoveTaskToColumnAsync(task, targetColumn.Column.ColumnId);

            return;
        }

        e.Pointer.Capture(null);
        _capturedPointer = null;
        _pressCard = null;
        _pressTask = null;

        // A release that stayed within the click tolerance selects the task, which is how a plain
        // click or tap on a card selects it.
        if (!movedEnough && task is not null && DataContext is TaskBoardViewModel taskBoard
            && taskBoard.SelectTaskCommand.CanExecute(task))
        {
            taskBoard.SelectTaskCommand.Execute(task);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Cards with the board-card class are selected on pointer release, so here their Tapped event
    /// is only marked handled; other cards select here unless the tap came from a nested button.
    /// </summary>
    private void TaskCard_OnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control card && card.Classes.Contains("board-card"))
        {
            e.Handled = true;
            return;
        }

        if (DataContext is not TaskBoardViewModel board || IsNestedButtonSource(e.Source, sender))
            return;
        if (sender is Control { DataContext: TaskCardViewModel task } && board.SelectTaskCommand.CanExecute(task))
        {
            board.SelectTaskCommand.Execute(task);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Turns the current press into a drag: marks the card, renders it into a bitmap ghost on the
    /// drag layer, dims the original and starts the auto-scroll timer; without a pressed card and
    /// task it does nothing.
    /// </summary>
    private void BeginBoardDrag()
    {
        if (_pressCard is null || _pressTask is null)
            return;

        Focus();
        _holdDragActive = true;
        _sourceCardOpacity = _pressCard.Opacity;

        if (!_pressCard.Classes.Contains("dragging"))
            _pressCard.Classes.Add("dragging");

        // The bitmap is sized in physical pixels with the DPI scaled to match, so a 200 by 80 card
        // at scaling 1.5 becomes a 300 by 120 pixel bitmap at 144 DPI and still shows at 200 by
        // 80; Math.Max keeps each side at least one pixel.
        var renderScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        var bitmap = new RenderTargetBitmap(
            new PixelSize(
                Math.Max(1, (int)Math.Ceiling(_pressCard.Bounds.Width * renderScale)),
                Math.Max(1, (int)Math.Ceiling(_pressCard.Bounds.Height * renderScale))),
            new Vector(96 * renderScale, 96 * renderScale));
        bitmap.Render(_pressCard);
        _dragGhost = new Border
        {
            Width = _pressCard.Bounds.Width,
            Height = _pressCard.Bounds.Height,
            Opacity = 0.94,
            Child = new Image { Source = bitmap }
        };
        _pressCard.Opacity = 0.35;

        _dragScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _dragScrollTimer.Tick += OnDragScrollTick;
        _dragScrollTimer.Start();

        // Clearing first leaves the new ghost as the layer's only child.
        TaskDragLayer.Children.Clear();
        TaskDragLayer.Children.Add(_dragGhost);
        TaskDragLayer.IsVisible = true;

        // Placed at once so the ghost appears under the pointer without waiting for the next move.
        PositionGhost(_lastPointerInView);
        UpdateDropColumnHighlight(_lastPointerInView);
    }

    private void PositionGhost(Point pointerInView)
    {
        if (_dragGhost is null)
            return;

        // Translates from this view to the layer's coordinates, falling back to the view point
        // when no translation exists, then offsets by the grab point.
        var pointOnLayer = this.TranslatePoint(pointerInView, TaskDragLayer) ?? pointerInView;
        Canvas.SetLeft(_dragGhost, pointOnLayer.X - _grabOffsetInCard.X);
        Canvas.SetTop(_dragGhost, pointOnLayer.Y - _grabOffsetInCard.Y);
    }

    /// <summary>
    /// Tears down any drag and restores the card; resetOnly true also releases pointer capture and
    /// clears the pressed flag, as used for a new press or Escape, while false leaves those to the
    /// release handler.
    /// </summary>
    private void EndBoardDrag(bool resetOnly)
    {
        StopHoldTimer();

        if (_dragScrollTimer is not null)
        {
            _dragScrollTimer.Stop();
            _dragScrollTimer.Tick -= OnDragScrollTick;
            _dragScrollTimer = null;
        }

        ClearDropColumnHighlight();
        Cursor = Cursor.Default;

        if (_pressCard is not null)
        {
            // An opacity of zero or less is restored as fully opaque.
            _pressCard.Opacity = _sourceCardOpacity <= 0 ? 1 : _sourceCardOpacity;
            _pressCard.Classes.Remove("dragging");
        }

        // Disposes the rendered ghost bitmap before the layer is cleared.
        if (_dragGhost?.Child is Image image && image.Source is IDisposable disposable)
            disposable.Dispose();

        TaskDragLayer.Children.Clear();
        TaskDragLayer.IsVisible = false;
        _dragGhost = null;
        _holdDragActive = false;

        if (resetOnly)
        {
            if (_capturedPointer is not null)
            {
                // Errors from releasing capture are swallowed so the reset still goes on to clear
                // the press state.
                try
                {
                    var pointer = _capturedPointer;
                    _capturedPointer = null;
                    pointer.Capture(null);
                }
                catch { }
            }

            _pointerPressed = false;
            _pressCard = null;
            _pressTask = null;
            _capturedPointer = null;
        }
        else
        {
            _pressCard = null;
            _pressTask = null;
        }
    }

    private void StopHoldTimer()
    {
        if (_holdTimer is null)
            return;

        _holdTimer.Stop();
        _holdTimer.Tick -= OnHoldTimerTick;
        _holdTimer = null;
    }

    /// <summary>
    /// Highlights the column under the pointer only when it is not the task's current status column
    /// and the view model allows the move; the cursor shows DragMove for a valid target and No
    /// otherwise.
    /// </summary>
    private void UpdateDropColumnHighlight(Point pointInView)
    {
        var column = FindColumnAtPoint(pointInView);
        if (column?.Column.ColumnId == _pressTask?.Task.Status)
            column = null;

        if (column is not null
            && DataContext is TaskBoardViewModel boardForDrop
            && !boardForDrop.CanMoveTaskToColumn(_pressTask, column.Column.ColumnId))
            column = null;

        Cursor = new Cursor(column is null ? StandardCursorType.No : StandardCursorType.DragMove);

        // When the target is unchanged the flag is left alone, so it is not toggled on every move.
        if (ReferenceEquals(column, _dropHighlightColumn))
            return;

        ClearDropColumnHighlight();
        _dropHighlightColumn = column;
        if (column is not null)
            column.IsDropTarget = true;
    }

    private void ClearDropColumnHighlight()
    {
        if (_dropHighlightColumn is not null)
        {
            _dropHighlightColumn.IsDropTarget = false;
            _dropHighlightColumn = null;
        }
    }

    /// <summary>
    /// Hit-tests the point and walks up the visual tree to the first control whose DataContext is a
    /// column, so any element inside a column resolves to that column.
    /// </summary>
    private BoardColumnViewModel? FindColumnAtPoint(Point pointInView)
    {
        for (var visual = this.InputHitTest(pointInView) as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Control { DataContext: BoardColumnViewModel column })
                return column;
        }

        return null;
    }

    /// <summary>
    /// Escape cancels either a pending press or an active drag, and no move is requested.
    /// </summary>
    private void OnBoardDragKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !_pointerPressed)
            return;

        EndBoardDrag(resetOnly: true);
        e.Handled = true;
    }

    /// <summary>
    /// Runs every 16 ms during a drag, scrolling each board-scroll viewer horizontally and each
    /// board-column-scroll viewer vertically while the pointer is inside it near an edge, then
    /// refreshes the highlight because scrolling moves columns under a still pointer.
    /// </summary>
    private void OnDragScrollTick(object? sender, EventArgs e)
    {
        if (!_holdDragActive)
            return;

        foreach (var scroll in this.GetVisualDescendants().OfType<ScrollViewer>())
        {
            if (!scroll.Classes.Contains("board-scroll") && !scroll.Classes.Contains("board-column-scroll"))
                continue;

            var pos = this.TranslatePoint(_lastPointerInView, scroll);
            if (pos is null)
                continue;

            var local = pos.Value;
            var bounds = new Rect(scroll.Bounds.Size);
            if (!bounds.Contains(local))
                continue;

            var offset = scroll.Offset;
            if (scroll.Classes.Contains("board-scroll"))
            {
                var speed = EdgeSpeed(local.X, scroll.Bounds.Width);
                // The offset is clamped between zero and extent minus viewport, and Math.Max keeps
                // that upper bound non-negative when the content fits.
                scroll.Offset = new Vector(Math.Clamp(offset.X + speed, 0, Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width)), offset.Y);
            }
            else
            {
                var speed = EdgeSpeed(local.Y, scroll.Bounds.Height);
                scroll.Offset = new Vector(offset.X, Math.Clamp(offset.Y + speed, 0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height)));
            }
        }

        UpdateDropColumnHighlight(_lastPointerInView);
    }

    /// <summary>
    /// Returns a scroll step that grows linearly to 12 units per tick inside a 48-unit edge band,
    /// negative near the start; for size 400, position 12 gives -12*(1-12/48) = -9, position 388
    /// gives 9 and position 200 gives 0.
    /// </summary>
    private static double EdgeSpeed(double position, double size)
    {
        const double edge = 48d;
        const double max = 12d;
        if (position < edge)
            return -max * (1 - position / edge);
        if (position > size - edge)
            return max * (1 - (size - position) / edge);
        return 0;
    }

    /// <summary>
    /// Walks from the event source up toward the sender and reports whether any visual on the way
    /// is a Button; running out of parents also ends the walk with false.
    /// </summary>
    private static bool IsNestedButtonSource(object? source, object? sender)
    {
        var current = source as Visual;
        while (current is not null && !ReferenceEquals(current, sender))
        {
            if (current is Button)
                return true;

            current = current.GetVisualParent();
        }

        return false;
    }

    // Column-level so drop targets cover whole columns, including empty space and
    // the gaps between cards.
    private void Column_OnDragOver(object? sender, DragEventArgs e)
    {
        // Looks up the task by the dragged id across all columns and allows Move only when the
        // view model accepts that task for this column; an id with no match passes a null task to
        // CanMoveTaskToColumn.
        var taskId = e.DataTransfer.TryGetValue(TaskIdFormat);
        var board = DataContext as TaskBoardViewModel;
        var task = board?.Columns
            .SelectMany(c => c.Tasks)
            .FirstOrDefault(t => t.Task.Id == taskId);
        e.DragEffects = sender is Control { DataContext: BoardColumnViewModel column }
                        && board?.CanMoveTaskToColumn(task, column.Column.ColumnId) == true
                            ? DragDropEffects.Move
                            : DragDropEffects.None;
    }

    /// <summary>
    /// The drop needs a non-blank task id that matches a task on the board; otherwise it returns
    /// without moving anything.
    /// </summary>
    private async void Column_OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not TaskBoardViewModel board) return;
        if (sender is not Control { DataContext: BoardColumnViewModel column }) return;

        var taskId = e.DataTransfer.TryGetValue(TaskIdFormat);
        if (string.IsNullOrWhiteSpace(taskId)) return;

        var task = board.Columns
            .SelectMany(c => c.Tasks)
            .FirstOrDefault(t => t.Task.Id == taskId);
        if (task == null) return;

        e.DragEffects = DragDropEffects.Move;
        await board.MoveTaskToColumnAsync(task, column.Column.ColumnId);
    }

    private void CommentMention_OnClick(object? sender, RoutedEventArgs e)
    {
        // Focusing is posted at Input priority, so it runs after the current click has finished
        // processing rather than during it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            FocusCommentInput();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    private void CommentFiles_OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when uploads are allowed, no comment is being sent and the drag
        // carries at least one storage file.
        e.DragEffects = DataContext is TaskBoardViewModel { CanUploadTaskFiles: true } board
                          && !board.IsSendingComment
                          && (e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().Any() ?? false)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void CommentFiles_OnDrop(object? sender, DragEventArgs e)
    {
        // Marked handled first, so parents do not process the drop even when nothing gets staged.
        e.Handled = true;
        if (DataContext is not TaskBoardViewModel board)
            return;

        // Only storage files are kept, and each is converted by AvaloniaFilePickerService before
        // staging; other dropped items are ignored.
        var files = e.DataTransfer.TryGetFiles()?
            .OfType<IStorageFile>()
            .Select(AvaloniaFilePickerService.FromStorageFile)
            .ToList();

        if (files is not null)
            board.StageCommentFiles(files);
    }
}
