using System.Reflection.Metadata;

namespace Glass.Core;

public enum TypeDiffStatus { Changed, OnlyInLeft, OnlyInRight }

/// <summary>A type that differs between two assemblies, with its handle on each side (nil where absent).</summary>
public sealed record TypeDiffEntry(string Name, string FullName, TypeDiffStatus Status,
    EntityHandle LeftHandle, EntityHandle RightHandle);

/// <summary>One public type or member that the second assembly adds or drops.</summary>
public sealed record ApiDiffEntry(bool Added, string Signature, NodeKind Kind, EntityHandle Handle);

public sealed record AssemblyDiffReport(string LeftName, string RightName, int LeftTypeCount, int RightTypeCount,
    int Changed, int OnlyLeft, int OnlyRight, int Same, IReadOnlyList<TypeDiffEntry> Differences)
{
    public int TotalDifferences => Changed + OnlyLeft + OnlyRight;
    public bool Identical => TotalDifferences == 0;
}

/// <summary>Compares two assemblies type by type, pairing types by full name.</summary>
public static class AssemblyDiff
{
    public static AssemblyDiffReport Compute(AssemblySession left, AssemblySession right,
        CancellationToken ct = default, Action<int, int>? progress = null)
    {
        var rightByName = new Dictionary<string, TypeItem>(StringComparer.Ordinal);
        foreach (var t in right.Types) rightByName.TryAdd(t.ReflectionName, t);
        var diffs = new List<TypeDiffEntry>();
        int changed = 0, same = 0, total = left.Types.Count + right.Types.Count, done = 0;
        var paired = new HashSet<string>(StringComparer.Ordinal);
        foreach (var l in left.Types)
        {
            ct.ThrowIfCancellationRequested();
            if (rightByName.TryGetValue(l.ReflectionName, out var r))
            {
                paired.Add(l.ReflectionName);
                if (left.GetTypeText(l.Handle) == right.GetTypeText(r.Handle)) same++;
                else { changed++; diffs.Add(new TypeDiffEntry(l.Name, l.ReflectionName, TypeDiffStatus.Changed, l.Handle, r.Handle)); }
            }
            else diffs.Add(new TypeDiffEntry(l.Name, l.ReflectionName, TypeDiffStatus.OnlyInLeft, l.Handle, default));
            progress?.Invoke(++done, total);
        }
        int onlyLeft = diffs.Count - changed;
        foreach (var r in right.Types)
        {
            if (!paired.Contains(r.ReflectionName))
                diffs.Add(new TypeDiffEntry(r.Name, r.ReflectionName, TypeDiffStatus.OnlyInRight, default, r.Handle));
            progress?.Invoke(++done, total);
        }
        diffs.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
        return new AssemblyDiffReport(left.AssemblyName, right.AssemblyName, left.Types.Count, right.Types.Count,
            changed, onlyLeft, diffs.Count - changed - onlyLeft, same, diffs);
    }

    /// <summary>
    /// The public types and members that <paramref name="right"/> adds to or drops from
    /// <paramref name="left"/>. An added row's handle is in right, a dropped row's in left.
    /// </summary>
    public static IReadOnlyList<ApiDiffEntry> PublicApi(AssemblySession left, AssemblySession right)
    {
        var l = PublicSurface(left);
        var r = PublicSurface(right);
        var rows = l.Where(kv => !r.ContainsKey(kv.Key)).Select(kv => new ApiDiffEntry(false, kv.Key, kv.Value.Kind, kv.Value.Handle))
            .Concat(r.Where(kv => !l.ContainsKey(kv.Key)).Select(kv => new ApiDiffEntry(true, kv.Key, kv.Value.Kind, kv.Value.Handle)))
            .ToList();
        rows.Sort((a, b) => string.CompareOrdinal(a.Signature, b.Signature));
        return rows;
    }

    private static Dictionary<string, (NodeKind Kind, EntityHandle Handle)> PublicSurface(AssemblySession s)
    {
        var map = new Dictionary<string, (NodeKind, EntityHandle)>(StringComparer.Ordinal);
        foreach (var t in s.Types.Where(t => t.Accessibility == Accessibility.Public))
        {
            map.TryAdd(t.ReflectionName, (t.Kind, t.Handle));
            foreach (var m in s.GetMembers(t))
                if (m.Accessibility is Accessibility.Public or Accessibility.Protected or Accessibility.ProtectedInternal)
                    map.TryAdd(t.ReflectionName + "." + m.Display, (m.Kind, m.Handle));
        }
        return map;
    }
}
