namespace Howl.Core;

public static class HowlPaths
{
    public static string ServiceDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Howl", "Service");
}

/// <summary>The event log file: lines without addresses or identifiers.</summary>
public static class AppEventLog
{
    private static readonly object Gate = new();

    public static string DefaultDirectory { get; set; } = HowlPaths.ServiceDataDir;

    /// <summary>Appends a timestamped line; a failed write never fails the caller.</summary>
    public static void Log(string category, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DefaultDirectory);
                File.AppendAllText(Path.Combine(DefaultDirectory, "events.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{category}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

public static class StartupLog
{
    public static void Write(string attempt, string stage, string message, long elapsedMs) =>
        AppEventLog.Log(stage, $"attempt={attempt}; {message}; elapsedMs={elapsedMs}");

    /// <summary>Names a failure without the addresses or identifiers its message may hold.</summary>
    public static string Failure(Exception e) => "error=" + e.GetType().Name;
}

/// <summary>Startup attempts of the app: which may still start a core.</summary>
public sealed class StartupAttempts
{
    private readonly Dictionary<string, long> _cancelled = new();

    /// <summary>A Guid in "N" form, in lower case.</summary>
    public static bool CanonicalId(string? id) =>
        id is not null && Guid.TryParseExact(id, "N", out _) && id == id.ToLowerInvariant();

    public bool MayStart(string id, long? expires, long nowMs)
    {
        lock (_cancelled)
            return CanonicalId(id) && expires >= nowMs && !_cancelled.ContainsKey(id);
    }

    /// <summary>Remembers a cancelled attempt until its expiry.</summary>
    public void Cancel(string? id, long? expires, long nowMs)
    {
        if (!CanonicalId(id)) return;
        lock (_cancelled)
        {
            foreach (var (old, until) in _cancelled)
                if (until < nowMs) _cancelled.Remove(old);
            _cancelled[id!] = expires ?? long.MaxValue;
        }
    }
}
