/*
 * Copies one search result into read-only properties for display and adds a short label for its
 * entity type.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public sealed class SearchHitItemViewModel
{
    public SearchHitItemViewModel(SearchHit hit)
    {
        EntityType = hit.EntityType;
        EntityId = hit.EntityId;
        // A hit without a title shows its entity type instead.
        Title = hit.Title ?? hit.EntityType;
        Snippet = hit.Snippet;
        ChannelId = hit.ChannelId;
        ProjectId = hit.ProjectId;
        SenderId = hit.SenderId;
        RecipientId = hit.RecipientId;
        // For example, "dm_message" becomes "DM", while any type not listed here is shown
        // unchanged.
        TypeLabel = hit.EntityType switch
        {
            "message" => "Channel",
            "dm_message" => "DM",
            "file" => "File",
            "user" => "User",
            "task" => "Task",
            _ => hit.EntityType
        };
    }

    public string EntityType { get; }

    public string EntityId { get; }

    public string Title { get; }

    public string Snippet { get; }

    public string? ChannelId { get; }

    public string? ProjectId { get; }

    public string? SenderId { get; }

    public string? RecipientId { get; }

    public string TypeLabel { get; }
}
