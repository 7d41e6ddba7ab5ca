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
    public EpisodesView()
    {
        InitializeComponent();

        // DragLeave and Drop are handled on the whole view. DragEnter and DragOver are not
        // registered here, so those handlers only run where a template wires them up.
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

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
        listingContent.Children.Add(CreateMessageText("SuccessMessage", "App.Success"));
        listingContent.Children.Add(CreateProjectsPanel());

        var createProjectButton = new Button
        {
            Classes = { "outline", "project-create" },
            Content = "+   Yeni proje oluştur"
        };
        createProjectButton.Bind(Button.CommandProperty, new Binding("OpenNewProjectCommand"));
        createProjectButton.Bind(IsVisibleProperty, new Binding("CanEditProjects"));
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
        // Registered by name so that styles or code can find the header in the page's name scope,
        // which is attached to the view only after all children are built.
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
        nameScope.Register("HeaderActions", actions);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        var bulkAddContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bulkAddContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.PlaylistPlus, Width = 16, Height = 16 });
        bulkAddContent.Children.Add(new TextBlock { Text = "Toplu bölüm ekle" });

        var bulkAddButton = new Button
        {
            Classes = { "outline" },
            Margin = new Thickness(0, 0, 8, 0),
            Content = bulkAddContent
        };
        bulkAddButton.Bind(Button.CommandProperty, new Binding("OpenBulkAddCommand"));
        bulkAddButton.Bind(IsVisibleProperty, new Binding("CanEditProjects"));
        actions.Children.Add(bulkAddButton);

        var newProjectButton = new Button
        {
            Classes = { "primary" },
            Margin = new Thickness(0, 0, 8, 0),
            Content = "+ Yeni proje"
        };
        newProjectButton.Bind(Button.CommandProperty, new Binding("OpenNewProjectCommand"));
        newProjectButton.Bind(IsVisibleProperty, new Binding("CanEditProjects"));
        actions.Children.Add(newProjectButton);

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

    private static Border CreateSummaryPanel(NameScope nameScope)
    {
        var metrics = new UniformGrid { Name = "SummaryMetrics", Columns = 4 };
        nameScope.Register("SummaryMetrics", metrics);

        // The last metric drops the "divider" class so no separator follows the final column of
        // the four-column grid.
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

    private static MetricButton CreateMetricButton(
        string label,
        string valuePath,
        MaterialIconKind icon,
        string filter,
        params string[] classes)
    {
        // The filter key passed as CommandParameter is what SetStatusFilterCommand receives when
        // the metric is clicked.
        var button = new MetricButton { Label = label, Icon = icon, CommandParameter = filter };
        button.Classes.AddRange(classes);
        button.Bind(MetricButton.ValueProperty, new Binding(valuePath));
        button.Bind(Button.CommandProperty, new Binding("SetStatusFilterCommand"));
        return button;
    }

    private ListBox CreateFilterTabs()
    {
        var tabs = new ListBox
        {
            Classes = { "project-tabs" },
            ItemsPanel = new FuncTemplate<Panel?>(CreateFilterTabsPanel),
            ItemTemplate = CreateFilterOptionTemplate()
        };
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilterOptions"));
        tabs.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFilterOption"));
        return tabs;
    }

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
        searchIcon.Bind(TemplatedControl.ForegroundProperty, searchIcon.GetResourceObservable("App.TextMuted"));

        var search = new TextBox
        {
            Classes = { "project-search" },
            PlaceholderText = "Projelerde ara…",
            InnerLeftContent = searchIcon
        };
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        AutomationProperties.SetName(search, "Projelerde ara");
        toolbar.Children.Add(search);

        var filters = new WrapPanel { Name = "FilterControls", Orientation = Orientation.Horizontal };
        nameScope.Register("FilterControls", filters);
        Grid.SetColumn(filters, 1);

        filters.Children.Add(CreateFilterComboBox("FavoriteFilterOptions", "SelectedFavoriteFilter", "Favori filtresi"));
        filters.Children.Add(CreateFilterComboBox("ViewModeOptions", "SelectedViewMode", "Görünüm"));
        filters.Children.Add(CreateFilterComboBox("SortOptions", "SelectedSortOption", "Sıralama"));
        toolbar.Children.Add(filters);

        return toolbar;
    }

    private static ComboBox CreateFilterComboBox(string itemsPath, string selectedPath, string automationName)
    {
        var comboBox = new ComboBox { Classes = { "project-filter" } };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        AutomationProperties.SetName(comboBox, automationName);
        return comboBox;
    }

    private static TextBlock CreateMessageText(string path, string brushKey)
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding(path));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable(brushKey));
        // Both text and visibility bind to the same path. The message is hidden whenever the
        // string is null or empty.
        message.Bind(IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        return message;
    }

    private Border CreateProjectsPanel()
    {
        var content = new StackPanel();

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

        var seasonList = new ItemsControl { ItemTemplate = CreateSeasonGroupTemplate() };
        seasonList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Seasons"));
        seasonList.Bind(IsVisibleProperty, new Binding("IsSeasonView"));
        content.Children.Add(seasonList);

        // The row template is fetched from Resources, so InitializeComponent must add "ProjectRow"
        // before this panel is built, or ItemTemplate becomes null.
        var projectList = new ItemsControl
        {
            ItemTemplate = this.FindResource("ProjectRow") as IDataTemplate,
            Margin = new Thickness(0, 12, 0, 0)
        };
        projectList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Projects"));
        projectList.Bind(IsVisibleProperty, new Binding("IsProjectView"));
        content.Children.Add(projectList);

        var emptyText = new TextBlock
        {
            Classes = { "project-muted" },
            Text = "Bu filtrelere uygun proje bulunamadı.",
            Margin = new Thickness(20, 24),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        emptyText.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        content.Children.Add(emptyText);

        var countText = new TextBlock
        {
            Classes = { "project-muted" },
            Margin = new Thickness(20, 12, 20, 20)
        };
        countText.Bind(TextBlock.TextProperty, new Binding("VisibleProjectCount") { StringFormat = "{0} proje gösteriliyor" });
        content.Children.Add(countText);

        return new Border { Classes = { "project-panel" }, Child = content };
    }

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
        card.Bind(IsVisibleProperty, new Binding("HasSelectedProject"));

        var content = new StackPanel { Spacing = 12 };
        content.Bind(DataContextProperty, new Binding("SelectedProject"));
        card.Child = content;

        var title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(title);

        var status = new TextBlock { Opacity = 0.7 };
        status.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        content.Children.Add(status);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(IsVisibleProperty, new Binding("HasDescription"));
        content.Children.Add(description);

        var updated = new TextBlock { FontSize = 12, Opacity = 0.65 };
        updated.Bind(TextBlock.TextProperty, new Binding("UpdatedText"));
        updated.Bind(IsVisibleProperty, new Binding("HasUpdatedText"));
        content.Children.Add(updated);

        var taskBoardButton = new Button { Classes = { "primary" }, Content = "Open task board" };
        taskBoardButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenTaskBoardCommand"));
        content.Children.Add(taskBoardButton);

        var canvaButton = new Button { Classes = { "outline" }, Content = "Canva'yı aç" };
        canvaButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenCanvaCommand"));
        content.Children.Add(canvaButton);

        var scenarioButton = new Button { Classes = { "outline" }, Content = "Open scenario" };
        scenarioButton.Bind(Button.CommandProperty, CreatePageCommandBinding("OpenScenarioCommand"));
        scenarioButton.Bind(IsVisibleProperty, new Binding("HasScenario"));
        content.Children.Add(scenarioButton);

        return card;
    }

    /// <summary>
    /// Binds to the page view model's command through the EpisodesView ancestor. The card's data
    /// context is SelectedProject, so a plain path would look for the command on the project.
    /// </summary>
    private static Binding CreatePageCommandBinding(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(EpisodesView)
            }
        };

    private static Border CreateNewProjectDialog()
    {
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock { Text = "Yeni proje", FontSize = 18, FontWeight = FontWeight.SemiBold });
        content.Children.Add(CreateDialogInput("Name", "NewProjectName"));
        content.Children.Add(CreateDialogInput("Description", "NewProjectDescription"));

        var numbers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        numbers.Children.Add(CreateLabeledField("Season", "NewProjectSeason", 0));
        numbers.Children.Add(CreateLabeledField("Episode", "NewProjectEpisode", 1));
        content.Children.Add(numbers);

        content.Children.Add(CreateDialogButtons("CancelNewProjectCommand", "CreateProjectCommand"));

        // The two dialogs get distinct ZIndex values, 20 and 21, so the bulk-add overlay draws
        // above the new-project one if both are open.
        return CreateDialogOverlay("IsNewProjectDialogOpen", 20, content);
    }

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

        content.Children.Add(CreateDialogButtons("CancelBulkAddCommand", "CreateBulkEpisodesCommand"));

        return CreateDialogOverlay("IsBulkAddDialogOpen", 21, content);
    }

    private static Border CreateDialogOverlay(string isOpenPath, int zIndex, StackPanel content)
    {
        // The semi-transparent full-size background also blocks pointer input to the page beneath
        // while the dialog is visible.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x66000000u),
            ZIndex = zIndex
        };
        overlay.Bind(IsVisibleProperty, new Binding(isOpenPath));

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

    private static TextBox CreateDialogInput(string placeholder, string path)
    {
        var input = new TextBox { PlaceholderText = placeholder, MinHeight = 40 };
        input.Bind(TextBox.TextProperty, new Binding(path));
        return input;
    }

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

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        ClearDropSeasonTargets();
    }

    /// <summary>
    /// Handles a drop anywhere in the page, since it is registered on the view itself in the
    /// constructor. Highlights are cleared before anything else so that every early return still
    /// leaves no season marked.
    /// </summary>
    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not EpisodesViewModel vm)
            return;

        ClearDropSeasonTargets();

        if (!TryGetDropEpisode(e, vm, out var item))
        {
            vm.StatusText = "Could not read the episode drag payload.";
            vm.IsError = true;
            return;
        }

        // A season found from the source or from the pointer position takes priority. The fallback
        // below only runs when neither gives a key.
        if (TryGetSeasonDropTarget(e, out var targetSeasonKey))
        {
            vm.MoveEpisodeCommand.Execute((item.Episode, targetSeasonKey));
            return;
        }

        if (e.Source is Visual sourceVisual
            && sourceVisual.FindAncestorOfType<Border>() is { Name: "SeasonCard" } seasonCard)
        {
            // If the card's data context is not a season group, this falls back to the season
            // currently containing the item. A move then targets the episode's own season.
            var target = seasonCard.DataContext is SeasonGroupViewModel sourceSeason
                ? sourceSeason
                : vm.Seasons.FirstOrDefault(s => s.Episodes.Contains(item));

            if (target is not null)
            {
                vm.MoveEpisodeCommand.Execute((item.Episode, target.Key));
                return;
            }
        }

        // Reached when no target season could be found. This is reported as a hint rather than an
        // error, so IsError is set to false.
        vm.StatusText = "Bırak: bölümü hedef sezonun üzerine bırakın.";
        vm.IsError = false;
    }

    /// <summary>
    /// Prefers the live text in the inline editor over the bound property. A binding that has not
    /// yet pushed the typed text cannot make the note empty.
    /// </summary>
    private void OnAddSabotage(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EpisodeItemViewModel item } top)
            return;

        if (DataContext is not EpisodesViewModel vm)
            return;

        var text = FindInlineEditor(top)?.Text ?? item.NewSabotageNoteText;
        vm.AddSabotageCommand.Execute((item.Episode, text));
    }

    /// <summary>
    /// Enter adds a note only when the resolved text is not blank. Blank input is still copied into
    /// NewSabotageNoteText, and the key is left unhandled.
    /// </summary>
    private void OnNoteKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: EpisodeItemViewModel item } top)
            return;

        if (e.Key != Key.Enter)
            return;

        var text = FindInlineEditor(top)?.Text ?? top.Text;
        item.NewSabotageNoteText = text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(item.NewSabotageNoteText))
            return;

        if (DataContext is not EpisodesViewModel vm)
            return;

        vm.AddSabotageCommand.Execute((item.Episode, item.NewSabotageNoteText));
        // The key is marked handled only after the command runs. Enter is swallowed only when a
        // note was actually submitted.
        e.Handled = true;
    }

    private void OnDeleteSabotage(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SabotageNote note } || DataContext is not EpisodesViewModel vm)
            return;

        vm.DeleteSabotageCommand.Execute(note);
    }

    /// <summary>
    /// Starts a drag only for a left press that resolves to an episode item. Marking the press
    /// handled keeps it from reaching parent controls.
    /// </summary>
    private void OnDragEpisode(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not EpisodesViewModel vm)
            return;

        if (sender is not Visual visual)
            return;

        var point = e.GetCurrentPoint(visual);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // The event source is preferred over the sender, so a press on a nested child resolves
        // through that child's data context first.
        if (TryGetEpisodeItem(e.Source ?? sender, out var item))
        {
            e.Handled = true;
            vm.BeginDragCommand.Execute(item.Episode);
        }
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        ApplyAllowedDropEffect(e);
        UpdateSeasonHighlight(sender, e);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        ApplyAllowedDropEffect(e);
        UpdateSeasonHighlight(sender, e);
    }

    /// <summary>
    /// Clears all marks before adding one, so at most one season card carries "drop-target" while
    /// the pointer moves between seasons.
    /// </summary>
    private void UpdateSeasonHighlight(object? sender, DragEventArgs e)
    {
        ClearDropSeasonTargets();

        if (TryGetSeasonDropTarget(e, out var seasonKey))
        {
            HighlightSeasonDrop(seasonKey);
        }
    }

    /// <summary>
    /// Marks the event handled and allows Move only when the payload parses. Any other drag shows
    /// no drop effect, though OnDrop may still resolve an item from the visual under the pointer.
    /// </summary>
    private static void ApplyAllowedDropEffect(DragEventArgs e)
    {
        e.Handled = true;
        if (TryReadDropPayload(e.DataTransfer, out _, out _))
            e.DragEffects = DragDropEffects.Move;
        else
            e.DragEffects = DragDropEffects.None;
    }

    /// <summary>
    /// Resolves the dragged episode in three steps: payload first, then the drop source's own data
    /// context or its ancestors, then any descendant of the source. The later steps rely on the
    /// visual under the pointer, not on what was actually dragged.
    /// </summary>
    private bool TryGetDropEpisode(
        DragEventArgs e,
        EpisodesViewModel vm,
        out EpisodeItemViewModel item)
    {
        // The episode null check is needed because TryReadDropPayload can succeed on the anime id
        // alone and leave episode null.
        if (TryReadDropPayload(e.DataTransfer, out _, out var episode)
            && episode is not null
            && TryFindEpisodeItem(vm, episode, out item))
        {
            return true;
        }

        if (e.Source is Control src && TryGetEpisodeItem(src, out item))
            return true;

        if (e.Source is Avalonia.Visual visual
            && FindDescendant(visual, c => c.DataContext is EpisodeItemViewModel result) is { DataContext: EpisodeItemViewModel resolved })
        {
            item = resolved;
            return true;
        }

        item = null!;
        return false;
    }

    /// <summary>
    /// Reads the drag payload: an anime id from its own format, and an episode from the episode
    /// format, falling back to plain text. It returns true when either part is usable, so a caller
    /// can get true with episode still null when only a positive anime id was present.
    /// </summary>
    public static bool TryReadDropPayload(
        IDataTransfer? transfer,
        out int animeId,
        out Episode episode)
    {
        animeId = 0;
        episode = null!;

        if (transfer is null)
            return false;

        var idItem = transfer.TryGetValue(EpisodeDragPayload.AnimeIdFormat);
        // Only a positive id that parses as a long is kept. Zero, negative, empty or unparsable
        // text leaves animeId at 0. The cast to int is unchecked, so a long above int.MaxValue
        // wraps instead of being rejected.
        if (idItem is { Length: > 0 } && long.TryParse(idItem, out var rawId) && rawId > 0)
            animeId = (int)rawId;

        var payload = transfer.TryGetValue(EpisodeDragPayload.EpisodeFormat)
                      ?? transfer.TryGetValue(DataFormat.Text);

        // A whitespace-only payload is skipped, so a drag carrying only whitespace text still
        // depends on the anime id for success.
        if (!string.IsNullOrWhiteSpace(payload) &&
            EpisodeDragPayload.TryParseEpisode(payload, out episode!))
        {
            return true;
        }

        // With no parsable episode, the result depends only on the anime id; episode stays at its
        // null default here.
        return animeId > 0;
    }

    private bool TryFindEpisodeItem(
        EpisodesViewModel vm,
        Episode target,
        out EpisodeItemViewModel item)
    {
        foreach (var season in vm.Seasons)
        {
            // Episodes are matched by anime id and episode number, not by reference. The item is
            // found even when the payload episode is a separately parsed object. The first season
            // holding a match wins.
            if (season.Episodes.FirstOrDefault(ep =>
                    ep.Episode.AnimeId == target.AnimeId
                    && ep.Episode.EpisodeNumber == target.EpisodeNumber) is { } found)
            {
                item = found;
                return true;
            }
        }

        item = null!;
        return false;
    }

    /// <summary>
    /// Resolution order: the control's own data context, then the nearest Control ancestor, then a
    /// full walk up the visual parents. The walk also covers non-Control visuals.
    /// </summary>
    private bool TryGetEpisodeItem(object? source, out EpisodeItemViewModel item)
    {
        if (source is Control control && control.DataContext is EpisodeItemViewModel direct)
        {
            item = direct;
            return true;
        }

        if (source is Control control2 && control2.FindAncestorOfType<Control>() is { DataContext: EpisodeItemViewModel ancestor })
        {
            item = ancestor;
            return true;
        }

        var node = source as Visual;
        while (node is not null)
        {
            if (node.DataContext is EpisodeItemViewModel episode)
            {
                item = episode;
                return true;
            }

            node = node.GetVisualParent();
        }

        item = null!;
        return false;
    }

    /// <summary>
    /// The source-based lookup is tried first; hit-testing by position is the fallback for drops
    /// that land outside a season card's own visuals.
    /// </summary>
    private bool TryGetSeasonDropTarget(DragEventArgs e, out string seasonKey)
    {
        if (TryGetSeasonKeyFromSource(e.Source, out seasonKey))
            return true;

        if (e.Source is Visual visual
            && FindSeasonCardFromPoint(visual, e.GetPosition(visual)) is { } hit)
        {
            seasonKey = hit;
            return true;
        }

        seasonKey = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the first season container, in visual-tree order, whose Bounds contain the position.
    /// Bounds are relative to each container's parent, while the position is taken relative to the
    /// drag source visual.
    /// </summary>
    private string? FindSeasonCardFromPoint(Visual origin, Point position)
    {
        var seasonItems = this.FindControl<StackPanel>("ListingContent");
        if (seasonItems is null)
            return null;

        foreach (var container in seasonItems.GetVisualDescendants())
        {
            if (container is not ContentPresenter { DataContext: SeasonGroupViewModel season })
                continue;

            var bounds = container.Bounds;
            if (!bounds.Contains(position))
                continue;

            // Any Border descendant counts here; unlike HighlightSeasonDrop, the name "SeasonCard"
            // is not checked.
            var border = container.FindDescendantOfType<Border>();

            if (border is not null)
            {
                return season.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries three ways to find the key: the source being a SeasonCard itself, the nearest Border
    /// ancestor if it is named SeasonCard, and then any ancestor whose data context is a season
    /// group.
    /// </summary>
    private bool TryGetSeasonKeyFromSource(object? source, out string seasonKey)
    {
        if (source is Control { Name: "SeasonCard" } seasonCard
            && seasonCard.DataContext is SeasonGroupViewModel card)
        {
            seasonKey = card.Key;
            return true;
        }

        // Only the nearest Border ancestor is examined. If some other Border sits between the
        // source and the card, this step fails and the data-context walk below decides.
        if (source is Visual visual && visual.FindAncestorOfType<Border>() is { Name: "SeasonCard" } border
            && border.DataContext is SeasonGroupViewModel season)
        {
            seasonKey = season.Key;
            return true;
        }

        if (source is Visual seasonVisual)
        {
            if (FindAncestorSeason(seasonVisual) is { } current)
            {
                seasonKey = current.Key;
                return true;
            }
        }

        seasonKey = string.Empty;
        return false;
    }

    private static SeasonGroupViewModel? FindAncestorSeason(Visual visual)
    {
        Visual? node = visual;
        while (node is not null)
        {
            if (node.DataContext is SeasonGroupViewModel vm)
                return vm;

            node = node.GetVisualParent();
        }

        return null;
    }

    private void HighlightSeasonDrop(string seasonKey)
    {
        var listing = this.FindControl<StackPanel>("ListingContent");
        if (listing is null)
            return;

        foreach (var container in listing.GetVisualDescendants())
        {
            if (container is not ContentPresenter { DataContext: SeasonGroupViewModel season } || season.Key != seasonKey)
                continue;

            if (container.FindDescendantOfType<Border>() is { Name: "SeasonCard" } card)
            {
                card.Classes.Add("drop-target");
            }

            // Stops after the first container with a matching key, even if it has no SeasonCard
            // border, so duplicate keys highlight at most one card.
            break;
        }
    }

    /// <summary>
    /// Scans every descendant of the listing on each call, including once per DragOver event, so
    /// the cost grows with the number of rendered rows.
    /// </summary>
    private void ClearDropSeasonTargets()
    {
        var listing = this.FindControl<StackPanel>("ListingContent");
        if (listing is null)
            return;

        foreach (var card in listing.GetVisualDescendants()
                     .OfType<Border>()
                     .Where(border => border.Name == "SeasonCard" && border.Classes.Contains("drop-target")))
        {
            card.Classes.Remove("drop-target");
        }
    }

    /// <summary>
    /// The editor is identified by its exact placeholder text, so changing that text in the row
    /// template breaks note entry from the button and from Enter.
    /// </summary>
    private TextBox? FindInlineEditor(Control top)
    {
        if (top is TextBox { PlaceholderText: "Sabotage not yaz…" } box)
            return box;

        // Only the nearest Control ancestor is searched, so the editor must sit inside the same
        // immediate parent control as the button.
        var column = top.FindAncestorOfType<Control>();
        return column?.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(b => b.PlaceholderText == "Sabotage not yaz…");
    }
}
