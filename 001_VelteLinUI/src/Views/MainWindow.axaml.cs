/*
 * Pushes the window's new width into the shared LayoutState on every resize, skipping it when
 * App.Services is null.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            if (App.Services?.LayoutState is VelteLin.UI.Services.LayoutState state)
            {
                state.UpdateWidth(e.NewSize.Width);
            }
        };
    }
}
