/*
 * Builds in code the visual templates for the project member list: a member row, a text label and
 * a wrap panel. Each builder takes an IServiceProvider it does not use and returns the new control
 * as object. The member row binds to the member it shows through its DataContext (IsOwner,
 * DisplayName), but takes the remove command from the DataContext of the view that contains it,
 * found through the ViewAncestor relative source.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Holds static factory methods, so each call gives a new, unshared control tree.
    /// </summary>
    private static class MemberTemplates
    {
        public static object BuildMemberRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("settings-row");

            // Children docked Right are placed from the right edge in the order they are added, so
            // the remove button sits outermost, then the role pills. The identity panel is added
            // last and, with LastChildFill, takes the remaining width.
            var dock = new DockPanel { LastChildFill = true };
            row.Child = dock;

            var removeButton = new Button();
            dock.Children.Add(removeButton);
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("settings-ghost");
            removeButton.Content = "Remove";
            // The row's DataContext is the member, so the command is taken from the DataContext of
            // the view instead.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveProjectMemberCommand") { RelativeSource = ViewAncestor });
            // An empty binding passes the row's own DataContext, the member, as the command
            // parameter, so the command knows which member to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Margin = new Thickness(ClickMoveTolerance, 0, 0, 0);
            // Hidden for owners, so an owner's row offers no remove action.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsOwner") { Converter = BoolConverters.Not });

            // This pill is bound to IsOwner and the member pill to its negation, so exactly one of
            // the two shows for a given boolean value.
            var ownerPill = new Border();
            dock.Children.Add(ownerPill);
            DockPanel.SetDock(ownerPill, Dock.Right);
            ownerPill.Classes.Add("settings-role-pill");
            ownerPill.Margin = new Thickness(ClickMoveTolerance, 0, 0, 0);
            ownerPill.Bind(Visual.IsVisibleProperty, new Binding("IsOwner"));
            var ownerText = new TextBlock
            {
                Text = "owner",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            // A dynamic resource re-reads the brush whenever the resource changes, so the pill
            // colour follows theme switches.
            ownerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.SettingsRolePillFg"));
            ownerPill.Child = ownerText;

            var memberPill = new Border();
            dock.Children.Add(memberPill);
            DockPanel.SetDock(memberPill, Dock.Right);
            memberPill.Classes.Add("settings-role-pill");
            memberPill.Margin = new Thickness(ClickMoveTolerance, 0, 0, 0);
            memberPill.Bind(Visual.IsVisibleProperty, new Binding("IsOwner") { Converter = BoolConverters.Not });
            var memberText = new TextBlock
            {
                Text = "member",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            memberText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.SettingsRolePillFg"));
            memberPill.Child = memberText;

            var identity = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = ClickMoveTolerance,
                VerticalAlignment = VerticalAlignment.Center
            };
            dock.Children.Add(identity);

            var avatar = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16)
            };
            avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("App.AllowedRoleChipBg"));
            identity.Children.Add(avatar);

            // The avatar shows DisplayName cut to 24 pixels with an ellipsis, so usually only its
            // first characters appear inside the 32 by 32 circle.
            var avatarText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 24,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            avatarText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            avatarText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("App.SettingsIconAccentMembers"));
            avatar.Child = avatarText;

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // This shows the same DisplayName in full width, trimmed only when the row runs out of
            // space.
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            identity.Children.Add(nameText);

            return row;
        }

        public static object BuildLabel(IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            return label;
        }

        /// <summary>
        /// Returns an empty panel each call, so each items control using it gets its own instance.
        /// </summary>
        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }
    }
}
