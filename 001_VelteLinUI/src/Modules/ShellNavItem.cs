namespace VelteLin.UI.Modules;

/// <summary>A sidebar entry contributed by a module.</summary>
/// <param name="Id">Navigation id; mapped by <see cref="ShellModule.CreatePage"/> / <see cref="ShellModule.NavIdFor"/>.</param>
/// <param name="Label">Sidebar label.</param>
/// <param name="Icon">Material icon kind name.</param>
/// <param name="FeatureKey">If set, the entry is shown only while this shell feature is active.</param>
/// <param name="SortOrder">Ordering within the sidebar.</param>
public sealed record ShellNavItem(
    string Id,
    string Label,
    string Icon,
    string? FeatureKey = null,
    int SortOrder = 0)
{
    /// <summary>Optional one-deep sub-items rendered nested under this entry.</summary>
    public IReadOnlyList<ShellNavItem> Children { get; init; } = [];

    public bool DisableWhenEmpty { get; init; }
}
