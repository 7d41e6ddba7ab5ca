/*
 * Wraps a picked file and exposes its name; UploadedId stays null until something assigns it.
 */
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public sealed class PendingTaskCommentFile
{
    public PendingTaskCommentFile(PickedFile file)
    {
        File = file;
    }

    public PickedFile File { get; }
    public string Name => File.Name;
    public string? UploadedId { get; set; }
}
