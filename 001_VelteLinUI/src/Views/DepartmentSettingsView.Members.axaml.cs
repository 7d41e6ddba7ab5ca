// VelteLin.UI/Views/DepartmentSettingsView.axaml.cs
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views
{
    public partial class DepartmentSettingsView : UserControl
    {
        /// <summary>
        /// Builds, entirely in code, the row control that a template can use for each department
        /// member item, and a data template for folder layout rows. The member row shows the item's
        /// Name and Detail and offers one action button, either remove or add, depending on the
        /// item's IsAssigned flag. Button commands come from the enclosing view's data context
        /// through ViewModelBinding, while each command parameter is the row item, so one view
        /// model command serves every row.
        /// </summary>
        private static Control BuildMemberRow()
        {
            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("settings-muted");

            var labels = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            labels.Children.Add(title);
            labels.Children.Add(detail);

            var removeButton = new Button { Content = "Çıkar" };
            removeButton.Classes.Add("outline");
            // Both buttons sit in the same Panel cell; binding IsVisible to IsAssigned and to its
            // negation "!IsAssigned" leaves exactly one visible, so an assigned member shows only
            // the remove button.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsAssigned"));
            removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveCommand"));
            // A Binding with no path resolves to the row's own data context, so the command
            // receives the member item itself.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var addButton = new Button { Content = "Ekle" };
            addButton.Classes.Add("outline");
            addButton.Bind(Visual.IsVisibleProperty, new Binding("!IsAssigned"));
            addButton.Bind(Button.CommandProperty, ViewModelBinding("AddCommand"));
            addButton.Bind(Button.CommandParameterProperty, new Binding());

            var actions = new Panel();
            // Column 1 is the Auto column; the labels stay in the star column, where long names
            // are trimmed with an ellipsis.
            Grid.SetColumn(actions, 1);
            actions.Children.Add(removeButton);
            actions.Children.Add(addButton);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12
            };
            grid.Children.Add(labels);
            grid.Children.Add(actions);

            var row = new Border { Child = grid };
            row.Classes.Add("settings-row");
            return row;
        }

        private IDataTemplate CreateFolderLayoutRowTemplate()
        {
            // Both factory arguments are ignored; each FolderLayoutRow item gets a fresh control
            // from BuildFolderNode.
            return new FuncDataTemplate(typeof(FolderLayoutRow), (_, _) => BuildFolderNode());
        }

        /// <summary>
        /// FindAncestor walks up from the button to the nearest DepartmentSettingsView, so
        /// "AddCommand" becomes the path "DataContext.AddCommand" on that view.
        /// </summary>
        private static Binding ViewModelBinding(string commandName)
        {
            // The command lives on the view's own view model, not on the row item.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DepartmentSettingsView)
                }
            };
        }
    }
}
