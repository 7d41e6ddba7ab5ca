/*
 * Builds, in code rather than markup, the templates for the board's file list and calendar. A file
 * row shows an icon chip, a name and a subtitle, plus buttons whose commands live on the page view
 * model. A calendar day group lists its events, and each event gets its own delete button. Every
 * button reaches its command by binding up to the view, and passes its own row item as the command
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using ListBox = Avalonia.Controls.ListBox;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    private const MaterialIconKind OpenFileIconKind = (MaterialIconKind)2863;

    /// <summary>
    /// Builds one file row whose bindings resolve against a file item supplying IconKind, Name
    /// and Subtitle.
    /// </summary>
    private static Control BuildFileRow()
    {
        var openButton = new Button
        {
            Padding = new Thickness(ClickMoveTolerance, 6, ClickMoveTolerance, 6),
            Margin = new Thickness(ClickMoveTolerance, 0, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = OpenFileIconKind, Width = 14, Height = 14 },
                    new TextBlock { Text = "Open file", FontSize = 12, FontWeight = FontWeight.SemiBold }
                }
            }
        };
        // DockPanel docks children in the order they appear in Children, so this button, added
        // first, takes the rightmost slot and the task button sits just to its left.
        DockPanel.SetDock(openButton, Dock.Right);
        openButton.Classes.Add("settings-ghost");
        // The row's DataContext is the file item, so the command is reached through the view, whose
        // DataContext is the page view model.
        openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenProjectFileMediaCommand") { RelativeSource = ViewAncestor });
        // An empty Binding passes the row's own DataContext, the file item, so the command
        // receives the file that was clicked.
        openButton.Bind(Button.CommandParameterProperty, new Binding());

        // A task's file also opens its task, next to the file button.
        var taskButton = new Button { Content = "Görevi aç", Margin = new Thickness(ClickMoveTolerance, 0, 0, 0) };
        DockPanel.SetDock(taskButton, Dock.Right);
        taskButton.Classes.Add("settings-ghost");
        taskButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenTaskFromFileCommand") { RelativeSource = ViewAncestor });
        taskButton.Bind(Button.CommandParameterProperty, new Binding());
        // IsNotNull hides this button whenever the item's TaskId is null, so only files that
        // belong to a task offer it.
        taskButton.Bind(Visual.IsVisibleProperty, new Binding("TaskId") { Converter = ObjectConverters.IsNotNull });

        var icon = new MaterialIcon
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
        // The resource observable keeps the colour tied to the current resource value, so a theme
        // change restyles rows that already exist without rebuilding them.
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("App.FileChipFg"));

        var chip = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(ClickMoveTolerance, ClickMoveTolerance, ClickMoveTolerance, ClickMoveTolerance),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
        DockPanel.SetDock(chip, Dock.Left);
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("App.FileChipBg"));

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var detailText = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("App.TextMuted"));

        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameText, detailText }
        };

        // The chip docks left and the buttons dock right, so the text stack, added last, fills
        // only the width left between them. With ellipsis trimming, a long name is cut short
        // instead of pushing the buttons out of the row.
        var dock = new DockPanel
        {
            LastChildFill = true,
            Children = { openButton, taskButton, chip, texts }
        };

        var row = new Border { Child = dock };
        row.Classes.Add("settings-row");
        return row;
    }

    /// <summary>
    /// Builds one day group bound to an item with DayLabel and Events.
    /// </summary>
    private static Control BuildCalendarDayGroup()
    {
        var header = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8)
        };
        header.Bind(TextBlock.TextProperty, new Binding("DayLabel"));
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("App.TextSecondary"));

        // The template is typed, so only CalendarEventItemViewModel items in Events are built with
        // BuildCalendarEventItem.
        var events = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CalendarEventItemViewModel>((_, _) => BuildCalendarEventItem())
        };
        // This path resolves against the day group item that the StackPanel inherits as its
        // DataContext.
        events.Bind(ItemsControl.ItemsSourceProperty, new Binding("Events"));

        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 16),
            Children = { header, events }
        };
    }

    /// <summary>
    /// One calendar event of a day group: its title and time range, with a button that deletes it
    /// through the page.
    /// </summary>
    private static Control BuildCalendarEventItem()
    {
        var delete = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 14, Height = 14 } };
        DockPanel.SetDock(delete, Dock.Right);
        delete.Classes.Add("settings-ghost");
        // The event row's DataContext is the event itself, so the delete command is reached
        // through the view, and the empty binding on the next line hands it that event.
        delete.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCalendarEventCommand") { RelativeSource = ViewAncestor });
        delete.Bind(Button.CommandParameterProperty, new Binding());

        // The explicit cast throws InvalidCastException if the title template returns anything
        // other than a TextBlock.
        var title = (TextBlock)BuildTitleTemplate();
        title.FontWeight = FontWeight.SemiBold;
        var range = new TextBlock { FontSize = 11 };
        range.Bind(TextBlock.TextProperty, new Binding("RangeDisplay"));
        range.Bind(TextBlock.ForegroundProperty, range.GetResourceObservable("App.TextMuted"));

        // Delete is docked right before the text stack, and LastChildFill defaults to true, so the
        // title and range take the remaining width.
        return new DockPanel { Margin = new Thickness(0, 0, 0, 8), Children = { delete, new StackPanel { Children = { title, range } } } };
    }
}
