/*
 * Drives the app headlessly through Session to check the Java workflow: building marks error lines
 * and jumps to them, running streams output and takes typed input, stopping kills the process,
 * terminals keep separate processes, and JavaDiagnosticService parses and rewrites compiler and
 * runtime lines. Each UI test opens a project holding Main.java and Other.java through Start, then
 * acts by keys, taps or view-model calls. It waits with Session.Until, since building and running
 * finish asynchronously. Output reads only the active terminal, so which terminal is active
 * decides what the assertions see.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DorvoVo.Controls;
using DorvoVo.Services;
using DorvoVo.ViewModels;
using Xunit;

namespace DorvoVo.Tests;

public class JavaTests
{
    private const string Broken = "public class Main {\n    public static void main(String[] args) {\n        int x = \"texto\";\n    }\n}\n";
    private const string Greeter = "import java.util.Scanner;\npublic class Main {\n    public static void main(String[] args) {\n        System.out.println(\"Nombre?\");\n        String n = new Scanner(System.in).nextLine();\n        System.out.println(\"Hola \" + n);\n    }\n}\n";
    private const string Divider = "public class Main {\n    public static void main(String[] args) {\n        int cero = 0;\n        System.out.println(10 / cero);\n    }\n}\n";
    private const string Looper = "public class Main {\n    public static void main(String[] args) throws Exception {\n        while (true) { System.out.println(\"vivo\"); Thread.sleep(50); }\n    }\n}\n";

    /// <summary>
    /// The program on a project whose Main.java holds the given code, with Main.java open.
    /// </summary>
    private static Task<Session> Start(string main, ScriptedDialogs? dialogs = null) =>
        Session.Open("", dialogs, ("Main.java", main), ("Other.java", DocumentTests.OtherJava));

    private static string Output(Session session) => session.Vm.ActiveTerminal.OutputText;

    /// <summary>
    /// Waits for both the process to stop and the end-of-process line to appear, so assertions that
    /// follow see the complete output.
    /// </summary>
    private static Task Finished(Session session) => Session.Until(() => !session.Vm.ActiveTerminal.ProcessService.IsRunning && Output(session).Contains("[Proceso terminado"));

    /// <summary>
    /// Double-clicks the terminal output on the first line that holds the text.
    /// </summary>
    private static void DoubleClickOutput(Session session, string text)
    {
        var console = session.Named<TextBox>("ConsoleOutput");
        // Pumping first lays out the TextBox, so its TextPresenter exists and its TextLayout
        // matches the current text.
        session.Pump();
        var presenter = console.GetVisualDescendants().OfType<TextPresenter>().Single();
        // IndexOf finds the first occurrence, so the first matching line is the target;
        // hit-testing two characters past its start puts the point inside that line rather than on
        // its edge.
        var rect = presenter.TextLayout.HitTestTextPosition(console.Text!.IndexOf(text) + 2);
        // Converts from presenter to window coordinates because the headless mouse events below
        // are raised on the window.
        var point = presenter.TranslatePoint(rect.Center, session.Window)!.Value;
        // Two press-and-release pairs at the same point form a double click.
        for (int click = 0; click < 2; click++)
        {
            session.Window.MouseDown(point, MouseButton.Left);
            session.Window.MouseUp(point, MouseButton.Left);
        }
        session.Pump();
    }

    [AvaloniaFact]
    public async Task Build_marks_errors_opens_the_first_one_and_reports_success_once_fixed()
    {
        using var session = await Start(Broken);
        var vm = session.Vm;
        // Opening Other.java makes it the selected document, so the wait below shows the F6 build
        // switched back to Main.java by itself.
        await vm.OpenFileFromPathAsync(session.PathOf("Other.java"));

        session.Keys(Key.F6);
        await Session.Until(() => vm.SelectedDocument!.FileName == "Main.java" && vm.SelectedDocument.HasErrors && Output(session).Contains("[Proceso terminado"));
        var main = vm.SelectedDocument!;
        Assert.True(main.HasError(3));
        Assert.Contains("Main.java (Línea 3): incompatible types", Output(session));
        Assert.Contains("💡 Sugerencia", Output(session));
        // The "●" marker in Main.java's tab header must be visible while the document has errors.
        Assert.True(DocumentTests.TabHeader(session, "Main.java").Children.OfType<TextBlock>().First(t => t.Text == "●").IsVisible);
        await Session.Until(() => session.Editor().TextArea.Caret.Line == 3);
        Assert.Contains(session.Editor().TextArea.TextView.BackgroundRenderers, r => r is ErrorLineBackgroundRenderer);

        // Replacing the 7 characters of "texto" with its quotes by 1 makes the code valid;
        // HasErrors is already false right after the edit, before any rebuild.
        main.Document.Replace(main.Document.Text.IndexOf("\"texto\""), 7, "1");
        Assert.False(main.HasErrors);
        session.Tap(session.Find<Button>(b => b.Content as string == "🔨 Compilar"));
        await Session.Until(() => Output(session).Contains("Compilación exitosa"));
        // The build writes Main.class under bin and saves the edited source: the character at the
        // literal's old offset in the file is now "1".
        Assert.True(File.Exists(session.PathOf("bin/Main.class")));
        Assert.Equal("1", File.ReadAllText(session.PathOf("Main.java")).Substring(Broken.IndexOf("\"texto\""), 1));
    }

    [AvaloniaFact]
    public async Task Run_streams_output_takes_input_and_reports_the_exit_code()
    {
        using var session = await Start(Greeter);
        var vm = session.Vm;
        // Old output is added first, so the StartsWith check below shows that running clears the
        // terminal before printing its header.
        vm.ActiveTerminal.AppendOutput("salida anterior\n");

        session.Tap(session.Named<Button>("RunBtn"));
        await Session.Until(() => Output(session).Contains("Nombre?"));
        Assert.StartsWith("▶ Ejecutando Main", Output(session));
        // The input box is found by its watermark; text typed there plus Enter reaches the
        // program, answering the Scanner's nextLine.
        var input = session.Find<TextBox>(t => t.Watermark as string == "Entrada del programa (Enter para enviar)");
        input.Focus();
        session.Window.KeyTextInput("Ana");
        session.Keys(Key.Enter);
        await Finished(session);
        Assert.Contains("Hola Ana", Output(session));
        Assert.Contains("[Proceso terminado con código 0]", Output(session));
    }

    [AvaloniaFact]
    public async Task Run_without_a_document_or_a_saved_name_only_says_so()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(Greeter, dialogs);
        var vm = session.Vm;
        // With every document closed, F5 only sets a status message.
        vm.Documents.Clear();
        session.Keys(Key.F5);
        Assert.Equal("No hay ningún documento abierto para ejecutar", vm.StatusMessage);

        // A new document has no saved name; the queued null answers the name prompt as cancelled,
        // so Ctrl+Enter stops at "Compilación cancelada" and writes nothing to the terminal.
        vm.NewDocument().Document.Text = Greeter;
        dialogs.Inputs.Enqueue(null);
        session.Keys(Key.Enter, RawInputModifiers.Control);
        await Session.Until(() => vm.StatusMessage.StartsWith("Compilación cancelada"));
        Assert.Equal("", Output(session));
    }

    [AvaloniaFact]
    public async Task Stop_kills_the_running_program()
    {
        using var session = await Start(Looper);
        var vm = session.Vm;
        vm.RunCommand.Execute(null);
        await Session.Until(() => Output(session).Contains("vivo"));

        // Shift+F5 stops the program; the test waits on IsRunning because the kill completes
        // asynchronously.
        session.Keys(Key.F5, RawInputModifiers.Shift);
        await Session.Until(() => !vm.ActiveTerminal.ProcessService.IsRunning);
        Assert.Contains("Ejecución detenida", Output(session));
    }

    [AvaloniaFact]
    public async Task Double_clicking_an_error_line_in_the_terminal_jumps_to_it()
    {
        using var session = await Start(Broken);
        var vm = session.Vm;
        await vm.BuildAsync();
        await Session.Until(() => Output(session).Contains("(Línea 3)"));
        Assert.True(session.Editor().TextArea.IsFocused);
        session.Editor().TextArea.Caret.Line = 1;
        await vm.OpenFileFromPathAsync(session.PathOf("Other.java"));

        DoubleClickOutput(session, "Main.java (Línea 3)");
        Assert.Equal("Main.java", vm.SelectedDocument!.FileName);
        Assert.Equal(3, session.Editor().TextArea.Caret.Line);
        Assert.True(session.Editor().TextArea.IsFocused);
    }

    [AvaloniaFact]
    public async Task A_runtime_exception_gets_a_suggestion_and_its_stack_line_jumps_to_the_code()
    {
        using var session = await Start(Divider);
        await session.Vm.RunAsync();
        await Finished(session);
        Assert.Contains("java.lang.ArithmeticException: / by zero\n   💡 Sugerencia: División entre cero", Output(session));
        Assert.Contains("[Proceso terminado con errores (código 1)]", Output(session));

        // This text matches the stack line "at Main.main(Main.java:4)", which points at the
        // division.
        DoubleClickOutput(session, "Main.java:4");
        await Session.Until(() => session.Editor().TextArea.Caret.Line == 4);
    }

    [AvaloniaFact]
    public async Task Terminals_open_switch_close_and_keep_their_own_programs()
    {
        using var session = await Start(Looper);
        var vm = session.Vm;
        var strip = session.Named<ItemsControl>("TerminalTabHeadersList");
        // Header finds a tab header by its data context's Title, read through dynamic; requiring
        // StackPanel content skips the close buttons nested inside headers, and Close takes the
        // single Button within a header.
        Button Header(string title) => strip.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is ViewModelBase t && ((dynamic)t).Title == title && b.Content is StackPanel);
        Button Close(string title) => Header(title).GetVisualDescendants().OfType<Button>().Single();
        var first = vm.ActiveTerminal;
        vm.RunCommand.Execute(null);
        await Session.Until(() => first.OutputText.Contains("vivo"));

        // The new-terminal button is the only Button among the children of the StackPanel two
        // parents above the header strip; the new Terminal 2 becomes active with no process of its
        // own.
        session.Tap(((StackPanel)strip.Parent!.Parent!).Children.OfType<Button>().Single());
        Assert.Equal("Terminal 2", vm.ActiveTerminal.Title);
        Assert.Same(vm.ActiveTerminal, session.Named<TextBox>("ConsoleOutput").DataContext);
        Assert.False(vm.ActiveTerminal.ProcessService.IsRunning);

        session.Tap(Header("Terminal 1"));
        Assert.Same(first, session.Named<TextBox>("ConsoleOutput").DataContext);
        // The Nanobots tab sits in the same strip; selecting it switches the panel to the
        // dashboard log list.
        session.Tap(Header("🤖 Nanobots"));
        Assert.True(vm.IsTerminalDashboardActive);
        Assert.True(session.Named<ListBox>("DashboardLogList").IsEffectivelyVisible);

        // Closing Terminal 1 ends its still-running Looper program.
        session.Tap(Close("Terminal 1"));
        await Session.Until(() => !first.ProcessService.IsRunning);
        Assert.Equal(new[] { "Terminal 2" }, vm.TerminalTabs.OfType<ConsoleViewModel>().Select(t => t.Title));
        // After the only remaining console is closed, exactly one console tab still exists.
        session.Tap(Close("Terminal 2"));
        Assert.Single(vm.TerminalTabs.OfType<ConsoleViewModel>());
    }

    [Theory]
    [InlineData("/home/ana/proj/Main.java:5: error: ';' expected", "/home/ana/proj/Main.java", 5, "';' expected")]
    [InlineData(@"C:\proj\src\Util.java:12: error: cannot find symbol", @"C:\proj\src\Util.java", 12, "cannot find symbol")]
    public void Compiler_error_lines_are_parsed(string line, string file, int number, string message)
    {
        // The path keeps everything before the line number, including a Windows drive colon, as
        // the second case shows.
        var error = new JavaDiagnosticService().ParseCompilerError(line)!;
        Assert.Equal((file, number, message), (error.FilePath, error.LineNumber, error.Message));
    }

    [Theory]
    [InlineData("Main.java:3: warning: [deprecation] foo() has been deprecated")]
    [InlineData("Note: Main.java uses unchecked or unsafe operations.")]
    [InlineData("1 error")]
    public void Other_lines_are_no_compiler_error_and_stay_as_they_are(string line)
    {
        // Warnings, notes and summary lines parse to null, and FormatErrorOutput returns them
        // unchanged.
        var diagnostics = new JavaDiagnosticService();
        Assert.Null(diagnostics.ParseCompilerError(line));
        Assert.Equal(line, diagnostics.FormatErrorOutput(line, true));
    }

    [Theory]
    [InlineData("/p/Main.java:7: error: ';' expected", "Main.java (Línea 7): ';' expected\n   💡 Sugerencia: Falta un punto y coma (;) al final de la instrucción.")]
    [InlineData("/p/Main.java:2: error: class Foo is public, should be declared in a file named Foo.java", "Main.java (Línea 2): class Foo is public, should be declared in a file named Foo.java\n   💡 Sugerencia: Una clase pública debe estar en un archivo con su mismo nombre.")]
    [InlineData("/p/Main.java:9: error: not a statement", "Main.java (Línea 9): not a statement")]
    [InlineData("Exception in thread \"main\" java.lang.NullPointerException", "Exception in thread \"main\" java.lang.NullPointerException\n   💡 Sugerencia: Se usó un objeto nulo: inicialízalo antes de llamar a sus métodos.")]
    [InlineData("\tat Main.main(Main.java:4)", "\tat Main.main(Main.java:4)")]
    public void Error_output_is_rewritten_with_its_suggestion(string line, string formatted)
    {
        // Compiler errors become "file name (Línea n): message", with an indented suggestion when
        // the message is known; "not a statement" and stack lines get none, and runtime exception
        // lines keep their text but gain a suggestion.
        Assert.Equal(formatted, new JavaDiagnosticService().FormatErrorOutput(line, true));
    }
}
