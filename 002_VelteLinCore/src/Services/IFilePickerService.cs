namespace VelteLin.Core.Services;

/// <summary>File open/save dialogs.
/// Open returns a list that can be empty. Save returns null when no file is picked.
/// </summary>
public interface IFilePickerService
{
    /// <summary>Open one or more files.</summary>
    Task<IReadOnlyList<PickedFile>> OpenFilesAsync(
        FileOpenPickRequest? request = null,
        CancellationToken cancellationToken = default);

    /// <summary>Save dialog; returns null if cancelled.</summary>
    Task<PickedFile?> SaveFileAsync(
        FileSavePickRequest? request = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional fields left null are handed to the platform dialog as no preference.
/// </summary>
public sealed class FileOpenPickRequest
{
    public string? Title { get; init; }
    public bool AllowMultiple { get; init; }
    public IReadOnlyList<FilePickTypeFilter>? FileTypes { get; init; }
}

public sealed class FileSavePickRequest
{
    public string? Title { get; init; }
    public string? SuggestedFileName { get; init; }
    public string? DefaultExtension { get; init; }
}

public sealed class FilePickTypeFilter
{
    public required string Name { get; init; }

    /// <summary>Windows: extensions like ".json" (or "*").</summary>
    public IReadOnlyList<string>? Patterns { get; init; }
    /// <summary>
    /// MIME types for platforms that filter by content type rather than extension.
    /// </summary>
    public IReadOnlyList<string>? MimeTypes { get; init; }

    /// <summary>macOS/iOS: UTType identifiers (e.g. "public.json").</summary>
    public IReadOnlyList<string>? AppleUniformTypeIdentifiers { get; init; }
}

public sealed class PickedFile
{
    public required string Name { get; init; }

    /// <summary>Full path on desktop; null on stream-only picks.</summary>
    public string? LocalPath { get; init; }

    /// <summary>
    /// Opens a new stream per call; the caller owns and disposes it.
    /// </summary>
    public required Func<CancellationToken, Task<Stream>> OpenReadAsync { get; init; }

    /// <summary>Optional for pick results; required for save dialogs.</summary>
    public Func<CancellationToken, Task<Stream>>? OpenWriteAsync { get; init; }
}

/// <summary>
/// Behaves as if the user cancelled every dialog: no files, no save target.
/// </summary>
public sealed class NullFilePickerService : IFilePickerService
{
    public Task<IReadOnlyList<PickedFile>> OpenFilesAsync(
        FileOpenPickRequest? request = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PickedFile>>(Array.Empty<PickedFile>());

    public Task<PickedFile?> SaveFileAsync(
        FileSavePickRequest? request = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<PickedFile?>(null);
}
