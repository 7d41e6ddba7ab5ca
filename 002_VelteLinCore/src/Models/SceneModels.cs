namespace VelteLin.Core.Models;

/// <summary>A scene of a project's scene board: its layout file and optional background.</summary>
public sealed class ProjectScene
{
    public string Id { get; set; } = string.Empty;
    public string? GroupId { get; set; }
    public string? Name { get; set; }
    public string? AssigneeId { get; set; }
    public string? AssigneeName { get; set; }
    public int SortOrder { get; set; }
    public SceneAssetFile LayoutFile { get; set; } = new();
    public SceneAssetFile? BackgroundFile { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class SceneAssetFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public long? SizeBytes { get; set; }
}

/// <summary>Where one asset of a scene sits on the board, and who holds its lock.</summary>
public sealed class SceneAssetState
{
    public string SceneId { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string Role { get; set; } = "layout";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int ZIndex { get; set; }
    public double Rotation { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public string? FrameColor { get; set; }
    public string? LockedById { get; set; }
    public string? LockedByName { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
    public string? UploadedAt { get; set; }
    public string? UploadedByName { get; set; }
}

/// <summary>PATCH body for an asset's place. Persist false moves it for the other viewers
/// only, without saving.</summary>
public sealed class UpdateAssetStateRequest
{
    public string Role { get; set; } = "layout";
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public int? ZIndex { get; set; }
    public double? Rotation { get; set; }
    public double? ScaleX { get; set; }
    public double? ScaleY { get; set; }
    public string? FrameColor { get; set; }
    public bool Persist { get; set; } = true;
}

/// <summary>One emoji's count under a comment; Self is true when the signed-in user is among
/// UserIds.</summary>
public sealed class CommentReactionSummary
{
    public string Emoji { get; set; } = string.Empty;
    public int Count { get; set; }
    public bool Self { get; set; }
    public List<string> UserIds { get; set; } = [];
}

public sealed class SceneBoardComment
{
    public string Id { get; set; } = string.Empty;
    public string SceneId { get; set; } = string.Empty;
    public string Target { get; set; } = "scene";
    public string? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public string Content { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public List<string> AttachmentFileIds { get; set; } = [];
    public List<string> MentionedUserIds { get; set; } = [];
    public List<CommentReactionSummary> Reactions { get; set; } = [];
}

public sealed class SceneGroup
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>A note, drawing or sticker on the scene board: the request's fields plus what the
/// server adds.</summary>
public sealed class SceneNote : SceneNoteRequest
{
    public string Id { get; set; } = string.Empty;
    public string? GroupId { get; set; }
    public SceneAssetFile? File { get; set; }
    public string? AuthorName { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}

/// <summary>Another viewer of the scene board: who, which tab and scene, and where the cursor is
/// (no coordinates while it is off the canvas).</summary>
public sealed class ScenePresence
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? GroupId { get; set; }
    public string? SceneId { get; set; }
    public double? CursorX { get; set; }
    public double? CursorY { get; set; }
    public bool Visible { get; set; }
}
