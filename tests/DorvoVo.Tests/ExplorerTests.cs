/*
 * Drives the program's project navigator in a headless window with real taps, keys, context menus
 * and drags, then checks the files on disk and the view model. Start builds every test's project
 * and makes all navigator rows reachable by enlarging two grid rows. Row looks an item's row up by
 * name after pumping the dispatcher, and Drag, Drop and Center turn rows and points into pointer
 * or drag-drop events. ScriptedDialogs answers each dialog from its queues at once, so every
 * Enqueue must come before the action that asks.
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
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DorvoVo.ViewModels.Explorer;
using Xunit;

namespace DorvoVo.Tests;

public class ExplorerTests
{
    /// <summary>
    /// The program on a project with Main.java and src/Util.java, with the terminal area dragged
    /// taller so the navigator's rows are on screen.
    /// </summary>
    private static async Task<Session> Start(ScriptedDialogs dialogs)
    {
        var session = await DocumentTests.Start(dialogs: dialogs);
        // src and its file are written after the window has loaded the project, so the navigator
        // only lists them after the Refresh below.
        Directory.CreateDirectory(session.PathOf("src"));
        File.WriteAllText(session.PathOf("src/Util.java"), "public class Util {}\n");
        session.Vm.Explorer.Refresh();
        // Both grids are found by their exact row heights, 220 and 120; if either height changes,
        // First finds no match and throws, so the lookups must follow the layout.
        session.Find<Grid>(g => g.RowDefinitions.Count == 3 && g.RowDefinitions[2].Height.Value == 220).RowDefinitions[2].Height = new GridLength(600);
        session.Find<Grid>(g => g.RowDefinitions.Count == 1 && g.RowDefinitions[0].Height.Value == 120).RowDefinitions[0].Height = new GridLength(400);
        // Lays out the new heights before any test reads a row's bounds to aim the pointer.
        session.Pump();
        return session;
    }

    /// <summary>
    /// The navigator row of the item.
    /// </summary>
    private static Control Row(Session session, string name)
    {
        // Pumping first lets rows made by a Refresh, a move or an expansion exist and have bounds;
        // with two items of one name, the first row among the window's visual descendants is
        // returned.
        session.Pump();
        return session.Find<StackPanel>(p => p.ContextMenu != null && p.DataContext is FileSystemItemViewModel item && item.Name == name);
    }

    /// <summary>
    /// The cast cannot fail, because Row's predicate only matches rows whose DataContext is a
    /// FileSystemItemViewModel.
    /// </summary>
    private static FileSystemItemViewModel Item(Session session, string name) => (FileSystemItemViewModel)Row(session, name).DataContext!;

    /// <summary>
    /// Drags the data over the point and drops it there.
    /// </summary>
    private static void Drop(Session session, Point point, IDataTransfer data, DragDropEffects effects)
    {
        // The same data and effects go through enter, over and drop in the order a real drag sends
        // them; the overlay test sends DragEnter alone to see the overlay before the drop.
        session.Window.DragDrop(point, RawDragEventType.DragEnter, data, effects);
        session.Window.DragDrop(point, RawDragEventType.DragOver, data, effects);
        session.Window.DragDrop(point, RawDragEventType.Drop, data, effects);
        session.Pump();
    }

    /// <summary>
    /// Presses on the row, carries it with the left button down to the point and lets it go there.
    /// </summary>
    private static void Drag(Session session, Control row, Point to)
    {
        var from = Center(session, row);
        session.Window.MouseDown(from, MouseButton.Left);
        // A short move with the button held, pumped before the long one, lets the row begin its
        // drag at the start point; the in-process drag source installed by TestAppBuilder then
        // carries it to the target.
        session.Window.MouseMove(from + new Point(0, 10), RawInputModifiers.LeftMouseButton);
        session.Pump();
        session.Window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        session.Pump();
        session.Window.MouseUp(to, MouseButton.Left);
        session.Pump();
    }

    /// <summary>
    /// Gives the control's middle in window coordinates; TranslatePoint is null when the control is
    /// not in the window's tree, and Value then throws.
    /// </summary>
    private static Point Center(Session session, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), session.Window)!.Value;

    [AvaloniaFact]
    public async Task Reload_and_refresh_show_files_changed_outside()
    {
        using var session = await Start(new ScriptedDialogs());
        // Both changes happen behind the program's back, so only an explicit reload can show them.
        File.WriteAllText(session.PathOf("Nueva.java"), "class Nueva {}");
        File.Delete(session.PathOf("Other.java"));

        session.Tap(session.Find<Button>(b => b.Content as string == "🔄 Recargar"));
        // Items[0] is the project's root folder; its Children are the top-level entries just read
        // from disk.
        var names = session.Vm.Explorer.Items[0].Children!.Select(i => i.Name).ToList();
        Assert.Contains("Nueva.java", names);
        Assert.DoesNotContain("Other.java", names);

        File.Delete(session.PathOf("Nueva.java"));
        // The second route is the Actualizar item of any row's context menu, which must drop the
        // file deleted just before.
        session.Choose(Row(session, "Main.java"), "Actualizar");
        Assert.DoesNotContain(session.Vm.Explorer.Items[0].Children!, i => i.Name == "Nueva.java");
    }

    [AvaloniaFact]
    public async Task New_class_interface_and_folder_are_created_in_the_chosen_folder()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        var vm = session.Vm;

        session.Tap(Row(session, "src"));
        Assert.Equal("src", vm.Explorer.SelectedItem?.Name);
        // Queued before the menu choice because ScriptedDialogs answers at once; an empty queue
        // would answer null, the cancel case.
        dialogs.Inputs.Enqueue("Persona");
        session.Choose(Row(session, "src"), "Nueva Clase");
        await Session.Until(() => vm.SelectedDocument?.FileName == "Persona.java");
        Assert.Equal("public class Persona {\n\n}\n", File.ReadAllText(session.PathOf("src/Persona.java")));

        // Selecting a file makes its folder the target, so Figura lands in src next to Util.java.
        session.Tap(Row(session, "Util.java"));
        dialogs.Inputs.Enqueue("Figura");
        session.Choose(Row(session, "Util.java"), "Nueva Interfaz");
        await Session.Until(() => vm.SelectedDocument?.FileName == "Figura.java");
        Assert.StartsWith("public interface Figura {", File.ReadAllText(session.PathOf("src/Figura.java")));

        dialogs.Inputs.Enqueue("modelo");
        session.Choose(Row(session, "Util.java"), "Nueva Carpeta");
        await Session.Until(() => Directory.Exists(session.PathOf("src/modelo")));
        // The same folder name again must leave the first folder alone and only report it in the
        // status message.
        dialogs.Inputs.Enqueue("modelo");
        session.Choose(Row(session, "Util.java"), "Nueva Carpeta");
        await Session.Until(() => vm.StatusMessage == "Ya existe la carpeta modelo");
        // A name with a slash in it points into a folder that does not exist, so creating the
        // class fails and the status begins with the reported path.
        dialogs.Inputs.Enqueue("nada/Cliente");
        session.Choose(Row(session, "Util.java"), "Nueva Clase");
        await Session.Until(() => vm.StatusMessage.StartsWith("No se pudo crear nada/Cliente.java"));

        // A blank name and a null answer create nothing and set no status to wait on, so the test
        // pumps once and then counts the files.
        dialogs.Inputs.Enqueue("  ");
        session.Choose(Row(session, "Util.java"), "Nueva Clase");
        dialogs.Inputs.Enqueue(null);
        session.Choose(Row(session, "Util.java"), "Nueva Clase");
        session.Pump();
        // Exactly three files prove the clash, the failure, the blank name and the cancel wrote
        // nothing into src.
        Assert.Equal(new[] { "Figura.java", "Persona.java", "Util.java" }, Directory.GetFiles(session.PathOf("src")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [AvaloniaFact]
    public async Task Rename_with_f2_moves_the_open_tab_and_delete_closes_it_after_asking()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        var vm = session.Vm;
        var tree = session.Named<TreeView>("ProjectTreeView");

        session.Tap(Row(session, "Main.java"));
        dialogs.Inputs.Enqueue("Principal.java");
        // F2 renames the selected row, taking the new name from the queued input.
        session.Keys(Key.F2);
        await Session.Until(() => File.Exists(session.PathOf("Principal.java")));
        Assert.Equal(session.PathOf("Principal.java"), vm.SelectedDocument!.FilePath);
        Assert.False(File.Exists(session.PathOf("Main.java")));

        session.Tap(Row(session, "Principal.java"));
        // A false confirmation must leave the file, while Asked records that the delete dialog was
        // still shown.
        dialogs.Confirmations.Enqueue(false);
        session.Keys(Key.Delete);
        Assert.True(File.Exists(session.PathOf("Principal.java")));
        Assert.Equal("Eliminar", dialogs.Asked.Last());

        dialogs.Confirmations.Enqueue(true);
        session.Choose(Row(session, "Principal.java"), "Eliminar");
        await Session.Until(() => !File.Exists(session.PathOf("Principal.java")));
        // Deleting the open file also closes its tab, leaving no documents.
        Assert.Empty(vm.Documents);

        dialogs.Inputs.Enqueue("lib2");
        session.Choose(Row(session, "src"), "Renombrar (F2)");
        await Session.Until(() => Directory.Exists(session.PathOf("lib2")));

        dialogs.Inputs.Enqueue("proyecto");
        // proj is the project root's own folder name, so renaming that row moves the whole
        // project; RootPath and the saved LastOpenedFolder must both follow it, and lib2 stays
        // inside.
        session.Choose(Row(session, "proj"), "Renombrar (F2)");
        await Session.Until(() => vm.Explorer.RootPath == Path.Combine(session.Root, "proyecto"));
        Assert.Equal(vm.Explorer.RootPath, vm.Settings.LastOpenedFolder);
        Assert.Contains(vm.Explorer.Items[0].Children!, i => i.Name == "lib2");
    }

    [AvaloniaFact]
    public async Task Dragging_a_row_onto_a_folder_a_file_or_empty_space_moves_it_and_its_tab_follows()
    {
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        var tree = session.Named<TreeView>("ProjectTreeView");
        Directory.CreateDirectory(session.PathOf("docs"));
        File.WriteAllText(session.PathOf("docs/Nota.java"), "class Nota {}");
        // docs is made after Start, so it needs its own Refresh before its row exists.
        vm.Explorer.Refresh();

        // A file dropped on a folder row moves into that folder, and the open Main.java tab
        // follows to the new path.
        Drag(session, Row(session, "Main.java"), Center(session, Row(session, "src")));
        await Session.Until(() => File.Exists(session.PathOf("src/Main.java")));
        Assert.Equal(session.PathOf("src/Main.java"), vm.SelectedDocument!.FilePath);

        // A folder dropped on a folder moves with its contents, so Nota.java turns up under
        // src/docs.
        Drag(session, Row(session, "docs"), Center(session, Row(session, "src")));
        await Session.Until(() => File.Exists(session.PathOf("src/docs/Nota.java")));

        ((DirectoryItemViewModel)Item(session, "src")).IsExpanded = true;
        Drag(session, Row(session, "Other.java"), Center(session, Row(session, "Util.java")));
        await Session.Until(() => File.Exists(session.PathOf("src/Other.java")));

        // Two pixels above the tree's bottom at x = 20 lies below every row, given the enlarged
        // heights; a drop there moves Main.java back to the project root.
        var below = tree.TranslatePoint(new Point(20, tree.Bounds.Height - 2), session.Window)!.Value;
        Drag(session, Row(session, "Main.java"), below);
        await Session.Until(() => File.Exists(session.PathOf("Main.java")));
        Assert.Equal(session.PathOf("Main.java"), vm.SelectedDocument!.FilePath);
    }

    [AvaloniaFact]
    public async Task Dropping_a_folder_from_outside_opens_it_as_the_project_and_a_file_opens_it()
    {
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        // otro sits beside proj under Root, outside the open project.
        var outside = Path.Combine(session.Root, "otro");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "Hola.java"), "class Hola {}");
        var overlay = session.Named<Border>("DragDropOverlay");
        var point = Center(session, session.Named<TreeView>("ProjectTreeView"));
        var storage = session.Window.StorageProvider;
        // TryGet may return null, and the item is passed on without a check; each call builds a
        // fresh DataTransfer holding that one file or folder.
        IDataTransfer Files(IStorageItem? item) { var data = new DataTransfer(); data.Add(DataTransferItem.CreateFile(item!)); return data; }

        var folder = Files(await storage.TryGetFolderFromPathAsync(outside));
        session.Window.DragDrop(point, RawDragEventType.DragEnter, folder, DragDropEffects.Copy);
        // DragEnter alone must show the overlay, before any drop.
        Assert.True(overlay.IsVisible);
        Drop(session, point, folder, DragDropEffects.Copy);
        Assert.False(overlay.IsVisible);
        // Dropping a folder opens it as the project and saves it as the last opened folder.
        Assert.Equal(outside, vm.Explorer.RootPath);
        Assert.Equal(outside, vm.Settings.LastOpenedFolder);

        Drop(session, point, Files(await storage.TryGetFileFromPathAsync(Path.Combine(outside, "Hola.java"))), DragDropEffects.Copy);
        await Session.Until(() => vm.SelectedDocument?.FileName == "Hola.java");
    }

    [AvaloniaFact]
    public async Task A_folder_row_click_expands_and_collapses_it()
    {
        using var session = await Start(new ScriptedDialogs());
        var src = (DirectoryItemViewModel)Item(session, "src");
        Assert.False(src.IsExpanded);
        // Tap waits out the double-click time since the last tap, so these two taps are two single
        // clicks, each toggling both the view model and the TreeViewItem.
        session.Tap(Row(session, "src"));
        Assert.True(src.IsExpanded);
        Assert.True(session.Find<TreeViewItem>(t => t.DataContext == src).IsExpanded);
        session.Tap(Row(session, "src"));
        Assert.False(src.IsExpanded);
    }

    [AvaloniaFact]
    public async Task Add_library_copies_the_jar_into_lib_and_runs_use_it()
    {
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        var vm = session.Vm;
        var jarSource = Path.Combine(session.Root, "jar");
        Directory.CreateDirectory(jarSource);
        File.WriteAllText(Path.Combine(jarSource, "Saludo.java"), "public class Saludo { public static String hola() { return \"hola desde lib\"; } }");
        // Needs javac and jar on the PATH; only Saludo.class is packed, with -C, so the class sits
        // at the archive's root.
        System.Diagnostics.Process.Start("javac", new[] { "-d", jarSource, Path.Combine(jarSource, "Saludo.java") })!.WaitForExit();
        System.Diagnostics.Process.Start("jar", new[] { "cf", Path.Combine(session.Root, "saludo.jar"), "-C", jarSource, "Saludo.class" })!.WaitForExit();

        dialogs.Inputs.Enqueue(Path.Combine(session.Root, "nota.txt"));
        session.Choose(Row(session, "Main.java"), "Añadir Librería (.jar)...");
        // The input dialog supplies the path, and a file without a .jar extension is refused with
        // a status message.
        Assert.Contains("no es un archivo .jar", vm.StatusMessage);

        dialogs.Inputs.Enqueue(Path.Combine(session.Root, "saludo.jar"));
        session.Choose(Row(session, "Main.java"), "Añadir Librería (.jar)...");
        await Session.Until(() => File.Exists(session.PathOf("lib/saludo.jar")));

        // Main is replaced by a call into the library; the terminal's output must show the
        // library's string, which only works if the copied jar is on the run's class path.
        vm.SelectedDocument!.Document.Text = "public class Main { public static void main(String[] a) { System.out.println(Saludo.hola()); } }";
        await vm.RunAsync();
        await Session.Until(() => vm.ActiveTerminal.OutputText.Contains("código 0"));
        Assert.Contains("hola desde lib", vm.ActiveTerminal.OutputText);
    }
}
