/*
 * Builds one shared data template that draws each share-link row as a bordered card, with wrapping
 * text on the left and four icon buttons on the right. Colours follow theme resources, and each
 * button takes its command from the DataContext of the enclosing FileExplorerView and passes the
 * row as the parameter, so one command set serves every row.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class FileExplorerView : UserControl
{
}

public static class FileExplorerEntryTemplate
{
    /// <summary>
    /// Holds the template after the first Build call so later calls return the same instance.
    /// </summary>
    private static IDataTemplate? _cached;

    public static IDataTemplate Build()
    {
        // The true argument marks the template as recyclable, so Avalonia may reuse a built card
        // for another row; the lambda ignores the row because all content arrives through
        // bindings.
        return _cached ??= new FuncDataTemplate<ShareLinkRowViewModel>((_, _) => CreateEntryView(), true);
    }

    private static Control CreateEntryView()
    {
        var root = new Border
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(12, 10, 12, 10),
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        // Binding to the resource observable rather than reading it once lets the card recolour
        // when the resource changes, such as on a theme switch.
        root.Bind(Border.BackgroundProperty, root.GetResourceObservable("App.SurfaceMuted"));
        root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("App.Border"));

        var title = new TextBlock
        {
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            FontSize = 13d,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        // The title shows the kind label while the tooltip carries the full public URL, which may
        // be too long to show inline.
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ShareLinkRowViewModel.KindLabel)));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("App.TextPrimary"));
        title.Bind(ToolTip.TipProperty, new Binding(nameof(ShareLinkRowViewModel.PublicUrl)));

        var detail = new TextBlock
        {
            FontSize = 11d,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(ShareLinkRowViewModel.Detail)));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("App.TextMuted"));

        // The star column takes whatever width the buttons leave, so long text wraps instead of
        // pushing the buttons out.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var left = new StackPanel
        {
            Spacing = 2,
            Margin = new Avalonia.Thickness(0, 0, 8, 0),
            Children = { title, detail }
        };
        Grid.SetColumn(left, 0);

        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                CreateActionButton("Copy link", nameof(FileExplorerViewModel.CopyShareTokenCommand), MaterialIconKind.ContentCopy),
                CreateActionButton("Open in browser", nameof(FileExplorerViewModel.OpenShareTokenCommand), MaterialIconKind.OpenInNew),
                CreateActionButton("Extend by 24 hours", nameof(FileExplorerViewModel.ExtendShareLinkCommand), MaterialIconKind.ClockPlusOutline),
                CreateActionButton("Revoke", nameof(FileExplorerViewModel.RevokeShareLinkCommand), MaterialIconKind.LinkOff)
            }
        };
        Grid.SetColumn(actions, 1);

        body.Children.Add(left);
        body.Children.Add(actions);
        root.Child = body;
        return root;
    }

    private static Button CreateActionButton(string tip, string commandName, MaterialIconKind kind)
    {
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Content = new MaterialIcon
            {
                Kind = kind,
                Width = 15,
                Height = 15
            }
        };
        button.Classes.Add("files-icon");
        ToolTip.SetTip(button, tip);
        // Inside the template the DataContext is the row, which lacks these commands, so the
        // binding climbs to the nearest FileExplorerView and reads the named command from its
        // DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(FileExplorerView)
            }
        });
        // The dot path passes the row's own view model, telling the shared command which link to
        // act on.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        return button;
    }
}
