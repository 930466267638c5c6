/*
 * Draws a red error highlight behind every visible line that the current document view model
 * reports as having an error: a translucent band the width of the view and a zigzag underline
 * along the band's bottom edge. The document is fetched through the provider on each Draw call, so
 * the renderer follows whichever document is current. Nothing is drawn when there is no document,
 * its error count is zero, or the visual lines are not yet valid.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Document;
using System;
using DorvoVo.ViewModels;

namespace DorvoVo.Controls;

/// <summary>
/// Highlights the lines that have compilation errors with a tinted background and a wavy red underline.
/// </summary>
public class ErrorLineBackgroundRenderer : IBackgroundRenderer
{
    private readonly Func<DocumentViewModel?> _documentProvider;
    
    private static readonly IBrush ErrorBgBrush = new SolidColorBrush(
        Color.FromArgb(32, 239, 68, 68), 1.0); // 12% opacity red
    
    private static readonly Pen WavePen = new Pen(
        new SolidColorBrush(Color.FromRgb(239, 68, 68), 1.0), // Red-500
        1.5);

    public ErrorLineBackgroundRenderer(Func<DocumentViewModel?> documentProvider)
    {
        _documentProvider = documentProvider;
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var doc = _documentProvider();
        // Reading VisualLines while they are invalid would use stale layout, so drawing waits for
        // the next valid pass.
        if (doc == null || doc.ErrorsCount == 0 || !textView.VisualLinesValid)
            return;

        foreach (var visualLine in textView.VisualLines)
        {
            // Only the first document line of each visual line is checked, so an error on a later
            // line folded into it is not highlighted.
            int lineNum = visualLine.FirstDocumentLine.LineNumber;
            if (doc.HasError(lineNum))
            {
                // Calculate the Y position of this visual line
                double y = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineTop) - textView.VerticalOffset;
                
                var backgroundRect = new Rect(0, y, textView.Bounds.Width, visualLine.Height);
                
                // 1. Draw Background Highlight
                drawingContext.FillRectangle(ErrorBgBrush, backgroundRect);

                // 2. Draw Wavy Underline at the bottom
                double underlineY = y + visualLine.Height - 1.5; 
                double startX = 4.0;
                // The 200 floor keeps a visible wave even when the view reports a very small
                // width.
                double endX = Math.Max(textView.Bounds.Width, 200.0);
                
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    // The figure is left unfilled because only its stroke is wanted.
                    ctx.BeginFigure(new Point(startX, underlineY), false);
                    double x = startX;
                    bool goingUp = true;
                    // Each step moves 3.5 right and alternates between 2.5 above the baseline and
                    // the baseline, e.g. x 4 to 7.5 up, then 11 down; the last point can overshoot
                    // endX by up to 3.5.
                    while (x < endX)
                    {
                        x += 3.5;
                        double yOffset = goingUp ? underlineY - 2.5 : underlineY;
                        ctx.LineTo(new Point(x, yOffset), true);
                        goingUp = !goingUp;
                    }
                }
                
                // A null brush with the pen draws only the zigzag outline.
                drawingContext.DrawGeometry(null, WavePen, geo);
            }
        }
    }
}
