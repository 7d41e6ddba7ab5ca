/*
 * Runs the content tab of a task board and computes the board's layout, tab visibility and
 * permission flags. The content tab posts comments per content-kind column, opens scripts, and
 * edits and saves the text of the file being viewed. Edit state is ContentViewerText compared
 * against _savedContentText, plus each column's task draft and comment draft. The derived flags
 * (dirty, saving, can-save, save label) have no backing fields; NotifyContentTextState re-raises
 * them, and column PropertyChanged events also trigger it. Layout sizes derive from the measured
 * viewport, with fixed fallbacks until it has been measured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Rejects blank drafts, approved columns and columns whose prerequisite is unmet, setting an
    /// error for the last two. Only a subtitles column sends SubtitleLanguageCode. On success the
    /// returned comment is appended and the draft cleared. On any exception the message goes to
    /// ContentErrorMessage and the draft is kept, so the user can retry.
    /// </summary>
    [RelayCommand]
    private async Task AddContentCommentAsync(ContentKindColumnViewModel? column)
    {
        if (column is null || string.IsNullOrWhiteSpace(column.CommentDraft))
            return;

        if (column.IsApproved)
        {
            ContentErrorMessage = $"{column.Label} onaylandı, yorum eklenemez.";
            return;
        }

        if (!column.IsPrerequisiteMet)
        {
            // Uses a generic message when the column supplies no prerequisite text.
            ContentErrorMessage = string.IsNullOrWhiteSpace(column.PrerequisiteMessage)
                ? $"{column.Label} henüz aktif değil."
                : column.PrerequisiteMessage;
            return;
        }

        // Clears any earlier error before the request, so a stale message does not survive a
        // successful post.
        ContentErrorMessage = string.Empty;
        try
        {
            string? languageCode = column.Kind == "subtitles"
                ? SubtitleLanguageCode
                : null;
            ContentCommentItemViewModel comment = new(
                await _services.ApiClient.CreateProjectContentCommentAsync(
                    ProjectId,
                    column.Kind,
                    new CreateProjectContentCommentRequest
                    {
                        Content = column.CommentDraft.Trim(),
                        FileId = column.SelectedFile?.FileId
                    },
                    languageCode));
            // Presence is applied before the comment is added, so it enters the list already
            // decorated.
            ApplyPresenceToComment(comment);
            column.Comments.Add(comment);
            column.CommentDraft = string.Empty;
            if (!string.IsNullOrWhiteSpace(comment.AuthorAvatarPath))
                _ = LoadContentCommentAvatarsAsync(new[] { comment });
        }
        catch (Exception exception)
        {
            ContentErrorMessage = exception.Message;
        }
    }

    /// <summary>
    /// In content-only mode the selected script opens in the content viewer. Otherwise it needs the
    /// _openScenario callback and an id, taken from the selected file first and then from the
    /// project's active script file.
    /// </summary>
    [RelayCommand]
    private void OpenSelectedScript()
    {
        if (IsContentOnly)
        {
            OpenContentViewerCommand.Execute(ScriptsColumn.SelectedFile);
            return;
        }

        if (_openScenario is null)
        {
            ContentErrorMessage = "Scenario editor is unavailable.";
            return;
        }

        string? scenarioId = ScriptsColumn.SelectedFile?.FileId ?? _contentProject?.ActiveScriptFileId;
        if (string.IsNullOrWhiteSpace(scenarioId))
        {
            ContentErrorMessage = "Select a script file first.";
            return;
        }

        _openScenario(scenarioId);
    }

    /// <summary>
    /// Tears down the music player and presence hook, then disposes every comment avatar before
    /// clearing each list, so no avatar outlives its comment.
    /// </summary>
    private void DisposeContentComments()
    {
        DisposeContentMusicPlayer();
        ReleaseContentPresenceHook();
        foreach (ContentKindColumnViewModel column in ContentColumns)
        {
            foreach (ContentCommentItemViewModel comment in column.Comments)
                comment.DisposeAvatar();
            column.Comments.Clear();
        }
    }

    public bool IsContentOnly { get; }
    /// <summary>
    /// First throws if no column matches SelectedContentKind; SelectContentKindAsync only assigns
    /// kinds that exist in ContentColumns.
    /// </summary>
    public ContentKindColumnViewModel SelectedContentColumn => ContentColumns.First(c => c.Kind == SelectedContentKind);

    /// <summary>
    /// In content-only mode the viewer renders inline, but only when the open file belongs to the
    /// selected tab. In every other mode the viewer is an overlay.
    /// </summary>
    public bool ShowInlineContent => IsContentOnly && ShowContentViewer && _contentViewerFile?.Column.Kind == SelectedContentKind;
    public bool ShowContentOverlay => !IsContentOnly && ShowContentViewer;

    /// <summary>
    /// Markdown is detected by extension, ignoring case, so "notes.MD" counts.
    /// </summary>
    public bool IsMarkdownContent => _contentViewerFile is not null &&
        Path.GetExtension(_contentViewerFile.Name).Equals(".md", StringComparison.OrdinalIgnoreCase);

    public string ContentFormatLabel => IsMarkdownContent ? "Markdown" : "Düz metin";

    public string ContentEditorHeading => _contentViewerFile?.Column.Label ?? "İçerik";

    public bool HasContentChanges => IsContentTextDirty || ContentColumns.Any(c => c.IsTaskDirty);

    public bool IsContentSaving => IsSavingContentText || ContentColumns.Any(c => c.IsSavingTask);

    public bool CanSaveContentChanges => HasContentChanges && !IsContentSaving;

    /// <summary>
    /// Precedence runs saving, then unsaved changes, then an unsent comment draft, then all saved.
    /// Comment drafts are not part of HasContentChanges, so they change the label but never enable
    /// saving.
    /// </summary>
    public string ContentSaveLabel => IsContentSaving ? "Kaydediliyor…" : HasContentChanges ? "Kaydedilmemiş değişiklikler" :
        ContentColumns.Any(c => !string.IsNullOrWhiteSpace(c.CommentDraft)) ? "Gönderilmemiş yorum" : "Tüm değişiklikler kaydedildi";

    /// <summary>
    /// Content-only mode shows just the selected column, and the grid collapses to one column.
    /// </summary>
    public IReadOnlyList<ContentKindColumnViewModel> VisibleContentColumns => IsContentOnly
        ? ContentColumns.Where(c => c.Kind == SelectedContentKind).ToArray()
        : ContentColumns;

    public int VisibleContentGridColumns => IsContentOnly ? 1 : ContentKindGridColumns;

    public bool CanEditContentText => ContentViewerHasText && !IsSavingContentText && (_contentViewerFile?.Column.CanMutate ?? false);

    /// <summary>
    /// Without text in the viewer nothing is dirty, even if _savedContentText differs.
    /// </summary>
    public bool IsContentTextDirty => ContentViewerHasText && ContentViewerText != _savedContentText;

    public bool CanSaveContentText => CanEditContentText && IsContentTextDirty;

    /// <summary>
    /// Broader than HasContentChanges: it also counts saves in progress and unsent comment drafts.
    /// </summary>
    public bool HasUnsavedContent => IsContentTextDirty || IsSavingContentText ||
        ContentColumns.Any(c => c.IsTaskDirty || c.IsSavingTask || !string.IsNullOrWhiteSpace(c.CommentDraft));

    /// <summary>
    /// Ignores null, unknown or already-selected kinds. It refuses to switch while text is dirty or
    /// saving, because reopening closes the viewer and would drop the edits. Music stops before the
    /// switch.
    /// </summary>
    [RelayCommand]
    private async Task SelectContentKindAsync(string? kind)
    {
        if (kind is null || ContentColumns.All(c => c.Kind != kind) || kind == SelectedContentKind)
            return;
        if (IsContentTextDirty || IsSavingContentText)
        {
            ContentErrorMessage = "Sekme değiştirmeden önce değişiklikleri kaydedin veya vazgeçin.";
            return;
        }

        StopContentMusicPlayback();
        SelectedContentKind = kind;
        await OpenInlineSelectedContentAsync();
    }

    /// <summary>
    /// The viewer is always closed first, then reopened only for a non-music column that has a
    /// selected file.
    /// </summary>
    private async Task OpenInlineSelectedContentAsync()
    {
        if (IsContentTextDirty || IsSavingContentText)
            return;
        CloseContentViewer();
        ContentKindColumnViewModel column = SelectedContentColumn;
        if (column is { IsMusicKind: false, SelectedFile: { } file })
            await OpenContentViewerAsync(file);
    }

    private void OnContentColumnChanged(object? sender, PropertyChangedEventArgs e) => NotifyContentTextState();

    /// <summary>
    /// Every derived property must be raised here explicitly; a new derived property that is left
    /// out will not refresh in the view.
    /// </summary>
    private void NotifyContentTextState()
    {
        OnPropertyChanged(nameof(CanEditContentText));
        OnPropertyChanged(nameof(IsContentTextDirty));
        OnPropertyChanged(nameof(CanSaveContentText));
        OnPropertyChanged(nameof(ShowInlineContent));
        OnPropertyChanged(nameof(ShowContentOverlay));
        OnPropertyChanged(nameof(IsMarkdownContent));
        OnPropertyChanged(nameof(ContentFormatLabel));
        OnPropertyChanged(nameof(ContentEditorHeading));
        OnPropertyChanged(nameof(HasContentChanges));
        OnPropertyChanged(nameof(IsContentSaving));
        OnPropertyChanged(nameof(CanSaveContentChanges));
        OnPropertyChanged(nameof(ContentSaveLabel));
        OnPropertyChanged(nameof(HasUnsavedContent));
    }

    /// <summary>
    /// Reverts to the last saved text. It is ignored during a save, because the save stores its own
    /// snapshot as the saved text. Overlay mode also closes the viewer, while content-only mode
    /// keeps the inline viewer open.
    /// </summary>
    [RelayCommand]
    private void DiscardContentText()
    {
        if (IsSavingContentText)
            return;
        ContentViewerText = _savedContentText;
        if (!IsContentOnly)
            CloseContentViewer();
        ContentViewerMessage = string.Empty;
    }

    [RelayCommand]
    private void DiscardContentChanges()
    {
        if (IsContentSaving)
            return;
        DiscardContentText();
        foreach (ContentKindColumnViewModel column in ContentColumns)
        {
            // Each column's task draft and comment draft are reset, so nothing stays counted as
            // unsaved.
            column.ResetTaskDraft();
            column.CommentDraft = string.Empty;
        }
        // The chained assignment clears both messages.
        ContentErrorMessage = ContentStatusMessage = string.Empty;
        NotifyContentTextState();
    }

    [RelayCommand]
    private async Task SaveContentChangesAsync()
    {
        if (!CanSaveContentChanges)
            return;
        ContentErrorMessage = string.Empty;
        if (CanSaveContentText)
        {
            await SaveContentTextAsync();
            if (IsContentTextDirty)
                return;
        }

        foreach (ContentKindColumnViewModel column in ContentColumns.Where(c => c.IsTaskDirty))
        {
            await SaveContentTaskAsync(column);
            if (!string.IsNullOrEmpty(ContentErrorMessage))
                break;
        }
        NotifyContentTextState();
    }

    [RelayCommand]
    private async Task SaveContentTextAsync()
    {
        if (!CanSaveContentText || _contentViewerFile is not { } file)
            return;

        IsSavingContentText = true;
        ContentViewerMessage = string.Empty;
        string contentText = ContentViewerText;
        string path = Path.Combine(Path.GetTempPath(),
            $"zallelor-content-{Guid.NewGuid():N}{Path.GetExtension(file.Name)}");
        try
        {
            await File.WriteAllTextAsync(path, contentText, new System.Text.UTF8Encoding(false));
            await _services.ApiClient.ReplaceFileContentAsync(file.FileId, path);
            _savedContentText = contentText;
            ContentViewerMessage = "Değişiklikler kaydedildi.";
        }
        catch (Exception exception)
        {
            ContentViewerMessage = exception.Message;
        }
        finally
        {
            // An IOException during cleanup is ignored, so the saving flag is still reset.
            try { File.Delete(path); }
            catch (IOException) { }
            IsSavingContentText = false;
        }
    }
	
	
    /// <summary>
    /// Created on first access and cached in _delivery.
    /// </summary>
    public VelteLin.UI.ViewModels.Components.TaskDeliveryViewModel Delivery =>
        _delivery ??= new TaskDeliveryViewModel(_services.ApiClient, _openAsset);
    public string ProjectId { get; }
    public LayoutState Layout => _services.GetLayoutState();
    public bool IsCompactLayout => Layout.IsCompact;
    public bool IsWideLayout => Layout.IsWide;

    // Compact task detail is modal: opening it hides the list, closing it returns.
    public bool ShowRightPane => ShowTaskDetail || ShowProjectChatPanel;
    /// <summary>
    /// In compact layout the board hides while a right pane is open; other layouts show both.
    /// </summary>
    public bool ShowBoardPane => !Layout.IsCompact || !ShowRightPane;
    /// <summary>
    /// The chat panel takes precedence over the task detail.
    /// </summary>
    public bool ShowDetailPane => ShowTaskDetail && !ShowProjectChatPanel;
    public bool ShowProjectChatPane => ShowProjectChatPanel;
    public bool ShowCompactBack => Layout.IsCompact && ShowRightPane;
    public bool CanReopenDetail => IsWideLayout && !ShowRightPane && SelectedTask is not null;
    public int BoardColumnSpan => 1;
    public int DetailColumn => Layout.IsCompact ? 0 : 1;
    public int DetailColumnSpan => 1;

    /// <summary>
    /// Returns NaN outside wide layout, leaving the size to layout. In wide layout it clamps the
    /// preferred width while detail shows, or uses 380 for the chat pane. The setter forwards to
    /// ResizeTaskDetail.
    /// </summary>
    public double DetailPaneWidth
    {
        get => !IsWideLayout
            ? double.NaN
            : ShowDetailPane
                ? Math.Clamp(_preferredTaskDetailWidth, TaskDetailMinimumWidth, TaskDetailMaximumWidth)
                : 380;
        set => ResizeTaskDetail(value);
    }

    public Thickness BoardPaneMargin => IsWideLayout && ShowRightPane
        ? new Thickness(0, 0, 12, 0)
        : new Thickness(0);

    private bool HasFeature(string key) => _enabledFeatures.Contains(key);

    public bool ShowTimelineTab => true;
    public bool ShowCalendarTab => HasFeature("project.calendar");
    public bool ShowChatTab => HasFeature("project.chat");
    public bool ShowCanvaTab => HasFeature("animation.scene_board");
    public bool ShowContentTab => HasFeature("animation.content");
    public bool ShowRevisionTab => HasFeature("animation.revision");

    /// <summary>
    /// Unknown layouts count as available; "whiteboard" shares the canva tab's feature flag.
    /// </summary>
    private bool TabIsAvailable(string layout) => layout switch
    {
        "timeline" => ShowTimelineTab,
        "calendar" => ShowCalendarTab,
        "chat" => ShowChatTab,
        "canva" or "whiteboard" => ShowCanvaTab,
        "content" => ShowContentTab,
        "revision" => ShowRevisionTab,
        _ => true
    };

    private void NotifyTabVisibility()
    {
        OnPropertyChanged(nameof(ShowTimelineTab));
        OnPropertyChanged(nameof(ShowCalendarTab));
        OnPropertyChanged(nameof(ShowChatTab));
        OnPropertyChanged(nameof(ShowCanvaTab));
        OnPropertyChanged(nameof(ShowContentTab));
        OnPropertyChanged(nameof(ShowRevisionTab));
    }

    public bool IsBoardView => ViewLayout == "board";
    public bool IsListView => ViewLayout == "list";
    public bool IsTaskListLayout => IsBoardView || IsListView;
    public bool IsTimelineView => ViewLayout == "timeline";
    public bool IsDashboardView => ViewLayout == "dashboard";

    public bool ShowBoardTools => !IsDashboardView && !IsContentView && !IsRevisionView;
    public bool ShowVisibleBoardFilterPanel => ShowBoardTools && ShowBoardFilterPanel;
    public bool IsFilesView => ViewLayout == "files";
    public bool IsCalendarView => ViewLayout == "calendar";
    public bool IsChatView => ViewLayout == "chat";
    public bool IsCanvaView => ViewLayout == "canva";
    public bool IsContentView => ViewLayout == "content";
    public bool IsRevisionView => ViewLayout == "revision";
    public bool IsSettingsView => ViewLayout == "settings";

    /// <summary>
    /// Each permission is false when no user is signed in.
    /// </summary>
    public bool CanMoveTask => _services.AuthService.CurrentUser?.Permissions.Contains("planner:task:move") ?? false;
    public bool CanCreateTask => _services.AuthService.CurrentUser?.Permissions.Contains("planner:task:create") ?? false;
    public bool CanEditTask => _services.AuthService.CurrentUser?.Permissions.Contains("planner:task:edit") ?? false;
    public bool CanDeleteTask => _services.AuthService.CurrentUser?.Permissions.Contains("planner:task:delete") ?? false;
    public bool CanAssignTask => _services.AuthService.CurrentUser?.Permissions.Contains("planner:task:assign") ?? false;

    /// <summary>
    /// For example, a width of 900 gives 2 columns, and 1100 or more gives 3.
    /// </summary>
    public int ContentGridColumns
    {
        get
        {
            double width = EffectiveViewportWidth;
            if (width < 720)
                return 1;
            if (width < 1100)
                return 2;
            return 3;
        }
    }

    public int ContentKindGridColumns
    {
        get
        {
            double width = BoardContentWidth;
            if (width < 640)
                return 1;
            if (width < 960)
                return 2;
            return 3;
        }
    }

    /// <summary>
    /// Subtracts 28 of chrome, plus the detail width and a 12 gap when the right pane shows in wide
    /// layout, with a floor of 320. For example, viewport 1200 and detail 380 gives 1200 - 28 - 392
    /// = 780, which ContentKindGridColumns turns into 2.
    /// </summary>
    public double BoardContentWidth
    {
        get
        {
            double chrome = 28;
            if (IsWideLayout && ShowRightPane && !double.IsNaN(DetailPaneWidth) && DetailPaneWidth > 0)
                chrome += DetailPaneWidth + 12;
            return Math.Max(320, EffectiveViewportWidth - chrome);
        }
    }

    /// <summary>
    /// Splits the width, minus 14 per gap, across the columns, with a floor of 260 (248 compact).
    /// For example, 4 columns at 780 gives (780 - 42) / 4 = 184.5, raised to 260, so the board
    /// scrolls horizontally.
    /// </summary>
    public double BoardColumnWidth
    {
        get
        {
            int columnCount = Math.Max(1, Columns.Count);
            double gaps = 14 * Math.Max(0, columnCount - 1);
            double fitted = Math.Max(200, BoardContentWidth - gaps) / columnCount;
            return Math.Max(Layout.IsCompact ? 248 : 260, fitted);
        }
    }

    /// <summary>
    /// Subtracts 306 of chrome (260 compact), plus 44 for board or list, 64 for the filter panel
    /// and 76 while any composer is open, with a floor of 220. For example, a height of 900 in
    /// board view with filters gives 900 - 414 = 486.
    /// </summary>
    public double BoardColumnBodyHeight
    {
        get
        {
            double height = EffectiveViewportHeight;
            int chrome = Layout.IsCompact ? 260 : 306;
            if (IsTaskListLayout) chrome += 44;
            if (ShowBoardFilterPanel) chrome += 64;
            if (Columns.Any(c => c.IsComposerOpen)) chrome += 76;
            return Math.Max(220, height - chrome);
        }
    }

    public bool UseCompactRevisionForm => EffectiveViewportWidth < 920;

    public bool UseWideRevisionTable => EffectiveViewportWidth >= 1100;

    public bool UseCompactRevisionCards => EffectiveViewportWidth < 720;

    /// <summary>
    /// Until the viewport has been measured (width 1 or less), it falls back to 360, 900 or 1200 by
    /// layout class.
    /// </summary>
    private double EffectiveViewportWidth
        => ViewportWidth > 1 ? ViewportWidth : Layout.IsCompact ? 360 : Layout.IsTablet ? 900 : 1200;

    private double EffectiveViewportHeight
        => ViewportHeight > 1 ? ViewportHeight : Layout.IsCompact ? 640 : 900;
    public bool HasChatMessages => ChatMessages.Count > 0;
    public bool ShowOpenChatButton => (IsChatView || ShowProjectChatPanel) && !IsLoadingChat
        && !HasChatMessages && string.IsNullOrWhiteSpace(ChatStatusMessage);
    /// <summary>
    /// True when a channel id is already known, or when no chat load is in progress.
    /// </summary>
    public bool CanOpenProjectChatInMain => !string.IsNullOrWhiteSpace(ProjectChatChannelId) || !IsLoadingChat;
    public bool HasSelectedTask => SelectedTask is not null;
    public string SelectedAssigneeLabel => SelectedTask?.AssigneeName ?? "Unassigned";
    /// <summary>
    /// True with no selected task, or when the label equals Unassigned ignoring case, which
    /// includes a null AssigneeName.
    /// </summary>
    public bool SelectedIsUnassigned => SelectedTask is null || string.Equals(SelectedAssigneeLabel, "Unassigned", StringComparison.OrdinalIgnoreCase);
}
