namespace VelteLin.Core.Models;

/// <summary>POST /api/folders body. FolderType "normal" unless a special folder is made.</summary>
public sealed class CreateFolderRequest
{
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public string? FolderType { get; set; }
    public string? DepartmentId { get; set; }
}

/// <summary>One entry of a file's history (uploaded, renamed, moved, ...).</summary>
public sealed class FileLog
{
    public string Id { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? ActorName { get; set; }
    public string? Details { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>One entry of a folder's history.</summary>
public sealed class FolderLog
{
    public string Id { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? ActorName { get; set; }
    public string? Details { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class Tag
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
}

/// <summary>A file inside a shared folder, as the share page lists it.</summary>
public sealed class ShareFileItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
}

/// <summary>What a share token points at, before its password is given.</summary>
public sealed class ShareInfo
{
    public string Name { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public string ResourceType { get; set; } = "file";
    public bool RequiresPassword { get; set; }
    public string? ExpiresAt { get; set; }
}

/// <summary>A share link in the list of links made for one file or folder.</summary>
public sealed class ShareLinkItem
{
    public string Token { get; set; } = string.Empty;
    public string ResourceType { get; set; } = "file";
    public string ResourceId { get; set; } = string.Empty;
    public bool HasPassword { get; set; }
    public string? ExpiresAt { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class ShareLinkResponse
{
    public string Token { get; set; } = string.Empty;
    public string? ExpiresAt { get; set; }
}

/// <summary>POST /api/uploads result: the id that the chunks are sent under.</summary>
public sealed class UploadSession
{
    public string UploadId { get; set; } = string.Empty;
}

/// <summary>A file placed in a folder (or on a task) by reference, pinned to a version when
/// Locked.</summary>
public sealed class FileReference
{
    public string Id { get; set; } = string.Empty;
    public string FolderId { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string? TaskId { get; set; }
    public string? VersionId { get; set; }
    public bool Locked { get; set; }
    /// <summary>The source file's latest version, which an unlocked reference can move to.</summary>
    public string? CurrentVersionId { get; set; }
    public string? FileName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>What the naming rules say of a file name before upload.</summary>
public sealed class UploadNamingPreview
{
    public bool IsValid { get; set; } = true;
    public bool HasRules { get; set; }
    public string? Message { get; set; }
    public List<string> ExpectedPatterns { get; set; } = [];
    public List<string> Suggestions { get; set; } = [];
}
