using System.Reflection.Metadata;

namespace Glass.Core;

/// <summary>
/// One row in a hierarchy list - the shared "name + location in the tree" shape
/// that interface implementers, derived types, overrides, and references all use.
/// </summary>
/// <param name="Handle">The row's handle; what clicking the row retargets.</param>
/// <param name="Name">The row text.</param>
/// <param name="Kind">The icon drawn; also lets the panel build its locations path.</param>
/// <param name="InThisAssembly">False dims the row.</param>
/// <param name="Detail">Extra line shown under a cross-assembly row's name: the
/// referencing signature for a member, the referencing source excerpt for a type.</param>
public sealed record HierarchyItem(
    EntityHandle Handle,
    string Name,
    NodeKind Kind,
    bool InThisAssembly,
    string? Detail = null);
