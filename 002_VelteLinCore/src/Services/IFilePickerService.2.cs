namespace VelteLin.Core.Services;

/// <summary>
/// Open returns a list that can be empty. Save returns null when no file is picked.
/// </summary>
public interface IFilePickerService
{
    Task<IReadOnlyList<PickedFile>> OpenFilesAsync(FileOpenPickRequest? request = null,
        CancellationToken cancellationToken = default);

    Task<PickedFile?> SaveFileAsync(FileSavePickRequest? request = null,
        CancellationToken cancellationToken = default);
}
