/*
 * Holds the project tree as a single root folder row and rebuilds it from disk after each change
 * it makes. Context-menu commands act on TargetFolder, which is derived from the selected row.
 * They ask the main view model's dialogs for a name, change the file system, then refresh and
 * report through the main status message. Renames go through the main view model's MovePath, and a
 * deletion also closes open documents under the removed path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorvoVo.ViewModels.Explorer;

/// <summary>
/// The project navigator: the project folder's tree and the commands of its context menu, which
/// act on the chosen row.
/// </summary>
public partial class FileExplorerViewModel : ViewModelBase
{
    private readonly MainViewModel _main;

    public FileExplorerViewModel(MainViewModel main)
    {
        _main = main;
    }

    [ObservableProperty]
    private string? _rootPath;

    [ObservableProperty]
    private FileSystemItemViewModel? _selectedItem;

    /// <summary>
    /// The project folder itself, as the one root row.
    /// </summary>
    public ObservableCollection<FileSystemItemViewModel> Items { get; } = new();

    public void LoadFolder(string path)
    {
        SelectedItem = null;
        // Stored as a full path so that the row paths, which are built from it, and the expanded
        // set stay comparable.
        RootPath = Path.GetFullPath(path);
        Refresh();
    }

    /// <summary>
    /// Reads the tree from disk again, keeping the folders that were open.
    /// </summary>
    [RelayCommand]
    public void Refresh()
    {
        // Expanded folders are gathered before the rows are cleared, because the old rows are the
        // only record of which folders were open.
        var expanded = new HashSet<string>(Flatten(Items).OfType<DirectoryItemViewModel>().Where(d => d.IsExpanded).Select(d => d.Path));
        Items.Clear();
        if (string.IsNullOrEmpty(RootPath) || !Directory.Exists(RootPath)) return;
        // The root row always opens, whatever its earlier state.
        expanded.Add(RootPath);
        Items.Add(new DirectoryItemViewModel(RootPath, this, expanded));
    }

    /// <summary>
    /// Depth-first with each parent before its children; file rows give null Children and are
    /// treated as leaves.
    /// </summary>
    private static IEnumerable<FileSystemItemViewModel> Flatten(IEnumerable<FileSystemItemViewModel> items) =>
        items.SelectMany(i => new[] { i }.Concat(Flatten(i.Children ?? Enumerable.Empty<FileSystemItemViewModel>())));

    /// <summary>
    /// The chosen folder, the folder of the chosen file, or the project folder.
    /// </summary>
    private string? TargetFolder => SelectedItem switch
    {
        DirectoryItemViewModel dir => dir.Path,
        FileItemViewModel file => Path.GetDirectoryName(file.Path),
        _ => RootPath
    };

    [RelayCommand]
    private Task NewClass() => CreateJavaFileAsync("class", "Nueva Clase");

    [RelayCommand]
    private Task NewInterface() => CreateJavaFileAsync("interface", "Nueva Interfaz");

    private async Task CreateJavaFileAsync(string kind, string title)
    {
        var folder = TargetFolder;
        if (folder == null)
        {
            _main.StatusMessage = "Abre primero una carpeta de proyecto";
            return;
        }
        var name = (await _main.Dialogs.ShowInputDialogAsync(title))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Trims a typed ".java" suffix, so "Foo.java" creates Foo.java rather than Foo.java.java;
        // the name also becomes the declared type name.
        if (name.EndsWith(".java", StringComparison.OrdinalIgnoreCase)) name = name[..^5];

        var path = Path.Combine(folder, name + ".java");
        if (File.Exists(path))
        {
            _main.StatusMessage = $"Ya existe {name}.java";
            return;
        }
        try
        {
            // The skeleton declares a public type named after its file, as Java requires for a
            // public top-level type.
            await File.WriteAllTextAsync(path, $"public {kind} {name} {{\n\n}}\n");
        }
        catch (Exception ex)
        {
            _main.StatusMessage = $"No se pudo crear {name}.java: {ex.Message}";
            return;
        }
        Refresh();
        await _main.OpenFileFromPathAsync(path);
        _main.StatusMessage = $"Creado {name}.java";
    }

    [RelayCommand]
    private async Task NewFolder()
    {
        var folder = TargetFolder;
        if (folder == null)
        {
            _main.StatusMessage = "Abre primero una carpeta de proyecto";
            return;
        }
        var name = (await _main.Dialogs.ShowInputDialogAsync("Nueva Carpeta"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The name is combined as given, so a name containing separators creates nested folders,
        // because CreateDirectory builds every missing level.
        var path = Path.Combine(folder, name);
        if (Directory.Exists(path))
        {
            _main.StatusMessage = $"Ya existe la carpeta {name}";
            return;
        }
        Directory.CreateDirectory(path);
        Refresh();
        _main.StatusMessage = $"Carpeta creada: {name}";
    }

    [RelayCommand]
    private async Task RenameItem()
    {
        var item = SelectedItem;
        if (item == null) return;
        var newName = (await _main.Dialogs.ShowInputDialogAsync("Renombrar", item.Name))?.Trim();
        if (string.IsNullOrEmpty(newName) || newName == item.Name) return;
        // The new name keeps the item in its parent folder. A name equal to the current one,
        // compared case-sensitively, skips the move.
        _main.MovePath(item.Path, Path.Combine(Path.GetDirectoryName(item.Path)!, newName));
    }

    [RelayCommand]
    private async Task DeleteSelectedItem()
    {
        var item = SelectedItem;
        if (item == null) return;
        if (!await _main.Dialogs.ShowConfirmationDialogAsync("Eliminar", $"¿Eliminar '{item.Name}'? Esta acción no se puede deshacer.", "Eliminar", "Cancelar"))
            return;
        try
        {
            // Folders are deleted recursively with all their contents.
            if (item is DirectoryItemViewModel) Directory.Delete(item.Path, true);
            else File.Delete(item.Path);
        }
        catch (Exception ex)
        {
            _main.StatusMessage = $"No se pudo eliminar '{item.Name}': {ex.Message}";
            return;
        }
        // Runs only after a successful delete, so a failure leaves the open editors in place.
        _main.CloseDocumentsUnder(item.Path);
        SelectedItem = null;
        Refresh();
        _main.StatusMessage = $"Eliminado: {item.Name}";
    }
}
