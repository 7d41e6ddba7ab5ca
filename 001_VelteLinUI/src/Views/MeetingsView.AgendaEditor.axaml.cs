/*
 * Builds, in code, the controls for three kinds of list rows in the meetings view: an editable
 * agenda entry and two read-only labels. Each method returns a fresh control tree whose bindings
 * resolve by property name against the data context the row is given, not against the item
 * argument.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace VelteLin.UI.Views;

public partial class MeetingsView : UserControl
{
    /// <summary>
    /// Edits here write back to the item's Title, IsActive and IsDone, since Avalonia binds TextBox
    /// text and CheckBox state two-way by default.
    /// </summary>
    private static Control BuildAgendaItem(object? item, INameScope scope)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var text = new TextBox
        {
            PlaceholderText = "Gündem maddesi"
        };
        text.Bind(TextBox.TextProperty, new Binding("Title"));
        panel.Children.Add(text);

        // The WrapPanel moves the checkboxes and the remove button onto further lines when the row
        // is too narrow for all three.
        var options = new WrapPanel();
        panel.Children.Add(options);

        var active = new CheckBox
        {
            Content = "Aktif",
            Margin = new Thickness(0, 0, 16, 0)
        };
        active.Bind(CheckBox.IsCheckedProperty, new Binding("IsActive"));
        options.Children.Add(active);

        var completed = new CheckBox
        {
            Content = "Tamamlandı"
        };
        completed.Bind(CheckBox.IsCheckedProperty, new Binding("IsDone"));
        options.Children.Add(completed);

        var remove = new Button
        {
            Content = "Kaldır",
            Margin = new Thickness(16, 0, 0, 0)
        };
        remove.Classes.Add("meeting-link");
        // The row's data context is the agenda item, so the command is read from the data context
        // of the MeetingsView the row sits in. Outside one, the button gets no command.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAgendaCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MeetingsView) } });
        // "." binds the parameter to the row's own data context, so the command receives the
        // agenda item it should remove.
        remove.Bind(Button.CommandParameterProperty, new Binding("."));
        options.Children.Add(remove);

        return panel;
    }

    /// <summary>
    /// Read-only label showing the item's Title.
    /// </summary>
    private static Control BuildTitleItem(object? item, INameScope scope)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    }

    /// <summary>
    /// Read-only label showing the item's Name.
    /// </summary>
    private static Control BuildNameItem(object? item, INameScope scope)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
