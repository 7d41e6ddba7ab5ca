/*
 * Builds three item visuals for the department settings view: a single-line name text, a checkbox
 * with a wrapped name label, and a settings row grid. Each builder returns a fresh control tree
 * whose bindings read from the item it is given as DataContext. The row's two buttons reach
 * commands on the DataContext of the element named "Root" and pass the row item itself as the
 * command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    private partial class XamlClosure_52
    {
        public static object Build_27(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Ellipsis trimming keeps long names on one line instead of widening the container.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static object Build_28(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            checkBox.Margin = new Thickness(0, 2, 0, 2);

            var label = new TextBlock();
            checkBox.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Wrapping lets a long name span several lines beside the check mark rather than
            // stretching the checkbox.
            label.TextWrapping = TextWrapping.Wrap;

            return checkBox;
        }

        public static object Build_29(IServiceProvider serviceProvider)
        {
            // The 'as' cast yields null when the provider offers no INameScope, and that null is
            // what the button bindings below receive.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            // Column 0 is a fixed 180 for the labels, column 1 takes all leftover width for the
            // value box, and columns 2 and 3 size to the two buttons.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("180,*,Auto,Auto"),
                Margin = new Thickness(0, 4, 0, 4)
            };

            var labels = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            grid.Children.Add(labels);
            Grid.SetColumn(labels, 0);

            var title = new TextBlock();
            labels.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Unboxing to double throws if the "Settings.CaptionSize" resource is missing or holds
            // any other type.
            title.FontSize = (double)new StaticResourceExtension("Settings.CaptionSize").ProvideValue(serviceProvider)!;
            // A resource observable, unlike a one-time lookup, updates the brush whenever
            // "App.Shell.Foreground" changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("App.Shell.Foreground"));

            var description = new TextBlock();
            labels.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = (double)new StaticResourceExtension("Settings.CaptionSize").ProvideValue(serviceProvider)!;
            description.TextWrapping = TextWrapping.Wrap;
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("App.Shell.MutedForeground"));

            var valueBox = new TextBox();
            grid.Children.Add(valueBox);
            Grid.SetColumn(valueBox, 1);
            valueBox.Classes.Add("quiet");
            valueBox.VerticalAlignment = VerticalAlignment.Center;
            valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
            // When Value is empty the box shows DefaultValue as a hint, so an unset field still
            // displays what applies.
            valueBox.Bind(TextBox.PlaceholderTextProperty, new Binding("DefaultValue"));

            var saveButton = new Button();
            grid.Children.Add(saveButton);
            Grid.SetColumn(saveButton, 2);
            saveButton.Classes.Add("outline");
            saveButton.Content = "Kaydet";
            saveButton.Margin = new Thickness(8, 0, 0, 0);
            saveButton.VerticalAlignment = VerticalAlignment.Center;
            // The row's own DataContext is the setting item, so the command is taken from the
            // "Root" element's DataContext instead.
            saveButton.Bind(Button.CommandProperty, new Binding("DataContext.SaveCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope?>(nameScope)
            });
            // A path-less Binding passes the whole row item, telling the shared command which
            // setting to save.
            saveButton.Bind(Button.CommandParameterProperty, new Binding());

            var resetButton = new Button();
            grid.Children.Add(resetButton);
            Grid.SetColumn(resetButton, 3);
            resetButton.Classes.Add("outline");
            resetButton.Content = "Varsayılana dön";
            resetButton.Margin = new Thickness(6, 0, 0, 0);
            resetButton.VerticalAlignment = VerticalAlignment.Center;
            // The reset button appears only while IsOverridden is true.
            resetButton.Bind(Visual.IsVisibleProperty, new Binding("IsOverridden"));
            resetButton.Bind(Button.CommandProperty, new Binding("DataContext.ResetCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope?>(nameScope)
            });
            resetButton.Bind(Button.CommandParameterProperty, new Binding());

            return grid;
        }
    }
}
