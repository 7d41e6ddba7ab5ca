using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Modules;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    private const int MaxChannelNameLength = 80;
    private const int MaxChannelDescriptionLength = 200;

    [ObservableProperty] private bool _showEditChannelDialog;
    [ObservableProperty] private bool _showEditChannelEmojiPicker;
    [ObservableProperty] private bool _isLoadingSharedFiles;

    private readonly AppServices _services; // auth + API (streaming channels/DMs)
    private IReadOnlyList<UserSummary>? _dmDirectory; // cached for the new-DM picker
    private readonly Action<string> _openStream;   // callback to open a stream (embedded use)
    private readonly Action<string> _openAsset;    // callback to open an asset preview (embedded use)
    private readonly Action<string> _openVideoReview; // open video clip review for a chat message
    private readonly Action _ensureVisible;        // raise the Chat page (a notification jump from Home has no view yet)
    private string? _initialChannelId;             // channel chat to open once the sidebar loads (StartAt path)
    private string? _initialDmPartnerId;           // conversation to open once the sidebar loads (DM notification path)
    private CancellationTokenSource? _previewCts;
    private ChannelWebSocketService? _webSocket;    // channel WebSocket (tekrar bağlan + anlık yayın)
    private CancellationTokenSource? _heartbeatCts; // server-bildirimli sohbet canlılığı yoklaması
    private CancellationTokenSource? _typingCts;    // giden "yazıyor" otomatik durumunu 5 sn sonra bırakır
    private bool _isTypingSent;                     // giden "yazıyor" durumu yayında

    [ObservableProperty] private bool _isDmMode;
    [ObservableProperty] private bool _isLoading;
    // Mesajlar (ilk açılış / kanal değiştirme) ve eski mesajlar (yukarı kaydırma) ayrı göstergeler.
    [ObservableProperty] private bool _isLoadingMessages;
    [ObservableProperty] private bool _isLoadingOlder;
    [ObservableProperty] private ChannelListItemViewModel? _selectedChannelItem;
    [ObservableProperty] private DmPartnerItemViewModel? _selectedDmPartner;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _showCreateChannelDialog;
    [ObservableProperty] private bool _showCreateChannelEmojiPicker;
    [ObservableProperty] private bool _showCreateProjectDialog;
    [ObservableProperty] private string _selectedImportance = "normal";
    [ObservableProperty] private bool _showThreadPanel;
    [ObservableProperty] private MessageItemViewModel? _threadRoot;
    [ObservableProperty] private bool _isLoadingThread;
    [ObservableProperty] private bool _showMentionSuggestions;
    [ObservableProperty] private bool _showEditDialog;
    [ObservableProperty] private bool _showDeleteMessageDialog;
    [ObservableProperty] private bool _showReceiptsDialog;
    [ObservableProperty] private bool _showNewFolderBar;
    [ObservableProperty] private bool _showNewDmBar;
    [ObservableProperty] private bool _showComposerEmojiPicker;
    [ObservableProperty] private bool _showComposerStickerPicker;
    [ObservableProperty] private bool _isLoadingStickers;
    [ObservableProperty] private bool _isUploadingSticker;
    [ObservableProperty] private bool _isDragOver;
    [ObservableProperty] private bool _isSendingAttachments;

    private MessageItemViewModel? _editingMessage;
    private MessageItemViewModel? _deletingMessage;
    private bool _stickersLoaded;

    private bool _selectingExternalChannel;

    [ObservableProperty] private ICommand? _annotateMessageCommand;
    [ObservableProperty] private bool _canAnnotateMessage;

    private HashSet<string>? _allowedMentionIds;

    [RelayCommand]
    private void BeginEditChannel()
    {
        if (SelectedChannelItem == null)
            return;

        // Seed the dialog from the current channel; a null description or icon becomes an empty
        // string so the text boxes and counters have a value.
        EditChannelName = SelectedChannelItem.Channel.Name;
        EditChannelDescription = SelectedChannelItem.Channel.Description ?? string.Empty;
        EditChannelIcon = SelectedChannelItem.Channel.Icon ?? string.Empty;
        // Open with the emoji picker closed even if it was left open last time.
        ShowEditChannelEmojiPicker = false;
        ShowEditChannelDialog = true;
    }

    [RelayCommand]
    private void CancelEditChannel()
    {
        ShowEditChannelEmojiPicker = false;
        ShowEditChannelDialog = false;
    }

    [RelayCommand]
    private void ToggleEditChannelEmojiPicker()
        => ShowEditChannelEmojiPicker = !ShowEditChannelEmojiPicker;

    [RelayCommand]
    private void InsertEditChannelEmoji(string? emoji)
    {
        // A null or empty pick is ignored and leaves the picker open.
        if (string.IsNullOrEmpty(emoji))
            return;

        EditChannelIcon = emoji;
        ShowEditChannelEmojiPicker = false;
    }

    [RelayCommand]
    private async Task ConfirmEditChannelAsync()
    {
        // Same rule as CanConfirmEditChannel: a name made only of whitespace is never sent.
        if (SelectedChannelItem == null || string.IsNullOrWhiteSpace(EditChannelName))
            return;

        try
        {
            var updated = await _services.ApiClient.UpdateChannelAsync(
                SelectedChannelItem.Channel.Id,
                new UpdateChannelRequest
                {
                    Name = EditChannelName.Trim(),
                    Description = string.IsNullOrWhiteSpace(EditChannelDescription)
                        ? null
                        : EditChannelDescription.Trim(),
                    Icon = string.IsNullOrWhiteSpace(EditChannelIcon)
                        ? null
                        : EditChannelIcon.Trim()
                });

            // Copy the server's returned values rather than the edited fields, so the local
            // channel matches what was actually saved, trimmed or nulled.
            SelectedChannelItem.Channel.Name = updated.Name;
            SelectedChannelItem.Channel.Description = updated.Description;
            SelectedChannelItem.Channel.Icon = updated.Icon;
            // Channel fields are plain assignments, so the list item has to be told to redraw its
            // name and icon.
            SelectedChannelItem.RefreshDisplay();
            ShowEditChannelEmojiPicker = false;
            ShowEditChannelDialog = false;
            // Reload the sidebar after the dialog closes so other lists showing this channel pick
            // up the new name.
            await LoadSidebarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The counter is capped at the limit, so 95 typed characters still show "80 / 80".
    /// </summary>
    public string EditChannelNameCounter =>
        $"{Math.Min(EditChannelName!.Length, MaxChannelNameLength)} / {MaxChannelNameLength}";

    public string EditChannelDescriptionCounter =>
        $"{Math.Min(EditChannelDescription!.Length, MaxChannelDescriptionLength)} / {MaxChannelDescriptionLength}";

    public bool CanConfirmEditChannel =>
        !string.IsNullOrWhiteSpace(EditChannelName);

    /// <summary>
    /// Editing is offered only for a selected channel on the full page, never in embedded use or DM
    /// mode.
    /// </summary>
    public bool CanEditSelectedChannel =>
        !IsEmbedded && SelectedChannelItem != null && !IsDmMode;

    public bool ShowMessagesPane => ConversationTab != "files";

    public bool ShowFilesPane => ConversationTab == "files";

    public bool ShowThreadRootsPanel =>
        ConversationTab == "threads" && !IsDmMode && HasChatSelection;

    public bool ShowMentionsPanel =>
        ConversationTab == "mentions" && !IsDmMode && HasChatSelection;

    /// <summary>
    /// A DM is always writable. For channels only an explicit CanWrite of false locks the chat, so
    /// a null selection or null CanWrite counts as writable here; the composer is still hidden
    /// without HasChatSelection.
    /// </summary>
    public bool CanWriteToSelectedChat =>
        IsDmMode || SelectedChannelItem?.Channel.CanWrite != false;

    public bool ShowMessageComposer =>
        ShowMessagesPane && HasChatSelection && CanWriteToSelectedChat;

    public bool ShowMessagingLockedBanner =>
        ShowMessagesPane && HasChatSelection && !CanWriteToSelectedChat;

    public string MessagingLockedMessage
    {
        get
        {
            // The reason comes from the selected episode chat. Completed is checked before
            // passive, so an episode that is both shows the completed text. Any other locked chat,
            // such as a read-only channel, gets the generic text.
            var episode = EpisodeChats.FirstOrDefault(e => e.IsSelected);
            if (episode?.Project.IsCompleted == true)
                return "Bu bölüm tamamlandığı için mesaj gönderilemez.";
            if (episode?.Project.IsPassive == true)
                return "Bu bölüm pasif olduğu için mesaj gönderilemez.";
            return "Bu sohbete mesaj gönderilemez.";
        }
    }

    public bool HasSharedFiles => SharedFiles.Count > 0;

    public bool ShowEmptySharedFiles =>
        ShowFilesPane && HasChatSelection && !IsLoadingSharedFiles && SharedFiles.Count == 0;

    /// <summary>
    /// These properties are computed, so they raise no change events of their own; call this
    /// whenever the tab, selection, mode or shared-file state changes, or the panes and composer
    /// keep stale visibility.
    /// </summary>
    private void NotifyConversationPaneVisibility()
    {
        OnPropertyChanged(nameof(ShowMessagesPane));
        OnPropertyChanged(nameof(ShowFilesPane));
        OnPropertyChanged(nameof(ShowThreadRootsPanel));
        OnPropertyChanged(nameof(ShowMentionsPanel));
        OnPropertyChanged(nameof(CanWriteToSelectedChat));
        OnPropertyChanged(nameof(ShowMessageComposer));
        OnPropertyChanged(nameof(ShowMessagingLockedBanner));
        OnPropertyChanged(nameof(MessagingLockedMessage));
        OnPropertyChanged(nameof(ShowEmptySharedFiles));
    }

    private void RebuildThreadRootMessages()
    {
        // Clear first so the list is empty whenever the threads tab is not active.
        ThreadRootMessages.Clear();
        if (ConversationTab != "threads")
            return;

        // A thread root is a top-level message that has replies or shows a thread indicator;
        // replies themselves are never listed.
        foreach (var message in Messages.Where(m => !m.HasParent && (m.HasReplies || m.ShowThreadIndicator)))
            ThreadRootMessages.Add(message);
    }

    [RelayCommand]
    private void OpenSharedFile(ChatSharedFileItemViewModel? item)
    {
        // Files without an id cannot be previewed, so they are ignored.
        if (item == null || string.IsNullOrWhiteSpace(item.FileId))
            return;

        // The preview callback may be absent, in which case nothing opens.
        _openAsset?.Invoke(item.FileId);
    }

    [RelayCommand]
    private async Task OpenThreadFromRootAsync(MessageItemViewModel? message)
    {
        if (message == null)
            return;

        await OpenThreadAsync(message);
    }
}
