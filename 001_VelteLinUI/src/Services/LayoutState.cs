using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core;

namespace VelteLin.UI.Services;

/// <summary>
/// The window's size class, updated from the window width. Phone below 720, tablet below 1100,
/// desktop from 1100; a width of 0 means not measured yet and reads as desktop.
/// </summary>
public sealed class LayoutState : ObservableObject
{
    public const double PhoneMaxWidth = 720;
    public const double TabletMaxWidth = 1100;

    private double _width;
    private LayoutMode _mode = LayoutMode.Desktop;

    public double Width => _width;
    public LayoutMode Mode => _mode;
    public bool IsPhone => _mode == LayoutMode.Phone;
    public bool IsTablet => _mode == LayoutMode.Tablet;
    public bool IsCompact => _mode == LayoutMode.Phone;
    public bool IsWide => _mode == LayoutMode.Desktop;

    public void UpdateWidth(double width)
    {
        if (width <= 0 || width == _width) return;
        _width = width;
        OnPropertyChanged(nameof(Width));
        var mode = width < PhoneMaxWidth ? LayoutMode.Phone
            : width < TabletMaxWidth ? LayoutMode.Tablet
            : LayoutMode.Desktop;
        if (mode == _mode) return;
        _mode = mode;
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(IsPhone));
        OnPropertyChanged(nameof(IsTablet));
        OnPropertyChanged(nameof(IsCompact));
        OnPropertyChanged(nameof(IsWide));
    }
}

public static class LayoutStateExtensions
{
    private static readonly LayoutState Unmeasured = new();

    /// <summary>The app's layout state; hosts without one (tests) get an unmeasured desktop state.</summary>
    public static LayoutState GetLayoutState(this AppServices services) =>
        services.LayoutState as LayoutState ?? Unmeasured;
}
