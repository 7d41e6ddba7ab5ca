/*
 * Reacts to changes in the page's generated observable properties: it raises notifications for the
 * computed properties that depend on them, rebuilds the board columns when a filter input changes,
 * and pushes state into other objects such as the music player and the task cards. Picker
 * selections feed the string filter properties, whose own handlers then call RebuildBoardColumns,
 * so one picker change leads to one rebuild. Selecting a task refreshes the detail-pane flags and
 * marks the matching card.
 */
using System.IO.Compression;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel
{
    partial void OnShowBoardFilterPanelChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowVisibleBoardFilterPanel));
        NotifyViewportDrivenLayout();
    }

    partial void OnBoardFilterSearchChanged(string value)
    {
        RebuildBoardColumns();
    }

    partial void OnBoardFilterStatusChanged(string value)
    {
        RebuildBoardColumns();
    }

    partial void OnBoardFilterAssigneeChanged(string value)
    {
        RebuildBoardColumns();
    }

    partial void OnShowSubtasksChanged(bool value)
    {
        RebuildBoardColumns();
    }

    /// <summary>
    /// Only a non-null selection is copied into the filter string; clearing the picker keeps the
    /// current filter, and no rebuild happens.
    /// </summary>
    partial void OnSelectedBoardStatusFilterChanged(BoardFilterOptionViewModel? value)
    {
        if (value is not null)
            BoardFilterStatus = value.Value;
    }

    partial void OnSelectedBoardAssigneeFilterChanged(BoardFilterOptionViewModel? value)
    {
        if (value is not null)
            BoardFilterAssignee = value.Value;
    }
    partial void OnDetailTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsOverviewDetailTab));
        OnPropertyChanged(nameof(IsBreakdownDetailTab));
        OnPropertyChanged(nameof(IsDetailsDetailTab));
        OnPropertyChanged(nameof(IsCommentsDetailTab));
        OnPropertyChanged(nameof(IsFilesDetailTab));
    }

    partial void OnContentMusicAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowContentMusicPlayer));
    }

    /// <summary>
    /// Progress is a percentage while the player position is a 0–1 fraction, so 50 becomes 0.5 and
    /// an out-of-range 150 clamps to 1. Nothing is sent to the player while
    /// _suppressContentMusicSeek is set, when no player exists, or when it cannot seek.
    /// </summary>
    partial void OnContentMusicProgressChanged(double value)
    {
        if (_suppressContentMusicSeek || ContentMusicPlayer is null || !ContentMusicPlayer.IsSeekable)
            return;

        try
        {
            ContentMusicPlayer.Position = (float)Math.Clamp(value / 100d, 0, 1);
        }
        catch
        {
        }
    }

    partial void OnContentViewerTextChanged(string value)
    {
        NotifyContentTextState();
    }

    partial void OnSelectedContentKindChanged(string value)
    {
        OnPropertyChanged(nameof(VisibleContentColumns));
        OnPropertyChanged(nameof(SelectedContentColumn));
        NotifyContentTextState();
    }

    partial void OnIsSavingContentTextChanged(bool value)
    {
        NotifyContentTextState();
    }

    partial void OnSelectedTaskChanged(TaskCardViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedTask));
        OnPropertyChanged(nameof(CanUploadTaskFiles));
        OnPropertyChanged(nameof(ShowTaskUploadDisabledNote));
        OnPropertyChanged(nameof(SelectedAssigneeLabel));
        OnPropertyChanged(nameof(SelectedIsUnassigned));
        OnPropertyChanged(nameof(CanReopenDetail));
        NotifySelectedTaskDoneState();
        NotifyBreakdownTabVisibility();
        RefreshSubtaskPanel();
        RefreshMoveTargetActive();

        // Cards are matched by task Id rather than by reference, so every card with that Id is
        // marked in any column; a null selection clears the mark on all cards.
        foreach (var column in Columns)
        {
            foreach (var card in column.Tasks)
            {
                card.IsSelected = value is not null && card.Task.Id == value.Task.Id;
            }
        }
    }

    partial void OnShowTaskDetailChanged(bool value)
    {
        // Opening the detail pane closes the project chat, but closing the detail pane does not
        // reopen it.
        if (value)
            ShowProjectChatPanel = false;
        NotifyPaneVisibility();
    }

    partial void OnCommentDraftChanged(string value)
    {
        // The list is rebuilt on every draft change and stays empty unless the text has an active
        // mention token, which fills it with at most 8 matching users.
        CommentMentionCandidates.Clear();
        var token = VelteLin.UI.ViewModels.Comments.MentionParser.ActiveToken(value);
        if (token != null)
            foreach (var user in VelteLin.UI.Services.UserDirectory.Shared(_services).Search(token, 8))
                CommentMentionCandidates.Add(user);
        OnPropertyChanged(nameof(ShowCommentMentions));
    }
}
