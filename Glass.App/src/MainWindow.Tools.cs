using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Glass.Core;

namespace Glass.App;

/// <summary>Search, the outline, findings, reports, comparisons, export and the Help menu.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Joins the OS description and architecture with " / ", e.g. "&lt;description&gt; / X64".
    /// </summary>
    private static string FeedbackOs() => RuntimeInformation.OSDescription + " / " + RuntimeInformation.OSArchitecture;

    // ---- Find in Files ----
    private void ShowFindBox()
    {
        FindBox.IsVisible = true;
        FindInput.Focus();
        FindInput.SelectAll();
    }

    private void OnFindInFilesClick(object? sender, RoutedEventArgs e) => ShowFindBox();

    private void OnFindKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FindBox.IsVisible = false;
            // The box hides before the search starts; null text becomes empty, which FindInFiles
            // ignores after trimming.
            _ = FindInFiles(FindInput.Text ?? "");
            e.Handled = true;
        }
    }

    /// <summary>Searches the decompiled text of every loaded type and lists each matching line.</summary>
    private async Task FindInFiles(string query)
    {
        query = query.Trim();
        if (query.Length == 0) return;
        SetBusy($"Searching for '{query}'…");
        // The copy means the background loop never enumerates _sessions while the UI thread may
        // change it.
        var sessions = _sessions.ToList();
        var hits = await Task.Run(() =>
        {
            var list = new List<(string, ResultRow)>();
            foreach (var s in sessions)
                foreach (var t in s.Types)
                {
                    var lines = s.GetTypeText(t.Handle).Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                        if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase))
                            list.Add(($"{t.Name} ({i + 1}):  {lines[i].Trim()}", new ResultRow(new Target(s, t.Handle, t.Name, t.Kind), i + 1)));
                }
            return list;
        });
        SetIdle();
        ShowResults(hits.Count == 0 ? $"No results for '{query}'." : $"Find in Files: '{query}' — {hits.Count} result(s)", hits);
        StatusLeft.Text = hits.Count == 0 ? $"No results for '{query}'." : $"{hits.Count} result(s) for '{query}'";
        UsageTelemetry.Record("find-in-files");
    }

    // ---- Go To All ----
    private void ShowQuickOpen()
    {
        // Built on the first open and reused on every later open.
        _searchIndex ??= BuildSearchIndex();
        QuickOpen.IsVisible = true;
        QuickOpenInput.Text = "";
        FillQuickOpen();
        QuickOpenInput.Focus();
    }

    private void OnGoToAllClick(object? sender, RoutedEventArgs e) => ShowQuickOpen();

    private List<SearchEntry> BuildSearchIndex()
    {
        var list = new List<SearchEntry>();
        foreach (var s in _sessions)
            foreach (var t in s.Types)
            {
                // A type's search key is its lower-cased name and reflection name joined by a
                // newline; its location column shows the namespace.
                list.Add(new SearchEntry(new Target(s, t.Handle, t.Name, t.Kind), t.Namespace,
                    t.Name.ToLowerInvariant() + "\n" + t.ReflectionName.ToLowerInvariant()));
                // Members key on their own name plus the type's reflection name followed by the
                // member name, display their Display form, and show Namespace.Type as location.
                foreach (var m in s.GetMembers(t))
                    list.Add(new SearchEntry(new Target(s, m.Handle, m.Display, m.Kind), t.Namespace + "." + t.Name,
                        m.Name.ToLowerInvariant() + "\n" + (t.ReflectionName + "." + m.Name).ToLowerInvariant()));
            }
        return list;
    }

    private void OnQuickOpenChanged(object? sender, TextChangedEventArgs e) => FillQuickOpen();

    /// <summary>Lists the Go To All entries that match the box's text, the first one selected.</summary>
    private void FillQuickOpen()
    {
        if (_searchIndex == null) return;
        string q = (QuickOpenInput.Text ?? "").Trim().ToLowerInvariant();
        // An empty query lists the index in stored order; either way at most the first 200 entries
        // become rows.
        var entries = (q.Length == 0 ? _searchIndex : FilterEntries(_searchIndex, q)).Take(200);
        QuickOpenList.Items.Clear();
        foreach (var en in entries)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    Glyph(en.Target.Kind, 13),
                    new TextBlock { Text = en.Target.Title, FontSize = 13, Foreground = ThemeBrush("VsText") },
                    new TextBlock { Text = en.Location, FontSize = 11.5, Foreground = ThemeBrush("VsTextDim"), VerticalAlignment = VerticalAlignment.Center },
                },
            };
            QuickOpenList.Items.Add(new ListBoxItem { Content = row, Tag = en });
        }
        // Selects the first row so Enter can activate it without arrowing; the index is -1 when
        // the list is empty.
        QuickOpenList.SelectedIndex = QuickOpenList.ItemCount > 0 ? 0 : -1;
    }

    private void OnQuickOpenKey(object? sender, KeyEventArgs e)
    {
        int n = QuickOpenList.ItemCount;
        switch (e.Key)
        {
            // Up and Down clamp at the ends; from no selection (-1), Down goes to row 0.
            case Key.Down when n > 0: QuickOpenList.SelectedIndex = Math.Min(n - 1, QuickOpenList.SelectedIndex + 1); break;
            case Key.Up when n > 0: QuickOpenList.SelectedIndex = Math.Max(0, QuickOpenList.SelectedIndex - 1); break;
            case Key.Enter: OnQuickOpenActivated(sender, e); break;
            // Other keys stay unhandled so they keep editing the query text.
            default: return;
        }
        if (QuickOpenList.SelectedItem is { } sel) QuickOpenList.ScrollIntoView(sel);
        e.Handled = true;
    }

    private void OnQuickOpenActivated(object? sender, RoutedEventArgs e)
    {
        if (QuickOpenList.SelectedItem is not ListBoxItem { Tag: SearchEntry en }) return;
        QuickOpen.IsVisible = false;
        OpenEntity(en.Target.Session, en.Target.Handle, en.Target.Title, en.Target.Kind, false, true);
        UsageTelemetry.Record("go-to-all");
    }

    // ---- Document Outline ----
    private void OnToggleOutlineClick(object? sender, RoutedEventArgs e)
    {
        // Columns 3 and 4 of the workspace grid get 4 and 260 units when shown and 0 when hidden.
        _outlineVisible = !_outlineVisible;
        OutlinePanel.IsVisible = OutlineSplitter.IsVisible = _outlineVisible;
        WorkspaceGrid.ColumnDefinitions[3].Width = new GridLength(_outlineVisible ? 4 : 0);
        WorkspaceGrid.ColumnDefinitions[4].Width = new GridLength(_outlineVisible ? 260 : 0);
        OutlineMenuItem.IsChecked = _outlineVisible;
        // RefreshOutline returns early while hidden, so calling it after the flip fills the list
        // exactly when the outline appears.
        RefreshOutline();
    }

    /// <summary>The type the active document shows, or the type that declares its member.</summary>
    private TypeItem? ActiveType()
    {
        // Locate gives the namespace and type name for the handle; the type is then found by
        // matching both against the session's types, and null results at either step give null.
        if (_active is not { } doc || doc.Session.Locate(doc.Handle) is not { } loc) return null;
        return doc.Session.Types.FirstOrDefault(t => t.Namespace == loc.Namespace && t.Name == loc.Type);
    }

    private void RefreshOutline()
    {
        if (!_outlineVisible) return;
        var type = ActiveType();
        // ItemsSource becomes null when no type is found, which empties the list; each entry
        // carries an accessibility overlay for its icon.
        OutlineList.ItemsSource = type == null ? null : _active!.Session.GetMembers(type).Select(m => new OutlineEntry
        {
            Target = new Target(_active.Session, m.Handle, m.Display, m.Kind), Label = m.Display,
            OverlayData = VsIcons.Overlay(m.Accessibility),
        }).ToList();
    }

    /// <summary>Scrolls the type's document to the member's declaration, or opens the member on its own.</summary>
    private void OnOutlineSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (OutlineList.SelectedItem is not OutlineEntry { Target: var t } || _active is not { } doc) return;
        // Only a tab showing a whole type can contain the member's declaration; in any other case,
        // or when no line matches, the member opens as its own tab.
        if (doc.Handle.Kind == System.Reflection.Metadata.HandleKind.TypeDefinition)
        {
            // A method whose title starts with the type's title and "(" counts as a constructor:
            // in type Cache, "Cache(int)" is one.
            bool ctor = t.Kind is NodeKind.Method && t.Title.StartsWith(doc.Title + "(", StringComparison.Ordinal);
            // Other members search by the text before "(": "Get(string)" becomes "Get".
            string name = ctor ? doc.Title : t.Title.Split('(')[0];
            var lines = doc.Editor.Document.Text.Split('\n');
            // A constructor's line must open its parameters, or the class line would match first.
            var decl = new Regex(@"^\s*(\[.*\]\s*)?[\w<>\[\](),.?\s]*\b" + Regex.Escape(name) + (ctor ? @"\s*\(" : @"\b\s*[(<{;=]?"));
            // Stops at the first line that matches the pattern, is not a "//" line and carries no
            // reference link to this same member. Example: with name "Get", "public object
            // Get(string key)" matches.
            for (int i = 0; i < lines.Length; i++)
                if (decl.IsMatch(lines[i]) && !lines[i].TrimStart().StartsWith("//", StringComparison.Ordinal)
                    && !doc.Refs.Any(r => doc.Editor.Document.GetLineByOffset(r.Start).LineNumber == i + 1 && r.Target.Handle.Equals(t.Handle)))
                {
                    ScrollWhenReady(doc, i + 1, 5);
                    return;
                }
        }
        OpenEntity(t.Session, t.Handle, t.Title, t.Kind, false, true);
    }

    // ---- Sensitive-String Findings ----
    private void OnFindingsClick(object? sender, RoutedEventArgs e) => RunFindings();

    private async void RunFindings()
    {
        // With no assembly loaded the scan would find nothing, so it ends with a prompt.
        if (_sessions.Count == 0)
        {
            StatusLeft.Text = "Open an assembly first.";
            return;
        }
        SetBusy("Scanning for sensitive strings…");
        var sessions = _sessions.ToList();
        // Runs over the session copy on the thread pool. Each string literal in a type's text is
        // classified, and only literals given a category become rows, tagged with the literal's
        // line.
        var rows = await Task.Run(() =>
        {
            var list = new List<(string, ResultRow)>();
            foreach (var s in sessions)
                foreach (var t in s.Types)
                    foreach (var (line, value) in SecretScanner.Literals(s.GetTypeText(t.Handle)))
                        if (SecretScanner.Classify(value) is { } category)
                            list.Add(($"[{category}]  \"{value}\"  —  {t.Namespace}.{t.Name} ({line})", new ResultRow(new Target(s, t.Handle, t.Name, t.Kind), line)));
            return list;
        });
        SetIdle();
        ShowResults(rows.Count == 0 ? "No sensitive strings found." : $"Sensitive-String Findings — {rows.Count}", rows);
        StatusLeft.Text = rows.Count == 0 ? "No sensitive strings found." : $"{rows.Count} sensitive string(s) found";
        UsageTelemetry.Record("findings");
    }

    // ---- reports and comparisons ----
    /// <summary>The active document's assembly, or else the first one loaded.</summary>
    private AssemblySession? CurrentSession => _active?.Session ?? _sessions.FirstOrDefault();

    private async Task<string?> PickAssemblyAsync(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = new[] { new FilePickerFileType("Assemblies") { Patterns = new[] { "*.dll", "*.exe" } }, FilePickerFileTypes.All },
        });
        // Null when the picker is cancelled or the file has no local path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task<AssemblySession?> LoadOtherAsync(string path)
    {
        // Loading runs on the thread pool; any failure is reported as not being a .NET assembly
        // and yields null.
        try { return await Task.Run(() => AssemblySession.Load(path)); }
        catch (Exception ex)
        {
            StatusLeft.Text = $"Could not open {Path.GetFileName(path)}: not a .NET assembly ({ex.Message})";
            return null;
        }
    }

    private async void OnExposureClick(object? sender, RoutedEventArgs e)
    {
        var session = CurrentSession;
        // With no assembly open, the user picks one to load just for this report; a cancelled pick
        // or a failed load ends without analysis.
        if (session == null && await PickAssemblyAsync("Choose the assembly to analyze") is { } path)
            session = await LoadOtherAsync(path);
        if (session != null) await AnalyzeExposure(session);
    }

    private async Task AnalyzeExposure(AssemblySession session)
    {
        SetBusy($"Analyzing {session.AssemblyName}…");
        bool done = false;
        // Progress is posted to the UI thread; done keeps late posts from replacing the summary
        // set below.
        var result = await Task.Run(() => ExposureReport.Analyze(session, default,
            (d, n) => Dispatcher.UIThread.Post(() => { if (!done) StatusLeft.Text = $"Analyzing {session.AssemblyName}… {d}/{n}"; })));
        done = true;
        SetIdle();
        StatusLeft.Text = $"Exposure report: {result.PublicTypes} public types, {result.Secrets.Count} possible secret(s)";
        UsageTelemetry.Record("exposure-report");
        await ShowExposureReport(session, result);
    }

    private async Task ShowExposureReport(AssemblySession session, ExposureResult r)
    {
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Exposure Report — " + r.AssemblyName, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = ThemeBrush("VsText") });
        var cards = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Four count cards in a fixed order: public types, public methods, string literals,
        // possible secrets.
        foreach (var (n, label) in new[] { (r.PublicTypes, "public types readable"), (r.PublicMethods, "public methods readable"), (r.TotalStrings, "embedded string literals"), (r.Secrets.Count, "possible secrets") })
            cards.Children.Add(new Border
            {
                BorderBrush = ThemeBrush("VsBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Width = 150,
                Child = new StackPanel { Children = { new TextBlock { Text = n.ToString(), FontSize = 24, FontWeight = FontWeight.Bold, Foreground = ThemeBrush("VsAccent") }, new TextBlock { Text = label, FontSize = 11.5, Foreground = ThemeBrush("VsTextDim") } } },
            });
        panel.Children.Add(cards);
        panel.Children.Add(new TextBlock { Text = r.Verdict, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("VsText") });
        // The dialog shows at most 100 of the secrets.
        foreach (var (cat, val) in r.Secrets.Take(100))
            panel.Children.Add(new TextBlock { Text = $"{cat}:  {val}", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("VsTextDim") });
        var save = new Button { Content = "Save HTML report…", Padding = new Thickness(14, 7), Foreground = ThemeBrush("VsText"), Background = ThemeBrush("VsToolBg") };
        var close = new Button { Content = "Close", Padding = new Thickness(14, 7), Foreground = ThemeBrush("VsText"), Background = ThemeBrush("VsToolBg") };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { save, close } });
        var dlg = new Window
        {
            Title = "Exposure Report — " + session.AssemblyName, Width = 700, Height = 560, Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel },
        };
        close.Click += (_, _) => dlg.Close();
        save.Click += async (_, _) =>
        {
            // The save picker comes from the dialog's own storage provider rather than the main
            // window's.
            var file = await dlg.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save exposure report", SuggestedFileName = r.AssemblyName + "-exposure.html", DefaultExtension = "html",
            });
            if (file?.TryGetLocalPath() is not { } path) return;
            // Writes synchronously on the UI thread; a cancelled picker or a file with no local
            // path returns earlier without writing.
            File.WriteAllText(path, ExposureReport.ToHtml(r));
            StatusLeft.Text = "Saved exposure report to " + path;
        };
        await dlg.ShowDialog(this);
    }

    private async void OnCompareSideBySideClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentSession is not { } left) { StatusLeft.Text = "Open an assembly to compare first."; return; }
        // A cancelled pick or a failed load ends quietly; load failures have already set their own
        // status text.
        if (await PickAssemblyAsync("Compare " + left.AssemblyName + " with…") is not { } path || await LoadOtherAsync(path) is not { } right) return;
        // Passes the active type's name, or null when ActiveType finds none.
        new CompareWindow(this, left, right, ActiveType()?.Name).Show(this);
        UsageTelemetry.Record("compare");
    }

    private async void OnApiDiffClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentSession is not { } left) { StatusLeft.Text = "Open an assembly to compare first."; return; }
        if (await PickAssemblyAsync("Public API of " + left.AssemblyName + " against…") is not { } path || await LoadOtherAsync(path) is not { } right) return;
        await ShowApiDiff(left, right);
    }

    internal async Task ShowApiDiff(AssemblySession left, AssemblySession right)
    {
        SetBusy("Comparing public APIs…");
        var rows = await Task.Run(() => AssemblyDiff.PublicApi(left, right));
        SetIdle();
        // Every row is either an addition or a removal, so removals are the remainder: 5 rows with
        // 3 added reads "+3 added, −2 removed".
        int added = rows.Count(r => r.Added);
        ShowResults(rows.Count == 0
                ? $"Public API: {right.AssemblyName} adds and drops nothing against {left.AssemblyName}."
                : $"Public API: {right.AssemblyName} against {left.AssemblyName} — +{added} added, −{rows.Count - added} removed",
            rows.Select(r => ((r.Added ? "+  " : "−  ") + r.Signature,
                new ResultRow(new Target(r.Added ? right : left, r.Handle, r.Signature, r.Kind), 0))));
        UsageTelemetry.Record("api-diff");
    }

    private void OnAuthenticityClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentSession is not { } s) { StatusLeft.Text = "Open an assembly to check first."; return; }
        // Runs synchronously on the UI thread and only shows the result's message in the status
        // bar.
        var result = NuGetResolver.CheckAuthenticity(s.FilePath, s.AssemblyName);
        StatusLeft.Text = result.Message;
        UsageTelemetry.Record("authenticity");
    }

    private void OnDependenciesClick(object? sender, RoutedEventArgs e) => ShowProjectDependenciesAsync();

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentSession is not { } s) { StatusLeft.Text = "Open an assembly to export first."; return; }
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Export " + s.AssemblyName + " to a project folder" });
        // A cancelled picker or a folder with no local path skips the export.
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } dir) await ExportProject(s, dir);
    }

    internal async Task ExportProject(AssemblySession session, string folder)
    {
        SetBusy($"Exporting {session.AssemblyName}…");
        // Each progress line is posted to the UI thread and shown right after "Exporting".
        var results = await Task.Run(() => ProjectExporter.Export(session.FilePath, folder, default,
            line => Dispatcher.UIThread.Post(() => StatusLeft.Text = "Exporting" + line)));
        SetIdle();
        var r = results.FirstOrDefault();
        // Only the first result is inspected; with no results at all, the failure message ends
        // with an empty error.
        StatusLeft.Text = r is { Ok: true } ? $"Exported {session.AssemblyName} to {folder}" : $"Export failed: {r?.Error}";
        UsageTelemetry.Record("export");
    }

    // ---- Help ----
    private const string Shortcuts =
        "Ctrl+O\tOpen Assembly\nCtrl+T\tGo To All\nF12\tGo to Definition\nShift+F12\tFind All References\nAlt+F12\tPeek Definition\n"
        + "Ctrl+Shift+F\tFind in Files\nCtrl+;\tSearch Assemblies\nCtrl+-\tNavigate Backward\nCtrl+Shift+-\tNavigate Forward\n"
        + "Ctrl+Click\tGo to Definition\nEsc\tClose the open box or panel";

    private async void OnShortcutsClick(object? sender, RoutedEventArgs e)
    {
        // Tabs in the shortcut table are swapped for spaces so keys and actions line up as plain
        // text.
        var dlg = new Window
        {
            Title = "Keyboard Shortcuts", Width = 420, SizeToContent = SizeToContent.Height, Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            Content = new TextBlock { Text = Shortcuts.Replace("\t", "      "), Margin = new Thickness(24), LineHeight = 22, Foreground = ThemeBrush("VsText") },
        };
        await dlg.ShowDialog(this);
    }

    private void OnSponsorClick(object? sender, RoutedEventArgs e) => OpenUrl(SponsorUrl);

    private void OnAboutClick(object? sender, RoutedEventArgs e) => ShowAboutAsync();

    /// <summary>Hands an address to the system's opener; says so in the status bar when it can't.</summary>
    private async void OpenUrl(string url)
    {
        bool ok;
        // A malformed address makes the Uri constructor throw, and any launcher exception is
        // caught the same way; both count as not opened.
        try { ok = await Launcher.LaunchUriAsync(new Uri(url)); }
        catch { ok = false; }
        StatusLeft.Text = ok ? "Opened " + url : "Could not open " + url;
    }
}
