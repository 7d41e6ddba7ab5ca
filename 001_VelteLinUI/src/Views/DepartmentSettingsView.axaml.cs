/*
 * Code-behind for a department settings view: it builds several item templates in code, switches
 * to an icon-only compact layout on narrow widths, and handles inline folder-name editors and
 * drag-and-drop of folder rows. Enter and Escape in an inline editor run a commit or cancel
 * command on the view model, chosen by the editor's Tag. A left press on a draggable row records
 * the row, the press event and its position. Once the pointer moves past a threshold, the press is
 * cleared and a drag carrying the row's id begins. Drop handlers resolve that id back to a row in
 * the view model's flattened folder tree, highlight one valid target at a time, and hand the move
 * to the view model.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    /// <summary>
    /// Distance the pointer must travel from the press before a drag starts; the move handler
    /// compares it squared, so no square root is taken.
    /// </summary>
    private const double DragThreshold = 6;
    /// <summary>
    /// The drag payload is only the row's Id in this app-specific format, so DraggedRow ignores
    /// drags whose data lacks it.
    /// </summary>
    private static readonly DataFormat<string> FolderNodeIdFormat =
        DataFormat.CreateStringApplicationFormat("x-veltelin-folder-node-id");

    /// <summary>
    /// Set together with _pressArgs by a left press on a draggable row, and cleared together by
    /// ClearPress on release or once a drag begins.
    /// </summary>
    private FolderLayoutRow? _pressedRow;
    private Point _pressOrigin;
    /// <summary>
    /// Kept because DoDragDropAsync must be given the pointer-pressed event that began the gesture.
    /// </summary>
    private PointerPressedEventArgs? _pressArgs;
    /// <summary>
    /// The one row whose IsDropTarget is currently true, so the next hover or drop can switch it
    /// off.
    /// </summary>
    private FolderLayoutRow? _dropTargetRow;
    /// <summary>
    /// Remembered so the PropertyChanged handler can be removed from the same instance when
    /// DataContext changes.
    /// </summary>
    private DepartmentSettingsViewModel? _observedVm;

    public DepartmentSettingsView()
    {
        InitializeComponent();
        // Stored under the "FolderNodeTemplate" resource key so it can be found by that key.
        Resources["FolderNodeTemplate"] = CreateFolderLayoutRowTemplate();
        RolePermissionList.ItemTemplate = new FuncDataTemplate<RolePermissionRow>((_, _) => BuildCascadingToggle());
        WriteRoleList.ItemTemplate = new FuncDataTemplate<FolderWriteRoleRow>((_, _) => BuildRoleGroupRow());
        ArchiveList.ItemTemplate = CreateFolderRuleTemplate();
        RoleControlList.ItemTemplate = new FuncDataTemplate<RoleControlOption>((_, _) => BuildRoleToggle());
        // A WrapPanel lets the role toggles flow onto more lines instead of one row.
        RoleControlList.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());
        // A press armed on a folder row starts its drag wherever in the settings the pointer moves.
        PointerMoved += (_, e) => SettingsDragMonitorAsync(e);
        SizeChanged += (_, _) =>
        {
            // For example, a width of 999 sets the "compact" class and icon-only tabs, while 1000
            // or more clears both.
            var iconOnly = Bounds.Width < 1000;
            Classes.Set("compact", iconOnly);
            // Tabs are found on each resize, so a tab added later takes the flag only at the next
            // size change.
            foreach (var tab in this.GetLogicalDescendants().OfType<Controls.ProjectTab>())
            {
                tab.IconOnly = iconOnly;
            }
        };
    }

    /// <summary>
    /// Null whenever DataContext is any other type, and then the handlers below return without
    /// acting.
    /// </summary>
    private DepartmentSettingsViewModel? Vm => DataContext as DepartmentSettingsViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unsubscribing first stops a previous view model from still resetting this view's scroll
        // position.
        if (_observedVm is not null)
        {
            _observedVm.PropertyChanged -= OnSettingsChanged;
        }

        base.OnDataContextChanged(e);
        _observedVm = Vm;
        if (_observedVm is not null)
        {
            _observedVm.PropertyChanged += OnSettingsChanged;
        }
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DepartmentSettingsViewModel.ActiveTab)
            or nameof(DepartmentSettingsViewModel.IsOpen))
        {
            // Setting the offset to default (zero) brings a newly shown tab, or the reopened
            // settings, back to the top.
            SettingsContent.Offset = default;
        }
    }

    private void InlineEditor_OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // Removing before adding keeps a single subscription even if the same box is loaded more
        // than once.
        box.PropertyChanged -= InlineEditor_OnPropertyChanged;
        box.PropertyChanged += InlineEditor_OnPropertyChanged;
        // A box that is already visible gets focus now; a hidden one gets it later, when IsVisible
        // turns true.
        if (box.IsVisible)
        {
            FocusEditor(box);
        }
    }

    private void InlineEditor_OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            box.PropertyChanged -= InlineEditor_OnPropertyChanged;
        }
    }

    private void InlineEditor_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is TextBox box && e.Property == Visual.IsVisibleProperty && box.IsVisible)
        {
            FocusEditor(box);
        }
    }

    private static void FocusEditor(TextBox box)
    {
        // Posting at Input priority runs focus and select-all after the current event finishes,
        // not inside the visibility change itself.
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void InlineEditor_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || Vm is not { } vm || e.Key is not (Key.Enter or Key.Escape))
        {
            return;
        }

        var commit = e.Key == Key.Enter;
        var row = box.DataContext as FolderLayoutRow;
        switch (box.Tag as string)
        {
            case "root":
                Run(commit ? vm.CommitAddRootFolderCommand : vm.CancelAddRootFolderCommand, null);
                break;
            // "child" and "rename" need the row from DataContext; without it they fall to default
            // and the key stays unhandled.
            case "child" when row is not null:
                Run(commit ? vm.CommitAddChildFolderCommand : vm.CancelAddChildFolderCommand, row);
                break;
            case "rename" when row is not null:
                Run(commit ? vm.CommitRenameFolderCommand : vm.CancelRenameFolderCommand, row);
                break;
            default:
                return;
        }

        // The key is marked handled only when a command was chosen.
        e.Handled = true;
    }

    /// <summary>
    /// Execute runs only when CanExecute allows it, so a disabled command does nothing.
    /// </summary>
    private static void Run(System.Windows.Input.ICommand command, object? parameter)
    {
        if (command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    private void FolderName_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is FolderLayoutRow row && Vm is { } vm)
        {
            Run(vm.BeginRenameFolderCommand, row);
            e.Handled = true;
        }
    }

    private void FolderRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: FolderLayoutRow row } ||
            Vm is not { } vm)
        {
            return;
        }

        // Right and middle presses neither select the row nor start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Every left press selects the row, even when that row cannot be dragged.
        Run(vm.SelectFolderRowCommand, row);
        _pressedRow = FolderLayoutTree.CanDrag(row) ? row : null;
        // A row that cannot be dragged leaves both fields null, so the move handler returns at
        // once.
        _pressArgs = _pressedRow is null ? null : e;
        _pressOrigin = e.GetPosition(this);
    }

    private async void FolderRow_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedRow is null || _pressArgs is null || Vm is null)
        {
            return;
        }

        var current = e.GetPosition(this);
        var dx = current.X - _pressOrigin.X;
        var dy = current.Y - _pressOrigin.Y;
        // For example, a move of (4,4) gives 32 < 36 and no drag, while (5,4) gives 41 and starts
        // one.
        if (dx * dx + dy * dy < DragThreshold * DragThreshold)
        {
            return;
        }

        var row = _pressedRow;
        var args = _pressArgs;
        // Cleared before the await, so later move events during the drag cannot start another
        // drag.
        ClearPress();
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(FolderNodeIdFormat, row.Id));
        // The result is not used; the move itself is done by the drop handlers.
        await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
    }

    private void FolderRow_OnPointerReleased(object? sender, PointerReleasedEventArgs e) => ClearPress();

    private void ClearPress()
    {
        _pressedRow = null;
        _pressArgs = null;
    }

    private void FolderRow_OnDragOver(object? sender, DragEventArgs e)
    {
        var row = (sender as Control)?.DataContext as FolderLayoutRow;
        var dragged = DraggedRow(e);
        var allowed = dragged is not null && row is not null && FolderLayoutTree.CanDrop(dragged, row);
        // The old highlight is always cleared first, so at most the current valid row is marked,
        // and an invalid hover marks none.
        ClearDropTarget();
        if (allowed)
        {
            _dropTargetRow = row;
            row!.IsDropTarget = true;
        }
        e.DragEffects = allowed ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void FolderRow_OnDragLeave(object? sender, DragEventArgs e)
    {
        // Only the row holding the highlight clears it, so leaving an older row doesn't remove a
        // newer row's mark.
        if ((sender as Control)?.DataContext is FolderLayoutRow row && row == _dropTargetRow)
        {
            ClearDropTarget();
        }
    }

    private async void FolderRow_OnDrop(object? sender, DragEventArgs e)
    {
        // Cleared before any check, so the highlight disappears even when the drop is rejected.
        ClearDropTarget();
        if (Vm is not { } vm ||
            (sender as Control)?.DataContext is not FolderLayoutRow row ||
            DraggedRow(e) is not { } dragged)
        {
            return;
        }

        e.Handled = true;
        // CanDrop is checked again here rather than relying on the DragOver result.
        if (!FolderLayoutTree.CanDrop(dragged, row))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        await vm.MoveFolderUnderAsync(dragged, row);
    }

    private void FolderRoot_OnDragOver(object? sender, DragEventArgs e)
    {
        // Hovering the root zone removes any row highlight, so only one target shows at a time.
        ClearDropTarget();
        var dragged = DraggedRow(e);
        var allowed = dragged is not null && FolderLayoutTree.CanDropAtRoot(dragged);
        IsRootDropTarget = allowed;
        e.DragEffects = allowed ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void FolderRoot_OnDragLeave(object? sender, DragEventArgs e) => IsRootDropTarget = false;

    private bool IsRootDropTarget
    {
        // Write-only; it toggles the "drop-target" style class on the root drop zone.
        set => FolderRootDropZone.Classes.Set("drop-target", value);
    }

    private async void FolderRoot_OnDrop(object? sender, DragEventArgs e)
    {
        IsRootDropTarget = false;
        ClearDropTarget();
        if (Vm is not { } vm || DraggedRow(e) is not { } dragged)
        {
            return;
        }

        e.Handled = true;
        if (!FolderLayoutTree.CanDropAtRoot(dragged))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        await vm.MoveFolderToRootAsync(dragged);
    }

    /// <summary>
    /// Returns null when there is no view model, when the payload has no non-blank id, or when no
    /// row in the flattened tree has that id.
    /// </summary>
    private FolderLayoutRow? DraggedRow(DragEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return null;
        }

        var id = e.DataTransfer.TryGetValue(FolderNodeIdFormat);
        return string.IsNullOrWhiteSpace(id)
            ? null
            : FolderLayoutTree.Flatten(vm.FolderRows).FirstOrDefault(r => r.Id == id);
    }

    /// <summary>
    /// Does nothing when no row is highlighted, so handlers can call it unconditionally.
    /// </summary>
    private void ClearDropTarget()
    {
        if (_dropTargetRow is not null)
        {
            _dropTargetRow.IsDropTarget = false;
            _dropTargetRow = null;
        }
    }
}
