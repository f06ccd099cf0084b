/*
 * A tree node for an explorer view that loads its children lazily. MarkExpandable adds a blank
 * placeholder child so the tree draws an expander arrow. The first time IsExpanded becomes true,
 * the placeholder is cleared and the Populate callback fills Children. The icon properties map
 * Kind and Access to glyphs and brushes through VsIcons.
 */
using Avalonia.Media;
using Glass.Core;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;

namespace Glass.App;

public sealed class ExplorerNode : INotifyPropertyChanged
{
    /// <summary>
    /// Set before Populate runs, so population happens at most once; if the callback throws, the
    /// node stays empty and is not retried.
    /// </summary>
    private bool _populated;
    private bool _isExpanded;

    public required string Name { get; init; }
    public required NodeKind Kind { get; init; }
    public EntityHandle Handle { get; init; }
    public Accessibility Access { get; init; }
    public bool HasCode { get; init; }
    public AssemblySession? Session { get; init; }
    public TypeItem? Type { get; init; }
    public string? Namespace { get; init; }
    public string FullTitle { get; init; } = "";
    public Action<ExplorerNode>? Populate { get; init; }

    public ObservableCollection<ExplorerNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged();
            if (value) EnsurePopulated();
        }
    }

    /// <summary>Give this node a lazy-load placeholder so the tree shows an expander arrow.</summary>
    public void MarkExpandable() => Children.Add(Placeholder);

    /// <summary>
    /// Each read builds a new instance, so every node gets its own placeholder.
    /// </summary>
    private static ExplorerNode Placeholder => new() { Name = "", Kind = NodeKind.Unavailable };

    private void EnsurePopulated()
    {
        // Without a Populate callback, any placeholder stays in Children.
        if (_populated || Populate is null) return;
        _populated = true;
        Children.Clear();
        Populate(this);
    }

    public Geometry? IconGeometry => VsIcons.Glyph(Kind);
    public IBrush? IconBrush => VsIcons.GlyphBrush(Kind);
    public Geometry? OverlayGeometry => VsIcons.Overlay(Access);
    public IBrush? OverlayBrush => VsIcons.OverlayBrush;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
