using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public partial class MainShellViewModel
{
    /// <summary>The admin panel is open to holders of the "admin:access" permission or the Admin role.</summary>
    public static bool HasAdminAccess(MeResponse? user) =>
        user is not null
        && (user.Permissions.Contains("admin:access", StringComparer.Ordinal)
            || user.Roles.Contains("Admin", StringComparer.Ordinal));
}
