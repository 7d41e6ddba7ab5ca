/*
 * Shows a scene's background file as its own canvas item, linked to a SceneCardViewModel that
 * supplies its group, scene ID and fallback sizes. The constructor takes the given
 * SceneAssetState, or builds one that places the background just below the card.
 * ApplyBackgroundState then copies that state into the canvas properties and the lock badge and
 * raises change notifications.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public class SceneBackgroundItemViewModel : CanvasItemViewModel
{
    public SceneBackgroundItemViewModel(SceneCardViewModel scene, SceneAssetState? state)
    {
        Scene = scene;
        ApplyBackgroundState(state ?? DefaultStateBelow(scene));
    }

    private const double BelowLayoutGap = 12;
    private const double MaxHeight = 220;

    public SceneCardViewModel Scene { get; }
    public override string GroupId => Scene.GroupId;
    public string Name => Scene.BackgroundFileName ?? "Background";

    public SceneAssetState State { get; private set; }

    public string LockBadge { get; private set; } = string.Empty;

    public override string SceneId => Scene.Id;
    public override string Role => "background";
    public override SceneAssetState AssetState => State;

    public void ApplyBackgroundState(SceneAssetState state)
    {
        State = state;
        CanvasX = state.X;
        CanvasY = state.Y;
        // Widths or heights of 1 or less count as unset. The width then falls back to the card's
        // width and the height to 85% of the card's height, so a 300-high card gives 255.
        CanvasWidth = state.Width > 1 ? state.Width : Scene.CanvasWidth;
        CanvasHeight = state.Height > 1 ? state.Height : Scene.CanvasHeight * 0.85;
        ZIndex = state.ZIndex;
        FrameColor = state.FrameColor;
        OnPropertyChanged(nameof(InfoText));
        LockBadge = string.IsNullOrWhiteSpace(state.LockedById)
            ? string.Empty
            : $"Kilitli · {state.LockedByName ?? "kullanıcı"}";
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(LockBadge));
        OnPropertyChanged(nameof(IsLocked));
    }

    private static SceneAssetState DefaultStateBelow(SceneCardViewModel scene)
    {
        var width = Math.Max(1, scene.CanvasWidth);
        // Example: a card at Y=100 with height 300 gives Y=100+300+12=412 and height min(220,
        // 255)=220. Math.Max keeps both sizes at least 1.
        var height = Math.Max(1, Math.Min(MaxHeight, scene.CanvasHeight * 0.85));
        return new SceneAssetState
        {
            SceneId = scene.Id,
            FileId = scene.BackgroundFileId ?? string.Empty,
            Role = "background",
            X = scene.CanvasX,
            Y = scene.CanvasY + scene.CanvasHeight + BelowLayoutGap,
            Width = width,
            Height = height,
        };
    }
}
