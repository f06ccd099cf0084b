/*
 * Drives the main window through scripted runs for demonstration and automated checking. RunDemo
 * loads an assembly, picks a type from command-line arguments, expands the explorer tree and opens
 * whichever views the flags name. RunSelfTest loads an assembly, builds every type's child nodes,
 * opens a sample of types, exercises find-in-files and Ctrl+Click hit-testing, then writes a log
 * and ends the process. Both methods are async void, so they catch their own exceptions. They
 * share the window's _sessions, _openDocs and _active state with the rest of the partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Glass.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AvaloniaEdit;
using Avalonia.Styling;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bare flags such as "max" or "il" must equal a whole argument. "open:", "find:" and "with:"
    /// are prefixes whose remainder is taken with Substring(5), so "open:Foo" yields "Foo".
    /// </summary>
    internal async void RunDemo(string dll)
    {
        try
        {
            Topmost = true;
            WindowState = WindowState.Normal;
            Position = new PixelPoint(60, 40);
            Width = 1520; Height = 1045;
            var argv = Environment.GetCommandLineArgs();
            if (argv.Contains("max")) WindowState = WindowState.Maximized;
            Activate();
            await LoadAssemblyAsync(dll);
            // Only the first loaded session is used, and the demo stops quietly if loading
            // produced none.
            var s = _sessions.FirstOrDefault(); if (s is null) return;
            var openType = argv.FirstOrDefault(f => f.StartsWith("open:", StringComparison.Ordinal))?.Substring(5);
            var find = argv.FirstOrDefault(f => f.StartsWith("find:", StringComparison.Ordinal))?.Substring(5) ?? "Cache";
            TypeItem? t = null;
            // The type is resolved in this order: an exact name match, then any type whose
            // namespace starts with the value plus a dot, then any type whose name contains
            // "Cache".
            if (openType != null)
                t = s.Types.FirstOrDefault(x => x.Name == openType) ?? s.Types.FirstOrDefault(x => x.Namespace != null && x.Namespace.StartsWith(openType + ".")) ?? s.Types.FirstOrDefault(x => x.Name.Contains("Cache"));
            // Without "open:", or when nothing matched, the demo falls back to the class with the
            // most members.
            t ??= s.Types.Where(x => x.Kind == NodeKind.Class).OrderByDescending(x => s.GetMembers(x).Count).FirstOrDefault();

            // For each assembly node, it expands the namespace whose title equals the chosen
            // type's namespace and selects the type inside it. With no type, it expands the first
            // three children instead.
            if (Tree.ItemsSource is IEnumerable<ExplorerNode> roots)
                foreach (var assemblyNode in roots) { assemblyNode.IsExpanded = true;
                    if (t != null) { var namespaceNode = assemblyNode.Children.FirstOrDefault(x => x.Title() == t.Namespace); if (namespaceNode != null) { namespaceNode.IsExpanded = true; var typeNode = namespaceNode.Children.FirstOrDefault(x => x.Title() == t.Name); if (typeNode != null) Tree.SelectedItem = typeNode; } }
                    else { foreach (var child in assemblyNode.Children.Take(3)) child.IsExpanded = true; }
                }
            // "findings" ends the demo here, so the later flags are ignored.
            if (argv.Contains("findings")) { RunFindings(); return; }
            if (t != null) OpenEntity(s, t.Handle, t.Name, t.Kind, false, true);
            // The first method is preferred, otherwise the first member of any kind.
            if (argv.Contains("member") && t != null) { var mem = s.GetMembers(t); var m = mem.FirstOrDefault(x => x.Kind == NodeKind.Method) ?? mem.FirstOrDefault(); if (m != null) OpenEntity(s, m.Handle, m.Display, m.Kind, false, true); }
            if (argv.Contains("search")) { ShowQuickOpen(); QuickOpenInput.Text = find; }
            // The exposure analysis runs on the thread pool, and its report is shown after it
            // finishes.
            if (argv.Contains("exposure")) { Topmost = false; var report = await Task.Run(() => ExposureReport.Analyze(s)); await ShowExposureReport(s, report); }
            if (argv.Contains("light")) { await Task.Delay(700); SetTheme(ThemeVariant.Light, TextMateSharp.Grammars.ThemeName.LightPlus); }
            if (argv.Contains("il")) SetActiveLang(DocLang.IL);
            if (argv.Contains("outline")) OnToggleOutlineClick(null, new Avalonia.Interactivity.RoutedEventArgs());
            if (argv.Contains("compare") && t != null)
            {
                var withPath = argv.FirstOrDefault(f => f.StartsWith("with:", StringComparison.Ordinal))?.Substring(5);
                // Without "with:", the type is compared against its own session.
                var other = withPath != null ? AssemblySession.Load(withPath) : s;
                new CompareWindow(this, s, other, t.Name).Show(this);
            }
            if (argv.Contains("typehierarchy") && t != null) OpenHierarchy(HierarchyWindow.Mode.Type, s, t.Handle, t.Name, t.Kind);
            if (argv.Contains("callhierarchy") && t != null)
            {
                var method = s.GetMembers(t).FirstOrDefault(x => x.Kind == NodeKind.Method);
                if (method != null) OpenHierarchy(HierarchyWindow.Mode.Call, s, method.Handle, method.Display, method.Kind);
            }
            // Refs of the active document are read only after the delay. If there is no active
            // document or it has no refs with a target, nothing is shown.
            if (argv.Contains("peek")) { await Task.Delay(1800); var firstRef = _active?.Refs.FirstOrDefault(); if (firstRef is { Target: not null } peekRef) ShowPeek(_active!.Session, peekRef.Target.Handle, peekRef.Target.Title, peekRef.Target.Kind); }
            if (argv.Contains("quickinfo"))
            {
                await Task.Delay(1800);
                var firstRef = _active?.Refs.FirstOrDefault();
                if (firstRef is { Target: not null } infoRef)
                {
                    var quickInfo = _active!.Session.QuickInfo(infoRef.Target.Handle);
                    QuickInfoPopup.Placement = Avalonia.Controls.PlacementMode.Bottom;
                    QuickInfoPopup.PlacementTarget = _active.Editor;
                    // The card falls back to the target's title when QuickInfo returns blank text.
                    QuickInfoPopup.Child = BuildQuickInfoCard(infoRef.Target.Kind, string.IsNullOrWhiteSpace(quickInfo) ? infoRef.Target.Title : quickInfo, null);
                    QuickInfoPopup.IsOpen = true;
                }
            }
        }
        catch (Exception e) { Program.TryLog("RunDemo", e); }
    }

    /// <summary>
    /// Log lines are buffered in memory and written to glass-selftest.log beside the application in
    /// the finally block. The process then exits with code 0 whatever happened.
    /// </summary>
    internal async void RunSelfTest(string dll)
    {
        var log = Path.Combine(AppContext.BaseDirectory, "glass-selftest.log");
        var sb = new System.Text.StringBuilder();
        void Log(string m) { sb.AppendLine(m); }
        try
        {
            Log("selftest " + dll);
            var session = await Task.Run(() => AssemblySession.Load(dll));
            _sessions.Add(session);
            RebuildTree();
            Log($"types={session.Types.Count}");

            int popOk = 0, popErr = 0;
            foreach (var t in session.Types)
            {
                // Clearing Children before invoking Populate forces each type's members to be
                // rebuilt. Failures are counted per type, and only the first 20 are logged.
                try { var n = TypeNode(session, t); n.Children.Clear(); n.Populate?.Invoke(n); popOk++; }
                catch (Exception ex) { popErr++; if (popErr <= 20) Log($"POPULATE THREW {t.Namespace}.{t.Name}: {ex.GetType().Name}: {ex.Message}"); }
            }
            Log($"typePopulate ok={popOk} err={popErr}");
            int ok = 0, openErr = 0;
            // Takes every 12th type, capped at 90. With 1,200 types this gives 100 candidates, cut
            // to the 90 at indices 0 through 1068.
            foreach (var t in session.Types.Where((_, i) => i % 12 == 0).Take(90).ToList())
            {
                try { OpenEntity(session, t.Handle, t.Name, t.Kind, true, true); ok++; }
                catch (Exception e) { openErr++; Program.TryLog($"OpenEntity {t.Name}", e); if (openErr <= 20) Log($"OPEN THREW {t.Name}: {e.GetType().Name}: {e.Message}"); }
            }
            Log($"openEntity ok={ok} err={openErr}");
            await Task.Delay(1500);

            // Find in Files (async): query a string, wait for results, log the result count.
            try
            {
                await FindInFiles("ICacheEventsListener");
                await Task.Delay(600);
                Log($"findInFiles 'ICacheEventsListener' results={ResultsList.Items.Count}");
            }
            catch (Exception ex) { Log($"FIND THREW: {ex.Message}"); }

            // Ctrl+Click: hit-test a ref on an open type's editor and resolve it.
            try
            {
                // First throws if no class other than <Module> exists, and the catch below logs
                // that.
                var t2 = session.Types.First(x => x.Kind == NodeKind.Class && x.Name != "<Module>");
                OpenEntity(session, t2.Handle, t2.Name, t2.Kind, false, true);
                await Task.Delay(1400);
                var d = _openDocs.LastOrDefault(x => x.Session == session);
                if (d is null || d.Refs.Count == 0) Log("ctrlClickHitTest: no refs");
                else
                {
                    // Picks the earliest ref whose span lies entirely within the document text.
                    var ed = d.Editor; var r = d.Refs.OrderBy(r => r.Start).First(r => r.Start + r.Length <= ed.Document.TextLength);
                    // Offset plus one places the probe inside the ref rather than on its leading
                    // edge.
                    var loc = ed.Document.GetLocation(r.Start + 1);
                    // Compute the same point the Ctrl+Click resolver uses: the middle of the
                    // line's text in VIEW coords, then into the editor's coord space.
                    var vp = ed.TextArea.TextView.GetVisualPosition(new AvaloniaEdit.TextViewPosition(loc), AvaloniaEdit.Rendering.VisualYPosition.TextMiddle);
                    var scroll = ed.TextArea.TextView.ScrollOffset;
                    // Subtracting the scroll offset turns document-space visual coordinates into
                    // coordinates relative to the visible text view.
                    var viewPt = new Avalonia.Point(vp.X - scroll.X, vp.Y - scroll.Y);
                    // If translation into the editor's space fails, the view point is used as is.
                    var pt = ed.TextArea.TextView.TranslatePoint(viewPt, ed) ?? viewPt;
                    var target = RefAt(ed, pt);
                    Log($"ctrlClickHitTest ref='{ed.Document.GetText(r.Start, r.Length)}' resolved={target != null} -> {target?.Title}");
                }
            }
            catch (Exception ex) { Log($"CTRLCLICK THREW: {ex.Message}"); }

            Log("DONE");
        }
        catch (Exception e) { Log($"FATAL: {e}"); Program.TryLog("RunSelfTest", e); }
        finally
        {
            try { File.WriteAllText(log, sb.ToString()); }
            catch { }
            // The exit runs even after a fatal error, so the log file is the only record of
            // failure.
            Environment.Exit(0);
        }
    }
}
