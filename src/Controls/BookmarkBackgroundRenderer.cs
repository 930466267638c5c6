/*
 * Paints a translucent band across each visible line whose first document line is bookmarked. It
 * asks the provider for the current document on every draw, so it always follows the document the
 * editor shows.
 */
using System;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using DorvoVo.ViewModels;

namespace DorvoVo.Controls;

/// <summary>
/// Tints the background of bookmarked lines.
/// </summary>
public class BookmarkBackgroundRenderer : IBackgroundRenderer
{
    private static readonly IBrush BookmarkBrush = new SolidColorBrush(Color.FromArgb(40, 59, 130, 246));

    private readonly Func<DocumentViewModel?> _documentProvider;

    public BookmarkBackgroundRenderer(Func<DocumentViewModel?> documentProvider)
    {
        _documentProvider = documentProvider;
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var doc = _documentProvider();
        if (doc == null || doc.BookmarksCount == 0 || !textView.VisualLinesValid) return;

        foreach (var visualLine in textView.VisualLines)
        {
            if (!doc.HasBookmark(visualLine.FirstDocumentLine.LineNumber)) continue;
            // The line top is in document coordinates, so subtracting the scroll offset puts it
            // into view coordinates. Only the first wrapped row gives the top, while the height
            // covers the whole visual line.
            double y = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineTop) - textView.VerticalOffset;
            drawingContext.FillRectangle(BookmarkBrush, new Rect(0, y, textView.Bounds.Width, visualLine.Height));
        }
    }
}
