/*
 * Represents one scene's layout file as a canvas card, carrying file details, background file
 * details, image bitmaps and the layout transform. The constructor copies the scene's fields once
 * into read-only properties and display labels. It then applies either the given layout state or a
 * default 400×300 one. ApplyLayoutState copies a state into the canvas properties and refreshes
 * the transform, dimension and lock labels. The position and size overrides reuse the base
 * write-through and then rebuild only the labels that depend on what changed. The bitmap setters
 * dispose the image they replace.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneCardViewModel : CanvasItemViewModel
{
    public SceneCardViewModel(
        ProjectScene scene,
        SceneAssetState? layoutState,
        SceneAssetFile? backgroundFile = null)
    {
        // A background file passed in explicitly takes precedence over the one on the scene, and
        // every background property below reads from the result.
        backgroundFile ??= scene.BackgroundFile;
        Id = scene.Id;
        Name = scene.LayoutFile.Name;
        AssigneeName = string.IsNullOrWhiteSpace(scene.AssigneeName) ? "Atanmamış" : scene.AssigneeName;
        GroupId = scene.GroupId;
        LayoutFileId = scene.LayoutFile.Id;
        LayoutMimeType = scene.LayoutFile.MimeType;
        LayoutSizeBytes = scene.LayoutFile.SizeBytes;
        CreatedAt = scene.CreatedAt;
        BackgroundFileName = backgroundFile?.Name;
        BackgroundFileId = backgroundFile?.Id;
        BackgroundMimeType = backgroundFile?.MimeType;
        BackgroundSizeBytes = backgroundFile?.SizeBytes;
        // A missing or zero size shows a dash rather than a formatted zero.
        SizeLabel = LayoutSizeBytes is > 0 ? SharedFileTypeHelper.FormatSize(LayoutSizeBytes.Value) : "—";
        MimeLabel = GuessMimeLabel(scene.LayoutFile.Name, scene.LayoutFile.MimeType);
        CreatedAtLabel = FormatCreatedAt(scene.CreatedAt);
        // Without a saved layout state, a fresh one is built with the layout role and the default
        // 400×300 size.
        var state = layoutState ?? new SceneAssetState
        {
            SceneId = scene.Id,
            FileId = scene.LayoutFile.Id,
            Role = "layout",
            Width = DefaultLayoutWidth,
            Height = DefaultLayoutHeight,
        };
        ApplyLayoutState(state);

    }

    private const double DefaultLayoutWidth = 400;
    private const double DefaultLayoutHeight = 300;

    public string Id { get; }
    public string Name { get; }
    public string AssigneeName { get; }
    public override string GroupId { get; }
    public string LayoutFileId { get; }
    public string? LayoutMimeType { get; }
    public long? LayoutSizeBytes { get; }
    public string? CreatedAt { get; }
    public string? BackgroundFileName { get; }
    public string? BackgroundFileId { get; }
    public string? BackgroundMimeType { get; }
    public long? BackgroundSizeBytes { get; }
    public string SizeLabel { get; }
    public string MimeLabel { get; }
    public string CreatedAtLabel { get; }
    /// <summary>
    /// HasBackground depends only on a background file name being present, not on whether its image
    /// has been loaded; HasBackgroundImage covers that case.
    /// </summary>
    public bool HasBackground => !string.IsNullOrWhiteSpace(BackgroundFileName);
    public bool HasBackgroundImage => BackgroundImage is not null;
    public SceneAssetState? LayoutState { get; private set; }

    public string TransformLabel { get; private set; } = string.Empty;
    public string LockBadge { get; private set; } = string.Empty;
    public string DimensionsLabel { get; private set; } = "—";

    [ObservableProperty]
    private byte[]? _animationBytes;

    [ObservableProperty]
    private byte[]? _backgroundAnimationBytes;

    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private Bitmap? _backgroundImage;

    public bool HasThumbnail => Thumbnail is not null;
    public override string SceneId => Id;
    public override string Role => "layout";
    public override SceneAssetState? AssetState => LayoutState;

    /// <summary>
    /// The new bitmap is assigned before the old one is disposed, so bound views switch away from
    /// the old one first. Passing the same instance again does not dispose it.
    /// </summary>
    public void SetThumbnail(Bitmap? bitmap)
    {
        var previous = Thumbnail;
        Thumbnail = bitmap;
        OnPropertyChanged(nameof(HasThumbnail));
        if (!ReferenceEquals(previous, bitmap))
        {
            previous?.Dispose();
        }
    }

    public void SetBackgroundImage(Bitmap? bitmap)
    {
        var previous = BackgroundImage;
        BackgroundImage = bitmap;
        OnPropertyChanged(nameof(HasBackgroundImage));
        if (!ReferenceEquals(previous, bitmap))
        {
            previous?.Dispose();
        }
    }

    public override void SetCanvasPosition(double x, double y)
    {
        base.SetCanvasPosition(x, y);
        // base.SetCanvasPosition has already written the new coordinates into LayoutState, so the
        // label is rebuilt from it. The dimensions label is left alone because only the position
        // changed.
        TransformLabel = FormatTransform(LayoutState);
        OnPropertyChanged(nameof(TransformLabel));
    }

    public override void SetCanvasSize(double width, double height)
    {
        base.SetCanvasSize(width, height);
        TransformLabel = FormatTransform(LayoutState);
        DimensionsLabel = FormatDimensions(LayoutState);
        OnPropertyChanged(nameof(TransformLabel));
        OnPropertyChanged(nameof(DimensionsLabel));
    }

    public void ApplyLayoutState(SceneAssetState state)
    {
        LayoutState = state;
        CanvasX = state.X;
        CanvasY = state.Y;
        // Stored sizes of 1 or less fall back to 400×300 on the canvas, but LayoutState keeps the
        // stored values, and the labels below are built from those.
        CanvasWidth = state.Width > 1 ? state.Width : DefaultLayoutWidth;
        CanvasHeight = state.Height > 1 ? state.Height : DefaultLayoutHeight;
        ZIndex = state.ZIndex;
        FrameColor = state.FrameColor;
        OnPropertyChanged(nameof(InfoText));
        TransformLabel = FormatTransform(state);
        DimensionsLabel = FormatDimensions(state);
        LockBadge = FormatLock(state);
        OnPropertyChanged(nameof(LayoutState));
        OnPropertyChanged(nameof(TransformLabel));
        OnPropertyChanged(nameof(DimensionsLabel));
        OnPropertyChanged(nameof(LockBadge));
        OnPropertyChanged(nameof(IsLocked));
    }

    private static string FormatTransform(SceneAssetState? state) =>
        state is null ? "Layout transform yok" : $"x={state.X:0}, y={state.Y:0}, {state.Width:0}×{state.Height:0}";

    /// <summary>
    /// Non-positive sizes show a dash. A width of 400.4 and a height of 300 format as "400 × 300".
    /// </summary>
    private static string FormatDimensions(SceneAssetState? state) =>
        state is null || state.Width <= 0 || state.Height <= 0 ? "—" : $"{state.Width:0} × {state.Height:0}";

    private static string FormatLock(SceneAssetState? state) =>
        state is null || string.IsNullOrWhiteSpace(state.LockedById)
            ? string.Empty
            : $"Kilitli · {state.LockedByName ?? "kullanıcı"}";

    /// <summary>
    /// The file extension wins over the MIME type. "scene.psd" gives "PSD", a name with no
    /// extension plus "image/png" gives "PNG", and anything else gives "FILE".
    /// </summary>
    private static string GuessMimeLabel(string fileName, string? mimeType)
    {
        var ext = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(ext))
        {
            return ext;
        }

        if (!string.IsNullOrWhiteSpace(mimeType) && mimeType.Contains('/'))
        {
            return mimeType.Split('/')[^1].ToUpperInvariant();
        }

        return "FILE";
    }

    private static string FormatCreatedAt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }

        if (DateTimeOffset.TryParse(value, out var parsed))
        {
            return parsed.ToLocalTime().ToString("d MMM yyyy HH:mm");
        }

        // Unparseable values are shown unchanged rather than hidden.
        return value;
    }

}
