/*
 * Builds navigation controls in code rather than markup: a horizontal panel for laying out items,
 * a plain text button, and a grouped entry that pairs an optional heading with an icon-and-label
 * button. Every button gets its text, icon and highlight from the item it is bound to. A click
 * runs the command found on the enclosing AdminView's data context and passes that item as the
 * parameter. Each call returns a fresh control tree, so one can be made per item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Views
{
    public partial class AdminView : UserControl
    {
        private static partial class NavTemplates
        {
            internal static Control CreateNavItemsPanel()
            {
                // The 6-pixel spacing keeps adjacent horizontal nav buttons apart without extra
                // margins on each button.
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
            }

            internal static Control CreateNavButton()
            {
                var button = new Button();
                button.Classes.Add("admin-nav");
                // The "active" class follows IsSelected, so styles on admin-nav.active highlight the
                // current section.
                button.BindClass("active", new Binding("IsSelected"), null);
                button.Bind(Button.CommandProperty, CreateNavigateCommandBinding());
                // An empty Binding resolves to the button's own data context, so the command
                // receives the nav item that was clicked.
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Padding = new Thickness(12, 8);
                button.MinHeight = 40;

                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                button.Content = label;

                return button;
            }

            internal static Control CreateNavGroupItem()
            {
                // The vertical root stacks the optional group heading directly above the entry
                // button.
                var root = new StackPanel();

                var groupTitle = new TextBlock();
                groupTitle.Classes.Add("admin-group");
                groupTitle.Bind(TextBlock.TextProperty, new Binding("GroupLabel"));
                // The heading is shown only where HasGroupLabel is true, so a group title can
                // appear once above its first entry.
                groupTitle.Bind(Visual.IsVisibleProperty, new Binding("HasGroupLabel"));
                root.Children.Add(groupTitle);

                var button = new Button();
                button.Classes.Add("admin-nav");
                button.BindClass("active", new Binding("IsSelected"), null);
                // Stretching the button while left-aligning its content makes the whole row
                // clickable and keeps icons in one column.
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Bind(Button.CommandProperty, CreateNavigateCommandBinding());
                button.Bind(Button.CommandParameterProperty, new Binding());
                root.Children.Add(button);

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                button.Content = content;

                var icon = new MaterialIcon();
                icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
                icon.Width = 18;
                icon.Height = 18;
                icon.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(icon);

                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(label);

                return root;
            }

            private static Binding CreateNavigateCommandBinding()
            {
                // The button's data context is the nav item, so the command is looked up on the
                // ancestor AdminView's data context instead; outside an AdminView the binding
                // finds no source and the button has no command.
                return new Binding("DataContext.SelectSectionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(AdminView)
                    }
                };
            }
        }
    }
}
