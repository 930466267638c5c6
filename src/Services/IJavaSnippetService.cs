using System.Collections.Generic;

namespace DorvoVo.Services;

public interface IJavaSnippetService
{
    IReadOnlyDictionary<string, string> AvailableSnippets { get; }

    /// <summary>
    /// Expands the trigger word into its template, indenting every line after the first with
    /// <paramref name="lineIndentation"/>. The caret offset is counted from the start of the
    /// expanded text.
    /// </summary>
    bool TryExpandSnippet(string wordBeforeCaret, string lineIndentation, out string expandedCode, out int targetCaretOffset);
}
