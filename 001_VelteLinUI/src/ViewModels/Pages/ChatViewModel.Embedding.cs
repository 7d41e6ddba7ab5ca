/*
 * Partial ChatViewModel members for showing the chat pane inside another screen, opening and
 * closing rooms from outside the normal list, limiting writing and mention candidates, and holding
 * bound text fields. External channels are selected by assigning SelectedChannelItem while
 * _selectingExternalChannel is set, then loading the room through SelectChannelAsync. Favorite
 * toggling sends the change to the API, stores the returned preference in ChatPreferences, copies
 * it onto the list item, and then reloads or regroups the list. Disposal removes the service event
 * handlers, clears the active room markers, frees avatars and closes the WebSocket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.IO.Compression;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Modules;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase, IAsyncDisposable, IPersistentPage
{
    /// <summary>
    /// Get-only, so the embedded layout below cannot change after construction.
    /// </summary>
    public bool IsEmbedded { get; }

    /// <summary>
    /// Embedded mode draws no message border; otherwise only a 3-unit left border is drawn.
    /// </summary>
    public Avalonia.Thickness MessageBorderThickness =>
        IsEmbedded ? new Avalonia.Thickness(0) : new Avalonia.Thickness(3, 0, 0, 0);
    /// <summary>
    /// When embedded, both toolbars are hidden; otherwise exactly one of the two is true, chosen by
    /// IsCompactToolbar.
    /// </summary>
    public bool ShowFullToolbar => !IsEmbedded && !IsCompactToolbar;
    public bool ShowCompactToolbar => !IsEmbedded && IsCompactToolbar;

    public event Action? RoomMetadataChanged;

    /// <summary>
    /// 他画面で開いている部屋を表示する。チャット画面では通常一覧に
    /// ない部屋でもメッセージ・入力欄を使えるようにし、文脈カードを隠す。
    /// </summary>
    public async Task ShowExternalChannelAsync(Channel channel)
    {
        _selectingExternalChannel = true;
        // The flag is set only during this assignment and cleared in finally even if the setter
        // throws. A new list item wraps the channel so it can be selected even when it is absent
        // from the channel list.
        try { SelectedChannelItem = new ChannelListItemViewModel(channel, 0, false, false); }
        finally { _selectingExternalChannel = false; }
        await SelectChannelAsync(channel);
    }

    public async Task CloseExternalChannelAsync()
    {
        // Write access is revoked first, while SelectedChannelItem is still set, because
        // SetExternalWriteAccess changes nothing when the selection is null.
        SetExternalWriteAccess(false);
        await DisconnectWebSocketAsync();
        Messages.Clear();
        ClearPendingAttachments();
        MessageDraft = "";
        _selectingExternalChannel = true;
        // The selection is cleared last, after the socket, messages, attachments and draft are
        // reset.
        try { SelectedChannelItem = null; }
        finally { _selectingExternalChannel = false; }
    }

    /// <summary>
    /// 他画面スレッドから開いた部屋の書き込み権を上書きする。当事者だけが
    /// 返信できる通知スレッドでは、他 participant の表示・入力を避ける。
    /// </summary>
    public void SetExternalWriteAccess(bool canWrite)
    {
        // With no selection, this only refreshes pane visibility.
        if (SelectedChannelItem is not null)
            SelectedChannelItem.Channel.CanWrite = canWrite;
        NotifyConversationPaneVisibility();
    }

    /// <summary>メンション候補を指定の人に絞る（通知スレッド内だけ）。</summary>
    public void RestrictMentionUsers(IEnumerable<string> ids)
    {
        // Keeps the allowed set and filters the current list. For example, ids {a, b} with users a
        // and c leaves only a. Duplicate ids collapse, and an empty input empties the list.
        var allowed = _allowedMentionIds = ids.ToHashSet();
        _mentionUsers = _mentionUsers.Where(u => allowed.Contains(u.Id)).ToList();
    }

    [ObservableProperty] private string _editChannelName = "";
    [ObservableProperty] private string _editChannelDescription = "";
    [ObservableProperty] private string _editChannelIcon = "";

    [ObservableProperty] private string _sharedFilesStatus = "";

    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _messageDraft = "";
    [ObservableProperty] private string _typingIndicator = "";

    // CREATE CHANNEL
    [ObservableProperty] private string _newChannelName = "";
    [ObservableProperty] private string _newChannelIcon = "";
    [ObservableProperty] private string _createProjectName = "";
    [ObservableProperty] private string _createProjectDescription = "";
    [ObservableProperty] private string _createProjectSeason = "";
    [ObservableProperty] private string _createProjectEpisode = "";
    [ObservableProperty] private string _newDmUserQuery = "";
    [ObservableProperty] private string _selectedImportance = "none";

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so service events cannot reach this instance while it is
        // torn down.
        _services.UnreadStore.Changed -= OnUnreadChanged;
        _services.ChatPreferences.Changed -= OnPreferencesChanged;
        _services.DepartmentContext.ActiveDepartmentChanged -= OnDepartmentContextChanged;
        _services.DepartmentContext.DepartmentsChanged -= OnDepartmentContextChanged;

        // Clearing both markers stops the user event service from treating any room here as
        // active.
        _services.UserEvents.ActiveChannelId = null;
        _services.UserEvents.ActiveDmPartnerId = null;
        foreach (var dm in DmPartners) dm.DisposeAvatar();
        foreach (var ep in EpisodeChats) ep.DisposeAvatar();
        await DisconnectWebSocketAsync();
    }

    // お気に入りの切替。チャンネル・DM でターゲット渡しかパネルからかで分岐。
    [RelayCommand]
    private async Task ToggleFavoriteAsync(object? target = null)
    {
        // Branches are tried in order: an explicit DM target, an explicit channel target, the
        // selected DM in DM mode, then the selected channel. If none applies, no API call is made,
        // but the two notifications below still fire.
        try
        {
            if (target is DmPartnerItemViewModel dm)
            {
                var newFav = !dm.IsFavorite;
                // Local state is taken from the server's returned preference, not from newFav, so
                // it matches what was stored.
                var pref = await _services.ApiClient.UpdateDmPreferenceAsync(dm.UserId, new UpdateChatPreferenceRequest { Favorite = newFav });
                _services.ChatPreferences.SetDm(dm.UserId, pref);
                // store 反映で通知スタイルは更新されるが、並び替え前のソート順維持のため
                // 直接当てる（並び替え後と順序が食い違う瞬間を避ける）。
                dm.IsMuted = pref.Muted;
                dm.IsFavorite = pref.Favorite;
                // DMs are reloaded, whereas channels only need RebuildChannelGroups.
                await LoadDmPartnersAsync();
            }
            else if (target is ChannelListItemViewModel channel)
            {
                var newFav = !channel.IsFavorite;
                var pref = await _services.ApiClient.UpdateChannelPreferenceAsync(channel.Channel.Id, new UpdateChatPreferenceRequest { Favorite = newFav });
                _services.ChatPreferences.SetChannel(channel.Channel.Id, pref);
                channel.IsMuted = pref.Muted;
                channel.IsFavorite = pref.Favorite;
                RebuildChannelGroups();
            }
            else if (IsDmMode && SelectedDmPartner is not null)
            {
                var newFav = !SelectedDmPartner.IsFavorite;
                var pref = await _services.ApiClient.UpdateDmPreferenceAsync(SelectedDmPartner.UserId, new UpdateChatPreferenceRequest { Favorite = newFav });
                _services.ChatPreferences.SetDm(SelectedDmPartner.UserId, pref);
                SelectedDmPartner.IsMuted = pref.Muted;
                SelectedDmPartner.IsFavorite = pref.Favorite;
                await LoadDmPartnersAsync();
            }
            else if (SelectedChannelItem is not null)
            {
                // 通知パネルから呼ばれた場合はここへ来る。
                var newFav = !SelectedChannelItem.IsFavorite;
                var pref = await _services.ApiClient.UpdateChannelPreferenceAsync(SelectedChannelItem.Channel.Id, new UpdateChatPreferenceRequest { Favorite = newFav });
                _services.ChatPreferences.SetChannel(SelectedChannelItem.Channel.Id, pref);
                SelectedChannelItem.IsMuted = pref.Muted;
                SelectedChannelItem.IsFavorite = pref.Favorite;
                RebuildChannelGroups(); // お気に入りグループ移動のため再構築
            }
            OnPropertyChanged(nameof(SelectedIsFavorite));
            OnPropertyChanged(nameof(FavoriteLabel));
        }
        catch (Exception ex)
        {
            // A failed API call leaves the item's flags unchanged and shows only the exception
            // message.
            ErrorMessage = ex.Message;
        }
    }
}
