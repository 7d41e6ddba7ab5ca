/*
 * Builds three small UI templates for the admin page. Each one makes a new control tree, binds it
 * to the current data item, and returns the root. Build_8 builds a grid row: a title and subtitle
 * on the left, then two outline buttons whose commands come from the AdminViewModel on the element
 * named Root. Build_9 and Build_10 build a title and subtitle stack only. Every element follows
 * the same order: BeginInit, add it to its parent, PushParent, set properties and bindings,
 * PopParent, EndInit. This keeps the context's parent stack matched to the tree being built.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private partial class XamlClosure_44
    {
        /// <summary>
        /// Returns a new Grid on every call, so each item gets its own controls and bindings.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            // The grid is stored as the context's intermediate root before any children exist, so
            // later steps that consult the context can reach the tree's top element.
            context.IntermediateRoot = new Grid();
            var row = (Grid)context.IntermediateRoot;
            ((ISupportInitialize)row).BeginInit();
            context.PushParent(row);
            // The first column takes whatever width the two Auto button columns leave. For a
            // 400-wide row with buttons 80 and 60 wide, plus the settings button's 6 right margin,
            // the text column gets 400 - 86 - 60 = 254.
            var columns = new ColumnDefinitions { Capacity = 3 };
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            row.ColumnDefinitions = columns;
            // Adds 4 above and 4 below. With no other spacing, two stacked rows end up 8 apart.
            row.Margin = new Thickness(0, 4, 0, 4);

            // Holds the title and subtitle in the star column, vertically centred against the
            // taller buttons.
            var texts = new StackPanel();
            ((ISupportInitialize)texts).BeginInit();
            row.Children.Add(texts);
            context.PushParent(texts);
            Grid.SetColumn(texts, 0);
            texts.Spacing = 2;
            texts.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            texts.Children.Add(title);
            context.PushParent(title);
            // Binds to a property of the row's own data context, found through
            // XamlIlHelpers.sgo(). The INPC accessor re-reads the value when the item raises
            // PropertyChanged for it.
            var titleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.sgo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The target property is set just before ProvideValue so the extension knows which
            // property it serves. It is cleared right after, so the next extension doesn't see a
            // stale target.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding titleTextBinding = titleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.TextProperty, titleTextBinding);
            title.FontWeight = FontWeight.SemiBold;
            // A dynamic resource lookup rather than a fixed brush, so the colour follows any later
            // change to the "Admin.Text" resource.
            var titleBrush = new DynamicResourceExtension("Admin.Text");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase titleBrushBinding = titleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.ForegroundProperty, titleBrushBinding);
            // Pops the title before EndInit so the parent stack again points at the text panel for
            // the subtitle.
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var subtitle = new TextBlock();
            ((ISupportInitialize)subtitle).BeginInit();
            texts.Children.Add(subtitle);
            context.PushParent(subtitle);
            // Same pattern as the title, but the path goes through XamlIlHelpers.sgr(). The text
            // is smaller and uses the "Admin.Muted" brush.
            var subtitleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.sgr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding subtitleTextBinding = subtitleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.TextProperty, subtitleTextBinding);
            subtitle.FontSize = 11;
            var subtitleBrush = new DynamicResourceExtension("Admin.Muted");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase subtitleBrushBinding = subtitleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.ForegroundProperty, subtitleBrushBinding);
            context.PopParent();
            ((ISupportInitialize)subtitle).EndInit();

            // Closes the text panel so the buttons below are pushed under the grid, not under the
            // panel.
            context.PopParent();
            ((ISupportInitialize)texts).EndInit();

            // Sits in the first Auto column. Its width, including the 6 right margin, comes off
            // the star column.
            var settingsButton = new Button();
            ((ISupportInitialize)settingsButton).BeginInit();
            row.Children.Add(settingsButton);
            context.PushParent(settingsButton);
            Grid.SetColumn(settingsButton, 1);
            settingsButton.Classes.Add("outline");
            settingsButton.Content = "Ayarlar";
            settingsButton.MinHeight = 32;
            settingsButton.Margin = new Thickness(0, 0, 6, 0);
            // The row's data context is the item, not the page, so the command path starts at the
            // element named Root. It reads Root's DataContext, casts it to AdminViewModel, and
            // then takes the property from XamlIlHelpers.sgt(). The name scope from the context
            // must already contain Root for this lookup.
            var settingsCommand = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<AdminViewModel>()
                .Property(XamlIlHelpers.sgt(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding settingsCommandBinding = settingsCommand.ProvideValue(context);
            context.ProvideTargetProperty = null;
            settingsButton.Bind(Button.CommandProperty, settingsCommandBinding);
            // A compiled binding with no path binds to the data context itself. The command
            // therefore receives this row's item as its parameter and can tell which entry was
            // clicked.
            var settingsParameter = new CompiledBindingExtension();
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            CompiledBinding settingsParameterBinding = settingsParameter.ProvideValue(context);
            context.ProvideTargetProperty = null;
            settingsButton.Bind(Button.CommandParameterProperty, settingsParameterBinding);
            context.PopParent();
            ((ISupportInitialize)settingsButton).EndInit();

            // Built the same way as the settings button, but in column 2 and with no margin, so it
            // sits flush with the row's right edge.
            var deleteButton = new Button();
            ((ISupportInitialize)deleteButton).BeginInit();
            row.Children.Add(deleteButton);
            context.PushParent(deleteButton);
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Classes.Add("outline");
            deleteButton.Content = "Sil";
            deleteButton.MinHeight = 32;
            // Same Root-based path as the settings command, ending at the property from
            // XamlIlHelpers.sgv() instead.
            var deleteCommand = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<AdminViewModel>()
                .Property(XamlIlHelpers.sgv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding deleteCommandBinding = deleteCommand.ProvideValue(context);
            context.ProvideTargetProperty = null;
            deleteButton.Bind(Button.CommandProperty, deleteCommandBinding);
            // Again passes the row's own item, so the delete command acts on the entry shown in
            // this row.
            var deleteParameter = new CompiledBindingExtension();
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            CompiledBinding deleteParameterBinding = deleteParameter.ProvideValue(context);
            context.ProvideTargetProperty = null;
            deleteButton.Bind(Button.CommandParameterProperty, deleteParameterBinding);
            context.PopParent();
            ((ISupportInitialize)deleteButton).EndInit();

            // Pops the grid last, leaving the parent stack as it was before this method pushed
            // anything.
            context.PopParent();
            ((ISupportInitialize)row).EndInit();
            return row;
        }

        /// <summary>
        /// Returns a new two-line stack with no buttons. The title comes from XamlIlHelpers.shk()
        /// and the subtitle from XamlIlHelpers.shm(), both read from the current item.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            var panel = (StackPanel)context.IntermediateRoot;
            ((ISupportInitialize)panel).BeginInit();
            context.PushParent(panel);
            // Matches the 2 spacing of Build_8's text panel, so lines look the same across the
            // templates.
            panel.Spacing = 2;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            panel.Children.Add(title);
            context.PushParent(title);
            var titleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.shk(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding titleTextBinding = titleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.TextProperty, titleTextBinding);
            title.FontWeight = FontWeight.SemiBold;
            var titleBrush = new DynamicResourceExtension("Admin.Text");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase titleBrushBinding = titleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.ForegroundProperty, titleBrushBinding);
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var subtitle = new TextBlock();
            ((ISupportInitialize)subtitle).BeginInit();
            panel.Children.Add(subtitle);
            context.PushParent(subtitle);
            var subtitleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.shm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding subtitleTextBinding = subtitleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.TextProperty, subtitleTextBinding);
            subtitle.FontSize = 11;
            var subtitleBrush = new DynamicResourceExtension("Admin.Muted");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase subtitleBrushBinding = subtitleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.ForegroundProperty, subtitleBrushBinding);
            context.PopParent();
            ((ISupportInitialize)subtitle).EndInit();

            context.PopParent();
            ((ISupportInitialize)panel).EndInit();
            return panel;
        }

        /// <summary>
        /// Same shape as Build_9, but the paths come from XamlIlHelpers.shq() and
        /// XamlIlHelpers.shs().
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            var panel = (StackPanel)context.IntermediateRoot;
            ((ISupportInitialize)panel).BeginInit();
            context.PushParent(panel);
            panel.Spacing = 2;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            panel.Children.Add(title);
            context.PushParent(title);
            var titleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.shq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding titleTextBinding = titleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.TextProperty, titleTextBinding);
            title.FontWeight = FontWeight.SemiBold;
            // Only this template trims its title. A title wider than the space given ends in an
            // ellipsis instead of being clipped or widening the panel.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var titleBrush = new DynamicResourceExtension("Admin.Text");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase titleBrushBinding = titleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            title.Bind(TextBlock.ForegroundProperty, titleBrushBinding);
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var subtitle = new TextBlock();
            ((ISupportInitialize)subtitle).BeginInit();
            panel.Children.Add(subtitle);
            context.PushParent(subtitle);
            var subtitleText = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.shs(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding subtitleTextBinding = subtitleText.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.TextProperty, subtitleTextBinding);
            // The subtitle is not trimmed, unlike the title above it.
            subtitle.FontSize = 11;
            var subtitleBrush = new DynamicResourceExtension("Admin.Muted");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase subtitleBrushBinding = subtitleBrush.ProvideValue(context);
            context.ProvideTargetProperty = null;
            subtitle.Bind(TextBlock.ForegroundProperty, subtitleBrushBinding);
            context.PopParent();
            ((ISupportInitialize)subtitle).EndInit();

            // Pops and finishes the panel before returning it, so the caller receives a fully
            // initialised tree.
            context.PopParent();
            ((ISupportInitialize)panel).EndInit();
            return panel;
        }
    }
}
