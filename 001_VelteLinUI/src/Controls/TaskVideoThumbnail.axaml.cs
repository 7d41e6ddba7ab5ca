/*
 * Shows a preview image for the video selected on the episodes card in the data context. It
 * reloads on attach, detach, data context change, or a change to the card's selected video. Each
 * reload cancels the previous load, clears and disposes the shown bitmap, then asks the thumbnail
 * loader for a new one, keeping it only if no newer load started.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace VelteLin.UI.Controls;

public partial class TaskVideoThumbnail : UserControl
{
    EpisodesListCardViewModel? _card;
    CancellationTokenSource? _load;
    /// <summary>
    /// The bitmap currently shown; this control disposes it when replacing it.
    /// </summary>
    Bitmap? _bitmap;
    bool _attached;

    public TaskVideoThumbnail()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => { _attached = true; BindCard(); };
        DetachedFromVisualTree += (_, _) => { _attached = false; BindCard(); };
        DataContextChanged += (_, _) => BindCard();
    }

    void BindCard()
    {
        if (_card is not null) _card.PropertyChanged -= CardChanged;
        // While detached no card is bound, so the control stops listening and the following load
        // just clears the image.
        _card = _attached ? DataContext as EpisodesListCardViewModel : null;
        if (_card is not null) _card.PropertyChanged += CardChanged;
        _ = LoadAsync();
    }

    void CardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EpisodesListCardViewModel.SelectedVideo)) _ = LoadAsync();
    }

    async Task LoadAsync()
    {
        _load?.Cancel();
        _load?.Dispose();
        // The local copy lets the code after the await detect that a newer load has replaced this
        // one.
        var load = _load = new CancellationTokenSource();
        PreviewImage.Source = null;
        _bitmap?.Dispose();
        _bitmap = null;
        if (_card?.ThumbnailServices is not { } services || _card.SelectedVideo is not { } video) return;
        try
        {
            var bitmap = await MediaThumbnailLoader.LoadBitmapAsync(services, video.FileId, video.FileName, "video/mp4", load.Token);
            // A stale result is disposed so it neither leaks nor overwrites a newer image;
            // failures leave the image empty.
            if (load != _load || load.IsCancellationRequested) { bitmap?.Dispose(); return; }
            PreviewImage.Source = _bitmap = bitmap;
        }
        catch (OperationCanceledException) { }
        catch { }
    }
}
