/*
 * Builds a bordered panel in code with a wrapping summary line, a row of two combo boxes and a
 * save button, and an error line beneath. Every changing value comes from a binding made by
 * CreateBinding. CreateBinding turns a property descriptor from XamlIlHelpers into a compiled
 * binding. That binding is resolved through the service provider passed to Build_8, so the
 * caller's provider must be the one the panel is meant to bind against.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace VelteLin.UI.Views
{
    public partial class DirectorPanelView : UserControl
    {
        private partial class XamlClosure_53
        {
            public static object Build_8(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // The style class lets stylesheet selectors for "overview-panel" style this
                // border.
                border.Classes.Add("overview-panel");

                var content = new StackPanel
                {
                    Spacing = 8
                };
                border.Child = content;

                var summaryText = new TextBlock();
                content.Children.Add(summaryText);
                summaryText.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.wbe(), serviceProvider));
                summaryText.TextWrapping = TextWrapping.Wrap;

                // The WrapPanel lets the combo boxes and button move onto a new row when space
                // runs short, and their right and bottom margins of 8 keep them apart across rows.
                var wrapPanel = new WrapPanel();
                content.Children.Add(wrapPanel);

                var requesterBox = new ComboBox();
                wrapPanel.Children.Add(requesterBox);
                // Items and selection are bound separately, so the selected item has to be one of
                // the bound items for the box to show it.
                requesterBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(XamlIlHelpers.wbg(), serviceProvider));
                requesterBox.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding(XamlIlHelpers.wbj(), serviceProvider));
                requesterBox.MinWidth = 150;
                requesterBox.Margin = new Thickness(0, 0, 8, 8);
                // The combo box has no visible label, so this automation name is what assistive
                // tools announce.
                AutomationProperties.SetName(requesterBox, "Revizyonu isteyen");

                var departmentBox = new ComboBox();
                wrapPanel.Children.Add(departmentBox);
                departmentBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(XamlIlHelpers.wbl(), serviceProvider));
                departmentBox.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding(XamlIlHelpers.wbo(), serviceProvider));
                departmentBox.MinWidth = 180;
                departmentBox.Margin = new Thickness(0, 0, 8, 8);
                AutomationProperties.SetName(departmentBox, "Kaynak departman");

                var saveButton = new Button();
                wrapPanel.Children.Add(saveButton);
                saveButton.Classes.Add("overview-button");
                saveButton.Content = "Kaydet";
                // The button has no click handler, so saving happens only through the bound
                // command.
                saveButton.Bind(Button.CommandProperty, CreateBinding(XamlIlHelpers.wbq(), serviceProvider));

                var errorText = new TextBlock();
                content.Children.Add(errorText);
                errorText.Classes.Add("panel-error");
                errorText.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.wbt(), serviceProvider));

                return border;
            }

            private static BindingBase CreateBinding(IPropertyInfo property, IServiceProvider serviceProvider)
            {
                // The property is read through an INotifyPropertyChanged accessor, so the controls
                // update when the source raises change notifications.
                var path = new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
            }
        }
    }
}
