/*
 * Builds two dialogs and one scripted test on the main window. The dependency browser resolves a
 * chosen project's NuGet dependencies off the UI thread, lists them, and opens the one the user
 * double-clicks. The preferences dialog's single checkbox writes the usage-data setting as soon as
 * it changes. The click test loads an assembly, opens a class and waits for its reference spans.
 * It then works out the screen point of one reference and drives the same hit-test and navigation
 * path a pointer click uses, logging each step through ClickLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Glass.Core;

namespace Glass.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Records the feature use before the picker opens, so a cancelled pick still counts.
    /// </summary>
    private async void ShowDependencies()
    {
        UsageTelemetry.Record("dependencies");
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a .csproj to browse its NuGet dependencies",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Project / assets") { Patterns = new[] { "*.csproj", "project.assets.json" } },
                FilePickerFileTypes.All,
            },
        });
        // Takes the single picked file; a cancelled picker or a file with no local path gives null
        // and ends the flow without a message.
        var proj = files.FirstOrDefault()?.TryGetLocalPath();
        if (proj == null) return;

        SetBusy("Resolving dependencies…");
        IReadOnlyList<NuGetResolver.Dependency> deps;
        try
        {
            // Resolution runs on the thread pool so the window stays responsive; any exception it
            // throws lands in the catch below.
            deps = await Task.Run(() => NuGetResolver.Resolve(proj));
        }
        catch (Exception ex)
        {
            // SetIdle runs on both the failure and the success path; skipping it would leave the
            // busy state from SetBusy in place.
            SetIdle();
            StatusLeft.Text = ex.Message;
            return;
        }
        SetIdle();
        // An empty result ends with a status message instead of an empty dialog.
        if (deps.Count == 0)
        {
            StatusLeft.Text = "No resolved dependencies — run 'dotnet restore' first.";
            return;
        }

        var list = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        foreach (var dep in deps)
        {
            // The dependency itself is kept in Tag so the double-click handler can read it back
            // without parsing the displayed text.
            var item = new ListBoxItem
            {
                Content = dep.Id + "      " + dep.Version,
                Tag = dep,
            };
            DynBrush(item, TemplatedControl.ForegroundProperty, "VsText");
            list.Items.Add(item);
        }

        var hint = new TextBlock
        {
            Text = "Double-click a dependency to decompile it",
            Margin = new Thickness(12, 10), FontSize = 12,
        };
        DynBrush(hint, TextBlock.ForegroundProperty, "VsTextDim");
        var layout = new DockPanel();
        // The hint is docked to the top and the list is added last, so the list takes the
        // remaining space as DockPanel's last child.
        DockPanel.SetDock(hint, Dock.Top);
        layout.Children.Add(hint);
        layout.Children.Add(list);

        var dlg = new Window
        {
            Title = $"Project Dependencies — {deps.Count}", Width = 580, Height = 520,
            Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = layout,
        };
        // Only a selected item whose Tag holds a dependency proceeds; the dialog is closed first,
        // then the dependency is opened in the main window.
        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is not ListBoxItem { Tag: NuGetResolver.Dependency dep }) return;
            dlg.Close();
            OpenDependency(dep);
        };
        await dlg.ShowDialog(this);
    }

    private async void ShowPreferences()
    {
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 10, Width = 500 };
        panel.Children.Add(new TextBlock { Text = "Preferences", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = ThemeBrush("VsText") });
        panel.Children.Add(new TextBlock
        {
            Text = "Privacy", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = ThemeBrush("VsTextDim"),
            Margin = new Thickness(0, 8, 0, 0),
        });

        // Disabled when the environment turns telemetry off; the box then only displays the stored
        // setting.
        var share = new CheckBox
        {
            Content = "Share anonymous usage data to help improve Glass.NET",
            IsChecked = UsageTelemetry.ShareUsageData,
            Foreground = ThemeBrush("VsText"),
            IsEnabled = !UsageTelemetry.IsEnvForcedOff(),
        };
        // Each toggle writes the setting immediately, so the dialog has no Save step and Close
        // only dismisses it.
        share.IsCheckedChanged += (_, _) => UsageTelemetry.SetShareUsageData(share.IsChecked == true);
        panel.Children.Add(share);
        panel.Children.Add(new TextBlock
        {
            Text = "Anonymous, aggregate usage only — never anything about the assemblies you inspect, and never your machine or account identity.",
            Foreground = ThemeBrush("VsTextDim"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        });
        // The extra note appears under the same condition that disables the checkbox above.
        if (UsageTelemetry.IsEnvForcedOff())
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Turned off by the GLASS_NO_TELEMETRY environment variable on this machine.",
                Foreground = ThemeBrush("VsTextDim"), FontSize = 11, FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap,
            });
        }

        var legalBtn = new Button
        {
            Content = "What we collect  ↗", Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 0), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Foreground = ThemeBrush("VsLink"),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        legalBtn.Click += (_, _) => OpenUrl(TelemetryLegalUrl);
        panel.Children.Add(legalBtn);

        var closeBtn = new Button
        {
            Content = "Close", Padding = new Thickness(14, 7),
            Margin = new Thickness(0, 14, 0, 0), Foreground = ThemeBrush("VsText"),
            Background = ThemeBrush("VsToolBg"), Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        panel.Children.Add(closeBtn);

        // SizeToContent fits the window to the panel's height, and the ScrollViewer lets the panel
        // scroll if the window is shorter than its content.
        var dlg = new Window
        {
            Title = "Preferences", Width = 548, SizeToContent = SizeToContent.Height,
            Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new ScrollViewer { Content = panel },
        };
        closeBtn.Click += (_, _) => dlg.Close();
        await dlg.ShowDialog(this);
    }

    internal async void RunClickTest(string dll)
    {
        try
        {
            // Pins the window on top in its normal state, at a fixed position and size, so the
            // screen coordinates computed later are predictable.
            Topmost = true;
            WindowState = WindowState.Normal;
            Position = new PixelPoint(40, 30);
            Width = 1500;
            Height = 950;
            Activate();
            await LoadAssemblyAsync(dll);

            var session = _sessions.First();
            // Prefers a class named Cache, otherwise the first class that is not the <Module>
            // type; First throws if neither exists, and the catch at the end logs that.
            var type = session.Types.FirstOrDefault(x => x.Name == "Cache" && x.Kind == NodeKind.Class)
                       ?? session.Types.First(x => x.Kind == NodeKind.Class && x.Name != "<Module>");
            OpenEntity(session, type.Handle, type.Name, type.Kind, false, true);
            // Polls every 200 ms, at most 40 times (about 8 seconds), until the opened document
            // has reference spans.
            for (int i = 0; i < 40 && (_active?.Refs.Count ?? 0) == 0; i++)
                await Task.Delay(200);

            var ed = _active.Editor;
            ClickLog($"refsReady count={_active.Refs.Count}");
            foreach (var margin in ed.TextArea.LeftMargins)
                ClickLog($"MARGIN {margin.GetType().Name} bounds={margin.Bounds} margin={margin.Margin}");
            if (_active.Refs.Count == 0)
            {
                ClickLog("NO REFS");
                return;
            }

            int methodRefs = _active.Refs.Count(r => r.Target.Kind == NodeKind.Method);
            ClickLog($"methodRefs={methodRefs} typeRefs={_active.Refs.Count(r => r.Target.Kind is NodeKind.Class or NodeKind.Struct)}");
            // RefSpan is a value type, so FirstOrDefault yields a default span with Length 0 when
            // nothing matches, and that zero length is the not-found test. Method references are
            // tried first, then the span with the earliest offset.
            var span = _active.Refs.FirstOrDefault(r => r.Target.Kind == NodeKind.Method && r.Length > 0);
            if (span.Length == 0)
                span = _active.Refs.OrderBy(r => r.Start).FirstOrDefault(r => r.Length > 0);
            if (span.Length == 0)
            {
                ClickLog("NO USABLE SPAN");
                return;
            }

            // Takes the position one character into the span so the point falls inside the
            // reference rather than on its leading edge.
            var loc = ed.Document.GetLocation(span.Start + 1);
            var visual = ed.TextArea.TextView.GetVisualPosition(new TextViewPosition(loc), VisualYPosition.TextMiddle);
            // GetVisualPosition gives document coordinates; subtracting the scroll offset turns
            // them into coordinates within the visible text view.
            var offset = ed.TextArea.TextView.ScrollOffset;
            var viewPt = new Point(visual.X - offset.X, visual.Y - offset.Y);
            var editorPt = ed.TextArea.TextView.TranslatePoint(viewPt, ed) ?? viewPt;
            // Each TranslatePoint falls back to the untranslated point when the translation yields
            // null.
            var windowPt = ed.TranslatePoint(editorPt, this) ?? editorPt;
            // The window-relative point is in device-independent units; multiplying by
            // RenderScaling gives physical pixels, which are added to the window's pixel Position.
            // Example: windowPt.X 100 at scale 1.5 with Position.X 40 gives screenX 190.
            int screenX = Position.X + (int)(windowPt.X * RenderScaling);
            int screenY = Position.Y + (int)(windowPt.Y * RenderScaling);
            ClickLog($"TARGET {screenX},{screenY} ref='{ed.Document.GetText(span.Start, span.Length)}' editorPt={editorPt} scale={RenderScaling}");

            if (_linkColorizers.TryGetValue(ed, out var colorizer))
            {
                colorizer.Start = span.Start;
                colorizer.Length = span.Length;
                ed.ScrollTo(Math.Max(1, loc.Line - 3), 1);
                ed.TextArea.TextView.Redraw();
            }
            ClickLog($"UNDERLINE line={loc.Line} text='{ed.Document.GetText(span.Start, span.Length)}'");
            await Task.Delay(400);

            // Scrolling changed the offset, so the view point is recomputed from the same
            // document-space visual position before the hit test.
            offset = ed.TextArea.TextView.ScrollOffset;
            var afterPt = new Point(visual.X - offset.X, visual.Y - offset.Y);
            var navPt = ed.TextArea.TextView.TranslatePoint(afterPt, ed) ?? afterPt;
            var target = RefAt(ed, navPt);
            ClickLog($"NAVTEST point={navPt} refAt={target?.Title ?? "<null>"}");
            // Comparing the open-tab count before and after navigation shows whether the simulated
            // click opened a new tab.
            int docsBefore = _openDocs.Count;
            bool nav = NavigateFromPoint(ed, navPt);
            await Task.Delay(400);
            ClickLog($"NAVTEST kind={span.Target.Kind} nav={nav} docsBefore={docsBefore} docsAfter={_openDocs.Count} active='{_active?.Title}' target='{span.Target.Title}'");
        }
        catch (Exception ex)
        {
            ClickLog($"CLICKTEST THREW {ex}");
        }
    }
}
