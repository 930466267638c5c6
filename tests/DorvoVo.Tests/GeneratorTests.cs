/*
 * Checks the Java code generator in two ways: through the editor's shortcut, context menu and
 * field-selection dialog in a headless window, and by calling JavaCodeGeneratorService directly on
 * fixed sources. Start opens a session whose only, selected file is Persona.java and focuses the
 * editor. Generate runs one command of the Generar submenu. Dialog waits for a window owned by the
 * main one, and Press clicks one of its buttons by text. Output is compared as exact strings, and
 * one generated class is also compiled and run with javac and java.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaloniaEdit;
using DorvoVo.Services;
using Xunit;

namespace DorvoVo.Tests;

public class GeneratorTests
{
    /// <summary>
    /// Four instance fields of four types, one static field and an existing getNombre: generating
    /// getters and setters gives 4 + 4 - 1 = 7 members, with the static field skipped.
    /// </summary>
    private const string Persona =
        "public class Persona {\n" +
        "    private String nombre;\n" +
        "    private int edad;\n" +
        "    private boolean activo;\n" +
        "    private char inicial;\n" +
        "    private static int total;\n" +
        "\n" +
        "    public String getNombre() {\n" +
        "        return nombre;\n" +
        "    }\n" +
        "}\n";

    private static async Task<(Session, TextEditor)> Start(string code, IDialogService? dialogs = null)
    {
        var session = await Session.Open("", dialogs, ("Persona.java", code));
        var editor = session.Editor();
        // Focus lets key shortcuts such as Alt+Insert reach the editor.
        editor.TextArea.Focus();
        return (session, editor);
    }

    private static void Generate(Session session, TextEditor editor, string header)
    {
        var parent = session.MenuItem(editor, "🛠️ Generar...");
        parent.Open();
        session.Pump();
        var item = parent.Items.OfType<MenuItem>().First(m => m.Header as string == header);
        // The item's command is run with its parameter instead of being clicked, and both the
        // submenu and the editor's menu are closed so no popup stays open for the next call.
        item.Command!.Execute(item.CommandParameter);
        parent.Close();
        editor.ContextMenu!.Close();
        session.Pump();
    }

    /// <summary>
    /// The dialog the program opened over its window.
    /// </summary>
    private static async Task<Window> Dialog(Session session)
    {
        await Session.Until(() => session.Window.OwnedWindows.Count > 0);
        var dialog = session.Window.OwnedWindows[0];
        // Checks that the dialog is owned by the main window, not merely opened.
        Assert.Same(session.Window, dialog.Owner);
        session.Pump();
        return dialog;
    }

    /// <summary>
    /// loose names a window with no owner to use instead; closes is false for a button that keeps
    /// the dialog open.
    /// </summary>
    private static async Task Press(Session session, string content, bool closes = true, Window? loose = null)
    {
        var dialog = loose ?? await Dialog(session);
        var button = dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
        // The point is in the dialog's own coordinates, since the dialog gets the mouse events
        // itself.
        var point = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), dialog)!.Value;
        dialog.MouseDown(point, MouseButton.Left);
        dialog.MouseUp(point, MouseButton.Left);
        if (closes) await Session.Until(() => session.Window.OwnedWindows.Count == 0 && !dialog.IsVisible);
    }

    [AvaloniaFact]
    public async Task Getters_and_setters_fill_what_is_missing_in_one_undo_step()
    {
        // A toString is added after getNombre so the test can see where the generated block lands.
        var (session, editor) = await Start(Persona.Replace("}\n}\n", "}\n\n    @Override\n    public String toString() {\n        return nombre;\n    }\n}\n"));
        using var _ = session;

        session.Keys(Key.Insert, RawInputModifiers.Alt);
        var code = editor.Text;
        // Seven matches the count worked out at Persona: four getters and four setters, less the
        // existing getNombre.
        Assert.Equal("⚡ 7 getter(s)/setter(s) generados", session.Vm.StatusMessage);
        Assert.Contains("    public boolean isActivo() {\n        return activo;\n    }", code);
        Assert.Contains("    public void setNombre(String nombre) {\n        this.nombre = nombre;\n    }", code);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(code, "getNombre"));
        Assert.DoesNotContain("Total", code);
        // The new members go in before the existing toString.
        Assert.True(code.IndexOf("setInicial") < code.IndexOf("@Override"));

        // The menu route on a class that is already complete changes nothing, so the Undo below
        // reverts the shortcut's whole output at once.
        Generate(session, editor, "⚡ Generar Getters y Setters");
        Assert.Equal(code, editor.Text);
        Assert.Equal("No hay getters ni setters que generar", session.Vm.StatusMessage);
        editor.Undo();
        Assert.DoesNotContain("isActivo", editor.Text);
    }

    [AvaloniaFact]
    public async Task Empty_constructor_and_to_string_are_added_once()
    {
        var (session, editor) = await Start(Persona);
        using var _ = session;

        Generate(session, editor, "🏗️ Generar Constructor Vacío");
        // The empty constructor goes after the fields and before the first method.
        Assert.Contains("    public Persona() {\n    }\n\n    public String getNombre()", editor.Text);
        Assert.Equal("🏗️ Constructor vacío generado", session.Vm.StatusMessage);
        Generate(session, editor, "📄 Generar toString()");
        Assert.Contains("        return \"Persona{nombre='\" + nombre + '\\''\n                + \", edad=\" + edad\n                + \", activo=\" + activo\n                + \", inicial='\" + inicial + '\\''\n                + '}';", editor.Text);
        var code = editor.Text;
        File.WriteAllText(session.PathOf("Persona.java"), code);
        File.WriteAllText(session.PathOf("Main.java"), "public class Main { public static void main(String[] a) { System.out.print(new Persona()); } }");
        // Needs sh, javac and java; the project folder holds only these two files, so javac *.java
        // compiles just them.
        var java = Process.Start(new ProcessStartInfo("sh", new[] { "-c", "javac *.java && java Main" }) { WorkingDirectory = session.Project, RedirectStandardOutput = true })!;
        // A new Persona has default field values, showing the generated toString both compiles and
        // prints in its format.
        Assert.StartsWith("Persona{nombre='null', edad=0, activo=false, inicial='", java.StandardOutput.ReadToEnd());

        Generate(session, editor, "🏗️ Generar Constructor Vacío");
        Generate(session, editor, "📄 Generar toString()");
        // Both generators refuse a second time, so the text and the last status stay as they were.
        Assert.Equal(code, editor.Text);
        Assert.Equal("toString() ya existe o no hay clase", session.Vm.StatusMessage);
        // One Undo removes only toString and keeps the constructor, so each generation is a
        // separate undo step.
        editor.Undo();
        Assert.DoesNotContain("toString", editor.Text);
        Assert.Contains("public Persona() {", editor.Text);
    }

    [AvaloniaFact]
    public async Task Constructor_with_fields_uses_the_ones_checked_in_the_dialog()
    {
        // The real DialogService opens an actual field-selection window for the test to click.
        var (session, editor) = await Start(Persona, new DialogService());
        using var _ = session;
        var vm = session.Vm;
        async Task Choose(params string[] uncheck)
        {
            // The command is started before its dialog is awaited and finished only after a button
            // is pressed.
            var run = vm.GenerateConstructorWithParamsCommand.ExecuteAsync(null);
            var dialog = await Dialog(session);
            var boxes = dialog.GetVisualDescendants().OfType<CheckBox>().ToList();
            // The static total is not offered, and every field starts checked.
            Assert.Equal(new[] { "String nombre", "int edad", "boolean activo", "char inicial" }, boxes.Select(b => b.Content as string));
            Assert.All(boxes, b => Assert.True(b.IsChecked));
            foreach (var box in boxes.Where(b => uncheck.Contains(b.Content as string))) box.IsChecked = false;
            // With nothing unchecked, the helper presses Cancelar, which must leave the text
            // unchanged.
            await Press(session, uncheck.Length == 0 ? "Cancelar" : "Generar");
            await run;
        }

        await Choose();
        Assert.Equal(Persona, editor.Text);
        Assert.Equal("Generación de constructor cancelada", vm.StatusMessage);
        await Choose("int edad", "char inicial");
        Assert.Contains("    public Persona(String nombre, boolean activo) {\n        this.nombre = nombre;\n        this.activo = activo;\n    }\n", editor.Text);

        var none = vm.GenerateConstructorWithParamsCommand.ExecuteAsync(null);
        await Press(session, "Desmarcar todos", false);
        await Press(session, "Generar");
        await none;
        Assert.Contains("public Persona() {", editor.Text);
    }

    /// <summary>
    /// A final field, a private no-argument constructor, a two-argument constructor covering both
    /// fields and a local variable in a method are each a case the generator must not act on.
    /// </summary>
    private const string Cuenta =
        "public class Cuenta {\n" +
        "    private final String id;\n" +
        "    private int saldo;\n" +
        "\n" +
        "    private Cuenta() {\n" +
        "        this.id = \"x\";\n" +
        "    }\n" +
        "\n" +
        "    Cuenta(String codigo, int inicial) {\n" +
        "        this.id = codigo;\n" +
        "        this.saldo = inicial;\n" +
        "    }\n" +
        "\n" +
        "    int doble() {\n" +
        "        int total;\n" +
        "        total = saldo * 2;\n" +
        "        return total;\n" +
        "    }\n" +
        "}\n";

    [Fact]
    public void Final_fields_locals_and_existing_constructors_get_nothing_that_would_not_compile()
    {
        var generator = new JavaCodeGeneratorService();
        var fields = generator.AnalyzeClassFields(Cuenta);
        // The local total inside doble is not a field.
        Assert.Equal(new[] { "id", "saldo" }, fields.Select(f => f.Name));
        var code = generator.GenerateGettersAndSetters(Cuenta, out int count);
        // Three members are made, getId, getSaldo and setSaldo; the final id gets no setter.
        Assert.Equal(3, count);
        Assert.DoesNotContain("setId", code);
        // The existing private no-argument constructor blocks a second one.
        Assert.Equal(Cuenta, generator.GenerateEmptyConstructor(Cuenta, out bool generated));
        Assert.False(generated);
        // The existing constructor already takes a String and an int, so a constructor from both
        // fields would clash with it.
        Assert.Equal(Cuenta, generator.GenerateConstructorWithFields(Cuenta, fields, out generated));
        Assert.False(generated);
        const string caja = "public class Caja {\n    int ancho;\n\n    int area() {\n        int total;\n        return total;\n    }\n}\n";
        // A local in a method still does not count as a field, so Caja's constructor goes right
        // after ancho.
        Assert.Contains("    int ancho;\n\n    public Caja() {\n    }\n", generator.GenerateEmptyConstructor(caja, out _));
    }

    [Theory]
    [InlineData("interface Forma { int lados(); }")]
    [InlineData("")]
    public void Nothing_is_generated_without_a_class(string code)
    {
        var generator = new JavaCodeGeneratorService();
        // Without a class, both generators return the input unchanged and report nothing
        // generated.
        Assert.Equal(code, generator.GenerateEmptyConstructor(code, out bool generated));
        Assert.False(generated);
        Assert.Equal(code, generator.GenerateConstructorWithFields(code, new List<JavaFieldInfo> { new() { Type = "int", Name = "x" } }, out generated));
        Assert.False(generated);
    }

    [AvaloniaFact]
    public async Task Dialogs_show_over_the_window_and_return_what_was_chosen()
    {
        var (session, _) = await Start(Persona, new DialogService());
        using var __ = session;
        var dialogs = session.Dialogs;

        var confirm = dialogs.ShowConfirmationDialogAsync("¿Seguro?", "Se perderán los cambios", "Sí", "No");
        Assert.Equal("¿Seguro?", (await Dialog(session)).Title);
        await Press(session, "Sí");
        Assert.True(await confirm);
        confirm = dialogs.ShowConfirmationDialogAsync("¿Seguro?", "Se perderán los cambios", "Sí", "No");
        await Press(session, "No");
        Assert.False(await confirm);
        confirm = dialogs.ShowConfirmationDialogAsync("¿Seguro?", "Se perderán los cambios");
        (await Dialog(session)).Close();
        Assert.False(await confirm);

        var input = dialogs.ShowInputDialogAsync("Nombre", "Main.java");
        var box = (await Dialog(session)).GetVisualDescendants().OfType<TextBox>().Single();
        Assert.Equal("Main.java", box.Text);
        box.Text = "Otro.java";
        await Press(session, "Aceptar");
        Assert.Equal("Otro.java", await input);
        input = dialogs.ShowInputDialogAsync("Nombre", "Main.java");
        await Press(session, "Cancelar");
        // Cancelar makes the input dialog return null instead of the edited text.
        Assert.Null(await input);

        var message = dialogs.ShowMessageDialogAsync("Aviso", "Hola");
        await Dialog(session);
        // The message dialog's task stays unfinished until its button is pressed.
        Assert.False(message.IsCompleted);
        await Press(session, "Aceptar");
        await message;
        var about = dialogs.ShowAboutDialogAsync();
        await Press(session, "Aceptar");
        await about;
        var help = dialogs.ShowSnippetsHelpDialogAsync();
        await Press(session, "Entendido");
        await help;

        // With no main window to own them, the dialogs open on their own and still wait for the choice.
        Window? loose = null;
        // The class handler records each window that opens, so loose ends up as the last one;
        // disposing the using removes the handler.
        using (Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => loose = w))
        {
            TestAppBuilder.Lifetime.MainWindow = null;
            confirm = dialogs.ShowConfirmationDialogAsync("¿Seguro?", "Se perderán los cambios", "Sí", "No");
            session.Pump();
            await Press(session, "Sí", loose: loose);
            Assert.True(await confirm);
            // With one field offered and left checked, Generar must return exactly that field.
            var fields = dialogs.ShowFieldSelectionDialogAsync("Campos", "Marca", new List<JavaFieldInfo> { new() { Type = "int", Name = "x" } });
            session.Pump();
            Assert.False(fields.IsCompleted);
            await Press(session, "Generar", loose: loose);
            Assert.Equal("x", Assert.Single((await fields)!).Name);
        }
        // Lifetime is static, so the session's window is made the main one again before the
        // session is disposed.
        TestAppBuilder.Lifetime.MainWindow = session.Window;
    }
}
