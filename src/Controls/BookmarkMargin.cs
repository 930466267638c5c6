/*
 * Draws a 14-pixel gutter with a dot centred on each visible bookmarked line. The document comes
 * from a provider that is read at render time. SyncSubscription must be called whenever the bound
 * document may have changed, so that bookmark changes in the new document redraw both this margin
 * and the editor's background layer. Scrolling or relayout of the text view redraws the margin
 * through its VisualLinesChanged event.
 */
using System;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using DorvoVo.ViewModels;

namespace DorvoVo.Controls;

/// <summary>
/// Draws a marker beside each bookmarked line of the document it is given.
/// </summary>
public class BookmarkMargin : AbstractMargin
{
    private static readonly IBrush MarkerBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)); // Blue-500

    private readonly Func<DocumentViewModel?> _documentProvider;
    private DocumentViewModel? _subscribedDocument;

    public BookmarkMargin(Func<DocumentViewModel?> documentProvider)
    {
        _documentProvider = documentProvider;
    }

    /// <summary>
    /// Moves the BookmarksChanged subscription to the document now bound, and redraws.
    /// </summary>
    public void SyncSubscription()
    {
        var doc = _documentProvider();
        // Returning when the document is unchanged keeps the handler from being attached twice.
        // Detaching from the old document first stops redraws for a document no longer shown.
        if (doc == _subscribedDocument) return;
        if (_subscribedDocument != null) _subscribedDocument.BookmarksChanged -= OnBookmarksChanged;
        _subscribedDocument = doc;
        if (doc != null) doc.BookmarksChanged += OnBookmarksChanged;
        OnBookmarksChanged();
    }

    private void OnBookmarksChanged()
    {
        InvalidateVisual();
        TextView?.InvalidateLayer(KnownLayer.Background);
    }

    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        // Moves the handler from the old text view to the new one, so a replaced view no longer
        // redraws this margin.
        if (oldTextView != null) oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView != null) newTextView.VisualLinesChanged += OnVisualLinesChanged;
        InvalidateVisual();
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize) => new(14, 0);

    public override void Render(DrawingContext context)
    {
        var doc = _documentProvider();
        var textView = TextView;
        // The background keeps the whole margin hit-testable and visible.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (doc == null || textView == null || doc.BookmarksCount == 0 || !textView.VisualLinesValid) return;

        foreach (var visualLine in textView.VisualLines)
        {
            if (!doc.HasBookmark(visualLine.FirstDocumentLine.LineNumber)) continue;
            double y = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineMiddle) - textView.VerticalOffset;
            context.DrawEllipse(MarkerBrush, null, new Point(Bounds.Width / 2, y), 4, 4);
        }
    }
}
