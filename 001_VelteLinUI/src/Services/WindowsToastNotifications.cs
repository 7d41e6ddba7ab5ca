/*
 * Shows Windows toast notifications by reaching the WinRT notification types through reflection
 * rather than compile-time references. Show sets the process app user model id once, resolves the
 * types and builds the toast XML. It then attaches an activation handler that passes the toast's
 * payload to the callback set through SetActivatedCallback, and hands the toast to a notifier. Off
 * Windows, or when a lookup or call fails along the way, Show returns false instead of throwing.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.Linq;

namespace VelteLin.UI.Services;

internal static class WindowsToastNotifications
{
    /// <summary>
    /// This is set only after the P/Invoke call returns, so a call that throws is retried on the
    /// next Show.
    /// </summary>
    private static bool _aumidSet;
    /// <summary>
    /// Every toast shares this field. Handlers read it when they fire, so a toast activated after
    /// the callback is replaced reaches the newer callback.
    /// </summary>
    private static Action<string>? _activated;

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    public static void EnsureAppUserModelId(string appUserModelId)
    {
        if (!OperatingSystem.IsWindows() || _aumidSet) return;
        try
        {
            SetCurrentProcessExplicitAppUserModelID(appUserModelId);
            _aumidSet = true;
        }
        catch
        {
            // best effort
        }
    }

    public static void SetActivatedCallback(Action<string> callback) => _activated = callback;

    public static bool Show(string appUserModelId, string title, string body, string tag, string payloadJson)
    {
        if (!OperatingSystem.IsWindows()) return false;
        EnsureAppUserModelId(appUserModelId);
        try
        {
            return TryShowViaWinRt(appUserModelId, title, body, tag, payloadJson);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool TryShowViaWinRt(string appUserModelId, string title, string body, string tag, string payloadJson)
    {
        var xmlDocType = ResolveWinRtType("Windows.Data.Xml.Dom.XmlDocument", "Windows.Data.Xml.Dom");
        var notificationType = ResolveWinRtType("Windows.UI.Notifications.ToastNotification", "Windows.UI.Notifications");
        var managerType = ResolveWinRtType("Windows.UI.Notifications.ToastNotificationManager", "Windows.UI.Notifications");
        if (xmlDocType is null || notificationType is null || managerType is null) return false;

        var toastXml = BuildToastXml(title, body, payloadJson);
        var xmlDoc = Activator.CreateInstance(xmlDocType);
        var loadXml = xmlDocType.GetMethod("LoadXml", new[] { typeof(string) });
        if (xmlDoc is null || loadXml is null) return false;
        loadXml.Invoke(xmlDoc, [toastXml]);

        var notification = Activator.CreateInstance(notificationType, [xmlDoc]);
        if (notification is null) return false;
        // A tag longer than 64 characters is cut to its first 64; a blank tag leaves both Tag and
        // Group unset.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            notificationType.GetProperty("Tag")?.SetValue(notification, tag.Length > 64 ? tag[..64] : tag);
            notificationType.GetProperty("Group")?.SetValue(notification, "zallelor");
        }

        var activatedEvent = notificationType.GetEvent("Activated");
        if (activatedEvent is not null)
        {
            // Exceptions from the callback are swallowed so they do not escape into the
            // notification's event.
            var handler = new Action<object, object>((_, _) =>
            {
                try
                {
                    _activated?.Invoke(payloadJson);
                }
                catch
                {
                }
            });
            // The event's handler type is known only at run time, so a delegate of that type is
            // created over the Action's target and method.
            activatedEvent.AddEventHandler(notification,
                Delegate.CreateDelegate(activatedEvent.EventHandlerType!, handler.Target, handler.Method));
        }

        // The overload that takes an app id is preferred, and the parameter count below decides
        // how it is invoked.
        var createNotifier = managerType.GetMethod("CreateToastNotifier", [typeof(string)])
                             ?? managerType.GetMethod("CreateToastNotifier", Type.EmptyTypes);
        if (createNotifier is null) return false;

        var notifier = createNotifier.GetParameters().Length == 0
            ? createNotifier.Invoke(null, null)
            : createNotifier.Invoke(null, [appUserModelId]);
        if (notifier is null) return false;

        var showMethod = notifier.GetType().GetMethod("Show", [notificationType]);
        showMethod?.Invoke(notifier, [notification]);
        // True means a Show method was found and invoked, not that the toast actually appeared.
        return showMethod is not null;
    }

    private static Type? ResolveWinRtType(string fullName, string winmdHint)
    {
        // Candidates are tried in order: the name with the given metadata hint, then with
        // "Windows", then the bare name. A lookup that throws just moves on to the next candidate.
        var candidates = new[]
        {
            $"{fullName}, {winmdHint}, Version=255.255.255.255, Culture=neutral, PublicKeyToken=null, ContentType=WindowsRuntime",
            $"{fullName}, Windows, Version=255.255.255.255, Culture=neutral, PublicKeyToken=null, ContentType=WindowsRuntime",
            fullName
        };
        foreach (var candidate in candidates)
        {
            try
            {
                var type = Type.GetType(candidate);
                if (type is not null) return type;
            }
            catch
            {
                // keep trying
            }
        }
        return null;
    }

    private static string BuildToastXml(string title, string body, string payloadJson)
    {
        // A blank payload becomes the fixed launch string "zallelor". A non-blank payload is
        // XML-escaped.
        var launch = string.IsNullOrWhiteSpace(payloadJson)
            ? "zallelor"
            : SecurityElement.Escape(payloadJson) ?? "zallelor";

        // A blank body is omitted, because XElement skips null content, so the title becomes the
        // only text line.
        var binding = new XElement("binding",
            new XAttribute("template", "ToastGeneric"),
            new XElement("text", title),
            string.IsNullOrWhiteSpace(body) ? null : new XElement("text", body));

        var toast = new XElement("toast",
            new XAttribute("launch", launch),
            new XElement("visual", binding));

        return toast.ToString(SaveOptions.DisableFormatting);
    }
}
