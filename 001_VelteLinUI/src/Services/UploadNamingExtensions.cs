/*
 * Upload extensions on AppServices that pass a file path and display name to the shared
 * UploadNamingViewModel. The PickedFile overload uses the file's local path when that file exists.
 * Otherwise it copies the picked stream into a temp file with a unique name and the same
 * extension, uploads that file, and then deletes it.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.Services;

public static class UploadNamingExtensions
{
    public static async Task<AppFile> UploadWithNamingAsync(
        this AppServices services,
        PickedFile file,
        string? folderId = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(file.LocalPath) && File.Exists(file.LocalPath))
        {
            // The picked Name is passed as fileName, so the upload keeps the original name rather
            // than the path's.
            return await UploadWithNamingAsync(
                services,
                file.LocalPath,
                folderId,
                progress,
                cancellationToken,
                file.Name);
        }

        // A GUID name avoids collisions between uploads, and keeping the extension preserves the
        // file's type in the path.
        var temporaryPath = Path.Combine(
            Path.GetTempPath(),
            $"{Guid.NewGuid():N}{Path.GetExtension(file.Name)}");
        try
        {
            await using (var source = await file.OpenReadAsync(cancellationToken))
            {
                // The inner using closes the temp file before the upload reads it.
                await using (var target = File.Create(temporaryPath))
                {
                    await source.CopyToAsync(target, cancellationToken);
                }
            }

            return await UploadWithNamingAsync(
                services,
                temporaryPath,
                folderId,
                progress,
                cancellationToken,
                file.Name);
        }
        finally
        {
            // Only IO and access errors from deletion are swallowed, so a cleanup failure does not
            // replace the upload's result or exception.
            try
            {
                File.Delete(temporaryPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// fileName comes after cancellationToken, so the PickedFile overload can pass it positionally.
    /// </summary>
    public static Task<AppFile> UploadWithNamingAsync(
        this AppServices services,
        string filePath,
        string? folderId = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string? fileName = null)
    {
        return ViewModels.Overlays.UploadNamingViewModel.Shared(services)
            .UploadAsync(filePath, folderId, progress, cancellationToken, fileName);
    }
}
