/*
 * Models one row of a settings navigation list: a header, a row tied to a settings section, or a
 * row tied to an action. Every value is fixed at construction except the observable selection
 * flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SettingsNavItem : ObservableObject
{
    /// <summary>
    /// Header rows leave Section and Action null and IconKind at its default.
    /// </summary>
    public SettingsNavItem(string headerLabel, bool isHeader)
    {
        IsHeader = isHeader;
        Label = headerLabel;
    }

    public SettingsNavItem(SettingsSection section, string label, MaterialIconKind iconKind)
    {
        Section = section;
        Label = label;
        IconKind = iconKind;
    }

    public SettingsNavItem(SettingsNavAction action, string label, MaterialIconKind iconKind)
    {
        Action = action;
        Label = label;
        IconKind = iconKind;
    }

    public bool IsHeader { get; }
    public SettingsSection? Section { get; }
    public SettingsNavAction? Action { get; }
    public string Label { get; }
    public MaterialIconKind IconKind { get; }

    [ObservableProperty] private bool _isSelected;
}
