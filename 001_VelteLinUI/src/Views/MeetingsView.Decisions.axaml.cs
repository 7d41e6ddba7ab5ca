/*
 * Builds in code the item visuals for two lists on the meetings screen: decision entries and
 * side-room entries. Item fields such as Content, Caption, Title and Subtitle bind to the list
 * item. Commands and the CanEdit flag bind through RootBinding to the screen's view model. Both
 * builders need the view's name scope, so "Root" must be findable there when the bindings resolve.
 */
namespace VelteLin.UI.Views;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

public partial class MeetingsView : UserControl
{
    /// <summary>
    /// Item templates set their DataContext to the list item, so commands on the screen's view
    /// model are reached through the element named "Root" in the view's name scope instead.
    /// </summary>
    private static Binding RootBinding(string path, INameScope nameScope)
    {
        // The path is prefixed with "DataContext." because Source is the Root element itself, not
        // its view model; for example "CanEdit" becomes "DataContext.CanEdit" read on Root.
        return new Binding("DataContext." + path)
        {
            Source = nameScope.Find("Root")
        };
    }

    /// <summary>
    /// Builds a link-styled button whose command is looked up by name on the screen's view model,
    /// while its parameter comes from whatever binding the caller supplies.
    /// </summary>
    private static Button CreateLinkButton(string content, string commandName, Binding commandParameter, INameScope nameScope)
    {
        var button = new Button { Content = content };
        button.Classes.Add("meeting-link");
        button.Bind(Button.CommandProperty, RootBinding(commandName, nameScope));
        button.Bind(Button.CommandParameterProperty, commandParameter);
        return button;
    }

    /// <summary>
    /// Builds a decision card showing the decision text, then its caption in muted style, then a
    /// row of edit actions.
    /// </summary>
    private static Control BuildDecisionTemplate(INameScope nameScope)
    {
        var border = new Border { Margin = new Thickness(0, 0, 0, 16) };
        border.Classes.Add("meeting-decision");

        var panel = new StackPanel { Spacing = 10 };
        border.Child = panel;

        var decisionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        decisionText.Bind(TextBlock.TextProperty, new Binding("Content"));
        panel.Children.Add(decisionText);

        var meetingTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        meetingTitle.Bind(TextBlock.TextProperty, new Binding("Caption"));
        meetingTitle.Classes.Add("meeting-muted");
        panel.Children.Add(meetingTitle);

        var actions = new WrapPanel();
        // The whole action row is shown or hidden together, following the view model's CanEdit
        // value.
        actions.Bind(Visual.IsVisibleProperty, RootBinding("CanEdit", nameScope));
        // A Binding with no path yields the current DataContext, so each command receives the
        // decision item whose button was clicked.
        actions.Children.Add(CreateLinkButton("Düzenle", "BeginDecisionCommand", new Binding(), nameScope));
        actions.Children.Add(CreateLinkButton("Görev oluştur", "BeginTaskCommand", new Binding(), nameScope));
        actions.Children.Add(CreateLinkButton("Geri çek", "RevokeDecisionCommand", new Binding(), nameScope));
        panel.Children.Add(actions);

        return border;
    }

    /// <summary>
    /// Builds a whole-row button that opens the clicked side-room item through OpenMeetingCommand,
    /// passing the item itself as the parameter.
    /// </summary>
    private static Control BuildSideRoomTemplate(INameScope nameScope)
    {
        var button = new Button();
        button.Classes.Add("meeting-room");
        button.Bind(Button.CommandProperty, RootBinding("OpenMeetingCommand", nameScope));
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Column 0 is a fixed 32 wide for the 26-wide icon, which stays in column 0 by default;
        // the texts fill the star column, and the chevron takes an Auto column at the end.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*,Auto") };
        button.Content = grid;

        grid.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ForumOutline, Width = 26, Height = 26 });

        var texts = new StackPanel { Margin = new Thickness(12, 0), Spacing = 5 };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var entryCount = new TextBlock();
        entryCount.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        entryCount.Classes.Add("meeting-muted");
        texts.Children.Add(entryCount);

        var chevron = new MaterialIcon { Kind = MaterialIconKind.ChevronRight, Width = 20, Height = 20 };
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        return button;
    }
}
