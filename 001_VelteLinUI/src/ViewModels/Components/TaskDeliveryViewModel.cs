/*
 * Holds a task's delivery dialog state. LoadAsync must run first: it records the task ID that
 * saving needs and fills Targets and Sources from the API. Saving sends the whole target list with
 * the edited key replaced, then reloads Targets from the reply. Choosing a target copies its key
 * into OutputKey, which saving reads back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Components;

// Delivery dialog state: reachable targets plus read-only task source files.
public partial class TaskDeliveryViewModel(IApiClient api, Action<string> openAsset) : ObservableObject
{
    /// <summary>
    /// Stays empty until LoadAsync runs, and SaveTargetAsync does nothing while it is blank.
    /// </summary>
    private string _taskId = string.Empty;

    public ObservableCollection<TaskAttachment> RevisionCandidates { get; } = [];

    public FolderPickerViewModel Picker { get; } = new(api);

    [RelayCommand]
    private void NewAsset()
    {
        SelectedRevision = null;
    }

    [ObservableProperty]
    private TaskAttachment? _selectedRevision;

    public ObservableCollection<DeliveryTarget> Targets { get; } = [];

    public ObservableCollection<FileReference> Sources { get; } = [];

    [ObservableProperty]
    private DeliveryTarget? _selectedTarget;

    [ObservableProperty]
    private string _outputKey = "default";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    // Loads the delivery page: existing output targets and the reference files of the task.
    public async Task LoadAsync(string taskId)
    {
        // Everything is reset before the first await, so the dialog never shows the previous
        // task's targets, sources or selection while new ones load.
        _taskId = taskId;
        ErrorMessage = string.Empty;
        Targets.Clear();
        Sources.Clear();
        SelectedTarget = null;
        RevisionCandidates.Clear();
        SelectedRevision = null;
        try
        {
            var targets = await api.GetDeliveryTargetsAsync(taskId);
            var sources = await api.GetTaskFileReferencesAsync(taskId);
            // A later LoadAsync may have started during the awaits; its task ID then differs, and
            // these older results are dropped.
            if (_taskId != taskId)
            {
                return;
            }
            foreach (var target in targets)
            {
                Targets.Add(target);
            }
            foreach (var source in sources)
            {
                Sources.Add(source);
            }
            // Picking the first target also copies its key into OutputKey through
            // OnSelectedTargetChanged; with no targets, the key keeps its last value.
            SelectedTarget = Targets.FirstOrDefault();
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
    }

    // Saves the output target, replacing any target with the same key by the chosen folder.
    [RelayCommand]
    private async Task SaveTargetAsync()
    {
        if (Picker.SelectedFolder is null || string.IsNullOrWhiteSpace(_taskId))
        {
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Keys are compared after trimming, so " hd " replaces an existing "hd" target: from
            // targets default and hd, the list sent holds default plus a new hd that points at the
            // picked folder.
            var targets = Targets.Where(t => t.OutputKey != OutputKey.Trim()).ToList();
            targets.Add(new DeliveryTarget { OutputKey = OutputKey.Trim(), FolderId = Picker.SelectedFolder.Id });
            var saved = await api.SaveDeliveryTargetsAsync(_taskId, targets);
            // Targets is rebuilt from the server's answer, not from the list that was sent.
            Targets.Clear();
            foreach (var target in saved)
            {
                Targets.Add(target);
            }
            SelectedTarget = Targets.FirstOrDefault(t => t.OutputKey == OutputKey.Trim());
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Selecting a target loads its output key into the editor.
    partial void OnSelectedTargetChanged(DeliveryTarget? value)
    {
        if (value is not null)
        {
            OutputKey = value.OutputKey;
        }
    }

    // Opens one read-only source file in the asset preview dialog.
    [RelayCommand]
    private void OpenSource(FileReference? source)
    {
        if (source is not null)
        {
            openAsset?.Invoke("reference:" + source.Id);
        }
    }
}
