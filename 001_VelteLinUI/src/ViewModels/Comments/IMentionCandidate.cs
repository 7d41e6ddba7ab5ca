namespace VelteLin.UI.ViewModels.Comments;

/// <summary>Shared mention source shape for a future task/board/channel comment consumer; no issue framework.</summary>
public interface IMentionCandidate
{
    /// <summary>
    /// Mention ids go into AddAsync's mentionedUserIds list.
    /// </summary>
    string UserId { get; }
    string DisplayName { get; }
}
