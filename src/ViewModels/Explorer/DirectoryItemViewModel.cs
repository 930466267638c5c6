/*
 * Builds the whole folder subtree eagerly. The constructor reads the folder and recursively
 * constructs a child view model for each subfolder and file. It passes the same expanded-path set
 * down, so folders that were open stay open after a refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorvoVo.ViewModels.Explorer;

public partial class DirectoryItemViewModel : FileSystemItemViewModel
{
    private readonly ObservableCollection<FileSystemItemViewModel> _children = new();

    /// <summary>
    /// Reads the folder's contents, folders first, each group by name; folders whose path is in
    /// <paramref name="expandedPaths"/> start expanded.
    /// </summary>
    public DirectoryItemViewModel(string path, FileExplorerViewModel owner, ISet<string> expandedPaths) : base(path, owner)
    {
        // Set through the field rather than the property, so no change notification fires during
        // construction.
        _isExpanded = expandedPaths.Contains(path);
        try
        {
            // The ordering compares full paths that share the same parent prefix, so in effect it
            // orders by name, ignoring case.
            foreach (var dir in Directory.GetDirectories(path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                _children.Add(new DirectoryItemViewModel(dir, owner, expandedPaths));
            foreach (var file in Directory.GetFiles(path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                _children.Add(new FileItemViewModel(file, owner));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is shown empty.
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Icon))]
    private bool _isExpanded;

    public override string Icon => IsExpanded ? "📂" : "📁";

    public override IEnumerable<FileSystemItemViewModel> Children => _children;
}
