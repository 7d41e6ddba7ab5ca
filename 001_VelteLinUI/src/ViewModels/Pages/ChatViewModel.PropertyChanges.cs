/*
 * Reacts to changes of the chat view model's observable properties through the partial On…Changed
 * hooks that the toolkit's generator calls after a value changes. These hooks clamp the channel
 * edit fields to their maximum lengths and re-raise notifications for derived properties bound in
 * the view. They keep channel and DM selection flags in step, close any open thread and start
 * loading the newly selected conversation. The message draft hook also sends typing start and stop
 * signals over the websocket, stopping only after a pause in typing.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Material.Icons;
using System.Windows.Input;
using Path = System.IO.Path;
using System.Net.Http.Headers;
using VelteLin.UI.Modules;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    [ObservableProperty] private string _threadDraft = string.Empty;
    [ObservableProperty] private string _conversationTab = string.Empty;
    [ObservableProperty] private string _editDraft = string.Empty;
    [ObservableProperty] private string _deleteMessagePrompt = string.Empty;
    [ObservableProperty] private string _receiptsSummary = string.Empty;
    [ObservableProperty] private string _newFolderName = string.Empty;
    [ObservableProperty] private string _stickerStatusMessage = string.Empty;
    /// <summary>
    /// The three expansion flags start false; each has a hook at the end of the file that refreshes
    /// the matching empty-list flag.
    /// </summary>
    [ObservableProperty] private bool _isChannelsExpanded;
    [ObservableProperty] private bool _isEpisodesExpanded;
    [ObservableProperty] private bool _isDmsExpanded;

    partial void OnEditChannelNameChanged(string value)
    {
        // Assigning the clamped value re-enters this hook with a string that fits, and that second
        // pass raises the notifications; the return stops them being raised twice. A value of
        // MaxChannelNameLength + 3 characters keeps its first MaxChannelNameLength.
        if (value.Length > MaxChannelNameLength)
        {
            EditChannelName = value[..MaxChannelNameLength];
            return;
        }

        OnPropertyChanged(nameof(EditChannelNameCounter));
        OnPropertyChanged(nameof(CanConfirmEditChannel));
    }

    partial void OnEditChannelDescriptionChanged(string value)
    {
        if (value.Length > MaxChannelDescriptionLength)
        {
            EditChannelDescription = value[..MaxChannelDescriptionLength];
            return;
        }

        OnPropertyChanged(nameof(EditChannelDescriptionCounter));
    }

    partial void OnIsDmModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSelectChannel));
        OnPropertyChanged(nameof(ShowSelectDm));
        OnPropertyChanged(nameof(CanOpenStream));
        OnPropertyChanged(nameof(CanEditSelectedChannel));
        OnPropertyChanged(nameof(HasChatSelection));
        // Selection flags are synced and the thread is closed before the load starts, because the
        // open thread belongs to the conversation being left. Loads are fire-and-forget; their
        // tasks are discarded.
        SyncDmPartnerSelection();
        CloseThread();
        if (value)
        {
            if (SelectedDmPartner is not null)
                _ = SelectDmAsync(SelectedDmPartner);
        }
        else if (SelectedChannelItem is not null)
        {
            _ = SelectChannelAsync(SelectedChannelItem.Channel);
        }
    }

    partial void OnIsLoadingMessagesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyMessages));
    }

    partial void OnIsLoadingOlderChanged(bool value)
    {
        OnPropertyChanged(nameof(CanLoadOlder));
    }

    partial void OnSelectedChannelItemChanged(ChannelListItemViewModel? value)
    {
        // In DM mode every channel item is cleared. Otherwise only the item equal to the new value
        // is marked.
        foreach (var channel in Channels)
            channel.IsSelected = !IsDmMode && channel == value;
        OnPropertyChanged(nameof(ShowSelectChannel));
        OnPropertyChanged(nameof(ShowEmptyMessages));
        OnPropertyChanged(nameof(CanLoadOlder));
        OnPropertyChanged(nameof(CanOpenStream));
        OnPropertyChanged(nameof(CanEditSelectedChannel));
        OnPropertyChanged(nameof(HasChatSelection));
        OnPropertyChanged(nameof(SelectedIsMuted));
        OnPropertyChanged(nameof(SelectedIsFavorite));
        OnPropertyChanged(nameof(MuteLabel));
        OnPropertyChanged(nameof(FavoriteLabel));
        NotifyPaneVisibility();
        NotifyConversationPaneVisibility();
        CloseThread();
        // No load starts while _selectingExternalChannel is set, or when the value is null or DM
        // mode is on.
        if (value is not null && !IsDmMode && !_selectingExternalChannel)
            _ = SelectChannelAsync(value.Channel);
    }

    partial void OnSelectedDmPartnerChanged(DmPartnerItemViewModel? value)
    {
        SyncDmPartnerSelection();
        OnPropertyChanged(nameof(ShowSelectDm));
        OnPropertyChanged(nameof(ShowEmptyMessages));
        OnPropertyChanged(nameof(CanLoadOlder));
        OnPropertyChanged(nameof(HasChatSelection));
        OnPropertyChanged(nameof(SelectedIsMuted));
        OnPropertyChanged(nameof(SelectedIsFavorite));
        OnPropertyChanged(nameof(MuteLabel));
        OnPropertyChanged(nameof(FavoriteLabel));
        NotifyPaneVisibility();
        NotifyConversationPaneVisibility();
        CloseThread();
        if (value is not null && IsDmMode)
            _ = SelectDmAsync(value);
    }

    partial void OnMessageDraftChanged(string value)
    {
        UpdateMentionSuggestions(value);

        // Mention suggestions update even while offline. Typing signals need both a socket and a
        // live connection.
        if (_webSocket is null || !IsConnected) return;

        // Each edit cancels the previous token, which aborts that task's pending delay and stop
        // signal. With keystrokes at 0 s and 2 s, the first task is cancelled at 2 s, and the
        // second sends stop at about 5 s.
        _typingCts?.Cancel();
        _typingCts = new CancellationTokenSource();
        var token = _typingCts.Token;

        if (string.IsNullOrWhiteSpace(value))
        {
            // Clearing the draft sends stop at once, but only if a start went out.
            if (_isTypingSent)
            {
                _isTypingSent = false;
                _ = _webSocket.SendTypingAsync(false, token);
            }
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Start is sent once per burst, because _isTypingSent stays true until a stop is
                // sent.
                if (!_isTypingSent)
                {
                    await _webSocket.SendTypingAsync(true, token);
                    _isTypingSent = true;
                }
                await Task.Delay(3000, token);
                if (!token.IsCancellationRequested)
                {
                    await _webSocket.SendTypingAsync(false, token);
                    _isTypingSent = false;
                }
            }
            catch { }
        }, token);
    }

    partial void OnSelectedImportanceChanged(string value)
    {
        OnPropertyChanged(nameof(ImportanceNone));
        OnPropertyChanged(nameof(ImportanceGreen));
        OnPropertyChanged(nameof(ImportanceYellow));
        OnPropertyChanged(nameof(ImportanceRed));
    }

    partial void OnConversationTabChanged(string value)
    {
        // Changing tab rebuilds the thread root list as well as pane visibility.
        NotifyConversationPaneVisibility();
        RebuildThreadRootMessages();
    }

    partial void OnIsChannelsExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyChannelList));
    partial void OnIsEpisodesExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyEpisodeList));
    partial void OnIsDmsExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyDmList));
}
