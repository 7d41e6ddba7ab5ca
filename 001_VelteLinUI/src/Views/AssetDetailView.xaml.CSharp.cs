/*
 * Builds the asset detail page in code: a header with title, parent path and page actions, a body
 * with a preview card and a fixed-width discussion card, and two overlays covering both rows.
 * Nearly every property is bound by path to the inherited DataContext, so the view keeps no state
 * of its own and follows the view model's flags such as IsImage, IsText, IsDocx, IsAudio,
 * IsUnsupported, IsEditing and IsRunning. Colours come from resource keys through BindResource,
 * which follows resource changes instead of reading a brush once. The small Create helpers each
 * return a control with its bindings already set, and BuildLayout only arranges them.
 */
namespace VelteLin.UI.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

public partial class AssetDetailView : UserControl
{
    /// <summary>
    /// Fills view with its whole control tree and name scope; serviceProvider is only forwarded to
    /// the XamlClosure_45 builders that make item panels and item templates. Child order matters
    /// throughout: in each DockPanel the last child added fills the remaining space, and in the
    /// root grid later children are drawn above earlier ones.
    /// </summary>
    private static void BuildLayout(IServiceProvider? serviceProvider, AssetDetailView view)
    {
        // A fresh scope that holds only "Root"; it is attached to view at the end of the method.
        var nameScope = new NameScope();
        view.Name = "Root";
        nameScope.Register("Root", view);

        // Row 0 sizes to the header, and row 1 gives the body all remaining height.
        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        view.Content = rootGrid;

        // Header: title, path and page actions
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true };
        rootGrid.Children.Add(header);

        // Docked right and added before the title panel, so the title panel, as the header's last
        // child, fills what the buttons leave and its text is trimmed with an ellipsis rather than
        // pushing the buttons aside.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        actions.Children.Add(CreateButton("Details", "outline", "OpenDetailsCommand", 40));
        actions.Children.Add(CreateButton("Activity", "outline", "OpenLogsCommand", 40));
        actions.Children.Add(CreateButton("Open externally", "outline", "OpenExternallyCommand", 40));
        actions.Children.Add(CreateButton("Refresh", "outline", "RefreshCommand", 40));
        var deleteButton = CreateButton("Delete", "outline", "DeleteCommand", 40);
        // The danger colour comes from a resource so it follows theme changes, and the leading "!"
        // in the path disables Delete while IsRunning is true.
        BindResource(deleteButton, TemplatedControl.ForegroundProperty, "App.Danger");
        BindPath(deleteButton, InputElement.IsEnabledProperty, "!IsRunning");
        actions.Children.Add(deleteButton);

        var titlePanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(titlePanel);
        var title = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindPath(title, TextBlock.TextProperty, "AssetTitle");
        BindResource(title, TextBlock.ForegroundProperty, "App.TextPrimary");
        titlePanel.Children.Add(title);
        // Muted and trimmed like the title, shown under it.
        var parentPath = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        BindPath(parentPath, TextBlock.TextProperty, "ParentPath");
        BindResource(parentPath, TextBlock.ForegroundProperty, "App.TextMuted");
        titlePanel.Children.Add(parentPath);

        // Body: preview card and discussion card
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,340"), ColumnSpacing = 14 };
        Grid.SetRow(body, 1);
        rootGrid.Children.Add(body);

        var previewCard = CreateCard(new Thickness(12));
        Grid.SetColumn(previewCard, 0);
        body.Children.Add(previewCard);
        // The toolbars and messages below are docked Top in the order they are added, and
        // previewHost, added last, fills the space beneath them.
        var previewDock = new DockPanel();
        previewCard.Child = previewDock;

