/*
 * Describes one admin sidebar entry (its section, label and icon) with a selectable state and an
 * optional group heading derived from the section. The AdminViewModel part adds two fixed
 * key-to-label tables.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminSectionItem : ObservableObject
{
    public AdminSectionItem(AdminSection section, string label, MaterialIconKind iconKind)
    {
        Section = section;
        Label = label;
        IconKind = iconKind;
    }

    /// <summary>
    /// Only Overview, Workers and Notifications map to a heading. Every other section gets an empty
    /// string, so HasGroupLabel is false for it.
    /// </summary>
    public string GroupLabel => Section switch
    {
        AdminSection.Overview      => "GENEL",
        AdminSection.Workers       => "SİSTEM",
        AdminSection.Notifications => "YÖNETİM",
        _ => string.Empty,
    };

    public bool HasGroupLabel => GroupLabel.Length > 0;

    public AdminSection Section { get; }
    public string Label { get; }
    public MaterialIconKind IconKind { get; }

    /// <summary>
    /// The toolkit generates an IsSelected property from this field, and setting it raises change
    /// notification.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

public partial class AdminViewModel : ViewModelBase
{
    /// <summary>
    /// The keys "files" and "calendar" also appear in ProjectViewOptions, so the two tables are
    /// separate key sets.
    /// </summary>
    private static readonly (string Key, string Label)[] SidebarNavOptions =
    [
        ("home", "Home"),
        ("planner", "Planner"),
        ("episodes", "Episodes"),
        ("files", "Files"),
        ("calendar", "Calendar"),
        ("admin", "Admin"),
    ];

    private static readonly (string Key, string Label)[] ProjectViewOptions =
    [
        ("list", "List"),
        ("board", "Board"),
        ("timeline", "Timeline"),
        ("calendar", "Calendar"),
        ("dashboard", "Dashboard"),
        ("messages", "Messages"),
        ("files", "Files"),
        ("content", "Content"),
        ("revision", "Revision"),
        ("settings", "Settings"),
    ];
}
