using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    private static Control BuildAssigneeChip()
    {
        // Builds one assignee chip; its data context is expected to supply IsSelected,
        // IsUnassigned, Initials and DisplayName.
        var chip = new Button();
        chip.Classes.Add("detail-assignee-chip");
        chip.BindClass("selected", new Binding("IsSelected"), null);
        chip.Margin = new Thickness(0, 0, 6, 6);
        // The command lives on the view's data context, not on the item, so it is reached through
        // the view among the chip's ancestors.
        chip.Bind(Button.CommandProperty, new Binding("DataContext.SetTaskAssigneeCommand") { RelativeSource = ViewAncestor });
        // An empty binding passes the item itself, so the assign command receives the assignee the
        // chip stands for.
        chip.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        chip.Content = content;

        // The placeholder and the initials badge share one 20x20 slot; the unassigned chip shows the
        // placeholder, every other chip its initials.
        var placeholder = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(ClickMoveTolerance)
        };
        placeholder.Bind(Border.BackgroundProperty, placeholder.GetResourceObservable("App.SurfaceMuted"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("IsUnassigned"));
        var placeholderIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Account,
            Width = 12,
            Height = 12
        };
        placeholder.Child = placeholderIcon;
        placeholderIcon.Bind(MaterialIcon.ForegroundProperty, placeholderIcon.GetResourceObservable("App.TextMuted"));
        placeholderIcon.HorizontalAlignment = HorizontalAlignment.Center;
        placeholderIcon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(placeholder);

        var initialsBadge = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(ClickMoveTolerance)
        };
        initialsBadge.Bind(Border.BackgroundProperty, initialsBadge.GetResourceObservable("App.AccentSoft"));
        initialsBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsUnassigned"));
        var initialsText = new TextBlock();
        initialsBadge.Child = initialsText;
        initialsText.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initialsText.FontSize = ClickMoveTolerance;
        initialsText.FontWeight = FontWeight.SemiBold;
        initialsText.Bind(TextBlock.ForegroundProperty, initialsText.GetResourceObservable("App.Accent"));
        initialsText.HorizontalAlignment = HorizontalAlignment.Center;
        initialsText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(initialsBadge);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.FontSize = 12;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(nameText);

        return chip;
    }

    private static Control BuildAttachmentRow()
    {
        // Builds one attachment row for an item exposing Name.
        var row = new DockPanel();

        var removeButton = new Button();
        // The dock must be set before the name is added: a DockPanel fills its remaining space
        // with the last child, so the file name takes whatever width the button leaves.
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("files-icon");
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAttachmentCommand") { RelativeSource = ViewAncestor });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(removeButton, "Eki kaldır");
        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 16,
            Height = 16
        };
        row.Children.Add(removeButton);

        var fileNameText = new TextBlock();
        fileNameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Long names are cut with an ellipsis instead of pushing the remove button out of view.
        fileNameText.TextTrimming = TextTrimming.CharacterEllipsis;
        fileNameText.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(fileNameText);

        return row;
    }
}
