using System.Globalization;
using Avalonia.Media;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// One person the task detail offers as assignee. The unassigned chip has no user id; the lists are
/// rebuilt on every change, so the selection is fixed at construction.
/// </summary>
public sealed class TaskAssigneeChipViewModel
{
    private TaskAssigneeChipViewModel(string? userId, string displayName, bool isSelected, bool isSelf)
    {
        UserId = userId;
        DisplayName = displayName;
        IsSelected = isSelected;
        IsSelf = isSelf;
    }

    public string? UserId { get; }
    public string DisplayName { get; }
    public bool IsSelected { get; }
    public bool IsSelf { get; }
    public bool IsUnassigned => UserId is null;

    /// <summary>Up to two initials of the name, "?" for the unassigned chip or a blank name.</summary>
    public string Initials
    {
        get
        {
            var parts = IsUnassigned ? Array.Empty<string>() : DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "?" : string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        }
    }

    public static TaskAssigneeChipViewModel Unassigned(bool isSelected) => new(null, "Atanmadı", isSelected, false);

    public static TaskAssigneeChipViewModel FromSelf(string userId, string displayName, bool isSelected) =>
        new(userId, string.IsNullOrWhiteSpace(displayName) ? "Ben" : displayName + " (ben)", isSelected, true);

    /// <summary>A member without a display name is shown by id.</summary>
    public static TaskAssigneeChipViewModel FromMember(ProjectMember member, bool isSelected) =>
        new(member.Id, string.IsNullOrWhiteSpace(member.DisplayName) ? member.Id : member.DisplayName, isSelected, false);

    public override string ToString() => DisplayName;
}

/// <summary>One priority choice of the task detail, with its chip colours.</summary>
public sealed class TaskPriorityOptionViewModel
{
    public TaskPriorityOptionViewModel(string value, string label, string background, string foreground, string border, string selectedValue)
    {
        Value = value;
        Label = label;
        Background = new SolidColorBrush(Color.Parse(background));
        Foreground = new SolidColorBrush(Color.Parse(foreground));
        BorderBrush = new SolidColorBrush(Color.Parse(border));
        IsSelected = string.Equals(value, selectedValue, StringComparison.OrdinalIgnoreCase);
    }

    public string Value { get; }
    public string Label { get; }
    public IBrush Background { get; }
    public IBrush Foreground { get; }
    public IBrush BorderBrush { get; }
    public bool IsSelected { get; }
}

/// <summary>A reminder of the selected task.</summary>
public sealed class TaskReminderItemViewModel
{
    private TaskReminderItemViewModel(TaskReminder reminder)
    {
        Id = reminder.Id;
        RemindAt = reminder.RemindAt;
        Note = reminder.Note ?? string.Empty;
    }

    public string Id { get; }
    public string RemindAt { get; }
    public string Note { get; }
    public bool HasNote => Note.Length > 0;

    /// <summary>The reminder time in local time, or the stored text when it does not parse.</summary>
    public string RemindAtLabel => DateTimeOffset.TryParse(RemindAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
        ? at.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
        : RemindAt;

    public static TaskReminderItemViewModel From(TaskReminder reminder) => new(reminder);
}

/// <summary>A subtask row of the selected task's subtask panel.</summary>
public sealed class SubtaskItemViewModel
{
    public SubtaskItemViewModel(ProjectTask task, string statusText, bool isCompleted, bool isAwaitingApproval)
    {
        TaskId = task.Id;
        Title = task.Title;
        Subtitle = string.IsNullOrWhiteSpace(task.AssigneeName) ? "Atanmadı" : task.AssigneeName;
        StatusText = statusText;
        IsCompleted = isCompleted;
        IsAwaitingApproval = isAwaitingApproval;
    }

    public string TaskId { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string StatusText { get; }
    public bool IsCompleted { get; }
    public bool IsAwaitingApproval { get; }
    public bool IsInProgress => !IsCompleted && IsAwaitingApproval;
    public bool IsPending => !IsCompleted && !IsAwaitingApproval;
}
