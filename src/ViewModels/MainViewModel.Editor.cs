using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorvoVo.ViewModels;

/// <summary>
/// Where a symbol is declared (1-based line and column), what kind of declaration it is, its
/// declaration line and the Javadoc comment above it, if any.
/// </summary>
public record DefinitionLocation(string? FilePath, int Line, int Column, int Length, string Kind, string Signature, string? Javadoc);

public partial class MainViewModel
{
    public event Action<int>? RequestLineNavigation;
    public event Action? RequestGoToDefinition;

    [ObservableProperty] private bool _isDocPanelVisible;
    [ObservableProperty] private string _activeDocSymbolName = string.Empty;
    [ObservableProperty] private string _activeDocSymbolType = string.Empty;
    [ObservableProperty] private string _activeDocSymbolSignature = string.Empty;
    [ObservableProperty] private string _activeDocSummary = string.Empty;
    [ObservableProperty] private string _activeDocParams = string.Empty;
    [ObservableProperty] private string _activeDocReturns = string.Empty;
    [ObservableProperty] private bool _hasActiveDocParams;
    [ObservableProperty] private bool _hasActiveDocReturns;

    // ── Bookmarks ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private void ToggleBookmark()
    {
        var doc = SelectedDocument;
        if (doc == null) return;
        // Bookmarks use the same 1-based line numbers that the margin and renderer pass to
        // HasBookmark.
        bool added = doc.ToggleBookmark(doc.CurrentLine);
        StatusMessage = added ? $"🔖 Marcador añadido en la línea {doc.CurrentLine}" : $"🔖 Marcador eliminado de la línea {doc.CurrentLine}";
    }

    [RelayCommand]
    private void NextBookmark() => GoToBookmark(doc => doc.GetNextBookmark(doc.CurrentLine));

    [RelayCommand]
    private void PreviousBookmark() => GoToBookmark(doc => doc.GetPreviousBookmark(doc.CurrentLine));

    private void GoToBookmark(Func<DocumentViewModel, int?> pick)
    {
        var doc = SelectedDocument;
        if (doc == null) return;
        var line = pick(doc);
        // Any null pick is reported as the document having no bookmarks.
        if (line == null)
        {
            StatusMessage = "No hay marcadores en este documento";
            return;
        }
        // CurrentLine is set before the event, so the view navigates with the model already on
        // that line.
        doc.CurrentLine = line.Value;
        RequestLineNavigation?.Invoke(line.Value);
        StatusMessage = $"🔖 Marcador en la línea {line}";
    }

    [RelayCommand]
    private void ClearBookmarks()
    {
        SelectedDocument?.ClearBookmarks();
        StatusMessage = "🔖 Marcadores eliminados";
    }

    // ── Go to definition and the doc panel ────────────────────────────────────

    [RelayCommand]
    private void GoToDefinition() => RequestGoToDefinition?.Invoke();

    /// <summary>
    /// Words that can sit before an identifier the way a type does. "return count;" would otherwise
    /// look like a declaration of count.
    /// </summary>
    private static readonly string[] NotTypes = { "return", "new", "throw", "else", "case", "package", "import", "goto" };

