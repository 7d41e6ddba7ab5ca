/*
 * Builds one entry row in code: an avatar in an auto-sized first column, and beside it a stack
 * with a header line (name, with the time on the right) above wrapping body text. Every shown
 * value comes from a binding path (Author, AuthorName, TimeAgo, Body), so the rows take their data
 * from whatever DataContext they receive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.UI.Services;

namespace VelteLin.UI.Controls;

public partial class ContentColumnsView : UserControl {

    private static Control BuildEntryRow() {
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 16)
        };

        var avatar = new UserAvatar {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The avatar's DataContext is narrowed to the entry's Author, so its own bindings resolve
        // against the author object and not the entry.
        avatar.Bind(StyledElement.DataContextProperty, new Binding("Author"));
        HoverFlyout.SetEnabled(avatar, true);
        FlyoutBase.SetAttachedFlyout(avatar, new Flyout {
            Placement = PlacementMode.Right,
            ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
            Content = new UserHoverCard()
        });
        grid.Children.Add(avatar);

        var details = new StackPanel { Spacing = 4 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new DockPanel();
        details.Children.Add(header);

        var time = new TextBlock();
        // The time is added before the name on purpose: a DockPanel fills the remaining space with
        // its last child, so the name gets what is left and trims with an ellipsis instead of
        // pushing the time out.
        DockPanel.SetDock(time, Dock.Right);
        time.Classes.Add("episode-muted");
        time.Bind(TextBlock.TextProperty, new Binding("TimeAgo"));
        time.Margin = new Thickness(8, 0, 0, 0);
        header.Children.Add(time);

        var name = new TextBlock {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("AuthorName"));
        header.Children.Add(name);

        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
        // The foreground follows the "Episode.Muted" resource through an observable, so it updates
        // if that resource changes after the row is built.
        body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("Episode.Muted"));
        details.Children.Add(body);

        return grid;
    }

}
