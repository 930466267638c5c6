/*
 * Supplies one Java code-completion entry whose displayed content is the same string it inserts,
 * with no icon.
 */
using System;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace DorvoVo.Controls;

public class JavaCompletionData : ICompletionData
{
    public JavaCompletionData(string text, string description = "", double priority = 0)
    {
        Text = text;
        Description = description;
        Priority = priority;
    }

    public IImage? Image => null;
    public string Text { get; }
    public object Content => Text;
    public object Description { get; }
    public double Priority { get; }

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        // Replacing the whole segment overwrites the typed prefix instead of appending to it.
        textArea.Document.Replace(completionSegment, Text);
    }
}
