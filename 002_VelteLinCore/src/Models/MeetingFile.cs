/*
 * Meeting file metadata and a task-id result; MeetingFile also turns its byte count into a display
 * size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteLin.Core.Models;

public sealed class MeetingFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }

    /// <summary>
    /// Values under 1,048,576 bytes show as KB and larger ones as MB, with at most one decimal:
    /// 1536 gives "1.5 KB" and 3145728 gives "3 MB".
    /// </summary>
    public string SizeLabel =>
        SizeBytes < 1024 * 1024
            ? $"{SizeBytes / 1024d:0.#} KB"
            : $"{SizeBytes / 1048576d:0.#} MB";
}

public sealed class MeetingTaskResult
{
    public string TaskId { get; set; } = "";
}
