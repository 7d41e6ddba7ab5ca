/*
 * Backs the task board's project-settings, subtask and timeline features with commands and derived
 * properties. Settings commands call the API, update the local lists only after the call succeeds,
 * and put any failure text in an error property. Subtask logic reads the loaded task list
 * `_allTasks` through `FindTask`. From it, the code counts finished and open child tasks, builds
 * the reason a parent may not move to the done column, and fills the selected task's subtask
 * panel. After a subtask is created, the board is reloaded and the parent is pushed into every
 * card that shows it. Timeline properties derive sizes, offsets and labels from the week width,
 * the focus date and the week headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    // ============================================================
    // Project Settings — Danger Zone: proje silme
    // ============================================================

    [RelayCommand]
    private async Task ConfirmDeleteProjectAsync()
    {
        // Runs only while the confirmation is shown, deletion is permitted and no delete is
        // already running, so a repeated click cannot send a second request.
        if (!ShowDeleteProjectConfirm || !CanDeleteProject || IsDeletingProject) return;

        IsDeletingProject = true;
        DeleteProjectErrorMessage = string.Empty;
        try
        {
            // If the call throws, the dialog stays open, no navigation happens and the exception
            // message is shown instead.
            await _services.ApiClient.DeleteProjectAsync(ProjectId, DeleteProjectFiles);
            ShowDeleteProjectConfirm = false;
            _goBack(); // Ana projeler listesine dön
        }
        catch (Exception ex)
        {
            DeleteProjectErrorMessage = ex.Message;
        }
        finally
        {
            // The busy flag is cleared on success and on failure, so the command can run again.
            IsDeletingProject = false;
        }
    }

    // ── Project Settings: General kaydetme ──

    [RelayCommand]
    private async Task SaveProjectGeneralSettingsAsync()
    {
        // Validation happens before the busy flag is set, so an invalid form never reaches the
        // API.
        if (string.IsNullOrWhiteSpace(SettingsProjectName))
        {
            SettingsErrorMessage = "Project name is required.";
            return;
        }
        // Only the date parts are compared, so two values on the same day pass even if their times
        // differ.
        if (SettingsEndDate.HasValue && SettingsStartDate.HasValue && SettingsEndDate.Value.Date < SettingsStartDate.Value.Date)
        {
            SettingsErrorMessage = "End date cannot be before start date.";
            return;
        }

        IsSavingProjectSettings = true;
        SettingsErrorMessage = string.Empty;
        try
        {
            // Season and episode are cast and raised to at least 1, so 0 is sent as 1. Any status
            // other than "Passive" or "Complete" sends both flags false. Unset dates go as empty
            // strings, not null.
            var updated = await _services.ApiClient.UpdateProjectAsync(ProjectId, new UpdateProjectRequest
            {
                Name = SettingsProjectName.Trim(),
                Description = SettingsDescription.Trim(),
                SeasonNumber = Math.Max(1, (int)SettingsSeasonNumber),
                EpisodeNumber = Math.Max(1, (int)SettingsEpisodeNumber),
                IsPrivate = SettingsIsPrivate,
                IsPassive = SettingsStatus == "Passive",
                IsCompleted = SettingsStatus == "Complete",
                RoleBasedTaskVisibility = SettingsRoleBasedTaskVisibility,
                StartDate = SettingsStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                EndDate = SettingsEndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty
            });
            // The form is refreshed from the server's returned project, not from the local fields.
            ApplyProjectGeneralSettings(updated);
            StatusMessage = "Project settings saved.";
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
        finally
        {
            IsSavingProjectSettings = false;
        }
    }

    // ── Project Settings: Members — ekle / çıkar ──

    [RelayCommand]
    private async Task AddProjectMemberAsync()
    {
        if (SelectedUserToAdd == null) return;
        SettingsErrorMessage = string.Empty;
        try
        {
            var member = await _services.ApiClient.AddProjectMemberAsync(ProjectId, SelectedUserToAdd.Id);
            // Ownership is decided locally by an ordinal id match with `_projectOwnerId`. A blank
            // owner id marks nobody as owner, which then lets that member be removed.
            member.IsOwner = !string.IsNullOrWhiteSpace(_projectOwnerId)
                && string.Equals(member.Id, _projectOwnerId, StringComparison.Ordinal);
            ProjectMembers.Add(member);
            await RefreshAvailableUsersAsync(); // re-filter: added user leaves the list
            StatusMessage = $"{member.DisplayName} added.";
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveProjectMemberAsync(ProjectMember member)
    {
        if (member == null || member.IsOwner) return; // owner cannot be removed
        SettingsErrorMessage = string.Empty;
        try
        {
            // The server call comes first, so a failed removal leaves the local list unchanged.
            await _services.ApiClient.RemoveProjectMemberAsync(ProjectId, member.Id);
            ProjectMembers.Remove(member);
            await RefreshAvailableUsersAsync(); // removed user returns to the add list
            StatusMessage = "Member removed.";
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
    }

    // ── Project Settings: Allowed Roles ──

    [RelayCommand]
    private async Task AddProjectAllowedRoleAsync()
    {
        if (SelectedRoleToAdd == null) return;
        SettingsErrorMessage = string.Empty;
        try
        {
            var role = await _services.ApiClient.AddProjectAllowedRoleAsync(ProjectId, SelectedRoleToAdd.Id);
            // The role is added only if no role with the same ordinal id is already listed, so a
            // repeated add does not create a duplicate row.
            if (ProjectAllowedRoles.All(r => !string.Equals(r.Id, role.Id, StringComparison.Ordinal)))
                ProjectAllowedRoles.Add(role);
            await RefreshAvailableRolesAsync(); // re-filter: added role leaves the list
            StatusMessage = $"{role.Name} role added.";
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveProjectAllowedRoleAsync(RoleSimple role)
    {
        if (role == null) return;
        SettingsErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.RemoveProjectAllowedRoleAsync(ProjectId, role.Id);
            ProjectAllowedRoles.Remove(role);
            await RefreshAvailableRolesAsync(); // removed role returns to the add list
            StatusMessage = "Role removed.";
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
    }

    // ============================================================
    // Project Settings — yardımcılar
    // ============================================================

    private static DateTime? TryParseProjectDate(string? value)
    {
        // Blank input gives null. A full date-time string is tried first and its time part is
        // dropped. Then a plain date is tried and turned into midnight. Anything that parses as
        // neither gives null.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return dt.Date;
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToDateTime(TimeOnly.MinValue);
        return null;
    }

    // ============================================================
    // Subtasks
    // ============================================================

    public bool HasSelectedHiddenSubtasks => !string.IsNullOrEmpty(SelectedHiddenSubtaskNote);
    /// <summary>
    /// A task counts as a subtask whenever it has a non-blank parent id, whether or not that parent
    /// is loaded.
    /// </summary>
    public bool SelectedTaskIsSubtask => !string.IsNullOrWhiteSpace(SelectedTask?.Task.ParentTaskId);
    public bool SelectedTaskHasSubtasks => SelectedTask?.HasSubtasks ?? false;
    public string SelectedParentTaskLabel => SelectedTask?.ParentTaskLabel ?? string.Empty;

    /// <summary>
    /// Subtasks are allowed only one level deep, only on tasks that are not done, and not while a
    /// create is already running.
    /// </summary>
    public bool CanAddSubtask =>
        CanCreateTask &&
        SelectedTask != null &&
        !SelectedTaskIsSubtask &&
        !SelectedTaskIsDone &&
        !IsCreatingSubtask;

    public string SubtaskHint
    {
        get
        {
            // The checks run in order, so a subtask always gets the first message, even if it is
            // done.
            if (SelectedTaskIsSubtask) return "Bu bir alt görev. Ana görev, bu görev tamamlanıp onaylanmadan tamamlanamaz.";
            if (SelectedTaskIsDone && !SelectedTaskHasSubtasks) return "Tamamlanmış göreve alt görev eklenemez; önce görevi yeniden açın.";
            return "Ana görev, tüm alt görevler tamamlanıp onaylanmadan tamamlanamaz.";
        }
    }

    /// <summary>
    /// Looks only in the loaded list. A blank id, or a task the user cannot see, gives null, and
    /// callers treat that as unresolved.
    /// </summary>
    private ProjectTask? FindTask(string? id) => string.IsNullOrWhiteSpace(id) ? null : _allTasks.FirstOrDefault(t => t.Id == id);

    /// <summary>Bir alt görev uygulama içindeki tamamlanmış görev mi? Son kolon tek başına yetmez:
    /// tamamlanma yalnızca onaylıyken geçerlidir.
    /// Onay bekleyen görev (Onay bekleniyor / Bekleyen / Reddedilen) tamamlanmış sayılmaz ve
    /// üst görevin tamamlanmasını engeller.</summary>
    private bool IsTaskComplete(ProjectTask task) =>
        task.Status == DoneColumnId && task.DoneApprovalStatus == "approved";

    // Total and still-open counts derived from the loaded task list. SubtaskIds is
    // the principal source; SubtaskCount covers partial or stale lists. Only
    // approved done sub-tasks count as finished. Unresolvable (inaccessible) ids
    // stay counted and surface in SubtaskBlockedReason.
    private (int Total, int Open, List<string> BlockedTitles, int Hidden) SubtaskState(ProjectTask task)
    {
        // Blank ids are dropped and duplicates are removed with ordinal comparison before
        // counting.
        var ids = task.SubtaskIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The server count and the id list can disagree, so the larger of the two is taken as the
        // total.
        var total = Math.Max(task.SubtaskCount, ids.Count);
        if (total == 0) return (0, 0, [], 0);

        var resolved = ids.Select(FindTask).OfType<ProjectTask>().ToList();
        var blockedTitles = resolved.Where(t => !IsTaskComplete(t)).Select(t => t.Title).ToList();
        // The open count is whichever is larger: loaded subtasks that are not approved-complete,
        // or the server's count minus its completed count. It is capped at the total. Example: ids
        // a, b, b, c with count 3 and completed 1, where a is approved, b is open and c is not
        // loaded. Then total is 3, blocked is [b], unresolved is 2, open is 2 and hidden is 1.
        var unresolvedCount = Math.Max(0, task.SubtaskCount - task.CompletedSubtaskCount);
        var open = Math.Min(total, Math.Max(blockedTitles.Count, unresolvedCount));
        return (total, open, blockedTitles, total - resolved.Count);
    }

    private string SubtaskBlockReason(ProjectTask task)
    {
        var (total, open, blockedTitles, hidden) = SubtaskState(task);
        // Zero open sub-tasks means nothing blocks the parent.
        if (open == 0) return string.Empty;

        var names = new List<string>(blockedTitles);
        // Open subtasks without a loaded title are summarised as a single count. Example: open 3
        // with two known titles adds "erişilemeyen 1 alt görev".
        var unresolved = open - names.Count;
        if (unresolved > 0) names.Add($"erişilemeyen {unresolved} alt görev");
        // total - open is the number finished. For example, 4 total with 3 open shows "1/4".
        return $"Önce alt görevler tamamlanıp onaylanmalı ({total - open}/{total} tamamlandı): " + string.Join(", ", names);
    }

    /// <summary>
    /// Moving into the done column is checked against open subtasks. Moving a done task out of done
    /// is blocked while its loaded parent is also done. An empty result means the move is allowed.
    /// </summary>
    private string HierarchyBlockReason(ProjectTask task, string columnId)
    {
        if (columnId == DoneColumnId) return SubtaskBlockReason(task);
        return task.Status == DoneColumnId && FindTask(task.ParentTaskId) is { } parent && parent.Status == DoneColumnId
            ? ParentDoneReason
            : string.Empty;
    }

    private void ApplyTaskSubtaskMeta(TaskCardViewModel card)
    {
        var (total, open, _, _) = SubtaskState(card.Task);
        // A task with no subtasks gets no progress label. For 4 total and 1 open, the label reads
        // "Alt görevler 3/4".
        card.SubtaskProgressLabel = total == 0 ? string.Empty : $"Alt görevler {total - open}/{total}";
        card.SubtaskBlockedReason = SubtaskBlockReason(card.Task);

        var parentId = card.Task.ParentTaskId;
        var parent = FindTask(parentId);
        card.CanOpenParentTask = parent != null;
        // If the parent id is set but the parent is not loaded, the label falls back to the
        // unreachable text and `CanOpenParentTask` stays false.
        card.ParentTaskLabel = string.IsNullOrWhiteSpace(parentId)
            ? string.Empty
            : "Ana görev: " + (parent?.Title ?? "Erişilemeyen görev");
    }

    private void RefreshSubtaskPanel()
    {
        var selected = SelectedTask;
        // The draft title is cleared only when the selected task changes, so refreshing the same
        // task keeps what the user typed.
        if (_subtaskPanelTaskId != selected?.Task.Id)
        {
            _subtaskPanelTaskId = selected?.Task.Id;
            NewSubtaskTitle = string.Empty;
        }

        // The list is rebuilt from scratch on each call, so removed or reordered subtasks never
        // linger.
        SelectedSubtasks.Clear();
        var hidden = 0;
        if (selected != null)
        {
            ApplyTaskSubtaskMeta(selected);
            // Ids that do not resolve are skipped here and are counted in the hidden note instead.
            foreach (var id in selected.Task.SubtaskIds.Distinct(StringComparer.Ordinal))
            {
                var sub = FindTask(id);
                if (sub == null) continue;

                var columnLabel = Columns.FirstOrDefault(c => c.Column.ColumnId == sub.Status)?.Label ?? sub.Status;
                // A subtask in the done column without approval is flagged, and its column label
                // gets an "awaiting approval" suffix.
                var awaitingApproval = sub.Status == DoneColumnId && !IsTaskComplete(sub);
                SelectedSubtasks.Add(new SubtaskItemViewModel(
                    sub,
                    awaitingApproval ? columnLabel + " · onay bekliyor" : columnLabel,
                    IsTaskComplete(sub),
                    awaitingApproval));
            }
            hidden = SubtaskState(selected.Task).Hidden;
        }

        SelectedHiddenSubtaskNote = hidden > 0
            ? $"+{hidden} alt görev sizin için görünür değil; ana görev onların da tamamlanmasını bekler."
            : string.Empty;
        // These are computed properties, so the view is told to re-read them after the selection
        // or the subtasks change.
        OnPropertyChanged(nameof(SelectedTaskIsSubtask));
        OnPropertyChanged(nameof(SelectedTaskHasSubtasks));
        OnPropertyChanged(nameof(SelectedParentTaskLabel));
        OnPropertyChanged(nameof(CanAddSubtask));
        OnPropertyChanged(nameof(SubtaskHint));
    }

    /// <summary>
    /// Any failure is swallowed, so the board keeps the parent it already had.
    /// </summary>
    private async Task RefreshParentTaskAsync(string parentId)
    {
        try
        {
            var parent = await _services.ApiClient.GetTaskAsync(parentId);
            ReplaceTaskEverywhere(parent);
        }
        catch
        {
            // Ana görev yenilemesi en iyi çaba ile yapılır.
        }
    }

    private void ReplaceTaskEverywhere(ProjectTask fresh)
    {
        // Only a task already in the loaded list is replaced; an unknown id changes nothing.
        var index = _allTasks.FindIndex(t => t.Id == fresh.Id);
        if (index < 0) return;

        _allTasks[index] = fresh;
        var section = ResolveSection(fresh.SectionId);
        // One task can have cards in columns, section groups and stop groups. The selected card
        // may be a separate instance, so it is added as well and duplicates are dropped before
        // updating.
        var cards = Columns.SelectMany(c => c.Tasks)
            .Concat(SectionGroups.SelectMany(g => g.Tasks))
            .Concat(StopGroups.SelectMany(g => g.Tasks))
            .Where(c => c.Task.Id == fresh.Id)
            .ToList();
        var selected = SelectedTask;
        if (selected != null && selected.Task.Id == fresh.Id) cards.Add(selected);

        foreach (var card in cards.Distinct())
        {
            card.Apply(fresh, section?.Name, section?.Color ?? fresh.Color);
            ConfigureCardApproval(card);
            ApplyTaskListMeta(card);
        }

        RefreshDependencyIndicators();
        if (SelectedTask?.Task.Id == fresh.Id) NotifySelectedTaskDoneState();
    }

    [RelayCommand]
    private async Task AddSubtaskAsync()
    {
        // The parent is captured before any await, so a selection change during the request does
        // not redirect the subtask.
        var parent = SelectedTask;
        var title = NewSubtaskTitle.Trim();
        if (parent == null || string.IsNullOrEmpty(title)) return;
        if (!CanAddSubtask)
        {
            DetailSaveError = SelectedTaskIsSubtask
                ? "Alt görevin altına alt görev eklenemez."
                : SelectedTaskIsDone
                    ? "Tamamlanmış göreve alt görev eklenemez; önce görevi yeniden açın."
                    : "Alt görev ekleme izniniz yok.";
            return;
        }

        // A parent with no section falls back to the section with the lowest sort order. With no
        // sections at all, creation is refused.
        var sectionId = parent.Task.SectionId
            ?? Sections.OrderBy(s => s.SortOrder).FirstOrDefault()?.Id;
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            DetailSaveError = "Alt görev eklemek için önce bir bölüm oluşturun.";
            return;
        }

        IsCreatingSubtask = true;
        DetailSaveError = string.Empty;
        try
        {
            await _services.ApiClient.CreateTaskAsync(new CreateTaskRequest
            {
                ProjectId = ProjectId,
                SectionId = sectionId,
                Title = title,
                Status = InitialColumnId,
                ParentTaskId = parent.Task.Id
            });
            NewSubtaskTitle = string.Empty;
            // After the full reload, the parent is pushed to every card so its subtask counts and
            // block reason update at once.
            await LoadAsync();
            if (FindTask(parent.Task.Id) is { } fresh) ReplaceTaskEverywhere(fresh);
            StatusMessage = "Alt görev eklendi. Ana görev, tüm alt görevler tamamlanıp onaylanınca tamamlanabilir.";
        }
        catch (Exception ex)
        {
            DetailSaveError = ex.Message;
        }
        finally
        {
            IsCreatingSubtask = false;
        }
    }

    [RelayCommand]
    private async Task OpenSubtaskAsync(SubtaskItemViewModel? item) => await OpenTaskByIdAsync(item?.TaskId);

    [RelayCommand]
    private async Task OpenParentTaskAsync() => await OpenTaskByIdAsync(SelectedTask?.Task.ParentTaskId);

    [RelayCommand]
    private async Task OpenCardParentTaskAsync(TaskCardViewModel? card) => await OpenTaskByIdAsync(card?.Task.ParentTaskId);

    /// <summary>
    /// An existing card from the columns or section groups is reused. Otherwise a fresh card with
    /// no section is built, so a task shown in neither view can still be opened.
    /// </summary>
    private async Task OpenTaskByIdAsync(string? id)
    {
        var target = FindTask(id);
        if (target == null) return;

        var card = Columns.SelectMany(c => c.Tasks)
            .Concat(SectionGroups.SelectMany(g => g.Tasks))
            .FirstOrDefault(c => c.Task.Id == target.Id)
            ?? CreateTaskCard(target, null);
        await SelectTaskAsync(card);
    }

    // ============================================================
    // Timeline — Gantt View
    // ============================================================

    // Grid offset: the label column on the left, the week header on top.
    public Avalonia.Thickness TimelineGridMargin => new(TimelineLabelColumnWidth, TimelineHeaderHeight, 0, 0);
    public double TimelineLabelWidth => TimelineLabelColumnWidth;

    /// <summary>
    /// Shows the week width as a percentage of the base column width. Example: a width 1.5 times
    /// the base reads as about 150 %.
    /// </summary>
    public string TimelineZoomLabel => $"{TimelineWeekWidth / TimelineWeekColumnWidth:P0}";

    public double TimelineDayWidth => TimelineWeekWidth / 7d;

    public double TimelineGridWidth => TimelineWeekHeaders.Count * TimelineWeekWidth;
    public double TimelineCanvasWidth => TimelineLabelWidth + TimelineGridWidth;
    public bool HasTimelineGroups => TimelineGroups.Count > 0;
    public bool HasTimelineBars => TimelineGroups.Any(g => g.Tasks.Any(t => t.HasBar));

    public double TimelineTodayOffsetInGrid { get; private set; }
    public double TimelineTodayLineLeft => TimelineLabelWidth + TimelineTodayOffsetInGrid;
    public Avalonia.Thickness TimelineTodayLineMargin => new(TimelineTodayLineLeft, TimelineHeaderHeight, 0, 0);
    /// <summary>
    /// The "today" label sits 3 units left of the line and 44 units from the top.
    /// </summary>
    public Avalonia.Thickness TimelineTodayLabelMargin => new(TimelineTodayLineLeft - 3, 44, 0, 0);
    public bool ShowTimelineTodayLine { get; private set; }
    public string TimelineWeekCountLabel => $"{TimelineWeekHeaders.Count} weeks";

    public string TimelineRangeLabel
    {
        get
        {
            var start = StartOfWeek(TimelineFocusDate);
            // The range spans a whole number of weeks, with at least one. Example: 4 headers give
            // an end 27 days after the week start.
            var end = start.AddDays((Math.Max(1, TimelineWeekHeaders.Count) * 7) - 1);
            if (start.Year == end.Year)
            {
                return start.Month == end.Month
                    ? $"{start:MMMM yyyy}"
                    : $"{start:MMMM} – {end:MMMM yyyy}";
            }

            return $"{start:MMM yyyy} – {end:MMM yyyy}";
        }
    }

    /// <summary>
    /// Only the row's bar and label move; nothing is saved. Dependency lines are redrawn so they
    /// follow the preview.
    /// </summary>
    public void PreviewTimelineResize(TimelineTaskRowViewModel row, DateTime start, DateTime end)
    {
        var rangeStart = StartOfWeek(TimelineFocusDate);
        var rangeEnd = rangeStart.AddDays((TimelineWeekHeaders.Count * 7) - 1);
        var (left, width, _) = ComputeBar(start, end, rangeStart, rangeEnd);
        row.ResizeLabel = $"{start:d MMM} – {end:d MMM}";
        row.BarLeft = left;
        row.BarWidth = width;
        RebuildTimelineDependencies();
    }

    public void CancelTimelineResize()
    {
        // Rebuilding from the stored task data throws away any previewed bar position.
        RebuildTimelineTasks();
    }

    public async Task SaveTimelineResizeAsync(TimelineTaskRowViewModel row, DateTime start, DateTime end)
    {
        // Without edit rights, or while another save runs, the preview is simply reverted.
        if (!CanEditTask || IsSavingDetail)
        {
            RebuildTimelineTasks();
            return;
        }

        await PatchTaskAsync(row.Card, new UpdateTaskRequest
        {
            StartDate = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DueDate = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        }, true);
        // The rows are rebuilt after the patch, so the bar reflects the saved task data.
        RebuildTimelineTasks();
    }

    [RelayCommand]
    private void TimelineGoPrev() => TimelineFocusDate = TimelineFocusDate.AddDays(-7);

    [RelayCommand]
    private void TimelineGoNext() => TimelineFocusDate = TimelineFocusDate.AddDays(7);

    [RelayCommand]
    private void TimelineGoToday() => TimelineFocusDate = StartOfWeek(DateTime.Today);

    /// <summary>
    /// Zoom steps by a factor of 1.5 within 84 to 567. Example: zooming in from 84 gives 126, 189,
    /// 283.5, 425.25, then 567 as the cap.
    /// </summary>
    [RelayCommand]
    private void TimelineZoomOut() => TimelineWeekWidth = Math.Max(84d, TimelineWeekWidth / 1.5);

    [RelayCommand]
    private void TimelineZoomIn() => TimelineWeekWidth = Math.Min(567d, TimelineWeekWidth * 1.5);

    [RelayCommand]
    private void ToggleTimelineSection(TimelineSectionGroupViewModel group)
    {
        if (group == null) return;
        // The collapsed state is also kept in `_timelineCollapsedSectionIds` by section id.
        group.IsCollapsed = !group.IsCollapsed;
        RebuildTimelineDependencies();
        if (group.IsCollapsed)
        {
            _timelineCollapsedSectionIds.Add(group.SectionId);
        }
        else
        {
            _timelineCollapsedSectionIds.Remove(group.SectionId);
        }
    }

    [RelayCommand]
    private void BeginCreateFromTimeline(TimelineSectionGroupViewModel group)
    {
        // A null or unsectioned group starts creation with no section.
        if (group == null || group.IsUnsectioned)
        {
            BeginCreateInSection(null);
            return;
        }

        BeginCreateInSection(new SectionTaskGroupViewModel(group.SectionId, group.SectionName, group.ColorKey, false));
    }

    private void AutoFitTimelineRange()
    {
        // Runs once at most. The flag is set only after some task yields bounds, so a board with
        // no dated tasks tries again on a later call.
        if (_timelineDidAutoFit) return;
        DateTime? min = null;
        DateTime? max = null;
        foreach (var task in GetFilteredTasks())
        {
            var bounds = GetTimelineBounds(task);
            if (bounds == null) continue;
            if (min == null || bounds.Value.Start < min) min = bounds.Value.Start;
            if (max == null || bounds.Value.End > max) max = bounds.Value.End;
        }

        if (min == null || max == null) return;
        _timelineDidAutoFit = true;
        var first = StartOfWeek(min.Value);
        var last = StartOfWeek(max.Value);
        // Example: week starts 21 days apart give 4 weeks. Two extra weeks are added, and the
        // result is clamped between `DefaultTimelineWeeks` and 26.
        var requiredWeeks = Math.Max(1, (int)((last - first).TotalDays / 7d) + 1);
        TimelineFocusDate = first;
        TimelineScaleWeeks = Math.Clamp(requiredWeeks + 2, DefaultTimelineWeeks, 26);
    }
}
