using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Glass.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Glass.App;

/// <summary>Debug aids for automated screenshots and click tests, driven by command-line flags.</summary>
public partial class MainWindow
{
    private async void RunDemo(string dll)
    {
        try
        {
            // Normal window at a fixed position and size so screenshots are predictable.
            Topmost = true;
            WindowState = WindowState.Normal;
            Position = new PixelPoint(60, 40);
            Width = 1520; Height = 1045;
            // Maximizing after setting the position and size keeps those values as the restore
            // bounds.
            if (Environment.GetCommandLineArgs().Contains("max")) WindowState = WindowState.Maximized;
            Activate();
            await LoadAssemblyAsync(dll);
            var session = _sessions.FirstOrDefault();
            // Stops quietly if loading produced no session.
            if (session is null) return;

            var args = Environment.GetCommandLineArgs();
            // "open:Type.Member" or "open:Type" opens a specific member/type in a tab before the screenshot.
            var openType = args.FirstOrDefault(f => f.StartsWith("open:", StringComparison.Ordinal))?.Substring(5);
            var find = args.FirstOrDefault(f => f.StartsWith("find:", StringComparison.Ordinal))?.Substring(5) ?? "Cache";
            TypeItem? t = null;
            if (openType is not null)
                t = session.Types.FirstOrDefault(x => x.Kind == NodeKind.Type && x.Name == openType[(openType.IndexOf('.') + 1)..])
                    ?? session.Types.FirstOrDefault(x => x.Name == openType)
                    ?? session.Types.FirstOrDefault(x => x.Kind != NodeKind.Member && x.Name.Contains(openType));
            // With no usable "open:" value, falls back to the type with the highest Count.
            t ??= session.Types.Where(x => x.Kind == NodeKind.Type).OrderByDescending(x => x.Count).FirstOrDefault();
            // Expand the namespace and type containers so the items they wrap appear in the
            // screenshot.
            if (Tree.ItemsSource is IEnumerable<ExplorerNode> containers)
                foreach (var container in containers)
                {
                    container.IsExpanded = true;
                    if (t is not null)
                    {
                        // The namespace node is matched on the part of the type name before the
                        // first dot; a name with no dot (the global namespace) gives the empty part.
                        var nsNode = container.Children.FirstOrDefault(c => c.Kind == NodeKind.Type && c.Item!.Name == t.Name[..Math.Max(0, t.Name.IndexOf('.'))]);
                        if (nsNode is not null) nsNode.IsExpanded = true;
                        var typeNode = nsNode?.Children.FirstOrDefault(c => c.Kind == NodeKind.Type && c.Item!.Name == t.Name);
                        if (typeNode is not null) Tree.SelectedItem = typeNode;
                    }
                    else
                        foreach (var ch in container.Children.Take(3)) ch.IsExpanded = true;
                }
            // "findings" runs the analyzer and stops there.
            if (args.Contains("findings")) { RunFindings(); return; }
            if (t is not null) OpenEntity(session, t.Handle, t.Name, t.Kind, activate: false, addHistory: true);
            // "member" opens a constructor, or else the first method, of the type chosen above.
            if (args.Contains("member") && t is not null)
            {
                var m = session.GetMembers(t).FirstOrDefault(x => x.Name == ".ctor")
                        ?? session.GetMembers(t).FirstOrDefault(x => x.Kind == NodeKind.Method);
                if (m is not null) OpenEntity(session, m.Handle, m.Display, m.Kind, activate: false, addHistory: true);
            }
            // "search" opens quick-open with the "find:" query prefilled.
            if (args.Contains("search")) { ShowQuickOpen(); QuickOpenInput.Text = find; }
            // "exposure" runs the dependency exposure report off the UI thread and shows it.
            if (args.Contains("exposure"))
            {
                Topmost = false; // lets dialogs opened from the report take focus
                // Runs on the thread pool so the analysis does not block the UI thread.
                var rep = await Task.Run(() => session.ComputeExposure(Core.DependencyExposureAnalysis.DefaultLimit));
                await ShowExposureReport(session, rep);
            }
            // "light" flips to the light theme for the screenshot.
            if (args.Contains("light"))
            {
                // Let the app settle before switching the theme.
                await Task.Delay(700);
                SetTheme(ThemeVariant.Light, TextMateSharp.Grammars.ThemeName.LightPlus);
            }
            // "il": open the UI straight on the IL disassembly tab (global toggle) for a
            // screenshot of the IL renderer.
            if (args.Contains("il")) SetActiveLang(DocLang.IL);
            // "outline" toggles the structure outline.
            if (args.Contains("outline")) OnToggleOutlineClick(null, new Avalonia.Interactivity.RoutedEventArgs());
            // "compare" opens the Compare window over the current session vs a second one;
            // "with:<dll>" optionally overrides the right-hand assembly.
            if (args.Contains("compare") && t is not null)
            {
                // Without "with:", the session is compared with itself.
                var right = args.FirstOrDefault(f => f.StartsWith("with:", StringComparison.Ordinal))?.Substring(5) is { } withDll
                    ? AssemblySession.Load(withDll)
                    : session;
                new CompareWindow(this, session, right, t.Name).Show(this);
            }
            // "typehierarchy"/"callhierarchy" open the hierarchy explorers directly for screenshots.
            if (args.Contains("typehierarchy") && t is not null)
                OpenHierarchy(HierarchyWindow.Mode.Type, session, t.Handle, t.Name, t.Kind);
            if (args.Contains("callhierarchy") && t is not null)
            {
                var m = session.GetMembers(t).FirstOrDefault(x => x.Kind == NodeKind.Method);
                if (m is not null) OpenHierarchy(HierarchyWindow.Mode.Call, session, m.Handle, m.Display, m.Kind);
            }
            // "peek" opens the peek panel on the first reference of the active document.
            if (args.Contains("peek"))
            {
                // Gives the active document time to render and collect its references before the
                // first one is read.
                await Task.Delay(1800);
                // A default entry (no references) has no target, so peek does not run.
                if (_active is { } od && od.Refs.FirstOrDefault() is { Target: not null } rs)
                    ShowPeek(od.Session, rs.Target.Handle, rs.Target.Title, rs.Target.Kind);
            }
            if (args.Contains("quickinfo"))
            {
                await Task.Delay(1800);
                if (_active is { } od2 && od2.Refs.FirstOrDefault() is { Target: not null } rs2)
                {
                    var body = _active.Session.QuickInfo(rs2.Target.Handle);
                    QuickInfoPopup.Placement = PlacementMode.Bottom;
                    QuickInfoPopup.PlacementTarget = _active.Editor;
                    QuickInfoPopup.Child = BuildQuickInfoCard(rs2.Target.Kind, string.IsNullOrWhiteSpace(body) ? rs2.Target.Title : body);
                    QuickInfoPopup.IsOpen = true;
                }
            }
        }
        catch (Exception ex) { Program.TryLog("RunDemo", ex); }
    }

