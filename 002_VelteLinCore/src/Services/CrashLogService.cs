/*
 * Writes crash reports as JSON files in a logs folder under the user's application-data directory,
 * and uses a session lock file to detect unclean exits. BeginSession, called at start-up, turns a
 * leftover lock into a DirtyShutdown report and writes a fresh lock; EndSessionClean deletes the
 * lock on a normal exit. Report records exceptions, while ListPending and Delete let
 * CrashReportUploader send the files oldest first and remove each one after it is submitted.
 * Session, report, list and delete calls all share one static lock, and each write first prunes
 * old files so that at most MaxPendingReports remain.
 */
using System.Reflection;
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// Persists client crash reports under %AppData%/VelteLin/logs/ for upload after reconnect.
/// </summary>
public sealed class CrashLogService
{
    /// <summary>
    /// This cap includes the report that is about to be written.
    /// </summary>
    public const int MaxPendingReports = 20;
    public const int MaxTracebackChars = 32768;
    public const string DirtyShutdownSource = "DirtyShutdown";

    /// <summary>
    /// The lock is static, so instances with different roots still run one at a time; it also
    /// guards _default.
    /// </summary>
    private static readonly object Gate = new();
    private static CrashLogService? _default;
    private readonly string _appRoot;
    private readonly string _logsDir;
    private readonly string _lockPath;

    public CrashLogService(string? appRoot = null)
    {
        // The folder is created here, though each file operation calls CreateDirectory again in
        // case it was removed.
        _appRoot = appRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "VelteLin");
        _logsDir = Path.Combine(_appRoot, "logs");
        _lockPath = Path.Combine(_logsDir, "session.lock");
        Directory.CreateDirectory(_logsDir);
    }

    public static CrashLogService Default
    {
        get
        {
            // Skips the lock once the instance exists; creation happens at most once, under Gate.
            if (_default != null)
                return _default;
            lock (Gate)
                return _default ??= new CrashLogService();
        }
    }

    /// <summary>
    /// Passing null makes the next read of Default build a new instance.
    /// </summary>
    public static void SetDefaultForTests(CrashLogService? instance)
    {
        lock (Gate)
            _default = instance;
    }

    public string LogsDirectory => _logsDir;

    /// <summary>
    /// If a previous session left a lock file, record a dirty-shutdown crash and clear the lock.
    /// Always writes a new session lock for the current process.
    /// </summary>
    public ClientCrashReport? BeginSession()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(_logsDir);
            ClientCrashReport? dirty = null;
            if (File.Exists(_lockPath))
            {
                dirty = WriteReportUnlocked(
                    DirtyShutdownSource,
                    "Previous session did not shut down cleanly (possible native crash).",
                    traceback: null,
                    isTerminating: true);
            }

            // The file holds the start time, but only its existence is ever checked.
            File.WriteAllText(_lockPath, DateTimeOffset.UtcNow.ToString("O"));
            return dirty;
        }
    }

    public void EndSessionClean()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(_lockPath))
                    File.Delete(_lockPath);
            }
            catch
            {
                // Best-effort on shutdown.
            }
        }
    }

    public ClientCrashReport Report(string source, Exception? ex, bool isTerminating)
    {
        lock (Gate)
        {
            // A blank exception message falls back to the exception's type name, or to "(null
            // exception)" when ex is null.
            var message = ex?.Message;
            if (string.IsNullOrWhiteSpace(message))
                message = ex?.GetType().FullName ?? "(null exception)";
            return WriteReportUnlocked(source, message, ex?.ToString(), isTerminating);
        }
    }

    public IReadOnlyList<ClientCrashReport> ListPending()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(_logsDir);
            // Sorting the full paths ordinally gives oldest first, because every name starts with
            // a zero-padded yyyyMMddHHmmssfff UTC timestamp.
            var files = Directory.GetFiles(_logsDir, "crash-*.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
            var list = new List<ClientCrashReport>(files.Length);
            foreach (var file in files)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var report = JsonSerializer.Deserialize<ClientCrashReport>(json, ApiJsonOptions.Default);
                    // Corrupt files and reports without a CrashId are skipped but stay on disk.
                    if (report != null && !string.IsNullOrWhiteSpace(report.CrashId))
                        list.Add(report);
                }
                catch
                {
                    // Skip corrupt files; do not block other uploads.
                }
            }

            return list;
        }
    }

    public bool Delete(string? crashId)
    {
        if (string.IsNullOrWhiteSpace(crashId))
            return false;
        lock (Gate)
        {
            // Nothing is looked up by file name: each file is parsed until one has a matching
            // CrashId (case-insensitive), and only that first match is deleted.
            foreach (var file in Directory.GetFiles(_logsDir, "crash-*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var report = JsonSerializer.Deserialize<ClientCrashReport>(json, ApiJsonOptions.Default);
                    if (report != null &&
                        string.Equals(report.CrashId, crashId, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                        return true;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return false;
        }
    }

    public static string ResolveAppVersion()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Build metadata after the first '+' is dropped; a '+' at index 0 leaves the whole
                // string.
                var plus = info.IndexOf('+');
                return plus > 0 ? info[..plus] : info;
            }

            // Falls back to the first three fields of the assembly version, then to 0.0.0; any
            // reflection error also gives 0.0.0.
            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Callers must hold Gate. Pruning runs before the write, so the new file brings the count to
    /// at most MaxPendingReports.
    /// </summary>
    private ClientCrashReport WriteReportUnlocked(string source, string message, string? traceback,
        bool isTerminating)
    {
        Directory.CreateDirectory(_logsDir);
        TrimOldReportsUnlocked();

        // The "N" format gives 32 hex digits with no dashes. The first 8 go into the file name so
        // that two reports in the same millisecond get different names.
        var crashId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        // Message is capped at 4000 characters. Safe turns a throwing machine-name or user-name
        // read into null, so a report is still written.
        var report = new ClientCrashReport
        {
            CrashId = crashId,
            Source = source,
            Message = Truncate(message, 4000) ?? string.Empty,
            Traceback = Truncate(traceback, MaxTracebackChars),
            IsTerminating = isTerminating,
            AppVersion = ResolveAppVersion(),
            Os = $"{Environment.OSVersion.Platform} {Environment.OSVersion.VersionString}",
            MachineName = Safe(() => Environment.MachineName),
            UserName = Safe(() => Environment.UserName),
            CreatedAt = now.ToString("O")
        };

        var fileName = $"crash-{now:yyyyMMddHHmmssfff}-{crashId[..8]}.json";
        var path = Path.Combine(_logsDir, fileName);
        var json = JsonSerializer.Serialize(report, ApiJsonOptions.Default);
        File.WriteAllText(path, json);
        return report;
    }

    private void TrimOldReportsUnlocked()
    {
        var files = Directory.GetFiles(_logsDir, "crash-*.json")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.CreationTimeUtc)
            .ToList();
        // Keeps the 19 newest files by creation time and deletes the rest. With 25 files, 6 are
        // removed and the write that follows makes 20; failed deletes are ignored, so the count
        // can stay higher.
        foreach (var stale in files.Skip(MaxPendingReports - 1))
        {
            try
            {
                stale.Delete();
            }
            catch
            {
                // ignore
            }
        }
    }

    private static string? Truncate(string? value, int max)
    {
        if (value == null)
            return null;
        return value.Length <= max ? value : value[..max];
    }

    private static string? Safe(Func<string?> getter)
    {
        try
        {
            return getter();
        }
        catch
        {
            return null;
        }
    }
}
