using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

/// <summary>
/// Both the nav entry and the intent check the "meetings" feature.
/// </summary>
public sealed class MeetingsModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "meetings";
    public override IReadOnlyList<string> FeatureKeys => ["meetings"];
    public override IReadOnlyList<ShellNavItem> NavItems =>
    [
        new("meetings", "Toplantılar", "ChatOutline", "meetings", Order: 65)
    ];

    public override void Attach(IShellHost host)
    {
        _host = host;
        host.OnIntent("meeting.open", arg =>
        {
            // The feature is checked when the intent runs, so the intent does nothing if the
            // feature is missing.
            if (!host.HasFeature("meetings")) return;
            host.NavigateAsync(new MeetingsViewModel(
                host.Services,
                openFile: id => host.Dispatch("file.open", id),
                initialize: true,
                initialMeetingId: arg as string));
        });
    }

    public override void Detach() => _host = null;

    public override ViewModelBase? CreatePage(string navId)
    {
        if (navId == "meetings" && _host is { } host && host.HasFeature("meetings"))
            return new MeetingsViewModel(
                host.Services,
                openFile: id => host.Dispatch("file.open", id),
                initialize: true);

        return null;
    }

    public override string? NavIdFor(ViewModelBase page) =>
        page is MeetingsViewModel ? "meetings" : null;
}
