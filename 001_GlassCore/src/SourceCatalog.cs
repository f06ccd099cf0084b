using System.Reflection.Metadata;
using ICSharpCode.Decompiler.TypeSystem;

namespace Glass.Core;

/// <summary>How an item is displayed in the tree, sorted and categorized.</summary>
public enum NodeKind
{
    Type, Class, Interface, Struct, Enum, Delegate, Record,
    Method, Constructor, Property, Field, Event, EnumMember,
    Namespace,
}

/// <summary>Kind of feedback submitted by the user.</summary>
public enum FeedbackCategory
{
    /// <summary>
    /// CategoryToken maps only BugReport to "bug". Every other value, including FeatureRequest, is
    /// sent as "feedback".
    /// </summary>
    FeatureRequest,
    BugReport,
}

public sealed class TypeItem
{
    public required string Name { get; init; }
    public required string Namespace { get; init; }
    public required string ReflectionName { get; init; }
    public required NodeKind Kind { get; init; }
    public EntityHandle Handle { get; init; }
    public bool IsStatic { get; init; }
    /// <summary>
    /// ExposureReport counts a type or method as public only when this equals Accessibility.Public.
    /// </summary>
    public Accessibility Accessibility { get; init; }
    internal ITypeDefinition? Definition { get; init; }
}

public sealed class MemberItem
{
    public required string Name { get; init; }
    public required string Display { get; init; }
    public required NodeKind Kind { get; init; }
    public EntityHandle Handle { get; init; }
    public bool IsStatic { get; init; }
    public Accessibility Accessibility { get; init; }
}
