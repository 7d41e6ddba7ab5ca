using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One revision video of the project, numbered in upload order.</summary>
public sealed partial class RevisionVideoChipViewModel : ObservableObject
{
    private RevisionVideoChipViewModel(ProjectRevisionVideo video, int number)
    {
        Id = video.Id;
        FileId = video.FileId;
        FileName = video.FileName;
        VideoStatus = video.VideoStatus;
        Label = $"V{number}";
        _isActive = video.IsActive;
        _isLocked = video.IsLocked;
    }

    public string Id { get; }
    public string FileId { get; }
    public string FileName { get; }
    public string VideoStatus { get; }
    public string Label { get; }
    public bool IsReady => VideoStatus is "ready" or "none";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivate))]
    private bool _isActive;

    [ObservableProperty]
    private bool _isLocked;

    public bool CanActivate => !IsActive;

    public static RevisionVideoChipViewModel From(ProjectRevisionVideo video, int number) => new(video, number);
}

/// <summary>
/// A task made from a revision comment on the project's revision video, with the comment's timecode
/// and the images and videos attached to the task or the comment.
/// </summary>
public sealed partial class RevisionTaskItemViewModel : ObservableObject
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private bool _mediaLoaded;

    private RevisionTaskItemViewModel(ProjectTask task, VideoComment comment, int index)
    {
        Task = task;
        IndexLabel = index.ToString(CultureInfo.InvariantCulture);
        TimecodeSeconds = comment.TimecodeSeconds;
        Description = string.IsNullOrWhiteSpace(comment.Content) ? task.Description ?? string.Empty : comment.Content;
        KindLabel = IsChannelRevisionTask(task, comment) ? "Kanal" : "Kare";
    }

    public ProjectTask Task { get; private set; }
    public string TaskId => Task.Id;
    public string Title => Task.Title;
    public string AssigneeName => string.IsNullOrWhiteSpace(Task.AssigneeName) ? "Atanmadı" : Task.AssigneeName;
    public string IndexLabel { get; }
    public double? TimecodeSeconds { get; }
    public string Description { get; }
    public string KindLabel { get; }
    public string SectionName { get; private set; } = string.Empty;

    /// <summary>The timecode as mm:ss:mmm, or "—" without one.</summary>
    public string TimecodeLabel
    {
        get
        {
            if (TimecodeSeconds is not { } seconds || !double.IsFinite(seconds))
                return "—";
            var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
            return $"{ms / 60_000:D2}:{ms / 1000 % 60:D2}:{ms % 1000:D3}";
        }
    }

    public string CreatedAtLabel => DateTimeOffset.TryParse(Task.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
        ? at.ToLocalTime().ToString("d MMM yyyy HH:mm", Turkish)
        : Task.CreatedAt;

    [ObservableProperty]
    private bool _isDone;

    [ObservableProperty]
    private string _statusLabel = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private Bitmap? _thumbnail;

    /// <summary>True once the media list has been fetched, even when it came back empty.</summary>
    public bool HasMedia => _mediaLoaded;

    public IReadOnlyList<AppFile> MediaFiles { get; private set; } = [];

    /// <summary>The first image, else the first video, of the revision's media.</summary>
    public string? PreviewFileId =>
        (MediaFiles.FirstOrDefault(AssetDetailViewModel.IsImageFile) ?? MediaFiles.FirstOrDefault())?.Id;

    /// <summary>
    /// A channel revision is a note from the channel's text, made with the bulk form; the others
    /// are frame revisions made on a captured frame.
    /// </summary>
    public static bool IsChannelRevisionTask(ProjectTask task, VideoComment comment) =>
        string.Equals(comment.RevisionKind, "channel", StringComparison.OrdinalIgnoreCase);

    public static RevisionTaskItemViewModel From(ProjectTask task, VideoComment comment,
        IEnumerable<BoardColumnViewModel> columns, IEnumerable<ProjectSection> sections, int index)
    {
        var item = new RevisionTaskItemViewModel(task, comment, index)
        {
            SectionName = sections.FirstOrDefault(s => s.Id == task.SectionId)?.Name ?? string.Empty,
        };
        item.ApplyStatus(task, columns);
        return item;
    }

    /// <summary>Takes the task's new state; it is done when it stands in the done column.</summary>
    public void ApplyStatus(ProjectTask task, IEnumerable<BoardColumnViewModel> columns)
    {
        Task = task;
        var list = columns.ToList();
        var doneId = list.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";
        IsDone = string.Equals(task.Status, doneId, StringComparison.OrdinalIgnoreCase);
        StatusLabel = list.FirstOrDefault(c => c.Column.ColumnId == task.Status)?.Label ?? task.Status;
    }

    public void SetMedia(IReadOnlyList<AppFile> files)
    {
        MediaFiles = files;
        _mediaLoaded = true;
        OnPropertyChanged(nameof(MediaFiles));
        OnPropertyChanged(nameof(PreviewFileId));
    }

    /// <summary>Loads the preview image's thumbnail once.</summary>
    public async Task EnsureThumbnailAsync(AppServices services, CancellationToken cancellationToken)
    {
        if (Thumbnail is not null || MediaFiles.FirstOrDefault(AssetDetailViewModel.IsImageFile) is not { } image)
            return;
        Thumbnail = await MediaThumbnailLoader.LoadBitmapAsync(services, image, cancellationToken);
    }
}
