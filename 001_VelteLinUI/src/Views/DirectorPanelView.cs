/*
 * Builds in code the visual tree for one period card of the director panel, plus the templates for
 * its two kinds of list items. BuildPeriodCard binds every part by path to the card's data
 * context, so any object exposing the named properties can fill it. Its lists create a new item
 * control per row through BuildMeasurementBarItem and BuildComparisonRowItem. No state is kept;
 * each call returns a new control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views
{
    public partial class DirectorPanelView : UserControl
    {
        /// <summary>
        /// Stacks the headline value, empty-state message, measurement bars, comparison table and
        /// footer note; the order of the Children.Add calls is their order on screen.
        /// </summary>
        private static Control BuildPeriodCard()
        {
            var card = new PanelCard();
            // Properties declared on SectionHeading are set on the card itself, reading Title,
            // Description and Icon from the card's data context.
            card.Bind(SectionHeading.TitleProperty, new Binding("Title"));
            card.Bind(SectionHeading.DescriptionProperty, new Binding("Description"));
            card.Bind(SectionHeading.IconProperty, new Binding("Icon"));

            var content = new StackPanel { Spacing = 12 };
            card.Content = content;

            var distanceText = new TextBlock();
            content.Children.Add(distanceText);
            distanceText.Classes.Add("panel-value");
            distanceText.Bind(TextBlock.TextProperty, new Binding("Value"));
            // A null or empty Value hides this text. The empty message is shown by IsEmpty alone,
            // so the two are not tied to each other.
            distanceText.Bind(Visual.IsVisibleProperty, new Binding("Value")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            distanceText.TextWrapping = TextWrapping.Wrap;

            var emptyText = new TextBlock();
            content.Children.Add(emptyText);
            emptyText.Classes.Add("panel-muted");
            emptyText.Text = "Bu dönem için yeterli kayıt yok.";
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));

            var bars = new ItemsControl();
            content.Children.Add(bars);
            bars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // This template applies to MeasurementBar items; the lambda ignores its arguments
            // because each row reaches the built control as its data context.
            bars.ItemTemplate = new FuncDataTemplate<MeasurementBar>((_, _) => BuildMeasurementBarItem());

            var comparison = new StackPanel();
            content.Children.Add(comparison);
            comparison.Bind(Visual.IsVisibleProperty, new Binding("HasComparison"));

            var header = new Grid();
            comparison.Children.Add(header);
            header.Classes.Add("panel-comparison");
            // Three equal columns with the first left blank, so the two titles sit over the Left
            // and Right columns of each row, which uses the same "*,*,*" split and style class.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };

            var currentHeader = new TextBlock();
            header.Children.Add(currentHeader);
            Grid.SetColumn(currentHeader, 1);
            currentHeader.Bind(TextBlock.TextProperty, new Binding("LeftTitle"));
            currentHeader.FontWeight = FontWeight.SemiBold;

            var previousHeader = new TextBlock();
            header.Children.Add(previousHeader);
            Grid.SetColumn(previousHeader, 2);
            previousHeader.Bind(TextBlock.TextProperty, new Binding("RightTitle"));
            previousHeader.FontWeight = FontWeight.SemiBold;

            var rows = new ItemsControl();
            comparison.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Comparisons"));
            rows.ItemTemplate = new FuncDataTemplate<ComparisonRow>((_, _) => BuildComparisonRowItem());

            var note = new TextBlock();
            content.Children.Add(note);
            note.Classes.Add("panel-caption");
            note.Bind(TextBlock.TextProperty, new Binding("Footer"));

            return card;
        }

        /// <summary>One measurement: its label and value over a bar filled to Progress (0 to 1).</summary>
        private static Control BuildMeasurementBarItem()
        {
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            header.Children.Add(label);
            var value = new TextBlock { FontWeight = FontWeight.SemiBold };
            value.Bind(TextBlock.TextProperty, new Binding("Display"));
            Grid.SetColumn(value, 1);
            header.Children.Add(value);

            // With Maximum 1 and the default Minimum of 0, Progress is a fraction: 0.25 fills a
            // quarter of the bar. When HasValue is false, the bar is hidden but the label and
            // value stay.
            var bar = new ProgressBar { Maximum = 1 };
            bar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            bar.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
            // StringFormat puts Count where {0} is, so a Count of 12 shows 12 in the tooltip.
            bar.Bind(ToolTip.TipProperty, new Binding("Count") { StringFormat = "Örnek sayısı: {0}" });

            var item = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            item.Children.Add(header);
            item.Children.Add(bar);
            return item;
        }

        /// <summary>One comparison line: its label, then the left and the right season's value.</summary>
        private static Control BuildComparisonRowItem()
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            row.Classes.Add("panel-comparison");
            // Each pair is a binding path and its grid column, placing the label in column 0 and
            // the two season values under the headers in columns 1 and 2.
            foreach (var (path, column) in new[] { ("Label", 0), ("Left", 1), ("Right", 2) })
            {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                text.Bind(TextBlock.TextProperty, new Binding(path));
                Grid.SetColumn(text, column);
                row.Children.Add(text);
            }
            return row;
        }
    }
}
