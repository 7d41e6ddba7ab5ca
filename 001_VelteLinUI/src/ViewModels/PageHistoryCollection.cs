/*
 * Keeps the ten most recently opened pages, newest first.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels;

public sealed record PageHistoryItem(string Title, IAsyncRelayCommand OpenCommand);

public sealed class PageHistoryCollection : ObservableCollection<PageHistoryItem>
{
    public void Remember(PageHistoryItem item)
    {
        Insert(0, item);
        // Duplicates are not filtered, so a page opened twice takes two slots.
        if (Count > 10)
        {
            RemoveAt(10);
        }
    }
}
