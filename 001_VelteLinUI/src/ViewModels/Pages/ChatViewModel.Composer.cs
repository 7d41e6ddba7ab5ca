/*
 * Runs the chat composer and the commands around the message pane, all on the shared ChatViewModel
 * state: finding users and starting DMs, completing mentions, opening threads and replying in
 * them, paging older history, switching tabs, sending text and file messages, staging attachments,
 * downloading and previewing files, and the emoji and sticker pickers. Each method picks the DM or
 * channel endpoint itself, using IsDmMode with SelectedDmPartner first and then
 * SelectedChannelItem. Sends add a pending item to Messages or ThreadMessages, then call
 * _webSocket, and remove the item again if the send throws. File previews and stickers load in
 * tasks that are started but not awaited, controlled by _previewCts and the _stickersLoaded and
 * IsLoadingStickers flags. Most failures end up as the exception message in ErrorMessage rather
 * than being rethrown.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel
{
    /// <summary>
    /// Rebuilds DmUserSuggestions from the directory for the current query. It keeps at most 8
    /// users, leaves out the signed-in user, and matches display name or email without regard to
    /// case. Because the list is cleared first, a blank query leaves it empty.
    /// </summary>
    [RelayCommand]
    private async Task SearchDmUsersAsync()
    {
        DmUserSuggestions.Clear();
        // A query of only whitespace returns before the directory is loaded.
        if (NewDmUserQuery.Trim().Length < 1) return;
        try
        {
            var directory = await LoadDmDirectoryAsync();
            var me = _services.AuthService.CurrentUser?.Id;
            var q = NewDmUserQuery.Trim();
            // For example, query "an" matches a user named "Anna" by display name, or a user whose
            // email contains "AN" in any case.
            foreach (var u in directory.Where(u => u.Id != me)
                .Where(u => u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                            u.Email.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(8))
                DmUserSuggestions.Add(u);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Switches to DM mode, closes the new-DM bar and selects the partner for this user. Partners
    /// are matched by user id, so picking the same user twice reuses the first entry.
    /// </summary>
    [RelayCommand]
    private async Task StartDmWithUserAsync(UserSummary? user)
    {
        if (user is null) return;
        IsDmMode = true;
        ShowNewDmBar = false;
        NewDmUserQuery = string.Empty;
        DmUserSuggestions.Clear();

        var existing = DmPartners.FirstOrDefault(p => p.UserId == user.Id);
        if (existing is null)
        {
            // A new partner goes to index 0 so it shows first, and its avatar loads in the
            // background without being awaited.
            existing = new DmPartnerItemViewModel(user.Id, user.DisplayName, 0, false, false, user.AvatarPath);
            DmPartners.Insert(0, existing);
            _ = LoadDmAvatarsAsync([existing]);
        }
        SelectDmPartner(existing);
        // There is no other awaited work here; awaiting a completed task just keeps the async Task
        // signature.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void InsertMention(UserSummary? user)
    {
        if (user is null) return;
        if (!MentionPattern.Match(MessageDraft).Success)
            MessageDraft = MessageDraft.TrimEnd() + " @" + user.DisplayName + " ";
        else
        {
            var at = MessageDraft.LastIndexOf('@');
            // When no '@' is found the draft stays as it is, but the suggestion list still closes.
            if (at >= 0)
                MessageDraft = MessageDraft[..at] + "@" + user.DisplayName + " ";
        }
        ShowMentionSuggestions = false;
        MentionSuggestions.Clear();
    }

    /// <summary>
    /// Opens the thread panel for a message and loads up to 100 replies through parentId, from the
    /// DM or channel endpoint. Pending messages cannot be opened as threads.
    /// </summary>
    [RelayCommand]
    private async Task OpenThreadAsync(MessageItemViewModel? message)
    {
        if (message is null || message.IsPending) return;
        ThreadRoot = message;
        ShowThreadPanel = true;
        // This must run after ThreadRoot is set so the root's entry in Messages is marked as open.
        SyncThreadOpenFlags();
        ThreadMessages.Clear();
        ThreadDraft = string.Empty;
        IsLoadingThread = true;
        try
        {
            List<Core.Models.Message> list;
            if (IsDmMode && SelectedDmPartner is not null)
            {
                list = await _services.ApiClient.ListDmMessagesAsync(
                    SelectedDmPartner.UserId, limit: 100, parentId: message.Id);
            }
            else if (SelectedChannelItem is not null)
            {
                list = await _services.ApiClient.ListMessagesAsync(
                    SelectedChannelItem.Channel.Id, limit: 100, parentId: message.Id);
            }
            else
                return;

            var me = _services.AuthService.CurrentUser?.Id;
            // Replies are sorted oldest first, whatever order the server returns.
            foreach (var m in list.OrderBy(x => x.CreatedAt))
            {
                var item = MessageItemViewModel.FromMessage(m, me);
                ApplyOwnedStickerState(item);
                ThreadMessages.Add(item);
            }
            // The root is added so its own attachment also gets a preview. The null check covers
            // ThreadRoot being cleared, for example by CloseThread, while the request was awaited.
            var toHydrate = ThreadRoot is null
                ? ThreadMessages
                : ThreadMessages.Prepend(ThreadRoot);
            // Neither task is awaited, so replies appear before their previews and stickers finish
            // loading.
            _ = HydrateMessageFilePreviewsAsync(toHydrate);
            _ = EnsureStickersLoadedAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingThread = false;
        }
    }

    [RelayCommand]
    private void CloseThread()
    {
        ShowThreadPanel = false;
        ThreadRoot = null;
        SyncThreadOpenFlags();
        ThreadMessages.Clear();
        ThreadDraft = string.Empty;
    }

    private void SyncThreadOpenFlags()
    {
        // Only the message whose Id equals the open root is flagged; with no root, every flag is
        // cleared. Only Messages is scanned, not ThreadMessages.
        var openId = ThreadRoot?.Id;
        foreach (var m in Messages)
            m.IsThreadOpen = openId is not null && m.Id == openId;
    }

    [RelayCommand]
    private async Task SendThreadReplyAsync()
    {
        // A reply needs a socket, an open thread and a draft that is not blank.
        if (_webSocket is null || ThreadRoot is null || string.IsNullOrWhiteSpace(ThreadDraft)) return;
        var content = ThreadDraft.Trim();
        // The draft is cleared before the send and is not restored if the send fails.
        ThreadDraft = string.Empty;
        var pending = MessageItemViewModel.CreatePending(content,
            _services.AuthService.CurrentUser?.DisplayName ?? "You", ThreadRoot.Id,
            kind: "text", importance: SelectedImportance);
        ThreadMessages.Add(pending);
        try
        {
            // ReplyCount rises when the room echoes the reply back (OnMessageReceived). On failure
            // the optimistic pending reply is removed again.
            await _webSocket.SendMessageAsync(content, null, ThreadRoot.Id, SelectedImportance);
        }
        catch (Exception ex)
        {
            ThreadMessages.Remove(pending);
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Pages in older history. The oldest non-pending message is the "before" cursor and 50
    /// messages are requested. Ids already shown are dropped, and the rest are filtered with
    /// PassesTimelineFilter and inserted at the front in time order.
    /// </summary>
    [RelayCommand]
    private async Task LoadOlderMessagesAsync()
    {
        // An empty timeline has no cursor to page from, so it returns here, as it does when paging
        // is exhausted or already running.
        if (!_hasMoreMessages || IsLoadingOlder || Messages.Count == 0) return;
        var oldest = Messages.Where(m => !m.IsPending).OrderBy(m => m.CreatedAt).FirstOrDefault();
        if (oldest is null) return;

        IsLoadingOlder = true;
        ErrorMessage = string.Empty;
        try
        {
            List<Core.Models.Message> list;
            const int pageSize = 50;
            if (IsDmMode && SelectedDmPartner is not null)
            {
                list = await _services.ApiClient.ListDmMessagesAsync(
                    SelectedDmPartner.UserId, limit: pageSize, before: oldest.Id);
            }
            else if (SelectedChannelItem is not null)
            {
                // In channels, the threads tab asks for thread roots only, so the paged results
                // match that tab.
                list = await _services.ApiClient.ListMessagesAsync(
                    SelectedChannelItem.Channel.Id, limit: pageSize, before: oldest.Id,
                    threadRootsOnly: ConversationTab == "threads");
            }
            else return;

            // An empty page means history is exhausted; CanLoadOlder is raised so bindings read it
            // again.
            if (list.Count == 0)
            {
                _hasMoreMessages = false;
                OnPropertyChanged(nameof(CanLoadOlder));
                return;
            }

            var me = _services.AuthService.CurrentUser?.Id;
            // Ids already present are skipped, so messages that arrived live and overlap the page
            // are not added twice.
            var existingIds = Messages.Select(m => m.Id).ToHashSet();
            var olderItems = list.Where(m => !existingIds.Contains(m.Id))
                .OrderBy(m => m.CreatedAt)
                .Select(m => MessageItemViewModel.FromMessage(m, me))
                .Where(PassesTimelineFilter)
                .ToList();
            foreach (var item in olderItems)
                ApplyOwnedStickerState(item);
            // Putting item i at index i keeps ascending order. For example, [A,B,C] go to indices
            // 0, 1 and 2, all before the message that used to be first.
            for (var i = 0; i < olderItems.Count; i++)
                Messages.Insert(i, olderItems[i]);
            ApplyMessageGrouping();
            _ = HydrateMessageFilePreviewsAsync(olderItems);
            _ = EnsureStickersLoadedAsync();

            // This uses the raw page count, before duplicates and filtered items are removed. A
            // page of 30 out of 50 ends paging; a full page keeps it on until an empty page
            // arrives.
            if (list.Count < pageSize)
                _hasMoreMessages = false;
            OnPropertyChanged(nameof(CanLoadOlder));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingOlder = false;
        }
    }

    [RelayCommand]
    private async Task SetConversationTabAsync(string? tab)
    {
        // Any unknown or null tab becomes "stream".
        ConversationTab = tab is "stream" or "threads" or "mentions" or "files"
            ? tab
            : "stream";
        NotifyConversationPaneVisibility();
        // The files tab loads shared files. In channel mode the other three tabs reload the
        // channel through SelectChannelAsync; in DM mode they trigger no reload.
        if (ConversationTab == "files" && HasChatSelection)
        {
            await LoadSharedFilesAsync();
            return;
        }
        if (!IsDmMode && SelectedChannelItem is not null &&
            ConversationTab is "stream" or "threads" or "mentions")
            await SelectChannelAsync(SelectedChannelItem.Channel);
    }

    /// <summary>
    /// Sends the draft. Text alone becomes one pending item and one socket send. Attachments are
    /// each uploaded and then sent as a separate message that carries the file id.
    /// </summary>
    [RelayCommand]
    private async Task SendMessageAsync()
    {
        // While IsSendingAttachments is true, a second send is blocked until the uploads finish.
        if (_webSocket is null || IsSendingAttachments || !CanWriteToSelectedChat) return;
        var content = MessageDraft.Trim();
        var attachmentsToSend = PendingAttachments.ToList();
        if (string.IsNullOrWhiteSpace(content) && attachmentsToSend.Count == 0) return;

        // The draft is cleared before sending and is not put back if the send fails.
        MessageDraft = string.Empty;
        ShowMentionSuggestions = false;
        _isTypingSent = false;
        var importance = SelectedImportance;
        var senderName = _services.AuthService.CurrentUser?.DisplayName ?? "You";

        if (attachmentsToSend.Count == 0)
        {
            var pending = MessageItemViewModel.CreatePending(content, senderName, importance: importance, kind: "text");
            Messages.Add(pending);
            ApplyMessageGrouping();
            ScrollToEndRequested?.Invoke();
            try
            {
                await _webSocket.SendMessageAsync(content, null, null, importance);
                // The typing stop is sent only after the message send succeeds; if the send
                // throws, the pending item is removed instead.
                await _webSocket.SendTypingAsync(false);
            }
            catch (Exception ex)
            {
                Messages.Remove(pending);
                ApplyMessageGrouping();
                ErrorMessage = ex.Message;
            }
            return;
        }

        IsSendingAttachments = true;
        ErrorMessage = string.Empty;
        // The batch works from the copy taken above, so files staged during the upload do not join
        // this batch.
        PendingAttachments.Clear();
        OnPropertyChanged(nameof(HasPendingAttachments));

        // Uploads are tied to the chat: the channel id outside DM mode, the partner's user id in
        // DM mode, and null for the other.
        var channelId = IsDmMode ? null : SelectedChannelItem?.Channel.Id;
        var dmId = IsDmMode ? SelectedDmPartner?.UserId : null;
        var captionUsed = false;

        try
        {
            foreach (var attachment in attachmentsToSend)
            {
                MessageItemViewModel? addedPending = null;
                try
                {
                    var file = await _services.ApiClient.UploadFileAsync(
                        attachment.LocalPath,
                        channelId: channelId,
                        dmWithUserId: dmId);

                    // The trimmed draft becomes the caption of the first file that uploads
                    // successfully; later files get a generated caption. For example, draft "see
                    // these" with a.png and b.pdf sends a.png as "see these" and b.pdf as "Shared
                    // a file: b.pdf".
                    var caption = captionUsed || string.IsNullOrWhiteSpace(content)
                        ? $"Shared a file: {file.Name}"
                        : content;
                    captionUsed = true;

                    var pending = MessageItemViewModel.CreatePending(
                        caption, senderName, fileId: file.Id, fileName: file.Name, importance: importance,
                        kind: "text");
                    Messages.Add(pending);
                    addedPending = pending;
                    ApplyMessageGrouping();
                    _ = HydrateMessageFilePreviewsAsync([pending]);
                    ScrollToEndRequested?.Invoke();

                    await _webSocket.SendMessageAsync(caption, file.Id, null, importance);
                }
                catch (Exception ex)
                {
                    // Each file has its own catch, so one failure does not stop the rest, and
                    // ErrorMessage keeps the message of the last failure.
                    if (addedPending is not null)
                    {
                        Messages.Remove(addedPending);
                        ApplyMessageGrouping();
                    }
                    ErrorMessage = ex.Message;
                }
                finally
                {
                    // Cleanup is called on every attachment, whether it succeeded or failed.
                    attachment.Cleanup();
                }
            }
            // This call is outside the per-file catch, so an error here leaves the command after
            // the finally resets IsSendingAttachments.
            await _webSocket.SendTypingAsync(false);
        }
        finally
        {
            IsSendingAttachments = false;
        }
    }

    [RelayCommand]
    private async Task AttachAndSendAsync()
    {
        // Does nothing while the composer is hidden or when no files are picked; multiple
        // selection is allowed.
        if (!ShowMessageComposer)
            return;

        var picked = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest { AllowMultiple = true });
        if (picked.Count == 0) return;
        await StagePickedFilesAsync(picked);
    }

    /// <summary>
    /// Stages files as PendingAttachments without uploading them; the upload happens in
    /// SendMessageAsync. A file with an existing local path is used where it is. Any other file is
    /// copied to a temporary file, and ownsTemp marks the copy as belonging to the attachment.
    /// </summary>
    public async Task StagePickedFilesAsync(IReadOnlyList<PickedFile> files)
    {
        if (files.Count == 0 || !ShowMessageComposer) return;
        ErrorMessage = string.Empty;
        IsDragOver = false;

        foreach (var file in files)
        {
            try
            {
                string localPath;
                var ownsTemp = false;
                if (!string.IsNullOrWhiteSpace(file.LocalPath) && File.Exists(file.LocalPath))
                {
                    localPath = file.LocalPath!;
                }
                else
                {
                    // Both streams are disposed at the end of this block, so the copy is closed
                    // before it is staged.
                    await using var stream = await file.OpenReadAsync(CancellationToken.None);
                    localPath = Path.Combine(
                        Path.GetTempPath(),
                        $"chat-stage-{Guid.NewGuid():N}-{file.Name}");
                    await using var temp = File.Create(localPath);
                    await stream.CopyToAsync(temp);
                    ownsTemp = true;
                }

                PendingAttachments.Add(new PendingChatAttachmentViewModel(file.Name, localPath, ownsTemp));
            }
            catch (Exception ex)
            {
                // A file that fails is skipped and the remaining files are still staged.
                ErrorMessage = ex.Message;
            }
        }

        OnPropertyChanged(nameof(HasPendingAttachments));
    }

    [RelayCommand]
    private void RemovePendingAttachment(PendingChatAttachmentViewModel? attachment)
    {
        if (attachment is null) return;
        // Cleanup runs only if the item was really in the list, so removing an unknown or already
        // removed attachment does nothing.
        if (PendingAttachments.Remove(attachment))
        {
            attachment.Cleanup();
            OnPropertyChanged(nameof(HasPendingAttachments));
        }
    }

    private void ClearPendingAttachments()
    {
        // Loops over a copy so the list can be cleared after each item has been cleaned up.
        foreach (var item in PendingAttachments.ToList())
            item.Cleanup();
        PendingAttachments.Clear();
        OnPropertyChanged(nameof(HasPendingAttachments));
    }

    [RelayCommand]
    private async Task DownloadMessageFileAsync(MessageItemViewModel? message)
    {
        if (message is null || string.IsNullOrWhiteSpace(message.FileId)) return;
        ErrorMessage = string.Empty;
        try
        {
            var fileName = message.FileDisplayName;
            // When the stored name is blank or equals the fixed placeholder checked here, the file
            // metadata is fetched to get a real name. Errors from that lookup are ignored, and
            // FileDisplayName stays as the suggested name.
            if (string.IsNullOrWhiteSpace(message.FileName) || message.FileName == "Dosya")
            {
                try
                {
                    var meta = await _services.ApiClient.GetFileAsync(message.FileId);
                    if (!string.IsNullOrWhiteSpace(meta.Name))
                    {
                        message.FileName = meta.Name;
                        fileName = meta.Name;
                    }
                }
                catch { }
            }

            var saveFile = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest { SuggestedFileName = fileName });
            // A cancelled dialog, or a target with no write delegate, returns before anything is
            // downloaded.
            if (saveFile?.OpenWriteAsync is null) return;

            // The whole file is read into memory as bytes before it is written out.
            var bytes = await _services.ApiClient.DownloadFileAsync(message.FileId);
            await using var stream = await saveFile.OpenWriteAsync(CancellationToken.None);
            await stream.WriteAsync(bytes);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenMessageMediaPreview(MessageItemViewModel? message)
    {
        // Without loaded File metadata but with a FileId, the id goes to _openAsset, and nothing
        // happens if that is null.
        if (message?.File is null || string.IsNullOrWhiteSpace(message.FileId))
        {
            if (!string.IsNullOrWhiteSpace(message?.FileId))
                _openAsset?.Invoke(message.FileId);
            return;
        }

        // The viewer gets every distinct image or video file from the main timeline and the
        // thread, with duplicates removed by file id.
        var mediaItems = Messages.Concat(ThreadMessages)
            .Where(static m => m.File is not null &&
                (AssetDetailViewModel.IsImageFile(m.File) || AssetDetailViewModel.IsVideoFile(m.File)))
            .Select(static m => m.File!)
            .GroupBy(static f => f.Id, StringComparer.Ordinal)
            .Select(static g => g.First())
            .ToList();

        // If no media is found, for example when the clicked file is not an image or video, only
        // that file is shown.
        if (mediaItems.Count == 0)
            mediaItems = [message.File];

        MediaViewer.Open(mediaItems, message.FileId);
    }

    private async Task HydrateMessageFilePreviewsAsync(IEnumerable<MessageItemViewModel> messages)
    {
        // Works through file messages not yet hydrated, one at a time, with duplicates removed by
        // message id.
        var candidates = messages
            .Where(static m => m.HasFile && !m.PreviewHydrated)
            .DistinctBy(static m => m.Id)
            .ToList();
        if (candidates.Count == 0) return;

        // One shared token source is created lazily; cancelling it stops every running hydration,
        // and a cancelled source is not replaced here.
        _previewCts ??= new CancellationTokenSource();
        var token = _previewCts.Token;

        foreach (var message in candidates)
        {
            if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(message.FileId)) break;
            // The flag is set before the request, so a call running alongside skips this message,
            // and a failed message is not tried again.
            message.PreviewHydrated = true;
            try
            {
                var file = await _services.ApiClient.GetFileAsync(message.FileId, token);
                message.ApplyFileMeta(file);

                // Files that are not images or videos only get their metadata applied.
                if (!AssetDetailViewModel.IsImageFile(file) && !AssetDetailViewModel.IsVideoFile(file))
                    continue;

                var bitmap = await MediaThumbnailLoader.LoadBitmapAsync(_services, file, token);
                // A bitmap that arrives after cancellation is disposed rather than attached.
                if (bitmap is null || token.IsCancellationRequested)
                {
                    bitmap?.Dispose();
                    continue;
                }

                // SetThumbnail runs on the UI thread. Cancellation is checked again there because
                // it can happen while the call waits in the queue.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        bitmap.Dispose();
                        return;
                    }
                    message.SetThumbnail(bitmap);
                });
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch { }
        }
    }

    [RelayCommand]
    private void InsertComposerMarker(string? marker)
    {
        if (string.IsNullOrWhiteSpace(marker)) return;
        ShowComposerEmojiPicker = false;
        ShowComposerStickerPicker = false;
        // Inline styles go through WrapSelectionMarkdown. List markers start on a new line, so
        // "abc" with bullet becomes "abc\n- " and an empty draft becomes "- ". A mention gets a
        // leading space only when the draft is not empty and does not end in a space, so "hi"
        // becomes "hi @".
        MessageDraft = marker switch
        {
            "bold" => WrapSelectionMarkdown("**"),
            "italic" => WrapSelectionMarkdown("*"),
            "strike" => WrapSelectionMarkdown("~~"),
            "code" => WrapSelectionMarkdown("`"),
            "bullet" => MessageDraft + (MessageDraft.Length > 0 && !MessageDraft.EndsWith('\n') ? "\n" : "") + "- ",
            "number" => MessageDraft + (MessageDraft.Length > 0 && !MessageDraft.EndsWith('\n') ? "\n" : "") + "1. ",
            "mention" => MessageDraft + (MessageDraft.EndsWith(' ') || MessageDraft.Length == 0 ? "@" : " @"),
            _ => MessageDraft
        };
    }

    [RelayCommand]
    private void ShowComposerEmojiTab()
    {
        ShowComposerStickerPicker = false;
        ShowComposerEmojiPicker = true;
        // ShowComposerPicker is raised by hand so bindings read it again after both flags change.
        OnPropertyChanged(nameof(ShowComposerPicker));
    }

    [RelayCommand]
    private async Task ShowComposerStickersTabAsync()
    {
        ShowComposerEmojiPicker = false;
        ShowComposerStickerPicker = true;
        OnPropertyChanged(nameof(ShowComposerPicker));
        // Opening the sticker tab reloads the list from the server each time, rather than going
        // through EnsureStickersLoadedAsync.
        await LoadStickersAsync();
    }

    [RelayCommand]
    private void ToggleComposerEmojiPicker()
    {
        // A toggle only closes its own picker; opening goes through the tab method, which also
        // closes the other picker.
        if (ShowComposerEmojiPicker)
        {
            ShowComposerEmojiPicker = false;
            OnPropertyChanged(nameof(ShowComposerPicker));
            return;
        }
        ShowComposerEmojiTab();
    }

    [RelayCommand]
    private async Task ToggleComposerStickerPickerAsync()
    {
        if (ShowComposerStickerPicker)
        {
            ShowComposerStickerPicker = false;
            OnPropertyChanged(nameof(ShowComposerPicker));
            return;
        }
        await ShowComposerStickersTabAsync();
    }

    [RelayCommand]
    private void InsertComposerEmoji(string? emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return;
        // The emoji is added at the end of the draft, and a null draft is treated as empty.
        MessageDraft = (MessageDraft ?? "") + emoji;
        ShowComposerEmojiPicker = false;
        ShowComposerStickerPicker = false;
    }

    private async Task LoadStickersAsync()
    {
        // A call made during a load returns at once without waiting for that load.
        if (IsLoadingStickers) return;
        IsLoadingStickers = true;
        try
        {
            var list = await _services.ApiClient.ListStickersAsync();
            // The list is cleared only after the request succeeds, so a failed load keeps the old
            // stickers and leaves _stickersLoaded unchanged.
            Stickers.Clear();
            foreach (var s in list)
                Stickers.Add(new StickerItemViewModel(s));
            _stickersLoaded = true;
            OnPropertyChanged(nameof(HasStickers));
            // Owned flags are refreshed on both timelines once the sticker list is known;
            // thumbnail loading is started without being awaited.
            RefreshOwnedStickerFlagsOnMessages();
            HydrateStickerThumbnailsAsync(Stickers.ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingStickers = false;
        }
    }

    private async Task EnsureStickersLoadedAsync()
    {
        // Loads only until one load has succeeded, and skips when a load is already running.
        if (_stickersLoaded || IsLoadingStickers) return;
        await LoadStickersAsync();
    }

    private void ApplyOwnedStickerState(MessageItemViewModel item)
    {
        // The flag is true only for sticker messages whose FileId matches a loaded sticker's
        // FileId, compared without regard to case. Until stickers load, the list is empty and
        // every flag stays false.
        if (!item.IsSticker || string.IsNullOrWhiteSpace(item.FileId))
        {
            item.IsInMyStickers = false;
            return;
        }
        item.IsInMyStickers = Stickers.Any(s =>
            string.Equals(s.FileId, item.FileId, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshOwnedStickerFlagsOnMessages()
    {
        foreach (var m in Messages)
            ApplyOwnedStickerState(m);
        foreach (var m in ThreadMessages)
            ApplyOwnedStickerState(m);
    }
}
