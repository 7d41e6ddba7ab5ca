/*
 * Builds, in code rather than markup, the list-view row that shows one task on the task board.
 * BuildListTaskRow assembles a Border around a column grid and then stacks a details line and a
 * done-approval section under that grid, calling one helper for each cell. Plain bindings resolve
 * against the row's own DataContext, the task item. RootBinding instead reaches the view's
 * DataContext, the page, for commands and shared edit state. The quick-field buttons pass the row
 * item as their command parameter and open flyouts whose editors read and write page-level
 * properties, so the page has to know which row is being edited. Colors come through BindResource
 * so that they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// These icon kinds are integer values cast to MaterialIconKind. Each constant is used by
    /// exactly one builder below, so changing a number changes the glyph in that one place only.
    /// </summary>
    private const MaterialIconKind ListRowIconKind = (MaterialIconKind)1667;
    private const MaterialIconKind UnassignedIconKind = (MaterialIconKind)14;
    private const MaterialIconKind DueDateIconKind = (MaterialIconKind)5836;
    private const MaterialIconKind StatusDropDownIconKind = (MaterialIconKind)1718;
    private const MaterialIconKind DependencyIconKind = (MaterialIconKind)4316;
    private const MaterialIconKind ChecklistIconKind = (MaterialIconKind)3308;
    private const MaterialIconKind ChecklistDoneIconKind = (MaterialIconKind)1690;

    /// <summary>
    /// Returns the outer Border of one row. None of the row-level bindings set a Source, so they
    /// only take effect once the row receives a task item as its DataContext. Cells choose their
    /// grid column with Grid.SetColumn, not by the order they are added, so column 0 holds the icon
    /// or dependency indicator, 1 the title, 2 the assignee, 3 the dates, 4 the status and 5 the
    /// activity text.
    /// </summary>
    private Control BuildListTaskRow()
    {
        var row = new Border();
        row.Classes.Add("list-task-row");
        // Adds the "selected" style class while IsSelected is true and removes it when IsSelected
        // becomes false, so selection styling follows the item's state.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.Bind(Border.BackgroundProperty, new Binding("ListRowBackground"));
        row.Bind(Border.BorderBrushProperty, new Binding("DisplayBorderBrush"));
        row.Cursor = new Cursor(StandardCursorType.Hand);
        // The handler is registered for bubbling as well as direct routing. A tap on an inner
        // element, such as the title text or an icon, still reaches TaskCard_OnTapped unless that
        // element marks the event handled first.
        row.AddHandler(InputElement.TappedEvent, TaskCard_OnTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(6, 8, ClickMoveTolerance, 8)
        };
        row.Child = content;

        // The columns grid is the first child of the vertical stack. The details line and the
        // approval section sit below it, 6 units apart.
        var columns = new TaskColumnsGrid { HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(columns);

        var rowIcon = new MaterialIcon
        {
            Kind = ListRowIconKind,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The row icon and the dependency indicator share column 0. Their visibility is bound to
        // opposite values of IsDependencyBlocked, so exactly one of them shows at a time.
        Grid.SetColumn(rowIcon, 0);
        BindResource(rowIcon, TemplatedControl.ForegroundProperty, "App.TextMuted");
        rowIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsDependencyBlocked"));
        columns.Children.Add(rowIcon);

        var dependencyIndicator = new TaskDependencyIndicator
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dependencyIndicator, 0);
        dependencyIndicator.Bind(Visual.IsVisibleProperty, new Binding("IsDependencyBlocked"));
        dependencyIndicator.Bind(TaskDependencyIndicator.DescriptionProperty, new Binding("DependencyBlockedReason"));
        columns.Children.Add(dependencyIndicator);

        // Each helper sets its own column index. Reordering these calls does not move any cell.
        columns.Children.Add(BuildTitleColumn());
        columns.Children.Add(BuildAssigneeField());
        columns.Children.Add(BuildDatesField());
        columns.Children.Add(BuildStatusField());

        var activityText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(activityText, 5);
        activityText.Bind(TextBlock.TextProperty, new Binding("LastActivityText"));
        BindResource(activityText, TextBlock.ForegroundProperty, "App.TextMuted");
        columns.Children.Add(activityText);

        // Both sections below hide themselves through visibility bindings. A hidden child takes no
        // space in the StackPanel, so a task with nothing to show keeps a single-line row.
        content.Children.Add(BuildDetailsLine());
        content.Children.Add(BuildDoneApprovalSection());

        return row;
    }

    /// <summary>
    /// The title cell sits in column 1. It stacks the parent link, which is shown only for
    /// subtasks, above the title text.
    /// </summary>
    private Control BuildTitleColumn()
    {
        var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titlePanel, 1);
        titlePanel.Classes.Add("list-task-title");
        titlePanel.BindClass("subtask", new Binding("IsSubtask"), null);
        // The gap is read once, while the row is built, and only if the resource exists and is a
        // double; otherwise the StackPanel keeps its default spacing of 0. Unlike BindResource,
        // this does not follow later changes to the resource.
        if (this.TryFindResource("TaskHierarchy.Gap", out var hierarchyGap) && hierarchyGap is double gap)
        {
            titlePanel.Spacing = gap;
        }

        var parentLink = new TaskParentLink();
        parentLink.Bind(Visual.IsVisibleProperty, new Binding("IsSubtask"));
        // The parent link runs the page's OpenCardParentTaskCommand, not a command on the row
        // item.
        parentLink.Bind(TaskParentLink.OpenParentCommandProperty, RootBinding("OpenCardParentTaskCommand"));
        titlePanel.Children.Add(parentLink);

        var titleText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // CharacterEllipsis trims the bound title when it is wider than the cell, instead of
        // wrapping it and changing the row height.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(titleText, TextBlock.ForegroundProperty, "App.TextPrimary");
        titlePanel.Children.Add(titleText);

        return titlePanel;
    }

    /// <summary>
    /// Assignee cell in column 2. The button runs BeginListAssigneeEditCommand with the row item as its
    /// parameter, because an empty Binding yields the current DataContext. The same click also
    /// opens the attached flyout.
    /// </summary>
    private Control BuildAssigneeField()
    {
        var button = CreateQuickFieldButton(2, HorizontalAlignment.Stretch);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Bind(Button.CommandProperty, RootBinding("BeginListAssigneeEditCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Atanan kişiyi değiştir");

        // The editor content is built once per row and wrapped by CreateFlyout in a fixed-width
        // card 260 wide.
        var editor = new StackPanel { Spacing = ClickMoveTolerance };
        editor.Children.Add(new TextBlock
        {
            Text = "Kişi ata",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13
        });

        var searchBox = new TextBox
        {
            MinHeight = 36,
            PlaceholderText = "Kişi ara…"
        };
        // Search text and options are bound to the page, not the row. Every row's flyout therefore
        // reads and writes the same ListAssigneeQuery and ListAssigneeOptions.
        searchBox.Bind(TextBox.TextProperty, RootBinding("ListAssigneeQuery"));
        editor.Children.Add(searchBox);

        var optionsScroller = new ScrollViewer
        {
            MaxHeight = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // FuncDataTemplate<TaskAssigneeChipViewModel> applies to items of that type. It ignores
        // both lambda arguments, so BuildListQuickOptionTemplate builds a fresh control for each
        // option, and that control takes the option item as its DataContext.
        var options = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TaskAssigneeChipViewModel>((_, _) => BuildListQuickOptionTemplate())
        };
        options.Bind(ItemsControl.ItemsSourceProperty, RootBinding("ListAssigneeOptions"));
        optionsScroller.Content = options;
        editor.Children.Add(optionsScroller);

        button.Flyout = CreateFlyout(260, new Thickness(12), editor);

        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // assigneeHost overlays two children in one space. The avatar-and-name stack is bound to
        // HasAssignee and the icon to !HasAssignee, so only one is visible for a given item.
        var assigneeHost = new Panel();
        buttonContent.Children.Add(assigneeHost);

        var assigned = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        assigned.Bind(Visual.IsVisibleProperty, new Binding("HasAssignee"));

        var avatar = new Border();
        avatar.Classes.Add("board-assignee-avatar");
        var initials = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("AssigneeInitial"));
        BindResource(initials, TextBlock.ForegroundProperty, "App.Accent");
        avatar.Child = initials;
        assigned.Children.Add(avatar);

        var assigneeName = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 100
        };
        assigneeName.Bind(TextBlock.TextProperty, new Binding("AssigneeName"));
        BindResource(assigneeName, TextBlock.ForegroundProperty, "App.TextSecondary");
        assigned.Children.Add(assigneeName);
        assigneeHost.Children.Add(assigned);

        var unassignedIcon = new MaterialIcon
        {
            Kind = UnassignedIconKind,
            Width = 18,
            Height = 18
        };
        BindResource(unassignedIcon, TemplatedControl.ForegroundProperty, "App.TextMuted");
        unassignedIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasAssignee"));
        assigneeHost.Children.Add(unassignedIcon);

        button.Content = buttonContent;
        return button;
    }

    /// <summary>
    /// Dates cell in column 3. Its flyout holds start and due pickers bound to the page-level
    /// ListEditStartDate and ListEditDueDate, not to the row.
    /// </summary>
    private Control BuildDatesField()
    {
        // Same pattern as the assignee cell: column 3, the page's BeginListDateEditCommand, and
        // the row item as the command parameter.
        var button = CreateQuickFieldButton(3, HorizontalAlignment.Stretch);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Bind(Button.CommandProperty, RootBinding("BeginListDateEditCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Tarihleri değiştir");

        var editor = new StackPanel { Spacing = ClickMoveTolerance };
        editor.Children.Add(new TextBlock
        {
            Text = "Tarihler",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13
        });
        // Each editor binds its picker to a page property through RootBinding, so the date picked
        // in one row's flyout is stored on the page rather than on that row's task.
        editor.Children.Add(CreateDateEditor("Başlangıç", "ListEditStartDate"));
        editor.Children.Add(CreateDateEditor("Bitiş", "ListEditDueDate"));

        button.Flyout = CreateFlyout(280, new Thickness(12), editor);

        var buttonContent = new Panel();
        var dates = new StackPanel { Spacing = 3 };
        buttonContent.Children.Add(dates);

        var dueLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        // The tooltip is attached to the whole due line, so hovering over either the icon or the
        // label shows DueDateTooltip.
        dueLine.Bind(ToolTip.TipProperty, new Binding("DueDateTooltip"));

        var dueIcon = new MaterialIcon
        {
            Kind = DueDateIconKind,
            Width = 14,
            Height = 14
        };
        // The icon and the label both bind to DueDateBrush, so a change of that brush on the item
        // recolors both together.
        dueIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("DueDateBrush"));
        dueLine.Children.Add(dueIcon);

        var dueText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        dueText.Bind(TextBlock.TextProperty, new Binding("DeadlineLabel"));
        dueText.Bind(TextBlock.ForegroundProperty, new Binding("DueDateBrush"));
        dueLine.Children.Add(dueText);
        dates.Children.Add(dueLine);

        var rangeText = new TextBlock { FontSize = 12 };
        rangeText.Bind(TextBlock.TextProperty, new Binding("DateRangeText"));
        BindResource(rangeText, TextBlock.ForegroundProperty, "App.TextSecondary");
        // The start-to-due range line is hidden unless HasDateRange is true, leaving only the due
        // line in the cell.
        rangeText.Bind(Visual.IsVisibleProperty, new Binding("HasDateRange"));
        dates.Children.Add(rangeText);

        button.Content = buttonContent;
        return button;
    }

    private Control BuildStatusField()
    {
        // Left alignment, not Stretch, lets the button shrink to the width of the status pill
        // instead of filling column 4.
        var button = CreateQuickFieldButton(4, HorizontalAlignment.Left);
        button.Bind(Button.CommandProperty, RootBinding("BeginListStatusEditCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        // IsEnabled comes from the page-level CanMoveTask. It turns the status button on or
        // off for every row together, not per task.
        button.Bind(InputElement.IsEnabledProperty, RootBinding("CanMoveTask"));
        ToolTip.SetTip(button, "Durumu değiştir");

        var editor = new StackPanel { Spacing = 6 };
        editor.Children.Add(new TextBlock
        {
            Text = "Durum",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Margin = new Thickness(2, 0, 0, 4)
        });

        var columnOptions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MoveColumnItemViewModel>((_, _) => BuildQuickOptionTemplate())
        };
        // The status choices come from the page's MoveTargets. Each option is built by
        // BuildQuickOptionTemplate with a MoveColumnItemViewModel as its DataContext.
        columnOptions.Bind(ItemsControl.ItemsSourceProperty, RootBinding("MoveTargets"));
        editor.Children.Add(columnOptions);

        // The option list is built once and shows whatever MoveTargets currently holds on the
        // page.
        button.Flyout = CreateFlyout(220, new Thickness(ClickMoveTolerance), editor);

        var pill = new Border();
        pill.Classes.Add("list-status-pill");
        var pillContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        pill.Child = pillContent;

        // A corner radius of 5 is at least half of the 9-unit width and height (4.5), so the dot
        // renders as a full circle filled with StatusAccentBrush.
        var statusDot = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusDot.Bind(Border.BackgroundProperty, new Binding("StatusAccentBrush"));
        pillContent.Children.Add(statusDot);

        var statusName = new TextBlock { FontSize = 12 };
        statusName.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        BindResource(statusName, TextBlock.ForegroundProperty, "App.TextSecondary");
        pillContent.Children.Add(statusName);

        pillContent.Children.Add(new MaterialIcon
        {
            Kind = StatusDropDownIconKind,
            Width = 14,
            Height = 14
        });

        button.Content = pill;
        return button;
    }

    /// <summary>
    /// The details line is a WrapPanel indented 36 units from the left. It places notification
    /// recipients, dependencies and subtask progress side by side and moves them onto new lines
    /// when the row is narrow. Each block hides itself through its own flag.
    /// </summary>
    private Control BuildDetailsLine()
    {
        var details = new WrapPanel { Margin = new Thickness(36, 0, 0, 0) };

        var recipients = new TaskNotificationRecipients { Margin = new Thickness(0, 0, 16, 4) };
        recipients.Classes.Add("list-notification-recipients");
        // The visibility path goes through the row's NotificationRecipients group, unlike the
        // sibling bindings.
        recipients.Bind(Visual.IsVisibleProperty, new Binding("NotificationRecipients.HasUsers"));
        // Clicking a recipient runs the page's SelectTaskCommand through the control's
        // OpenTaskCommand property.
        recipients.Bind(TaskNotificationRecipients.OpenTaskCommandProperty, RootBinding("SelectTaskCommand"));
        details.Children.Add(recipients);

        var dependencies = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        dependencies.Classes.Add("list-task-dependencies");
        dependencies.Bind(Visual.IsVisibleProperty, new Binding("HasDependencies"));
        // DependencySummary feeds both the tooltip and the text. The text is trimmed at 420 units,
        // so the tooltip is where the full summary stays readable.
        dependencies.Bind(ToolTip.TipProperty, new Binding("DependencySummary"));

        var dependencyIcon = new MaterialIcon
        {
            Kind = DependencyIconKind,
            Width = 14,
            Height = 14
        };
        BindResource(dependencyIcon, TemplatedControl.ForegroundProperty, "App.TextMuted");
        dependencies.Children.Add(dependencyIcon);

        var dependencyText = new TextBlock
        {
            FontSize = 11,
            MaxWidth = 420,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        dependencyText.Bind(TextBlock.TextProperty, new Binding("DependencySummary"));
        BindResource(dependencyText, TextBlock.ForegroundProperty, "App.TextSecondary");
        dependencies.Children.Add(dependencyText);
        details.Children.Add(dependencies);

        // The left margin of 16 separates the checklist block from the dependency block when both
        // are on the same line.
        var checklist = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(16, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        checklist.Bind(Visual.IsVisibleProperty, new Binding("HasSubtasks"));
        checklist.Bind(ToolTip.TipProperty, new Binding("SubtaskTooltip"));

        var checklistIcon = new MaterialIcon
        {
            Kind = ChecklistIconKind,
            Width = 14,
            Height = 14
        };
        BindResource(checklistIcon, TemplatedControl.ForegroundProperty, "App.TextMuted");
        checklist.Children.Add(checklistIcon);

        var checklistText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // SubtaskProgressLabel is shown as bound, and the whole block is visible only when
        // HasSubtasks is true.
        checklistText.Bind(TextBlock.TextProperty, new Binding("SubtaskProgressLabel"));
        BindResource(checklistText, TextBlock.ForegroundProperty, "App.TextSecondary");
        checklist.Children.Add(checklistText);

        var checklistDoneIcon = new MaterialIcon
        {
            Kind = ChecklistDoneIconKind,
            Width = 13,
            Height = 13
        };
        // The done icon appears only when IsSubtaskBlocked is false. The progress text shows
        // either way.
        checklistDoneIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsSubtaskBlocked"));
        BindResource(checklistDoneIcon, TemplatedControl.ForegroundProperty, "App.Success");
        checklist.Children.Add(checklistDoneIcon);
        details.Children.Add(checklist);

        return details;
    }

    /// <summary>
    /// The approval section is hidden as a whole unless ShowApprovalBadge is true. Inside it, the
    /// badge is always shown, review actions need ShowApproveButtons, and revert needs
    /// ShowRevertButton.
    /// </summary>
    private Control BuildDoneApprovalSection()
    {
        // Uses the same 36-unit indent as the details line, so both sections line up under the
        // title rather than under the row icon.
        var section = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(36, 0, 0, 0)
        };
        section.Bind(Visual.IsVisibleProperty, new Binding("ShowApprovalBadge"));

        var actionsLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        section.Children.Add(actionsLine);

        var badge = new Border();
        badge.Classes.Add("done-approval-badge");
        // Each state class is toggled by its own flag, so more than one can be active at once if
        // the item reports it. The background still comes from ApprovalBadgeBackground.
        badge.BindClass("pending", new Binding("IsDonePending"), null);
        badge.BindClass("rejected", new Binding("IsDoneRejected"), null);
        badge.BindClass("locked", new Binding("IsDoneLocked"), null);
        badge.Bind(Border.BackgroundProperty, new Binding("ApprovalBadgeBackground"));
        // ApprovalInfoMessage is used twice: as the badge tooltip and as the wrapped detail text
        // below the actions line.
        badge.Bind(ToolTip.TipProperty, new Binding("ApprovalInfoMessage"));

        var badgeText = new TextBlock
        {
            FontSize = ClickMoveTolerance,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("ApprovalBadgeLabel"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("ApprovalBadgeForeground"));
        badge.Child = badgeText;
        actionsLine.Children.Add(badge);

        var reviewActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        reviewActions.Bind(Visual.IsVisibleProperty, new Binding("ShowApproveButtons"));

        var approveButton = new Button();
        approveButton.Classes.Add("done-approve");
        approveButton.Bind(ContentControl.ContentProperty, new Binding("ApproveButtonLabel"));
        approveButton.Bind(ToolTip.TipProperty, new Binding("ApproveButtonTip"));
        approveButton.Bind(Button.CommandProperty, RootBinding("ApproveTaskDoneCommand"));
        // Like the quick fields, each approval button passes the row item to a page command, so
        // one page command serves every row.
        approveButton.Bind(Button.CommandParameterProperty, new Binding());
        reviewActions.Children.Add(approveButton);

        // The reject button has fixed content and a fixed tooltip, while the approve button takes
        // both its label and its tip from the item.
        var rejectButton = new Button { Content = "Reddet" };
        rejectButton.Classes.Add("done-reject");
        ToolTip.SetTip(rejectButton, "Done onayını reddet; task in progress’e döner");
        rejectButton.Bind(Button.CommandProperty, RootBinding("RejectTaskDoneCommand"));
        rejectButton.Bind(Button.CommandParameterProperty, new Binding());
        reviewActions.Children.Add(rejectButton);
        actionsLine.Children.Add(reviewActions);

        var revertButton = new Button { Content = "Geri al" };
        revertButton.Classes.Add("done-revert");
        // The revert button is a sibling of reviewActions, not a child of it, so it can appear
        // when ShowApproveButtons is false.
        revertButton.Bind(Visual.IsVisibleProperty, new Binding("ShowRevertButton"));
        ToolTip.SetTip(revertButton, "Final done onayını geri al");
        revertButton.Bind(Button.CommandProperty, RootBinding("RevertTaskDoneCommand"));
        revertButton.Bind(Button.CommandParameterProperty, new Binding());
        actionsLine.Children.Add(revertButton);

        var detailText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("ApprovalInfoMessage"));
        BindResource(detailText, TextBlock.ForegroundProperty, "App.TextMuted");
        section.Children.Add(detailText);

        return section;
    }

    /// <summary>
    /// Shared setup for the three quick-field cells: it sets the grid column and the
    /// "list-quick-field" style class. The caller adds the command, the content and the flyout.
    /// </summary>
    private static Button CreateQuickFieldButton(int column, HorizontalAlignment alignment)
    {
        var button = new Button
        {
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("list-quick-field");
        return button;
    }

    /// <summary>
    /// Wraps an editor in a card with rounded corners and a 1-unit border. Its background and
    /// border brush come from resources, so the card follows theme changes. BottomEdgeAlignedLeft
    /// opens the flyout below the button, starting at the button's left edge.
    /// </summary>
    private static Flyout CreateFlyout(double width, Thickness padding, Control content)
    {
        var card = new Border
        {
            Width = width,
            Padding = padding,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = content
        };
        BindResource(card, Border.BackgroundProperty, "App.DialogBackground");
        BindResource(card, Border.BorderBrushProperty, "App.Border");

        return new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = card
        };
    }

    /// <summary>
    /// Builds a small caption above a CalendarDatePicker that stretches to the flyout width.
    /// datePath is a property name on the page, passed through RootBinding.
    /// </summary>
    private Control CreateDateEditor(string label, string datePath)
    {
        var editor = new StackPanel { Spacing = 4 };

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 11
        };
        BindResource(labelText, TextBlock.ForegroundProperty, "App.TextMuted");
        editor.Children.Add(labelText);

        var picker = new CalendarDatePicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36
        };
        picker.Bind(CalendarDatePicker.SelectedDateProperty, RootBinding(datePath));
        editor.Children.Add(picker);

        return editor;
    }

    /// <summary>
    /// Prefixes the path with "DataContext." and sets this view as the Source, so the binding reads
    /// the page view model even from inside a row whose own DataContext is a task item. For
    /// example, RootBinding("CanMoveTask") becomes the path DataContext.CanMoveTask on the
    /// TaskBoardView, and it follows that value if the view's DataContext is replaced.
    /// </summary>
    private Binding RootBinding(string path) => new($"DataContext.{path}") { Source = this };

    /// <summary>
    /// The view as the ancestor of a control built for an item template. Avalonia 12 resolves an
    /// element name when a binding is made, before such a control is in the view's name scope, so
    /// the static builders reach the page through this instead.
    /// </summary>
    private static readonly RelativeSource ViewAncestor = new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TaskBoardView) };

    /// <summary>
    /// Binds the property to the resource observable instead of assigning a value once. The key is
    /// looked up from the element's place in the tree, and the property updates when the resource
    /// changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(StyledElement element, AvaloniaProperty property, string key) =>
        element.Bind(property, element.GetResourceObservable(key));
}
