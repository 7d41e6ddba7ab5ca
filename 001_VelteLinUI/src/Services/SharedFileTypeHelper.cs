/*
 * Sorts an AppFile into a filter type key, turns keys into display labels, and formats byte counts
 * for display.
 */
using VelteLin.Core.Models;
using ViewModelsAssetDetail = VelteLin.UI.ViewModels.Pages.AssetDetailViewModel;

namespace VelteLin.UI.Services;

public static class SharedFileTypeHelper
{
    public const string All = "all";
    public const string Image = "image";
    public const string Pdf = "pdf";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Other = "other";

    /// <summary>
    /// The order settles overlaps: video, then image, then audio, with PDF last, so a file that
    /// matches several tests gets the first match.
    /// </summary>
    public static string Classify(AppFile file)
    {
        if (ViewModelsAssetDetail.IsVideoFile(file))
        {
            return Video;
        }

        if (ViewModelsAssetDetail.IsImageFile(file))
        {
            return Image;
        }

        if (ViewModelsAssetDetail.IsAudioFile(file))
        {
            return Audio;
        }

        // PDF is detected by a MIME substring or a .pdf extension, ignoring case; a null MIME
        // becomes empty, so only the extension counts.
        var mime = file.MimeType ?? string.Empty;
        var ext = Path.GetExtension(file.Name);
        if (mime.Contains("pdf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return Pdf;
        }

        return Other;
    }

    /// <summary>
    /// Unknown keys pass through unchanged as their own label.
    /// </summary>
    public static string Label(string type) => type switch
    {
        All => "All",
        Image => "Images",
        Pdf => "PDF",
        Video => "Video",
        Audio => "Audio",
        Other => "Other",
        _ => type,
    };

    /// <summary>
    /// Uses 1024-based units with one optional decimal, e.g. 1536 gives "1.5 KB" and 2048 gives "2
    /// KB"; anything from 1 MB up is shown in MB.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}
