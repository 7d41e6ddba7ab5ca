/*
 * Builds one row of a department settings list in code. Each row is a bordered four-column grid
 * with a display name, a name with an optional sheet name beneath it, a range, and two outline
 * buttons. Text values bind to properties of the row's data context, and text colors follow theme
 * resources. Both buttons call commands on the data context of the element named "Root" and pass
 * the row's own data context as the parameter, so one command serves every row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    private partial class XamlClosure_52
    {
        public static object Build_33(IServiceProvider serviceProvider)
        {
            // The name scope the template is built in is kept so the buttons' ElementName bindings
            // can find "Root". If no scope is available, RootCommandBinding leaves the binding's
            // scope unset.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            // The caption size is looked up once here and reused for three text blocks.
            var captionSize = new StaticResourceExtension("Settings.CaptionSize").ProvideValue(serviceProvider);

            var border = new Border();
            border.Classes.Add("settings-row");

            // The columns are a fixed 120 px label, a star column for the name, a fixed 70 px
            // range and auto-sized buttons. For example, at 500 px wide with 150 px of buttons,
            // the name column gets 500 - 120 - 70 - 150 = 160 px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                },
                Margin = new Thickness(0, 3, 0, 3),
            };
            border.Child = grid;

            var displayNameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(displayNameText, 0);
            displayNameText.Bind(TextBlock.TextProperty, new Binding("RowDisplayName"));
            displayNameText.SetValue(TextBlock.FontSizeProperty, captionSize);
            BindForeground(displayNameText, "App.Shell.MutedForeground");
            grid.Children.Add(displayNameText);

            var namePanel = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            var nameText = new TextBlock { FontWeight = FontWeight.SemiBold };
            nameText.Bind(TextBlock.TextProperty, new Binding("RowName"));
            BindForeground(nameText, "App.Shell.Foreground");
            namePanel.Children.Add(nameText);

            var sheetNameText = new TextBlock();
            sheetNameText.Bind(TextBlock.TextProperty, new Binding("SheetName"));
            sheetNameText.SetValue(TextBlock.FontSizeProperty, captionSize);
            // When HasSheetName is false the sheet line is hidden, and the panel then holds only
            // the name line.
            sheetNameText.Bind(Visual.IsVisibleProperty, new Binding("HasSheetName"));
            BindForeground(sheetNameText, "App.Shell.MutedForeground");
            namePanel.Children.Add(sheetNameText);

            var rangeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(rangeText, 2);
            rangeText.Bind(TextBlock.TextProperty, new Binding("RowRange"));
            rangeText.SetValue(TextBlock.FontSizeProperty, captionSize);
            BindForeground(rangeText, "App.Shell.MutedForeground");
            grid.Children.Add(rangeText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            };
            Grid.SetColumn(buttonPanel, 3);
            grid.Children.Add(buttonPanel);

            var toggleButton = new Button { Content = "Aç/Kapa" };
            toggleButton.Classes.Add("outline");
            toggleButton.Bind(Button.CommandProperty, RootCommandBinding("DataContext.ToggleDepartmentCommand", nameScope));
            // An empty Binding yields the row's whole data context, which tells the command which
            // department was clicked.
            toggleButton.Bind(Button.CommandParameterProperty, new Binding());
            buttonPanel.Children.Add(toggleButton);

            var deleteButton = new Button { Content = "Sil" };
            deleteButton.Classes.Add("outline");
            deleteButton.Bind(Button.CommandProperty, RootCommandBinding("DataContext.DeleteDepartmentCommand", nameScope));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            buttonPanel.Children.Add(deleteButton);

            return border;
        }

        private static Binding RootCommandBinding(string path, INameScope? nameScope)
        {
            // Finding "Root" by element name lets a row button reach the owning view's data
            // context instead of the row's.
            var binding = new Binding(path) { ElementName = "Root" };
            if (nameScope != null)
            {
                // The scope is held through a weak reference, so the binding alone does not keep
                // it alive.
                binding.NameScope = new WeakReference<INameScope?>(nameScope);
            }
            return binding;
        }

        private static void BindForeground(TextBlock textBlock, string resourceKey)
        {
            // This observable of the resource, unlike a one-time lookup, delivers new values when
            // the resource changes, for example on a theme switch.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
        }
    }
}
