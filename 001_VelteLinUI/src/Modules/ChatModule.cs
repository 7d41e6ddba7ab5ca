/*
 * Keeps one ChatViewModel while the module is attached and serves it as the "chat" page, as the
 * nav-list sidebar chrome and as the target of the channel and DM intents. Chat() creates it
 * lazily. Attach calls Chat() up front so Chrome is non-empty, and Detach disposes the view model
 * and clears it. Opening a channel stream builds a separate embedded ChannelStreamViewModel
 * instead, which NavIdFor still maps back to "chat".
 */
using Avalonia.Controls;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;

namespace VelteLin.UI.Modules;

public sealed class ChatModule : ShellModule
{
    private IShellHost? _host;
    private ChatViewModel? _chat;

    public override string Key => "chat";
    public override IReadOnlyList<string> FeatureKeys => [];
    public override IReadOnlyList<ShellNavItem> NavItems => [];
    public override IReadOnlyList<ShellChrome> Chrome =>
        _chat is null ? [] :
        [
            new(ChromeSlot.NavList, _chat, View: DockedSidebar)
        ];

    /// <summary>The nav list holds the chat's sidebar, flat as in a dock; its page is ChatView.</summary>
    private static Control DockedSidebar()
    {
        var sidebar = new ChatSidebarView();
        sidebar.SetDockMode(true);
        return sidebar;
    }

    public override void Attach(IShellHost host)
    {
        _host = host;
        Chat();
        host.OnIntent("channel.open", arg => OpenChannelAsync(arg as string));
        host.OnIntent("dm.open", arg => OpenDmAsync(arg as string));
        host.OnIntent("channel.stream.open", arg => OpenStream(arg as string));
    }

    public override void Detach()
    {
        if (_chat is not null)
        {
            _ = _chat.DisposeAsync();
            _chat = null;
        }
        _host = null;
    }

    public override ViewModelBase? CreatePage(string navId) =>
        navId == "chat" ? Chat() : null;

    public override string? NavIdFor(ViewModelBase page) =>
        page is ChatViewModel or ChannelStreamViewModel ? "chat" : null;

    private ChatViewModel Chat()
    {
        if (_chat != null) return _chat;

        var host = _host ?? throw new InvalidOperationException("ChatModule is not attached.");
        // The variable is declared before construction so the showInMainArea lambda can capture
        // it. That lambda runs only after the assignment below, which is why the null-forgiving
        // operator holds.
        ChatViewModel? chat = null;
        chat = new ChatViewModel(
            host.Services,
            channelId: null, partnerId: null,
            openChannel: id => host.Dispatch("channel.stream.open", id),
            openFile: id => host.Dispatch("file.open", id),
            openVideoReview: id => host.Dispatch("video.review", id),
            showInMainArea: () => _ = host.NavigateAsync(chat!),
            initialized: false);
        _chat = chat;
        return chat;
    }

    private async Task OpenChannelAsync(string? channelId)
    {
        var chat = Chat();
        // Navigation happens first and the channel is selected after it. The reopen callback
        // passed along repeats this same call with the same id.
        await _host!.NavigateAsync(chat, () => OpenChannelAsync(channelId));
        await chat.ShowChannelAsync(channelId);
    }

    private async Task OpenDmAsync(string? partnerId)
    {
        var chat = Chat();
        await _host!.NavigateAsync(chat, () => OpenDmAsync(partnerId));
        await chat.ShowDmAsync(partnerId);
    }

    private void OpenStream(string? channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId) || _host is null) return;

        // The channel name comes from the chat's current selection. It is null when the chat was
        // never built or nothing is selected.
        var chatVm = _chat;
        var channelName = chatVm?.SelectedChannelItem?.Channel.Name;
        _ = _host.NavigateAsync(() => new ChannelStreamViewModel(
            _host.Services,
            channelId: channelId,
            channelName: channelName,
            goBack: () => _host!.Dispatch("page.open", "chat"),
            isEmbedded: true,
            isMessagingLocked: true));
    }
}
