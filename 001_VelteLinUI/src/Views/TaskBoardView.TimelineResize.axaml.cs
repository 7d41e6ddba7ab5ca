/*
 * Handles two things on the task board: dragging a timeline task's start or end handle to change
 * its dates, and adjusting layout when the view is resized. A press on a handle records the task's
 * original dates, the day width and the pointer origin, then captures the pointer. Each move turns
 * horizontal distance into whole days and sends a preview to the view model. Release saves only if
 * the dates changed, and cancels otherwise. Capture loss and Escape also cancel, through
 * ClearTimelineResize, which resets the shared resize fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;
using System;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    private static readonly DataFormat<string> TaskIdFormat =
        DataFormat.CreateStringApplicationFormat("x-veltelin-task-id");

    private static readonly TimeSpan HoldDragDelay = TimeSpan.FromMilliseconds(220);

    private void OnRevisionWorkspaceSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Below 860 px wide, the workspace uses one column and two rows, with the list pane in row
        // 1. Otherwise it splits the columns 5:3 and puts the list pane in the right column.
        var compact = e.NewSize.Width < 860;
        RevisionWorkspace.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "5*,3*");
        RevisionWorkspace.RowDefinitions = new RowDefinitions(compact ? "*,*" : "*");
        Grid.SetColumn(RevisionListPane, compact ? 0 : 1);
        Grid.SetRow(RevisionListPane, compact ? 1 : 0);
    }

    private void TimelineResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: TimelineTaskRowViewModel row } handle
            || DataContext is not TaskBoardViewModel viewModel
            || !viewModel.CanEditTask
            || viewModel.IsSavingDetail
            || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            return;

        // Either date may fail to parse. A missing side copies the other side, and if both are
        // missing the resize is skipped. Reversed dates are swapped so that start is never after
        // end.
        var validStart = DateTime.TryParse(row.Card.Task.StartDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start);
        var validEnd = DateTime.TryParse(row.Card.Task.DueDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var end);
        if (!validStart && !validEnd)
            return;
        if (!validStart)
            start = end;
        if (!validEnd)
            end = start;
        if (start > end)
            (start, end) = (end, start);
        _resizingRow = row;
        _resizeViewModel = viewModel;
        _resizeStart = _previewStart = start.Date;
        _resizeEnd = _previewEnd = end.Date;
        // A handle tagged "start" moves the start date; any other tag moves the end date.
        _resizeLeft = Equals(handle.Tag, "start");
        // The day width is read once at press, so the pixel-to-day conversion stays fixed for the
        // whole drag.
        _resizeDayWidth = viewModel.TimelineDayWidth;
        _resizeOrigin = e.GetPosition(this);
        _resizePointer = e.Pointer;
        handle.Focus();
        // Capture keeps move and release events going to this handle even when the pointer leaves
        // it.
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void TimelineResizeMoved(object? sender, PointerEventArgs e)
    {
        if (_resizingRow == null || _resizeViewModel == null) return;
        // The delta is measured from the press origin and applied to the original dates, so it
        // never builds up across moves. With a 24 px day width, +36 px gives 1.5, which rounds
        // away from zero to 2 days; -36 px gives -2.
        var deltaDays = (int)Math.Round((e.GetPosition(this).X - _resizeOrigin.X) / _resizeDayWidth, MidpointRounding.AwayFromZero);
        (_previewStart, _previewEnd) = TimelineTaskRowViewModel.ResizeDates(_resizeStart, _resizeEnd, _resizeLeft, deltaDays);
        _resizeViewModel.PreviewTimelineResize(_resizingRow, _previewStart, _previewEnd);
        e.Handled = true;
    }

    private async void TimelineResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_resizingRow == null || _resizeViewModel == null) return;
        // These values are copied first because ClearTimelineResize nulls the fields.
        var row = _resizingRow;
        var viewModel = _resizeViewModel;
        var previewStart = _previewStart;
        var previewEnd = _previewEnd;
        var changed = previewStart != _resizeStart || previewEnd != _resizeEnd;
        ClearTimelineResize();
        e.Handled = true;
        // If the board was rebound to another view model during the drag, the result is not saved.
        if (changed && ReferenceEquals(DataContext, viewModel))
        {
            await viewModel.SaveTimelineResizeAsync(row, previewStart, previewEnd);
        }
        else
        {
            viewModel.CancelTimelineResize();
        }
    }

    private void TimelineResizeCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        var viewModel = _resizeViewModel;
        ClearTimelineResize();
        viewModel?.CancelTimelineResize();
    }

    private void OnTimelineResizeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _resizeViewModel is not { } viewModel) return;
        ClearTimelineResize();
        viewModel.CancelTimelineResize();
        e.Handled = true;
    }

    private void ClearTimelineResize()
    {
        _resizingRow = null;
        _resizeViewModel = null;
        // The field is cleared before capture is released. If releasing capture raises capture
        // loss, the re-entered clear then finds nothing to clear and no view model to cancel.
        var pointer = _resizePointer;
        _resizePointer = null;
        pointer?.Capture(null);
    }

    private void OnBoardDragCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndBoardDrag(true);
    }

    private void OnBoardDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        EndBoardDrag(true);
    }

    private void OnBoardSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is TaskBoardViewModel viewModel) {
            viewModel.UpdateViewportSize(e.NewSize.Width, e.NewSize.Height);
        }
    }

    private void OnBoardDataContextChanged(object? sender, EventArgs e)
    {
        EndBoardDrag(true);
        if (DataContext is TaskBoardViewModel viewModel) {
            viewModel.UpdateViewportSize(Bounds.Width, Bounds.Height);
        }
    }

    /// <summary>
    /// Autoscroll: near-edge within 48 px → proportional velocity; else 0.
    /// </summary>
    internal static double GetAutoScrollVelocity(double position, double size)
    {
        // At position 12 the velocity is -12 × (1 - 12/48) = -9. At 24 px from the far edge it is
        // 12 × 0.5 = 6.
        const double zone = 48d; const double maxSpeed = 12d;
        if (position < zone) return -maxSpeed * (1d - position / zone);
        if (position > size - zone) return maxSpeed * (1d - (size - position) / zone);
        return 0d;
    }

    private void FocusCommentInput()
    {
        TaskCommentInput.Focus();
        // Puts the caret after the last character; empty or null text gives index 0.
        TaskCommentInput.CaretIndex = TaskCommentInput.Text?.Length ?? 0;
    }
}
