using Glass.Core;

namespace Glass.App;

internal static class ExplorerNodeExtensions
{
    /// <summary>
    /// Name is used whenever FullTitle is empty, whatever the node kind.
    /// </summary>
    public static string Title(this ExplorerNode n)
    {
        if (n.FullTitle.Length <= 0) return n.Name;
        return ShortOrFullTitle(n);
    }

    // Members show their short name; types and containers show the full title.
    private static string ShortOrFullTitle(ExplorerNode n)
    {
        bool isMember = n.Kind is NodeKind.Method or NodeKind.Field or NodeKind.Property
                                 or NodeKind.Event or NodeKind.EnumMember;
        if (!isMember) return n.FullTitle;
        return n.Name;
    }
}
