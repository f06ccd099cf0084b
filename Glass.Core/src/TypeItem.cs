using ICSharpCode.Decompiler.TypeSystem;
using System.Reflection.Metadata;

namespace Glass.Core
{
    /// <summary>
    /// One row in the type outline — a class, struct, record, enum, interface
    /// or delegate. <see cref="Handle"/> is the navigation handle as exposed
    /// by the decompiler (members may carry an equivalent or resolvable
    /// generic handle); resolution at click time goes through
    /// <see cref="AssemblySession.Resolve"/>, never raw handle comparison.
    /// </summary>
    public sealed class TypeItem
    {
        /// <summary>Simple name without arity or namespace — the outline's primary label.</summary>
        public required string Name { get; init; }

        /// <summary>Parent namespace, or the empty string for global-namespace types.</summary>
        public required string Namespace { get; init; }

        /// <summary>
        /// Decompiler <c>FullTypeName</c> as its ReflectionName string (e.g.
        /// <c>Nebula.IBookStore</c>) — the search index's secondary lower-cased match.
        /// </summary>
        public required string ReflectionName { get; init; }
        /// <summary>
        /// Rows of every kind are scanned for literals; only Accessibility decides whether the type
        /// is counted as public.
        /// </summary>
        public required NodeKind Kind { get; init; }

        /// <summary>
        /// Navigation handle as exposed by the decompiler. May be
        /// <c>EntityHandle.Nil</c> for types synthesised by implementation
        /// detail — resolution then falls back to the definition MetadataToken.
        /// </summary>
        public EntityHandle Handle { get; init; }

        /// <summary>
        /// True when the type carries the C# <c>static</c> keyword. Set once
        /// when building the outline.
        /// </summary>
        public bool IsStatic { get; init; }

        /// <summary>
        /// Declared visibility. Set once when building the outline.
        /// </summary>
        public Accessibility Accessibility { get; init; }

        /// <summary>
        /// Resolved type definition kept alongside the row for use inside the assembly.
        /// </summary>
        internal ITypeDefinition? Definition { get; init; }
    }
}
