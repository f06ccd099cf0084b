/*
 * Immutable records that tie a metadata entity handle to a display name and node kind.
 */
using System.Reflection.Metadata;

namespace Glass.Core;

public sealed record NavTarget(EntityHandle Handle, string Title, NodeKind Kind);

public readonly record struct RefSpan(int Start, int Length, NavTarget Target);

public sealed record HierarchyItem(EntityHandle Handle, string Name, NodeKind Kind,
                                   bool InThisAssembly, string? Detail = null);
