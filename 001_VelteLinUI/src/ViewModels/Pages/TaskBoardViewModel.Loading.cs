/*
 * Loads a project board from the API and fills the view model's observable collections: board
 * columns with task cards, move targets, section groups, members, dashboard people, and one
 * selected task's comments, attachments and reminders. LoadAsync is the main path. It fetches the
 * project first and stores the owner and state fields that the approval properties read. It then
 * lists tasks into _allTasks and rebuilds each view from them. Both load methods report failures
 * through ErrorMessage and clear their busy flags in finally. The dashboard helpers reload or
 * refresh on ticks and use a request counter to drop stale activity responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Comments, Attachments and Reminders are only appended to here, so they must be emptied
    /// before this is called or entries will repeat. The mention-user load is started without being
    /// awaited.
    /// </summary>
    private async Task LoadTaskDetailAsync(string taskId)
    {
        _ = LoadCommentMentionUsersAsync();
        IsLoadingComments = true;
        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Delivery is awaited first, so its existing RevisionCandidates are in place before
            // the attachment loop checks them for duplicates.
            await Delivery.LoadAsync(taskId);
            var commentsTask = _services.ApiClient.ListTaskCommentsAsync(taskId);
            var attachmentsTask = _services.ApiClient.ListTaskAttachmentsAsync(taskId);
            var remindersTask = _services.ApiClient.ListTaskRemindersAsync(taskId);
            // The three list calls run at the same time. If any of them throws, none of the loops
            // below run and nothing is added from any of the three.
            await Task.WhenAll(commentsTask, attachmentsTask, remindersTask);

            foreach (var comment in (await commentsTask).OrderBy(c => c.CreatedAt))
                Comments.Add(comment);
            // Raised once the comments are in, so anything bound to the label reads it again after
            // the list is filled.
            OnPropertyChanged(nameof(CommentsTabLabel));
            foreach (var attachment in await attachmentsTask)
            {
                Attachments.Add(attachment);
                // Only published attachments become revision candidates, and only once per file
                // identity, which is CanonicalFileId or, when that is null, FileId. Two published
                // attachments with canonical id "c1" add one candidate.
                if (attachment.ReviewState == "published" &&
                    !Delivery.RevisionCandidates.Any(a => (a.CanonicalFileId ?? a.FileId) == (attachment.CanonicalFileId ?? attachment.FileId)))
                    Delivery.RevisionCandidates.Add(attachment);
            }
            foreach (var reminder in (await remindersTask).OrderBy(r => r.RemindAt))
                Reminders.Add(TaskReminderItemViewModel.From(reminder));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingComments = false;
            IsDetailBusy = false;
        }
    }

    /// <summary>
    /// Admins and the project owner always pass. Anyone else needs the permission, matched without
    /// regard to case. The owner check depends on _projectOwnerId, which LoadAsync sets.
    /// </summary>
    public bool CanApproveSupervisor
    {
        get
        {
            var me = _services.AuthService.CurrentUser;
            if (me is null)
                return false;
            if (IsAdminOrProjectOwner(me))
                return true;
            return me.Permissions.Any(p =>
                string.Equals(p, "planner:task:approve_supervisor", StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool CanApproveDirector
    {
        get
        {
            var me = _services.AuthService.CurrentUser;
            if (me is null)
                return false;
            if (IsAdminOrProjectOwner(me))
                return true;
            return me.Permissions.Any(p =>
                string.Equals(p, "planner:task:approve_director", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Reverting a done approval follows the same rule as director approval.
    /// </summary>
    public bool CanRevertDoneApproval => CanApproveDirector;

    public bool CanUploadTaskFiles => SelectedTask?.Task.CanUploadFiles == true;

    /// <summary>
    /// The note is shown only when a task is selected, so it stays hidden when there is no
    /// selection.
    /// </summary>
    public bool ShowTaskUploadDisabledNote => SelectedTask is not null && !CanUploadTaskFiles;

    /// <summary>
    /// Both checks are ordinal and case-sensitive. A blank _projectOwnerId never matches, so before
    /// loading only the admin permission counts.
    /// </summary>
    private bool IsAdminOrProjectOwner(MeResponse me)
    {
        var isAdmin = me.Permissions.Contains("admin:access", StringComparer.Ordinal);
        var isOwner = !string.IsNullOrWhiteSpace(_projectOwnerId) &&
                      string.Equals(_projectOwnerId, me.Id, StringComparison.Ordinal);
        return isAdmin || isOwner;
    }

    /// <summary>
    /// Falls back to "done" when no column is flagged as done, which is the id used by
    /// DefaultColumns.
    /// </summary>
    public string DoneColumnId =>
        Columns.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";

    /// <summary>
    /// Adds the current user at the front of the list when the project's members don't already
    /// include them by ordinal id. Does nothing when no user is signed in.
    /// </summary>
    private void EnsureCurrentUserInProjectMembers()
    {
        var me = _services.AuthService.CurrentUser;
        if (me is null)
            return;
        if (ProjectMembers.Any(m => string.Equals(m.Id, me.Id, StringComparison.Ordinal)))
            return;
        // A blank display name gives the plain label "Ben". Otherwise the trimmed name gets the "
        // (ben)" suffix.
        var label = string.IsNullOrWhiteSpace(me.DisplayName) ? "Ben" : me.DisplayName.Trim() + " (ben)";
        ProjectMembers.Insert(0, new ProjectMember { Id = me.Id, DisplayName = label });
    }

    private void ConfigureCardApproval(TaskCardViewModel card)
    {
        // Capabilities are read at the moment of the call. LoadAsync sets the owner id before it
        // creates cards, so owner rights reach these cards.
        card.ConfigureApproval(DoneColumnId, CanApproveSupervisor, CanApproveDirector, CanRevertDoneApproval);
    }

    /// <summary>
    /// The three properties are computed, so change notices have to be raised by hand after the
    /// owner id or the user changes.
    /// </summary>
    private void NotifyDoneApprovalCapabilities()
    {
        OnPropertyChanged(nameof(CanApproveSupervisor));
        OnPropertyChanged(nameof(CanApproveDirector));
        OnPropertyChanged(nameof(CanRevertDoneApproval));
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            ProjectName = project.Name;
            ProjectScheduleLabel =
                $"Task takvimi: {project.TaskStartDate ?? "—"} → {project.TaskEndDate ?? "—"}";
            ApplyEnabledFeatures(project.EnabledFeatures);
            _projectOwnerId = project.OwnerId;
            _projectIsPassive = project.IsPassive;
            _projectIsCompleted = project.IsCompleted;
            // Raised right after _projectOwnerId is stored, so bound controls re-read the
            // owner-dependent results.
            NotifyDoneApprovalCapabilities();

            var tasks = await _services.ApiClient.ListTasksAsync(ProjectId);
            // Stored before the columns and groups are built. It is read again below for the
            // dashboard people and the initial-task lookup.
            _allTasks = tasks;
            Sections.Clear();
            foreach (var section in project.Sections.OrderBy(s => s.SortOrder))
                Sections.Add(section);
            ProjectMembers.Clear();
            foreach (var m in project.Members.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                ProjectMembers.Add(m);
            EnsureCurrentUserInProjectMembers();
            // A project without its own board columns gets the three default columns.
            var columns = project.BoardColumns.Count > 0
                ? project.BoardColumns.OrderBy(c => c.SortOrder).ToList()
                : DefaultColumns();

            MoveTargets.Clear();
            foreach (var c in columns)
                MoveTargets.Add(new MoveColumnItemViewModel(c));

            Columns.Clear();
            foreach (var column in columns)
            {
                var columnVm = new BoardColumnViewModel(column);
                // A task lands in a column only when its Status equals the ColumnId exactly. A
                // task whose status matches no column gets no board card.
                foreach (var task in OrderTaskHierarchy(OrderBoardTasks(GetVisibleBoardListTasks().Where(t => t.Status == column.ColumnId))))
                {
                    var card = CreateTaskCard(task);
                    // Keeps the selected task highlighted after a reload rebuilds its card.
                    card.IsSelected = SelectedTask?.Task.Id == task.Id;
                    columnVm.Tasks.Add(card);
                }
                Columns.Add(columnVm);
            }

            NotifyViewportDrivenLayout();
            RefreshBoardFilterOptions(columns);
            RefreshMoveTargetActive();
            RebuildSectionGroups(project);
            RefreshDependencyIndicators();
            if (GroupListByStop)
                await LoadListStopsAsync();
            RebuildTimelineTasks();
            SetDashboardProject(project);
            RefreshDashboardStats();
            // The activity load is not awaited, so the board finishes loading while activity is
            // still on its way.
            if (IsDashboardView) { _dashboardTimer.Start(); _ = LoadDashboardActivityAsync(); }
            RefreshSectionThemeColors();

            // The initial task id is used once. It is cleared before selecting, and even when no
            // task matches, so later reloads such as dashboard ticks don't open it again.
            if (_initialTaskId is not null)
            {
                var id = _initialTaskId;
                _initialTaskId = null;
                var target = _allTasks.FirstOrDefault(t => t.Id == id);
                if (target is not null)
                    await SelectTaskAsync(CreateTaskCard(target));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Removes any card with the same task id from every column, then puts the given card into the
    /// column matching its Status if the task is still visible. That column is then re-sorted as a
    /// whole.
    /// </summary>
    private void RedistributeTask(TaskCardViewModel task)
    {
        foreach (var column in Columns)
        {
            var existing = column.Tasks.FirstOrDefault(t => t.Task.Id == task.Task.Id);
            if (existing is not null)
                column.Tasks.Remove(existing);
        }

        var target = Columns.FirstOrDefault(c => c.Column.ColumnId == task.Task.Status);
        if (target is not null && GetVisibleBoardListTasks().Any(t => t.Id == task.Task.Id))
        {
            target.Tasks.Add(task);
            // Cards are keyed by task id so that the order worked out from the tasks can be mapped
            // back to these card instances.
            var byId = target.Tasks.ToDictionary(t => t.Task.Id);
            var ordered = OrderTaskHierarchy(OrderBoardTasks(byId.Values.Select(t => t.Task))).ToList();
            target.Tasks.Clear();
            foreach (var taskItem in ordered)
                target.Tasks.Add(byId[taskItem.Id]);
        }
    }

    private static List<BoardColumn> DefaultColumns() =>
        [
            new BoardColumn { ColumnId = "todo", Label = "TO DO", Accent = "bg-slate-500", SortOrder = 0 },
            new BoardColumn { ColumnId = "in_progress", Label = "IN PROGRESS", Accent = "bg-blue-500", SortOrder = 1 },
            new BoardColumn { ColumnId = "done", Label = "DONE", Accent = "bg-emerald-500", SortOrder = 2 },
        ];

    /// <summary>
    /// Gives 09:00:00 local time on the day after the call, with no offset in the text.
    /// </summary>
    private static string DefaultReminderAt() =>
        DateTime.Now.AddDays(1).Date.AddHours(9).ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// Parses with the current culture. A time with no zone is treated as local, then converted to
    /// UTC in round-trip format. For example, 09:00 entered on a UTC+3 machine becomes 06:00 with a
    /// Z suffix.
    /// </summary>
    private static bool TryNormalizeRemindAt(string input, out string iso, out string error)
    {
        iso = string.Empty;
        error = string.Empty;
        if (!DateTime.TryParse(input, out var local))
        {
            error = "Invalid remind_at. Use e.g. 2026-07-21T09:00:00";
            return false;
        }

        if (local.Kind == DateTimeKind.Unspecified)
            local = DateTime.SpecifyKind(local, DateTimeKind.Local);

        iso = local.ToUniversalTime().ToString("o");
        return true;
    }

    /// <summary>
    /// Sections is refilled from the project only when it is empty, so callers other than LoadAsync
    /// still get groups. Tasks whose SectionId names no known section appear in no group.
    /// </summary>
    private void RebuildSectionGroups(Project project)
    {
        SectionGroups.Clear();
        if (Sections.Count == 0)
        {
            foreach (var section in project.Sections.OrderBy(s => s.SortOrder))
                Sections.Add(section);
        }

        var tasks = GetVisibleBoardListTasks().ToList();
        foreach (var section in Sections.OrderBy(s => s.SortOrder))
        {
            var sectionTasks = tasks
                .Where(t => t.SectionId == section.Id)
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase);
            SectionGroups.Add(CreateSectionGroup(section.Id, section.Name, section.Color, OrderTaskHierarchy(sectionTasks), false));
        }

        var unsectioned = tasks.Where(t => string.IsNullOrWhiteSpace(t.SectionId)).ToList();
        // The synthetic "__unsectioned__" group is added last, and only when at least one task has
        // a blank SectionId.
        if (unsectioned.Count > 0)
            SectionGroups.Add(CreateSectionGroup("__unsectioned__", "Bölümsüz", "slate", OrderTaskHierarchy(unsectioned.OrderBy(t => t.SortOrder)), true));

        RebuildStopGroups();
    }

    /// <summary>
    /// Missing dates fall back in turn. A task with only a DueDate gets that date as both its start
    /// and its end.
    /// </summary>
    private static DateTime? GetTaskStartDate(ProjectTask task) =>
        TryParseTaskDate(task.StartDate) ?? TryParseTaskDate(task.DueDate) ?? TryParseTaskDate(task.CreatedAt);

    private static DateTime? GetTaskEndDate(ProjectTask task) =>
        TryParseTaskDate(task.DueDate) ?? TryParseTaskDate(task.StartDate) ?? TryParseTaskDate(task.CreatedAt);

    private static DateTime? ParseSortDate(string value) =>
        DateTime.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// Highlights the move target whose column matches the selected task's status, ignoring case.
    /// With no selection the status is null and no target is active.
    /// </summary>
    private void RefreshMoveTargetActive()
    {
        var status = SelectedTask?.Task.Status;
        foreach (var move in MoveTargets)
            move.IsActive = string.Equals(move.ColumnId, status, StringComparison.OrdinalIgnoreCase);
        UpdateMoveTargetAvailability(SelectedTask);
    }


    private TaskCardViewModel CreateTaskCard(ProjectTask task, string? sectionName = null)
    {
        var section = ResolveSection(task.SectionId);
        sectionName ??= section?.Name;
        // A non-blank section color wins over the task's own color. A passed sectionName overrides
        // the resolved section's name.
        var sectionColor = !string.IsNullOrWhiteSpace(section?.Color) ? section.Color : task.Color;
        var card = new TaskCardViewModel(task, sectionName, sectionColor);
        ConfigureCardApproval(card);
        ApplyTaskListMeta(card);
        ApplyTaskSubtaskMeta(card);
        return card;
    }

    private ProjectSection? ResolveSection(string? sectionId)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
            return null;
        return Sections.FirstOrDefault(s => s.Id == sectionId);
    }

    /// <summary>
    /// "14 gün" maps to DefaultTimelineWeeks, "30 gün" to 30, and any other period to 7.
    /// </summary>
    public int DashboardDays => DashboardPeriod == "14 gün" ? DefaultTimelineWeeks : DashboardPeriod == "30 gün" ? 30 : 7;
    /// <summary>
    /// Width breakpoints: at 600 there are 2 metric columns and 1 panel column, and at 1100 there
    /// are 4 metric and 2 panel columns.
    /// </summary>
    public int DashboardMetricColumns => DashboardWidth >= 1050 ? 4 : DashboardWidth >= 520 ? 2 : 1;
    public int DashboardPanelColumns => DashboardWidth >= 950 ? 2 : 1;
    public string DashboardDateLabel => DateTime.Today.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " · Görüntüleyebildiğin görevler";
    public string DashboardPeriodLabel => "Önümüzdeki " + DashboardPeriod;
    public bool DashboardIsAttention => DashboardFilter == "attention";
    public bool DashboardIsOverdue => DashboardFilter == "overdue";
    public bool DashboardIsPending => DashboardFilter == "pending";
    public bool DashboardIsUnassigned => DashboardFilter == "unassigned";
    public bool DashboardAttentionEmpty => DashboardAttention.Count == 0;
    public bool DashboardUpcomingEmpty => DashboardUpcoming.Count == 0;
    public bool DashboardDependenciesEmpty => DashboardDependencies.Count == 0;
    public bool DashboardSectionsEmpty => DashboardSections.Count == 0;
    public bool DashboardTeamEmpty => DashboardTeam.Count == 0;
    [RelayCommand] private void SetDashboardFilter(string filter) => DashboardFilter = filter ?? "attention";
    /// <summary>
    /// The people list starts with the "Tüm ekip" entry with an empty id and ends with
    /// "unassigned". Between them come members and task assignees, deduplicated by id, with members
    /// coming first so their names win, then sorted by name. The previous choice is restored by id,
    /// or the first entry is used.
    /// </summary>
    private void SetDashboardProject(Project project)
    {
        _dashboardProject = project;
        var selectedId = DashboardPerson?.Id;
        DashboardPeople.Clear(); DashboardPeople.Add(new DashboardPerson("", "Tüm ekip"));
        foreach (var m in project.Members.Select(m => new DashboardPerson(m.Id, m.DisplayName)).Concat(_allTasks.Where(t => !string.IsNullOrWhiteSpace(t.AssigneeId)).Select(t => new DashboardPerson(t.AssigneeId!, t.AssigneeName ?? "Ekip üyesi"))).DistinctBy(m => m.Id).OrderBy(m => m.Name)) DashboardPeople.Add(m);
        DashboardPeople.Add(new DashboardPerson("unassigned", "Atanmamış"));
        DashboardPerson = DashboardPeople.FirstOrDefault(p => p.Id == selectedId) ?? DashboardPeople[0];
    }
    /// <summary>
    /// A full reload runs only when the dashboard is shown, no load is in progress and no task
    /// detail is open. Otherwise a visible dashboard only recomputes its stats, so an open detail
    /// isn't disturbed.
    /// </summary>
    private void DashboardTick(object? sender, EventArgs e) { if (IsDashboardView && !IsLoading && !ShowTaskDetail) _ = LoadAsync(); else if (IsDashboardView) RefreshDashboardStats(); }
    private async Task LoadDashboardActivityAsync()
    {
        // Each call takes a new request number. A response, or a failure, from an older call is
        // ignored, so a slow earlier request can't overwrite newer data.
        var request = ++_dashboardActivityRequest;
        // The loading message appears only when there is no earlier activity, so a refresh keeps
        // the old list on screen.
        if (_dashboardActivity.Count == 0)
            DashboardActivityMessage = "Hareketler yükleniyor…";
        try
        {
            var activities = await _services.ApiClient.ListProjectTaskActivityAsync(ProjectId);
            if (request != _dashboardActivityRequest)
                return;
            _dashboardActivityError = "";
            _dashboardActivity = activities;
            RefreshDashboardActivity();
        }
        catch
        {
            if (request != _dashboardActivityRequest)
                return;
            _dashboardActivityError = "Hareketler yüklenemedi. Yenile ile tekrar deneyebilirsin.";
            DashboardActivityMessage = _dashboardActivityError;
        }
    }
    private async Task OpenDashboardTaskAsync(string id)
    {
        // An id not found in _allTasks is ignored.
        var t = _allTasks.FirstOrDefault(x => x.Id == id);
        if (t == null)
            return;
        // Reuses the card already on the board when there is one, so selecting it updates the card
        // shown there. Otherwise a new card is made.
        var card = Columns.SelectMany(c => c.Tasks).FirstOrDefault(c => c.Task.Id == id) ?? CreateTaskCard(t);
        await SelectTaskAsync(card);
    }
}
