/*
 * Builds the file explorer's per-item visuals in code: a grid card and a list row, each a Border
 * with the "files-card" class and its own tap, double-tap, right-click menu and overflow button.
 * Both layouts share small factory helpers, and the menu entries are generated twice per item,
 * once for the context menu and once for the overflow flyout. Plain-path bindings read the item,
 * while commands, sizes and permission flags go through RootBinding. Theme brushes come from
 * GetResourceObservable, so they follow resource changes at runtime.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class FileExplorerView : UserControl
{
    /// <summary>
    /// Builds one card entirely in code. Item-level bindings resolve against the card's ExplorerItemViewModel,
    /// while RootBinding reaches the view's own DataContext for commands and sizes shared by all
    /// cards.
    /// </summary>
    private Control BuildFileCard()
    {
        // Width and height are bound below to the shared CardSize and CardHeight, so every card
        // resizes together when those values change.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 12, 12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        card.Classes.Add("files-card");
        card.Bind(Layoutable.WidthProperty, RootBinding("CardSize"));
        card.Bind(Layoutable.HeightProperty, RootBinding("CardHeight"));
        // Direct plus Bubble lets taps that land on the card's text and icons bubble up to the
        // same handlers as taps on the card itself.
        card.AddHandler(InputElement.TappedEvent, OnCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(InputElement.DoubleTappedEvent, OnItemDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        AttachItemContextMenu(card);

        // Children docked Bottom stack upward in the order they are added, and the last child
        // fills what remains. Here that gives, from the bottom edge up: modified text, favorite
        // badge, section label, size, name, with the preview filling the top. Reordering the Add
        // calls reorders these lines.
        var panel = new DockPanel { LastChildFill = true };
        card.Child = panel;

        // Added first and docked Top, so the overflow button holds the card's top strip.
        var moreButton = CreateMoreButton();
        moreButton.HorizontalAlignment = HorizontalAlignment.Right;
        moreButton.Margin = new Thickness(0, 0, 0, 2);
        panel.Children.Add(moreButton);
        DockPanel.SetDock(moreButton, Dock.Top);

        // CreateDetailText already docks this Bottom, and being the first bottom child places it
        // on the card's bottom edge.
        var modifiedText = CreateDetailText("ModifiedText", 11);
        panel.Children.Add(modifiedText);

        var favoriteBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        panel.Children.Add(favoriteBadge);
        DockPanel.SetDock(favoriteBadge, Dock.Bottom);
        // Resource observables re-read the theme brush when resources change, unlike a brush
        // assigned once.
        favoriteBadge.Bind(Border.BackgroundProperty, favoriteBadge.GetResourceObservable("App.AccentSoft"));
        // IsFavorite drives IsVisible directly, so both the badge and the star icon below follow
        // the same flag.
        favoriteBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        var favoriteText = new TextBlock { Text = "Favorite", FontSize = 10 };
        favoriteText.Bind(TextBlock.ForegroundProperty, favoriteText.GetResourceObservable("App.Accent"));
        favoriteBadge.Child = favoriteText;

        // Hidden when SectionLabel is empty, so a card without a section takes up no extra line.
        var statusText = CreateDetailText("SectionLabel", 10);
        statusText.Bind(Visual.IsVisibleProperty, new Binding("SectionLabel") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(statusText);

        var sizeText = CreateDetailText("SizeLabel", 11);
        panel.Children.Add(sizeText);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        panel.Children.Add(nameText);
        DockPanel.SetDock(nameText, Dock.Bottom);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("App.TextPrimary"));

        // Added last, so LastChildFill gives this panel all remaining space; a Panel overlays its
        // children, and each icon's alignment places it in a corner of that space.
        var previewPanel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        panel.Children.Add(previewPanel);

        var lockIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Lock,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        lockIcon.Bind(MaterialIcon.ForegroundProperty, lockIcon.GetResourceObservable("App.Accent"));
        // When the item has no File, the path cannot resolve; the fallback keeps the icon hidden
        // instead of IsVisible's default of true.
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("File.ReferenceLocked") { FallbackValue = false });
        lockIcon.Bind(ToolTip.TipProperty, new Binding("LockedByText"));
        previewPanel.Children.Add(lockIcon);

        var sharedIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.AccountMultiple,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        sharedIcon.Bind(MaterialIcon.ForegroundProperty, sharedIcon.GetResourceObservable("App.Accent"));
        // Same fallback as the lock icon, for items whose Folder is null.
        sharedIcon.Bind(Visual.IsVisibleProperty, new Binding("Folder.IsShared") { FallbackValue = false });
        sharedIcon.Bind(ToolTip.TipProperty, new Binding("SharedWithText"));
        previewPanel.Children.Add(sharedIcon);

        // The star uses a fixed brush rather than a resource, so unlike the other icons it does
        // not change with the theme.
        var starIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Star,
            Width = 14,
            Height = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFF59E0B),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        starIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        previewPanel.Children.Add(starIcon);

        // ClipToBounds with the corner radius crops the thumbnail to the rounded frame; its square
        // size comes from the shared CardIconSize.
        var thumbnailFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        previewPanel.Children.Add(thumbnailFrame);
        thumbnailFrame.Bind(Layoutable.WidthProperty, RootBinding("CardIconSize"));
        thumbnailFrame.Bind(Layoutable.HeightProperty, RootBinding("CardIconSize"));
        thumbnailFrame.Bind(Border.BackgroundProperty, thumbnailFrame.GetResourceObservable("App.SurfaceMuted"));

        var thumbnailPanel = new Panel();
        thumbnailFrame.Child = thumbnailPanel;

        // UniformToFill fills the square and crops the overflow instead of leaving empty bands.
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        thumbnailPanel.Children.Add(thumbnail);

        var typeIconPanel = new Panel();
        // The "!" prefix negates the bound value, so either the thumbnail or the type icons show,
        // never both.
        typeIconPanel.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
        thumbnailPanel.Children.Add(typeIconPanel);

        // The four type icons share one panel and each has its own flag; whether only one appears
        // depends on how the view model sets IsFolderLike, ShowImagePlaceholder, IsVideo and
        // ShowFilePlaceholder.
        var folderIcon = CreateTypeIcon(MaterialIconKind.Folder, 36, "IsFolderLike");
        folderIcon.Bind(MaterialIcon.ForegroundProperty, folderIcon.GetResourceObservable("App.Accent"));
        typeIconPanel.Children.Add(folderIcon);

        var imageIcon = CreateTypeIcon(MaterialIconKind.FileImage, 32, "ShowImagePlaceholder");
        // The image and video icons also use fixed brushes, while the folder and generic file
        // icons follow theme resources.
        imageIcon.Foreground = new ImmutableSolidColorBrush(0xFF3B82F6);
        typeIconPanel.Children.Add(imageIcon);

        var videoIcon = CreateTypeIcon(MaterialIconKind.FileVideo, 32, "IsVideo");
        videoIcon.Foreground = new ImmutableSolidColorBrush(0xFF8B5CF6);
        typeIconPanel.Children.Add(videoIcon);

        var fileIcon = CreateTypeIcon(MaterialIconKind.File, 32, "ShowFilePlaceholder");
        fileIcon.Bind(MaterialIcon.ForegroundProperty, fileIcon.GetResourceObservable("App.TextMuted"));
        typeIconPanel.Children.Add(fileIcon);

        return card;
    }

    /// <summary>
    /// Builds one row of the list layout: the item's type icon, name, kind and size on one line,
    /// with the same tap, double tap, context menu and overflow menu as a card.
    /// </summary>
    private Control BuildFileRow()
    {
        var row = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        row.Classes.Add("files-card");
        row.AddHandler(InputElement.TappedEvent, OnCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(InputElement.DoubleTappedEvent, OnItemDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        AttachItemContextMenu(row);

        // Columns: icon sized to content, name taking all leftover width, fixed 120 for kind,
        // fixed 90 for size, and the overflow button sized to content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,120,90,Auto"), ColumnSpacing = 12 };
        row.Child = grid;

        // With no Grid.SetColumn call, the icon panel sits in column 0.
        var iconPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
        var folderIcon = CreateTypeIcon(MaterialIconKind.Folder, 20, "IsFolderLike");
        folderIcon.Bind(MaterialIcon.ForegroundProperty, folderIcon.GetResourceObservable("App.Accent"));
        iconPanel.Children.Add(folderIcon);
        // Bound to the negation of the folder icon's flag, so exactly one of the two icons is
        // visible.
        var fileIcon = CreateTypeIcon(MaterialIconKind.File, 20, "!IsFolderLike");
        fileIcon.Bind(MaterialIcon.ForegroundProperty, fileIcon.GetResourceObservable("App.TextMuted"));
        iconPanel.Children.Add(fileIcon);
        grid.Children.Add(iconPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("App.TextPrimary"));
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        // CreateDetailText also sets a Dock value, which has no effect inside a Grid.
        var kindText = CreateDetailText("KindLabel", 12);
        kindText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(kindText, 2);
        grid.Children.Add(kindText);

        var sizeText = CreateDetailText("SizeLabel", 12);
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(sizeText, 3);
        grid.Children.Add(sizeText);

        var moreButton = CreateMoreButton();
        Grid.SetColumn(moreButton, 4);
        grid.Children.Add(moreButton);

        return row;
    }

    /// <summary>The item's context menu, shared by a card and a list row.</summary>
    private void AttachItemContextMenu(Control target)
    {
        // The Opening handler finds the card (and so its item) through PlacementTarget.
        var contextMenu = new ContextMenu { PlacementTarget = target };
        // Assigning the menu to the control lets it open on right-click over the card or row.
        target.ContextMenu = contextMenu;
        contextMenu.Classes.Add("files-context");
        // The handler is attached before the entries are added, and it runs each time the menu
        // opens.
        contextMenu.Opening += OnCardContextMenuOpening;
        // Only the right-click menu gets the department-sharing entry; the flyout passes false and
        // omits it.
        AddItemMenuEntries(contextMenu.Items, includeDepartmentShare: true);
    }

    /// <summary>The item's overflow button with its flyout, shared by a card and a list row.</summary>
    private Button CreateMoreButton()
    {
        var moreButton = new Button { Width = 28, Height = 28 };
        moreButton.Classes.Add("files-icon");
        // An Avalonia Button runs its Command and also opens its Flyout on click, so this command
        // receives the item just as the flyout appears.
        moreButton.Bind(Button.CommandProperty, RootBinding("SelectItemCommand"));
        // An empty Binding passes the whole ExplorerItemViewModel as the command parameter.
        moreButton.Bind(Button.CommandParameterProperty, new Binding());
        // Opens below the button, aligned to its right edge, so the menu grows leftward into the
        // card or row.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.FlyoutPresenterClasses.Add("files-context");
        AddItemMenuEntries(flyout.Items, includeDepartmentShare: false);
        moreButton.Flyout = flyout;
        moreButton.Content = new MaterialIcon { Kind = MaterialIconKind.DotsVertical, Width = 16, Height = 16 };
        return moreButton;
    }

    /// <summary>
    /// Fills a context menu or flyout with the same entries; the item-level bindings resolve
    /// against whichever ExplorerItemViewModel that menu's DataContext holds.
    /// </summary>
    private void AddItemMenuEntries(IList items, bool includeDepartmentShare)
    {
        // Only this entry passes the item itself as its parameter; the other entries bind just a
        // command from the view's DataContext and send no parameter.
        var openFolder = CreateMenuItem("Open", "OpenItemCommand", MaterialIconKind.FolderOpen);
        openFolder.Bind(MenuItem.CommandParameterProperty, new Binding());
        openFolder.Bind(Visual.IsVisibleProperty, new Binding("IsFolderLike"));
        items.Add(openFolder);

        // Files and folders each get their own Open entry, bound to a different command; the
        // opposite IsFolderLike bindings ensure only one is ever visible.
        var openFile = CreateMenuItem("Open", "OpenSelectedAssetCommand", MaterialIconKind.FolderOpen);
        openFile.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderLike"));
        items.Add(openFile);

        var history = CreateMenuItem("Version history", "OpenVersionsSelectedCommand", MaterialIconKind.History);
        history.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderLike"));
        items.Add(history);

        var download = CreateMenuItem("Download", "DownloadSelectedCommand", MaterialIconKind.Download);
        download.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderLike"));
        items.Add(download);

        // Share has no visibility binding, so it shows for files and folders alike.
        items.Add(CreateMenuItem("Share", "ShareSelectedCommand", MaterialIconKind.ShareVariant));

        if (includeDepartmentShare)
        {
            var departmentShare = CreateMenuItem("Departmanlar arasında paylaş", "OpenFolderSharingSelectedCommand", null);
            // Shares its visibility flag with the Permissions entry below, and that flag comes
            // from the view's DataContext rather than from the item.
            departmentShare.Bind(Visual.IsVisibleProperty, RootBinding("CanManageFolderPermissions"));
            items.Add(departmentShare);
        }

        var favorite = CreateMenuItem("Favorite", "ToggleFavoriteSelectedCommand", MaterialIconKind.StarOutline);
        favorite.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderLike"));
        items.Add(favorite);

        // The selected item's other views and settings, each shown where the view model's flags
        // (or the item's kind) allow it.
        var mediaViewer = CreateMenuItem("View", "OpenMediaViewerSelectedCommand", MaterialIconKind.Eye);
        // These three entries read flags from the item: View follows CanShowThumbnail, Review
        // follows IsVideo, and Add reference is hidden for folder-like items.
        mediaViewer.Bind(Visual.IsVisibleProperty, new Binding("CanShowThumbnail"));
        items.Add(mediaViewer);

        var review = CreateMenuItem("Review", "ReviewSelectedCommand", MaterialIconKind.MovieEditOutline);
        review.Bind(Visual.IsVisibleProperty, new Binding("IsVideo"));
        items.Add(review);

        var reference = CreateMenuItem("Add reference", "CreateReferenceCommand", MaterialIconKind.LinkVariant);
        reference.Bind(Visual.IsVisibleProperty, new Binding("!IsFolderLike"));
        items.Add(reference);

        var updateReference = CreateMenuItem("Update reference", "UpdateReferenceCommand", MaterialIconKind.Update);
        // Visibility comes from the view's DataContext, so every item's menu shows or hides this
        // entry together, whichever item it belongs to.
        updateReference.Bind(Visual.IsVisibleProperty, RootBinding("CanUpdateReference"));
        items.Add(updateReference);

        var activity = CreateMenuItem("Activity", "OpenActivityLogsSelectedCommand", MaterialIconKind.TimelineClockOutline);
        activity.Bind(Visual.IsVisibleProperty, RootBinding("SelectedHasActivity"));
        items.Add(activity);

        var permissions = CreateMenuItem("Permissions", "OpenFolderPermissionsSelectedCommand", MaterialIconKind.ShieldAccount);
        permissions.Bind(Visual.IsVisibleProperty, RootBinding("CanManageFolderPermissions"));
        items.Add(permissions);

        var sync = CreateMenuItem("Sync setup", "OpenSyncSetupSelectedCommand", MaterialIconKind.FolderSync);
        // IsNotNull shows Sync setup only when the item has a non-null Folder.
        sync.Bind(Visual.IsVisibleProperty, new Binding("Folder") { Converter = ObjectConverters.IsNotNull });
        items.Add(sync);

        // The separator sets Rename and Delete apart from the entries above.
        items.Add(new Separator());

        items.Add(CreateMenuItem("Rename", "BeginRenameSelectedCommand", MaterialIconKind.Pencil));

        // Passing null skips the default icon, so Delete can get its own icon whose foreground
        // comes from the danger resource.
        var delete = CreateMenuItem("Delete", "BeginDeleteSelectedCommand", null);
        delete.Classes.Add("danger");
        var deleteIcon = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 16, Height = 16 };
        deleteIcon.Bind(MaterialIcon.ForegroundProperty, deleteIcon.GetResourceObservable("App.Danger"));
        delete.Icon = deleteIcon;
        items.Add(delete);
    }

    /// <summary>
    /// Every command binds through RootBinding, so it resolves on the view's DataContext even
    /// inside a popup; a null icon kind leaves the item with no icon, and any other kind gets a 16
    /// by 16 MaterialIcon.
    /// </summary>
    private MenuItem CreateMenuItem(string header, string commandPath, MaterialIconKind? icon)
    {
        var menuItem = new MenuItem { Header = header };
        menuItem.Bind(MenuItem.CommandProperty, RootBinding(commandPath));
        if (icon is { } kind)
            menuItem.Icon = new MaterialIcon { Kind = kind, Width = 16, Height = 16 };
        return menuItem;
    }

    /// <summary>
    /// Centred, ellipsis-trimmed muted text bound to textPath. The Bottom dock value only has an
    /// effect in the card's DockPanel.
    /// </summary>
    private static TextBlock CreateDetailText(string textPath, double fontSize)
    {
        var text = new TextBlock
        {
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        DockPanel.SetDock(text, Dock.Bottom);
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("App.TextMuted"));
        return text;
    }

    /// <summary>
    /// Makes a centred square icon whose visibility follows visibilityPath; a leading "!" in the
    /// path inverts the flag, as the row's file icon does.
    /// </summary>
    private static MaterialIcon CreateTypeIcon(MaterialIconKind kind, double size, string visibilityPath)
    {
        var icon = new MaterialIcon
        {
            Kind = kind,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// Resolves against this view (the element named "Root"), so bindings inside generated cards
    /// and popup menus still reach the view model.
    /// </summary>
    private Binding RootBinding(string path) => new($"DataContext.{path}") { Source = this };
}
