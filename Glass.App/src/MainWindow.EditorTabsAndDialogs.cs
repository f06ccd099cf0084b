/*
 * Wires up the main window's editors, document tabs and breadcrumb bar, and builds the About and
 * project-dependency dialogs. Editor navigation keeps a link colorizer in step with Ctrl+hover and
 * sends Ctrl+click to NavigateFromPoint. Tab handlers send pointer events to Activate, PinDoc and
 * CloseDoc, and restyle each tab by comparing it with _active. ScrollWhenReady polls on a
 * dispatcher timer until the target document has text. The dependency dialog resolves packages on
 * a background task, lists them, and on double-click closes itself before opening the chosen
 * dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using Glass.Core;

namespace Glass.App;

public partial class MainWindow : Window
{
    // Ctrl+click go-to-definition and link underlining for an editor.
    private void AttachEditorNavigation(TextEditor editor, LinkColorizer link)
    {
        // A null span becomes start -1 and length 0. The hand cursor shows only for a positive
        // length. The view is redrawn only when the colorizer's range actually changes, so pointer
        // moves within the same reference don't repaint; moving from span (40,5) to null sets -1/0
        // and redraws once.
        void setLink(RefSpan? span)
        {
            int start = span?.Start ?? -1;
            int length = span?.Length ?? 0;
            editor.TextArea.TextView.Cursor = length > 0 ? HandCursor : BeamCursor;
            if (link.Start != start || link.Length != length)
            {
                link.Start = start;
                link.Length = length;
                editor.TextArea.TextView.Redraw();
            }
        }

        // Tunnel routing lets this handler see the press before the editor does, so a successful
        // Ctrl+click can be marked handled before it moves the caret or starts a selection.
        editor.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            QuickInfoPopup.IsOpen = false;
            var point = e.GetCurrentPoint(editor);
            if (point.Properties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // The press is consumed only when navigation succeeds; otherwise it falls through
                // to normal editor handling.
                if (NavigateFromPoint(editor, e.GetPosition(editor)))
                {
                    e.Handled = true;
                    return;
                }
            }
            else if (point.Properties.IsRightButtonPressed)
            {
                // Right-click moves the caret to the clicked text before any context menu acts on
                // it; a point outside the text yields no position and the caret stays put.
                var pos = editor.GetPositionFromPoint(e.GetPosition(editor));
                if (pos.HasValue)
                    editor.CaretOffset = editor.Document.GetOffset(pos.Value.Location);
            }
        }, RoutingStrategies.Tunnel);

        editor.PointerMoved += (_, e) =>
        {
            // A reference is looked up only while Ctrl is held; otherwise null clears the
            // underline.
            RefSpan? span = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                ? RefSpanAt(editor, e.GetPosition(editor))
                : null;
            setLink(span);
        };
        editor.PointerExited += (_, _) => setLink(null);
        // Releasing either Ctrl key clears the link at once, even if the pointer doesn't move.
        editor.KeyUp += (_, e) =>
        {
            if (e.Key is Key.LeftCtrl or Key.RightCtrl)
                setLink(null);
        };
    }

    private void CopyActiveSelection()
    {
        // Nothing is copied when there is no active document or the selection is empty.
        string? sel = _active?.Editor.SelectedText;
        if (sel is { Length: > 0 }) Clipboard?.SetTextAsync(sel);
    }

    // Tab strip interaction: activate, pin, hover styling, close and context menu.
    private void WireTab(OpenDoc doc, Border tab, Button close)
    {
        static MenuItem menuItem(string header, Action act)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => act();
            return mi;
        }

        // A single press activates the tab; a double-tap pins it.
        tab.PointerPressed += (_, _) => Activate(doc);
        tab.DoubleTapped += (_, _) => PinDoc(doc);
        tab.PointerEntered += (_, _) =>
        {
            close.IsVisible = true;
            // Only inactive tabs get the hover background, so the active tab keeps its own
            // styling.
            if (_active != doc)
                tab.Background = ThemeBrush("VsTabHover");
        };
        tab.PointerExited += (_, _) =>
        {
            // On exit, the close button stays visible only on the active tab, and the background
            // is restored from the active state at that moment.
            close.IsVisible = _active == doc;
            tab.Background = _active == doc ? ThemeBrush("VsTabActive") : ThemeBrush("VsTabInactive");
        };
        close.Click += (_, _) => CloseDoc(doc);
        tab.ContextMenu = new ContextMenu
        {
            ItemsSource = new[]
            {
                menuItem("Close", () => CloseDoc(doc)),
                menuItem("Close Others", () => CloseOthers(doc)),
                menuItem("Pin Tab", () => PinDoc(doc)),
            },
        };
    }

    // A breadcrumb segment with an optional caret listing its siblings.
    private void AddCrumb(Panel bar, string text, Action click, Func<List<CrumbItem>>? siblings)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => click();
        bar.Children.Add(button);

        // The caret appears only when a sibling source is given; siblings() runs at click time, so
        // the menu reflects the current list.
        if (siblings != null)
        {
            var caret = new Button { Content = "›" };
            caret.Click += (_, _) => ShowCrumbMenu(caret, siblings());
            bar.Children.Add(caret);
        }
    }

    // Scrolls to a line once the document has loaded, retrying a few times.
    private void ScrollWhenReady(OpenDoc doc, int line, int attempts)
    {
        if (doc.Editor.Document.LineCount >= line && doc.Editor.Document.TextLength > 0)
        {
            // The line is in the C# editor, so an active document showing IL switches to C#.
            if (_active == doc) SetActiveLang(DocLang.CSharp);
            doc.Editor.ScrollTo(line, 1);
            doc.Editor.CaretOffset = doc.Editor.Document.GetOffset(line, 1);
            return;
        }
        // Retries every 120 ms; with attempts = 5 it checks up to five more times, about 600 ms,
        // then stops without scrolling.
        if (attempts > 0)
            DispatcherTimer.RunOnce(() => ScrollWhenReady(doc, line, attempts - 1), TimeSpan.FromMilliseconds(120));
    }

    private static IEnumerable<SearchEntry> FilterEntries(IEnumerable<SearchEntry> entries, string q)
    {
        // Entries whose Lower contains q are kept, with prefix matches first (key 0) and the rest
        // after (key 1). OrderBy is stable, so each group keeps its input order; for q "str",
        // "string" comes before "tostring".
        return entries
            .Where(x => x.Lower.Contains(q))
            .OrderBy(x => !x.Lower.StartsWith(q) ? 1 : 0);
    }

    /// <summary>
    /// Builds a fixed-width, height-to-content modal centred on this window, showing the product
    /// name, the version from ProductInfo, a description and credits.
    /// </summary>
    private async void ShowAboutAsync()
    {
        var win = new Window
        {
            Title = "About Glass.NET",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "Glass.NET",
            FontSize = 22, FontWeight = FontWeight.Bold,
            Foreground = ThemeBrush("VsText"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Version {ProductInfo.Version}",
            Foreground = ThemeBrush("VsTextDim"),
            FontSize = 13,
            Margin = new Thickness(0, 2, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "A free, cross-platform .NET decompiler — decompile assemblies to readable C#, "
                 + "navigate, and export buildable projects.",
            Foreground = ThemeBrush("VsTextDim"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "by Contoso Studio · powered by ICSharpCode.Decompiler (ILSpy)",
            Foreground = ThemeBrush("VsTextDim"),
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
        });

        win.Content = panel;

        // The button opens SponsorUrl through OpenUrl and is appended after the text blocks.
        var sponsor = new Button
        {
            Content = "♥  Sponsor Contoso Studio",
            Padding = new Thickness(12, 7),
            Margin = new Thickness(0, 18, 0, 0),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.Parse("#E0507E")),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        sponsor.Click += (_, _) => OpenUrl(SponsorUrl);
        panel.Children.Add(sponsor);

        await win.ShowDialog(this);
    }

    private async void ShowProjectDependenciesAsync()
    {
        // Usage is recorded before the picker opens, so it counts even if the user cancels.
        UsageTelemetry.Record("dependencies");

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a .csproj to browse its NuGet dependencies",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Project / assets") { Patterns = ["*.csproj", "project.assets.json"] },
                FilePickerFileTypes.All,
            ],
        });
        // A cancelled picker yields no file, and an item with no local path yields null; both end
        // the command silently.
        string? proj = files.FirstOrDefault()?.TryGetLocalPath();
        if (proj == null) return;

        SetBusy("Resolving dependencies…");
        IReadOnlyList<NuGetResolver.Dependency> deps;
        // Resolution runs on the thread pool. On failure the busy state is cleared and the
        // exception message goes to the status bar; the success path also calls SetIdle.
        try
        {
            deps = await Task.Run(() => NuGetResolver.Resolve(proj));
        }
        catch (Exception ex)
        {
            SetIdle();
            StatusLeft.Text = ex.Message;
            return;
        }
        SetIdle();

        // An empty result is reported in the status bar instead of opening an empty dialog.
        if (deps.Count == 0)
        {
            StatusLeft.Text = "No resolved dependencies — run 'dotnet restore' first.";
            return;
        }

        var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        foreach (var dep in deps)
        {
            // The dependency record is kept in Tag so the double-click handler can recover it from
            // the selected item.
            var item = new ListBoxItem { Content = $"{dep.Id}      {dep.Version}", Tag = dep };
            DynBrush(item, TemplatedControl.ForegroundProperty, "VsText");
            list.Items.Add(item);
        }

        var hint = new TextBlock
        {
            Text = "Double-click a dependency to decompile it",
            Margin = new Thickness(12, 10),
            FontSize = 12,
        };
        DynBrush(hint, TextBlock.ForegroundProperty, "VsTextDim");

        var dock = new DockPanel();
        DockPanel.SetDock(hint, Dock.Top);
        dock.Children.Add(hint);
        dock.Children.Add(list);

        var dlg = new Window
        {
            Title = $"Project Dependencies — {deps.Count}",
            Width = 580,
            Height = 520,
            Background = ThemeBrush("VsWindowBg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = dock,
        };
        list.DoubleTapped += (_, _) =>
        {
            // Only a selected item carrying a dependency acts; the dialog is closed before
            // OpenDependency runs.
            if (list.SelectedItem is ListBoxItem { Tag: NuGetResolver.Dependency dep })
            {
                dlg.Close();
                OpenDependency(dep);
            }
        };

        await dlg.ShowDialog(this);
    }
}
