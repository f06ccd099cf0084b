/*
 * Counts the public types and public methods of a loaded assembly session, tallies the string
 * literals in each type's text, and collects the literals that SecretScanner assigns a category.
 * It then renders those totals as a self-contained HTML page. Analyze walks session.Types once, in
 * order, and returns an ExposureResult. ToHtml reads only that result, so rendering can happen
 * later or be repeated without touching the session. Verdict chooses its sentence by checking the
 * secret count first and the public method count second.
 */
using System.Net;
using System.Text;

namespace Glass.Core;

/// <summary>Result of analysing how exposed an assembly is.</summary>
public sealed record ExposureResult(
    string AssemblyName,
    int PublicTypes,
    int PublicMethods,
    int TotalStrings,
    IReadOnlyList<(string Category, string Value)> Secrets)
{
    /// <summary>One-line plain-English verdict.</summary>
    public string Verdict => (Secrets.Count, PublicMethods) switch
    {
        ( > 0, _) => "Readable and leaking secrets. Anyone with this DLL can read your class and method names in clean C# and extract embedded secrets. Obfuscation is strongly recommended.",
        (_, > 0) => "Fully readable. Your class and method names and logic decompile to clean, readable C#. Obfuscation would make reverse engineering materially harder.",
        _ => "Minimal public surface, but the implementation still decompiles to readable C#.",
    };
}

/// <summary>Builds the "how exposed is my DLL" report.</summary>
public static class ExposureReport
{
    /// <summary>
    /// Progress is reported as (done, total) after every type, including types whose text fails to
    /// load. For example, 3 types report (1,3), (2,3) and (3,3). Cancellation throws out of the
    /// loop and no partial result is returned.
    /// </summary>
    public static ExposureResult Analyze(AssemblySession session, CancellationToken ct = default,
        Action<int, int>? progress = null)
    {
        var publicTypes = 0;
        var publicMethods = 0;
        var totalStrings = 0;
        var secrets = new List<(string, string)>();
        // The dedup key joins category and literal with a NUL character, so pairs such as "a"+"bc"
        // and "ab"+"c" cannot collide.
        var seenSecret = new HashSet<string>();

        var types = session.Types;
        for (var i = 0; i < types.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var t = types[i];

            // Only public types feed the two public counts. If enumerating members throws partway
            // through, the methods already counted stay in the total.
            if (t.Accessibility == Accessibility.Public)
            {
                publicTypes++;
                try
                {
                    foreach (var m in session.GetMembers(t))
                        if (m.Kind == NodeKind.Method && m.Accessibility == Accessibility.Public)
                            publicMethods++;
                }
                catch { }
            }

            // Every type's text is scanned for literals, whatever its accessibility.
            string text;
            try { text = session.GetTypeText(t.Handle); }
            catch { progress?.Invoke(i + 1, types.Count); continue; }

            // totalStrings counts every literal, duplicates included. Because seenSecret.Add runs
            // before the 500 check, duplicates are still tracked after the secret list is full.
            foreach (var (_, literal) in SecretScanner.Literals(text))
            {
                totalStrings++;
                var cat = SecretScanner.Classify(literal);
                if (cat is not null && seenSecret.Add(cat + "\0" + literal) && secrets.Count < 500)
                    secrets.Add((cat, literal));
            }

            progress?.Invoke(i + 1, types.Count);
        }

        return new ExposureResult(session.AssemblyName, publicTypes, publicMethods, totalStrings, secrets);
    }

    /// <summary>Renders the exposure report as a standalone HTML document.</summary>
    public static string ToHtml(ExposureResult r)
    {
        // Every assembly-derived string is HTML-encoded, so a literal containing "<" or "&" cannot
        // break the markup.
        static string E(string s) => WebUtility.HtmlEncode(s);
        var html = new StringBuilder();
        // The $$ raw string treats single braces in the CSS as literal text, while {{...}}
        // interpolates values.
        html.Append($$"""
<!doctype html><html><head><meta charset="utf-8"><title>Exposure Report — {{E(r.AssemblyName)}}</title>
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
<p class="sub">{{E(r.AssemblyName)}} &middot; generated by Glass.NET</p>
<div class="cards">
  <div class="card"><div class="n">{{r.PublicTypes}}</div><div class="l">public types readable</div></div>
  <div class="card"><div class="n">{{r.PublicMethods}}</div><div class="l">public methods readable</div></div>
  <div class="card"><div class="n">{{r.TotalStrings}}</div><div class="l">embedded string literals</div></div>
  <div class="card"><div class="n">{{r.Secrets.Count}}</div><div class="l">possible secrets</div></div>
</div>
<div class="verdict"><b>What this means:</b> {{E(r.Verdict)}}</div>
""");

        // The table appears only when secrets exist. It shows at most 100 of up to 500 entries,
        // and each value is cut to 120 characters plus an ellipsis before encoding. A
        // 200-character value therefore shows its first 120 characters.
        if (r.Secrets.Count > 0)
        {
            html.Append("<h2>Potential secrets found</h2><table><tr><th>Category</th><th>Value</th></tr>");
            foreach (var (cat, val) in r.Secrets.Take(100))
                html.Append($"<tr><td>{E(cat)}</td><td><code>{E(val.Length > 120 ? val[..120] + "…" : val)}</code></td></tr>");
            html.Append("</table>");
        }

        // The closing block is a fixed, non-interpolated raw string that does not depend on the
        // result.
        html.Append("""
<a class="cta" href="https://vendor.example/products/nebula">
  <b>Protect this assembly with Nebula.NET →</b>
  <span>Rename symbols, encrypt strings, flatten control flow and add anti-tamper so this report comes back empty.</span>
</a>
<p class="foot">Static analysis only — the assembly was never executed. Glass.NET is a free tool from Bradeto Labs.</p>
</body></html>
""");
        return html.ToString();
    }
}
