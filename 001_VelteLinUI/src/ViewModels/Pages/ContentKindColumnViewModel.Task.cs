using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Per-column task state: the assignee, due date and notification recipients of the
/// task that belongs to this kind. They are tracked against the last saved baseline so
/// the editor knows when there is something to save. Split from
/// ContentKindColumnViewModel.cs as a partial class.
/// </summary>
public partial class ContentKindColumnViewModel
{
    public string DoneStatusId { get; set; } = "done";

    [ObservableProperty] private string? _taskId;
    [ObservableProperty] private ProjectMember? _selectedAssignee;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private bool _isSavingTask;

    private string? _savedAssigneeId;
    private string? _savedAssigneeName;
    private DateTime? _savedDueDate;
    private bool _savedTaskDone;

    // Who is notified about this kind's workflow changes.
    public IReadOnlyList<string> NotificationRecipientIds { get; private set; } = Array.Empty<string>();
    private List<string> _savedRecipientIds = new();
    public SearchMultiSelectViewModel NotificationRecipients { get; } = new()
    {
        Placeholder = "Bildirim alacak kişi seç",
        IconKind = Material.Icons.MaterialIconKind.UserGroup,
    };

    // The column's deadline state: the due date, whether the work is already finished
    // (approved or task done) and today's date.
    public DeadlineViewModel TaskDeadline => new(
        DueDate?.ToString("yyyy-MM-dd"), IsApproved || _savedTaskDone, DateTime.Today);

    // True when the chosen recipient set differs from the last saved one (by membership,
    // order-insensitive).
    public bool RecipientsChanged => !_savedRecipientIds.ToHashSet(StringComparer.Ordinal)
        .SetEquals(NotificationRecipientIds);

    private void SyncRecipients()
    {
        // Builds the recipient picker from the whole roster. The callback stores the picked ids
        // and then calls this method again, so the picker is rebuilt around the new selection and
        // the dirty flags are raised.
        NotificationRecipients.Sync(AssigneeOptions.Select(m => new SelectionOption(m.Id, m.DisplayName)), NotificationRecipientIds, ids =>
        {
            NotificationRecipientIds = ids;
            SyncRecipients();
            NotifyTaskState();
            return Task.CompletedTask;
        });
    }

    public bool HasTask => !string.IsNullOrWhiteSpace(TaskId);

    public bool AssigneeChanged => !string.Equals(SelectedAssignee?.Id ?? string.Empty, _savedAssigneeId ?? string.Empty, StringComparison.Ordinal);

    public bool DueDateChanged => Date(DueDate) != Date(_savedDueDate);

    public bool IsTaskDirty => AssigneeChanged || DueDateChanged || RecipientsChanged;

    public bool CanSaveTask => IsTaskDirty && !IsSavingTask;

    public bool IsTaskOverdue => DueDate is { } d && d.Date < DateTime.Today;

    public DirectoryUserViewModel? AssigneeDirectory => SelectedAssignee is { } a
        ? UserDirectory.Current?.Resolve(a.Id, a.DisplayName) : null;
    public bool HasAssignee => SelectedAssignee is not null;

    public string TaskAssigneeLabel => SelectedAssignee?.DisplayName ?? "Atanmamış";

    public string TaskDueLabel => DueDate is { } d ? d.ToString("d", CultureInfo.CurrentCulture) : "Tarih seç";

    /// <summary>
    /// Refreshes the saved baseline from the given task (or clears it entirely for a
    /// column with none) and resets the draft to match.
    /// </summary>
    public void ApplyTask(ProjectTask? task)
    {
        TaskId = task?.Id;
        // A blank assignee id is stored as null. AssigneeChanged counts null and empty as equal,
        // so a blank id does not show as a change.
        _savedAssigneeId = string.IsNullOrWhiteSpace(task?.AssigneeId) ? null : task.AssigneeId;
        _savedAssigneeName = task?.AssigneeName;
        _savedDueDate = ParseTaskDate(task?.DueDate);
        // With no task, Status is null and never equals DoneStatusId, so the baseline counts as
        // not done.
        _savedTaskDone = task?.Status == DoneStatusId;
        // Copied into a new list so later draft edits cannot alter the saved baseline.
        _savedRecipientIds = task?.NotificationRecipientIds.ToList() ?? new List<string>();
        ResetTaskDraft();
    }

