/*
 * Represents one season tab in the episode list, holding the season number, its zero-padded label,
 * an episode count formatted with invariant culture, and an observable selection flag.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelteLin.UI.ViewModels.Pages;

public partial class EpisodesListSeasonTabViewModel : ObservableObject
{
	[ObservableProperty] private bool _isSelected;

	public EpisodesListSeasonTabViewModel(int seasonNumber, int count)
	{
		SeasonNumber = seasonNumber;
		Label = $"S{seasonNumber:00}";
		CountLabel = count.ToString(CultureInfo.InvariantCulture);
	}

	public int SeasonNumber { get; }
	public string Label { get; }
	public string DisplayLabel => $"Sezon {SeasonNumber:00}";
	public string CountLabel { get; }
}
