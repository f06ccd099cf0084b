using System;
using System.Collections.Generic;

namespace Glass.App;

/// <summary>One foldable region in a document (0-based offsets).</summary>
public readonly record struct FoldRegion(int Start, int End, bool Closed, string? Name);

/// <summary>
/// Computes the foldable regions of a decompiled C# text: the leading `using` block (collapsed by default) and every
/// multi-line curly-brace block. Scanning is context-aware so braces inside strings, char literals and comments don't
/// count. Results are recomputed from scratch on every call.
/// </summary>
public static class CsFolding
{
    /// <summary>
    /// Returns regions sorted by start offset. The using fold, when present, is closed and named;
    /// brace folds are open and unnamed. Offsets are 0-based, with End exclusive.
    /// </summary>
    public static List<FoldRegion> Compute(string text, bool csharp)
    {
        var list = new List<FoldRegion>();

        if (csharp && TryUsingBlock(text, out var usingStart, out var usingEnd))
            list.Add(new FoldRegion(usingStart, usingEnd, true, "using ⋯"));

        // Brace pairs — applied to any text, not only C#.
        foreach (var (s, e) in BracePairs(text))
        {
            // A brace pair with no newline between them stays on one line, so nothing would fold;
            // for "{ x }" no region is added.
            if (text.IndexOf('\n', s, e - s) >= 0)          // only multi-line blocks are worth folding
                list.Add(new FoldRegion(s, e + 1, false, null));
        }

        // The using block and brace pairs are collected separately, and brace pairs come out in
        // order of their closing brace, so a sort by start is needed.
        list.Sort((a, b) => a.Start.CompareTo(b.Start));
        return list;
    }

    private static bool IsUsing(string s) =>
        s.StartsWith("using ", StringComparison.Ordinal) ||
        s.StartsWith("global using ", StringComparison.Ordinal) ||
        s.StartsWith("extern alias ", StringComparison.Ordinal);

    /// <summary>The run of using directives at the top of the file. Requires ≥ 2 usings.</summary>
    private static bool TryUsingBlock(string text, out int start, out int end)
    {
        start = end = -1;
        // The loop runs while pos <= text.Length so a final line with no trailing newline is still
        // read; each branch breaks when nl < 0 so it never runs past the end.
        int usings = 0, pos = 0;
        while (pos <= text.Length)
        {
            int nl = text.IndexOf('\n', pos);
            int lineEnd = nl < 0 ? text.Length : nl;
            string raw = text.Substring(pos, lineEnd - pos);
            string t = raw.Trim();
            int lineStart = pos;
            pos = lineEnd + 1;

            // A blank line ends a block that has already started, but blank lines before the first
            // using are skipped.
            if (t.Length == 0) { if (start != -1) break; if (nl < 0) break; continue; }
            if (IsUsing(t))
            {
                if (start == -1) start = lineStart;
                end = lineStart + raw.TrimEnd('\r').Length;   // fold ends right after the last using (trailing \r dropped)
                usings++;
            }
            else
            {
                if (start != -1) break;                          // the first non-using line ends the block
                // Comments, doc-comment continuation lines and attribute lines before the first
                // using are skipped. Any other code first means there is no using block.
                if (t.StartsWith("//", StringComparison.Ordinal) || t.StartsWith("/*", StringComparison.Ordinal) ||
                    t.StartsWith("*", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal))
                { if (nl < 0) break; continue; }
                return false;
            }
            if (nl < 0) break;
        }
        // A single using is not folded; two or more are needed.
        return usings >= 2;
    }

    /// <summary>All (start = '{', end = '}') offset pairs, context-aware.</summary>
    private static IEnumerable<(int, int)> BracePairs(string t)
    {
        var pairs = new List<(int, int)>();
        var stack = new Stack<int>();
        int i = 0, n = t.Length;
        while (i < n)
        {
            char c = t[i];
            if (c == '/' && i + 1 < n && t[i + 1] == '/') { i += 2; while (i < n && t[i] != '\n') i++; continue; }
            // If the block comment is unterminated, the scan stops near the end and i ends past n,
            // which exits the loop.
            if (c == '/' && i + 1 < n && t[i + 1] == '*') { i += 2; while (i + 1 < n && !(t[i] == '*' && t[i + 1] == '/')) i++; i += 2; continue; }
            // This matches @", $@" and @$" openings; the scan skips to the quote, then treats
            // "" as an escaped quote until a lone quote closes. A plain $" is a regular string below.
            bool verbatim = (c == '@' || c == '$') && i + 1 < n && ((c == '@' && t[i + 1] == '"') || ((t[i + 1] == '$' || t[i + 1] == '@') && i + 2 < n && t[i + 2] == '"'));
            if (verbatim) { while (i < n && t[i] != '"') i++; i++; while (i < n) { if (t[i] == '"') { if (i + 1 < n && t[i + 1] == '"') { i += 2; continue; } i++; break; } i++; } continue; }
            // In a regular string or char literal a backslash skips the next character, so \" and
            // \' never close it.
            if (c == '"') { i++; while (i < n) { if (t[i] == '\\') i += 2; else if (t[i] == '"') { i++; break; } else i++; } continue; }
            if (c == '\'') { i++; while (i < n) { if (t[i] == '\\') i += 2; else if (t[i] == '\'') { i++; break; } else i++; } continue; }
            if (c == '{') { stack.Push(i); i++; continue; }
            // A stray '}' with nothing open is ignored; any '{' left unclosed at the end gives no
            // pair.
            if (c == '}') { if (stack.Count > 0) pairs.Add((stack.Pop(), i)); i++; continue; }
            i++;
        }
        return pairs;
    }
}
