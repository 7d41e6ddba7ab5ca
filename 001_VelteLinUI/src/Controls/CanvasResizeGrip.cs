using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelteLin.UI.Controls;

/// <summary>
/// The bottom-right handle of a board item; the board view resizes the item while the grip is
/// dragged. Its "resize-grip" class lets the board leave presses on it to the grip.
/// </summary>
public sealed class CanvasResizeGrip : Border
{
    public CanvasResizeGrip()
    {
        Classes.Add("resize-grip");
        Width = 14;
        Height = 14;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Background = Brushes.White;
        BorderBrush = Brushes.DodgerBlue;
        BorderThickness = new Thickness(2);
        Cursor = new Cursor(StandardCursorType.BottomRightCorner);
    }
}
