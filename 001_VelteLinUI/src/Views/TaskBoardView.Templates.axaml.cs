/*
 * Sets up the task board's item templates and panels in code once the view's markup has loaded.
 * The constructor wires them onto the named lists and hosts. The small static builders return the
 * pieces those templates use: a drag-handle icon, text blocks bound by property name, and a
 * horizontal panel for columns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    public TaskBoardView()
    {
        // This has to run first, because it creates the named controls that the lines below assign
        // templates to.
        InitializeComponent();
        BuildViewTemplates();
        // The board's item templates that are built in code. The composer's template is matched by
        // type, so it does not also take the view's empty (null) contents.
        DataTemplates.Add(new FuncDataTemplate(typeof(BoardColumnViewModel), (_, _) => BuildInlineComposer()));
        CommentList.ItemTemplate = new FuncDataTemplate<TaskCommentRow>((_, _) => BuildCommentEntry());
        SubtaskList.ItemTemplate = SubtaskItemTemplate;
        RevisionVideoChips.ItemTemplate = RevisionChipTemplate;
        RevisionVideoChips.ItemsPanel = RevisionChipPanelTemplate;
        // The task detail's assignee and priority chips, attachment rows and done approval.
        AssigneeChipList.ItemTemplate = new FuncDataTemplate<TaskAssigneeChipViewModel>((_, _) => BuildAssigneeChip());
        PriorityChipList.ItemsPanel = new FuncTemplate<Panel?>(BuildPriorityPanel);
        PriorityChipList.ItemTemplate = new FuncDataTemplate<TaskPriorityOptionViewModel>((_, _) => BuildPriorityChip());
        // Because the template is typed as object, it matches every item, so all attachments share
        // one row layout.
        AttachmentList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAttachmentRow());
        DoneApprovalHost.Child = BuildDoneApprovalSection();
    }

    /// <summary>
    /// Focusing is deferred by returning an action for the caller to run later; the caret then goes
    /// to the end, e.g. text "abc" gives index 3, and null text gives 0.
    /// </summary>
    private static Action FocusAtEnd(TextBox box) => () =>
    {
        box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        box.CaretIndex = box.Text?.Length ?? 0;
    };

    private static Control BuildHandleTemplate()
    {
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.DragVertical,
            Width = 18,
            Height = 18
        };
        // The color follows the resource as the icon looks it up, so it updates if that resource
        // changes.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("App.TextSecondary"));

        // The transparent background makes the whole padded area hit-testable, not just the icon's
        // pixels.
        return new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6),
            Child = icon
        };
    }

    private static Control BuildTitleTemplate() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Title"),
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    private static Control BuildNameTemplate() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name")
    };

    private static Control BuildLabelTemplate() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Label")
    };

    /// <summary>
    /// Columns are laid out left to right, 14 apart.
    /// </summary>
    private static Panel BuildColumnsPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 14
    };
}
