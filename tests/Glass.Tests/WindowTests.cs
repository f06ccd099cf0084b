using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Glass.Core;
using Avalonia.Styling;
using AvaloniaEdit;
using Glass.App;
using Xunit;

namespace Glass.Tests;

/// <summary>Runs window tests on one headless Avalonia session.</summary>
public sealed class HeadlessFixture : IDisposable
{
    public HeadlessUnitTestSession Session { get; } = HeadlessUnitTestSession.StartNew(typeof(Glass.App.App));
    public void Dispose() => Session.Dispose();
}

[CollectionDefinition("window")]
public class WindowCollection : ICollectionFixture<HeadlessFixture> { }

[Collection("window")]
public class WindowTests(HeadlessFixture fx)
{
    private Task Ui(Func<MainWindow, Task> body) => fx.Session.Dispatch(async () =>
    {
        var w = new MainWindow();
        w.Show();
        try { await body(w); }
        finally { w.Close(); }
        return true;
    }, CancellationToken.None);

    private static T Named<T>(MainWindow w, string name) where T : Control => w.FindControl<T>(name)!;
    private static string Status(MainWindow w) => Named<TextBlock>(w, "StatusLeft").Text ?? "";

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    private static void Click(MainWindow w, string header) =>
        w.GetLogicalDescendants().OfType<MenuItem>().First(m => (m.Header as string)?.StartsWith(header, StringComparison.Ordinal) == true)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    private static TextEditor Editor(MainWindow w) => (TextEditor)Named<ContentControl>(w, "DocHost").Content!;

    private static async Task<TextEditor> OpenType(MainWindow w, string name)
    {
        w.FindControl<TextBox>("Filter")!.Text = "";
        await w.LoadAssemblyAsync(Samples.Cachely);
        var tree = Named<TreeView>(w, "Tree");
        var root = ((IEnumerable<ExplorerNode>)tree.ItemsSource!).Single();
        var ns = root.Children.Single(n => n.Name == "Cachely.Core");
        ns.IsExpanded = true;
        tree.SelectedItem = ns.Children.Single(n => n.Name == name);
        var ed = Editor(w);
        await Until(() => ed.Text.Contains("class " + name) || ed.Text.Contains("interface " + name));
        return ed;
    }

    private static void Press(MainWindow w, Key key, RawInputModifiers mods = RawInputModifiers.None) =>
        w.KeyPress(key, mods, PhysicalKey.None, null);

    [Fact]
    public Task OpensAssembliesAndRefusesOtherFiles() => Ui(async w =>
    {
        string bogus = Path.Combine(Samples.Dir, "window-bogus.dll");
        File.WriteAllText(bogus, "plain text");
        await w.LoadAssemblyAsync(bogus);
        Assert.Contains("not a .NET assembly", Status(w));
        string folder = Directory.CreateDirectory(Path.Combine(Samples.Dir, "window-folder")).FullName;
        File.Copy(Samples.Cachely, Path.Combine(folder, "Cachely.dll"), true);
        File.Copy(bogus, Path.Combine(folder, "notes.dll"), true);
        await w.OpenFolderAsync(folder);
        Assert.Equal("1 assembly · 4 types", Named<TextBlock>(w, "StatusCount").Text);
        var root = ((IEnumerable<ExplorerNode>)Named<TreeView>(w, "Tree").ItemsSource!).Single();
        Assert.Equal(new[] { "<global>", "Cachely.Core" }, root.Children.Select(n => n.Title()));
        Assert.True(Named<StackPanel>(w, "EmptyState").IsVisible);
        Click(w, "_Close All Assemblies");
        Assert.Equal("No assemblies", Named<TextBlock>(w, "StatusCount").Text);
    });

    [Fact]
    public Task ShowsCSharpIlBreadcrumbAndTabs() => Ui(async w =>
    {
        var ed = await OpenType(w, "Cache");
        Assert.False(Named<StackPanel>(w, "EmptyState").IsVisible);
        Assert.Equal(new[] { "Cachely", "Cachely.Core", "Cache" },
            Named<StackPanel>(w, "Breadcrumb").Children.OfType<Button>().Select(b => b.Content as string).Where(s => s != "›"));
        Named<Button>(w, "IlBtn").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(".class public auto ansi beforefieldinit Cachely.Core.Cache", Editor(w).Text);
        Named<Button>(w, "CsBtn").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Same(ed, Editor(w));
        Assert.Single(Named<StackPanel>(w, "Tabs").Children);
    });

