/*
 * Runs the main window of an assembly browser: it keeps the loaded AssemblySession list, builds
 * the filtered explorer tree from it, and opens types, members and assembly reports as tabbed,
 * read-only editor documents. Loading runs AssemblySession.Load on the thread pool, then adds the
 * session, drops the cached search index and rebuilds the tree on the UI thread. Tree selection
 * and breadcrumbs go through OpenEntity or OpenReport, which create a tab or reuse the unpinned
 * preview tab, start LoadDocText and then call Activate to swap the host editor, restyle tabs and
 * rebuild the breadcrumb and outline. Each editor is registered in _editors (and _textMates or
 * _linkColorizers where used) and must be passed to ForgetEditor when its document goes away. Back
 * and Forward hold Target snapshots rather than documents.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Search;
using AvaloniaEdit.TextMate;
using Glass.Core;
using TextMateSharp.Grammars;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Private, so this language choice stays internal to the window.
    /// </summary>
    private enum DocLang { CSharp, IL }

    private const string SponsorUrl = "https://vendor.example/sponsor";
    private const string TelemetryLegalUrl = "https://vendor.example/glass/telemetry";
    /// <summary>
    /// Shared by every tab built in NewDoc, so tabs do not each allocate their own cursor.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor BeamCursor = new(StandardCursorType.Ibeam);

    /// <summary>
    /// Loaded sessions in load order; RebuildTree makes one explorer root per entry in this order,
    /// and UpdateCounts sums their types.
    /// </summary>
    private readonly List<AssemblySession> _sessions = new();
    /// <summary>
    /// Bound to Tree.ItemsSource in the constructor, so clearing and refilling it is how the
    /// explorer is rebuilt.
    /// </summary>
    private readonly ObservableCollection<ExplorerNode> _roots = new();
    /// <summary>
    /// Kept in the same order as Tabs.Children, since NewDoc appends to both and CloseDoc removes
    /// from both; CloseDoc relies on this index to pick the neighbouring tab.
    /// </summary>
    private readonly List<OpenDoc> _openDocs = new();
    /// <summary>
    /// Keyed by editor so ForgetEditor can drop an editor's colorizer when its document closes.
    /// </summary>
    private readonly Dictionary<TextEditor, LinkColorizer> _linkColorizers = new();
    /// <summary>
    /// Holds only C# editors, since CreateSharedReadOnlyEditor installs TextMate just for those;
    /// SetTheme re-themes every entry here.
    /// </summary>
    private readonly Dictionary<TextEditor, TextMate.Installation> _textMates = new();
    /// <summary>
    /// Every editor made by CreateSharedReadOnlyEditor, so the line-number toggle can reach all of
    /// them.
    /// </summary>
    private readonly List<TextEditor> _editors = new();
    /// <summary>
    /// Navigation history as Target snapshots, so an entry still works after its tab is closed or
    /// its preview tab moves to another entity.
    /// </summary>
    private readonly Stack<Target> _back = new(), _forward = new();
    /// <summary>
    /// One registry serves grammar and theme lookups for every C# editor.
    /// </summary>
    private RegistryOptions _registry = new(ThemeName.DarkPlus);
    private ThemeName _themeName = ThemeName.DarkPlus;
    private OpenDoc? _active;
    /// <summary>
    /// The peek document, tracked separately from _openDocs; closing all assemblies forgets its
    /// editor.
    /// </summary>
    private OpenDoc? _peek;
    private DocLang _lang = DocLang.CSharp;
    private bool _showLineNumbers = true, _outlineVisible, _explorerVisible = true;
    /// <summary>
    /// Set back to null whenever the session list changes, so a cached index never outlives the
    /// sessions it was built from.
    /// </summary>
    private List<SearchEntry>? _searchIndex;

    /// <summary>A type or member of a loaded session: what navigation, menus and rows act on.</summary>
    private sealed record Target(AssemblySession Session, EntityHandle Handle, string Title, NodeKind Kind);

    /// <summary>An open document: its tab, its C# editor (with links) and, once shown, its IL editor.</summary>
    private sealed class OpenDoc
    {
        public required AssemblySession Session { get; init; }
        public required TextEditor Editor { get; init; }
        /// <summary>
        /// Settable because a reused preview tab has its Handle, Title and Kind rewritten by
        /// OpenEntity.
        /// </summary>
        public EntityHandle Handle { get; set; }
        public string Title { get; set; } = "";
        public NodeKind Kind { get; set; }
        /// <summary>
        /// Stays null until the document is first shown as IL; EditorFor creates it, and preview
        /// reuse drops it.
        /// </summary>
        public TextEditor? IlEditor { get; set; }
        /// <summary>
        /// Empty until LoadDocText's result arrives, and reset to empty when a preview tab is
        /// retargeted.
        /// </summary>
        public IReadOnlyList<RefSpan> Refs { get; set; } = Array.Empty<RefSpan>();
        /// <summary>
        /// An unpinned document shows an italic title and may be reused as the session's preview
        /// tab.
        /// </summary>
        public bool Pinned { get; set; }
        /// <summary>
        /// Assigned in NewDoc before the document is stored, so it is never read as null
        /// afterwards.
        /// </summary>
        public Border Tab { get; set; } = null!;
        public TextBlock TabText { get; set; } = null!;
        public Button TabClose { get; set; } = null!;
        /// <summary>
        /// Builds a new record from the current values each time, so a pushed Back entry keeps
        /// pointing at what was shown even after the tab changes.
        /// </summary>
        public Target Location => new(Session, Handle, Title, Kind);
    }

    /// <summary>A kind's glyph at a given size, as rows, tabs, cards and menus draw it.</summary>
    private static Avalonia.Controls.Shapes.Path Glyph(NodeKind kind, double size) => new()
    {
        Data = VsIcons.Glyph(kind), Fill = VsIcons.GlyphBrush(kind), Width = size, Height = size,
        Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>One Go To All row: a type or member, with its lower-cased name and full name.</summary>
    private sealed record SearchEntry(Target Target, string Location, string Lower);

    /// <summary>One breadcrumb menu row.</summary>
    private sealed record CrumbItem(string Text, NodeKind Kind, Action Open);

    /// <summary>One Find Results row; Line is 1-based, 0 for none.</summary>
    private sealed record ResultRow(Target Target, int Line);

    /// <summary>One Document Outline row, under the names CreateMemberRowTemplate binds.</summary>
    private sealed class OutlineEntry
    {
        /// <summary>
        /// Target drives the icon too: IconData and IconFill are derived from its Kind on each
        /// read.
        /// </summary>
        public required Target Target { get; init; }
        public required string Label { get; init; }
        public Geometry? IconData => VsIcons.Glyph(Target.Kind);
        public IBrush? IconFill => VsIcons.GlyphBrush(Target.Kind);
        /// <summary>
        /// The only overlay value set per entry; the overlay brush is the same for all entries.
        /// </summary>
        public Geometry? OverlayData { get; init; }
        public IBrush? OverlayFill => VsIcons.OverlayBrush;
    }

    public MainWindow()
    {
        InitializeComponent();
        // Chosen before any editor exists, because every C# editor loads its TextMate theme from
        // _themeName when created.
        if (Application.Current?.ActualThemeVariant == ThemeVariant.Light) _themeName = ThemeName.LightPlus;
        Tree.ItemsSource = _roots;
        // Outline rows use the same template as other member rows, which binds Label, IconData,
        // IconFill, OverlayData and OverlayFill.
        OutlineList.ItemTemplate = CreateMemberRowTemplate();
        // Each keystroke in the filter box rebuilds the whole tree with the new text.
        Filter.TextChanged += (_, _) => RebuildTree();
        // Tunnel routing lets the window see key presses before the focused editor or text box
        // handles them.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // Styles the C#/IL buttons; with no active document yet, no editor is swapped in.
        SetActiveLang(DocLang.CSharp);
        // With no documents open, this shows the empty state and hides the breadcrumb bar.
        UpdateDocChrome();
    }

    // ---- named controls, looked up in the scope InitializeComponent fills ----
    private T Named<T>(string name) where T : class => NameScope.GetNameScope(this)!.Find<T>(name)!;
    /// <summary>
    /// Each accessor looks its control up again on every read, by a name equal to the property name
    /// through nameof, so renaming a property also needs the matching name in the markup.
    /// </summary>
    private MenuItem ExplorerMenuItem => Named<MenuItem>(nameof(ExplorerMenuItem));
    private MenuItem OutlineMenuItem => Named<MenuItem>(nameof(OutlineMenuItem));
    private TreeView Tree => Named<TreeView>(nameof(Tree));
    private TextBox Filter => Named<TextBox>(nameof(Filter));
    private Button ClearFilter => Named<Button>(nameof(ClearFilter));
    private Button BackBtn => Named<Button>(nameof(BackBtn));
    private Button FwdBtn => Named<Button>(nameof(FwdBtn));
    private Button CsBtn => Named<Button>(nameof(CsBtn));
    private Button IlBtn => Named<Button>(nameof(IlBtn));
    private Grid DocArea => Named<Grid>(nameof(DocArea));
    private StackPanel Tabs => Named<StackPanel>(nameof(Tabs));
    private Border BreadcrumbBar => Named<Border>(nameof(BreadcrumbBar));
    private StackPanel Breadcrumb => Named<StackPanel>(nameof(Breadcrumb));
    private ContentControl DocHost => Named<ContentControl>(nameof(DocHost));
    private StackPanel EmptyState => Named<StackPanel>(nameof(EmptyState));
    private Border PeekPanel => Named<Border>(nameof(PeekPanel));
    private Avalonia.Controls.Shapes.Path PeekIcon => Named<Avalonia.Controls.Shapes.Path>(nameof(PeekIcon));
    private TextBlock PeekHeader => Named<TextBlock>(nameof(PeekHeader));
    private ContentControl PeekHost => Named<ContentControl>(nameof(PeekHost));
    private GridSplitter ResultsSplitter => Named<GridSplitter>(nameof(ResultsSplitter));
    private Border ResultsPanel => Named<Border>(nameof(ResultsPanel));
    private TextBlock ResultsHeader => Named<TextBlock>(nameof(ResultsHeader));
    private ListBox ResultsList => Named<ListBox>(nameof(ResultsList));
    private ListBox OutlineList => Named<ListBox>(nameof(OutlineList));
    private Grid WorkspaceGrid => Named<Grid>(nameof(WorkspaceGrid));
    private GridSplitter OutlineSplitter => Named<GridSplitter>(nameof(OutlineSplitter));
    private Border OutlinePanel => Named<Border>(nameof(OutlinePanel));
    private TextBlock StatusCount => Named<TextBlock>(nameof(StatusCount));
    private ProgressBar StatusProgress => Named<ProgressBar>(nameof(StatusProgress));
    private TextBlock StatusLeft => Named<TextBlock>(nameof(StatusLeft));
    private TextBox FindInput => Named<TextBox>(nameof(FindInput));
    private Border FindBox => Named<Border>(nameof(FindBox));
    private TextBox QuickOpenInput => Named<TextBox>(nameof(QuickOpenInput));
    private ListBox QuickOpenList => Named<ListBox>(nameof(QuickOpenList));
    private Border QuickOpen => Named<Border>(nameof(QuickOpen));
    private Popup QuickInfoPopup => Named<Popup>(nameof(QuickInfoPopup));
    private Popup CrumbPopup => Named<Popup>(nameof(CrumbPopup));

    // ---- theme ----
    /// <summary>The current theme's brush for a Vs* key, also for the windows this one opens.</summary>
    internal IBrush ThemeBrush(string key) => (IBrush)this.FindResource(ActualThemeVariant, key)!;

    /// <summary>Binds a property to a Vs* key so it follows theme changes.</summary>
    private static void DynBrush(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target[!property] = new DynamicResourceExtension(key);

    /// <summary>
    /// Tabs and the C#/IL buttons get brushes assigned directly rather than through dynamic
    /// resources, so they are restyled here after the variant changes; controls set up with
    /// DynBrush follow by themselves.
    /// </summary>
    private void SetTheme(ThemeVariant variant, ThemeName textMateTheme)
    {
        if (Application.Current is { } app) app.RequestedThemeVariant = variant;
        _themeName = textMateTheme;
        // The theme is loaded once and shared by every registered C# editor.
        var theme = _registry.LoadTheme(textMateTheme);
        foreach (var tm in _textMates.Values) tm.SetTheme(theme);
        foreach (var doc in _openDocs) StyleTab(doc);
        SetActiveLang(_lang);
        UsageTelemetry.Record("theme-" + (variant == ThemeVariant.Light ? "light" : "dark"));
    }

    private void OnDarkThemeClick(object? sender, RoutedEventArgs e) => SetTheme(ThemeVariant.Dark, ThemeName.DarkPlus);
    private void OnLightThemeClick(object? sender, RoutedEventArgs e) => SetTheme(ThemeVariant.Light, ThemeName.LightPlus);

    // ---- status bar ----
    private void SetBusy(string text)
    {
        StatusLeft.Text = text;
        StatusProgress.IsVisible = true;
    }

    private void SetIdle()
    {
        StatusProgress.IsVisible = false;
        StatusLeft.Text = "Ready";
    }

    /// <summary>
    /// For example, one session with 40 types shows "1 assembly · 40 types", and three sessions
    /// show "3 assemblies · …" with all their types summed.
    /// </summary>
    private void UpdateCounts() =>
        StatusCount.Text = _sessions.Count == 0
            ? "No assemblies"
            : $"{_sessions.Count} assembl{(_sessions.Count == 1 ? "y" : "ies")} · {_sessions.Sum(s => s.Types.Count)} types";

    // ---- opening assemblies ----
    internal void OpenAssembly(string path) => _ = LoadAssemblyAsync(path);

    /// <summary>
    /// Loading runs on the thread pool, but the await returns to the UI thread, so the session list
    /// and tree are only changed there. A file that fails to load leaves the session list untouched
    /// and reports the error in the status bar.
    /// </summary>
    internal async Task LoadAssemblyAsync(string path)
    {
        string file = Path.GetFileName(path);
        SetBusy($"Loading {file}…");
        AssemblySession session;
        try
        {
            // GetFullPath resolves a relative path against the current directory before loading.
            session = await Task.Run(() => AssemblySession.Load(Path.GetFullPath(path)));
        }
        catch (Exception ex)
        {
            SetIdle();
            StatusLeft.Text = $"Could not open {file}: not a .NET assembly ({ex.Message})";
            return;
        }
        _sessions.Add(session);
        // A new session makes any cached search index incomplete, so it is dropped.
        _searchIndex = null;
        RebuildTree();
        SetIdle();
        UpdateCounts();
        StatusLeft.Text = $"Loaded {session.AssemblyName} — {session.Types.Count} types";
        UsageTelemetry.Record("open-assembly");
    }

    /// <summary>
    /// Picked files load one after another, each awaited, so status messages appear in pick order.
    /// </summary>
    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open .NET assembly",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Assemblies") { Patterns = new[] { "*.dll", "*.exe" } }, FilePickerFileTypes.All },
        });
        // Picked items without a local file path are skipped.
        foreach (var f in files)
            if (f.TryGetLocalPath() is { } p) await LoadAssemblyAsync(p);
    }

    private async void OnOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        // Only the first chosen folder is opened.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Open every .NET assembly in a folder" });
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } dir) await OpenFolderAsync(dir);
    }

    /// <summary>
    /// Assemblies load one at a time; a file that fails only reports in the status bar and the next
    /// one still loads, so the final message reflects the last file.
    /// </summary>
    internal async Task OpenFolderAsync(string dir)
    {
        var found = ProjectExporter.AssembliesIn(dir);
        if (found.Count == 0)
        {
            StatusLeft.Text = "No .NET assemblies in " + dir;
            return;
        }
        foreach (var f in found) await LoadAssemblyAsync(f);
    }

    /// <summary>
    /// Documents are closed first so their editors are forgotten while the sessions still exist;
    /// history is cleared because its Targets refer to the dropped sessions, and RebuildTree with
    /// no sessions empties the tree.
    /// </summary>
    private void OnCloseAssemblyClick(object? sender, RoutedEventArgs e)
    {
        foreach (var doc in _openDocs.ToList()) CloseDoc(doc);
        foreach (var w in OwnedWindows.ToList()) w.Close();
        ResultsList.Items.Clear();
        ResultsHeader.Text = "Find Results";
        ShowResultsPanel(false);
        PeekPanel.IsVisible = false;
        ForgetEditor(_peek?.Editor);
        _peek = null;
        _sessions.Clear();
        _searchIndex = null;
        _back.Clear();
        _forward.Clear();
        RebuildTree();
        UpdateCounts();
        UpdateNavButtons();
        StatusLeft.Text = "All assemblies closed.";
    }

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each of the package's assemblies loads in turn through the same path as a picked file.
    /// </summary>
    private async void OpenDependency(NuGetResolver.Dependency dep)
    {
        if (dep.Assemblies.Count == 0)
        {
            StatusLeft.Text = $"{dep.Id} {dep.Version} has no assemblies in the packages folder.";
            return;
        }
        foreach (var a in dep.Assemblies) await LoadAssemblyAsync(a);
    }

    // ---- explorer ----
    /// <summary>Rebuilds the explorer from the loaded sessions, narrowed by the Filter box's text.</summary>
    private void RebuildTree()
    {
        // An empty or whitespace-only filter becomes null below, which means no narrowing at all.
        string q = (Filter.Text ?? "").Trim();
        ClearFilter.IsVisible = q.Length > 0;
        _roots.Clear();
        foreach (var s in _sessions)
        {
            // Roots are expanded after being added, so each assembly shows its namespaces right
            // away.
            var root = AssemblyNode(s, q.Length > 0 ? q : null);
            _roots.Add(root);
            root.IsExpanded = true;
        }
    }

    /// <summary>
    /// Namespace children are created inside the Populate callback rather than here, and the filter
    /// is captured by the closure, so each RebuildTree supplies its own filter.
    /// </summary>
    private ExplorerNode AssemblyNode(AssemblySession session, string? filter = null)
    {
        var node = new ExplorerNode
        {
            Name = session.AssemblyName, Kind = NodeKind.AssemblyRoot, Session = session, HasCode = true,
            Populate = n =>
            {
                // GroupBy keeps the order in which namespaces first appear in session.Types.
                foreach (var g in session.Types.GroupBy(t => t.Namespace))
                {
                    // A type survives if its own name or any member name contains the filter.
                    var types = g.Where(t => filter == null || Matches(session, t, filter)).ToList();
                    // Namespaces with no surviving types are left out, so a filter hides empty
                    // namespaces entirely.
                    if (types.Count == 0) continue;
                    var ns = new ExplorerNode
                    {
                        Name = g.Key, Kind = NodeKind.Namespace, Session = session, Namespace = g.Key,
                        Populate = nn => { foreach (var t in types) nn.Children.Add(TypeNode(session, t, filter)); },
                    };
                    ns.MarkExpandable();
                    n.Children.Add(ns);
                    // While filtering, namespaces open at once so the matching types are visible.
                    if (filter != null) ns.IsExpanded = true;
                }
            },
        };
        node.MarkExpandable();
        return node;
    }

    /// <summary>
    /// If the type name matches, all its members are listed; otherwise only members whose names
    /// match, and the node is expanded. For example, with filter "load", a type named "Loader"
    /// lists every member, while "Session" lists only "LoadAsync".
    /// </summary>
    private ExplorerNode TypeNode(AssemblySession session, TypeItem type, string? filter = null)
    {
        bool typeMatches = filter == null || type.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
        var node = new ExplorerNode
        {
            Name = type.Name, Kind = type.Kind, Handle = type.Handle, Access = type.Accessibility, HasCode = true,
            Session = session, Type = type, Namespace = type.Namespace,
            Populate = n =>
            {
                // filter! cannot be null here: with no filter typeMatches is true and
                // short-circuits the check.
                foreach (var m in session.GetMembers(type))
                    if (typeMatches || m.Name.Contains(filter!, StringComparison.OrdinalIgnoreCase))
                        n.Children.Add(new ExplorerNode
                        {
                            Name = m.Display, Kind = m.Kind, Handle = m.Handle, Access = m.Accessibility, HasCode = true,
                            Session = session, Type = type, Namespace = type.Namespace,
                        });
            },
        };
        node.MarkExpandable();
        if (!typeMatches) node.IsExpanded = true;
        return node;
    }

    /// <summary>
    /// Both checks are case-insensitive substring tests, matching how TypeNode narrows members.
    /// </summary>
    private static bool Matches(AssemblySession session, TypeItem type, string filter) =>
        type.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || session.GetMembers(type).Any(m => m.Name.Contains(filter, StringComparison.OrdinalIgnoreCase));

    private void OnClearFilter(object? sender, RoutedEventArgs e) => Filter.Text = "";
    private void OnFocusFilterClick(object? sender, RoutedEventArgs e) => Filter.Focus();

    private void OnTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only nodes that carry a session act; assembly roots open the info report and code nodes
        // open a preview tab with history.
        if (Tree.SelectedItem is not ExplorerNode { Session: { } session } node) return;
        if (node.Kind == NodeKind.AssemblyRoot) OpenReport(session);
        else if (node.HasCode && !node.Handle.IsNil) OpenEntity(session, node.Handle, node.Title(), node.Kind, false, true);
    }

    private void OnToggleExplorerClick(object? sender, RoutedEventArgs e)
    {
        _explorerVisible = !_explorerVisible;
        // Showing the explorer again always restores a 300-pixel column, and the second column
        // toggles between 1 and 0 pixels with it.
        WorkspaceGrid.ColumnDefinitions[0].Width = new GridLength(_explorerVisible ? 300 : 0);
        WorkspaceGrid.ColumnDefinitions[1].Width = new GridLength(_explorerVisible ? 1 : 0);
        ExplorerMenuItem.IsChecked = _explorerVisible;
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The true argument includes the source itself, so a double-tap on a button or menu item,
        // or inside one, does not maximize.
        if (e.Source is Visual v && (v.FindAncestorOfType<Button>(true) != null || v.FindAncestorOfType<MenuItem>(true) != null)) return;
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    // ---- documents ----
    private void OpenReport(AssemblySession session)
    {
        // One report per session, found by kind; reopening it reuses the existing tab.
        var doc = _openDocs.FirstOrDefault(d => d.Session == session && d.Kind == NodeKind.AssemblyRoot);
        if (doc == null)
        {
            // The report is pinned and has a default handle; preview reuse skips report documents
            // anyway.
            doc = NewDoc(session, default, session.AssemblyName, NodeKind.AssemblyRoot, keep: true);
            SetEditorText(doc.Editor, session.GetAssemblyInfoReport(), false);
        }
        // Called before Activate so Back receives the document being left, not the report.
        RecordLeaving(doc);
        Activate(doc);
    }

    /// <summary>
    /// Opens a type or member in a tab and makes it the active document at once; its C# arrives
    /// off the UI thread. <paramref name="keep"/> opens a kept tab; otherwise the preview tab is reused.
    /// </summary>
    private void OpenEntity(AssemblySession session, EntityHandle handle, string title, NodeKind kind, bool keep, bool addHistory)
    {
        // Reports are excluded so an entity lookup cannot land on a report, whose handle is the
        // default.
        var doc = _openDocs.FirstOrDefault(d => d.Session == session && d.Handle.Equals(handle) && d.Kind != NodeKind.AssemblyRoot);
        // History is recorded before the preview tab may be retargeted, while _active still
        // describes what is leaving.
        if (addHistory) RecordLeaving(doc);
        if (doc == null)
        {
            // The preview is the first unpinned entity tab of the same session; a kept open always
            // makes a new tab instead.
            var preview = keep ? null : _openDocs.FirstOrDefault(d => !d.Pinned && d.Kind != NodeKind.AssemblyRoot && d.Session == session);
            if (preview != null)
            {
                doc = preview;
                // Runs before Handle changes, because ForgetTreeSelection matches the tree
                // selection against the document's current handle.
                ForgetTreeSelection(doc);
                doc.Handle = handle; doc.Title = title; doc.Kind = kind; doc.Refs = Array.Empty<RefSpan>();
                // The IL editor showed the previous entity, so it is dropped and rebuilt on demand
                // by EditorFor.
                ForgetEditor(doc.IlEditor);
                doc.IlEditor = null;
                doc.TabText.Text = title;
                // The icon is the first child of the tab's StackPanel, as NewDoc builds it.
                if (((StackPanel)doc.Tab.Child!).Children[0] is Avalonia.Controls.Shapes.Path icon)
                    (icon.Data, icon.Fill) = (VsIcons.Glyph(kind), VsIcons.GlyphBrush(kind));
            }
            else doc = NewDoc(session, handle, title, kind, keep);
            // Both new and retargeted documents fetch their text in the background here.
            LoadDocText(doc);
        }
        else if (keep) PinDoc(doc);
        Activate(doc);
        UsageTelemetry.Record("open-entity");
    }

    /// <summary>Pushes the active document onto Back when <paramref name="next"/> replaces it.</summary>
    private void RecordLeaving(OpenDoc? next)
    {
        // Nothing is recorded when there is no active document, when it is a report, or when the
        // target is the document already shown. Pushing clears Forward, as in a browser.
        if (_active is not { Kind: not NodeKind.AssemblyRoot } cur || cur == next) return;
        _back.Push(cur.Location);
        _forward.Clear();
    }

    private OpenDoc NewDoc(AssemblySession session, EntityHandle handle, string title, NodeKind kind, bool keep)
    {
        // Reports get a plain editor without TextMate, since they are not C#.
        var editor = CreateLinkedEditor(csharp: kind != NodeKind.AssemblyRoot);
        AttachQuickInfo(editor);
        editor.ContextMenu = BuildEditorMenu();

        var text = new TextBlock { Text = title, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        DynBrush(text, TextBlock.ForegroundProperty, "VsText");
        var close = new Button
        {
            Content = "✕", FontSize = 10, Padding = new Thickness(4, 0), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), IsVisible = false, VerticalAlignment = VerticalAlignment.Center,
        };
        DynBrush(close, TemplatedControl.ForegroundProperty, "VsTextDim");
        var tab = new Border
        {
            Padding = new Thickness(10, 0, 4, 0), Height = 34, Cursor = HandCursor,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    Glyph(kind, 13),
                    text, close,
                },
            },
        };
        var doc = new OpenDoc { Session = session, Editor = editor, Handle = handle, Title = title, Kind = kind, Pinned = keep, Tab = tab, TabText = text, TabClose = close };
        WireTab(doc, tab, close);
        _openDocs.Add(doc);
        // Tabs are appended at the end, matching the position in _openDocs.
        Tabs.Children.Add(tab);
        return doc;
    }

    /// <summary>
    /// The handle is captured before the background work starts, so the continuation can tell
    /// whether the document still shows the same entity.
    /// </summary>
    private void LoadDocText(OpenDoc doc)
    {
        var handle = doc.Handle;
        var session = doc.Session;
        doc.Editor.Text = "// Decompiling…";
        // The continuation runs on the UI thread's scheduler, so it can touch the editor and
        // outline directly.
        Task.Run(() => session.DecompileWithRefs(handle)).ContinueWith(t =>
        {
            // A preview tab may have moved on to another entity meanwhile.
            if (!doc.Handle.Equals(handle) || t.IsFaulted) return;
            doc.Refs = t.Result.Refs;
            SetEditorText(doc.Editor, t.Result.Text, true);
            // The outline only describes the active document, so a background tab skips the
            // refresh.
            if (_active == doc) RefreshOutline();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Every tab is restyled, since the previously active tab must lose its highlight and close
    /// button.
    /// </summary>
    private void Activate(OpenDoc doc)
    {
        _active = doc;
        QuickInfoPopup.IsOpen = false;
        DocHost.Content = EditorFor(doc);
        foreach (var d in _openDocs) StyleTab(d);
        BuildBreadcrumb(doc);
        RefreshOutline();
        UpdateDocChrome();
        UpdateNavButtons();
    }

    private TextEditor EditorFor(OpenDoc doc)
    {
        // Reports always show their text editor, even in IL mode.
        if (_lang == DocLang.CSharp || doc.Kind == NodeKind.AssemblyRoot) return doc.Editor;
        if (doc.IlEditor == null)
        {
            // The IL editor is built on first IL view, and its text is produced synchronously on
            // the UI thread.
            doc.IlEditor = CreateSharedReadOnlyEditor("", csharp: false);
            SetEditorText(doc.IlEditor, doc.Session.DecompileIL(doc.Handle), false);
        }
        return doc.IlEditor;
    }

    private void StyleTab(OpenDoc doc)
    {
        bool active = doc == _active;
        doc.Tab.Background = ThemeBrush(active ? "VsTabActive" : "VsTabInactive");
        // Only the active tab shows its close button.
        doc.TabClose.IsVisible = active;
        // Italic marks an unpinned preview tab.
        doc.TabText.FontStyle = doc.Pinned ? FontStyle.Normal : FontStyle.Italic;
    }

    private void PinDoc(OpenDoc doc)
    {
        doc.Pinned = true;
        StyleTab(doc);
    }

    /// <summary>
    /// Closing the active document activates the tab that slid into its place, or the new last tab.
    /// For example, closing index 2 of three tabs gives Math.Min(2, 1) = 1.
    /// </summary>
    private void CloseDoc(OpenDoc doc)
    {
        int index = _openDocs.IndexOf(doc);
        // A document not in the list is ignored, so closing one twice does nothing.
        if (index < 0) return;
        _openDocs.RemoveAt(index);
        Tabs.Children.Remove(doc.Tab);
        ForgetTreeSelection(doc);
        ForgetEditor(doc.Editor);
        ForgetEditor(doc.IlEditor);
        if (_active != doc) return;
        _active = null;
        if (_openDocs.Count > 0) Activate(_openDocs[Math.Min(index, _openDocs.Count - 1)]);
        else
        {
            DocHost.Content = null;
            OutlineList.ItemsSource = null;
            UpdateDocChrome();
        }
    }

    /// <summary>Clears the tree selection that points at what <paramref name="doc"/> shows, so its row can open it again.</summary>
    private void ForgetTreeSelection(OpenDoc doc)
    {
        // The kind comparison keeps a report, whose handle is the default, from matching a
        // namespace node, which also has no handle.
        if (Tree.SelectedItem is ExplorerNode n && n.Session == doc.Session && n.Handle.Equals(doc.Handle)
            && (n.Kind == NodeKind.AssemblyRoot) == (doc.Kind == NodeKind.AssemblyRoot))
            Tree.SelectedItem = null;
    }

    private void CloseOthers(OpenDoc doc)
    {
        foreach (var d in _openDocs.Where(d => d != doc).ToList()) CloseDoc(d);
        // Activate runs even if doc was already active, because CloseDoc skips activation for
        // documents that were not active.
        Activate(doc);
    }

    /// <summary>The empty state shows while no document is open; the breadcrumb while one is.</summary>
    private void UpdateDocChrome()
    {
        EmptyState.IsVisible = _openDocs.Count == 0;
        BreadcrumbBar.IsVisible = _active != null;
    }

    /// <summary>
    /// Builds up to four crumbs: assembly, namespace, type and member. Each gets a click action
    /// plus a function listing its siblings for the drop-down menu.
    /// </summary>
    private void BuildBreadcrumb(OpenDoc doc)
    {
        Breadcrumb.Children.Clear();
        var session = doc.Session;
        AddCrumb(Breadcrumb, session.AssemblyName, () => OpenReport(session),
            () => _sessions.Select(s => new CrumbItem(s.AssemblyName, NodeKind.AssemblyRoot, () => OpenReport(s))).ToList());
        // If the handle cannot be located, only the assembly crumb is shown.
        if (session.Locate(doc.Handle) is not { } loc) return;
        var nsTypes = session.Types.Where(t => t.Namespace == loc.Namespace).ToList();
        AddCrumb(Breadcrumb, loc.Namespace, () => OpenFirstType(session, loc.Namespace),
            () => session.Types.Select(t => t.Namespace).Distinct()
                .Select(ns => new CrumbItem(ns, NodeKind.Namespace, () => OpenFirstType(session, ns))).ToList());
        var type = nsTypes.FirstOrDefault(t => t.Name == loc.Type);
        // The type crumb does nothing on click when no type of that name is found in the
        // namespace.
        AddCrumb(Breadcrumb, loc.Type, () => { if (type != null) OpenEntity(session, type.Handle, type.Name, type.Kind, false, true); },
            () => nsTypes.Select(t => new CrumbItem(t.Name, t.Kind, () => OpenEntity(session, t.Handle, t.Name, t.Kind, false, true))).ToList());
        // Captured now so the member crumb reopens this entity even if the preview tab later moves
        // elsewhere.
        var here = doc.Location;
        if (loc.Member is { } member && type != null)
            AddCrumb(Breadcrumb, member, () => OpenEntity(session, here.Handle, here.Title, here.Kind, false, true),
                () => session.GetMembers(type).Select(m => new CrumbItem(m.Display, m.Kind, () => OpenEntity(session, m.Handle, m.Display, m.Kind, false, true))).ToList());
    }

    private void OpenFirstType(AssemblySession session, string ns)
    {
        // Opens the first type of the namespace in session order, or nothing if the namespace has
        // none.
        if (session.Types.FirstOrDefault(t => t.Namespace == ns) is { } t) OpenEntity(session, t.Handle, t.Name, t.Kind, false, true);
    }

    /// <summary>
    /// The popup content is rebuilt on each call; a click closes the popup before running the
    /// item's action.
    /// </summary>
    private void ShowCrumbMenu(Control anchor, List<CrumbItem> items)
    {
        var list = new StackPanel { Margin = new Thickness(4) };
        foreach (var it in items)
        {
            var b = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        Glyph(it.Kind, 12),
                        new TextBlock { Text = it.Text, Foreground = ThemeBrush("VsText") },
                    },
                },
            };
            b.Click += (_, _) => { CrumbPopup.IsOpen = false; it.Open(); };
            list.Children.Add(b);
        }
        CrumbPopup.PlacementTarget = anchor;
        CrumbPopup.Child = new Border
        {
            Background = ThemeBrush("VsHeaderBg"), BorderBrush = ThemeBrush("VsBorder"), BorderThickness = new Thickness(1),
            Child = new ScrollViewer { MaxHeight = 400, Content = list },
        };
        CrumbPopup.IsOpen = true;
    }

    // ---- editors ----
    /// <summary>A read-only code editor with TextMate highlighting, folding and the line-number setting.</summary>
    internal TextEditor CreateSharedReadOnlyEditor(string text, bool csharp = true)
    {
        // The font list falls back from one monospace family to the next, ending with the generic
        // monospace.
        var editor = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = _showLineNumbers,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
            FontSize = 13,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        DynBrush(editor, TemplatedControl.BackgroundProperty, "VsEditorBg");
        DynBrush(editor, TemplatedControl.ForegroundProperty, "VsText");
        DynBrush(editor, TextEditor.LineNumbersForegroundProperty, "LineNumberForegroundBrush");
        // IL and report editors get no TextMate installation and so are not listed in _textMates.
        if (csharp)
        {
            var tm = editor.InstallTextMate(_registry);
            tm.SetGrammar(_registry.GetScopeByLanguageId("csharp"));
            tm.SetTheme(_registry.LoadTheme(_themeName));
            _textMates[editor] = tm;
        }
        // Registered so the line-number toggle reaches this editor; ForgetEditor must undo it.
        _editors.Add(editor);
        SetEditorText(editor, text, csharp);
        return editor;
    }

    /// <summary>A read-only editor whose references render as links and navigate on Ctrl+click.</summary>
    private TextEditor CreateLinkedEditor(bool csharp = true)
    {
        var editor = CreateSharedReadOnlyEditor("", csharp);
        // The link brush is read once from the current theme when the editor is created.
        var link = new LinkColorizer(ThemeBrush("VsLink"));
        editor.TextArea.TextView.LineTransformers.Add(link);
        _linkColorizers[editor] = link;
        // Attached after the colorizer so navigation can use the same colorizer instance.
        AttachEditorNavigation(editor, link);
        return editor;
    }

    /// <summary>Drops a closed editor from the theme, line-number and link bookkeeping.</summary>
    private void ForgetEditor(TextEditor? editor)
    {
        // Null is allowed so callers can pass an optional IL or peek editor directly.
        if (editor == null) return;
        _editors.Remove(editor);
        _linkColorizers.Remove(editor);
        // The TextMate installation is disposed only for editors that had one.
        if (_textMates.Remove(editor, out var tm)) tm.Dispose();
    }

    /// <summary>Replaces an editor's text and its folds; a new folding manager lets the using fold start closed.</summary>
    private static void SetEditorText(TextEditor editor, string text, bool csharp)
    {
        editor.Text = text;
        // Tag holds the editor's current FoldingManager, so each call uninstalls the old one
        // before installing a fresh one.
        if (editor.Tag is FoldingManager old) FoldingManager.Uninstall(old);
        var folds = FoldingManager.Install(editor.TextArea);
        editor.Tag = folds;
        // The -1 tells the folding manager there is no error offset, so all computed folds apply.
        folds.UpdateFoldings(CsFolding.Compute(text, csharp)
                .Select(r => new NewFolding(r.Start, r.End) { Name = r.Name, DefaultClosed = r.Closed }), -1);
    }

    private void OnToggleLineNumbers(object? sender, RoutedEventArgs e)
    {
        // Editors created later read _showLineNumbers, so they match the current setting.
        _showLineNumbers = !_showLineNumbers;
        if (sender is MenuItem mi) mi.IsChecked = _showLineNumbers;
        foreach (var ed in _editors) ed.ShowLineNumbers = _showLineNumbers;
    }

    private void SetActiveLang(DocLang lang)
    {
        _lang = lang;
        CsBtn.Foreground = ThemeBrush(lang == DocLang.CSharp ? "VsText" : "VsTextDim");
        IlBtn.Foreground = ThemeBrush(lang == DocLang.IL ? "VsText" : "VsTextDim");
        CsBtn.Background = lang == DocLang.CSharp ? ThemeBrush("VsHover") : Brushes.Transparent;
        IlBtn.Background = lang == DocLang.IL ? ThemeBrush("VsHover") : Brushes.Transparent;
        // Swapping the host may create the IL editor on first use, through EditorFor.
        if (_active != null) DocHost.Content = EditorFor(_active);
    }

    private void OnLangCs(object? sender, RoutedEventArgs e) => SetActiveLang(DocLang.CSharp);
    private void OnLangIl(object? sender, RoutedEventArgs e) => SetActiveLang(DocLang.IL);

    private void CopyName(Target t)
    {
        // Clipboard can be null, in which case only the status text changes.
        Clipboard?.SetTextAsync(t.Title);
        StatusLeft.Text = "Copied " + t.Title;
    }

    private ContextMenu BuildEditorMenu()
    {
        // Each item acts on the reference at the caret; with none there, the status bar says so
        // instead.
        MenuItem item(string header, Action<Target> act, string? gesture = null)
        {
            var mi = new MenuItem { Header = header };
            if (gesture != null) mi.InputGesture = KeyGesture.Parse(gesture);
            mi.Click += (_, _) => { if (CaretTarget() is { } t) act(t); else StatusLeft.Text = "No reference at the caret."; };
            return mi;
        }
        var copy = new MenuItem { Header = "Copy", InputGesture = KeyGesture.Parse("Ctrl+C") };
        copy.Click += (_, _) => CopyActiveSelection();
        return new ContextMenu
        {
            Items =
            {
                item("Go to Definition", GoToDefinition, "F12"),
                item("Peek Definition", PeekDefinition, "Alt+F12"),
                item("Find All References", t => _ = FindReferences(t), "Shift+F12"),
                item("Find Implementations", FindImplementations),
                new Separator(),
                item("View Call Hierarchy", t => OpenHierarchy(HierarchyWindow.Mode.Call, t.Session, t.Handle, t.Title, t.Kind)),
                item("View Type Hierarchy", TypeHierarchy),
                new Separator(),
                copy,
                item("Copy Name", CopyName),
            },
        };
    }

    // ---- self-test and click-test logs ----
    private static void ClickLog(string line)
    {
        // Appends one line beside the app; any write failure is swallowed so logging cannot throw
        // into the caller.
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "glass-clicktest.log"), line + Environment.NewLine); }
        catch { }
    }
}
