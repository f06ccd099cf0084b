/*
 * Builds a window that compares two AssemblySession objects type by type. The constructor lays out
 * the header, progress bar, summary, type list and two read-only editors, then starts LoadReport.
 * LoadReport runs AssemblyDiff.Compute off the UI thread, fills the list with one row per
 * differing type and selects a row, which drives RenderSelected through the list's
 * SelectionChanged event. RenderSelected fetches each side's text for the chosen type, optionally
 * renames identifiers on the right through a loaded JSON map, and aligns the texts with LineDiff
 * so both editors get the same line count plus per-line brushes. Scrolling either editor is
 * mirrored onto the other, and one shared CancellationTokenSource field lets a newer run or
 * closing the window stop a pending comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Glass.Core;

namespace Glass.App;

/// <summary>
/// Compare two assemblies type-by-type with a side-by-side, line-synchronised diff of the
/// decompiled code. Loading a symbol map re-labels the comparison side into the original names.
/// </summary>
public sealed class CompareWindow : Window
{
    /// <summary>
    /// Source of every theme brush, the window icon and the editor factory, so the window follows
    /// the owner's theme.
    /// </summary>
    private readonly MainWindow _owner;
    private readonly AssemblySession _left, _right;
    /// <summary>
    /// Type name to select once the report arrives; it must equal a TypeDiffEntry.Name exactly,
    /// otherwise the first row is selected.
    /// </summary>
    private readonly string? _initialType;

    private static readonly IBrush RemovedBg = new SolidColorBrush(Color.Parse("#40F1594C"));
    private static readonly IBrush AddedBg   = new SolidColorBrush(Color.Parse("#4045C46B"));
    private static readonly IBrush GapBg     = new SolidColorBrush(Color.Parse("#22808080"));
    private static readonly IBrush DotChanged = new SolidColorBrush(Color.Parse("#E0A33D"));
    private static readonly IBrush DotRemoved = new SolidColorBrush(Color.Parse("#F1594C"));
    private static readonly IBrush DotAdded   = new SolidColorBrush(Color.Parse("#45C46B"));

    private readonly TextEditor _leftEditor, _rightEditor;
    /// <summary>
    /// One renderer per editor; RenderSelected gives each a brush list with one entry per displayed
    /// line, null for unchanged lines, and empty arrays clear all highlighting.
    /// </summary>
    private readonly DiffRenderer _leftDiff = new(), _rightDiff = new();
    private readonly ListBox _typeList = new() { Background = Brushes.Transparent, BorderThickness = new(0) };
    private readonly TextBlock _summary;
    private readonly ProgressBar _progress;
    private readonly CheckBox _diffToggle;
    private readonly TextBlock _mapStatus;
    /// <summary>
    /// Null until a map file loads; RenderSelected only renames the right-hand text when _map is
    /// set.
    /// </summary>
    private Dictionary<string, string>? _map, _reverse;
    /// <summary>
    /// Re-entrancy flag for SyncScroll, shared by both scroll directions.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Token source of the comparison currently running; replaced by each LoadReport call and
    /// cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? _cts;

    public CompareWindow(MainWindow owner, AssemblySession left, AssemblySession right, string? initialType)
    {
        _owner = owner; _left = left; _right = right; _initialType = initialType;
        Width = 1420; Height = 860;
        Title = $"Compare — {left.AssemblyName}  vs  {right.AssemblyName}";
        Background = owner.ThemeBrush("VsWindowBg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = owner.Icon;

        // header: symbol-map loader + diff highlight toggle
        var loadMap = new Button { Content = "Load symbol map…", Padding = new(12, 6),
            Foreground = owner.ThemeBrush("VsText"), Background = owner.ThemeBrush("VsToolBg") };
        loadMap.Click += async (_, _) => await LoadMap();
        _mapStatus = new TextBlock { Text = "No symbol map", FontSize = 11.5, Foreground = owner.ThemeBrush("VsTextDim"), VerticalAlignment = VerticalAlignment.Center };
        _diffToggle = new CheckBox { Content = "Highlight differences", IsChecked = true,
            Foreground = owner.ThemeBrush("VsText"), VerticalAlignment = VerticalAlignment.Center };
        // Toggling re-renders the current selection, switching between plain texts and the
        // aligned, highlighted diff.
        _diffToggle.IsCheckedChanged += (_, _) => RenderSelected();

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new(14, 12, 14, 8), VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(new TextBlock { Text = $"{left.AssemblyName}  vs  {right.AssemblyName}",
            FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = owner.ThemeBrush("VsText"), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(_diffToggle);
        header.Children.Add(loadMap);
        header.Children.Add(_mapStatus);

        _progress = new ProgressBar { Height = 3, IsIndeterminate = false, Minimum = 0, Maximum = 1, IsVisible = false };

        _summary = new TextBlock { Margin = new(16, 6, 16, 10), FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = owner.ThemeBrush("VsText"), Text = "Comparing…" };
        var summaryBar = new Border { Background = owner.ThemeBrush("VsToolBg"), BorderBrush = owner.ThemeBrush("VsBorder"),
            BorderThickness = new(0, 1, 0, 1), Child = _summary };

        // diff panes
        _leftEditor = owner.CreateSharedReadOnlyEditor("");
        _rightEditor = owner.CreateSharedReadOnlyEditor("");
        _leftEditor.TextArea.TextView.BackgroundRenderers.Add(_leftDiff);
        _rightEditor.TextArea.TextView.BackgroundRenderers.Add(_rightDiff);
        // Each editor pushes its scroll offset to the other; the _syncing flag in SyncScroll stops
        // the mirrored change from bouncing back.
        _leftEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) => SyncScroll(_leftEditor, _rightEditor);
        _rightEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) => SyncScroll(_rightEditor, _leftEditor);

        var panes = new Grid { ColumnDefinitions = new("*,4,*") };
        var leftPane = WrapPane($"{left.AssemblyName}  (original)", _leftEditor); Grid.SetColumn(leftPane, 0);
        var split = new GridSplitter { Background = owner.ThemeBrush("VsBorder") }; Grid.SetColumn(split, 1);
        var rightPane = WrapPane($"{right.AssemblyName}  (comparison)", _rightEditor); Grid.SetColumn(rightPane, 2);
        panes.Children.Add(leftPane); panes.Children.Add(split); panes.Children.Add(rightPane);

        _typeList.SelectionChanged += (_, _) => RenderSelected();
        var listPanel = new DockPanel();
        var listHeader = new Border { Background = owner.ThemeBrush("VsToolBg"), Height = 30,
            Child = new TextBlock { Text = "DIFFERENCES", Margin = new(12, 0), VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = owner.ThemeBrush("VsTextDim") } };
        DockPanel.SetDock(listHeader, Dock.Top);
        listPanel.Children.Add(listHeader);
        listPanel.Children.Add(new ScrollViewer { Content = _typeList });

        var main = new Grid { ColumnDefinitions = new("300,4,*") };
        var listHost = new Border { BorderBrush = owner.ThemeBrush("VsBorder"), BorderThickness = new(0, 0, 0, 0), Child = listPanel,
            Background = owner.ThemeBrush("VsWindowBg") };
        Grid.SetColumn(listHost, 0);
        var mainSplit = new GridSplitter { Background = owner.ThemeBrush("VsBorder") }; Grid.SetColumn(mainSplit, 1);
        Grid.SetColumn(panes, 2);
        main.Children.Add(listHost); main.Children.Add(mainSplit); main.Children.Add(panes);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_progress, Dock.Top);
        DockPanel.SetDock(summaryBar, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_progress);
        root.Children.Add(summaryBar);
        root.Children.Add(main);
        Content = root;

        // Started without awaiting; LoadReport catches its own failures and writes them to the
        // summary.
        _ = LoadReport();
        Closed += (_, _) => _cts?.Cancel();
    }

    private async Task LoadReport()
    {
        // The previous run is cancelled before being replaced, and the local cts lets the checks
        // below refer to this run even after _cts points at a newer one.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _progress.IsVisible = true;
        _summary.Text = "Comparing assemblies…";

        try
        {
            // The progress callback runs on the worker thread, so each update is posted to the UI
            // thread; a call with (40, 200) shows the bar at 40 of 200.
            var report = await Task.Run(() => AssemblyDiff.Compute(_left, _right, cts.Token,
                (d, t) => Dispatcher.UIThread.Post(() => { _progress.Maximum = t; _progress.Value = d; })), cts.Token);

            // A cancellation that lands after Compute has already returned still stops stale
            // results from overwriting the window.
            if (cts.IsCancellationRequested) return;

            _summary.Inlines?.Clear();
            _summary.Text = report.Identical
                ? $"✓  Identical — {report.LeftTypeCount} types, no differences."
                : $"{report.TotalDifferences} differing type(s):   " +
                  $"~{report.Changed} changed    −{report.OnlyLeft} only in {report.LeftName}    +{report.OnlyRight} only in {report.RightName}" +
                  $"      ({report.Same} identical · {report.LeftTypeCount} vs {report.RightTypeCount} types)";

            _typeList.Items.Clear();
            foreach (var d in report.Differences) _typeList.Items.Add(MakeRow(d));

            var pick = _initialType == null ? null
                : _typeList.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as TypeDiffEntry)?.Name == _initialType);
            // Setting SelectedItem raises SelectionChanged, which renders the chosen type; with no
            // differences this is null and nothing renders, so the branch below writes a
            // placeholder instead.
            _typeList.SelectedItem = pick ?? _typeList.Items.OfType<ListBoxItem>().FirstOrDefault();

            if (report.Differences.Count == 0)
            {
                _leftEditor.Text = "// The two assemblies are identical at the type level.";
                _rightEditor.Text = "";
                _leftDiff.Lines = Array.Empty<IBrush?>(); _rightDiff.Lines = Array.Empty<IBrush?>();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _summary.Text = "Comparison failed: " + ex.Message; }
        finally { if (_cts == cts) _progress.IsVisible = false; }
    }

    private ListBoxItem MakeRow(TypeDiffEntry e)
    {
        // Any status other than Changed or OnlyInLeft falls into the last arm and is shown as
        // present only in the right assembly.
        var (dot, note) = e.Status switch
        {
            TypeDiffStatus.Changed     => (DotChanged, "changed"),
            TypeDiffStatus.OnlyInLeft  => (DotRemoved, $"only in {_left.AssemblyName}"),
            _                          => (DotAdded, $"only in {_right.AssemblyName}"),
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Height = 24 };
        row.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new(4), Background = dot, VerticalAlignment = VerticalAlignment.Center });
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = e.Name, FontSize = 12.5 }; ThemeForeground(name, "VsText");
        stack.Children.Add(name);
        stack.Children.Add(new TextBlock { Text = note, FontSize = 10, Foreground = _owner.ThemeBrush("VsTextDim") });
        row.Children.Add(stack);
        // Tag keeps the entry so RenderSelected and the initial-type lookup can recover it from
        // the row.
        return new ListBoxItem { Content = row, Tag = e, Padding = new(10, 2) };
    }

    private void ThemeForeground(TextBlock tb, string key)
    {
        tb.Foreground = _owner.ThemeBrush(key);
    }

    /// <summary>
    /// Puts a titled header strip above the body and draws a left border that separates the pane
    /// from its neighbour.
    /// </summary>
    private Border WrapPane(string header, Control body)
    {
        var panel = new DockPanel();
        var hdr = new Border { Background = _owner.ThemeBrush("VsHeaderBg"), Padding = new(12, 5),
            BorderBrush = _owner.ThemeBrush("VsBorder"), BorderThickness = new(0, 0, 0, 1),
            Child = new TextBlock { Text = header, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
                Foreground = _owner.ThemeBrush("VsTextDim") } };
        DockPanel.SetDock(hdr, Dock.Top);
        panel.Children.Add(hdr);
        panel.Children.Add(body);
        return new Border { BorderBrush = _owner.ThemeBrush("VsBorder"), BorderThickness = new(1, 0, 0, 0), Child = panel };
    }

    private void RenderSelected()
    {
        // Returns when nothing is selected or the row carries no entry, leaving the editors as
        // they are.
        if (_typeList.SelectedItem is not ListBoxItem li || li.Tag is not TypeDiffEntry e) return;

        // A nil handle means the type is absent on that side; empty text then makes every line of
        // the other side show as added or removed.
        var left = e.LeftHandle.IsNil ? "" : _left.Decompile(e.LeftHandle);
        var right = e.RightHandle.IsNil ? "" : _right.Decompile(e.RightHandle);
        // Renaming touches only the comparison side, and only when it has text.
        if (_map != null && right.Length > 0) right = ApplyMap(right);

        // Plain mode shows the raw texts and clears both brush lists so no stale highlighting
        // remains.
        if (_diffToggle.IsChecked != true)
        {
            _leftEditor.Text = left; _rightEditor.Text = right;
            _leftDiff.Lines = Array.Empty<IBrush?>(); _rightDiff.Lines = Array.Empty<IBrush?>();
            Redraw();
            return;
        }

        // Each row yields exactly one line per side, with empty strings filling a missing half, so
        // line N of both editors always refers to the same row and scroll sync keeps them aligned.
        // For example, a Removed row paints the left line with RemovedBg and leaves a blank GapBg
        // line on the right.
        var rows = LineDiff.Compute(left, right);
        var leftLines = new List<string>(rows.Count); var rightLines = new List<string>(rows.Count);
        var leftBrushes = new List<IBrush?>(rows.Count); var rightBrushes = new List<IBrush?>(rows.Count);
        foreach (var r in rows)
        {
            leftLines.Add(r.Left ?? ""); rightLines.Add(r.Right ?? "");
            switch (r.Kind)
            {
                case DiffKind.Same:    leftBrushes.Add(null); rightBrushes.Add(null); break;
                case DiffKind.Removed: leftBrushes.Add(RemovedBg); rightBrushes.Add(GapBg); break;
                case DiffKind.Added:   leftBrushes.Add(GapBg); rightBrushes.Add(AddedBg); break;
                case DiffKind.Changed: leftBrushes.Add(RemovedBg); rightBrushes.Add(AddedBg); break;
            }
        }
        // Joining with "\n" keeps line index equal to row index, which is also the index into the
        // brush lists.
        _leftEditor.Text = string.Join("\n", leftLines);
        _rightEditor.Text = string.Join("\n", rightLines);
        _leftDiff.Lines = leftBrushes; _rightDiff.Lines = rightBrushes;
        // Invalidating both views makes them repaint with the new brush lists.
        Redraw();
    }

    private void Redraw()
    {
        _leftEditor.TextArea.TextView.InvalidateVisual();
        _rightEditor.TextArea.TextView.InvalidateVisual();
    }

    private void SyncScroll(TextEditor from, TextEditor to)
    {
        // Setting the target's offset raises its own ScrollOffsetChanged, which calls back here;
        // the flag makes that nested call return at once.
        if (_syncing) return;
        _syncing = true;
        // Copies the source editor's offsets onto the target's inner ScrollViewer; if none is
        // found nothing moves, and any exception is swallowed so scrolling never throws.
        try { if (to.FindDescendantOfType<ScrollViewer>() is { } sv) sv.Offset = new Vector(from.HorizontalOffset, from.VerticalOffset); }
        catch { }
        finally { _syncing = false; }
    }

    private string ApplyMap(string text)
    {
        // A null or empty map returns the text unchanged.
        if (_map == null || _map.Count == 0) return text;
        // Each identifier-shaped token is looked up whole and kept when unmapped; with the map
        // {"a":"Foo"}, "a.ab" becomes "Foo.ab" because "ab" is a separate token. Keywords are
        // tokens too, so a key equal to a keyword would also be replaced.
        return System.Text.RegularExpressions.Regex.Replace(text, @"[A-Za-z_][A-Za-z0-9_]*",
            m => _map.TryGetValue(m.Value, out var v) ? v : m.Value);
    }

    private async Task LoadMap()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load Nebula.NET symbol map (JSON)",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Symbol map (JSON)") { Patterns = new[] { "*.json", "*.map" } } },
        });
        // A cancelled picker or a file without a local path gives null, and the method returns
        // with the current map unchanged.
        var path = files.FirstOrDefault()?.TryGetLocalPath(); if (path == null) return;
        try
        {
            // The file must be a JSON object of string to string, and a literal null becomes an
            // empty map; a read or parse error jumps to the catch before _map is assigned, so the
            // previous map stays in use.
            _map = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(path)) ?? new();
            _reverse = new();
            foreach (var kv in _map) _reverse[kv.Value] = kv.Key;
            _mapStatus.Text = $"Symbol map: {_map.Count} entries — obfuscated side re-labelled";
            _mapStatus.Foreground = _owner.ThemeBrush("VsText");
            // Re-renders so the current selection shows the new names immediately.
            RenderSelected();
        }
        catch (Exception ex) { _mapStatus.Text = "Could not read symbol map: " + ex.Message; }
    }

    private async void OnLoadMapClick   (object? s, RoutedEventArgs e)           { await LoadMap(); }
    private void   OnTypeSelectionChanged(object? s, SelectionChangedEventArgs e) => RenderSelected();
    private void   OnLeftScrollChanged  (object? s, EventArgs e)                 => SyncScroll(_leftEditor,  _rightEditor);
    private void   OnRightScrollChanged (object? s, EventArgs e)                 => SyncScroll(_rightEditor, _leftEditor);
    private void   OnToggleIsCheckedChanged(object? s, RoutedEventArgs e)        => RenderSelected();
    private void   OnWindowClosed       (object? s, EventArgs e)                 => _cts?.Cancel();
}
