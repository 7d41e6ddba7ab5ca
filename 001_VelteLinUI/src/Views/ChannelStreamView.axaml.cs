/*
 * Code-behind for a channel message view that follows the current view model's scroll requests,
 * sends on Enter and scrolls the message list to its end.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChannelStreamView : UserControl
{
    /// <summary>
    /// Holds the subscribed view model so a later DataContext change can detach its handler.
    /// </summary>
    ChannelStreamViewModel? _viewModel;

    public ChannelStreamView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribing first stops a replaced view model from still scrolling this view.
        if (_viewModel is not null)
            _viewModel.ScrollToEndRequested -= ScrollToEnd;

        _viewModel = DataContext as ChannelStreamViewModel;

        if (_viewModel is not null)
            _viewModel.ScrollToEndRequested += ScrollToEnd;
    }

    void OnComposerKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+Enter returns early and leaves the key to the composer.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;

        if (_viewModel?.SendMessageCommand.CanExecute(null) == true)
        {
            // The task is not awaited; marking the event handled keeps Enter from reaching the
            // text box.
            _viewModel.SendMessageCommand.ExecuteAsync(null);
            e.Handled = true;
        }
    }

    void ScrollToEnd()
    {
        // Loaded priority lets the list realize new items before scrolling.
        Avalonia.Threading.Dispatcher.UIThread.Post(ScrollToLastMessage,
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    void ScrollToLastMessage()
    {
        if (MessageList.ItemCount == 0)
            return;

        if (_viewModel?.Messages is { Count: > 0 })
            MessageList.ScrollIntoView(_viewModel.Messages[^1]);
        else
            MessageList.ScrollIntoView(MessageList.ItemCount - 1);

        MessageList.FindDescendantOfType<ScrollViewer>()?.ScrollToEnd();
        // A second pass at Render priority catches layout that grows after the first scroll.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            MessageList.FindDescendantOfType<ScrollViewer>()?.ScrollToEnd();
        }, Avalonia.Threading.DispatcherPriority.Render);
    }
}
