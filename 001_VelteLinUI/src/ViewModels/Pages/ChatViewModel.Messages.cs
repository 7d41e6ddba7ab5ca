/*
 * Loads and displays conversations, keeps them live over a per-room WebSocket, and runs the
 * message, channel, folder and mute commands of the chat page. Selecting a DM tears down the
 * previous socket, fills Messages from the API, marks the conversation read and connects a new
 * room. Socket events are posted to the Avalonia UI thread, where HandleIncomingMessage,
 * ApplyMessageUpdate, RemoveMessage and ApplyReactions change the Messages and ThreadMessages
 * collections. ApplyMessageGrouping recomputes date headers, sender headers and action visibility
 * over all of Messages after each load or insert. Edit, delete and reaction commands call the API
 * for either the selected DM partner or the selected channel, then apply the server's result
 * locally.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    /// <summary>
    /// Switches the page to a DM conversation. The old socket, attachments, preview loads and
    /// per-conversation flags are reset before anything is loaded, so nothing from the previous
    /// room stays in the reset state. Load or connect failures end up in ErrorMessage, and the
    /// loading flag is always cleared in finally.
    /// </summary>
    private async Task SelectDmAsync(DmPartnerItemViewModel partner)
    {
        await DisconnectWebSocketAsync();
        ClearPendingAttachments();
        // Cancels preview hydration still running for the previous conversation; the fresh source
        // is what later preview loads can observe.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        Messages.Clear();
        TypingIndicator = string.Empty;
        _hasMoreMessages = true;
        _isTypingSent = false;
        IsLoadingMessages = true;
        ErrorMessage = string.Empty;
        // Records which conversation is active: the DM partner is set and the channel is cleared,
        // so at most one of the two is set.
        _services.UserEvents.ActiveChannelId = null;
        _services.UserEvents.ActiveDmPartnerId = partner.UserId;
        OnPropertyChanged(nameof(CanLoadOlder));

        try
        {
            var recent = await _services.ApiClient.ListDmMessagesAsync(partner.UserId, limit: 50);
            var currentUserId = _services.AuthService.CurrentUser?.Id;
            // The API result is sorted by CreatedAt before insertion, so Messages is oldest first
            // and the grouping pass and scroll-to-end work on chronological order.
            foreach (var message in recent.OrderBy(m => m.CreatedAt))
            {
                var vm = MessageItemViewModel.FromMessage(message, currentUserId);
                ApplyOwnedStickerState(vm);
                Messages.Add(vm);
            }

            ApplyMessageGrouping();
            // File previews and stickers load in the background; they are not awaited, so the list
            // appears before they finish.
            _ = HydrateMessageFilePreviewsAsync(Messages);
            _ = EnsureStickersLoadedAsync();
            // A full page means older messages may exist: 50 returned gives true, 37 returned
            // gives false.
            _hasMoreMessages = recent.Count >= 50;
            OnPropertyChanged(nameof(CanLoadOlder));
            OnPropertyChanged(nameof(ComposerPlaceholder));
            OnPropertyChanged(nameof(ConversationTargetName));
            ScrollToEndRequested?.Invoke();
            try
            {
                // Read-state failures are swallowed on purpose so they cannot stop the room
                // connection below.
                await _services.ApiClient.MarkDmReadAsync(partner.UserId);
                _services.UnreadStore.ClearDm(partner.UserId);
            }
            catch
            {
                // Ignore read-state errors; room connection still works.
            }

            await ConnectRoomAsync(ChatRoomKind.DirectMessage, partner.UserId);
            // The shared-files list is loaded only when the files tab is already open.
            if (ConversationTab == "files")
            {
                await LoadSharedFilesAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingMessages = false;
        }
    }

    private bool PassesTimelineFilter(MessageItemViewModel message)
    {
        if (ConversationTab == "mentions")
        {
            var name = _services.AuthService.CurrentUser?.DisplayName;
            return !string.IsNullOrWhiteSpace(name) &&
                   message.Content.Contains("@" + name, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Opens the socket for one room and starts the heartbeat. Throws when no access token is
    /// stored, which SelectDmAsync catches and shows as ErrorMessage.
    /// </summary>
    private async Task ConnectRoomAsync(ChatRoomKind kind, string roomId)
    {
        var token = _services.TokenStore.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Not authenticated.");
        }

        _webSocket = new ChannelWebSocketService
        {
            AccessTokenProvider = async ct =>
            {
                await _services.JwtHandler.RefreshAccessTokenAsync(ct);
                return _services.TokenStore.AccessToken;
            }
        };
        // Handlers post their work to the UI thread so the bound collections and properties are
        // only changed there.
        _webSocket.MessageReceived += OnMessageReceived;
        _webSocket.MessageUpdated += OnMessageUpdated;
        _webSocket.MessageDeleted += OnMessageDeleted;
        _webSocket.ReactionUpdated += OnReactionUpdated;
        _webSocket.TypingChanged += OnTypingChanged;
        _webSocket.RoomMetadataChanged += () =>
            Dispatcher.UIThread.Post(() => RoomMetadataChanged?.Invoke());
        _webSocket.Connected += () => Dispatcher.UIThread.Post(() => IsConnected = true);
        _webSocket.Disconnected += () => Dispatcher.UIThread.Post(() => IsConnected = false);

        await _webSocket.ConnectAsync(kind, roomId, token, _services.AppSettings.BackendBaseUrl, _services.LanConnectOverride);
        StartHeartbeat();
    }

    private void OnMessageReceived(Message message) =>
        Dispatcher.UIThread.Post(() => HandleIncomingMessage(message));

    private void OnMessageUpdated(Message message) =>
        Dispatcher.UIThread.Post(() => ApplyMessageUpdate(message));

    private void OnMessageDeleted(string messageId, string? parentId) =>
        Dispatcher.UIThread.Post(() => RemoveMessage(messageId, parentId));

    /// <summary>
    /// parentId is not needed here: ApplyReactions finds the message by id in the main list and the
    /// thread list alike.
    /// </summary>
    private void OnReactionUpdated(string messageId, string? parentId, List<MessageReactionSummary> reactions) =>
        Dispatcher.UIThread.Post(() => ApplyReactions(messageId, reactions));

    /// <summary>
    /// Applies an edited message to whichever copy is shown, in the timeline, the open thread, or
    /// both when it is the thread root. Unknown ids are ignored.
    /// </summary>
    private void ApplyMessageUpdate(Message message)
    {
        var currentUserId = _services.AuthService.CurrentUser?.Id;
        FindMessage(message.Id)?.Apply(message, currentUserId);
        if (ThreadRoot?.Id == message.Id)
        {
            ThreadRoot.Apply(message, currentUserId);
        }
    }

    /// <summary>
    /// Removes a deleted message from the timeline and the thread panel. When it was a reply, the
    /// root's ReplyCount is lowered but never below zero. Deleting the open thread's root closes
    /// the thread.
    /// </summary>
    private void RemoveMessage(string messageId, string? parentId)
    {
        var existing = Messages.FirstOrDefault(m => m.Id == messageId);
        if (existing != null)
        {
            Messages.Remove(existing);
        }

        var thread = ThreadMessages.FirstOrDefault(m => m.Id == messageId);
        if (thread != null)
        {
            ThreadMessages.Remove(thread);
        }

        if (!string.IsNullOrWhiteSpace(parentId))
        {
            var root = Messages.FirstOrDefault(m => m.Id == parentId);
            if (root is { ReplyCount: > 0 })
            {
                root.ReplyCount--;
            }
        }

        if (ThreadRoot?.Id == messageId)
        {
            CloseThread();
        }
    }

    private void ApplyReactions(string messageId, List<MessageReactionSummary> reactions)
    {
        FindMessage(messageId)?.SetReactions(reactions);
        if (ThreadRoot?.Id == messageId)
        {
            ThreadRoot.SetReactions(reactions);
        }
    }

    /// <summary>
    /// The timeline is searched first; the thread list is used only when the id is not in the
    /// timeline.
    /// </summary>
    private MessageItemViewModel? FindMessage(string messageId) =>
        Messages.FirstOrDefault(m => m.Id == messageId) ?? ThreadMessages.FirstOrDefault(m => m.Id == messageId);

    /// <summary>
    /// Handles a live message from the socket. An echo of the user's own send replaces the matching
    /// pending local entry. Replies update the root's count and the open thread but never enter the
    /// main timeline. Top-level messages are de-duplicated by id and filtered by the current tab.
    /// </summary>
    private void HandleIncomingMessage(Message message)
    {
        var currentUserId = _services.AuthService.CurrentUser?.Id;
        if (!string.IsNullOrWhiteSpace(currentUserId) && message.SenderId == currentUserId)
        {
            // The pending entry is looked up in the list where it was sent: the thread list while
            // a reply arrives with the panel open, otherwise the timeline.
            if (!string.IsNullOrWhiteSpace(message.ParentId) && ShowThreadPanel)
            {
                // Pending entries carry no server id, so they are matched by content, or by FileId
                // for stickers. Only the first match is removed.
                var pendingThread = ThreadMessages.FirstOrDefault(m =>
                    m.IsPending &&
                    (message.Kind == "sticker"
                        ? m.FileId == message.FileId
                        : m.Content == message.Content));
                if (pendingThread != null)
                {
                    ThreadMessages.Remove(pendingThread);
                }
            }
            else
            {
                var pending = Messages.FirstOrDefault(m =>
                    m.IsPending &&
                    (message.Kind == "sticker"
                        ? m.FileId == message.FileId
                        : m.Content == message.Content));
                if (pending != null)
                {
                    Messages.Remove(pending);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(message.ParentId))
        {
            var root = Messages.FirstOrDefault(m => m.Id == message.ParentId);
            if (root != null)
            {
                root.ReplyCount++;
            }

            if (ShowThreadPanel)
            {
                // The reply is added only when this thread is the open one and the id is not
                // already present, so a repeated event does not duplicate it.
                if (ThreadRoot?.Id == message.ParentId &&
                    ThreadMessages.All(m => m.Id != message.Id))
                {
                    var replyVm = MessageItemViewModel.FromMessage(message, currentUserId);
                    ApplyOwnedStickerState(replyVm);
                    ThreadMessages.Add(replyVm);
                }
            }

            return;
        }

        // Skips a message already in the timeline, for example one also returned by the initial
        // load.
        if (Messages.Any(m => m.Id == message.Id))
        {
            return;
        }

        var vm = MessageItemViewModel.FromMessage(message, currentUserId);
        ApplyOwnedStickerState(vm);
        // A message rejected by the tab filter is still built, so a sticker message still triggers
        // the sticker load below.
        if (PassesTimelineFilter(vm))
        {
            Messages.Add(vm);
            ApplyMessageGrouping();
            _ = HydrateMessageFilePreviewsAsync(new[] { vm });
            ScrollToEndRequested?.Invoke();
        }

        if (vm.IsSticker)
        {
            _ = EnsureStickersLoadedAsync();
        }
    }

    /// <summary>
    /// Recomputes layout flags for every message in order. A date header appears when the local
    /// date differs from the last parsed date. A message continues the previous one when sender id
    /// and name match, it is within five minutes of the previous message, and it starts no new day.
    /// Example: same sender at 10:00, 10:04 and 10:08 gives continuations at 10:04 and 10:08, since
    /// each is compared only with the message before it.
    /// </summary>
    private void ApplyMessageGrouping()
    {
        MessageItemViewModel? previous = null;
        DateOnly? previousDate = null;

        foreach (var message in Messages)
        {
            DateOnly? currentDate = null;
            DateTimeOffset? parsed = null;
            if (DateTimeOffset.TryParse(message.CreatedAt, out var offset))
            {
                parsed = offset.ToLocalTime();
                currentDate = DateOnly.FromDateTime(parsed.Value.DateTime);
            }

            // An unparsable CreatedAt gets no header and an empty label, and the last known date
            // is kept for the next message.
            message.ShowDateHeader = currentDate.HasValue && currentDate != previousDate;
            message.DateHeaderLabel = parsed?.ToString("d MMMM yyyy") ?? string.Empty;

            var sameSender = previous != null
                && string.Equals(previous.SenderId, message.SenderId, StringComparison.Ordinal)
                && string.Equals(previous.SenderName, message.SenderName, StringComparison.Ordinal);

            bool withinFiveMinutes = false;
            if (sameSender && previous != null
                && DateTimeOffset.TryParse(previous.CreatedAt, out var prevOffset)
                && parsed.HasValue)
            {
                withinFiveMinutes = (parsed.Value - prevOffset.ToLocalTime()).Duration() <= TimeSpan.FromMinutes(5);
            }

            var continued = sameSender && withinFiveMinutes && !message.ShowDateHeader;
            message.IsContinuation = continued;
            message.ShowSenderHeader = !continued;
            if (previous != null)
            {
                // Actions show only on the last message of a run, so each group has one action
                // bar.
                previous.ShowMessageActions = !continued;
            }

            previous = message;
            previousDate = currentDate ?? previousDate;
        }

        if (previous != null)
        {
            // The newest message always ends a run, so it always shows actions.
            previous.ShowMessageActions = true;
        }
    }

    private void OnTypingChanged(string userName, bool isTyping) =>
        Dispatcher.UIThread.Post(() =>
            TypingIndicator = isTyping ? $"{userName} is typing..." : string.Empty);

    /// <summary>
    /// Starts a background loop that sends a heartbeat every 30 seconds. Any earlier loop is
    /// cancelled first so only one runs. Send errors are ignored, and the loop stops once its token
    /// is cancelled or the socket field becomes null.
    /// </summary>
    private void StartHeartbeat()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts = new CancellationTokenSource();
        var token = _heartbeatCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested && _webSocket != null)
            {
                try
                {
                    await _webSocket.SendHeartbeatAsync(token);
                }
                catch
                {
                }

                await Task.Delay(TimeSpan.FromSeconds(30), token);
            }
        }, token);
    }

    /// <summary>
    /// Stops the heartbeat and typing timers, detaches handlers, disposes the socket and marks the
    /// page disconnected. The CTS fields are nulled so a later Cancel is a no-op.
    /// </summary>
    private async Task DisconnectWebSocketAsync()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _heartbeatCts = null;
        _typingCts?.Cancel();
        _typingCts?.Dispose();
        _typingCts = null;

        if (_webSocket != null)
        {
            _webSocket.MessageReceived -= OnMessageReceived;
            _webSocket.TypingChanged -= OnTypingChanged;
            await _webSocket.DisposeAsync();
            _webSocket = null;
        }

        IsConnected = false;
    }

    /// <summary>
    /// Selects a regular channel and leaves DM mode. Any episode chat highlight is cleared so only
    /// one list shows a selection.
    /// </summary>
    [RelayCommand]
    private void SelectChannel(ChannelListItemViewModel item)
    {
        if (item == null)
            return;

        ClearEpisodeChatSelection();
        SelectedChannelItem = item;
        if (IsDmMode)
            IsDmMode = false;
        ShowConversationPage();
    }

    /// <summary>
    /// Opens a project's chat as a channel. The channel is fetched by project id, renamed to the
    /// episode's display name and given a default icon when it has none. Passive or completed
    /// projects become read-only. Unread count and mute and favorite preferences are read from
    /// local stores, and failures go to ErrorMessage.
    /// </summary>
    [RelayCommand]
    private async Task SelectEpisodeChatAsync(EpisodeChatItemViewModel item)
    {
        if (item == null)
            return;

        try
        {
            ErrorMessage = string.Empty;
            var channel = await _services.ApiClient.GetProjectChatChannelAsync(item.Project.Id);
            channel.Name = item.DisplayName;

            if (string.IsNullOrWhiteSpace(channel.Icon))
                channel.Icon = "🎬";

            if (item.Project.IsPassive || item.Project.IsCompleted)
            {
                channel.CanWrite = false;
                channel.IsReadOnly = true;
            }

            item.ChannelId = channel.Id;
            item.UnreadCount = _services.UnreadStore.GetChannel(channel.Id);

            var pref = _services.ChatPreferences.GetChannel(channel.Id);
            var channelItem = new ChannelListItemViewModel(channel, item.UnreadCount, pref.Muted, pref.Favorite);

            foreach (var episodeChat in EpisodeChats)
            {
                // Reference comparison marks only the clicked item, even if another item has equal
                // values.
                episodeChat.IsSelected = ReferenceEquals(episodeChat, item);
            }

            SelectedChannelItem = channelItem;
            if (IsDmMode)
                IsDmMode = false;
            ShowConversationPage();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private void ClearEpisodeChatSelection()
    {
        foreach (var episodeChat in EpisodeChats)
        {
            episodeChat.IsSelected = false;
        }
    }

    [RelayCommand]
    private void SelectDmPartner(DmPartnerItemViewModel item)
    {
        if (item == null)
            return;

        ClearEpisodeChatSelection();
        SelectedDmPartner = item;
        if (!IsDmMode)
            IsDmMode = true;
        ShowConversationPage();
    }

    [RelayCommand]
    private void ToggleChannelsExpanded()
    {
        IsChannelsExpanded = !IsChannelsExpanded;
    }

    [RelayCommand]
    private void ToggleEpisodesExpanded()
    {
        IsEpisodesExpanded = !IsEpisodesExpanded;
    }

    [RelayCommand]
    private void ToggleDmsExpanded()
    {
        IsDmsExpanded = !IsDmsExpanded;
    }

    /// <summary>
    /// Hiding the new-folder bar also discards the typed name, so reopening it starts empty.
    /// </summary>
    [RelayCommand]
    private void ToggleNewFolderBar()
    {
        ShowNewFolderBar = !ShowNewFolderBar;
        if (!ShowNewFolderBar)
        {
            NewFolderName = string.Empty;
        }
    }

    /// <summary>
    /// Blank names are ignored. On success the bar closes and the channel list reloads, so the new
    /// folder comes from the server.
    /// </summary>
    [RelayCommand]
    private async Task CreateChannelFolderAsync()
    {
        if (string.IsNullOrWhiteSpace(NewFolderName))
            return;

        try
        {
            await _services.ApiClient.CreateChannelFolderAsync(new CreateChannelFolderRequest { Name = NewFolderName.Trim() });
            NewFolderName = string.Empty;
            ShowNewFolderBar = false;
            await LoadChannelsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task MoveSelectedChannelToFolderAsync(string? folderId)
    {
        if (SelectedChannelItem == null) return;
        await MoveChannelToFolderAsync(SelectedChannelItem.Channel.Id, folderId);
    }

    /// <summary>
    /// Moves a channel into a folder; a null or blank folderId means no folder. When the loaded
    /// channel is already in that folder, for example null and null, nothing is sent. A channel not
    /// in Channels is still sent to the API.
    /// </summary>
    public async Task MoveChannelToFolderAsync(string channelId, string? folderId)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return;

        var normalized = string.IsNullOrWhiteSpace(folderId) ? null : folderId;
        var existing = Channels.FirstOrDefault(c => c.Channel.Id == channelId);
        if (existing != null && string.Equals(existing.Channel.FolderId, normalized, StringComparison.Ordinal))
            return;

        try
        {
            await _services.ApiClient.SetChannelFolderAsync(channelId, normalized);
            await LoadChannelsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Only the user's own, already-sent messages can be edited; pending ones have no server id
    /// yet.
    /// </summary>
    [RelayCommand]
    private void BeginEditMessage(MessageItemViewModel message)
    {
        if (message == null || !message.IsOwn || message.IsPending)
            return;
        _editingMessage = message;
        EditDraft = message.Content;
        ShowEditDialog = true;
    }

    [RelayCommand]
    private void CancelEditMessage()
    {
        ShowEditDialog = false;
        _editingMessage = null;
        EditDraft = string.Empty;
    }

    /// <summary>
    /// Sends the trimmed draft to the DM or channel endpoint and keeps the message's importance.
    /// The server's returned message is applied locally at once, then the dialog closes. With
    /// neither a DM partner nor a channel selected it returns and leaves the dialog open.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmEditMessageAsync()
    {
        if (_editingMessage == null || string.IsNullOrWhiteSpace(EditDraft))
            return;
        try
        {
            Message updated;
            if (IsDmMode && SelectedDmPartner != null)
            {
                updated = await _services.ApiClient.UpdateDmMessageAsync(
                    SelectedDmPartner.UserId,
                    _editingMessage.Id,
                    new UpdateMessageRequest { Content = EditDraft.Trim(), Importance = _editingMessage.Importance });
            }
            else if (SelectedChannelItem != null)
            {
                updated = await _services.ApiClient.UpdateChannelMessageAsync(
                    SelectedChannelItem.Channel.Id,
                    _editingMessage.Id,
                    new UpdateMessageRequest { Content = EditDraft.Trim(), Importance = _editingMessage.Importance });
            }
            else
            {
                return;
            }

            ApplyMessageUpdate(updated);
            CancelEditMessage();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Same rules as editing: own, non-pending messages only. The message is held until confirmed
    /// or cancelled.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteMessage(MessageItemViewModel message)
    {
        if (message == null || !message.IsOwn || message.IsPending)
            return;
        _deletingMessage = message;
        DeleteMessagePrompt = "Delete this message?";
        ShowDeleteMessageDialog = true;
    }

    [RelayCommand]
    private void CancelDeleteMessage()
    {
        ShowDeleteMessageDialog = false;
        _deletingMessage = null;
    }

    /// <summary>
    /// Deletes on the server first; local removal, including thread and reply-count updates, runs
    /// only after the call succeeds. An exception keeps the dialog open and sets ErrorMessage.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteMessageAsync()
    {
        if (_deletingMessage == null)
            return;
        try
        {
            if (IsDmMode && SelectedDmPartner != null)
            {
                await _services.ApiClient.DeleteDmMessageAsync(SelectedDmPartner.UserId, _deletingMessage.Id);
            }
            else if (SelectedChannelItem != null)
            {
                await _services.ApiClient.DeleteChannelMessageAsync(SelectedChannelItem.Channel.Id, _deletingMessage.Id);
            }
            else
            {
                return;
            }

            RemoveMessage(_deletingMessage.Id, _deletingMessage.ParentId);
            CancelDeleteMessage();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Pending messages cannot take reactions. The server returns the full reaction list for the
    /// message, which replaces the local one rather than being merged.
    /// </summary>
    [RelayCommand]
    private async Task ToggleReactionAsync(ReactionToggleArgs? args)
    {
        if (args?.Message == null || string.IsNullOrWhiteSpace(args.Emoji) || args.Message.IsPending)
            return;

        try
        {
            List<MessageReactionSummary> reactions;
            if (IsDmMode && SelectedDmPartner != null)
            {
                reactions = await _services.ApiClient.ToggleDmReactionAsync(
                    SelectedDmPartner.UserId, args.Message.Id, args.Emoji);
            }
            else if (SelectedChannelItem != null)
            {
                reactions = await _services.ApiClient.ToggleChannelReactionAsync(
                    SelectedChannelItem.Channel.Id, args.Message.Id, args.Emoji);
            }
            else
            {
                return;
            }

            ApplyReactions(args.Message.Id, reactions);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Read receipts exist only for channel messages; DM mode, a missing channel or a pending
    /// message returns without a call.
    /// </summary>
    [RelayCommand]
    private async Task ShowReceiptsAsync(MessageItemViewModel? message)
    {
        if (message == null || IsDmMode || SelectedChannelItem == null || message.IsPending)
        {
            return;
        }

        try
        {
            var receipts = await _services.ApiClient.GetChannelMessageReceiptsAsync(
                SelectedChannelItem.Channel.Id, message.Id);
            // An empty list shows a placeholder instead of an empty join.
            var readNames = receipts.ReadBy.Count == 0
                ? "No one yet"
                : string.Join(", ", receipts.ReadBy.Select(u => u.DisplayName));
            var deliveredNames = receipts.DeliveredTo.Count == 0
                ? "—"
                : string.Join(", ", receipts.DeliveredTo.Select(u => u.DisplayName));
            ReceiptsSummary = $"Görüldü: {readNames}\nİletildi: {deliveredNames}";
            ShowReceiptsDialog = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void CloseReceipts()
    {
        ShowReceiptsDialog = false;
    }

    /// <summary>
    /// Toggles mute for an explicit DM or channel item from a list, or else for the current
    /// selection. The server's returned preference sets both Muted and Favorite and is cached in
    /// ChatPreferences. An unrecognised target with nothing selected does nothing.
    /// </summary>
    [RelayCommand]
    private async Task ToggleMuteAsync(object? target = null)
    {
        try
        {
            if (target is DmPartnerItemViewModel dm)
            {
                var next = !dm.IsMuted;
                var pref = await _services.ApiClient.UpdateDmPreferenceAsync(dm.UserId, new UpdateChatPreferenceRequest { Muted = next });
                _services.ChatPreferences.SetDm(dm.UserId, pref);
                dm.IsMuted = pref.Muted;
                dm.IsFavorite = pref.Favorite;
            }
            else if (target is ChannelListItemViewModel channel)
            {
                var next = !channel.IsMuted;
                var pref = await _services.ApiClient.UpdateChannelPreferenceAsync(channel.Channel.Id, new UpdateChatPreferenceRequest { Muted = next });
                _services.ChatPreferences.SetChannel(channel.Channel.Id, pref);
                channel.IsMuted = pref.Muted;
                channel.IsFavorite = pref.Favorite;
            }
            else if (IsDmMode && SelectedDmPartner != null)
            {
                var next = !SelectedDmPartner.IsMuted;
                var pref = await _services.ApiClient.UpdateDmPreferenceAsync(SelectedDmPartner.UserId, new UpdateChatPreferenceRequest { Muted = next });
                _services.ChatPreferences.SetDm(SelectedDmPartner.UserId, pref);
                SelectedDmPartner.IsMuted = pref.Muted;
                SelectedDmPartner.IsFavorite = pref.Favorite;
            }
            else if (SelectedChannelItem != null)
            {
                var next = !SelectedChannelItem.IsMuted;
                var pref = await _services.ApiClient.UpdateChannelPreferenceAsync(SelectedChannelItem.Channel.Id, new UpdateChatPreferenceRequest { Muted = next });
                _services.ChatPreferences.SetChannel(SelectedChannelItem.Channel.Id, pref);
                SelectedChannelItem.IsMuted = pref.Muted;
                SelectedChannelItem.IsFavorite = pref.Favorite;
            }

            // Raised in every case, including when the toggled item was not the selected one.
            OnPropertyChanged(nameof(SelectedIsMuted));
            OnPropertyChanged(nameof(MuteLabel));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}
