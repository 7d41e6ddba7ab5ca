using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public partial class NotificationListItemViewModel : ObservableObject
{
    private const int ExpandCharThreshold = 90;

    [ObservableProperty]
    private bool _isUnread;

    [ObservableProperty]
    private bool _isExpanded;

    public NotificationListItemViewModel(Notification notification)
    {
        Notification = notification;
        IsUnread = string.IsNullOrWhiteSpace(notification.ReadAt);
        TimeAgo = FormatTimeAgo(notification.CreatedAt);
        // With no sender name this falls back to the title's first letter, and to "?" when the
        // title is empty.
        AvatarLetter = string.IsNullOrWhiteSpace(notification.ActorName)
            ? notification.Title.Length > 0
                ? char.ToUpperInvariant(notification.Title[0]).ToString()
                : "?" 
            : char.ToUpperInvariant(notification.ActorName.Trim()[0]).ToString();
        AccentBrush = new SolidColorBrush(Color.Parse(ResolveAccent(notification.Kind)));
    }

    public Notification Notification { get; }
    public string Title => Notification.Title;
    public string Body => Notification.Body;
    public bool HasBody => !string.IsNullOrWhiteSpace(Body);
    public string ActorName => Notification.ActorName;
    public bool HasActor => !string.IsNullOrWhiteSpace(ActorName);
    public string ActorLabel => HasActor ? $"Kimden: {ActorName}" : string.Empty;

    /// <summary>
    /// A body also counts as expandable when it has a line break, because the two-line limit can
    /// hide text even when the body is short.
    /// </summary>
    public bool CanExpand =>
        HasBody &&
        (Body.Length > ExpandCharThreshold ||
         Body.Contains('\n') ||
         Body.Contains('\r'));

    public string TimeAgo { get; }
    public string AvatarLetter { get; }
    public IBrush AccentBrush { get; }

    /// <summary>
    /// Zero lifts the line limit; collapsed bodies show at most two lines.
    /// </summary>
    public int BodyMaxLines => IsExpanded ? 0 : 2;

    public TextTrimming BodyTrimming => IsExpanded
        ? TextTrimming.None
        : TextTrimming.CharacterEllipsis;

    /// <summary>
    /// BodyMaxLines and BodyTrimming are computed from IsExpanded and have no backing field, so
    /// bindings hear of them only through these raised notifications.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(BodyMaxLines));
        OnPropertyChanged(nameof(BodyTrimming));
    }

    public void MarkRead() => IsUnread = false;

    /// <summary>
    /// Kinds are matched case-insensitively; null or unknown kinds get the default blue.
    /// </summary>
    private static string ResolveAccent(string kind) =>
        kind?.ToLowerInvariant() switch
        {
            "mention" => "#22C55E",
            "file" or "file_uploaded" => "#F97316",
            "task" or "task_assigned" => "#8B5CF6",
            "client_crash" => "#EF4444",
            _ => "#3B82F6",
        };

    private static string FormatTimeAgo(string createdAt)
    {
        if (string.IsNullOrWhiteSpace(createdAt) ||
            !DateTimeOffset.TryParse(createdAt, out var parsed))
        {
            return string.Empty;
        }

        var elapsed = DateTimeOffset.UtcNow - parsed.ToUniversalTime();
        if (elapsed.TotalMinutes < 1) return "Az önce";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes} dk önce";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours} sa önce";
        // Each band truncates toward zero, so 90 minutes gives "1 sa önce" and 47 hours gives "1
        // gün önce". A future timestamp gives a negative span and falls into "Az önce".
        if (elapsed.TotalDays < 7) return $"{(int)elapsed.TotalDays} gün önce";
        // From seven days on, the absolute local date replaces relative text.
        return parsed.LocalDateTime.ToString("MMM d");
    }
}