        // The zoom controls appear only when IsImage is true; the label between the buttons shows
        // the view model's ZoomLabel text.
        var zoomBar = CreateToolbar("IsImage");
        previewDock.Children.Add(zoomBar);
        var zoomOut = CreateButton("−", "outline", "ZoomOutCommand", 36);
        zoomOut.Width = 40;
        zoomBar.Children.Add(zoomOut);
        var zoomLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        BindPath(zoomLabel, TextBlock.TextProperty, "ZoomLabel");
        zoomBar.Children.Add(zoomLabel);
        var zoomIn = CreateButton("+", "outline", "ZoomInCommand", 36);
        zoomIn.Width = 40;
        zoomBar.Children.Add(zoomIn);
        zoomBar.Children.Add(CreateButton("Fit", "outline", "ZoomFitCommand", 36));

        var modeBar = CreateToolbar("CanTogglePreview");
        previewDock.Children.Add(modeBar);
        // Both mode buttons invoke the same command; the CommandParameter string "raw" or
        // "preview" is what tells them apart.
        var rawButton = CreateButton("Raw", "outline", "OpenVisualEditorCommand", 36);
        rawButton.CommandParameter = "raw";
        modeBar.Children.Add(rawButton);
        var previewButton = CreateButton("Preview", "outline", "OpenVisualEditorCommand", 36);
        previewButton.CommandParameter = "preview";
        modeBar.Children.Add(previewButton);

        // Edit is visible when IsEditing is false and Save and Cancel when it is true, so exactly
        // one set shows for each value; Save is also disabled while IsRunning, and Edit follows
        // CanEdit.
        var editBar = CreateToolbar("IsText");
        previewDock.Children.Add(editBar);
        var editButton = CreateButton("Edit", "outline", "EditCommand", 36);
        BindPath(editButton, Visual.IsVisibleProperty, "!IsEditing");
        BindPath(editButton, InputElement.IsEnabledProperty, "CanEdit");
        editBar.Children.Add(editButton);
        var saveButton = CreateButton("Save", "primary", "SaveCommand", 36);
        BindPath(saveButton, Visual.IsVisibleProperty, "IsEditing");
        BindPath(saveButton, InputElement.IsEnabledProperty, "!IsRunning");
        editBar.Children.Add(saveButton);
        var cancelButton = CreateButton("Cancel", "outline", "CancelEditCommand", 36);
        BindPath(cancelButton, Visual.IsVisibleProperty, "IsEditing");
        editBar.Children.Add(cancelButton);

        // Both messages dock above the preview and hide themselves whenever their text is null or
        // empty.
        previewDock.Children.Add(CreateMessage("Error", "App.Danger"));
        previewDock.Children.Add(CreateMessage("Status", "App.Success"));

        // A plain Panel stacks all preview variants in one cell; each variant binds its own
        // visibility flag, and the loading text is shown by IsBusy alongside whichever variant is
        // visible.
        var previewHost = new Panel();
        previewDock.Children.Add(previewHost);

