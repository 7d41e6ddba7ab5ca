/*
 * Drives a dialog that links an existing file into another folder, optionally tied to a project
 * task. OpenAsync resets the dialog for one file and loads the project list. Choosing a project
 * fills Tasks through the generated change hook, and the nested folder picker supplies the
 * destination. CreateFileReferenceAsync sends folder, file, optional task and archive choice in
 * one API call and closes the dialog on success. Every API failure is caught and shown in
 * ErrorMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Components;

// File reference dialog: places a file in another folder by reference, optionally for a task.
public partial class FileReferenceViewModel(IApiClient api) : ObservableObject
{
    /// <summary>
    /// The file being referenced; null until OpenAsync runs, and the create command refuses to send
    /// while it is null.
    /// </summary>
    private AppFile? _file;

    /// <summary>
    /// Uses the same API client; its SelectedFolder is the folder the reference is placed in.
    /// </summary>
    public FolderPickerViewModel FolderPicker { get; } = new(api);

    public ObservableCollection<Project> Projects { get; } = [];

    public ObservableCollection<ProjectTask> Tasks { get; } = [];

    [ObservableProperty]
    private bool _isFileReferenceOpen;

    [ObservableProperty]
    private string _fileReferenceSummary = string.Empty;

    [ObservableProperty]
    private bool _isArchiveReference;

    [ObservableProperty]
    private Project? _selectedProject;

    [ObservableProperty]
    private ProjectTask? _selectedTask;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    // Opens the dialog for one file and lists the projects whose tasks it can serve.
    public async Task OpenAsync(AppFile file)
    {
        _file = file;
        // For example, a file named plan.pdf with VersionNumber 3 reads "plan.pdf · v3"; with no
        // version number only the name is shown.
        FileReferenceSummary = file.VersionNumber is { } version ? $"{file.Name} · v{version}" : file.Name;
        IsArchiveReference = false;
        // When a project was selected, this runs OnSelectedProjectChanged, which also empties
        // Tasks and SelectedTask, so no task from an earlier file carries over.
        SelectedProject = null;
        ErrorMessage = string.Empty;
        Projects.Clear();
        // The dialog opens before the projects arrive, so it shows at once and the list fills in
        // afterwards.
        IsFileReferenceOpen = true;
        try
        {
            foreach (var project in await api.ListProjectsAsync())
                Projects.Add(project);
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
    }

    // Choosing a project lists its tasks; clearing it leaves the reference without a task.
    partial void OnSelectedProjectChanged(Project? value)
    {
        Tasks.Clear();
        SelectedTask = null;
        // Started without awaiting; LoadTasksAsync catches its own errors.
        if (value is not null)
            _ = LoadTasksAsync(value.Id);
    }

    private async Task LoadTasksAsync(string projectId)
    {
        try
        {
            var tasks = await api.ListTasksAsync(projectId);
            // If another project was chosen while this request was running, the result is dropped
            // so tasks of two projects never mix in the list.
            if (SelectedProject?.Id != projectId)
                return;
            foreach (var task in tasks)
                Tasks.Add(task);
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
    }

    [RelayCommand]
    private void CloseFileReference() => IsFileReferenceOpen = false;

    // An archive reference is pinned to the file's current version; others follow new versions.
    [RelayCommand]
    private async Task CreateFileReferenceAsync()
    {
        if (_file is null || FolderPicker.SelectedFolder is null)
        {
            // With no file or no chosen folder, only the message is set and no API call is made.
            ErrorMessage = "Bir klasör seçin.";
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // IsArchiveReference sets both the flag and whether the file's current VersionId is
            // sent; a non-archive reference passes null for the version.
            await api.CreateFileReferenceAsync(FolderPicker.SelectedFolder.Id, _file.Id, SelectedTask?.Id,
                IsArchiveReference, IsArchiveReference ? _file.VersionId : null);
            // The dialog closes only after the call succeeds; on failure it stays open showing the
            // error.
            IsFileReferenceOpen = false;
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
        finally
        {
            // Reset in finally so a failed call never leaves the dialog marked busy.
            IsBusy = false;
        }
    }
}
