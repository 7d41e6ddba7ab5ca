/*
 * Produces a thumbnail bitmap for a file by trying sources in order: the thumbnail cache keyed by
 * file id, then the server thumbnail for videos, or for images a "thumb" preview followed by the
 * full file within a size cap. Bytes are cached only after they decode. Non-video, non-image files
 * get null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Services;

public static class MediaThumbnailLoader
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, the cap for the full-download fallback.
    /// </summary>
    public const long MaxImageDownloadBytes = 8 * 1024 * 1024;

    public static Task<Bitmap?> LoadBitmapAsync(AppServices services, string fileId, string? name = null, string? mimeType = null, CancellationToken cancellationToken = default) => LoadBitmapAsync(services, new AppFile { Id = fileId, Name = string.IsNullOrWhiteSpace(name) ? fileId : name, MimeType = mimeType }, cancellationToken);

    public static async Task<Bitmap?> LoadBitmapAsync(AppServices services, AppFile file, CancellationToken cancellationToken = default)
    {
        // Cached bytes that fail to decode fall through to a fresh fetch instead of returning
        // null.
        if (services.ThumbnailCache.TryGet(file.Id, out var cachedBytes) && cachedBytes is { Length: > 0 })
        {
            var cachedCandidate = await TryDecodeAsync(cachedBytes, cancellationToken);
            if (cachedCandidate != null) return cachedCandidate;
        }

        if (AssetDetailViewModel.IsVideoFile(file))
        {
            var thumbnailBytes = await services.ApiClient.GetThumbnailAsync(file.Id, cancellationToken);
            var candidate = await TryDecodeAsync(thumbnailBytes, cancellationToken);
            // Caching only decodable bytes keeps a broken thumbnail out of the cache; videos never
            // fall back to the full download.
            if (candidate != null && thumbnailBytes != null)
                services.ThumbnailCache.Set(file.Id, thumbnailBytes);
            return candidate;
        }

        if (!AssetDetailViewModel.IsImageFile(file))
            return null;

        try
        {
            var previewBytes = await services.ApiClient.GetPreviewAsync(file.Id, cancellationToken, "thumb");
            var candidate = await TryDecodeAsync(previewBytes, cancellationToken);
            if (candidate != null && previewBytes != null)
            {
                services.ThumbnailCache.Set(file.Id, previewBytes);
                return candidate;
            }
            candidate?.Dispose();
        }
        catch
        {
            // Preview failure should not hide the original asset.
        }

        // The reported size is checked before downloading, and the received length is checked
        // again below.
        if (file.SizeBytes > MaxImageDownloadBytes)
            return null;

        try
        {
            var bytes = await services.ApiClient.DownloadFileAsync(file.Id, cancellationToken);
            if (bytes.Length == 0 || bytes.Length > MaxImageDownloadBytes)
                return null;
            var image = await TryDecodeAsync(bytes, cancellationToken);
            if (image != null)
                services.ThumbnailCache.Set(file.Id, bytes);
            return image;
        }
        catch
        {
            // This bare catch also turns cancellation or download errors into null, unlike the
            // cache and video paths where cancellation propagates.
            return null;
        }
    }

    /// <summary>
    /// Bitmap construction runs on the UI thread; cancellation is rethrown while decode errors
    /// become null.
    /// </summary>
    private static async Task<Bitmap?> TryDecodeAsync(byte[]? bytes, CancellationToken cancellationToken)
    {
        if (bytes == null || bytes.Length == 0 || cancellationToken.IsCancellationRequested)
            return null;
        try
        {
            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var ms = new System.IO.MemoryStream(bytes);
                return new Bitmap(ms);
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
