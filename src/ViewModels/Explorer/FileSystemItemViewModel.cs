using System.Collections.Generic;

namespace DorvoVo.ViewModels.Explorer;

/// <summary>
/// A row of the project navigator: a file or a folder on disk.
/// </summary>
public abstract class FileSystemItemViewModel : ViewModelBase
{
    protected FileSystemItemViewModel(string path, FileExplorerViewModel owner)
    {
        Path = path;
        Owner = owner;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public abstract string Icon { get; }

    /// <summary>
    /// The navigator whose commands the row's context menu runs.
    /// </summary>
    public FileExplorerViewModel Owner { get; }

    public virtual IEnumerable<FileSystemItemViewModel>? Children => null;
}
