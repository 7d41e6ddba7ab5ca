/*
 * Wraps domain data (project tasks, presence states and notifications) in read-only display models
 * whose labels are computed once, in their constructors, from the raw model fields. Due dates and
 * creation times arrive as strings and are parsed with DateTimeOffset.TryParse, so an empty or
 * unparseable value yields a placeholder instead of an exception. Only the notification item
 * changes after construction, through MarkRead. Two records pair a leaderboard score or an
 * activity with the matching directory user.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages
{
    public sealed class AssignedTaskItemViewModel
    {
        public AssignedTaskItemViewModel(ProjectTask task, string projectName)
        {
            Id = task.Id;
            ProjectId = task.ProjectId;
            ProjectName = projectName;
            Title = task.Title;
            Status = task.Status;
            ApprovalStatus = task.DoneApprovalStatus;
            // A null or whitespace priority shows as "Normal" rather than blank.
            Priority = string.IsNullOrWhiteSpace(task.Priority) ? "Normal" : task.Priority!;
            DueLabel = FormatDue(task.DueDate);
            // Parsed separately from DueLabel, so an unparseable date makes this false rather than
            // throwing.
            IsDueToday = DateTimeOffset.TryParse(task.DueDate, out var due)
                && due.LocalDateTime.Date == DateTime.Today;
        }

        public string Id { get; }
        public string ProjectId { get; }
        public string ProjectName { get; }
        public string Title { get; }
        public string Status { get; }
        public bool IsDueToday { get; }
        public bool IsInProgress => Status is "in_progress" or "in-progress" or "doing";
        public string ApprovalStatus { get; }

        /// <summary>
        /// First-class awaiting-approval status returned by the backend.
        /// Falls back to a status='review' check for older snapshots that did not surface DoneApprovalStatus.
        /// </summary>
        public bool IsAwaitingApproval =>
            ApprovalStatus == "pending" ||
            Status is "review" or "pending_review" or "awaiting_approval" or "in_review";

        public string StatusLabel
        {
            // In-progress is checked first, so a task whose ApprovalStatus is "pending" but whose
            // Status is "doing" still shows the in-progress label; unknown statuses pass through
            // unchanged.
            get
            {
                if (IsInProgress) return "Devam ediyor";
                if (IsAwaitingApproval) return "Onay bekliyor";
                return Status is "todo" or "open" ? "Yapılacak" : Status;
            }
        }

        public string Priority { get; }
        public string DueLabel { get; }

        /// <summary>
        /// Compares calendar dates in local time, so a due date late tomorrow evening gives the
        /// "tomorrow" label regardless of the hour. Past dates and dates two or more days out fall
        /// through to day and abbreviated month in tr-TR culture.
        /// </summary>
        private static string FormatDue(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso) ||
                !DateTimeOffset.TryParse(iso, out var due))
            {
                return "—";
            }

            var today = DateTime.Today;
            if (due.LocalDateTime.Date == today)
            {
                return "Bugün";
            }

            if (due.LocalDateTime.Date == today.AddDays(1))
            {
                return "Yarın";
            }

            return due.ToLocalTime().ToString(
                "d MMM",
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        }
    }

    public sealed class PresenceItemViewModel
    {
        public PresenceItemViewModel(string userId, string displayName, string status)
        {
            UserId = userId;
            DisplayName = displayName;
            Status = status;
            // The status must be non-null because Equals is called on it; the three statuses count
            // as online in any letter case.
            IsOnline = status.Equals("online", StringComparison.OrdinalIgnoreCase)
                || status.Equals("active", StringComparison.OrdinalIgnoreCase)
                || status.Equals("focus", StringComparison.OrdinalIgnoreCase);
        }

        public string UserId { get; }
        public string DisplayName { get; }
        public string Status { get; }
        public bool IsOnline { get; }
    }

    public sealed class NotificationItemViewModel : ObservableObject
    {
        public NotificationItemViewModel(Notification notification)
        {
            Notification = notification;
            // A notification counts as unread exactly when ReadAt is null or whitespace.
            IsUnread = string.IsNullOrWhiteSpace(notification.ReadAt);
            // Computed once, so the label does not advance while the item stays on screen.
            TimeAgo = FormatTimeAgo(notification.CreatedAt);
        }

        public Notification Notification { get; }
        public string Title => Notification.Title;
        public string Body => Notification.Body;

        public bool IsUnread { get; private set; }

        public string UnreadLabel => IsUnread ? "Unread" : "Read";

        public string TimeAgo { get; }

        /// <summary>
        /// Writes a round-trip UTC timestamp into the shared Notification model and raises change
        /// events for both properties, since UnreadLabel is derived from IsUnread.
        /// </summary>
        public void MarkRead()
        {
            Notification.ReadAt = DateTimeOffset.UtcNow.ToString("O");
            IsUnread = false;
            OnPropertyChanged(nameof(IsUnread));
            OnPropertyChanged(nameof(UnreadLabel));
        }

        private static string FormatTimeAgo(string? createdAt)
        {
            if (string.IsNullOrWhiteSpace(createdAt) ||
                !DateTimeOffset.TryParse(createdAt, out var created))
            {
                return string.Empty;
            }

            // A timestamp in the future gives a negative difference and so falls into the "just
            // now" branch. For example, 90 minutes ago fails the under-60-minutes test, and
            // TotalHours 1.5 truncates to "1 saat önce".
            var diff = DateTimeOffset.UtcNow - created.ToUniversalTime();

            if (diff.TotalMinutes < 1)
            {
                return "Az önce";
            }

            if (diff.TotalMinutes < 60)
            {
                return $"{(int)diff.TotalMinutes} dk önce";
            }

            if (diff.TotalHours < 24)
            {
                return $"{(int)diff.TotalHours} saat önce";
            }

            if (diff.TotalDays < 7)
            {
                return $"{(int)diff.TotalDays} gün önce";
            }

            // Unlike FormatDue, this uses the current culture.
            return created.LocalDateTime.ToString("MMM d");
        }
    }

    public sealed record ScorePerson(
        UserScoreLeaderboardEntry Score,
        DirectoryUserViewModel Person)
    {
        /// <summary>
        /// Only ranks 1 to 3 set a flag; every other rank leaves all three false.
        /// </summary>
        public bool IsFirst => Score.Rank == 1;
        public bool IsSecond => Score.Rank == 2;
        public bool IsThird => Score.Rank == 3;
    }

    public sealed record ActivityPerson(
        NotificationItemViewModel Activity,
        DirectoryUserViewModel Person);
}
