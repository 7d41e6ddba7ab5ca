/*
 * Builds one admin session row: a display name with fallbacks, a device-count and duration
 * summary, and a multi-line device breakdown, all computed at construction. IsExpanded is the only
 * mutable state, and changing it re-notifies the derived ExpandLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public sealed partial class AdminSessionRow : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public AdminSessionRow(AdminSession session)
    {
        Session = session;
        // The name falls back from display name to email to user id.
        DisplayName = session.UserDisplayName ?? session.UserEmail ?? session.UserId;
        // The "hh" format shows only the hours within a day, so 90000 seconds (25 h) renders as
        // "01:00:00".
        Summary = $"{session.DeviceCount} device(s) · {TimeSpan.FromSeconds((long)session.TotalDurationSeconds):hh\\:mm\\:ss}";
        DeviceDetails = BuildDeviceDetails(session);
    }

    public AdminSession Session { get; }
    public string DisplayName { get; }
    public string Summary { get; }
    public string DeviceDetails { get; }
    public string ExpandLabel => IsExpanded ? "Hide devices" : "Show devices";
    public bool HasDeviceDetails => !string.IsNullOrWhiteSpace(DeviceDetails);

    private static string BuildDeviceDetails(AdminSession session)
    {
        // An empty result makes HasDeviceDetails false.
        if (session.Devices.Count == 0) return string.Empty;
        var lines = new List<string>();
        foreach (var d in session.Devices)
        {
            var platform = string.IsNullOrWhiteSpace(d.Platform) ? "unknown" : d.Platform;
            var ip = string.IsNullOrWhiteSpace(d.IpAddress) ? "?" : d.IpAddress;
            var duration = TimeSpan.FromSeconds((long)d.TotalDurationSeconds).ToString(@"hh\:mm\:ss");
            lines.Add($"• {platform} ({ip}) — {duration}{(d.IsActive ? " · active" : string.Empty)}");
            // Shows at most the first five focus stats for each device, in the order they are
            // given.
            foreach (var stat in d.FocusStats.Take(5))
            {
                lines.Add($"    ↳ {stat.App}: {stat.Title} ({TimeSpan.FromSeconds((long)stat.DurationSeconds):hh\\:mm\\:ss})");
            }
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// ExpandLabel is computed from IsExpanded, so it needs an explicit notification to refresh.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpandLabel));
}
