/*
 * Shows, as a tree, either the callers of one member or the base and derived types of one type.
 * Every row is an HNode in _roots or in a node's Children, and BuildRow draws it. In call mode the
 * constructor scans for the root's callers, and each "Show callers of selection" click adds the
 * selected node's callers beneath it, so the tree grows one level per request. All scans run on a
 * worker thread and share _cts, so a new scan cancels the previous one and closing the window
 * cancels the current one. Type mode fills two group nodes at once from _session.TypeHierarchy.
 */
using System.Collections.ObjectModel;
using System.Reflection.Metadata;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Glass.Core;

namespace Glass.App;

/// <summary>Call hierarchy (callers of a method, with drill-down) and type hierarchy.</summary>
public sealed class HierarchyWindow : Window
{
    public enum Mode { Call, Type }

    private readonly MainWindow _owner;
    private readonly Mode _mode;
    private readonly AssemblySession _session;
    private readonly ObservableCollection<HNode> _roots = new();
    private readonly TreeView _tree;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    /// <summary>
    /// Token source of the most recent caller scan, replaced by each LoadCallers call; LoadCallers
    /// also compares against it to decide whether its own scan is still the current one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public HierarchyWindow(MainWindow owner, Mode mode, AssemblySession session, EntityHandle handle, string title, NodeKind kind)
    {
        _owner = owner;
        _mode = mode;
        _session = session;
        Width = 540;
        Height = 580;
        Title = (mode == Mode.Call ? "Call Hierarchy — " : "Type Hierarchy — ") + title;
        Background = owner.ThemeBrush("VsWindowBg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = owner.Icon;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 12, 14, 8) };
        header.Children.Add(new Path { Data = VsIcons.Glyph(kind), Fill = VsIcons.GlyphBrush(kind), Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock
        {
            Text = (mode == Mode.Call ? "Calls to  " : "Hierarchy of  ") + title,
            FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = owner.ThemeBrush("VsText"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The second template argument supplies each node's Children; because that is an
        // ObservableCollection, callers added later by a drill-down appear under the node without
        // rebuilding the tree.
        _tree = new TreeView
        {
            ItemsSource = _roots,
            Background = Brushes.Transparent,
            ItemTemplate = new Avalonia.Controls.Templates.FuncTreeDataTemplate<HNode>((n, _) => BuildRow(n), n => n.Children),
        };
        _tree.DoubleTapped += (_, _) =>
        {
            // Group headers, external types and nil handles are not Navigable, so double-clicking
            // them does nothing.
            if (_tree.SelectedItem is HNode n && n.Navigable)
                _owner.NavigateTo(_session, n.Handle, n.Header, n.Kind);
        };

        _progress = new ProgressBar { Height = 3, IsIndeterminate = true, IsVisible = false, Margin = new Thickness(0) };
        _status = new TextBlock { Margin = new Thickness(14, 6), FontSize = 11.5, Foreground = owner.ThemeBrush("VsTextDim") };

        // The scroll viewer is added last so that, with no Dock set, it takes the space left after
        // the header, progress bar, optional buttons and bottom status line.
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_progress, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(_progress);

        if (mode == Mode.Call)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 0, 14, 8) };
            var drill = new Button { Content = "Show callers of selection", Padding = new Thickness(12, 6), Foreground = owner.ThemeBrush("VsText"), Background = owner.ThemeBrush("VsToolBg") };
            drill.Click += async (_, _) => await DrillIntoSelection();
            var open = new Button { Content = "Open in editor", Padding = new Thickness(12, 6), Foreground = owner.ThemeBrush("VsText"), Background = owner.ThemeBrush("VsToolBg") };
            open.Click += (_, _) =>
            {
                if (_tree.SelectedItem is HNode n && n.Navigable)
                    _owner.NavigateTo(_session, n.Handle, n.Header, n.Kind);
            };
            buttons.Children.Add(drill);
            buttons.Children.Add(open);
            DockPanel.SetDock(buttons, Dock.Top);
            root.Children.Add(buttons);
        }

        root.Children.Add(_status);
        var scroll = new ScrollViewer { Content = _tree, Padding = new Thickness(8, 0) };
        root.Children.Add(scroll);
        Content = root;

        if (mode == Mode.Type)
            LoadTypeHierarchy(handle, title, kind);
        else
            _ = LoadCallers(handle, _roots, isRoot: true);

        // Cancelling on close stops a running scan, and LoadCallers then drops its result instead
        // of adding nodes.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Group rows are semibold and dim, and non-navigable items are dim too; the Detail text is
    /// added only when it is non-empty.
    /// </summary>
    private Control BuildRow(HNode n)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center, Height = 22 };
        if (n.Icon is not null)
            row.Children.Add(new Path { Data = n.Icon, Fill = n.IconBrush, Width = 14, Height = 14, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = n.Header, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = n.IsGroup ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = _owner.ThemeBrush(n.IsGroup ? "VsTextDim" : n.Navigable ? "VsText" : "VsTextDim"),
        });
        if (!string.IsNullOrEmpty(n.Detail))
            row.Children.Add(new TextBlock { Text = n.Detail, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = _owner.ThemeBrush("VsTextDim") });
        return row;
    }

    private void LoadTypeHierarchy(EntityHandle handle, string title, NodeKind kind)
    {
        var (baseTypes, derived) = _session.TypeHierarchy(handle);
        var baseRoot = new HNode { Header = $"Base types and interfaces ({baseTypes.Count})", IsGroup = true };
        foreach (var b in baseTypes)
            baseRoot.Children.Add(ItemNode(b));
        var derivedRoot = new HNode { Header = $"Derived types in this assembly ({derived.Count})", IsGroup = true };
        foreach (var d in derived)
            derivedRoot.Children.Add(ItemNode(d));
        _roots.Add(baseRoot);
        _roots.Add(derivedRoot);
        // Expansion is posted at Loaded priority so it runs after the tree has created the
        // TreeViewItem containers for the two group nodes; ContainerFromItem is only useful once
        // those exist.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var r in _roots)
                if (_tree.ContainerFromItem(r) is TreeViewItem tvi)
                    tvi.IsExpanded = true;
        }, DispatcherPriority.Loaded);
        _status.Text = $"{baseTypes.Count} base type(s), {derived.Count} derived type(s)";
    }

    /// <summary>
    /// An item outside this assembly with no Detail shows "(external)" and is not navigable; an
    /// in-assembly item with a nil handle is also not navigable.
    /// </summary>
    private HNode ItemNode(HierarchyItem it) => new HNode
    {
        Header = it.Name, Icon = VsIcons.Glyph(it.Kind), IconBrush = VsIcons.GlyphBrush(it.Kind),
        Detail = it.Detail ?? (it.InThisAssembly ? null : "(external)"),
        Handle = it.Handle, Kind = it.Kind, Navigable = it.InThisAssembly && !it.Handle.IsNil,
    };

    private async Task DrillIntoSelection()
    {
        // Loaded is set before the await, so clicking the button again during the scan cannot add
        // a second copy of the same callers.
        if (_tree.SelectedItem is not HNode sel || !sel.Navigable || sel.Loaded) return;
        sel.Loaded = true;
        await LoadCallers(sel.Handle, sel.Children, isRoot: false);
    }

    /// <summary>
    /// Appends the callers of target to into. Root scans pass _roots, and drill-downs pass the
    /// selected node's Children.
    /// </summary>
    private async Task LoadCallers(EntityHandle target, ObservableCollection<HNode> into, bool isRoot)
    {
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _progress.IsVisible = true;
        _status.Text = "Scanning callers…";
        try
        {
            // The token is passed both to Callers and to Task.Run, so a scan cancelled before it
            // starts never runs.
            var callers = await Task.Run(() => _session.Callers(target, cts.Token), cts.Token);
            // A newer scan or closing the window may have cancelled this one after Callers
            // returned; its results are then discarded.
            if (cts.IsCancellationRequested) return;
            foreach (var c in callers)
                into.Add(new HNode
                {
                    Header = c.Name, Icon = VsIcons.Glyph(c.Kind), IconBrush = VsIcons.GlyphBrush(c.Kind),
                    Detail = c.Detail, Handle = c.Handle, Kind = c.Kind, Navigable = true,
                });
            _status.Text = callers.Count == 0
                ? (isRoot ? "No callers found in this assembly." : "No further callers.")
                : $"{callers.Count} caller(s). Double-click to open; select one and “Show callers of selection” to drill in.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _status.Text = "Call scan failed: " + ex.Message; }
        finally { if (ReferenceEquals(_cts, cts)) _progress.IsVisible = false; }
    }

    private sealed class HNode
    {
        public required string Header { get; init; }
        public Geometry? Icon { get; init; }
        public IBrush? IconBrush { get; init; }
        public string? Detail { get; init; }
        public EntityHandle Handle { get; init; }
        public NodeKind Kind { get; init; }
        public bool Navigable { get; init; }
        public bool IsGroup { get; init; }
        /// <summary>
        /// The only mutable field; it marks that callers were requested for this node.
        /// </summary>
        public bool Loaded { get; set; }
        public ObservableCollection<HNode> Children { get; } = new();
    }
}