    /// <summary>
    /// Finds the declaration of <paramref name="symbol"/> in the text: a type first, then a method,
    /// then a field, local or parameter.
    /// </summary>
    public static DefinitionLocation? FindDefinition(string symbol, string text, string? filePath)
    {
        // The symbol is escaped so it matches literally.
        var name = Regex.Escape(symbol);
        // Patterns are tried in order and the first match returns, so a type beats a method or
        // variable with the same name. The method pattern needs words before the name and "{"
        // after the parameters, so calls and declarations ending in ";" are skipped. Example:
        // "public int sum(int a, int b) {". The variable pattern needs a type before the name and
        // one of =, ;, comma, ) or : after it.
        var patterns = new (string Pattern, Func<Match, string> Kind)[]
        {
            ($@"\b(?<kind>class|interface|enum|record)\s+(?<name>{name})\b", m => m.Groups["kind"].Value switch
            {
                "class" => "clase", "interface" => "interfaz", var k => k
            }),
            ($@"^[ \t]*(?:[\w<>\[\],.?]+[ \t]+)+(?<name>{name})\s*\([^;{{}}]*?\)\s*(?:throws\s+[\w.,\s]+?)?\s*\{{", _ => "método"),
            ($@"(?<type>\b[\w.]+(?:<[^;=(){{}}]*>)?(?:\[\])*)\s+(?<name>{name})\s*(?:=|;|,|\)|:)", _ => "variable")
        };
        foreach (var (pattern, kind) in patterns)
        {
            foreach (Match match in Regex.Matches(text, pattern, RegexOptions.Multiline))
            {
                // Only the variable pattern has a type group.
                if (match.Groups["type"].Success && NotTypes.Contains(match.Groups["type"].Value)) continue;
                var nameGroup = match.Groups["name"];
                // Searching starts at the character before the name. No newline found gives -1 + 1
                // = 0.
                int lineStart = text.LastIndexOf('\n', Math.Max(0, nameGroup.Index - 1)) + 1;
                int lineEnd = text.IndexOf('\n', nameGroup.Index);
                // "public int sum(int a, int b) {" gives "public int sum(int a, int b)".
                var signature = text[lineStart..(lineEnd < 0 ? text.Length : lineEnd)].Trim().TrimEnd('{').Trim();
                // The line is 1-based, from the newlines before the name. The column is 1-based as
                // well: a name at index 20 on a line starting at 16 gives column 5.
                int line = text.Take(nameGroup.Index).Count(c => c == '\n') + 1;
                return new DefinitionLocation(filePath, line, nameGroup.Index - lineStart + 1, symbol.Length, kind(match), signature, JavadocBefore(text, lineStart));
            }
        }
        return null;
    }

    /// <summary>
    /// The /** ... */ comment that ends right above the line, annotations between them allowed.
    /// </summary>
    private static string? JavadocBefore(string text, int lineStart)
    {
        var before = text[..lineStart].TrimEnd();
        while (true)
        {
            int lastLine = before.LastIndexOf('\n') + 1;
            // Annotation lines such as "@Override" between the comment and the declaration are
            // skipped upwards.
            if (!before[lastLine..].TrimStart().StartsWith('@')) break;
            before = before[..lastLine].TrimEnd();
        }
        if (!before.EndsWith("*/")) return null;
        int start = before.LastIndexOf("/**", StringComparison.Ordinal);
        return start < 0 ? null : before[(start + 3)..^2];
    }

    /// <summary>
    /// Looks in the document, then in the project's other .java files; a declaration in another
    /// file opens it. The doc panel shows the declaration's Javadoc when it has one.
    /// </summary>
    public async Task<DefinitionLocation?> NavigateToDefinitionAsync(string symbol, DocumentViewModel docVm)
    {
        var def = FindDefinition(symbol, docVm.Document.Text, docVm.FilePath);
        // Documents without a file search the explorer's folder.
        var root = !string.IsNullOrEmpty(docVm.FilePath) ? ProjectRootFor(docVm.FilePath) : Explorer.RootPath;
        if (def == null && Directory.Exists(root))
        {
            // The current file is skipped because it was searched already. Open documents are read
            // from the editor, so unsaved edits count.
            foreach (var file in JavaSources(root).Where(f => !SamePath(f, docVm.FilePath)))
            {
                var open = Documents.FirstOrDefault(d => SamePath(d.FilePath, file));
                // The first file in JavaSources order with a match wins.
                def = FindDefinition(symbol, open?.Document.Text ?? await File.ReadAllTextAsync(file), Path.GetFullPath(file));
                if (def != null) break;
            }
        }
        if (def == null) return null;

        if (def.FilePath != null && !SamePath(def.FilePath, docVm.FilePath))
        {
            await OpenFileFromPathAsync(def.FilePath);
            // The position is set on whichever document is selected after opening.
            if (SelectedDocument != null)
            {
                SelectedDocument.CurrentLine = def.Line;
                SelectedDocument.CurrentColumn = def.Column;
            }
        }
        ShowDocumentation(symbol, def);
        return def;
    }

