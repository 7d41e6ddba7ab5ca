/*
 * Request bodies for scene comments, reactions, locks, scene groups, scene ordering and notes.
 * Property initializers act as defaults, because System.Text.Json leaves them in place when the
 * JSON lacks that field.
 */
namespace VelteLin.Core.Models;

public sealed class CreateSceneCommentRequest
{
    /// <summary>
    /// Unlike the other strings here, Content has no initializer, so it stays null when the JSON
    /// omits it.
    /// </summary>
    public string Content { get; set; }
    public string Target { get; set; } = "scene";
    public List<string> AttachmentFileIds { get; set; } = [];
    public List<string> MentionedUserIds { get; set; } = [];
}

public sealed class ToggleCommentReactionRequest
{
    public string Emoji { get; set; } = string.Empty;
}

public sealed class UpdateSceneCommentRequest
{
    public string Content { get; set; } = string.Empty;
}

public sealed class SceneLockRequest
{
    public string Role { get; set; } = "layout";
}

public sealed class CreateSceneGroupRequest
{
    /// <summary>
    /// Name is nullable when creating a group, while an update defaults Name to an empty string.
    /// </summary>
    public string? Name { get; set; }
}

public sealed class UpdateSceneGroupRequest
{
    public string Name { get; set; } = string.Empty;
}

public sealed class ReorderSceneGroupsRequest
{
    public List<string> GroupIds { get; set; } = [];
}

public sealed class ReorderScenesRequest
{
    public List<string> SceneIds { get; set; } = [];
}

/// <summary>
/// The one request type here that is not sealed.
/// </summary>
public class SceneNoteRequest
{
    /// <summary>
    /// One shape carries both stroke fields (Points, StrokeWidth, Tip) and note fields (Content,
    /// Progress, Completed). It defaults to a 220 by 180 box at (48, 48) with ZIndex 1.
    /// </summary>
    public string Kind { get; set; } = "note";
    /// <summary>
    /// The type does not fix how many numbers each point array holds.
    /// </summary>
    public List<double[]> Points { get; set; } = [];
    public double StrokeWidth { get; set; } = 3;
    public string Tip { get; set; } = "round";
    public string Content { get; set; } = string.Empty;
    public int Progress { get; set; }
    public bool Completed { get; set; }
    public List<string> MentionedUserIds { get; set; } = [];
    public string Color { get; set; } = "#FFE58F";
    public double X { get; set; } = 48;
    public double Y { get; set; } = 48;
    public double Width { get; set; } = 220;
    public double Height { get; set; } = 180;
    public int ZIndex { get; set; } = 1;
}
