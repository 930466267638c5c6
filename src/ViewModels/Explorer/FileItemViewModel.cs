/*
 * A file row of the project tree, with its own icon for .java files and no children.
 */
namespace DorvoVo.ViewModels.Explorer;

public class FileItemViewModel : FileSystemItemViewModel
{
    public FileItemViewModel(string path, FileExplorerViewModel owner) : base(path, owner)
    {
    }

    public override string Icon => Path.EndsWith(".java", System.StringComparison.OrdinalIgnoreCase) ? "☕" : "📄";
}
