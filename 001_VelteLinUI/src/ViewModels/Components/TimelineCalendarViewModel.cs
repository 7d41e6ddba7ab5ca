/*
 * Lays out a 98-day timeline of items grouped into collapsible sections. SetItems, paging, zoom,
 * collapse toggles and theme refreshes all call Rebuild, which regenerates week headers and
 * per-group bar positions from _start and _dayWidth. Rebuild then notifies every property so the
 * computed layout values refresh together.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Components;

public sealed partial class TimelineCalendarViewModel : ObservableObject
{
    private static readonly System.Globalization.CultureInfo CalendarCulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private readonly Action<TimelineCalendarItem>? _onOpen;
    /// <summary>
    /// Fourteen whole weeks, so the week loop in Rebuild, stepping by 7, yields exactly 14 headers.
    /// </summary>
    private const int Days = 98;
    private TimelineCalendarItem[] _items = Array.Empty<TimelineCalendarItem>();
    private readonly HashSet<string> _collapsed = [];
    private DateTime _start = Monday(DateTime.Today);
    private double _dayWidth = 24;
    private static string DateLabel(DateTime value, string format) => value.ToString(format, CalendarCulture);
    public ObservableCollection<TimelineCalendarGroup> Groups { get; } = [];
    public ObservableCollection<TimelineCalendarWeek> Weeks { get; } = [];
    public bool HasItems => _items.Length > 0;
    public double DayWidth => _dayWidth;
    /// <summary>
    /// 224 is the fixed label column, shared with GridMargin and TodayMargin; at 24 px per day the
    /// width is 224 + 98*24 = 2576.
    /// </summary>
    public double CanvasWidth => 224 + Days * DayWidth;
    public Thickness GridMargin => new(224, 48, 0, 0);
    public string RangeLabel => $"{DateLabel(_start, "dd MMM yyyy")} – {DateLabel(_start.AddDays(Days - 1), "dd MMM yyyy")}";
    /// <summary>
    /// Zoom is shown relative to the 24 px default, so 30 px reads as 125 percent.
    /// </summary>
    public string ZoomLabel => $"{DayWidth / 24:P0}";
    public bool ShowToday => DateTime.Today >= _start && DateTime.Today < _start.AddDays(Days);
    public Thickness TodayMargin => new(224 + (DateTime.Today - _start).TotalDays * DayWidth, 48, 0, 0);
    public TimelineCalendarViewModel(Action<TimelineCalendarItem>? onOpen = null)
    {
        _onOpen = onOpen;
        Rebuild();
    }
    public void SetItems(IEnumerable<TimelineCalendarItem> items)
    {
        _items = items.ToArray();
        // Forgets collapse flags for groups that no longer appear, keeping those still present.
        _collapsed.IntersectWith(_items.Select(i => i.GroupId));
        Rebuild();
    }
    public void RefreshTheme() => Rebuild();
    [RelayCommand] private void Previous() { _start = _start.AddDays(-28); Rebuild(); }
    [RelayCommand] private void Next() { _start = _start.AddDays(28); Rebuild(); }
    [RelayCommand] private void Today() { _start = Monday(DateTime.Today); Rebuild(); }
    /// <summary>
    /// Each step scales by 1.25 and is clamped to 6..48; from 24 it goes 30, 37.5, 46.875, then 48.
    /// </summary>
    [RelayCommand] private void ZoomIn() { _dayWidth = Math.Min(48, _dayWidth * 1.25); Rebuild(); }
    [RelayCommand] private void ZoomOut() { _dayWidth = Math.Max(6, _dayWidth / 1.25); Rebuild(); }
    [RelayCommand] private void OpenItem(TimelineCalendarItem? item) { if (item is not null) _onOpen?.Invoke(item); }

    [RelayCommand]
    private void ToggleGroup(TimelineCalendarGroup? group)
    {
        if (group is null) return;
        // Add returns false when the id is already collapsed, so the second toggle removes it.
        if (!_collapsed.Add(group.Id)) _collapsed.Remove(group.Id);
        Rebuild();
    }

    private void Rebuild()
    {
        Weeks.Clear();
        for (var cursor = 0; cursor < Days; cursor += 7)
        {
            var start = _start.AddDays(cursor);
            Weeks.Add(new(DateLabel(start, "MMMM yyyy"), $"{DateLabel(start, "dd MMM")} – {DateLabel(start.AddDays(6), "dd MMM")}", DayWidth * 7));
        }
        Groups.Clear();
        foreach (var grouped in _items.GroupBy(i => i.GroupId))
        {
            var rows = grouped.Select(item =>
            {
                // A missing start or end falls back to the other date, giving a one-day bar.
                var s = (item.StartDate ?? item.EndDate)?.Date;
                var e = (item.EndDate ?? item.StartDate)?.Date;
                var hasSchedule = s.HasValue && e.HasValue && e >= s;
                // A bar exists only if the range overlaps the window [_start, _start + 98 days).
                var visible = hasSchedule && e >= _start && s < _start.AddDays(Days);
                // Both ends are clamped to the window; an item from day -3 to day 2 gets left 0,
                // right 3*24 = 72, width 72.
                var left = visible ? Math.Max(0, (s!.Value - _start).TotalDays) * DayWidth : 0;
                var right = visible ? Math.Min(Days, (e!.Value - _start).TotalDays + 1) * DayWidth : 0;
                // A reversed range gets one fallback label and a fully unscheduled item gets the
                // other.
                var label = hasSchedule ? $"{DateLabel(s!.Value, "dd MMM yyyy")} – {DateLabel(e!.Value, "dd MMM yyyy")}" : s.HasValue && e.HasValue ? "Tarih aralığı geçersiz" : "Tarih planlanmadı";
                return new TimelineCalendarRow(item, left, Math.Max(0, right - left), visible, label, SectionColorPalette.Resolve(item.Color ?? "blue").Border);
            }).ToArray();
            // The group title comes from its first item.
            Groups.Add(new(grouped.Key, grouped.First().GroupTitle, rows, !_collapsed.Contains(grouped.Key)));
        }
        OnPropertyChanged(string.Empty);
    }
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday steps back (0+6)%7 = 6 days and Wednesday steps back
    /// 2.
    /// </summary>
    private static DateTime Monday(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
}
public sealed record TimelineCalendarWeek(string MonthLabel, string RangeLabel, double Width);

public sealed record TimelineCalendarGroup(string Id, string Title, IReadOnlyList<TimelineCalendarRow> Rows, bool IsExpanded)
{
    public string Label => $"{Title} · {Rows.Count}";
    public Material.Icons.MaterialIconKind Chevron => IsExpanded
        ? Material.Icons.MaterialIconKind.ChevronDown
        : Material.Icons.MaterialIconKind.ChevronRight;
}

public sealed record TimelineCalendarRow(
    TimelineCalendarItem Item,
    double Left,
    double Width,
    bool HasBar,
    string DateLabel,
    IBrush Brush)
{
    public string Tooltip => string.Join("\n", new[] { Item.Title, Item.Subtitle, DateLabel }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