        var loading = new TextBlock
        {
            Text = "Loading…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(loading, TextBlock.ForegroundProperty, "App.TextMuted");
        BindPath(loading, Visual.IsVisibleProperty, "IsBusy");
        previewHost.Children.Add(loading);

        var imageScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        BindPath(imageScroller, Visual.IsVisibleProperty, "IsImage");
        previewHost.Children.Add(imageScroller);
        // LayoutTransformControl applies the scale during layout, so the ScrollViewer sees the
        // scaled size: an 800×600 image at PreviewScale 2 gives a 1600×1200 scroll extent, and a
        // smaller result stays centred in the viewport.
        var zoomHost = new LayoutTransformControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        imageScroller.Content = zoomHost;
        // ScaleTransform has no DataContext of its own, so both axes bind through zoomHost's
        // DataContext to the same PreviewScale, which keeps the scale uniform.
        var scale = new ScaleTransform();
        scale.Bind(ScaleTransform.ScaleXProperty, new Binding("DataContext.PreviewScale") { Source = zoomHost });
        scale.Bind(ScaleTransform.ScaleYProperty, new Binding("DataContext.PreviewScale") { Source = zoomHost });
        zoomHost.LayoutTransform = scale;
        // Stretch.None keeps the image at its natural size, so PreviewScale alone decides how
        // large it appears.
        var image = new Image { Stretch = Stretch.None };
        BindPath(image, Image.SourceProperty, "PreviewImageSource");
        zoomHost.Child = image;

        var textScroller = new ScrollViewer();
        BindPath(textScroller, Visual.IsVisibleProperty, "IsText");
        previewHost.Children.Add(textScroller);
        // The raw editor and the rendered preview share this panel; IsRawMode and IsPreviewMode
        // decide which is visible, and the editor stays read-only unless IsEditing is true.
        var textPanel = new Panel();
        textScroller.Content = textPanel;
        var textEditor = CreateCodeTextBox();
        BindPath(textEditor, TextBox.IsReadOnlyProperty, "!IsEditing");
        BindPath(textEditor, Visual.IsVisibleProperty, "IsRawMode");
        textPanel.Children.Add(textEditor);
        var textPreview = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, MinHeight = 280 };
        BindPath(textPreview, TextBlock.TextProperty, "TextPreview");
        BindResource(textPreview, TextBlock.ForegroundProperty, "App.TextPrimary");
        BindPath(textPreview, Visual.IsVisibleProperty, "IsPreviewMode");
        textPanel.Children.Add(textPreview);

        var docxScroller = new ScrollViewer();
        BindPath(docxScroller, Visual.IsVisibleProperty, "IsDocx");
        previewHost.Children.Add(docxScroller);
        var docxPanel = new StackPanel { Spacing = 8 };
        docxScroller.Content = docxPanel;
        var docxCaption = new TextBlock { Text = "DOCX preview (text extract)", FontSize = 12 };
        BindResource(docxCaption, TextBlock.ForegroundProperty, "App.TextMuted");
        docxPanel.Children.Add(docxCaption);
        // This box binds the same TextContent as the text editor but is fixed read-only, so the
        // DOCX text extract cannot be edited here.
        var docxText = CreateCodeTextBox();
        docxText.IsReadOnly = true;
        docxPanel.Children.Add(docxText);

