/*
 * Builds, in code, the control trees used as list items on the admin view. One is a
 * pending-deletion row with a name, a points line and a delete button, and the others are
 * search-result rows with a fixed-width name column beside wrapping meta text. A horizontal wrap
 * panel is also provided to lay the items out. Each call creates a new tree whose texts bind to
 * properties of the item's DataContext, and whose colours come from the Admin.Text and Admin.Muted
 * resources.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private static partial class ItemTemplates
    {
        public static Control BuildPendingDeletionItem()
        {
            // The star column takes all width left over for the labels, while the Auto column
            // sizes to the button, which keeps the button at its natural width on the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };

            var labels = new StackPanel
            {
                Spacing = 2
            };
            Grid.SetColumn(labels, 0);
            grid.Children.Add(labels);

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            labels.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("UserDisplayName"));
            // A resource observable follows the resource, so the colour updates if Admin.Text is
            // later replaced.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Admin.Text"));

            var subLabel = new TextBlock
            {
                FontSize = 11
            };
            labels.Children.Add(subLabel);
            // Points is bound as it is, so its value is shown through the binding's default
            // conversion to text.
            subLabel.Bind(TextBlock.TextProperty, new Binding("Points"));
            subLabel.Bind(TextBlock.ForegroundProperty, subLabel.GetResourceObservable("Admin.Muted"));

            var deleteButton = new Button
            {
                Classes = { "outline" },
                Content = "Sil",
                MinHeight = 40
            };
            Grid.SetColumn(deleteButton, 1);
            grid.Children.Add(deleteButton);
            // The command is looked up on the DataContext of the enclosing AdminView, not on the
            // row's own DataContext.
            deleteButton.Bind(Button.CommandProperty, PageBinding("DataContext.DeleteScoringAdjustmentCommand"));
            // An empty Binding passes the row's own data item as the parameter, so the command
            // learns which adjustment to delete.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            return grid;
        }

        public static Control BuildSearchResultItem()
        {
            // Search rows differ only in name-column width: 160 pixels here, 180 in the wide
            // variant.
            return BuildSearchResultRow(160);
        }

        public static Control BuildWideSearchResultItem()
        {
            return BuildSearchResultRow(180);
        }

        public static Control BuildItemsPanel()
        {
            // Items flow left to right and move to a new line when the width runs out.
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        private static Control BuildSearchResultRow(double nameColumnWidth)
        {
            // With a 500-pixel row and a 160-pixel name column, the meta text gets the remaining
            // 340 pixels and wraps within them. A long name does not widen its column. The 8-pixel
            // bottom margin separates stacked rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(nameColumnWidth, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Avalonia.Thickness(0, 0, 0, 8)
            };

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Admin.Text"));

            var path = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(path, 1);
            grid.Children.Add(path);
            path.Bind(TextBlock.TextProperty, new Binding("Meta"));
            path.Bind(TextBlock.ForegroundProperty, path.GetResourceObservable("Admin.Muted"));

            return grid;
        }
    }
};
