/*
 * Exercises the Java editing features of the main window headlessly: formatting, snippet expansion
 * on Tab, code completion, bookmarks, go-to-definition and the Javadoc panel. Each test opens a
 * session on Shapes.java and Punto.java with the editor focused. It then drives the editor through
 * toolbar buttons, shortcuts, Ctrl+K chords, context-menu items and raw mouse input. Results are
 * read from the editor's text, caret and selection and from the view model's status and doc-panel
 * properties. Some are read through reflection on private members of MainWindow.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Rendering;
using DorvoVo.Controls;
using DorvoVo.ViewModels;
using Xunit;

namespace DorvoVo.Tests;

public class EditorTests
{
    private const string Shapes =
        "public class Shapes {\n" +
        "    /**\n" +
        "     * Área de un rectángulo.\n" +
        "     * @param ancho el ancho\n" +
        "     * @param alto el alto\n" +
        "     * @return el área\n" +
        "     */\n" +
        "    static int area(int ancho, int alto) {\n" +
        "        return ancho * alto;\n" +
        "    }\n" +
        "    /** Dibuja la figura. */\n" +
        "    static void dibujar() {\n" +
        "        int total = area(2, 3);\n" +
        "        Punto p = new Punto();\n" +
        "        System.out.println(total + desconocido);\n" +
        "    }\n" +
        "}\n";
    /// <summary>
    /// A second file, so that Punto resolves across files.
    /// </summary>
    private const string Punto = "public class Punto {\n    int x;\n}\n";

    /// <summary>
    /// Shapes.java is the editor's document, and its text area is focused so that typed keys reach
    /// it; the caller disposes the session.
    /// </summary>
    private static async Task<(Session, TextEditor)> Start(string code)
    {
        var session = await Session.Open("", null, ("Shapes.java", code), ("Punto.java", Punto));
        var editor = session.Editor();
        editor.TextArea.Focus();
        return (session, editor);
    }

    private static void CaretAfter(TextEditor editor, string text, int line = 0) =>
        editor.CaretOffset = editor.Text.IndexOf(text, editor.Document.GetLineByNumber(line == 0 ? 1 : line).Offset) + text.Length;

    [AvaloniaFact]
    public async Task Format_reindents_from_button_keys_and_menu_in_one_undo_step()
    {
        // Formatting indents 4 spaces per open brace, so x = 1 inside f ends up with 8.
        var messy = "public class A {\nint x;\n        void f() {\nx = 1;\n}\n}\n";
        var (session, editor) = await Start(messy);
        using var _ = session;

        session.Tap(session.Find<Button>(b => b.Content as string == "🧹 Formatear"));
        var formatted = editor.Text;
        Assert.Equal("public class A {\n    int x;\n    void f() {\n        x = 1;\n    }\n}\n", formatted);
        // Ctrl+I, Ctrl+Shift+F and both menu items re-run formatting on already formatted text and
        // must leave it unchanged.
        session.Keys(Key.I, RawInputModifiers.Control);
        session.Keys(Key.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        session.Choose(editor, "🧹 Identar Código");
        session.Choose(editor, "Dar formato al documento");
        Assert.Equal(formatted, editor.Text);
        // A single Undo returns the messy text, so the button's format was one undo step and the
        // re-runs left nothing else to undo.
        editor.Undo();
        Assert.Equal(messy, editor.Text);
    }

    [AvaloniaFact]
    public async Task Tab_expands_a_snippet_at_the_line_indentation_and_indents_other_words()
    {
        var (session, editor) = await Start("class A {\n    void f() {\n        \n    }\n}\n");
        using var _ = session;
        editor.CaretOffset = editor.Document.GetLineByNumber(3).EndOffset;

        session.Window.KeyTextInput("fori");
        session.Keys(Key.Tab);
        Assert.Contains("        for (int i = 0; i < 10; i++) {\n            \n        }\n", editor.Text);
        Assert.Equal(4, editor.TextArea.Caret.Line);
        Assert.Equal(13, editor.TextArea.Caret.Column);

        // A word that is no snippet gets a tab character after it instead.
        session.Window.KeyTextInput("nada");
        session.Keys(Key.Tab);
        Assert.Contains("            nada\t\n", editor.Text);
    }

    [AvaloniaFact]
    public async Task Completion_opens_on_ctrl_space_and_dot_and_replaces_the_typed_prefix()
    {
        var (session, editor) = await Start("class A {\n    void f() {\n        \n    }\n}\n");
        using var _ = session;
        editor.CaretOffset = editor.Document.GetLineByNumber(3).EndOffset;
        // The completion popup is read from MainWindow's private _completionWindow field, which is
        // null while no popup is open.
        CompletionWindow? Popup() => (CompletionWindow?)typeof(DorvoVo.Views.MainWindow)
            .GetField("_completionWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(session.Window);

        session.Window.KeyTextInput("Arr");
        // Ctrl+Space after Arr lists entries including the psvm snippet but not the typed prefix
        // itself. Enter then replaces Arr with ArrayList rather than appending, and the popup
        // closes.
        session.Keys(Key.Space, RawInputModifiers.Control);
        var list = Popup()!.CompletionList;
        Assert.Contains(list.CompletionData, d => d.Text == "psvm");
        Assert.DoesNotContain(list.CompletionData, d => d.Text == "Arr");
        session.Keys(Key.Enter);
        Assert.Contains("        ArrayList\n", editor.Text);
        Assert.Null(Popup());

        // Typing a dot opens the popup without Ctrl+Space; Escape closes it again.
        session.Window.KeyTextInput(".");
        Assert.NotNull(Popup());
        session.Keys(Key.Escape);
    }

    /// <summary>
    /// Sends a two-key chord: Ctrl+K, then the key with no modifier.
    /// </summary>
    private static void Chord(Session session, Key key)
    {
        session.Keys(Key.K, RawInputModifiers.Control);
        session.Keys(key);
    }

    [AvaloniaFact]
    public async Task Bookmarks_toggle_wrap_both_ways_stay_with_their_document_and_clear()
    {
        var (session, editor) = await Start(Shapes);
        using var _ = session;
        var doc = session.Vm.SelectedDocument!;
        // The bookmark margin and the line background renderer must be installed on the editor.
        Assert.Contains(editor.TextArea.LeftMargins, m => m is BookmarkMargin);
        Assert.Contains(editor.TextArea.TextView.BackgroundRenderers, r => r is BookmarkBackgroundRenderer);

        editor.TextArea.Caret.Line = 3;
        Chord(session, Key.K);
        Assert.Equal("🔖 Marcador añadido en la línea 3", session.Named<TextBlock>("StatusLabel").Text);
        editor.TextArea.Caret.Line = 8;
        session.Choose(editor, "🔖 Alternar Marcador (Ctrl+K, Ctrl+K)");
        Assert.Equal(new[] { 3, 8 }, doc.Bookmarks.OrderBy(b => b));

        editor.TextArea.Caret.Line = 10;
        Chord(session, Key.N);
        Assert.Equal(3, editor.TextArea.Caret.Line);
        Chord(session, Key.P);
        Assert.Equal(8, editor.TextArea.Caret.Line);
        session.Choose(editor, "⏩ Siguiente Marcador (Ctrl+K, Ctrl+N)");
        Assert.Equal(3, editor.TextArea.Caret.Line);
        session.Choose(editor, "⏪ Marcador Anterior (Ctrl+K, Ctrl+P)");
        Assert.Equal(8, editor.TextArea.Caret.Line);

        // Bookmarks belong to their document: Punto.java shows none, and Shapes.java still has
        // both after switching back, until Ctrl+K then L clears them.
        await session.Vm.OpenFileFromPathAsync(session.PathOf("Punto.java"));
        Assert.Empty(session.Vm.SelectedDocument!.Bookmarks);
        session.Vm.SelectedDocument = doc;
        Assert.Equal(2, doc.BookmarksCount);
        Chord(session, Key.L);
        Assert.Equal(0, doc.BookmarksCount);
    }

    [AvaloniaFact]
    public async Task Go_to_definition_finds_methods_locals_and_other_files_and_fills_the_doc_panel()
    {
        var (session, editor) = await Start(Shapes);
        using var _ = session;
        var vm = session.Vm;

        CaretAfter(editor, "area(2", 13);
        editor.CaretOffset -= 3;
        session.Keys(Key.F12);
        await Session.Until(() => editor.SelectedText == "area");
        Assert.Equal(8, editor.TextArea.Caret.Line);
        Assert.Equal("Definición encontrada en Shapes.java:8", vm.StatusMessage);
        // The doc panel is picked out as the Border 160 high whose DataContext is the view model.
        Assert.True(session.Find<Border>(b => b.DataContext == vm && b.Height == 160).IsVisible);
        Assert.Equal(("area", "método", "static int area(int ancho, int alto)", "Área de un rectángulo."),
            (vm.ActiveDocSymbolName, vm.ActiveDocSymbolType, vm.ActiveDocSymbolSignature, vm.ActiveDocSummary));
        // Each @param becomes a bullet line of name and text, and @return becomes a Retorna line.
        Assert.Equal("Parámetros:\n  • ancho el ancho\n  • alto el alto", vm.ActiveDocParams);
        Assert.Equal("Retorna: el área", vm.ActiveDocReturns);

        CaretAfter(editor, "total +", 15);
        editor.CaretOffset -= 3;
        session.Choose(editor, "🔍 Ir a Definición");
        await Session.Until(() => editor.TextArea.Caret.Line == 13);

        // An unresolved name only sets a status message.
        CaretAfter(editor, "desconocido", 15);
        session.Keys(Key.F12);
        await Session.Until(() => vm.StatusMessage == "No se encontró la definición de 'desconocido'");

        var offset = editor.Text.IndexOf("Punto p") + 2;
        var location = editor.Document.GetLocation(offset);
        var visual = editor.TextArea.TextView.GetVisualPosition(new TextViewPosition(location), VisualYPosition.LineMiddle) - editor.TextArea.TextView.ScrollOffset;
        var point = editor.TextArea.TextView.TranslatePoint(visual, session.Window)!.Value;
        // Hovering with Ctrl held must show MainWindow's private static HandCursor, compared by
        // reference.
        session.Window.MouseMove(point, RawInputModifiers.Control);
        Assert.Same(typeof(DorvoVo.Views.MainWindow).GetField("HandCursor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null), editor.Cursor);
        // A Ctrl+click opens Punto.java and selects the class name there, and the doc panel must
        // be hidden after that jump.
        session.Window.MouseDown(point, MouseButton.Left, RawInputModifiers.Control);
        session.Window.MouseUp(point, MouseButton.Left, RawInputModifiers.Control);
        await Session.Until(() => vm.SelectedDocument!.FileName == "Punto.java" && session.Editor().SelectedText == "Punto");
        Assert.False(vm.IsDocPanelVisible);
    }

    [AvaloniaFact]
    public async Task Doc_panel_hides_what_the_javadoc_lacks_and_closes_with_its_button()
    {
        var (session, editor) = await Start(Shapes);
        using var _ = session;
        var vm = session.Vm;

        var def = await vm.NavigateToDefinitionAsync("dibujar", vm.SelectedDocument!);
        Assert.Equal(12, def!.Line);
        Assert.True(vm.IsDocPanelVisible);
        Assert.Equal("Dibuja la figura.", vm.ActiveDocSummary);
        // With no @param or @return, both Has flags are false, and after a Pump the returns
        // TextBlock is hidden.
        Assert.False(vm.HasActiveDocParams);
        Assert.False(vm.HasActiveDocReturns);
        session.Pump();
        Assert.False(session.Find<TextBlock>(t => t.Text == vm.ActiveDocReturns).IsVisible);

        // The ✕ button whose DataContext is the view model closes the panel.
        session.Tap(session.Find<Button>(b => b.Content as string == "✕" && b.DataContext == vm));
        Assert.False(vm.IsDocPanelVisible);
    }
}
