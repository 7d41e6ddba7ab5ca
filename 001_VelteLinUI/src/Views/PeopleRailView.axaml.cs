/*
 * Builds the people rail's control tree in code, binding width, visibility, search text, commands
 * and people lists to data-context properties by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class PeopleRailView : UserControl
{
    public PeopleRailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Expanded and collapsed views both exist at once, and IsRailExpanded or IsRailCollapsed
    /// decides which one shows.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Name = "Root";
        nameScope.Register("Root", this);
        this.Bind(WidthProperty, new Binding("RailWidth"));
        this.Bind(IsVisibleProperty, new Binding("IsPeopleRailVisible"));
        this.Bind(BackgroundProperty, this.GetResourceObservable("App.Shell.Background"));

        var outer = new Border
        {
            Padding = new Thickness(12, 16, 12, 16),
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        outer.Bind(Border.BorderBrushProperty, this.GetResourceObservable("App.Shell.Border"));
        Content = outer;

        var layout = new DockPanel { LastChildFill = true };
        outer.Child = layout;

        // Header: title and action buttons
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            LastChildFill = false
        };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var title = new TextBlock
        {
            Text = "Team",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(title, Dock.Left);
        title.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("App.Shell.Foreground"));
        title.Bind(IsVisibleProperty, new Binding("IsRailExpanded"));
        header.Children.Add(title);

        var chatButton = new Button
        {
            Padding = new Thickness(6),
            Width = 32,
            Height = 32,
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.MessagePlusOutline,
                Width = 16,
                Height = 16
            }
        };
        DockPanel.SetDock(chatButton, Dock.Right);
        chatButton.Classes.Add("shell-nav");
        chatButton.Bind(Button.CommandProperty, new Binding("OpenChatCommand"));
        ToolTip.SetTip(chatButton, "Open chat / new DM");
        header.Children.Add(chatButton);

        var toggleButton = new Button
        {
            Padding = new Thickness(6),
            Width = 32,
            Height = 32
        };
        DockPanel.SetDock(toggleButton, Dock.Right);
        toggleButton.Classes.Add("shell-nav");
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleRailCommand"));
        toggleButton.Bind(ToolTip.TipProperty, new Binding("RailToggleToolTip"));
        header.Children.Add(toggleButton);

        var toggleIcons = new Panel();
        toggleButton.Content = toggleIcons;

        var collapseIcon = new MaterialIcon
        {
            Width = 16,
            Height = 16,
            Kind = MaterialIconKind.ChevronDoubleLeft
        };
        collapseIcon.Bind(IsVisibleProperty, new Binding("IsRailExpanded"));
        toggleIcons.Children.Add(collapseIcon);

        var expandIcon = new MaterialIcon
        {
            Width = 16,
            Height = 16,
            Kind = MaterialIconKind.ChevronDoubleRight
        };
        expandIcon.Bind(IsVisibleProperty, new Binding("IsRailCollapsed"));
        toggleIcons.Children.Add(expandIcon);

        // Search box
        var searchBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 0, 12, 0),
            MinHeight = 36,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(searchBorder, Dock.Top);
        searchBorder.Bind(Border.BackgroundProperty, this.GetResourceObservable("App.Shell.Muted"));
        searchBorder.Bind(Border.BorderBrushProperty, this.GetResourceObservable("App.Shell.Border"));
        searchBorder.Bind(IsVisibleProperty, new Binding("IsRailExpanded"));
        layout.Children.Add(searchBorder);

        var searchPanel = new DockPanel();
        searchBorder.Child = searchPanel;

        var searchIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Magnify,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(searchIcon, Dock.Left);
        searchIcon.Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable("App.Shell.MutedForeground"));
        searchPanel.Children.Add(searchIcon);

        var searchBox = new TextBox
        {
            PlaceholderText = "Search teammate...",
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 34
        };
        searchBox.Classes.Add("quiet");
        searchBox.Bind(TextBox.TextProperty, new Binding("PeopleSearchText"));
        searchBox.Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable("App.Shell.Foreground"));
        searchPanel.Children.Add(searchBox);

        // Invite button
        var inviteButton = new Button
        {
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        DockPanel.SetDock(inviteButton, Dock.Bottom);
        inviteButton.Classes.Add("shell-nav");
        inviteButton.Bind(Button.CommandProperty, new Binding("InviteTeammatesCommand"));
        inviteButton.Bind(IsVisibleProperty, new Binding("IsRailExpanded"));
        layout.Children.Add(inviteButton);

        var inviteContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        inviteContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.AccountPlus,
            Width = 18,
            Height = 18
        });
        inviteContent.Children.Add(new TextBlock
        {
            Text = "Invite teammates",
            VerticalAlignment = VerticalAlignment.Center
        });
        inviteButton.Content = inviteContent;

        // People lists
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        layout.Children.Add(scroller);

        var lists = new StackPanel { Spacing = 10 };
        scroller.Content = lists;

        var expandedSections = new StackPanel { Spacing = 8 };
        expandedSections.Bind(IsVisibleProperty, new Binding("IsRailExpanded"));
        lists.Children.Add(expandedSections);

        var onlineSection = new StackPanel { Spacing = 4 };
        onlineSection.Bind(IsVisibleProperty, new Binding("HasOnlinePeople"));
        expandedSections.Children.Add(onlineSection);

        var onlineHeader = new TextBlock { Margin = new Thickness(4, 0, 0, 4) };
        onlineHeader.Classes.Add("shell-overline");
        onlineHeader.Bind(TextBlock.TextProperty, new Binding("OnlineHeaderText"));
        onlineSection.Children.Add(onlineHeader);

        var onlineList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DirectoryUserViewModel>((_, _) => BuildPersonRow())
        };
        onlineList.Bind(ItemsControl.ItemsSourceProperty, new Binding("OnlinePeople"));
        onlineSection.Children.Add(onlineList);

        var offlineSection = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 6, 0, 0)
        };
        offlineSection.Bind(IsVisibleProperty, new Binding("HasOfflinePeople"));
        expandedSections.Children.Add(offlineSection);

        var offlineHeader = new TextBlock { Margin = new Thickness(4, 0, 0, 4) };
        offlineHeader.Classes.Add("shell-overline");
        offlineHeader.Bind(TextBlock.TextProperty, new Binding("OfflineHeaderText"));
        offlineSection.Children.Add(offlineHeader);

        var offlineList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DirectoryUserViewModel>((_, _) => BuildOfflinePersonRow())
        };
        offlineList.Bind(ItemsControl.ItemsSourceProperty, new Binding("OfflinePeople"));
        offlineSection.Children.Add(offlineList);

        var compactOnlineList = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemsPanel = new FuncTemplate<Panel>(BuildCompactItemsPanel),
            ItemTemplate = new FuncDataTemplate<DirectoryUserViewModel>((_, _) => BuildCompactPerson())
        };
        compactOnlineList.Bind(ItemsControl.ItemsSourceProperty, new Binding("OnlinePeople"));
        compactOnlineList.Bind(IsVisibleProperty, new Binding("IsRailCollapsed"));
        lists.Children.Add(compactOnlineList);

        var compactOfflineList = new ItemsControl
        {
            Margin = new Thickness(0, 8, 0, 0),
            ItemsPanel = new FuncTemplate<Panel>(BuildCompactOfflineItemsPanel),
            ItemTemplate = new FuncDataTemplate<DirectoryUserViewModel>((_, _) => BuildCompactOfflinePerson())
        };
        compactOfflineList.Bind(ItemsControl.ItemsSourceProperty, new Binding("OfflinePeople"));
        compactOfflineList.Bind(IsVisibleProperty, new Binding("IsRailCollapsed"));
        lists.Children.Add(compactOfflineList);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
