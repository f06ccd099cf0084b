using System.Reflection.Metadata;

namespace Glass.Core
{
    /// <summary>
    /// One row in the member list of a type — a field, property, or method.
    /// Carries a navigation <see cref="Handle"/> (when the decompiler exposed
    /// one) that resolves to the concrete declared handle at click time via
    /// <see cref="AssemblySession.Resolve"/>.
    /// </summary>
    public sealed class MemberItem
    {
        /// <summary>
        /// Plain member name; Display is what distinguishes explicit interface implementations that
        /// share it.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// The name as the decompiler prints it — for an explicit interface
        /// implementation this is the qualified C# name (<c>IBookStore.All</c>,
        /// <c>Combat.X.IDamage.Resolve</c>), which is what makes it unique in
        /// the member list. Falls back to <see cref="Name"/> when the
        /// decompiler has no name for the handle.
        /// </summary>
        public required string Display { get; init; }
        /// <summary>
        /// Only NodeKind.Method rows with public accessibility count toward the report's method
        /// total.
        /// </summary>
        public required NodeKind Kind { get; init; }

        /// <summary>
        /// Navigation handle as exposed by the decompiler. May be
        /// <c>EntityHandle.Nil</c> for members synthesised by implementation
        /// detail — resolution then falls back to a name match over the type.
        /// </summary>
        public EntityHandle Handle { get; init; }

        /// <summary>
        /// True when the member carries the C# <c>static</c> keyword. Set once
        /// when building the list.
        /// </summary>
        public bool IsStatic { get; init; }

        /// <summary>
        /// Declared visibility. Set once when building the list.
        /// </summary>
        public Accessibility Accessibility { get; init; }
    }
}
