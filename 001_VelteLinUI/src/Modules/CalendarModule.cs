/*
 * Supplies the calendar page under the "workspace.calendar" feature key. It adds no nav entry, so
 * the page is reached only through the "calendar" nav id. Each page hands back a snapshot, which
 * is stored and passed to the next page built, so a rebuilt page can start from the last state.
 * Detach drops the snapshot.
 */
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

public sealed class CalendarModule : ShellModule
{
    private IShellHost? _host;

    private CalendarPageSnapshot? _snapshot;

    public override string Key => "calendar";

    public override IReadOnlyList<string> FeatureKeys => ["workspace.calendar"];

    public override IReadOnlyList<ShellNavItem> NavItems => [];

    public override void Attach(IShellHost host) => _host = host;

    public override void Detach()
    {
        _host = null;
        _snapshot = null;
    }

    public override ViewModelBase? CreatePage(string navId)
    {
        if (navId != "calendar") return null;

        var host = _host ?? throw new InvalidOperationException("CalendarModule is not attached.");
        return new CalendarViewModel(
            host.Services,
            (projectId, projectName) => host.Dispatch("task.open", new OpenTaskBoardIntent(projectId, projectName)),
            _snapshot,
            snapshot => _snapshot = snapshot);
    }

    public override string? NavIdFor(ViewModelBase page) =>
        page is CalendarViewModel ? "calendar" : null;
}
