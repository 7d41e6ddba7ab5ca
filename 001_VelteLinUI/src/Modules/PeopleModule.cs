/*
 * Builds a people rail on Attach and offers it as right-rail chrome until Detach drops it; Chrome
 * is empty while no rail exists.
 */
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

/// <summary>The people rail shown in the right-hand chrome.</summary>
public sealed class PeopleModule : ShellModule
{
    private PeopleRailViewModel? _rail;

    public override string Key => "people";

    public override IReadOnlyList<ShellChrome> Chrome => _rail is null
        ? []
        : [new(ChromeSlot.RightRail, _rail)];

    public override void Attach(IShellHost host)
    {
        _rail = new PeopleRailViewModel(host);
    }

    public override void Detach()
    {
        // The null check lets Detach run safely before any Attach.
        _rail?.DisposeSidebarPeople();
        _rail = null;
    }
}
