/*
 * Turns a CalendarEvent model into bindable display state for the Calendar page. Apply copies and
 * parses the event's fields into observable properties, then raises change notifications for the
 * computed labels that read them, so the constructor and later refreshes share one path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class CalendarEventItemViewModel : ObservableObject
{
    public string Id { get; private set; } = string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _startLabel = string.Empty;

    [ObservableProperty]
    private string _endLabel = "—";

    [ObservableProperty]
    private string _assigneeName = string.Empty;

    [ObservableProperty]
    private string? _projectId;

    [ObservableProperty]
    private string? _assigneeId;

    [ObservableProperty]
    private DateTime? _startLocal;

    [ObservableProperty]
    private DateTime? _endLocal;

    [ObservableProperty]
    private CalendarEventKind _kind = CalendarEventKind.Other;

    public CalendarEventItemViewModel(CalendarEvent evt) => Apply(evt);

    public string RangeDisplay => $"{StartLabel} → {EndLabel}";

    public bool HasAssignee => !string.IsNullOrWhiteSpace(AssigneeName);

    /// <summary>Short label for the day-grid chip; empty when the start time is unknown.</summary>
    public string TimeLabel => StartLocal?.ToString("HH:mm") ?? "";

    /// <summary>Date line for the Upcoming list.</summary>
    public string UpcomingDateLabel =>
        StartLocal?.ToString("MMM d · HH:mm") ?? StartLabel;

    public void Apply(CalendarEvent evt)
    {
        Id = evt.Id;
        Title = evt.Title;
        StartLocal = ParseLocal(evt.StartDate);
        // A blank end date becomes null without parsing, which makes EndLabel fall back to the
        // same dash it starts with.
        EndLocal = string.IsNullOrWhiteSpace(evt.EndDate) ? null : ParseLocal(evt.EndDate);

        // An unparseable start keeps the raw text as its label, while TimeLabel stays empty
        // because StartLocal is null.
        StartLabel = StartLocal?.ToString("yyyy-MM-dd HH:mm") ?? evt.StartDate;
        EndLabel = EndLocal?.ToString("yyyy-MM-dd HH:mm") ?? "—";
        AssigneeName = evt.AssigneeName ?? "";
        ProjectId = evt.ProjectId;
        AssigneeId = evt.AssigneeId;
        // Runs after Title and ProjectId are assigned, since classification reads both.
        Kind = CalendarEventKindHelper.Classify(Title, ProjectId);

        // Keep derived labels in sync.
        OnPropertyChanged(nameof(RangeDisplay));
        OnPropertyChanged(nameof(HasAssignee));
        OnPropertyChanged(nameof(TimeLabel));
        OnPropertyChanged(nameof(ChipTitle));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(KindBrush));
        OnPropertyChanged(nameof(UpcomingDateLabel));
    }

    /// <summary>
    /// Titles longer than 18 characters are cut to 16 plus an ellipsis, so a 20-character title
    /// shows 17 characters and an 18-character title stays whole.
    /// </summary>
    public string ChipTitle => Title.Length > 18 ? Title[..16] + "…" : Title;

    public string KindLabel => CalendarEventKindHelper.LabelFor(Kind);

    public Avalonia.Media.IBrush KindBrush => CalendarEventKindHelper.BrushFor(Kind);

    private static DateTime? ParseLocal(string iso)
    {
        if (!DateTime.TryParse(iso, out var dt))
            return null;
        // A parsed value with no time-zone information has an unspecified kind, which ToLocalTime
        // treats as UTC and shifts to local time.
        return dt.ToLocalTime();
    }
}
