using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Glass.Core;

/// <summary>
/// Privacy-safe usage telemetry. Counts feature/action labels only (no file
/// contents, paths, settings, clipboard or identity). Opt out:
/// GLASS_NO_TELEMETRY=1 env var, or create the file
/// %LOCALAPPDATA%\Glass.NET\no-telemetry (checked on every start).
/// Emission is best-effort; the ingest endpoint may be down — drops are
/// silent, no retry, no queue.
/// </summary>
public static class UsageTelemetry
{
    /// <summary>
    /// Read once at type initialization; changing GLASS_TELEMETRY_URL after first use has no effect
    /// in the running process.
    /// </summary>
    private static readonly string Endpoint =
        Environment.GetEnvironmentVariable("GLASS_TELEMETRY_URL")
            is { Length: > 0 } custom
            ? custom
            : "https://telemetry.example/ingest";
    private const string IngestKey = "YOUR_INGEST_KEY";

    private const string Product = "glass";

    /// <summary>Flush + new sessionId so long-running processes don't look like one mega-session.</summary>
    private const int FlushMinutes = 60;

    private const int HeartbeatSeconds = 60;
    private const string Surface = "gui";
    /// <summary>
    /// One shared client for all posts; the 6 second timeout bounds each send so background tasks
    /// do not linger.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Gate guards Events only, since timer callbacks run on pool threads concurrently with Record.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Events =
        new(StringComparer.Ordinal);
    private static bool _enabled;
    private static string _installId = "";
    private static string _version = "";
    private static string _os = "";
    private static Guid _sessionId;
    private static DateTime _startedUtc;
    private static Timer? _timer;
    private static Timer? _heartbeatTimer;
    private static bool _isCi;

    /// <summary>True unless usage data is turned off by GLASS_NO_TELEMETRY or the no-telemetry marker.</summary>
    public static bool ShareUsageData => !OptedOut();

    /// <summary>True when GLASS_NO_TELEMETRY=1 turns telemetry off, whatever the marker says.</summary>
    public static bool IsEnvForcedOff() => Environment.GetEnvironmentVariable("GLASS_NO_TELEMETRY") == "1";

