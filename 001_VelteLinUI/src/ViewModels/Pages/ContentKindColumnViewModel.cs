/*
 * Holds the column state for one kind of content (scripts, subtitles or music): its files,
 * comments, approval and prerequisite flags, and the extension rules for uploads. The constructor
 * resolves the allowed extensions once from the kind. It hooks collection events so that HasFiles,
 * HasNoFiles and StatusState are re-raised whenever Files changes, and the recipient picker is
 * re-synced whenever the shared roster changes. Approval and prerequisite changes fan out to
 * CanMutate, ShowAwaitingApproval and every file item, while the task partial supplies
 * TaskDeadline and SyncRecipients.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Per-column content state for the Üretim view — scripts, subtitles, or music. This
/// file carries the observable state and read-only derived properties.
/// </summary>
public partial class ContentKindColumnViewModel : ObservableObject
{
    public ContentKindColumnViewModel(
        string kind,
        string label,
        MaterialIconKind iconKind,
        ObservableCollection<ProjectMember> assigneeOptions)
    {
        Kind = kind;
        Label = label;
        IconKind = iconKind;
        AssigneeOptions = assigneeOptions;
        AssigneeOptions.CollectionChanged += (_, _) => SyncRecipients();
        (AllowedExtensions, AllowedExtensionsLabel, FileTypeFilters) = ResolveAllowedExtensions(kind);
        // The file count drives the show/hide bindings, so re-raise them on every change.
        Files.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(HasNoFiles));
            OnPropertyChanged(nameof(StatusState));
        };
    }

    public ObservableCollection<ContentFileItemViewModel> Files { get; } = new();

    public ObservableCollection<ContentCommentItemViewModel> Comments { get; } = new();

    public string Kind { get; }

    /// <summary>
    /// Kinds other than the three known ones fall back to the slate palette entry. The brush is
    /// resolved on every read rather than cached, which is what lets RefreshThemeColors pick up a
    /// new theme.
    /// </summary>
    public IBrush HeaderBackground => SectionColorPalette.Resolve(Kind switch
    {
        "scripts" => "blue",
        "subtitles" => "cyan",
        "music" => "violet",
        _ => "slate",
    }).Border;

    // Re-raises HeaderBackground so the brush is resolved again after a theme switch.
    public void RefreshThemeColors() => OnPropertyChanged(nameof(HeaderBackground));

    public string Label { get; }

    public bool ShowAwaitingApproval => !IsApproved && IsPrerequisiteMet;

    /// <summary>
    /// Approval outranks files: an approved column reports approved even with no files. An
    /// unapproved column is draft once it holds a file and pending otherwise.
    /// </summary>
    public string StatusState => IsApproved ? "approved" : HasFiles ? "draft" : "pending";

    public MaterialIconKind IconKind { get; }

    public IReadOnlyList<string> AllowedExtensions { get; }
    public string AllowedExtensionsLabel { get; }
    public IReadOnlyList<FilePickTypeFilter> FileTypeFilters { get; }

    // The whole project's roster — every kind's task editor picks its assignee and
    // notification recipients from this one shared list.
    public ObservableCollection<ProjectMember> AssigneeOptions { get; }

    [ObservableProperty] private ContentFileItemViewModel? _selectedFile;
    [ObservableProperty] private bool _isLoadingComments;
    [ObservableProperty] private string _commentDraft = string.Empty;
    [ObservableProperty] private string? _activeFileId;
    [ObservableProperty] private string _folderId = string.Empty;
    [ObservableProperty] private bool _isApproved;
    /// <summary>
    /// Starts as met, so a new column can be changed until something sets this to false.
    /// </summary>
    [ObservableProperty] private bool _isPrerequisiteMet = true;
    [ObservableProperty] private string _prerequisiteMessage = string.Empty;

    public bool IsScriptsKind => Kind == "scripts";
    public bool IsMusicKind => Kind == "music";
    public bool CanMutate => !IsApproved && IsPrerequisiteMet;
    public bool ShowPrerequisiteLock => !IsPrerequisiteMet;
    public bool HasSelectedFile => SelectedFile is not null;
    public bool HasFiles => Files.Count > 0;
    public bool HasNoFiles => Files.Count == 0;
    public bool ShowMusicPlayer => IsMusicKind && HasSelectedFile;

    public bool IsExtensionAllowed(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;
        // The extension is compared without its dot and ignoring case, so "Intro.MD" becomes "md"
        // and passes for scripts. A name with no extension gives an empty string, which no kind
        // lists.
        string ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return AllowedExtensions.Any(allowed => string.Equals(allowed, ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each kind keeps its raw extension list, the label shown to users and the picker filters in
    /// step. An unknown kind gets empty lists, so IsExtensionAllowed rejects every file for it.
    /// </summary>
    private static (IReadOnlyList<string> Extensions, string ExtensionsLabel, IReadOnlyList<FilePickTypeFilter> Filters) ResolveAllowedExtensions(string kind) => kind switch
    {
        "subtitles" => ((IReadOnlyList<string>)["srt", "vtt"], ".srt, .vtt", (IReadOnlyList<FilePickTypeFilter>)
        [
            new FilePickTypeFilter { Name = "Subtitle files", Patterns = ["*.srt", "*.vtt"] },
        ]),
        "scripts" => (["txt", "md", "docx", "pdf"], ".txt, .md, .docx, .pdf",
        [
            new FilePickTypeFilter { Name = "Script files", Patterns = ["*.txt", "*.md", "*.docx", "*.pdf"] },
        ]),
        "music" => (["mp3", "wav", "ogg"], ".mp3, .wav, .ogg",
        [
            new FilePickTypeFilter { Name = "Audio files", Patterns = ["*.mp3", "*.wav", "*.ogg"] },
        ]),
        _ => (Array.Empty<string>(), string.Empty, Array.Empty<FilePickTypeFilter>()),
    };

    partial void OnSelectedFileChanged(ContentFileItemViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedFile));
        OnPropertyChanged(nameof(ShowMusicPlayer));
    }

    partial void OnIsApprovedChanged(bool value)
    {
        // TaskDeadline counts an approved column as finished work, so the deadline is rebuilt here
        // along with each file item's approval-dependent state.
        OnPropertyChanged(nameof(TaskDeadline));
        OnPropertyChanged(nameof(StatusState));
        OnPropertyChanged(nameof(CanMutate));
        OnPropertyChanged(nameof(ShowAwaitingApproval));
        foreach (ContentFileItemViewModel file in Files)
            file.NotifyApprovalState();
    }

    partial void OnIsPrerequisiteMetChanged(bool value)
    {
        // Both flags feed CanMutate and ShowAwaitingApproval, so a change to either one re-raises
        // them and refreshes every file item in the same way.
        OnPropertyChanged(nameof(CanMutate));
        OnPropertyChanged(nameof(ShowAwaitingApproval));
        OnPropertyChanged(nameof(ShowPrerequisiteLock));
        foreach (ContentFileItemViewModel file in Files)
            file.NotifyApprovalState();
    }
}
