/*
 * Builds the layout-card part of the board view. The constructor registers one builder per board
 * item view model type on the canvas, sets the canvas panel and marker template for remote cursor
 * items, and hooks the scroll viewer's load and scroll events. BuildImageItemFrame returns a fresh
 * card frame whose bindings resolve against the card's inherited DataContext. Its context menu
 * commands are resolved through CreateRootCommandItem.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    public SceneBoardView()
    {
        // InitializeComponent loads the XAML, so it runs before the lines that use the named
        // controls.
        InitializeComponent();
        // Each kind of board item gets its own builder: notes and drawings, layout cards, and
        // the backgrounds under them.
        _canvas.DataTemplates.Add(new FuncDataTemplate<SceneNoteViewModel>((_, _) => BuildBoardItem()));
        // The factory ignores its arguments and returns a new frame for each item; the item
        // reaches the frame as its DataContext.
        _canvas.DataTemplates.Add(new FuncDataTemplate<SceneCardViewModel>((_, _) => BuildImageItemFrame()));
        _canvas.DataTemplates.Add(new FuncDataTemplate<SceneBackgroundItemViewModel>((_, _) => BuildItemFrame()));
        // Remote cursor markers use the same canvas panel, so they are placed by coordinates like
        // board items.
        RemoteCursorItems.ItemsPanel = CanvasItemsPanel;
        RemoteCursorItems.ItemTemplate = MarkerTemplate;
        BoardScrollViewer.Loaded += OnBoardScrollViewerLoaded;
        BoardScrollViewer.ScrollChanged += OnScrollOffsetChanged;
    }

    private CanvasItemFrame BuildImageItemFrame()
    {
        var frame = new CanvasItemFrame();
        frame.Bind(CanvasItemFrame.ImageSourceProperty, new Binding("Thumbnail"));

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(CreateRootCommandItem("İndir", "DownloadSelectedLayoutCommand"));
        contextMenu.Items.Add(CreateRootCommandItem("Bitmiş PNG yükle", "UploadBackgroundCommand"));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateRootCommandItem("Layout'u sil", "RequestDeleteSelectedCommand"));
        frame.ContextMenu = contextMenu;

        var body = new Panel();

        var animatedImage = new AnimatedBoardImage
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The image receives both the static thumbnail and the animation bytes.
        animatedImage.Bind(AnimatedBoardImage.FallbackProperty, new Binding("Thumbnail"));
        animatedImage.Bind(AnimatedBoardImage.AnimationProperty, new Binding("AnimationBytes"));
        // HasThumbnail and its negation (the "!" path prefix) keep exactly one of the image and
        // the name placeholder visible.
        animatedImage.Bind(IsVisibleProperty, new Binding("HasThumbnail"));
        body.Children.Add(animatedImage);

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
        placeholder.Bind(IsVisibleProperty, new Binding("!HasThumbnail"));
        body.Children.Add(placeholder);

        var resizeGrip = new CanvasResizeGrip();
        // The grip shows only on a selected card.
        resizeGrip.Bind(IsVisibleProperty, new Binding("IsSelected"));
        ToolTip.SetTip(resizeGrip, "Boyutlandır (görselde serbest oran için Shift)");
        resizeGrip.PointerPressed += OnResizeGripPointerPressed;
        resizeGrip.PointerMoved += OnResizeGripPointerMoved;
        resizeGrip.PointerReleased += OnResizeGripPointerReleased;
        // Handling lost capture lets a resize end even when no release event arrives.
        resizeGrip.PointerCaptureLost += OnResizeGripPointerCaptureLost;
        body.Children.Add(resizeGrip);

        // Panel children draw in order, so the grip, added last, stays above the image and
        // placeholder.
        frame.Body = body;
        return frame;
    }

    private MenuItem CreateRootCommandItem(string header, string commandName)
    {
        var item = new MenuItem { Header = header };
        // Menu items are evaluated against the card's own DataContext, so the command path reaches
        // this view ("Root") instead, given as the source because the context menu lives in a popup
        // outside the view's visual tree, where a name lookup would fail.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName) { Source = this });
        return item;
    }
}
