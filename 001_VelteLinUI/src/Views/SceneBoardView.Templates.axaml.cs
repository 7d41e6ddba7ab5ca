/*
 * Builds the scene board's item templates in code. One is a panel factory that lays items out on a
 * Canvas, one draws a marker as an arrow plus a label badge, and one draws a shortcut row. Each
 * data template creates new controls for every item and binds them to the item's properties by
 * name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels;
using System;
using System.Text.Json;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    /// <summary>
    /// A Canvas does not stack its children, so any item without Canvas position values sits at the
    /// top-left corner.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new(() => new Canvas());

    /// <summary>
    /// Typed as object, so these bindings are resolved by name at run time, not checked at compile
    /// time.
    /// </summary>
    private static readonly FuncDataTemplate<object> MarkerTemplate = new((_, _) =>
    {
        var panel = new StackPanel();
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var arrow = new TextBlock
        {
            Text = "➤",
            FontSize = 22
        };
        // The same Color value feeds Foreground here and Background below, so it must convert to a
        // brush.
        arrow.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        panel.Children.Add(arrow);

        // The 12-unit left margin shifts the badge right of the arrow.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(12, 0, 0, 0)
        };
        badge.Bind(Border.BackgroundProperty, new Binding("Color"));

        var label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 12,
            MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        badge.Child = label;
        panel.Children.Add(badge);

        return panel;
    });

    private static readonly FuncDataTemplate<CanvasShortcut> ShortcutTemplate = new((_, _) =>
    {
        // "*,Auto" lets the keys take their natural width, while the action text fills the rest
        // and wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var action = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        action.Bind(TextBlock.TextProperty, new Binding(nameof(CanvasShortcut.Action)));
        grid.Children.Add(action);

        var keys = new TextBlock();
        Grid.SetColumn(keys, 1);
        // The class name lets a style select key text.
        keys.Classes.Add("canva-key");
        keys.Bind(TextBlock.TextProperty, new Binding(nameof(CanvasShortcut.Keys)));
        grid.Children.Add(keys);

        return grid;
    });
}

public sealed record CanvasShortcut(string Action, string Keys);
