using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SectionTaskGroupViewModel : ObservableObject
{
    public SectionTaskGroupViewModel(string sectionId, string sectionName, string? color = null, bool isUnsectioned = false)
    {
        SectionId = sectionId;
        SectionName = sectionName;
        ColorKey = color;
        IsUnsectioned = isUnsectioned;
        ApplyStatusSurface();
        // Only count-based properties are raised here; DoneCount is not recounted, so
        // CompletionLabel keeps the old done count until RefreshDerived runs.
        Tasks.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HeaderLabel));
            OnPropertyChanged(nameof(CompletionLabel));
            OnPropertyChanged(nameof(ShowTasks));
        };
    }

    public ObservableCollection<TaskCardViewModel> Tasks { get; } = new();

    public string SectionId { get; }
    public string SectionName { get; }
    public string? ColorKey { get; }
    public bool IsUnsectioned { get; }
    public bool ShowDragHandle => !IsUnsectioned;

    /// <summary>
    /// Sections start collapsed, so ShowTasks is false until the user expands one.
    /// </summary>
    [ObservableProperty] private bool _isCollapsed = true;
    [ObservableProperty] private string _statusLabel = "TODO";
    [ObservableProperty] private string _dateRangeLabel = string.Empty;
    [ObservableProperty] private string _assigneeSummary = string.Empty;
    [ObservableProperty] private IBrush _rowBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _rowBorderBrush = Brushes.Transparent;
    [ObservableProperty] private IBrush _statusAccentBrush = Brushes.Transparent;
    /// <summary>
    /// Palette key set by RefreshDerived: "empty" resolves to the slate colour, and every other
    /// value goes through the task-status palette.
    /// </summary>
    private string _statusColor = "todo";

    public void RefreshThemeColors()
    {
        ApplyStatusSurface();
        foreach (var task in Tasks) task.RefreshThemeColors();
    }

    public IBrush RowForeground => StatusToken.Text;

    private Services.SectionColorToken StatusToken =>
        _statusColor == "empty" ? Services.SectionColorPalette.Resolve("slate") : Services.SectionColorPalette.ResolveTaskStatus(_statusColor);

    // Composer rides an extra row INSIDE this section's surface (reference: each
    // section owns its own inline composer). Null => no composer row rendered.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Composer))]
    private bool _isComposerOpen;
    [ObservableProperty] private string _composerTitle = string.Empty;

    /// <summary>
    /// Returns the group itself, so the composer row binds to ComposerTitle on this same instance.
    /// </summary>
    public SectionTaskGroupViewModel? Composer => IsComposerOpen ? this : null;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompletionLabel))]
    private int _doneCount;
    [ObservableProperty] private bool _hasDateRange;
    [ObservableProperty] private bool _hasAssignees;

    public bool IsEmpty => Tasks.Count == 0;
    public string HeaderLabel => $"{SectionName} ({Tasks.Count})";
    public string CompletionLabel => $"{DoneCount}/{Tasks.Count} Done";
    public bool ShowTasks => !IsCollapsed;

    public MaterialIconKind ChevronKind => IsCollapsed
        ? MaterialIconKind.ChevronRight
        : MaterialIconKind.ChevronDown;

    /// <summary>
    /// ShowTasks and ChevronKind are computed from IsCollapsed, so their change notices must be
    /// raised by hand.
    /// </summary>
    partial void OnIsCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTasks));
        OnPropertyChanged(nameof(ChevronKind));
    }

    // Status = Done only when every task is done; TODO only when every task is
    // TODO; otherwise IN PROGRESS.
    public void RefreshDerived(IEnumerable<BoardColumnViewModel> columns)
    {
        var cols = columns.ToList();
        var doneId = cols.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";
        var todoId = cols.FirstOrDefault(c => string.Equals(c.Column.ColumnId, "todo", StringComparison.OrdinalIgnoreCase))?.Column.ColumnId
                     ?? cols.FirstOrDefault()?.Column.ColumnId ?? "todo";

        var doneCount = Tasks.Count(t => string.Equals(t.Status, doneId, StringComparison.OrdinalIgnoreCase));
        DoneCount = doneCount;
        var todoCount = Tasks.Count(t => string.Equals(t.Status, todoId, StringComparison.OrdinalIgnoreCase));
        var color = Tasks.Count == 0 ? "empty" : doneCount == Tasks.Count ? "done" : todoCount == Tasks.Count ? "todo" : "in_progress";
        _statusColor = color;
        StatusLabel = color switch
        {
            "empty" => "—",
            "done" => "DONE",
            "in_progress" => "IN PROGRESS",
            _ => "TODO"
        };
        ApplyStatusSurface();

        // Names are de-duplicated ignoring case, and at most three are shown. Five people give "A,
        // B, C +2".
        var people = Tasks.Where(t => t.HasAssignee).Select(t => t.AssigneeName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        HasAssignees = people.Count > 0;
        AssigneeSummary = HasAssignees ? string.Join(", ", people.Take(3)) + (people.Count > 3 ? $" +{people.Count - 3}" : "") : string.Empty;

        // Date span by calendar day; one day => "24 May", a multi-day => "22 May – 24 May".
        var dates = Tasks.Select(t => t.Task.StartDate).Where(d => !string.IsNullOrWhiteSpace(d))
            .Concat(Tasks.Select(t => t.Task.DueDate).Where(d => !string.IsNullOrWhiteSpace(d)))
            .Select(d => DateTime.TryParse(d, out var dt) ? (DateTime?)dt : null)
            .Where(d => d.HasValue).Select(d => d!.Value).OrderBy(d => d).ToList();
        // Start and due dates are pooled, unparseable ones dropped and the rest sorted. With none
        // left, the label is cleared and the method returns early.
        if (dates.Count == 0) { HasDateRange = false; DateRangeLabel = string.Empty; return; }
        HasDateRange = true;
        // Values whose Kind is Utc or Local are shown in local time. Unspecified values are
        // formatted exactly as parsed.
        var first = (dates[0].Kind == DateTimeKind.Unspecified ? dates[0] : dates[0].ToLocalTime()).ToString("dd MMM");
        var last = (dates[^1].Kind == DateTimeKind.Unspecified ? dates[^1] : dates[^1].ToLocalTime()).ToString("dd MMM");
        // The formatted "dd MMM" strings are compared, so the same day and month in different
        // years also shows as one day.
        DateRangeLabel = first == last ? first : first + " – " + last;
    }

    private void ApplyStatusSurface()
    {
        var token = StatusToken;
        StatusAccentBrush = token.Chip;
        RowBackground = token.SoftBackground;
        RowBorderBrush = token.Border;
        // RowForeground reads the token directly and has no backing field, so its change notice is
        // raised here.
        OnPropertyChanged(nameof(RowForeground));
    }
}

public sealed class TimelineDayHeaderViewModel
{
    public TimelineDayHeaderViewModel(string dayNumber, string monthLabel, double left)
    {
        DayNumber = dayNumber;
        MonthLabel = monthLabel;
        Left = left;
    }

    public string DayNumber { get; }
    public string MonthLabel { get; }
    public double Left { get; }
}

public sealed class TimelineTaskItemViewModel
{
    public TimelineTaskItemViewModel(TaskCardViewModel card)
    {
        Card = card;
        // Title is copied once, so later title edits on the card don't appear here until the item
        // is rebuilt.
        Title = card.Title;
    }

    public string Title { get; }
    public TaskCardViewModel Card { get; }
}
