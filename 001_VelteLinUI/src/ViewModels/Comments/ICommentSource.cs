/*
 * Defines a comment store: Load reads synchronously, while add, delete and reaction toggle run
 * asynchronously, with add and toggle returning the resulting comment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Comments;

public interface ICommentSource
{
    IReadOnlyList<SceneBoardComment> Load();
    Task<SceneBoardComment> AddAsync(string content, IReadOnlyList<string> mentionedUserIds);
    Task DeleteAsync(string commentId);
    Task<SceneBoardComment> ToggleReactionAsync(string commentId, string emoji);
}
