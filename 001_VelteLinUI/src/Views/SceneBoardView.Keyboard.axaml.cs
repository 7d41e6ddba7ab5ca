using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    private CanvasItemViewModel? _pressedItem;
    private CanvasItemViewModel? _dragItem;
    private Point _dragPointerStart;
    private bool _dragMoved;
    private bool _isPanning;
    private bool _rightPanPending;
    private Point _panPointerStart;
    private Vector _panOffsetStart;
    private bool _isSpaceHeld;
    private bool _selectingArea;
    private Point _selectionStart;
    private CanvasItemViewModel[] _selectionBefore = [];
    private IPointer? _selectionPointer;
    private bool _drawingInk;
    private readonly List<Point> _inkPoints = new();
    private bool _drawingNote;
    private Point _noteStart;
    private bool _erasing;
    private IPointer? _eraserPointer;
    private Point _erasePrevious;
    private readonly HashSet<string> _eraseTouched = new();
    private bool _isResizing;
    private CanvasItemViewModel? _resizeItem;
    private Point _resizePointerStart;
    private double _resizeOriginWidth;
    private double _resizeOriginHeight;

    private SceneBoardViewModel? Vm => DataContext as SceneBoardViewModel;

    /// <summary>Keeps the dot grid behind the board anchored to the board while it scrolls.</summary>
    private void ObserveBoard()
    {
        DotGrid.Origin = BoardGutter;
        DotGrid.Offset = BoardScrollViewer.Offset;
    }

    private void PanTo(Vector offset) => BoardScrollViewer.Offset = offset;

    /// <summary>
    /// Space held pans, V/H/P/E/L/N pick a tool and Esc drops the running gesture and returns to the
    /// select tool (and leaves full screen, which F11 toggles); keys typed into a text box are left to it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Vm is not { } vm || e.Source is TextBox) return;
        if (e.Key == Key.Space)
        {
            _isSpaceHeld = true;
            UpdateBoardCursor();
        }
        else if (e.Key == Key.Escape)
        {
            CancelSelectionGesture();
            vm.SelectToolCommand.Execute("select");
            if (vm.IsCanvasFullScreen) vm.ToggleCanvasFullScreenCommand.Execute(null);
        }
        else if (e.Key == Key.F11)
        {
            vm.ToggleCanvasFullScreenCommand.Execute(null);
        }
        else if (e.KeyModifiers == KeyModifiers.None && ToolKeys.TryGetValue(e.Key, out var tool))
        {
            vm.SelectToolCommand.Execute(tool);
        }
        else return;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key != Key.Space) return;
        _isSpaceHeld = false;
        UpdateBoardCursor();
    }
}
