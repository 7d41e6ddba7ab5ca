/*
 * Builds the settings page for the sidebar "settings" entry through CreatePage, and for the
 * "profile.open" intent opened on the profile section. Both paths go through Page, which needs the
 * host kept by Attach and throws once Detach clears it. The page's profile-change and logout
 * callbacks become shell intents.
 */
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

/// <summary>
/// The settings page. Its profile-changed and logout handlers dispatch shell intents.
/// </summary>
public sealed class SettingsModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "settings";

    public override IReadOnlyList<ShellNavItem> NavItems =>
        [new("settings", "Settings", "CogOutline", SortOrder: 90)];

    public override void Attach(IShellHost host)
    {
        _host = host;
        // The intent's argument is ignored, so every dispatch opens the profile section.
        host.OnIntent("profile.open", arg =>
            _ = host.NavigateAsync(() => Page(SettingsSection.Profile)));
    }

    public override void Detach() => _host = null;

    public override ViewModelBase? CreatePage(string navId) => navId == "settings" ? Page() : null;

    public override string? NavIdFor(ViewModelBase page) => page is SettingsViewModel ? "settings" : null;

    private SettingsViewModel Page(SettingsSection? section = null)
    {
        var host = _host ?? throw new InvalidOperationException("SettingsModule is not attached.");
        return new SettingsViewModel(
            host.Services,
            onProfileChanged: () => host.Dispatch("profile.changed", null),
            onLogout: () => host.Dispatch("session.logout", null),
            initialSection: section);
    }
}
