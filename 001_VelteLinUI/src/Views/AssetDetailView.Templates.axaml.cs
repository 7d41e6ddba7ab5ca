/*
 * Builds, in code, the controls that show an asset's detail data: a horizontal panel for color
 * labels, a 28×28 swatch button per label, a tag row with a remove button, and text blocks bound
 * to DisplayName, Title and Description. The templates are static and shared, but each call
 * creates a fresh control tree whose bindings resolve against the item it displays. Commands come
 * from the DataContext of an element named Root, with the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class AssetDetailView : UserControl
{
    private static readonly ITemplate<Panel?> ColorLabelsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        });

    private static readonly IDataTemplate ColorLabelTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Width = 28;
            button.Height = 28;
            button.Padding = new Thickness(0);
            button.CornerRadius = new CornerRadius(6);
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
            // The border follows the "App.Border" resource through an observable, so it updates
            // whenever that resource's value changes.
            button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("App.Border"));
            button.BorderThickness = new Thickness(1);
            button.Bind(ToolTip.TipProperty, new Binding("Name"));
            // ElementName makes this path start at the element named Root, not at the item, so the
            // command is found on Root's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SetColorLabelCommand") { ElementName = "Root" });
            // An empty binding yields the current item, so the command receives the whole label
            // object.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        });

    private static readonly IDataTemplate TagTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new DockPanel();
            panel.Margin = new Thickness(0, 0, 0, 4);

            var removeButton = new Button();
            // The button is added before the text because DockPanel fills its remaining space with
            // the last child, so the name takes the width left of the docked button.
            panel.Children.Add(removeButton);
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("outline");
            removeButton.Content = "×";
            removeButton.Width = 32;
            removeButton.MinHeight = 28;
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveTagCommand") { ElementName = "Root" });
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var nameText = new TextBlock();
            panel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.VerticalAlignment = VerticalAlignment.Center;
            // The ellipsis shows because the text is limited to that remaining width.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.FontSize = 12;

            return panel;
        });

    private static readonly IDataTemplate DisplayNameTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        });

    private static readonly IDataTemplate TitleTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        });

    private static readonly IDataTemplate DescriptionTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Description"));
            return text;
        });
}
