/*
 * Filters, orders and groups the board's tasks for the column and section views, opens project
 * media in the viewer, drives the breakdown tab and done gate, and loads calendar events.
 * GetFilteredTasks applies the search, status, assignee and revision filters to _allTasks;
 * GetVisibleBoardListTasks can then drop subtasks, and OrderTaskHierarchy places visible subtasks
 * under their parents. RebuildBoardColumns fills every column, then rebuilds section groups, the
 * timeline and dashboard stats, so one filter change reaches all those views. Breakdown status is
 * fetched from the API, and the derived labels are refreshed with explicit property-change calls.
 * Calendar loads are keyed by scope and date range, throttled, and coalesced so one request runs
 * at a time with at most one queued replay.
 */
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase
{
    public MediaViewerOverlayViewModel MediaViewer { get; private set; } = null!;

    /// <summary>
    /// MediaViewer starts as null! and is assigned only here, so this must run before
    /// OpenProjectFileMediaAsync calls MediaViewer.Open.
    /// </summary>
    private void InitializeBoardOverlays(Action<string> openVideoReview)
    {
        MediaViewer = new MediaViewerOverlayViewModel(_services, _openAsset, openVideoReview);
    }

    [RelayCommand]
    private void ToggleBoardFilterPanel()
    {
        ShowBoardFilterPanel = !ShowBoardFilterPanel;
    }

    [RelayCommand]
    private void ClearBoardFilters()
    {
        BoardFilterSearch = string.Empty;
        BoardFilterStatus = "all";
        BoardFilterAssignee = "all";
        // After RefreshBoardFilterOptions, the first entry of each option list is the "all"
        // option, which matches the strings set above.
        SelectedBoardStatusFilter = BoardStatusFilters.FirstOrDefault()!;
        SelectedBoardAssigneeFilter = BoardAssigneeFilters.FirstOrDefault()!;
    }

    private IEnumerable<ProjectTask> GetFilteredTasks()
    {
        IEnumerable<ProjectTask> filtered = _allTasks;
        // The search is trimmed first, so a whitespace-only search applies no text filter.
        var query = BoardFilterSearch.Trim();
        if (!string.IsNullOrWhiteSpace(query))
        {
            // A null Description yields null from ?.Contains, and the == true check turns that
            // into no match. The task can still match on Title.
            filtered = filtered.Where(t =>
                t.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                t.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
        }

        // "all" is a sentinel that skips the status filter. Any other value must equal the task
        // Status, ignoring case.
        if (!string.Equals(BoardFilterStatus, "all", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(t => string.Equals(t.Status, BoardFilterStatus, StringComparison.OrdinalIgnoreCase));
        }

        // "unassigned" keeps tasks with a null or blank AssigneeId. Any other value except "all"
        // is an assignee id compared exactly, with case.
        if (string.Equals(BoardFilterAssignee, "unassigned", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(t => string.IsNullOrWhiteSpace(t.AssigneeId));
        }
        else if (!string.Equals(BoardFilterAssignee, "all", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(t => string.Equals(t.AssigneeId, BoardFilterAssignee, StringComparison.Ordinal));
        }

        // Revision tasks are hidden only in list or board view, and only when at least one task
        // has a revision comment.
        if (!ShowRevisionTasks && (IsListView || IsBoardView) && _revisionCommentByTaskId.Count > 0)
        {
            filtered = filtered.Where(t => !_revisionCommentByTaskId.ContainsKey(t.Id));
        }

        // The result is a deferred query, and the filter properties in the lambdas are read when
        // it is enumerated. RebuildBoardColumns and RebuildSectionGroupsFromSections materialize
        // it once per rebuild.
        return filtered;
    }

    private IEnumerable<ProjectTask> GetVisibleBoardListTasks()
    {
        if (!ShowSubtasks)
        {
            // With subtasks hidden, only top-level tasks (blank ParentTaskId) remain.
            return GetFilteredTasks().Where(t => string.IsNullOrWhiteSpace(t.ParentTaskId));
        }

        return GetFilteredTasks();
    }

    /// <summary>
    /// Keeps the input order for top-level tasks and moves each subtask directly after its parent
    /// when the parent is in the same list. Example: [C1(parent P), P, C2(parent P), Q] becomes [P,
    /// C1, C2, Q]. A subtask whose parent is absent keeps its own position.
    /// </summary>
    private IEnumerable<ProjectTask> OrderTaskHierarchy(IEnumerable<ProjectTask> orderedTasks)
    {
        var list = orderedTasks.ToList();
        if (!ShowSubtasks)
        {
            return list;
        }

        // GroupBy keeps input order inside each group, so the children follow the parent in the
        // order the caller sorted them.
        var childrenByParent = list
            .Where(t => !string.IsNullOrWhiteSpace(t.ParentTaskId))
            .GroupBy(t => t.ParentTaskId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var visibleIds = list.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var result = new List<ProjectTask>(list.Count);
        foreach (var task in list)
        {
            if (!string.IsNullOrWhiteSpace(task.ParentTaskId) && visibleIds.Contains(task.ParentTaskId!))
            {
                continue;
            }

            result.Add(task);
            if (childrenByParent.TryGetValue(task.Id, out var subtasks))
            {
                result.AddRange(subtasks);
            }
        }

        return result;
    }

    private void RebuildBoardColumns()
    {
        // With no columns loaded, the section groups, timeline and dashboard stats are also left
        // unchanged.
        if (Columns.Count == 0)
        {
            return;
        }

        // The list is materialized once, so the filters run once and are not rerun for every
        // column.
        var filtered = GetVisibleBoardListTasks().ToList();
        foreach (var column in Columns)
        {
            column.Tasks.Clear();
            // A task lands in a column only when Status equals ColumnId exactly (ordinal). The
            // status filter, by contrast, ignores case.
            foreach (var task in OrderTaskHierarchy(OrderBoardTasks(filtered.Where(t => t.Status == column.Column.ColumnId))))
            {
                var card = CreateTaskCard(task, null);
                // Cards are recreated on every rebuild, so selection is restored by comparing task
                // ids.
                card.IsSelected = SelectedTask?.Task.Id == task.Id;
                column.Tasks.Add(card);
            }
        }

        RebuildSectionGroupsFromSections();
        RebuildTimelineTasks();
        RefreshDashboardStats();
    }

    private void RebuildSectionGroupsFromSections()
    {
        SectionGroups.Clear();
        var filtered = GetVisibleBoardListTasks().ToList();
        // Sections are ordered by SortOrder, and tasks within a section by SortOrder then by title
        // ignoring case. Every section gets a group even if it has no tasks, and a task whose
        // non-blank SectionId matches no section appears in no group.
        foreach (var section in Sections.OrderBy(s => s.SortOrder))
        {
            var tasks = filtered
                .Where(t => t.SectionId == section.Id)
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase);
            SectionGroups.Add(CreateSectionGroup(section.Id, section.Name, section.Color, OrderTaskHierarchy(tasks), false));
        }

        // Tasks with a blank SectionId go into a synthetic "__unsectioned__" group. It is added
        // last, only when non-empty, and is flagged true where real sections pass false.
        var unsectioned = filtered.Where(t => string.IsNullOrWhiteSpace(t.SectionId)).ToList();
        if (unsectioned.Count > 0)
        {
            SectionGroups.Add(CreateSectionGroup("__unsectioned__", "Bölümsüz", "slate", OrderTaskHierarchy(unsectioned.OrderBy(t => t.SortOrder)), true));
        }

        RebuildStopGroups();
    }

    private void RefreshBoardFilterOptions(IReadOnlyList<BoardColumn> columns)
    {
        // The status options are "all" followed by one entry per column, in column order.
        BoardStatusFilters.Clear();
        BoardStatusFilters.Add(new BoardFilterOptionViewModel("all", "All statuses"));
        foreach (var column in columns)
        {
            BoardStatusFilters.Add(new BoardFilterOptionViewModel(column.ColumnId, column.Label));
        }

        BoardAssigneeFilters.Clear();
        BoardAssigneeFilters.Add(new BoardFilterOptionViewModel("all", "All assignees"));
        BoardAssigneeFilters.Add(new BoardFilterOptionViewModel("unassigned", "Unassigned"));
        // Assignee options are built from all tasks, not the filtered ones. Each distinct id takes
        // the AssigneeName of its first task, or the id when that is null, and the list is sorted
        // by name ignoring case.
        foreach (var assignee in _allTasks
                     .Where(t => !string.IsNullOrWhiteSpace(t.AssigneeId))
                     .GroupBy(t => t.AssigneeId!, StringComparer.Ordinal)
                     .Select(g => (Id: g.Key, Name: g.First().AssigneeName ?? g.Key))
                     .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
        {
            BoardAssigneeFilters.Add(new BoardFilterOptionViewModel(assignee.Id, assignee.Name));
        }

        // Restores the previous selection by value and falls back to index 0 ("all") when that
        // value is no longer offered.
        SelectedBoardStatusFilter = BoardStatusFilters.FirstOrDefault(f => f.Value == BoardFilterStatus) ?? BoardStatusFilters[0];
        SelectedBoardAssigneeFilter = BoardAssigneeFilters.FirstOrDefault(f => f.Value == BoardFilterAssignee) ?? BoardAssigneeFilters[0];
    }

    private void RebuildFilesTabMedia(IEnumerable<AppFile> files)
    {
        // This cached list of image and video files is the set the media viewer pages through.
        _filesTabMediaFiles = files
            .Where(f => AssetDetailViewModel.IsImageFile(f) || AssetDetailViewModel.IsVideoFile(f))
            .ToList();
    }

    [RelayCommand]
    private async Task OpenProjectFileMediaAsync(ProjectFileItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // A cache miss fetches the file from the API. If it is an image or video, it is appended
        // to the cache so it joins the viewer's list.
        var media = _filesTabMediaFiles.FirstOrDefault(f => f.Id == item.FileId);
        if (media is null)
        {
            try
            {
                media = await _services.ApiClient.GetFileAsync(item.FileId);
                if (AssetDetailViewModel.IsImageFile(media) || AssetDetailViewModel.IsVideoFile(media))
                {
                    _filesTabMediaFiles.Add(media);
                }
            }
            catch
            {
                OpenProjectFile(item);
                return;
            }
        }

        // Files that are not media, or a null fetch result, are opened with OpenProjectFile
        // instead of the viewer.
        if (media is not null && (AssetDetailViewModel.IsImageFile(media) || AssetDetailViewModel.IsVideoFile(media)))
        {
            MediaViewer.Open(_filesTabMediaFiles, media.Id);
        }
        else
        {
            OpenProjectFile(item);
        }
    }

    /// <summary>
    /// This is computed, so a change does not raise PropertyChanged by itself.
    /// NotifyBreakdownTabVisibility raises it.
    /// </summary>
    public bool ShowBreakdownTab => SelectedTask is not null && ShouldShowBreakdownTab(SelectedTask.Task);

    public bool IsOverviewDetailTab => DetailTab is "overview" or "details";

    public bool IsBreakdownDetailTab => DetailTab == "breakdown";

    public string BreakdownStatusLabel => BreakdownRequirementsMet
        ? "Requirements met"
        : "Requirements not met";

    public bool HasBreakdownMissingRows => BreakdownMissingRows.Count > 0;

    public string BreakdownMissingRowsLabel => string.Join(", ", BreakdownMissingRows);

    [RelayCommand]
    private void SetDetailTab(string? tab)
    {
        // Unknown tab names are ignored. "overview" is stored as "details", and
        // IsOverviewDetailTab treats both as the same tab.
        if (tab is "overview" or "details" or "comments" or "files" or "breakdown")
        {
            DetailTab = tab == "overview" ? "details" : tab;
        }
    }

    [RelayCommand]
    private void CancelBreakdownDoneGate()
    {
        // Clearing the pending column drops the held move to done without applying it.
        ShowBreakdownDoneGate = false;
        _pendingDoneColumnId = null;
    }

    [RelayCommand]
    private void ConfirmBreakdownUpload()
    {
        // Also drops the pending move, then switches to the breakdown tab and shows a hint about
        // uploading files.
        ShowBreakdownDoneGate = false;
        _pendingDoneColumnId = null;
        DetailTab = "breakdown";
        SetStatusHint("Upload breakdown files via Attachments, then mark done.");
    }

    /// <summary>
    /// Tasks of type breakdown always show the tab. Other tasks show it only in a section named
    /// "Animasyon" (ignoring case) with a title that is a key of AnimationGridTitles.
    /// </summary>
    private bool ShouldShowBreakdownTab(ProjectTask task)
    {
        if (string.Equals(task.TaskType, "breakdown", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var sectionName = Sections.FirstOrDefault(s => s.Id == task.SectionId)?.Name;
        return string.Equals(sectionName, "Animasyon", StringComparison.OrdinalIgnoreCase)
               && AnimationGridTitles.ContainsKey(task.Title);
    }

    private bool IsBreakdownTask(ProjectTask task)
        => string.Equals(task.TaskType, "breakdown", StringComparison.OrdinalIgnoreCase);

    private async Task LoadBreakdownStatusAsync(string taskId)
    {
        // When the tab is hidden, the existing breakdown state is left untouched and no request is
        // made.
        if (!ShowBreakdownTab)
        {
            return;
        }

        IsLoadingBreakdown = true;
        BreakdownErrorMessage = string.Empty;
        // Rows are cleared before the request, so after a failure the list stays empty and only
        // BreakdownErrorMessage is set.
        BreakdownMissingRows.Clear();
        try
        {
            var status = await _services.ApiClient.GetTaskBreakdownStatusAsync(taskId);
            BreakdownRequirementsMet = status.RequirementsMet;
            BreakdownEpisodeCode = status.EpisodeCode ?? string.Empty;
            BreakdownFilenameExample = status.FilenameExample ?? string.Empty;
            BreakdownValidAttachmentCount = status.ValidAttachmentCount;
            foreach (var row in status.MissingPreviewRows)
            {
                BreakdownMissingRows.Add(row);
            }
        }
        catch (Exception ex)
        {
            BreakdownErrorMessage = ex.Message;
        }
        finally
        {
            // The labels derive from BreakdownRequirementsMet and BreakdownMissingRows, so they
            // are re-announced in both the success and the failure case.
            IsLoadingBreakdown = false;
            OnPropertyChanged(nameof(BreakdownStatusLabel));
            OnPropertyChanged(nameof(HasBreakdownMissingRows));
            OnPropertyChanged(nameof(BreakdownMissingRowsLabel));
        }
    }

    /// <summary>
    /// Returns true to let a move proceed and false to hold it behind the gate. It passes when the
    /// task is not a breakdown task, the target is not the done column, or the task is already
    /// done. Example: a breakdown task moved to done with unmet requirements loads the missing
    /// rows, stores columnId as pending, shows the gate and returns false.
    /// </summary>
    private async Task<bool> CheckBreakdownBeforeDoneAsync(TaskCardViewModel task, string columnId)
    {
        var doneId = GetDoneColumnId();
        if (!IsBreakdownTask(task.Task) || !string.Equals(columnId, doneId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(task.Task.Status, doneId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            var status = await _services.ApiClient.GetTaskBreakdownStatusAsync(task.Task.Id);
            if (status.RequirementsMet)
            {
                return true;
            }

            BreakdownMissingRows.Clear();
            foreach (var row in status.MissingPreviewRows)
            {
                BreakdownMissingRows.Add(row);
            }

            OnPropertyChanged(nameof(HasBreakdownMissingRows));
            OnPropertyChanged(nameof(BreakdownMissingRowsLabel));
            _pendingDoneColumnId = columnId;
            ShowBreakdownDoneGate = true;
            return false;
        }
        catch
        {
            // A failed status check blocks the move like unmet requirements, and
            // BreakdownMissingRows keeps its earlier contents.
            _pendingDoneColumnId = columnId;
            ShowBreakdownDoneGate = true;
            return false;
        }
    }

    private void NotifyBreakdownTabVisibility()
    {
        OnPropertyChanged(nameof(ShowBreakdownTab));
        // If the tab becomes hidden while selected, the view falls back to details.
        if (!ShowBreakdownTab && DetailTab == "breakdown")
        {
            DetailTab = "details";
        }
    }

    private void RefreshCalendarProgress()
    {
        CalendarProgress.SetRows(Sections.ToList(), _allTasks, _projectIsCompleted);
        // The loading flag is cleared only after the rows are set.
        CalendarProgress.IsLoading = false;
    }

    public bool HasCalendarEvents => CalendarDayGroups.Count > 0;

    private async Task WaitForBoardLoadAsync()
    {
        // Polls every 50 ms until the board load finishes, with no timeout.
        while (IsLoading)
            await Task.Delay(50);
    }

    private async Task LoadCalendarAsync()
    {
        if (!IsCalendarView)
        {
            return;
        }

        // Yielding lets the caller continue before the calendar work starts.
        await Task.Yield();
        if (IsLoading)
        {
            await WaitForBoardLoadAsync();
        }

        RefreshCalendarProgress();

        // The scope joins backend URL, user id, department and project. When it changes, cached
        // events and the range key are discarded.
        var scope = $"{_services.AppSettings.BackendBaseUrl}:{_services.AuthService.CurrentUser?.Id}:{_services.DepartmentContext.ActiveDepartmentId}:{ProjectId}";
        if (_calendarScopeKey != scope)
        {
            _calendarScopeKey = scope;
            _calendarRangeKey = null;
            _calendarEventsById.Clear();
            CalendarDayGroups.Clear();
            OnPropertyChanged(nameof(HasCalendarEvents));
        }

        // For UTC date D, the window runs from D-7 to D+60, and rangeKey formats both ends as
        // yyyy-MM-dd.
        var start = DateTime.UtcNow.Date.AddDays(-7);
        var end = DateTime.UtcNow.Date.AddDays(60);
        var rangeKey = $"{start:yyyy-MM-dd}:{end:yyyy-MM-dd}";
        CalendarRangeLabel = $"{start:yyyy-MM-dd} → {end:yyyy-MM-dd}";

        // Only one request runs at a time. Overlapping calls set the queued flag, and the finally
        // block replays one load.
        if (_calendarRefreshInProgress)
        {
            _calendarRefreshQueued = true;
            return;
        }

        // The same range refreshed within CalendarRefreshInterval is skipped.
        if (_calendarRangeKey == rangeKey && DateTimeOffset.UtcNow - _calendarLastRefresh < CalendarRefreshInterval)
        {
            return;
        }

        // The full loading state shows only on the first load for a scope (range key null). Later
        // refreshes keep the existing events visible.
        IsLoadingCalendar = _calendarRangeKey is null;
        CalendarErrorMessage = string.Empty;
        _calendarRefreshInProgress = true;
        try
        {
            var events = await _services.ApiClient.ListCalendarEventsAsync(start.ToString("o"), end.ToString("o"), ProjectId);
            // Results are dropped if the scope changed or the view was left during the await. The
            // finally block still runs.
            if (_calendarScopeKey != scope || !IsCalendarView)
            {
                return;
            }

            ReconcileCalendarEvents(events);
            _calendarRangeKey = rangeKey;
            _calendarLastRefresh = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            CalendarErrorMessage = ex.Message;
        }
        finally
        {
            _calendarRefreshInProgress = false;
            IsLoadingCalendar = false;
            OnPropertyChanged(nameof(HasCalendarEvents));
            var latestScope = $"{_services.AppSettings.BackendBaseUrl}:{_services.AuthService.CurrentUser?.Id}:{_services.DepartmentContext.ActiveDepartmentId}:{ProjectId}";
            // start.AddDays(7) is the UTC date when the request began. If the day rolled over, or
            // the scope changed during the await, a reload is queued.
            if (latestScope != scope || DateTime.UtcNow.Date != start.AddDays(7))
            {
                _calendarRefreshQueued = true;
            }

            var replay = _calendarRefreshQueued;
            _calendarRefreshQueued = false;
            // The flag is cleared before the replay. The replay is fire-and-forget and runs only
            // while the calendar view is still active.
            if (replay && IsCalendarView)
            {
                _ = LoadCalendarAsync();
            }
        }
    }
}
