/*
 * Loads the comments on the project's revision video once and indexes them by task id, rebuilding
 * board columns when revision tasks are hidden. It also offers a wait that completes once
 * IsLoading turns false, observed through PropertyChanged.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Markdig;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    private async Task LoadProjectMetadataAsync()
    {
        // An empty comment list leaves the index empty, so a later call loads again.
        if (_revisionCommentByTaskId.Count > 0 || IsLoadingRevision)
        {
            return;
        }

        try
        {
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            var currentFileId = project.RevisionVideoFileId;
            if (string.IsNullOrWhiteSpace(currentFileId))
            {
                var revisions = await _services.ApiClient.ListProjectRevisionVideosAsync(ProjectId);
                // Without a file on the project, the active revision is used, else the last one
                // listed; an empty list ends the load.
                var selected = revisions.FirstOrDefault(v => v.IsActive) ?? revisions.LastOrDefault();
                currentFileId = selected?.FileId;
            }

            if (string.IsNullOrWhiteSpace(currentFileId))
            {
                return;
            }

            var comments = await _services.ApiClient.ListVideoCommentsAsync(currentFileId);
            // Comments without a task id are dropped, and for a shared task id only the first in
            // returned order is kept.
            _revisionCommentByTaskId = comments
                .Where(c => !string.IsNullOrWhiteSpace(c.TaskId))
                .GroupBy(c => c.TaskId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            if (!ShowRevisionTasks && (IsListView || IsBoardView))
            {
                RebuildBoardColumns();
            }
        }
        catch
        {
            // Revision metadata is optional; ignore load failures in task board.
        }
    }

    private async Task WaitForIdleAsync()
    {
        if (!IsLoading)
        {
            return;
        }

        // Asynchronous continuations keep the awaiting code from resuming inside the
        // PropertyChanged raise.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(IsLoading) && !IsLoading)
            {
                completion.TrySetResult();
            }
        }

        PropertyChanged += OnPropertyChanged;
        try
        {
            // Checking again after subscribing keeps a change before subscription from leaving the
            // wait hanging.
            if (IsLoading)
            {
                await completion.Task;
            }
        }
        finally
        {
            PropertyChanged -= OnPropertyChanged;
        }
    }
}
