/*
 * Shows one stored file's details and its versions, and lets the user restore, upload or download
 * content. The constructor starts LoadAsync, which reads the file's metadata and then its version
 * list, newest first. The restore, upload and download commands each check IsBusy, clear
 * ErrorMessage and call the API. Restore and upload then run LoadAsync again to refresh the page.
 * Exceptions are caught and shown in ErrorMessage instead of being thrown.
 * VersionHistoryItemViewModel turns each FileVersion into a display row and supplies the date
 * format used elsewhere.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>The version history page of one stored file: its properties, versions, restore and upload.</summary>
public partial class FileVersionHistoryViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly string _fileId;
    private readonly Action? _onBack;
    /// <summary>
    /// Set by each load. When GetFileAsync returns null, the display fields keep whatever they held
    /// before.
    /// </summary>
    private AppFile? _file;

    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Set only by the restore, upload and download commands, and each of them returns early while
    /// it is true. Loading uses IsLoading instead.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private string _sizeDisplay = string.Empty;
    [ObservableProperty] private string _contentType = string.Empty;
    [ObservableProperty] private string _uploadedDisplay = string.Empty;
    [ObservableProperty] private string _ownerDisplay = string.Empty;
    [ObservableProperty] private VersionHistoryItemViewModel? _selectedVersion;

    public ObservableCollection<VersionHistoryItemViewModel> Versions { get; } = [];

    public ObservableCollection<Tag> Tags { get; } = [];

    public bool HasVersions => Versions.Count > 0;

    public bool IsEmpty => !IsLoading && Versions.Count == 0;

    public FileVersionHistoryViewModel(AppServices services, string fileId, Action? onBack = null)
    {
        _services = services;
        _fileId = fileId;
        _onBack = onBack;
        // HasVersions and IsEmpty are computed from Versions, so their change must be raised by
        // hand whenever the collection changes.
        Versions.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasVersions));
            OnPropertyChanged(nameof(IsEmpty));
        };
        // Not awaited. LoadAsync catches its own exceptions and reports them through ErrorMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// IsEmpty also depends on IsLoading, so the empty state stays hidden while a load is running.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    [RelayCommand]
    private void GoBack() => _onBack?.Invoke();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            _file = await _services.ApiClient.GetFileAsync(_fileId);
            if (_file is not null)
            {
                FileName = _file.Name;
                SizeDisplay = SharedFileTypeHelper.FormatSize(_file.SizeBytes);
                ContentType = _file.MimeType ?? "—";
                UploadedDisplay = VersionHistoryItemViewModel.FormatDate(_file.CreatedAt);
                OwnerDisplay = _file.UploaderName ?? "—";
                // Cleared before refilling, so repeated loads do not duplicate tags.
                Tags.Clear();
                foreach (var tag in _file.Tags)
                    Tags.Add(tag);
            }

            var versions = await _services.ApiClient.ListFileVersionsAsync(_fileId);
            Versions.Clear();
            // Newest first: version numbers 1, 2, 3 are listed as v3, v2, v1.
            foreach (var version in versions.OrderByDescending(v => v.VersionNumber))
                Versions.Add(VersionHistoryItemViewModel.From(version));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RestoreVersionAsync(VersionHistoryItemViewModel? version)
    {
        // Ignores a missing row, the current version, a version whose content is gone, and any
        // call made while another command is running.
        if (version is null || !version.CanRestore || IsBusy)
            return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.RestoreFileVersionAsync(_fileId, version.Id);
            StatusMessage = $"{version.VersionLabel} restored.";
            // Reloads so each version's current and restorable flags are refreshed. StatusMessage
            // survives, because LoadAsync resets only ErrorMessage.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UploadNewVersionAsync()
    {
        if (IsBusy)
            return;
        // Only the first picked file is used. A cancelled picker yields none, and the method
        // returns before setting IsBusy.
        var picked = (await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = false,
            Title = "Upload new version",
        })).FirstOrDefault();
        if (picked is null)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        string? temp = null;
        try
        {
            // The API takes a path, so a picked stream without one is copied to a temp file first.
            var localPath = picked.LocalPath;
            if (string.IsNullOrWhiteSpace(localPath))
            {
                // Path.GetFileName strips any directory part of the picked name, and the GUID in N
                // format keeps names unique. The temp file ends with the picked file's own name.
                temp = Path.Combine(Path.GetTempPath(), $"version-{Guid.NewGuid():N}-{Path.GetFileName(picked.Name)}");
                // Both streams are closed when this block ends, so the temp file is complete and
                // released before it is uploaded.
                await using (var source = await picked.OpenReadAsync(CancellationToken.None))
                await using (var destination = File.Create(temp))
                    await source.CopyToAsync(destination);
                localPath = temp;
            }

            await _services.ApiClient.ReplaceFileContentAsync(_fileId, localPath);
            StatusMessage = "New version uploaded.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Runs on success and failure alike. It deletes only a temp copy made above, never a
            // file the user picked by path.
            if (temp is not null)
                File.Delete(temp);
        }
    }

    [RelayCommand]
    private async Task DownloadCurrentAsync()
    {
        if (IsBusy)
            return;
        var saveFile = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest { SuggestedFileName = FileName });
        // Returns when the save dialog is cancelled or the chosen target offers no way to write.
        if (saveFile?.OpenWriteAsync is null)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var bytes = await _services.ApiClient.DownloadFileAsync(_fileId);
            await using var destination = await saveFile.OpenWriteAsync(CancellationToken.None);
            await destination.WriteAsync(bytes);
            StatusMessage = $"Saved {FileName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>One stored version of a file.</summary>
public sealed class VersionHistoryItemViewModel
{
    public required string Id { get; init; }
    public required string VersionLabel { get; init; }
    public required string UploadedText { get; init; }
    public required string Details { get; init; }
    public bool IsCurrent { get; init; }

    /// <summary>Only an older version whose content is still stored can be restored.</summary>
    public bool CanRestore { get; init; }

    /// <summary>
    /// For version 3 that is not current and still has content, this gives the label "v3", the size
    /// and uploader in Details, and CanRestore true. The current version is never restorable.
    /// </summary>
    public static VersionHistoryItemViewModel From(FileVersion version) => new()
    {
        Id = version.Id,
        VersionLabel = $"v{version.VersionNumber}",
        UploadedText = FormatDate(version.CreatedAt),
        Details = version.ContentAvailable
            ? $"{SharedFileTypeHelper.FormatSize(version.SizeBytes)} · {version.CreatedBy ?? "—"}"
            : "İçerik artık saklanmıyor",
        IsCurrent = version.IsCurrent,
        CanRestore = !version.IsCurrent && version.ContentAvailable,
    };

    /// <summary>
    /// A date that parses is shown in local time as day, short month, year and 24-hour time. Text
    /// that does not parse is returned unchanged, so a raw value still shows.
    /// </summary>
    internal static string FormatDate(string value) =>
        DateTimeOffset.TryParse(value, out var at) ? at.ToLocalTime().ToString("dd MMM yyyy HH:mm") : value;
}
