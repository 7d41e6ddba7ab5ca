/*
 * Defines an Avalonia user control with two nullable styled properties, a calendar view model and
 * an error text, which bindings or styles can set; its constructor loads its markup.
 */
using Avalonia;
using Avalonia.Controls;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.Controls;

public partial class EpisodeCalendarPanel : UserControl
{
    public static readonly StyledProperty<TimelineCalendarViewModel?> CalendarProperty =
        AvaloniaProperty.Register<EpisodeCalendarPanel, TimelineCalendarViewModel?>(nameof(Calendar));

    public static readonly StyledProperty<string?> ErrorProperty =
        AvaloniaProperty.Register<EpisodeCalendarPanel, string?>(nameof(Error));

    public TimelineCalendarViewModel? Calendar
    {
        get => GetValue(CalendarProperty);
        set => SetValue(CalendarProperty, value);
    }

    public string? Error
    {
        get => GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }

    public EpisodeCalendarPanel()
    {
        // Loads the paired AXAML markup; without this call the control shows no content.
        InitializeComponent();
    }
}
