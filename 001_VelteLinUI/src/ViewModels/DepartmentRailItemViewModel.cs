using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using System.Windows.Input;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// One row in the left department rail on Workspace chat views.
///
/// Renders as a circular chip whose fill, ring, and icon come from the
/// department's `color` string via <see cref="SectionColorPalette"/>.
/// The activation command is supplied by the parent view-model.
/// </summary>
public sealed partial class DepartmentRailItemViewModel : ObservableObject
{
    private static readonly char[] NameSeparators = [' ', '-', '_', '/', '.', '&'];

    private readonly SectionColorToken _token;
    private readonly MaterialIconKind? _icon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogoImage))]
    [NotifyPropertyChangedFor(nameof(ShowMaterialIcon))]
    [NotifyPropertyChangedFor(nameof(ShowInitials))]
    private Bitmap? _logoImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RingBrush))]
    [NotifyPropertyChangedFor(nameof(FillBrush))]
    private bool _isActive;

    /// <summary>
    /// Name falls back to Code when blank, so both Initials and Matches must apply the same
    /// fallback.
    /// </summary>
    public DepartmentRailItemViewModel(Department department, ICommand activate)
    {
        Id = department.Id;
        Code = department.Code ?? string.Empty;
        Name = string.IsNullOrWhiteSpace(department.Name) ? Code : department.Name;
        Initials = BuildInitials(Name, Code);
        ColorKey = department.Color ?? string.Empty;
        IconName = department.Icon;
        LogoUrl = department.LogoUrl;
        _token = SectionColorPalette.Resolve(department.Color);
        _icon = ResolveIcon(department.Icon);
        ActivateCommand = activate;
    }

    public string Id { get; }

    public string Code { get; }

    public string Name { get; }

    public string Initials { get; }

    public string ColorKey { get; }

    public string? IconName { get; }

    public string? LogoUrl { get; }

    public ICommand ActivateCommand { get; }

    /// <summary>
    /// True only when every field this item copied is unchanged, so the caller can keep the row and
    /// its loaded logo instead of rebuilding it.
    /// </summary>
    public bool Matches(Department department) =>
        string.Equals(Id, department.Id, StringComparison.Ordinal) &&
        string.Equals(Name, string.IsNullOrWhiteSpace(department.Name) ? department.Code : department.Name, StringComparison.Ordinal) &&
        string.Equals(ColorKey, department.Color ?? string.Empty, StringComparison.Ordinal) &&
        string.Equals(IconName, department.Icon, StringComparison.Ordinal) &&
        string.Equals(LogoUrl, department.LogoUrl, StringComparison.Ordinal);

    public bool HasIcon => _icon is not null;

    public bool HasLogoImage => LogoImage is not null;

    public bool ShowMaterialIcon => !HasLogoImage && HasIcon;

    public bool ShowInitials => !HasLogoImage && !HasIcon;

    /// <summary>
    /// When no icon resolves, ShowMaterialIcon is false, so this fallback kind only keeps the
    /// binding non-null.
    /// </summary>
    public MaterialIconKind IconKind => _icon ?? (MaterialIconKind)2490;

    /// <summary>
    /// Fetches off the UI thread, then swaps the bitmap on it; a blank LogoUrl clears the image.
    /// </summary>
    public async Task LoadLogoAsync(Func<string?, Task<Bitmap?>> fetch)
    {
        var bitmap = string.IsNullOrWhiteSpace(LogoUrl) ? null : await fetch(LogoUrl);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var previous = LogoImage;
            LogoImage = bitmap;
            // The old bitmap is disposed only after it is replaced, and never when the fetch
            // returned the same instance.
            if (!ReferenceEquals(previous, bitmap))
            {
                previous?.Dispose();
            }
        });
    }

    /// <summary>
    /// "Name  ·  CODE" tooltip used by the rail's chip template.
    /// </summary>
    public string TooltipText =>
        string.IsNullOrWhiteSpace(Code)
            ? Name
            : $"{Name}  ·  {Code.ToUpperInvariant()}";

    /// <summary>
    /// Background fill used inside the circular chip. Always the
    /// palette's tinted chip color so the rail stays visually
    /// coherent across every department color choice.
    /// </summary>
    public IBrush FillBrush => _token.Chip;

    /// <summary>
    /// Outer ring brush. The active department gets the solid chip
    /// color while non-active chips keep a translucent ring that uses
    /// the same token as the fill so tones never drift.
    /// </summary>
    public IBrush RingBrush => IsActive ? _token.Chip : Translucent(_token.Chip, 0x80);

    /// <summary>
    /// Active-state accent; uses the chip color.
    /// </summary>
    public IBrush AccentBrush => _token.Chip;

    /// <summary>
    /// Examples: "Human Resources" gives "HR", "finance" gives "FI", and a name made only of
    /// separators falls back to the first two letters of Code, or "?" when Code is blank.
    /// </summary>
    private static string BuildInitials(string name, string code)
    {
        var pieces = name.Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length == 0)
        {
            return string.IsNullOrWhiteSpace(code)
                ? "?"
                : code[..Math.Min(2, code.Length)].ToUpperInvariant();
        }

        if (pieces.Length == 1)
        {
            var single = pieces[0];
            return (single.Length >= 2 ? single[..2] : single).ToUpperInvariant();
        }

        return $"{char.ToUpperInvariant(pieces[0][0])}{char.ToUpperInvariant(pieces[1][0])}";
    }

    private static MaterialIconKind? ResolveIcon(string? icon)
    {
        if (string.IsNullOrWhiteSpace(icon))
        {
            return null;
        }

        // Strips spaces and punctuation so "account-circle" parses as AccountCircle; parsing
        // ignores case.
        var cleaned = new string(icon.Where(char.IsLetterOrDigit).ToArray());
        return cleaned.Length > 0 && Enum.TryParse<MaterialIconKind>(cleaned, ignoreCase: true, out var kind)
            ? kind
            : null;
    }

    /// <summary>
    /// Only solid brushes can be re-tinted; any other brush is returned unchanged.
    /// </summary>
    private static IBrush Translucent(IBrush brush, byte alpha)
    {
        if (brush is not ISolidColorBrush solid)
        {
            return brush;
        }

        var color = solid.Color;
        // The alpha replaces the original one, so 0x80 gives about half opacity whatever the
        // token's alpha was.
        return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
    }
}
