/*
 * Maps colour keys to paired light and dark brush sets and picks one by working out whether the
 * app currently looks dark. Resolve consults IsDarkThemeActive unless the caller passes the theme,
 * so a token reflects the theme at call time and does not follow later changes. Task statuses and
 * "bg-" accent classes are first reduced to a key and then resolved the same way.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace VelteLin.UI.Services;

public readonly record struct SectionColorToken(
    string Value,
    IBrush SoftBackground,
    IBrush Border,
    IBrush Text,
    IBrush Chip,
    IBrush Bar);

/// <summary>
/// Correspondencia de paleta de colores entre el CMS 2.0 web (Tailwind) y escritorio.
/// </summary>
public static class SectionColorPalette
{
    /// <summary>
    /// An explicitly requested Dark or Light wins; otherwise the card background brush is measured,
    /// then the actual variant is checked, and the saved settings are the last resort, also used
    /// when no Application exists yet.
    /// </summary>
    public static bool IsDarkThemeActive()
    {
        var app = Application.Current;
        if (app is null)
            return IsDarkFromSettings();

        if (app.RequestedThemeVariant == ThemeVariant.Dark) return true;
        if (app.RequestedThemeVariant == ThemeVariant.Light) return false;

        // A card whose relative luminance is below 0.45 counts as dark: pure white gives 1.0 and
        // is light, pure black gives 0 and is dark.
        if (TryGetBrushColor("App.CardBackground", app, out var cardBg))
            return RelativeLuminance(cardBg) < 0.45;

        if (app.ActualThemeVariant == ThemeVariant.Dark || string.Equals(app.ActualThemeVariant.Key?.ToString(), "Dark", StringComparison.OrdinalIgnoreCase))
            return true;

        return IsDarkFromSettings();
    }

    private static bool IsDarkFromSettings()
    {
        try
        {
            // Any exception while reaching the settings is swallowed and treated as light.
            return string.Equals(App.Services?.AppSettings?.ThemeVariant, "Dark", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private readonly record struct LightDarkPair(SectionColorToken Light, SectionColorToken Dark);

    /// <summary>
    /// Keys match case-insensitively. Each entry gives soft background, border and text for light,
    /// then the same three for dark, then chip and bar brushes that both variants share.
    /// </summary>
    private static readonly Dictionary<string, LightDarkPair> Tokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["slate"] = Pair("slate", "#F1F5F9", "#E2E8F0", "#1E293B", "#1E293B", "#334155", "#CBD5E1", "#64748B", "#94A3B8"),
        ["stone"] = Pair("stone", "#F5F5F4", "#E7E5E4", "#292524", "#292524", "#44403C", "#D6D3D1", "#78716C", "#A8A29E"),
        ["zinc"] = Pair("zinc", "#F4F4F5", "#E4E4E7", "#27272A", "#27272A", "#3F3F46", "#D4D4D8", "#71717A", "#A1A1AA"),
        ["blue"] = Pair("blue", "#EFF6FF", "#BFDBFE", "#1E3A8A", "#172554", "#1E3A8A", "#BFDBFE", "#3B82F6", "#60A5FA"),
        ["sky"] = Pair("sky", "#F0F9FF", "#BAE6FD", "#0C4A6E", "#0C4A6E", "#075985", "#BAE6FD", "#0EA5E9", "#38BDF8"),
        ["amber"] = Pair("amber", "#FFFBEB", "#FDE68A", "#78350F", "#451A03", "#92400E", "#FDE68A", "#F59E0B", "#FBBF24"),
        ["yellow"] = Pair("yellow", "#FEFCE8", "#FEF08A", "#713F12", "#422006", "#A16207", "#FEF08A", "#EAB308", "#FACC15"),
        ["emerald"] = Pair("emerald", "#ECFDF5", "#A7F3D0", "#064E3B", "#022C22", "#065F46", "#A7F3D0", "#10B981", "#34D399"),
        ["green"] = Pair("green", "#F0FDF4", "#BBF7D0", "#14532D", "#052E16", "#166534", "#BBF7D0", "#22C55E", "#4ADE80"),
        ["lime"] = Pair("lime", "#F7FEE7", "#D9F99D", "#365314", "#1A2E05", "#3F6212", "#D9F99D", "#84CC16", "#A3E635"),
        ["rose"] = Pair("rose", "#FFF1F2", "#FECDD3", "#881337", "#4C0519", "#9F1239", "#FECDD3", "#F43F5E", "#FB7185"),
        ["pink"] = Pair("pink", "#FDF2F8", "#FBCFE8", "#831843", "#500724", "#9D174D", "#FBCFE8", "#EC4899", "#F472B6"),
        ["fuchsia"] = Pair("fuchsia", "#FDF4FF", "#F5D0FE", "#701A75", "#4A044E", "#86198F", "#F5D0FE", "#D946EF", "#E879F9"),
        ["purple"] = Pair("purple", "#FAF5FF", "#E9D5FF", "#581C87", "#3B0764", "#6B21A8", "#E9D5FF", "#A855F7", "#C084FC"),
        ["violet"] = Pair("violet", "#F5F3FF", "#DDD6FE", "#4C1D95", "#2E1065", "#5B21B6", "#DDD6FE", "#8B5CF6", "#A78BFA"),
        ["indigo"] = Pair("indigo", "#EEF2FF", "#C7D2FE", "#312E81", "#1E1B4B", "#3730A3", "#C7D2FE", "#6366F1", "#818CF8"),
        ["cyan"] = Pair("cyan", "#ECFEFF", "#A5F3FC", "#164E63", "#083344", "#155E75", "#A5F3FC", "#06B6D4", "#22D3EE"),
        ["orange"] = Pair("orange", "#FFF7ED", "#FED7AA", "#7C2D12", "#431407", "#9A3412", "#FED7AA", "#F97316", "#FB923C"),
        ["red"] = Pair("red", "#FEF2F2", "#FECACA", "#7F1D1D", "#450A0A", "#991B1B", "#FECACA", "#EF4444", "#F87171"),
        ["teal"] = Pair("teal", "#F0FDFA", "#99F6E4", "#134E4A", "#042F2E", "#115E59", "#99F6E4", "#14B8A6", "#2DD4BF"),
    };

    public static IReadOnlyList<string> ColorKeys { get; } = Tokens.Keys
        .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static SectionColorToken Resolve(string? color, bool? dark = null)
    {
        var isDark = dark ?? IsDarkThemeActive();
        // The key is trimmed before lookup, so " blue " resolves to blue; anything not in the
        // table, blank input included, gets slate in the chosen variant.
        if (!string.IsNullOrWhiteSpace(color) && Tokens.TryGetValue(color.Trim(), out var pair))
            return isDark ? pair.Dark : pair.Light;

        return isDark ? Tokens["slate"].Dark : Tokens["slate"].Light;
    }

    public static SectionColorToken ResolveTaskStatus(string? status, bool isDone = false, string todoId = "todo")
    {
        var value = isDone || string.Equals(status, "done", StringComparison.OrdinalIgnoreCase)
            ? "green"
            : string.IsNullOrWhiteSpace(status) || string.Equals(status, todoId, StringComparison.OrdinalIgnoreCase)
                ? "red"
                : "blue";

        // The theme is read once and passed to Resolve so the token and its replacement soft
        // background come from the same variant.
        var dark = IsDarkThemeActive();
        var token = Resolve(value, dark);
        var softBg = value switch
        {
            "red" when !dark => "#F7D8DA",
            "red" => "#442D32",
            "green" when !dark => "#D4ECDD",
            "green" => "#263F35",
            _ when !dark => "#D5E5F7",
            _ => "#293B52",
        };
        // Only the soft background is replaced; border, text, chip and bar stay those of the
        // palette colour.
        return token with { SoftBackground = Brush(softBg) };
    }

    public static SectionColorToken ResolveAccent(string? accent)
    {
        var parts = accent?.Split('-');
        // Only a first segment of exactly "bg", compared with case, is stripped: "bg-rose-500"
        // resolves rose, while "blue" and "text-blue" are passed whole, the latter ending as
        // slate.
        return Resolve(parts is { Length: >= 2 } && parts[0] == "bg" ? parts[1] : accent);
    }

    private static bool TryGetBrushColor(string key, Application app, out Color color)
    {
        color = default;
        try
        {
            // The actual variant is tried before the requested one; only solid colour brushes
            // count, and a lookup that throws is reported as not found.
            if (app.TryGetResource(key, app.ActualThemeVariant, out var resource) && resource is ISolidColorBrush solid)
            {
                color = solid.Color;
                return true;
            }
            if (app.TryGetResource(key, app.RequestedThemeVariant, out resource) && resource is ISolidColorBrush solid2)
            {
                color = solid2.Color;
                return true;
            }
        }
        catch { }
        return false;
    }

    private static double RelativeLuminance(Color c)
    {
        // Standard sRGB linearisation of one 0–255 channel, weighted below with the Rec. 709
        // coefficients to give a luminance from 0 to 1.
        static double Channel(byte v)
        {
            var cs = v / 255d;
            return cs <= 0.03928 ? cs / 12.92 : Math.Pow((cs + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static LightDarkPair Pair(string value, string lightSoft, string lightBorder, string lightText, string darkSoft, string darkBorder, string darkText, string chip, string bar)
        => new(Token(value, lightSoft, lightBorder, lightText, chip, bar), Token(value, darkSoft, darkBorder, darkText, chip, bar));

    private static SectionColorToken Token(string value, string soft, string border, string text, string chip, string bar)
        => new(value, Brush(soft), Brush(border), Brush(text), Brush(chip), Brush(bar));

    /// <summary>
    /// Color.Parse throws on malformed hex, so a bad table entry fails as soon as the class is
    /// first used.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