    private async void RunClickTest(string dll)
    {
        try
        {
            Topmost = true;
            WindowState = WindowState.Normal;
            Position = new PixelPoint(40, 30);
            Width = 1500; Height = 950;
            Activate();
            await LoadAssemblyAsync(dll);
            // First throws when no session loaded; the catch below logs it as a failed click test.
            var session = _sessions.First();
            // Pick a type that many members reference so links are predictable.
            var t = session.Types.FirstOrDefault(x => x.Name == "Cache" && x.Kind == NodeKind.Type)
                    ?? session.Types.First(IsType);
            OpenEntity(session, t.Handle, t.Name, t.Kind, activate: false, addHistory: true);
            // wait for refs to render
            for (int i = 0; i < 40 && (_active?.Refs.Count ?? 0) == 0; i++) await Task.Delay(200);
            var ed = _active!.Editor;
            ClickLog($"refsReady count={_active.Refs.Count}");
            foreach (var m in ed.TextArea.LeftMargins) ClickLog($"MARGIN {m.GetType().Name} bounds={m.Bounds} margin={m.Margin}");
            if (_active.Refs.Count == 0) { ClickLog("NO REFS"); return; }
            var methodRefs = _active.Refs.Count(r => r.Target.Kind == NodeKind.Method);
            ClickLog($"methodRefs={methodRefs} typeRefs={_active.Refs.Count(r => r.Target.Kind == NodeKind.Type || r.Target.Kind == NodeKind.Interface)}");
            var target = _active.Refs.FirstOrDefault(r =>
                (r.Target.Kind == NodeKind.Type || r.Target.Kind == NodeKind.Interface) && r.Length > 0);
            // Refs are a value type here, so FirstOrDefault returns a zero-length default when
            // nothing matches; Length 0 means "not found" and triggers the fallback to the
            // earliest non-empty span.
            if (target.Length == 0)
                target = _active.Refs.OrderBy(r => r.Start).FirstOrDefault(r => r.Length > 0);
            if (target.Length == 0) { ClickLog("NO USABLE SPAN"); return; }
            // Start + 1 lands inside the reference rather than on its first character, so the hit
            // test does not fall on the boundary with the preceding token.
            var loc = ed.Document.GetLocation(target.Start + 1);
            // Compute where the reference is on screen.
            var vp = ed.TextArea.TextView.GetVisualPosition(new TextViewPosition(loc), VisualYPosition.TextMiddle);
            var sc = ed.TextArea.TextView.ScrollOffset;
            var pointView = new Point(vp.X - sc.X, vp.Y - sc.Y);
            var pointEd = ed.TextArea.TextView.TranslatePoint(pointView, ed) ?? pointView;
            var pointW = ed.TranslatePoint(pointEd, this) ?? pointEd;
            // Screen coordinates in device pixels: window position plus the window-relative point
            // scaled by RenderScaling, e.g. 100 DIPs at 1.5 scaling on a window at X=40 gives 190.
            int x = Position.X + (int)(pointW.X * RenderScaling);
            int y = Position.Y + (int)(pointW.Y * RenderScaling);
            ClickLog($"TARGET {x},{y} ref='{ed.Document.GetText(target.Start, target.Length)}' editorPt={pointEd} scale={RenderScaling}");
            // Underline the resolved reference's exact span and scroll it into view.
            if (_linkColorizers.TryGetValue(ed, out var lc))
            {
                // Pointing the link colorizer at the exact span underlines the reference in the
                // screenshot; Redraw is needed because changing these fields alone does not
                // repaint.
                lc.Start = target.Start; lc.Length = target.Length;
                // Scrolls so the reference sits about three lines below the top, clamped to line 1
                // for references near the start.
                ed.ScrollTo(Math.Max(1, loc.Line - 3), 1);
                ed.TextArea.TextView.Redraw();
            }
            ClickLog($"UNDERLINE line={loc.Line} text='{ed.Document.GetText(target.Start, target.Length)}'");
            await Task.Delay(400);
            // Recompute the position now that scrolling may have moved it.
            var sc2 = ed.TextArea.TextView.ScrollOffset;
            // The visual position vp is document-relative and stays valid; only the scroll offset
            // changed, so subtracting the new offset gives the point after ScrollTo.
            var pointView2 = new Point(vp.X - sc2.X, vp.Y - sc2.Y);
            var pt = ed.TextArea.TextView.TranslatePoint(pointView2, ed) ?? pointView2;
            // Logs what the hit test finds at the computed point, separately from whether
            // navigation happens.
            var rr = RefAt(ed, pt);
            ClickLog($"NAVTEST point={pt} refAt={rr?.Title ?? "<null>"}");
            // Comparing the open document count before and after shows whether navigation opened a
            // new tab.
            var before = _openDocs.Count;
            bool navigated = NavigateFromPoint(ed, pt);
            await Task.Delay(400);
            ClickLog($"NAVTEST kind={target.Target.Kind} nav={navigated} docsBefore={before} docsAfter={_openDocs.Count} active='{_active?.Title}' target='{target.Target.Title}'");
        }
        catch (Exception ex) { ClickLog($"CLICKTEST THREW {ex}"); }
    }
}
