/*
 * Holds one user's shared canvas cursor: bindable position, visibility and label, plus a colour
 * fixed by the user id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace VelteLin.UI.ViewModels.Pages;
public partial class SceneCursorViewModel(string userId) : ObservableObject
{
    private static readonly string[] Palette = ["#7C3AED", "#008B8B", "#2563EB", "#BE185D", "#B45309"];
    public string UserId { get; } = userId;
    public string? GroupId { get; set; }
    public bool Active { get; set; }
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _label = "";
    /// <summary>
    /// Hashes the id as hash*31 + char over its characters, then takes it modulo the palette size,
    /// so an id always gets the same colour; id "a" gives 97, so Palette[2].
    /// </summary>
    public string Color => Palette[UserId.Aggregate(0u, (hash, c) => (hash * 31) + c) % Palette.Length];
}
