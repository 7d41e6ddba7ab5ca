/*
 * Builds three Avalonia data templates in code for the department settings view. One shows a
 * folder rule as a label and description beside a folder drop-down, one renders each drop-down
 * entry as its path, and one shows a folder row with a name, a file count and a remove button.
 * Most bindings target the row's own item, but the shared folder list and the remove command come
 * from the view's data context, reached through the control named "Root". The rule template
 * installs the option template as its combo box's item template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments and builds new controls for each item, so its
    /// bindings resolve against the data context the host gives each generated row.
    /// </summary>
    private IDataTemplate CreateFolderRuleTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // A row's item lacks the shared folder list, so the view root is used as the binding
            // source to reach the view model.
            var root = this.FindControl<Control>("Root");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("220,*"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var labels = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labels, 0);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.Foreground"));
            labels.Children.Add(title);

            var description = new TextBlock { FontSize = 10 };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.MutedForeground"));
            labels.Children.Add(description);

            grid.Children.Add(labels);

            var folderPicker = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = CreateFolderOptionTemplate()
            };
            Grid.SetColumn(folderPicker, 1);
            // Options come from the view model while SelectedItem binds to the rule item, so
            // picking an entry writes into that rule's SelectedFolder.
            folderPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ArchiveFolderOptions") { Source = root });
            folderPicker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedFolder"));
            grid.Children.Add(folderPicker);

            return grid;
        });
    }

    /// <summary>
    /// Static because it touches nothing on the view; typed to FolderNodeOption, so only such items
    /// match.
    /// </summary>
    private static IDataTemplate CreateFolderOptionTemplate()
    {
        return new FuncDataTemplate<FolderNodeOption>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Path"));
            return text;
        });
    }

    private IDataTemplate CreateFolderRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // Same root lookup as the rule template, here to reach the remove command.
            var root = this.FindControl<Control>("Root");

            var border = new Border();
            border.Classes.Add("settings-row");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };
            border.Child = grid;

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.Foreground"));
            grid.Children.Add(name);

            var count = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(count, 1);
            // StringFormat turns a FileCount of 5 into "5 dosya".
            count.Bind(TextBlock.TextProperty, new Binding("FileCount") { StringFormat = "{0} dosya" });
            // The caption size is read once when the row is built, unlike the dynamic foreground.
            // Without a double resource of that key, the default font size stays.
            if (this.TryFindResource("Settings.CaptionSize", out var captionSize) && captionSize is double size)
            {
                count.FontSize = size;
            }
            count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.MutedForeground"));
            grid.Children.Add(count);

            var remove = new Button { Content = "Sil" };
            remove.Classes.Add("outline");
            Grid.SetColumn(remove, 2);
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand") { Source = root });
            // An empty binding passes the row's item itself as the command parameter, so the
            // command knows which folder to remove.
            remove.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(remove);

            return border;
        });
    }
}
