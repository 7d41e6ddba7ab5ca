/*
 * Builds the dashboard view's whole control tree in code and names the parts that are looked up
 * again later. BuildLayout stacks a header, an error line, a metric strip, a task calendar and a
 * two-column area inside a scroll viewer, then lays a loading overlay over all of it. Data-driven
 * pieces are string-path Bindings resolved against the view's DataContext, or against each item
 * inside the item templates. Static helpers build the repeated pieces: icon labels, filter chips,
 * per-item templates and theme-resource bindings through BindResource. Named regions go into one
 * NameScope that is attached and completed at the end, and the private properties further down
 * find them by those same names, so those lookups work only after BuildLayout has run.
 */
namespace VelteLin.UI.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Material.Icons;
    using VelteLin.Core.Models;
    using VelteLin.UI.Controls;
    using VelteLin.UI.Services;
    using VelteLin.UI.ViewModels.Pages;

    public partial class DashboardView : UserControl
    {
        private void BuildLayout()
        {
            // Names go into this local scope, which becomes the view's scope only at the end of
            // the method, so nothing registered here can be found by name before then.
            var nameScope = new NameScope();

            // The view itself is named and registered as Root, so the scope can resolve the view
            // by name like the inner regions.
            Name = "Root";
            nameScope.Register("Root", this);

            // The root grid holds two children in one cell: the scroll viewer with all content
            // and, added last, the loading overlay, which is therefore drawn above it.
            var rootGrid = new Grid { Margin = new Thickness(16) };
            Content = rootGrid;

            var content = new StackPanel { Spacing = 18 };
            // Horizontal scrolling is disabled, so the content stack is measured at the viewport
            // width and its star columns shrink instead of the page growing sideways.
            rootGrid.Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content,
            });

            // Header
            var header = new Grid
            {
                Name = "Header",
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };
            // Each Register string must match the control's Name and the later Get lookups
            // exactly, or those lookups fail.
            nameScope.Register("Header", header);
            content.Children.Add(header);

            // The title block sets no Grid.Column, so it sits in column 0, the star column that
            // takes whatever width the auto-sized actions column leaves.
            header.Children.Add(new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new TextBlock
                    {
                        // The title is fixed text; only the subtitle below follows the view model,
                        // through OverviewSubtitle.
                        Text = "Genel bakış",
                        FontSize = 32,
                        FontWeight = FontWeight.SemiBold,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("OverviewSubtitle"),
                        Classes = { "overview-muted" },
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            });

            // The actions go in column 1, which is Auto-sized, so both buttons keep their natural
            // width and the title column absorbs any resizing.
            var headerActions = new StackPanel
            {
                Name = "HeaderActions",
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Button
                    {
                        // Each action button's content is an icon plus text from CreateIconLabel;
                        // only the refresh button also carries a tooltip.
                        Classes = { "overview-button" },
                        [!Button.CommandProperty] = new Binding("RefreshCommand"),
                        [ToolTip.TipProperty] = "Yenile",
                        Content = CreateIconLabel((MaterialIconKind)5632, "Yenile"),
                    },
                    new Button
                    {
                        Classes = { "overview-button", "mint" },
                        [!Button.CommandProperty] = new Binding("MarkAllReadCommand"),
                        Content = CreateIconLabel((MaterialIconKind)1657, "Tümünü okundu işaretle"),
                    },
                },
            };
            nameScope.Register("HeaderActions", headerActions);
            header.Children.Add(headerActions);

            // Error message
            var errorText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                TextWrapping = TextWrapping.Wrap,
                [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            };
            // The foreground comes from the App.Danger resource rather than a fixed brush, so it
            // follows resource changes. The text shows only while ErrorMessage is non-empty,
            // because IsVisible goes through StringConverters.IsNotNullOrEmpty.
            BindResource(errorText, TextBlock.ForegroundProperty, "App.Danger");
            content.Children.Add(errorText);

            // Metrics
            var metrics = new UniformGrid
            {
                Name = "Metrics",
                Columns = 3,
                Children =
                {
                    new MetricButton
                    {
                        // Only the first two metrics carry the divider class. Each button both
                        // shows a count and runs a command. The third passes the string today to
                        // SetTaskFilterCommand, the same command the task filter chips below use.
                        Classes = { "divider" },
                        Label = "Yeni atamalar",
                        [!MetricButton.ValueProperty] = new Binding("NewAssignmentsCount"),
                        Icon = (MaterialIconKind)105,
                        [!Button.CommandProperty] = new Binding("OpenPlannerCommand"),
                    },
                    new MetricButton
                    {
                        Classes = { "divider", "blue" },
                        Label = "Okunmamış mesajlar",
                        [!MetricButton.ValueProperty] = new Binding("UnreadMessagesCount"),
                        Icon = (MaterialIconKind)2632,
                        [!Button.CommandProperty] = new Binding("OpenChatCommand"),
                    },
                    new MetricButton
                    {
                        Label = "Bugün teslim",
                        [!MetricButton.ValueProperty] = new Binding("DueTodayCount"),
                        Icon = (MaterialIconKind)1268,
                        [!Button.CommandProperty] = new Binding("SetTaskFilterCommand"),
                        CommandParameter = "today",
                    },
                },
            };
            // The zero padding is a local value, so it overrides any padding the overview-panel
            // class sets and lets the three equal cells reach the border edges.
            nameScope.Register("Metrics", metrics);
            content.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Padding = new Thickness(0),
                Child = metrics,
            });

            // Task calendar
            content.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new SectionHeading
                        {
                            // The calendar control gets TaskCalendar as its own DataContext, so
                            // its internal bindings resolve against that object, not the dashboard
                            // view model.
                            Title = "Görev takvimim",
                            Icon = (MaterialIconKind)1268,
                        },
                        new TextBlock
                        {
                            Text = "Size atanan görevler, bölümlere göre başlangıç ve teslim tarihleriyle gösterilir.",
                            Classes = { "overview-muted" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new TimelineCalendarView
                        {
                            [!StyledElement.DataContextProperty] = new Binding("TaskCalendar"),
                        },
                    },
                },
            });

            // Columns
            var columns = new Grid
            {
                Name = "Columns",
                ColumnDefinitions = new ColumnDefinitions("1.65*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 16,
                RowSpacing = 16,
            };
            // The columns grid splits the width 1.65 to 1 after the 16 px spacing. For example,
            // with 1000 px available, 984 px remain, so the work column gets about 613 px and the
            // side column about 371 px.
            nameScope.Register("Columns", columns);
            content.Children.Add(columns);

            // The work column sets no Grid.Column or Grid.Row, so it occupies cell 0,0 of the
            // columns grid.
            var workColumn = new StackPanel { Name = "WorkColumn", Spacing = 16 };
            nameScope.Register("WorkColumn", workColumn);
            columns.Children.Add(workColumn);

            // Assigned tasks
            var allFilter = CreateFilterButton("Tümü", "all", "AllTasksSelected");
            // The first two chips get a 10 px right margin to space them in the wrap panel; the
            // last chip has none, and the optional today chip adds its own 8 px left margin.
            allFilter.Margin = new Thickness(0, 0, 10, 0);
            var progressFilter = CreateFilterButton("Devam eden", "progress", "ProgressSelected");
            progressFilter.Margin = new Thickness(0, 0, 10, 0);
            // The third argument names the view model flag that switches the active class on for
            // that chip.
            var reviewFilter = CreateFilterButton("Onay bekleyen", "review", "ReviewSelected");

            // The header row mirrors an assigned-task row: it uses the same column definitions and
            // the same 20/12 padding as the row button in BuildAssignedTaskTemplate, so labels
            // line up with cells. Change both together.
            var taskHeaderRow = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(20, 12, 20, 12),
                Child = new Grid
                {
                    Classes = { "overview-task-grid" },
                    ColumnDefinitions = new ColumnDefinitions("28,2*,1.6*,150,80"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Labels start at column 1 because column 0, the 28 px column, holds
                            // only the per-row icon.
                            [Grid.ColumnProperty] = 1,
                            Text = "Görev",
                            Classes = { "overview-muted" },
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            Text = "Proje",
                            Classes = { "overview-muted", "overview-project" },
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 3,
                            Text = "Durum",
                            Classes = { "overview-muted", "overview-status-heading" },
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 4,
                            Text = "Teslim",
                            Classes = { "overview-muted" },
                        },
                    },
                },
            };
            // Background and border brushes come from theme resources; the 0,1,0,1 thickness draws
            // only the top and bottom lines between the filters and the rows.
            BindResource(taskHeaderRow, Border.BackgroundProperty, "Overview.Canvas");
            BindResource(taskHeaderRow, Border.BorderBrushProperty, "Overview.Line");

            // The today chip always carries the active class and shows only while TodaySelected is
            // true. Clicking it sends all to SetTaskFilterCommand, so it offers a way back from
            // the today parameter that the third metric sends.
            workColumn.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Padding = new Thickness(0),
                Child = new StackPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // The heading and chips get their own margin because the outer border
                            // has zero padding, which lets the header row and task rows run edge
                            // to edge. VisibleTasks rows come from a FuncDataTemplate whose lambda
                            // ignores its arguments and builds fresh controls per item. The empty
                            // label follows ShowEmptyAssignedTasks, not the list count.
                            Margin = new Thickness(20, 20, 20, 18),
                            Children =
                            {
                                new SectionHeading
                                {
                                    // The title follows AssignedTasksTitle, and the action link
                                    // opens the planner through the same OpenPlannerCommand as the
                                    // first metric.
                                    [!SectionHeading.TitleProperty] = new Binding("AssignedTasksTitle"),
                                    Icon = (MaterialIconKind)1270,
                                    ActionText = "Tümünü gör  →",
                                    [!SectionHeading.CommandProperty] = new Binding("OpenPlannerCommand"),
                                },
                                new WrapPanel
                                {
                                    Children =
                                    {
                                        allFilter,
                                        progressFilter,
                                        reviewFilter,
                                        new Button
                                        {
                                            Classes = { "overview-filter", "active" },
                                            Content = "Bugün teslim",
                                            [!Visual.IsVisibleProperty] = new Binding("TodaySelected"),
                                            [!Button.CommandProperty] = new Binding("SetTaskFilterCommand"),
                                            CommandParameter = "all",
                                            Margin = new Thickness(8, 0, 0, 0),
                                        },
                                    },
                                },
                            },
                        },
                        taskHeaderRow,
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("VisibleTasks"),
                            ItemTemplate = new FuncDataTemplate<AssignedTaskItemViewModel>((_, _) => BuildAssignedTaskTemplate()),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("EmptyAssignedTasksLabel"),
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("ShowEmptyAssignedTasks"),
                            Margin = new Thickness(24, 40, 24, 40),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
            });

            // Recent activity
            workColumn.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Child = new StackPanel
                {
                    Children =
                    {
                        new SectionHeading
                        {
                            // The ! prefix in the empty message's binding path negates
                            // HasActivity, so the message shows exactly when HasActivity is false.
                            // The list stays in the tree and renders no rows when RecentActivity
                            // is empty.
                            Title = "Son hareketler",
                            Icon = (MaterialIconKind)3766,
                            ActionText = "Tümünü gör  →",
                            [!SectionHeading.CommandProperty] = new Binding("OpenActivityCommand"),
                        },
                        new TextBlock
                        {
                            Text = "Henüz yeni bir hareket yok.",
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("!HasActivity"),
                            Margin = new Thickness(0, 16, 0, 16),
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("RecentActivity"),
                            ItemTemplate = new FuncDataTemplate<ActivityPerson>((_, _) => ItemTemplates.BuildActivityItem()),
                        },
                    },
                },
            });

            // The side column goes in column 1, row 0, beside the work column.
            var sideColumn = new StackPanel
            {
                Name = "SideColumn",
                [Grid.ColumnProperty] = 1,
                Spacing = 16,
            };
            nameScope.Register("SideColumn", sideColumn);
            columns.Children.Add(sideColumn);

            // Upcoming meeting
            var meetingTimeIcon = new OutlineIcon
            {
                Kind = (MaterialIconKind)1268,
                Width = 20,
                Height = 20,
            };
            // BindResource is a method call, which an object initializer cannot contain, so both
            // meeting icons are built as variables first and take their foreground from
            // Overview.Muted.
            BindResource(meetingTimeIcon, TemplatedControl.ForegroundProperty, "Overview.Muted");

            var meetingParticipantsIcon = new OutlineIcon
            {
                Kind = (MaterialIconKind)933,
                Width = 20,
                Height = 20,
            };
            BindResource(meetingParticipantsIcon, TemplatedControl.ForegroundProperty, "Overview.Muted");

            // The card is visible only while HasUpcomingMeeting is true. The text after it binds
            // to !HasUpcomingMeeting, so exactly one of the two shows whenever the panel itself is
            // visible.
            var nextMeetingCard = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18),
                [!Visual.IsVisibleProperty] = new Binding("HasUpcomingMeeting"),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            // The title walks the nested path through UpcomingMeeting, while time
                            // and reminder come from the flat properties UpcomingTime and
                            // UpcomingReminder.
                            [!TextBlock.TextProperty] = new Binding("UpcomingMeeting.Title"),
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                meetingTimeIcon,
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("UpcomingTime"),
                                    Classes = { "overview-muted" },
                                },
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                meetingParticipantsIcon,
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("UpcomingReminder"),
                                    Classes = { "overview-muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                        new WrapPanel
                        {
                            Margin = new Thickness(0, 6, 0, 0),
                            Children =
                            {
                                new ItemsControl
                                {
                                    // The avatars use a horizontal StackPanel as their items
                                    // panel, so they sit in one row 4 px apart, each a 28 px
                                    // UserAvatar. The surrounding WrapPanel lets the open button
                                    // drop below the avatars when the card is too narrow.
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("MeetingAvatars"),
                                    Margin = new Thickness(0, 0, 14, 8),
                                    ItemsPanel = new FuncTemplate<Panel?>(() => BuildParticipantsPanel()),
                                    ItemTemplate = new FuncDataTemplate<DirectoryUserViewModel>((_, _) => BuildParticipantTemplate()),
                                },
                                new Button
                                {
                                    Classes = { "overview-button" },
                                    [!Button.CommandProperty] = new Binding("OpenUpcomingMeetingCommand"),
                                    Content = CreateIconLabel((MaterialIconKind)1646, "Toplantıyı aç"),
                                },
                            },
                        },
                    },
                },
            };
            // Card tint and border come from Overview resources, so they track resource changes.
            BindResource(nextMeetingCard, Border.BackgroundProperty, "Overview.Tint");
            BindResource(nextMeetingCard, Border.BorderBrushProperty, "Overview.Line");

            // When MeetingsEnabled is false, the whole meeting panel hides, and with it both the
            // card and its empty message.
            sideColumn.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                [!Visual.IsVisibleProperty] = new Binding("MeetingsEnabled"),
                Child = new StackPanel
                {
                    Children =
                    {
                        new SectionHeading
                        {
                            Title = "Yaklaşan toplantı",
                            Icon = (MaterialIconKind)1268,
                            ActionText = "Tüm toplantılar  →",
                            [!SectionHeading.CommandProperty] = new Binding("OpenMeetingsCommand"),
                        },
                        nextMeetingCard,
                        new TextBlock
                        {
                            Text = "Yaklaşan toplantı bulunmuyor.",
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("!HasUpcomingMeeting"),
                            Margin = new Thickness(0, 18, 0, 18),
                        },
                    },
                },
            });

            // Scores
            var myScoreCard = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 10, 0, 0),
                [!Visual.IsVisibleProperty] = new Binding("ScoresEnabled"),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("MyScoreLabel"),
                    Classes = { "overview-muted" },
                },
            };
            // The personal score card and the disabled message bind to ScoresEnabled and its
            // negation, so one replaces the other. The empty leaderboard text uses its own
            // ShowEmptyLeaderboard flag and can show alongside either.
            BindResource(myScoreCard, Border.BackgroundProperty, "Overview.Canvas");

            sideColumn.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Child = new StackPanel
                {
                    Children =
                    {
                        new SectionHeading
                        {
                            // The heading hosts a button whose label follows ScorePeriodLabel. Its
                            // flyout items all call SetScorePeriodCommand, passing week, month or
                            // all as the parameter.
                            [!SectionHeading.TitleProperty] = new Binding("RankingTitle"),
                            Icon = (MaterialIconKind)6942,
                            Content = new Button
                            {
                                Classes = { "overview-button" },
                                Padding = new Thickness(10, 6, 10, 6),
                                [!ContentControl.ContentProperty] = new Binding("ScorePeriodLabel"),
                                Flyout = new MenuFlyout
                                {
                                    Items =
                                    {
                                        new MenuItem
                                        {
                                            Header = "Bu hafta",
                                            [!MenuItem.CommandProperty] = new Binding("SetScorePeriodCommand"),
                                            CommandParameter = "week",
                                        },
                                        new MenuItem
                                        {
                                            Header = "Bu ay",
                                            [!MenuItem.CommandProperty] = new Binding("SetScorePeriodCommand"),
                                            CommandParameter = "month",
                                        },
                                        new MenuItem
                                        {
                                            Header = "Tüm zamanlar",
                                            [!MenuItem.CommandProperty] = new Binding("SetScorePeriodCommand"),
                                            CommandParameter = "all",
                                        },
                                    },
                                },
                            },
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("TopScores"),
                            ItemTemplate = new FuncDataTemplate<ScorePerson>((_, _) => ItemTemplates.BuildLeaderboardRow()),
                        },
                        myScoreCard,
                        new TextBlock
                        {
                            Text = "Henüz puan yok.",
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("ShowEmptyLeaderboard"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ScoresDisabledLabel"),
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("!ScoresEnabled"),
                        },
                    },
                },
            });

            // Announcements
            sideColumn.Children.Add(new Border
            {
                Classes = { "overview-panel" },
                Child = new StackPanel
                {
                    Children =
                    {
                        new SectionHeading
                        {
                            // Each announcement is rendered by BuildAnnouncementTemplate from its
                            // Title and Body. The empty text depends on ShowEmptyAnnouncements,
                            // not on the list count.
                            Title = "Duyurular",
                            Icon = (MaterialIconKind)1218,
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Announcements"),
                            ItemTemplate = new FuncDataTemplate<Announcement>((_, _) => BuildAnnouncementTemplate()),
                        },
                        new TextBlock
                        {
                            Text = "Henüz duyuru yok.",
                            Classes = { "overview-muted" },
                            [!Visual.IsVisibleProperty] = new Binding("ShowEmptyAnnouncements"),
                        },
                    },
                },
            });

            // Added after the scroll viewer into the same root grid cell, the overlay lies above
            // all content, and IsLoading drives it.
            rootGrid.Children.Add(new LoadingOverlay
            {
                [!LoadingOverlay.IsLoadingProperty] = new Binding("IsLoading"),
            });

            // The scope is attached to the view and then completed. Every Register call above has
            // to happen before Complete, and the Get lookups below find these controls only after
            // this has run.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Makes a horizontal pair of a 20 px icon and a text, 8 px apart. Each call returns new
        /// controls, since one control can have only one parent.
        /// </summary>
        private static StackPanel CreateIconLabel(MaterialIconKind kind, string text)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new OutlineIcon
                    {
                        Kind = kind,
                        Width = 20,
                        Height = 20,
                    },
                    new TextBlock { Text = text },
                },
            };
        }

        /// <summary>
        /// Makes a chip that sends parameter to SetTaskFilterCommand. BindClass keeps the active
        /// class on while the boolean at activePath is true and off otherwise. The button is
        /// returned unparented, so the caller can set its margin before adding it.
        /// </summary>
        private static Button CreateFilterButton(string text, string parameter, string activePath)
        {
            var button = new Button
            {
                Classes = { "overview-filter" },
                Content = text,
                [!Button.CommandProperty] = new Binding("SetTaskFilterCommand"),
                CommandParameter = parameter,
            };
            button.BindClass("active", new Binding(activePath), null);
            return button;
        }

        // The parts ArrangeOverview moves, found by the names BuildLayout registers.
        private Grid Columns => this.Get<Grid>("Columns");
        /// <summary>
        /// Each property calls Get on every read, with no caching, and its string has to match the
        /// Register call in BuildLayout.
        /// </summary>
        private StackPanel SideColumn => this.Get<StackPanel>("SideColumn");
        private UniformGrid Metrics => this.Get<UniformGrid>("Metrics");
        private StackPanel HeaderActions => this.Get<StackPanel>("HeaderActions");

        /// <summary>
        /// One assigned task: the row opens its board; the grid keeps the header row's columns and
        /// the status badge that ArrangeTaskColumns reshapes.
        /// </summary>
        private static Control BuildAssignedTaskTemplate()
        {
            // The badge sits in column 3, left-aligned so it keeps its content width. Two separate
            // flags toggle the progress and review classes, so an item with both flags true
            // carries both classes.
            var status = new Border
            {
                Classes = { "overview-status" },
                [Grid.ColumnProperty] = 3,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("StatusLabel") },
            };
            status.BindClass("progress", new Binding("IsInProgress"), null);
            status.BindClass("review", new Binding("IsAwaitingApproval"), null);
            // The due text sits in column 4, the 80 px column, and carries the today class while
            // IsDueToday is true.
            var due = new TextBlock { [Grid.ColumnProperty] = 4, Classes = { "overview-muted" }, [!TextBlock.TextProperty] = new Binding("DueLabel") };
            due.BindClass("today", new Binding("IsDueToday"), null);
            // Inside the template the DataContext is the task item. The command is therefore found
            // by walking up to the DashboardView and binding OpenAssignedTaskCommand on its
            // DataContext, while the parameter binding . passes the item itself. The grid's column
            // definitions must stay equal to those of the header row.
            return new Button
            {
                Classes = { "overview-row" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(20, 12, 20, 12),
                [!Button.CommandProperty] = new Binding("DataContext.OpenAssignedTaskCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DashboardView) } },
                [!Button.CommandParameterProperty] = new Binding("."),
                Content = new Grid
                {
                    Classes = { "overview-task-grid" },
                    ColumnDefinitions = new ColumnDefinitions("28,2*,1.6*,150,80"),
                    Children =
                    {
                        new OutlineIcon { Kind = MaterialIconKind.CircleOutline, Width = 18, Height = 18 },
                        new TextBlock { [Grid.ColumnProperty] = 1, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Title") },
                        new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "overview-muted" }, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("ProjectName") },
                        status,
                        due,
                    },
                },
            };
        }

        /// <summary>
        /// The FuncTemplate calls this whenever a panel is needed, so every call returns a new
        /// panel.
        /// </summary>
        private static Panel BuildParticipantsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        /// <summary>
        /// Only the size is set here; any data reaches the avatar through the
        /// DirectoryUserViewModel item it inherits as DataContext.
        /// </summary>
        private static Control BuildParticipantTemplate() => new UserAvatar { Width = 28, Height = 28 };

        /// <summary>
        /// The title is semibold and both texts wrap, so a long announcement makes the side column
        /// taller rather than being cut.
        /// </summary>
        private static Control BuildAnnouncementTemplate() => new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 8, 0, 8),
            Children =
            {
                new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Title") },
                new TextBlock { Classes = { "overview-muted" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Body") },
            },
        };

        /// <summary>
        /// Binds the property to the resource observable for key, looked up from this control. The
        /// value resolves through the control's tree and changes whenever that resource changes.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
