using System.Reflection.Metadata;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using Glass.Core;

namespace Glass.App;

/// <summary>Navigation in the code view: links, Go to Definition, peek, references, hierarchies, history, hover.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Arms are tried top to bottom, so modified forms must come before the bare key: Alt+F12 and
    /// Shift+F12 precede plain F12, and Ctrl+Shift+minus precedes Ctrl+minus, else the broader arm
    /// would take them.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var mods = e.KeyModifiers;
        bool ctrl = mods.HasFlag(KeyModifiers.Control), shift = mods.HasFlag(KeyModifiers.Shift), alt = mods.HasFlag(KeyModifiers.Alt);
        Action? act = e.Key switch
        {
            Key.O when ctrl => () => OnOpenClick(this, e),
            Key.T when ctrl => ShowQuickOpen,
            Key.F12 when alt => () => WithTarget(PeekDefinition),
            Key.F12 when shift => () => WithTarget(t => _ = FindReferences(t)),
            Key.F12 => () => WithTarget(GoToDefinition),
            Key.F when ctrl && shift => ShowFindBox,
            Key.OemSemicolon when ctrl => () => Filter.Focus(),
            Key.OemMinus or Key.Subtract when ctrl && shift => GoForward,
            Key.OemMinus or Key.Subtract when ctrl => GoBack,
            Key.Escape => CloseTopmost() ? () => { } : null,
            _ => null,
        };
        // A null action leaves the key unhandled so it reaches the focused control. Esc runs
        // CloseTopmost while the switch is evaluated and maps to an empty action only when
        // something closed, so an Esc that closed nothing is passed on.
        if (act == null) return;
        act();
        e.Handled = true;
    }

    /// <summary>Esc closes the box or panel that is open, topmost first; false when none was.</summary>
    private bool CloseTopmost()
    {
        // The order sets priority: hover card, Go To All, Find, peek, a non-empty focused filter,
        // and last the results panel.
        if (QuickInfoPopup.IsOpen) QuickInfoPopup.IsOpen = false;
        else if (QuickOpen.IsVisible) QuickOpen.IsVisible = false;
        else if (FindBox.IsVisible) FindBox.IsVisible = false;
        else if (PeekPanel.IsVisible) PeekPanel.IsVisible = false;
        else if (Filter.IsKeyboardFocusWithin && !string.IsNullOrEmpty(Filter.Text)) Filter.Text = "";
        else if (ResultsPanel.IsVisible) ShowResultsPanel(false);
        else return false;
        return true;
    }

    // ---- links under the pointer ----
    private OpenDoc? DocOf(TextEditor editor) =>
        _openDocs.FirstOrDefault(d => d.Editor == editor) ?? (_peek?.Editor == editor ? _peek : null);

    /// <summary>
    /// Caret hits use an inclusive end, so a caret just after a reference's last character still
    /// counts: start 10, length 4 matches offsets 10 to 14. The cast to a nullable span lets
    /// FirstOrDefault return null when none match.
    /// </summary>
    private static RefSpan? RefAtOffset(OpenDoc doc, int offset) =>
        doc.Refs.Where(r => offset >= r.Start && offset <= r.Start + r.Length).Select(r => (RefSpan?)r).FirstOrDefault();

    private RefSpan? RefSpanAt(TextEditor editor, Point point)
    {
        if (DocOf(editor) is not { } doc || editor.GetPositionFromPoint(point) is not { } pos) return null;
        int offset = editor.Document.GetOffset(pos.Location);
        // Pointer hits use an exclusive end, so start 10, length 4 matches only offsets 10 to 13;
        // a point that maps to no text position returns null before any offset is computed.
        return doc.Refs.Where(r => offset >= r.Start && offset < r.Start + r.Length).Select(r => (RefSpan?)r).FirstOrDefault();
    }

    private NavTarget? RefAt(TextEditor editor, Point point) => RefSpanAt(editor, point)?.Target;

    private bool NavigateFromPoint(TextEditor editor, Point point)
    {
        // Returns false when the editor belongs to no open document or peek, or when no reference
        // lies under the point, so callers can tell whether navigation happened.
        if (DocOf(editor) is not { } doc || RefAt(editor, point) is not { } target) return false;
        NavigateTo(doc.Session, target.Handle, target.Title, target.Kind);
        return true;
    }

    /// <summary>Opens a type or member of a session as a tab, recording where it came from.</summary>
    internal void NavigateTo(AssemblySession session, EntityHandle handle, string title, NodeKind kind)
    {
        PeekPanel.IsVisible = false;
        // Passes false then true as the last two arguments; GoBack and GoForward pass false for
        // the last one, and promoting a peek passes true for both.
        OpenEntity(session, handle, title, kind, false, true);
    }

    // ---- what an action acts on ----
    private Target? CaretTarget()
    {
        var doc = _active;
        if (doc == null) return null;
        // The peek editor is used only when the peek panel is visible and holds keyboard focus;
        // otherwise the active tab's editor.
        var editor = PeekPanel.IsVisible && _peek?.Editor.IsKeyboardFocusWithin == true ? _peek.Editor : doc.Editor;
        // DocOf finds the document that owns the chosen editor, so the target's session is the one
        // that produced that text; it falls back to the active document.
        var owner = DocOf(editor) ?? doc;
        return RefAtOffset(owner, editor.CaretOffset) is { } r
            ? new Target(owner.Session, r.Target.Handle, r.Target.Title, r.Target.Kind)
            : null;
    }

    /// <summary>
    /// Explorer nodes without a session or with a nil handle yield no target, and so do all other
    /// objects.
    /// </summary>
    private Target? NodeTarget(object? node) => node switch
    {
        ExplorerNode { Session: { } s, Handle.IsNil: false } n => new Target(s, n.Handle, n.Title(), n.Kind),
        OutlineEntry o => o.Target,
        _ => null,
    };

    /// <summary>The reference at the caret, or the selected explorer node; the tree comes first while it has focus.</summary>
    private Target? CurrentTarget() =>
        Tree.IsKeyboardFocusWithin
            ? NodeTarget(Tree.SelectedItem) ?? CaretTarget()
            : CaretTarget() ?? NodeTarget(Tree.SelectedItem);

    private void WithTarget(Action<Target> act)
    {
        if (CurrentTarget() is { } t) act(t);
        else StatusLeft.Text = "Nothing to act on: put the caret on a reference or select a node.";
    }

    /// <summary>
    /// Context-menu rows take their node from the sender's DataContext rather than from the tree
    /// selection.
    /// </summary>
    private void WithRow(object? sender, Action<Target> act)
    {
        if (NodeTarget((sender as StyledElement)?.DataContext) is { } t) act(t);
        else StatusLeft.Text = "Nothing to act on: this row is no type or member.";
    }

    // ---- actions ----
    private void GoToDefinition(Target t) => NavigateTo(t.Session, t.Handle, t.Title, t.Kind);

    private void PeekDefinition(Target t) => ShowPeek(t.Session, t.Handle, t.Title, t.Kind);

    private void ShowPeek(AssemblySession session, EntityHandle handle, string title, NodeKind kind)
    {
        ForgetEditor(_peek?.Editor);
        var editor = CreateLinkedEditor();
        var (text, refs) = session.DecompileWithRefs(handle);
        SetEditorText(editor, text, true);
        // _peek is an OpenDoc kept outside _openDocs; DocOf checks it after the tabs, so links and
        // hover inside the peek resolve too.
        _peek = new OpenDoc { Session = session, Editor = editor, Handle = handle, Title = title, Kind = kind, Refs = refs };
        PeekHeader.Text = title;
        PeekIcon.Data = VsIcons.Glyph(kind);
        PeekIcon.Fill = VsIcons.GlyphBrush(kind);
        PeekHost.Content = editor;
        PeekPanel.IsVisible = true;
        UsageTelemetry.Record("peek");
    }

    private void OnPromotePeek(object? sender, RoutedEventArgs e)
    {
        if (_peek is not { } p) return;
        PeekPanel.IsVisible = false;
        // Reopens the peeked entity as a tab from the same session and handle, passing true for
        // the fifth argument where NavigateTo passes false.
        OpenEntity(p.Session, p.Handle, p.Title, p.Kind, true, true);
    }

    private void OnClosePeek(object? sender, RoutedEventArgs e) => PeekPanel.IsVisible = false;

    private async Task FindReferences(Target t)
    {
        SetBusy($"Finding references to {t.Title}…");
        // The results panel opens at once with the searching header and no rows, then is replaced
        // when the search ends.
        ShowResults($"Finding references to {t.Title}…", Array.Empty<(string, ResultRow)>());
        bool done = false;
        // Progress arrives on the worker thread and is posted to the UI thread; done keeps posts
        // still queued at completion from overwriting the final status.
        var progress = new Action<int, int>((d, n) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!done) StatusLeft.Text = $"Finding references to {t.Title}… {d}/{n}"; }));
        var callers = await Task.Run(() => t.Session.Callers(t.Handle, default, progress));
        done = true;
        SetIdle();
        // If the session was closed while searching, the results are dropped and the panel keeps
        // its searching header.
        if (!_sessions.Contains(t.Session)) return;
        ShowResults(callers.Count == 0 ? $"No references to {t.Title} found." : $"References to {t.Title} — {callers.Count}",
            callers.Select(c => ($"{c.Name}    {c.Detail}", new ResultRow(new Target(t.Session, c.Handle, c.Name, c.Kind), 0))));
        StatusLeft.Text = callers.Count == 0 ? $"No references to {t.Title} found." : $"{callers.Count} reference(s) to {t.Title}";
        UsageTelemetry.Record("find-references");
    }

    private void FindImplementations(Target t)
    {
        // Unlike FindReferences, this runs synchronously on the UI thread.
        var impls = t.Session.FindImplementations(t.Handle);
        ShowResults(impls.Count == 0 ? $"No implementations of {t.Title} found." : $"Implementations of {t.Title} — {impls.Count}",
            impls.Select(i => (i.Name, new ResultRow(new Target(t.Session, i.Handle, i.Name, i.Kind), 0))));
        StatusLeft.Text = impls.Count == 0 ? $"No implementations of {t.Title} found." : $"{impls.Count} implementation(s) of {t.Title}";
    }

    private void TypeHierarchy(Target t)
    {
        // Only type kinds open a type hierarchy; anything else gets a status message naming its
        // kind in lower case, e.g. "... is a method.".
        if (t.Kind is NodeKind.Class or NodeKind.Interface or NodeKind.Struct or NodeKind.Enum or NodeKind.Delegate or NodeKind.Record or NodeKind.Type)
            OpenHierarchy(HierarchyWindow.Mode.Type, t.Session, t.Handle, t.Title, t.Kind);
        else StatusLeft.Text = "Type Hierarchy needs a type; " + t.Title + " is a " + t.Kind.ToString().ToLowerInvariant() + ".";
    }

    private void OpenHierarchy(HierarchyWindow.Mode mode, AssemblySession session, EntityHandle handle, string title, NodeKind kind)
    {
        // The hierarchy window is shown non-modally with this window as its owner.
        new HierarchyWindow(this, mode, session, handle, title, kind).Show(this);
        UsageTelemetry.Record(mode == HierarchyWindow.Mode.Call ? "call-hierarchy" : "type-hierarchy");
    }

    private void OnGoToDefClick(object? sender, RoutedEventArgs e) => WithTarget(GoToDefinition);
    private void OnFindRefsClick(object? sender, RoutedEventArgs e) => WithTarget(t => _ = FindReferences(t));
    private void OnPeekClick(object? sender, RoutedEventArgs e) => WithTarget(PeekDefinition);
    private void OnFindImplClick(object? sender, RoutedEventArgs e) => WithTarget(FindImplementations);
    private void OnCallHierarchyClick(object? sender, RoutedEventArgs e) =>
        WithTarget(t => OpenHierarchy(HierarchyWindow.Mode.Call, t.Session, t.Handle, t.Title, t.Kind));
    private void OnTypeHierarchyClick(object? sender, RoutedEventArgs e) => WithTarget(TypeHierarchy);

    private void OnCtxGoToDef(object? sender, RoutedEventArgs e) => WithRow(sender, GoToDefinition);
    private void OnCtxFindRefs(object? sender, RoutedEventArgs e) => WithRow(sender, t => _ = FindReferences(t));
    private void OnCtxFindImpl(object? sender, RoutedEventArgs e) => WithRow(sender, FindImplementations);
    private void OnCtxCallHierarchy(object? sender, RoutedEventArgs e) =>
        WithRow(sender, t => OpenHierarchy(HierarchyWindow.Mode.Call, t.Session, t.Handle, t.Title, t.Kind));
    private void OnCtxTypeHierarchy(object? sender, RoutedEventArgs e) => WithRow(sender, TypeHierarchy);
    private void OnCtxCopyName(object? sender, RoutedEventArgs e) => WithRow(sender, CopyName);

    // ---- history ----
    private void GoBack()
    {
        // The current location is pushed to the forward stack unless the active tab is an assembly
        // root; either way the top of the back stack is popped and opened.
        if (_back.Count == 0) return;
        if (_active is { Kind: not NodeKind.AssemblyRoot } cur) _forward.Push(cur.Location);
        var t = _back.Pop();
        // Opens with false as the last argument, where NavigateTo passes true.
        OpenEntity(t.Session, t.Handle, t.Title, t.Kind, false, false);
    }

    private void GoForward()
    {
        if (_forward.Count == 0) return;
        // Mirrors GoBack with the two stacks swapped.
        if (_active is { Kind: not NodeKind.AssemblyRoot } cur) _back.Push(cur.Location);
        var t = _forward.Pop();
        OpenEntity(t.Session, t.Handle, t.Title, t.Kind, false, false);
    }

    private void UpdateNavButtons()
    {
        // Each button is enabled only while its stack has at least one entry.
        BackBtn.IsEnabled = _back.Count > 0;
        FwdBtn.IsEnabled = _forward.Count > 0;
    }

    private void OnBackClick(object? sender, RoutedEventArgs e) => GoBack();
    private void OnForwardClick(object? sender, RoutedEventArgs e) => GoForward();

    // ---- hover card ----
    private void AttachQuickInfo(TextEditor editor)
    {
        // On each hover, the reference under the pointer (exclusive-end test) supplies quick info
        // and its declaring location; hovering over plain text leaves the card as it was.
        editor.TextArea.TextView.PointerHover += (_, e) =>
        {
            if (DocOf(editor) is not { } doc || RefSpanAt(editor, e.GetPosition(editor)) is not { } span) return;
            var info = doc.Session.QuickInfo(span.Target.Handle);
            var loc = doc.Session.Locate(span.Target.Handle);
            QuickInfoPopup.Placement = Avalonia.Controls.PlacementMode.Pointer;
            QuickInfoPopup.PlacementTarget = editor;
            // Below the pointer rather than under it, so the card does not end the hover it shows.
            QuickInfoPopup.HorizontalOffset = 4;
            QuickInfoPopup.VerticalOffset = 18;
            // Blank quick info falls back to the reference's title. The second line reads "in
            // Namespace" when Locate gives no member and "in Namespace.Type" otherwise, and is
            // left out when Locate returns null.
            QuickInfoPopup.Child = BuildQuickInfoCard(span.Target.Kind, string.IsNullOrWhiteSpace(info) ? span.Target.Title : info,
                loc is { } l ? (l.Member == null ? "in " + l.Namespace : $"in {l.Namespace}.{l.Type}") : null);
            QuickInfoPopup.IsOpen = true;
        };
        // The card closes as soon as the pointer moves and the hover ends.
        editor.TextArea.TextView.PointerHoverStopped += (_, _) => QuickInfoPopup.IsOpen = false;
    }

    private Control BuildQuickInfoCard(NodeKind kind, string text, string? second)
    {
        var body = new StackPanel { Spacing = 3 };
        // Wrapping with MaxWidth 640 keeps long signatures from stretching the card sideways.
        body.Children.Add(new TextBlock { Text = text, FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"), FontSize = 12.5, Foreground = ThemeBrush("VsText"), TextWrapping = TextWrapping.Wrap, MaxWidth = 640 });
        if (!string.IsNullOrEmpty(second))
            body.Children.Add(new TextBlock { Text = second, FontSize = 11.5, Foreground = ThemeBrush("VsTextDim") });
        return new Border
        {
            Background = ThemeBrush("VsHeaderBg"), BorderBrush = ThemeBrush("VsBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 7),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    Glyph(kind, 14),
                    body,
                },
            },
        };
    }

    // ---- Find Results panel ----
    private void ShowResultsPanel(bool show)
    {
        // Rows 3 and 4 of DocArea get 4 and 220 units when shown and 0 when hidden, so the space
        // collapses with the panel and splitter.
        ResultsPanel.IsVisible = ResultsSplitter.IsVisible = show;
        DocArea.RowDefinitions[3].Height = new GridLength(show ? 4 : 0);
        DocArea.RowDefinitions[4].Height = new GridLength(show ? 220 : 0);
    }

    private void ShowResults(string header, IEnumerable<(string Text, ResultRow Row)> rows)
    {
        ResultsHeader.Text = header;
        // Replaces earlier results entirely; each row's ResultRow is kept in Tag for
        // OnResultActivated.
        ResultsList.Items.Clear();
        foreach (var (text, row) in rows)
        {
            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 7,
                Children =
                {
                    Glyph(row.Target.Kind, 13),
                    new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                },
            };
            DynBrush(line.Children[1], TextBlock.ForegroundProperty, "VsText");
            ResultsList.Items.Add(new ListBoxItem { Content = line, Tag = row, Padding = new Thickness(8, 2) });
        }
        ShowResultsPanel(true);
    }

    private void OnToggleResultsClick(object? sender, RoutedEventArgs e) => ShowResultsPanel(!ResultsPanel.IsVisible);

    private void OnResultActivated(object? sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not ListBoxItem { Tag: ResultRow row }) return;
        var t = row.Target;
        OpenEntity(t.Session, t.Handle, t.Title, t.Kind, false, true);
        if (row.Line > 0 && _active != null) ScrollWhenReady(_active, row.Line, 25);
    }
}
