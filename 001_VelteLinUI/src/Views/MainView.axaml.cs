/*
 * Keeps the shared LayoutState's width in step with this view, once on load and again on every
 * resize. On load it also starts the MainWindowViewModel's initialization when that is the
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        UpdateLayout(Bounds.Width);
        if (DataContext is MainWindowViewModel vm)
        {
            await vm.InitializeAsync();
        }
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLayout(e.NewSize.Width);
    }

    private void UpdateLayout(double width)
    {
        // Nothing is updated when App.Services is null or its LayoutState is not a LayoutState.
        if (App.Services?.LayoutState is VelteLin.UI.Services.LayoutState state)
        {
            state.UpdateWidth(width);
        }
    }
}
