/*
 * Builds the visual tree for one review row, a bordered three-column grid for a single
 * RevisionReviewItemViewModel, and returns it as the row. Build_28 creates each control and nests
 * it under its parent. It then sets fixed layout values and wires the control's properties through
 * the small helpers at the end. ItemBinding and ItemProperty read from the row's own item.
 * RootBinding reaches through the element named "Root" to the board's TaskBoardViewModel for the
 * commands. BindValue, BindItemClass and BindResource share one XamlContext, whose target property
 * they set and clear around each ProvideValue, and whose parent stack must be pushed and popped in
 * the same nesting order as the controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using XamlContext = CompiledAvaloniaXaml.XamlIlContext.Context<VelteLin.UI.Views.TaskBoardView>;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_80
    {
        public static object Build_28(IServiceProvider serviceProvider)
        {
            // Every control below follows the same order: BeginInit, attach to its parent,
            // PushParent, set and bind properties, PopParent, then EndInit. This keeps the
            // context's parent stack matching the real nesting.
            XamlContext context = CreateContext(serviceProvider);
            var row = new Border();
            // The row is recorded as the context's intermediate root before any child exists, so
            // later provides inside this call see it.
            context.IntermediateRoot = row;
            row.BeginInit();
            context.PushParent(row);
            row.Classes.Add("revision-review-row");
            // The "done" and "selected" style classes are toggled on the row by the item's Done
            // and Selected values rather than set once.
            BindItemClass(context, row, "done", ItemBinding("Done", item => item.Done));
            BindItemClass(context, row, "selected", ItemBinding("Selected", item => item.Selected));

            var grid = new Grid();
            grid.BeginInit();
            row.Child = grid;
            context.PushParent(grid);
            // The first column is 88 pixels, the same as the media button's width. The star column
            // takes whatever is left, and the auto column fits the done chip. For a 500-pixel row
            // with a 90-pixel chip and spacing s, the details column gets 500 - 88 - 90 - 2s.
            var columns = new ColumnDefinitions();
            columns.Capacity = 3;
            columns.Add(new ColumnDefinition(new GridLength(88, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = ClickMoveTolerance;

            var mediaButton = new Button();
            mediaButton.BeginInit();
            grid.Children.Add(mediaButton);
            context.PushParent(mediaButton);
            mediaButton.Classes.Add("revision-card-media");
            mediaButton.Width = 88;
            mediaButton.Height = 62;
            mediaButton.Padding = new Thickness(0);
            mediaButton.VerticalAlignment = VerticalAlignment.Top;
            mediaButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            mediaButton.VerticalContentAlignment = VerticalAlignment.Stretch;
            ToolTip.SetTip(mediaButton, "Kareyi incele");
            // The command comes from the board view model, but the parameter below is a pathless
            // binding. It resolves to the row's own DataContext, so the command receives this
            // item.
            BindValue(context, mediaButton, Button.CommandProperty, RootBinding(context, "OpenItemCommand", viewModel => viewModel.OpenItemCommand));
            BindValue(context, mediaButton, Button.CommandParameterProperty, new CompiledBindingExtension());

            var mediaPanel = new Panel();
            mediaPanel.BeginInit();
            mediaButton.Content = mediaPanel;
            context.PushParent(mediaPanel);
            BindResource(context, mediaPanel, Panel.BackgroundProperty, "App.SurfaceMuted");

            var placeholderIcon = new MaterialIcon();
            placeholderIcon.BeginInit();
            mediaPanel.Children.Add(placeholderIcon);
            context.PushParent(placeholderIcon);
            // The icon kind is a fixed numeric enum value.
            placeholderIcon.Kind = (MaterialIconKind)3949;
            placeholderIcon.Width = 22;
            placeholderIcon.Height = 22;
            BindResource(context, placeholderIcon, global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "App.TextMuted");
            // The Not step inverts HasThumbnail. With the thumbnail's own binding below, exactly
            // one of icon and image is visible for a boolean HasThumbnail.
            BindValue(context, placeholderIcon, Visual.IsVisibleProperty,
                new CompiledBindingExtension(ItemProperty(new CompiledBindingPathBuilder().Not(), "HasThumbnail", item => item.HasThumbnail).Build()));
            context.PopParent();
            placeholderIcon.EndInit();

            var thumbnail = new Image();
            thumbnail.BeginInit();
            mediaPanel.Children.Add(thumbnail);
            context.PushParent(thumbnail);
            BindValue(context, thumbnail, Image.SourceProperty, ItemBinding("Thumbnail", item => item.Thumbnail));
            // UniformToFill crops the picture to fill the 88 by 62 button instead of leaving bars.
            thumbnail.Stretch = Stretch.UniformToFill;
            BindValue(context, thumbnail, Visual.IsVisibleProperty, ItemBinding("HasThumbnail", item => item.HasThumbnail));
            context.PopParent();
            thumbnail.EndInit();

            context.PopParent();
            mediaPanel.EndInit();
            context.PopParent();
            mediaButton.EndInit();

            var details = new StackPanel();
            details.BeginInit();
            grid.Children.Add(details);
            context.PushParent(details);
            // The media button stays in column 0 by default. The details stack goes to the star
            // column and the done chip to column 2.
            Grid.SetColumn(details, 1);
            details.Spacing = 4;

            var titleButton = new Button();
            titleButton.BeginInit();
            details.Children.Add(titleButton);
            context.PushParent(titleButton);
            titleButton.Classes.Add("revision-card-body");
            titleButton.Padding = new Thickness(0);
            titleButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The title button runs the same OpenItemCommand with the same item parameter as the
            // media button, so either opens the item.
            BindValue(context, titleButton, Button.CommandProperty, RootBinding(context, "OpenItemCommand", viewModel => viewModel.OpenItemCommand));
            BindValue(context, titleButton, Button.CommandParameterProperty, new CompiledBindingExtension());

            var titleText = new TextBlock();
            titleText.BeginInit();
            titleButton.Content = titleText;
            context.PushParent(titleText);
            BindValue(context, titleText, TextBlock.TextProperty, ItemBinding("Title", item => item.Title));
            BindResource(context, titleText, TextBlock.ForegroundProperty, "App.Accent");
            titleText.FontWeight = FontWeight.DemiBold;
            titleText.FontSize = 12;
            context.PopParent();
            titleText.EndInit();
            context.PopParent();
            titleButton.EndInit();

            var summaryButton = new Button();
            summaryButton.BeginInit();
            details.Children.Add(summaryButton);
            context.PushParent(summaryButton);
            summaryButton.Classes.Add("revision-card-body");
            summaryButton.Padding = new Thickness(0);
            summaryButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            summaryButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The summary button uses PickItemCommand instead of OpenItemCommand, which gives a
            // click on the summary a different action from a click on the title or image.
            BindValue(context, summaryButton, Button.CommandProperty, RootBinding(context, "PickItemCommand", viewModel => viewModel.PickItemCommand));
            BindValue(context, summaryButton, Button.CommandParameterProperty, new CompiledBindingExtension());

            var summaryText = new TextBlock();
            summaryText.BeginInit();
            summaryButton.Content = summaryText;
            context.PushParent(summaryText);
            BindValue(context, summaryText, TextBlock.TextProperty, ItemBinding("Summary", item => item.Summary));
            summaryText.TextWrapping = TextWrapping.Wrap;
            summaryText.FontWeight = FontWeight.DemiBold;
            summaryText.FontSize = 13;
            context.PopParent();
            summaryText.EndInit();
            context.PopParent();
            summaryButton.EndInit();

            var metaBadge = new Border();
            metaBadge.BeginInit();
            details.Children.Add(metaBadge);
            context.PushParent(metaBadge);
            metaBadge.Classes.Add("revision-meta-badge");
            // IsVisible is bound to the MetaLine text itself. A string converter turns that value
            // into a bool, so an empty or missing line hides it.
            var metaVisible = ItemBinding("MetaLine", item => item.MetaLine);
            metaVisible.Converter = StringConverters.IsNotNullOrEmpty;
            BindValue(context, metaBadge, Visual.IsVisibleProperty, metaVisible);
            metaBadge.HorizontalAlignment = HorizontalAlignment.Left;

            var metaText = new TextBlock();
            metaText.BeginInit();
            metaBadge.Child = metaText;
            context.PushParent(metaText);
            // The badge text binds to the same MetaLine value that drives the badge's visibility
            // above.
            BindValue(context, metaText, TextBlock.TextProperty, ItemBinding("MetaLine", item => item.MetaLine));
            metaText.TextTrimming = TextTrimming.CharacterEllipsis;
            metaText.FontSize = 11;
            context.PopParent();
            metaText.EndInit();
            context.PopParent();
            metaBadge.EndInit();

            var departmentBadge = new Border();
            departmentBadge.BeginInit();
            details.Children.Add(departmentBadge);
            context.PushParent(departmentBadge);
            // The "warn" class is added next to "revision-meta-badge", so styles can set this
            // badge apart from the meta badge.
            departmentBadge.Classes.Add("revision-meta-badge");
            departmentBadge.Classes.Add("warn");
            BindValue(context, departmentBadge, Visual.IsVisibleProperty, ItemBinding("NeedsDepartmentAssignment", item => item.NeedsDepartmentAssignment));
            departmentBadge.HorizontalAlignment = HorizontalAlignment.Left;

            // This text is fixed and never pushed on the parent stack, so the PopParent after it
            // removes the badge itself.
            var departmentText = new TextBlock();
            departmentText.BeginInit();
            departmentBadge.Child = departmentText;
            departmentText.Text = "Bölüm atanmamış";
            departmentText.FontSize = 11;
            departmentText.EndInit();
            context.PopParent();
            departmentBadge.EndInit();

            var descriptionText = new TextBlock();
            descriptionText.BeginInit();
            details.Children.Add(descriptionText);
            context.PushParent(descriptionText);
            BindValue(context, descriptionText, TextBlock.TextProperty, ItemBinding("Description", item => item.Description));
            // Long descriptions are cut to one line with an ellipsis, not wrapped like the
            // summary.
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;
            BindResource(context, descriptionText, TextBlock.ForegroundProperty, "App.TextMuted");
            descriptionText.FontSize = 11;
            context.PopParent();
            descriptionText.EndInit();

            var channelRevisionText = new TextBlock();
            channelRevisionText.BeginInit();
            details.Children.Add(channelRevisionText);
            context.PushParent(channelRevisionText);
            channelRevisionText.Text = "Kanal revizyonu";
            // The label text is constant, and only its visibility follows IsChannelRevision.
            BindValue(context, channelRevisionText, Visual.IsVisibleProperty, ItemBinding("IsChannelRevision", item => item.IsChannelRevision));
            BindResource(context, channelRevisionText, TextBlock.ForegroundProperty, "App.Accent");
            channelRevisionText.FontSize = 11;
            context.PopParent();
            channelRevisionText.EndInit();

            context.PopParent();
            details.EndInit();

            var doneButton = new Button();
            doneButton.BeginInit();
            grid.Children.Add(doneButton);
            context.PushParent(doneButton);
            Grid.SetColumn(doneButton, 2);
            doneButton.Classes.Add("revision-done-chip");
            // The chip has its own "done" class binding, independent of the row's, so both restyle
            // when Done changes.
            BindItemClass(context, doneButton, "done", ItemBinding("Done", item => item.Done));
            doneButton.Padding = new Thickness(6);
            doneButton.VerticalAlignment = VerticalAlignment.Top;
            // The tooltip and the chip's text both come from MarkReviewedButtonText, so they
            // always show the same wording.
            BindValue(context, doneButton, ToolTip.TipProperty, ItemBinding("MarkReviewedButtonText", item => item.MarkReviewedButtonText));
            BindValue(context, doneButton, Button.CommandProperty, RootBinding(context, "MarkReviewedCommand", viewModel => viewModel.MarkReviewedCommand));
            BindValue(context, doneButton, Button.CommandParameterProperty, new CompiledBindingExtension());

            var doneText = new TextBlock();
            doneText.BeginInit();
            doneButton.Content = doneText;
            context.PushParent(doneText);
            BindValue(context, doneText, TextBlock.TextProperty, ItemBinding("MarkReviewedButtonText", item => item.MarkReviewedButtonText));
            doneText.FontSize = 11;
            context.PopParent();
            doneText.EndInit();
            context.PopParent();
            doneButton.EndInit();

            // The last pops close the grid and then the row, leaving the context's parent stack as
            // it was on entry.
            context.PopParent();
            grid.EndInit();
            context.PopParent();
            row.EndInit();
            return row;
        }

        /// <summary>
        /// Wraps a getter into a read-only property step, with a null setter, for a path whose
        /// target is cast to RevisionReviewItemViewModel. The INPC accessor re-reads the value when
        /// the item raises PropertyChanged for that name, so the name must match the property the
        /// getter reads. A path passed in, such as one with Not already added, is extended rather
        /// than replaced.
        /// </summary>
        private static CompiledBindingPathBuilder ItemProperty<T>(CompiledBindingPathBuilder path, string name, Func<RevisionReviewItemViewModel, T> getter) =>
            path.Property(
                new ClrPropertyInfo(name, target => getter((RevisionReviewItemViewModel)target), null, typeof(T)),
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);

        /// <summary>
        /// Starts a fresh path relative to the target's DataContext, the row item, and builds a
        /// one-step binding.
        /// </summary>
        private static CompiledBindingExtension ItemBinding<T>(string name, Func<RevisionReviewItemViewModel, T> getter) =>
            new CompiledBindingExtension(ItemProperty(new CompiledBindingPathBuilder(), name, getter).Build());

        /// <summary>
        /// Row controls have the item as DataContext, so board-level commands are reached by
        /// another route. The path finds the element named "Root" in the context's name scope,
        /// reads its DataContext, casts it to TaskBoardViewModel, and then reads the named
        /// property. If Root's DataContext is not a TaskBoardViewModel, the cast step does not
        /// yield a value for the property read.
        /// </summary>
        private static CompiledBindingExtension RootBinding<T>(XamlContext context, string name, Func<TaskBoardViewModel, T> getter) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<TaskBoardViewModel>()
                .Property(
                    new ClrPropertyInfo(name, target => getter((TaskBoardViewModel)target), null, typeof(T)),
                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        private static void BindValue(XamlContext context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
        {
            // ProvideValue reads the target property from the context, so it is set just before
            // the call and cleared right after. A later provide for another control therefore
            // never sees this property.
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void BindItemClass(XamlContext context, StyledElement target, string className, CompiledBindingExtension extension)
        {
            // A style class has no AvaloniaProperty, so the target is given as a "class:" string
            // instead. BindClass then adds the class while the binding yields true and removes it
            // otherwise.
            context.ProvideTargetProperty = "class:" + className;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(target, className, binding, null);
        }

        private static void BindResource(XamlContext context, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // A dynamic resource looks up the key from the target's place in the tree and follows
            // later changes to that resource, so theme swaps restyle existing rows.
            var extension = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
