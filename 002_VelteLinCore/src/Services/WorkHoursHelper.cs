using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>Check if current time is within working hours.</summary>
public static class WorkHoursHelper
{
    public static bool IsWithinWorkHours(TrackingConfig? config, DateTimeOffset? now = null)
    {
        // A null config or disabled work hours means hours never block anything. Only
        // TrackingActiveNow turns a null config into false.
        if (config == null || !config.WorkHoursEnabled)
        {
            return true;
        }

        // Seconds are dropped, so the check works at minute granularity; 17:59:59 still counts as
        // inside a 09:00–18:00 window.
        var current = (now ?? DateTimeOffset.Now).ToLocalTime();
        // These fallbacks match the TrackingConfig and AdminSettings defaults, so an empty setting
        // behaves like an unset one.
        var (startH, startM) = ParseHhMm(config.WorkHoursStart, "09:00");
        var (endH, endM) = ParseHhMm(config.WorkHoursEnd, "18:00");

        var currentMinutes = current.Hour * 60 + current.Minute;
        var startMinutes = startH * 60 + startM;
        var endMinutes = endH * 60 + endM;

        // An overnight window such as 22:00–06:00 also lands here, so it never limits tracking. An
        // equal start and end does the same.
        if (endMinutes <= startMinutes)
        {
            // Invalid range, treat as always tracking
            return true;
        }

        // The start is inclusive and the end exclusive. With 09:00–18:00, 09:00 is inside and
        // 18:00 is outside.
        return currentMinutes >= startMinutes && currentMinutes < endMinutes;
    }

    /// <summary>
    /// Combined gate for desktop app: true only if tracking is globally enabled AND within
    /// configured work hours. Use this instead of checking <see cref="TrackingConfig.Enabled"/> alone.
    /// </summary>
    public static bool TrackingActiveNow(TrackingConfig? config, DateTimeOffset? now = null)
    {
        // Unlike IsWithinWorkHours, a null config yields false here, because Enabled must also be
        // true.
        return config != null && config.Enabled && IsWithinWorkHours(config, now);
    }

    private static (int Hour, int Minute) ParseHhMm(string? value, string fallback)
    {
        // Text after the second colon is ignored, so "09:00:30" reads as 09:00. Single digits such
        // as "9:5" parse as 09:05.
        var parts = (string.IsNullOrWhiteSpace(value) ? fallback : value.Trim()).Split(':');
        if (parts.Length < 2 ||
            !int.TryParse(parts[0], out var h) ||
            !int.TryParse(parts[1], out var m) ||
            h is < 0 or > 23 || m is < 0 or > 59)
        {
            // A malformed value falls back to the caller's default. If that default is also bad,
            // the second call uses "09:00", which parses, so the recursion always ends.
            return ParseHhMm(fallback, "09:00");
        }

        return (h, m);
    }
}
