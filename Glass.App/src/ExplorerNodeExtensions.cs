using Glass.Core;

namespace Glass.App;

internal static class ExplorerNodeExtensions
{
    /// <summary>
    /// The text shown for a node's label. Members (methods, fields, properties, events and
    /// constructors) show their <see cref="ExplorerNode.Name"/>; every other node shows its
    /// <see cref="ExplorerNode.FullTitle"/> when one is set, and its name otherwise.
    /// </summary>
    public static string Title(this ExplorerNode n)
    {
        // An empty FullTitle falls back to Name for every kind, members included.
        if (n.FullTitle.Length <= 0)
        {
            return n.Name;
        }

        return ShortOrFullTitle(n);
    }

    private static string ShortOrFullTitle(ExplorerNode n)
    {
        // Members keep their short name even when a FullTitle is set.
        var isMember = n.Kind is NodeKind.Method or NodeKind.Field or NodeKind.Property
            or NodeKind.Event or NodeKind.Constructor;
        return isMember ? n.Name : n.FullTitle;
    }
}
