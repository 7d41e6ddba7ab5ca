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
        /// Builds the period card in code. Every binding uses a path with no explicit source, so
        /// all values resolve against the card's inherited DataContext. Nothing here is set from
        /// the view model directly.
        /// </summary>
        private static Control BuildPeriodCard()
        {
            var card = new PanelCard();
            // SectionHeading's attached title, description and icon properties are set on the card
            // itself, so the card's own header template can pick them up.
            card.Bind(SectionHeading.TitleProperty, new Binding("CurrentPeriodTitle"));
            card.Bind(SectionHeading.DescriptionProperty, new Binding("CurrentPeriodRangeText"));
            card.Bind(SectionHeading.IconProperty, new Binding("Icon"));

            var content = new StackPanel { Spacing = 12 };
            card.Content = content;

            var distanceText = new TextBlock();
            content.Children.Add(distanceText);
            distanceText.Classes.Add("panel-value");
            distanceText.Bind(TextBlock.TextProperty, new Binding("CurrentDistanceText"));
            // The distance line is hidden when its text is null or empty, so an unmeasured period
            // leaves no blank row. The empty-data note is switched by its own flag, separate from
            // this one.
            distanceText.Bind(Visual.IsVisibleProperty, new Binding("CurrentDistanceText")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            distanceText.TextWrapping = TextWrapping.Wrap;

            var emptyText = new TextBlock();
            content.Children.Add(emptyText);
            emptyText.Classes.Add("panel-muted");
            emptyText.Text = "Bu dönem için yeterli kayıt yok.";
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("HasNoCurrentMeasurements"));

            var bars = new ItemsControl();
            content.Children.Add(bars);
            bars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Bars"));
            bars.ItemTemplate = new FuncDataTemplate<MeasurementBar>((_, _) => BuildMeasurementBarItem());

            var comparison = new StackPanel();
            content.Children.Add(comparison);
            comparison.Bind(Visual.IsVisibleProperty, new Binding("HasComparison"));

            var header = new Grid();
            comparison.Children.Add(header);
            header.Classes.Add("panel-comparison");
            // The three equal star columns leave column 0 empty in the header, so the two period
            // titles line up above columns 1 and 2 of each comparison row.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };

            var currentHeader = new TextBlock();
            header.Children.Add(currentHeader);
            Grid.SetColumn(currentHeader, 1);
            currentHeader.Bind(TextBlock.TextProperty, new Binding("CurrentColumnTitle"));
            currentHeader.FontWeight = FontWeight.SemiBold;

            var previousHeader = new TextBlock();
            header.Children.Add(previousHeader);
            Grid.SetColumn(previousHeader, 2);
            previousHeader.Bind(TextBlock.TextProperty, new Binding("PreviousColumnTitle"));
            previousHeader.FontWeight = FontWeight.SemiBold;

            var rows = new ItemsControl();
            comparison.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ComparisonRows"));
            rows.ItemTemplate = new FuncDataTemplate<ComparisonRow>((_, _) => BuildComparisonRowItem());

            // The note is added to the outer content, not the comparison panel, so it stays
            // visible when HasComparison is false.
            var note = new TextBlock();
            content.Children.Add(note);
            note.Classes.Add("panel-caption");
            note.Bind(TextBlock.TextProperty, new Binding("PeriodNote"));

            return card;
        }
    }
}
