/*
 * Builds the visual for one explorer tree row: a 16x16 canvas holding a base icon path with an
 * overlay path on top, a text label, and a navigation context menu. Geometry and brushes for both
 * paths are bound to the row's data context, while the label text comes from an ExplorerNode's
 * Title() whenever the data context changes. Each menu entry's click goes to one of the class's
 * OnCtx handlers.
 */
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

        // F12 and Shift+F12 appear as the shortcut text beside these entries.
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
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconGeometry"));
        icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("IconBrush"));

        // The overlay is added after the icon in the canvas children, so it draws over the base
        // glyph at the same origin.
        var overlay = new Avalonia.Controls.Shapes.Path();
        overlay.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("OverlayGeometry"));
        overlay.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("OverlayBrush"));

        var glyph = new Canvas
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, overlay }
        };

        var label = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        // Title() is a method, not a property, so the text is set on each data context change
        // instead of bound. A context that is not an ExplorerNode leaves the label empty.
        label.DataContextChanged += (_, _) => label.Text = (label.DataContext as ExplorerNode)?.Title();
        // Tracks the VsText resource, so the colour follows resource changes.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("VsText"));

        // The transparent background makes the whole row hit-testable, so right-clicking the gap
        // between glyph and label still opens the menu.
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
}
