using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

/// <summary>
/// The 2D design board: a dot-grid canvas holding cards, notes, shapes and ink,
/// with single-key tool shortcuts and corner grips that resize cards.
/// </summary>
public partial class SceneBoardView : UserControl
{
    /// <summary>The dot gutter around the content bounds.</summary>
    private static readonly Vector BoardGutter = new(72, 24);

    /// <summary>The cursor for each tool: pick handle, open hand, closed hand, crosshair pen.</summary>
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor GrabCursor = new(StandardCursorType.Hand);
    private static readonly Cursor GrabbingCursor = new(StandardCursorType.SizeAll);
    private static readonly Cursor CrossCursor = new(StandardCursorType.Cross);

    /// <summary>One row of the board's keyboard reference popover.</summary>
    public sealed record CanvasShortcut(string Action, string Keys);

    /// <summary>The board's shortcut list.</summary>
    public static IReadOnlyList<CanvasShortcut> Shortcuts { get; } = new[]
    {
        new CanvasShortcut("Seç ve taşı", "V"),
        new CanvasShortcut("Tuvalde gezin", "H · Boşluk + sürükle"),
        new CanvasShortcut("Tuvalde gezin", "Sağ / orta tık + sürükle"),
        new CanvasShortcut("Kalem · Silgi · Ok · Post-it", "P · E · L · N"),
        new CanvasShortcut("Yakınlaştır", "Ctrl/⌘ + tekerlek · sıkıştır"),
        new CanvasShortcut("Yakınlaştır / uzaklaştır", "Ctrl/⌘ + / −"),
        new CanvasShortcut("%100 · Ekrana sığdır · Seçime odaklan", "Shift + 0 · 1 · 2"),
        new CanvasShortcut("Geri al · Yinele", "Ctrl/⌘ + Z · Shift + Z"),
        new CanvasShortcut("Tümünü seç", "Ctrl/⌘ + A"),
        new CanvasShortcut("Seçileni sil", "Delete"),
        new CanvasShortcut("Seçimi bırak", "Esc"),
        new CanvasShortcut("Tam ekran · Tam ekrandan çık", "F11 · Esc"),
    };

    /// <summary>The tool shortcuts: V select, H hand, P pen, E eraser, L arrow, N note.</summary>
    private static readonly Dictionary<Key, string> ToolKeys = new()
    {
        [Key.V] = "select",
        [Key.H] = "hand",
        [Key.P] = "pen",
        [Key.E] = "eraser",
        [Key.L] = "arrow",
        [Key.N] = "note",
    };

    // ---- Size ------------------------------------------------------------

    private void OnBoardSizeChanged(object? sender, SizeChangedEventArgs e)
        => Vm?.SetCanvasViewport(e.NewSize.Width, e.NewSize.Height);

    /// <summary>
    /// The size-changed event may not report the initial size, so the viewport is also sent once
    /// the scroll viewer has loaded.
    /// </summary>
    private void OnBoardScrollViewerLoaded(object? sender, EventArgs e)
        => Vm?.SetCanvasViewport(BoardScrollViewer.Bounds.Width, BoardScrollViewer.Bounds.Height);

    private void OnScrollOffsetChanged(object? sender, EventArgs e) => ObserveBoard();

    /// <summary>
    /// A hidden cursor at zero clears the shared cursor for other participants; the task is
    /// discarded rather than awaited.
    /// </summary>
    private void OnBoardPointerExited(object? sender, PointerEventArgs e)
        => _ = Vm?.SendCursorAsync(0, 0, null, visible: false);

    private async void OnResizeGripPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Both checks guard against a release with no resize begun, or one already ended by
        // capture loss.
        if (!_isResizing || _resizeItem is null)
        {
            return;
        }

        var item = _resizeItem;
        // Clear the resize state before the await, so a capture-lost event raised by releasing
        // capture below returns early and the resize is not ended twice.
        _isResizing = false;
        _resizeItem = null;
        // Releasing capture can raise PointerCaptureLost on the grip; the state is already
        // cleared, so that handler does nothing.
        e.Pointer.Capture(null);

        if (Vm is not null)
        {
            await Vm.EndCanvasResizeAsync(item);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Ends the resize when capture is taken away without a release, so the card is not left
    /// mid-resize and the model still finishes it.
    /// </summary>
    private async void OnResizeGripPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_isResizing || _resizeItem is null)
        {
            return;
        }

        // Copy the item and reset state before awaiting, so a release arriving during the await
        // finds no resize in progress.
        var item = _resizeItem;
        _isResizing = false;
        _resizeItem = null;
        if (Vm is not null)
        {
            await Vm.EndCanvasResizeAsync(item);
        }
    }
}
