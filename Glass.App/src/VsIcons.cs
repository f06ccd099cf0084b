/*
 * Maps each NodeKind to a vector glyph and a brush, and each Accessibility level to an optional
 * corner badge, for drawing tree-node icons. Every geometry and brush is parsed once into a static
 * field and then shared, so repeated calls for the same kind return the same instance. A caller
 * fills Glyph(kind) with GlyphBrush(kind) for the base icon, then, when Overlay(access) is not
 * null, draws it with OverlayBrush on top. Glyphs and badges share one 16x16 coordinate space, so
 * they stack without offsets.
 */
using Avalonia.Media;
using Glass.Core;

namespace Glass.App;

/// <summary>
/// Visual Studio Solution-Explorer-style icons, drawn as vector stroke-glyphs composed from
/// <see cref="Geometry.Parse"/>. Each <see cref="NodeKind"/> gets an outline shape tinted with a
/// fixed color; accessibility shows as the <see cref="Overlay"/> badge in the bottom-right corner.
/// </summary>
public static class VsIcons
{
    // Base 16x16 viewBox shapes (drawn at ~12x12 with padding)
    private static readonly Geometry Square = Geometry.Parse("M5,3 H11 A2,2 0 0 1 13,5 V11 A2,2 0 0 1 11,13 H5 A2,2 0 0 1 3,11 V5 A2,2 0 0 1 5,3 Z");
    private static readonly Geometry Chamfer = Geometry.Parse("M6.5,3 H13 V11 A2,2 0 0 1 11,13 H3 V5.5 Z");
    /// <summary>
    /// F0 selects the even-odd fill rule, so the inner circle subpath cuts a hole and the struct
    /// glyph fills as a ring.
    /// </summary>
    private static readonly Geometry Ring = Geometry.Parse("F0 M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 Z M8,4.5 A3.5,3.5 0 1 1 8,11.5 A3.5,3.5 0 1 1 8,4.5 Z");
    private static readonly Geometry Circle = Geometry.Parse("M8,2 A6,6 0 1 0 8,14 A6,6 0 1 0 8,2 Z");
    /// <summary>
    /// Properties and constructors both get this shape and are told apart only by brush: blue
    /// versus gold.
    /// </summary>
    private static readonly Geometry Diamond = Geometry.Parse("M8,2.5 L13.5,8 L8,13.5 L2.5,8 Z");
    private static readonly Geometry Triangle = Geometry.Parse("M4,3 L13,8 L4,13 Z");
    /// <summary>
    /// Even-odd fill again: the small inner square becomes a hole in the field glyph.
    /// </summary>
    private static readonly Geometry Box = Geometry.Parse("F0 M4,4 H12 V12 H4 Z M6.5,6.5 H9.5 V9.5 H6.5 Z");
    private static readonly Geometry Bolt = Geometry.Parse("M9.5,2 L4,9 H7 L6.5,14 L12,7 H9 L10.5,2 Z");
    /// <summary>
    /// With even-odd fill, the three inner bars are cut out of the rounded square rather than
    /// painted over it.
    /// </summary>
    private static readonly Geometry Bars = Geometry.Parse("F0 M4,3 H12 A1,1 0 0 1 13,4 V12 A1,1 0 0 1 12,13 H4 A1,1 0 0 1 3,12 V4 A1,1 0 0 1 4,3 Z M5.5,5.5 H10.5 V6.5 H5.5 Z M5.5,7.5 H10.5 V8.5 H5.5 Z M5.5,9.5 H9 V10.5 H5.5 Z");
    private static readonly Geometry Braces = Geometry.Parse("M6.8,2.6 C5.7,2.6 5.6,3.7 5.6,4.9 C5.6,6.3 5.2,7.0 4.2,7.1 L4.2,8.9 C5.2,9.0 5.6,9.7 5.6,11.1 C5.6,12.3 5.7,13.4 6.8,13.4 L6.8,12.2 C6.2,12.2 6.2,11.5 6.2,10.6 C6.2,9.2 5.8,8.4 4.9,8.0 C5.8,7.6 6.2,6.8 6.2,5.4 C6.2,4.5 6.2,3.8 6.8,3.8 Z M9.2,2.6 C10.3,2.6 10.4,3.7 10.4,4.9 C10.4,6.3 10.8,7.0 11.8,7.1 L11.8,8.9 C10.8,9.0 10.4,9.7 10.4,11.1 C10.4,12.3 10.3,13.4 9.2,13.4 L9.2,12.2 C9.8,12.2 9.8,11.5 9.8,10.6 C9.8,9.2 10.2,8.4 11.1,8.0 C10.2,7.6 9.8,6.8 9.8,5.4 C9.8,4.5 9.8,3.8 9.2,3.8 Z");
    /// <summary>
    /// Shared by methods and the assembly root, which differ only in tint: purple versus silver.
    /// </summary>
    private static readonly Geometry Cube = Geometry.Parse("M8,2 L14,5.3 V10.7 L8,14 L2,10.7 V5.3 Z");

