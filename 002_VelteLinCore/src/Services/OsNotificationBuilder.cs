/*
 * Turns a user event notification into an OS toast request, or null when nothing fits. TryBuild
 * tests cases in a fixed order and the first match wins: mentions with a channel, task-related
 * kinds with project and task ids, four specific kinds, then channel, direct-message and generic
 * fallbacks chosen by which ids or text the event carries. Each case uses the event title or a
 * default, a body cleaned by TruncateBody, a tag usually keyed by the event id when present, and a
 * payload carrying the case's kind and ids.
 */
namespace VelteLin.Core.Services;

/// <summary>
/// Builds native OS toast content from user event notifications.
/// Title/body stay plain text.
/// </summary>
public static class OsNotificationBuilder
{
    /// <summary>
    /// Matched ignoring case; these kinds, like a mention without a channel, become task toasts
    /// only when both project and task ids are set.
    /// </summary>
    private static readonly HashSet<string> TaskKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "task_assigned",
        "task_comment",
        "task_moved",
        "task_reminder",
        "task_dependencies_ready",
        "task_subtasks_done",
    };

    public static OsNotificationRequest? TryBuild(UserEventNotification evt)
    {
        // A null kind becomes empty, matches no named case, and falls through to the channel,
        // direct-message or generic checks.
        var kind = evt.Kind ?? string.Empty;

        // MessageId falls back to the event id only when MessageId is null, not when it is empty.
        if (string.Equals(kind, "mention", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(evt.ChannelId))
        {
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, "Mention"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? $"mention-{id}" : $"mention-{evt.ChannelId}",
                Payload = new OsNotificationPayload
                {
                    Kind = "mention",
                    ChannelId = evt.ChannelId,
                    MessageId = evt.MessageId ?? evt.Id,
                    ProjectId = evt.ProjectId,
                    NotificationId = evt.Id,
                },
            };
        }

        // Task kinds missing either id fall through to the later checks instead of returning null.
        if (TaskKinds.Contains(kind) || string.Equals(kind, "mention", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(evt.ProjectId) && !string.IsNullOrWhiteSpace(evt.TaskId))
            {
                return new OsNotificationRequest
                {
                    Title = FirstNonEmpty(evt.Title, "Task"),
                    Body = TruncateBody(evt.Body),
                    Tag = evt.Id is { Length: > 0 } id ? $"task-{id}" : $"task-{evt.TaskId}",
                    Payload = new OsNotificationPayload
                    {
                        Kind = "task",
                        ProjectId = evt.ProjectId,
                        TaskId = evt.TaskId,
                        NotificationId = evt.Id,
                    },
                };
            }
        }

        if (string.Equals(kind, "pending_registration", StringComparison.OrdinalIgnoreCase))
        {
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, "New registration"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? $"admin-{id}" : "admin-registration",
                Payload = new OsNotificationPayload
                {
                    Kind = "admin",
                    Tab = "users",
                    NotificationId = evt.Id,
                },
            };
        }

        // Unlike the other cases, the tag here is the raw event id with no prefix.
        if (string.Equals(kind, "desktop_update", StringComparison.OrdinalIgnoreCase))
        {
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, "Güncelleme hazır"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? id : "desktop-update",
                Payload = new OsNotificationPayload
                {
                    Kind = "desktop_update",
                    NotificationId = evt.Id,
                },
            };
        }

        if (string.Equals(kind, "contact_form", StringComparison.OrdinalIgnoreCase))
        {
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, "Contact form"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? $"admin-{id}" : "admin-contact",
                Payload = new OsNotificationPayload
                {
                    Kind = "contact_form",
                    NotificationId = evt.Id,
                },
            };
        }

        if (string.Equals(kind, "client_crash", StringComparison.OrdinalIgnoreCase))
        {
            // The crash title prefers the actor over the sender, the reverse of the chat cases
            // below, and still yields to a non-blank evt.Title.
            var who = FirstNonEmpty(evt.ActorName, evt.SenderName, "Kullanıcı");
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, $"Çökme: {who}"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? $"crash-{id}" : "client-crash",
                Payload = new OsNotificationPayload
                {
                    Kind = "client_crash",
                    NotificationId = evt.Id,
                    SenderId = evt.SenderId,
                },
            };
        }

        // Channel / DM
        if (!string.IsNullOrWhiteSpace(evt.ChannelId))
        {
            // Any remaining event with a channel id gets a tag built from the channel id, not the
            // event id, so all toasts for one channel share a tag.
            var title = FirstNonEmpty(evt.SenderName, evt.ActorName, "Message");
            return new OsNotificationRequest
            {
                Title = title,
                Body = TruncateBody(evt.Body),
                Tag = $"channel-{evt.ChannelId}",
                Payload = new OsNotificationPayload
                {
                    Kind = "chat_channel",
                    ChannelId = evt.ChannelId,
                },
            };
        }

        // Without a channel, a sender id gives a direct-message toast with one tag per sender.
        if (!string.IsNullOrWhiteSpace(evt.SenderId))
        {
            var title = FirstNonEmpty(evt.SenderName, evt.ActorName, "Message");
            return new OsNotificationRequest
            {
                Title = title,
                Body = TruncateBody(evt.Body),
                Tag = $"dm-{evt.SenderId}",
                Payload = new OsNotificationPayload
                {
                    Kind = "chat_dm",
                    SenderId = evt.SenderId,
                },
            };
        }

        // The last case needs some text; its payload keeps the original kind, or "generic" when
        // blank, and its tag is null without an event id.
        if (!string.IsNullOrWhiteSpace(evt.Title) || !string.IsNullOrWhiteSpace(evt.Body))
        {
            return new OsNotificationRequest
            {
                Title = FirstNonEmpty(evt.Title, "Zallelor"),
                Body = TruncateBody(evt.Body),
                Tag = evt.Id is { Length: > 0 } id ? $"generic-{id}" : null,
                Payload = new OsNotificationPayload
                {
                    Kind = string.IsNullOrWhiteSpace(kind) ? "generic" : kind,
                    ProjectId = evt.ProjectId,
                    ChannelId = evt.ChannelId,
                    NotificationId = evt.Id,
                },
            };
        }

        return null;
    }

    /// <summary>
    /// Example: with maxLen 120, a 200-character text keeps 119 characters plus "…", 120 in all; a
    /// maxLen below 1 makes the slice throw for any non-empty text.
    /// </summary>
    public static string TruncateBody(string? content, int maxLen = 120)
    {
        if (string.IsNullOrWhiteSpace(content))
            return string.Empty;

        // Light markdown strip so toasts read like plain text
        var text = content.Replace("```", string.Empty, StringComparison.Ordinal)
            .Replace('`', ' ')
            .Replace('#', ' ')
            .Replace('*', ' ')
            .Replace('_', ' ')
            .Replace('~', ' ')
            .Replace('>', ' ');
        // A null separator splits on any whitespace and drops empties, so "**Hi**\n  there"
        // becomes "Hi there".
        text = string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

        if (text.Length <= maxLen)
            return text;

        return text[..(maxLen - 1)] + "…";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null; every caller above
    /// ends with a non-blank default, so titles are never null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }
}
