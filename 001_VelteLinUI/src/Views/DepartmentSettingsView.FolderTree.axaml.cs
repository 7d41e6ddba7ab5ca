/*
 * Builds in code the control tree that shows one folder in a folder hierarchy, with every visible
 * element bound by name to properties and commands of the folder item in its DataContext.
 * BuildFolderNode stacks three parts vertically: an indented row, an inline editor for a new
 * sub-folder, and an ItemsControl for the folder's children. The row takes pointer and
 * drag-and-drop events through handlers defined elsewhere in the class. The two small button
 * factories give each action button the folder item itself as its command parameter. Colours come
 * from BindResource, so they follow later changes to the named resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Views
{
    public partial class DepartmentSettingsView : UserControl
    {
        /// <summary>
        /// Content of a single folder node: the row itself with its drop
        /// highlight, the inline sub-folder editor and the nested children.
        /// </summary>
        private Control BuildFolderNode()
        {
            var node = new StackPanel();

            var rowHost = new Panel();
            // The margin goes on the host and not on the row, so the row and the drop highlight
            // added later to the same host share one indentation.
            rowHost.Bind(Layoutable.MarginProperty, new Binding("IndentMargin"));
            node.Children.Add(rowHost);

            var row = new Border();
            row.Classes.Add("settings-row");
            // Without AllowDrop the row would not receive the DragOver, DragLeave and Drop events.
            DragDrop.SetAllowDrop(row, true);
            row.PointerPressed += FolderRow_OnPointerPressed;
            row.PointerMoved += FolderRow_OnPointerMoved;
            row.PointerReleased += FolderRow_OnPointerReleased;
            // The drag-and-drop events are routed events with no CLR event members, so they are
            // attached through AddHandler.
            row.AddHandler(DragDrop.DragOverEvent, FolderRow_OnDragOver);
            row.AddHandler(DragDrop.DragLeaveEvent, FolderRow_OnDragLeave);
            row.AddHandler(DragDrop.DropEvent, FolderRow_OnDrop);
            rowHost.Children.Add(row);

            // Columns in order: toggle, current-folder marker, name taking the remaining width,
            // and actions kept at the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            row.Child = grid;

            // Expand / collapse toggle
            var toggleHost = new Panel { Width = 20, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(toggleHost, 0);
            grid.Children.Add(toggleHost);

            var toggle = new Button { Padding = new Thickness(2) };
            toggle.Classes.Add("shell-nav");
            // A folder without children has no toggle, but its 20-pixel host still holds the
            // space.
            toggle.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
            toggle.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
            ToolTip.SetTip(toggle, "Aç / kapat");
            toggleHost.Children.Add(toggle);

            var chevrons = new Panel { Width = 14, Height = 14 };
            toggle.Content = chevrons;

            var expandedIcon = new MaterialIcon { Width = 14, Height = 14, Kind = MaterialIconKind.ChevronDown };
            expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            chevrons.Children.Add(expandedIcon);

            var collapsedIcon = new MaterialIcon { Width = 14, Height = 14, Kind = MaterialIconKind.ChevronRight };
            // The leading "!" negates the bound value, so exactly one of the two chevrons is
            // visible at a time.
            collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            chevrons.Children.Add(collapsedIcon);

            // Current-folder marker
            var marker = new MaterialIcon
            {
                Kind = MaterialIconKind.CircleSmall,
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(marker, 1);
            marker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            BindResource(marker, TemplatedControl.ForegroundProperty, "App.Accent");
            grid.Children.Add(marker);

            // Name, or the inline rename editor
            var nameHost = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameHost, 2);
            grid.Children.Add(nameHost);

            var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            nameLine.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
            nameLine.DoubleTapped += FolderName_OnDoubleTapped;
            nameHost.Children.Add(nameLine);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(name, TextBlock.ForegroundProperty, "App.Shell.Foreground");
            nameLine.Children.Add(name);

            var caption = new TextBlock { Text = "Görev atanmış", VerticalAlignment = VerticalAlignment.Center };
            // This size is looked up once, from the view, at build time, and is not updated later.
            // If the key is missing or holds something other than a double, the default font size
            // is kept.
            if (this.TryFindResource("Settings.CaptionSize", out var captionSize) && captionSize is double size)
                caption.FontSize = size;
            BindResource(caption, TextBlock.ForegroundProperty, "App.Shell.MutedForeground");
            caption.Bind(Visual.IsVisibleProperty, new Binding("IsSystemNode"));
            nameLine.Children.Add(caption);

            // The rename box and the child-name box get different Tag values, while sharing the
            // same Loaded, Unloaded and KeyDown handlers.
            var renameBox = new TextBox { MinHeight = 28, Tag = "rename" };
            renameBox.Classes.Add("quiet");
            renameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
            renameBox.Bind(TextBox.TextProperty, new Binding("RenameText"));
            renameBox.Loaded += InlineEditor_OnLoaded;
            renameBox.Unloaded += InlineEditor_OnUnloaded;
            renameBox.KeyDown += InlineEditor_OnKeyDown;
            nameHost.Children.Add(renameBox);

            // Row actions
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            Grid.SetColumn(actions, 3);
            // All row buttons are hidden together whenever CanEdit is false.
            actions.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
            grid.Children.Add(actions);

            actions.Children.Add(BuildFolderAction("Alt klasör ekle", "BeginAddChildFolderCommand", MaterialIconKind.FolderPlus));
            actions.Children.Add(BuildFolderAction("Yeniden adlandır", "BeginRenameFolderCommand", MaterialIconKind.Pencil));

            var moveUp = BuildFolderAction("Yukarı", "MoveFolderUpCommand", MaterialIconKind.ArrowUp);
            // Unlike the CanEdit binding on the whole group, these two bindings only disable their
            // buttons, so the buttons stay in place and the row layout does not shift.
            moveUp.Bind(InputElement.IsEnabledProperty, new Binding("CanMoveUp"));
            actions.Children.Add(moveUp);

            var moveDown = BuildFolderAction("Aşağı", "MoveFolderDownCommand", MaterialIconKind.ArrowDown);
            moveDown.Bind(InputElement.IsEnabledProperty, new Binding("CanMoveDown"));
            actions.Children.Add(moveDown);

            actions.Children.Add(BuildFolderAction("Sil", "RequestDeleteFolderCommand", MaterialIconKind.TrashCan));

            // Drop highlight over the row
            var dropHighlight = new Border
            {
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                IsHitTestVisible = false
            };
            BindResource(dropHighlight, Border.BorderBrushProperty, "App.Accent");
            dropHighlight.Bind(Visual.IsVisibleProperty, new Binding("IsDropTarget"));
            rowHost.Children.Add(dropHighlight);

            // Inline "add sub-folder" editor
            var addChild = new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(6)
            };
            addChild.Bind(Visual.IsVisibleProperty, new Binding("IsAddingChild"));
            // It uses ChildIndentMargin instead of IndentMargin, so the editor lines up with the
            // level of the children.
            addChild.Bind(Layoutable.MarginProperty, new Binding("ChildIndentMargin"));
            BindResource(addChild, Border.BackgroundProperty, "App.Shell.Rail");
            node.Children.Add(addChild);

            var addLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            addChild.Child = addLine;

            var childName = new TextBox
            {
                Width = 220,
                MinHeight = 28,
                Tag = "child",
                PlaceholderText = "Alt klasör adı"
            };
            childName.Classes.Add("quiet");
            childName.Bind(TextBox.TextProperty, new Binding("NewChildName"));
            // Its own visibility follows the editor's, so the inline-editor handler focuses it when shown.
            childName.Bind(Visual.IsVisibleProperty, new Binding("IsAddingChild"));
            childName.Loaded += InlineEditor_OnLoaded;
            childName.Unloaded += InlineEditor_OnUnloaded;
            childName.KeyDown += InlineEditor_OnKeyDown;
            addLine.Children.Add(childName);

            addLine.Children.Add(BuildOutlineAction("Ekle", "CommitAddChildFolderCommand"));
            addLine.Children.Add(BuildOutlineAction("Vazgeç", "CancelAddChildFolderCommand"));

            // Nested children
            var children = new ItemsControl();
            // Each child item is rendered with the template stored under the resource key
            // FolderNodeTemplate. The list is shown only while the folder is expanded.
            children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
            children.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            BindResource(children, ItemsControl.ItemTemplateProperty, "FolderNodeTemplate");
            node.Children.Add(children);

            return node;
        }

        /// <summary>
        /// Makes an icon-only button with a tooltip. Its command comes from ViewModelBinding with
        /// the given command name, and its parameter is the folder item.
        /// </summary>
        private static Button BuildFolderAction(string tip, string command, MaterialIconKind icon)
        {
            var button = new Button { Content = new MaterialIcon { Kind = icon, Width = 16, Height = 16 } };
            button.Classes.Add("files-icon");
            ToolTip.SetTip(button, tip);
            button.Bind(Button.CommandProperty, ViewModelBinding(command));
            // An empty Binding resolves to the DataContext, so the command receives the folder
            // item of this row.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// Same wiring as BuildFolderAction, but the button shows text in the outline style, for
        /// the Commit and Cancel buttons of the add-sub-folder editor.
        /// </summary>
        private static Button BuildOutlineAction(string text, string command)
        {
            var button = new Button { Content = text, MinHeight = 28 };
            button.Classes.Add("outline");
            button.Bind(Button.CommandProperty, ViewModelBinding(command));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable pushes a new value each time the resource resolved for this
            // target changes. Unlike the one-time lookup used for the caption size, the bound
            // property therefore follows theme or resource changes.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
