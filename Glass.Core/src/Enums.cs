namespace Glass.Core;

/// <summary>How an item is displayed in the tree, sorted and categorized.</summary>
public enum NodeKind
{
    Type, Class, Interface, Struct, Enum, Delegate, Record,
    Method, Constructor, Property, Constant, Field, Event, EnumMember,
    Namespace, Unavailable, AssemblyRoot,
}

/// <summary>Declared visibility of a type or member, as AssemblySession.MapAccess gives it.</summary>
public enum Accessibility
{
    Public, Private, Protected, Internal, ProtectedInternal, PrivateProtected,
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
