/*
 * Builds one file row inside a kind column, where the same file may appear in several columns with
 * independent IsActive and IsSelected flags. The icon, its colours and the size and type labels
 * are computed once in the constructor from the file name, MIME type and column kind. The
 * visibility flags combine the row's own state with state read from the column. The row does not
 * observe the column, so the column's approval changes reach the view only through
 * NotifyApprovalState.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

// Bir kind-sütunu altında listelenen tek dosyanın ViewModel'i. Aynı
// `AppFile` (dosya id) iki farklı sütunda — örneğin hem DOCX hem SUBTITLES
// — render edilirse her ikisi de kendi `IsActive`/`IsSelected` state'iyle
// bağımsız çalışır.
public partial class ContentFileItemViewModel : ObservableObject
{
    // Dosya türüne göre ikon arka plan / ön plan renkleri.
    private static readonly IBrush DocIconBg = new SolidColorBrush(Color.Parse("#DBEAFE"));
    private static readonly IBrush DocIconFg = new SolidColorBrush(Color.Parse("#2563EB"));
    private static readonly IBrush AudioIconBg = new SolidColorBrush(Color.Parse("#EDE9FE"));
    private static readonly IBrush AudioIconFg = new SolidColorBrush(Color.Parse("#7C3AED"));
    private static readonly IBrush SubIconBg = new SolidColorBrush(Color.Parse("#EEF2FF"));
    private static readonly IBrush SubIconFg = new SolidColorBrush(Color.Parse("#3B49DF"));
    private static readonly IBrush OtherIconBg = new SolidColorBrush(Color.Parse("#F1F5F9"));
    private static readonly IBrush OtherIconFg = new SolidColorBrush(Color.Parse("#64748B"));

    /// <summary>
    /// Entries carry no leading dot and match case-insensitively, because IsTextViewable strips the
    /// dot before the lookup.
    /// </summary>
    private static readonly HashSet<string> TextViewableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "md", "srt", "vtt", "ass", "ssa", "sub", "csv", "json", "xml", "log",
    };

    /// <summary>
    /// Changing IsActive re-raises ShowApprovedBadge, which depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowApprovedBadge))]
    private bool _isActive;

    /// <summary>
    /// Changing IsSelected re-raises ShowMusicTransport, which depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMusicTransport))]
    private bool _isSelected;

    public ContentFileItemViewModel(
        ContentKindColumnViewModel column,
        AppFile file,
        bool isActive,
        bool isSelected)
    {
        Column = column;
        File = file;
        // The backing fields are written directly, so no change notifications fire while the row
        // is being built.
        _isActive = isActive;
        _isSelected = isSelected;

        (IconKind, IconBackground, IconForeground) = ResolveIcon(file, column.Kind);

        SizeLabel = SharedFileTypeHelper.FormatSize(file.SizeBytes);
        TypeLabel = ResolveTypeLabel(file);
        // Joins the two labels with a bullet; a PDF file yields "<size> • PDF".
        MetaLabel = $"{SizeLabel} • {TypeLabel}";
    }

    public ContentKindColumnViewModel Column { get; }
    public AppFile File { get; }
    public string FileId => File.Id;
    public string Name => File.Name;

    public string SizeLabel { get; }
    public string TypeLabel { get; }
    public string MetaLabel { get; }

    public MaterialIconKind IconKind { get; }
    public IBrush IconBackground { get; }
    public IBrush IconForeground { get; }

    // Müzik transport'u sadece music sütunundaki seçili item'da görünür.
    public bool ShowMusicTransport => Column.IsMusicKind && IsSelected;

    // Inline metin preview'i sadece düz metin türlerinde.
    public bool IsTextViewable
    {
        get
        {
            // "Notes.MD" becomes "md" and is viewable; a name with no extension gives an empty
            // string, which is not in the set.
            var ext = Path.GetExtension(File.Name).TrimStart('.').ToLowerInvariant();
            return TextViewableExtensions.Contains(ext);
        }
    }

    // Onay butonu, sütun henüz onaylanmamışsa ve önceki kind
    // tamamlandıysa görünür.
    public bool CanApprove => !Column.IsApproved && Column.IsPrerequisiteMet;

    // Yeşil tik: sütun onaylandığında active item'larda gösterilir.
    public bool ShowApprovedBadge => IsActive && Column.IsApproved;

    /// <summary>
    /// CanApprove and ShowApprovedBadge read Column.IsApproved and Column.IsPrerequisiteMet, so
    /// whoever changes those must call this on every row of the column.
    /// </summary>
    public void NotifyApprovalState()
    {
        OnPropertyChanged(nameof(CanApprove));
        OnPropertyChanged(nameof(ShowApprovedBadge));
    }

    private static (MaterialIconKind icon, IBrush bg, IBrush fg) ResolveIcon(AppFile file, string? kind)
    {
        // Unlike IsTextViewable, the extension keeps its dot here, so the comparisons below use
        // ".mp3" and the like.
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        var mime = file.MimeType ?? string.Empty;

        // Music is checked first, so any file in the music column gets the music icon, even a
        // .docx.
        var isMusic =
            kind == "music" ||
            mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
            ext is ".mp3" or ".wav" or ".ogg" or ".flac" or ".m4a";

        if (isMusic)
            return (MaterialIconKind.Music, AudioIconBg, AudioIconFg);

        if (ext is ".doc" or ".docx" || mime.Contains("word", StringComparison.OrdinalIgnoreCase))
            return (MaterialIconKind.FileWord, DocIconBg, DocIconFg);

        if (ext == ".pdf" || mime.Contains("pdf", StringComparison.OrdinalIgnoreCase))
            return (MaterialIconKind.FilePdfBox, DocIconBg, DocIconFg);

        // Subtitle detection runs after the Word and PDF checks, so a .docx in the subtitles
        // column still shows the Word icon, while an .srt gets the subtitle icon in any column.
        var isSubtitle =
            kind == "subtitles" ||
            ext is ".srt" or ".vtt";

        if (isSubtitle)
            return (MaterialIconKind.Subtitles, SubIconBg, SubIconFg);

        // Plain text is matched only after subtitles, so .srt files with a text/ MIME type keep
        // the subtitle icon.
        if (ext is ".md" or ".txt" || mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            return (MaterialIconKind.FileDocumentOutline, DocIconBg, DocIconFg);

        return (MaterialIconKind.FileOutline, OtherIconBg, OtherIconFg);
    }

    private static string ResolveTypeLabel(AppFile file)
    {
        // "clip.wav" becomes "WAV"; the MIME fallback below is used only when the name has no
        // extension.
        var ext = Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(ext))
            return ext;

        var mime = file.MimeType ?? string.Empty;
        // A Word MIME type is labelled DOCX even when the file is an older .doc, because no
        // extension is available to tell them apart.
        if (mime.Contains("word", StringComparison.OrdinalIgnoreCase)) return "DOCX";
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return "AUDIO";
        return "FILE";
    }
}
