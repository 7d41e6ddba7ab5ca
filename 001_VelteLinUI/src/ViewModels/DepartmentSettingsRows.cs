using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

/// <summary>A folder role or naming stage choice; a null Value is the "none" entry.</summary>
public sealed record FolderSettingOption(string? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A folder template node as a picker choice, labelled with its path from the root.
/// A null Id is the "none" / default entry.</summary>
public sealed record FolderNodeOption(string? Id, string Path)
{
    public override string ToString() => Path;
}

/// <summary>One user in the department member editor.</summary>
public sealed partial class DepartmentMemberToggle(string userId, string displayName, string email, bool isMember, bool isLead)
    : ObservableObject
{
    public string UserId { get; } = userId;
    public string DisplayName { get; } = displayName;
    public string Email { get; } = email;

    [ObservableProperty]
    private bool _isMember = isMember;

    [ObservableProperty]
    private bool _isLead = isLead;

    /// <summary>An empty filter matches everyone; otherwise the name or e-mail must contain it,
    /// ignoring case.</summary>
    public bool Matches(string filter) =>
        filter.Length == 0
        || DisplayName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
        || Email.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>A department file-naming rule (extensions + pattern).</summary>
public sealed class NamingRuleRow(AdminNamingRule rule)
{
    public string Id { get; } = rule.Id;
    public string Extensions { get; } = rule.Extensions;
    public string Pattern { get; } = rule.Pattern;
    public string? Description { get; } = rule.Description;
    public bool IsEnabled { get; } = rule.IsEnabled;
}

/// <summary>A nav item's department label: Label is the override being edited (empty = the
/// default label).</summary>
public sealed partial class NavLabelRow : ObservableObject
{
    public NavLabelRow(AdminNavLabel entry)
    {
        Id = entry.NavId;
        DefaultLabel = entry.DefaultLabel;
        _label = entry.Label ?? string.Empty;
    }

    public string Id { get; }
    public string DefaultLabel { get; private set; }

    [ObservableProperty]
    private string _label;

    public void Apply(AdminNavLabel updated)
    {
        if (!string.IsNullOrEmpty(updated.DefaultLabel))
            DefaultLabel = updated.DefaultLabel;
        Label = updated.Label ?? string.Empty;
    }
}

/// <summary>A folder node and the department roles that may write in it.</summary>
public sealed class FolderWriteRoleRow(AdminFolderWriteRoleItem item, IEnumerable<RoleSimple> roles)
{
    public string NodeId { get; } = item.NodeId;
    /// <summary>The folder's path in the layout, shown as the row's caption.</summary>
    public string Title { get; init; } = item.NodeId;

    public ObservableCollection<RoleControlOption> Roles { get; } =
        new(roles.Select(r => new RoleControlOption(r.Id, r.Name, item.RoleIds.Contains(r.Id))));

    public IEnumerable<string> SelectedRoleIds() => Roles.Where(r => r.IsSelected).Select(r => r.RoleId);
}

/// <summary>A section's archive destination, picked from the department's folder options.</summary>
public sealed partial class ArchiveMappingRow(AdminArchiveMappingItem item, IReadOnlyList<FolderNodeOption> folders)
    : ObservableObject
{
    public string SectionId { get; } = item.SectionId;
    /// <summary>The template section's name.</summary>
    public string Label { get; init; } = item.SectionId;
    public IReadOnlyList<FolderNodeOption> Folders { get; } = folders;

    /// <summary>Starts on the mapped folder, or on the "none" entry when it is unmapped or gone.</summary>
    [ObservableProperty]
    private FolderNodeOption? _selectedFolder =
        folders.FirstOrDefault(f => f.Id == item.FolderNodeId) ?? folders.FirstOrDefault(f => f.Id is null);
}
