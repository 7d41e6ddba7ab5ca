/*
 * Assigns calendar entries a kind by keyword matching on their titles, and maps each kind to a
 * shared brush and a display label. It also builds the view model for one month-grid day cell,
 * which copies the day's events in order. The first three events become visible chips and the rest
 * are reduced to a "+N" overflow count.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public static class CalendarEventKindHelper
{
    /// <summary>
    /// Each kind's brush is created once and shared, so every chip of the same kind reuses the same
    /// brush instance.
    /// </summary>
    public static readonly IBrush Deadline = new SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
    public static readonly IBrush Meeting  = new SolidColorBrush(Avalonia.Media.Color.Parse("#8B5CF6"));
    public static readonly IBrush Task     = new SolidColorBrush(Avalonia.Media.Color.Parse("#F59E0B"));
    public static readonly IBrush Event    = new SolidColorBrush(Avalonia.Media.Color.Parse("#22C55E"));
    public static readonly IBrush Other    = new SolidColorBrush(Avalonia.Media.Color.Parse("#3B82F6"));

    /// <summary>
    /// Checks run in a fixed order and the first match wins. "Sprint deadline" becomes Deadline,
    /// not Meeting. Matching is by substring, so "overdue" also hits "due".
    /// </summary>
    public static CalendarEventKind Classify(string title, string? projectId)
    {
        // Trimming and invariant lowercasing make matching case-insensitive. A null title throws
        // here.
        var s = title.Trim().ToLowerInvariant();
        if (s.Contains("deadline") || s.Contains("teslim") || s.Contains("son teslim") || s.Contains("due"))
        {
            return CalendarEventKind.Deadline;
        }

        if (s.Contains("toplant") || s.Contains("meeting") || s.Contains("sync") || s.Contains("sprint") || s.Contains("standup") || s.Contains("demo"))
        {
            return CalendarEventKind.Meeting;
        }

        // Any non-blank projectId makes the entry a Task, but only if its title has not already
        // matched Deadline or Meeting.
        if (s.Contains("görev") || s.Contains("gorev") || s.Contains("task") || !string.IsNullOrWhiteSpace(projectId))
        {
            return CalendarEventKind.Task;
        }

        // Only titles that match none of the earlier groups reach this event check. Everything
        // else falls through to Other.
        return s.Contains("etkinlik") || s.Contains("event") || s.Contains("party")
            ? CalendarEventKind.Event
            : CalendarEventKind.Other;
    }

    /// <summary>
    /// Unmatched enum values fall back to the Other brush, just as LabelFor falls back to its last
    /// label.
    /// </summary>
    public static IBrush BrushFor(CalendarEventKind kind) => kind switch
    {
        CalendarEventKind.Deadline => Deadline,
        CalendarEventKind.Meeting  => Meeting,
        CalendarEventKind.Task     => Task,
        CalendarEventKind.Event    => Event,
        _                           => Other
    };

    public static string LabelFor(CalendarEventKind kind) => kind switch
    {
        CalendarEventKind.Deadline => "Deadline",
        CalendarEventKind.Meeting  => "Toplantı",
        CalendarEventKind.Task     => "Görev",
        CalendarEventKind.Event    => "Etkinlik",
        _                           => "Diğer"
    };
}

/// <summary>
/// Aylık takvim hücresinin ViewModel'i.
/// </summary>
public sealed class CalendarGridCellViewModel
{
    public ObservableCollection<CalendarEventItemViewModel> Events { get; } = new();

    /// <summary>
    /// Hücrede gösterilen ilk 3 etkinlik; kalanlar "+N" overflow olarak gösterilir.
    /// </summary>
    public ObservableCollection<CalendarEventItemViewModel> VisibleChips { get; } = new();

    /// <summary>
    /// All state is fixed at construction. The derived getters below have no change notification,
    /// so a changed day needs a new cell.
    /// </summary>
    public CalendarGridCellViewModel(DateTime date,
                                     IReadOnlyList<CalendarEventItemViewModel> events,
                                     bool inCurrentMonth,
                                     bool isToday,
                                     bool isSelected)
    {
        // Date is cut to midnight so the cell compares by day only.
        Date           = date.Date;
        DayNumber      = date.Day.ToString();
        InCurrentMonth = inCurrentMonth;
        IsToday        = isToday;
        IsSelected     = isSelected;

        foreach (var e in events)
        {
            Events.Add(e);
        }

        // With 5 events, chips holds the first 3 and OverflowCount is 2, shown as "+2". With 2
        // events, both are chips and HasOverflow is false.
        var chips = events.Take(3).ToList();
        foreach (var c in chips)
        {
            VisibleChips.Add(c);
        }

        // chips.Count never exceeds events.Count, so the result is never negative. With 3 or fewer
        // events it is 0.
        OverflowCount = Math.Max(0, events.Count - chips.Count);
    }

    public DateTime Date { get; }
    public string DayNumber { get; }
    public bool InCurrentMonth { get; }
    public bool IsToday { get; }
    public bool IsSelected { get; }
    public int OverflowCount { get; }

    public bool HasOverflow => OverflowCount > 0;
    public string OverflowLabel => $"+{OverflowCount}";
    public bool HasEvents => Events.Count > 0;

    /// <summary>
    /// Diğer ayda kalan tarihler için soluk görünüm.
    /// </summary>
    public double MonthOpacity => InCurrentMonth ? 1.0 : 0.45;
}
