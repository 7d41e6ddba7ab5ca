using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One folder or file row of the file explorer (see <see cref="ExplorerItemKind"/>).</summary>
public partial class ExplorerItemViewModel
{
    public static bool IsVideoFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".m4v" or ".webm" or ".mkv" or ".avi";
    }
}
