using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

/// <summary>
/// The search overlay. Owns <see cref="SearchPaletteViewModel"/>; shortcuts and in-app commands dispatch
/// the "search.open" intent to open it.
/// </summary>
public sealed class SearchModule : ShellModule
{
    private SearchPaletteViewModel? _palette;

    public override string Key => "search";

    public override IReadOnlyList<ShellChrome> Chrome => _palette is null
        ? []
        : [new(ChromeSlot.Overlay, _palette)];

    public override void Attach(IShellHost host)
    {
        // The search.open handler reads the field when it runs, so after Detach a dispatch hits a
        // null palette.
        _palette = new SearchPaletteViewModel(host);
        host.OnIntent("search.open", _ => _palette.OpenSearchCommand.Execute(null));
    }

    public override void Detach() => _palette = null;
}
