/*
 * Lets a channel be dragged from the sidebar onto a folder group. A left press selects the channel
 * and starts a move drag carrying its id, and a drop on a group asks the view model to move it
 * into that folder.
 */
using Avalonia.Controls;
using Avalonia.Input;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatSidebarView : UserControl
{
    private async void OnChannelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ChannelListItemViewModel item })
            return;

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Selecting before the drag begins means a plain click still selects the channel.
        if (_viewModel?.SelectChannelCommand.CanExecute(item) == true)
            _viewModel.SelectChannelCommand.Execute(item);

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(ChannelIdFormat, item.Channel.Id));
        // Marking the press handled stops it from bubbling further.
        e.Handled = true;
        await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
    }

    /// <summary>A channel dropped on a folder group moves into that folder (the ungrouped group has none).</summary>
    private async void OnFolderDrop(object? sender, DragEventArgs e)
    {
        // Drops without a channel id or view model do nothing.
        if (sender is Control { DataContext: ChannelFolderGroupViewModel group } && _viewModel is { } vm
            && e.DataTransfer.TryGetValue(ChannelIdFormat) is { } channelId)
            await vm.MoveChannelToFolderAsync(channelId, group.FolderId);
    }
}
