/*
 * Holds one timeline row: the task card, its bar position and width, brushes, dependency and
 * resize text, and done status. Bar and text values are observable, and the derived ContentWidth
 * and BarLabel raise their own change notices through the generated change hooks. ResizeDates is a
 * static helper that turns a resize drag in days into new start and end dates. RefreshThemeColors
 * reapplies palette brushes to the row and its card.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Row model for the timeline task list: status, assignee, and the optional date bar.</summary>
public partial class TimelineTaskRowViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates public observable properties from these fields. Dependency text is
    /// written from outside by TimelineDependencyViewModel.Build.
    /// </summary>
    [ObservableProperty] private double _barLeft;
    [ObservableProperty] private double _barWidth;
    [ObservableProperty] private string _dependencyLabel = "";
    [ObservableProperty] private string _dependencyDescription = "";
    [ObservableProperty] private string _resizeLabel = "";
    [ObservableProperty] private IBrush _barBrush = Brushes.Transparent;
    [ObservableProperty] private IBrush _rowBackground = Brushes.Transparent;

    public TimelineTaskRowViewModel(
        TaskCardViewModel card,
        double barLeft,
        double barWidth,
        bool hasBar,
        IBrush barBrush,
        IBrush rowBackground,
        bool isDone)
    {
        Card = card;
        Title = card.Title;
        HasAssignee = card.HasAssignee;
        AssigneeInitial = card.AssigneeInitial;
        BarLeft = barLeft;
        // The 8 px minimum applies only at construction; later writes to BarWidth are not clamped.
        BarWidth = Math.Max(barWidth, 8);
        HasBar = hasBar;
        BarBrush = barBrush;
        RowBackground = rowBackground;
        IsDone = isDone;
        StatusIconKind = isDone ? MaterialIconKind.CheckCircle : MaterialIconKind.Clock;
    }

    public TaskCardViewModel Card { get; }
    public string Title { get; }
    public string AssigneeLabel => Card.AssigneeName;
    public bool HasAssignee { get; }
    public string AssigneeInitial { get; }


    /// <summary>
    /// Calculates safe start and end DateTime values after dragging either resize handle.
    /// Values are clamped to the opposite boundary so the bar cannot flip.
    /// </summary>
    public static (DateTime Start, DateTime End) ResizeDates(
        DateTime start,
        DateTime end,
        bool resizeStart,
        int days)
    {
        // Moving the end cannot go before the start. For example, start on the 8th, end on the
        // 10th and days -5 propose the 5th, so the end becomes the 8th.
        if (!resizeStart)
        {
            DateTime proposed = end.AddDays(days);
            return (start, proposed < start ? start : proposed);
        }

        DateTime movedStart = start.AddDays(days);
        // Moving the start past the end pins it to the end date, giving a zero-length span.
        return (movedStart > end ? end : movedStart, end);
    }

    public string BarLabel => string.IsNullOrEmpty(ResizeLabel) ? Title : ResizeLabel;

    /// <summary>
    /// Gives the row at least 144 px so the title has room beside a short bar.
    /// </summary>
    public double ContentWidth => Math.Max(BarWidth, 144);

    /// <summary>
    /// Computed properties raise no notice of their own, so without these hooks bindings to
    /// ContentWidth and BarLabel would go stale.
    /// </summary>
    partial void OnBarWidthChanged(double value)
        => OnPropertyChanged(nameof(ContentWidth));

    partial void OnResizeLabelChanged(string value)
        => OnPropertyChanged(nameof(BarLabel));

    public bool HasBar { get; }

    /// <summary>
    /// Returns "Date not set" only when both dates are blank or whitespace; a single date gives
    /// "Outside visible range".
    /// </summary>
    public string ScheduleHint => string.IsNullOrWhiteSpace(Card.Task.StartDate)
        && string.IsNullOrWhiteSpace(Card.Task.DueDate)
            ? "Date not set"
            : "Outside visible range";

    public bool IsDone { get; }
    public MaterialIconKind StatusIconKind { get; }

    /// <summary>
    /// Replaces both brushes with the palette token for colorKey and refreshes the card, so a theme
    /// change updates the whole row.
    /// </summary>
    public void RefreshThemeColors(string colorKey)
    {
        SectionColorToken token = SectionColorPalette.Resolve(colorKey);
        BarBrush = token.Border;
        RowBackground = token.SoftBackground;
        Card.RefreshThemeColors();
    }
}
