/*
 * Builds, in code, the controls for two kinds of shell navigation item: a horizontal page tab and
 * a department avatar button, plus the horizontal panel that lays out the tabs. Each control gets
 * its data through bindings by property name, so it only fills in once its DataContext is an item
 * exposing names such as IsActive, SelectCommand, Title, Icon, Key, Logo and Initials. IsActive
 * bindings toggle an "active" style class so styles can highlight the selected item. The methods
 * are static and return new controls with no shared state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class MainShellView : UserControl
{
    private static Button BuildPageTab()
    {
        var tab = new Button();
        tab.Classes.Add("shell-nav");
        tab.Classes.Add("shell-page-tab");
        // The "active" class follows IsActive, so shell styles can mark the selected tab without
        // code here.
        tab.BindClass("active", new Binding("IsActive"), null);
        tab.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        tab.HorizontalAlignment = HorizontalAlignment.Stretch;
        tab.HorizontalContentAlignment = HorizontalAlignment.Left;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };
        tab.Content = content;

        var icon = new MaterialIcon();
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        icon.Width = 15d;
        icon.Height = 15d;
        content.Children.Add(icon);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Long titles are cut with an ellipsis instead of widening the tab.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(title);

        return tab;
    }

    private static StackPanel BuildPageTabsPanel()
    {
        var panel = new StackPanel();
        // Orientation and spacing are set at Template priority rather than as local values, so a
        // local value set later can still override them.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    private static Button BuildDepartmentAvatar()
    {
        var button = new Button();
        button.Classes.Add("dept-avatar");
        button.MinHeight = 44d;
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        // The item's Key is passed to SelectCommand as its parameter, while the page tab binds the
        // command with no parameter.
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));
        button.Bind(ToolTip.TipProperty, new Binding("Name"));

        var shape = new Border();
        shape.Classes.Add("dept-avatar-shape");
        shape.Classes.Add("small");
        shape.BindClass("active", new Binding("IsActive"), null);
        shape.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        // Clipping keeps the UniformToFill logo inside the border's shape.
        shape.ClipToBounds = true;
        button.Content = shape;

        // A plain Panel stacks the logo, icon and initials in one cell, and the HasLogo, ShowIcon
        // and ShowInitials bindings decide which of them are shown.
        var layers = new Panel();
        shape.Child = layers;

        var logo = new Image();
        logo.Bind(Image.SourceProperty, new Binding("Logo"));
        logo.Stretch = Stretch.UniformToFill;
        logo.Bind(Visual.IsVisibleProperty, new Binding("HasLogo"));
        layers.Children.Add(logo);

        var icon = new MaterialIcon();
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        icon.Classes.Add("dept-icon");
        icon.BindClass("active", new Binding("IsActive"), null);
        icon.Width = 18d;
        icon.Height = 18d;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Bind(Visual.IsVisibleProperty, new Binding("ShowIcon"));
        layers.Children.Add(icon);

        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Classes.Add("dept-initials");
        initials.BindClass("active", new Binding("IsActive"), null);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        initials.Bind(Visual.IsVisibleProperty, new Binding("ShowInitials"));
        layers.Children.Add(initials);

        return button;
    }
}
