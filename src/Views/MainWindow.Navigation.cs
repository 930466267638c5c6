/*
 * Drives navigation, drag-and-drop and code completion for the main window: jumping to compiler
 * errors and to definitions, opening file references clicked in the console, mouse and keyboard
 * handling in the project tree, and the completion popup. A move inside the tree has four steps
 * across handlers. A left press records a candidate item, a move of more than 6 pixels starts the
 * drag, and the drop picks a destination folder and asks the view model to move the path. A
 * release right after a drag is ignored. These handlers share _draggedTreeItem,
 * _draggedTreeItemPath, _isDraggingTreeItem, _lastPointerPressedEventArgs and
 * _currentDropTargetControl. Files dropped on the sidebar from outside are opened, and folders are
 * loaded as the project root.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using DorvoVo.Controls;
using DorvoVo.Services;
using DorvoVo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using System.IO;
using Avalonia;
using DorvoVo.ViewModels.Explorer;

namespace DorvoVo.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only the error's line number is used, not its column. Focus goes back to the active
        /// editor, if there is one, so the user can type at the error at once.
        /// </summary>
        private void JumpToError(JavaCompilerError err)
        {
            JumpToLine(err.LineNumber);
            _activeEditor?.TextArea.Focus();
        }

        /// <summary>
        /// The timer stops itself on its first tick, so each wait for a chord gets one timeout. The
        /// status is reset only when a bookmark chord was still pending, so a tick that comes after
        /// the chord finished leaves the status message as it is.
        /// </summary>
        private void ChordTimeoutTimer_Tick(object? sender, EventArgs e)
        {
            _chordTimeoutTimer?.Stop();
            if (_isWaitingBookmarkChord)
            {
                _isWaitingBookmarkChord = false;
                if (DataContext is MainViewModel vm) vm.StatusMessage = "Listo";
            }
        }

        /// <summary>
        /// A release that ends a drag only clears the pending drag state. Without this check,
        /// dropping an item would also open it or toggle its folder.
        /// </summary>
        private void TreeItem_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_isDraggingTreeItem)
            {
                _draggedTreeItem = null;
                _isDraggingTreeItem = false;
                return;
            }

            // InitialPressMouseButton is the button that started the press, so right-click
            // releases (context menus) neither open files nor fold folders.
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                if (sender is Control ctrl)
                {
                    if (ctrl.DataContext is FileItemViewModel file)
                    {
                        if (DataContext is MainViewModel vm) vm.OpenFileFromPathAsync(file.Path);
                    }
                    else if (ctrl.DataContext is DirectoryItemViewModel dir)
                    {
                        dir.IsExpanded = !dir.IsExpanded;
                    }
                }
            }
        }

        /// <summary>
        /// F2 and Delete go through the explorer's commands, and each is checked with CanExecute
        /// first so a disabled command does nothing. Only Enter is marked handled, so other keys
        /// keep their default tree behaviour.
        /// </summary>
        private void TreeView_KeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (e.Key == Key.F2)
                {
                    if (vm.Explorer.RenameItemCommand.CanExecute(null)) vm.Explorer.RenameItemCommand.Execute(null);
                }
                else if (e.Key == Key.Delete)
                {
                    if (vm.Explorer.DeleteSelectedItemCommand.CanExecute(null)) vm.Explorer.DeleteSelectedItemCommand.Execute(null);
                }
                else if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    if (vm.Explorer.SelectedItem is FileItemViewModel file) vm.OpenFileFromPathAsync(file.Path);
                    else if (vm.Explorer.SelectedItem is DirectoryItemViewModel dir) dir.IsExpanded = !dir.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Each editor gets its own search panel, cached in _searchPanels. The first click installs
        /// and opens one, and later clicks reopen the cached panel. If Install throws, nothing is
        /// cached and the click has no effect.
        /// </summary>
        private void Search_Click(object? sender, RoutedEventArgs e)
        {
            if (_activeEditor != null)
            {
                if (_searchPanels.TryGetValue(_activeEditor, out var panel))
                {
                    panel.Open();
                    return;
                }

                try {
                    var installed = AvaloniaEdit.Search.SearchPanel.Install(_activeEditor);
                    _searchPanels[_activeEditor] = installed;
                    installed.Open();
                }
                catch { }
            }
        }

        private async Task HandleGoToDefinitionAsync(MainViewModel vm, TextEditor editor, string symbol, DocumentViewModel docVm)
        {
            vm.StatusMessage = $"Buscando definición de '{symbol}'...";
            var def = await vm.NavigateToDefinitionAsync(symbol, docVm);
            if (def != null)
            {
                vm.StatusMessage = $"Definición encontrada en {Path.GetFileName(def.FilePath)}:{def.Line}";
                
                if (string.Equals(def.FilePath, docVm.FilePath, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(def.FilePath))
                {
                    editor.TextArea.Caret.Line = def.Line;
                    editor.TextArea.Caret.Column = def.Column;
                    editor.ScrollToLine(def.Line);
                    int offset = editor.Document.GetOffset(def.Line, def.Column);
                    editor.Select(offset, def.Length);
                }
                else
                {
                    await Task.Delay(100);
                    if (_activeEditor != null)
                    {
                        _activeEditor.TextArea.Caret.Line = def.Line;
                        _activeEditor.TextArea.Caret.Column = def.Column;
                        _activeEditor.ScrollToLine(def.Line);
                        int offset = _activeEditor.Document.GetOffset(def.Line, def.Column);
                        _activeEditor.Select(offset, def.Length);
                    }
                }
            }
            else
            {
                vm.StatusMessage = $"No se encontró la definición de '{symbol}'";
            }
        }

        /// <summary>
        /// Returns the identifier (letters, digits, underscores) touching the offset, or an empty
        /// string. An offset equal to the text length is allowed and clamped to the last character.
        /// When the character at the offset is not part of an identifier but the one before it is,
        /// the word ending at the caret is used. For "foo bar", offset 3 (the space) steps back to
        /// 2 and gives "foo", and offset 4 gives "bar".
        /// </summary>
        private static string GetWordAtOffset(AvaloniaEdit.Document.TextDocument doc, int offset)
        {
            if (doc == null || doc.TextLength == 0 || offset < 0 || offset > doc.TextLength) return string.Empty;
            var text = doc.Text;
            if (offset >= text.Length) offset = text.Length - 1;
            
            if (offset > 0 && !char.IsLetterOrDigit(text[offset]) && text[offset] != '_')
            {
                if (char.IsLetterOrDigit(text[offset - 1]) || text[offset - 1] == '_') offset--;
            }
            if (!char.IsLetterOrDigit(text[offset]) && text[offset] != '_') return string.Empty;
            
            // Expands left and right from the anchor character to the identifier's bounds. end is
            // inclusive, hence the +1 in the length.
            int start = offset;
            while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_')) start--;
            int end = offset;
            while (end < text.Length - 1 && (char.IsLetterOrDigit(text[end + 1]) || text[end + 1] == '_')) end++;
            
            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// The pointer-pressed handler is registered with handledEventsToo so it still sees presses
        /// that the TreeViewItem has already handled. Without that, drags could not start from a
        /// row.
        /// </summary>
        private void InitializeDragDrop()
        {
            var sidebarPanel = this.FindControl<Grid>("SidebarPanel");
            if (sidebarPanel != null)
            {
                sidebarPanel.AddHandler(DragDrop.DragEnterEvent, Sidebar_DragEnter, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
                sidebarPanel.AddHandler(DragDrop.DragOverEvent, Sidebar_DragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
                sidebarPanel.AddHandler(DragDrop.DragLeaveEvent, Sidebar_DragLeave, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
                sidebarPanel.AddHandler(DragDrop.DropEvent, Sidebar_Drop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
            }

            var treeView = this.FindControl<TreeView>("ProjectTreeView");
            if (treeView != null)
            {
                treeView.AddHandler(InputElement.PointerPressedEvent, TreeView_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
                // Tunnel, so Enter reaches this before the TreeViewItem folds the row's parent.
                treeView.AddHandler(InputElement.KeyDownEvent, TreeView_KeyDown, RoutingStrategies.Tunnel);
                treeView.AddHandler(InputElement.PointerMovedEvent, TreeView_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                treeView.AddHandler(DragDrop.DragOverEvent, TreeView_DragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
                treeView.AddHandler(DragDrop.DragLeaveEvent, TreeView_DragLeave, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
                treeView.AddHandler(DragDrop.DropEvent, TreeView_Drop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
            }
        }

        /// <summary>
        /// Walks up the Parent chain from the control under the pointer until one has a file or
        /// folder view model as its DataContext, so a hit on a row's icon or text still finds its
        /// item. Returns null for hits outside any item.
        /// </summary>
        private static FileSystemItemViewModel? FindFileSystemItem(Control? ctrl)
        {
            var current = ctrl;
            while (current != null)
            {
                if (current.DataContext is FileSystemItemViewModel item)
                    return item;
                current = current.Parent as Control;
            }
            return null;
        }

        /// <summary>
        /// Only records a drag candidate. Nothing moves until TreeView_PointerMoved sees enough
        /// travel. The press arguments are kept because DoDragDropAsync needs the event that
        /// started the gesture. The start point is in window coordinates, the same frame the move
        /// handler measures in.
        /// </summary>
        private void TreeView_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                var ctrl = e.Source as Control;
                if (ctrl != null)
                {
                    var item = FindFileSystemItem(ctrl);
                    if (item != null)
                    {
                        _treeDragStartPoint = e.GetPosition(this);
                        _draggedTreeItem = item;
                        _lastPointerPressedEventArgs = e;
                        _isDraggingTreeItem = false;
                    }
                }
            }
        }

        /// <summary>
        /// A drag starts once the pointer has moved more than 6 pixels on either axis while the
        /// left button is held. A press at (100,100) moved to (104,107) starts one (dy = 7). A move
        /// to (105,105) does not, so small jitters on a click still open the item. The fields are
        /// copied to locals before the await, because the finally block clears them.
        /// </summary>
        private async void TreeView_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (_draggedTreeItem != null && !_isDraggingTreeItem && _lastPointerPressedEventArgs != null)
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    var currentPos = e.GetPosition(this);
                    var diff = currentPos - _treeDragStartPoint;
                    if (Math.Abs(diff.X) > 6 || Math.Abs(diff.Y) > 6)
                    {
                        _isDraggingTreeItem = true;
                        
                        var draggedItem = _draggedTreeItem;
                        var eventArgs = _lastPointerPressedEventArgs;
                        
                        // _draggedTreeItemPath marks the drag as internal. The sidebar handlers
                        // then report Move instead of an external file copy, and TreeView_Drop
                        // reads the source from it.
                        _draggedTreeItemPath = draggedItem.Path;
                        var dataTransfer = new DataTransfer();
                        // The path is also put in the transfer as text, so a drop can still
                        // recover it through TryGetText when the field is empty.
                        dataTransfer.Add(DataTransferItem.CreateText(draggedItem.Path));
                        
                        try
                        {
                            await DragDrop.DoDragDropAsync(eventArgs, dataTransfer, DragDropEffects.Move);
                        }
                        finally
                        {
                            _draggedTreeItem = null;
                            _draggedTreeItemPath = null;
                            _lastPointerPressedEventArgs = null;
                            _isDraggingTreeItem = false;
                            ClearDropTargetHighlight();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A row accepts a move when a destination folder can be derived from it: a folder row
        /// gives itself, a file row gives its parent directory. Anywhere else, the existing
        /// highlight is cleared and the event is left unhandled.
        /// </summary>
        private void TreeView_DragOver(object? sender, DragEventArgs e)
        {
            var target = e.Source as Control;
            if (target != null)
            {
                var item = FindFileSystemItem(target);
                if (item != null)
                {
                    string? folderPath = item is DirectoryItemViewModel dir ? dir.Path : Path.GetDirectoryName(item.Path);
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        e.DragEffects = DragDropEffects.Move;
                        e.Handled = true;
                        HighlightDropTarget(target);
                        return;
                    }
                }
            }
            ClearDropTargetHighlight();
        }

        private void TreeView_DragLeave(object? sender, DragEventArgs e)
        {
            ClearDropTargetHighlight();
        }

        /// <summary>
        /// Climbs from the hit control to its TreeViewItem so the whole row is styled through the
        /// "drag-target" class. The class is changed only when the row differs from the current
        /// one, so repeated DragOver events on one row do not clear and set it again.
        /// </summary>
        private void HighlightDropTarget(Control target)
        {
            Control? targetContainer = target;
            while (targetContainer != null && !(targetContainer is TreeViewItem))
            {
                targetContainer = targetContainer.Parent as Control;
            }

            if (targetContainer != null && targetContainer != _currentDropTargetControl)
            {
                ClearDropTargetHighlight();
                _currentDropTargetControl = targetContainer;
                _currentDropTargetControl.Classes.Set("drag-target", true);
            }
        }

        private void ClearDropTargetHighlight()
        {
            if (_currentDropTargetControl != null)
            {
                _currentDropTargetControl.Classes.Set("drag-target", false);
                _currentDropTargetControl = null;
            }
        }

        /// <summary>
        /// The destination is the folder itself, a file's containing folder, or the explorer root
        /// when the drop lands outside any item. If none of these exists, the drop is ignored. For
        /// the source, an internal drag's path comes first, then text data, then the first dropped
        /// file's local path. Any further files in a multi-file drop are ignored here.
        /// </summary>
        private async void TreeView_Drop(object? sender, DragEventArgs e)
        {
            ClearDropTargetHighlight();

            if (DataContext is not MainViewModel vm) return;

            var target = e.Source as Control;
            var targetItem = FindFileSystemItem(target);
            string? destFolder = null;

            if (targetItem is DirectoryItemViewModel dir)
            {
                destFolder = dir.Path;
            }
            else if (targetItem is FileItemViewModel file)
            {
                destFolder = Path.GetDirectoryName(file.Path);
            }
            else if (!string.IsNullOrEmpty(vm.Explorer.RootPath))
            {
                destFolder = vm.Explorer.RootPath;
            }

            if (string.IsNullOrEmpty(destFolder)) return;

            string? sourcePath = _draggedTreeItemPath;
            if (string.IsNullOrEmpty(sourcePath))
            {
                sourcePath = e.DataTransfer.TryGetText();
            }
            
            if (string.IsNullOrEmpty(sourcePath))
            {
                var files = e.DataTransfer.TryGetFiles();
                if (files != null && files.Length > 0)
                {
                    // TryGetLocalPath is preferred. An absolute URI's LocalPath is the fallback,
                    // and a relative URI yields no path.
                    sourcePath = files[0].TryGetLocalPath() ?? (files[0].Path.IsAbsoluteUri ? files[0].Path.LocalPath : null);
                }
            }

            if (!string.IsNullOrEmpty(sourcePath))
            {
                await vm.MoveFileSystemItemAsync(sourcePath, destFolder);
                // Handled is set only after a move is requested, so drops without a usable source
                // stay unhandled.
                e.Handled = true;
            }
        }

        /// <summary>
        /// An internal tree drag shows Move and no overlay. An external drag that carries files
        /// shows Copy and reveals the drop overlay. Anything else is refused with None.
        /// </summary>
        private void Sidebar_DragEnter(object? sender, DragEventArgs e)
        {
            if (_isDraggingTreeItem || !string.IsNullOrEmpty(_draggedTreeItemPath))
            {
                e.DragEffects = DragDropEffects.Move;
                return;
            }

            if (e.DataTransfer.Contains(DataFormat.File))
            {
                e.DragEffects = DragDropEffects.Copy;
                var overlay = this.FindControl<Border>("DragDropOverlay");
                if (overlay != null) overlay.IsVisible = true;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Mirrors Sidebar_DragEnter but leaves the overlay alone, because DragOver fires
        /// repeatedly while the pointer moves.
        /// </summary>
        private void Sidebar_DragOver(object? sender, DragEventArgs e)
        {
            if (_isDraggingTreeItem || !string.IsNullOrEmpty(_draggedTreeItemPath))
            {
                e.DragEffects = DragDropEffects.Move;
                return;
            }

            if (e.DataTransfer.Contains(DataFormat.File))
            {
                e.DragEffects = DragDropEffects.Copy;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
        }

        private void Sidebar_DragLeave(object? sender, DragEventArgs e)
        {
            var overlay = this.FindControl<Border>("DragDropOverlay");
            if (overlay != null) overlay.IsVisible = false;
        }

        /// <summary>
        /// The overlay is hidden before anything else, so it disappears even when the view model is
        /// missing or processing fails. Files come from TryGetFiles, or from TryGetFile when the
        /// list is empty. Items are handled in order and each file open is awaited. A folder
        /// replaces the explorer root, so with several folders the last one wins. Paths that are
        /// neither an existing directory nor an existing file are skipped. Any exception is shown
        /// in the status bar, and the event then stays unhandled.
        /// </summary>
        private async void Sidebar_Drop(object? sender, DragEventArgs e)
        {
            var overlay = this.FindControl<Border>("DragDropOverlay");
            if (overlay != null) overlay.IsVisible = false;

            if (DataContext is not MainViewModel vm) return;

            try
            {
                var storageItems = e.DataTransfer.TryGetFiles();
                
                if (storageItems == null || storageItems.Length == 0)
                {
                    var singleFile = e.DataTransfer.TryGetFile();
                    if (singleFile != null)
                    {
                        storageItems = new[] { singleFile };
                    }
                }

                if (storageItems == null || storageItems.Length == 0)
                    return;

                foreach (var item in storageItems)
                {
                    string? path = item.TryGetLocalPath() ?? ((item.Path.IsAbsoluteUri) ? item.Path.LocalPath : null);
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    // The status message is overwritten for each item, so after a multi-item drop
                    // it describes only the last one opened.
                    if (Directory.Exists(path))
                    {
                        vm.Explorer.LoadFolder(path);
                        vm.StatusMessage = $"Carpeta de proyecto abierta: {Path.GetFileName(path)}";
                    }
                    else if (File.Exists(path))
                    {
                        await vm.OpenFileFromPathAsync(path);
                        vm.StatusMessage = $"Archivo abierto: {Path.GetFileName(path)}";
                    }
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
                vm.StatusMessage = $"Error al procesar arrastrar y soltar: {ex.Message}";
            }
        }

        /// <summary>
        /// Only one completion window exists at a time: a second request while it is open is
        /// ignored, and the Closed handler clears the field so the next request can open a new one.
        /// Entries are added in three groups: fixed Java keywords (passed 10), snippet triggers
        /// (passed 20) and capitalized identifiers found in the document (passed 5).
        /// </summary>
        private void ShowCompletionWindow(TextEditor editor)
        {
            if (editor == null || editor.Document == null) return;

            if (_completionWindow != null) return;

            _completionWindow = new CompletionWindow(editor.TextArea);
            // The word typed before the caret is the prefix that the chosen entry replaces.
            var caretLine = editor.Document.GetLineByOffset(editor.CaretOffset);
            // The text from the line start to the caret is matched with WordAtEndRegex. If it
            // yields "Sys" for the line "    Sys", StartOffset moves back 3, and choosing "System"
            // replaces "Sys" instead of being appended to it.
            var prefix = WordAtEndRegex.Match(editor.Document.GetText(caretLine.Offset, editor.CaretOffset - caretLine.Offset)).Value;
            _completionWindow.StartOffset -= prefix.Length;
            _completionWindow.Closed += (s, e) => {
                _completionWindow = null;
            };

            var data = _completionWindow.CompletionList.CompletionData;

            var keywords = new (string Text, string Description)[]
            {
                ("public", "Modificador de acceso público"),
                ("private", "Modificador de acceso privado"),
                ("protected", "Modificador de acceso protegido"),
                ("class", "Declaración de clase"),
                ("interface", "Declaración de interfaz"),
                ("void", "Tipo de retorno vacío"),
                ("static", "Miembro estático de clase"),
                ("final", "Constante o clase no heredable"),
                ("return", "Retorna un valor de la función"),
                ("new", "Instancia un nuevo objeto"),
                ("if", "Estructura condicional if"),
                ("else", "Estructura condicional else"),
                ("for", "Bucle de repetición for"),
                ("while", "Bucle de repetición while"),
                ("try", "Bloque de captura y manejo de errores"),
                ("catch", "Captura de excepciones"),
                ("int", "Tipo entero primitivo (32 bits)"),
                ("double", "Tipo decimal flotante (64 bits)"),
                ("boolean", "Tipo booleano (true/false)"),
                ("String", "Clase estándar de cadenas de texto"),
                ("Scanner", "Lector de consola java.util.Scanner"),
                ("System", "Clase utilitaria del sistema (System.out)"),
                ("ArrayList", "Lista dinámica java.util.ArrayList"),
                ("List", "Interfaz de lista java.util.List")
            };

            foreach (var kw in keywords)
            {
                data.Add(new JavaCompletionData(kw.Text, kw.Description, 10));
            }

            var snippets = new (string Text, string Description)[]
            {
                ("sout", "System.out.println(...);"),
                ("serr", "System.err.println(...);"),
                ("psvm", "public static void main(String[] args)"),
                ("main", "public static void main(String[] args)"),
                ("fori", "for (int i = 0; i < 10; i++)"),
                ("fore", "for (Object item : collection)"),
                ("trycatch", "try { ... } catch (Exception e)")
            };

            foreach (var snip in snippets)
            {
                data.Add(new JavaCompletionData(snip.Text, $"⚡ Plantilla rápida: {snip.Description}", 20));
            }

            if (editor.DataContext is DocumentViewModel doc && doc.Document != null)
            {
                var text = doc.Document.Text;
                // Candidate symbols are identifiers of at least 3 characters. The match that
                // starts at StartOffset is skipped, so the word being typed is not suggested back.
                // Of the rest, the first 50 distinct values that begin with an uppercase letter
                // are kept, in document order. "Scanner sc = new Scanner(...)" gives a single
                // "Scanner", while "sc" is too short and lowercase.
                var regex = new Regex(@"\b[A-Za-z_][A-Za-z0-9_]{2,}\b");
                var matches = regex.Matches(text);
                var symbols = matches.Where(m => m.Index != _completionWindow.StartOffset).Select(m => m.Value).Distinct().Where(s => char.IsUpper(s[0])).Take(50);
                foreach (var sym in symbols)
                {
                    data.Add(new JavaCompletionData(sym, "Símbolo del proyecto/archivo", 5));
                }
            }

            // Preselects the entry that best fits the prefix. With an empty prefix the list opens
            // with no entry chosen.
            if (prefix.Length > 0) _completionWindow.CompletionList.SelectItem(prefix);
            _completionWindow.Show();
        }

        private void ConsoleOutput_DoubleTapped(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && !string.IsNullOrEmpty(tb.Text))
            {
                int caretIndex = tb.CaretIndex;
                var text = tb.Text;

                if (caretIndex >= 0 && caretIndex <= text.Length)
                {
                    // Searching from caretIndex - 1 keeps a caret placed just after a newline on
                    // the line it ends. Math.Max keeps a caret at 0 within range.
                    int lineStart = text.LastIndexOf('\n', Math.Max(0, caretIndex - 1)) + 1;
                    int lineEnd = text.IndexOf('\n', caretIndex);
                    if (lineEnd == -1) lineEnd = text.Length;
                    
                    string lineText = text.Substring(lineStart, lineEnd - lineStart).Trim();
                    if (!string.IsNullOrEmpty(lineText))
                    {
                        var regex = new Regex(@"(?<file>[\w\.\-]+\.java)(?:\s*\(Línea\s*(?<line>\d+)\)|:(?<line>\d+))", RegexOptions.IgnoreCase);
                        var match = regex.Match(lineText);
                        if (match.Success)
                        {
                            string targetFileName = match.Groups["file"].Value;
                            if (int.TryParse(match.Groups["line"].Value, out int lineNumber))
                            {
                                if (DataContext is MainViewModel vm)
                                {
                                    // An open document matches by its display name or by the file
                                    // name of its path, both compared without case.
                                    var doc = vm.Documents.FirstOrDefault(d =>
                                        string.Equals(d.FileName, targetFileName, StringComparison.OrdinalIgnoreCase) ||
                                        (!string.IsNullOrEmpty(d.FilePath) && string.Equals(Path.GetFileName(d.FilePath), targetFileName, StringComparison.OrdinalIgnoreCase)));
                                    if (doc != null)
                                    {
                                        doc.CurrentLine = lineNumber;
                                        doc.CurrentColumn = 1;
                                        vm.SelectedDocument = doc;
                                    }
                                    // JumpToLine runs even when no open document matches, so in
                                    // that case it acts on whatever editor is already active.
                                    JumpToLine(lineNumber);
                                    _activeEditor?.TextArea.Focus();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike JumpToError, the problem entry is handed to the view model's
        /// NavigateToProblemAsync, and the returned task is discarded.
        /// </summary>
        private void ProblemsList_DoubleTapped(object? sender, RoutedEventArgs e)
        {
            if (sender is ListBox lb && lb.SelectedItem is JavaCompilerError err)
            {
                if (DataContext is MainViewModel vm)
                {
                    _ = vm.NavigateToProblemAsync(err);
                }
            }
        }
    }
}
