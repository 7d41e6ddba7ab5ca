/*
 * Builds the data template and panel template that show revision chips on the task board, with
 * each chip's controls created in code. Each chip reads its state from the revision item it is
 * bound to. It sends its commands to the view's own DataContext, passing that item as the
 * parameter. Every call of the template factory builds a fresh control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    // Revizyon çipi: kilit düğmesi ve revizyonu seçen etiket düğmesi.
    internal static readonly IDataTemplate RevisionChipTemplate =
        new FuncDataTemplate<object>((_, _) => BuildRevisionChip());

    /// <summary>
    /// The panel is a plain StackPanel, so chips stack vertically by Avalonia's default
    /// orientation.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> RevisionChipPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel());

    private static Control BuildRevisionChip()
    {
        var chip = new Border { Margin = new Thickness(0, 0, 8, 8) };
        chip.Classes.Add("revision-chip");
        // The selected class is present only while IsActive is true, which lets styles highlight
        // the active revision.
        chip.BindClass("selected", new Binding("IsActive"), null);

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        chip.Child = stack;

        var lockButton = new Button { Width = ScrollCancelThreshold, Height = ScrollCancelThreshold };
        stack.Children.Add(lockButton);
        lockButton.Classes.Add("chat-format");
        // The view, found as an ancestor, gives the DataContext, because the chip's own DataContext is
        // the revision item; the item itself goes as CommandParameter.
        lockButton.Bind(Button.CommandProperty,
            new Binding("DataContext.ToggleRevisionVideoLockCommand") { RelativeSource = ViewAncestor });
        // An empty path binds the parameter to the revision item itself, so the command knows
        // which revision to lock or unlock.
        lockButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(lockButton, "Kilitle / aç");

        var iconPanel = new Panel();
        lockButton.Content = iconPanel;

        var lockedIcon = new MaterialIcon { Kind = MaterialIconKind.Lock, Width = 14, Height = 14 };
        iconPanel.Children.Add(lockedIcon);
        lockedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));

        var unlockedIcon = new MaterialIcon { Kind = MaterialIconKind.LockOpenVariant, Width = 14, Height = 14 };
        iconPanel.Children.Add(unlockedIcon);
        // The ! prefix negates IsLocked, so exactly one of the two icons in the shared panel is
        // visible at a time.
        unlockedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsLocked"));

        var selectButton = new Button { Padding = new Thickness(4, 2, 4, 2) };
        stack.Children.Add(selectButton);
        selectButton.Classes.Add("revision-chip-btn");
        selectButton.Bind(Button.CommandProperty,
            new Binding("DataContext.ActivateRevisionVideoCommand") { RelativeSource = ViewAncestor });
        selectButton.Bind(Button.CommandParameterProperty, new Binding());
        // While CanActivate is false the button is disabled, so this chip cannot invoke the
        // activate command.
        selectButton.Bind(InputElement.IsEnabledProperty, new Binding("CanActivate"));

        // Long labels are cut at 240 pixels with an ellipsis instead of widening the chip.
        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        selectButton.Content = label;

        return chip;
    }
}
