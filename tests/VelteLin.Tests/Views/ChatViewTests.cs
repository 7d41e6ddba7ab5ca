/*
 * Drives ChatView and ChatSidebarView with simulated headless input against the stub server: keys
 * typed into the composer, and a channel id dragged onto a folder group in the sidebar. Each test
 * builds a ChatViewModel for the admin client and shows a window. It then checks both the view
 * model and the server's lists before disposing the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The chat page's own view code: its composer's keys, its message rows and its sidebar's folder drop.</summary>
[Collection("stub")]
public sealed class ChatViewTests(StubFixture stub)
{
    [Fact]
    public Task Enter_sends_the_typed_draft_which_shows_as_a_row_and_an_empty_composer_sends_nothing() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var channel = await admin.ApiClient.CreateChannelAsync(new CreateChannelRequest { Name = $"render-{Tag()}" });
        var chat = new ChatViewModel(admin, channelId: null, partnerId: null, openChannel: _ => { }, openFile: _ => { },
            openVideoReview: _ => { }, showInMainArea: () => { }, initialized: false);
        await chat.ShowChannelAsync(channel.Id);
        // Keys are sent only after the client's events report this channel as active, message
        // loading has ended and the view model is connected.
        await Until(() => admin.UserEvents.ActiveChannelId == channel.Id && !chat.IsLoadingMessages && chat.IsConnected);
        var window = new Window { Content = new ChatView { DataContext = chat } };
        window.Show();

        window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "Composer").Focus();
        // This first Enter hits an empty composer; the single message found later shows that it
        // sent nothing.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        window.KeyTextInput("Sahne 4 hazır");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Sahne 4 hazır"));
        // The row can appear while the message is still pending. This second wait lasts until it
        // no longer is, after which the server must hold exactly one message.
        await Until(() => chat.Messages.Count == 1 && !chat.Messages[0].IsPending);
        Assert.Equal("Sahne 4 hazır", Assert.Single(await admin.ApiClient.ListMessagesAsync(channel.Id)).Content);
        window.Close();
        await chat.DisposeAsync();
    });

    [Fact]
    public Task A_channel_dropped_on_a_folder_group_of_the_sidebar_moves_into_that_folder() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var channel = await admin.ApiClient.CreateChannelAsync(new CreateChannelRequest { Name = $"drop-{Tag()}" });
        var folder = await admin.ApiClient.CreateChannelFolderAsync(new CreateChannelFolderRequest { Name = $"Klasör {Tag()}" });
        var chat = new ChatViewModel(admin, channelId: null, partnerId: null, openChannel: _ => { }, openFile: _ => { },
            openVideoReview: _ => { }, showInMainArea: () => { }, initialized: false);
        await Until(() => chat.ChannelGroups.Any(g => g.FolderId == folder.Id) && chat.Channels.Any(c => c.Channel.Id == channel.Id));
        // The shell's nav list holds the sidebar in dock mode (ChatModule).
        var sidebar = new ChatSidebarView { DataContext = chat };
        sidebar.SetDockMode(true);
        var window = new Window { Width = 400, Height = 4000, Content = sidebar };
        window.Show();
        chat.ToggleChannelsExpandedCommand.Execute(null);

        TextBlock? folderName = null;
        await Until(() => (folderName = window.GetVisualDescendants().OfType<TextBlock>().SingleOrDefault(text => text.Text == folder.Name)) is not null);
        var bounds = folderName!.Bounds;
        // The drop point is the centre of the folder's name text, translated into window
        // coordinates, because the headless drag events take a window position.
        var point = folderName.TranslatePoint(new Point(bounds.Width / 2, bounds.Height / 2), window)!.Value;
        var data = new DataTransfer();
        // The payload carries the channel id under a custom application string format, which the
        // sidebar's folder drop has to accept for the move to happen.
        data.Add(DataTransferItem.Create(DataFormat.CreateStringApplicationFormat("x-veltelin-channel-id"), channel.Id));
        // Enter, over and drop are raised in that order, as a real drag would deliver them.
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Move, RawInputModifiers.None);

        // The move is checked both in the view model's folder group and in the server's channel
        // list.
        await Until(() => chat.ChannelGroups.Single(g => g.FolderId == folder.Id).Channels.Any(c => c.Channel.Id == channel.Id));
        Assert.Equal(folder.Id, (await admin.ApiClient.ListChannelsAsync()).Single(c => c.Id == channel.Id).FolderId);
        window.Close();
        await chat.DisposeAsync();
    });
}