        var audioPanel = CreateCenteredPanel(14, "IsAudio");
        previewHost.Children.Add(audioPanel);
        audioPanel.Children.Add(CreateIcon((MaterialIconKind)4771));
        audioPanel.Children.Add(new TextBlock
        {
            Text = "Audio",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
        });
        var playbackPosition = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            FontSize = 18,
        };
        BindPath(playbackPosition, TextBlock.TextProperty, "PlaybackPosition");
        audioPanel.Children.Add(playbackPosition);
        // Player buttons appear only when IsPlayerAvailable is true, and Play and Pause swap on
        // IsPlaying; the playback position above and the open-externally button below stay visible
        // either way.
        var playerControls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindPath(playerControls, Visual.IsVisibleProperty, "IsPlayerAvailable");
        audioPanel.Children.Add(playerControls);
        var playButton = CreateButton("Play", "primary", "PlayCommand", 40);
        BindPath(playButton, Visual.IsVisibleProperty, "!IsPlaying");
        playerControls.Children.Add(playButton);
        var pauseButton = CreateButton("Pause", "primary", "PauseCommand", 40);
        BindPath(pauseButton, Visual.IsVisibleProperty, "IsPlaying");
        playerControls.Children.Add(pauseButton);
        playerControls.Children.Add(CreateButton("Stop", "outline", "StopCommand", 40));
        var audioOpenExternally = CreateButton("Open externally", "outline", "OpenExternallyCommand", 40);
        audioOpenExternally.HorizontalAlignment = HorizontalAlignment.Center;
        audioPanel.Children.Add(audioOpenExternally);

        // Shown when IsUnsupported is true; it displays the view model's UnsupportedMessage text
        // and offers opening the file externally as the primary action.
        var unsupportedPanel = CreateCenteredPanel(12, "IsUnsupported");
        previewHost.Children.Add(unsupportedPanel);
        unsupportedPanel.Children.Add(CreateIcon((MaterialIconKind)2863));
        unsupportedPanel.Children.Add(new TextBlock
        {
            Text = "No in-app preview",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var unsupportedMessage = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        BindPath(unsupportedMessage, TextBlock.TextProperty, "UnsupportedMessage");
        BindResource(unsupportedMessage, TextBlock.ForegroundProperty, "App.TextMuted");
        unsupportedPanel.Children.Add(unsupportedMessage);
        var unsupportedOpenExternally = CreateButton("Open externally", "primary", "OpenExternallyCommand", 40);
        unsupportedOpenExternally.HorizontalAlignment = HorizontalAlignment.Center;
        unsupportedPanel.Children.Add(unsupportedOpenExternally);

        // Discussion card
        var discussionCard = CreateCard(new Thickness(14));
        Grid.SetColumn(discussionCard, 1);
        body.Children.Add(discussionCard);
        // The header is docked Top and the composer Bottom, so the comment list added last fills
        // the space between them.
        var discussionDock = new DockPanel();
        discussionCard.Child = discussionDock;

        var discussionHeader = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(discussionHeader, Dock.Top);
        discussionDock.Children.Add(discussionHeader);
        var discussionTitle = new TextBlock { Text = "Discussion", FontSize = 16, FontWeight = FontWeight.SemiBold };
        BindResource(discussionTitle, TextBlock.ForegroundProperty, "App.TextPrimary");
        discussionHeader.Children.Add(discussionTitle);
        var palettePanel = new StackPanel { Spacing = 6 };
        BindPath(palettePanel, Visual.IsVisibleProperty, "HasPalette");
        discussionHeader.Children.Add(palettePanel);
        var paletteTitle = new TextBlock { Text = "Colour palette", FontSize = 12, FontWeight = FontWeight.SemiBold };
        BindResource(paletteTitle, TextBlock.ForegroundProperty, "App.TextMuted");
        palettePanel.Children.Add(paletteTitle);
        // The items panel and the per-colour template come from XamlClosure_45 builders, each item
        // getting a fresh control from Build_2; the whole section is hidden unless HasPalette is
        // true.
        var paletteList = new ItemsControl();
        BindPath(paletteList, ItemsControl.ItemsSourceProperty, "PaletteColors");
        paletteList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_45.Build_1(serviceProvider!));
        paletteList.ItemTemplate = new FuncDataTemplate<PaletteColorItem>((_, _) => (Control)XamlClosure_45.Build_2(serviceProvider!));
        palettePanel.Children.Add(paletteList);

        var composer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Margin = new Thickness(0, 10, 0, 0),
        };
        DockPanel.SetDock(composer, Dock.Bottom);
        BindResource(composer, Border.BorderBrushProperty, "App.Border");
        discussionDock.Children.Add(composer);
        var composerPanel = new StackPanel { Spacing = 8 };
        composer.Child = composerPanel;

        var commentBox = new TextBox
        {
            PlaceholderText = "Write a comment…",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
        };
        commentBox.Classes.Add("quiet");
        // TextBox.Text binds two-way by default in Avalonia, so typing writes straight into
        // ImmersiveCommentText.
        BindPath(commentBox, TextBox.TextProperty, "ImmersiveCommentText");
        composerPanel.Children.Add(commentBox);

        var attachRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        composerPanel.Children.Add(attachRow);
        var attachButton = CreateButton("Attach…", "outline", "ChooseImmersiveAttachmentCommand", 36);
        BindPath(attachButton, InputElement.IsEnabledProperty, "!IsRunning");
        attachRow.Children.Add(attachButton);
        var attachmentName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
        BindPath(attachmentName, TextBlock.TextProperty, "ImmersiveAttachmentName");
        BindResource(attachmentName, TextBlock.ForegroundProperty, "App.TextMuted");
        BindPath(attachmentName, Visual.IsVisibleProperty, "ImmersiveAttachmentVisible");
        attachRow.Children.Add(attachmentName);

        // The pending list shares ImmersiveAttachmentVisible with the name label above, so both
        // appear and disappear together.
        var pendingAttachments = new ItemsControl();
        BindPath(pendingAttachments, ItemsControl.ItemsSourceProperty, "PendingAttachments");
        BindPath(pendingAttachments, Visual.IsVisibleProperty, "ImmersiveAttachmentVisible");
        pendingAttachments.ItemTemplate = new FuncDataTemplate<PendingAttachmentItem>((_, _) => (Control)XamlClosure_45.Build_3(serviceProvider!));
        composerPanel.Children.Add(pendingAttachments);

        // IsChecked binds two-way by default, so ticking the box writes CreateTaskFromAttachment;
        // the task fields below are shown by a separate flag, TaskFieldsVisible.
        var createTask = new CheckBox { Content = "Also create task" };
        BindPath(createTask, ToggleButton.IsCheckedProperty, "CreateTaskFromAttachment");
        composerPanel.Children.Add(createTask);

        var taskFields = new StackPanel { Spacing = 6 };
        BindPath(taskFields, Visual.IsVisibleProperty, "TaskFieldsVisible");
        composerPanel.Children.Add(taskFields);
        // Each combo box lists one collection, writes its selection back to a Selected property,
        // and shows its placeholder until something is picked.
        taskFields.Children.Add(CreateTaskComboBox<Project>("Projects", "SelectedPendingProject", "Project",
            () => XamlClosure_45.Build_4(serviceProvider!)));
        taskFields.Children.Add(CreateTaskComboBox<ProjectSection>("Sections", "SelectedPendingSection", "Section",
            () => XamlClosure_45.Build_5(serviceProvider!)));
        taskFields.Children.Add(CreateTaskComboBox<UserSummary>("TaskUsers", "SelectedPendingAssignee", "Assignee",
            () => XamlClosure_45.Build_6(serviceProvider!)));
        var taskTitle = new TextBox { PlaceholderText = "Task title (optional)", MinHeight = 36 };
        taskTitle.Classes.Add("quiet");
        BindPath(taskTitle, TextBox.TextProperty, "PendingTaskTitle");
        taskFields.Children.Add(taskTitle);

        // Stretched across the composer and disabled while IsRunning, like Delete, Save and
        // Attach.
        var addComment = CreateButton("Add comment", "primary", "AddCommentCommand", 40);
        addComment.HorizontalAlignment = HorizontalAlignment.Stretch;
        BindPath(addComment, InputElement.IsEnabledProperty, "!IsRunning");
        composerPanel.Children.Add(addComment);

        // Each comment is rendered by the Build_7 template, which applies to items of type
        // VideoCommentItemViewModel.
        var comments = new ListBox();
        comments.Classes.Add("quiet");
        BindPath(comments, ItemsControl.ItemsSourceProperty, "ImmersiveCommentItems");
        comments.ItemTemplate = new FuncDataTemplate<VideoCommentItemViewModel>((_, _) => (Control)XamlClosure_45.Build_7(serviceProvider!));
        discussionDock.Children.Add(comments);

        // Overlays
        var activityOverlay = new ActivityLogsOverlay();
        Grid.SetRowSpan(activityOverlay, 2);
        BindPath(activityOverlay, StyledElement.DataContextProperty, "ActivityLogsViewModel");
        rootGrid.Children.Add(activityOverlay);

        var fileDetailOverlay = new FileDetailOverlay();
        Grid.SetRowSpan(fileDetailOverlay, 2);
        BindPath(fileDetailOverlay, StyledElement.DataContextProperty, "FileDetailViewModel");
        rootGrid.Children.Add(fileDetailOverlay);

        // Setting the scope on view makes the registered names findable from it, and Complete
        // closes the scope to further registrations, so it must stay the last step.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// With no Source the binding resolves against the target's DataContext; a leading "!" in the
    /// path negates a boolean, as in "!IsRunning", and a null converter passes values through
    /// unchanged.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
    {
        target.Bind(property, new Binding(path) { Converter = converter });
    }

    /// <summary>
    /// GetResourceObservable pushes a new value whenever the resource under key changes, so brushes
    /// follow theme switches without rebuilding the view.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Content and minimum height are fixed, the style class picks the look ("primary" or "outline"
    /// here), and the Command is resolved by name from the DataContext.
    /// </summary>
    private static Button CreateButton(string content, string styleClass, string commandPath, double minHeight)
    {
        var button = new Button { Content = content, MinHeight = minHeight };
        button.Classes.Add(styleClass);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Every card shares a 1-pixel border, a 16 corner radius and the same shadow; only the padding
    /// varies, 12 for the preview and 14 for the discussion, and background and border colours come
    /// from resources.
    /// </summary>
    private static Border CreateCard(Thickness padding)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = padding,
            BoxShadow = BoxShadows.Parse("0 4 16 0 #0F000000"),
        };
        BindResource(card, Border.BackgroundProperty, "App.CardBackground");
        BindResource(card, Border.BorderBrushProperty, "App.Border");
        return card;
    }

    /// <summary>
    /// The returned toolbar docks Top in a DockPanel with 10 below it and is hidden unless the flag
    /// at visibilityPath is true.
    /// </summary>
    private static StackPanel CreateToolbar(string visibilityPath)
    {
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        BindPath(toolbar, Visual.IsVisibleProperty, visibilityPath);
        return toolbar;
    }

    /// <summary>
    /// Text and visibility bind the same path; IsNotNullOrEmpty hides the block for null or "", so
    /// an empty Error or Status takes no room and leaves no 8-pixel margin gap.
    /// </summary>
    private static TextBlock CreateMessage(string path, string brushKey)
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(message, Dock.Top);
        BindPath(message, TextBlock.TextProperty, path);
        BindResource(message, TextBlock.ForegroundProperty, brushKey);
        BindPath(message, Visual.IsVisibleProperty, path, StringConverters.IsNotNullOrEmpty);
        return message;
    }

    /// <summary>
    /// Every box made here binds TextContent, so the text editor and the DOCX view show the same
    /// string; callers decide read-only state, and the font falls back through the listed families.
    /// </summary>
    private static TextBox CreateCodeTextBox()
    {
        var textBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Menlo, Monaco, Consolas, monospace"),
            FontSize = 13,
            MinHeight = 280,
        };
        textBox.Classes.Add("quiet");
        BindPath(textBox, TextBox.TextProperty, "TextContent");
        return textBox;
    }

    /// <summary>
    /// Centres its children in the preview area and is hidden unless the flag at visibilityPath is
    /// true.
    /// </summary>
    private static StackPanel CreateCenteredPanel(double spacing, string visibilityPath)
    {
        var panel = new StackPanel
        {
            Spacing = spacing,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(panel, Visual.IsVisibleProperty, visibilityPath);
        return panel;
    }

    /// <summary>
    /// A 48×48 icon coloured with the accent resource.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind)
    {
        var icon = new MaterialIcon { Kind = kind, Width = 48, Height = 48 };
        BindResource(icon, TemplatedControl.ForegroundProperty, "App.Accent");
        return icon;
    }

    /// <summary>
    /// T only sets the item type the FuncDataTemplate matches; buildItem is called for each item
    /// shown, so every item gets its own control. Items and selection bind by path, and the
    /// selection binding is two-way by default.
    /// </summary>
    private static ComboBox CreateTaskComboBox<T>(string itemsPath, string selectedPath, string placeholder, Func<object> buildItem)
    {
        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            PlaceholderText = placeholder,
        };
        BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
        BindPath(comboBox, SelectingItemsControl.SelectedItemProperty, selectedPath);
        comboBox.ItemTemplate = new FuncDataTemplate<T>((_, _) => (Control)buildItem());
        return comboBox;
    }
}
