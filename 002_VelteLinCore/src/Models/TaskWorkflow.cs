namespace VelteLin.Core.Models;

public sealed class SaveDepartmentStopRequest
{
    public string Name { get; set; } = string.Empty;
    public List<string> TemplateTaskIds { get; set; } = [];
}

// --- Scene-first content editing ------------------------------------------
// These mirror the server's ProjectSceneWorkspace. Keep them UI-free: saved
// groups, scene fields, comments, notes, asset identities, and asset states are
// the durable graph. Only transient surface state (selection, expansion, local
// drag commands) belongs in the application UI.

public sealed class SceneBoardLock
{
    public string SceneId { get; set; } = string.Empty;
    /// <summary>
    /// An omitted role deserialises as "layout".
    /// </summary>
    public string Role { get; set; } = "layout";
    public string LockedById { get; set; } = string.Empty;
    public string? LockedByName { get; set; }
}

// One project's complete durable scene-planning graph, returned by both the
// read and successful-write endpoints so the entire product can replace its
// scene state after every commit.
public sealed class ProjectSceneWorkspace
{
    public string ProjectId { get; set; } = string.Empty;
    /// <summary>
    /// The order lists carry the sequence, and the dictionaries hold the items keyed by id. Keep
    /// both in step when adding or removing a group or scene.
    /// </summary>
    public List<string> GroupOrder { get; set; } = [];
    public Dictionary<string, SceneGroup> Groups { get; set; } = [];
    public List<string> SceneOrder { get; set; } = [];
    public Dictionary<string, ProjectScene> Scenes { get; set; } = [];
    /// <summary>
    /// Assets are stored once by id. Per-scene state and comments are keyed by scene id and list
    /// only those entries.
    /// </summary>
    public Dictionary<string, SceneAssetFile> AssetsById { get; set; } = [];
    public Dictionary<string, List<SceneAssetState>> AssetStatesBySceneId { get; set; } = [];
    public Dictionary<string, List<SceneBoardComment>> CommentsBySceneId { get; set; } = [];
    public List<SceneNote> Notes { get; set; } = [];
    /// <summary>
    /// Locks are part of the returned graph, so replacing the whole workspace after a commit also
    /// refreshes who holds each scene.
    /// </summary>
    public List<SceneBoardLock> Locks { get; set; } = [];
}
