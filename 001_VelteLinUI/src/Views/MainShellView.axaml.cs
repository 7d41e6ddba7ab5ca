/*
 * Builds, in code rather than markup, the templates for a department list: a stretched stack
 * panel, a spaced stack panel and a data template that produces one avatar button per item. The
 * data template ignores its arguments and calls CreateDepartmentButton, whose bindings all resolve
 * against each item's data context, so the item object must expose the bound names such as
 * ActivateCommand, Id, IsActive and the visibility flags.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class MainShellView : UserControl
{
    private static readonly FuncTemplate<Panel?> DepartmentListPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Template priority lets a value set locally on the realized panel still override this
        // alignment.
        panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Both lambda parameters are discarded, so every realized item gets a fresh button regardless
    /// of its data; the bindings inside pick up the item later through DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> DepartmentItemTemplate = new((_, _) => CreateDepartmentButton());

    private static readonly FuncTemplate<Panel?> SpacedListPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        return panel;
    });

    private static Control CreateDepartmentButton()
    {
        var button = new Button();
        button.Classes.Add("dept-avatar");
        button.Margin = new Thickness(0, 0, 0, 8);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Clicking runs the item's own ActivateCommand with the item's Id as the parameter.
        button.Bind(Button.CommandProperty, new Binding("ActivateCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Id"));
        button.Bind(ToolTip.TipProperty, new Binding("Name"));
        ToolTip.SetPlacement(button, PlacementMode.Right);

        var content = new Panel();
        button.Content = content;

        // The pill is added before the shape, so in the shared Panel it is drawn underneath the
        // avatar shape.
        var pill = new Border();
        content.Children.Add(pill);
        pill.Classes.Add("dept-pill");
        pill.BindClass("active", new Binding("IsActive"), null!);

        var shape = new Border();
        content.Children.Add(shape);
        shape.Classes.Add("dept-avatar-shape");
        shape.BindClass("active", new Binding("IsActive"), null!);
        shape.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        shape.HorizontalAlignment = HorizontalAlignment.Center;
        // Clipping keeps the UniformToFill logo, which may overflow, inside the shape's bounds.
        shape.ClipToBounds = true;

        var avatarPanel = new Panel();
        shape.Child = avatarPanel;

        // Image, icon and initials overlap in one panel; which of them show depends only on the
        // three visibility flags bound below.
        var image = new Image();
        avatarPanel.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("LogoImage"));
        image.Stretch = Stretch.UniformToFill;
        image.Bind(Visual.IsVisibleProperty, new Binding("HasLogoImage"));

        var icon = new MaterialIcon();
        avatarPanel.Children.Add(icon);
        icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
        icon.Classes.Add("dept-icon");
        icon.BindClass("active", new Binding("IsActive"), null!);
        icon.Width = 20;
        icon.Height = 20;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Bind(Visual.IsVisibleProperty, new Binding("ShowMaterialIcon"));

        var initials = new TextBlock();
        avatarPanel.Children.Add(initials);
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Classes.Add("dept-initials");
        initials.BindClass("active", new Binding("IsActive"), null!);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        initials.Bind(Visual.IsVisibleProperty, new Binding("ShowInitials"));

        return button;
    }
}
