/*
 * Builds, in code instead of XAML, the controls for the view's extension access settings: a row
 * with a three-state "all extensions" check box plus title and summary, a check box for
 * customizing access, and a header with info text. Each builder returns a detached control, and
 * its bindings name no source, so they resolve against whatever DataContext the control inherits
 * once it is placed in the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelteLin.UI.Views
{
    public partial class DepartmentSettingsView : UserControl
    {
        private Control BuildAllExtensionsRow()
        {
            // The Auto column fits the check box and the star column gives the text the remaining
            // width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            // IsChecked is a nullable bool, so a null AllowAllExtensions shows the indeterminate
            // state, and user clicks can also cycle to it.
            var allExtensionsCheckBox = new CheckBox
            {
                IsThreeState = true,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(allExtensionsCheckBox, 0);
            allExtensionsCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("AllowAllExtensions"));
            // The check box is disabled whenever HasExtensionCatalog is false.
            allExtensionsCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("HasExtensionCatalog"));
            grid.Children.Add(allExtensionsCheckBox);

            var textPanel = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var titleText = new TextBlock();
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("AllExtensionsText"));
            // The caption size is read once here, so a later change to that resource is not picked
            // up, unlike the foreground bindings.
            ApplyCaptionSize(titleText);
            // Binding to the resource observable keeps the brush updated if the resource changes
            // after the control is built.
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("App.Shell.Foreground"));

            var summaryText = new TextBlock();
            textPanel.Children.Add(summaryText);
            summaryText.Bind(TextBlock.TextProperty, new Binding("ExtensionSelectionSummary"));
            ApplyCaptionSize(summaryText);
            // Wrapping keeps a long summary inside the star column instead of widening the row.
            summaryText.TextWrapping = TextWrapping.Wrap;
            summaryText.Bind(TextBlock.ForegroundProperty, summaryText.GetResourceObservable("App.Shell.MutedForeground"));

            return grid;
        }

        private Control BuildCustomizeExtensionAccessCheckBox()
        {
            var checkBox = new CheckBox
            {
                Margin = new Thickness(0, 0, 0, 4)
            };
            checkBox.Bind(ContentControl.ContentProperty, new Binding("CustomizeExtensionAccessText"));
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("CustomizeExtensionAccess"));
            return checkBox;
        }

        private Control BuildAllowExtensionsHeader()
        {
            var panel = new StackPanel
            {
                Spacing = 2
            };

            var headerText = new TextBlock();
            panel.Children.Add(headerText);
            headerText.Bind(TextBlock.TextProperty, new Binding("AllowExtensionsText"));
            headerText.FontWeight = FontWeight.SemiBold;
            headerText.Bind(TextBlock.ForegroundProperty, headerText.GetResourceObservable("App.Shell.Foreground"));

            var infoText = new TextBlock();
            panel.Children.Add(infoText);
            infoText.Bind(TextBlock.TextProperty, new Binding("ExtensionReadyInfo"));
            ApplyCaptionSize(infoText);
            infoText.Bind(TextBlock.ForegroundProperty, infoText.GetResourceObservable("App.Shell.MutedForeground"));

            return panel;
        }

        /// <summary>
        /// Looks up the resource from the view rather than the text block, which may not be
        /// attached yet; if it is missing or not a double, the font size keeps its default.
        /// </summary>
        private void ApplyCaptionSize(TextBlock textBlock)
        {
            if (this.TryFindResource("Settings.CaptionSize", out var value) && value is double size)
            {
                textBlock.FontSize = size;
            }
        }
    }
}
