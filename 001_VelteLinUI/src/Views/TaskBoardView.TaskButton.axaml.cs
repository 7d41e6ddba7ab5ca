/*
 * Builds a full-width button that shows a task item's wrapping Title and, when clicked, hands that
 * item to the board's OpenTaskCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    private static Control BuildTaskButton()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // With no source set, this binding reads Title from the item's DataContext.
        text.Bind(TextBlock.TextProperty, new Binding("Title"));

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = text
        };
        button.Classes.Add("outline");
        // The item's DataContext has no command, so this reaches the view to use the board's
        // OpenTaskCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenTaskCommand") { RelativeSource = ViewAncestor });
        // An empty Binding yields the DataContext itself, so the command receives the whole task
        // item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        return button;
    }
}
