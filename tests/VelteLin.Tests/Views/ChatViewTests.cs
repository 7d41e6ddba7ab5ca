using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The chat page's own view code: its composer's keys and its message rows.</summary>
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
        await Until(() => admin.UserEvents.ActiveChannelId == channel.Id && !chat.IsLoadingMessages && chat.IsConnected);
        var window = new Window { Content = new ChatView { DataContext = chat } };
        window.Show();

        window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "Composer").Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        window.KeyTextInput("Sahne 4 hazır");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Sahne 4 hazır"));
        await Until(() => chat.Messages.Count == 1 && !chat.Messages[0].IsPending);
        Assert.Equal("Sahne 4 hazır", Assert.Single(await admin.ApiClient.ListMessagesAsync(channel.Id)).Content);
        window.Close();
        await chat.DisposeAsync();
    });
}
