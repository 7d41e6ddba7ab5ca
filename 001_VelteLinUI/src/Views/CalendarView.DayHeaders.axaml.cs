/*
 * Builds the Gantt calendar's day header row in code: a panel template that lines items up
 * horizontally, and a data template that turns each GanttDayHeaderViewModel into a bordered cell
 * with a weekday label above a day number. The cells get their values through string-path bindings
 * to their data context, so these paths must match the view model's property names.
 */
namespace VelteLin.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

using VelteLin.UI.ViewModels.Pages;

public partial class CalendarView : UserControl {
    private static readonly FuncTemplate<Panel?> DayPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Both template arguments are ignored; each cell is new and receives its item's values only
    /// through bindings.
    /// </summary>
    private static readonly FuncDataTemplate<GanttDayHeaderViewModel> DayTemplate =
        new((_, _) => CreateDayCell());

    private static Control CreateDayCell() {
        var cell = new Border {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(4, 8, 4, 8),
        };
        // Each cell takes its width from its item, so cells can have different widths.
        cell.Bind(Layoutable.WidthProperty, new Binding("Width"));
        cell.Bind(Border.BackgroundProperty, new Binding("Background"));
        // The border brush is the App.Border resource, looked up from where the cell sits in the
        // tree, and it follows any later change to that resource.
        cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("App.Border"));

        var content = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2,
        };
        cell.Child = content;

        var label = new TextBlock {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("WeekdayLabel"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        content.Children.Add(label);

        var number = new TextBlock {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        number.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
        // The day number binds to its own brush, DayForeground, not to the label's Foreground.
        number.Bind(TextBlock.ForegroundProperty, new Binding("DayForeground"));
        content.Children.Add(number);

        return cell;
    }
}
