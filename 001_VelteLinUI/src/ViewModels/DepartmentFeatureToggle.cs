using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

/// <summary>One module's (or parent feature's) rows in the department feature tree.</summary>
public sealed class DepartmentFeatureGroup(string moduleKey, string label)
{
    public string ModuleKey { get; } = moduleKey;
    public string Label { get; } = label;
    public ObservableCollection<DepartmentFeatureToggle> Rows { get; } = [];
}

/// <summary>
/// One feature's switch. Core-module features are always on for a department, so they are not
/// sent with the enabled extras.
/// </summary>
public sealed partial class DepartmentFeatureToggle(DepartmentFeatureDef definition, bool isEnabled, int depth,
    string moduleNote) : ObservableObject
{
    public string Key { get; } = definition.Key;
    public string Label { get; } = definition.Label;
    public int Depth { get; } = depth;
    /// <summary>Names the feature's own module when it sits in another module's group; else empty.</summary>
    public string ModuleNote { get; } = moduleNote;
    public IReadOnlyList<string> Requires { get; } = definition.Requires;
    public bool IsCore { get; } = definition.ModuleKey == "core";

    [ObservableProperty]
    private bool _isEnabled = isEnabled;

    /// <summary>False while a feature it requires is off.</summary>
    [ObservableProperty]
    private bool _isAvailable = true;
}
