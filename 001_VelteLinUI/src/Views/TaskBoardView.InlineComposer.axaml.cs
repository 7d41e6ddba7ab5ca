using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Builds the inline "add a task" card: a title box with Enter/Escape shortcuts,
    /// the video task settings and the Add/Cancel buttons. The page's commands it runs are a board
    /// column's unless a list section's are named.
    /// </summary>
    private Control BuildInlineComposer(string confirm = "ConfirmCreateInColumnCommand", string cancel = "CancelCreateInColumnCommand")
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(ClickMoveTolerance),
            Padding = new Thickness(8),
            Margin = new Thickness(42, 6, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 320,
        };
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("App.CardBackground");
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension("App.Border");

        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        var titleBox = new TextBox
        {
            MinHeight = 34,
            PlaceholderText = "New task title...",
        };
        titleBox[!TextBox.TextProperty] = new Binding("ComposerTitle");
        // Each time the card is shown it re-attaches, so the title box regains focus and its text
        // is selected, letting typing replace an old title.
        titleBox.AttachedToVisualTree += InlineComposer_OnAttached;

        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        enterBinding[!KeyBinding.CommandProperty] = RootBinding(confirm);
        // A key binding is not in the tree and has no DataContext, so the parameter is the title
        // box's DataContext; the Enter key, Escape key and both buttons hand the same item to the
        // root commands.
        enterBinding[!KeyBinding.CommandParameterProperty] = new Binding("DataContext") { Source = titleBox };
        titleBox.KeyBindings.Add(enterBinding);

        var escapeBinding = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        escapeBinding[!KeyBinding.CommandProperty] = RootBinding(cancel);
        escapeBinding[!KeyBinding.CommandParameterProperty] = new Binding("DataContext") { Source = titleBox };
        titleBox.KeyBindings.Add(escapeBinding);

        content.Children.Add(titleBox);

        var settings = new VideoTaskSettings();
        settings[!StyledElement.DataContextProperty] = RootBinding("NewVideoTask");
        content.Children.Add(settings);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        var addButton = new Button();
        addButton.Classes.Add("primary");
        addButton.Content = "Add task";
        addButton.Padding = new Thickness(12, 6, 12, 6);
        addButton[!Button.CommandProperty] = RootBinding(confirm);
        addButton[!Button.CommandParameterProperty] = new Binding();
        buttons.Children.Add(addButton);

        var cancelButton = new Button();
        cancelButton.Classes.Add("outline");
        cancelButton.Content = "Cancel";
        cancelButton.Padding = new Thickness(12, 6, 12, 6);
        cancelButton[!Button.CommandProperty] = RootBinding(cancel);
        cancelButton[!Button.CommandParameterProperty] = new Binding();
        buttons.Children.Add(cancelButton);

        content.Children.Add(buttons);

        return card;
    }

    private void InlineComposer_OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // Posting at Background priority defers focus until layout and rendering of the newly
        // attached card have run; focusing directly inside AttachedToVisualTree can be ignored
        // because the box is not yet ready to take input.
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Background);
    }
}
