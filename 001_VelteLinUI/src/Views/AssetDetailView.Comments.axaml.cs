/*
 * Builds the comment cards and attachment buttons of the asset detail view in code rather than
 * markup. Each card's bindings read from a comment item used as the data context, and a card
 * places one attachment button per item in that comment's Attachments. Colours come through
 * BindResource, so they follow the application's resource dictionaries. Both buttons take their
 * commands from the enclosing AssetDetailView's DataContext and pass their own item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.Core.Models;

namespace VelteLin.UI.Views;

public partial class AssetDetailView : UserControl
{
    /// <summary>
    /// Returns a new, unbound tree on each call. Its bindings expect a data context with
    /// AuthorName, HasLinkedTask, Content, Attachments and HasAttachments.
    /// </summary>
    private static Control BuildCommentCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1)
        };
        // Resource bindings, not fixed brushes, so the card repaints when the resource behind a
        // key changes.
        BindResource(card, Border.BackgroundProperty, "App.SurfaceMuted");
        BindResource(card, Border.BorderBrushProperty, "App.Border");

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(header);

        var author = new TextBlock { FontWeight = FontWeight.SemiBold };
        author.Bind(TextBlock.TextProperty, new Binding("AuthorName"));
        BindResource(author, TextBlock.ForegroundProperty, "App.TextPrimary");
        header.Children.Add(author);

        var taskTag = new TextBlock
        {
            Text = "task",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(taskTag, TextBlock.ForegroundProperty, "App.Accent");
        // The tag and the open-task button share this flag, so both show or hide together.
        taskTag.Bind(Visual.IsVisibleProperty, new Binding("HasLinkedTask"));
        header.Children.Add(taskTag);

        // A comment made with a task opens that task's board.
        var openTask = new Button { Content = "Görevi aç", FontSize = 11, Padding = new Thickness(6, 0), MinHeight = 22 };
        openTask.Classes.Add("outline");
        // As with the attachment button, the command is read from the ancestor view's DataContext,
        // and the empty Binding on the next line sends the comment item itself.
        openTask.Bind(Button.CommandProperty, new Binding("DataContext.OpenLinkedTaskCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AssetDetailView) } });
        openTask.Bind(Button.CommandParameterProperty, new Binding());
        openTask.Bind(Visual.IsVisibleProperty, new Binding("HasLinkedTask"));
        header.Children.Add(openTask);

        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.TextProperty, new Binding("Content"));
        BindResource(body, TextBlock.ForegroundProperty, "App.TextPrimary");
        content.Children.Add(body);

        var attachments = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<VideoCommentAttachment>((_, _) => BuildAttachmentButton())
        };
        attachments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Attachments"));
        // Hides the whole list when the comment reports no attachments.
        attachments.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        content.Children.Add(attachments);

        return card;
    }

    private static Control BuildAttachmentButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(8, 4),
            MinHeight = 28
        };
        button.Classes.Add("outline");
        // The ItemTemplate's data context is the attachment, so the command is read from the
        // enclosing AssetDetailView, whose DataContext is the screen's view model (a template's
        // controls have no name scope to find "Root" by); otherwise the lookup would run against
        // the attachment.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenAttachmentCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AssetDetailView) } });
        // An empty-path Binding yields the current data context, so the command receives the
        // attachment item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var label = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240
        };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        button.Content = label;

        return button;
    }

    private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
    {
        // Binds the property to the observable of the keyed resource. The observable looks the key
        // up from this element's position in the tree.
        element.Bind(property, element.GetResourceObservable(key));
    }
}
