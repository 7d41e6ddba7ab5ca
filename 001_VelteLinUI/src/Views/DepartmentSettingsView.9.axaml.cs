// Source: VelteLin.UI/Views/DepartmentSettingsView.axaml

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Data;
using System;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace VelteLin.UI.Views
{
    public partial class DepartmentSettingsView : UserControl
    {
        private partial class XamlClosure_52
        {
            /// <summary>
            /// Build_24 builds one two-column row: three stacked lines of text on the left and a
            /// button on the right. Each element goes through the same steps: create, BeginInit,
            /// add to the parent's Children, PushParent, set properties and bindings, PopParent,
            /// EndInit. Every PushParent is matched by a PopParent, so the context's parent stack
            /// stays balanced for the markup extensions that read it.
            /// </summary>
            public static object Build_24(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                // The root is stored on the context before any child is built, so the markup
                // extensions created below can reach it.
                context.IntermediateRoot = new Grid();
                object rootObject = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)rootObject).BeginInit();
                var rootGrid = (Grid)rootObject;
                context.PushParent(rootGrid);

                // Column 0 is Star and takes whatever width remains, while column 1 is Auto and
                // sizes to the button. For example, a 400-wide row with a 60-wide button leaves
                // 340 for the text panel.
                var columns = new ColumnDefinitions { Capacity = 2 };
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                rootGrid.ColumnDefinitions = columns;
                Controls gridChildren = rootGrid.Children;

                var infoPanel = new StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)infoPanel).BeginInit();
                // The panel joins the grid before it is pushed and configured, so it already has
                // its parent when its children's resource references are created.
                gridChildren.Add(infoPanel);
                context.PushParent(infoPanel);
                Grid.SetColumn(infoPanel, 0);
                infoPanel.Spacing = 1;
                infoPanel.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                Controls infoChildren = infoPanel.Children;

                var titleText = new TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)titleText).BeginInit();
                infoChildren.Add(titleText);
                context.PushParent(titleText);
                // No source is set, so this path starts at the TextBlock's own DataContext (the
                // row's data item) and reads one change-notifying property from it.
                var titleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.vld(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                // The target property is set only around the ProvideValue call and cleared
                // straight after, so the next extension does not see a stale target.
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var titleTextValue = titleBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                titleText.Bind(TextBlock.TextProperty, (BindingBase)titleTextValue);
                // A DynamicResource binding keeps the foreground in step with the resource if it
                // is replaced later, such as on a theme change.
                var titleForeground = new DynamicResourceExtension("App.Shell.Foreground");
                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                var titleForegroundValue = titleForeground.ProvideValue(context);
                context.ProvideTargetProperty = null;
                titleText.Bind(TextBlock.ForegroundProperty, titleForegroundValue);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)titleText).EndInit();

                var indexText = new TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)indexText).BeginInit();
                infoChildren.Add(indexText);
                context.PushParent(indexText);
                // StringFormat wraps the bound value, so a value of 3 is shown as "Index 3".
                var indexBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.vlf(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()) { StringFormat = "Index {0}" };
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var indexTextValue = indexBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                indexText.Bind(TextBlock.TextProperty, (BindingBase)indexTextValue);
                // A StaticResource is resolved once, here, through the parents pushed on the
                // context. Later changes to the resource are not picked up.
                var indexFontSize = new StaticResourceExtension("Settings.CaptionSize");
                context.ProvideTargetProperty = TextBlock.FontSizeProperty;
                object indexFontSizeValue = indexFontSize.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The resolved font size is applied once as a value, not through Bind, since a
                // static resource yields a value rather than a binding.
                CompiledAvaloniaXaml.XamlDynamicSetters.abji(indexText, indexFontSizeValue);
                var indexForeground = new DynamicResourceExtension("App.Shell.MutedForeground");
                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                var indexForegroundValue = indexForeground.ProvideValue(context);
                context.ProvideTargetProperty = null;
                indexText.Bind(TextBlock.ForegroundProperty, indexForegroundValue);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)indexText).EndInit();

                var detailText = new TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)detailText).BeginInit();
                infoChildren.Add(detailText);
                context.PushParent(detailText);
                var detailBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.vli(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var detailTextValue = detailBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                detailText.Bind(TextBlock.TextProperty, (BindingBase)detailTextValue);
                var detailFontSize = new StaticResourceExtension("Settings.CaptionSize");
                context.ProvideTargetProperty = TextBlock.FontSizeProperty;
                object detailFontSizeValue = detailFontSize.ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.abji(detailText, detailFontSizeValue);
                // Long detail text is cut with an ellipsis. The Star column bounds its width, so
                // it cannot push the button out of the row.
                detailText.TextTrimming = TextTrimming.CharacterEllipsis;
                var detailForeground = new DynamicResourceExtension("App.Shell.MutedForeground");
                context.ProvideTargetProperty = TextBlock.ForegroundProperty;
                var detailForegroundValue = detailForeground.ProvideValue(context);
                context.ProvideTargetProperty = null;
                detailText.Bind(TextBlock.ForegroundProperty, detailForegroundValue);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)detailText).EndInit();

                // Popping the panel here makes the grid the current parent again before the button
                // is built as the grid's second child.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)infoPanel).EndInit();

                var removeButton = new Button();
                ((global::System.ComponentModel.ISupportInitialize)removeButton).BeginInit();
                gridChildren.Add(removeButton);
                context.PushParent(removeButton);
                // The button goes in the Auto-sized column.
                Grid.SetColumn(removeButton, 1);
                // The "outline" class lets styles that select on it restyle this button.
                removeButton.Classes.Add("outline");
                removeButton.Content = "Sil";
                // The command cannot come from the row's own DataContext, which is the item. The
                // path therefore finds the element named "Root" in the name scope and reads its
                // DataContext. It casts that to DepartmentSettingsViewModel and then reads a
                // property from the view model.
                var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().ElementName(context.AvaloniaNameScope, "Root").Property((global::Avalonia.Data.Core.IPropertyInfo)StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::VelteLin.UI.ViewModels.DepartmentSettingsViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.vlk(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Button.CommandProperty;
                var commandValue = commandBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                removeButton.Bind(Button.CommandProperty, (BindingBase)commandValue);
                // A CompiledBindingExtension with no path binds to the DataContext itself, so the
                // button hands its own row's item to the command as the parameter.
                var commandParameterBinding = new CompiledBindingExtension();
                context.ProvideTargetProperty = Button.CommandParameterProperty;
                var commandParameterValue = commandParameterBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The parameter binding is applied through a setter helper instead of Bind. The
                // command above receives it as its argument.
                CompiledAvaloniaXaml.XamlDynamicSetters.abiw(removeButton, commandParameterValue);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)removeButton).EndInit();

                // This pops the grid, the last parent still on the stack, which leaves the context
                // as it was before the root was pushed.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)rootObject).EndInit();
                return rootObject;
            }

            /// <summary>
            /// Build_25 builds a single TextBlock that shows one property of its DataContext in a
            /// fixed-width font.
            /// </summary>
            public static object Build_25(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new TextBlock();
                object rootObject = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)rootObject).BeginInit();
                var rootText = (TextBlock)rootObject;
                context.PushParent(rootText);
                // The path has no explicit source, so it reads the property from whatever item the
                // TextBlock receives as DataContext.
                var textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.vef(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var textValue = textBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                rootText.Bind(TextBlock.TextProperty, (BindingBase)textValue);
                // The family string lists Consolas first and Courier New as the fallback. The base
                // URI is passed so that any relative font reference resolves against the markup's
                // location.
                rootText.FontFamily = new FontFamily(((IUriContext)context).BaseUri, "Consolas,Courier New");
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)rootObject).EndInit();
                return rootObject;
            }
        }
    }
}
