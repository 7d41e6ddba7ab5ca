/*
 * Plugs an admin page into the shell through one nav entry, the "admin" nav id and the
 * "admin.open" intent. The page is built only when the current user passes
 * MainShellViewModel.HasAdminAccess. Attach must run before any page is built, because every path
 * goes through Host(), which throws while the module is detached.
 */
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

public sealed class AdminModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "admin";

    public override IReadOnlyList<ShellNavItem> NavItems =>
    [
        new("admin", "Admin", "ShieldAccountOutline", SortOrder: 80)
    ];

    public override void Attach(IShellHost host)
    {
        _host = host;
        host.OnIntent("admin.open", arg => Open(arg as AdminSection?));
    }

    public override void Detach() => _host = null;

    public override ViewModelBase? CreatePage(string navId) =>
        navId == "admin" ? Panel() : null;

    public override string? NavIdFor(ViewModelBase page) =>
        page is AdminViewModel ? "admin" : null;

    private void Open(AdminSection? section) => Host().NavigateAsync(() => Panel(section));

    /// <summary>
    /// When access is refused, this shows a toast and returns null. The factory overload of
    /// NavigateAsync then completes without navigating.
    /// </summary>
    private AdminViewModel? Panel(AdminSection? section = null)
    {
        var host = Host();
        if (!MainShellViewModel.HasAdminAccess(host.Services.AuthService.CurrentUser))
        {
            host.ShowToast("Admin access required.");
            return null;
        }

        return new AdminViewModel(
            host.Services,
            section,
            department => host.Dispatch("department.settings.open", department));
    }

    private IShellHost Host() => _host ?? throw new InvalidOperationException("AdminModule is not attached.");
}
