/*
 * Builds the visual trees for two kinds of dashboard list items in code: a leaderboard row and an
 * activity entry. Each builder returns a new Grid whose children bind by relative path to the
 * DataContext it later receives. Leaderboard rows expect Score and Person members on that context,
 * and activity items expect Activity. Neither method keeps state, so each call yields an
 * independent control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class DashboardView : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildLeaderboardRow()
        {
            // The four columns hold the 32 px rank badge, the 40 px avatar, the name and the
            // points; the star column gets what remains after the points size to their text. For
            // example, at 300 px wide with points needing 60 px, the name gets 300-32-40-60 = 168
            // px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 6, 0, 6)
            };

            var rankBadge = new Border
            {
                CornerRadius = new CornerRadius(16),
                Width = 30,
                Height = 30
            };
            rankBadge.Classes.Add("overview-rank");
            // Each class is present only while its bound flag is true, so styles can set the top
            // three ranks apart; when all three are false only the base "overview-rank" class
            // applies.
            rankBadge.BindClass("first", new Binding("IsFirst"), null);
            rankBadge.BindClass("second", new Binding("IsSecond"), null);
            rankBadge.BindClass("third", new Binding("IsThird"), null);

            var rankText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            rankText.Bind(TextBlock.TextProperty, new Binding("Score.Rank"));
            rankBadge.Child = rankText;
            // With no Grid.SetColumn call, the badge sits in column 0 by default.
            grid.Children.Add(rankBadge);

            var avatar = new UserAvatar
            {
                Width = 36,
                Height = 36
            };
            Grid.SetColumn(avatar, 1);
            // Setting the avatar's DataContext to the row's Person makes the bindings inside
            // UserAvatar resolve against that object instead of the whole row item.
            avatar.Bind(StyledElement.DataContextProperty, new Binding("Person"));
            grid.Children.Add(avatar);

            // The ellipsis can only take effect because the star column caps the width, so a long
            // name is cut short instead of pushing the points column out.
            var nameText = new TextBlock
            {
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 2);
            nameText.Bind(TextBlock.TextProperty, new Binding("Score.DisplayName"));
            grid.Children.Add(nameText);

            var pointsText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pointsText, 3);
            // StringFormat places the bound number before the literal word, so Points 120 shows as
            // "120 puan".
            pointsText.Bind(TextBlock.TextProperty, new Binding("Score.Points") { StringFormat = "{0} puan" });
            grid.Children.Add(pointsText);

            return grid;
        }

        public static Control BuildActivityItem()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(0, 0, 0, 20)
            };

            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // The fill follows the "Overview.Teal" resource through an observable instead of a
            // one-time lookup, so a change to that resource updates the dot.
            dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Overview.Teal"));
            grid.Children.Add(dot);

            var content = new StackPanel
            {
                Spacing = 7,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(content, 1);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Activity.Title"));
            content.Children.Add(titleText);

            // Wrapping with MaxLines 3 and an ellipsis limits the body to three lines, which keeps
            // long activity text from stretching the item.
            var descriptionText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Activity.Body"));
            descriptionText.Classes.Add("overview-muted");
            content.Children.Add(descriptionText);

            grid.Children.Add(content);

            return grid;
        }
    }
}
