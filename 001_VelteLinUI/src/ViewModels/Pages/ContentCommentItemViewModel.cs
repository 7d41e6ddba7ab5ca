/*
 * Wraps one project content comment for display in a list row. The constructor copies the author
 * and text, formats the timestamp once and picks an avatar colour and initial, then starts the row
 * in the offline presence state. Presence changes arrive later through SetPresence, which updates
 * the label, ring brush, opacity and tooltip together. The avatar bitmap is loaded elsewhere and
 * handed in through SetAvatarImage; the view-model disposes any bitmap it replaces, so
 * DisposeAvatar should be called when the row goes away.
 */
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

// Bir yorum satırının view-model'i. Avatar resmi dışarıdan yüklenip
// `SetAvatarImage` ile dolar; eski bitmap değiştirilince dispose edilir.
public partial class ContentCommentItemViewModel : ObservableObject
{
    /// <summary>
    /// Colour palette for avatars without an image; PickAvatarBrush maps a stable key to an index
    /// here, so the same author gets the same colour in every row.
    /// </summary>
    private static readonly IBrush[] AvatarBrushes =
    [
        new SolidColorBrush(Color.Parse("#22C55E")),
        new SolidColorBrush(Color.Parse("#6366F1")),
        new SolidColorBrush(Color.Parse("#F59E0B")),
        new SolidColorBrush(Color.Parse("#EC4899")),
        new SolidColorBrush(Color.Parse("#14B8A6")),
        new SolidColorBrush(Color.Parse("#8B5CF6")),
        new SolidColorBrush(Color.Parse("#3B82F6")),
    ];

    public ContentCommentItemViewModel(ProjectContentComment comment)
    {
        Comment = comment;
        AuthorId = comment.AuthorId;
        AuthorName = string.IsNullOrWhiteSpace(comment.AuthorName) ? "User" : comment.AuthorName;
        AuthorAvatarPath = comment.AuthorAvatarPath;
        Content = comment.Content;
        CreatedAt = FormatCreatedAt(comment.CreatedAt);

        // The id is preferred as the colour key and the display name is used only when the id is
        // null, so renamed authors keep their colour.
        AvatarBrush = PickAvatarBrush(AuthorId ?? AuthorName);
        // Takes the first non-space character of the name, uppercased with invariant rules, so "
        // maria" becomes "M".
        Initial = string.IsNullOrWhiteSpace(AuthorName)
            ? "?"
            : char.ToUpperInvariant(AuthorName.Trim()[0]).ToString();

        // Başlangıçta çevrimdışı kabul edilir; presence güncellemeleri SetPresence ile gelir.
        SetPresence("offline");
    }

    // Presence
    private readonly DirectoryUserRef _directoryRef = new();
    /// <summary>
    /// Resolved again on every read; HasDirectoryUser and AuthorNameBrush each trigger their own
    /// lookup.
    /// </summary>
    public DirectoryUserViewModel? DirectoryUser => _directoryRef.Resolve(AuthorId, AuthorName);
    public bool HasDirectoryUser => DirectoryUser is not null;
    public IBrush? AuthorNameBrush => RolePalette.NameBrushOrDefault(DirectoryUser?.Role);
    [ObservableProperty] private string _presenceLabel = "offline";
    [ObservableProperty] private IBrush _statusRingBrush = PresenceBrushes.Offline;
    /// <summary>
    /// These defaults match what SetPresence("offline") produces, so the row looks the same before
    /// and after the constructor's call.
    /// </summary>
    [ObservableProperty] private double _avatarOpacity = 0.55;

    public ProjectContentComment Comment { get; }
    public string? AuthorId { get; }
    public string AuthorName { get; }
    public string? AuthorAvatarPath { get; }
    public string Content { get; }
    public string CreatedAt { get; }
    public string Initial { get; }
    public IBrush AvatarBrush { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvatar))]
    private Bitmap? _avatarImage;

    public bool HasAvatar => AvatarImage is not null;

    public string PresenceTooltip => $"{AuthorName} · {PresenceLabel}";

    /// <summary>
    /// The old bitmap is captured before assignment so bindings move to the new image before the
    /// old one is disposed; the reference check keeps a bitmap that is passed in twice from being
    /// disposed while still shown.
    /// </summary>
    public void SetAvatarImage(Bitmap? bitmap)
    {
        var old = AvatarImage;
        AvatarImage = bitmap;

        if (!ReferenceEquals(old, bitmap))
            old?.Dispose();
    }

    public void DisposeAvatar() => SetAvatarImage(null);

    // Gelen durum değerini normalize eder; halka rengini, opaklığı ve
    // tooltip'i buna göre günceller.
    public void SetPresence(string? status)
    {
        // Null becomes offline; input is trimmed and lowercased, so " DND " maps to "focus" and
        // any unknown value maps to "offline".
        var normalized = (status ?? "offline").Trim().ToLowerInvariant();
        PresenceLabel = normalized switch
        {
            "focus" or "dnd" => "focus",
            "break" => "break",
            "online" => "online",
            _ => "offline",
        };
        StatusRingBrush = PresenceBrushes.For(PresenceLabel);
        AvatarOpacity = PresenceLabel == "offline" ? 0.55 : 1;
        // PresenceTooltip is computed from PresenceLabel and has no generated notification, so it
        // must be raised by hand here.
        OnPropertyChanged(nameof(PresenceTooltip));
    }

    // ISO-8601 stringini lokal zamana çevirip sade bir gösterim üretir.
    private static string FormatCreatedAt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        // The invariant, round-trip parse handles ISO strings with offsets; the second TryParse
        // retries with the current culture for other formats.
        if (DateTimeOffset.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var offset)
            || DateTimeOffset.TryParse(raw, out offset))
        {
            // The result uses day.month.year with a 24-hour clock in the Turkish culture.
            return offset.ToLocalTime()
                .ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"));
        }

        // Text that neither parse accepts is shown unchanged rather than hidden.
        return raw;
    }

    private static IBrush PickAvatarBrush(string? key)
    {
        if (string.IsNullOrEmpty(key))
            return AvatarBrushes[0];

        // A 31-multiplier string hash that wraps on overflow; for the key "A" the hash is 65, and
        // 65 % 7 = 2 selects the third brush.
        var hash = key.Aggregate(0, (acc, c) => unchecked(acc * 31 + c));
        return AvatarBrushes[Math.Abs(hash) % AvatarBrushes.Length];
    }
}
