/*
 * Holds the task type and priority for a task form. Reset adjusts it to an existing task type: no
 * type or "video_upload" lets the user switch between Normal and Video, while any other type locks
 * the choice and shows a fixed label.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>Task type choice shared by Add and Tasks screens.</summary>
public sealed partial class VideoTaskSettingsViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVideoUpload;
    [ObservableProperty] private int _priority = 1;
    [ObservableProperty] private bool _canChooseType = true;
    [ObservableProperty] private string _fixedTypeLabel = "Özel görev";

    public IReadOnlyList<string> TypeOptions { get; } = ["Normal", "Video"];

    public int TypeIndex
    {
        get => IsVideoUpload ? 1 : 0;
        // The setter has no effect when the type is fixed.
        set { if (CanChooseType) IsVideoUpload = value == 1; }
    }

    public void Reset(string? taskType = null, int priority = 1)
    {
        IsVideoUpload = taskType is "video_upload";
        Priority = priority;
        // Archive, breakdown and any other named type cannot be switched.
        CanChooseType = taskType is null or "video_upload";
        FixedTypeLabel = taskType is "archive" ? "Arşiv"
            : taskType is "breakdown" ? "Breakdown"
            : "Özel görev";
    }

    /// <summary>
    /// Keeps a selector bound to TypeIndex in step with IsVideoUpload.
    /// </summary>
    partial void OnIsVideoUploadChanged(bool value) => OnPropertyChanged(nameof(TypeIndex));
}
