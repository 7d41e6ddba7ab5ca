/*
 * Defines the data exchanged for desktop activity tracking. Starting a session returns a session
 * id and a TrackingConfig, activity is sent as a batch of blocks, and each rejected block is
 * reported by its client block id with a code. WorkHoursHelper reads TrackingConfig to decide
 * whether tracking is active now.
 */
using System.Text.Json.Serialization;

namespace VelteLin.Core.Models;

public sealed class TrackingConfig
{
    /// <summary>
    /// WorkHoursHelper.TrackingActiveNow needs both this flag and the current time inside the
    /// work-hours window.
    /// </summary>
    public bool Enabled { get; set; }
    public bool OptOut { get; set; }
    public string? ClientSessionId { get; set; }
    public string DetailLevel { get; set; } = "category_only";
    public int IdleThresholdSeconds { get; set; } = 300;
    public int CategorySchemaVersion { get; set; } = 1;
    /// <summary>If true, desktop client only sends blocks during working hours.</summary>
    public bool WorkHoursEnabled { get; set; } = true;
    /// <summary>
    /// Read as HH:mm by WorkHoursHelper; a blank or unparseable value falls back to the default,
    /// and an end not after the start counts every time as inside hours.
    /// </summary>
    public string WorkHoursStart { get; set; } = "09:00";
    /// <summary>
    /// Exclusive: at exactly 18:00 (minute 1080) the time is outside hours.
    /// </summary>
    public string WorkHoursEnd { get; set; } = "18:00";
}

public sealed class SessionStartRequest
{
    public string? Platform { get; set; }
    public string? ClientSessionId { get; set; }
}

public sealed class SessionStartResponse
{
    public string SessionId { get; set; } = string.Empty;
    public TrackingConfig Tracking { get; set; } = new();
}

public sealed class SessionIdRequest
{
    public string SessionId { get; set; } = string.Empty;
}

public sealed class SessionEndRequest
{
    public string SessionId { get; set; } = string.Empty;
    public string LogoutType { get; set; } = "logout";
}

public sealed class ActivityBlockPayload
{
    public string? SessionId { get; set; }
    public string ClientInstanceId { get; set; } = string.Empty;
    public string ClientSessionId { get; set; } = string.Empty;
    public string ClientBlockId { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    public string State { get; set; } = "active";
    public string? AppCategory { get; set; }
    public int CategorySchemaVersion { get; set; } = 1;
    public string? AppName { get; set; }
    public string? WindowTitle { get; set; }
}

public sealed class ActivityBlocksRequest
{
    public List<ActivityBlockPayload> Blocks { get; set; } = [];
}

public sealed class ActivityBlockReject
{
    public string ClientBlockId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}
