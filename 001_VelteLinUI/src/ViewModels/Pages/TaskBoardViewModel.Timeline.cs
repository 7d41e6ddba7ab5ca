/*
 * Builds the task board's timeline: week headers starting on a Monday, an optional today marker,
 * and one group of task rows for each section that has filtered tasks, plus a trailing group for
 * tasks with a blank section id. Each row gets a bar in pixels from the task's start and due
 * dates, clipped to the visible range. Dependency edges are rebuilt from the finished groups.
 * Change notifications for derived layout values are raised last. A command saves the detail
 * panel's video task settings.
 */
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using CommunityToolkit.Mvvm.Input;
using IOPath = System.IO.Path;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace VelteLin.UI.ViewModels.Pages
{
    public partial class TaskBoardViewModel
    {
        private void RebuildTimelineTasks()
        {
            TimelineGroups.Clear();
            TimelineWeekHeaders.Clear();
            TimelineTasks.Clear();
            TimelineDayHeaders.Clear();

            // StartOfWeek moves the focus date back to its Monday, so every header column begins
            // on a Monday.
            var start = StartOfWeek(TimelineFocusDate.Date);
            // The week count is held between 4 and 26. A stored 30 gives 26 weeks, and a stored 2
            // gives 4.
            var totalWeeks = Math.Clamp(TimelineScaleWeeks, 4, 26);

            for (var i = 0; i < totalWeeks; i++)
            {
                var weekStart = start.AddDays(i * 7);
                TimelineWeekHeaders.Add(TimelineWeekHeaderViewModel.From(weekStart, i * TimelineWeekWidth));
            }

            // Today marker (rendered once, above all sections, going through the headers).
            // The end of the range is the last day of the last week, inclusive. Example: with 4
            // weeks it is start + 27 days.
            var rangeEnd = start.AddDays(totalWeeks * 7 - 1);
            var today = DateTime.Today;
            ShowTimelineTodayLine = today >= start && today <= rangeEnd;
            // Today is a midnight date, so the offset is a whole number of days. If the range
            // starts on a Monday and today is Wednesday, the offset is 2 × TimelineDayWidth.
            TimelineTodayOffsetInGrid = ShowTimelineTodayLine
                ? (today - start).TotalDays * TimelineDayWidth
                : 0;

            var filtered = GetFilteredTasks().ToList();

            foreach (var section in Sections.OrderBy(s => s.SortOrder))
            {
                var sectionTasks = filtered
                    .Where(t => t.SectionId == section.Id)
                    .OrderBy(t => t.SortOrder)
                    .ThenBy(t => t.CreatedAt, StringComparer.Ordinal)
                    .ToList();

                if (sectionTasks.Count == 0)
                    continue;

                TimelineGroups.Add(BuildTimelineGroup(
                    section.Id,
                    section.Name,
                    section.Color,
                    sectionTasks,
                    start,
                    rangeEnd));
            }

            var unsectioned = filtered
                .Where(t => string.IsNullOrWhiteSpace(t.SectionId))
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.CreatedAt, StringComparer.Ordinal)
                .ToList();

            if (unsectioned.Count > 0)
            {
                // The synthetic id also serves as the key in the collapsed-section set, so this
                // group's collapse state is kept like a real section's.
                TimelineGroups.Add(BuildTimelineGroup(
                    "__unsectioned__",
                    "Bölümsüz",
                    "slate",
                    unsectioned,
                    start,
                    rangeEnd,
                    isUnsectioned: true));
            }

            // This must run after the groups are built, because edge building reads TimelineGroups
            // and the canvas width.
            RebuildTimelineDependencies();

            OnPropertyChanged(nameof(HasTimelineGroups));
            OnPropertyChanged(nameof(HasTimelineBars));
            OnPropertyChanged(nameof(TimelineGridWidth));
            OnPropertyChanged(nameof(TimelineCanvasWidth));
            OnPropertyChanged(nameof(TimelineTodayLineLeft));
            OnPropertyChanged(nameof(TimelineTodayLineMargin));
            OnPropertyChanged(nameof(TimelineTodayLabelMargin));
            OnPropertyChanged(nameof(TimelineWeekCountLabel));
            OnPropertyChanged(nameof(TimelineRangeLabel));
            OnPropertyChanged(nameof(TimelineTodayOffsetInGrid));
            OnPropertyChanged(nameof(ShowTimelineTodayLine));
        }

        private void RebuildTimelineDependencies()
        {
            TimelineDependencies.Clear();
            // Edges are built against _allTasks, not only the filtered ones, and are laid out with
            // the label and canvas widths.
            foreach (var edge in TimelineDependencyViewModel.Build(
                         TimelineGroups, _allTasks,
                         TimelineLabelWidth, TimelineCanvasWidth))
                TimelineDependencies.Add(edge);
        }


        private TimelineSectionGroupViewModel BuildTimelineGroup(
            string sectionId,
            string sectionName,
            string color,
            IEnumerable<ProjectTask> tasks,
            DateTime rangeStart,
            DateTime rangeEnd,
            bool isUnsectioned = false)
        {
            var group = new TimelineSectionGroupViewModel(
                sectionId, sectionName, color, isUnsectioned)
            {
                IsCollapsed = _timelineCollapsedSectionIds.Contains(sectionId)
            };

            foreach (var task in tasks)
            {
                var card = CreateTaskCard(task, sectionName);
                // Selection is matched by task id. When nothing is selected the comparison is
                // false.
                card.IsSelected = SelectedTask?.Task.Id == task.Id;
                ApplyTaskListMeta(card);

                var (left, width, hasBar) = ComputeBar(task, rangeStart, rangeEnd);

                var palette = SectionColorPalette.Resolve(color);
                group.Tasks.Add(new TimelineTaskRowViewModel(
                    card,
                    left,
                    width,
                    hasBar,
                    palette.Border,
                    palette.SoftBackground,
                    Columns.Any(c => c.IsDoneColumn
                        && string.Equals(c.Column.ColumnId, task.Status, StringComparison.OrdinalIgnoreCase))));
            }

            return group;
        }

        private (double left, double width, bool hasBar) ComputeBar(ProjectTask task, DateTime rangeStart, DateTime rangeEnd)
        {
            var bounds = GetTimelineBounds(task);
            // A task with neither date parsing gets a row but no bar.
            if (bounds is null)
                return (0, 0, false);

            return ComputeBar(bounds.Value.Start, bounds.Value.End, rangeStart, rangeEnd);
        }

        private (double left, double width, bool hasBar) ComputeBar(DateTime start, DateTime end, DateTime rangeStart, DateTime rangeEnd)
        {
            // The dates are clipped to the visible range. A task lying wholly outside the range
            // ends up with start after end.
            if (start < rangeStart) start = rangeStart;
            if (end > rangeEnd) end = rangeEnd;

            if (start > end)
                return (0, 0, false);

            // Per-day grid: a bar covers startDate through dueDate inclusive. Each day
            // is exactly TimelineDayWidth px so the bar lines up with the day grid in
            // the sticky header.
            var startOffset = (start - rangeStart).TotalDays;
            var endOffset = (end - rangeStart).TotalDays;

            // Bars are inset 4px on each side of their day cells and are at least 8px wide. With a
            // day width of 20, days 2 through 4 give left 44 and width 3 × 20 − 8 = 52.
            var left = startOffset * TimelineDayWidth + 4;
            var width = Math.Max(8, (endOffset - startOffset + 1) * TimelineDayWidth - 8);

            return (left, width, true);
        }

        private static (DateTime Start, DateTime End)? GetTimelineBounds(ProjectTask task)
        {
            var start = TryParseTaskDate(task.StartDate)?.Date;
            var end = TryParseTaskDate(task.DueDate)?.Date;

            if (start is null && end is null)
                return null;

            // When only one date parses, the bar is a single day on that date.
            var resolvedStart = start ?? end!.Value;
            var resolvedEnd = end ?? start!.Value;

            // Reversed dates are swapped, so a due date before the start date still draws a bar.
            return resolvedStart <= resolvedEnd
                ? (resolvedStart, resolvedEnd)
                : (resolvedEnd, resolvedStart);
        }


        private static DateTime StartOfWeek(DateTime date)
        {
            // DayOfWeek counts Sunday as 0, so (dow + 6) % 7 is the number of days since Monday.
            // Sunday gives 6 and Wednesday gives 2.
            var dow = (int)date.DayOfWeek;
            var offset = (dow + 6) % 7;
            return date.Date.AddDays(-offset);
        }

        internal static string FormatWeekRange(DateTime weekStart)
        {
            var weekEnd = weekStart.AddDays(6);
            // The day and abbreviated month are formatted with the current culture, and the end is
            // the Sunday six days later.
            return $"{weekStart:d MMM} – {weekEnd:d MMM}";
        }
        #region Video görev ayarları

        [RelayCommand]
        private async Task SaveVideoTaskSettingsAsync()
        {
            // EnableVideoUpload is sent as null when the task type cannot be chosen. The priority
            // is always sent.
            await SaveDetailSelectionAsync(new UpdateTaskRequest
            {
                EnableVideoUpload = DetailVideoTask.CanChooseType
                    ? DetailVideoTask.IsVideoUpload
                    : null,
                VideoPriority = DetailVideoTask.Priority
            });

            // After saving, the upload availability and disabled-note bindings are refreshed,
            // since they may depend on the new video settings.
            OnPropertyChanged(nameof(CanUploadTaskFiles));
            OnPropertyChanged(nameof(ShowTaskUploadDisabledNote));
        }
        #endregion
    }
}
