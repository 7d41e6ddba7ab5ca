/*
 * Builds the task board's dashboard from the loaded tasks and holds the rules that can block a
 * card move. RefreshDashboardStats filters tasks by DashboardPerson, splits off subtasks, and
 * fills the counters, the status segments, the attention, upcoming and dependency lists, and the
 * section and team summaries. It then fills the content and activity rows and raises change events
 * for the derived properties. A move is blocked by a hierarchy reason or by unfinished
 * dependencies, unless the target is the first column. RefreshDependencyIndicators applies these
 * reasons again to every card in the column, section and stop groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using Markdig;
using VelteLin.UI;
using VelteLin.UI.Services;
using VelteLin.UI.Controls;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    private List<ProjectTask> DashboardTasks()
    {
        // A null or empty person id keeps every task, "unassigned" keeps the tasks that
        // ProjectDashboard.Unassigned accepts, and any other id needs an exact AssigneeId match.
        return _allTasks.Where(t => DashboardPerson?.Id switch
        {
            null or "" => true, // Hepsi
            "unassigned" => ProjectDashboard.Unassigned(t),
            var id => t.AssigneeId == id
        }).ToList();
    }

    private void RefreshDashboardStats()
    {
        var today = DateTime.Today;
        var done = GetDoneColumnId();

        var tasks = DashboardTasks();

        // The lookup is built over all tasks, not the filtered ones, so parent and blocker lookups
        // still resolve outside the filter; ToDictionary throws if two tasks share an Id.
        var byId = _allTasks.ToDictionary(t => t.Id);
        // Top-level tasks only: the incomplete, overdue, unassigned, due-today, upcoming-list,
        // dependency and team figures use this set, while completed, pending, upcoming count and
        // percent use every filtered task.
        var main = tasks.Where(t => !t.IsSubtask(byId)).ToList();

        // The total ignores the person filter, unlike every other counter.
        DashboardTotalTasks = _allTasks.Count;
        DashboardCompletedCount = tasks.Count(t => ProjectDashboard.Completed(t, done));
        DashboardIncompleteCount = main.Count(t => !ProjectDashboard.Completed(t, done));
        DashboardOverdueCount = main.Count(t => ProjectDashboard.Overdue(t, done, today));
        DashboardUnassignedCount = main.Count(ProjectDashboard.Unassigned);
        DashboardPendingCount = tasks.Count(t => ProjectDashboard.Pending(t, done));
        DashboardUpcomingCount = tasks.Count(t => ProjectDashboard.Upcoming(t, done, today, DashboardDays));
        DashboardSectionCount = Sections.Count;
        // The empty case returns 0 instead of dividing by zero; Math.Round rounds halves to even,
        // so 1 of 8 gives 12.5 and shows 12.
        DashboardPercent = tasks.Count == 0 ? 0 : (int)Math.Round(DashboardCompletedCount * 100.0 / tasks.Count);
        DashboardCompletionLabel = $"{DashboardCompletedCount} / {tasks.Count}";
        DashboardCompletionHint = tasks.Count == 0 ? "Henüz görev yok" : $"%{DashboardPercent} tamamlandı";
        DashboardApprovalHint = $"{tasks.Count(t => t.DoneApprovalStatus == ProjectDashboard.SupervisorApprovedStatus)} supervisor · {tasks.Count(t => t.DoneApprovalStatus == ProjectDashboard.ApprovedStatus)} director";
        DashboardDueHint = $"{main.Count(t => t.Status != done && ProjectDashboard.Date(t.DueDate) == today)} görev bugün";

        DashboardStatusStats.Clear();
        AddStat("Onaylı", DashboardCompletedCount, "success");
        AddStat("Onay bekliyor", DashboardPendingCount, "warning");
        // The done column gets its own label, and the column with the lowest SortOrder is toned
        // muted while the others are info.
        foreach (var column in Columns) AddStat(column.Column.ColumnId == done ? "Onaylanmamış" : column.Label, tasks.Count(t => t.Status == column.Column.ColumnId), column.Column.SortOrder == Columns.Min(c => c.Column.SortOrder) ? "muted" : "info");
        var known = Columns.Select(c => c.Column.ColumnId).ToHashSet();
        // Counts tasks whose Status matches no column id, so the stats still sum to the filtered
        // total.
        AddStat("Diğer", tasks.Count(t => !known.Contains(t.Status)), "muted");
        // The segments follow the stats order, and the tone picks the brush: success gives Mint,
        // warning gives Warning, muted gives Muted and any other tone gives Blue.
        DashboardSegments = DashboardStatusStats.Select(s => new ProgressSegment(s.Count, s.IsSuccess ? "Overview.Mint" : s.IsWarning ? "Overview.Warning" : s.Tone == "muted" ? "Overview.Muted" : "Overview.Blue")).ToList();

        // Any filter value not listed, including empty, falls back to the needs-attention rule on
        // top-level tasks.
        IEnumerable<ProjectTask> attention = DashboardFilter switch
        {
            "overdue" => main.Where(t => ProjectDashboard.Overdue(t, done, today)),
            "pending" => main.Where(t => ProjectDashboard.Pending(t, done)),
            "unassigned" => main.Where(ProjectDashboard.Unassigned),
            "upcoming" => main.Where(t => ProjectDashboard.Upcoming(t, done, today, DashboardDays)),
            "completed" => tasks.Where(t => ProjectDashboard.Completed(t, done)),
            "all" => tasks,
            _ => main.Where(t => ProjectDashboard.NeedsAttention(t, done, today))
        };
        DashboardAttentionTitle = DashboardFilter switch
        {
            "completed" => "Onaylı tamamlanan işler",
            "all" => "Tüm görevler",
            "upcoming" => "Yaklaşan teslimler",
            _ => "Müdahale gereken işler"
        };
        DashboardAttention.Clear();
        // Descending on a bool puts overdue tasks first, then earlier due dates first; undated
        // tasks sort last through DateTime.MaxValue.
        foreach (var t in attention.OrderByDescending(t => ProjectDashboard.Overdue(t, done, today)).ThenBy(t => ProjectDashboard.Date(t.DueDate) ?? DateTime.MaxValue)) DashboardAttention.Add(ActionRow(t));

        DashboardUpcoming.Clear();
        foreach (var t in main.Where(t => ProjectDashboard.Upcoming(t, done, today, DashboardDays)).OrderBy(t => ProjectDashboard.Date(t.DueDate))) DashboardUpcoming.Add(ActionRow(t));
        DashboardDependencies.Clear();
        // Each open top-level task adds one row per unfinished blocker, so a blocker shared by two
        // tasks appears twice; ids with no task are skipped, and the row opens the blocker, not
        // the blocked task.
        foreach (var t in main.Where(t => !ProjectDashboard.Completed(t, done)))
            foreach (var blocker in t.DependencyTaskIds)
                if (byId.TryGetValue(blocker, out var dependency) && !ProjectDashboard.Completed(dependency, done)) DashboardDependencies.Add(new DashboardRow(dependency.Title, "→ " + t.Title, "Önce tamamlanmalı", "muted", new AsyncRelayCommand(() => OpenDashboardTaskAsync(dependency.Id))));

        DashboardSections.Clear();
        // Tasks with no section share the "" key and fall back to "Bölümsüz"; the largest groups
        // come first.
        foreach (var group in tasks.GroupBy(t => t.SectionId ?? "").OrderByDescending(g => g.Count()))
        {
            var total = group.Count();
            var completed = group.Count(t => ProjectDashboard.Completed(t, done));
            var section = Sections.FirstOrDefault(s => s.Id == group.Key)?.Name ?? "Bölümsüz";
            // The late count here is inline: not in the done column and due strictly before today.
            DashboardSections.Add(new DashboardSummaryRow(section, $"{completed} / {total}", total == 0 ? 0 : completed * 100.0 / total, $"{group.Count(t => t.Status != done && ProjectDashboard.Date(t.DueDate) is { } d && d < today)} geciken · {group.Count(t => t.DoneApprovalStatus == ProjectDashboard.SupervisorApprovedStatus)} onay bekleyen"));
        }

        DashboardTeam.Clear();
        foreach (var group in main.GroupBy(t => t.AssigneeId ?? "").OrderByDescending(g => g.Count()))
        {
            // The name comes from the project member first, then the first task's AssigneeName,
            // then "Atanmamış"; unassigned tasks group under "".
            var member = ProjectMembers.FirstOrDefault(m => m.Id == group.Key)?.DisplayName ?? group.First().AssigneeName ?? "Atanmamış";
            var open = group.Count();
            // The bar is the group's share of top-level tasks, e.g. 3 of 12 gives 25.
            DashboardTeam.Add(new DashboardSummaryRow(member, $"{open} açık", main.Count == 0 ? 0 : group.Count() * 100.0 / main.Count, $"{group.Count(t => t.Status != done && ProjectDashboard.Date(t.DueDate) is { } d && d < today)} geciken · {group.Count(t => t.DoneApprovalStatus == ProjectDashboard.SupervisorApprovedStatus)} teslim", true));
        }

        RefreshDashboardContent();
        RefreshDashboardActivity();
        // These computed properties have no setter to raise their events, so they are raised here
        // after the collections change.
        foreach (var p in new[] { nameof(DashboardDateLabel), nameof(DashboardPeriodLabel), nameof(DashboardAttentionEmpty), nameof(DashboardUpcomingEmpty), nameof(DashboardDependenciesEmpty), nameof(DashboardSectionsEmpty), nameof(DashboardTeamEmpty), nameof(DashboardIsAttention), nameof(DashboardIsOverdue), nameof(DashboardIsPending), nameof(DashboardIsUnassigned) }) OnPropertyChanged(p);
    }

    private void AddStat(string label, int count, string tone) =>
        DashboardStatusStats.Add(new DashboardStatusStatViewModel(label, count, tone));

    /// <summary>
    /// A dashboard row for a task: its section, assignee and due day, with its most pressing state.
    /// </summary>
    private DashboardRow ActionRow(ProjectTask task)
    {
        var done = GetDoneColumnId();
        var today = DateTime.Today;
        // The first match wins: overdue, then pending, then completed, then unassigned; otherwise
        // the column label, or the raw status if no column matches.
        var (status, tone) = ProjectDashboard.Overdue(task, done, today) ? ("Gecikti", "danger")
            : ProjectDashboard.Pending(task, done) ? ("Onay bekliyor", "warning")
            : ProjectDashboard.Completed(task, done) ? ("Onaylandı", "success")
            : ProjectDashboard.Unassigned(task) ? ("Atanmamış", "muted")
            : (Columns.FirstOrDefault(c => c.Column.ColumnId == task.Status)?.Label ?? task.Status, "info");
        var section = Sections.FirstOrDefault(s => s.Id == task.SectionId)?.Name ?? "Bölümsüz";
        // An undated or unparsed due date adds nothing; a valid one adds the day and the short
        // month name in Turkish.
        var due = ProjectDashboard.Date(task.DueDate) is { } date
            ? " · " + date.ToString("d MMM", CultureInfo.GetCultureInfo("tr-TR"))
            : string.Empty;
        return new DashboardRow(task.Title, $"{section} · {task.AssigneeName ?? "Atanmamış"}{due}", status, tone,
            new AsyncRelayCommand(() => OpenDashboardTaskAsync(task.Id)));
    }

    private void RefreshDashboardContent()
    {
        DashboardContent.Clear();
        var project = _dashboardProject;
        // The rows are cleared first, so no project or a hidden content tab leaves the list empty.
        if (project is null || !ShowContentTab) return;
        AddDashboardContentRow("Senaryo", project.ActiveScriptFileId, project.ScriptsApproved, project.ScriptsTaskId);
        AddDashboardContentRow("Altyazı", project.ActiveSubtitleFileId, project.SubtitlesApproved, project.SubtitlesTaskId);
        AddDashboardContentRow("Müzik", project.ActiveMusicFileId, project.MusicApproved, project.MusicTaskId);
    }

    private void RefreshDashboardActivity()
    {
        DashboardActivityRows.Clear();
        // The activity is limited to the same person filter by looking each entry up in the
        // filtered tasks.
        var byId = DashboardTasks().ToDictionary(t => t.Id);
        foreach (var item in _dashboardActivity)
        {
            // Entries for tasks outside the filter, or for tasks not loaded, are dropped.
            if (!byId.TryGetValue(item.TaskId, out var task)) continue;
            var action = item.Action switch
            {
                "created" => "görevi oluşturdu",
                "status_changed" => "durumu güncelledi",
                "assigned" or "assignee_changed" => "atamayı güncelledi",
                "title_updated" or "title_changed" => "başlığı güncelledi",
                "done_approved" => "görevi onayladı",
                "done_supervisor_approved" => "supervisor onayını verdi",
                "done_rejected" => "görevi reddetti",
                "done_approval_reverted" => "onayı geri aldı",
                "moved_section" or "section_changed" => "bölümü değiştirdi",
                _ => "görevi güncelledi"
            };
            // A CreatedAt that does not parse gives an empty time instead of failing the row.
            var time = DateTimeOffset.TryParse(item.CreatedAt, out var d) ? d.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.GetCultureInfo("tr-TR")) : "";
            DashboardActivityRows.Add(new DashboardRow((item.ActorName ?? "Sistem") + ", " + action, task.Title, time, "muted", new AsyncRelayCommand(() => OpenDashboardTaskAsync(task.Id))));
        }
        // A stored load error takes precedence over both the empty and the normal message.
        DashboardActivityMessage = _dashboardActivityError.Length > 0 ? _dashboardActivityError : DashboardActivityRows.Count == 0 ? "Son 20 hareket içinde bu filtreye uygun kayıt yok." : "Son 20 hareket gösteriliyor.";
    }

    private string GetDoneColumnId()
    {
        return ProjectDashboard.DoneColumn(Columns.Select(c => c.Column));
    }

    private static DateTime? TryParseTaskDate(string? value)
    {
        // A parse failure returns null. A value with an offset is converted to local time; a
        // date-only value has no offset and stays on its calendar day.
        return DateTime.TryParse(value, out var parsed) ? (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime()) : null;
    }

    private string? InitialColumnId => Columns.FirstOrDefault()?.Column.ColumnId ?? "todo";

    private string DependencyBlockReason(ProjectTask task)
    {
        // Blank and repeated ids are dropped. A dependency blocks if it is missing, outside
        // DoneColumnId, or its approval is not "approved"; a missing one is shown as "Erişilemeyen
        // görev".
        var blockers = task.DependencyTaskIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(id => _allTasks.FirstOrDefault(t => t.Id == id))
            .Where(dependency => dependency is null
                                 || dependency.Status != DoneColumnId
                                 || dependency.DoneApprovalStatus != "approved")
            .Select(dependency => dependency?.Title ?? "Erişilemeyen görev")
            .ToList();

        // An empty string means not blocked; callers test Length or IsNullOrEmpty.
        return blockers.Count == 0
            ? string.Empty
            : "Önce tamamlanıp onaylanmalı: " + string.Join(", ", blockers);
    }

    private void ApplyTaskDependencyMeta(TaskCardViewModel card)
    {
        card.DependencyBlockedReason = DependencyBlockReason(card.Task);
        // The dependency reason is set before the subtask metadata is applied.
        ApplyTaskSubtaskMeta(card);
    }

    private string MoveBlockReason(TaskCardViewModel card, string columnId)
    {
        // A hierarchy block takes precedence, so only one reason is reported.
        var hierarchyBlock = HierarchyBlockReason(card.Task, columnId);
        if (!string.IsNullOrEmpty(hierarchyBlock))
        {
            return hierarchyBlock;
        }

        // Moves into the initial column skip the dependency check, so a blocked card can always go
        // back to the start.
        return columnId == InitialColumnId
            ? string.Empty
            : DependencyBlockReason(card.Task);
    }

    public bool CanMoveTaskToColumn(TaskCardViewModel? card, string columnId)
    {
        // The checks short-circuit, so a null card, a locked card or a blank column id never
        // reaches the reason lookups.
        return card is not null
               && CanMoveTask
               && !card.IsDoneLocked
               && !string.IsNullOrWhiteSpace(columnId)
               && MoveBlockReason(card, columnId).Length == 0;
    }

    private void RefreshDependencyIndicators()
    {
        // A task can have cards in the column, section and stop groups, and each card is updated.
        foreach (var card in Columns.SelectMany(c => c.Tasks)
                     .Concat(SectionGroups.SelectMany(g => g.Tasks))
                     .Concat(StopGroups.SelectMany(g => g.Tasks)))
        {
            ApplyTaskDependencyMeta(card);
        }

        // The selected and quick-edit cards are updated too, so their panels show the current
        // reason.
        if (SelectedTask is not null) ApplyTaskDependencyMeta(SelectedTask);
        if (ListQuickEditTask is not null) ApplyTaskDependencyMeta(ListQuickEditTask);
        // The subtask panel and move targets are refreshed only after every card has its new
        // reason.
        RefreshSubtaskPanel();
        RefreshMoveTargetActive();
    }

}
