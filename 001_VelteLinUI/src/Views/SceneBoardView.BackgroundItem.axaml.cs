/*
 * Builds the visual for one background item on the scene board: a CanvasItemFrame holding a
 * stacked panel with the background image, a name placeholder, a lock badge and a resize grip.
 * Bindings with no Source resolve against the item the frame is given as DataContext, while the
 * two context-menu commands bind through this view's own DataContext. The grip's pointer events
 * are routed into the view's resize handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    private CanvasItemFrame BuildItemFrame()
    {
        var frame = new CanvasItemFrame();
        // The frame's image source and the inner image's fallback both read Scene.BackgroundImage,
        // so they follow the same value.
        frame.Bind(CanvasItemFrame.ImageSourceProperty, new Binding("Scene.BackgroundImage"));

        var menu = new ContextMenu();
        frame.ContextMenu = menu;

        var replaceItem = new MenuItem { Header = "Bitmiş PNG değiştir" };
        // The item's DataContext is the scene item, so the command is taken from this view instead
        // (a binding made in code has no name scope, so "Root" can't be looked up by name).
        replaceItem.Bind(MenuItem.CommandProperty,
            new Binding("DataContext.UploadBackgroundCommand") { Source = this });
        menu.Items.Add(replaceItem);

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = "Bitmiş PNG’yi sil" };
        // No command parameter is passed, so what gets deleted is decided by the view-level
        // command, not by this menu item.
        deleteItem.Bind(MenuItem.CommandProperty,
            new Binding("DataContext.RequestDeleteSelectedCommand") { Source = this });
        menu.Items.Add(deleteItem);

        // A Panel draws children in the order they are added, so the label and grip added later
        // paint over the image.
        var body = new Panel();
        frame.Body = body;

        var image = new AnimatedBoardImage
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        image.Bind(AnimatedBoardImage.FallbackProperty, new Binding("Scene.BackgroundImage"));
        image.Bind(AnimatedBoardImage.AnimationProperty, new Binding("Scene.BackgroundAnimationBytes"));
        // The image and the placeholder bind to the same flag, one negated with "!", so exactly
        // one of them is visible at a time.
        image.Bind(Visual.IsVisibleProperty, new Binding("Scene.HasBackgroundImage"));
        body.Children.Add(image);

        var placeholder = new TextBlock
        {
            Opacity = 0.45,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8)
        };
        placeholder.Bind(TextBlock.TextProperty, new Binding("Name"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("!Scene.HasBackgroundImage"));
        body.Children.Add(placeholder);

        var label = new TextBlock
        {
            FontSize = 9,
            Margin = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("LockBadge"));
        // A resource observable, unlike a one-time lookup, updates the foreground if App.Accent
        // changes later.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("App.Accent"));
        label.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        body.Children.Add(label);

        var grip = new CanvasResizeGrip();
        grip.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        ToolTip.SetTip(grip, "Boyutlandır (görselde serbest oran için Shift)");
        // The grip shows only while selected, and capture loss is handled alongside release, so
        // the view's handlers also hear of a drag ending that way.
        grip.AddHandler(InputElement.PointerPressedEvent, OnResizeGripPointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grip.AddHandler(InputElement.PointerMovedEvent, OnResizeGripPointerMoved,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grip.AddHandler(InputElement.PointerReleasedEvent, OnResizeGripPointerReleased,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grip.AddHandler(InputElement.PointerCaptureLostEvent, OnResizeGripPointerCaptureLost,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        body.Children.Add(grip);

        // The frame is returned unattached; the caller places it and sets its DataContext.
        return frame;
    }
}
