/*
 * Turns project records into display-ready view models for the projects page. EpisodeCardViewModel
 * copies one Project into read-only fields, clamping season and episode numbers to at least 1 and
 * precomputing its badge, status and date-range text, so only selection and favorite stay
 * observable. SeasonGroupViewModel bundles cards under one season title and count label.
 * EpisodeFilterOption pairs a fixed filter value and label with an observable count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using Avalonia.Platform.Storage;

namespace VelteLin.UI.ViewModels.Pages;

public sealed partial class EpisodeFilterOption : ObservableObject
{
    /// <summary>
    /// Value and Label are fixed at construction, and only the generated Count property raises
    /// change notifications, so counts can be refreshed in place.
    /// </summary>
    public EpisodeFilterOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }

    [ObservableProperty]
    private int _count;

    /// <summary>
    /// Returning Label lets controls that render the object as plain text show the label.
    /// </summary>
    public override string ToString() => Label;
}

public class SeasonGroupViewModel : ObservableObject
{
    public ObservableCollection<EpisodeCardViewModel> Episodes { get; } = new();

    /// <summary>
    /// The episodes are added to Episodes once, in the given order. CountLabel is also computed
    /// once, so later changes to the passed list are not reflected.
    /// </summary>
    public SeasonGroupViewModel(int seasonNumber, IReadOnlyList<EpisodeCardViewModel> episodes)
    {
        SeasonNumber = seasonNumber;
        Title = $"Sezon {seasonNumber}";
        CountLabel = episodes.Count == 1 ? "1 proje" : $"{episodes.Count} proje";
        foreach (var e in episodes) Episodes.Add(e);
    }

    public int SeasonNumber { get; }
    public string Title { get; }
    public string CountLabel { get; }
}

public partial class EpisodeCardViewModel : ObservableObject
{
    public EpisodeCardViewModel(Project project)
    {
        ProjectId = project.Id;
        Name = project.Name;
        Description = project.Description ?? string.Empty;
        // Zero or negative numbers from the project become 1, so season 0, episode 3 shows as "S1
        // · B3".
        SeasonNumber = Math.Max(1, project.SeasonNumber);
        EpisodeNumber = Math.Max(1, project.EpisodeNumber);
        EpisodeBadge = $"S{SeasonNumber} · B{EpisodeNumber}";
        ScriptFileId = project.ActiveScriptFileId;
        HasScript = !string.IsNullOrWhiteSpace(ScriptFileId);
        HasDescription = !string.IsNullOrWhiteSpace(Description);
        ScriptsApproved = project.ScriptsApproved;
        SubtitlesApproved = project.SubtitlesApproved;
        MusicApproved = project.MusicApproved;
        IsPassive = project.IsPassive;
        IsCompleted = project.IsCompleted;
        IsFavorite = project.IsFavorite;
        CoverFileId = project.CoverFileId;
        HasCover = !string.IsNullOrWhiteSpace(CoverFileId);
        // Uses the first non-space character, uppercased with invariant rules, so "  ali" gives
        // "A". A blank name gives "?".
        Initial = string.IsNullOrWhiteSpace(Name) ? "?" : char.ToUpperInvariant(Name.Trim()[0]).ToString();
        // Completed outranks passive, so a project flagged as both reads COMPLETED.
        // ProjectListStatus and the Is…Status flags follow the same precedence.
        StatusLabel = project.IsCompleted ? "COMPLETED" : project.IsPassive ? "PASSIVE" : "ACTIVE";
        DateRangeLabel = FormatDateRange(project.StartDate, project.EndDate);
        HasDateRange = !string.IsNullOrWhiteSpace(DateRangeLabel);
    }

    public string ProjectId { get; }
    public string Name { get; }
    public string Description { get; }
    public int SeasonNumber { get; }
    public int EpisodeNumber { get; }
    public string ProjectListSubtitle => $"Sezon {SeasonNumber} · Bölüm {EpisodeNumber}";
    public string ProjectListStatus =>
        IsCompleted ? "Tamamlanan" :
        IsPassive ? "Beklemede" :
        "Aktif";
    public string EpisodeBadge { get; }
    public string ScriptFileId { get; }
    public bool HasScript { get; }
    public bool HasDescription { get; }
    public bool ScriptsApproved { get; }
    public bool SubtitlesApproved { get; }
    public bool MusicApproved { get; }
    public bool IsPassive { get; }
    public bool IsCompleted { get; }
    public bool ShowActivate => IsPassive && !IsCompleted;
    public string CoverFileId { get; }
    public bool HasCover { get; }
    public string Initial { get; }
    public string StatusLabel { get; }
    public string DateRangeLabel { get; }
    public bool HasDateRange { get; }
    public bool IsActiveStatus => !IsPassive && !IsCompleted;
    public bool IsPassiveStatus => IsPassive && !IsCompleted;
    public bool IsCompletedStatus => IsCompleted;

    private static string FormatDateRange(string? start, string? end)
    {
        var a = FormatDate(start);
        var b = FormatDate(end);
        // FormatDate returns null only for blank input, so the label is empty only when both ends
        // are blank. A missing side shows a dash, for example "<start> - —".
        if (a is null && b is null) return string.Empty;
        return (a ?? "—") + " - " + (b ?? "—");
    }

    private static string? FormatDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Strings carrying an offset or Z keep their kind and are converted to local time. Failing
        // that, they are read as local DateTime values. Both use Turkish month abbreviations, and
        // anything still unparsed is shown verbatim.
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto))
            return dto.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("tr-TR"));
        if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
            return dt.ToString("d MMM yyyy", new CultureInfo("tr-TR"));
        return iso;
    }

    /// <summary>
    /// Selection and favorite are the card's only mutable state. IsFavorite starts from the
    /// project's value in the constructor.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isFavorite;
}
