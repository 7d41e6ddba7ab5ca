/*
 * Builds the visual tree for one file explorer entry: a root Panel holding two alternative
 * layouts, a six-column list row and a two-column tile row, placed in the same area. Which row
 * shows is set by visibility bindings that reach the element named "Root" and read its DataContext
 * as a FileExplorerViewModel. Every other binding reads properties of the entry's own data
 * context. Theme colours come from resource keys through BindResource. Build_8 uses the four small
 * helpers below to create each control and returns the root Panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;
using System;

namespace VelteLin.UI.Views;

public partial class FileExplorerView : UserControl
{
    private partial class XamlClosure_56
    {
        /// <summary>
        /// Each call creates a new set of controls, so no control instance is shared between
        /// entries.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            // The context has to exist before the two rows are bound, because their visibility
            // bindings find "Root" through its name scope.
            XamlIlContext.Context<FileExplorerView> context = CreateContext(serviceProvider);
            // A Panel puts both rows in the same space, so only their visibility bindings keep
            // them from drawing over each other.
            var root = new Panel();

            // List layout
            var listRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(52, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                },
                MinHeight = 40,
            };
            // The fixed columns add up to 44+52+120+160+100 = 476 px, and the star column for the
            // name gets the rest; in an 800 px wide row that is 324 px. Visibility is read from
            // the view model through Root, not from the entry itself.
            listRow.Bind(Visual.IsVisibleProperty, BindToRoot(context.AvaloniaNameScope, XamlIlHelpers.wlj()));
            root.Children.Add(listRow);

            var listThumbnail = new Border
            {
                Width = 36,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
            };
            // The 36×28 box sits in the 44 px column. With ClipToBounds set, anything drawn past
            // the rounded corners is cut off.
            Grid.SetColumn(listThumbnail, 0);
            BindResource(listThumbnail, Border.BackgroundProperty, "App.SurfaceMuted");
            listRow.Children.Add(listThumbnail);

            // This Panel stacks the image and the three icons in the same box. Each child has its
            // own visibility binding, and those bindings decide which ones show.
            var thumbnailContent = new Panel();
            listThumbnail.Child = thumbnailContent;

            // UniformToFill fills the whole box and crops whatever overflows. The border's
            // clipping hides the cropped part.
            var listImage = new Image { Stretch = Stretch.UniformToFill };
            listImage.Bind(Image.SourceProperty, BindTo(XamlIlHelpers.qxa()));
            listImage.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.qxc()));
            thumbnailContent.Children.Add(listImage);

            // The icon kinds are given as raw enum numbers. At 16 px the icon fits inside the 28
            // px high box.
            var accentIcon = CreateIcon((MaterialIconKind)3123, 16);
            accentIcon.HorizontalAlignment = HorizontalAlignment.Center;
            BindResource(accentIcon, TemplatedControl.ForegroundProperty, "App.Accent");
            accentIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wrr()));
            thumbnailContent.Children.Add(accentIcon);

            var blueIcon = CreateIcon((MaterialIconKind)2891, 16);
            // This is a fixed ARGB brush, not a resource key, so it does not change when theme
            // resources change. The accent icon above does.
            blueIcon.Foreground = new ImmutableSolidColorBrush(0xFF3B82F6);
            blueIcon.HorizontalAlignment = HorizontalAlignment.Center;
            blueIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.qxe()));
            thumbnailContent.Children.Add(blueIcon);

            var violetIcon = CreateIcon((MaterialIconKind)2973, 16);
            violetIcon.Foreground = new ImmutableSolidColorBrush(0xFF8B5CF6);
            violetIcon.HorizontalAlignment = HorizontalAlignment.Center;
            violetIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wst()));
            thumbnailContent.Children.Add(violetIcon);

            var typeBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Left alignment lets the badge size itself to its text instead of stretching across
            // the 52 px column.
            Grid.SetColumn(typeBadge, 1);
            BindResource(typeBadge, Border.BackgroundProperty, "App.BadgeBackground");
            listRow.Children.Add(typeBadge);

            var typeBadgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            };
            typeBadgeText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wtb()));
            BindResource(typeBadgeText, TextBlock.ForegroundProperty, "App.BadgeForeground");
            typeBadge.Child = typeBadgeText;

            var namePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The name panel goes into the star column, so it is the part that grows or shrinks
            // with the row width.
            Grid.SetColumn(namePanel, 2);
            listRow.Children.Add(namePanel);

            var favoriteStar = new TextBlock
            {
                Text = "★",
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFF59E0B),
            };
            // The star is always in the tree. Only its visibility binding hides it.
            favoriteStar.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wte()));
            namePanel.Children.Add(favoriteStar);

            var listName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            listName.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.qwx()));
            namePanel.Children.Add(listName);

            var listStatusIcon = CreateIcon((MaterialIconKind)4316, 14);
            BindResource(listStatusIcon, TemplatedControl.ForegroundProperty, "App.Accent");
            // The same visibility path is used for statusText below and for the tile layout's
            // status icon, so all three appear and disappear together.
            listStatusIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wsj()));
            listStatusIcon.Bind(ToolTip.TipProperty, BindTo(XamlIlHelpers.wsl()));
            namePanel.Children.Add(listStatusIcon);

            var secondStatusIcon = CreateIcon((MaterialIconKind)70, 14);
            BindResource(secondStatusIcon, TemplatedControl.ForegroundProperty, "App.Accent");
            // This icon has its own visibility and tooltip paths, so it can show apart from the
            // first status icon.
            secondStatusIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wsn()));
            secondStatusIcon.Bind(ToolTip.TipProperty, BindTo(XamlIlHelpers.wsp()));
            namePanel.Children.Add(secondStatusIcon);

            var statusText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            statusText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wtg()));
            BindResource(statusText, TextBlock.ForegroundProperty, "App.TextMuted");
            // Binding visibility to the same path as listStatusIcon keeps the text and the icon
            // showing or hiding as a pair.
            statusText.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wsj()));
            namePanel.Children.Add(statusText);

            var tagBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(tagBadge, Border.BackgroundProperty, "App.BadgeBackground");
            // When its visibility binding is false, the hidden badge takes no space in the
            // horizontal StackPanel.
            tagBadge.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wsf()));
            namePanel.Children.Add(tagBadge);

            var tagBadgeText = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            tagBadgeText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wsd()));
            BindResource(tagBadgeText, TextBlock.ForegroundProperty, "App.BadgeForeground");
            tagBadge.Child = tagBadgeText;

            var thirdColumnText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // Columns 3, 4 and 5 are 120, 160 and 100 px wide. Each text here is vertically
            // centred in its cell, and only the theme brush differs between the third column and
            // the other two.
            Grid.SetColumn(thirdColumnText, 3);
            thirdColumnText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wti()));
            BindResource(thirdColumnText, TextBlock.ForegroundProperty, "App.TextSecondary");
            listRow.Children.Add(thirdColumnText);

            var fourthColumnText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
            };
            Grid.SetColumn(fourthColumnText, 4);
            fourthColumnText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wrz()));
            BindResource(fourthColumnText, TextBlock.ForegroundProperty, "App.TextMuted");
            listRow.Children.Add(fourthColumnText);

            var fifthColumnText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
            };
            Grid.SetColumn(fifthColumnText, 5);
            fifthColumnText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.qxk()));
            BindResource(fifthColumnText, TextBlock.ForegroundProperty, "App.TextMuted");
            listRow.Children.Add(fifthColumnText);

            // Tile layout
            var tileRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(48, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
                MinHeight = 56,
                Margin = new Thickness(0, 2, 0, 2),
            };
            // The tile row is at least 56 px high, compared with 40 px for the list row. The 2 px
            // top and bottom margin adds space between tiles.
            tileRow.Bind(Visual.IsVisibleProperty, BindToRoot(context.AvaloniaNameScope, XamlIlHelpers.wnl()));
            root.Children.Add(tileRow);

            var tileThumbnail = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
            };
            // The 40×40 thumbnail fits in the 48 px column, which leaves 8 px before the details
            // start their own 10 px left margin.
            Grid.SetColumn(tileThumbnail, 0);
            BindResource(tileThumbnail, Border.BackgroundProperty, "App.SurfaceMuted");
            tileRow.Children.Add(tileThumbnail);

            var tileImage = new Image { Stretch = Stretch.UniformToFill };
            // It uses the same source and visibility paths as the list image, so both layouts show
            // the same picture for an entry.
            tileImage.Bind(Image.SourceProperty, BindTo(XamlIlHelpers.qxa()));
            tileImage.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.qxc()));
            tileThumbnail.Child = tileImage;

            var tileDetails = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tileDetails, 1);
            tileRow.Children.Add(tileDetails);

            var tileTitle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            tileDetails.Children.Add(tileTitle);

            var tileName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The name shares its text path with the list layout's name.
            tileName.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.qwx()));
            tileTitle.Children.Add(tileName);

            // This copies the list status icon, with the same kind, size, colour, visibility and
            // tooltip paths, so the status looks the same in both layouts.
            var tileStatusIcon = CreateIcon((MaterialIconKind)4316, 14);
            BindResource(tileStatusIcon, TemplatedControl.ForegroundProperty, "App.Accent");
            tileStatusIcon.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.wsj()));
            tileStatusIcon.Bind(ToolTip.TipProperty, BindTo(XamlIlHelpers.wsl()));
            tileTitle.Children.Add(tileStatusIcon);

            var tileSubtitle = new TextBlock { FontSize = 12 };
            // The subtitle is the tile layout's only text line below the name. It uses a text path
            // that the list row does not use.
            tileSubtitle.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.wtk()));
            BindResource(tileSubtitle, TextBlock.ForegroundProperty, "App.TextMuted");
            tileDetails.Children.Add(tileSubtitle);

            return root;
        }

        /// <summary>
        /// CreateIcon sets a square size and vertical centring. Callers set horizontal alignment
        /// and foreground themselves afterwards.
        /// </summary>
        private static MaterialIcon CreateIcon(MaterialIconKind kind, double size) =>
            new MaterialIcon
            {
                Kind = kind,
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center,
            };

        /// <summary>
        /// The path has no explicit source, so it starts at the target control's DataContext. The
        /// property is read through an INotifyPropertyChanged accessor, so the target updates when
        /// the entry raises change notifications.
        /// </summary>
        private static CompiledBinding BindTo(IPropertyInfo property) =>
            new CompiledBinding(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// This path first looks up the element named "Root" in the given name scope and reads its
        /// DataContext as an Avalonia property. It then casts that value to FileExplorerViewModel
        /// and reads the given property from it. If Root's DataContext is of another type, the path
        /// stops at the cast.
        /// </summary>
        private static CompiledBinding BindToRoot(INameScope nameScope, IPropertyInfo property) =>
            new CompiledBinding(new CompiledBindingPathBuilder()
                .ElementName(nameScope, "Root")
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<FileExplorerViewModel>()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// GetResourceObservable supplies the current value for the key and then new values when
        /// resources change, so these colours follow theme switches without rebuilding the tree.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));
    }
}
