/*
 * Builds, in code, the controls for the rows of the task board's quick-option flyouts and the
 * panel that holds board items. The list builder makes a row with a person's initials badge, or an
 * icon for the unassigned choice, plus a display name. The status builder makes a row that is
 * disabled when the choice is not allowed. Each row binds its command to a command on the view's
 * DataContext and passes its own item as the parameter. The only shared state is the static icon
 * kind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Every list row that is built reuses this icon kind, and it only appears in the unassigned
    /// choice's holder.
    /// </summary>
    private static readonly MaterialIconKind ListQuickOptionIcon = (MaterialIconKind)102;

    /// <summary>
    /// Each call returns a fresh row whose values all come from bindings against the option item,
    /// so one builder serves every item in the list.
    /// </summary>
    private Control BuildListQuickOptionTemplate()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("list-quick-option");
        // Styles can use the "selected" class, which tracks IsSelected, to mark the current
        // assignee.
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The view gives its own DataContext, where the command lives; a plain path would resolve
        // against the item and find nothing. The option sits in a flyout, outside the view's visual
        // tree, so the view is named as the source rather than looked up as an ancestor.
        button.Bind(Button.CommandProperty, RootBinding("AssignListTaskCommand"));
        // An empty binding passes the bound option item itself, so the command receives the choice
        // that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var badge = new Border
        {
            Width = 22d,
            Height = 22d,
            CornerRadius = new CornerRadius(11d)
        };
        BindResource(badge, Border.BackgroundProperty, "App.AccentSoft");
        // Only one of the badge and the icon holder shows: the initials for a person, the icon for
        // the unassigned choice.
        badge.Bind(Visual.IsVisibleProperty, new Binding("!IsUnassigned"));

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Initials"));
        badgeText.FontSize = ClickMoveTolerance;
        badgeText.FontWeight = FontWeight.SemiBold;
        BindResource(badgeText, TextBlock.ForegroundProperty, "App.Accent");
        badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        badgeText.VerticalAlignment = VerticalAlignment.Center;
        badge.Child = badgeText;

        var iconHolder = new Border
        {
            Width = 22d,
            Height = 22d,
            CornerRadius = new CornerRadius(11d)
        };
        BindResource(iconHolder, Border.BackgroundProperty, "App.SurfaceMuted");
        // This binds to IsUnassigned directly, the opposite of the badge's binding, so the two
        // swap places as the flag changes.
        iconHolder.Bind(Visual.IsVisibleProperty, new Binding("IsUnassigned"));

        var icon = new MaterialIcon
        {
            Kind = ListQuickOptionIcon,
            Width = 12d,
            Height = 12d
        };
        BindResource(icon, TemplatedControl.ForegroundProperty, "App.TextMuted");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        iconHolder.Child = icon;

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        label.FontSize = 12d;
        label.VerticalAlignment = VerticalAlignment.Center;
        BindResource(label, TextBlock.ForegroundProperty, "App.TextPrimary");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };
        // Both holders are added, but the hidden one takes no space in the StackPanel, so the
        // label lines up the same way for either case.
        content.Children.Add(badge);
        content.Children.Add(iconHolder);
        content.Children.Add(label);
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Status rows share the list rows' style class, so both flyouts look alike.
    /// </summary>
    private Control BuildQuickOptionTemplate()
    {
        var button = new Button();
        button.Classes.Add("list-quick-option");
        button.BindClass("selected", new Binding("IsActive"), null);
        // A blocked status stays in view but cannot be clicked, and the tooltip gives the reason
        // it is blocked.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsAllowed"));
        button.Bind(ToolTip.TipProperty, new Binding("BlockedReason"));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Bind(Button.CommandProperty, RootBinding("SetListTaskStatusCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 12d;
        button.Content = label;

        return button;
    }

    /// <summary>
    /// A Canvas places each item by its attached position instead of stacking the items, and each
    /// call returns a new panel.
    /// </summary>
    private static Panel BuildCanvasItemsPanel()
    {
        return new Canvas();
    }
}
