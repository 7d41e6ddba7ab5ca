/*
 * Holds the models behind a Gantt schedule view. GanttSourceItem carries one event, project or
 * task with its dates and labels. GanttRowViewModel turns such an item, plus bar position and
 * width supplied by the caller, into a display row with a colour and icon picked by the item's
 * source kind. GanttDayHeaderViewModel describes one day column. SectionThemeColors holds paired
 * light and dark palettes. All brushes are picked once in the constructors, so an existing
 * instance keeps the theme and today state it was built with.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Gantt row model representing either a calendar event, a project, or a task item.
/// </summary>
public sealed record GanttSourceItem(
    GanttItemSource Source,
    string Id,
    string Title,
    DateTime Start,
    DateTime End,
    string ProjectId,
    string ProjectName,
    string AssigneeName,
    string StatusLabel,
    CalendarEventItemViewModel? EventItem = null,
    VelteLin.Core.Models.ProjectTask? Task = null,
    VelteLin.Core.Models.Project? Project = null);

/// <summary>
/// Models the header cell for a single Gantt day column.
/// </summary>
public sealed class GanttDayHeaderViewModel
{
    /// <summary>
    /// Width is stored as given, so the caller sets the column size. Nothing here reads the date;
    /// the caller decides IsToday and IsWeekend.
    /// </summary>
    public GanttDayHeaderViewModel(DateTime date, string weekdayLabel, string dayNumber, bool isToday, bool isWeekend, double width)
    {
        Date = date;
        WeekdayLabel = weekdayLabel;
        DayNumber = dayNumber;
        IsToday = isToday;
        IsWeekend = isWeekend;
        Width = width;
        // The today check comes first, so a weekend day that is today gets the today brush and not
        // the weekend shade. Only weekend days look up the active theme; other days are
        // transparent.
        Background = isToday
            ? SolidColorBrush.Parse("#142563EB")
            : isWeekend
                ? (SectionColorPalette.IsDarkThemeActive()
                    ? SolidColorBrush.Parse("#1A243554")
                    : SolidColorBrush.Parse("#FFF8F9FA"))
                : Brushes.Transparent;
        Foreground = isToday ? SolidColorBrush.Parse("#5B67E8") : SolidColorBrush.Parse("#888888");
        // The theme is read when the header is built, so headers built before a theme switch keep
        // their old day-number colour.
        DayForeground = isToday ? SolidColorBrush.Parse("#5B67E8") : SectionColorPalette.IsDarkThemeActive() ? SolidColorBrush.Parse("#E2E8F0") : SolidColorBrush.Parse("#111111");
    }

    public DateTime Date { get; }

    public string WeekdayLabel { get; }

    public string DayNumber { get; }

    public bool IsToday { get; }

    public bool IsWeekend { get; }

    public double Width { get; }

    public IBrush Background { get; }

    public IBrush Foreground { get; }

    public IBrush DayForeground { get; }
}

/// <summary>
/// Models one Gantt list row and its precomputed bar geometry.
/// </summary>
public class GanttRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Only calendar events use this palette. They cycle through it by row index: index 7 gives 7 %
    /// 5 = 2, the third brush, so indexes 2 and 7 share a colour.
    /// </summary>
    private static readonly IBrush[] EventColors =
    [
        SolidColorBrush.Parse("#10B981"),
        SolidColorBrush.Parse("#F59E0B"),
        SolidColorBrush.Parse("#EF4444"),
        SolidColorBrush.Parse("#8B5CF6"),
        SolidColorBrush.Parse("#06B6D4")
    ];
    private static readonly IBrush TaskBrush = SolidColorBrush.Parse("#3B82F6");
    private static readonly IBrush ProjectBrush = SolidColorBrush.Parse("#A855F7");

    /// <summary>
    /// The bar geometry and index are used as given; the constructor does not check them against
    /// the item's dates.
    /// </summary>
    public GanttRowViewModel(GanttSourceItem item, double barLeft, double barWidth, bool extendsBeyond, int index)
    {
        Source = item.Source;
        Id = item.Id;
        Title = item.Title;
        ProjectId = item.ProjectId;
        ProjectName = item.ProjectName;
        // Null values become empty strings, so the badge checks below and any bindings see an
        // empty string instead of null.
        AssigneeName = item.AssigneeName ?? string.Empty;
        StatusLabel = item.StatusLabel ?? string.Empty;
        EventItem = item.EventItem;
        // A single date is shown only when Start and End are exactly equal, including the time of
        // day. Two different times on the same day still give the range form with the same date on
        // both sides.
        DateRangeLabel = item.Start == item.End
            ? item.Start.ToString("yyyy-MM-dd")
            : $"{item.Start:yyyy-MM-dd} → {item.End:yyyy-MM-dd}";
        BarLeft = barLeft;
        BarWidth = barWidth;
        ExtendsBeyond = extendsBeyond;
        // A zero or negative width sets HasBar to false. This lets a row keep its label while
        // showing no bar.
        HasBar = barWidth > 0;
        // Tasks and projects each get one fixed brush, whatever their index.
        BarBrush = item.Source switch
        {
            GanttItemSource.Task => TaskBrush,
            GanttItemSource.Project => ProjectBrush,
            _ => EventColors[index % EventColors.Length]
        };
        IconKind = item.Source switch
        {
            GanttItemSource.Task => Material.Icons.MaterialIconKind.ClipboardTextOutline,
            GanttItemSource.Project => Material.Icons.MaterialIconKind.FolderOutline,
            _ => Material.Icons.MaterialIconKind.CalendarTextOutline
        };
    }

    public GanttItemSource Source { get; }

    public string Id { get; }

    public string Title { get; }

    public string ProjectId { get; }

    public string ProjectName { get; }

    public string AssigneeName { get; }

    public string StatusLabel { get; }

    public string DateRangeLabel { get; }

    /// <summary>
    /// The project badge appears only on task rows, because project rows already show the project
    /// as their title.
    /// </summary>
    public bool HasProjectBadge => Source == GanttItemSource.Task
                                   && !string.IsNullOrWhiteSpace(ProjectName);

    public bool HasAssigneeBadge => !string.IsNullOrWhiteSpace(AssigneeName);

    public bool HasStatusBadge => !string.IsNullOrWhiteSpace(StatusLabel);

    public CalendarEventItemViewModel? EventItem { get; }

    public double BarLeft { get; }

    public double BarWidth { get; }

    public bool HasBar { get; }

    public bool ExtendsBeyond { get; }

    public IBrush BarBrush { get; }

    public Material.Icons.MaterialIconKind IconKind { get; }
}

/// <summary>
/// Defines section colors for light and dark themes.
/// </summary>
public readonly record struct SectionThemeColors(
    Color LightHeader,
    Color LightBody,
    Color LightText,
    Color DarkHeader,
    Color DarkBody,
    Color DarkText)
{
    /// <summary>
    /// Returns the header/background/foreground triple appropriate for the active theme.
    /// </summary>
    public (Color Header, Color Background, Color Foreground) ForTheme(bool dark) =>
        dark ? (DarkHeader, DarkBody, DarkText) : (LightHeader, LightBody, LightText);

    /// <summary>
    /// Each preset lists light header, body and text, then dark header, body and text, in the order
    /// the record's parameters are declared.
    /// </summary>
    public static SectionThemeColors Green { get; } = new(
        Color.Parse("#f1fdf6"), Color.Parse("#f7fef9"), Color.Parse("#1f7a46"),
        Color.Parse("#123528"), Color.Parse("#0F2419"), Color.Parse("#6EE7B7"));

    public static SectionThemeColors Blue { get; } = new(
        Color.Parse("#eef6ff"), Color.Parse("#f7fbff"), Color.Parse("#2155a3"),
        Color.Parse("#1A2A4A"), Color.Parse("#152238"), Color.Parse("#93C5FD"));

    public static SectionThemeColors Rose { get; } = new(
        Color.Parse("#fff1f3"), Color.Parse("#fff7f8"), Color.Parse("#a23852"),
        Color.Parse("#3A1520"), Color.Parse("#2A1018"), Color.Parse("#FDA4AF"));

    /// <summary>
    /// Teal uses the same dark header and body as Green, so in dark theme the two differ only in
    /// text colour.
    /// </summary>
    public static SectionThemeColors Teal { get; } = new(
        Color.Parse("#eefcfb"), Color.Parse("#f5fefd"), Color.Parse("#0f766e"),
        Color.Parse("#123528"), Color.Parse("#0F2419"), Color.Parse("#5EEAD4"));

    public static SectionThemeColors Slate { get; } = new(
        Color.Parse("#f4f5f7"), Color.Parse("#fafbfc"), Color.Parse("#475569"),
        Color.Parse("#1C2C48"), Color.Parse("#16223A"), Color.Parse("#94A3B8"));

    public static SectionThemeColors Amber { get; } = new(
        Color.Parse("#fff7ec"), Color.Parse("#fffaf2"), Color.Parse("#9a5710"),
        Color.Parse("#3A2A12"), Color.Parse("#2A1F0C"), Color.Parse("#FBBF24"));

    public static SectionThemeColors Purple { get; } = new(
        Color.Parse("#f8f2ff"), Color.Parse("#fbf7ff"), Color.Parse("#7140b4"),
        Color.Parse("#2A1F4A"), Color.Parse("#1F1838"), Color.Parse("#C4B5FD"));

    /// <summary>
    /// Yellow uses the same dark header and body as Amber, so in dark theme the two sections differ
    /// only in text colour.
    /// </summary>
    public static SectionThemeColors Yellow { get; } = new(
        Color.Parse("#fffbea"), Color.Parse("#fffdf3"), Color.Parse("#926d07"),
        Color.Parse("#3A2A12"), Color.Parse("#2A1F0C"), Color.Parse("#FDE68A"));
}
