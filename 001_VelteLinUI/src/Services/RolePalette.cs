/*
 * Turns a role's stored name, colour key and icon name into a RoleAppearance whose brushes come
 * from SectionColorPalette, and lists the colour keys and icon kinds a role may choose from. The
 * light or dark variant of those brushes is fixed when Resolve is called.
 */
using Avalonia;
using Avalonia.Media;
using Material.Icons;
using VelteLin.Core.Models;

namespace VelteLin.UI.Services;

public static partial class RolePalette
{
    public static IReadOnlyList<string> ColorKeys => SectionColorPalette.ColorKeys;

    /// <summary>
    /// Built once: Distinct collapses enum members sharing one underlying value, only kinds with
    /// non-empty path data are kept, and the result is sorted by name ignoring case.
    /// </summary>
    public static IReadOnlyList<MaterialIconKind> IconChoices { get; } = Enum.GetValues<MaterialIconKind>()
        .Distinct()
        .Where(IsChoosableIcon)
        .OrderBy(kind => kind.ToString(), StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// A kind is offered when the icon set has a drawable path for it.
    /// </summary>
    private static bool IsChoosableIcon(MaterialIconKind kind) =>
        !string.IsNullOrEmpty(MaterialIconDataProvider.GetData(kind));

    public static MaterialIconKind? ParseIcon(string? icon)
    {
        if (string.IsNullOrWhiteSpace(icon))
            return null;

        // Matching ignores case, and an unrecognised name gives null instead of an error, so the
        // role is simply shown without an icon.
        return Enum.TryParse<MaterialIconKind>(icon, ignoreCase: true, out var parsed)
            ? parsed
            : null;
    }

    public static RoleAppearance? Resolve(string? roleName, string? colorKey, string? icon)
    {
        // A blank role name yields no appearance whatever the colour and icon; an unknown or blank
        // colour key falls back to slate, so ColorKey then holds "slate" and the name is drawn
        // with the slate bar brush.
        if (string.IsNullOrWhiteSpace(roleName))
            return null;

        var token = SectionColorPalette.Resolve(colorKey);
        return new RoleAppearance(
            roleName,
            token.Value,
            ParseIcon(icon),
            token.Bar,
            token.SoftBackground,
            token.Border);
    }

    public static RoleAppearance? Resolve(UserSummary user)
    {
        return Resolve(user.RoleName, user.RoleColor, user.RoleIcon);
    }

    public static IBrush NameBrushOrDefault(RoleAppearance? role)
    {
        if (role is not null)
            return role.NameBrush;

        // Fallback: pick high-contrast for the active theme
        if (Application.Current?.TryGetResource("App.TextPrimary", Application.Current.ActualThemeVariant, out var resource) == true
            && resource is IBrush primary)
            return primary;

        return SectionColorPalette.IsDarkThemeActive() ? Brushes.White : Brushes.Black;
    }
}

public sealed record RoleAppearance(
    string Name,
    string ColorKey,
    MaterialIconKind? IconKind,
    IBrush NameBrush,
    IBrush? ChipBackground,
    IBrush? ChipBorder)
{
    public bool HasIcon => IconKind is not null;
}
