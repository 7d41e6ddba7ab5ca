/*
 * Builds the Avalonia controls that the chat view's templates produce for emoji buttons, format
 * tiles and pending file chips, plus plain WrapPanel containers. Each item control gets its own
 * list item as data context. Its command binds through ElementName "Root" to a command on that
 * element's DataContext, so the item's context never has to hold the command. The item itself goes
 * along as the command parameter, so one shared command can tell which emoji, format or file was
 * clicked. The IServiceProvider argument is never read.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatView : UserControl
{
    private partial class XamlClosure_49
    {
        public static object Build_7(IServiceProvider _)
        {
            var button = new Button();
            button.Classes.Add("chat-emoji");
            // Setting Path to empty binds Content to the data item itself, so the emoji value is
            // shown as the button text.
            button.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding(".") { Path = "" });
            // "DataContext." walks from the Root element to the page view model, since this
            // button's own context is only the emoji item.
            button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.InsertEmojiCommand") { ElementName = "Root" });
            // The clicked item becomes the parameter, so one InsertEmojiCommand serves every emoji
            // button.
            button.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding("."));
            return button;
        }

        public static object Build_8(IServiceProvider _) => new WrapPanel();

        public static object Build_9(IServiceProvider _)
        {
            var button = new Button();
            button.Classes.Add("chat-format");
            button.Width = 72;
            button.Height = 72;
            button.Margin = new Thickness(4);
            button.Padding = new Thickness(4);
            // Like the emoji buttons, the command comes from Root's context and the tile's item is
            // the parameter.
            button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.HandleFormatCommand") { ElementName = "Root" });
            button.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding("."));
            button.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding("Title"));

            var image = new Image
            {
                Stretch = Stretch.Uniform
            };
            image.Bind(Image.SourceProperty, new Avalonia.Data.Binding("Thumbnail"));
            // The image and the icon below bind to HasThumbnail and its negation, so a boolean
            // HasThumbnail shows exactly one of them in the shared Panel.
            image.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("HasThumbnail"));

            var placeholder = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.ShapeOutline,
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            placeholder.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("!HasThumbnail"));
            // A resource observable, not a one-time lookup, so the icon's color follows later
            // changes to the App.TextMuted resource.
            placeholder.Bind(TemplatedControl.ForegroundProperty, placeholder.GetResourceObservable("App.TextMuted"));

            button.Content = new Panel
            {
                Children =
                {
                    image,
                    placeholder
                }
            };
            return button;
        }

        public static object Build_10(IServiceProvider _)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value set later on the panel replace this horizontal
            // orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object Build_11(IServiceProvider _)
        {
            var border = new Border();
            border.Classes.Add("chat-pending-file");
            // A right and bottom margin only spaces the chips from each other when they wrap in a
            // panel.
            border.Margin = new Thickness(0, 0, 8, 8);

            var fileIcon = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.Paperclip,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            fileIcon.Bind(TemplatedControl.ForegroundProperty, fileIcon.GetResourceObservable("App.Accent"));

            var fileName = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 180,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fileName.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Name"));

            var removeButton = new Button
            {
                Classes = { "chat-format" },
                Width = 24,
                Height = 24,
                Content = new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Close, Width = 12, Height = 12 }
            };
            removeButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.HandleRemovePendingUploadCommand") { ElementName = "Root" });
            // The pending upload item is passed on, so HandleRemovePendingUploadCommand knows
            // which file to drop.
            removeButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding("."));
            ToolTip.SetTip(removeButton, "Remove");

            border.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    fileIcon,
                    fileName,
                    removeButton
                }
            };
            return border;
        }

        public static object Build_12(IServiceProvider _) => new WrapPanel();

        public static object Build_13(IServiceProvider _)
        {
            var button = new Button();
            button.Classes.Add("chat-emoji");
            button.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding(".") { Path = "" });
            // Matches the emoji button built earlier but calls HandleOpenEmojiCommand instead of
            // InsertEmojiCommand. Path "." still passes the item itself.
            button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.HandleOpenEmojiCommand") { ElementName = "Root" });
            button.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding { Path = "." });
            return button;
        }

        public static object Build_14(IServiceProvider _) => new WrapPanel();
    }
}
