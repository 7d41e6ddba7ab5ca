/*
 * A single navigation-tree node whose expansion state lives with its owner: the constructor reads
 * it through isExpanded, and every later change goes through SetExpanded, which updates the
 * observable flag and reports it back through setExpanded. Activate hands the node id to the
 * activate callback. The owner calls SyncActive on root nodes to mark the active node and expand
 * its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace VelteLin.UI.ViewModels;

/// <summary>Tek nav düğümü. Çocuk grubu kendi altında (Children).</summary>
public sealed partial class ShellNavItemViewModel : ViewModelBase
{
    public ShellNavItemViewModel(
        string id,
        string label,
        string icon,
        IReadOnlyList<ShellNavItemViewModel> children,
        Action<string> activate,
        Func<string, bool> isExpanded,
        Action<string, bool> setExpanded,
        bool isEnabled = true)
    {
        IsEnabled = isEnabled;
        Id = id;
        Label = label;
        Icon = icon;
        Children = new ObservableCollection<ShellNavItemViewModel>(children);
        _activate = activate;
        _setExpanded = setExpanded;
        // Leaf nodes count as expanded; because of the short-circuit, isExpanded is only asked
        // about nodes that have children.
        _isExpanded = Children.Count == 0 || isExpanded(id);
    }

    /// <summary>Nav düğüm kimliği.</summary>
    public string Id { get; }

    /// <summary>Pasif düğüm: görünür ama seçilemez.</summary>
    public bool IsEnabled { get; }

    public string Label { get; }
    public string Icon { get; }

    /// <summary>Icon (string) → MaterialIconKind enum'a eşleme; tek kaynak bu getter.
    /// Eşleşmeyen adlar için sabit bir yedek ikon.</summary>
    public MaterialIconKind IconKind =>
        Enum.TryParse<MaterialIconKind>(Icon, out var kind) ? kind : (MaterialIconKind)1780;

    public ObservableCollection<ShellNavItemViewModel> Children { get; }

    public bool HasChildren => Children.Count > 0;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isActive;

    [RelayCommand(CanExecute = nameof(IsEnabled))]
    private void Activate()
    {
        // Guards direct calls to Execute that skip the CanExecute check.
        if (!IsEnabled) return;
        // A collapsed parent is expanded and the change reported before the owner receives the
        // activation.
        if (HasChildren && !IsExpanded)
            SetExpanded(true);
        _activate(Id);
    }

    [RelayCommand]
    private void ToggleExpanded()
    {
        if (HasChildren)
            SetExpanded(!IsExpanded);
    }

    private void SetExpanded(bool expanded)
    {
        IsExpanded = expanded;
        _setExpanded(Id, expanded);
    }

    private readonly Action<string> _activate;
    private readonly Action<string, bool> _setExpanded;

    public void SyncActive(string? activeNavId)
    {
        IsActive = string.Equals(Id, activeNavId, StringComparison.Ordinal);
        var containsActiveChild = false;
        foreach (var child in Children)
        {
            child.SyncActive(activeNavId);
            // Each child is synced before its ContainsActive is read, so the value is current for
            // this pass.
            containsActiveChild |= child.ContainsActive;
        }

        ContainsActive = IsActive || containsActiveChild;
        // Only ever expands, never collapses. For example, if a grandchild is active, both its
        // parent and grandparent open, and each change is passed to the owner.
        if (containsActiveChild && !IsExpanded)
            SetExpanded(true);
    }

    /// <summary>Düğümün kendisi ya da altındaki bir düğüm aktif mi.</summary>
    public bool ContainsActive { get; private set; }
}
