/*
 * View model for one chat message row. It is built either by FromMessage from a received Message
 * or by CreatePending for a message this client is still sending. Apply later refreshes the
 * mutable fields from a newer copy of the message. ApplyFileMeta supplies file metadata, which
 * replaces the name-based attachment guess. Many display properties are computed and not stored,
 * so each stored property's change hook, or the method that changes their inputs, raises
 * PropertyChanged for the computed values that depend on it. The sender profile is looked up
 * lazily from the shared UserDirectory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class MessageItemViewModel : ObservableObject
{
    // Lazily memoized directory lookup; cached only once the shared directory has loaded.
    private DirectoryUserViewModel? _sender;

    /// <summary>
    /// These are set once at construction. CreatedAt is kept as the raw string and is parsed again
    /// on every read of the two display properties.
    /// </summary>
    public required string Id { get; init; }
    public required string SenderName { get; init; }
    public required string CreatedAt { get; init; }

    /// <summary>The sender's directory user (profile details), when resolvable.</summary>
    public DirectoryUserViewModel? Sender
    {
        get
        {
            // Once a resolved user has been cached, it is returned without consulting the
            // directory again.
            if (_sender != null) return _sender;

            var directory = UserDirectory.Current;
            // With no directory available, HasSender is false and SenderNameBrush falls back to
            // the palette default.
            if (directory == null) return null;

            // SenderId can be null here, because CreatePending never sets it; Resolve then gets
            // only the name to work with.
            var user = directory.Resolve(SenderId, SenderName);

            // Memoize only once the shared directory is loaded. An unloaded answer is not cached,
            // so the name upgrades the moment the directory finishes loading.
            if (directory.IsLoaded) _sender = user;
            return user;
        }
    }

    /// <summary>
    /// Both of these read Sender, so each read may call Resolve again until the directory has
    /// loaded.
    /// </summary>
    public bool HasSender => Sender is not null;
    public IBrush SenderNameBrush => RolePalette.NameBrushOrDefault(Sender?.Role);

    // Only true for messages this client is still sending; false for received messages.
    public bool IsPending { get; init; }

    public string? ParentId { get; init; }
    public string? FileId { get; init; }
    public string? SenderId { get; init; }
    public AppFile? File { get; private set; }

    public string Kind { get; init; } = "text";

    public ObservableCollection<MessageReactionSummary> Reactions { get; } = new();

    public bool PreviewHydrated { get; set; }

    /// <summary>
    /// An id that is empty or whitespace-only counts as no file.
    /// </summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(FileId);

    public bool IsSticker =>
        string.Equals(Kind, "sticker", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For a non-sticker file, exactly one of these two is true. An image or video gets the
    /// preview, and anything else gets the generic card. Stickers get neither.
    /// </summary>
    public bool ShowMediaPreview =>
        HasFile && !IsSticker && (IsImageAttachment || IsVideoAttachment);

    public bool ShowGenericFileCard =>
        HasFile && !IsSticker && !ShowMediaPreview;

    /// <summary>
    /// A sticker the current user doesn't own: surface an "Add to stickers"
    /// button right under the sticker. Once added (or when the sticker pack
    /// already included this file) the prompt disappears.
    /// </summary>
    public bool ShowAddToStickers =>
        IsSticker && HasFile && !IsInMyStickers;

    /// <summary>
    /// File name shown on the card. Prefers the canonical name resolved from the file
    /// metadata (set by ApplyFileMeta); falls back to the inline name or
    /// the "Shared a file: X" content so the card is never blank before hydration lands.
    /// </summary>
    public string FileDisplayName
    {
        get
        {
            // With no FileName and Content "Shared a file: report.pdf", this yields "report.pdf".
            // With neither source, it yields "Dosya".
            if (!string.IsNullOrWhiteSpace(FileName)) return FileName!;
            return ExtractSharedFileName(Content) ?? "Dosya";
        }
    }

    /// <summary>
    /// True when there is text to render. File-only messages have no meaningful content
    /// ("Shared a file: X" was just a clipboard summary), so the file card already conveys
    /// everything. Stickers also skip the text row.
    /// </summary>
    public bool ShowContentText =>
        !IsSticker &&
        !string.IsNullOrWhiteSpace(Content) &&
        !(HasFile && ExtractSharedFileName(Content) is not null);

    public bool HasParent => !string.IsNullOrWhiteSpace(ParentId);

    public void ApplyFileMeta(AppFile file)
    {
        // File is set before FileName changes, so the GuessMediaKindFromName call in
        // OnFileNameChanged returns early and cannot overwrite the metadata-based flags below.
        File = file;
        // A blank metadata name keeps the FileName already guessed from the content.
        if (!string.IsNullOrWhiteSpace(file.Name))
            FileName = file.Name;

        // Stickers always get the media preview path so they can be rendered
        // inline and added to the user's library; otherwise classify by extension.
        IsImageAttachment = IsSticker || AssetDetailViewModel.IsImageFile(file);
        IsVideoAttachment = !IsSticker && AssetDetailViewModel.IsVideoFile(file);

        // These are raised here as well because the flag hooks fire only when a flag's value
        // actually changes.
        OnPropertyChanged(nameof(ShowMediaPreview));
        OnPropertyChanged(nameof(ShowGenericFileCard));
        OnPropertyChanged(nameof(ShowAddToStickers));
    }

    public void SetThumbnail(Bitmap bitmap)
    {
        // The previous bitmap is disposed when it is replaced, so a caller should not keep using a
        // bitmap after passing in a new one.
        Thumbnail?.Dispose();
        Thumbnail = bitmap;
        HasThumbnail = true;
    }

    private void GuessMediaKindFromName()
    {
        // The guess is skipped once real metadata is present.
        if (File != null || string.IsNullOrWhiteSpace(FileDisplayName))
            return;

        // A temporary AppFile is built only so the extension checks in AssetDetailViewModel can be
        // reused.
        var temp = new AppFile { Id = FileId ?? string.Empty, Name = FileDisplayName };
        IsImageAttachment = AssetDetailViewModel.IsImageFile(temp);
        IsVideoAttachment = AssetDetailViewModel.IsVideoFile(temp);
    }

    [ObservableProperty]
    private string? _fileName;

    [ObservableProperty]
    private string _content = string.Empty;

    [ObservableProperty]
    private string _dateHeaderLabel = string.Empty;

    [ObservableProperty]
    private string? _importance;

    [ObservableProperty]
    private int _replyCount;

    [ObservableProperty]
    private bool _isOwn;

    [ObservableProperty]
    private bool _showSenderHeader = true;

    [ObservableProperty]
    private bool _isThreadOpen;

    [ObservableProperty]
    private bool _isContinuation;

    [ObservableProperty]
    private bool _showMessageActions = true;

    [ObservableProperty]
    private bool _isRead;

    [ObservableProperty]
    private bool _showDateHeader;

    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private bool _hasThumbnail;

    [ObservableProperty]
    private bool _isImageAttachment;

    [ObservableProperty]
    private bool _isVideoAttachment;

    [ObservableProperty]
    private bool _isInMyStickers;

    /// <summary>
    /// Generated hooks run only on a real value change. This one also runs while object
    /// initializers in the factories set FileName.
    /// </summary>
    partial void OnFileNameChanged(string? value)
    {
        OnPropertyChanged(nameof(FileDisplayName));
        OnPropertyChanged(nameof(ShowContentText));
        GuessMediaKindFromName();
    }

    partial void OnContentChanged(string value)
    {
        OnPropertyChanged(nameof(FileDisplayName));
        OnPropertyChanged(nameof(ShowContentText));
    }

    /// <summary>
    /// These four computed labels depend on ReplyCount and have no notification of their own.
    /// </summary>
    partial void OnReplyCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasReplies));
        OnPropertyChanged(nameof(ShowThreadIndicator));
        OnPropertyChanged(nameof(ReplyLabel));
        OnPropertyChanged(nameof(ThreadIndicatorLabel));
    }

    partial void OnIsThreadOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowThreadIndicator));
        OnPropertyChanged(nameof(ThreadIndicatorLabel));
    }

    /// <summary>
    /// IsRead drives the receipt label, icons and colour, which are computed, so each is raised
    /// here.
    /// </summary>
    partial void OnIsReadChanged(bool value)
    {
        OnPropertyChanged(nameof(ReceiptStatusLabel));
        OnPropertyChanged(nameof(ShowDeliveredIcon));
        OnPropertyChanged(nameof(ShowReadIcon));
        OnPropertyChanged(nameof(ShowSendingIcon));
        OnPropertyChanged(nameof(ReceiptForeground));
    }

    partial void OnIsImageAttachmentChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMediaPreview));
        OnPropertyChanged(nameof(ShowGenericFileCard));
    }

    partial void OnIsVideoAttachmentChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMediaPreview));
        OnPropertyChanged(nameof(ShowGenericFileCard));
    }

    partial void OnIsInMyStickersChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAddToStickers));
    }

    public bool HasReplies => ReplyCount > 0;
    public bool ShowThreadIndicator => HasReplies || IsThreadOpen;
    public bool HasReactions => Reactions.Count > 0;
    public bool ShowReceiptStatus => IsOwn;

    /// <summary>
    /// A count of 3 gives "3 replies" and "3 replies — view thread". A count of 0 gives "Reply" and
    /// "Open thread".
    /// </summary>
    public string ReplyLabel =>
        ReplyCount == 1 ? "1 reply" :
        ReplyCount > 1 ? $"{ReplyCount} replies" :
        "Reply";

    public string ThreadIndicatorLabel =>
        ReplyCount == 1 ? "1 reply — view thread" :
        ReplyCount > 1 ? $"{ReplyCount} replies — view thread" :
        "Open thread";

    /// <summary>
    /// Each entry is the emoji, a space and its count, with entries separated by two spaces, in the
    /// order set by SetReactions.
    /// </summary>
    public string ReactionsLabel => Reactions.Count == 0
        ? string.Empty
        : string.Join("  ", Reactions.Select(r => $"{r.Emoji} {r.Count}"));

    /// <summary>
    /// The pending state takes precedence over read state.
    /// </summary>
    public string ReceiptStatusLabel => IsPending
        ? "Gönderiliyor…"
        : IsRead ? "Görüldü" : "İletildi";

    /// <summary>
    /// For an own message exactly one of these three icons is true. For anyone else's message all
    /// three are false.
    /// </summary>
    public bool ShowDeliveredIcon => IsOwn && !IsPending && !IsRead;
    public bool ShowReadIcon => IsOwn && !IsPending && IsRead;
    public bool ShowSendingIcon => IsOwn && IsPending;

    public string SenderInitial
    {
        get
        {
            // " bob" gives "B", and a whitespace-only name gives "?".
            var trimmed = SenderName.Trim();
            return string.IsNullOrEmpty(trimmed) ? "?" :
                char.ToUpperInvariant(trimmed[0]).ToString();
        }
    }

    /// <summary>
    /// This parses with the current culture and converts to local time. If parsing fails, the raw
    /// string is shown unchanged.
    /// </summary>
    public string CreatedAtDisplay =>
        DateTimeOffset.TryParse(CreatedAt, out var dt)
            ? dt.ToLocalTime().ToString("dd MMM yyyy • HH:mm:ss zzz")
            : CreatedAt;

    public string TimeOnlyDisplay =>
        DateTimeOffset.TryParse(CreatedAt, out var dt)
            ? dt.ToLocalTime().ToString("HH:mm")
            : CreatedAt;

    /// <summary>
    /// A new brush is created on each read. Null or unknown values use the default colour.
    /// </summary>
    public IBrush ImportanceBrush => Importance switch
    {
        "green" => new SolidColorBrush(Color.Parse("#22C55E")),
        "yellow" => new SolidColorBrush(Color.Parse("#F59E0B")),
        "red" => new SolidColorBrush(Color.Parse("#EF4444")),
        _ => new SolidColorBrush(Color.Parse("#6366F1"))
    };

    public IBrush ReceiptForeground => IsRead
        ? new SolidColorBrush(Color.Parse("#6366F1"))
        : new SolidColorBrush(Color.Parse("#94A3B8"));

    public void SetReactions(IEnumerable<MessageReactionSummary> reactions)
    {
        // The collection is cleared and refilled sorted by emoji. The counts and labels are raised
        // manually because they are computed from the collection.
        Reactions.Clear();
        foreach (var r in reactions.OrderBy(r => r.Emoji))
            Reactions.Add(r);

        OnPropertyChanged(nameof(HasReactions));
        OnPropertyChanged(nameof(ReactionsLabel));
    }

    public void Apply(Message message, string? currentUserId)
    {
        // Apply leaves Id, FileId, Kind and FileName unchanged. Only content, importance, reply
        // count, ownership, read state and reactions are refreshed.
        Content = message.Content;
        Importance = message.Importance;
        ReplyCount = message.ReplyCount;
        // Without a current user id, the message is never treated as own, even when SenderId is
        // also null.
        IsOwn = !string.IsNullOrWhiteSpace(currentUserId) && message.SenderId == currentUserId;
        IsRead = message.IsRead ?? false;
        SetReactions(message.Reactions);

        // IsOwn has no change hook, so the ownership-dependent values are raised here explicitly.
        OnPropertyChanged(nameof(ImportanceBrush));
        OnPropertyChanged(nameof(ReceiptStatusLabel));
        OnPropertyChanged(nameof(ShowDeliveredIcon));
        OnPropertyChanged(nameof(ShowReadIcon));
        OnPropertyChanged(nameof(ShowSendingIcon));
        OnPropertyChanged(nameof(ReceiptForeground));
        OnPropertyChanged(nameof(ShowReceiptStatus));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnnotation))]
    private string? _annotationText = "";

    [ObservableProperty]
    private string? _annotationCaption = "";

    public bool HasAnnotation => !string.IsNullOrWhiteSpace(AnnotationText);

    public static MessageItemViewModel FromMessage(Message message, string? currentUserId = null)
    {
        // At construction, FileName is known only from the "Shared a file: " prefix. The canonical
        // name arrives later through ApplyFileMeta.
        var vm = new MessageItemViewModel
        {
            Id = message.Id,
            SenderName = message.SenderName ?? "Unknown",
            Content = message.Content,
            CreatedAt = message.CreatedAt,
            IsPending = false,
            ParentId = message.ParentId,
            FileId = message.FileId,
            FileName = ExtractSharedFileName(message.Content),
            Importance = message.Importance,
            Kind = string.IsNullOrWhiteSpace(message.Kind) ? "text" : message.Kind,
            ReplyCount = message.ReplyCount,
            SenderId = message.SenderId,
            IsOwn = !string.IsNullOrWhiteSpace(currentUserId) && message.SenderId == currentUserId,
            IsRead = message.IsRead ?? false
        };

        // A sticker is always routed to the media path, before any name-based guess.
        if (vm.IsSticker)
            vm.IsImageAttachment = true;

        vm.SetReactions(message.Reactions);
        // This guess runs after the initializer, so FileId and Kind are already set when it reads
        // them.
        vm.GuessMediaKindFromName();

        return vm;
    }

    public static MessageItemViewModel CreatePending(
        string content,
        string senderName,
        string? parentId = null,
        string? fileId = null,
        string? fileName = null,
        string? importance = null,
        string kind = "text")
    {
        // The id gets a "pending-" prefix plus a new GUID. CreatedAt uses the round-trip "O"
        // format, which the display properties can parse back.
        var vm = new MessageItemViewModel
        {
            Id = $"pending-{Guid.NewGuid()}",
            SenderName = senderName,
            Content = content,
            CreatedAt = DateTimeOffset.Now.ToString("O"),
            IsPending = true,
            ParentId = parentId,
            FileId = fileId,
            Kind = kind
        };

        // An explicit file name takes precedence over the name extracted from the content.
        vm.FileName = fileName ?? ExtractSharedFileName(content);
        vm.Importance = importance;
        vm.ReplyCount = 0;
        vm.IsOwn = true;
        vm.IsRead = false;
        vm.ShowSenderHeader = true;
        vm.IsImageAttachment = string.Equals(kind, "sticker", StringComparison.OrdinalIgnoreCase);
        vm.GuessMediaKindFromName();

        return vm;
    }
    private static string? ExtractSharedFileName(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        // The prefix match ignores case. "shared a file:  notes.txt " gives "notes.txt" after the
        // trailing part is trimmed. Content without the prefix gives null.
        const string prefix = "Shared a file: ";
        if (!content.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        return content[prefix.Length..].Trim();
    }
}
