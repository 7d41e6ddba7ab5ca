/*
 * Search result shape: the query echoed back, a total count, and hits that name an entity by type
 * and id along with optional context ids.
 */
namespace VelteLin.Core.Models;

public sealed class SearchResponse
{
    public string Q { get; set; } = string.Empty;
    /// <summary>
    /// Total is a separate value, so nothing here ties it to the number of items in Hits.
    /// </summary>
    public int Total { get; set; }
    public List<SearchHit> Hits { get; set; } = [];
}

public sealed class SearchHit
{
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Snippet { get; set; }
    public string? ChannelId { get; set; }
    public string? ProjectId { get; set; }
    public string? FolderId { get; set; }
    public string? FolderType { get; set; }
    public string? SenderId { get; set; }
    public string? RecipientId { get; set; }
    /// <summary>
    /// UpdatedAt is kept as a raw string, not parsed into a date type.
    /// </summary>
    public string? UpdatedAt { get; set; }
}
