/*
 * Builds parts of the meetings page in code: a group panel with a bound header and a list of
 * meetings, one button row per meeting, a horizontal strip for avatars, and avatar controls. Each
 * builder returns a new control tree wired only through bindings, so the DataContext supplied by
 * the surrounding view provides Header, Meetings, Title, Details, IsActive, IsSelected and User.
 * PopulateTrampoline runs bii when it is set and otherwise calls bil with a new root service
 * provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;
public partial class MeetingsView : UserControl
{
    /// <summary>
    /// Only one of the two paths runs per call: bii on the view when non-null, else bil with a
    /// freshly created root service provider.
    /// </summary>
    private static void PopulateTrampoline(MeetingsView view)
    {
        if (bii != null)
        {
            bii.Invoke(view);
            return;
        }
        bil(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private static Control BuildMeetingGroup()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 16),
            Spacing = 10
        };

        var header = new TextBlock();
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        header.Classes.Add("meeting-label");
        header.Margin = new Thickness(4, 0, 4, 0);
        panel.Children.Add(header);

        var meetings = new ItemsControl();
        meetings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Meetings"));
        // The template ignores its item and name-scope arguments and builds a new row each time;
        // the row's bindings read the MeetingRow through the inherited DataContext.
        meetings.ItemTemplate = new FuncDataTemplate<MeetingRow>((_, _) => BuildMeetingRow());
        panel.Children.Add(meetings);

        return panel;
    }

    private static Control BuildMeetingRow()
    {
        var button = new Button();
        button.Classes.Add("meeting-room");
        // Toggles the "selected" style class with IsSelected, so styles keyed on it can mark the
        // chosen meeting.
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The row's own DataContext is the MeetingRow, so the command is read from the DataContext
        // of the element named "Root" instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectMeetingCommand") { ElementName = "Root" });
        // An empty Binding passes the row's whole DataContext, the MeetingRow, as the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(24, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            }
        };
        button.Content = grid;

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.CalendarOutline,
            Width = 20,
            Height = 20
        };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Meeting.Muted"));
        // The icon binds to !IsActive and the dot below to IsActive, so exactly one of them shows
        // in the 24-pixel first column.
        icon.Bind(Visual.IsVisibleProperty, new Binding("!IsActive"));
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 2);
        grid.Children.Add(icon);

        var activeDot = new Ellipse
        {
            Width = 10,
            Height = 10
        };
        activeDot.Bind(Shape.FillProperty, activeDot.GetResourceObservable("Meeting.Accent"));
        activeDot.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        activeDot.VerticalAlignment = VerticalAlignment.Top;
        activeDot.Margin = new Thickness(0, 5, 0, 5);
        grid.Children.Add(activeDot);

        var texts = new StackPanel();
        // Puts the texts in the star column, which takes all width left after the fixed 24-pixel
        // column; without it they would overlap the icon.
        Grid.SetColumn(texts, 1);
        texts.Spacing = 7;
        texts.Margin = new Thickness(10, 0, 0, 0);
        grid.Children.Add(texts);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.TextWrapping = TextWrapping.Wrap;
        title.FontWeight = FontWeight.Medium;
        texts.Children.Add(title);

        var details = new TextBlock();
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Classes.Add("meeting-muted");
        details.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(details);

        return button;
    }

    private static Panel BuildAvatarPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = -4
        };
    }

    private static Control BuildAvatar()
    {
        var avatar = new UserAvatar();
        // Setting DataContext to User lets the UserAvatar's own bindings resolve against that
        // object.
        avatar.Bind(StyledElement.DataContextProperty, new Binding("User"));
        avatar.Width = 34;
        avatar.Height = 34;
        return avatar;
    }
}