    private void ShowDocumentation(string symbol, DefinitionLocation def)
    {
        // Without Javadoc the panel is hidden and the previous values stay.
        IsDocPanelVisible = def.Javadoc != null;
        if (def.Javadoc == null) return;

        // " * @param a first" becomes "@param a first".
        var lines = def.Javadoc.Split('\n').Select(l => l.Trim().TrimStart('*').Trim()).ToList();
        // Tagged("@param") turns that line into "a first". Several tags are joined with newlines.
        string Tagged(string tag) => string.Join("\n", lines.Where(l => l.StartsWith(tag + " ")).Select(l => l[(tag.Length + 1)..].Trim()));
        ActiveDocSymbolName = symbol;
        ActiveDocSymbolType = def.Kind;
        ActiveDocSymbolSignature = def.Signature;
        // The summary is the lines before the first tag, with blank lines dropped, joined with
        // spaces.
        ActiveDocSummary = string.Join(" ", lines.TakeWhile(l => !l.StartsWith('@')).Where(l => l.Length > 0));
        var parameters = Tagged("@param");
        ActiveDocParams = "Parámetros:\n" + string.Join("\n", parameters.Split('\n').Select(p => "  • " + p));
        // The flag comes from the raw tag text, because ActiveDocParams always holds its heading.
        HasActiveDocParams = parameters.Length > 0;
        ActiveDocReturns = "Retorna: " + Tagged("@return");
        // The comparison leaves out the "Retorna: " heading, so the flag is true only when a
        // @return text exists.
        HasActiveDocReturns = ActiveDocReturns.Length > "Retorna: ".Length;
    }

    // ── Code generation ───────────────────────────────────────────────────────

    /// <summary>
    /// Replaces only the part of the text that differs, as one undo step.
    /// </summary>
    private static void ApplyText(DocumentViewModel doc, string newText)
    {
        var oldText = doc.Document.Text;
        int prefix = 0;
        while (prefix < oldText.Length && prefix < newText.Length && oldText[prefix] == newText[prefix]) prefix++;
        int suffix = 0;
        while (suffix < oldText.Length - prefix && suffix < newText.Length - prefix && oldText[^(suffix + 1)] == newText[^(suffix + 1)]) suffix++;
        doc.Document.Replace(prefix, oldText.Length - prefix - suffix, newText.Substring(prefix, newText.Length - prefix - suffix));
    }

    private void Generate(Func<string, (string Code, bool Generated)> generate, string done, string nothing)
    {
        var doc = SelectedDocument;
        if (doc == null) return;
        var (code, generated) = generate(doc.Document.Text);
        // When nothing was generated, the document and its undo history are left untouched.
        if (generated) ApplyText(doc, code);
        StatusMessage = generated ? done : nothing;
    }

    [RelayCommand]
    private void GenerateGettersSetters()
    {
        // The lambda captures count and fills it through the out argument inside Generate. The
        // next line then replaces the empty done message.
        int count = 0;
        Generate(code => (_codeGenerator.GenerateGettersAndSetters(code, out count), count > 0), string.Empty, "No hay getters ni setters que generar");
        if (count > 0) StatusMessage = $"⚡ {count} getter(s)/setter(s) generados";
    }

    [RelayCommand]
    private void GenerateEmptyConstructor() =>
        Generate(code => (_codeGenerator.GenerateEmptyConstructor(code, out bool generated), generated),
            "🏗️ Constructor vacío generado", "Ya existe un constructor vacío o no hay clase");

    [RelayCommand]
    private async Task GenerateConstructorWithParams()
    {
        var doc = SelectedDocument;
        if (doc == null) return;
        var fields = _codeGenerator.AnalyzeClassFields(doc.Document.Text);
        var selected = await Dialogs.ShowFieldSelectionDialogAsync("Generar Constructor con Atributos", "Marca los atributos que recibirá el constructor:", fields);
        if (selected == null)
        {
            StatusMessage = "Generación de constructor cancelada";
            return;
        }
        Generate(code => (_codeGenerator.GenerateConstructorWithFields(code, selected, out bool generated), generated),
            $"🏗️ Constructor con {selected.Count} atributo(s) generado", "Ese constructor ya existe o no hay clase");
    }

    [RelayCommand]
    private void GenerateToString() =>
        Generate(code => (_codeGenerator.GenerateToString(code, out bool generated), generated),
            "📄 toString() generado", "toString() ya existe o no hay clase");
}