    /// <summary>Writes or removes the no-telemetry marker; turning sharing off stops emission now.</summary>
    public static void SetShareUsageData(bool share)
    {
        try
        {
            string marker = Path.Combine(DataDir(), "no-telemetry");
            if (share) File.Delete(marker);
            else
            {
                File.WriteAllText(marker, "");
                _enabled = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>Call once at app start. Safe no-op if opted out or on error.</summary>
    public static void Start(string version)
    {
        // Any failure leaves _enabled false, so Record, Flush and Heartbeat stay no-ops.
        try
        {
            if (OptedOut()) return;
            _isCi = DetectCi();
            _version = (version ?? "").Trim();
            _os = SafeOsString();
            _installId = LoadOrCreateInstallId();
            // Telemetry is enabled only after an install-id has been persisted; an empty id means
            // the file could not be read or written.
            if (_installId.Length == 0) return;  // can't persist → never emit
            _enabled = true;
            BeginSession();
            // Roll the session hourly: flush the counts and start a new session.
            _timer = new Timer(_ => FlushAndRoll(), null,
                TimeSpan.FromMinutes(FlushMinutes), TimeSpan.FromMinutes(FlushMinutes));
            // Live-user signal: independent 60s tick, independent of events.
            _heartbeatTimer = new Timer(_ => Heartbeat(), null,
                TimeSpan.FromSeconds(HeartbeatSeconds), TimeSpan.FromSeconds(HeartbeatSeconds));
        }
        catch
        {
            // silent
        }
    }

    /// <summary>Record a feature/action label. Never throws, never blocks.</summary>
    public static void Record(string action)
    {
        // Checked before taking the lock so a disabled or opted-out process pays almost nothing
        // per call.
        if (!_enabled || string.IsNullOrWhiteSpace(action)) return;
        try
        {
            string a = Clean(action);
            if (a.Length == 0) return;
            // Counts per cleaned label; labels that clean to the same text share one counter.
            lock (Gate) Events[a] = Events.TryGetValue(a, out int c) ? c + 1 : 1;
        }
        catch
        {
        }
    }

    /// <summary>Best-effort final flush (short timeout); drops silently on failure.</summary>
    public static void Stop()
    {
        // Stop before Start, or after an opt-out, does nothing; a second call also returns here
        // because _enabled is cleared at the end.
        if (!_enabled) return;
        try
        {
            // Timers are disposed before the final flush so a concurrent roll cannot start a new
            // session during shutdown.
            _timer?.Dispose();
        }
        catch
        {
        }

        try
        {
            _heartbeatTimer?.Dispose();
        }
        catch
        {
        }

        try
        {
            // Waits at most 3 seconds; a slower post is abandoned, and any counts it carried are
            // lost.
            Flush("close")?.Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
        }

        _enabled = false;
    }

    /// <summary>
    /// Counts still pending are discarded here, so callers that must keep them flush first, as
    /// FlushAndRoll does.
    /// </summary>
    private static void BeginSession()
    {
        _sessionId = Guid.NewGuid();
        _startedUtc = DateTime.UtcNow;
        lock (Gate) Events.Clear();
        _ = PostAsync(new Dictionary<string, object?>
        {
            ["type"] = "launch",
            ["installId"] = _installId,
            ["product"] = Product,
            ["version"] = _version,
            ["os"] = _os,
            ["sessionId"] = _sessionId.ToString(),
            ["ts"] = _startedUtc.ToString("O"),
            ["surface"] = Surface,
            ["ci"] = _isCi
        });
    }

    /// <summary>
    /// Runs every FlushMinutes on a timer thread; Gate is held from the flush snapshot until
    /// BeginSession has cleared Events, so no label recorded between them is lost.
    /// </summary>
    private static void FlushAndRoll()
    {
        lock (Gate)
        {
            try
            {
                // Not awaited: the roll must not stall the timer callback on the network.
                _ = Flush("timeout");
            }
            catch
            {
            }

            try
            {
                BeginSession();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sent even when no events were recorded, independent of Flush.
    /// </summary>
    private static void Heartbeat()
    {
        if (!_enabled) return;
        _ = PostAsync(new Dictionary<string, object?>
        {
            ["type"] = "heartbeat",
            ["installId"] = _installId,
            ["product"] = Product,
            ["sessionId"] = _sessionId.ToString(),
            ["ts"] = DateTime.UtcNow.ToString("O"),
            ["surface"] = Surface,
            ["ci"] = _isCi
        });
    }

    /// <summary>Best-effort CI detection from well-known env vars.</summary>
    private static bool DetectCi()
    {
        try
        {
            string[] vars =
            {
                "CI", "TF_BUILD", "GITHUB_ACTIONS", "GITLAB_CI",
                "JENKINS_URL", "TEAMCITY_VERSION", "BUILDKITE",
                "CIRCLECI", "APPVEYOR", "BAMBOO_BUILDKEY", "TRAVIS",
                "CODEBUILD_BUILD_ID"
            };
            foreach (string name in vars)
            {
                string? v = Environment.GetEnvironmentVariable(name);
                // Any non-empty value other than "false" counts, so "0" or "no" still mark a CI
                // run.
                if (!string.IsNullOrEmpty(v) && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static Task Flush(string reason)
    {
        if (!_enabled) return Task.CompletedTask;
        Dictionary<string, int> ev;
        lock (Gate)
        {
            // An empty session sends no "session" message; the launch message already marks the
            // session.
            if (Events.Count == 0) return Task.CompletedTask;
            // Copied under the lock so serialization happens outside it (but for the hourly roll,
            // which holds Gate throughout) and Record is never blocked by network work.
            ev = new Dictionary<string, int>(Events);
            Events.Clear();
        }

        DateTime now = DateTime.UtcNow;
        return PostAsync(new Dictionary<string, object?>
        {
            ["type"] = "session",
            ["installId"] = _installId,
            ["product"] = Product,
            ["version"] = _version,
            ["os"] = _os,
            ["sessionId"] = _sessionId.ToString(),
            ["startedAt"] = _startedUtc.ToString("O"),
            ["endedAt"] = now.ToString("O"),
            ["durationSec"] = (int)Math.Max(0, (now - _startedUtc).TotalSeconds),
            ["reason"] = reason,
            ["surface"] = Surface,
            ["ci"] = _isCi,
            ["events"] = ev
        });
    }

    private static async Task PostAsync(Dictionary<string, object?> payload)
    {
        try
        {
            string json = JsonSerializer.Serialize(payload);
            using var msg = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            msg.Headers.TryAddWithoutValidation("x-usage-key", IngestKey);
            // The response is disposed unread; the status code is not checked, matching the
            // no-retry policy.
            using var _ = await Http.SendAsync(msg).ConfigureAwait(false);
        }
        catch
        {
            // silent: ingest may be down / no network
        }
    }

    private static bool OptedOut()
    {
        // Only the exact value "1" opts out; "true" or "yes" do not.
        if (Environment.GetEnvironmentVariable("GLASS_NO_TELEMETRY") == "1") return true;
        try
        {
            return File.Exists(Path.Combine(DataDir(), "no-telemetry"));
        }
        catch
        {
            // If the data folder cannot be checked, telemetry is treated as not opted out.
            return false;
        }
    }

    private static string LoadOrCreateInstallId()
    {
        try
        {
            string file = Path.Combine(DataDir(), "install-id");
            // A corrupt or unparsable id file is overwritten with a new id.
            if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out Guid g))
                return g.ToString();
            string id = Guid.NewGuid().ToString();
            File.WriteAllText(file, id);
            return id;
        }
        catch
        {
            // No persisted install-id ⇒ no telemetry. Never invent an id.
            return "";
        }
    }

    private static string DataDir()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Glass.NET");
        // Creating the folder here lets LoadOrCreateInstallId write the id file without a separate
        // check.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string SafeOsString()
    {
        try
        {
            return RuntimeInformation.OSDescription + " / " + RuntimeInformation.OSArchitecture;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps letters, digits and "-._:" lowercased, capped at 60 characters, e.g. " Export SBOM! "
    /// becomes "exportsbom".
    /// </summary>
    private static string Clean(string s)
    {
        var sb = new StringBuilder(s.Length);
        string t = s.Trim();
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == ':' || c == '_')
                sb.Append(char.ToLowerInvariant(c));
            if (sb.Length >= 60) break;
        }

        return sb.ToString();
    }
}
