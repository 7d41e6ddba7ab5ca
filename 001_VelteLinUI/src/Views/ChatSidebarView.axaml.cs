/*
 * Toggles a chat sidebar between a docked look and the app's surface background, and once loaded
 * asks its ChatViewModel to scroll to the latest item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatSidebarView : UserControl
{
    private static readonly DataFormat<string> ChannelIdFormat =
        DataFormat.CreateStringApplicationFormat("x-veltelin-channel-id");

    public ChatSidebarView()
    {
        InitializeComponent();
    }

    public void SetDockMode(bool dockMode)
    {
        // If no Border named Frame is found, only the background below changes.
        if (this.FindControl<Border>("Frame") is { } frame)
        {
            if (dockMode)
                frame.Classes.Add("embedded");
            else
                frame.Classes.Remove("embedded");
        }

        // Docked mode uses a fixed white brush; otherwise the App.SurfaceBackground resource is
        // used, and the background is null when there is no application or no such resource.
        Background = dockMode
            ? new SolidColorBrush(Color.Parse("#FFFFFF"))
            : (Brush?)Application.Current?.FindResource("App.SurfaceBackground");
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Posting at Background priority runs the scroll after the pending layout work, once the
        // content has been measured.
        Dispatcher.UIThread.Post(ScrollToLatestKeepCurrent, DispatcherPriority.Background);
    }

    private ChatViewModel? _viewModel => DataContext as ChatViewModel;

    private void ScrollToLatestKeepCurrent()
    {
        // If the DataContext is not a ChatViewModel, nothing scrolls.
        if (DataContext is ChatViewModel vm)
            vm.ScrollToLatestKeepCurrent();
    }
}
