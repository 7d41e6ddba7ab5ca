/*
 * Builds, in code, the small controls that this view shows for roles, tasks and priorities. Each
 * factory returns a new control whose bindings read from whatever item becomes its DataContext.
 * The remove-role button and the priority chips reach page-level commands and flags through a
 * binding on the view ancestor's DataContext. BuildPriorityPanel supplies the four-column grid
 * that lays the priority chips out.
 */
using Avalonia;
using VelteLin.UI.ViewModels.Pages;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Views
{
    public partial class TaskBoardView : UserControl
    {
        /// <summary>
        /// Returns a pill-shaped chip showing the role's Name with a close button that removes that
        /// role from the project.
        /// </summary>
        private static Control BuildAllowedRoleChip()
        {
            // The 999 corner radius exceeds any chip height here, so both ends come out fully
            // round whatever the text length.
            var border = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(ClickMoveTolerance, 5, ClickMoveTolerance, 5),
                Margin = new Thickness(0, 0, 8, 8)
            };
            // Bound through a resource observable rather than set once, so the brush follows later
            // changes to the App.AllowedRoleChipBg resource.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("App.AllowedRoleChipBg"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            border.Child = panel;

            var label = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("App.AllowedRoleChipFg"));
            panel.Children.Add(label);

            var removeButton = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0)
            };
            removeButton.Classes.Add("settings-icon");
            ToolTip.SetTip(removeButton, "Remove role");
            // The item's own DataContext is the role, so the command is reached through the
            // view, whose DataContext is the page.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveProjectAllowedRoleCommand") { RelativeSource = ViewAncestor });
            // A binding with no path yields the DataContext itself, so the role object becomes the
            // command parameter and tells the command which role to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 12,
                Height = 12
            };
            // Uses the same resource key as the label, so the close glyph always matches the
            // chip's text colour.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("App.AllowedRoleChipFg"));
            removeButton.Content = icon;
            panel.Children.Add(removeButton);

            return border;
        }

        /// <summary>
        /// Shows the Name of the role item it is placed on.
        /// </summary>
        private static Control BuildRoleNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        /// <summary>
        /// Shows the Title of the task item it is placed on.
        /// </summary>
        private static Control BuildTitleText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        }

        /// <summary>
        /// UniformGrid gives every cell the same size; with four columns, five priorities would
        /// fill one row and put the fifth chip alone on a second row.
        /// </summary>
        private static Panel BuildPriorityPanel()
        {
            return new UniformGrid { Columns = 4 };
        }

        /// <summary>
        /// Builds one priority chip; Background, BorderBrush, Foreground, Label and Value are read
        /// from the priority item, while CanEditTask and the command come from the page through the view.
        /// </summary>
        private static Control BuildPriorityChip()
        {
            var button = new Button
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, ClickMoveTolerance, 4, ClickMoveTolerance),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            button.Classes.Add("detail-priority-chip");
            // Adds the "selected" style class while IsSelected is true and removes it when it
            // turns false.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Background"));
            button.Bind(TemplatedControl.BorderBrushProperty, new Binding("BorderBrush"));
            button.Bind(TemplatedControl.ForegroundProperty, new Binding("Foreground"));
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // Editing rights gate the chip here, so a read-only page shows the chips but no click
            // reaches SetTaskPriorityCommand.
            button.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.CanEditTask") { RelativeSource = ViewAncestor });
            button.Bind(Button.CommandProperty, new Binding("DataContext.SetTaskPriorityCommand") { RelativeSource = ViewAncestor });
            // The item's Value is passed, so the command learns which priority was chosen.
            button.Bind(Button.CommandParameterProperty, new Binding("Value"));
            return button;
        }

        /// <summary>
        /// Shows the DisplayName of the item it is placed on.
        /// </summary>
        private static Control BuildDisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }
    }

}