    [Fact]
    public Task GoToDefinitionBackForwardAndPeek() => Ui(async w =>
    {
        var ed = await OpenType(w, "Cache");
        ed.CaretOffset = ed.Text.IndexOf("OnEvicted(key)", StringComparison.Ordinal) + 2;
        Press(w, Key.F12);
        Assert.Equal("void OnEvicted(string key);", Editor(w).Text.Trim());
        Assert.True(Named<Button>(w, "BackBtn").IsEnabled);
        Assert.False(Named<Button>(w, "FwdBtn").IsEnabled);
        Press(w, Key.OemMinus, RawInputModifiers.Control);
        await Until(() => Editor(w).Text.Contains("class Cache"));
        Assert.True(Named<Button>(w, "FwdBtn").IsEnabled);
        Press(w, Key.OemMinus, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Until(() => Editor(w).Text.Contains("void OnEvicted"));
        // Back from the assembly report returns to the member shown before it, and Back again to Cache.
        var tree = Named<TreeView>(w, "Tree");
        tree.SelectedItem = ((IEnumerable<ExplorerNode>)tree.ItemsSource!).Single();
        Press(w, Key.OemMinus, RawInputModifiers.Control);
        await Until(() => Editor(w).Text.Contains("void OnEvicted"));
        Press(w, Key.OemMinus, RawInputModifiers.Control);
        await Until(() => Editor(w).Text.Contains("class Cache"));

        Editor(w).CaretOffset = Editor(w).Text.IndexOf("ICacheEventsListener listener", StringComparison.Ordinal) + 1;
        Press(w, Key.F12, RawInputModifiers.Alt);
        Assert.True(Named<Border>(w, "PeekPanel").IsVisible);
        Assert.Equal("ICacheEventsListener", Named<TextBlock>(w, "PeekHeader").Text);
        Press(w, Key.Escape);
        Assert.False(Named<Border>(w, "PeekPanel").IsVisible);

        Press(w, Key.F12, RawInputModifiers.Alt);
        Press(w, Key.F12, RawInputModifiers.Shift);
        await Until(() => Named<TextBlock>(w, "ResultsHeader").Text!.StartsWith("References"));
        Click(w, "View Call _Hierarchy");
        Click(w, "_Close All Assemblies");
        Assert.False(Named<Border>(w, "PeekPanel").IsVisible || Named<Border>(w, "ResultsPanel").IsVisible);
        Assert.Empty(Named<ListBox>(w, "ResultsList").Items);
        Assert.Equal("Find Results", Named<TextBlock>(w, "ResultsHeader").Text);
        Assert.Empty(w.OwnedWindows);
    });

    [Fact]
    public Task FindReferencesAndImplementations() => Ui(async w =>
    {
        await OpenType(w, "Cache");
        var tree = Named<TreeView>(w, "Tree");
        var ns = ((IEnumerable<ExplorerNode>)tree.ItemsSource!).Single().Children.Single(n => n.Name == "Cachely.Core");
        var listener = ns.Children.Single(n => n.Name == "ICacheEventsListener");
        listener.IsExpanded = true;
        tree.SelectedItem = listener.Children.Single(n => n.Name == "OnEvicted(String)");
        tree.Focus();
        Click(w, "Find All _References");
        var header = Named<TextBlock>(w, "ResultsHeader");
        await Until(() => header.Text!.StartsWith("References"));
        var list = Named<ListBox>(w, "ResultsList");
        Assert.Single(list.Items);

        tree.SelectedItem = listener;
        Click(w, "Find _Implementations");
        Assert.Equal("Implementations of ICacheEventsListener — 1", header.Text);
        tree.SelectedItem = ns.Children.Single(n => n.Name == "LoggingListener");
        Click(w, "Find _Implementations");
        Assert.Equal("No implementations of LoggingListener found.", header.Text);
    });

    [Fact]
    public Task FindInFilesAndGoToAll() => Ui(async w =>
    {
        await w.LoadAssemblyAsync(Samples.Cachely);
        Press(w, Key.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.True(Named<Border>(w, "FindBox").IsVisible);
        Named<TextBox>(w, "FindInput").Text = "WriteLine(\"evicted";
        Press(w, Key.Enter);
        var header = Named<TextBlock>(w, "ResultsHeader");
        await Until(() => header.Text!.StartsWith("Find in Files"));
        var row = (ListBoxItem)Named<ListBox>(w, "ResultsList").Items.Single()!;
        Assert.Equal("Find in Files: 'WriteLine(\"evicted' — 1 result(s)", header.Text);

        Press(w, Key.T, RawInputModifiers.Control);
        Named<TextBox>(w, "QuickOpenInput").Text = "cachely.core.loggingl";
        await Until(() => Named<ListBox>(w, "QuickOpenList").ItemCount == 4);
        Press(w, Key.Enter);
        Assert.False(Named<Border>(w, "QuickOpen").IsVisible);
        await Until(() => Editor(w).Text.Contains("class LoggingListener"));
    });

    [Fact]
    public Task FilterOutlineAndFindings() => Ui(async w =>
    {
        await OpenType(w, "Cache");
        w.FindControl<TextBox>("Filter")!.Text = "subscr";
        await Until(() => Named<Button>(w, "ClearFilter").IsVisible);
        var ns = ((IEnumerable<ExplorerNode>)Named<TreeView>(w, "Tree").ItemsSource!).Single().Children.Single();
        Assert.Equal("Subscribe(ICacheEventsListener)", ns.Children.Single().Children.Single().Name);
        Named<Button>(w, "ClearFilter").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !Named<Button>(w, "ClearFilter").IsVisible);
        Assert.Equal(2, ((IEnumerable<ExplorerNode>)Named<TreeView>(w, "Tree").ItemsSource!).Single().Children.Count);

        Click(w, "Document _Outline");
        Assert.True(Named<Border>(w, "OutlinePanel").IsVisible);
        var outline = Named<ListBox>(w, "OutlineList");
        outline.SelectedItem = outline.Items.Single(i => i!.GetType().GetProperty("Label")!.GetValue(i) as string == "Evict(String)");
        var ed = Editor(w);
        await Until(() => ed.TextArea.Caret.Line > 1);
        Assert.Contains("public void Evict(string key)", ed.Document.GetText(ed.Document.GetLineByNumber(ed.TextArea.Caret.Line)));

        Click(w, "Sensitive-String _Findings");
        var header = Named<TextBlock>(w, "ResultsHeader");
        await Until(() => header.Text!.StartsWith("Sensitive"));
        Assert.Equal("Sensitive-String Findings — 2", header.Text);
    });

    [Fact]
    public Task ThemesExplorerToggleAndSponsor() => Ui(async w =>
    {
        Click(w, "_Light Theme");
        Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
        Click(w, "_Dark Theme");
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Click(w, "Assembly _Explorer");
        Assert.Equal(0, Named<Grid>(w, "WorkspaceGrid").ColumnDefinitions[0].Width.Value);
        Named<Border>(w, "TitleBar").RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        Assert.Equal(WindowState.Maximized, w.WindowState);
        Named<Button>(w, "SponsorBtn").RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        Assert.Equal(WindowState.Maximized, w.WindowState);
        Press(w, Key.OemSemicolon, RawInputModifiers.Control);
        Assert.True(Named<TextBox>(w, "Filter").IsFocused);
        Click(w, "♥ _Sponsor");
        await Until(() => Status(w).Contains("vendor.example/sponsor"));
    });

    [Fact]
    public Task ExplorerRowMenuActsOnItsRowAndResultsOpenTheirLine() => Ui(async w =>
    {
        await OpenType(w, "Cache");
        var tree = Named<TreeView>(w, "Tree");
        var ns = ((IEnumerable<ExplorerNode>)tree.ItemsSource!).Single().Children.Single(n => n.Name == "Cachely.Core");
        var listener = ns.Children.Single(n => n.Name == "LoggingListener");
        async Task RowMenu(ExplorerNode node, string header)
        {
            await Until(() => tree.GetVisualDescendants().OfType<StackPanel>().Any(p => p.DataContext == node && p.ContextMenu != null));
            var row = tree.GetVisualDescendants().OfType<StackPanel>().First(p => p.DataContext == node && p.ContextMenu != null);
            row.ContextMenu!.Open(row);
            row.ContextMenu!.Items.OfType<MenuItem>().Single(m => (string)m.Header! == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
        await RowMenu(listener, "Copy Name");
        Assert.Equal("LoggingListener", await w.Clipboard!.TryGetTextAsync());
        Editor(w).CaretOffset = Editor(w).Text.IndexOf("OnEvicted(key)", StringComparison.Ordinal) + 2;
        await RowMenu(ns, "Copy Name");
        Assert.Equal("Nothing to act on: this row is no type or member.", Status(w));
        await RowMenu(listener, "Go to Definition");
        await Until(() => Editor(w).Text.Contains("class LoggingListener"));

        Named<TextBox>(w, "FindInput").Text = "_listeners.Add";
        Click(w, "Find in Fi");
        Press(w, Key.Enter);
        var list = Named<ListBox>(w, "ResultsList");
        await Until(() => list.ItemCount == 1);
        list.SelectedIndex = 0;
        list.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        var ed = Editor(w);
        await Until(() => ed.Text.Contains("class Cache") && ed.TextArea.Caret.Line > 1);
        Assert.Contains("_listeners.Add", ed.Document.GetText(ed.Document.GetLineByNumber(ed.TextArea.Caret.Line)));
    });

    [Fact]
    public Task ApiDiffExportAuthenticityAndSourceDiff() => Ui(async w =>
    {
        Click(w, "_Export to Project");
        Assert.Equal("Open an assembly to export first.", Status(w));
        await w.LoadAssemblyAsync(Samples.Cachely);
        var left = AssemblySession.Load(Samples.Cachely);
        var right = AssemblySession.Load(Samples.CachelyV2);
        await w.ShowApiDiff(left, right);
        Assert.StartsWith("Public API: Cachely against Cachely — +", Named<TextBlock>(w, "ResultsHeader").Text);
        Assert.Contains(Named<ListBox>(w, "ResultsList").Items, i => ((ListBoxItem)i!).Tag!.ToString()!.Contains("Cachely.Core.Cache.Clear()"));

        string outDir = Path.Combine(Samples.Dir, "window-export");
        await w.ExportProject(left, outDir);
        Assert.Equal("Exported Cachely to " + outDir, Status(w));
        Assert.True(File.Exists(Path.Combine(outDir, "Cachely.csproj")));

        Environment.SetEnvironmentVariable("NUGET_PACKAGES", Path.Combine(Samples.Dir, "no-packages"));
        try { Click(w, "Check _Authenticity"); }
        finally { Environment.SetEnvironmentVariable("NUGET_PACKAGES", null); }
        Assert.StartsWith("No package named Cachely in", Status(w));

        var compare = new CompareWindow(w, left, right, "Cache");
        compare.Show(w);
        var types = compare.GetLogicalDescendants().OfType<ListBox>().Single();
        await Until(() => types.ItemCount == 3);
        Assert.Equal("Cache", ((TypeDiffEntry)((ListBoxItem)types.SelectedItem!).Tag!).Name);
        compare.Close();
    });

    [Fact]
    public Task HoverCardAndCtrlUnderlineOverAReference() => Ui(async w =>
    {
        var ed = await OpenType(w, "Cache");
        await Task.Delay(300);
        int offset = ed.Text.IndexOf("OnEvicted(key)", StringComparison.Ordinal) + 2;
        var view = ed.TextArea.TextView;
        view.EnsureVisualLines();
        var vp = view.GetVisualPosition(new AvaloniaEdit.TextViewPosition(ed.Document.GetLocation(offset)), AvaloniaEdit.Rendering.VisualYPosition.TextMiddle);
        var pt = view.TranslatePoint(new Point(vp.X - view.ScrollOffset.X, vp.Y - view.ScrollOffset.Y), w)!.Value;
        w.MouseMove(pt - new Point(3, 0));
        w.MouseMove(pt);
        var popup = w.FindControl<Avalonia.Controls.Primitives.Popup>("QuickInfoPopup")!;
        await Until(() => popup.IsOpen);
        Assert.Contains("OnEvicted(string key)", ((TextBlock)((StackPanel)((StackPanel)((Border)popup.Child!).Child!).Children[1]).Children[0]).Text);
        var plain = view.Cursor;
        w.MouseMove(pt, RawInputModifiers.Control);
        Assert.NotSame(plain, view.Cursor);
    });
}
