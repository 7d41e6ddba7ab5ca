/*
 * Builds the shell's module list, attaches the modules whose feature keys the host supports, and
 * prunes, sorts and flattens trees of navigation items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

public static class ShellModuleCatalog
{
    /// <summary>
    /// Each read calls CreateModules, so it returns new instances rather than a cached list.
    /// </summary>
    public static IReadOnlyList<IShellModule> Modules => CreateModules();

    public static IReadOnlyList<IShellModule> CreateModules() =>
    [
        new ChatModule(),
        new DashboardModule(),
        new FilesModule(),
        new ProjectsModule(),
        new CalendarModule(),
        new MeetingsModule(),
        new ManagementModule(),
        new AdminModule(),
        new SettingsModule(),
        new PeopleModule(),
        new NotificationsModule(),
        new SearchModule(),
    ];

    public static void AttachAvailable(
        IEnumerable<IShellModule> modules,
        ICollection<IShellModule> attached,
        IShellHost host)
    {
        foreach (var module in modules)
        {
            // A module with no feature keys passes, because All is true on an empty sequence.
            if (attached.Contains(module) || !module.FeatureKeys.All(host.HasFeature))
                continue;
            // Attach runs before Add, so a module whose Attach throws is not recorded and a later
            // call tries it again.
            module.Attach(host);
            attached.Add(module);
        }
    }
}

public static class ShellNavTree
{
    public static IReadOnlyList<ShellNavItem> Visible(
        IEnumerable<ShellNavItem> items,
        Func<ShellNavItem, bool> keep)
    {
        var result = new List<ShellNavItem>();
        // A rejected parent drops its whole subtree. OrderBy is stable, so items with equal
        // SortOrder keep their input order.
        result.AddRange(
            items.Where(keep)
                .OrderBy(item => item.SortOrder)
                .Select(item => item.Children.Count == 0
                    ? item
                    : item with { Children = Visible(item.Children, keep) }));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Yields ids depth-first, each parent before its children.
    /// </summary>
    public static IEnumerable<string> Ids(IEnumerable<ShellNavItem> items)
    {
        foreach (var item in items)
        {
            yield return item.Id;
            foreach (var id in Ids(item.Children))
                yield return id;
        }
    }
}
