/*
 * Builds in code the people entries of a rail view: full rows with avatar, display name and
 * presence label, and avatar-only buttons for the collapsed rail. Each entry's data context is a
 * person item, and its button calls SelectPersonCommand on the view's own data context with that
 * item as parameter. The avatar stacks a role-coloured ring, a picture or initials, a presence dot
 * and an attached hover card. The offline builders return the same controls as the online ones.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VelteLin.Core;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;

namespace VelteLin.UI.Views;

public partial class PeopleRailView : UserControl
{
    /// <summary>
    /// Static, so it cannot use this; the caller passes the view's name scope for the command
    /// binding to search.
    /// </summary>
    private static Button BuildPersonButton(INameScope nameScope)
    {
        var button = new Button
        {
            Padding = new Thickness(8, 8, 8, 8),
            Margin = new Thickness(0, 1, 0, 1),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Classes.Add("shell-nav");
        // The command lives on the rail's own view model, not on the item, so it is reached
        // through the "Root" element of the given name scope.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPersonCommand")
        {
            Source = nameScope.Find("Root")
        });
        // An empty binding path passes the button's own data context, the person item, so the
        // command knows which person was picked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The avatar column and the empty third column size to content, and the text column takes
        // whatever width is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        button.Content = grid;

        var avatarHost = BuildAvatar();
        Grid.SetColumn(avatarHost, 0);
        grid.Children.Add(avatarHost);

        var textStack = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // A dynamic resource, unlike a fixed brush, follows later changes to the resource value,
        // such as a theme switch.
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.Foreground"));
        textStack.Children.Add(nameText);

        var statusText = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("PresenceLabel"));
        statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.Shell.MutedForeground"));
        textStack.Children.Add(statusText);

        return button;
    }

    /// <summary>
    /// The person's avatar: role-coloured ring, picture or initials, presence dot, and the hover
    /// card (shown for people one can message).
    /// </summary>
    private static Panel BuildAvatar()
    {
        // The host matches the 44-pixel ring; the 36-pixel avatar centred on it leaves (44 - 36) /
        // 2 = 4 pixels of ring showing on each side.
        var avatarHost = new Panel
        {
            Width = 44,
            Height = 44
        };
        avatarHost.Bind(HoverFlyout.EnabledProperty, new Binding("CanSendDirectMessage"));

        var hoverCard = new UserHoverCard();
        // The card shows the person item itself (its profile, presence and the DM action).
        hoverCard.Bind(StyledElement.DataContextProperty, new Binding());
        var flyout = new Flyout
        {
            Placement = PlacementMode.Right,
            ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
            Content = hoverCard
        };
        // The flyout is only attached to the host here; nothing in this method opens it.
        FlyoutBase.SetAttachedFlyout(avatarHost, flyout);

        var ring = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22)
        };
        ring.Bind(Border.BackgroundProperty, new Binding("NameBrush"));
        avatarHost.Children.Add(ring);

        var avatar = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));
        avatar.Bind(Visual.OpacityProperty, new Binding("AvatarOpacity"));
        avatarHost.Children.Add(avatar);

        var avatarContent = new Panel();
        avatar.Child = avatarContent;

        var avatarImage = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        avatarImage.Bind(Image.SourceProperty, new Binding("AvatarImage"));
        // This binding and the negated one on the initials use the same flag, so just one of
        // picture or initials is visible at a time.
        avatarImage.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));
        avatarContent.Children.Add(avatarImage);

        var initials = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(Visual.IsVisibleProperty, new Binding("!HasAvatar"));
        avatarContent.Children.Add(initials);

        // Aligned to the bottom-right of the 44-pixel host, the dot overlaps the ring's edge.
        var presenceDot = new Ellipse
        {
            Width = 11,
            Height = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 2
        };
        presenceDot.Bind(Shape.FillProperty, new Binding("PresenceBrush"));
        // Stroking the dot with the shell background draws a gap that separates it from the ring
        // behind.
        presenceDot.Bind(Shape.StrokeProperty, new DynamicResourceExtension("App.Shell.Background"));
        avatarHost.Children.Add(presenceDot);

        return avatarHost;
    }

    /// <summary>A row of the expanded rail's online list.</summary>
    private Control BuildPersonRow() => BuildPersonButton(NameScope.GetNameScope(this)!);

    /// <summary>Offline people get the same row; AvatarOpacity dims their avatar.</summary>
    private Control BuildOfflinePersonRow() => BuildPersonRow();

    /// <summary>The collapsed rail stacks its avatars.</summary>
    private static Panel BuildCompactItemsPanel() => new StackPanel();

    /// <summary>
    /// Offline people in the collapsed rail are stacked the same way.
    /// </summary>
    private static Panel BuildCompactOfflineItemsPanel() => BuildCompactItemsPanel();

    /// <summary>A collapsed-rail entry: the avatar alone, opening the same DM as a row.</summary>
    private Control BuildCompactPerson()
    {
        var button = new Button
        {
            Padding = new Thickness(4),
            Margin = new Thickness(3),
            Content = BuildAvatar()
        };
        button.Classes.Add("shell-nav");
        // Binding to this reads the same command from the view's data context directly, without
        // looking up the named Root element.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPersonCommand") { Source = this });
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Offline compact entries use the same button; any dimming comes from the avatar's opacity
    /// binding.
    /// </summary>
    private Control BuildCompactOfflinePerson() => BuildCompactPerson();
}
