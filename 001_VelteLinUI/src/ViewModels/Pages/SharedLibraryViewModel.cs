/*
 * Loads up to 500 files and shows them as a filtered, newest-first list of item view models.
 * Changing the search text or type filter rebuilds that list from the cached files without
 * reloading. Opening an image or video gives the media viewer every cached image and video,
 * starting at the chosen file. Other files go to the open-asset callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SharedLibraryViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly System.Action? _goBack;
    private readonly System.Action<string>? _openAsset;

    /// <summary>
    /// Cache of the last load, and the only source that filtering reads. It is emptied when a load
    /// fails.
    /// </summary>
    private List<AppFile> _allFiles = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _filterText = string.Empty;
    [ObservableProperty] private string _typeFilter = "all";

    public string[] TypeFilters { get; } = ["all", "image", "pdf", "video", "audio", "other"];

    public ObservableCollection<SharedLibraryFileItemViewModel> FilteredFiles { get; } = [];

    public MediaViewerOverlayViewModel MediaViewer { get; }
    public bool HasBackNavigation => _goBack != null;

    /// <summary>
    /// This value is derived, so it is raised by hand after each load and each filter pass.
    /// </summary>
    public bool IsEmpty => !IsLoading && FilteredFiles.Count == 0;

    public SharedLibraryViewModel(
        AppServices services,
        System.Action? goBack = null,
        System.Action<string>? openAsset = null,
        System.Action<string>? openVideoReview = null)
    {
        _services = services;
        _goBack = goBack;
        _openAsset = openAsset;
        MediaViewer = new MediaViewerOverlayViewModel(services, openAsset, openVideoReview);
        // Started without awaiting, so the constructor returns before any files arrive. Failures
        // during the request are caught inside LoadAsync.
        LoadAsync();
    }

    [RelayCommand]
    private void GoBack()
    {
        _goBack?.Invoke();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private void OpenFile(SharedLibraryFileItemViewModel? item)
    {
        if (item == null) return;
        // The item holds only the id, so the full file is looked up in the cache. If no file
        // matches, control falls through to the open-asset callback.
        var file = _allFiles.FirstOrDefault(f => f.Id == item.FileId);
        if (file != null && (AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file)))
        {
            var mediaFiles = GetMediaFiles().ToList();
            MediaViewer.Open(mediaFiles, file.Id);
            return;
        }
        _openAsset?.Invoke(item.FileId);
    }

    [RelayCommand]
    private void SetTypeFilter(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return;
        TypeFilter = filter;
    }

    partial void OnFilterTextChanged(string value) => ApplyFilter();
    partial void OnTypeFilterChanged(string value) => ApplyFilter();

    private IEnumerable<AppFile> GetMediaFiles() =>
        _allFiles.Where(f => AssetDetailViewModel.IsImageFile(f) || AssetDetailViewModel.IsVideoFile(f));

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            _allFiles = await _services.ApiClient.ListFilesAsync(limit: 500);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // Clearing the cache as well keeps a later filter change from showing stale files.
            _allFiles = [];
            FilteredFiles.Clear();
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void ApplyFilter()
    {
        FilteredFiles.Clear();
        var search = FilterText.Trim();

        foreach (var file in _allFiles.OrderByDescending(f => f.CreatedAt))
        {
            var type = SharedFileTypeHelper.Classify(file);
            // The filter must equal the classified type exactly. For example, a filter of "pdf"
            // keeps only files that Classify returns as "pdf".
            if (TypeFilter != "all" && type != TypeFilter) continue;
            // Search is a case-insensitive substring match on the file name. A blank or
            // whitespace-only search matches every file.
            if (!string.IsNullOrWhiteSpace(search) &&
                !file.Name.Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
            FilteredFiles.Add(SharedLibraryFileItemViewModel.From(file, type));
        }

        OnPropertyChanged(nameof(IsEmpty));
    }
}

public sealed class SharedLibraryFileItemViewModel
{
    private SharedLibraryFileItemViewModel(string fileId, string name, string typeLabel, string metaLabel)
    {
        FileId = fileId;
        Name = name;
        TypeLabel = typeLabel;
        MetaLabel = metaLabel;
    }

    public string FileId { get; }
    public string Name { get; }
    public string TypeLabel { get; }
    public string MetaLabel { get; }

    /// <summary>
    /// The meta label joins the formatted size and the uploader name, with a dash in place of a
    /// null uploader.
    /// </summary>
    public static SharedLibraryFileItemViewModel From(AppFile file, string type) =>
        new(
            file.Id,
            file.Name,
            SharedFileTypeHelper.Label(type),
            $"{SharedFileTypeHelper.FormatSize(file.SizeBytes)} · {file.UploaderName ?? "—"}");
}
