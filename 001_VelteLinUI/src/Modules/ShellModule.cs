/*
 * Base for shell modules. Only Key must be supplied; every other member defaults to contributing
 * nothing, so a module overrides just the parts it serves.
 */
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

public abstract class ShellModule : IShellModule
{
    public abstract string Key { get; }
    public virtual IReadOnlyList<string> FeatureKeys => [];
    public virtual IReadOnlyList<ShellNavItem> NavItems => [];
    public virtual IReadOnlyList<ShellChrome> Chrome => [];

    public virtual void Attach(IShellHost host)
    {
    }

    public virtual void Detach()
    {
    }

    public virtual ViewModelBase? CreatePage(string navId) => null;

    public virtual string? NavIdFor(ViewModelBase page) => null;
}
