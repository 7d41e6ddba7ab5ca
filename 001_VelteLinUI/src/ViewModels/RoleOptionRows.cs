using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

/// <summary>Role-identity color choice — the stored key and its display swatch.</summary>
public sealed record RoleColorOption(string Key, IBrush Swatch)
{
    /// <summary>
    /// ToString returns the key, so text-based display or matching of the option sees the stored
    /// key.
    /// </summary>
    public override string ToString() => Key;
}

/// <summary>Role-identity icon choice. The null-Kind entry is the explicit "none" option.</summary>
public sealed record RoleIconOption(MaterialIconKind? Kind, string Label)
{
    /// <summary>Icon for display purposes only; falls back to a default icon when Kind is null.</summary>
    public MaterialIconKind DisplayKind => Kind ?? MaterialIconKind.Layers;

    public override string ToString() => Label;
}

public partial class RolePermissionRow : ObservableObject
{
    // Saved value that IsDirty and Revert compare Effect against.
    private bool? _original;

    [ObservableProperty]
    private bool? _effect;

    public RolePermissionRow(AdminPermission permission, bool? effect, bool isLocked)
    {
        Key = permission.Key;
        Label = string.IsNullOrWhiteSpace(permission.Label) ? permission.Key : permission.Label;
        Description = permission.Description;
        IsLocked = isLocked;
        // The starting value is kept separately so IsDirty and Revert can compare against it after
        // edits.
        _original = effect;
        Effect = effect;
    }

    public string Key { get; }
    public string Label { get; }
    public string Description { get; }
    public bool IsLocked { get; }

    /// <summary>Locked rows refuse input.</summary>
    public bool IsEditable => !IsLocked;

    /// <summary>
    /// Null counts as its own state, so null to false or true to null both make the row dirty.
    /// </summary>
    public bool IsDirty => Effect != _original;

    public void Revert() => Effect = _original;

    /// <summary>
    /// IsDirty is computed, so it is raised here whenever Effect changes; Revert therefore clears
    /// the dirty state too.
    /// </summary>
    partial void OnEffectChanged(bool? value) => OnPropertyChanged(nameof(IsDirty));
}

/// <summary>One assignable role in the role picker. IsDirty compares the current selection
/// against the initial one.</summary>
public partial class RoleControlOption : ObservableObject
{
    /// <summary>
    /// Fixed at construction, so IsDirty always measures against the selection the row was created
    /// with.
    /// </summary>
    private readonly bool _original;

    public RoleControlOption(string roleId, string name, bool isSelected)
    {
        RoleId = roleId;
        Name = name;
        _original = isSelected;
        IsSelected = isSelected;
    }

    public string RoleId { get; }
    public string Name { get; }

    /// <summary>
    /// Unlike RolePermissionRow, this raises no notification when IsSelected changes, so bindings
    /// to IsDirty do not update.
    /// </summary>
    public bool IsDirty => IsSelected != _original;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One template task choice in a permission's task picker.</summary>
public sealed partial class StopTemplateTaskOption : ObservableObject
{
    public StopTemplateTaskOption(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public string Id { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;
}
