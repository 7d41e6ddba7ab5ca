/*
 * Handles agenda interaction and builds agenda and warning row controls for the meetings view. A
 * click, or a left-button mouse or pen press, on a control tagged with an AgendaRow passes that
 * row to MeetingsViewModel.SelectAgendaItem when the view's DataContext is that view model. The
 * two static builders create rows in code. Their text and styling come entirely from bindings, so
 * each row shows whatever DataContext it receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using MaterialIconKind = Material.Icons.MaterialIconKind;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class MeetingsView : UserControl
{
    private void OnAgendaClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: AgendaRow item }) return;
        if (DataContext is MeetingsViewModel vm)
            vm.SelectAgendaItem(item);
    }

    private void OnShortcutRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Passes e.Source rather than sender, so the element actually hit must carry the AgendaRow
        // tag itself; a press on an untagged child does nothing.
        if (!TryActivateShortcut(e.Source, e))
            return;
    }

    internal bool TryActivateShortcut(object? source, PointerPressedEventArgs pointerEvent)
    {
        if (source is not Control { Tag: AgendaRow item })
            return false;

        var point = pointerEvent.GetCurrentPoint(item.Control);
        // Presses already handled elsewhere, touch input and non-left buttons return false and
        // leave the event unhandled. Only a successful selection marks it handled, which stops
        // further routing.
        if (!pointerEvent.Handled
            && point.Pointer.Type is PointerType.Mouse or PointerType.Pen
            && point.Properties.IsLeftButtonPressed
            && DataContext is MeetingsViewModel vm)
        {
            vm.SelectAgendaItem(item);
            pointerEvent.Handled = true;
            return true;
        }

        return false;
    }

    private static Control BuildAgendaRow()
    {
        // The fixed 32-unit first column holds the number badge, and the title fills the remaining
        // width and wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*"),
            Margin = new Thickness(0, 0, 0, 16)
        };

        var badge = new Border();
        badge.Classes.Add("meeting-agenda-number");
        // The badge gains the active class while the bound IsSelected is true, so styles can
        // highlight the selected row.
        badge.BindClass("active", new Binding("IsSelected"), null);

        var number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        badge.Child = number;
        grid.Children.Add(badge);

        var title = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        return grid;
    }

    private static Control BuildWarningRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("26,*"),
            Margin = new Thickness(0, 0, 0, 20)
        };

        var icon = new MaterialIcon
        {
            Kind = (MaterialIconKind)1691,
            Width = 26,
            Height = 26
        };
        // Foreground follows the Meeting.Warning resource through an observable, so the icon
        // updates if that resource changes.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Meeting.Warning"));
        grid.Children.Add(icon);

        var text = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(text, 1);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // StartedLabel is shown above the muted LifecycleDescription, with 8 units between them.
        title.Bind(TextBlock.TextProperty, new Binding("StartedLabel"));
        text.Children.Add(title);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Bind(TextBlock.TextProperty, new Binding("LifecycleDescription"));
        detail.Classes.Add("meeting-muted");
        text.Children.Add(detail);

        grid.Children.Add(text);

        return grid;
    }
}
