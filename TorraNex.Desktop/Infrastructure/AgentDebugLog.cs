using System.Text.Json;

namespace TorraNex.Desktop.Infrastructure;

/// <summary>
/// Writes NDJSON diagnostic lines to the first log file that can be written.
/// </summary>
internal static class AgentDebugLog
{
    private const string DebugLogFileName = "debug-348302.log";

    public static void Write(
        string hypothesisId,
        string location,
        string message,
        object? data = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["sessionId"] = "348302",
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["hypothesisId"] = hypothesisId,
            ["location"] = location,
            ["message"] = message,
            ["data"] = data,
        };
        // One JSON object per line, so each call appends a single NDJSON record.
        var line = JsonSerializer.Serialize(payload) + "\n";

        // Writes to the first path that accepts the append and then stops; later paths are tried
        // only on failure.
        foreach (var path in LogPaths())
        {
            try
            {
                File.AppendAllText(path, line);
                break;
            }
            catch
            {
                /* next path */
            }
        }
    }

    private static IEnumerable<string> LogPaths()
    {
        // A non-blank TORRANEX_DEBUG_LOG value takes priority over every other location.
        var env = Environment.GetEnvironmentVariable("TORRANEX_DEBUG_LOG");
        if (!string.IsNullOrWhiteSpace(env))
            yield return Path.GetFullPath(env.Trim());

        var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        // Walks up from the app folder and offers the log beside the nearest TorraNex.sln, if one
        // is found.
        for (var dir = new DirectoryInfo(baseDir); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "TorraNex.sln")))
            {
                yield return Path.GetFullPath(Path.Combine(dir.FullName, DebugLogFileName));
                break;
            }
        }

        yield return Path.GetFullPath(Path.Combine(baseDir, DebugLogFileName));
        // Five levels above the app folder, the last fallback.
        yield return Path.GetFullPath(Path.Combine(
            baseDir, "..", "..", "..", "..", "..", DebugLogFileName));
    }
}
