/*
 * Builds, in code, the control tree for one row of the chat sidebar's channel list: a button
 * wrapping a four-column grid with an avatar, the channel name, mute and favorite toggles, and a
 * mention badge. Bindings without an explicit source resolve against the row's inherited data
 * context. The three commands are looked up on the data context of the element named "Root", and
 * each receives the row's own data context as its parameter. Controls bound to a flag and to its
 * negation are stacked in one panel, so only one of each pair is visible at a time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;

namespace VelteLin.UI.Views
{
    public partial class ChatSidebarView
    {
        /// <summary>
        /// Creates a new tree on every call. No value is read from the item here, because every
        /// binding resolves once the button's data context is set.
        /// </summary>
        private Control BuildChannelItem(object? item, INameScope? scope)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 1, 0, 1)
            };
            button.Classes.Add("channel-item");
            // Adds the "active" style class while IsActive is true and removes it when it turns
            // false, so styles can highlight the selected channel.
            button.BindClass("active", new Binding("IsActive"), null);
            // The row's own data context is the channel, not the object that holds the commands.
            // Naming "Root" reaches past it to that element's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleChannelCommand") { ElementName = "Root" });
            // An empty binding yields the row's data context itself, so the command is handed the
            // channel object.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // Columns are avatar, name, preference buttons and badge. Only the name column is
            // star-sized, so it absorbs leftover width and is the one that trims.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            button.Content = grid;

            var avatar = new Border
            {
                Margin = new Thickness(0, 0, 8, 0),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(avatar, 0);
            avatar.Classes.Add("dm-avatar");
            avatar.Bind(Border.BackgroundProperty, new Binding("Color"));
            avatar.Bind(HoverFlyout.EnabledProperty, new Binding("PreviewHoverFlyouts"));

            var hoverCard = new UserHoverCard();
            // The hover card is bound to the same row data, so it shows the user behind this
            // channel.
            hoverCard.Bind(StyledElement.DataContextProperty, new Binding());
            var hoverFlyout = new Flyout
            {
                Placement = PlacementMode.Right,
                ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
                Content = hoverCard
            };
            FlyoutBase.SetAttachedFlyout(avatar, hoverFlyout);

            var avatarImage = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            avatarImage.Bind(Image.SourceProperty, new Binding("AvatarBitmap"));
            // Shows the picture only while HasAvatar is true. The initial below binds to
            // "!HasAvatar", the negated path, so it fills the same cell otherwise.
            avatarImage.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));

            var initial = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initial.Classes.Add("dm-initial");
            initial.Bind(TextBlock.TextProperty, new Binding("Initial"));
            initial.Bind(Visual.IsVisibleProperty, new Binding("!HasAvatar"));

            var avatarPanel = new Panel();
            avatarPanel.Children.Add(avatarImage);
            avatarPanel.Children.Add(initial);
            avatar.Child = avatarPanel;
            grid.Children.Add(avatar);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The name sits in the star column, so CharacterEllipsis cuts a long name before it
            // pushes the buttons and badge out.
            Grid.SetColumn(name, 1);
            name.Classes.Add("channel-name");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var prefs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(prefs, 2);
            prefs.Classes.Add("chat-pref-row");

            var muteButton = new Button
            {
                Width = 26,
                Height = 26,
                Padding = new Thickness(0)
            };
            muteButton.Classes.Add("chat-pref");
            ToolTip.SetTip(muteButton, "Mute / unmute");
            // Uses the same "Root" lookup and whole-row parameter as the channel command, so the
            // handler knows which channel to mute.
            muteButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleMuteCommand") { ElementName = "Root" });
            muteButton.Bind(Button.CommandParameterProperty, new Binding());

            var unmutedIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.VolumeHigh,
                Width = 14,
                Height = 14
            };
            // When IsNotMuted is true the volume-high icon shows; the muted icon's "!IsNotMuted"
            // binding hides it then.
            unmutedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsNotMuted"));
            // The resource observable re-applies the brush whenever the "App.TextMuted" resource
            // changes, instead of reading it once.
            unmutedIcon.Bind(TemplatedControl.ForegroundProperty, unmutedIcon.GetResourceObservable("App.TextMuted"));

            var mutedIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.VolumeMute,
                Width = 14,
                Height = 14
            };
            mutedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsNotMuted"));
            mutedIcon.Bind(TemplatedControl.ForegroundProperty, mutedIcon.GetResourceObservable("App.TextMuted"));

            var mutePanel = new Panel();
            mutePanel.Children.Add(unmutedIcon);
            mutePanel.Children.Add(mutedIcon);
            muteButton.Content = mutePanel;
            prefs.Children.Add(muteButton);

            var favoriteButton = new Button
            {
                Width = 26,
                Height = 26,
                Padding = new Thickness(0)
            };
            favoriteButton.Classes.Add("chat-pref");
            ToolTip.SetTip(favoriteButton, "Favorite");
            favoriteButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleFavoriteCommand") { ElementName = "Root" });
            favoriteButton.Bind(Button.CommandParameterProperty, new Binding());

            // The filled star uses a fixed brush, unlike the outline icon, so its color stays the
            // same whatever "App.TextMuted" resolves to.
            var favoriteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Star,
                Width = 14,
                Height = 14,
                Foreground = new ImmutableSolidColorBrush(0xFFF59E0B)
            };
            favoriteIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));

            var notFavoriteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.StarOutline,
                Width = 14,
                Height = 14
            };
            notFavoriteIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsFavorite"));
            notFavoriteIcon.Bind(TemplatedControl.ForegroundProperty, notFavoriteIcon.GetResourceObservable("App.TextMuted"));

            var favoritePanel = new Panel();
            favoritePanel.Children.Add(favoriteIcon);
            favoritePanel.Children.Add(notFavoriteIcon);
            favoriteButton.Content = favoritePanel;
            prefs.Children.Add(favoriteButton);
            grid.Children.Add(prefs);

            var mentionBadge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge occupies the last Auto column. While HasMention is false the hidden badge
            // has zero size, so that column takes no width.
            Grid.SetColumn(mentionBadge, 3);
            mentionBadge.Bind(Border.BackgroundProperty, mentionBadge.GetResourceObservable("App.Danger"));
            mentionBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMention"));

            var mentionText = new TextBlock
            {
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            };
            // MentionIndicator supplies the badge text. Visibility depends only on HasMention, so
            // the text is shown as given.
            mentionText.Bind(TextBlock.TextProperty, new Binding("MentionIndicator"));
            mentionBadge.Child = mentionText;
            grid.Children.Add(mentionBadge);

            // The button is the row's root, so a click anywhere outside the inner buttons raises
            // the channel command.
            return button;
        }
    }
}
