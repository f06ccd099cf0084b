using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Glass.Core;

namespace Glass.App;

public partial class MainWindow : Window
{
    // ---- Explorer row: glyph (base + overlay), label and the navigation context menu ----
    private Control BuildExplorerRow()
    {
        var menu = new ContextMenu();

        var goToDef = new MenuItem { Header = "Go to Definition", InputGesture = KeyGesture.Parse("F12") };
        goToDef.Click += OnCtxGoToDef;
        menu.Items.Add(goToDef);

        var findRefs = new MenuItem { Header = "Find All References", InputGesture = KeyGesture.Parse("Shift+F12") };
        findRefs.Click += OnCtxFindRefs;
        menu.Items.Add(findRefs);

        var findImpl = new MenuItem { Header = "Find Implementations" };
        findImpl.Click += OnCtxFindImpl;
        menu.Items.Add(findImpl);

        menu.Items.Add(new Separator());

        var callHierarchy = new MenuItem { Header = "View Call Hierarchy" };
        callHierarchy.Click += OnCtxCallHierarchy;
        menu.Items.Add(callHierarchy);

        var typeHierarchy = new MenuItem { Header = "View Type Hierarchy" };
        typeHierarchy.Click += OnCtxTypeHierarchy;
        menu.Items.Add(typeHierarchy);

        menu.Items.Add(new Separator());

        var copyName = new MenuItem { Header = "Copy Name" };
        copyName.Click += OnCtxCopyName;
        menu.Items.Add(copyName);

        var icon = new Avalonia.Controls.Shapes.Path();
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
        icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("IconBrush"));

        var overlay = new Avalonia.Controls.Shapes.Path();
        overlay.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Overlay"));
        overlay.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("OverlayBrush"));

        // The overlay is the later child, so it draws on top of the base icon.
        var glyph = new Canvas
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, overlay }
        };

        var label = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Text"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("VsText"));

        // A transparent background makes the whole row hit-testable, including gaps, for the
        // context menu.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Height = 22,
            Background = Brushes.Transparent,
            ContextMenu = menu,
            Children = { glyph, label }
        };
    }

    // ---- Self-test: load, populate, open, search, ctrl-click hit test; log and exit ----
    private async void RunSelfTest(string dll)
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "glass-selftest.log");
        var sb = new StringBuilder();
        void Log(string line) => sb.AppendLine(line);

        try
        {
            Log("selftest " + dll);
            var session = await Task.Run(() => new AssemblySession(dll));
            _sessions.Add(session);
            RebuildTree();
            Log($"types={session.Types.Count}");

            int populateOk = 0, populateErr = 0;
            foreach (var type in session.Types)
            {
                try
                {
                    var node = TypeNode(session, type);
                    // Clearing first keeps Populate from adding children on top of any already
                    // present.
                    node.Children.Clear();
                    node.Populate?.Invoke(node);
                    populateOk++;
                }
                catch (Exception ex)
                {
                    populateErr++;
                    // Logs only the first 20 failures to keep the log short. The err count still
                    // covers all of them.
                    if (populateErr <= 20)
                        Log($"POPULATE THREW {type.Namespace}.{type.Name}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            Log($"typePopulate ok={populateOk} err={populateErr}");

            int openOk = 0, openErr = 0;
            // Every 12th type, capped at 90 picks. For example, 1,200 types give 100 candidates,
            // of which the first 90 are opened.
            foreach (var type in session.Types.Where((_, i) => i % 12 == 0).Take(90).ToList())
            {
                try
                {
                    OpenEntity(session, type.Handle, type.Name, type.Kind, true, true);
                    openOk++;
                }
                catch (Exception ex)
                {
                    openErr++;
                    // Every failure goes to Program.TryLog. Only the first 20 reach the self-test
                    // log, though the counts stay complete.
                    Program.TryLog("OpenEntity " + type.Name, ex);
                    if (openErr <= 20)
                        Log($"OPEN THREW {type.Name}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            Log($"openEntity ok={openOk} err={openErr}");

            // Fixed waits give the UI time to render. They do not wait on any condition.
            await Task.Delay(1500);

            try
            {
                await FindInFiles("ICacheEventsListener");
                await Task.Delay(600);
                Log($"findInFiles 'ICacheEventsListener' results={ResultsList.Items.Count}");
            }
            catch (Exception ex)
            {
                Log("FIND THREW: " + ex.Message);
            }

            try
            {
                // Throws if the assembly has no class. The surrounding catch records that.
                var target = session.Types.First(t => t.Kind == "class");
                OpenEntity(session, target.Handle, target.Name, target.Kind, false, true);
                await Task.Delay(1400);

                var doc = _openDocs.LastOrDefault(d => d.Title == target.Name);
                if (doc == null || doc.Refs.Count == 0)
                {
                    Log("ctrlClickHitTest: no refs");
                }
                else
                {
                    var ed = doc.Editor;
                    // Refs are ordered by start, so this picks the earliest one that lies wholly
                    // inside the document text. If none fits, First throws and the catch below
                    // logs CTRLCLICK THREW.
                    var span = doc.Refs.OrderBy(r => r.Start).First(r => r.Start + r.Length <= ed.Document.TextLength);
                    // The offset is one past the span start so the probe point falls inside the
                    // reference, not on its left edge.
                    var location = ed.Document.GetLocation(span.Start + 1);
                    var visual = ed.TextArea.TextView.GetVisualPosition(new TextViewPosition(location), VisualYPosition.TextMiddle);
                    var scroll = ed.TextArea.TextView.ScrollOffset;
                    // The visual position is in document coordinates. Subtracting the scroll
                    // offset gives coordinates within the text view.
                    var inView = new Point(visual.X - scroll.X, visual.Y - scroll.Y);
                    // TranslatePoint yields null when the two visuals share no tree. The
                    // view-relative point is then used as is.
                    var inEditor = ed.TextArea.TextView.TranslatePoint(inView, ed) ?? inView;
                    var hit = RefAt(ed, inEditor);
                    Log($"ctrlClickHitTest ref='{ed.Document.GetText(span.Start, span.Length)}' resolved={hit != null} -> {hit?.Title}");
                }
            }
            catch (Exception ex)
            {
                Log("CTRLCLICK THREW: " + ex.Message);
            }

            Log("DONE");
        }
        catch (Exception ex)
        {
            Log($"FATAL: {ex}");
            Program.TryLog("RunSelfTest", ex);
        }
        finally
        {
            try
            {
                // A failed write is swallowed so the exit above still runs.
                File.WriteAllText(logPath, sb.ToString());
            }
            catch
            {
            }
            // Always exits with code 0, whatever was logged. The result has to be read from the
            // log file.
            Environment.Exit(0);
        }
    }
}
