/*
 * Manages the chat page's sticker library and sidebar lists, and the switch into a channel.
 * Stickers are uploaded from a picked PNG/WebP file, sent over the chat socket as a placeholder
 * message, or copied from a received message into the user's own stickers, with thumbnails fetched
 * in the background. LoadSidebarAsync fills channels, folder groups, episode chats and DM
 * partners, restoring the previous or initial selection. SelectChannelAsync tears down the current
 * room, loads the latest page of history, marks it read and then joins the new room. Shared state
 * such as Stickers, Channels, Messages and the _initial* ids links these steps, so the call order
 * matters.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using VelteLin.UI.Modules;
using System.Linq;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Net.Http;
using Avalonia.Controls;
using System.Threading;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    /// <summary>
    /// Runs through the items one at a time, skipping any that already have a thumbnail or lack a
    /// FileId. It tries the thumbnail endpoint first; an empty or null result falls back to
    /// downloading the whole file and letting MediaThumbnailLoader build a bitmap. Bitmaps are
    /// assigned on the UI thread, and any exception only skips that item, so one bad sticker never
    /// stops the rest.
    /// </summary>
    private async Task HydrateStickerThumbnailsAsync(IReadOnlyList<StickerItemViewModel> items)
    {
        foreach (var item in items)
        {
            if (item.HasThumbnail || string.IsNullOrWhiteSpace(item.FileId)) continue;
            try
            {
                var bytes = await _services.ApiClient.GetThumbnailAsync(item.FileId);
                if (bytes is null || bytes.Length == 0)
                {
                    var file = await _services.ApiClient.GetFileAsync(item.FileId);
                    var thumb = await MediaThumbnailLoader.LoadBitmapAsync(_services, file, CancellationToken.None);
                    if (thumb is null) continue;
                    await Dispatcher.UIThread.InvokeAsync(() => item.SetThumbnail(thumb));
                    continue;
                }
                // The Bitmap is decoded from the stream within this iteration, so disposing the
                // stream at the end of the loop body happens after decoding.
                await using var stream = new MemoryStream(bytes);
                var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                await Dispatcher.UIThread.InvokeAsync(() => item.SetThumbnail(bitmap));
            }
            catch
            {
            }
        }
    }


    [RelayCommand]
    private async Task UploadStickerAsync()
    {
        // Re-entry guard: a second click while an upload is in progress does nothing.
        if (IsUploadingSticker)
            return;

        // Only the first picked file is used; cancelling the picker yields null and ends the
        // command quietly.
        var picked = (await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            Title = "Upload sticker (PNG or WebP)",
            AllowMultiple = false
        })).FirstOrDefault();

        if (picked is null)
            return;

        // The type check uses only the file name's extension, compared in lower case, so
        // "Face.PNG" passes and a name without an extension gives "" and is rejected.
        var ext = Path.GetExtension(picked.Name ?? string.Empty).ToLowerInvariant();
        if (ext != ".png" && ext != ".webp")
        {
            StickerStatusMessage = "Only PNG or WebP stickers are supported.";
            ErrorMessage = StickerStatusMessage;
            return;
        }

        string? tempPath = null;
        IsUploadingSticker = true;
        ErrorMessage = string.Empty;
        StickerStatusMessage = "Uploading…";
        try
        {
            // The inner block closes both streams before FileInfo reads the length, so the size
            // check sees the fully written temp file.
            await using (var source = await picked.OpenReadAsync(CancellationToken.None))
            {
                // Path.GetFileName drops any directory part of the picked name before it goes into
                // the temp path.
                var safeName = string.IsNullOrWhiteSpace(picked.Name)
                    ? "sticker.png"
                    : Path.GetFileName(picked.Name);
                // The GUID prefix keeps concurrent or repeated uploads of the same name from
                // colliding in the temp folder.
                tempPath = Path.Combine(Path.GetTempPath(), $"sticker-{Guid.NewGuid():N}-{safeName}");
                await using var dest = File.Create(tempPath);
                await source.CopyToAsync(dest);
            }

            var info = new FileInfo(tempPath);
            if (info.Length <= 0)
            {
                StickerStatusMessage = "Could not read the selected image.";
                ErrorMessage = StickerStatusMessage;
                return;
            }
            // The limit is 1,048,576 bytes: a 1,048,576-byte file is accepted and 1,048,577 is
            // rejected before any network call.
            if (info.Length > 1024 * 1024)
            {
                StickerStatusMessage = "Sticker must be 1 MB or smaller.";
                ErrorMessage = StickerStatusMessage;
                return;
            }

            var sticker = await _services.ApiClient.UploadStickerAsync(tempPath);
            var item = new StickerItemViewModel(sticker);
            // The new sticker goes to the front of the list, and the loaded flag is set so a later
            // lazy load does not treat the list as empty.
            Stickers.Insert(0, item);
            _stickersLoaded = true;
            OnPropertyChanged(nameof(HasStickers));
            // Messages showing this sticker must now report it as owned.
            RefreshOwnedStickerFlagsOnMessages();
            // Switches the composer from the emoji picker to the sticker picker so the new sticker
            // is visible straight away.
            ShowComposerEmojiPicker = false;
            ShowComposerStickerPicker = true;
            OnPropertyChanged(nameof(ShowComposerPicker));
            StickerStatusMessage = "Sticker added — click it to send.";
            // The thumbnail is fetched in the background; the command returns without waiting for
            // it.
            _ = HydrateStickerThumbnailsAsync([item]);
        }
        catch (HttpRequestException httpEx)
        {
            var msg = string.IsNullOrWhiteSpace(httpEx.Message) ? "Upload failed" : httpEx.Message;
            // A 404 replaces the server's message with a hint that the backend has no stickers
            // API.
            if (httpEx.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                msg = "Stickers API not found on this server. Point the app at a backend that includes stickers " +
                      "(e.g. local :8000), or deploy the latest backend.";
            }

            StickerStatusMessage = msg;
            ErrorMessage = msg;
        }
        catch (Exception ex)
        {
            StickerStatusMessage = ex.Message;
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on every path, including the early size returns, so the busy flag is always
            // cleared and the temp copy removed; a failed delete is ignored.
            IsUploadingSticker = false;
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { }
            }
        }
    }

    [RelayCommand]
    private async Task SendStickerAsync(StickerItemViewModel? sticker)
    {
        // Nothing is sent without a file id, while the composer is hidden, or when the socket is
        // missing or disconnected.
        if (sticker is null || string.IsNullOrWhiteSpace(sticker.FileId))
            return;
        if (!ShowMessageComposer)
            return;
        if (_webSocket is null || !_webSocket.IsConnected)
        {
            ErrorMessage = "Not connected to chat";
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            var me = _services.AuthService.CurrentUser?.DisplayName ?? "You";
            // With the thread panel open the sticker is a reply to the thread root; otherwise
            // replyToForThread is null and it goes to the main timeline.
            var replyToForThread = ShowThreadPanel ? ThreadRoot?.Id : null;
            // A pending message is shown locally before the socket send, so the sticker appears
            // immediately; its text is empty and its kind is "sticker".
            var pending = MessageItemViewModel.CreatePending(
                string.Empty, me, replyToForThread, sticker.FileId, sticker.Name, SelectedImportance, "sticker");
            ApplyOwnedStickerState(pending);
            if (!string.IsNullOrWhiteSpace(replyToForThread))
            {
                // Thread replies go only into ThreadMessages; the main list is regrouped and
                // scrolled only for timeline messages.
                ThreadMessages.Add(pending);
            }
            else
            {
                Messages.Add(pending);
                ApplyMessageGrouping();
                ScrollToEndRequested?.Invoke();
            }
            _ = HydrateMessageFilePreviewsAsync([pending]);

            // The send carries the same file id, reply target and importance as the pending item;
            // if it throws, the picker stays open and the error is shown.
            await _webSocket.SendMessageAsync(
                string.Empty, sticker.FileId, replyToForThread, SelectedImportance, "sticker");
            ShowComposerStickerPicker = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task AddMessageToStickersAsync(MessageItemViewModel? message)
    {
        // Only sticker messages with a file that is not already in the user's set qualify;
        // anything else is ignored.
        if (message is null || string.IsNullOrWhiteSpace(message.FileId) || !message.IsSticker || message.IsInMyStickers)
            return;

        try
        {
            ErrorMessage = string.Empty;
            var sticker = await _services.ApiClient.AddStickerFromFileAsync(message.FileId);
            // The server may return a sticker already in the local list, so it is added only when
            // no item has the same FileId, which avoids duplicates.
            if (Stickers.All(s => s.FileId != sticker.FileId))
            {
                var item = new StickerItemViewModel(sticker);
                Stickers.Insert(0, item);
                OnPropertyChanged(nameof(HasStickers));
                _ = HydrateStickerThumbnailsAsync([item]);
            }

            // The owned flags are refreshed even when nothing was inserted, so the message stops
            // offering the add action.
            _stickersLoaded = true;
            RefreshOwnedStickerFlagsOnMessages();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    // ── Markdown toolbar helpers ──────────────────────────────────────────────

    private string WrapSelectionMarkdown(string wrapper)
    {
        // Example: a draft of "  hi " with wrapper "**" returns "**hi**"; an empty or blank draft
        // returns "****".
        var draft = MessageDraft ?? string.Empty;
        // We can't know the caret position from the view-model; insert the wrapper pair
        // around whatever is in the field.
        if (string.IsNullOrWhiteSpace(draft))
            return wrapper + wrapper;
        return wrapper + draft.Trim() + wrapper;
    }

    // ── Data loading ─────────────────────────────────────────────────────────

    private async Task LoadMentionUsersAsync()
    {
        try
        {
            // Users are listed for the active department; when _allowedMentionIds is set, only
            // users whose Id is in it remain as mention candidates.
            var users = await _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
            _mentionUsers = _allowedMentionIds is null
                ? users
                : users.Where(u => _allowedMentionIds.Contains(u.Id)).ToList();
        }
        catch
        {
            // On failure mentions fall back to an empty list rather than keeping stale users.
            _mentionUsers = new List<UserSummary>();
        }
    }

    /// <summary>
    /// Channels load before episode chats on purpose: LoadChannelsAsync leaves SelectedChannelItem
    /// null when the initial channel id is not a regular channel, and LoadEpisodeChatsAsync then
    /// selects the matching episode chat. DM partners load last and the DM selection is synced
    /// afterward.
    /// </summary>
    private async Task LoadSidebarAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            await LoadChannelsAsync();
            await LoadEpisodeChatsAsync();
            await LoadDmPartnersAsync();
            SyncDmPartnerSelection();
        }
        catch (Exception ex)
        {
            // An exception from channel or folder listing stops the remaining loads; the finally
            // block still clears IsLoading and refreshes every visibility property.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(ShowSelectChannel));
            OnPropertyChanged(nameof(ShowSelectDm));
            OnPropertyChanged(nameof(ShowEmptyChannelList));
            OnPropertyChanged(nameof(ShowEmptyDmList));
            OnPropertyChanged(nameof(ShowEmptyEpisodeList));
            OnPropertyChanged(nameof(HasEpisodeChats));
            OnPropertyChanged(nameof(CanOpenStream));
        }
    }

    private async Task LoadEpisodeChatsAsync()
    {
        // The selected project id is captured before the list is cleared, so the selection
        // survives the reload.
        var previousProjectId = EpisodeChats.FirstOrDefault(e => e.IsSelected)?.Project.Id;

        // Old items release their avatars before being dropped.
        foreach (var item in EpisodeChats)
            item.DisposeAvatar();
        EpisodeChats.Clear();

        try
        {
            // Both requests run at once, and .Result is read only after WhenAll has finished them.
            var projectsTask = _services.ApiClient.ListProjectsAsync(_services.DepartmentContext.ActiveDepartmentId);
            var mapTask = _services.ApiClient.GetProjectChatMapAsync();
            await Task.WhenAll(projectsTask, mapTask);

            var projects = projectsTask.Result;
            var map = mapTask.Result;

            // Passive projects are hidden; the rest are ordered by season, then episode, then
            // name, e.g. S1E2 comes before S1E10 and S2E1.
            var ordered = projects
                .Where(p => !p.IsPassive)
                .OrderBy(p => p.SeasonNumber)
                .ThenBy(p => p.EpisodeNumber)
                .ThenBy(p => p.Name);

            foreach (var project in ordered)
            {
                // A project without a mapped channel keeps a null ChannelId and shows 0 unread.
                map.TryGetValue(project.Id, out var channelId);
                var unread = string.IsNullOrWhiteSpace(channelId)
                    ? 0
                    : _services.UnreadStore.GetChannel(channelId);
                var item = new EpisodeChatItemViewModel(project, channelId, unread);
                EpisodeChats.Add(item);
                // Avatar loading is started but not awaited.
                item.LoadAvatarAsync(_services);
            }
        }
        catch
        {
            // Project chat map is optional.
        }

        if (!string.IsNullOrWhiteSpace(previousProjectId))
        {
            var restored = EpisodeChats.FirstOrDefault(e => e.Project.Id == previousProjectId);
            if (restored is not null)
                restored.IsSelected = true;
        }

        // The initial channel is opened as an episode chat only if no regular channel was selected
        // and the page is not in DM mode.
        if (!string.IsNullOrWhiteSpace(_initialChannelId)
            && SelectedChannelItem is null
            && !IsDmMode)
        {
            var fromMap = EpisodeChats.FirstOrDefault(e =>
                string.Equals(e.ChannelId, _initialChannelId, StringComparison.Ordinal));
            if (fromMap is not null)
                await SelectEpisodeChatAsync(fromMap);
        }

        OnPropertyChanged(nameof(HasEpisodeChats));
        OnPropertyChanged(nameof(ShowEmptyEpisodeList));
    }

    private async Task LoadChannelsAsync()
    {
        try
        {
            var prefs = await _services.ApiClient.GetChannelPreferencesAsync();
            _services.ChatPreferences.ReplaceChannels(prefs);
        }
        catch
        {
            // Preferences are optional.
        }

        // Unlike preferences, folder and channel listing failures propagate to LoadSidebarAsync.
        var folders = await _services.ApiClient.ListChannelFoldersAsync();
        var channels = await _services.ApiClient.ListChannelsAsync(_services.DepartmentContext.ActiveDepartmentId);
        // Before the first selection this falls back to _initialChannelId, so the initial channel
        // is chosen when it is among the regular channels.
        var previousId = SelectedChannelItem?.Channel.Id ?? _initialChannelId;

        ChannelFolders.Clear();
        foreach (var folder in folders.OrderBy(f => f.SortOrder).ThenBy(f => f.Name))
            ChannelFolders.Add(folder);

        Channels.Clear();
        // Each item takes its unread count and muted/favorite state from the local stores at build
        // time.
        foreach (var channel in channels.OrderBy(c => c.Name))
        {
            var pref = _services.ChatPreferences.GetChannel(channel.Id);
            var unread = _services.UnreadStore.GetChannel(channel.Id);
            Channels.Add(new ChannelListItemViewModel(
                channel,
                unread,
                pref.Muted,
                pref.Favorite));
        }

        RebuildChannelGroups();

        if (!string.IsNullOrWhiteSpace(previousId))
            SelectedChannelItem = Channels.FirstOrDefault(c => c.Channel.Id == previousId);

        // True when an initial channel was requested but is not a regular channel; auto-selecting
        // the first channel is then skipped so the episode chat lookup can claim it.
        var initialChannelMissing = !string.IsNullOrWhiteSpace(_initialChannelId)
            && SelectedChannelItem is null
            && !Channels.Any(c => string.Equals(c.Channel.Id, _initialChannelId, StringComparison.Ordinal));

        if (!IsDmMode && SelectedChannelItem is null && Channels.Count > 0 && !initialChannelMissing)
            SelectedChannelItem = Channels[0];
    }

    private void RebuildChannelGroups()
    {
        // Inside every group favorites come first, then channels sorted by name.
        static IOrderedEnumerable<ChannelListItemViewModel> OrderChannels(IEnumerable<ChannelListItemViewModel> source) =>
            source
                .OrderByDescending(c => c.IsFavorite)
                .ThenBy(c => c.Name);

        ChannelGroups.Clear();

        foreach (var folder in ChannelFolders.OrderBy(f => f.SortOrder).ThenBy(f => f.Name))
        {
            var group = new ChannelFolderGroupViewModel(folder.Id, folder.Name);
            foreach (var item in OrderChannels(Channels.Where(c => c.Channel.FolderId == folder.Id)))
                group.Channels.Add(item);
            ChannelGroups.Add(group);
        }

        // The catch-all "Channels" group is always appended last, even when empty, and holds
        // channels with a blank FolderId; a channel whose FolderId matches no loaded folder
        // appears in no group.
        var ungrouped = new ChannelFolderGroupViewModel(null, "Channels");
        foreach (var item in OrderChannels(Channels.Where(c => string.IsNullOrWhiteSpace(c.Channel.FolderId))))
            ungrouped.Channels.Add(item);
        ChannelGroups.Add(ungrouped);
    }

    private async Task LoadDmPartnersAsync()
    {
        try
        {
            var prefs = await _services.ApiClient.GetDmPreferencesAsync();
            _services.ChatPreferences.ReplaceDms(prefs);
        }
        catch
        {
            // Preferences are optional.
        }

        // Unlike the preferences, a failure here is reported in ErrorMessage and stops the DM
        // load, leaving the current partner list untouched.
        List<string> partnerIds;
        try
        {
            partnerIds = await _services.ApiClient.GetDmPartnersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        var directory = await LoadDmDirectoryAsync(forceRefresh: true);
        var byId = directory.ToDictionary(u => u.Id, u => u);

        foreach (var partner in DmPartners)
            partner.DisposeAvatar();
        DmPartners.Clear();
        foreach (var id in partnerIds)
        {
            // A partner missing from the directory still appears, shown by its raw id and without
            // an avatar path.
            byId.TryGetValue(id, out var user);
            var unread = _services.UnreadStore.GetDm(id);
            var name = user?.DisplayName ?? id;
            var pref = _services.ChatPreferences.GetDm(id);
            DmPartners.Add(new DmPartnerItemViewModel(
                id,
                name,
                unread,
                pref.Muted,
                pref.Favorite,
                user?.AvatarPath));
        }

        // The list is filled first and then re-sorted in place, favorites before others and then
        // by display name.
        var orderedDmPartners = DmPartners
            .OrderByDescending(p => p.IsFavorite)
            .ThenBy(p => p.DisplayName)
            .ToList();
        DmPartners.Clear();
        foreach (var partner in orderedDmPartners)
            DmPartners.Add(partner);

        // An initial DM target is selected even if it is not yet a partner: a new item with zero
        // unread and no mute or favorite is built and put at the top.
        if (!string.IsNullOrWhiteSpace(_initialDmPartnerId))
        {
            byId.TryGetValue(_initialDmPartnerId, out var user);
            SelectedDmPartner = DmPartners.FirstOrDefault(p => p.UserId == _initialDmPartnerId)
                ?? new DmPartnerItemViewModel(
                    _initialDmPartnerId,
                    user?.DisplayName ?? _initialDmPartnerId,
                    0,
                    false,
                    false,
                    user?.AvatarPath);
            if (DmPartners.All(p => p.UserId != _initialDmPartnerId))
                DmPartners.Insert(0, SelectedDmPartner);
        }

        // In DM mode with nothing selected, the first partner in sorted order becomes the
        // selection.
        if (IsDmMode && SelectedDmPartner is null && DmPartners.Count > 0)
            SelectedDmPartner = DmPartners[0];

        // Avatars load in the background from a snapshot of the list, so later changes to
        // DmPartners do not affect that loop.
        _ = LoadDmAvatarsAsync(DmPartners.ToList());
    }

    private async Task LoadDmAvatarsAsync(IReadOnlyList<DmPartnerItemViewModel> partners)
    {
        // Only partners with an avatar path are fetched, with at most four downloads running at
        // once; the semaphore is disposed only after all of them complete.
        using var gate = new SemaphoreSlim(4);
        var tasks = from partner in partners
            where !string.IsNullOrWhiteSpace(partner.AvatarPath)
            select LoadDmPartnerAvatarAsync(partner, gate);
        await Task.WhenAll(tasks);
    }

    private async Task LoadDmPartnerAvatarAsync(DmPartnerItemViewModel partner, SemaphoreSlim gate)
    {
        // The permit is taken before the try, so the finally releases exactly the one acquired
        // here.
        await gate.WaitAsync();
        try
        {
            var bytes = await _services.ApiClient.DownloadFileAsync(partner.AvatarPath!);
            if (bytes.Length == 0)
                return;

            // The bitmap is decoded on the UI thread and assigned in a second UI-thread call.
            var bitmap = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                using var stream = new MemoryStream(bytes);
                return new Avalonia.Media.Imaging.Bitmap(stream);
            });
            await Dispatcher.UIThread.InvokeAsync(() => partner.SetAvatarImage(bitmap));
        }
        catch
        {
            // Keep generated label when profile picture is unavailable.
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The old room is closed and pending attachments and preview work are cancelled before any
    /// state is reset, so events and previews from the previous channel do not leak into the new
    /// one.
    /// </summary>
    private async Task SelectChannelAsync(Channel channel)
    {
        await DisconnectWebSocketAsync();
        ClearPendingAttachments();
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();

        Messages.Clear();
        TypingIndicator = string.Empty;
        _hasMoreMessages = true;
        _isTypingSent = false;
        IsLoadingMessages = true;
        ErrorMessage = string.Empty;
        _services.UserEvents.ActiveChannelId = channel.Id;
        _services.UserEvents.ActiveDmPartnerId = null;

        OnPropertyChanged(nameof(CanLoadOlder));

        try
        {
            // Loads the newest 50 messages; the last argument is true only when the threads tab is
            // active.
            var messages = await _services.ApiClient.ListMessagesAsync(channel.Id, 50, null, null, ConversationTab == "threads");
            var me = _services.AuthService.CurrentUser?.Id;
            // Messages are added oldest first, and items rejected by the timeline filter are left
            // out.
            foreach (var item in messages.OrderBy(m => m.CreatedAt).Select(m => MessageItemViewModel.FromMessage(m, me)))
            {
                if (!PassesTimelineFilter(item))
                    continue;
                ApplyOwnedStickerState(item);
                Messages.Add(item);
            }
            ApplyMessageGrouping();
            RebuildThreadRootMessages();
            _ = HydrateMessageFilePreviewsAsync(Messages);
            _ = EnsureStickersLoadedAsync();
            // A full page of 50 means older messages may exist, e.g. 50 returned enables loading
            // older, 49 does not.
            _hasMoreMessages = messages.Count >= 50;
            OnPropertyChanged(nameof(CanLoadOlder));
            OnPropertyChanged(nameof(ComposerPlaceholder));
            OnPropertyChanged(nameof(ConversationTargetName));
            ScrollToEndRequested?.Invoke();
            // The local unread count is cleared only after the server accepts the read mark;
            // failures are ignored so the channel still opens.
            try
            {
                await _services.ApiClient.MarkChannelReadAsync(channel.Id);
                _services.UnreadStore.ClearChannel(channel.Id);
            }
            catch
            {
            }
            // The room is joined after history is loaded, and shared files are fetched only on the
            // files tab.
            await ConnectRoomAsync(ChatRoomKind.Channel, channel.Id);
            if (ConversationTab == "files")
                await LoadSharedFilesAsync();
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
}