    // Access overlays (16x16 space), drawn in the bottom-right quad
    private static readonly Geometry Padlock = Geometry.Parse("M10.4,11.4 H14 V14.6 H10.4 Z M11,11.4 V10.5 A1.2,1.2 0 0 1 13.4,10.5 V11.4 H12.6 V10.5 A0.4,0.4 0 0 0 11.8,10.5 V11.4 Z");
    /// <summary>
    /// Used for both Protected and Private, so those two levels look identical; its last two
    /// subpaths sit within x 12.6 to 14.8, inside the bottom-right badge area.
    /// </summary>
    private static readonly Geometry Key = Geometry.Parse("F0 M11.2,10.6 A1.5,1.5 0 1 0 11.2,13.6 A1.5,1.5 0 1 0 11.2,10.6 Z M11.2,11.5 A0.6,0.6 0 1 1 11.2,12.7 A0.6,0.6 0 1 1 11.2,11.5 Z M12.6,11.5 H14.8 V12.2 H12.6 Z M14.2,12.2 V13 H14.8 V12.2 Z");

    /// <summary>
    /// Brushes are created once and shared by every node of a kind.
    /// </summary>
    private static readonly IBrush Orange = Brush.Parse("#E8A33D");
    private static readonly IBrush Teal = Brush.Parse("#4EC9B0");
    private static readonly IBrush Blue = Brush.Parse("#6CBBF7");
    private static readonly IBrush Purple = Brush.Parse("#C586E4");
    private static readonly IBrush Gold = Brush.Parse("#E8C34A");
    private static readonly IBrush Yellow = Brush.Parse("#F2C744");
    private static readonly IBrush Gray = Brush.Parse("#9DA5B4");
    /// <summary>
    /// Parses the same color string as Purple, so namespaces share a tint with delegates and
    /// methods.
    /// </summary>
    private static readonly IBrush Violet = Brush.Parse("#C586E4");
    /// <summary>
    /// Used for the assembly root and also as the fallback for any kind the switch does not list.
    /// </summary>
    private static readonly IBrush Silver = Brush.Parse("#C8C8C8");
    /// <summary>
    /// Exposed only through OverlayBrush; badges have one color regardless of node kind.
    /// </summary>
    private static readonly IBrush Badge = Brush.Parse("#B7BCC7");

    /// <summary>Primary glyph (one of the shapes above) for this element type.</summary>
    public static Geometry Glyph(NodeKind kind) => kind switch
    {
        NodeKind.Class => Circle,
        NodeKind.Interface => Chamfer,
        NodeKind.Struct => Ring,
        NodeKind.Enum => Bars,
        NodeKind.Delegate => Triangle,
        NodeKind.Method => Cube,
        NodeKind.Field => Box,
        NodeKind.Property => Diamond,
        NodeKind.Constructor => Diamond,
        NodeKind.Event => Bolt,
        NodeKind.Namespace => Braces,
        NodeKind.AssemblyRoot => Cube,
        _ => Square,
    };

    /// <summary>VS tints icons by element type (class/interface/... each have their own color).</summary>
    public static IBrush GlyphBrush(NodeKind kind) => kind switch
    {
        NodeKind.Class => Orange,
        NodeKind.Interface => Teal,
        NodeKind.Struct => Blue,
        NodeKind.Enum => Gold,
        NodeKind.Delegate => Purple,
        NodeKind.Method => Purple,
        NodeKind.Field => Blue,
        NodeKind.Property => Blue,
        NodeKind.Constructor => Gold,
        NodeKind.Event => Yellow,
        NodeKind.Namespace => Violet,
        NodeKind.AssemblyRoot => Silver,
        _ => Silver,
    };

    /// <summary>Accessibility badge, or null when the element needs none (public, like VS).</summary>
    public static Geometry? Overlay(Accessibility access) => access switch
    {
        Accessibility.Internal => Padlock,
        Accessibility.Protected or Accessibility.Private => Key,
        _ => null,
    };

    /// <summary>
    /// Applies to both the padlock and the key; public and every unlisted accessibility return no
    /// overlay, so nothing is painted with it.
    /// </summary>
    public static IBrush OverlayBrush => Badge;
}
