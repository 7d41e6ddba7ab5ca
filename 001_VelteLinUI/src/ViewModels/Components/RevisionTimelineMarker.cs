using Avalonia.Media.Imaging;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>A revision comment's place on the video timeline, with its label and frame thumbnail.</summary>
public sealed record RevisionTimelineMarker(string TaskId, double Seconds, string Label, Bitmap? Thumbnail);
