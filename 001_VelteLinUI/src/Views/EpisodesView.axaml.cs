/*
 * Builds the projects page in code. A scrolling column holds the header, status metrics, filter
 * tabs, search toolbar, messages and the project and season lists. A details card for the selected
 * episode sits beside it, and two modal dialogs and a loading overlay are layered on top. Controls
 * read and write the page view model through bindings that resolve against the inherited
 * DataContext. The builder helpers register layout parts by name in one shared NameScope, which is
 * attached and completed only after every builder has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class EpisodesView : UserControl
{
    /// <summary>
    /// Builds the whole control tree synchronously, so named parts and bindings exist as soon as
    /// the constructor returns; the bindings resolve once a DataContext is assigned.
    /// </summary>
    public EpisodesView()
    {
        // The main grid, both dialog overlays and the loading overlay all share the single cell of
        // one root grid, so the later children stack over the page. The main grid's "*,Auto"
        // columns give the list the remaining width and give the details card its own width; the
        // Auto column shrinks to nothing while the card is hidden.
        InitializeComponent();
    }

    /// <summary>
    /// Order matters here: the ProjectRow template goes into Resources before CreateProjectsPanel
    /// runs, because that builder fetches it with FindResource. The name scope is attached and
    /// completed last, and after Complete no further names can be registered. The scroll viewer
    /// disables horizontal scrolling, so content is limited to the viewport width and wrap panels
    /// can wrap.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Name = "Root";
        nameScope.Register("Root", this);
        this.Bind(BackgroundProperty, this.GetResourceObservable("App.PageBackground"));
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Styles.Add(CreatePageStyles());
        Resources.Add("ProjectRow", CreateProjectRowTemplate());

        var rootGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Content = rootGrid;

        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        rootGrid.Children.Add(mainGrid);

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(scrollViewer, 0);
        mainGrid.Children.Add(scrollViewer);

        var listingContent = new StackPanel
        {
            Name = "ListingContent",
            Spacing = 24,
            Margin = new Thickness(32, 24),
            MaxWidth = 1600,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        nameScope.Register("ListingContent", listingContent);
        scrollViewer.Content = listingContent;

        listingContent.Children.Add(CreatePageHeader(nameScope));
        listingContent.Children.Add(CreateSummaryPanel(nameScope));
        listingContent.Children.Add(CreateFilterTabs());
        listingContent.Children.Add(CreateToolbar(nameScope));
        listingContent.Children.Add(CreateMessageText("ErrorMessage", "App.Danger"));
        listingContent.Children.Add(CreateMessageText("StatusMessage", "App.Success"));
        listingContent.Children.Add(CreateProjectsPanel());

        var createProjectButton = new Button
        {
            Classes = { "outline", "project-create" },
            Content = "+   Yeni proje oluştur"
        };
        createProjectButton.Bind(Button.CommandProperty, new Binding("BeginCreateCommand"));
        createProjectButton.Bind(IsVisibleProperty, new Binding("CanCreateProject"));
        listingContent.Children.Add(createProjectButton);

        mainGrid.Children.Add(CreateDetailsCard());

        rootGrid.Children.Add(CreateNewProjectDialog());
        rootGrid.Children.Add(CreateBulkAddDialog());

        var loadingOverlay = new LoadingOverlay();
        loadingOverlay.Bind(LoadingOverlay.IsLoadingProperty, new Binding("IsLoading"));
        rootGrid.Children.Add(loadingOverlay);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Returns a two-column header: the title and subtitle on the left, and a wrap panel of action
    /// buttons in the Auto column on the right.
    /// </summary>
    private static Grid CreatePageHeader(NameScope nameScope)
    {
        var header = new Grid
        {
            Name = "PageHeader",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 16
        };
        // Registered by name so the header grid can be found through the page's name scope.
        nameScope.Register("PageHeader", header);

        var titles = new StackPanel { Spacing = 6 };
        titles.Children.Add(new TextBlock { Classes = { "project-title" }, Text = "Projeler" });
        titles.Children.Add(new TextBlock
        {
            Classes = { "project-muted" },
            Text = "Projelerini ve bölümlerini tek yerden yönet.",
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(titles);

        var actions = new WrapPanel
        {
            Name = "HeaderActions",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The action wrap panel is registered by name like the header.
        nameScope.Register("HeaderActions", actions);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        // Icon plus label content, so the bulk-add button reads as a labelled action.
        var bulkAddContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bulkAddContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.PlaylistPlus, Width = 16, Height = 16 });
        bulkAddContent.Children.Add(new TextBlock { Text = "Toplu bölüm ekle" });

        var bulkAddButton = new Button
        {
            Classes = { "outline" },
            Margin = new Thickness(0, 0, 8, 0),
            Content = bulkAddContent
        };
        bulkAddButton.Bind(Button.CommandProperty, new Binding("BeginBulkCreateCommand"));
        // The bulk-add button shares the CanCreateProject flag with both new-project buttons, so
        // all three appear and disappear together.
        bulkAddButton.Bind(IsVisibleProperty, new Binding("CanCreateProject"));
        actions.Children.Add(bulkAddButton);

        var newProjectButton = new Button
        {
            Classes = { "primary" },
            Margin = new Thickness(0, 0, 8, 0),
            Content = "+ Yeni proje"
        };
        // Runs the same BeginCreateCommand as the outline button at the foot of the list.
        newProjectButton.Bind(Button.CommandProperty, new Binding("BeginCreateCommand"));
        newProjectButton.Bind(IsVisibleProperty, new Binding("CanCreateProject"));
        actions.Children.Add(newProjectButton);

        // Shows only an icon, so the tooltip and the automation name below supply its visible hint
        // and its accessible name.
        var refreshButton = new Button
        {
            Classes = { "project-row-action" },
            Content = new MaterialIcon { Kind = MaterialIconKind.Refresh }
        };
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        ToolTip.SetTip(refreshButton, "Yenile");
        AutomationProperties.SetName(refreshButton, "Yenile");
        actions.Children.Add(refreshButton);

        return header;
    }

    /// <summary>
    /// Four metrics in a UniformGrid with four columns form one row of equal cells. The first three
    /// carry the "divider" class and the last does not; the extra classes ("active", "pending",
    /// "complete") are there for styles to pick up.
    /// </summary>
    private static Border CreateSummaryPanel(NameScope nameScope)
    {
        var metrics = new UniformGrid { Name = "SummaryMetrics", Columns = 4 };
        nameScope.Register("SummaryMetrics", metrics);

        metrics.Children.Add(CreateMetricButton("Toplam proje", "TotalProjectCount", MaterialIconKind.ViewGridOutline, "all",
            "project-metric", "divider"));
        metrics.Children.Add(CreateMetricButton("Aktif", "ActiveProjectCount", MaterialIconKind.LightningBoltOutline, "active",
            "project-metric", "divider", "active"));
        metrics.Children.Add(CreateMetricButton("Beklemede", "PendingProjectCount", MaterialIconKind.ClockOutline, "passive",
            "project-metric", "divider", "pending"));
        metrics.Children.Add(CreateMetricButton("Tamamlanan", "CompletedProjectCount", MaterialIconKind.CheckCircleOutline, "completed",
            "project-metric", "complete"));

        return new Border { Classes = { "project-panel" }, Child = metrics };
    }

    /// <summary>
    /// Each metric shows the view-model count named by valuePath and runs SetStatusFilterCommand
    /// with its filter key as the parameter. For example, clicking "Aktif" executes the command
    /// with "active", and the last button passes "completed".
    /// </summary>
    private static MetricButton CreateMetricButton(
        string label,
        string valuePath,
        MaterialIconKind icon,
        string filter,
        params string[] classes)
    {
        var button = new MetricButton { Label = label, Icon = icon, CommandParameter = filter };
        // Appends the caller's style classes after construction; with no classes passed, the
        // button keeps none.
        button.Classes.AddRange(classes);
        button.Bind(MetricButton.ValueProperty, new Binding(valuePath));
        button.Bind(Button.CommandProperty, new Binding("SetStatusFilterCommand"));
        return button;
    }

    /// <summary>
    /// Status tabs built as a ListBox. Its items come from StatusFilterOptions, and its selection
    /// writes back to SelectedStatusFilter, because ListBox selection binds two-way by default.
    /// </summary>
    private ListBox CreateFilterTabs()
    {
        var tabs = new ListBox
        {
            Classes = { "project-tabs" },
            ItemsPanel = new FuncTemplate<Panel?>(CreateFilterTabsPanel),
            ItemTemplate = CreateFilterOptionTemplate()
        };
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusFilterOptions"));
        tabs.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedStatusFilter"));
        return tabs;
    }

    /// <summary>
    /// Places the search box in the star column and the three filter combo boxes in the Auto column
    /// on the right.
    /// </summary>
    private static Grid CreateToolbar(NameScope nameScope)
    {
        var toolbar = new Grid
        {
            Name = "Toolbar",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 12
        };
        nameScope.Register("Toolbar", toolbar);

        var searchIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Magnify,
            Width = 18,
            Height = 18,
            Margin = new Thickness(12, 0, 8, 0)
        };
        // The icon's color follows the App.TextMuted resource through an observable, so it updates
        // when that resource changes.
        searchIcon.Bind(TemplatedControl.ForegroundProperty, searchIcon.GetResourceObservable("App.TextMuted"));

        var search = new TextBox
        {
            Classes = { "project-search" },
            PlaceholderText = "Projelerde ara…",
            InnerLeftContent = searchIcon
        };
        // TextBox text binds two-way by default, so each edit updates SearchText.
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        AutomationProperties.SetName(search, "Projelerde ara");
        toolbar.Children.Add(search);

        var filters = new WrapPanel { Name = "FilterControls", Orientation = Orientation.Horizontal };
        nameScope.Register("FilterControls", filters);
        Grid.SetColumn(filters, 1);

        // Each combo box pairs an options list with the selected-value property it writes back to.
        filters.Children.Add(CreateFilterComboBox("FavoriteFilterOptions", "SelectedFavoriteFilter", "Favori filtresi"));
        filters.Children.Add(CreateFilterComboBox("GroupByOptions", "SelectedGroupBy", "Görünüm"));
        filters.Children.Add(CreateFilterComboBox("SortByOptions", "SelectedSortBy", "Sıralama"));
        toolbar.Children.Add(filters);

        return toolbar;
    }

    /// <summary>
    /// Shared builder for the toolbar filters; the automation name gives the combo box, which has
    /// no visible label, an accessible name.
    /// </summary>
    private static ComboBox CreateFilterComboBox(string itemsPath, string selectedPath, string automationName)
    {
        var comboBox = new ComboBox { Classes = { "project-filter" } };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        AutomationProperties.SetName(comboBox, automationName);
        return comboBox;
    }

    /// <summary>
    /// The same path is bound twice: once for the text and once through IsNotNullOrEmpty for
    /// visibility. A null or empty message therefore hides the block and frees its space, and
    /// brushKey picks the color resource (danger or success).
    /// </summary>
    private static TextBlock CreateMessageText(string path, string brushKey)
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding(path));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable(brushKey));
        message.Bind(IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        return message;
    }

    /// <summary>
    /// This is an instance method because it looks up the ProjectRow resource on this control.
    /// </summary>
    private Border CreateProjectsPanel()
    {
        var content = new StackPanel();

        // The seasons at a glance: each season's title and episode count, side by side.
        var seasonsPanel = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => { var panel = CreateSeasonsPanel(); panel.ItemSpacing = 24; return panel; }),
            ItemTemplate = new FuncDataTemplate<SeasonGroupViewModel>((_, _) => CreateSeasonSummary()),
            Margin = new Thickness(12, 8, 12, 12)
        };
        seasonsPanel.Bind(ItemsControl.ItemsSourceProperty, new Binding("SeasonGroups"));
        content.Children.Add(seasonsPanel);

        // The heading columns share a 3:1 split after a fixed 148 for actions. At width 1000,
        // removing 148 and two 16 spacings leaves 820, which divides into 615 for "Proje" and 205
        // for "Durum".
        var headingGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,*,148"),
            ColumnSpacing = 16
        };
        headingGrid.Children.Add(new TextBlock { Text = "Proje" });

        var statusHeading = new TextBlock { Text = "Durum" };
        Grid.SetColumn(statusHeading, 1);
        headingGrid.Children.Add(statusHeading);

        var actionsHeading = new TextBlock { Text = "İşlemler", HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(actionsHeading, 2);
        headingGrid.Children.Add(actionsHeading);

        content.Children.Add(new Border { Classes = { "project-table-heading" }, Child = headingGrid });

        // Two list presentations are built from different sources: season groups and a flat list
        // of episodes. Which one shows depends on the ShowSeasonGroups and ShowFlatList flags.
        var seasonList = new ItemsControl { ItemTemplate = CreateSeasonGroupTemplate() };
        seasonList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SeasonGroups"));
        seasonList.Bind(IsVisibleProperty, new Binding("ShowSeasonGroups"));
        content.Children.Add(seasonList);

        var projectList = new ItemsControl
        {
            ItemTemplate = this.FindResource("ProjectRow") as IDataTemplate,
            Margin = new Thickness(0, 12, 0, 0)
        };
        projectList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FlatEpisodes"));
        projectList.Bind(IsVisibleProperty, new Binding("ShowFlatList"));
        content.Children.Add(projectList);

        var emptyText = new TextBlock
        {
            Classes = { "project-muted" },
            Text = "Bu filtrelere uygun proje bulunamadı.",
            Margin = new Thickness(20, 24),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Shown only while the view model reports IsEmpty; the list controls above stay in place.
        emptyText.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        content.Children.Add(emptyText);

        var countText = new TextBlock
        {
            Classes = { "project-muted" },
            Margin = new Thickness(20, 12, 20, 20)
        };
        // With a count of 7, this reads "7 proje gösteriliyor".
        countText.Bind(TextBlock.TextProperty, new Binding("VisibleProjectCount") { StringFormat = "{0} proje gösteriliyor" });
        content.Children.Add(countText);

        return new Border { Classes = { "project-panel" }, Child = content };
    }

    /// <summary>
    /// Side card for the selected episode, placed in the main grid's Auto column.
    /// </summary>
    private static Border CreateDetailsCard()
    {
        var card = new Border
        {
            Classes = { "app-card" },
            Padding = new Thickness(16),
            Width = 340,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(card, 1);
        // The visibility binding resolves against the page view model, because the card itself
        // still inherits the page DataContext.
        card.Bind(IsVisibleProperty, new Binding("HasSelectedEpisode"));

        var content = new StackPanel { Spacing = 12 };
        // Switching the inner panel's DataContext to SelectedEpisode makes plain bindings below,
        // such as Name and StatusLabel, resolve on the episode rather than the page.
        content.Bind(DataContextProperty, new Binding("SelectedEpisode"));
        card.Child = content;

        var title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        var closeButton = new Button
        {
            Classes = { "quiet" },
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16 },
            VerticalAlignment = VerticalAlignment.Top
        };
        // Commands live on the page view model, not the episode, so they use the ancestor binding
        // instead of a plain one.
        closeButton.Bind(Button.CommandProperty, CreatePageCommandBinding("ClearSelectionCommand"));
        ToolTip.SetTip(closeButton, "Kapat");
        // The close button docks right, and the title, as the last child, fills the remaining
        // width.
        DockPanel.SetDock(closeButton, Dock.Right);
        content.Children.Add(new DockPanel { Children = { closeButton, title } });

        var status = new TextBlock { Opacity = 0.7 };
        status.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        content.Children.Add(status);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(IsVisibleProperty, new Binding("HasDescription"));
        content.Children.Add(description);

        var updated = new TextBlock { FontSize = 12, Opacity = 0.65 };
        updated.Bind(TextBlock.TextProperty, new Binding("DateRangeLabel"));
        updated.Bind(IsVisibleProperty, new Binding("HasDateRange"));
        content.Children.Add(updated);

        var taskBoardButton = new Button { Classes = { "primary" }, Content = "Open task board" };
        taskBoardButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenTaskBoardCommand"));
        content.Children.Add(taskBoardButton);

        var canvaButton = new Button { Classes = { "outline" }, Content = "Canva'yı aç" };
        canvaButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenSceneBoardCommand"));
        content.Children.Add(canvaButton);

        var scenarioButton = new Button { Classes = { "outline" }, Content = "Open scenario" };
        scenarioButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenScenarioCommand"));
        // The scenario button appears only for episodes whose HasScript is true.
        scenarioButton.Bind(IsVisibleProperty, new Binding("HasScript"));
        content.Children.Add(scenarioButton);

        return card;
    }

    /// <summary>
    /// Builds a binding that climbs to the nearest EpisodesView and reads a command from its
    /// DataContext. For example, "ClearSelectionCommand" becomes the path
    /// "DataContext.ClearSelectionCommand", which works from any element whose own DataContext was
    /// replaced.
    /// </summary>
    private static Binding CreatePageCommandBinding(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(EpisodesView)
            }
        };

    /// <summary>
    /// New-project form with name and description fields, season and episode side by side, and
    /// cancel and confirm commands, wrapped in an overlay shown by ShowCreateDialog.
    /// </summary>
    private static Border CreateNewProjectDialog()
    {
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock { Text = "Yeni proje", FontSize = 18, FontWeight = FontWeight.SemiBold });
        content.Children.Add(CreateDialogInput("Name", "CreateName"));
        content.Children.Add(CreateDialogInput("Description", "CreateDescription"));

        var numbers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        numbers.Children.Add(CreateLabeledField("Season", "CreateSeason", 0));
        numbers.Children.Add(CreateLabeledField("Episode", "CreateEpisode", 1));
        content.Children.Add(numbers);

        content.Children.Add(CreateDialogButtons("CancelCreateCommand", "ConfirmCreateCommand"));

        return CreateDialogOverlay("ShowCreateDialog", 20, content);
    }

    /// <summary>
    /// Bulk form with a prefix, then season, start episode and count in three columns. Its ZIndex
    /// of 21 puts it above the create dialog if both flags are true.
    /// </summary>
    private static Border CreateBulkAddDialog()
    {
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock { Text = "Toplu bölüm ekle", FontSize = 18, FontWeight = FontWeight.SemiBold });
        content.Children.Add(CreateDialogInput("Name prefix", "BulkNamePrefix"));

        var numbers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8 };
        numbers.Children.Add(CreateLabeledField("Season", "BulkSeason", 0));
        numbers.Children.Add(CreateLabeledField("Start ep.", "BulkStartEpisode", 1));
        numbers.Children.Add(CreateLabeledField("Count", "BulkCount", 2));
        content.Children.Add(numbers);

        content.Children.Add(CreateDialogButtons("CancelBulkCreateCommand", "ConfirmBulkCreateCommand"));

        return CreateDialogOverlay("ShowBulkDialog", 21, content);
    }

    /// <summary>
    /// The overlay stretches over the root grid cell, and its filled background makes it
    /// hit-testable, so clicks cannot reach the page beneath while it is shown. The ZIndex raises
    /// it above root-grid children with a lower index.
    /// </summary>
    private static Border CreateDialogOverlay(string isOpenPath, int zIndex, StackPanel content)
    {
        // The brush is a partly transparent black that dims the page behind the dialog.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x66000000u),
            ZIndex = zIndex
        };
        overlay.Bind(IsVisibleProperty, new Binding(isOpenPath));

        // The dialog card is 420 wide and centered inside the dimmed overlay.
        overlay.Child = new Border
        {
            Classes = { "app-card" },
            Width = 420,
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };

        return overlay;
    }

    /// <summary>
    /// Bound two-way through TextBox's default mode, so typed text goes straight into the
    /// view-model property.
    /// </summary>
    private static TextBox CreateDialogInput(string placeholder, string path)
    {
        var input = new TextBox { PlaceholderText = placeholder, MinHeight = 40 };
        input.Bind(TextBox.TextProperty, new Binding(path));
        return input;
    }

    /// <summary>
    /// The column is set on the returned field, so the caller only has to add it to a grid with
    /// enough column definitions.
    /// </summary>
    private static StackPanel CreateLabeledField(string label, string path, int column)
    {
        var field = new StackPanel { Spacing = 4 };
        Grid.SetColumn(field, column);
        field.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.7 });

        var input = new TextBox();
        input.Bind(TextBox.TextProperty, new Binding(path));
        field.Children.Add(input);

        return field;
    }

    /// <summary>
    /// Both commands resolve against the dialog's inherited DataContext, which is the page view
    /// model, because the overlays sit in the root grid.
    /// </summary>
    private static StackPanel CreateDialogButtons(string cancelCommand, string createCommand)
    {
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var cancelButton = new Button { Classes = { "outline" }, Content = "Cancel" };
        cancelButton.Bind(Button.CommandProperty, new Binding(cancelCommand));
        buttons.Children.Add(cancelButton);

        var createButton = new Button { Classes = { "primary" }, Content = "Create" };
        createButton.Bind(Button.CommandProperty, new Binding(createCommand));
        buttons.Children.Add(createButton);

        return buttons;
    }
}
