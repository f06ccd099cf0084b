/*
 * Analyze walks every type of an AssemblySession once, counting public types and their public
 * methods, and scans each type's text for string literals, keeping the ones SecretScanner
 * classifies as possible secrets. These results go into an ExposureResult. ToHtml then renders
 * that record as a standalone HTML page and needs nothing but the record. Verdict picks one of
 * three messages from the secret count and the public method count.
 */
using System.Net;
using System.Text;

namespace Glass.Core;

/// <summary>
/// Reverse-engineering exposure report, computed entirely from data Glass
/// already has loaded: public surface and string-literal secret scan. Same
/// inputs on every run, so the report is deterministic.
/// </summary>
public sealed record ExposureResult(
    string AssemblyName,
    int PublicTypes,
    int PublicMethods,
    int TotalStrings,
    IReadOnlyList<(string Category, string Value)> Secrets)
{
    /// <summary>
    /// Secrets take precedence over surface size. For example, two secrets with zero public methods
    /// still give the first message, and only zero secrets with zero public methods gives the
    /// third.
    /// </summary>
    public string Verdict => Secrets.Count > 0
        ? "Readable and leaking secrets. Anyone with this DLL can read your class and method names in "
          + "clean C# and extract embedded secrets. Obfuscation is strongly recommended."
        : PublicMethods > 0
            ? "Fully readable. Your class and method names and logic decompile to clean, readable C#. "
              + "Obfuscation would make reverse engineering materially harder."
            : "Minimal public surface, but the implementation still decompiles to readable C#.";
}

public static class ExposureReport
{
    public static ExposureResult Analyze(
        AssemblySession session,
        CancellationToken ct = default,
        Action<int, int>? progress = null)
    {
        int publicTypes = 0, publicMethods = 0, totalStrings = 0;
        var secrets = new List<(string, string)>();
        // Keys join category, a NUL character and the value, so the same value under two
        // categories counts as two distinct entries.
        var seen = new HashSet<string>();
        var types = session.Types;

        for (int i = 0; i < types.Count; i++)
        {
            // Cancellation is checked once per type, so a token fired mid-type takes effect when
            // the next type starts.
            ct.ThrowIfCancellationRequested();
            var type = types[i];
            // Public methods are counted only inside public types, so a public method on an
            // internal type is not counted. If GetMembers throws partway through, the methods
            // already counted stay counted.
            if (type.Accessibility == Accessibility.Public)
            {
                publicTypes++;
                try
                {
                    foreach (var m in session.GetMembers(type))
                        if (m.Kind == NodeKind.Method && m.Accessibility == Accessibility.Public)
                            publicMethods++;
                }
                catch { /* unreadable member list — still counted the type */ }
            }

            string text;
            // When no text can be produced, progress is still reported before skipping. This means
            // the callback fires once per type, with the first argument running from 1 to
            // types.Count.
            try { text = session.GetTypeText(type.Handle); }
            catch { progress?.Invoke(i + 1, types.Count); continue; }

            foreach (var (_, s) in SecretScanner.Literals(text))
            {
                totalStrings++;
                var category = SecretScanner.Classify(s);
                // A literal classified as category C that appears in three types adds 3 to
                // TotalStrings but only one secrets entry. Once 500 entries are kept, later
                // distinct hits are still counted but not listed.
                if (category != null && seen.Add(category + '\0' + s) && secrets.Count < 500)
                    secrets.Add((category, s));
            }

            progress?.Invoke(i + 1, types.Count);
        }

        return new ExposureResult(session.AssemblyName, publicTypes, publicMethods, totalStrings, secrets);
    }

    public static string ToHtml(ExposureResult r)
    {
        // Every string taken from the assembly or the verdict is HTML-encoded, while the integer
        // counts are inserted directly.
        static string E(string s) => WebUtility.HtmlEncode(s);
        var sb = new StringBuilder();
        // With three dollar signs, only triple braces interpolate, so the single braces in the CSS
        // stay literal.
        sb.Append(
$$$"""
<!doctype html><html><head><meta charset="utf-8"><title>Exposure Report — {{{E(r.AssemblyName)}}}</title>
<style>
  body{font:14px/1.6 'Segoe UI',system-ui,sans-serif;color:#1e1e1e;max-width:820px;margin:40px auto;padding:0 20px}
  h1{font-size:24px;margin:0 0 4px} .sub{color:#666;margin:0 0 24px}
  .cards{display:flex;gap:14px;margin:20px 0}
  .card{flex:1;border:1px solid #e2e2e8;border-radius:10px;padding:16px;background:#fafafb}
  .n{font-size:28px;font-weight:800;color:#0e639c} .l{color:#666;font-size:12px}
  .verdict{border-left:4px solid #e8a33d;background:#fff8ec;padding:14px 16px;border-radius:6px;margin:8px 0 24px}
  table{width:100%;border-collapse:collapse;margin:8px 0} th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #eee;font-size:13px}
  th{color:#666;font-weight:600} code{background:#f3f3f5;padding:1px 5px;border-radius:4px;word-break:break-all}
  .cta{display:block;margin:28px 0;padding:18px 20px;background:linear-gradient(135deg,#38BDF8,#2563EB);color:#fff;border-radius:12px;text-decoration:none}
  .cta b{font-size:16px} .cta span{opacity:.9;font-size:13px;display:block;margin-top:4px}
  .foot{color:#999;font-size:11px;margin-top:32px}
</style></head><body>
<h1>Exposure Report</h1>
<p class="sub">{{{E(r.AssemblyName)}}} &middot; generated by Glass.NET</p>
<div class="cards">
  <div class="card"><div class="n">{{{r.PublicTypes}}}</div><div class="l">public types readable</div></div>
  <div class="card"><div class="n">{{{r.PublicMethods}}}</div><div class="l">public methods readable</div></div>
  <div class="card"><div class="n">{{{r.TotalStrings}}}</div><div class="l">embedded string literals</div></div>
  <div class="card"><div class="n">{{{r.Secrets.Count}}}</div><div class="l">possible secrets</div></div>
</div>
<div class="verdict"><b>What this means:</b> {{{E(r.Verdict)}}}</div>
""");
        if (r.Secrets.Count > 0)
        {
            sb.Append("<h2>Potential secrets found</h2><table><tr><th>Category</th><th>Value</th></tr>");
            // The table lists at most 100 of up to 500 kept secrets, while the card above shows
            // the full count.
            foreach (var (cat, val) in r.Secrets.Take(100))
            {
                // A 200-character value is shown as its first 120 characters plus an ellipsis, and
                // the cut happens before encoding.
                var v = val.Length > 120 ? val[..120] + "…" : val;
                sb.Append($"<tr><td>{E(cat)}</td><td><code>{E(v)}</code></td></tr>");
            }
            sb.Append("</table>");
        }
        // This is a plain raw string with no interpolation, so the closing markup is appended
        // verbatim.
        sb.Append(
"""
<a class="cta" href="https://delta1labs.com/products/nebula">
  <b>Protect this assembly with Nebula.NET →</b>
  <span>Rename symbols, encrypt strings, flatten control flow and add anti-tamper so this report comes back empty.</span>
</a>
<p class="foot">Static analysis only — the assembly was never executed. Glass.NET is a free tool from Bradeto Labs.</p>
</body></html>
""");
        return sb.ToString();
    }
}
