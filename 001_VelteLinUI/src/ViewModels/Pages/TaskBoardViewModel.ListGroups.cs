/*
 * Builds the list view's task groupings, runs the list rows' quick edits, and exposes the revision
 * video player and revision-task figures. `_collapsedSectionIds` is shared state. The expand,
 * collapse and toggle commands write to it, and `CreateSectionGroup` reads it, so a group keeps
 * its collapsed state when the groups are rebuilt. The `Begin*` quick-edit commands set
 * `ListQuickEditTask`, and the assign, save-dates and set-status commands act on that card and do
 * nothing while it is null. The revision members are all computed from `RevisionPlayback`,
 * `RevisionVideos`, `_filteredRevisionTasks`, `_allTasks` and `_revisionCommentByTaskId`.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel
{
    /// <summary>
    /// Rebuilds `StopGroups` from scratch and leaves it empty when `GroupListByStop` is off. Stops
    /// are visited by `SortOrder` then `Id`, and tasks keep their `SortOrder`/`Title` order inside
    /// each group. A task listed by several stops appears in each of those groups. For example,
    /// stops A{t1,t2} and B{t2} with tasks t1, t2, t3 give A: t1,t2; B: t2; and a trailing group
    /// holding t3.
    /// </summary>
    private void RebuildStopGroups()
    {
        StopGroups.Clear();
        if (!GroupListByStop)
        {
            return;
        }

        var ordered = GetVisibleBoardListTasks()
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Collects every task id placed in some stop group, so the leftovers can be found
        // afterwards.
        var linked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stop in _listStops.OrderBy(s => s.SortOrder).ThenBy(s => s.Id, StringComparer.Ordinal))
        {
            // Stop task ids that match no visible task are simply ignored.
            var ids = stop.TaskIds.ToHashSet(StringComparer.Ordinal);
            var tasks = ordered.Where(t => ids.Contains(t.Id)).ToList();
            linked.UnionWith(tasks.Select(t => t.Id));
            // The `__stop__` prefix gives each stop group its own collapse key, and
            // `isUnsectioned` makes `SectionIdFor` fall back to the first section.
            StopGroups.Add(CreateSectionGroup($"__stop__{stop.Id}", stop.Name, "blue", OrderTaskHierarchy(tasks), isUnsectioned: true));
        }

        var extra = ordered.Where(t => !linked.Contains(t.Id)).ToList();
        // The catch-all group is added only when at least one task is unlinked.
        if (extra.Count > 0)
        {
            StopGroups.Add(CreateSectionGroup("__no_stop__", "Durak dışı", "slate", OrderTaskHierarchy(extra), isUnsectioned: true));
        }
    }

    [RelayCommand]
    private void ExpandAllSections()
    {
        // Forgetting every remembered id means groups rebuilt later also open expanded.
        _collapsedSectionIds.Clear();
        foreach (var group in ListGroups)
        {
            group.IsCollapsed = false;
        }
    }

    [RelayCommand]
    private void CollapseAllSections()
    {
        // Every current group's id is recorded, so groups recreated by `CreateSectionGroup` stay
        // collapsed.
        _collapsedSectionIds.Clear();
        foreach (var group in ListGroups)
        {
            group.IsCollapsed = true;
            _collapsedSectionIds.Add(group.SectionId);
        }
    }

    [RelayCommand]
    private void ToggleSectionCollapsed(SectionTaskGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }

        // The remembered set is updated to match the new state so it survives the next rebuild.
        group.IsCollapsed = !group.IsCollapsed;
        if (group.IsCollapsed)
        {
            _collapsedSectionIds.Add(group.SectionId);
        }
        else
        {
            _collapsedSectionIds.Remove(group.SectionId);
        }
    }

    /// <summary>
    /// A real section group yields its own id. A null or unsectioned group, including stop groups,
    /// falls back to the section with the lowest `SortOrder`, or to null when there are no
    /// sections.
    /// </summary>
    private string? SectionIdFor(SectionTaskGroupViewModel? group)
    {
        if (group is { IsUnsectioned: false } sectioned)
        {
            return sectioned.SectionId;
        }

        return Sections.OrderBy(s => s.SortOrder).FirstOrDefault()?.Id;
    }

    [RelayCommand]
    private void BeginCreateInSection(SectionTaskGroupViewModel? group)
    {
        // The new task's target section and first board column are set before the composer opens.
        PreferredCreateSectionId = SectionIdFor(group);
        PreferredCreateColumnId = Columns.FirstOrDefault()?.Column.ColumnId;
        CloseInlineComposers(group);
        // With no group, no inline composer opens; only a hint is shown.
        if (group is null)
        {
            SetStatusHint("Enter a title, then Add task.");
            return;
        }
        StatusMessage = string.Empty;
        group.IsComposerOpen = true;
    }

    [RelayCommand]
    private void CancelCreateInSection(SectionTaskGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }
        group.IsComposerOpen = false;
        group.ComposerTitle = string.Empty;
        PreferredCreateSectionId = null;
    }

    [RelayCommand]
    private async Task ConfirmCreateInSectionAsync(SectionTaskGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }
        // The title is read before `ComposerTitle` is cleared below. It is passed on untrimmed.
        var title = group.ComposerTitle;
        // A blank title leaves the composer open with its text and reports an error.
        if (string.IsNullOrWhiteSpace(title))
        {
            ErrorMessage = "Enter a title, then Add task.";
            return;
        }
        group.IsComposerOpen = false;
        group.ComposerTitle = string.Empty;
        await CreateTaskCoreAsync(title, Columns.FirstOrDefault()?.Column.ColumnId, SectionIdFor(group));
    }

    private SectionTaskGroupViewModel CreateSectionGroup(string sectionId, string sectionName, string color, IEnumerable<ProjectTask> tasks, bool isUnsectioned = false)
    {
        // Collapse state comes from the remembered ids, so a rebuilt group opens as it was left.
        var card = new SectionTaskGroupViewModel(sectionId, sectionName, color, isUnsectioned)
        {
            IsCollapsed = _collapsedSectionIds.Contains(sectionId)
        };
        foreach (var task in tasks)
        {
            var vm = CreateTaskCard(task, sectionName);
            // Selection is matched by task id because the card view models are newly created here.
            vm.IsSelected = SelectedTask?.Task.Id == task.Id;
            ApplyTaskListMeta(vm);
            card.Tasks.Add(vm);
        }
        // Derived figures are refreshed once, after every card has been added.
        card.RefreshDerived(Columns);
        return card;
    }

    private void ApplyTaskListMeta(TaskCardViewModel card)
    {
        // A status with no matching column (compared ignoring case) shows its raw value as the
        // label.
        var column = Columns.FirstOrDefault(c => string.Equals(c.Column.ColumnId, card.Status, StringComparison.OrdinalIgnoreCase));
        card.StatusLabel = column?.Label ?? card.Status;
        var todoColumnId = Columns.FirstOrDefault(c => string.Equals(c.Column.ColumnId, "todo", StringComparison.OrdinalIgnoreCase))?.Column.ColumnId
            ?? Columns.FirstOrDefault()?.Column.ColumnId
            ?? "todo";
        var tone = SectionColorPalette.ResolveTaskStatus(card.Status, column?.IsDoneColumn == true, todoColumnId);
        card.StatusAccentBrush = tone.Chip;
        card.ListRowBackground = tone.SoftBackground;
        // Blank ids are dropped and repeats collapsed. An id not found in `_allTasks` shows
        // placeholder text, so ["a","a","x"] with x unknown yields a's title and the placeholder.
        var dependencyTitles = card.Task.DependencyTaskIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(id => _allTasks.FirstOrDefault(task => task.Id == id)?.Title ?? "Erişilemeyen görev")
            .ToList();
        card.DependencySummary = dependencyTitles.Count == 0 ? string.Empty : "Bağlı görev: " + string.Join(", ", dependencyTitles);
        ApplyTaskDependencyMeta(card);
        card.PriorityLabel = string.IsNullOrWhiteSpace(card.Priority) ? string.Empty : card.Priority;
        // Each recipient takes its display name from the project members. When
        // `UserDirectory.Current` is null or returns null, a fallback user is built with
        // placeholder text and the slate chip colour.
        card.NotificationRecipients = new UserAvatarGroupViewModel(card.Task.NotificationRecipientIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id =>
            {
                var displayName = ProjectMembers.FirstOrDefault(m => m.Id == id)?.DisplayName;
                return VelteLin.UI.Services.UserDirectory.Current?.Resolve(id, displayName)
                    ?? new DirectoryUserViewModel(id, displayName ?? "Bilinmeyen kullanıcı", null,
                        VelteLin.UI.Services.SectionColorPalette.Resolve("slate").Chip);
            }));
    }

    [RelayCommand]
    private void BeginListAssigneeEdit(TaskCardViewModel card)
    {
        // Clears the search and lists the options for the card now being edited.
        ListQuickEditTask = card;
        ListAssigneeQuery = string.Empty;
        RebuildListAssigneeOptions();
    }

    /// <summary>
    /// The "unassigned" chip always comes first and is selected when the task has no assignee.
    /// Members follow, sorted by display name; a blank name falls back to the id.
    /// </summary>
    private void RebuildListAssigneeOptions()
    {
        ListAssigneeOptions.Clear();
        var selectedId = ListQuickEditTask?.Task.AssigneeId;
        var query = ListAssigneeQuery.Trim();
        ListAssigneeOptions.Add(TaskAssigneeChipViewModel.Unassigned(string.IsNullOrWhiteSpace(selectedId)));
        foreach (var member in ProjectMembers.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var label = string.IsNullOrWhiteSpace(member.DisplayName) ? member.Id : member.DisplayName;
            // An empty query lists every member; otherwise the trimmed query is matched as a
            // case-insensitive substring of the label.
            if (string.IsNullOrWhiteSpace(query) || label.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                ListAssigneeOptions.Add(TaskAssigneeChipViewModel.FromMember(
                    member,
                    string.Equals(member.Id, selectedId, StringComparison.Ordinal)));
            }
        }
    }

    [RelayCommand]
    private async Task AssignListTaskAsync(TaskAssigneeChipViewModel? chip)
    {
        if (ListQuickEditTask is null || chip is null)
        {
            return;
        }
        // The unassigned chip has no `UserId`, so an empty `AssigneeId` is sent. The options are
        // rebuilt afterwards so the selected marker is read again from the card's task.
        await PatchTaskAsync(ListQuickEditTask, new UpdateTaskRequest { AssigneeId = chip.UserId ?? string.Empty }, rebuildBoard: false);
        RebuildListAssigneeOptions();
    }

    [RelayCommand]
    private void BeginListDateEdit(TaskCardViewModel card)
    {
        ListQuickEditTask = card;
        // The flag stays raised while both dates load. The `finally` lowers it again even if
        // loading throws.
        _suppressListDateSave = true;
        try
        {
            ListEditStartDate = card is null ? null : TryParseTaskDate(card.Task.StartDate)?.Date;
            ListEditDueDate = card is null ? null : TryParseTaskDate(card.Task.DueDate)?.Date;
        }
        finally
        {
            _suppressListDateSave = false;
        }
    }

    [RelayCommand]
    private async Task SaveListDatesAsync()
    {
        if (ListQuickEditTask is null)
        {
            return;
        }
        // Dates are sent as invariant `yyyy-MM-dd`, and a cleared date is sent as an empty string.
        await PatchTaskAsync(
            ListQuickEditTask,
            new UpdateTaskRequest
            {
                StartDate = ListEditStartDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                DueDate = ListEditDueDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
            },
            rebuildBoard: false);
    }

    [RelayCommand]
    private void BeginListStatusEdit(TaskCardViewModel card)
    {
        ListQuickEditTask = card;
        HighlightListStatusTargets(card?.Task.Status);
    }

    [RelayCommand]
    private async Task SetListTaskStatusAsync(MoveColumnItemViewModel? column)
    {
        if (ListQuickEditTask is null || column is null)
        {
            return;
        }
        // After the move, the label and colours are recomputed from the new status and the active
        // target is marked again.
        await MoveTaskToColumnAsync(ListQuickEditTask, column.ColumnId);
        ApplyTaskListMeta(ListQuickEditTask);
        HighlightListStatusTargets(ListQuickEditTask.Task.Status);
    }

    private void HighlightListStatusTargets(string? status)
    {
        foreach (var target in MoveTargets)
        {
            // Exactly the targets whose `ColumnId` equals the status, ignoring case, become
            // active.
            target.IsActive = string.Equals(target.ColumnId, status, StringComparison.OrdinalIgnoreCase);
        }
        UpdateMoveTargetAvailability(ListQuickEditTask);
    }

    /// <summary>
    /// Tasks whose section is missing or unknown sort last (`int.MaxValue`). `Id` is the final
    /// tiebreak, so equal tasks still get a fixed order.
    /// </summary>
    private IOrderedEnumerable<ProjectTask> OrderBoardTasks(IEnumerable<ProjectTask> tasks)
        => tasks.OrderBy(t => Sections.FirstOrDefault(s => s.Id == t.SectionId)?.SortOrder ?? int.MaxValue)
            .ThenBy(t => t.SectionId, StringComparer.Ordinal)
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

    /// <summary>
    /// The player is created on first access and reused after that.
    /// </summary>
    public VideoPlaybackViewModel RevisionPlayback => _revisionPlayback ??= CreateRevisionPlayback();

    private VideoPlaybackViewModel CreateRevisionPlayback()
    {
        var playback = new VideoPlaybackViewModel(null);
        double? lastPosition = null;
        // Reacts only to notifications with no property name. The timecode follows the player only
        // while it is paused or scrubbing and the position has actually changed; `lastPosition`
        // lives in this closure.
        playback.PropertyChanged += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }
            if ((!playback.WantsPlayback || playback.IsScrubbing) && lastPosition != playback.PositionSeconds)
            {
                RevisionTaskTimecode = playback.PositionLabel;
                lastPosition = playback.PositionSeconds;
            }
            // Re-raised on every such notification because `HasLoadedRevisionMedia` is read
            // straight from the player.
            OnPropertyChanged(nameof(HasLoadedRevisionMedia));
        };
        return playback;
    }

    private MediaPlayer? RevisionMediaPlayer => RevisionPlayback.MediaPlayer;

    private double RevisionPlayerSeconds => RevisionPlayback.PositionSeconds;

    public bool IsRevisionFilterAll => RevisionFilter == "all";

    public bool IsRevisionFilterChannel => RevisionFilter == "channel";

    public bool IsRevisionFilterFrame => RevisionFilter == "frame";

    public bool HasActiveRevisionVideo => !string.IsNullOrWhiteSpace(_activeRevisionVideoFileId);

    public bool HasLoadedRevisionMedia => RevisionPlayback.HasMedia;

    public bool IsActiveRevisionVideoReady =>
        HasActiveRevisionVideo && RevisionVideos.Any(v => v.FileId == _activeRevisionVideoFileId && v.IsReady);

    public bool CanRetryRevisionVideo => ActiveRevisionVideo?.VideoStatus == "failed";

    public bool IsRevisionVideoProcessing =>
        ActiveRevisionVideo?.VideoStatus is "pending" or "processing";

    /// <summary>
    /// Chooses the notice from the active video's status; any other status gives an empty string.
    /// </summary>
    public string RevisionVideoProcessingMessage => ActiveRevisionVideo?.VideoStatus switch
    {
        "failed" => "Video hazırlanamadı. Orijinal dosya korundu; dönüşümü tekrar deneyebilirsiniz.",
        "pending" or "processing" => "Video sunucuda 1080p olarak hazırlanıyor. Hazır olduğunda otomatik gösterilecek.",
        _ => string.Empty
    };

    public bool HasRevisionVideos => RevisionVideos.Count > 0;

    public bool HasMultipleRevisionVideos => RevisionVideos.Count > 1;

    /// <summary>
    /// Only the most recent video's lock is checked.
    /// </summary>
    public bool CanRemoveLatestRevisionVideo =>
        RevisionVideos.Count > 0 &&
        !RevisionVideos[^1].IsLocked;

    /// <summary>
    /// True when the filter matches more tasks than are currently shown.
    /// </summary>
    public bool HasMoreRevisionTasks => _filteredRevisionTasks.Count > RevisionTasks.Count;

    public bool HasFilteredRevisionTasks => _filteredRevisionTasks.Count > 0;

    /// <summary>
    /// With no video marked active, the last video stands in.
    /// </summary>
    public RevisionVideoChipViewModel? ActiveRevisionVideo =>
        RevisionVideos.FirstOrDefault(v => v.IsActive) ?? RevisionVideos.LastOrDefault();

    /// <summary>
    /// Takes the smaller of a viewport share and a 16:9 layout height, then clamps it to 340–650.
    /// For example, width 1200 and viewport 1000 give byViewport 440 and byLayout (750−24)·9/16+154
    /// ≈ 562.4, so the result is 440.
    /// </summary>
    public double RevisionPlayerHeight
    {
        get
        {
            var byViewport = EffectiveViewportHeight * (BoardContentWidth < 860 ? .38 : .44);
            var playerWidth = BoardContentWidth < 860 ? BoardContentWidth : BoardContentWidth * .625;
            var byLayout = Math.Max(200, playerWidth - 24) * 9.0 / 16.0 + 154;
            return Math.Clamp(Math.Min(byViewport, byLayout), 340, 650);
        }
    }

    /// <summary>
    /// Allows 18% of the viewport when the video is collapsed and 58% otherwise, bounded below by
    /// 120 and above by 72%. A 1000 viewport gives 580 expanded and 180 collapsed.
    /// </summary>
    public double RevisionTopMaxHeight => Math.Clamp(
        EffectiveViewportHeight * (RevisionVideoCollapsed ? .18 : .58),
        120,
        EffectiveViewportHeight * .72);

    /// <summary>
    /// Only finite, non-negative timecodes become markers, sorted by time.
    /// </summary>
    public IReadOnlyList<RevisionTimelineMarker> RevisionMarkers =>
        _filteredRevisionTasks
            .Where(t => t.TimecodeSeconds is { } seconds && double.IsFinite(seconds) && seconds >= 0)
            .Select(t => new RevisionTimelineMarker(
                t.TaskId,
                t.TimecodeSeconds!.Value,
                $"{t.TimecodeLabel} · {t.Title}",
                t.Thumbnail))
            .OrderBy(t => t.Seconds)
            .ToList();

    [RelayCommand]
    private void SeekToRevisionMarker(RevisionTimelineMarker? marker)
    {
        // Seeking is skipped when the duration is unknown or the marker lies past it.
        if (marker is null ||
            RevisionPlayback.DurationSeconds <= 0 ||
            !double.IsFinite(marker.Seconds) ||
            marker.Seconds < 0 ||
            marker.Seconds > RevisionPlayback.DurationSeconds)
        {
            return;
        }
        // Any scrub in progress is ended without committing its position before the seek.
        RevisionPlayback.EndScrub(commit: false);
        RevisionPlayback.Seek(marker.Seconds);
        RevisionTaskTimecode = FormatRevisionTimecode(marker.Seconds);
        // The marker's task becomes the only selected one.
        foreach (var task in _filteredRevisionTasks)
        {
            task.IsSelected = task.TaskId == marker.TaskId;
        }
    }

    public string RevisionCompletionLabel =>
        $"{_filteredRevisionTasks.Count(t => t.IsDone)} / {_filteredRevisionTasks.Count} tamamlandı";

    /// <summary>
    /// Returns zero for an empty list, avoiding division by zero; 3 of 4 done gives 75.
    /// </summary>
    public double RevisionCompletionPercent =>
        _filteredRevisionTasks.Count == 0 ? 0 : 100.0 * _filteredRevisionTasks.Count(t => t.IsDone) / _filteredRevisionTasks.Count;

    public string RevisionTaskCountLabel => $"{_filteredRevisionTasks.Count} kayıt";

    public string RevisionFilterAllLabel => $"Tümü {AllRevisionCount}";

    public string RevisionFilterChannelLabel => $"Kanal {ChannelRevisionCount}";

    public string RevisionFilterFrameLabel => $"Kare {FrameRevisionCount}";

    /// <summary>
    /// Counts over all tasks, not the filtered ones, and only tasks with a revision comment.
    /// Channel and frame counts split this total, so they always add up to it.
    /// </summary>
    public int AllRevisionCount => _allTasks.Count(t => _revisionCommentByTaskId.ContainsKey(t.Id));

    public int ChannelRevisionCount =>
        _allTasks.Count(t => _revisionCommentByTaskId.TryGetValue(t.Id, out var c) && RevisionTaskItemViewModel.IsChannelRevisionTask(t, c));

    public int FrameRevisionCount =>
        _allTasks.Count(t => _revisionCommentByTaskId.TryGetValue(t.Id, out var c) && !RevisionTaskItemViewModel.IsChannelRevisionTask(t, c));
}
