/*
 * Builds in code the look of each subtask item: a static data template makes one outlined button
 * per item, and a panel template lays the buttons out in a wrap panel. Each button runs the view's
 * open-subtask command and passes its own item as the parameter. Inside the button, a three-column
 * grid holds status icons, then the title and subtitle, then a status label, all bound by property
 * name to the item. Colours are resource lookups, so they follow later changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored; the button gets its item through the DataContext that
    /// the items control gives the container, and the bindings below read from that.
    /// </summary>
    private static readonly FuncDataTemplate<object> SubtaskItemTemplate = new((_, _) => CreateSubtaskButton());

    /// <summary>
    /// Items flow in rows and move to a new row when the width runs out.
    /// </summary>
    private static readonly FuncTemplate<Panel> SubtaskItemsPanel = new(() => new WrapPanel());

    private static Button CreateSubtaskButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6),
            MinHeight = 38
        };
        button.Classes.Add("outline");
        // The binding looks up this view among the button's ancestors, so the command comes from
        // the view's DataContext, not from the subtask item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenSubtaskCommand") { RelativeSource = ViewAncestor });
        // A binding with no path yields the DataContext itself, so the parameter is the subtask
        // item this button shows.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Alt görevi aç");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        button.Content = grid;

        // A plain Panel puts its children in the same spot, so the three icons overlap; which ones
        // appear depends on the item's flags.
        var statusIcons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        statusIcons.Children.Add(CreateStatusIcon((MaterialIconKind)1690, "IsCompleted", "App.Success"));
        statusIcons.Children.Add(CreateStatusIcon((MaterialIconKind)1859, "IsInProgress", "App.Warning"));
        statusIcons.Children.Add(CreateStatusIcon((MaterialIconKind)1667, "IsPending", "App.TextMuted"));
        grid.Children.Add(statusIcons);

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // The brush is looked up again whenever the resource changes, not captured once.
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("App.TextMuted"));
        texts.Children.Add(subtitle);

        grid.Children.Add(texts);

        var status = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 2);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("App.TextSecondary"));
        grid.Children.Add(status);

        return button;
    }

    /// <summary>
    /// Makes a 16x16 icon that is visible only while the item's boolean at visibilityPath is true,
    /// coloured by the resource named brushKey.
    /// </summary>
    private static MaterialIcon CreateStatusIcon(MaterialIconKind kind, string visibilityPath, string brushKey)
    {
        var icon = new MaterialIcon
        {
            Kind = kind,
            Width = 16,
            Height = 16
        };
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable(brushKey));
        return icon;
    }
}
