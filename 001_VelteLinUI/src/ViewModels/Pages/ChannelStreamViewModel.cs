/*
 * Runs one channel page. On construction it loads the channel's name, its recent messages, its
 * recent files and the department's members with presence, then marks the channel read and opens a
 * websocket for live messages along with a 30-second heartbeat loop. Sending is optimistic: a
 * pending item appears at once, is removed if the send fails, and is swapped for the server's copy
 * when the user's own message comes back. The socket and the heartbeat token source are shared by
 * LoadAsync, ConnectWsAsync and DisconnectWsAsync, and DisposeAsync tears both down.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Kanal içi görünüm — Stream / Dosyalar sekmeleri.
/// </summary>
public partial class ChannelStreamViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Action _goBack;
    /// <summary>
    /// Stays null until ConnectWsAsync gets past its token check. SendMessageAsync does nothing
    /// while it is null.
    /// </summary>
    private ChannelWebSocketService? _webSocket;
    /// <summary>
    /// Stops the background heartbeat loop. A new one is created on each connect and disposed on
    /// disconnect.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;

    public string ChannelId { get; }
    public bool IsEmbedded { get; }

    [ObservableProperty]
    private string _channelName = "Channel";

    [ObservableProperty]
    private string _channelDescription = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _messageDraft = string.Empty;

    [ObservableProperty]
    private string? _selectedImportance;

    [ObservableProperty]
    private string _activeTab = "stream";

    [ObservableProperty]
    private bool _isMessagingLocked;

    [ObservableProperty]
    private string _messagingLockedMessage = "Bu sohbete mesaj gönderilemez.";

    public ObservableCollection<MessageItemViewModel> Messages { get; } =
        new ObservableCollection<MessageItemViewModel>();

    public ObservableCollection<AppFile> RecentFiles { get; } =
        new ObservableCollection<AppFile>();

    public ObservableCollection<PresenceItemViewModel> Members { get; } =
        new ObservableCollection<PresenceItemViewModel>();

    /// <summary>
    /// Both tab flags read the raw ActiveTab string, so any value other than "stream" or "files"
    /// hides both panes.
    /// </summary>
    public bool ShowStream => ActiveTab == "stream";
    public bool ShowFiles => ActiveTab == "files";
    public bool ShowChrome => !IsEmbedded;
    public bool ShowSidePane => !IsEmbedded;
    public bool ShowComposer => !IsMessagingLocked;
    public bool CanSend => !IsMessagingLocked && !string.IsNullOrWhiteSpace(MessageDraft);
    /// <summary>
    /// Nothing raises this automatically when Messages changes, so every path that adds, removes or
    /// clears messages, or flips IsLoading, raises it by hand.
    /// </summary>
    public bool ShowEmptyState => !IsLoading && Messages.Count == 0;

    /// <summary>
    /// Raised after messages are appended so the view can scroll to the newest one.
    /// </summary>
    public event Action? ScrollToEndRequested;

    public ChannelStreamViewModel(
        AppServices services,
        string channelId,
        string channelName,
        Action goBack,
        bool isEmbedded = false,
        bool isMessagingLocked = false,
        string? messagingLockedMessage = null)
    {
        _services = services;
        _goBack = goBack;
        ChannelId = channelId;
        ChannelName = channelName ?? "Channel";
        IsEmbedded = isEmbedded;
        IsMessagingLocked = isMessagingLocked;

        if (!string.IsNullOrWhiteSpace(messagingLockedMessage))
        {
            MessagingLockedMessage = messagingLockedMessage;
        }

        // Started without awaiting. LoadAsync catches its own exceptions and shows them through
        // ErrorMessage.
        _ = LoadAsync();
    }

    [RelayCommand]
    private void GoBack() => _goBack();

    [RelayCommand]
    private void ShowStreamTab() => ActiveTab = "stream";

    [RelayCommand]
    private void ShowFilesTab() => ActiveTab = "files";

    /// <summary>
    /// A blank or whitespace value clears the importance to null instead of storing an empty tag.
    /// </summary>
    [RelayCommand]
    private void SetImportance(string? value) =>
        SelectedImportance = string.IsNullOrWhiteSpace(value) ? null : value;

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    partial void OnIsConnectedChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnMessageDraftChanged(string value) => OnPropertyChanged(nameof(CanSend));
    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowStream));
        OnPropertyChanged(nameof(ShowFiles));
    }

    partial void OnIsMessagingLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowComposer));
        OnPropertyChanged(nameof(CanSend));
    }

    [RelayCommand]
    private async Task SendMessageAsync()
    {
        if (_webSocket is null || IsMessagingLocked || string.IsNullOrWhiteSpace(MessageDraft))
        {
            return;
        }

        // The trimmed text is what gets sent and what an echoed message is later matched against
        // to clear the pending item.
        var content = MessageDraft.Trim();
        // Clearing the draft before the await turns CanSend false while the send is in flight.
        MessageDraft = string.Empty;
        OnPropertyChanged(nameof(CanSend));

        var msg = MessageItemViewModel.CreatePending(
            content,
            _services.AuthService.CurrentUser?.DisplayName ?? "You",
            null,
            null,
            null,
            SelectedImportance);
        Messages.Add(msg);
        OnPropertyChanged(nameof(ShowEmptyState));
        ScrollToEndRequested?.Invoke();

        try
        {
            await _webSocket.SendMessageAsync(content, importance: SelectedImportance);
        }
        catch (Exception ex)
        {
            // Rolls back the optimistic item and puts the trimmed text back into the draft so the
            // user can retry.
            Messages.Remove(msg);
            OnPropertyChanged(nameof(ShowEmptyState));
            ErrorMessage = ex.Message;
            MessageDraft = content;
        }
    }

    private async Task LoadAsync()
    {
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // Looks up the channel by Id among the active department's channels. If no match is
            // found, the name passed to the constructor is kept.
            var channel = (await _services.ApiClient.ListChannelsAsync(_services.DepartmentContext.ActiveDepartmentId))
                .FirstOrDefault(c => c.Id == ChannelId);
            if (channel != null)
            {
                ChannelName = channel.Name;
                ChannelDescription = channel.Description ?? string.Empty;
            }

            Messages.Clear();
            var messages = await _services.ApiClient.ListMessagesAsync(ChannelId, 80);
            // Sorted oldest first so the newest message sits at the bottom, where
            // ScrollToEndRequested moves the view.
            foreach (var message in messages.OrderBy(m => m.CreatedAt))
            {
                Messages.Add(MessageItemViewModel.FromMessage(message));
            }
            OnPropertyChanged(nameof(ShowEmptyState));

            RecentFiles.Clear();
            // Errors while fetching files are swallowed so that messages and members still load.
            try
            {
                var folder = await _services.ApiClient.GetChannelFilesFolderAsync(ChannelId);
                var files = await _services.ApiClient.ListFilesAsync(folder.FolderId, limit: 200);
                // Of up to 200 files fetched, only the 12 most recently created are kept.
                foreach (var file in files.OrderByDescending(f => f.CreatedAt).Take(12))
                {
                    RecentFiles.Add(file);
                }
            }
            catch
            {
                // Dosya sekmesi yoksa sessizce geç.
            }

            Members.Clear();
            var users = await _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
            var presence = await _services.ApiClient.FetchPresenceAsync();
            // Takes the first 40 users by display name. Any user missing from the presence map is
            // shown as "offline".
            foreach (var user in users.OrderBy(u => u.DisplayName).Take(40))
            {
                string state;
                state = presence.TryGetValue(user.Id, out var s) ? s : "offline";
                Members.Add(new PresenceItemViewModel(user.Id, user.DisplayName, state));
            }

            // Reached only if every earlier step succeeded; any exception before this leaves the
            // channel unread and the socket unopened.
            await _services.ApiClient.MarkChannelReadAsync(ChannelId);
            _services.UnreadStore.ClearChannel(ChannelId);
            _services.UserEvents.ActiveChannelId = ChannelId;

            await ConnectWsAsync();
            ScrollToEndRequested?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs even on failure so the guard at the top does not block later refreshes.
            IsLoading = false;
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    private async Task ConnectWsAsync()
    {
        // Closes any previous socket and heartbeat first, so a refresh never leaves two live
        // connections.
        await DisconnectWsAsync();
        var token = _services.TokenStore.AccessToken;
        // Without an access token no socket is created and IsConnected stays false.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _webSocket = new ChannelWebSocketService
        {
            AccessTokenProvider = async ct =>
            {
                await _services.JwtHandler.RefreshAccessTokenAsync(ct);
                return _services.TokenStore.AccessToken;
            },
        };

        _webSocket.MessageReceived += msg =>
        {
            // Socket events are marshalled onto the UI thread before they touch the bound
            // collections.
            Dispatcher.UIThread.Post(() =>
            {
                // Replies, which carry a ParentId, are dropped; the stream shows only top-level
                // messages.
                if (!string.IsNullOrWhiteSpace(msg.ParentId))
                {
                    return;
                }

                // A message whose Id is already listed is ignored, for example one that was loaded
                // and then also pushed.
                if (Messages.Any(m => m.Id == msg.Id))
                {
                    return;
                }

                var me = _services.AuthService.CurrentUser?.Id;
                if (msg.SenderId == me)
                {
                    // Removes only the first pending item with the same content. With two
                    // identical pending texts, each echo replaces one of them.
                    var pending = Messages.FirstOrDefault(m => m.IsPending && m.Content == msg.Content);
                    if (pending != null)
                    {
                        Messages.Remove(pending);
                    }
                }

                Messages.Add(MessageItemViewModel.FromMessage(msg));
                OnPropertyChanged(nameof(ShowEmptyState));
                ScrollToEndRequested?.Invoke();
            });
        };

        _webSocket.Connected += () => Dispatcher.UIThread.Post(() => IsConnected = true);
        _webSocket.Disconnected += () => Dispatcher.UIThread.Post(() => IsConnected = false);

        await _webSocket.ConnectAsync(
            ChatRoomKind.Channel,
            ChannelId,
            token,
            _services.AppSettings.BackendBaseUrl,
            _services.LanConnectOverride);

        // The loop sends a heartbeat, then waits 30 seconds. Cancelling the token makes Task.Delay
        // throw, which ends the task.
        _heartbeatCts = new CancellationTokenSource();
        var ct = _heartbeatCts.Token;
        _ = Task.Run(async () =>
        {
            // Reads the field on each pass, so the loop also stops once DisconnectWsAsync sets the
            // socket to null.
            while (!ct.IsCancellationRequested && _webSocket is not null)
            {
                try
                {
                    // Heartbeat failures are ignored so a temporary network error does not stop
                    // the loop.
                    await _webSocket.SendHeartbeatAsync(ct);
                }
                catch
                {
                    // yoksay
                }

                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }, ct);
    }

    private async Task DisconnectWsAsync()
    {
        // Cancels before disposing so the heartbeat loop sees the cancellation instead of a
        // disposed source.
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _heartbeatCts = null;
        if (_webSocket is not null)
        {
            await _webSocket.DisposeAsync();
            _webSocket = null;
        }

        IsConnected = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Clears the active channel before disconnecting, so it is reset even if the socket
        // disposal throws.
        _services.UserEvents.ActiveChannelId = null;
        await DisconnectWsAsync();
    }
}
