/*
 * Drives the chat page: a sidebar of channels, episode chats and direct-message partners, the
 * selected conversation with its threads, mentions and shared files, and dialogs for creating and
 * editing channels. The constructor stores the host callbacks, subscribes to the unread,
 * preference and department services, starts loading mention candidates and, unless embedded,
 * starts the sidebar load. External openers such as ShowChannelAsync and ShowDmAsync first await
 * the pending load held in _sidebarLoad, so their lookups see the listed channels and partners.
 * Service events are posted to the UI thread before they touch bound items. Most visibility flags
 * are computed, so they are re-announced through NotifyPaneVisibility and
 * NotifyConversationPaneVisibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    /// <summary>
    /// Shown by EditChannelNameCounter and used to cut new channel names in
    /// ConfirmCreateChannelAsync. For example, a 95-character trimmed name keeps its first 80
    /// characters.
    /// </summary>
    private const int MaxChannelNameLength = 80;
    /// <summary>
    /// Here this cap is used only by the description counter text; it does not shorten the
    /// description that is sent.
    /// </summary>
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
    /// <summary>
    /// Together with SelectedDmPartner and IsDmMode, this decides HasChatSelection and most of the
    /// conversation pane flags.
    /// </summary>
    [ObservableProperty] private ChannelListItemViewModel? _selectedChannelItem;
    [ObservableProperty] private DmPartnerItemViewModel? _selectedDmPartner;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _showCreateChannelDialog;
    [ObservableProperty] private bool _showCreateChannelEmojiPicker;
    [ObservableProperty] private bool _showCreateProjectDialog;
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

    /// <summary>
    /// Copies the selected channel into the edit fields and turns a null description or icon into
    /// an empty string. This lets the counters and the trims in ConfirmEditChannelAsync read them
    /// without null checks.
    /// </summary>
    [RelayCommand]
    private void BeginEditChannel()
    {
        if (SelectedChannelItem == null)
            return;

        EditChannelName = SelectedChannelItem.Channel.Name;
        EditChannelDescription = SelectedChannelItem.Channel.Description ?? string.Empty;
        EditChannelIcon = SelectedChannelItem.Channel.Icon ?? string.Empty;
        ShowEditChannelEmojiPicker = false;
        ShowEditChannelDialog = true;
    }

    /// <summary>
    /// Hiding the picker as well means the next opening of the dialog starts with the picker
    /// closed.
    /// </summary>
    [RelayCommand]
    private void CancelEditChannel()
    {
        ShowEditChannelEmojiPicker = false;
        ShowEditChannelDialog = false;
    }

    [RelayCommand]
    private void ToggleEditChannelEmojiPicker()
        => ShowEditChannelEmojiPicker = !ShowEditChannelEmojiPicker;

    /// <summary>
    /// The picked emoji replaces the whole icon instead of being appended. A null or empty pick is
    /// ignored and leaves the picker open.
    /// </summary>
    [RelayCommand]
    private void InsertEditChannelEmoji(string? emoji)
    {
        if (string.IsNullOrEmpty(emoji))
            return;

        EditChannelIcon = emoji;
        ShowEditChannelEmojiPicker = false;
    }

    /// <summary>
    /// Needs a selected channel and a non-blank name. A blank description or icon is sent as null,
    /// not as an empty string. On success, the local channel takes the values the server returns.
    /// On failure, ErrorMessage shows the exception text and the dialog stays open.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmEditChannelAsync()
    {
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

            SelectedChannelItem.Channel.Name = updated.Name;
            SelectedChannelItem.Channel.Description = updated.Description;
            SelectedChannelItem.Channel.Icon = updated.Icon;
            SelectedChannelItem.RefreshDisplay();
            ShowEditChannelEmojiPicker = false;
            ShowEditChannelDialog = false;
            // Reloads the sidebar so the lists show the channel as the server now holds it, not
            // only the locally patched item.
            await LoadSidebarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The shown count stops at the cap: an 85-character name reads "80 / 80". The null-forgiving
    /// operator expects EditChannelName to have been set, as BeginEditChannel does.
    /// </summary>
    public string EditChannelNameCounter =>
        $"{Math.Min(EditChannelName!.Length, MaxChannelNameLength)} / {MaxChannelNameLength}";

    public string EditChannelDescriptionCounter =>
        $"{Math.Min(EditChannelDescription!.Length, MaxChannelDescriptionLength)} / {MaxChannelDescriptionLength}";

    /// <summary>
    /// A name made only of whitespace disables confirming, which matches the guard in
    /// ConfirmEditChannelAsync.
    /// </summary>
    public bool CanConfirmEditChannel =>
        !string.IsNullOrWhiteSpace(EditChannelName);

    /// <summary>
    /// Embedded chats and DM conversations never offer channel editing.
    /// </summary>
    public bool CanEditSelectedChannel =>
        !IsEmbedded && SelectedChannelItem != null && !IsDmMode;

    /// <summary>
    /// Only the "files" tab swaps out the messages pane; "threads", "mentions" and any other tab
    /// keep it.
    /// </summary>
    public bool ShowMessagesPane => ConversationTab != "files";

    public bool ShowFilesPane => ConversationTab == "files";

    /// <summary>
    /// The thread-roots and mentions panels appear only for a selected channel, never in DM mode.
    /// </summary>
    public bool ShowThreadRootsPanel =>
        ConversationTab == "threads" && !IsDmMode && HasChatSelection;

    public bool ShowMentionsPanel =>
        ConversationTab == "mentions" && !IsDmMode && HasChatSelection;

    /// <summary>
    /// DMs can always be written to. A channel blocks writing only when CanWrite is exactly false,
    /// so with no channel selected this is still true.
    /// </summary>
    public bool CanWriteToSelectedChat =>
        IsDmMode || SelectedChannelItem?.Channel.CanWrite != false;

    /// <summary>
    /// The composer and the locked banner differ only in CanWriteToSelectedChat, so for one
    /// selection at most one of them shows.
    /// </summary>
    public bool ShowMessageComposer =>
        ShowMessagesPane && HasChatSelection && CanWriteToSelectedChat;

    public bool ShowMessagingLockedBanner =>
        ShowMessagesPane && HasChatSelection && !CanWriteToSelectedChat;

    /// <summary>
    /// Picks the reason from the project of the selected episode chat. Completed is checked before
    /// passive. Any other case, including having no selected episode, gets the general text.
    /// </summary>
    public string MessagingLockedMessage
    {
        get
        {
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
    /// These flags are computed and raise nothing themselves. Call this after the tab, the
    /// selection, the mode, write access or the shared-file loading state changes, or the view
    /// keeps showing stale panes.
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

    /// <summary>
    /// Built only from messages already loaded into Messages. A root is a top-level message that
    /// has replies or shows a thread indicator. On any tab other than threads, the list is left
    /// empty.
    /// </summary>
    private void RebuildThreadRootMessages()
    {
        ThreadRootMessages.Clear();
        if (ConversationTab != "threads")
            return;

        foreach (var message in Messages.Where(m => !m.HasParent && (m.HasReplies || m.ShowThreadIndicator)))
            ThreadRootMessages.Add(message);
    }

    /// <summary>
    /// Items without a file id are ignored. Others open through the host's asset-preview callback.
    /// </summary>
    [RelayCommand]
    private void OpenSharedFile(ChatSharedFileItemViewModel? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.FileId))
            return;

        _openAsset?.Invoke(item.FileId);
    }

    [RelayCommand]
    private async Task OpenThreadFromRootAsync(MessageItemViewModel? message)
    {
        if (message == null)
            return;

        await OpenThreadAsync(message);
    }

    /// <summary>
    /// A mention in progress: an "@" at the start or after whitespace, followed by the name typed
    /// so far up to the end of the draft.
    /// </summary>
    private static readonly Regex MentionPattern = new(@"(?:^|\s)@([^\s@]*)$");

    /// <summary>
    /// Candidates for mention suggestions. Starts empty, so no suggestions appear until
    /// LoadMentionUsersAsync fills it.
    /// </summary>
    private List<UserSummary> _mentionUsers = [];
    /// <summary>
    /// Starts true, so CanLoadOlder allows fetching older history as soon as a chat is selected.
    /// </summary>
    private bool _hasMoreMessages = true;
    /// <summary>
    /// The latest sidebar load. It starts completed, so in embedded mode awaiting it returns at
    /// once. Each reload replaces it, so openers wait for the newest one.
    /// </summary>
    private Task _sidebarLoad = Task.CompletedTask;

    /// <summary>
    /// <paramref name="initialized"/> marks a chat embedded in another page (a meeting): it loads
    /// no sidebar and shows the room its host hands it. Otherwise the sidebar loads at once, since
    /// it is the chat module's nav-list chrome.
    /// </summary>
    public ChatViewModel(
        AppServices services,
        string? channelId,
        string? partnerId,
        Action<string>? openChannel,
        Action<string>? openFile,
        Action<string>? openVideoReview,
        Action? showInMainArea,
        bool initialized)
    {
        _services = services;
        _initialChannelId = channelId;
        _initialDmPartnerId = partnerId;
        // DM mode is chosen at construction time whenever a non-blank partner id is given.
        _isDmMode = !string.IsNullOrWhiteSpace(partnerId);
        // Missing callbacks become no-ops, so OpenStream, OpenSharedFile and ShowConversationPage
        // can call them without null checks.
        _openStream = openChannel ?? (_ => { });
        _openAsset = openFile ?? (_ => { });
        _openVideoReview = openVideoReview ?? (_ => { });
        _ensureVisible = showInMainArea ?? (() => { });
        IsEmbedded = initialized;
        MediaViewer = new MediaViewerOverlayViewModel(services, openFile, openVideoReview);

        // ShowEmptyMessages and ShowEmptyDmList depend on collection counts, so every collection
        // change raises them again.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowEmptyMessages));
        DmPartners.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowEmptyDmList));
        _services.UnreadStore.Changed += OnUnreadChanged;
        _services.ChatPreferences.Changed += OnPreferencesChanged;
        _services.DepartmentContext.ActiveDepartmentChanged += OnDepartmentContextChanged;
        _services.DepartmentContext.DepartmentsChanged += OnDepartmentContextChanged;

        // The mention load is started without awaiting it, and it runs for embedded chats too.
        _ = LoadMentionUsersAsync();
        if (!initialized)
            _sidebarLoad = LoadSidebarAsync();
    }

    public MediaViewerOverlayViewModel MediaViewer { get; }

    public event Action? ScrollToEndRequested;

    /// <summary>Asks the conversation view to scroll to the latest message; the open room stays.</summary>
    public void ScrollToLatestKeepCurrent() => ScrollToEndRequested?.Invoke();

    public ObservableCollection<MessageItemViewModel> Messages { get; } = [];
    public ObservableCollection<MessageItemViewModel> ThreadMessages { get; } = [];
    public ObservableCollection<MessageItemViewModel> ThreadRootMessages { get; } = [];
    public ObservableCollection<ChannelListItemViewModel> Channels { get; } = [];
    public ObservableCollection<ChannelFolder> ChannelFolders { get; } = [];
    public ObservableCollection<ChannelFolderGroupViewModel> ChannelGroups { get; } = [];
    public ObservableCollection<EpisodeChatItemViewModel> EpisodeChats { get; } = [];
    public ObservableCollection<DmPartnerItemViewModel> DmPartners { get; } = [];
    public ObservableCollection<UserSummary> DmUserSuggestions { get; } = [];
    public ObservableCollection<UserSummary> MentionSuggestions { get; } = [];
    public ObservableCollection<StickerItemViewModel> Stickers { get; } = [];
    public ObservableCollection<PendingChatAttachmentViewModel> PendingAttachments { get; } = [];
    public ObservableCollection<ChatSharedFileItemViewModel> SharedFiles { get; } = [];

    public LayoutState Layout => _services.GetLayoutState();
    public bool IsCompactToolbar => Layout.IsCompact;

    public bool HasChatSelection => IsDmMode ? SelectedDmPartner is not null : SelectedChannelItem is not null;
    public bool ShowSelectChannel => !IsDmMode && SelectedChannelItem is null;
    public bool ShowSelectDm => IsDmMode && SelectedDmPartner is null;
    public bool ShowEmptyMessages => HasChatSelection && !IsLoadingMessages && Messages.Count == 0;
    /// <summary>
    /// False while an older page is loading, which stops overlapping requests for the same history.
    /// </summary>
    public bool CanLoadOlder => HasChatSelection && _hasMoreMessages && !IsLoadingOlder;
    public bool CanOpenStream => !IsDmMode && SelectedChannelItem is not null;
    public bool HasEpisodeChats => EpisodeChats.Count > 0;
    /// <summary>
    /// Empty-list placeholders show only while their section is expanded and the sidebar is not
    /// loading, so a list in the middle of loading never flashes as empty.
    /// </summary>
    public bool ShowEmptyChannelList => IsChannelsExpanded && !IsLoading && Channels.Count == 0;
    public bool ShowEmptyEpisodeList => IsEpisodesExpanded && !IsLoading && EpisodeChats.Count == 0;
    public bool ShowEmptyDmList => IsDmsExpanded && !IsLoading && DmPartners.Count == 0;
    public bool HasPendingAttachments => PendingAttachments.Count > 0;
    public bool HasStickers => Stickers.Count > 0;
    public bool ShowComposerPicker => ShowComposerEmojiPicker || ShowComposerStickerPicker;

    /// <summary>
    /// Reads the state of whichever item the current mode selects. With nothing selected, the
    /// result is false.
    /// </summary>
    public bool SelectedIsMuted => IsDmMode ? SelectedDmPartner?.IsMuted == true : SelectedChannelItem?.IsMuted == true;
    public bool SelectedIsFavorite => IsDmMode ? SelectedDmPartner?.IsFavorite == true : SelectedChannelItem?.IsFavorite == true;
    public string MuteLabel => SelectedIsMuted ? "Unmute" : "Mute";
    public string FavoriteLabel => SelectedIsFavorite ? "Remove favorite" : "Add favorite";

    public string ConversationTargetName =>
        (IsDmMode ? SelectedDmPartner?.DisplayName : SelectedChannelItem?.Channel.Name) ?? string.Empty;

    /// <summary>
    /// For a channel named "design" this gives "Message #design". A DM gives "Message " followed by
    /// the partner's display name.
    /// </summary>
    public string ComposerPlaceholder => IsDmMode
        ? $"Message {ConversationTargetName}"
        : $"Message #{ConversationTargetName}";

    /// <summary>
    /// Each flag compares SelectedImportance to one level. Any other value, including null, leaves
    /// all four false.
    /// </summary>
    public bool ImportanceNone => SelectedImportance is "none";
    public bool ImportanceGreen => SelectedImportance is "green";
    public bool ImportanceYellow => SelectedImportance is "yellow";
    public bool ImportanceRed => SelectedImportance is "red";

    /// <summary>
    /// Opens a channel from outside (a notification or the dashboard). For a channel the sidebar
    /// does not list yet, such as one created since it loaded, the selection is cleared and the
    /// sidebar reloaded, which then opens it as the initial channel.
    /// </summary>
    public async Task ShowChannelAsync(string? channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return;
        // Stored before waiting, so a sidebar reload, whether already running or started below,
        // opens this channel as its initial channel.
        _initialChannelId = channelId;
        // Waiting keeps the lookups below from searching lists that are only half filled.
        await _sidebarLoad;
        // Regular channels are searched first, then episode chats by their channel id, and only
        // then is the sidebar reloaded.
        if (Channels.FirstOrDefault(c => c.Channel.Id == channelId) is { } item)
            SelectChannel(item);
        else if (EpisodeChats.FirstOrDefault(e => e.ChannelId == channelId) is { } episode)
            await SelectEpisodeChatAsync(episode);
        else
        {
            SelectedChannelItem = null;
            IsDmMode = false;
            // The assignment happens inside the await, so other openers that await _sidebarLoad
            // also wait for this reload.
            await (_sidebarLoad = LoadSidebarAsync());
            // Raises the Chat page, because a jump from a notification may come while no chat view
            // is showing.
            ShowConversationPage();
        }
    }

    /// <summary>Opens the conversation with one user; a partner never messaged before is listed first.</summary>
    public async Task ShowDmAsync(string? partnerId)
    {
        if (string.IsNullOrWhiteSpace(partnerId))
            return;
        // Stored first so that a running or later sidebar load can open this partner as its
        // initial conversation.
        _initialDmPartnerId = partnerId;
        await _sidebarLoad;
        if (DmPartners.FirstOrDefault(p => p.UserId == partnerId) is { } partner)
            SelectDmPartner(partner);
        else if ((await LoadDmDirectoryAsync()).FirstOrDefault(u => u.Id == partnerId) is { } user)
            await StartDmWithUserAsync(user);
    }

    [RelayCommand]
    private void OpenStream()
    {
        // CanOpenStream means channel mode with a selected channel, which is why the selected item
        // can be dereferenced here.
        if (CanOpenStream)
            _openStream(SelectedChannelItem!.Channel.Id);
    }

    [RelayCommand]
    private void ToggleCreateChannel()
    {
        // Each toggle, whether it opens or closes the dialog, clears the name and icon and hides
        // the picker.
        ShowCreateChannelDialog = !ShowCreateChannelDialog;
        ShowCreateChannelEmojiPicker = false;
        NewChannelName = string.Empty;
        NewChannelIcon = string.Empty;
    }

    [RelayCommand]
    private void CancelCreateChannel()
    {
        ShowCreateChannelEmojiPicker = false;
        ShowCreateChannelDialog = false;
    }

    [RelayCommand]
    private void ToggleCreateChannelEmojiPicker()
        => ShowCreateChannelEmojiPicker = !ShowCreateChannelEmojiPicker;

    [RelayCommand]
    private void InsertCreateChannelEmoji(string? emoji)
    {
        if (string.IsNullOrEmpty(emoji))
            return;

        NewChannelIcon = emoji;
        ShowCreateChannelEmojiPicker = false;
    }

    /// <summary>The new channel belongs to the active department and is opened once created.</summary>
    [RelayCommand]
    private async Task ConfirmCreateChannelAsync()
    {
        if (string.IsNullOrWhiteSpace(NewChannelName))
            return;

        try
        {
            var channel = await _services.ApiClient.CreateChannelAsync(new CreateChannelRequest
            {
                Name = NewChannelName.Trim()[..Math.Min(NewChannelName.Trim().Length, MaxChannelNameLength)],
                Icon = string.IsNullOrWhiteSpace(NewChannelIcon) ? null : NewChannelIcon.Trim(),
                DepartmentId = _services.DepartmentContext.ActiveDepartmentId,
            });
            CancelCreateChannel();
            await ShowChannelAsync(channel.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private void ShowConversationPage() => _ensureVisible();

    private void NotifyPaneVisibility()
    {
        OnPropertyChanged(nameof(ShowSelectChannel));
        OnPropertyChanged(nameof(ShowSelectDm));
        OnPropertyChanged(nameof(ShowEmptyMessages));
        OnPropertyChanged(nameof(CanOpenStream));
        OnPropertyChanged(nameof(ConversationTargetName));
        OnPropertyChanged(nameof(ComposerPlaceholder));
    }

    /// <summary>
    /// Marks at most the selected partner. In channel mode none is marked, even if
    /// SelectedDmPartner still holds an item.
    /// </summary>
    private void SyncDmPartnerSelection()
    {
        foreach (var partner in DmPartners)
            partner.IsSelected = IsDmMode && ReferenceEquals(partner, SelectedDmPartner);
    }

    /// <summary>
    /// The directory is fetched once and then reused. Pass forceRefresh to fetch it again.
    /// </summary>
    private async Task<IReadOnlyList<UserSummary>> LoadDmDirectoryAsync(bool forceRefresh = false)
    {
        if (_dmDirectory is null || forceRefresh)
            _dmDirectory = await _services.ApiClient.ListDmDirectoryAsync();
        return _dmDirectory;
    }

    /// <summary>Offers up to eight users whose name contains what follows the "@" being typed.</summary>
    private void UpdateMentionSuggestions(string draft)
    {
        MentionSuggestions.Clear();
        var match = MentionPattern.Match(draft ?? string.Empty);
        if (match.Success)
        {
            var query = match.Groups[1].Value;
            var me = _services.AuthService.CurrentUser?.Id;
            foreach (var user in _mentionUsers
                         .Where(u => u.Id != me && u.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                         .Take(8))
                MentionSuggestions.Add(user);
        }

        ShowMentionSuggestions = MentionSuggestions.Count > 0;
    }

    /// <summary>
    /// Channel files come from the channel's files folder; a DM's files are those its loaded
    /// messages carry.
    /// </summary>
    private async Task LoadSharedFilesAsync()
    {
        // Clears the old files and shows the loading state before any request, so files from the
        // previous chat never show under the new one.
        SharedFiles.Clear();
        SharedFilesStatus = string.Empty;
        IsLoadingSharedFiles = true;
        NotifyConversationPaneVisibility();
        try
        {
            if (!IsDmMode && SelectedChannelItem is not null)
            {
                // For a channel, files come from its server-side files folder, newest first by
                // creation time.
                var folder = await _services.ApiClient.GetChannelFilesFolderAsync(SelectedChannelItem.Channel.Id);
                foreach (var file in (await _services.ApiClient.ListFilesAsync(folder.FolderId)).OrderByDescending(f => f.CreatedAt))
                    SharedFiles.Add(new ChatSharedFileItemViewModel(file));
            }
            else if (IsDmMode)
            {
                // Keeps the first message for each file id in Messages order, then reverses, so
                // files from later messages come first. ToList takes a snapshot before the awaits.
                // Files are fetched one at a time, and any that return null are skipped.
                foreach (var message in Messages.Where(m => m.HasFile).DistinctBy(m => m.FileId).Reverse().ToList())
                {
                    if (await _services.ApiClient.GetFileAsync(message.FileId!) is { } file)
                        SharedFiles.Add(new ChatSharedFileItemViewModel(file));
                }
            }
        }
        catch (Exception ex)
        {
            // On failure, files added before the error stay listed, and the status text shows the
            // exception message.
            SharedFilesStatus = ex.Message;
        }
        finally
        {
            IsLoadingSharedFiles = false;
            OnPropertyChanged(nameof(HasSharedFiles));
            NotifyConversationPaneVisibility();
        }
    }

    /// <summary>
    /// Updates bound sidebar items on the UI thread. Episode chats without a channel id keep their
    /// current count.
    /// </summary>
    private void OnUnreadChanged() => Dispatcher.UIThread.Post(() =>
    {
        foreach (var channel in Channels)
            channel.UnreadCount = _services.UnreadStore.GetChannel(channel.Channel.Id);
        foreach (var episode in EpisodeChats.Where(e => !string.IsNullOrWhiteSpace(e.ChannelId)))
            episode.UnreadCount = _services.UnreadStore.GetChannel(episode.ChannelId!);
        foreach (var partner in DmPartners)
            partner.UnreadCount = _services.UnreadStore.GetDm(partner.UserId);
    });

    /// <summary>
    /// After copying mute and favorite states onto every item, it raises the selected item's flags
    /// and labels, since those are computed from the items.
    /// </summary>
    private void OnPreferencesChanged() => Dispatcher.UIThread.Post(() =>
    {
        foreach (var channel in Channels)
        {
            var pref = _services.ChatPreferences.GetChannel(channel.Channel.Id);
            (channel.IsMuted, channel.IsFavorite) = (pref.Muted, pref.Favorite);
        }
        foreach (var partner in DmPartners)
        {
            var pref = _services.ChatPreferences.GetDm(partner.UserId);
            (partner.IsMuted, partner.IsFavorite) = (pref.Muted, pref.Favorite);
        }
        OnPropertyChanged(nameof(SelectedIsMuted));
        OnPropertyChanged(nameof(SelectedIsFavorite));
        OnPropertyChanged(nameof(MuteLabel));
        OnPropertyChanged(nameof(FavoriteLabel));
    });

    /// <summary>Channels, episodes and mention candidates are per department, so they reload with it.</summary>
    private void OnDepartmentContextChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (IsEmbedded)
            return;
        _sidebarLoad = LoadSidebarAsync();
        _ = LoadMentionUsersAsync();
    });
}
