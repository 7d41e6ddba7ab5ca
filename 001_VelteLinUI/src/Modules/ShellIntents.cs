/*
 * Holds the string keys for intents that modules exchange through the shell host, kept as
 * compile-time constants so every sender and handler matches on one shared spelling instead of
 * retyping literals.
 */
namespace VelteLin.UI.Modules;

/// <summary>The intents cross-module callers use (Table: app-modularization.md, P-5). Payload
/// types are documented in <see cref="VelteLin.UI.ViewModels.IShellHost"/>'s xmldoc.</summary>
public static class ShellIntents
{
    public const string MeetingOpen = "meeting.open";
    public const string ChannelOpen = "channel.open";
    public const string ChannelStreamOpen = "channel.stream.open";
    public const string DmOpen = "dm.open";
    public const string FileOpen = "file.open";
    /// <summary>
    /// Match on this constant rather than its name, since its value is "video.review" with no
    /// ".open" suffix.
    /// </summary>
    public const string VideoReviewOpen = "video.review";
    public const string ShareOpen = "share.open";
    public const string TaskOpen = "task.open";
    public const string SearchOpen = "search.open";
    public const string PageOpen = "page.open";
    public const string AdminOpen = "admin.open";
    public const string ProfileOpen = "profile.open";
    public const string ProfileChanged = "profile.changed";
    public const string SessionLogout = "session.logout";
    public const string DepartmentSettingsOpen = "department.settings.open";
}
