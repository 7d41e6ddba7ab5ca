using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    // Left-press on a draggable row arms a potential drag instead of
    // starting one; DoDragDropAsync only begins once the pointer actually
    // travels past the drag threshold.
    private async void SettingsDragMonitorAsync(PointerEventArgs e)
    {
        if (_pressedRow is not { } row || _pressArgs is not { } press) return;
        var point = e.GetCurrentPoint(this);

        // A released button means no drag is coming, so the armed press is dropped.
        if (!point.Properties.IsLeftButtonPressed)
        {
            ClearPress();
            return;
        }

        // Below threshold on both axes — keep polling.
        var offset = point.Position - _pressOrigin;
        var dx = System.Math.Abs(offset.X);
        var dy = System.Math.Abs(offset.Y);
        // A move under DragThreshold pixels on both axes is treated as a click, not a drag;
        // either axis reaching it starts the drag.
        if (dx < DragThreshold && dy < DragThreshold) return;

        // Disarm before awaiting the drag so later pointer moves during it cannot start a second
        // one.
        ClearPress();

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(FolderNodeIdFormat, row.Id));
        try
        {
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Move);
        }
        finally
        {
            // Whether the drop settled or not, leave no ghost drop-slot behind.
            ClearDropTarget();
        }
    }
}
