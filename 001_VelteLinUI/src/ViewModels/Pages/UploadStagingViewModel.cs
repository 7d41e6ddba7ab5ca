/*
 * Keeps a queue of picked or dropped files and uploads the pending ones in sequence into one
 * folder. The folder list starts with Main and is filled from the API after construction. Each
 * StagedFileItemViewModel goes from Waiting to Uploading through Start, then to Done or Error
 * through Finish. The page's computed properties are re-raised by NotifyQueue on every collection
 * change, on each IsUploading change and after each row. A CancellationTokenSource exists only
 * while an upload runs, and Cancel signals it.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// The upload manager: files are queued (picked or dropped), then uploaded together into one
/// target folder, each row with its own progress and status.
/// </summary>
public partial class UploadStagingViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action? _onBack;
    private readonly Action? _onComplete;
    /// <summary>
    /// Non-null only inside UploadAsync; outside it, Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _uploadCts;

    [ObservableProperty] private FolderOption? _selectedFolder;
    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<FolderOption> FolderOptions { get; } = [];

    public ObservableCollection<StagedFileItemViewModel> Items { get; } = [];

    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// Failed rows count as pending, so uploading again retries them. For example, 3 Waiting, 1
    /// Error and 2 Done rows give "Upload 4 file(s)".
    /// </summary>
    public bool CanUpload => !IsUploading && Items.Any(i => i.Status is StagingUploadStatus.Waiting or StagingUploadStatus.Error);

    public string UploadButtonText => IsUploading
        ? "Uploading…"
        : $"Upload {Items.Count(i => i.Status is StagingUploadStatus.Waiting or StagingUploadStatus.Error)} file(s)";

    /// <summary>
    /// For the same queue: "6 file(s) · 2 done · 1 failed".
    /// </summary>
    public string QueueSummary =>
        $"{Items.Count} file(s) · {Items.Count(i => i.Status == StagingUploadStatus.Done)} done · {Items.Count(i => i.Status == StagingUploadStatus.Error)} failed";

    public string TargetFolderHint => SelectedFolder?.FolderId is null
        ? "Files without a folder go to Main."
        : $"Files go to {SelectedFolder.DisplayName}.";

    /// <summary>A null folder id targets Main; the given folder is preselected.</summary>
    public UploadStagingViewModel(AppServices services, string? folderId, Action? onBack = null, Action? onComplete = null)
    {
        _services = services;
        _onBack = onBack;
        _onComplete = onComplete;
        // These properties are computed on read, so they must be re-raised here for the view to
        // see adds and removes.
        Items.CollectionChanged += (_, _) => NotifyQueue();
        // Main is option 0 and is selected at once, so SelectedFolder is usable before the folder
        // load finishes.
        FolderOptions.Add(new FolderOption(null, "Main"));
        SelectedFolder = FolderOptions[0];
        // Not awaited; LoadFoldersAsync catches its own API errors.
        _ = LoadFoldersAsync(folderId);
    }

    private async Task LoadFoldersAsync(string? folderId)
    {
        try
        {
            var folders = await _services.ApiClient.ListFoldersAsync(null, _services.DepartmentContext.ActiveDepartmentId);
            // Only folders the user can write to are offered, sorted by name ignoring case.
            foreach (var folder in folders.Where(f => f.CanWrite).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                FolderOptions.Add(new FolderOption(folder.Id, folder.Name));
        }
        catch (Exception ex)
        {
            // On failure only Main is listed, plus the requested folder added below.
            ErrorMessage = ex.Message;
        }

        // A requested folder that is not in the loaded list is still offered, under a generic
        // label, so the preselection holds.
        if (folderId is not null && FolderOptions.All(o => o.FolderId != folderId))
            FolderOptions.Add(new FolderOption(folderId, "Current folder"));
        // A null folderId matches Main. Any other id matches the option ensured above; otherwise
        // the selection falls back to Main.
        SelectedFolder = FolderOptions.FirstOrDefault(o => o.FolderId == folderId) ?? FolderOptions[0];
    }

    partial void OnSelectedFolderChanged(FolderOption? value) => OnPropertyChanged(nameof(TargetFolderHint));

    partial void OnIsUploadingChanged(bool value) => NotifyQueue();

    private void NotifyQueue()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(UploadButtonText));
        OnPropertyChanged(nameof(QueueSummary));
    }

    [RelayCommand]
    private void GoBack() => _onBack?.Invoke();

    [RelayCommand]
    private void ViewFiles() => _onComplete?.Invoke();

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        var picked = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = true,
            Title = "Add files",
        });
        await AddPickedFilesAsync(picked);
    }

    /// <summary>Queues picked or dropped files; nothing is added while an upload runs.</summary>
    public Task AddPickedFilesAsync(IReadOnlyList<PickedFile> files)
    {
        // Files arriving during an upload are dropped, not deferred. An empty list adds nothing
        // but still clears the status.
        if (IsUploading)
            return Task.CompletedTask;
        foreach (var file in files)
            Items.Add(new StagedFileItemViewModel(file));
        StatusMessage = string.Empty;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RemoveItem(StagedFileItemViewModel? item)
    {
        // A row that is uploading has CanRemove false and stays; a null item is ignored.
        if (item is { CanRemove: true })
            Items.Remove(item);
    }

    [RelayCommand]
    private void ClearCompleted()
    {
        // ToList takes a snapshot, so removing rows does not alter the sequence being enumerated.
        foreach (var item in Items.Where(i => i.Status == StagingUploadStatus.Done).ToList())
            Items.Remove(item);
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (!IsUploading)
            Items.Clear();
    }

    [RelayCommand]
    private void Cancel() => _uploadCts?.Cancel();

    /// <summary>
    /// Uploads the waiting and failed rows one after another. A failed row keeps its error and the
    /// rest still upload; cancelling stops before the next row.
    /// </summary>
    [RelayCommand]
    private async Task UploadAsync()
    {
        // CanUpload is false while IsUploading, so this also blocks a second concurrent run.
        if (!CanUpload)
            return;

        // The folder is read once, so changing the selection mid-batch does not split the batch.
        var folderId = SelectedFolder?.FolderId;
        _uploadCts = new CancellationTokenSource();
        var token = _uploadCts.Token;
        IsUploading = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            // The pending rows are captured before the loop starts.
            foreach (var item in Items.Where(i => i.Status is StagingUploadStatus.Waiting or StagingUploadStatus.Error).ToList())
            {
                // Checked before each row. After Cancel, the row in flight normally ends as
                // "Cancelled" and the rows after it keep their status.
                if (token.IsCancellationRequested)
                    break;
                item.Start();
                try
                {
                    // Each value is posted to the UI thread, so the bound row updates there
                    // whatever thread reports it.
                    var progress = new Progress<double>(p => Dispatcher.UIThread.Post(() => item.Progress = p));
                    await _services.UploadWithNamingAsync(item.File, folderId, progress, token);
                    item.Finish(null);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled row becomes Error with this message, so it counts as failed and
                    // the next upload retries it.
                    item.Finish("Cancelled");
                }
                catch (Exception ex)
                {
                    item.Finish(ex.Message);
                }
                // Raised per row so the counts and the summary move as the batch progresses.
                NotifyQueue();
            }

            var failed = Items.Count(i => i.Status == StagingUploadStatus.Error);
            // A cancelled row is included in this failure count.
            StatusMessage = failed == 0 ? "Upload complete." : $"{failed} file(s) failed.";
        }
        finally
        {
            // The finally block resets state even if the loop throws, so the buttons come back and
            // Cancel goes inert.
            IsUploading = false;
            _uploadCts.Dispose();
            _uploadCts = null;
        }
    }
}

/// <summary>A folder the staged files can go to; no folder id means Main.</summary>
public sealed record FolderOption(string? FolderId, string DisplayName);

/// <summary>One queued file and its upload state.</summary>
public partial class StagedFileItemViewModel(PickedFile file) : ObservableObject
{
    public PickedFile File { get; } = file;

    public string FileName => File.Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsUploading), nameof(CanRemove))]
    private StagingUploadStatus _status;

    [ObservableProperty] private double _progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    public bool IsUploading => Status == StagingUploadStatus.Uploading;

    public bool CanRemove => Status != StagingUploadStatus.Uploading;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Waiting is the default branch.
    /// </summary>
    public string StatusText => Status switch
    {
        StagingUploadStatus.Uploading => "Uploading…",
        StagingUploadStatus.Done => "Done",
        StagingUploadStatus.Error => "Failed",
        _ => "Waiting",
    };

    public void Start()
    {
        ErrorMessage = string.Empty;
        Progress = 0;
        Status = StagingUploadStatus.Uploading;
    }

    /// <summary>A null error marks the row done.</summary>
    public void Finish(string? error)
    {
        ErrorMessage = error ?? string.Empty;
        // A failed row keeps the progress it reached; a successful one fills to 1.
        Progress = error is null ? 1 : Progress;
        Status = error is null ? StagingUploadStatus.Done : StagingUploadStatus.Error;
    }
}
