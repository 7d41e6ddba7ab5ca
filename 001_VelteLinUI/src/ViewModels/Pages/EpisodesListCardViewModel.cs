/*
 * Builds a read-only summary card for one episode project from the project, its subtitle
 * languages, its production stops and its videos, computing every label, count and brush once in
 * the constructor. Three content statuses (script, music, subtitles) are created there in a fixed
 * order. ApplyContentMetadata later fills in their assignee, recipient and deadline data by
 * pairing that same order with the project's task ids. Video selection is the only mutable state:
 * ApplyVideoSelection switches between the first listed video and the newest one, and the watch
 * command passes the selected video's file id to the supplied callback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public sealed partial class EpisodesListCardViewModel : ProjectCardViewModel
{
	private readonly Action<string>? _openVideo;
	private bool _preferLatestVideo;

	public EpisodesListCardViewModel(Project project, IReadOnlyList<ProjectSubtitleLanguage> subtitleLanguages, IReadOnlyList<ProjectStop>? stops = null, IReadOnlyList<TaskVideo>? videos = null, Action<string>? openVideo = null) : base(project)
	{
		_openVideo = openVideo;
		Videos = videos ?? Array.Empty<TaskVideo>();
		SelectedVideo = Videos.FirstOrDefault();
		// A null videos argument means the archive failed to load, while an empty list means
		// nothing was uploaded; in both cases Videos ends up empty.
		VideoMessage = videos is null ? "Video arşivi yüklenemedi" : "Henüz video yüklenmedi";
		StopsEnabled = project.EnabledFeatures.Contains("project.stops");
		// Stops are sorted by latest task date, with missing or unparsable dates mapped to
		// DateOnly.MinValue so that they come first. Ties are broken by SortOrder and then by Id,
		// compared ordinally.
		var orderedStops = (stops ?? Array.Empty<ProjectStop>())
			.OrderBy(s => DateOnly.TryParse(s.LatestTaskDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateOnly.MinValue)
			.ThenBy(s => s.SortOrder).ThenBy(s => s.Id, StringComparer.Ordinal)
			.Select(s => new StopIndicatorViewModel(s)).ToList();
		Stops = orderedStops;
		// The active stop is the first stop in sorted order whose status is not "completed"; it is
		// null when every stop is completed or there are no stops.
		var activeStop = orderedStops.FirstOrDefault(s => s.Stop.Status != "completed");
		// With no stops, the label separates a load failure (stops is null) from a project with no
		// stops defined; otherwise it names the active stop or reports that all stops are done.
		CurrentStopLabel = orderedStops.Count == 0 ? stops is null ? "Durak bilgisi yüklenemedi" : "Durak tanımlanmadı" : activeStop is null ? "Tüm duraklar tamamlandı" : $"Şu an: {activeStop.Name}";
		StopProgressLabel = $"{orderedStops.Count(s => s.Stop.Status == "completed")}/{orderedStops.Count} durak tamamlandı";
		// DefaultIfEmpty(0) keeps Max from throwing when no stop is overdue; otherwise the largest
		// OverdueDays wins, e.g. stops overdue by 2 and 5 days give 5.
		var overdueDays = orderedStops.Where(s => s.Stop.Status == "overdue").Select(s => s.Stop.OverdueDays).DefaultIfEmpty(0).Max();
		HasStopDelay = overdueDays > 0;
		// A delay takes precedence; without one, the active stop's own label is shown, or a
		// fallback text when no stop is active.
		StopTimingLabel = HasStopDelay ? $"{overdueDays} gün gecikme" : activeStop?.Label ?? "Tamamlandı";
		// Season and episode numbers are clamped to at least 1, so 0 displays as 01; the 00 format
		// pads, e.g. season 3, episode 12 gives "S03 · E12".
		SeasonNumber = Math.Max(1, project.SeasonNumber);
		EpisodeNumber = Math.Max(1, project.EpisodeNumber);
		EpisodeBadge = $"S{SeasonNumber:00} · E{EpisodeNumber:00}";
		EpisodeNumberLabel = $"E{EpisodeNumber:00}";
		SeasonLabel = $"S{SeasonNumber:00}";
		ScriptsApproved = project.ScriptsApproved;
		SubtitlesApproved = ResolveSubtitlesApproved(project, subtitleLanguages);
		MusicApproved = project.MusicApproved;
		// Index order here must match the taskIds array in ApplyContentMetadata. A state is
		// "approved" when approved, "draft" when an active file exists (for subtitles, also when
		// any language has files), and "pending" otherwise.
		ContentStatuses = new[]
		{
			new EpisodeContentStatus("Senaryo", ScriptsApproved ? "approved" : string.IsNullOrEmpty(project.ActiveScriptFileId) ? "pending" : "draft"),
			new EpisodeContentStatus("Müzik", MusicApproved ? "approved" : string.IsNullOrEmpty(project.ActiveMusicFileId) ? "pending" : "draft"),
			new EpisodeContentStatus("Altyazı", SubtitlesApproved ? "approved" : subtitleLanguages is not null && subtitleLanguages.Any(l => l.FileCount > 0) || !string.IsNullOrEmpty(project.ActiveSubtitleFileId) ? "draft" : "pending")
		};
		ScriptStatusLabel = ScriptsApproved ? "Scenario approved" : "Scenario pending";
		SubtitlesStatusLabel = SubtitlesApproved ? "Translation approved" : "Translation pending";
		MusicStatusLabel = MusicApproved ? "Music approved" : "Music pending";
		// Counts the approved flags out of three, e.g. two approved gives "2/3", "In progress" and
		// tone "partial".
		var approved = new[] { ScriptsApproved, SubtitlesApproved, MusicApproved }.Count(x => x);
		ApprovedCount = approved;
		ProgressLabel = $"{approved}/3";
		ProgressCaption = approved == 0 ? "Not started" : approved == 3 ? "Ready" : "In progress";
		StatusTone = approved == 0 ? "none" : approved == 3 ? "all" : "partial";
		// Any tone other than "all" or "none" gets the partial brush.
		StatusBrush = StatusTone switch
		{
			"all" => BrushFrom("#3D62E6"),
			"none" => BrushFrom("#E11D48"),
			_ => BrushFrom("#059669")
		};
		StatusSoftBrush = StatusTone switch
		{
			"all" => BrushFrom("#E8EEFC"),
			"none" => BrushFrom("#FFE4E8"),
			_ => BrushFrom("#D1FAE5")
		};
	}
	public int SeasonNumber { get; }
	public bool StopsEnabled { get; }
	public IReadOnlyList<StopIndicatorViewModel> Stops { get; }
	public bool HasStops => Stops.Count > 0;
	public string CurrentStopLabel { get; }
	public string StopProgressLabel { get; }
	public string StopTimingLabel { get; }
	public bool HasStopDelay { get; }
	public int EpisodeNumber { get; }
	public string EpisodeBadge { get; }
	public string EpisodeNumberLabel { get; }
	public string SeasonLabel { get; }
	public bool ScriptsApproved { get; }
	public bool SubtitlesApproved { get; }
	public bool MusicApproved { get; }
	public IReadOnlyList<EpisodeContentStatus> ContentStatuses { get; }
	public string ScriptStatusLabel { get; }
	public string SubtitlesStatusLabel { get; }
	public string MusicStatusLabel { get; }
	public int ApprovedCount { get; }
	public string ProgressLabel { get; }
	public string ProgressCaption { get; }
	public string StatusTone { get; }
	public IBrush StatusBrush { get; }
	public IBrush StatusSoftBrush { get; }
	/// <summary>
	/// When at least one language has files, subtitles count as approved only if every language
	/// with files is approved; languages without files are ignored. A null or empty list, or one
	/// where no language has files, falls back to the project's flag.
	/// </summary>
	private static bool ResolveSubtitlesApproved(Project project, IReadOnlyList<ProjectSubtitleLanguage>? languages)
	{
		if (languages is { Count: > 0 })
		{
			var files = languages.Where(l => l.FileCount > 0).ToList();
			if (files.Count > 0) return files.All(l => l.Approved);
		}
		return project.SubtitlesApproved;
	}

	/// <summary>
	/// Pairs ContentStatuses[0..2] by index with the script, music and subtitle task ids; a missing
	/// task still updates its status with empty metadata.
	/// </summary>
	public void ApplyContentMetadata(Project project, IReadOnlyDictionary<string, ProjectTask> tasks, DateTime? today = null)
	{
		var taskIds = new[]
		{
			project.ScriptsTaskId,
			project.MusicTaskId,
			project.SubtitlesTaskId
		};

		for (var index = 0; index < ContentStatuses.Count; index++)
		{
			var taskId = taskIds[index];
			var task = taskId is null ? null : tasks.GetValueOrDefault(taskId);
			// The done column is the first board column flagged IsDoneColumn, defaulting to the id
			// "done"; a task counts as completed when its Status equals that id.
			var doneColumnId = project.BoardColumns.FirstOrDefault(c => c.IsDoneColumn)?.ColumnId ?? "done";
			// unavailable is true when a task id is set but the dictionary has no entry for it.
			ContentStatuses[index].ApplyMetadata(task, project.Members, today ?? DateTime.Today, !string.IsNullOrWhiteSpace(taskId) && task is null, task?.Status == doneColumnId);
		}
	}
	public AppServices? ThumbnailServices { get; init; }
	public int CompletedStopCount => Stops.Count(s => s.Stop.Status == "completed");
	/// <summary>
	/// Returns 0 when there are no stops, which avoids dividing by zero; e.g. 3 of 4 stops
	/// completed gives 75, shown as "%75".
	/// </summary>
	public double ProductionProgress => HasStops ? 100d * CompletedStopCount / Stops.Count : 0;
	public string ProductionProgressLabel => $"%{ProductionProgress:0}";
	public string ProductionCountLabel => $"{CompletedStopCount}/{Stops.Count} aşama tamamlandı";

	public IReadOnlyList<TaskVideo> Videos { get; }
	public bool HasVideos => Videos.Count > 0;
	public string VideoMessage { get; }

	/// <summary>
	/// When the latest video is preferred, the newest CreatedAt comes first, with ties broken by Id
	/// ordinally; otherwise the first video in list order is used.
	/// </summary>
	public TaskVideo? DefaultVideo => _preferLatestVideo ? Videos.OrderByDescending(v => v.CreatedAt).ThenBy(v => v.Id, StringComparer.Ordinal).FirstOrDefault() : Videos.FirstOrDefault();

	public void ApplyVideoSelection(bool preferLatest)
	{
		_preferLatestVideo = preferLatest;
		SelectedVideo = DefaultVideo;
		// Raised explicitly because DefaultVideo may change while SelectedVideo keeps the same
		// value, and the generated setter does not notify when the value is unchanged.
		OnPropertyChanged(nameof(VideoHeading));
	}

	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(WatchVideoCommand)), NotifyPropertyChangedFor(nameof(VideoHeading))] private TaskVideo? _selectedVideo;

	/// <summary>
	/// Compares by reference with DefaultVideo, which is recomputed on each read from the same
	/// Videos instances.
	/// </summary>
	public string VideoHeading => ReferenceEquals(SelectedVideo, DefaultVideo) ? "Güncel önizleme" : "Arşiv önizlemesi";
	private bool CanWatchVideo => SelectedVideo is not null && _openVideo is not null;
	[RelayCommand(CanExecute = nameof(CanWatchVideo))]
	private void WatchVideo()
	{
		var video = SelectedVideo;
		if (video is not null) _openVideo?.Invoke(video.FileId);
	}
}

public sealed partial class EpisodeContentStatus : ObservableObject
{
	[ObservableProperty]
	private UserAvatarGroupViewModel _assignees = new(Array.Empty<VelteLin.UI.Services.DirectoryUserViewModel>());
	[ObservableProperty]
	private UserAvatarGroupViewModel _notificationRecipients = new(Array.Empty<VelteLin.UI.Services.DirectoryUserViewModel>());
	[ObservableProperty]
	private DeadlineViewModel _deadline = new(null, false, DateTime.Today);
	[ObservableProperty]
	private string _metadataDescription = "Sorumlu ve bildirim alıcısı seçilmedi";

	public EpisodeContentStatus(string label, string state) { Label = label; State = state; }
	public string Label { get; }
	public string State { get; }
	public void ApplyMetadata(ProjectTask? task, IReadOnlyList<ProjectMember> members, DateTime today, bool unavailable, bool completed)
	{
		// Prefers the user directory's entry, passing the member's display name or the fallback
		// name; without a directory result, it builds a placeholder user with a default name and
		// the slate chip color.
		static DirectoryUserViewModel Resolve(string id, IReadOnlyList<ProjectMember> values, string? fallback = null) => UserDirectory.Current?.Resolve(id, values.FirstOrDefault(m => m.Id == id)?.DisplayName ?? fallback) ?? new DirectoryUserViewModel(id, values.FirstOrDefault(m => m.Id == id)?.DisplayName ?? fallback ?? "Bilinmeyen kullanıcı", null, SectionColorPalette.Resolve("slate").Chip, null, null);
		Assignees = new UserAvatarGroupViewModel(string.IsNullOrWhiteSpace(task?.AssigneeId) ? Array.Empty<DirectoryUserViewModel>() : new[] { Resolve(task.AssigneeId, members, task.AssigneeName) });
		// A null recipient list is treated as empty, and blank ids are skipped.
		NotificationRecipients = new UserAvatarGroupViewModel((task?.NotificationRecipientIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Resolve(id, members)));
		Deadline = new DeadlineViewModel(task?.DueDate, State == "approved" || completed, today);
		// This must run after Assignees, NotificationRecipients and Deadline are assigned, since
		// the description reads their new values.
		MetadataDescription = unavailable ? "Görev bilgisi yüklenemedi" : $"{Label} · Sorumlu: {(Assignees.HasUsers ? Assignees.Names : "Atanmamış")} · Bildirim alacaklar: {(NotificationRecipients.HasUsers ? NotificationRecipients.Names : "Seçilmedi")} · {Deadline.Description}";
	}
}
