using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;

namespace Glass.App;

/// <summary>
/// Paints a row tint over whole lines of the editor. It is drawn in the background layer, underneath the text.
/// </summary>
public sealed class DiffRenderer : IBackgroundRenderer
{
    /// <summary>Per-line tint, index 0 = line 1: <c>null</c> = no tint.</summary>
    public IReadOnlyList<IBrush?> Lines { get; set; } = Array.Empty<IBrush?>();

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext dc)
    {
        var lines = Lines;
        // Drawing is skipped until the visual lines are valid; reading them before then would use
        // stale layout.
        if (lines.Count == 0 || !textView.VisualLinesValid) return;
        double width = textView.Bounds.Width;

        foreach (var vl in textView.VisualLines)
        {
            // Line number 1 maps to index 0. Lines beyond the list's length are left untinted.
            int idx = vl.FirstDocumentLine.LineNumber - 1;            // Lines is 0-based
            if (idx < 0 || idx >= lines.Count) continue;
            if (lines[idx] is not { } brush) continue;

            // VisualTop is in document coordinates, so the scroll offset is subtracted to place
            // the row in view coordinates.
            double y = vl.VisualTop - textView.ScrollOffset.Y;
            dc.FillRectangle(brush, new Rect(0, y, width, vl.Height));
        }
    }
}
