/*
 * Sends a user feedback report as a JSON POST and falls back to a mailto link when posting is not
 * allowed or does not succeed. SubmitAsync consults OutboundGate first. PostAsync then serialises
 * BuildPayload's dictionary and posts it to FeedbackUrl. On a false result, an exception or a
 * closed gate, the mailto URI is built from BuildSubject and BuildMailBody. Both the payload and
 * the mail body trim every field, treat null as empty and replace a blank product with "glass".
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Glass.Core;

public sealed class FeedbackReport
{
    public FeedbackCategory Category { get; init; }
    public string Product { get; init; } = "glass";
    public string Version { get; init; } = "";
    public string Os { get; init; } = "";
    public string Message { get; init; } = "";
    public string Email { get; init; } = "";
}

public sealed class FeedbackResult
{
    public bool Sent { get; init; }
    public string? Mailto { get; init; }
}

public static class FeedbackClient
{
    public const string DefaultFeedbackUrl = "https://telemetry.vendor.example/feedback";
    public const string SupportEmail = "support@vendor.example";
    private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// One static client is reused across calls, and its Timeout matches PostTimeout.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = PostTimeout };
    private const string ProductName = "glass";

    /// <summary>
    /// The variable is read on every access, so a change applies to the next post. An empty value
    /// falls back to the default URL.
    /// </summary>
    public static string FeedbackUrl =>
        Environment.GetEnvironmentVariable("GLASS_FEEDBACK_URL") is { Length: > 0 } u ? u : DefaultFeedbackUrl;

    /// <summary>
    /// Lists the same six keys BuildPayload can write.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedFields =
        new[] { "product", "version", "os", "message", "category", "email" };

    /// <summary>
    /// Any value other than BugReport, including an out-of-range enum value, maps to "feedback".
    /// </summary>
    public static string CategoryToken(FeedbackCategory category) =>
        category == FeedbackCategory.BugReport ? "bug" : "feedback";

    public static IReadOnlyDictionary<string, object> BuildPayload(FeedbackReport report)
    {
        var payload = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["product"] = string.IsNullOrWhiteSpace(report.Product) ? ProductName : report.Product.Trim(),
            ["version"] = (report.Version ?? "").Trim(),
            ["os"] = (report.Os ?? "").Trim(),
            ["message"] = (report.Message ?? "").Trim(),
            ["category"] = CategoryToken(report.Category),
        };
        // Email is added only when non-empty after trimming, so the payload holds five or six
        // keys.
        var email = (report.Email ?? "").Trim();
        if (email.Length > 0)
            payload["email"] = email;
        return payload;
    }

    public static string SerializePayload(FeedbackReport report) =>
        JsonSerializer.Serialize(BuildPayload(report));

    public static string BuildSubject(string version)
    {
        var v = (version ?? "").Trim();
        // For example, a version of " 1.2 " yields a subject ending in "v1.2", while an empty
        // version adds no suffix.
        return v.Length == 0 ? "Glass.NET feedback" : "Glass.NET feedback — v" + v;
    }

    public static string BuildMailBody(FeedbackReport report)
    {
        var sb = new StringBuilder();
        // The body holds the message, a separator, then the metadata lines. Email is not included.
        sb.Append((report.Message ?? "").Trim());
        sb.Append("\n\n---\n");
        sb.Append("Product: ").Append(string.IsNullOrWhiteSpace(report.Product) ? ProductName : report.Product.Trim()).Append('\n');
        sb.Append("Version: ").Append((report.Version ?? "").Trim()).Append('\n');
        sb.Append("OS: ").Append((report.Os ?? "").Trim()).Append('\n');
        sb.Append("Category: ").Append(CategoryToken(report.Category));
        return sb.ToString();
    }

    public static string BuildMailto(FeedbackReport report)
    {
        // Subject and body are escaped separately, so "&", "?" and newlines cannot break the query
        // string.
        var subject = Uri.EscapeDataString(BuildSubject(report.Version));
        var body = Uri.EscapeDataString(BuildMailBody(report));
        return $"mailto:{SupportEmail}?subject={subject}&body={body}";
    }

    public static async Task<FeedbackResult> SubmitAsync(
        FeedbackReport report, HttpClient? http = null, CancellationToken ct = default)
    {
        // When the gate is closed no network call is made at all. Exceptions from posting are
        // swallowed and the mailto fallback is used.
        if (OutboundGate.IsOutboundAllowed())
        {
            try
            {
                if (await PostAsync(report, http, ct).ConfigureAwait(false))
                    return new FeedbackResult { Sent = true };
            }
            catch { }
        }

        return new FeedbackResult { Sent = false, Mailto = BuildMailto(report) };
    }

    public static async Task<bool> PostAsync(
        FeedbackReport report, HttpClient? http = null, CancellationToken ct = default)
    {
        var client = http ?? SharedHttp;
        try
        {
            // The request is cancelled by the caller's token or after six seconds, whichever comes
            // first. A non-success status or any exception, including cancellation, returns false,
            // so this method does not throw.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(PostTimeout);
            var body = SerializePayload(report);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(FeedbackUrl, content, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
