/*
 * Decides what kind of content an AppFile holds. Most checks look at the MIME type first and fall
 * back to the file-name extension, but markdown checks the extension first. A null MimeType counts
 * as empty, so then only the extension can match. Video detection is passed to
 * ExplorerItemViewModel, so both classes use the same rule. The methods are static and keep no
 * state.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AssetDetailViewModel
{
    // ── Static helpers ───────────────────────────

    public static bool IsVideoFile(AppFile file) => ExplorerItemViewModel.IsVideoFile(file);

    public static bool IsDocxFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        if (mime.Contains("wordprocessingml", StringComparison.OrdinalIgnoreCase) ||
            mime.Equals("application/msword", StringComparison.OrdinalIgnoreCase))
            return true;
        return Path.GetExtension(file.Name).Equals(".docx", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsImageFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        // GetExtension takes only the last extension, so "photo.backup.png" gives ".png". A name
        // without an extension gives an empty string and matches nothing.
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".svg" or ".webp";
    }

    public static bool IsAudioFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        return ext is ".mp3" or ".wav" or ".ogg" or ".m4a" or ".flac" or ".aac";
    }

    public static bool IsMarkdownFile(AppFile file)
    {
        var ext = Path.GetExtension(file.Name);
        if (ext.Equals(".md", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".markdown", StringComparison.OrdinalIgnoreCase))
            return true;
        return (file.MimeType ?? string.Empty).Contains("markdown", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTextLikeFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        // The text/ prefix ignores case, but these three MIME values must match exactly and are
        // case-sensitive.
        if (mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
            mime is "application/json" or "application/xml" or "application/javascript")
            return true;

        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        return ext is ".txt" or ".md" or ".markdown" or ".json" or ".xml" or ".csv" or ".log" or ".yml" or
            ".yaml" or ".html" or ".css" or ".js" or ".ts" or ".tsx" or ".jsx" or ".cs" or ".py" or ".sql" or ".scss";
    }
}
