/*
 * Builds a full-width, left-aligned button that shows the bound item's folder label and status on
 * one row and its path underneath. Clicking runs the DeleteCommand from the element named "Root"
 * and passes the bound item itself as the parameter. Text colours come from the "Admin.Text" and
 * "Admin.Muted" resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private Button BuildCurrentFolderButton()
    {
        // The brush's alpha byte is zero, so the button draws no visible fill.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6)
        };

        // The command comes from the element named "Root" because this button's DataContext is the
        // folder item; the binding finds "Root" in the button's name scope.
        button.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCommand") { ElementName = "Root" });
        // A Binding with no path binds to the DataContext itself, so the command receives the
        // whole folder item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 2 };
        button.Content = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(header);

        var folderLabel = new TextBlock();
        header.Children.Add(folderLabel);
        folderLabel.Bind(TextBlock.TextProperty, new Binding("CurrentFolderLabel"));
        folderLabel.FontWeight = FontWeight.SemiBold;
        // The resource observable updates the foreground whenever "Admin.Text" changes, not only
        // at build time.
        folderLabel.Bind(TextBlock.ForegroundProperty, folderLabel.GetResourceObservable("Admin.Text"));

        var folderStatus = new TextBlock();
        header.Children.Add(folderStatus);
        folderStatus.Bind(TextBlock.TextProperty, new Binding("CurrentFolderStatus"));
        folderStatus.FontSize = 11;
        folderStatus.Bind(TextBlock.ForegroundProperty, folderStatus.GetResourceObservable("Admin.Muted"));

        var pathLabel = new TextBlock();
        content.Children.Add(pathLabel);
        pathLabel.Bind(TextBlock.TextProperty, new Binding("CurrentPathLabel"));
        pathLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        // The width cap lets TextTrimming cut long paths with an ellipsis.
        pathLabel.MaxWidth = 420;
        pathLabel.Bind(TextBlock.ForegroundProperty, pathLabel.GetResourceObservable("Admin.Muted"));

        return button;
    }
}
