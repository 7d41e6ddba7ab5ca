/*
 * Avalonia code-behind that loads the control's markup and tells a TimelineCalendarViewModel data
 * context to refresh whenever the effective theme variant changes.
 */
using VelteLin.UI.ViewModels.Components;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class TimelineCalendarView : UserControl
{
    public TimelineCalendarView()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A null or other data context is ignored, so no theme refresh happens.
        if (change.Property == ThemeVariantScope.ActualThemeVariantProperty && DataContext is TimelineCalendarViewModel viewModel)
            viewModel.RefreshTheme();
    }
}
