/*
 * Turns vertical wheel movement into horizontal scrolling when the content has no vertical
 * overflow or Shift is held, and leaves all other wheel input to the base ScrollViewer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace VelteLin.UI.Controls;

public class TableScrollViewer : ScrollViewer
{
    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    public TableScrollViewer()
    {
        AllowAutoHide = false;
        // Tunnel routing lets this handler run before the base handling of the wheel event.
        AddHandler(InputElement.PointerWheelChangedEvent, OnTableWheel, RoutingStrategies.Tunnel);
    }

    private void OnTableWheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.Delta.X != 0d || e.Delta.Y == 0d ||
            (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 ||
            (Extent.Height > Viewport.Height + 1 &&
             !e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
        {
            return;
        }

        var maxX = Math.Max(0d, Extent.Width - Viewport.Width);
        // Each wheel unit moves 48 pixels: with Offset.X 100 and Delta.Y 1, next is 52, clamped to
        // 0..maxX.
        var next = Math.Clamp(Offset.X - e.Delta.Y * 48d, 0, maxX);
        if (Math.Abs(next - Offset.X) < 0.01) return;

        Offset = new Vector(next, Offset.Y);
        e.Handled = true;
    }
}
