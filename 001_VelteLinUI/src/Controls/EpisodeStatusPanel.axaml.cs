/*
 * Toggles the hosting window into full-screen presentation mode and back, for a panel whose data
 * context is an episodes list view model. Entering saves the window's prior state, flags the
 * ancestor shell, relabels the clicked button and hooks Escape. EndPresentation undoes each step
 * and also runs when the panel is detached or hidden.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;

namespace VelteLin.UI.Controls;

public partial class EpisodeStatusPanel : UserControl
{
    /// <summary>
    /// Window state restored on exit; it only matters while _presentationWindow is set.
    /// </summary>
    private WindowState _previousState;
    private Window? _presentationWindow;
    private MainShellView? _shell;
    private Button? _fullScreenButton;

    public EpisodeStatusPanel()
    {
        InitializeComponent();
        // Headings show only at 948 or more pixels wide; a width of 900 hides them.
        SizeChanged += (_, _) => ColumnHeadings.IsVisible = Bounds.Width >= 948;
        DetachedFromVisualTree += (_, _) =>
        {
            EndPresentation();
            if (DataContext is EpisodesListViewModel vm)
                vm.CloseProductionDetailCommand.Execute(null);
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && !IsVisible)
                EndPresentation();
        };
    }

    private void OnFullScreen(object? sender, RoutedEventArgs e)
    {
        if (_presentationWindow is not null)
        {
            EndPresentation();
            return;
        }

        // Without a Window as top level, nothing changes.
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (DataContext is EpisodesListViewModel vm)
            vm.ShowVideoArchive = false;

        _previousState = window.WindowState;
        _presentationWindow = window;
        _shell = this.FindAncestorOfType<MainShellView>();
        if (_shell is not null)
            _shell.IsPresentation = true;
        _fullScreenButton = sender as Button;
        if (_fullScreenButton is not null)
            _fullScreenButton.Content = "Sunumdan çık (Esc)";
        // Tunnel routing lets the window see Escape before focused child controls handle it.
        window.AddHandler(KeyDownEvent, OnPresentationKeyDown, RoutingStrategies.Tunnel);
        window.WindowState = WindowState.FullScreen;
    }

    private void OnPresentationKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Escape) return;
        EndPresentation();
        e.Handled = true;
    }

    private void EndPresentation()
    {
        var window = _presentationWindow;
        // A null window makes repeated calls from Escape, hiding or detaching do nothing.
        if (window is null) return;
        _presentationWindow = null;
        window.RemoveHandler(KeyDownEvent, OnPresentationKeyDown);
        window.WindowState = _previousState;
        if (_shell is not null)
            _shell.IsPresentation = false;
        _shell = null;
        if (_fullScreenButton is not null)
            _fullScreenButton.Content = "Tam ekran";
        _fullScreenButton = null;
    }
}
