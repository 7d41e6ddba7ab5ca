/*
 * Wraps one user's daily report entry. The summary, activity flag and markdown detail are
 * recomputed through DailyReportMarkdownHelper on every read, from the stored user, the date and
 * an optional scope label. IsExpanded changes re-raise ExpandLabel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public sealed partial class DailyReportUserRow : ObservableObject
{
    private readonly DailyReportUser _user;
    private readonly string? _scopeLabel;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// A null scopeLabel is passed through unchanged to the markdown builder.
    /// </summary>
    public DailyReportUserRow(string date, DailyReportUser user, string? scopeLabel = null)
    {
        Date = date;
        _user = user;
        _scopeLabel = scopeLabel;
    }

    public string Date { get; }
    public string UserName => _user.UserName;
    /// <summary>
    /// These getters are not cached, so each binding read rebuilds the text.
    /// </summary>
    public string Summary => DailyReportMarkdownHelper.BuildActivitySummary(_user);
    public bool HasActivity => DailyReportMarkdownHelper.UserHasDailyActivity(_user);
    public string DetailMarkdown => DailyReportMarkdownHelper.BuildUserDailyReportMarkdown(Date, _user, _scopeLabel);
    public string ExpandLabel => IsExpanded ? "Hide details" : "Show details";

    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpandLabel));
}