    /// <summary>
    /// Restores the editable draft fields to the last saved baseline.
    /// </summary>
    public void ResetTaskDraft()
    {
        // A task assigned to someone missing from the roster still shows: the assignee
        // is added to the options.
        SelectedAssignee = string.IsNullOrWhiteSpace(_savedAssigneeId)
            ? null
            : AssigneeOptions.FirstOrDefault(m => string.Equals(m.Id, _savedAssigneeId, StringComparison.Ordinal))
              ?? AddMissingAssigneeOption();
        DueDate = _savedDueDate;
        // A copy again, so that picking recipients replaces the draft list and leaves
        // _savedRecipientIds as the baseline to compare against.
        NotificationRecipientIds = _savedRecipientIds.ToList();
        SyncRecipients();
        // SelectedAssignee and DueDate raise their own notifications only when their values
        // change. Calling this also refreshes the dirty flags when only the recipients were reset.
        NotifyTaskState();
    }

    /// <summary>
    /// Adds an entry to the shared roster. The roster's CollectionChanged handler then rebuilds the
    /// recipient picker, and every column that shares the roster also sees the new entry.
    /// </summary>
    private ProjectMember AddMissingAssigneeOption()
    {
        ProjectMember option = new()
        {
            Id = _savedAssigneeId,
            DisplayName = string.IsNullOrWhiteSpace(_savedAssigneeName) ? _savedAssigneeId : _savedAssigneeName,
        };
        AssigneeOptions.Add(option);
        return option;
    }

    private static DateTime? ParseTaskDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Parsing is culture-invariant with RoundtripKind, and only the date part is kept. For
        // example, "2024-05-03T22:00:00Z" becomes 2024-05-03. Text that cannot be parsed is
        // treated the same as having no due date.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// Compares by calendar day only, so a time-of-day difference between the picker and the saved
    /// value never counts as a change.
    /// </summary>
    private static DateTime? Date(DateTime? value) => value?.Date;

    /// <summary>
    /// Every derived task property depends on the draft fields, the baseline or IsSavingTask, so
    /// each one is raised here together.
    /// </summary>
    private void NotifyTaskState()
    {
        OnPropertyChanged(nameof(RecipientsChanged));
        OnPropertyChanged(nameof(AssigneeChanged));
        OnPropertyChanged(nameof(DueDateChanged));
        OnPropertyChanged(nameof(IsTaskDirty));
        OnPropertyChanged(nameof(CanSaveTask));
        OnPropertyChanged(nameof(IsTaskOverdue));
        OnPropertyChanged(nameof(TaskAssigneeLabel));
        OnPropertyChanged(nameof(AssigneeDirectory));
        OnPropertyChanged(nameof(HasAssignee));
        OnPropertyChanged(nameof(TaskDueLabel));
        // TaskDeadline builds a new object on every read. Raising it makes the binding fetch a
        // fresh one that uses the current date.
        OnPropertyChanged(nameof(TaskDeadline));
    }

    partial void OnTaskIdChanged(string? value)
    {
        OnPropertyChanged(nameof(HasTask));
        NotifyTaskState();
    }

    partial void OnSelectedAssigneeChanged(ProjectMember? value) => NotifyTaskState();

    partial void OnDueDateChanged(DateTime? value) => NotifyTaskState();

    /// <summary>
    /// CanSaveTask depends on IsSavingTask, so save stays disabled while a save is running.
    /// </summary>
    partial void OnIsSavingTaskChanged(bool value) => NotifyTaskState();
}
