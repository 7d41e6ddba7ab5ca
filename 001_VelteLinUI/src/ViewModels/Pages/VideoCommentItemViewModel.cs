/*
 * Wraps one VideoComment for display and inline editing. Apply copies every field from a model, so
 * the same instance can be refreshed in place after a server update. The labels and flags derived
 * from those fields are raised by hand, because they have no setters that would notify.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Pages;

public partial class VideoCommentItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _authorName = "Unknown";

    [ObservableProperty]
    private string _content = string.Empty;

    [ObservableProperty]
    private bool _resolved;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editDraft = string.Empty;

    public ObservableCollection<VideoCommentAttachment> Attachments { get; } = [];

    public VideoCommentItemViewModel(VideoComment comment)
    {
        Apply(comment);
    }

    public string Id { get; private set; } = string.Empty;

    public double? TimecodeSeconds { get; private set; }

    /// <summary>
    /// Shows the minutes component, seconds and tenths. For example, 75.25 s gives "01:15.2"
    /// (tenths truncated), and 3725 s gives "02:05.0" because hours are not shown.
    /// </summary>
    public string TimecodeLabel => TimecodeSeconds.HasValue
        ? TimeSpan.FromSeconds(TimecodeSeconds.Value).ToString(@"mm\:ss\.f")
        : "—";

    public string CreatedAt { get; private set; } = string.Empty;

    public string ResolveLabel => Resolved ? "Unresolve" : "Resolve";

    /// <summary>
    /// Also resets any edit in progress: IsEditing turns off and the draft goes back to the server
    /// content, so a refresh discards unsaved edits.
    /// </summary>
    public void Apply(VideoComment comment)
    {
        Id = comment.Id;
        AuthorName = comment.AuthorName ?? "Unknown";
        Content = comment.Content;
        TimecodeSeconds = comment.TimecodeSeconds;
        CreatedAt = comment.CreatedAt;
        Resolved = comment.Resolved;
        TaskId = comment.TaskId;
        IsEditing = false;
        EditDraft = comment.Content;
        Attachments.Clear();
        foreach (var attachment in comment.Attachments)
        {
            Attachments.Add(attachment);
        }
        OnPropertyChanged(nameof(TimecodeLabel));
        OnPropertyChanged(nameof(ResolveLabel));
        OnPropertyChanged(nameof(HasLinkedTask));
        OnPropertyChanged(nameof(HasAttachments));
    }

    public string? TaskId { get; private set; }

    public bool HasLinkedTask => !string.IsNullOrWhiteSpace(TaskId);

    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>
    /// Keeps the button text in step when Resolved is toggled directly and not through Apply.
    /// </summary>
    partial void OnResolvedChanged(bool value) => OnPropertyChanged(nameof(ResolveLabel));
}
