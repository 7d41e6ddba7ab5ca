/*
 * Adapts Avalonia's storage provider, clipboard and launcher to the core service interfaces. Each
 * adapter reaches the window through the shared AvaloniaUiHost and returns an empty, null or false
 * result when no storage provider, top level or clipboard is available. The file picker turns core
 * pick requests into Avalonia picker options, filling in MIME types and Apple uniform type
 * identifiers from extension patterns, and wraps each chosen file as a PickedFile whose streams
 * open only on demand. A static helper renders a DailyReport as per-user markdown and packs a
 * scope file plus one file per active user into an in-memory zip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.Services;

/// <summary>
/// Bridges the core file-picker interface to Avalonia, keeping no state besides the host used to
/// find the current storage provider.
/// </summary>
public sealed class AvaloniaFilePickerService : IFilePickerService
{
    // On some Linux/macOS providers these aren't representable and the entire file type
    // determination falls back to the system default. The job is therefore partial:
    // preserve explicitly provided MIME/UTI values, then infer the ones Avalonia does
    // support from the provided extensions.
    private static readonly string[] UnregisteredAppleExtensions = { ".srt", ".vtt", ".md", ".ogg" };

    private readonly AvaloniaUiHost _host;

    public AvaloniaFilePickerService(AvaloniaUiHost host) => _host = host;

    /// <summary>
    /// Returns an empty list rather than throwing when no storage provider is available; a null
    /// request is treated as a default request.
    /// </summary>
    public async Task<IReadOnlyList<PickedFile>> OpenFilesAsync(
        FileOpenPickRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        var provider = _host.GetStorageProvider();
        if (provider is null) return Array.Empty<PickedFile>();

        request ??= new FileOpenPickRequest();
        var options = new FilePickerOpenOptions { Title = request.Title, AllowMultiple = request.AllowMultiple };
        // A filter is set only when file types are requested, and "All files" is appended last so
        // the user can still switch to an unfiltered view.
        if (request.FileTypes is { Count: > 0 })
        {
            var fileTypes = request.FileTypes.Select(ToAvaloniaFileType).ToList();
            fileTypes.Add(AllFilesFileType());
            options.FileTypeFilter = fileTypes;
        }

        var results = await provider.OpenFilePickerAsync(options);
        return results.Select(FromStorageFile).ToList();
    }

    /// <summary>
    /// Expressed as a pattern, a MIME type and a UTI at once so that each picker backend has a form
    /// of the catch-all it can read.
    /// </summary>
    private static FilePickerFileType AllFilesFileType() => new("All files")
    {
        Patterns = new[] { "*" },
        MimeTypes = new[] { "*/*" },
        AppleUniformTypeIdentifiers = new[] { "public.item" },
    };

    /// <summary>
    /// Explicit MIME or UTI lists on the filter are kept as given, even when empty; inference runs
    /// only when the filter leaves that property null.
    /// </summary>
    private static FilePickerFileType ToAvaloniaFileType(FilePickTypeFilter filter)
    {
        var patterns = filter.Patterns?.ToList();
        var mimeTypes = filter.MimeTypes?.ToList() ?? InferMimeTypes(patterns);
        var appleUtis = filter.AppleUniformTypeIdentifiers?.ToList() ?? InferAppleUniformTypeIdentifiers(patterns);
        return new FilePickerFileType(filter.Name)
        {
            Patterns = patterns,
            MimeTypes = mimeTypes,
            AppleUniformTypeIdentifiers = appleUtis,
        };
    }

    // Avalonia's Win32 dialog uses MIME types natively, but its Gtk3/macOS/Browser providers only forward
    // recognized Patterns and AppleUniformTypeIdentifiers. Infer UTIs only when every requested extension is
    // represented; .srt/.vtt/.md/.ogg cannot be expressed there, so returning a partial UTI list would silently
    // change that Linux/macOS dialog to an unfiltered one. MIME inference is still useful because Gtk3 and the
    // browser upload path consume MIME even when extensions are unregistered.
    private static List<string>? InferMimeTypes(IReadOnlyList<string>? patterns)
    {
        // Null or empty patterns give a null MIME list, leaving the filter to rely on its patterns
        // alone.
        if (patterns is not { Count: > 0 }) return null;

        // The set removes duplicates, so "*.jpg" and "*.jpeg" together add "image/jpeg" only once.
        var mimeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in patterns)
        {
            switch (NormalizeExtension(pattern))
            {
                case ".png": mimeTypes.Add("image/png"); break;
                case ".jpg" or ".jpeg": mimeTypes.Add("image/jpeg"); break;
                case ".webp": mimeTypes.Add("image/webp"); break;
                case ".gif": mimeTypes.Add("image/gif"); break;
                case ".bmp": mimeTypes.Add("image/bmp"); break;
                case ".mp4": mimeTypes.Add("video/mp4"); break;
                case ".mp3": mimeTypes.Add("audio/mpeg"); break;
                case ".wav": mimeTypes.Add("audio/wav"); break;
                case ".ogg": mimeTypes.Add("audio/ogg"); break;
                case ".pdf": mimeTypes.Add("application/pdf"); break;
                case ".txt": mimeTypes.Add("text/plain"); break;
                case ".md": mimeTypes.Add("text/markdown"); break;
                case ".srt": mimeTypes.Add("application/x-subrip"); break;
                case ".vtt": mimeTypes.Add("text/vtt"); break;
            }
        }

        // Unrecognised extensions add nothing; if none are recognised the result is null rather
        // than an empty list.
        return mimeTypes.Count > 0 ? mimeTypes.ToList() : null;
    }

    private static List<string>? InferAppleUniformTypeIdentifiers(IReadOnlyList<string>? patterns)
    {
        if (patterns is not { Count: > 0 }) return null;
        // A single extension that cannot be expressed as a UTI discards the whole list, e.g.
        // {"*.png", "*.srt"} returns null even though .png is known.
        if (patterns.Any(p => UnregisteredAppleExtensions.Contains(
                NormalizeExtension(p), StringComparer.OrdinalIgnoreCase)))
        {
            return null;
        }

        var utis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set to false by any non-image case, including unknown extensions, so only a list made
        // purely of image extensions counts as all-image.
        var everyPatternIsImage = true;
        foreach (var pattern in patterns)
        {
            switch (NormalizeExtension(pattern))
            {
                case ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp": utis.Add("public.image"); break;
                case ".mp4": everyPatternIsImage = false; utis.Add("public.mpeg-4"); break;
                case ".mp3": everyPatternIsImage = false; utis.Add("public.mp3"); break;
                case ".wav": everyPatternIsImage = false; utis.Add("com.microsoft.waveform-audio"); break;
                case ".ogg": everyPatternIsImage = false; utis.Add("org.xiph.ogg"); break;
                case ".pdf": everyPatternIsImage = false; utis.Add("com.adobe.pdf"); break;
                case ".txt": everyPatternIsImage = false; utis.Add("public.plain-text"); break;
                case ".md": everyPatternIsImage = false; utis.Add("net.daringfireball.markdown"); break;
                case ".srt" or ".vtt": everyPatternIsImage = false; utis.Add("public.text"); break;
                case ".docx": everyPatternIsImage = false; utis.Add("org.openxmlformats.wordprocessingml.document"); break;
                // An unknown extension such as ".zip" adds no UTI, so {"*.png", "*.zip"} yields
                // just ["public.image"].
                default: everyPatternIsImage = false; break;
            }
        }

        // If no pattern mapped to a UTI, null is returned instead of an empty list.
        if (utis.Count == 0) return null;
        return everyPatternIsImage ? ["public.image"] : utis.ToList();
    }

    /// <summary>
    /// Reduces a pattern to a lower-case dotted extension: " *.PNG" becomes ".png", "png" becomes
    /// ".png", and "*" becomes ".", which matches no case above.
    /// </summary>
    private static string NormalizeExtension(string pattern)
    {
        var extension = pattern.Trim().TrimStart('*').ToLowerInvariant();
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    /// <summary>
    /// Returns null both when no storage provider exists and when the save picker yields no file.
    /// </summary>
    public async Task<PickedFile?> SaveFileAsync(FileSavePickRequest? request = null, CancellationToken cancellationToken = default)
    {
        var provider = _host.GetStorageProvider();
        if (provider is null) return null;

        request ??= new FileSavePickRequest();
        var options = new FilePickerSaveOptions
        {
            Title = request.Title,
            SuggestedFileName = request.SuggestedFileName,
            DefaultExtension = request.DefaultExtension,
        };
        var result = await provider.SaveFilePickerAsync(options);
        return result is null ? null : FromStorageFile(result);
    }

    /// <summary>
    /// Wraps a storage file without opening it; LocalPath is whatever TryGetLocalPath gives, and
    /// the token is checked only before each stream is opened, not while opening.
    /// </summary>
    public static PickedFile FromStorageFile(IStorageFile file) => new()
    {
        Name = file.Name,
        LocalPath = file.TryGetLocalPath(),
        OpenReadAsync = async ct =>
        {
            ct.ThrowIfCancellationRequested();
            return await file.OpenReadAsync();
        },
        OpenWriteAsync = async ct =>
        {
            ct.ThrowIfCancellationRequested();
            return await file.OpenWriteAsync();
        },
    };
}

