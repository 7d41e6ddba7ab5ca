/*
 * Dedupes users by UserId, exposes the first three for avatars with a "+N" count for the rest, and
 * joins all display names.
 */
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Components;

public sealed class UserAvatarGroupViewModel
{
    public UserAvatarGroupViewModel(IEnumerable<DirectoryUserViewModel> users)
    {
        Users = users.DistinctBy(u => u.UserId).ToArray();
    }
    public IReadOnlyList<DirectoryUserViewModel> Users { get; }
    public IEnumerable<DirectoryUserViewModel> VisibleUsers => Users.Take(3);
    public bool HasUsers => Users.Count > 0;
    public bool HasOverflow => Users.Count > 3;
    /// <summary>
    /// Five users give "+2"; the label only makes sense when HasOverflow is true.
    /// </summary>
    public string OverflowLabel => $"+{Users.Count - 3}";
    public string Names => string.Join(", ", Users.Select(u => u.DisplayName));
}
