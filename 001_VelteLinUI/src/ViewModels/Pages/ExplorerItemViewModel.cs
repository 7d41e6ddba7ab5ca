using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One folder or file row of the file explorer (see <see cref="ExplorerItemKind"/>).</summary>
public partial class ExplorerItemViewModel : ObservableObject
{
    public static bool IsVideoFile(AppFile file)
    {
        var mime = file.MimeType ?? string.Empty;
        if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".m4v" or ".webm" or ".mkv" or ".avi";
    }

    private ExplorerItemViewModel(ExplorerItemKind kind, string id, string name, AppFile? file, Folder? folder, string? sectionLabel, bool isFromOtherDepartment)
    {
        Kind = kind;
        Id = id;
        Name = name;
        File = file;
        Folder = folder;
        SectionLabel = sectionLabel;
        IsFromOtherDepartment = isFromOtherDepartment;
        _isFavorite = file?.IsFavorite == true;
    }

    public static ExplorerItemViewModel FromFile(AppFile file, string? sectionLabel = null) =>
        new(ExplorerItemKind.File, file.Id, file.Name, file, null, sectionLabel, false);

    public static ExplorerItemViewModel FromFolder(Folder folder, string? sectionLabel, bool isFromOtherDepartment) =>
        new(ExplorerItemKind.Folder, folder.Id, folder.Name, null, folder, sectionLabel, isFromOtherDepartment);

    /// <summary>The pinned Main entry; it gathers every main file and is not a real folder.</summary>
    public static ExplorerItemViewModel VirtualMain() =>
        new(ExplorerItemKind.VirtualMain, FileExplorerViewModel.MainVirtualId, "Main", null, null, null, false);

    public ExplorerItemKind Kind { get; }
    public string Id { get; }
    public string Name { get; }
    public AppFile? File { get; }
    public Folder? Folder { get; }

    /// <summary>The section a root row is listed under (a shared section or "Favorite").</summary>
    public string? SectionLabel { get; }

    public bool IsFromOtherDepartment { get; }

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail), nameof(ShowImagePlaceholder), nameof(ShowFilePlaceholder))]
    private Bitmap? _thumbnail;

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>Until its thumbnail loads an image shows the image icon and a file that is neither image nor video the
    /// file icon (a video shows its play badge).</summary>
    public bool ShowImagePlaceholder => !HasThumbnail && File is not null && AssetDetailViewModel.IsImageFile(File);

    public bool ShowFilePlaceholder => !HasThumbnail && File is not null && !CanShowThumbnail;

    public bool IsFolderLike => Kind is ExplorerItemKind.Folder or ExplorerItemKind.VirtualMain;

    public bool IsVideo => File is not null && IsVideoFile(File);

    public bool CanShowThumbnail => File is not null && (AssetDetailViewModel.IsImageFile(File) || IsVideo);

    public string KindLabel => Kind switch
    {
        ExplorerItemKind.Folder => "Folder",
        ExplorerItemKind.VirtualMain => "Main",
        _ => SharedFileTypeHelper.Label(SharedFileTypeHelper.Classify(File!)),
    };

    public string SizeLabel => File is null ? string.Empty : SharedFileTypeHelper.FormatSize(File.SizeBytes);

    /// <summary>Loads the card thumbnail once; a file without one keeps its icon.</summary>
    public async Task EnsureThumbnailAsync(AppServices services, CancellationToken cancellationToken)
    {
        if (Thumbnail is not null || !CanShowThumbnail)
            return;
        var bitmap = await MediaThumbnailLoader.LoadBitmapAsync(services, File!, cancellationToken);
        if (bitmap is not null)
            await Dispatcher.UIThread.InvokeAsync(() => Thumbnail = bitmap);
    }
}
