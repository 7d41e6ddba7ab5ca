/*
 * Builds, in code, the visual tree for one task card on the board: a bordered card with a parent
 * link, a coloured header, and a body of status rows and review buttons. Almost every part reads
 * its text, visibility, brushes or style classes from bindings on the inherited DataContext, so
 * one built card follows whichever task object it is given. Commands come through RootBinding,
 * while each command parameter is the card's own DataContext, which ties an action on the shared
 * root to this particular task. Three static helpers apply theme resources by key and create the
 * repeated icons and text blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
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
    /// Each call returns a new, unattached tree with nothing cached. The tapped and pointer-pressed
    /// handlers are its only code-behind wiring.
    /// </summary>
    private Control BuildTaskCard()
    {
        var card = new Border { Cursor = new Cursor(StandardCursorType.Hand) };
        card.Classes.Add("board-card");
        card.Classes.Add("section-card");
        // BindClass adds or removes the named style class as the bound boolean changes, so styles
        // can restyle subtasks, selection and spotlight without rebuilding the card. Null means no
        // anchor is given.
        card.BindClass("subtask", new Binding("IsSubtask"), null);
        card.BindClass("selected", new Binding("IsSelected"), null);
        card.BindClass("spotlight", new Binding("IsSpotlight"), null);
        // The background comes from a theme resource lookup, while border brush and thickness come
        // from per-task properties. One therefore changes with the theme and the other with the
        // task.
        SetResource(card, Border.BackgroundProperty, "App.CardBackground");
        card.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));
        card.Bind(Border.BorderThicknessProperty, new Binding("CardBorderThickness"));
        card.Tapped += TaskCard_OnTapped;
        card.PointerPressed += TaskCard_OnPointerPressed;

        var content = new StackPanel();
        card.Child = content;

        var parentLink = new TaskParentLink();
        parentLink.Classes.Add("board-parent-link");
        parentLink.Bind(Visual.IsVisibleProperty, new Binding("IsSubtask"));
        // The parent link is shown only for subtasks, and its command is resolved through
        // RootBinding rather than from the task object.
        parentLink.Bind(TaskParentLink.OpenParentCommandProperty, RootBinding("OpenParentCommand"));
        content.Children.Add(parentLink);

        var header = new Border();
        header.Classes.Add("board-card-header");
        header.Bind(Border.BackgroundProperty, new Binding("HeaderBackground"));
        content.Children.Add(header);

        var headerStack = new StackPanel { Spacing = 6 };
        header.Child = headerStack;

        var headerRow = new DockPanel();
        headerStack.Children.Add(headerRow);

        // Order matters in a DockPanel: an earlier right-docked child sits nearer the edge. The
        // dependency indicator is therefore rightmost and the done icon sits to its left. The
        // section label is added last and left undocked, so it fills the remaining space and is
        // trimmed with an ellipsis when that space runs out.
        var dependency = new TaskDependencyIndicator();
        DockPanel.SetDock(dependency, Dock.Right);
        dependency.Bind(Visual.IsVisibleProperty, new Binding("HasDependencies"));
        dependency.Bind(TaskDependencyIndicator.DescriptionProperty, new Binding("DependencyDescription"));
        headerRow.Children.Add(dependency);

        var doneIcon = CreateIcon((MaterialIconKind)1690, 20, "App.Success");
        DockPanel.SetDock(doneIcon, Dock.Right);
        doneIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDoneLocked"));
        headerRow.Children.Add(doneIcon);

        var sectionLabel = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        sectionLabel.Classes.Add("board-section-label");
        sectionLabel.Bind(TextBlock.TextProperty, new Binding("SectionName"));
        headerRow.Children.Add(sectionLabel);

        // The title wraps onto at most three lines, and text beyond the third is cut with an
        // ellipsis.
        var title = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 3
        };
        title.Classes.Add("board-task-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        headerStack.Children.Add(title);

        var body = new StackPanel();
        body.Classes.Add("board-card-body");
        content.Children.Add(body);

        var overdueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        overdueRow.Bind(Visual.IsVisibleProperty, new Binding("IsOverdue"));
        overdueRow.Children.Add(CreateIcon((MaterialIconKind)3037, 15, "App.Danger"));
        overdueRow.Children.Add(CreateText("OverdueText", 12, "App.Danger"));
        body.Children.Add(overdueRow);

        // With "*,Auto", the due-date column is sized to its content and the assignee column gets
        // whatever is left. A long assignee name is squeezed before the date, and it is also
        // capped at 120 and trimmed.
        var assigneeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        body.Children.Add(assigneeGrid);

        var assigneeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        assigneeGrid.Children.Add(assigneeRow);

        // The "!HasAssignee" path negates the bound value, so exactly one of the placeholder
        // avatar and the initials avatar is visible for either value of HasAssignee.
        var emptyAvatar = new Border();
        emptyAvatar.Classes.Add("board-assignee-avatar");
        emptyAvatar.Bind(Visual.IsVisibleProperty, new Binding("!HasAssignee"));
        var emptyAvatarIcon = CreateIcon(UnassignedIconKind, 16, "App.TextSecondary");
        emptyAvatarIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyAvatarIcon.VerticalAlignment = VerticalAlignment.Center;
        emptyAvatar.Child = emptyAvatarIcon;
        assigneeRow.Children.Add(emptyAvatar);

        var avatar = new Border();
        avatar.Classes.Add("board-assignee-avatar");
        avatar.Bind(Visual.IsVisibleProperty, new Binding("HasAssignee"));
        var initials = CreateText("AssigneeInitials", 12, "App.Accent");
        initials.FontWeight = FontWeight.SemiBold;
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        avatar.Child = initials;
        assigneeRow.Children.Add(avatar);

        var assigneeName = CreateText("AssigneeName", 12, "App.TextSecondary");
        assigneeName.MaxWidth = 120;
        assigneeName.TextTrimming = TextTrimming.CharacterEllipsis;
        assigneeName.VerticalAlignment = VerticalAlignment.Center;
        assigneeRow.Children.Add(assigneeName);

        var dueDateRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dueDateRow, 1);
        dueDateRow.Bind(Visual.IsVisibleProperty, new Binding("HasDueDate"));
        dueDateRow.Children.Add(CreateIcon((MaterialIconKind)1297, 14, "App.TextSecondary"));
        dueDateRow.Children.Add(CreateText("DueDateText", 12, "App.TextSecondary"));
        assigneeGrid.Children.Add(dueDateRow);

        // The activity row has no visibility binding, so it is shown on every card; only its
        // tooltip and text vary.
        var activityRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        activityRow.Bind(ToolTip.TipProperty, new Binding("ActivityTooltip"));
        activityRow.Children.Add(CreateIcon((MaterialIconKind)5836, 14, "App.TextMuted"));
        activityRow.Children.Add(CreateText("ActivityText", 11, "App.TextSecondary"));
        body.Children.Add(activityRow);

        var subtaskRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        subtaskRow.Bind(Visual.IsVisibleProperty, new Binding("HasSubtasks"));
        subtaskRow.Bind(ToolTip.TipProperty, new Binding("SubtaskTooltip"));
        subtaskRow.Children.Add(CreateIcon(ChecklistIconKind, 14, "App.TextMuted"));
        subtaskRow.Children.Add(CreateText("SubtaskProgressText", 11, "App.TextSecondary"));
        // The done-check icon needs two conditions, because the row as a whole appears only when
        // HasSubtasks is true: there must be subtasks, and none of them may be open.
        var subtasksDoneIcon = CreateIcon(ChecklistDoneIconKind, 13, "App.Success");
        subtasksDoneIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasOpenSubtasks"));
        subtaskRow.Children.Add(subtasksDoneIcon);
        body.Children.Add(subtaskRow);

        var recipients = new TaskNotificationRecipients();
        recipients.Classes.Add("board-notification-recipients");
        // Visibility follows the nested path HasAny on the NotificationRecipients object, while
        // the open command again comes from the root.
        recipients.Bind(Visual.IsVisibleProperty, new Binding("NotificationRecipients.HasAny"));
        recipients.Bind(TaskNotificationRecipients.OpenTaskCommandProperty, RootBinding("OpenTaskCommand"));
        body.Children.Add(recipients);

        var approvalPanel = new StackPanel { Spacing = 4 };
        approvalPanel.Bind(Visual.IsVisibleProperty, new Binding("HasDoneApproval"));
        body.Children.Add(approvalPanel);

        // The pending, rejected and locked classes are each tied to their own flag. Nothing here
        // makes them exclusive, so more than one can be set at once and the styles decide the
        // result. Background and label foreground are separate bound brushes.
        var approvalBadge = new Border();
        approvalBadge.Classes.Add("done-approval-badge");
        approvalBadge.BindClass("pending", new Binding("IsDoneApprovalPending"), null);
        approvalBadge.BindClass("rejected", new Binding("IsDoneApprovalRejected"), null);
        approvalBadge.BindClass("locked", new Binding("IsDoneLocked"), null);
        approvalBadge.Bind(Border.BackgroundProperty, new Binding("DoneApprovalBackground"));
        approvalBadge.Bind(ToolTip.TipProperty, new Binding("DoneApprovalDetail"));
        var approvalLabel = new TextBlock
        {
            FontSize = ClickMoveTolerance,
            FontWeight = FontWeight.SemiBold
        };
        approvalLabel.Bind(TextBlock.TextProperty, new Binding("DoneApprovalLabel"));
        approvalLabel.Bind(TextBlock.ForegroundProperty, new Binding("DoneApprovalForeground"));
        approvalBadge.Child = approvalLabel;
        approvalPanel.Children.Add(approvalBadge);

        // The same DoneApprovalDetail text serves as the badge tooltip and is also shown below the
        // badge, wrapped within a width of 220.
        var approvalDetail = CreateText("DoneApprovalDetail", ClickMoveTolerance, "App.TextMuted");
        approvalDetail.TextWrapping = TextWrapping.Wrap;
        approvalDetail.MaxWidth = 220;
        approvalPanel.Children.Add(approvalDetail);

        // Approve and reject share two equal-width columns, and both stretch with a minimum height
        // of 36. The whole grid appears only when CanReviewDone is true.
        var reviewGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        reviewGrid.Bind(Visual.IsVisibleProperty, new Binding("CanReviewDone"));
        body.Children.Add(reviewGrid);

        var approveButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 36 };
        approveButton.Classes.Add("primary");
        approveButton.Bind(ContentControl.ContentProperty, new Binding("ApproveDoneLabel"));
        approveButton.Bind(ToolTip.TipProperty, new Binding("ApproveDoneTooltip"));
        approveButton.Bind(Button.CommandProperty, RootBinding("ApproveDoneCommand"));
        // A Binding with no path binds to the DataContext itself, so the command receives the task
        // item for this card. The reject and revert buttons use the same pattern.
        approveButton.Bind(Button.CommandParameterProperty, new Binding());
        reviewGrid.Children.Add(approveButton);

        // The reject button's text and tooltip are fixed strings, whereas the approve button binds
        // both its label and its tooltip.
        var rejectButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Content = "Reddet"
        };
        Grid.SetColumn(rejectButton, 1);
        rejectButton.Classes.Add("outline");
        ToolTip.SetTip(rejectButton, "Done onayını reddet; task in progress’e döner");
        rejectButton.Bind(Button.CommandProperty, RootBinding("RejectDoneCommand"));
        rejectButton.Bind(Button.CommandParameterProperty, new Binding());
        reviewGrid.Children.Add(rejectButton);

        // The revert button sits below the review grid, aligned left, and is visible only while
        // CanRevertDone is true.
        var revertButton = new Button
        {
            Content = "Geri al",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        revertButton.Classes.Add("done-revert");
        revertButton.Bind(Visual.IsVisibleProperty, new Binding("CanRevertDone"));
        ToolTip.SetTip(revertButton, "Final done onayını geri al");
        revertButton.Bind(Button.CommandProperty, RootBinding("RevertDoneCommand"));
        revertButton.Bind(Button.CommandParameterProperty, new Binding());
        body.Children.Add(revertButton);

        return card;
    }

    /// <summary>
    /// GetResourceObservable yields the resource's current value and yields again whenever the
    /// value under that key changes, for example on a theme switch. The binding keeps the property
    /// in step without any manual refresh.
    /// </summary>
    private static void SetResource(Control control, AvaloniaProperty property, string resourceKey) =>
        control.Bind(property, control.GetResourceObservable(resourceKey));

    /// <summary>
    /// Width and height both take the single size value, so every icon is square.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size, string foregroundKey)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        SetResource(icon, TemplatedControl.ForegroundProperty, foregroundKey);
        return icon;
    }

    /// <summary>
    /// Only font size, text path and foreground are set here. Callers change alignment, weight,
    /// trimming or width on the returned block afterwards.
    /// </summary>
    private static TextBlock CreateText(string textPath, double fontSize, string foregroundKey)
    {
        var text = new TextBlock { FontSize = fontSize };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        SetResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }
}
