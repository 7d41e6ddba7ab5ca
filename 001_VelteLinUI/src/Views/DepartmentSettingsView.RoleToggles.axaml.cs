/*
 * Builds the department settings role controls in code: a cascading check box, a captioned row
 * holding a wrapping list of role check boxes, and the per-role check box used as that list's item
 * template. Each builder returns an unattached control, and its named bindings resolve against
 * whatever data context the control later receives. The row's item template calls BuildRoleToggle
 * once for each RoleControlOption in "Roles". Font sizes are read from "Settings.CaptionSize"
 * once, at build time, while foreground brushes follow resource changes through observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

/// <summary>
/// Per-department settings view. Renders cascading role toggles via
/// <see cref="RoleControlOption"/> view-model items.
/// </summary>
public partial class DepartmentSettingsView : UserControl
{
    /// <summary>
    /// Check box for a setting whose state may cascade from a parent setting.
    /// </summary>
    private Control BuildCascadingToggle()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Effect"));
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        checkBox.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
        checkBox.Bind(Layoutable.MarginProperty, new Binding("IndentMargin"));
        // The left padding of 8 separates the box glyph from the stacked texts.
        checkBox.Padding = new Thickness(8, 0, 0, 0);

        var panel = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 3, 0, 3),
        };
        checkBox.Content = panel;

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("App.Shell.Foreground"));
        panel.Children.Add(title);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // If the resource is missing or not a double, the description keeps its default font size,
        // and later resource changes are not picked up.
        if (this.TryFindResource("Settings.CaptionSize", out var descriptionSize) && descriptionSize is double descriptionFontSize)
        {
            description.FontSize = descriptionFontSize;
        }
        description.TextWrapping = TextWrapping.Wrap;
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("App.Shell.MutedForeground"));
        panel.Children.Add(description);

        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("InheritedNote"));
        // This size is fixed at 10, not taken from the caption-size resource.
        note.FontSize = 10;
        // The note is shown only while IsInherited is true.
        note.Bind(Visual.IsVisibleProperty, new Binding("IsInherited"));
        note.Opacity = 0.75;
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("App.Shell.MutedForeground"));
        panel.Children.Add(note);

        return checkBox;
    }

    /// <summary>
    /// Settings row with a caption and a wrapping list of role toggles.
    /// </summary>
    private Control BuildRoleGroupRow()
    {
        var row = new Border();
        row.Classes.Add("settings-row");

        var panel = new StackPanel { Spacing = 8 };
        row.Child = panel;

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Title"));
        if (this.TryFindResource("Settings.CaptionSize", out var captionSize) && captionSize is double captionFontSize)
        {
            caption.FontSize = captionFontSize;
        }
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("App.Shell.MutedForeground"));
        panel.Children.Add(caption);

        var roles = new ItemsControl();
        roles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Roles"));
        // WrapPanel places role toggles side by side and wraps them to a new line when the width
        // runs out.
        roles.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());
        // The factory ignores its arguments, so each RoleControlOption gets a fresh check box
        // whose bindings resolve against that item.
        roles.ItemTemplate = new FuncDataTemplate<RoleControlOption>((_, _) => BuildRoleToggle());
        panel.Children.Add(roles);

        return row;
    }

    private static Control BuildRoleToggle()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The right margin of 14 keeps neighbouring toggles apart within the wrap panel.
        checkBox.Margin = new Thickness(0, 0, 14, 0);
        return checkBox;
    }
}
