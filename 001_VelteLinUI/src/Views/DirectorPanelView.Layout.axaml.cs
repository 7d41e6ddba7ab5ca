/*
 * Builds the director panel page in code after loading the markup's styles and templates, binding
 * each control to view-model properties by path. The page switches between an overview (metrics,
 * calendar, group cards, people audit and the monthly measurement card) and a measurement report,
 * because their visibility is bound to IsMeasurementsOpen and to its negation. Static helpers
 * build the repeated pieces, and each binds against whatever DataContext it ends up in. The named
 * controls go into a fresh name scope, which is attached to the view and completed only after the
 * whole tree exists.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Material.Icons;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class DirectorPanelView : UserControl
{
    private ScrollViewer PageScroll = null!;
    private Button MeasurementCardButton = null!;

    /// <summary>
    /// Builds the whole visual tree once; the name scope is set on the view only at the very end,
    /// so the names resolve only after that point.
    /// </summary>
    private void InitializeComponent()
    {
        // The markup holds the page's styles and the director row template; the page is built below.
        AvaloniaXamlLoader.Load(this);
        var nameScope = new NameScope();

        PageScroll = new ScrollViewer
        {
            Name = "PageScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("PageScroll", PageScroll);
        Content = PageScroll;

        var page = new StackPanel { Spacing = 16 };
        if (Application.Current != null
            && Application.Current.TryFindResource("Panel.PagePadding", out var pagePadding)
            && pagePadding is Thickness padding)
        {
            page.Margin = padding;
        }
        PageScroll.Content = page;

        // Back to the director overview
        var backButton = new Button
        {
            Content = "← Yönetmen Paneli",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        backButton.Classes.Add("overview-button");
        backButton.Bind(Button.CommandProperty, new Binding("CloseMeasurementsCommand"));
        backButton.Bind(Visual.IsVisibleProperty, new Binding("IsMeasurementsOpen"));
        page.Children.Add(backButton);

        // Title and subtitle
        var header = new StackPanel { Spacing = 8 };
        var title = new TextBlock();
        title.Classes.Add("panel-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);
        var subtitle = new TextBlock();
        subtitle.Classes.Add("panel-muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        header.Children.Add(subtitle);
        page.Children.Add(header);

        // Filters
        var filters = new WrapPanel();

        var projectFilter = new ComboBox
        {
            MinWidth = 180,
            MaxWidth = 300,
            Margin = new Thickness(0, 0, 10, 8)
        };
        projectFilter.Bind(ItemsControl.ItemsSourceProperty, new Binding("Projects"));
        projectFilter.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProject"));
        AutomationProperties.SetName(projectFilter, "Proje filtresi");
        filters.Children.Add(projectFilter);

        var deliveryRange = new ComboBox
        {
            MinWidth = 140,
            Margin = new Thickness(0, 0, 10, 8)
        };
        deliveryRange.Bind(ItemsControl.ItemsSourceProperty, new Binding("Periods"));
        deliveryRange.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPeriod"));
        deliveryRange.Bind(Visual.IsVisibleProperty, new Binding("!IsMeasurementsOpen"));
        AutomationProperties.SetName(deliveryRange, "Teslim aralığı");
        filters.Children.Add(deliveryRange);

        var previousMonth = new Button { Content = "‹", CommandParameter = "previous" };
        previousMonth.Classes.Add("overview-button");
        previousMonth.Bind(Button.CommandProperty, new Binding("ShiftMonthCommand"));
        previousMonth.Bind(Visual.IsVisibleProperty, new Binding("IsMeasurementsOpen"));
        AutomationProperties.SetName(previousMonth, "Önceki ay");
        filters.Children.Add(previousMonth);

        var measurementMonth = new ComboBox
        {
            MinWidth = 180,
            Margin = new Thickness(6, 0, 6, 8)
        };
        measurementMonth.Bind(ItemsControl.ItemsSourceProperty, new Binding("Months"));
        measurementMonth.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMonth"));
        measurementMonth.Bind(Visual.IsVisibleProperty, new Binding("IsMeasurementsOpen"));
        AutomationProperties.SetName(measurementMonth, "Ölçüm ayı");
        filters.Children.Add(measurementMonth);

        var nextMonth = new Button { Content = "›", CommandParameter = "next" };
        nextMonth.Classes.Add("overview-button");
        nextMonth.Bind(Button.CommandProperty, new Binding("ShiftMonthCommand"));
        nextMonth.Bind(Visual.IsVisibleProperty, new Binding("IsMeasurementsOpen"));
        AutomationProperties.SetName(nextMonth, "Sonraki ay");
        filters.Children.Add(nextMonth);

        var refreshButton = new Button
        {
            Content = "Yenile",
            Margin = new Thickness(10, 0, 0, 8)
        };
        refreshButton.Classes.Add("overview-button");
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        filters.Children.Add(refreshButton);

        page.Children.Add(filters);

        // Loading and errors
        var loading = new ProgressBar { IsIndeterminate = true, Height = 3 };
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        page.Children.Add(loading);

        page.Children.Add(CreateErrorText("ErrorMessage"));
        page.Children.Add(CreateErrorText("MeasurementError"));

        // Overview
        var overview = new StackPanel { Spacing = 4 };
        overview.Bind(Visual.IsVisibleProperty, new Binding("!IsMeasurementsOpen"));

        var metrics = new UniformGrid();
        metrics.Bind(UniformGrid.ColumnsProperty, new Binding("MetricColumns"));
        metrics.Children.Add(CreateMetric("Onay kuyruğu", null, "Overview.Approvals.Count", MaterialIconKind.ClipboardCheckOutline, "approvals"));
        metrics.Children.Add(CreateMetric("Karar bekleyenler", "blue", "Overview.Decisions.Count", MaterialIconKind.CommentQuestionOutline, "decisions"));
        metrics.Children.Add(CreateMetric("Yaklaşan teslimler", "warning", "Overview.Upcoming.Count", MaterialIconKind.CalendarClock, "upcoming"));
        metrics.Children.Add(CreateMetric("Aktif riskler", "danger", "Overview.Risks.Count", MaterialIconKind.AlertOctagonOutline, "risks"));
        overview.Children.Add(metrics);

        var calendar = new EpisodeCalendarPanel();
        calendar.Bind(EpisodeCalendarPanel.CalendarProperty, new Binding("EpisodeCalendar"));
        calendar.Bind(EpisodeCalendarPanel.ErrorProperty, new Binding("CalendarError"));
        overview.Children.Add(calendar);

        var groups = new ItemsControl
        {
            ItemsPanel = CreateCardsPanelTemplate(),
            ItemTemplate = new FuncDataTemplate<DirectorGroup>((group, scope) => BuildPanelCard())
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        overview.Children.Add(groups);

        var peopleAudit = new PeopleAuditTable { Margin = new Thickness(0, 16, 0, 20) };
        peopleAudit.Bind(StyledElement.DataContextProperty, new Binding("PeopleAudit"));
        overview.Children.Add(peopleAudit);

        // Monthly measurement card
        MeasurementCardButton = new Button { Name = "MeasurementCardButton" };
        nameScope.Register("MeasurementCardButton", MeasurementCardButton);
        MeasurementCardButton.Classes.Add("panel-monthly");
        MeasurementCardButton.Bind(Button.CommandProperty, new Binding("OpenMeasurementsCommand"));
        AutomationProperties.SetName(MeasurementCardButton, "Ölçüm — Aylık raporu aç");

        var card = new StackPanel { Spacing = 14 };
        card.Children.Add(new SectionHeading
        {
            Title = "Ölçüm",
            Icon = MaterialIconKind.ChartBar
        });

        var summary = new TextBlock();
        summary.Classes.Add("panel-muted");
        summary.Bind(TextBlock.TextProperty, new Binding("MonthlyCaption"));
        card.Children.Add(summary);

        var stats = new WrapPanel();
        stats.Children.Add(CreateStat("Zamanında teslim", "DeliveryLabel", new Thickness(0, 0, 20, 12)));
        stats.Children.Add(CreateStat("İlk geçiş", "FirstPassLabel", new Thickness(0, 0, 20, 12)));
        stats.Children.Add(CreateStat("Onay bekleme", "WaitLabel", new Thickness(0, 0, 0, 12)));
        card.Children.Add(stats);

        var cardCaption = new TextBlock { Text = "6 ölçüm · Duraklar, revizyonlar ve sezon karşılaştırması" };
        cardCaption.Classes.Add("panel-caption");
        card.Children.Add(cardCaption);

        var openReport = new TextBlock
        {
            Text = "Aylık raporu aç →",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        openReport.Bind(TextBlock.ForegroundProperty, openReport.GetResourceObservable("Overview.Blue"));
        card.Children.Add(openReport);

        MeasurementCardButton.Content = card;
        overview.Children.Add(MeasurementCardButton);

        page.Children.Add(overview);

        // Measurement report
        var measurement = new StackPanel { Spacing = 16 };
        measurement.Bind(Visual.IsVisibleProperty, new Binding("IsMeasurementsOpen"));

        var seasons = new WrapPanel();
        var seasonsLabel = new TextBlock
        {
            Text = "Karşılaştırılan sezonlar",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 8)
        };
        seasonsLabel.Classes.Add("panel-muted");
        seasons.Children.Add(seasonsLabel);
        seasons.Children.Add(CreateSeasonPicker("SeasonA", "Önceki sezon", "Birinci sezon"));
        seasons.Children.Add(CreateSeasonPicker("SeasonB", "Son sezon", "İkinci sezon"));
        measurement.Children.Add(seasons);

        var measurementCards = new ItemsControl
        {
            ItemsPanel = CreateCardsPanelTemplate(),
            ItemTemplate = new FuncDataTemplate<MeasurementCard>((item, scope) => BuildPeriodCard())
        };
        measurementCards.Bind(ItemsControl.ItemsSourceProperty, new Binding("MeasurementCards"));
        measurement.Children.Add(measurementCards);

        var notePanel = new Border();
        notePanel.Classes.Add("overview-panel");
        var note = new TextBlock();
        note.Classes.Add("panel-muted");
        note.Bind(TextBlock.TextProperty, new Binding("Measurements.Coverage"));
        notePanel.Child = note;
        measurement.Children.Add(notePanel);

        var revisionEdits = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RevisionEditRow>((row, scope) => CreateRevisionEditRowView())
        };
        revisionEdits.Bind(ItemsControl.ItemsSourceProperty, new Binding("RevisionRows"));
        measurement.Children.Add(new Expander
        {
            Header = "Revizyon kaynağını ve kaynak departmanını belirt",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = revisionEdits
        });

        page.Children.Add(measurement);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Shared by the page-level ErrorMessage and MeasurementError texts and by each revision row's
    /// Error text.
    /// </summary>
    private static TextBlock CreateErrorText(string path)
    {
        var error = new TextBlock();
        error.Classes.Add("panel-error");
        error.Bind(TextBlock.TextProperty, new Binding(path));
        // The text is visible only while the bound string is non-null and non-empty, so no message
        // means no space taken.
        error.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        return error;
    }

    /// <summary>
    /// A null accentClass keeps the base metric styling; parameter goes to FocusGroupCommand, so
    /// the "risks" tile sends "risks".
    /// </summary>
    private static MetricButton CreateMetric(string label, string? accentClass, string valuePath, MaterialIconKind icon, string parameter)
    {
        var metric = new MetricButton
        {
            Label = label,
            Icon = icon,
            CommandParameter = parameter
        };
        metric.Classes.Add("project-dashboard-metric");
        if (accentClass != null)
            metric.Classes.Add(accentClass);
        metric.Bind(MetricButton.ValueProperty, new Binding(valuePath));
        metric.Bind(Button.CommandProperty, new Binding("FocusGroupCommand"));
        return metric;
    }

    /// <summary>
    /// The caption is fixed text, and the bold value below it comes from the binding path, such as
    /// DeliveryLabel.
    /// </summary>
    private static StackPanel CreateStat(string caption, string valuePath, Thickness margin)
    {
        var stat = new StackPanel { Margin = margin, Spacing = 6 };

        var captionText = new TextBlock { Text = caption };
        captionText.Classes.Add("panel-caption");
        stat.Children.Add(captionText);

        var valueText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 20
        };
        valueText.Bind(TextBlock.TextProperty, new Binding(valuePath));
        stat.Children.Add(valueText);

        return stat;
    }

    private static ComboBox CreateSeasonPicker(string selectedPath, string placeholder, string automationName)
    {
        var picker = new ComboBox
        {
            PlaceholderText = placeholder,
            MinWidth = 130,
            Margin = new Thickness(0, 0, 8, 8)
        };
        // Both season pickers share the Measurements.Seasons list but write separate selections,
        // SeasonA or SeasonB.
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Measurements.Seasons"));
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        AutomationProperties.SetName(picker, automationName);
        return picker;
    }

    /// <summary>
    /// One revision: its title, who asked for it and the department it came from, saved with the
    /// row's own command.
    /// </summary>
    private static Control CreateRevisionEditRowView()
    {
        var content = new StackPanel { Spacing = 8 };
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var pickers = new WrapPanel();
        // Each tuple is (items path, selected path, accessible name), giving one picker for the
        // requester and one for the department.
        foreach (var (items, selected, name) in new[] { ("Sources", "Source", "Revizyonu isteyen"), ("Departments", "Origin", "Kaynak departman") })
        {
            var picker = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 8, 8) };
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
            picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selected));
            AutomationProperties.SetName(picker, name);
            pickers.Children.Add(picker);
        }
        var save = new Button { Content = "Kaydet" };
        save.Classes.Add("overview-button");
        save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        pickers.Children.Add(save);
        content.Children.Add(pickers);
        // These paths resolve against the row's own item, so each row has its own error and save
        // command.
        content.Children.Add(CreateErrorText("Error"));

        var row = new Border { Child = content, Margin = new Thickness(0, 0, 0, 8) };
        row.Classes.Add("overview-panel");
        return row;
    }
}
