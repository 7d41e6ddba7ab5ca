/*
 * Pages through the image and video files of a list, showing one preview bitmap at a time. Open
 * filters the files and picks the start position, and each change of CurrentIndex then runs
 * LoadCurrentAsync, which cancels the previous load through the shared _loadCts and sets the new
 * bitmap on the UI thread. Close cancels loading, disposes the bitmap and empties the list, so
 * navigation needs a new Open. OpenDetail and DownloadAsync act on the current file, through the
 * constructor's callbacks or through the file picker and API client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Overlays;

public partial class MediaViewerOverlayViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly Action<string>? _openAsset;
    private readonly Action<string>? _openVideoReview;
    /// <summary>
    /// Token source of the load in flight, replaced on every load and cancelled by the next load or
    /// by Close, so a late result for an earlier file is dropped.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private int _currentIndex;

    [ObservableProperty]
    private Bitmap? _previewImage;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _positionLabel = string.Empty;

    [ObservableProperty]
    private bool _isVideo;

    [ObservableProperty]
    private bool _isImage;

    [ObservableProperty]
    private string _videoHint = string.Empty;

    public bool HasPrevious => CurrentIndex > 0;
    /// <summary>
    /// With an empty list Count - 1 is -1, so HasNext is false.
    /// </summary>
    public bool HasNext => CurrentIndex < _items.Count - 1;
    public bool HasPreview => PreviewImage != null;
    /// <summary>
    /// Depends on both IsVideo and PreviewImage, so the change handlers of both raise it.
    /// </summary>
    public bool ShowVideoHint => IsVideo && !HasPreview;

    private List<MediaViewerItem> _items = new();

    public MediaViewerOverlayViewModel(
        AppServices services,
        Action<string>? openAsset = null,
        Action<string>? openVideoReview = null)
    {
        _services = services;
        _openAsset = openAsset;
        _openVideoReview = openVideoReview;
    }

    public void Open(IReadOnlyList<AppFile> files, string startFileId)
    {
        // Positions refer to this filtered list, in the original order: files [pdf, jpg, mp4] give
        // two items, jpg at 0 and mp4 at 1.
        _items = files
            .Where(f => AssetDetailViewModel.IsImageFile(f) || AssetDetailViewModel.IsVideoFile(f))
            .Select(f => new MediaViewerItem(f))
            .ToList();
        // The list has already been replaced here, so with no qualifying files the viewer keeps
        // its visibility but holds no items.
        if (_items.Count == 0)
            return;

        var index = _items.FindIndex(i => string.Equals(i.File.Id, startFileId, StringComparison.Ordinal));
        // An unknown startFileId falls back to the first item.
        CurrentIndex = index >= 0 ? index : 0;
        ErrorMessage = string.Empty;
        IsVisible = true;
        // The generated setter raises nothing when CurrentIndex keeps its old value, so the flags
        // are raised and a load started here directly.
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        _ = LoadCurrentAsync();
    }

    [RelayCommand]
    private void Close()
    {
        // Cancelling stops a pending load from setting PreviewImage after the viewer is hidden.
        _loadCts?.Cancel();
        IsVisible = false;
        PreviewImage?.Dispose();
        PreviewImage = null;
        _items = new List<MediaViewerItem>();
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void Previous()
    {
        if (HasPrevious) CurrentIndex--;
    }

    [RelayCommand]
    private void Next()
    {
        if (HasNext) CurrentIndex++;
    }

    [RelayCommand]
    private void OpenDetail()
    {
        var file = CurrentFile;
        if (file == null) return;

        // Close empties _items, which is why the file was read into a local first.
        Close();
        if (AssetDetailViewModel.IsVideoFile(file))
        {
            _openVideoReview?.Invoke(file.Id);
            return;
        }

        _openAsset?.Invoke(file.Id);
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        var file = CurrentFile;
        if (file == null) return;

        var saveFile = await _services.FilePicker.SaveFileAsync(
            new FileSavePickRequest { SuggestedFileName = file.Name });
        // Returns silently when the picker is cancelled or gives no writable stream.
        if (saveFile?.OpenWriteAsync == null)
            return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // The whole file is held in memory before it is written.
            var bytes = await _services.ApiClient.DownloadFileAsync(file.Id);
            await using var stream = await saveFile.OpenWriteAsync(CancellationToken.None);
            await stream.WriteAsync(bytes);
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

    /// <summary>
    /// Null for an empty list or an index outside it.
    /// </summary>
    private AppFile? CurrentFile =>
        CurrentIndex >= 0 && CurrentIndex < _items.Count ? _items[CurrentIndex].File : null;

    partial void OnCurrentIndexChanged(int value)
    {
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        _ = LoadCurrentAsync();
    }

    partial void OnPreviewImageChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(ShowVideoHint));
    }

    partial void OnIsVideoChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowVideoHint));
    }

    private async Task LoadCurrentAsync()
    {
        var file = CurrentFile;
        if (file == null) return;

        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        IsLoading = true;
        ErrorMessage = string.Empty;
        Title = file.Name;
        // For the first of three items this gives "1 / 3".
        PositionLabel = $"{CurrentIndex + 1} / {_items.Count}";
        IsVideo = AssetDetailViewModel.IsVideoFile(file);
        IsImage = AssetDetailViewModel.IsImageFile(file);
        VideoHint = IsVideo
            ? "Video preview — use Open detail for playback."
            : string.Empty;

        // The old bitmap is cleared before loading so it is not shown under the new title.
        PreviewImage?.Dispose();
        PreviewImage = null;

        try
        {
            var bitmap = await MediaThumbnailLoader.LoadBitmapAsync(_services, file, token);
            // A null bitmap leaves no preview; for a video ShowVideoHint then stays true.
            if (bitmap == null || token.IsCancellationRequested)
            {
                bitmap?.Dispose();
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again on the UI thread, since navigation can cancel between the await
                // and this callback.
                if (token.IsCancellationRequested)
                {
                    bitmap.Dispose();
                    return;
                }

                PreviewImage?.Dispose();
                PreviewImage = bitmap;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
                ErrorMessage = ex.Message;
        }
        finally
        {
            // A cancelled load leaves IsLoading alone, because the newer load that cancelled it
            // has already set it and will clear it.
            if (!token.IsCancellationRequested)
                IsLoading = false;
        }
    }

    private sealed record MediaViewerItem(AppFile File);
}
