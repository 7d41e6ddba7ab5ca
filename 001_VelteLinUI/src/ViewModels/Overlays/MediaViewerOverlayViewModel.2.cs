namespace VelteLin.UI.ViewModels.Overlays;

/// <summary>
/// Owned by the chat page as its media viewer overlay state; holds no members of its own.
/// </summary>
public sealed partial class MediaViewerOverlayViewModel
{
}
