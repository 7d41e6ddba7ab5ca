/*
 * Keeps the notification pill and its flyout panel in sync with the server's notification list.
 * Loaded and live notifications are held in one master list. Every change to filter, search text
 * or read state rebuilds the day-grouped rows from that list. Opening the panel triggers a
 * refresh. Marking items read calls the API first and updates local state only after the call
 * succeeds. Live events are queued onto the UI thread and skipped when their Id is already known.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// Notification pill + flyout panel (filters, search, inline rows).
/// </summary>
public partial class NotificationDockViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Called with the clicked notification after the panel has been closed.
    /// </summary>
    private readonly Action<Notification> _navigate;
    private readonly Action _openSettings;
    private readonly Action _viewAll;

    [ObservableProperty]
    private bool _isPanelOpen;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Holds one of "all", "mentions" or "unread", because SetFilter ignores any other value; each
    /// change rebuilds the groups.
    /// </summary>
    [ObservableProperty]
    private string _filter = "all";

    /// <summary>
    /// Recomputed from the full list on load, raised by live events and lowered by mark-read. It
    /// ignores the active filter and search, and its change handler derives the pill label.
    /// </summary>
    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty]
    private string _pillLabel = "Bildirimler";

    public ObservableCollection<NotificationDayGroupViewModel> Groups { get; } = new();

    /// <summary>
    /// Master list, newest first after ApplyList. ReadAt is changed in place on these objects, and
    /// Groups is always derived from them.
    /// </summary>
    private List<Notification> _all = new();

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public NotificationDockViewModel(
        AppServices services,
        Action<Notification> navigate,
        Action openSettings,
        Action viewAll)
    {
        _services = services;
        _navigate = navigate;
        _openSettings = openSettings;
        _viewAll = viewAll;
    }

    public bool HasUnread => UnreadCount > 0;
    public bool IsUnreadFilter => Filter == "unread";
    public bool IsAllFilter => Filter == "all";
    public bool IsMentionsFilter => Filter == "mentions";

    /// <summary>
    /// For example, 150 shows "99+" and 7 shows "7".
    /// </summary>
    public string UnreadBadgeLabel => UnreadCount > 99 ? "99+" : UnreadCount.ToString();

    /// <summary>
    /// Not raised automatically. RebuildGroups, RefreshAsync's finally block and
    /// OnErrorMessageChanged raise it explicitly.
    /// </summary>
    public bool ShowEmpty => !IsLoading && !HasError && Groups.Count == 0;

    [RelayCommand]
    private void TogglePanel() => IsPanelOpen = !IsPanelOpen;

    [RelayCommand]
    private void ClosePanel() => IsPanelOpen = false;

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // Null and unknown values leave Filter unchanged.
        if (filter is "all" or "mentions" or "unread")
            Filter = filter;
    }

    [RelayCommand]
    private void OpenSettings() => _openSettings();

    [RelayCommand]
    private void ViewAll()
    {
        IsPanelOpen = false;
        _viewAll();
    }

    [RelayCommand]
    private async Task MarkAllReadAsync()
    {
        try
        {
            ErrorMessage = null;
            // The server call comes first, so a failure jumps to the catch and leaves every row
            // unread locally.
            await _services.ApiClient.MarkAllNotificationsReadAsync();
            foreach (var n in _all)
            {
                // Existing ReadAt values are kept. New ones use the round-trip "O" format, so the
                // blank check in RebuildGroups treats them as read.
                if (n.ReadAt is null)
                    n.ReadAt = DateTimeOffset.UtcNow.ToString("O");
            }

            UnreadCount = 0;
            // A full rebuild is needed because rows under the unread filter must disappear.
            RebuildGroups();
        }
        catch
        {
            ErrorMessage = "Bildirimler okundu olarak işaretlenemedi. Lütfen tekrar deneyin.";
        }
    }

    [RelayCommand]
    private async Task MarkReadAsync(NotificationListItemViewModel? item)
    {
        // Already-read rows return without a request, so the count is never decremented twice for
        // one item.
        if (item == null || !item.IsUnread)
            return;

        try
        {
            ErrorMessage = null;
            await _services.ApiClient.MarkNotificationReadAsync(item.Notification.Id);
            item.MarkRead();
            if (item.Notification.ReadAt is null)
                item.Notification.ReadAt = DateTimeOffset.UtcNow.ToString("O");

            // Clamped so the count cannot go below zero if it is already 0.
            UnreadCount = Math.Max(0, UnreadCount - 1);
            // Under the other filters the row stays and only its own state changes; only the
            // unread filter needs the row removed.
            if (IsUnreadFilter)
                RebuildGroups();
        }
        catch
        {
            ErrorMessage = "Bildirim okundu olarak işaretlenemedi. Lütfen tekrar deneyin.";
        }
    }

    [RelayCommand]
    private async Task OpenNotificationAsync(NotificationListItemViewModel? item)
    {
        if (item == null)
            return;

        // Expand mention body inline.
        if (item.CanExpand && !item.IsExpanded)
        {
            CollapseAllBodies(exceptThis: item);
            item.IsExpanded = true;
            await MarkReadQuietAsync(item);
            return;
        }

        try
        {
            await MarkReadQuietAsync(item);
        }
        catch
        {
            // Navigation is more important than stale read state.
        }

        // The panel closes before navigating, whether or not marking read succeeded.
        IsPanelOpen = false;
        _navigate(item.Notification);
    }

    private async Task MarkReadQuietAsync(NotificationListItemViewModel item)
    {
        // Same steps as MarkReadAsync, but it reports failure through ErrorMessage instead of
        // throwing, so opening can proceed.
        if (!item.IsUnread)
            return;

        try
        {
            ErrorMessage = null;
            await _services.ApiClient.MarkNotificationReadAsync(item.Notification.Id);
            item.MarkRead();
            if (item.Notification.ReadAt is null)
                item.Notification.ReadAt = DateTimeOffset.UtcNow.ToString("O");

            UnreadCount = Math.Max(0, UnreadCount - 1);
            if (IsUnreadFilter)
                RebuildGroups();
        }
        catch
        {
            ErrorMessage = "Bildirim okundu olarak işaretlenemedi. Lütfen tekrar deneyin.";
        }
    }

    /// <summary>
    /// Keeps at most one body expanded, apart from the row passed in.
    /// </summary>
    private void CollapseAllBodies(NotificationListItemViewModel? exceptThis = null)
    {
        foreach (var group in Groups)
        {
            foreach (var item in group.Items)
            {
                if (!ReferenceEquals(item, exceptThis) && item.IsExpanded)
                    item.IsExpanded = false;
            }
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // An overlapping refresh, for example from reopening the panel mid-load, returns
        // immediately.
        if (IsLoading)
            return;

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var list = await _services.ApiClient.ListNotificationsAsync();
            ApplyList(list);
        }
        catch
        {
            ErrorMessage = "Bildirimler yüklenemedi. Yenile düğmesiyle tekrar deneyin.";
        }
        finally
        {
            IsLoading = false;
            // Raised here because changing IsLoading does not notify ShowEmpty by itself.
            OnPropertyChanged(nameof(ShowEmpty));
        }
    }

    public void IngestLiveNotification(UserEventNotification evt)
    {
        // Queued onto the UI thread so that _all and the bound Groups collection are only touched
        // there.
        Dispatcher.UIThread.Post(() =>
        {
            var n = new Notification
            {
                Id = string.IsNullOrWhiteSpace(evt.Id) ? Guid.NewGuid().ToString("N") : evt.Id,
                Kind = evt.Kind ?? "message",
                Title = evt.Title ?? "New notification",
                Body = evt.Body,
                ChannelId = evt.ChannelId,
                MessageId = evt.MessageId,
                ActorId = evt.SenderId,
                ActorName = evt.ActorName ?? evt.SenderName,
                ProjectId = evt.ProjectId,
                TaskId = evt.TaskId,
                CreatedAt = string.IsNullOrWhiteSpace(evt.CreatedAt)
                    ? DateTimeOffset.UtcNow.ToString("O")
                    : evt.CreatedAt
            };

            // An event whose Id is already in the list, such as one already fetched by a refresh,
            // is ignored.
            if (_all.Any(x => x.Id == n.Id))
                return;

            // Placed at the front without re-sorting.
            _all.Insert(0, n);
            if (string.IsNullOrWhiteSpace(n.ReadAt))
                UnreadCount++;

            RebuildGroups();
        });
    }

    private void ApplyList(List<Notification> list)
    {
        // Dates that cannot be parsed sort as MinValue, which puts them at the end.
        _all = list
            .OrderByDescending(n => ParseTime(n.CreatedAt) ?? DateTimeOffset.MinValue)
            .ToList();

        // A blank ReadAt counts as unread.
        UnreadCount = _all.Count(n => string.IsNullOrWhiteSpace(n.ReadAt));
        RebuildGroups();
    }

    partial void OnIsPanelOpenChanged(bool value)
    {
        // Fire-and-forget. Closing the panel does not refresh.
        if (value)
            _ = RefreshAsync();
    }

    partial void OnSearchTextChanged(string value) => RebuildGroups();

    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ShowEmpty));
    }

    partial void OnFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsUnreadFilter));
        OnPropertyChanged(nameof(IsMentionsFilter));
        RebuildGroups();
    }

    partial void OnUnreadCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(UnreadBadgeLabel));
        PillLabel = value > 0 ? $"{value} okunmamış bildirim" : "Bildirimler";
    }

    /// <summary>
    /// Clears and rebuilds all rows. The filters combine with AND. Search trims the term and
    /// matches it without regard to case, in the current culture, against Title, Body or ActorName.
    /// </summary>
    private void RebuildGroups()
    {
        Groups.Clear();

        IEnumerable<Notification> filtered = _all;
        if (Filter == "mentions")
            filtered = filtered.Where(n => string.Equals(n.Kind, "mention", StringComparison.OrdinalIgnoreCase));
        if (IsUnreadFilter)
            filtered = filtered.Where(n => string.IsNullOrWhiteSpace(n.ReadAt));

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var term = SearchText.Trim();
            filtered = filtered.Where(n =>
                n.Title.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (n.Body?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (n.ActorName?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false));
        }

        // Bucket boundaries use local calendar days.
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        // Fixed order is today, yesterday, earlier. Within a bucket, items keep the order of _all,
        // and empty buckets are skipped.
        var buckets = new[]
        {
            ("BUGÜN", new List<Notification>()),
            ("DÜN", new List<Notification>()),
            ("DAHA ÖNCE", new List<Notification>())
        };

        foreach (var n in filtered)
        {
            // Timestamps are converted to local time before comparing. For example, 23:30 UTC on
            // the previous day in a UTC+3 zone is 02:30 today and lands in the first bucket. An
            // unparseable date gives null and goes to the last bucket.
            var day = ParseTime(n.CreatedAt)?.ToLocalTime().Date;
            if (day == today)
                buckets[0].Item2.Add(n);
            else if (day == yesterday)
                buckets[1].Item2.Add(n);
            else
                buckets[2].Item2.Add(n);
        }

        foreach (var (label, items) in buckets)
        {
            if (items.Count == 0)
                continue;

            var group = new NotificationDayGroupViewModel(label);
            // Row view models are recreated on every rebuild, so state held on a row does not
            // carry over.
            foreach (var n in items)
                group.Items.Add(new NotificationListItemViewModel(n));

            Groups.Add(group);
        }

        OnPropertyChanged(nameof(ShowEmpty));
    }

    /// <summary>
    /// Parses with the current culture. Null or invalid text gives null, and valid values are
    /// normalised to UTC so that sorting compares like with like.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value) =>
        DateTimeOffset.TryParse(value, out var d) ? d.ToUniversalTime() : null;
}

/// <summary>
/// One day bucket: a fixed label plus its rows, filled once by RebuildGroups.
/// </summary>
public class NotificationDayGroupViewModel : ObservableObject
{
    public string Label { get; }
    public ObservableCollection<NotificationListItemViewModel> Items { get; } = new();

    public NotificationDayGroupViewModel(string label)
    {
        Label = label;
    }
}
