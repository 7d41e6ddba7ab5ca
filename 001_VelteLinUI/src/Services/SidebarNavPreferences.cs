/*
 * Decides which sidebar entries are shown, limiting a configurable set of admin-only ids to
 * admins.
 */
namespace VelteLin.UI.Services;

public static class SidebarNavPreferences
{
    public static readonly string[] KnownNavIds =
    [
        "home",
        "planner",
        "episodes",
        "files",
        "calendar",
        "admin",
        "admin_notes",
    ];

    public static readonly string[] DefaultAdminOnlyNavIds = ["admin", "admin_notes"];

    /// <summary>
    /// Keeps known ids in first-seen order and drops unknown ids and duplicates; null or an
    /// all-invalid list falls back to the defaults, e.g. ["files","files","x"] gives ["files"], and
    /// ["x"] gives ["admin","admin_notes"].
    /// </summary>
    public static IReadOnlyList<string> NormalizeAdminOnlyNavIds(IEnumerable<string>? value)
    {
        if (value is null)
        {
            return DefaultAdminOnlyNavIds;
        }

        var known = new HashSet<string>(KnownNavIds, StringComparer.Ordinal);
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in value)
        {
            if (!known.Contains(id) || !seen.Add(id))
            {
                continue;
            }

            normalized.Add(id);
        }

        return normalized.Count > 0 ? normalized : DefaultAdminOnlyNavIds;
    }

    public static bool IsNavVisible(string navId, bool isAdmin, IEnumerable<string> adminOnlyNavIds)
    {
        // Admins see every id, and others see any id outside the normalized set, so a nav id not
        // in KnownNavIds is visible to non-admins.
        var adminOnly = new HashSet<string>(NormalizeAdminOnlyNavIds(adminOnlyNavIds), StringComparer.Ordinal);
        return isAdmin || !adminOnly.Contains(navId);
    }
}
