using System.Collections.Generic;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

/// <summary>Fixed slots a <see cref="ShellChrome"/> entry is placed into. Modules never name
/// a panel — the slot is the whole contract.</summary>
public enum ChromeSlot
{
    /// <summary>The column filler under the nav list — the FileExplorer tree lives here.</summary>
    LeftFill,
    /// <summary>Inside the left nav ScrollViewer, below the module nav items (grouped nav, filters).</summary>
    NavList,
    /// <summary>The shared right rail below the host's minimap (Minimap-style panels).</summary>
    RightRail,
    /// <summary>A docked panel under the whole shell row (VideoPanel/BoardBottomPanel seam).</summary>
    BottomDock,
    /// <summary>A floating layer above the shell (issue composer, meeting end dialog).</summary>
    Overlay,
}

/// <summary>Contract for a self-contained UI module (Chat/Meeting/Home…): owns its page chain,
/// nav items, feature mirrors and chrome, mounts into the shell's ModuleHost, and talks to the rest
/// of the app only through <see cref="IShellHost"/> intents.</summary>
public interface IShellModule
{
    /// <summary>Stable key, e.g. "chat"; diagnostics and module-local nav routing key off it.</summary>
    string Key { get; }

    /// <summary>Feature keys (ShellFeature enum names, e.g. "Chat", "Files") this module owns —
    /// the host mirrors each <c>Feature.&lt;Key&gt;</c> intent into its hierarchical FeatureFlags.</summary>
    IReadOnlyList<string> FeatureKeys { get; }

    /// <summary>Nav entries this module contributes to the left nav (NavId = <c>{Key}:{id}</c>).</summary>
    IReadOnlyList<ShellNavItem> NavItems { get; }

    /// <summary>Chrome pieces, fixed at Build time, hung on host slots/zones while mounted.</summary>
    IReadOnlyList<ShellChrome> Chrome { get; }

    /// <summary>Subscribes intent handlers + caches the host; called by
    /// <see cref="ModuleCatalog.AttachAll"/> inside host construction (before any Present, so a
    /// login-restored page can already be dispatched back to its module).</summary>
    void Attach(IShellHost host);

    /// <summary>Releases the host/debris references on teardown and unsubscribes intents —
    /// the counterpart for contexts that DispatchIntent through a no-longer-current host.</summary>
    void Detach();

    /// <summary>Creates the module's page for a page <see cref="ShellIntents.PageOpen"/> intent navId
    /// (NavId is the bare page id, no module prefix). May chain into sibling pages.</summary>
    ViewModelBase CreatePage(string navId);

    /// <summary>The intent navId a module page maps back to (reverse of <see cref="CreatePage"/>),
    /// used by ResolvePage/Continue to carry a background transfer's page through login. Null for
    /// pages that are not module-backed.</summary>
    string? NavIdFor(ViewModelBase page);
}
