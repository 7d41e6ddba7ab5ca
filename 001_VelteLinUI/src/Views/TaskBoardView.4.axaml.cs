using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.Core.Persistence;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

/// <summary>
/// The Task Board: columns of task cards that can be dragged between columns,
/// with an inline add-task row per column.
///
/// A card reacts to <c>PointerPressed</c> / <c>PointerMoved</c> itself: a press
/// that moves past <see cref="ClickMoveTolerance"/> (or is held past
/// <see cref="DragHoldDelay"/>) enters a custom drag, while a press-and-release
/// without movement is treated as a concrete click. A ghost of the card follows
/// the pointer, the column under the pointer is highlighted, and releasing the
/// pointer over a column drops the card there via <see cref="TaskBoardViewModel.ApplyCustomDropAt"/>.
/// Escape or pointer-capture loss cancels cleanly.
/// </summary>
public partial class TaskBoardView : UserControl
{
    private TaskBoardViewModel? ViewModel => DataContext as TaskBoardViewModel;

    private sealed class DragState
    {
        public DragState(
            TaskCardViewModel card,
            Border visualCard,
            IPointer pointer,
            Point pressPoint)
        {
            Card = card;
            VisualCard = visualCard;
            Pointer = pointer;
            PressPoint = pressPoint;
        }

        public TaskCardViewModel Card { get; }
        public Border VisualCard { get; }
        public IPointer Pointer { get; }
        public Point PressPoint { get; }
        public bool InCustomDrag { get; set; }
        public bool ConcreteClickHandled { get; set; }
        public Border? SourceDecorator { get; set; }
        public Border? Ghost { get; set; }
        public Border? HighlightedColumn { get; set; }
        public CancellationTokenSource HoldCts { get; } = new();

        /// <summary>Releases the per-press hold-timer CTS. Safe to call repeatedly.</summary>
        public void DisposeHoldTimer()
        {
            // Cancelling or disposing a disposed source throws ObjectDisposedException. Catching
            // it lets release, Escape, capture loss and drag cleanup all call this for the same
            // press without checking order.
            try { HoldCts.Cancel(); } catch (ObjectDisposedException) { }
            try { HoldCts.Dispose(); } catch (ObjectDisposedException) { }
        }
    }

    public TaskBoardView()
    {
        AvaloniaXamlLoader.Load(this);

        // Service and library-update subscriptions follow the view's time in the visual tree and
        // are paired with the detach handler below. A DataContext that is not a TaskBoardViewModel
        // skips both.
        AttachedToVisualTree += static (sender, _) =>
        {
            var view = (TaskBoardView)sender!;
            if (view.DataContext is TaskBoardViewModel vm)
            {
                vm.AttachToServices();
                vm.AttachToLibraryUpdates();
            }
        };
        DetachedFromVisualTree += static (sender, _) =>
        {
            var view = (TaskBoardView)sender!;
            if (view.DataContext is TaskBoardViewModel vm)
            {
                vm.DetachFromServices();
                vm.DetachFromLibraryUpdates();
            }
        };
    }

    // ----------------------------------------------------------------------
    // Drag-and-drop wiring.
    // ----------------------------------------------------------------------

