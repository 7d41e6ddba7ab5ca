/*
 * Exercises the chat view model against the server from StubFixture. ChatAsync builds it with no
 * channel or partner preselected and waits until the sidebar, the first channel and its connection
 * are ready. ShowDmAsync switches to a direct conversation and waits for that room to be joined.
 * One test sends a channel message and checks both the listed copy and the stored one. The other
 * opens two users' views of the same conversation and checks that the admin's message reaches the
 * artist live. Each test disposes its chat view models at the end.
 */
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The chat page against the stand-in, built as ChatModule builds it.</summary>
[Collection("stub")]
public sealed class ChatPageTests(StubFixture stub)
{
    /// <summary>The chat as ChatModule builds it when it attaches, once its sidebar has loaded and
    /// the channel it picks first is open.</summary>
    private static async Task<ChatViewModel> ChatAsync(VelteLin.Core.AppServices services, Action? showInMainArea = null)
    {
        var chat = new ChatViewModel(services, channelId: null, partnerId: null, openChannel: _ => { }, openFile: _ => { },
            openVideoReview: _ => { }, showInMainArea: showInMainArea ?? (() => { }), initialized: false);
        // The connection check applies only when a channel got selected; with none picked there is
        // nothing to join, so the wait ends once both loading flags drop.
        await Until(() => !chat.IsLoading && !chat.IsLoadingMessages && (chat.SelectedChannelItem is null || chat.IsConnected));
        return chat;
    }

    /// <summary>Opens the conversation with a user and waits until its room is joined (the previous
    /// room's connection flag stays up until the switch has torn it down).</summary>
    private static async Task ShowDmAsync(ChatViewModel chat, VelteLin.Core.AppServices services, string partnerId)
    {
        await chat.ShowDmAsync(partnerId);
        await Until(() => services.UserEvents.ActiveDmPartnerId == partnerId && !chat.IsLoadingMessages && chat.IsConnected);
    }

    [Fact]
    public Task A_message_sent_in_a_channel_is_listed_for_the_sender_and_stored() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        // shown counts calls to showInMainArea, and opening the channel is expected to call it
        // exactly once.
        var shown = 0;
        var chat = await ChatAsync(admin, () => shown++);
        var channel = await admin.ApiClient.CreateChannelAsync(new CreateChannelRequest { Name = $"genel-{Tag()}" });

        await chat.ShowChannelAsync(channel.Id);
        // Waiting on ActiveChannelId as well as IsConnected ensures the flag refers to the new
        // channel and not to whichever channel was opened first.
        await Until(() => admin.UserEvents.ActiveChannelId == channel.Id && !chat.IsLoadingMessages && chat.IsConnected);
        Assert.Equal((channel.Id, 1), (chat.SelectedChannelItem?.Channel.Id, shown));

        chat.MessageDraft = "Sahne 4 hazır";
        await chat.SendMessageCommand.ExecuteAsync(null);
        // Sending first lists a pending entry; waiting until an entry is no longer pending means
        // the send has been completed by the server.
        await Until(() => chat.Messages.Any(m => !m.IsPending));

        var listed = Assert.Single(chat.Messages);
        Assert.Equal(("Sahne 4 hazır", true, string.Empty), (listed.Content, listed.IsOwn, chat.MessageDraft));
        Assert.Equal("Sahne 4 hazır", Assert.Single(await admin.ApiClient.ListMessagesAsync(channel.Id)).Content);
        await chat.DisposeAsync();
    });

    [Fact]
    public Task A_direct_message_to_someone_never_messaged_reaches_their_open_conversation_live() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var admin = await stub.Server.AdminAsync();
        var artistChat = await ChatAsync(artist);
        // The artist opens the conversation with the admin before any message exists, so the live
        // delivery below lands in an open but empty conversation.
        await ShowDmAsync(artistChat, artist, admin.AuthService.CurrentUser!.Id);
        var adminChat = await ChatAsync(admin);

        await ShowDmAsync(adminChat, admin, artist.AuthService.CurrentUser!.Id);
        Assert.Equal((true, artist.AuthService.CurrentUser.DisplayName), (adminChat.IsDmMode, adminChat.DmPartners[0].DisplayName));
        adminChat.MessageDraft = "Selam";
        await adminChat.SendMessageCommand.ExecuteAsync(null);

        await Until(() => artistChat.Messages.Count == 1);
        // From the artist's side the message is not their own and carries the admin's display name
        // as sender.
        Assert.Equal(("Selam", false, "Admin"), (artistChat.Messages[0].Content, artistChat.Messages[0].IsOwn, artistChat.Messages[0].SenderName));
        await Until(() => adminChat.Messages.Count == 1 && !adminChat.Messages[0].IsPending);
        await adminChat.DisposeAsync();
        await artistChat.DisposeAsync();
    });
}
