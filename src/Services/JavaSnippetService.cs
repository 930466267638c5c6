using System;
using System.Collections.Generic;

namespace DorvoVo.Services;

public class JavaSnippetService : IJavaSnippetService
{
    private const string EndCursorMarker = "$end$";

    /// <summary>
    /// Each template holds at most one $end$ marker, and only its first occurrence is removed;
    /// lines are split on '\n' only.
    /// </summary>
    private readonly Dictionary<string, string> _snippetTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        // Module 1: Output
        ["sout"] = "System.out.println($end$);",
        ["serr"] = "System.err.println($end$);",
        ["syserr"] = "System.err.println($end$);",
        ["souf"] = "System.out.printf(\"$end$\\n\");",

        // Module 2: Entry Point
        ["main"] = "public static void main(String[] args) {\n    $end$\n}",
        ["psvm"] = "public static void main(String[] args) {\n    $end$\n}",

        // Module 3: Loops
        ["for"] = "for (int i = 0; i < 10; i++) {\n    $end$\n}",
        ["fori"] = "for (int i = 0; i < 10; i++) {\n    $end$\n}",
        ["fore"] = "for (Object item : collection) {\n    $end$\n}",
        ["foreach"] = "for (Object item : collection) {\n    $end$\n}",
        ["while"] = "while (condition) {\n    $end$\n}",
        ["dowhile"] = "do {\n    $end$\n} while (condition);",

        // Module 4: If Statements
        ["if"] = "if (condition) {\n    $end$\n}",
        ["ifelse"] = "if (condition) {\n    $end$\n} else {\n    \n}",

        // Module 5: Exception Handling
        ["trycatch"] = "try {\n    $end$\n} catch (Exception e) {\n    e.printStackTrace();\n}",

        // Module 6: Switch
        ["switch"] = "switch (variable) {\n    case 1:\n        $end$\n        break;\n    default:\n        break;\n}"
    };

    /// <summary>
    /// Gets a dictionary of all available snippet triggers and their raw templates.
    /// </summary>
    public IReadOnlyDictionary<string, string> AvailableSnippets => _snippetTemplates;

    /// <inheritdoc />
    public bool TryExpandSnippet(string wordBeforeCaret, string lineIndentation, out string expandedCode, out int targetCaretOffset)
    {
        // Out values are set before any early return, so a false result always gives an empty
        // string and offset 0.
        expandedCode = string.Empty;
        targetCaretOffset = 0;

        if (string.IsNullOrWhiteSpace(wordBeforeCaret))
        {
            return false;
        }

        // Trimming lets a word with surrounding whitespace still match; lookups ignore case, so
        // "SOUT" also expands.
        string trigger = wordBeforeCaret.Trim();

        // Check if the typed word corresponds to a known snippet trigger
        if (!_snippetTemplates.TryGetValue(trigger, out string? template))
        {
            return false;
        }

        // Indent every line after the first to match the current line
        string[] snippetLines = template.Split('\n');
        for (int i = 1; i < snippetLines.Length; i++)
        {
            // The first line is skipped because it goes where the trigger word was typed, which
            // already sits after the line's own indentation.
            snippetLines[i] = lineIndentation + snippetLines[i];
        }
        string indentedTemplate = string.Join("\n", snippetLines);

        // Offset is counted within the inserted text, after indentation is added, so the caret
        // lands correctly on indented lines; e.g. "if" with indentation "    " gives marker index
        // 20 rather than 16.
        int markerIndex = indentedTemplate.IndexOf(EndCursorMarker, StringComparison.Ordinal);

        if (markerIndex >= 0)
        {
            // Remove the marker and tell the caller exactly where the caret should reside
            expandedCode = indentedTemplate.Remove(markerIndex, EndCursorMarker.Length);
            targetCaretOffset = markerIndex;
        }
        else
        {
            // No marker found, just append normally and place caret at the end
            expandedCode = indentedTemplate;
            // Without a marker the caret goes after the last character of the inserted text.
            targetCaretOffset = indentedTemplate.Length;
        }

        return true;
    }
}
