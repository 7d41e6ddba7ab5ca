/*
 * Builds two parts of the admin view in code rather than markup: a wrapping last-sync line and a
 * skipped-job row with details, start and end times and a cancel button. Each text binds by
 * property name to whatever DataContext the control inherits once placed in the tree, so these
 * builders only create controls and never set data themselves.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private static Control BuildLastSyncText()
    {
        var lastSyncText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        lastSyncText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.LastSyncDisplay)));
        // Resolves the brush from the resource tree once attached, and follows later changes to
        // that resource instead of reading it once.
        lastSyncText.Bind(TextBlock.ForegroundProperty, lastSyncText.GetResourceObservable("Admin.Muted"));
        return lastSyncText;
    }

    private static Control BuildSkippedJobRow()
    {
        // Details take the remaining width; the button's Auto column sizes to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12d
        };

        var details = new StackPanel
        {
            Spacing = 2d
        };
        row.Children.Add(details);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        titleText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.SkippedTitleDisplay)));
        titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("Admin.Text"));
        details.Children.Add(titleText);

        var detailText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // Muted colour here comes from the style class, so it needs a matching style to take
        // effect.
        detailText.Classes.Add("admin-muted");
        detailText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.SkippedDetail)));
        details.Children.Add(detailText);

        var messageText = new TextBlock();
        messageText.Classes.Add("admin-muted");
        messageText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.SkippedMessage)));
        details.Children.Add(messageText);

        var times = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };
        details.Children.Add(times);

        var startedText = new TextBlock();
        startedText.Classes.Add("admin-muted");
        startedText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.SkippedStartedText)));
        times.Children.Add(startedText);

        var endLabel = new TextBlock
        {
            Text = "Bitiş:"
        };
        endLabel.Classes.Add("admin-muted");
        times.Children.Add(endLabel);

        var endedText = new TextBlock();
        endedText.Classes.Add("admin-muted");
        endedText.Bind(TextBlock.TextProperty, new Binding(nameof(AdminViewModel.SkippedEndedText)));
        times.Children.Add(endedText);

        var cancelButton = new Button
        {
            Content = "İptal et",
            MinHeight = 40d
        };
        cancelButton.Classes.Add("outline");
        Grid.SetColumn(cancelButton, 1);
        // Looks up the element named Root in this name scope and takes the command from its
        // DataContext, not from the row's own DataContext.
        cancelButton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(AdminViewModel.CancelSelectedJobRunCommand))
        {
            ElementName = "Root"
        });
        // An empty binding passes the row's own DataContext as the command parameter.
        cancelButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(cancelButton);

        return row;
    }
}
