/*
 * Compares two texts line by line using a longest-common-subsequence table and turns the result
 * into rows for a side-by-side view. DiffOps emits '=', '-' and '+' operations, and Compute
 * gathers each run of non-equal operations and pairs its removed and added lines. LinkColorizer
 * underlines and recolors one character range that its host sets on an AvaloniaEdit document.
 */
namespace Glass.App;

public enum DiffKind { Same, Added, Removed, Changed }

/// <summary>One aligned row of a side-by-side diff; a side is null when it has no counterpart.</summary>
public readonly record struct DiffRow(string? Left, string? Right, DiffKind Kind);

/// <summary>Line-aligned diff (LCS) producing the rows of the side-by-side view. Each gap's
/// removed/added lines are paired up in order, opposite each other.</summary>
public static class LineDiff
{
    /// <summary>
    /// Example: left "a\nb\nc" and right "a\nx\ny\nc" give the ops =a, -b, +x, +y, =c, and so the
    /// rows (a,a,Same), (b,x,Changed), (null,y,Added), (c,c,Same).
    /// </summary>
    public static List<DiffRow> Compute(string leftText, string rightText)
    {
        var a = Split(leftText);
        var b = Split(rightText);
        var ops = DiffOps(a, b);
        var rows = new List<DiffRow>(ops.Count);
        int i = 0;
        while (i < ops.Count)
        {
            if (ops[i].Op == '=')
            {
                rows.Add(new DiffRow(ops[i].Line, ops[i].Line, DiffKind.Same));
                i++;
                continue;
            }
            var removed = new List<string>();
            var added = new List<string>();
            while (i < ops.Count && ops[i].Op != '=')
            {
                if (ops[i].Op == '-') removed.Add(ops[i].Line);
                else added.Add(ops[i].Line);
                i++;
            }
            int n = Math.Max(removed.Count, added.Count);
            for (int k = 0; k < n; k++)
            {
                string? l = k < removed.Count ? removed[k] : null;
                string? r = k < added.Count ? added[k] : null;
                var kind = l is not null && r is not null ? DiffKind.Changed : l is not null ? DiffKind.Removed : DiffKind.Added;
                rows.Add(new DiffRow(l, r, kind));
            }
        }
        return rows;
    }

    /// <summary>
    /// Removing '\r' makes CRLF and LF lines compare equal; an empty text yields one empty line,
    /// and a trailing newline yields a final empty line.
    /// </summary>
    private static string[] Split(string text) => text.Replace("\r", "").Split('\n');

    private static List<(char Op, string Line)> DiffOps(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        var result = new List<(char, string)>();
        // The product is taken in long so that large line counts cannot overflow int; for example,
        // 5000 by 5000 lines is 25 million cells, which takes the fallback.
        if ((long)n * m > 20_000_000L)
        {
            // Too large for a full LCS matrix: show it as a straight remove + add.
            foreach (var l in a) result.Add(('-', l));
            foreach (var l in b) result.Add(('+', l));
            return result;
        }
        // lcs[i,j] is the LCS length of the suffixes a[i..] and b[j..]; the extra zero row and
        // column end the recursion.
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        int p = 0, q = 0;
        while (p < n && q < m)
        {
            if (a[p] == b[q])
            {
                result.Add(('=', a[p]));
                p++;
                q++;
            }
            else if (lcs[p + 1, q] >= lcs[p, q + 1])
            {
                result.Add(('-', a[p]));
                p++;
            }
            else
            {
                result.Add(('+', b[q]));
                q++;
            }
        }
        while (p < n) result.Add(('-', a[p++]));
        while (q < m) result.Add(('+', b[q++]));
        return result;
    }
}

/// <summary>
/// Highlights one character range per document with link colors + underline.
/// The host owns the range: it sets <see cref="Start"/>/<see cref="Length"/>.
/// </summary>
public sealed class LinkColorizer : AvaloniaEdit.Rendering.DocumentColorizingTransformer
{
    private readonly Avalonia.Media.IBrush _brush;
    public int Start { get; set; } = -1;
    public int Length { get; set; }
    public LinkColorizer(Avalonia.Media.IBrush brush) { _brush = brush; }

    public void Clear() { Start = -1; Length = 0; }

    protected override void ColorizeLine(AvaloniaEdit.Document.DocumentLine line)
    {
        // A Start of -1 (set initially and by Clear) or a non-positive Length means no link is
        // shown.
        if (Start < 0 || Length <= 0) return;
        int end = Start + Length;
        // The range is clipped to the current line, so a link that spans lines is colored piece by
        // piece on each line it touches.
        if (line.Offset >= end || line.EndOffset <= Start) return;
        int s = Math.Max(Start, line.Offset), e = Math.Min(end, line.EndOffset);
        if (s >= e) return;
        ChangeLinePart(s, e, el =>
        {
            el.TextRunProperties.SetForegroundBrush(_brush);
            el.TextRunProperties.SetTextDecorations(Avalonia.Media.TextDecorations.Underline);
        });
    }
}
