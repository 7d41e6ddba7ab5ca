/*
 * Builds and shows a capped list of activity entries for one file or one folder, fetched through
 * the shared API client. Each open call bumps a load counter and keeps its own copy, so a response
 * that arrives after a newer open or a Close is dropped instead of overwriting the current view.
 * IsEmpty is computed rather than stored, so every path that changes IsLoading or Entries raises
 * its change notice by hand. ActivityLogItemViewModel turns each raw log into fixed display
 * strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Overlays;

/// <summary>
/// Overlay that renders Activity history for a file or folder.
/// </summary>
public partial class ActivityLogsOverlayViewModel : ObservableObject
{
    private readonly AppServices _services;

    /// <summary>
    /// Load token: each open takes the next value and Close bumps it too. For example, opening file
    /// A takes 1 and opening folder B before A returns takes 2, so A's results fail the 1 != 2
    /// check and are discarded.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _title = "Activity";

    public ObservableCollection<ActivityLogItemViewModel> Entries { get; } = [];

    /// <summary>
    /// Derived from IsLoading and Entries with no backing field, so callers must raise
    /// OnPropertyChanged(nameof(IsEmpty)) after changing either.
    /// </summary>
    public bool IsEmpty => !IsLoading && Entries.Count == 0;

    public ActivityLogsOverlayViewModel(AppServices services)
    {
        _services = services;
    }

    [RelayCommand]
    private void Close()
    {
        // Bumping the token here makes any load still in flight drop its results, so a closed
        // overlay is not filled in the background.
        _loadVersion++;
        IsVisible = false;
        IsLoading = false;
        Entries.Clear();
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(IsEmpty));
    }

    public async Task OpenForFileAsync(string fileId, string fileName)
    {
        var version = ++_loadVersion;
        Title = $"Activity · {fileName}";
        IsVisible = true;
        IsLoading = true;
        ErrorMessage = string.Empty;
        Entries.Clear();
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            var logs = await _services.ApiClient.ListFileLogsAsync(fileId, 50);
            // Checked again after the await because another open or Close may have run while the
            // request was pending.
            if (version != _loadVersion) return;
            foreach (var log in logs)
            {
                Entries.Add(ActivityLogItemViewModel.From(log.Action, log.ActorName, log.Details, log.CreatedAt));
            }
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ErrorMessage = ex.Message;
        }
        finally
        {
            // Only the newest load may clear the spinner; a stale load finishing late must not
            // hide the loading state of the current one.
            if (version == _loadVersion)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public async Task OpenForFolderAsync(string folderId, string folderName)
    {
        var version = ++_loadVersion;
        Title = $"Activity · {folderName}";
        IsVisible = true;
        IsLoading = true;
        ErrorMessage = string.Empty;
        Entries.Clear();
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            var logs = await _services.ApiClient.ListFolderLogsAsync(folderId, 50);
            if (version != _loadVersion) return;
            foreach (var log in logs)
            {
                Entries.Add(ActivityLogItemViewModel.From(log.Action, log.ActorName, log.Details, log.CreatedAt));
            }
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ErrorMessage = ex.Message;
        }
        finally
        {
            if (version == _loadVersion)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }
}

public sealed class ActivityLogItemViewModel
{
    private ActivityLogItemViewModel(string action, string actorLabel, string details, string createdLabel)
    {
        Action = action;
        ActorLabel = actorLabel;
        Details = details;
        CreatedLabel = createdLabel;
    }

    public string Action { get; }
    public string ActorLabel { get; }
    public string Details { get; }
    public string CreatedLabel { get; }
    public bool HasDetails => !string.IsNullOrWhiteSpace(Details);

    /// <summary>
    /// A blank or null actor becomes "System" and null details become an empty string. A createdAt
    /// that DateTime.TryParse accepts is shown in local time with the culture's short date and time
    /// ("g") pattern; otherwise the raw text is shown unchanged.
    /// </summary>
    public static ActivityLogItemViewModel From(string action, string? actorName, string? details, string createdAt)
    {
        var actor = string.IsNullOrWhiteSpace(actorName) ? "System" : actorName!;
        // ToLocalTime treats a parsed value with no offset (Kind Unspecified) as UTC, while text
        // with an offset or "Z" parses to local time already.
        var label = DateTime.TryParse(createdAt, out var dt)
            ? dt.ToLocalTime().ToString("g")
            : createdAt;

        return new ActivityLogItemViewModel(action, actor, details ?? string.Empty, label);
    }
}
