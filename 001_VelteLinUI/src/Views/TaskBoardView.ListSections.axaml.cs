/*
 * Builds the list view of the task board in code instead of markup, and installs the item
 * templates and panels for the view's other lists. Each section row is a stack of four parts: a
 * header with a collapse toggle, the title, a completion count and an add button; a summary line;
 * the section's task rows; and an inline composer. Most bindings resolve against the section view
 * model that the row gets as its data context. Commands and page flags are read through an
 * ancestor binding to the page's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Builds one section's row from top to bottom, so the order of the Children.Add calls on root
    /// is the visual order: header, summary, tasks, composer.
    /// </summary>
    private Control BuildSectionRow(INameScope nameScope)
    {
        var root = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(0, 0, 0, 18)
        };

        var header = new Border();
        root.Children.Add(header);
        header.Classes.Add("list-section-row");
        // Background and border come from the section view model rather than from the style class,
        // so each section can show its own colours.
        header.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
        header.Bind(Border.BorderBrushProperty, new Binding("RowBorderBrush"));

        var headerDock = new DockPanel();
        header.Child = headerDock;

        var addButton = new Button();
        headerDock.Children.Add(addButton);
        // DockPanel places docked children in the order they were added. The title panel is added
        // last, so it takes the space left between the two buttons.
        DockPanel.SetDock(addButton, Dock.Right);
        addButton.Classes.Add("board-add-task");
        addButton.Bind(TemplatedControl.ForegroundProperty, new Binding("StatusAccentBrush"));
        // The command lives on the page, and the empty binding on the next line passes the section
        // itself as the parameter. This is how the page knows which section to create the task in.
        addButton.Bind(Button.CommandProperty, SectionRootBinding("BeginCreateInSectionCommand", nameScope));
        addButton.Bind(Button.CommandParameterProperty, new Binding());
        // Visibility follows one page-level flag, so when it is false the add button hides in
        // every section at once.
        addButton.Bind(Visual.IsVisibleProperty, SectionRootBinding("CanCreateInListGroup", nameScope));

        var addContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        addButton.Content = addContent;
        addContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.Plus,
            Width = 16,
            Height = 16
        });
        addContent.Children.Add(new TextBlock { Text = "Add task" });

        var toggleButton = new Button();
        headerDock.Children.Add(toggleButton);
        DockPanel.SetDock(toggleButton, Dock.Left);
        toggleButton.Classes.Add("list-icon-btn");
        toggleButton.Margin = new Thickness(0, 0, ClickMoveTolerance, 0);
        toggleButton.Bind(Button.CommandProperty, SectionRootBinding("ToggleSectionCollapsedCommand", nameScope));
        toggleButton.Bind(Button.CommandParameterProperty, new Binding());

        var toggleIcon = new MaterialIcon();
        toggleButton.Content = toggleIcon;
        // The glyph comes from the section's ChevronKind, so the icon changes when the toggle
        // command changes the section's collapsed state.
        toggleIcon.Bind(MaterialIcon.KindProperty, new Binding("ChevronKind"));
        toggleIcon.Width = 18;
        toggleIcon.Height = 18;
        toggleIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("StatusAccentBrush"));

        var titlePanel = new StackPanel();
        headerDock.Children.Add(titlePanel);
        titlePanel.Orientation = Orientation.Horizontal;
        titlePanel.Spacing = ClickMoveTolerance;
        titlePanel.VerticalAlignment = VerticalAlignment.Center;

        var titleText = new TextBlock();
        titlePanel.Children.Add(titleText);
        titleText.Bind(TextBlock.TextProperty, new Binding("SectionName"));
        titleText.Classes.Add("board-task-title");
        titleText.Bind(TextBlock.ForegroundProperty, new Binding("StatusAccentBrush"));

        var countText = new TextBlock();
        titlePanel.Children.Add(countText);
        countText.Bind(TextBlock.TextProperty, new Binding("CompletionLabel"));
        countText.Classes.Add("board-section-label");
        countText.VerticalAlignment = VerticalAlignment.Center;
        countText.Bind(TextBlock.ForegroundProperty, new Binding("StatusAccentBrush"));

        var groupContent = new ContentControl();
        root.Children.Add(groupContent);
        // An empty binding makes the section itself the content. The typed template below matches
        // it and builds the summary line.
        groupContent.Bind(ContentControl.ContentProperty, new Binding());
        groupContent.ContentTemplate = new FuncDataTemplate<SectionTaskGroupViewModel>(
            (_, scope) => BuildSectionGroup(scope));

        var taskList = new ItemsControl();
        root.Children.Add(taskList);
        taskList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tasks"));
        // Only the task list collapses; the group content stays visible whatever ShowTasks is.
        taskList.Bind(Visual.IsVisibleProperty, new Binding("ShowTasks"));
        // The template ignores the item argument and builds a fresh row for each task. The row's
        // bindings then resolve against that task's view model through its data context.
        taskList.ItemTemplate = new FuncDataTemplate<TaskCardViewModel>(
            (_, _) => BuildListTaskRow());

        // The section's inline composer, shown while it is open, under its tasks. Its template is
        // matched by type, so a closed composer (null) shows nothing.
        var composer = new ContentControl();
        // The confirm and cancel commands are handed over by name, so renaming either command on
        // the page view model means changing these strings too.
        composer.DataTemplates.Add(new FuncDataTemplate<SectionTaskGroupViewModel>((_, _) => BuildInlineComposer("ConfirmCreateInSectionCommand", "CancelCreateInSectionCommand")));
        composer.Bind(ContentControl.ContentProperty, new Binding("Composer"));
        root.Children.Add(composer);

        return root;
    }

    /// <summary>
    /// Commands and page-level flags live on the page view model, not on the section, so these
    /// bindings climb to the view and read its DataContext.
    /// </summary>
    private static Binding SectionRootBinding(string path, INameScope nameScope)
    {
        // Prefixing the path with DataContext, for example turning "ToggleSectionCollapsedCommand"
        // into "DataContext.ToggleSectionCollapsedCommand", reads the member from the ancestor's
        // view model rather than from the ancestor control.
        return new Binding("DataContext." + path)
        {
            RelativeSource = ViewAncestor
        };
    }

    /// <summary>
    /// The section's summary line: its status, how many of its tasks are done, its date range and
    /// its assignees.
    /// </summary>
    private static Control BuildSectionGroup(INameScope nameScope)
    {
        var summary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(12, 4) };
        // The four labels appear left to right in this fixed order, each as a 12-point text bound
        // to the section property of the same name.
        foreach (var path in new[] { "StatusLabel", "CompletionLabel", "DateRangeLabel", "AssigneeSummary" })
        {
            var text = new TextBlock { FontSize = 12 };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            // The colour is taken from a resource observable instead of a single lookup, so the
            // text picks up a new brush when the resource changes, for example on a theme switch.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("App.TextSecondary"));
            summary.Children.Add(text);
        }
        return summary;
    }

    /// <summary>
    /// The item templates and panels of the list, files, calendar and settings views, the board
    /// filters, the board's columns and the timeline's week headers.
    /// </summary>
    private void BuildViewTemplates()
    {
        // Only the section template passes its name scope on to its builder; the other builders
        // ignore the scope they are given.
        ListSections.ItemTemplate = new FuncDataTemplate<SectionTaskGroupViewModel>((_, scope) => BuildSectionRow(scope));
        // The chained assignment gives both file lists the same template instance, so a change to
        // the file row affects both lists.
        TaskFileList.ItemTemplate = ChatFileList.ItemTemplate = new FuncDataTemplate<ProjectFileItemViewModel>((_, _) => BuildFileRow());
        CalendarDayList.ItemTemplate = new FuncDataTemplate<CalendarDayGroupViewModel>((_, _) => BuildCalendarDayGroup());
        MemberList.ItemTemplate = new FuncDataTemplate<ProjectMember>((_, _) => (Control)MemberTemplates.BuildMemberRow(null!));
        AllowedRoleList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MemberTemplates.BuildWrapPanel(null!));
        AllowedRoleList.ItemTemplate = new FuncDataTemplate<RoleSimple>((_, _) => BuildAllowedRoleChip());
        UserToAddBox.ItemTemplate = new FuncDataTemplate<UserSummary>((_, _) => BuildDisplayNameText());
        RoleToAddBox.ItemTemplate = new FuncDataTemplate<RoleSimple>((_, _) => BuildRoleNameText());
        StatusFilterBox.ItemTemplate = new FuncDataTemplate<BoardFilterOptionViewModel>((_, _) => BuildLabelTemplate());
        AssigneeFilterBox.ItemTemplate = new FuncDataTemplate<BoardFilterOptionViewModel>((_, _) => (Control)MemberTemplates.BuildLabel(null!));
        // These two lists get their panels through method groups, so each list gets a new panel
        // from its builder whenever the template is used.
        BoardColumnList.ItemsPanel = new FuncTemplate<Panel?>(BuildColumnsPanel);
        TimelineWeekHeaderList.ItemsPanel = new FuncTemplate<Panel?>(BuildCanvasItemsPanel);
    }

    /// <summary>A section's add button on the timeline hands the title box the focus once it can take it.</summary>
    private void OnTimelineCreateClick(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(FocusAtEnd(TimelineTaskTitle), DispatcherPriority.Input);
}