    private void Card_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border card || card.DataContext is not TaskCardViewModel task)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Read-only cards can't be moved between columns.
        if (task.IsReadOnly)
        {
            return;
        }

        var state = new DragState(
            task,
            card,
            e.Pointer,
            point.Position);

        ActivePressedCard = state;
        task.BeginPress();
        // Fire-and-forget. The only link back to this press is state.HoldCts, so every path that
        // ends the press must dispose the hold timer.
        _ = ArmHoldTimerAsync(state);
    }

    private async System.Threading.Tasks.Task ArmHoldTimerAsync(DragState state)
    {
        try
        {
            // The delay ends early with OperationCanceledException once the press is released or
            // cancelled. Reading the token after disposal throws ObjectDisposedException instead.
            // Either way the press never turns into a drag.
            await System.Threading.Tasks.Task.Delay(DragHoldDelay, state.HoldCts.Token);
        }
        catch (System.OperationCanceledException)
        {
            return;
        }
        catch (System.ObjectDisposedException)
        {
            return;
        }

        // After the hold delay a press has become a drag, provided the pointer
        // is still down and no custom drag is already running.
        if (DraggedState is null && state.Pointer.IsLeftButton())
        {
            try { BeginCustomDrag(state); } catch (System.InvalidOperationException) { }
        }
    }

    private void Card_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Border card || card.DataContext is not TaskCardViewModel task)
        {
            return;
        }
        var state = ActivePressedCard;
        if (state is null || state.Card != task)
        {
            return;
        }

        // Once this press is dragging, every move only updates the ghost and highlight.
        if (state.InCustomDrag)
        {
            UpdateCustomDrag(e);
            return;
        }

        // While a custom drag is active, ignore mouse movement on the source card.
        if (DraggedState is not null)
        {
            return;
        }

        // A press that moves more than ClickMoveTolerance transitions into a
        // custom drag.
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }
        var delta = point.Position - state.PressPoint;
        // Straight-line distance from the press point. For example, a move of (3, 4) is 5 units.
        var distance = System.Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (distance >= ClickMoveTolerance)
        {
            BeginCustomDrag(state);
        }
    }

    private void Card_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border card || card.DataContext is not TaskCardViewModel task)
        {
            return;
        }
        var state = ActivePressedCard;
        if (state is null || state.Card != task)
        {
            return;
        }

        if (state.InCustomDrag)
        {
            EndCustomDrag();
            return;
        }

        // Dispose the timer before clearing ActivePressedCard, so a pending hold delay cannot
        // start a drag for a press that has already ended as a click.
        state.ConcreteClickHandled = true;
        state.DisposeHoldTimer();
        ActivePressedCard = null;
        task.CompletePress();
    }

    private void Card_OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Pointer-capture loss cancels any pending press or active drag.
        // EndCustomDrag and CancelPressedTask are idempotent per press, so
        // calling them here is safe even when they already ran.
        if (sender is Border card && card.DataContext is TaskCardViewModel task)
        {
            // Capture loss mid-drag ends the drag, including a drop if the pointer is over a
            // column. Otherwise only the pending press is dropped.
            if (DraggedState?.Card == task)
            {
                EndCustomDrag();
            }
            else
            {
                CancelPressedTask(task);
            }
        }
    }

    private void Root_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (DraggedState is { } dragged)
        {
            CleanupCustomDrag();
            dragged.Card.CancelPress();
            e.Handled = true;
            return;
        }

        if (ActivePressedCard is not null)
        {
            // Escape before the drag starts cancels the press, so no click is reported.
            ActivePressedCard.DisposeHoldTimer();
            ActivePressedCard.Card.CancelPress();
            ActivePressedCard = null;
            e.Handled = true;
        }
    }

    public void Column_OnDragOver(object? sender, DragEventArgs e)
    {
        // Only needed so a platform drag (if any) treats this column as a drop
        // target; our own custom drag handles its own highlight.
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    public void Column_OnDrop(object? sender, DragEventArgs e)
    {
        // Defer to the custom drag's pointer-release path; no platform drag data
        // flows through Data for our own drags, so just mark it handled.
        e.Handled = true;
    }

    // ----------------------------------------------------------------------
    // Custom drag loop.
    // ----------------------------------------------------------------------

    private void BeginCustomDrag(DragState state)
    {
        state.InCustomDrag = true;

        // Mark this press's card as the drag source, resetting a source left
        // behind by an earlier drop or cancel so only the currently-dragged
        // card is dimmed.
        if (state.Card != _dragSourceCard)
        {
            _dragSourceCard?.ClearDragSource();
            _dragSourceCard = state.Card;
            state.Card.IsDragSource = true;
        }

        if (FindCardDecorator(state.VisualCard) is Border decorator)
        {
            state.SourceDecorator = decorator;
            // Restored to 1 in CleanupCustomDrag through SourceDecorator.
            decorator.Opacity = 0.4;
        }

        var ghost = new Border
        {
            Background = this.GetResourceOrDefault<IBrush>("App.CardBackground", Brushes.White),
            BorderBrush = this.GetResourceOrDefault<IBrush>("App.AccentBrush", Brushes.Black),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Width = Bounds.Width * 0.6,
            Opacity = 0.85,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = state.Card.Title,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = this.GetResourceOrDefault<IBrush>("App.TextPrimary", Brushes.Black),
            },
        };
        state.Ghost = ghost;
        GhostLayer.Children.Add(ghost);

        var createPosition = state.Pointer.GetPosition(GhostLayer);
        // The ghost is centred horizontally on the pointer and placed 18 above it. For example,
        // with the pointer at (400, 200) and a width of 600, the ghost sits at (100, 182).
        Canvas.SetLeft(ghost, createPosition.X - ghost.Width / 2);
        Canvas.SetTop(ghost, createPosition.Y - 18);

        DraggedState = state;
    }

    private void ClearColumnHighlight(DragState state)
    {
        state.HighlightedColumn?.Classes.Remove("drop-target");
        state.HighlightedColumn = null;
    }

    private void UpdateCustomDrag(PointerEventArgs e)
    {
        // Moves that arrive after the button is released are ignored. The release handler ends the
        // drag instead.
        if (DraggedState is not { } state || !state.Pointer.IsLeftButton())
        {
            return;
        }

        var position = state.Pointer.GetPosition(GhostLayer);
        if (state.Ghost is { } ghost)
        {
            Canvas.SetLeft(ghost, position.X - ghost.Width / 2);
            Canvas.SetTop(ghost, position.Y - 18);
        }

        var column = FindColumnAt(state.Pointer.GetPosition(this));
        // Classes are only touched when the pointer crosses into a different column, or off all
        // columns.
        if (!ReferenceEquals(column, state.HighlightedColumn))
        {
            ClearColumnHighlight(state);
            if (column is not null)
            {
                column.Classes.Add("drop-target");
                state.HighlightedColumn = column;
            }
        }

        e.Handled = true;
    }

    private void EndCustomDrag()
    {
        if (DraggedState is not { } state)
        {
            return;
        }

        // Resolve the drop column before cleanup. Cleanup clears DraggedState and removes the
        // column highlight.
        var releasedOver = FindColumnAt(state.Pointer.GetPosition(this));
        CleanupCustomDrag();

        if (releasedOver is not null && ViewModel is { } vm)
        {
            // If the column's Tag is not a string, null is passed as the column key.
            vm.ApplyCustomDropAt(state.Card, releasedOver.Tag as string, GetCardListGlobalY(releasedOver));
        }

        // Harmless after CleanupCustomDrag already disposed it, because DisposeHoldTimer tolerates
        // repeats.
        state.DisposeHoldTimer();
        if (ActivePressedCard?.Card == state.Card)
        {
            ActivePressedCard = null;
        }
        // The press ends without a click, because a drag is never also reported as a click.
        state.Card.CancelPress();
    }

    private void CleanupCustomDrag()
    {
        if (DraggedState is { } state)
        {
            state.DisposeHoldTimer();
            if (state.Ghost is { } ghost)
            {
                GhostLayer.Children.Remove(ghost);
                state.Ghost = null;
            }
            if (state.SourceDecorator is { } source)
            {
                source.Opacity = 1;
                state.SourceDecorator = null;
            }
            ClearColumnHighlight(state);
        }
        // Both fields are cleared even when no drag was active, which leaves no stale press
        // behind.
        DraggedState = null;
        ActivePressedCard = null;
    }

    private void CancelPressedTask(TaskCardViewModel? task)
    {
        if (task is null)
        {
            return;
        }
        var state = ActivePressedCard;
        if (state is null || state.Card != task)
        {
            return;
        }
        // A press that has become a drag is ended through EndCustomDrag, which also disposes the
        // timer and cancels the press.
        if (DraggedState?.Card == task)
        {
            EndCustomDrag();
            return;
        }
        state.DisposeHoldTimer();
        ActivePressedCard = null;
        state.Card.CancelPress();
    }

    private Border? FindColumnAt(Point position) =>
        HitTest.FindColumnAt(this, position);

    private Border? FindCardDecorator(Border candidate) =>
        HitTest.FindCardDecoratorFromVisualCard(candidate);
}
