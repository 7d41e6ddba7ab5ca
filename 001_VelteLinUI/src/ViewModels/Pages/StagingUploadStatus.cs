namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Per-row upload status within the "가져올 파일" manager session.</summary>
public enum StagingUploadStatus
{
    /// <summary>
    /// Each row starts in Waiting and ends in Done or Error.
    /// </summary>
    Waiting,
    Uploading,
    Done,
    Error,
}
