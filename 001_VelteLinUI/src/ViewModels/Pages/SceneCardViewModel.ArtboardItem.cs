/*
 * Base class for items placed on the scene canvas. It holds observable position, size, selection,
 * stacking order and frame color, while each subclass supplies the scene, group, role and asset
 * state. Info text, lock status and frame visibility are derived from the asset state and frame
 * color. The position and size setters write through to that state object, so it stays in step
 * with what the canvas shows.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public abstract partial class CanvasItemViewModel : ObservableObject
{
    public abstract string SceneId { get; }
    public abstract string GroupId { get; }
    public abstract string Role { get; }
    public abstract SceneAssetState? AssetState { get; }

    [ObservableProperty]
    private double _canvasX;

    [ObservableProperty]
    private double _canvasY;

    [ObservableProperty]
    private double _canvasWidth = 400;

    [ObservableProperty]
    private double _canvasHeight = 300;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int _zIndex;

    [ObservableProperty]
    private string? _frameColor;

    public bool HasFrame => !string.IsNullOrWhiteSpace(FrameColor);

    /// <summary>
    /// HasFrame is computed, so it needs its own notification whenever FrameColor changes.
    /// </summary>
    partial void OnFrameColorChanged(string? value) => OnPropertyChanged(nameof(HasFrame));

    public virtual string? InfoText =>
        $"Yükleyen: {AssetState?.UploadedByName ?? "Bilinmiyor"}\n" +
        $"Yüklenme: {FormatInfoDate(AssetState?.UploadedAt)}\n" +
        $"Son düzenleyen: {AssetState?.UpdatedByName ?? "Henüz kayıt yok"}\n" +
        $"Son düzenleme: {FormatInfoDate(AssetState?.UpdatedAt)}";

    /// <summary>
    /// Null, empty or unparseable values show as a dash. Parsed values are shown in local time as
    /// day.month.year hours:minutes.
    /// </summary>
    protected static string FormatInfoDate(string? value) =>
        DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—";

    public virtual bool IsInk => false;

    /// Frameless items (ink) show no colored information frame.
    public virtual bool IsFrameless => IsInk;

    public bool IsLocked => !string.IsNullOrWhiteSpace(AssetState?.LockedById);

    public virtual void SetCanvasPosition(double x, double y)
    {
        CanvasX = x;
        CanvasY = y;
        // With no asset state, only the canvas properties change.
        if (AssetState is { } state)
        {
            state.X = x;
            state.Y = y;
        }
    }

    public virtual void SetCanvasSize(double width, double height)
    {
        CanvasWidth = width;
        CanvasHeight = height;
        if (AssetState is { } state)
        {
            state.Width = width;
            state.Height = height;
        }
    }
}
