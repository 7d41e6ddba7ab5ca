/*
 * Holds one user's display data, shared by every view that shows that person: name, initials, role
 * chip, presence and an avatar bitmap that can arrive after construction. UserDirectory creates
 * these objects, updates presence through SetPresence and later hands over the downloaded avatar
 * through SetAvatarImage, so both changes show wherever the instance is bound. The direct-message
 * and supervision commands call back into the owning directory, and PresenceBrushes maps the same
 * normalized statuses that SetPresence labels to fixed colours.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.UI.Services;

/// <summary>
/// Tek bir kullanıcının her yerde okunan (mesaj balonu, üye rayı, isim) ortak yansıması —
/// aynı kişi için tek nesne, böylece geç yüklenen avatar fotoğrafı anında her yerde
/// görünür.
/// </summary>
public partial class DirectoryUserViewModel : ObservableObject, IMentionCandidate
{
    private readonly UserDirectory? _directory;

    public DirectoryUserViewModel(string userId, string displayName, string? avatarPath, IBrush avatarBrush,
        RoleAppearance? role = null, UserDirectory? directory = null)
    {
        UserId = userId;
        DisplayName = displayName;
        AvatarPath = avatarPath;
        AvatarBrush = avatarBrush;
        Role = role;
        _directory = directory;
        // Runs the null path of SetPresence, so a new instance starts with the Turkish offline
        // label and grey brush instead of the field initializer's English "offline".
        SetPresence(null);
    }

    /// <summary>Doğrudan mesaj açılabilir mi — oturum sahibinin kendi kartı için değil.</summary>
    public bool CanSendDirectMessage => !string.IsNullOrWhiteSpace(UserId)
        && _directory is not null && !string.Equals(UserId, _directory.CurrentUserId, StringComparison.Ordinal);

    /// <summary>
    /// The generated command rechecks CanSendDirectMessage, so it does nothing without a directory,
    /// for a blank id, or on the signed-in user's own card; an unset callback is also a no-op.
    /// </summary>
    [RelayCommand]
    private void OpenDirectMessage()
    {
        if (CanSendDirectMessage) _directory!.OpenDirectMessage?.Invoke(UserId);
    }
    public bool CanViewSupervision => !string.IsNullOrWhiteSpace(UserId) && (_directory?.CanViewSupervision ?? false);

    [RelayCommand]
    private async Task OpenSupervisionProfileAsync()
    {
        if (CanViewSupervision && _directory?.OpenSupervisionProfile != null) await _directory.OpenSupervisionProfile(this);
    }

    public string UserId { get; }
    public string DisplayName { get; }
    public string? AvatarPath { get; }
    public IBrush AvatarBrush { get; }
    /// <summary>How a comment mentions this user (see MentionParser).</summary>
    public string Handle => "@" + DisplayName;

    /// <summary>
    /// Changing Role raises notifications for every role-derived property listed here, which is how
    /// RefreshRolesAsync updates chips and name colours already on screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRole), nameof(RoleName), nameof(HasRoleIcon),
        nameof(RoleIconKind), nameof(RoleChipBackground), nameof(RoleChipBorder), nameof(NameBrush))]
    private RoleAppearance? _role;
    public bool HasRole => Role is not null;
    public bool HasRoleIcon => Role?.HasIcon == true;
    public string RoleName => Role?.Name ?? string.Empty;
    public MaterialIconKind RoleIconKind => Role?.IconKind ?? (MaterialIconKind)103;
    public IBrush RoleChipBackground => Role?.ChipBackground ?? Brushes.Transparent;
    public IBrush RoleChipBorder => Role?.ChipBorder ?? Brushes.Transparent;
    public IBrush NameBrush => RolePalette.NameBrushOrDefault(Role);


    /// <summary>
    /// Takes the first letter of the first and last space-separated words, upper-cased: "ayşe nur
    /// kaya" gives "AK", "ali" gives "A", and an empty or all-space name gives "?".
    /// </summary>
    public string Initials
    {
        get
        {
            string[] parts = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            if (parts.Length == 1) return char.ToUpperInvariant(parts[0][0]).ToString();
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        }
    }

    [ObservableProperty]
    private Bitmap? _avatarImage;
    public bool HasAvatar => AvatarImage is not null;

    partial void OnAvatarImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasAvatar));

    [ObservableProperty]
    private bool _isOnline;
    public double AvatarOpacity => IsOnline ? 1.0 : 0.75;

    [ObservableProperty]
    private string _presenceLabel = "offline";

    [ObservableProperty]
    private IBrush _presenceBrush = PresenceBrushes.Offline;

    public string PresenceTooltip => DisplayName + " · " + PresenceLabel;

    /// <summary>
    /// The new bitmap is assigned before the previous one is disposed, so bindings move off the old
    /// image first; passing the same instance again does not dispose it.
    /// </summary>
    public void SetAvatarImage(Bitmap? bitmap)
    {
        Bitmap? old = AvatarImage;
        AvatarImage = bitmap;
        if (!ReferenceEquals(old, bitmap)) old?.Dispose();
    }

    public void SetPresence(string? status)
    {
        // Null becomes "offline" and the text is trimmed and lower-cased, so " DND " gets the
        // "odak" label and the Focus brush; any unrecognised status falls to the offline label and
        // brush.
        string normalized = (status ?? "offline").Trim().ToLowerInvariant();
        PresenceLabel = normalized switch
        {
            "online" => "çevrimiçi",
            "focus" or "dnd" => "odak",
            "break" => "molada",
            _ => "çevrimdışı"
        };
        PresenceBrush = PresenceBrushes.For(normalized);
        IsOnline = normalized == "online";
        // AvatarOpacity and PresenceTooltip are computed from IsOnline and PresenceLabel and have
        // no generated notifications, so they are raised here by hand.
        OnPropertyChanged(nameof(AvatarOpacity));
        OnPropertyChanged(nameof(PresenceTooltip));
    }
}

public static class PresenceBrushes
{
    public static readonly IBrush Online = new SolidColorBrush(Color.Parse("#34D399"));
    public static readonly IBrush Focus = new SolidColorBrush(Color.Parse("#8B5CF6"));
    public static readonly IBrush Break = new SolidColorBrush(Color.Parse("#FBBF24"));
    public static readonly IBrush Offline = new SolidColorBrush(Color.Parse("#94A3B8"));

    public static IBrush For(string normalizedStatus) => normalizedStatus switch
    {
        "online" => Online,
        "focus" or "dnd" => Focus,
        "break" => Break,
        _ => Offline
    };
}
