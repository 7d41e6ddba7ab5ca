/*
 * Builds, in code rather than markup, the controls for the admin view's user list: a four-column
 * row per user, an admin toggle, and a wrapping panel of option check boxes. Each factory returns
 * a fresh control whose bindings resolve against whatever DataContext it ends up with, so one
 * factory can serve every item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private static Control CreateUserRow()
    {
        // The row places its cells with Grid column indices 0 to 3: identity, roles, state, then
        // storage.
        var columns = new AdminUserColumns();
        columns.Classes.Add("admin-user-columns");

        var identity = new StackPanel { Spacing = 2.0 };
        columns.Children.Add(identity);
        Grid.SetColumn(identity, 0);

        var nameText = new TextBlock();
        identity.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.FontWeight = FontWeight.SemiBold;
        // A resource observable rather than a one-time lookup, so the brush follows later changes
        // to the resource.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Admin.Text"));

        var contactText = new TextBlock();
        identity.Children.Add(contactText);
        contactText.Bind(TextBlock.TextProperty, new Binding("Email"));
        contactText.FontSize = 12.0;
        contactText.Bind(TextBlock.ForegroundProperty, contactText.GetResourceObservable("Admin.Muted"));

        var roleText = new TextBlock();
        columns.Children.Add(roleText);
        Grid.SetColumn(roleText, 1);
        roleText.Bind(TextBlock.TextProperty, new Binding("RolesLabel"));
        roleText.VerticalAlignment = VerticalAlignment.Center;
        roleText.Bind(TextBlock.ForegroundProperty, roleText.GetResourceObservable("Admin.Muted"));

        var stateText = new TextBlock();
        columns.Children.Add(stateText);
        Grid.SetColumn(stateText, 2);
        stateText.Classes.Add("admin-user-state");
        // The "active" style class is added while IsActive is true and removed when it turns
        // false, letting styles colour the state.
        stateText.BindClass("active", new Binding("IsActive"), null!);
        stateText.Bind(TextBlock.TextProperty, new Binding("ActiveLabel"));
        stateText.VerticalAlignment = VerticalAlignment.Center;

        var lastSeenText = new TextBlock();
        columns.Children.Add(lastSeenText);
        Grid.SetColumn(lastSeenText, 3);
        lastSeenText.Bind(TextBlock.TextProperty, new Binding("StorageLabel"));
        lastSeenText.VerticalAlignment = VerticalAlignment.Center;
        lastSeenText.Bind(TextBlock.ForegroundProperty, lastSeenText.GetResourceObservable("Admin.Muted"));

        return columns;
    }

    private static Control CreateAdminToggle()
    {
        var checkBox = new CheckBox { Content = "Admin yap" };
        // Hidden rather than disabled for rows where IsSystemAdmin is false.
        checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsSystemAdmin"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        // The "!" negates the value: the nearest ancestor UserControl's DataContext supplies
        // IsBusy, so the toggle is disabled while that view model is busy.
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("!DataContext.IsBusy")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        return checkBox;
    }

    private static Panel CreateOptionsPanel()
    {
        // Horizontal wrapping lets option check boxes flow onto new lines when the width runs out.
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static Control CreateOptionCheckBox()
    {
        // The right and bottom margins space the boxes apart within the wrap panel.
        var checkBox = new CheckBox { Margin = new Thickness(0.0, 0.0, 12.0, 6.0) };
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        return checkBox;
    }
}
