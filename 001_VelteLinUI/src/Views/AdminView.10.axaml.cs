/*
 * Builds the controls for several item templates of the admin view, where each Build_ method makes
 * its own context, constructs one control tree, binds its properties to the item in its
 * DataContext and returns the root control. Every tree follows the same order: BeginInit,
 * PushParent, set values and bindings, build and add children, PopParent, EndInit. The three
 * private helpers hold the repeated binding steps. InpcBinding makes a one-step property path,
 * while ProvideBinding and MutedForeground resolve an extension against a target property that
 * they set on the shared context and then clear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using VelteLin.UI.ViewModels.Pages;
using CompiledAvaloniaXaml;
using System;
using System.ComponentModel;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private partial class XamlClosure_44
    {
        /// <summary>
        /// Builds a compiled binding whose path reads a single property through change notification
        /// (INotifyPropertyChanged), so the target updates when the item raises a change for that
        /// property.
        /// </summary>
        private static CompiledBindingExtension InpcBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        private static CompiledBinding ProvideBinding(XamlIlContext.Context<AdminView> context, CompiledBindingExtension extension, AvaloniaProperty target)
        {
            // The extension reads ProvideTargetProperty while it resolves, so the target must be
            // set before ProvideValue.
            context.ProvideTargetProperty = target;
            CompiledBinding binding = extension.ProvideValue((IServiceProvider)context);
            // Clearing the target stops a later resolution on the same context from seeing this
            // property.
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Resolves the "Admin.Muted" resource as a dynamic resource, so the text colour follows
        /// the resource if it changes. Each call returns a new binding, so every muted TextBlock
        /// gets its own.
        /// </summary>
        private static BindingBase MutedForeground(XamlIlContext.Context<AdminView> context)
        {
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            BindingBase brush = new DynamicResourceExtension("Admin.Muted").ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            return brush;
        }

        public static object Build_28(IServiceProvider serviceProvider)
        {
            // Every build gets its own context, so templates built one after another share no
            // parent stack or target property.
            XamlIlContext.Context<AdminView> context = CreateContext(serviceProvider);
            var checkBox = new CheckBox();
            // Marks the new control as the root of the tree this context is building.
            context.IntermediateRoot = checkBox;
            ((ISupportInitialize)checkBox).BeginInit();
            // Push and PopParent must stay balanced, so that bindings resolved between them see
            // this control as their parent.
            context.PushParent(checkBox);
            checkBox.Bind(ContentControl.ContentProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.szm()), ContentControl.ContentProperty));
            checkBox.Bind(ToggleButton.IsCheckedProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.szp()), ToggleButton.IsCheckedProperty));
            // Thickness order is left, top, right, bottom, which gives 2 units of space above and
            // below each checkbox.
            checkBox.Margin = new Thickness(0, 2, 0, 2);
            context.PopParent();
            ((ISupportInitialize)checkBox).EndInit();
            return checkBox;
        }

        public static object Build_29(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AdminView> context = CreateContext(serviceProvider);
            var textBlock = new TextBlock();
            context.IntermediateRoot = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            context.PushParent(textBlock);
            textBlock.Bind(TextBlock.TextProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.ser()), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }

        public static object Build_30(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AdminView> context = CreateContext(serviceProvider);
            var dockPanel = new DockPanel();
            context.IntermediateRoot = dockPanel;
            ((ISupportInitialize)dockPanel).BeginInit();
            context.PushParent(dockPanel);
            dockPanel.Margin = new Thickness(0, 4, 0, 4);

            // DockPanel docks children in the order they are added, so the button is placed first
            // and takes the right edge. Because LastChildFill defaults to true, the details panel
            // added after it fills the rest of the width.
            var deleteButton = new Button();
            ((ISupportInitialize)deleteButton).BeginInit();
            dockPanel.Children.Add(deleteButton);
            context.PushParent(deleteButton);
            DockPanel.SetDock(deleteButton, Dock.Right);
            deleteButton.Classes.Add("outline");
            deleteButton.Content = "Sil";
            deleteButton.MinHeight = 32;
            // Inside an item template the DataContext is the item, so the command is reached from
            // the element named "Root". Its DataContext is cast to AdminViewModel and then read
            // through the property from tbb. If the cast fails, the path yields no command.
            var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "Root")
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<AdminViewModel>()
                .Property(XamlIlHelpers.tbb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            deleteButton.Bind(Button.CommandProperty,
                ProvideBinding(context, commandBinding, Button.CommandProperty));
            // A binding with an empty path binds to the DataContext itself, so the command
            // receives the row's item as its parameter.
            deleteButton.Bind(Button.CommandParameterProperty,
                ProvideBinding(context, new CompiledBindingExtension(), Button.CommandParameterProperty));
            context.PopParent();
            ((ISupportInitialize)deleteButton).EndInit();

            var details = new StackPanel();
            ((ISupportInitialize)details).BeginInit();
            dockPanel.Children.Add(details);
            context.PushParent(details);
            // Spacing 2 puts two units between the title, points and note lines.
            details.Spacing = 2;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            details.Children.Add(title);
            context.PushParent(title);
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.TextProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.tbe()), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var points = new TextBlock();
            ((ISupportInitialize)points).BeginInit();
            details.Children.Add(points);
            context.PushParent(points);
            points.FontSize = 12;
            points.Bind(TextBlock.ForegroundProperty, MutedForeground(context));
            // StringFormat applies to the bound value, so 150 is shown as "150 puan".
            CompiledBindingExtension pointsBinding = InpcBinding(XamlIlHelpers.tbh());
            pointsBinding.StringFormat = "{0} puan";
            points.Bind(TextBlock.TextProperty,
                ProvideBinding(context, pointsBinding, TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)points).EndInit();

            var note = new TextBlock();
            ((ISupportInitialize)note).BeginInit();
            details.Children.Add(note);
            context.PushParent(note);
            note.FontSize = 11;
            note.Bind(TextBlock.ForegroundProperty, MutedForeground(context));
            note.Bind(TextBlock.TextProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.tbk()), TextBlock.TextProperty));
            // Wrapping lets a long note grow downward instead of widening the row, and the fill
            // width set by the DockPanel limits how wide it can get.
            note.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)note).EndInit();

            // These pops close the details panel and then the dock panel, so the stack is empty
            // again when the root is returned.
            context.PopParent();
            ((ISupportInitialize)details).EndInit();
            context.PopParent();
            ((ISupportInitialize)dockPanel).EndInit();
            return dockPanel;
        }

        public static object Build_31(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AdminView> context = CreateContext(serviceProvider);
            var textBlock = new TextBlock();
            context.IntermediateRoot = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            context.PushParent(textBlock);
            textBlock.Bind(TextBlock.TextProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.tbs()), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }

        public static object Build_32(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<AdminView> context = CreateContext(serviceProvider);
            var dockPanel = new DockPanel();
            context.IntermediateRoot = dockPanel;
            ((ISupportInitialize)dockPanel).BeginInit();
            context.PushParent(dockPanel);
            dockPanel.Margin = new Thickness(0, 4, 0, 4);

            // Added first and docked right, so the points stay at the right edge of the row.
            var points = new TextBlock();
            ((ISupportInitialize)points).BeginInit();
            dockPanel.Children.Add(points);
            context.PushParent(points);
            DockPanel.SetDock(points, Dock.Right);
            points.FontWeight = FontWeight.SemiBold;
            CompiledBindingExtension pointsBinding = InpcBinding(XamlIlHelpers.tcj());
            pointsBinding.StringFormat = "{0} puan";
            points.Bind(TextBlock.TextProperty,
                ProvideBinding(context, pointsBinding, TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)points).EndInit();

            var rank = new TextBlock();
            ((ISupportInitialize)rank).BeginInit();
            dockPanel.Children.Add(rank);
            context.PushParent(rank);
            CompiledBindingExtension rankBinding = InpcBinding(XamlIlHelpers.tcm());
            // The rank value 3 is shown as "#3".
            rankBinding.StringFormat = "#{0}";
            rank.Bind(TextBlock.TextProperty,
                ProvideBinding(context, rankBinding, TextBlock.TextProperty));
            // A fixed width of 36 keeps the names aligned in one column whatever width the rank
            // text has.
            rank.Width = 36;
            rank.Bind(TextBlock.ForegroundProperty, MutedForeground(context));
            context.PopParent();
            ((ISupportInitialize)rank).EndInit();

            // This is added last with the default dock, so it fills the space between the rank and
            // the points.
            var name = new TextBlock();
            ((ISupportInitialize)name).BeginInit();
            dockPanel.Children.Add(name);
            context.PushParent(name);
            name.Bind(TextBlock.TextProperty,
                ProvideBinding(context, InpcBinding(XamlIlHelpers.tcp()), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)name).EndInit();

            context.PopParent();
            ((ISupportInitialize)dockPanel).EndInit();
            return dockPanel;
        }
    }
}
