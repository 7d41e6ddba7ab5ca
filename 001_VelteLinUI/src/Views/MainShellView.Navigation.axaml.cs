/*
 * Builds the side-navigation tree in code for one group: a header row with a wide button that
 * activates the item and a small toggle that expands or collapses it, then an indented list of
 * child buttons. Every control binds by path to its inherited data context, read as a
 * ShellNavItemViewModel. BuildNavGroup hands BuildNavChildrenPanel and BuildNavChildItem to the
 * child list as its panel and item templates, so each child becomes a plain button with no toggle
 * or list of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class MainShellView : UserControl
{
    /// <summary>
    /// Bindings resolve against the inherited data context rather than the item argument, so the
    /// method only works as a data template or under a context with these properties.
    /// </summary>
    private static Control BuildNavGroup(ShellNavItemViewModel item, INameScope scope)
    {
        var root = new StackPanel { Spacing = 2 };

        // Column "*" gives the nav button all remaining width, while "Auto" sizes the second
        // column to the toggle's fixed 24 px.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        root.Children.Add(header);

        var navButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(navButton, 0);
        navButton.Classes.Add("shell-nav");
        navButton.Classes.Add("shell-page-tab");
        // BindClass adds the "active" style class while IsActive is true and removes it when
        // false, so styles keyed on it can highlight the current page.
        navButton.BindClass("active", new Binding("IsActive"), null);
        navButton.Bind(Button.CommandProperty, new Binding("ActivateCommand"));
        header.Children.Add(navButton);

        var navContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        navButton.Content = navContent;

        var icon = new MaterialIcon { Width = 16, Height = 16 };
        icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
        navContent.Children.Add(icon);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        navContent.Children.Add(title);

        var toggleButton = new Button
        {
            Padding = new Thickness(4),
            Width = 24,
            Height = 24,
        };
        Grid.SetColumn(toggleButton, 1);
        toggleButton.Classes.Add("shell-nav");
        // When HasChildren is false the toggle is hidden and the header holds only the nav button.
        toggleButton.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
        ToolTip.SetTip(toggleButton, "Expand or collapse");
        header.Children.Add(toggleButton);

        // Both chevrons share one panel, and the IsExpanded and "!IsExpanded" bindings keep
        // exactly one of them visible.
        var chevrons = new Panel { Width = 14, Height = 14 };
        toggleButton.Content = chevrons;

        var expandedIcon = new MaterialIcon { Width = 14, Height = 14, Kind = MaterialIconKind.ChevronDown };
        expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevrons.Children.Add(expandedIcon);

        var collapsedIcon = new MaterialIcon { Width = 14, Height = 14, Kind = MaterialIconKind.ChevronRight };
        collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        chevrons.Children.Add(collapsedIcon);

        // The 14 px left margin indents children under the header, and the IsExpanded binding
        // hides the list together with the down chevron.
        var children = new ItemsControl { Margin = new Thickness(14, 0, 0, 0) };
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        children.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        children.ItemsPanel = new FuncTemplate<Panel>(BuildNavChildrenPanel);
        children.ItemTemplate = new FuncDataTemplate<ShellNavItemViewModel>(BuildNavChildItem);
        root.Children.Add(children);

        return root;
    }

    private static Panel BuildNavChildrenPanel() => new StackPanel { Spacing = 2 };

    /// <summary>
    /// A child row gets the same activate command and "active" class but a smaller 14 px icon, no
    /// "shell-page-tab" class and no Children list, so nesting stops at one level.
    /// </summary>
    private static Control BuildNavChildItem(ShellNavItemViewModel item, INameScope scope)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("shell-nav");
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(Button.CommandProperty, new Binding("ActivateCommand"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = new MaterialIcon { Width = 14, Height = 14 };
        icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
        content.Children.Add(icon);
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(title);
        button.Content = content;
        return button;
    }
}
