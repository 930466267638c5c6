/*
 * Drives the main window headlessly over a two-file Java project. It checks start-up state,
 * opening files from the navigator, switching and closing tabs, the tab context menu, saving and
 * autosave, the prompt when closing a dirty tab, the editor's edit commands and the settings round
 * trip. Each test opens a Session through Start and acts on real controls: taps, keys,
 * context-menu choices and raw pointer events. Some tests call the view model directly instead.
 * Each test then asserts on both the view model and the visual tree. ScriptedDialogs queues the
 * answers to confirmations and name prompts, so paths that need a dialog run without a user.
 * Session.Until waits for conditions that settle asynchronously, such as file loads and saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DorvoVo.ViewModels;
using DorvoVo.ViewModels.Explorer;
using Xunit;

namespace DorvoVo.Tests;

public class DocumentTests
{
    public const string MainJava = "public class Main {\n    public static void main(String[] args) {\n        System.out.println(\"Hola\");\n    }\n}\n";
    public const string OtherJava = "public class Other {\n    int x;\n    int y;\n}\n";

    /// <summary>
    /// The program started on a project of Main.java and Other.java, with Main.java open.
    /// </summary>
    public static Task<Session> Start(string extra = "", ScriptedDialogs? dialogs = null) =>
        Session.Open(extra, dialogs, ("Main.java", MainJava), ("Other.java", OtherJava));

    /// <summary>
    /// Locates a document tab by its DocumentViewModel's FileName, so an untitled tab is found as
    /// Sin título.
    /// </summary>
    public static TabItem Tab(Session session, string fileName) =>
        session.Find<TabItem>(t => t.DataContext is DocumentViewModel d && d.FileName == fileName);

    /// <summary>
    /// The tab header is the first StackPanel inside the tab that carries a context menu. Tests
    /// find its close Button and its * dirty mark among its children and open its menu.
    /// </summary>
    public static StackPanel TabHeader(Session session, string fileName) =>
        Tab(session, fileName).GetVisualDescendants().OfType<StackPanel>().First(p => p.ContextMenu != null);

    /// <summary>
    /// Releases the left button on the navigator row of the file, as a click does.
    /// </summary>
    public static void ClickRow(Session session, string name)
    {
        // Navigator rows are the StackPanels with a context menu whose FileSystemItemViewModel has
        // this Name.
        var row = session.Find<StackPanel>(p => p.ContextMenu != null && p.DataContext is FileSystemItemViewModel item && item.Name == name);
        // The release is raised straight on the row with a fresh mouse pointer and the left
        // button, with no matching press. Pump then lets the UI work it starts run.
        row.RaiseEvent(new PointerReleasedEventArgs(row, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), session.Window,
            default, 0, new PointerPointProperties(), KeyModifiers.None, MouseButton.Left));
        session.Pump();
    }

    [AvaloniaFact]
    public async Task Start_shows_the_window_with_the_remembered_folder_and_file()
    {
        using var session = await Start();
        var vm = session.Vm;

        Assert.Equal("DorvoVo v248", session.Window.Title);
        Assert.Equal(session.Project, vm.Explorer.RootPath);
        Assert.Contains(vm.Explorer.Items[0].Children!, i => i.Name == "Other.java");
        // The sibling file's name in the tree is checked against a fixed foreground colour read
        // from its brush.
        Assert.Equal(Avalonia.Media.Color.Parse("#e6edf3"), ((Avalonia.Media.ISolidColorBrush)session.Find<TextBlock>(t => t.Text == "Other.java").Foreground!).Color);
        Assert.Equal(session.PathOf("Main.java"), vm.SelectedDocument!.FilePath);
        Assert.Equal(MainJava, session.Editor().Text);
        // Each terminal tab's Title is read through dynamic, so the check works whatever the tab
        // types are. The order must be the plain terminal first, then the Nanobots tab.
        Assert.Equal(new[] { "Terminal 1", "🤖 Nanobots" }, vm.TerminalTabs.Select(t => ((dynamic)t).Title).Cast<string>());
        // The status bar label must show exactly the view model's StatusMessage.
        Assert.Equal(vm.StatusMessage, session.Named<TextBlock>("StatusLabel").Text);
    }

    [AvaloniaFact]
    public async Task Navigator_click_opens_a_highlighted_tab_and_a_second_open_selects_it()
    {
        using var session = await Start();
        var vm = session.Vm;

        ClickRow(session, "Other.java");
        // Opening from a click completes asynchronously, so the test waits for the second document
        // before reading the editor.
        await Session.Until(() => vm.Documents.Count == 2);
        Assert.Equal("Other.java", vm.SelectedDocument!.FileName);
        Assert.Equal(OtherJava, session.Editor().Text);
        // The opened .java file must be highlighted with the JavaLight definition.
        Assert.Equal("JavaLight", session.Editor().SyntaxHighlighting?.Name);

        // Switching back to Main.java first makes the later switch to Other.java observable.
        vm.SelectedDocument = vm.Documents[0];
        var row = session.Find<TreeViewItem>(t => t.DataContext is FileSystemItemViewModel { Name: "Other.java" });
        // The row is selected in the TreeView and focused so that Enter acts on it as it would for
        // a keyboard user.
        session.Named<TreeView>("ProjectTreeView").SelectedItem = row.DataContext;
        row.Focus();
        session.Keys(Key.Enter);
        await Session.Until(() => vm.SelectedDocument!.FileName == "Other.java");
        // Enter on an already open file selects its tab instead of adding a second one, so the
        // count stays 2. The project folder also stays expanded.
        Assert.Equal(2, vm.Documents.Count);
        Assert.True(((DirectoryItemViewModel)vm.Explorer.Items[0]).IsExpanded);
    }

    [AvaloniaFact]
    public async Task Tabs_open_switch_keep_their_caret_and_close()
    {
        using var session = await Start();
        var vm = session.Vm;
        // The new-document button is the only Button beside the tab control in its parent Grid;
        // Single fails if another is added there.
        var newButton = ((Grid)session.Named<TabControl>("DocumentTabs").Parent!).Children.OfType<Button>().Single();

        session.Tap(newButton);
        // A new document starts untitled, named Sin título.
        Assert.Equal("Sin título", vm.SelectedDocument!.FileName);
        // The documents now run Main.java, Sin título, Other.java.
        await vm.OpenFileFromPathAsync(session.PathOf("Other.java"));

        session.Tap(Tab(session, "Main.java"));
        session.Editor().TextArea.Caret.Line = 3;
        session.Tap(Tab(session, "Other.java"));
        Assert.Equal(OtherJava, session.Editor().Text);
        session.Editor().TextArea.Caret.Line = 2;
        session.Tap(Tab(session, "Main.java"));
        Assert.Equal(3, session.Editor().TextArea.Caret.Line);
        session.Tap(Tab(session, "Other.java"));
        Assert.Equal(2, session.Editor().TextArea.Caret.Line);

        // Closing Sin título through its header button leaves the two files.
        session.Tap(TabHeader(session, "Sin título").Children.OfType<Button>().Single());
        Assert.Equal(new[] { "Main.java", "Other.java" }, vm.Documents.Select(d => d.FileName));
        session.Editor().TextArea.Focus();
        // Ctrl+W closes the selected tab, which is Other.java because it was tapped last.
        session.Keys(Key.W, RawInputModifiers.Control);
        Assert.Equal(new[] { "Main.java" }, vm.Documents.Select(d => d.FileName));
    }

    [AvaloniaFact]
    public async Task Tab_menu_closes_others_right_and_all_and_copies_and_reveals_the_path()
    {
        using var session = await Start();
        var vm = session.Vm;
        await vm.OpenFileFromPathAsync(session.PathOf("Other.java"));
        vm.NewDocument();
        // Pump lets the tab strip catch up with the added documents, now Main.java, Other.java and
        // Sin título, before headers are searched.
        session.Pump();
        StackPanel header = TabHeader(session, "Main.java");

        // The copy item puts the full path of Main.java on the window clipboard.
        session.Choose(header, "📋 Copiar ruta completa");
        Assert.Equal(session.PathOf("Main.java"), await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(session.Window.Clipboard!));

        var opened = Path.Combine(session.Root, "opened.txt");
        var fakeOpener = Path.Combine(session.Root, "xdg-open");
        // A shell script named xdg-open records its first argument in opened.txt, so the reveal
        // item can be checked without starting a file manager.
        File.WriteAllText(fakeOpener, $"#!/bin/sh\necho \"$1\" > {opened}\n");
        // Mode bits rwxr-xr-x make the script executable.
        File.SetUnixFileMode(fakeOpener, (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the session root first on PATH makes this script the xdg-open that is found.
        // Together with the sh script and the colon separator, this ties the test to Unix.
        Environment.SetEnvironmentVariable("PATH", session.Root + ":" + path);
        try
        {
            session.Choose(header, "📁 Abrir carpeta contenedora");
            // The opener runs as a separate process, so the test waits until the file has content.
            await Session.Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            // The folder passed must be the project folder, the one holding Main.java.
            Assert.Equal(session.Project, File.ReadAllText(opened).Trim());
        }
        finally
        {
            // PATH is restored even when the assertions fail, so later code in the process sees
            // the real one.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        header = TabHeader(session, "Other.java");
        // From Other.java's menu, closing to the right removes only Sin título and closing the
        // others removes Main.java. Closing all then empties the list.
        session.Choose(header, "Cerrar pestañas a la derecha");
        Assert.Equal(new[] { "Main.java", "Other.java" }, vm.Documents.Select(d => d.FileName));
        session.Choose(header, "Cerrar las demás");
        Assert.Equal(new[] { "Other.java" }, vm.Documents.Select(d => d.FileName));
        session.Choose(header, "Cerrar todas");
        Assert.Empty(vm.Documents);
    }

    [AvaloniaFact]
    public async Task Save_writes_the_file_clears_the_mark_and_names_an_untitled_one()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs: dialogs);
        var vm = session.Vm;
        var editor = session.Editor();
        // The * mark is fetched once up front. The same element must turn visible after typing and
        // hidden after saving.
        var dirtyMark = TabHeader(session, "Main.java").Children.OfType<TextBlock>().First(t => t.Text == "*");

        editor.TextArea.Focus();
        editor.CaretOffset = 0;
        // Typing at offset 0 puts the comment before the class, which the file check expects.
        session.Window.KeyTextInput("// x\n");
        session.Pump();
        Assert.True(dirtyMark.IsVisible);
        session.Keys(Key.S, RawInputModifiers.Control);
        // Saving completes asynchronously, so the test waits for the dirty flag to clear.
        await Session.Until(() => !vm.SelectedDocument!.IsDirty);
        Assert.Equal("// x\n" + MainJava, File.ReadAllText(session.PathOf("Main.java")));
        Assert.False(dirtyMark.IsVisible);
        Assert.Equal("💾 Guardado: Main.java", session.Named<TextBlock>("StatusLabel").Text);

        // An untitled document has no path, so saving it asks for a name. The queued input Nuevo
        // answers, the prompt's default must be empty, and .java is added to form the file name.
        var untitled = vm.NewDocument();
        untitled.Document.Text = "class Nuevo {}";
        dialogs.Inputs.Enqueue("Nuevo");
        // Session.Click presses the toolbar save button, unlike the keyboard shortcut used above.
        Session.Click(session.Find<Button>(b => b.Content as string == "💾 Guardar"));
        await Session.Until(() => !untitled.IsDirty);
        Assert.Equal("class Nuevo {}", File.ReadAllText(session.PathOf("Nuevo.java")));
        Assert.Equal("", dialogs.InputDefaults.Single());
        Assert.Equal("Nuevo.java", vm.SelectedDocument!.FileName);
    }

    [AvaloniaFact]
    public async Task Autosave_writes_dirty_files_on_its_interval_only_while_enabled()
    {
        // The extra text is a settings fragment with a leading comma; it sets a one-second
        // autosave interval.
        using var session = await Start(", \"AutoSaveIntervalSeconds\": 1");
        var doc = session.Vm.SelectedDocument!;
        doc.Document.Insert(0, "// auto\n");
        // Up to five seconds are allowed for the autosave timer to write the file and clear the
        // dirty flag.
        await Session.Until(() => !doc.IsDirty, 5000);
        Assert.StartsWith("// auto", File.ReadAllText(session.PathOf("Main.java")));

        // After autosave is disabled, 2.5 seconds cover more than two intervals. Still, the
        // document must stay dirty and the file must keep the first save's contents.
        session.Vm.Settings.AutoSaveEnabled = false;
        doc.Document.Insert(0, "// off\n");
        await Task.Delay(2500);
        Assert.True(doc.IsDirty);
        Assert.StartsWith("// auto", File.ReadAllText(session.PathOf("Main.java")));
    }

    [AvaloniaFact]
    public async Task Closing_a_dirty_tab_asks_first()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs: dialogs);
        var vm = session.Vm;
        // One inserted character makes the only tab dirty.
        vm.SelectedDocument!.Document.Insert(0, "x");

        // The first prompt is answered no, so the tab stays open; the prompt's title is recorded
        // in Asked.
        dialogs.Confirmations.Enqueue(false);
        await vm.CloseTabCommand.ExecuteAsync(vm.SelectedDocument);
        Assert.Single(vm.Documents);
        Assert.Equal(new[] { "Cambios sin guardar" }, dialogs.Asked);

        // Answering yes closes the tab without saving, so Main.java on disk is unchanged.
        dialogs.Confirmations.Enqueue(true);
        await vm.CloseTabCommand.ExecuteAsync(vm.SelectedDocument);
        Assert.Empty(vm.Documents);
        Assert.Equal(MainJava, File.ReadAllText(session.PathOf("Main.java")));
    }

    [AvaloniaFact]
    public async Task Editor_menu_edits_and_ctrl_f_opens_the_search()
    {
        using var session = await Start();
        var editor = session.Editor();
        editor.TextArea.Focus();

        // Copiar fills the clipboard and Cortar then empties the editor; pasting twice doubles the
        // text.
        session.Choose(editor, "Seleccionar todo");
        Assert.Equal(MainJava, editor.SelectedText);
        session.Choose(editor, "Copiar");
        session.Choose(editor, "Cortar");
        Assert.Equal("", editor.Text);
        session.Choose(editor, "Pegar");
        session.Choose(editor, "Pegar");
        Assert.Equal(MainJava + MainJava, editor.Text);
        // Undo removes only the second paste and Redo puts it back, so each paste is its own undo
        // step.
        session.Choose(editor, "Deshacer");
        Assert.Equal(MainJava, editor.Text);
        session.Choose(editor, "Rehacer");
        Assert.Equal(MainJava + MainJava, editor.Text);

        // Ctrl+F must open the editor's single AvaloniaEdit search panel.
        session.Keys(Key.F, RawInputModifiers.Control);
        Assert.True(editor.GetVisualDescendants().OfType<AvaloniaEdit.Search.SearchPanel>().Single().IsOpened);
    }

    [AvaloniaFact]
    public async Task Settings_are_read_at_start_and_written_back_on_close()
    {
        // Only this path's text is checked after the round trip.
        var jdk = Path.Combine(Path.GetTempPath(), "some-jdk");
        // The settings fragment sets editor size, UI size, dark theme and JDK path. The UI size
        // shows on the tree's proj root label, and the dark theme picks JavaDark highlighting.
        using var session = await Start($", \"EditorFontSize\": 21, \"UiFontSize\": 17, \"Theme\": \"Dark\", \"PreferredJdkPath\": \"{jdk}\"");
        Assert.Equal(21, session.Editor().FontSize);
        Assert.Equal(17, session.Named<TreeView>("ProjectTreeView").GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "proj").FontSize);
        Assert.Equal("JavaDark", session.Editor().SyntaxHighlighting?.Name);

        // Opening Other.java last makes it the file recorded as last opened.
        await session.Vm.OpenFileFromPathAsync(session.PathOf("Other.java"));
        // Closing the window writes the settings file, which is read back with the app's own
        // AppSettings type.
        session.Window.Close();
        var saved = System.Text.Json.JsonSerializer.Deserialize<DorvoVo.Models.AppSettings>(File.ReadAllText(session.SettingsPath))!;
        Assert.Equal(session.PathOf("Other.java"), saved.LastOpenedFile);
        Assert.Equal(session.Project, saved.LastOpenedFolder);
        Assert.Equal((21.0, 17.0, "Dark", jdk), (saved.EditorFontSize, saved.UiFontSize, saved.Theme, saved.PreferredJdkPath));
        // Application.Current is shared by every test in the process, so the theme is set back to
        // Light for the tests that follow.
        Avalonia.Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
    }
}
