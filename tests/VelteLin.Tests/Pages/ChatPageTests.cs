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
    [Fact]
    public Task A_message_sent_in_a_channel_is_listed_for_the_sender_and_stored() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var channel = await admin.ApiClient.CreateChannelAsync(new CreateChannelRequest { Name = $"genel-{Tag()}" });
        var shown = 0;
        var chat = new ChatViewModel(admin, channelId: null, partnerId: null, openChannel: _ => { }, openFile: _ => { },
            openVideoReview: _ => { }, showInMainArea: () => shown++, initialized: false);

        await chat.ShowChannelAsync(channel.Id);
        await Until(() => chat.IsConnected);
        Assert.Equal((channel.Id, 1), (chat.SelectedChannelItem?.Channel.Id, shown));

        chat.MessageDraft = "Sahne 4 hazır";
        await chat.SendMessageCommand.ExecuteAsync(null);
        await Until(() => chat.Messages.Any(m => !m.IsPending));

        var listed = Assert.Single(chat.Messages);
        Assert.Equal(("Sahne 4 hazır", true, string.Empty), (listed.Content, listed.IsOwn, chat.MessageDraft));
        Assert.Equal("Sahne 4 hazır", Assert.Single(await admin.ApiClient.ListMessagesAsync(channel.Id)).Content);
        await chat.DisposeAsync();
    });
}
