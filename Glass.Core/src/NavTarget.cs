using System.Reflection.Metadata;

namespace Glass.Core;

/// <summary>
/// Routable target for a type or member reference — carried on coloured
/// spans in decompiled text, on Find Usages results, and as <c>glass:</c> link
/// targets. <paramref name="Handle"/> is resolved at click time through
/// <see cref="AssemblySession.Resolve"/>, never raw-compared.
/// </summary>
public sealed record NavTarget(EntityHandle Handle, string Title, NodeKind Kind);

/// <summary>A colour span over a decompiled document plus the declaration it routes to.</summary>
public readonly record struct RefSpan(int Start, int Length, NavTarget Target);
