/*
 * Builds in code the control tree for one task comment: avatar, author name, text, attachments and
 * timestamp, all bound to the comment item set as the entry's data context. Attachments come from
 * two bound lists, with MediaAttachments shown as preview cards and OtherAttachments as plain name
 * buttons. Both kinds of button send their attachment to OpenCommentAttachmentCommand, which is
 * looked up on an ancestor's data context through ViewAncestor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView
{
    private Control BuildCommentEntry()
    {
        // The avatar takes the Author object as its own data context, so bindings inside
        // UserAvatar resolve against the author rather than the comment item.
        var avatar = new UserAvatar
        {
            [!StyledElement.DataContextProperty] = new Binding("Author"),
            Width = 36,
            Height = 36,
            ShowPresenceRing = true,
            VerticalAlignment = VerticalAlignment.Top,
        };

        var author = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Author.DisplayName"),
            FontWeight = FontWeight.SemiBold,
        };

        var body = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Comment.Content"),
            TextWrapping = TextWrapping.Wrap,
        };

        // The template ignores both of its arguments; the generated button relies on the data
        // context the ItemsControl gives each container, here a TaskCommentAttachmentPreview.
        var previews = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("MediaAttachments"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<TaskCommentAttachmentPreview>((_, _) => BuildAttachmentPreviewButton()),
        };

        var attachments = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("OtherAttachments"),
            ItemTemplate = new FuncDataTemplate<TaskCommentAttachment>((_, _) => BuildCommentAttachment()),
        };

        var hint = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Comment.CreatedAtText"),
            Classes = { "task-detail-hint" },
        };

        var details = new StackPanel
        {
            Spacing = 4,
            Children = { author, body, previews, attachments, hint },
        };
        // Details go into the star column; the avatar stays in the default column 0, which is 40
        // wide and holds the 36-wide avatar.
        Grid.SetColumn(details, 1);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
            ColumnSpacing = ClickMoveTolerance,
            Children = { avatar, details },
        };

        return new Border
        {
            Classes = { "board-attach" },
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid,
        };
    }

    private Control BuildAttachmentPreviewButton()
    {
        // The command is bound through the ancestor's DataContext because this button's own data
        // context is the preview item; the parameter is the Attachment inside that item, not the
        // preview itself.
        return new Button
        {
            Classes = { "outline" },
            Width = 220,
            MaxWidth = 220,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(8),
            [!Button.CommandProperty] = new Binding("DataContext.OpenCommentAttachmentCommand") { RelativeSource = ViewAncestor },
            [!Button.CommandParameterProperty] = new Binding("Attachment"),
            [!ToolTip.TipProperty] = new Binding("Attachment.Name"),
            Content = new FilePreviewCard
            {
                [!StyledElement.DataContextProperty] = new Binding("Preview"),
            },
        };
    }

    /// <summary>A comment attachment that has no preview: its name, opening the file.</summary>
    private Control BuildCommentAttachment()
    {
        // Here the item is the attachment itself, so the empty Binding passes the whole data
        // context as the command parameter.
        return new Button
        {
            Classes = { "outline" },
            Margin = new Thickness(0, 0, 0, 4),
            [!Button.CommandProperty] = new Binding("DataContext.OpenCommentAttachmentCommand") { RelativeSource = ViewAncestor },
            [!Button.CommandParameterProperty] = new Binding(),
            [!ContentControl.ContentProperty] = new Binding("Name"),
        };
    }
}
