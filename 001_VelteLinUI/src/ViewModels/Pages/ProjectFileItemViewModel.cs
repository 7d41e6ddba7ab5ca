using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// A file of the project's files tab: a task attachment (with its task) or a file of the project chat.
/// </summary>
public sealed class ProjectFileItemViewModel
{
    private ProjectFileItemViewModel(string fileId, string name, string? mimeType, string? taskId, string subtitle)
    {
        FileId = fileId;
        Name = name;
        MimeType = mimeType;
        TaskId = taskId;
        Subtitle = subtitle;
    }

    public string FileId { get; }
    public string Name { get; }
    public string? MimeType { get; }
    /// <summary>The task the file is attached to; null for a chat file.</summary>
    public string? TaskId { get; }
    public string Subtitle { get; }

    /// <summary>The file's own metadata, when it could be read, gives its current name and type.</summary>
    public static ProjectFileItemViewModel FromTaskAttachment(TaskAttachment attachment, AppFile? meta) =>
        new(attachment.FileId,
            string.IsNullOrWhiteSpace(meta?.Name) ? attachment.Name : meta.Name,
            meta?.MimeType ?? attachment.MimeType,
            attachment.TaskId,
            attachment.TaskTitle);

    public static ProjectFileItemViewModel FromChatFile(AppFile file) =>
        new(file.Id, file.Name, file.MimeType, null, file.UploaderName ?? string.Empty);
}
