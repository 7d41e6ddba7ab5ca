/*
 * Builds, in code, the control tree that shows one chat message inside ChatView. BuildMessageItem
 * stacks a date divider over the message. The message is a two-column grid: an avatar column, a
 * content column, and a toolbar laid across both. The content column pulls in attachments, action
 * chips and a receipt row. Almost every element takes its text and visibility from bindings on the
 * message item, which is the DataContext. Commands come through ViewModelBinding, which reads them
 * from the ChatView's own DataContext and passes the message as the parameter; reaction chips use
 * a Click handler that needs a ChatViewModel there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Builds the visual for one chat message item, with its data context being the message item.
    /// The order is also the vertical order: the date divider, then the message. The divider hides
    /// itself through its own binding, so a message that is not the first of its day shows only
    /// the message. (The meeting decision card of BuildDecision has no decisions to show here:
    /// ChatViewModel holds none.)
    /// </summary>
    private Control BuildMessageItem()
    {
        var root = new StackPanel { Spacing = 0 };
        root.Children.Add(BuildDateSeparator());
        root.Children.Add(BuildMessage());
        return root;
    }

    private static Control BuildDateSeparator()
    {
        // The "*,Auto,*" columns size the label to its text and split the rest evenly between the
        // two rules, so the label stays centred. Example: a 400-wide item minus the 8+8 margins
        // leaves 384; a label 84 wide leaves 150 for each star column, and the 12 margins on the
        // rules keep them clear of the text.
        var grid = new Grid
        {
            Margin = new Thickness(8, 26, 8, 18),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("ShowDateHeader"),
        };
        // A 1-pixel-high border, centred vertically, draws the left rule; its colour is a dynamic
        // resource, so it follows theme changes without rebuilding the item.
        grid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            Height = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("App.Border"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        grid.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("DateHeaderLabel"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Chat.Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        grid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 2,
            Height = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("App.Border"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        });
        return grid;
    }

    private Control BuildMessage()
    {
        // BindClass adds or removes each style class as its bound flag changes, so styles keyed on
        // has-replies, thread-open or continuation restyle the message without rebuilding it.
        var message = new Border { Classes = { "chat-message" } };
        message.BindClass("has-replies", new Binding("HasReplies"), null);
        message.BindClass("thread-open", new Binding("IsThreadOpen"), null);
        message.BindClass("continuation", new Binding("IsContinuation"), null);

        // Column 0 is a fixed 60 and column 1 takes the rest. The three children set no Grid.Row,
        // so all of them sit in the first row.
        var grid = new Grid
        {
            Classes = { "chat-message-grid" },
            ColumnDefinitions = new ColumnDefinitions("60,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        grid.Children.Add(BuildAvatarColumn());
        grid.Children.Add(BuildContentColumn());
        // Added last, so in the shared cell it draws above the avatar and content columns.
        grid.Children.Add(BuildFloatingTools());
        message.Child = grid;
        return message;
    }

    private static Control BuildAvatarColumn()
    {
        // Width 44 plus the right margin of 16 adds up to exactly the 60 of the grid's first
        // column, so the avatar never squeezes the content column.
        var column = new Panel
        {
            [Grid.ColumnProperty] = 0,
            Width = 44,
            Margin = new Thickness(0, 0, 16, 0),
        };

        // The two children overlap in one Panel. The bound HasSender and its negation mean exactly
        // one shows: the avatar control for a known sender, or the initial letter otherwise.
        var avatarInner = new Panel();
        avatarInner.Children.Add(new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasSender"),
            Children =
            {
                new UserAvatar { [!DataContextProperty] = new Binding("Sender") },
            },
        });
        avatarInner.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SenderInitial"),
            [!Visual.IsVisibleProperty] = new Binding("!HasSender"),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // CornerRadius 22 is half of the 44 size, which makes the border a circle. It shows only
        // for messages that carry the sender header. HoverFlyout.Enabled is bound to HasSender, so
        // a message with no sender object gets no card.
        column.Children.Add(new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("App.Accent"),
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("ShowSenderHeader"),
            [!HoverFlyout.EnabledProperty] = new Binding("HasSender"),
            [FlyoutBase.AttachedFlyoutProperty] = SenderCardFlyout(PlacementMode.Right),
            Child = avatarInner,
        });

        // The 7-pixel presence dot shares the column with the avatar and is bound to
        // IsContinuation. The Fill path goes through Sender, so the dot takes the sender's
        // presence brush.
        column.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            [!Shape.FillProperty] = new Binding("Sender.PresenceBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsContinuation"),
        });
        return column;
    }

    private Control BuildContentColumn()
    {
        var column = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 6,
        };

        // The whole header row follows ShowSenderHeader, the same flag as the avatar circle, so
        // header and avatar appear and vanish together.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("ShowSenderHeader"),
        };
        header.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            [!Shape.FillProperty] = new Binding("Sender.PresenceBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The name gets its own flyout built by a separate SenderCardFlyout call, placed below the
        // name rather than to the right as for the avatar.
        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SenderName"),
            Classes = { "chat-sender" },
            FontWeight = FontWeight.SemiBold,
            [!HoverFlyout.EnabledProperty] = new Binding("HasSender"),
            [FlyoutBase.AttachedFlyoutProperty] = SenderCardFlyout(PlacementMode.Bottom),
        });
        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TimeOnlyDisplay"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.TextMuted"),
        });
        // Shown only when the message has a file, as a marker in the header next to the time.
        header.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)2917,
            Width = 14,
            Height = 14,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("App.TextMuted"),
            [!Visual.IsVisibleProperty] = new Binding("HasFile"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        column.Children.Add(header);

        // FontSize is bound with this view as Source, so setting ChatView.FontSize rescales every
        // message body at once. The text is hidden when ShowContentText is false.
        column.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Content"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.FontSizeProperty] = new Binding(nameof(FontSize)) { Source = this },
            Classes = { "message-body" },
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.TextPrimary"),
            [!Visual.IsVisibleProperty] = new Binding("ShowContentText"),
        });

        // A meeting decision recorded from this message (AnnotateMessageCommand) shows under it.
        var annotation = new StackPanel { Spacing = 2, [!Visual.IsVisibleProperty] = new Binding("HasAnnotation") };
        // The caption and the decision text below it show only as a pair, because the parent panel
        // carries the HasAnnotation binding.
        annotation.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AnnotationCaption"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.TextMuted"),
        });
        annotation.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AnnotationText"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.Accent"),
        });
        column.Children.Add(annotation);

        column.Children.Add(BuildAttachments());

        // A single text line gives all reactions at once through ReactionsLabel. The reaction
        // chips in BuildMessageActions are the controls that change them.
        column.Children.Add(new Border
        {
            Classes = { "chat-reactions" },
            [!Visual.IsVisibleProperty] = new Binding("HasReactions"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ReactionsLabel"),
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.Accent"),
            },
        });

        var threadLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        threadLabel.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)3372,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });
        threadLabel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ThreadIndicatorLabel"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        });
        // CommandParameter is an empty Binding, which yields the message item itself, so
        // OpenThreadCommand learns which message's thread to open. The command itself comes from
        // the chat view model through ViewModelBinding.
        column.Children.Add(new Button
        {
            Classes = { "chat-thread" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("ShowThreadIndicator"),
            [!Button.CommandProperty] = ViewModelBinding("OpenThreadCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = threadLabel,
        });

        // Actions and receipts come last, so they sit under the body, attachments, reactions and
        // thread link.
        column.Children.Add(BuildMessageActions());
        column.Children.Add(BuildReceiptRow());
        return column;
    }

    private Control BuildAttachments()
    {
        // When HasFile is false the whole stack is hidden, whatever the inner flags say. The inner
        // flags then choose among the sticker, the media preview, the generic file card and the
        // chips.
        var attachments = new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("HasFile"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        // The fixed 160 by 160 box keeps the sticker's place the same while the thumbnail is
        // missing, when only the centred placeholder icon shows.
        var stickerPanel = new Panel { Width = 160, Height = 160 };
        stickerPanel.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            CornerRadius = new CornerRadius(8),
        });
        stickerPanel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("HasThumbnail"),
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Thumbnail"),
                Stretch = Stretch.Uniform,
                Width = 160,
                Height = 160,
            },
        });
        stickerPanel.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)6390,
            Width = 36,
            Height = 36,
            Foreground = new ImmutableSolidColorBrush(0xFF9CA3AF),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!HasThumbnail"),
        });
        // A sticker opens the same preview command as other media and passes the message item as
        // the parameter.
        attachments.Children.Add(new Button
        {
            Classes = { "chat-media-preview" },
            [!Visual.IsVisibleProperty] = new Binding("IsSticker"),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Button.CommandProperty] = ViewModelBinding("OpenMessageMediaPreviewCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Sticker",
            Content = stickerPanel,
        });

        // MaxWidth 480 caps the preview on wide windows, while Stretch lets it shrink on narrow
        // ones. The height stays fixed at 200.
        var mediaPanel = new Panel
        {
            MaxWidth = 480,
            Height = 200,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        mediaPanel.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF111827),
            CornerRadius = new CornerRadius(12),
        });
        // UniformToFill fills the whole 200-high box and crops the overflow. ClipToBounds keeps
        // the cropped image inside the border.
        mediaPanel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("HasThumbnail"),
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Thumbnail"),
                Stretch = Stretch.UniformToFill,
                MaxWidth = 480,
                Height = 200,
            },
        });
        // With no thumbnail this shows a kind-specific icon chosen by IsImageAttachment or
        // IsVideoAttachment, plus the file name. Names longer than 240 are cut with an ellipsis.
        var placeholder = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("!HasThumbnail"),
        };
        placeholder.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)3949,
            Width = 28,
            Height = 28,
            Foreground = new ImmutableSolidColorBrush(0xFF9CA3AF),
            [!Visual.IsVisibleProperty] = new Binding("IsImageAttachment"),
        });
        placeholder.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)5326,
            Width = 36,
            Height = 36,
            Foreground = new ImmutableSolidColorBrush(0xFFE5E7EB),
            [!Visual.IsVisibleProperty] = new Binding("IsVideoAttachment"),
        });
        placeholder.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FileDisplayName"),
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFD1D5DB),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
            TextAlignment = TextAlignment.Center,
        });
        mediaPanel.Children.Add(placeholder);

        var badgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        badgeContent.Children.Add(new MaterialIcon
        {
            Kind = (MaterialIconKind)5315,
            Width = 12,
            Height = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        });
        badgeContent.Children.Add(new TextBlock
        {
            Text = "Video",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The video badge sits bottom-left, 10 pixels in from both edges, and is bound to
        // IsVideoAttachment, so it shows over a thumbnail as well as over the placeholder.
        mediaPanel.Children.Add(new Border
        {
            Classes = { "chat-media-video-badge" },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 0, 10),
            [!Visual.IsVisibleProperty] = new Binding("IsVideoAttachment"),
            Child = badgeContent,
        });
        // This stretches its content, so mediaPanel fills the row up to its MaxWidth of 480.
        attachments.Children.Add(new Button
        {
            Classes = { "chat-media-preview" },
            [!Visual.IsVisibleProperty] = new Binding("ShowMediaPreview"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            [!Button.CommandProperty] = ViewModelBinding("OpenMessageMediaPreviewCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Büyütmek için tıkla",
            Content = mediaPanel,
        });

        // Auto,*,Auto gives the icon and download chip their natural widths. The name column takes
        // the rest and trims long names with an ellipsis.
        var fileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        fileGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("App.AccentSoft"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new MaterialIcon
            {
                Kind = (MaterialIconKind)2917,
                Width = 18,
                Height = 18,
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("App.Accent"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var fileInfo = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        fileInfo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FileDisplayName"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("App.TextPrimary"),
        });
        fileInfo.Children.Add(new TextBlock
        {
            Text = "Shared file",
            FontSize = 11,
            Opacity = 0.55,
        });
        fileGrid.Children.Add(fileInfo);
        // Passes null as the font size, so this label keeps the chip's inherited size. The
        // download chip under a media preview passes 12.
        fileGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "chat-chip" },
            Margin = new Thickness(8, 0, 0, 0),
            [!Button.CommandProperty] = ViewModelBinding("DownloadMessageFileCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Download",
            Content = IconLabel((MaterialIconKind)2521, "İndir", null),
        });
        // Bound to ShowGenericFileCard, so the card can show alongside or instead of the preview
        // according to the view model's flags.
        attachments.Children.Add(new Border
        {
            Classes = { "chat-file-card" },
            [!Visual.IsVisibleProperty] = new Binding("ShowGenericFileCard"),
            Child = fileGrid,
        });

        // Both chips pass the message item as parameter. The command, not this view, decides what
        // "add to stickers" or a download does with that message.
        attachments.Children.Add(new Button
        {
            Classes = { "chat-chip" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            [!Visual.IsVisibleProperty] = new Binding("ShowAddToStickers"),
            [!Button.CommandProperty] = ViewModelBinding("AddMessageToStickersCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = IconLabel((MaterialIconKind)6395, "Add to stickers", 12),
        });

        // Shares ShowMediaPreview with the preview button above, so a download chip sits under
        // every media preview.
        attachments.Children.Add(new Button
        {
            Classes = { "chat-chip" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            [!Visual.IsVisibleProperty] = new Binding("ShowMediaPreview"),
            [!Button.CommandProperty] = ViewModelBinding("DownloadMessageFileCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = IconLabel((MaterialIconKind)2521, "İndir", 12),
        });
        return attachments;
    }

    private Control BuildMessageActions()
    {
        // No IsVisible is bound here. The can-show class bound to ShowMessageActions lets styles
        // decide how the row shows.
        var actions = new DockPanel
        {
            Classes = { "chat-message-actions" },
            LastChildFill = true,
        };
        actions.BindClass("can-show", new Binding("ShowMessageActions"), null);

        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        // The reply chip uses OpenThreadCommand with the message, the same path as the thread
        // indicator link.
        wrap.Children.Add(new Button
        {
            Classes = { "chat-chip" },
            Margin = new Thickness(0, 0, 6, 4),
            [!Button.CommandProperty] = ViewModelBinding("OpenThreadCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = IconLabel((MaterialIconKind)5694, "Yanıtla", null),
        });
        wrap.Children.Add(ReactionButton("👍", "+1"));
        // The U+FE0F variation selector asks for the emoji form of the heart rather than the plain
        // text glyph.
        wrap.Children.Add(ReactionButton("❤\uFE0F", "Love"));
        wrap.Children.Add(ReactionButton("😂", "Laugh"));
        wrap.Children.Add(ReactionButton("✅", "OK"));
        actions.Children.Add(wrap);
        return actions;
    }

    private Control BuildReceiptRow()
    {
        // The row shows only when ShowReceiptStatus is true. Each icon in it has its own
        // visibility flag on top of that.
        var row = new StackPanel
        {
            Classes = { "chat-receipt-row" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("ShowReceiptStatus"),
        };
        // Uses the same flag as the action row, so styles can mark the receipt row of the message
        // that shows actions.
        row.BindClass("group-end", new Binding("ShowMessageActions"), null);

        row.Children.Add(ReceiptIcon((MaterialIconKind)1859, "IsPending"));
        row.Children.Add(ReceiptIcon((MaterialIconKind)1657, "ShowDeliveredIcon"));
        row.Children.Add(ReceiptIcon((MaterialIconKind)1658, "IsRead"));
        // The status text is the button's content and clicking it runs ShowReceiptsCommand for
        // this message. The foreground binding matches the icons, so text and icons share one
        // colour.
        row.Children.Add(new Button
        {
            Classes = { "chat-receipt" },
            [!ContentControl.ContentProperty] = new Binding("ReceiptStatusLabel"),
            [!Button.CommandProperty] = ViewModelBinding("ShowReceiptsCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [!TemplatedControl.ForegroundProperty] = new Binding("ReceiptForeground"),
            [ToolTip.TipProperty] = "İletim ayrıntıları",
        });
        return row;
    }

    private Control BuildFloatingTools()
    {
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Edit and delete show only on the user's own messages, through IsOwn on the message item.
        tools.Children.Add(new Button
        {
            Classes = { "chat-icon" },
            Margin = new Thickness(0),
            [!Visual.IsVisibleProperty] = new Binding("IsOwn"),
            [!Button.CommandProperty] = ViewModelBinding("BeginEditMessageCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Düzenle",
            Content = new MaterialIcon { Kind = (MaterialIconKind)5186, Width = 14, Height = 14 },
        });
        tools.Children.Add(new Button
        {
            Classes = { "chat-icon" },
            Margin = new Thickness(0),
            [!Visual.IsVisibleProperty] = new Binding("IsOwn"),
            [!Button.CommandProperty] = ViewModelBinding("BeginDeleteMessageCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Sil",
            Content = new MaterialIcon { Kind = (MaterialIconKind)2388, Width = 14, Height = 14 },
        });
        // Only a meeting's chat sets AnnotateMessageCommand and CanAnnotateMessage.
        tools.Children.Add(new Button
        {
            Classes = { "chat-icon" },
            Margin = new Thickness(0),
            [!Visual.IsVisibleProperty] = ViewModelBinding("CanAnnotateMessage"),
            [!Button.CommandProperty] = ViewModelBinding("AnnotateMessageCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Karar olarak kaydet",
            Content = new MaterialIcon { Kind = MaterialIconKind.Gavel, Width = 14, Height = 14 },
        });
        // With no visibility binding this button is in every message's toolbar, and it runs the
        // same ShowReceiptsCommand as the receipt text.
        tools.Children.Add(new Button
        {
            Classes = { "chat-icon" },
            Margin = new Thickness(0),
            [!Button.CommandProperty] = ViewModelBinding("ShowReceiptsCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            [ToolTip.TipProperty] = "Diğer işlemler",
            Content = new MaterialIcon { Kind = (MaterialIconKind)2518, Width = 14, Height = 14 },
        });

        // Spanning both columns and aligned top-right, the toolbar floats over the message's
        // top-right corner instead of taking layout space.
        return new Border
        {
            [Grid.ColumnSpanProperty] = 2,
            Classes = { "chat-floating-tools" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = tools,
        };
    }

    /// <summary>
    /// Static and bound only to the DataContext it is given. It shows nothing unless that context
    /// has IsDecision true.
    /// </summary>
    private static Control BuildDecision()
    {
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = "KARAR ALINDI",
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Meeting.Warning"),
            FontSize = 12,
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DecisionText"),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DecisionMeta"),
            Classes = { "meeting-muted" },
        });

        return new Border
        {
            Classes = { "meeting-decision" },
            [!Visual.IsVisibleProperty] = new Binding("IsDecision"),
            Margin = new Thickness(4, 12, 0, 16),
            Child = content,
        };
    }

    /// <summary>
    /// The item's DataContext is the message, so a plain binding could not reach chat-level
    /// commands. A Source of this and the path DataContext.X read X from the ChatView's
    /// DataContext, and keep up with changes to it.
    /// </summary>
    private Binding ViewModelBinding(string path) => new($"DataContext.{path}") { Source = this };

    /// <summary>
    /// Each call builds a new flyout and card, because one control can have only one parent, and
    /// the avatar and the name each need their own. The chosen ShowMode closes the card once the
    /// pointer moves away.
    /// </summary>
    private static Flyout SenderCardFlyout(PlacementMode placement) => new()
    {
        Placement = placement,
        ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
        Content = new UserHoverCard { [!DataContextProperty] = new Binding("Sender") },
    };

    private static StackPanel IconLabel(MaterialIconKind kind, string text, double? fontSize)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(new MaterialIcon
        {
            Kind = kind,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null fontSize leaves the label's FontSize unset, so it inherits from the button and
        // its styles. A value such as 12 overrides that.
        if (fontSize is { } size)
            label.FontSize = size;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// One method for all three status icons: each becomes visible through the boolean property
    /// named by visibleWhen and takes its colour from ReceiptForeground.
    /// </summary>
    private static MaterialIcon ReceiptIcon(MaterialIconKind kind, string visibleWhen) => new()
    {
        Kind = kind,
        Width = 14,
        Height = 14,
        [!TemplatedControl.ForegroundProperty] = new Binding("ReceiptForeground"),
        [!Visual.IsVisibleProperty] = new Binding(visibleWhen),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private Button ReactionButton(string emoji, string tip)
    {
        // The emoji is kept in Tag so OnReactionClick can get it back from the sender. The
        // button's DataContext is the message, because it sits inside the item's tree.
        var button = new Button
        {
            Classes = { "chat-chip", "reaction" },
            Tag = emoji,
            Margin = new Thickness(0, 0, 6, 4),
            [ToolTip.TipProperty] = tip,
            Content = new TextBlock
            {
                Classes = { "chat-reaction-emoji" },
                Text = emoji,
            },
        };
        // A Click handler rather than a bound Command, since the toggle needs both the message and
        // the emoji packed into a ReactionToggleArgs.
        button.Click += OnReactionClick;
        return button;
    }

    /// <summary>Toggles the clicked button's emoji on the message the button belongs to.</summary>
    private void OnReactionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // If the button lacks a string Tag or a message DataContext, or the view's DataContext is
        // not a ChatViewModel, the click does nothing and throws nothing.
        if (sender is Button { Tag: string emoji, DataContext: MessageItemViewModel message } && DataContext is ChatViewModel chat)
            chat.ToggleReactionCommand.Execute(new ReactionToggleArgs(message, emoji));
    }
}