/// <summary>
/// Clipboard adapter that silently does nothing, or returns null, when there is no top level or it
/// has no clipboard.
/// </summary>
public sealed class AvaloniaClipboardService : IClipboardService
{
    private readonly AvaloniaUiHost _host;
    public AvaloniaClipboardService(AvaloniaUiHost host) => _host = host;

    /// <summary>
    /// Writes only when a clipboard is reachable; otherwise the call completes without effect.
    /// </summary>
    public async Task SetTextAsync(string text, CancellationToken cancellationToken = default)
    {
        var top = _host.GetTopLevel();
        if (top?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    public async Task<string?> GetTextAsync(CancellationToken cancellationToken = default)
    {
        var top = _host.GetTopLevel();
        if (top?.Clipboard is not { } clipboard) return null;
        // Returns whatever Avalonia's TryGetTextAsync yields, so callers must handle a null text.
        return await clipboard.TryGetTextAsync();
    }
}

public sealed class AvaloniaUriLauncher : IUriLauncher
{
    private readonly AvaloniaUiHost _host;

    public AvaloniaUriLauncher(AvaloniaUiHost host) => _host = host;

    /// <summary>
    /// Prefers the top level's launcher; only when none exists does it fall back to shell-executing
    /// the URI as a process.
    /// </summary>
    public async Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        var launcher = _host.GetTopLevel()?.Launcher;
        if (launcher is not null)
            return await launcher.LaunchUriAsync(uri);

        try
        {
            // A non-null Process means the shell launched something; any exception from
            // Process.Start is reported as false instead of being rethrown.
            return Process.Start(new ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true,
            }) is not null;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Helpers for the end-of-day report panel (markdown + zip export).</summary>
public static class DailyReportMarkdownHelper
{
    /// <summary>
    /// True when any of the seven activity lists has at least one entry; used both to pick which
    /// users get a zip file and to count active users.
    /// </summary>
    public static bool UserHasDailyActivity(DailyReportUser user) =>
        user.TasksCreated.Count > 0
        || user.TasksStatusChanged.Count > 0
        || user.TasksAssigned.Count > 0
        || user.TasksTitleUpdated.Count > 0
        || user.TasksMovedSection.Count > 0
        || user.FilesUploaded.Count > 0
        || user.MessagesSent.Count > 0;

    /// <summary>
    /// Sums the five task lists into one figure, e.g. 2 created + 1 moved with 3 files and no
    /// messages gives "3 task · 3 file(s)".
    /// </summary>
    public static string BuildActivitySummary(DailyReportUser user)
    {
        var parts = new List<string>();
        var taskCount = user.TasksCreated.Count
                        + user.TasksStatusChanged.Count
                        + user.TasksAssigned.Count
                        + user.TasksTitleUpdated.Count
                        + user.TasksMovedSection.Count;
        if (taskCount > 0)
            parts.Add($"{taskCount} task");
        if (user.FilesUploaded.Count > 0)
            parts.Add($"{user.FilesUploaded.Count} file(s)");
        if (user.MessagesSent.Count > 0)
            parts.Add($"{user.MessagesSent.Count} message(s)");
        return parts.Count > 0 ? string.Join(" · ", parts) : "No activity";
    }

    /// <summary>File name pattern: <c>YYYY-MM-DD_user-name.md</c>.</summary>
    public static string DailyReportFileName(string date, string userName) =>
        $"{date}_{SlugifyUserName(userName)}.md";

    /// <summary>
    /// An empty department list means the report covers every department.
    /// </summary>
    public static string ScopeLabel(DailyReport report) =>
        report.DepartmentNames.Count == 0
            ? "All departments"
            : string.Join(", ", report.DepartmentNames);

    /// <summary>
    /// Department names are slugified one by one and joined with hyphens to form the zip name's
    /// scope part.
    /// </summary>
    public static string DailyReportZipFileName(DailyReport report)
    {
        var slug = report.DepartmentNames.Count == 0
            ? "tum-departmanlar"
            : string.Join("-", report.DepartmentNames.Select(SlugifyUserName));
        return $"gun-sonu-raporu-{report.Date}-{slug}.zip";
    }

    /// <summary>
    /// Emits a heading plus bullet list only for non-empty activity lists, in a fixed order;
    /// missing titles or values fall back to "Task" or "?".
    /// </summary>
    public static string BuildUserDailyReportMarkdown(
        string date,
        DailyReportUser user,
        string? scopeLabel = null)
    {
        var lines = new List<string>
        {
            $"# End-of-day report — {user.UserName}",
            string.Empty,
            $"**Date:** {date}",
        };
        if (!string.IsNullOrWhiteSpace(scopeLabel))
            lines.Add($"**Departments:** {scopeLabel}");
        lines.Add(string.Empty);

        if (user.TasksCreated.Count > 0)
        {
            lines.Add($"## Tasks created ({user.TasksCreated.Count})");
            lines.Add(BulletList(user.TasksCreated.Select(t => t.TaskTitle ?? "Task")));
            lines.Add(string.Empty);
        }

        if (user.TasksStatusChanged.Count > 0)
        {
            lines.Add($"## Tasks status changed ({user.TasksStatusChanged.Count})");
            lines.Add(BulletList(user.TasksStatusChanged.Select(t =>
                $"{t.TaskTitle ?? "Task"}: {t.OldValue ?? "?"} → {t.NewValue ?? "?"}")));
            lines.Add(string.Empty);
        }

        if (user.TasksAssigned.Count > 0)
        {
            lines.Add($"## Tasks assigned ({user.TasksAssigned.Count})");
            lines.Add(BulletList(user.TasksAssigned.Select(t => t.TaskTitle ?? "Task")));
            lines.Add(string.Empty);
        }

        if (user.TasksTitleUpdated.Count > 0)
        {
            lines.Add($"## Tasks title updated ({user.TasksTitleUpdated.Count})");
            lines.Add(BulletList(user.TasksTitleUpdated.Select(t =>
                $"{t.OldValue ?? "?"} → {t.NewValue ?? t.TaskTitle ?? "Task"}")));
            lines.Add(string.Empty);
        }

        if (user.TasksMovedSection.Count > 0)
        {
            lines.Add($"## Tasks moved section ({user.TasksMovedSection.Count})");
            lines.Add(BulletList(user.TasksMovedSection.Select(t =>
                $"{t.TaskTitle ?? "Task"}: {t.OldValue ?? "?"} → {t.NewValue ?? "?"}")));
            lines.Add(string.Empty);
        }

        if (user.FilesUploaded.Count > 0)
        {
            lines.Add($"## Files uploaded ({user.FilesUploaded.Count})");
            lines.Add(BulletList(user.FilesUploaded.Select(f =>
                $"{f.Name} ({FormatBytes(f.SizeBytes)})")));
            lines.Add(string.Empty);
        }

        if (user.MessagesSent.Count > 0)
        {
            lines.Add($"## Channel messages ({user.MessagesSent.Count})");
            lines.Add(BulletList(user.MessagesSent.Select(m =>
                $"#{m.ChannelName ?? m.ChannelId}: {m.Content}")));
            lines.Add(string.Empty);
        }

        // Trims the blank line left after the last section so the file ends with exactly one
        // newline.
        return string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
    }

    /// <summary>Scope markdown + one file per user with activity.</summary>
    public static byte[] BuildDailyReportZip(DailyReport report)
    {
        // Computed once and reused, so the scope file and every user file show the same department
        // label.
        var scope = ScopeLabel(report);
        // leaveOpen keeps the memory stream usable after the archive is disposed; the archive must
        // be disposed first so the zip directory is written before ToArray.
        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The "00-" prefix makes the scope file sort ahead of the dated per-user files.
            var scopeEntry = archive.CreateEntry("00-scope.md");
            using (var writer = new StreamWriter(scopeEntry.Open(), Encoding.UTF8))
            {
                writer.Write(BuildScopeMarkdown(report, scope));
            }

            // Case-insensitive set of names already written, so users whose names slugify alike
            // still get separate entries.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in report.Users.Where(UserHasDailyActivity))
            {
                var fileName = DailyReportFileName(report.Date, user.UserName);
                // On a clash the counter is appended to the name before slugifying: a second "Dev
                // Team" becomes "<date>_dev-team-2.md", a third "-3", and so on.
                for (var n = 2; !usedNames.Add(fileName); n++)
                    fileName = DailyReportFileName(report.Date, $"{user.UserName} {n}");
                var userEntry = archive.CreateEntry(fileName);
                // Disposed at the end of each pass, which flushes and closes the entry before the
                // next CreateEntry; create mode allows only one open entry at a time.
                using var writer = new StreamWriter(userEntry.Open(), Encoding.UTF8);
                writer.Write(BuildUserDailyReportMarkdown(report.Date, user, scope));
            }
        }

        return ms.ToArray();
    }

    private static string BuildScopeMarkdown(DailyReport report, string scope)
    {
        // Counts active users against all users, so inactive users appear only in this total.
        var withActivity = report.Users.Count(UserHasDailyActivity);
        var lines = new List<string>
        {
            "# End-of-day report",
            string.Empty,
            $"**Date:** {report.Date}",
            $"**Departments:** {scope}",
            $"**People with activity:** {withActivity} of {report.Users.Count}",
            string.Empty,
        };
        return string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// FormKD splits accented letters into base letter plus combining mark; the marks in
    /// U+0300–U+036F are then removed.
    /// </summary>
    private static string SlugifyUserName(string name)
    {
        var normalized = name.Normalize(NormalizationForm.FormKD);
        var withoutMarks = Regex.Replace(normalized, @"[\u0300-\u036f]", string.Empty);
        // Drops everything but word characters, whitespace and hyphens, then turns whitespace runs
        // into single hyphens: "Café  Ops!" becomes "cafe-ops".
        var slug = Regex.Replace(withoutMarks, @"[^\w\s-]", string.Empty).Trim();
        slug = Regex.Replace(slug, @"\s+", "-").ToLowerInvariant();
        // A name with no usable characters falls back to "user".
        return string.IsNullOrWhiteSpace(slug) ? "user" : slug;
    }

    private static string BulletList(IEnumerable<string> items) =>
        string.Join(Environment.NewLine, items.Select(item => $"- {item}"));

    /// <summary>
    /// Always reported in MB with two decimals in the current culture, e.g. 1,572,864 bytes gives
    /// "1.50 MB".
    /// </summary>
    private static string FormatBytes(long sizeBytes) =>
        $"{sizeBytes / 1024.0 / 1024.0:0.00} MB";
}
