using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace VelteLin.UI.ViewModels.Components;

// Multi-select picker: controlled options, search filtering and explicit persistence.
public partial class SearchMultiSelectViewModel : ObservableObject
{
    // Replaced as a whole whenever the owner calls Sync with a new collection.
    private List<SelectionOption> _options = [];

    private Func<List<string>, Task>? _save;

    public MaterialIconKind IconKind { get; init; } = (MaterialIconKind)4393;

    public string Placeholder { get; init; } = string.Empty;

    public ObservableCollection<SelectionOption> Selected { get; } = [];

    public ObservableCollection<SelectionOption> Results { get; } = [];

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private bool _isOpen;

    partial void OnSearchChanged(string value)
    {
        // Every keystroke reopens the result pane and filters from the source options.
        IsOpen = true;
        RefreshResults();
    }

    [RelayCommand]
    private void ToggleOpen()
    {
        IsOpen = !IsOpen;
    }

    // Rebuilds filtered options from Search, leaving out those already selected.
    private void RefreshResults()
    {
        Results.Clear();
        // The search text is trimmed, so an empty or whitespace search matches every unselected
        // option.
        foreach (var option in _options.Where(o => Selected.All(s => s.Id != o.Id) && o.Label.Contains(Search.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        {
            Results.Add(option);
        }
        // HasResults is computed, so it must be raised by hand after Results changes.
        OnPropertyChanged(nameof(HasResults));
    }

    [RelayCommand]
    private async Task AddAsync(SelectionOption? option)
    {
        // Re-adding an already selected option is ignored, so the saved list never holds duplicate
        // IDs.
        if (option is null || _save is null || Selected.Any(s => s.Id == option.Id))
        {
            return;
        }
        // Persist the full resulting list instead of sending one incremental edit.
        await _save([.. Selected.Select(s => s.Id), option.Id]);
        Search = string.Empty;
        IsOpen = false;
    }

    [RelayCommand]
    private async Task RemoveAsync(SelectionOption? option)
    {
        if (option is null || _save is null)
        {
            return;
        }
        await _save([.. Selected.Where(s => s.Id != option.Id).Select(s => s.Id)]);
    }

    public bool HasResults => Results.Count > 0;

    // Rebuilds Selected from an external ID list; stale IDs become unavailable labels instead of disappearing.
    public void Sync(IEnumerable<SelectionOption> options, IEnumerable<string> ids, Func<List<string>, Task> save)
    {
        // Options with a repeated Id keep only the first occurrence, so lookups by Id below are
        // unambiguous.
        _options = options.DistinctBy(o => o.Id).ToList();
        _save = save;
        Selected.Clear();
        // Repeated IDs in the incoming list produce a single chip.
        foreach (var id in ids.Distinct())
        {
            // Unknown IDs are displayed as unavailable rather than dropped, preventing silent data loss.
            Selected.Add(_options.FirstOrDefault(o => o.Id == id) ?? new SelectionOption(id, "Erişilemeyen kayıt"));
        }
        RefreshResults();
    }
}
