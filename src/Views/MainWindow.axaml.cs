/*
 * Code-behind for the main window, which hosts AvaloniaEdit text editors with Java syntax
 * highlighting and connects them to a MainViewModel. Each editor gets a one-time setup when it
 * first loads: a search panel, a bookmark margin and renderers, caret and scroll tracking, snippet
 * and completion keys, and Ctrl+click navigation. Caret and scroll positions flow from the editor
 * into its DocumentViewModel, live and on tab or selection changes, and flow back through
 * RestoreEditorState once the editor has a size. The _restoringEditors and _detachingEditors sets
 * gate both directions, so positions produced while restoring or tearing down never overwrite a
 * document's saved state. The highlighting definitions are shared by the whole process and swapped
 * when the application theme changes.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Search;
using AvaloniaEdit.CodeCompletion;

using DorvoVo.ViewModels;
using DorvoVo.ViewModels.Explorer;
using DorvoVo.Services;
using DorvoVo.Controls;
using DorvoVo.Models;

namespace DorvoVo.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Loaded once by LoadHighlighting and shared by every window; each editor gets one of the two
    /// based on the application's theme variant.
    /// </summary>
    private static IHighlightingDefinition? _javaLight;
    private static IHighlightingDefinition? _javaDark;

    /// <summary>
    /// The editor most recently loaded, focused, clicked or context-clicked. Menu commands, line
    /// jumps and go-to-definition act on it, and it is cleared when that editor unloads.
    /// </summary>
    private TextEditor? _activeEditor;

    /// <summary>
    /// Editors that have already had their one-time setup in Editor_Loaded; also searched to find
    /// the editor currently showing a given document.
    /// </summary>
    private readonly HashSet<TextEditor> _initializedEditors = new();
    /// <summary>
    /// Editors in the middle of a state restore. Caret and scroll events from these are ignored and
    /// saves are skipped, so the intermediate positions of a restore are not written back as user
    /// positions.
    /// </summary>
    private readonly HashSet<TextEditor> _restoringEditors = new();
    /// <summary>
    /// Editors that have detached or unloaded. Saves are skipped for them, because positions read
    /// during teardown are not the user's. RestoreEditorState takes an editor out of this set when
    /// a document is bound to it again.
    /// </summary>
    private readonly HashSet<TextEditor> _detachingEditors = new();
    /// <summary>
    /// Keyed by editor so each editor gets one search panel, installed during its first load.
    /// </summary>
    private readonly Dictionary<TextEditor, SearchPanel> _searchPanels = new();
    /// <summary>
    /// Kept per editor so a reloaded editor can call SyncSubscription on its existing margin
    /// instead of adding a new one.
    /// </summary>
    private readonly Dictionary<TextEditor, BookmarkMargin> _bookmarkMargins = new();

    // Mouse Navigation
    private static readonly Cursor HandCursor = new Cursor(StandardCursorType.Hand);
    /// <summary>
    /// Shared cursors: the hand is shown while Ctrl is held over a word that Ctrl+click would
    /// navigate from, and the I-beam otherwise.
    /// </summary>
    private static readonly Cursor IbeamCursor = new Cursor(StandardCursorType.Ibeam);

    // Key-chord state
    private bool _isWaitingBookmarkChord = false;
    /// <summary>
    /// Ends the wait for the second key of a Ctrl+K chord if no key comes within 2.5 seconds.
    /// </summary>
    private DispatcherTimer? _chordTimeoutTimer;

    // VM Tracking
    private DocumentViewModel? _currentSelectedDoc;
    /// <summary>
    /// The view model whose events are subscribed, kept so the same object can be unsubscribed when
    /// the DataContext changes or the window closes.
    /// </summary>
    private MainViewModel? _attachedVm;
    private readonly PropertyChangedEventHandler _vmPropertyChangedHandler;

    /// <summary>
    /// These delegates are created once so that += and -= use the same instances; a new lambda
    /// passed to -= would not match the one subscribed, and nothing would be removed.
    /// </summary>
    private readonly Action<int> _jumpToLineHandler;
    private readonly Action _goToDefinitionHandler;
    private readonly Action<JavaCompilerError> _compilerErrorNavHandler;
    private readonly EventHandler _themeChangedHandler;

    // Drag-and-Drop State
    private Point _treeDragStartPoint;
    private FileSystemItemViewModel? _draggedTreeItem;
    private string? _draggedTreeItemPath;
    private PointerPressedEventArgs? _lastPointerPressedEventArgs;
    private bool _isDraggingTreeItem = false;
    private Control? _currentDropTargetControl;

    // Code completion
    private CompletionWindow? _completionWindow;

    public MainWindow()
    {
        _jumpToLineHandler = JumpToLine;
        // The Task is discarded, so any exception from go-to-definition is not observed here.
        _goToDefinitionHandler = () => _ = ExecuteGoToDefinitionAsync();

        _compilerErrorNavHandler = JumpToError;

        // When the selected document changes, the outgoing document's caret and scroll are saved
        // before the tracked document moves on. The editor is found by matching DataContext, with
        // the active editor as a fallback, and is saved only if it still shows that document and
        // is neither restoring nor detaching.
        _vmPropertyChangedHandler = (s, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.SelectedDocument) && _attachedVm != null)
            {
                if (_currentSelectedDoc != null)
                {
                    var suspendingEditor = _initializedEditors.FirstOrDefault(ed => ed.DataContext == _currentSelectedDoc) ?? _activeEditor;
                    if (suspendingEditor != null &&
                        suspendingEditor.DataContext == _currentSelectedDoc &&
                        !_restoringEditors.Contains(suspendingEditor) &&
                        !_detachingEditors.Contains(suspendingEditor))
                    {
                        SaveEditorState(suspendingEditor, _currentSelectedDoc);
                    }
                }
                // Updated even when nothing was saved, so the next change saves against the right
                // document.
                _currentSelectedDoc = _attachedVm.SelectedDocument;
            }
        };

        // Must exist before LoadHighlighting runs, since that method subscribes this handler.
        _themeChangedHandler = (s, e) => UpdateSyntaxHighlightingTheme();

        InitializeComponent();
        // Tree items are built by BuildTreeItem, and each item's children come from its Children
        // collection.
        ProjectTreeView.ItemTemplate = new Avalonia.Controls.Templates.FuncTreeDataTemplate<FileSystemItemViewModel>((_, _) => BuildTreeItem(), item => item.Children!);
        LoadHighlighting();
        InitializeKeyChords();
        InitializeDragDrop();

        // Handlers are attached here and not in the constructor body, because the view model
        // arrives as DataContext after construction and may later be replaced.
        DataContextChanged += MainWindow_DataContextChanged;
        Closed += MainWindow_Closed;
    }

    private void MainWindow_DataContextChanged(object? sender, EventArgs e)
    {
        // The previous view model is detached first, so a replaced DataContext leaves no handlers
        // on the old object.
        if (_attachedVm != null)
        {
            _attachedVm.RequestLineNavigation -= _jumpToLineHandler;
            _attachedVm.RequestGoToDefinition -= _goToDefinitionHandler;
            _attachedVm.CompilerErrorNavigationRequested -= _compilerErrorNavHandler;
            _attachedVm.PropertyChanged -= _vmPropertyChangedHandler;
            _attachedVm = null;
        }

        if (DataContext is MainViewModel vm)
        {
            _attachedVm = vm;
            vm.RequestLineNavigation += _jumpToLineHandler;
            vm.RequestGoToDefinition += _goToDefinitionHandler;
            vm.CompilerErrorNavigationRequested += _compilerErrorNavHandler;
            vm.PropertyChanged += _vmPropertyChangedHandler;
            // Seeded with the current selection so the first selection change saves the correct
            // outgoing document.
            _currentSelectedDoc = vm.SelectedDocument;
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // The application-level theme event holds a reference to this window's handler; removing
        // it lets a closed window be released.
        if (Avalonia.Application.Current != null && _themeChangedHandler != null)
        {
            Avalonia.Application.Current.ActualThemeVariantChanged -= _themeChangedHandler;
        }

        if (_attachedVm != null)
        {
            _attachedVm.RequestLineNavigation -= _jumpToLineHandler;
            _attachedVm.RequestGoToDefinition -= _goToDefinitionHandler;
            _attachedVm.CompilerErrorNavigationRequested -= _compilerErrorNavHandler;
            _attachedVm.PropertyChanged -= _vmPropertyChangedHandler;
            _attachedVm = null;
        }
    }

    // ── Key-chord shortcuts for bookmarks ───────────────────────────────────

    private void InitializeKeyChords()
    {
        _chordTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // Acts as a one-shot timer: it stops itself on the first tick and resets the status only
        // if the chord is still pending.
        _chordTimeoutTimer.Tick += (s, e) =>
        {
            _chordTimeoutTimer.Stop();
            if (_isWaitingBookmarkChord)
            {
                _isWaitingBookmarkChord = false;
                if (DataContext is MainViewModel vm)
                {
                    vm.StatusMessage = "Listo";
                }
            }
        };

        // Tunnel routing lets the window see keys before the focused editor does, so Ctrl+K and
        // F12 are caught before the editor consumes them.
        AddHandler(KeyDownEvent, MainWindow_KeyDown, RoutingStrategies.Tunnel);
    }

    private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // The key after Ctrl+K is read without checking modifiers, so both K and Ctrl+K toggle a
        // bookmark. Any other key, including a lone modifier press, cancels the chord and resets
        // the status, and is left unhandled so it still reaches its target. F12 pressed here also
        // only cancels the chord.
        if (_isWaitingBookmarkChord)
        {
            _isWaitingBookmarkChord = false;
            _chordTimeoutTimer?.Stop();

            if (e.Key == Key.K)
            {
                vm.ToggleBookmarkCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.N)
            {
                vm.NextBookmarkCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.P)
            {
                vm.PreviousBookmarkCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.L)
            {
                vm.ClearBookmarksCommand.Execute(null);
                e.Handled = true;
            }
            else
            {
                vm.StatusMessage = "Listo";
            }
            return;
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.K)
        {
            _isWaitingBookmarkChord = true;
            // Stopping before starting restarts the full 2.5-second wait on a repeated Ctrl+K.
            _chordTimeoutTimer?.Stop();
            _chordTimeoutTimer?.Start();
            vm.StatusMessage = "(Ctrl+K) Esperando tecla: K (alternar), N (siguiente), P (anterior), L (limpiar)...";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F12)
        {
            e.Handled = true;
            _ = ExecuteGoToDefinitionAsync();
        }
    }

    private void JumpToLine(int line)
    {
        if (_activeEditor != null && line > 0 && line <= _activeEditor.Document.LineCount)
        {
            _activeEditor.TextArea.Caret.Line = line;
            _activeEditor.TextArea.Caret.Column = 1;
            _activeEditor.ScrollToLine(line);
        }
    }

    // ── Syntax highlighting ──────────────────────────────────────────────────

    private static readonly Regex IndentRegex = new(@"^[ \t]*", RegexOptions.Compiled);
    /// <summary>
    /// Matches the identifier that ends the text: for the text "x.sout" it captures "sout", and for
    /// text ending in a space or "(" it fails.
    /// </summary>
    private static readonly Regex WordAtEndRegex = new(@"([a-zA-Z_][a-zA-Z0-9_]*)$", RegexOptions.Compiled);

    private void LoadHighlighting()
    {
        // The definitions are static and loaded once for the process; a later window only
        // subscribes its theme handler. If either file fails, the catch leaves them null or partly
        // set, editors get no colouring, and the theme handler is not subscribed.
        if (_javaLight != null && _javaDark != null)
        {
            if (Avalonia.Application.Current != null) Avalonia.Application.Current.ActualThemeVariantChanged += _themeChangedHandler;
            return;
        }
        try
        {
            using var darkStream = AssetLoader.Open(new Uri("avares://DorvoVo/Resources/JavaDark.xshd"));
            using var darkReader = new XmlTextReader(darkStream);
            _javaDark = HighlightingLoader.Load(darkReader, HighlightingManager.Instance);

            using var lightStream = AssetLoader.Open(new Uri("avares://DorvoVo/Resources/JavaLight.xshd"));
            using var lightReader = new XmlTextReader(lightStream);
            _javaLight = HighlightingLoader.Load(lightReader, HighlightingManager.Instance);

            if (Avalonia.Application.Current != null && _themeChangedHandler != null)
            {
                Avalonia.Application.Current.ActualThemeVariantChanged += _themeChangedHandler;
            }
        }
        catch (Exception ex)
        {
            // Failures are reported only to the console; the window still opens.
            Console.WriteLine($"Error loading Java syntax highlighting: {ex.Message}");
        }
    }

    private void UpdateSyntaxHighlightingTheme()
    {
        // Any variant other than Dark, including when there is no current application, counts as
        // light.
        bool isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        var activeHighlight = isDark ? _javaDark : _javaLight;
        var activeSelectionBrush = isDark
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#264F78"))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ADD6FF"));

        // Reaches only the editors currently in this window's visual tree; editors that load later
        // pick up the theme in Editor_Loaded.
        foreach (var ed in this.GetVisualDescendants().OfType<TextEditor>())
        {
            ed.SyntaxHighlighting = activeHighlight;
            ed.TextArea.SelectionBrush = activeSelectionBrush;
        }
    }

    // ── TextEditor initialization ─────────────────────────────────────────────

    private void Editor_Loaded(object? sender, RoutedEventArgs e)
    {
        // Runs on every load, including each time a tab's editor reattaches. The one-time setup is
        // guarded by _initializedEditors, while state restore and theme are applied on every load.
        if (sender is not TextEditor editor) return;

        _activeEditor = editor;

        if (!_initializedEditors.Contains(editor))
        {
            _initializedEditors.Add(editor);

            editor.GotFocus += (s, args) => { _activeEditor = editor; };
            editor.PointerPressed += (s, args) => { _activeEditor = editor; };
            editor.ContextRequested += (s, args) => { _activeEditor = editor; };

            try
            {
                // If installing the search panel throws, the error is swallowed and the editor
                // works without search.
                var searchPanel = SearchPanel.Install(editor);
                _searchPanels[editor] = searchPanel;
            }
            catch { }

            // The margin and renderers read the editor's DataContext each time they are asked, so
            // they follow whichever document the editor currently shows.
            var bookmarkMargin = new BookmarkMargin(() => editor.DataContext as DocumentViewModel);
            _bookmarkMargins[editor] = bookmarkMargin;

            // Inserting at index 0 makes the bookmark margin the leftmost margin.
            editor.TextArea.LeftMargins.Insert(0, bookmarkMargin);

            editor.TextArea.TextView.BackgroundRenderers.Add(
                new BookmarkBackgroundRenderer(() => editor.DataContext as DocumentViewModel));

            editor.TextArea.TextView.BackgroundRenderers.Add(
                new ErrorLineBackgroundRenderer(() => editor.DataContext as DocumentViewModel));

            editor.DetachedFromVisualTree += (s, args) => _detachingEditors.Add(editor);
            editor.TextArea.Caret.PositionChanged += (s, args) =>
            {
                if (_restoringEditors.Contains(editor)) return;
                if (_detachingEditors.Contains(editor)) return;
                if (!editor.IsLoaded) return;
                if (editor.DataContext is DocumentViewModel vm)
                {
                    int line = editor.TextArea.Caret.Line;
                    int column = editor.TextArea.Caret.Column;
                    int caretOffset = editor.CaretOffset;

                    if (line > 1 || vm.CurrentLine <= 1 || editor.IsKeyboardFocusWithin || editor.TextArea.IsFocused)
                    {
                        vm.CurrentLine = line;
                        vm.CurrentColumn = column;
                        vm.CaretOffset = caretOffset;
                    }
                }
            };

            editor.TextArea.TextView.ScrollOffsetChanged += (s, args) =>
            {
                if (_restoringEditors.Contains(editor)) return;
                if (_detachingEditors.Contains(editor)) return;
                if (!editor.IsLoaded) return;
                if (editor.DataContext is DocumentViewModel vm)
                {
                    double vOffset = editor.TextArea.TextView.ScrollOffset.Y;
                    double hOffset = editor.TextArea.TextView.ScrollOffset.X;

                    // The same rule applied to scrolling: an unfocused vertical offset of 0 does
                    // not overwrite a positive saved offset.
                    if (vOffset > 0 || vm.VerticalOffset <= 0 || editor.IsKeyboardFocusWithin || editor.TextArea.IsFocused)
                    {
                        vm.HorizontalOffset = hOffset;
                        vm.VerticalOffset = vOffset;
                    }
                }
            };

            // When a reused editor is given another document, the margin resubscribes and the new
            // document's saved position is applied.
            editor.DataContextChanged += (s, args) =>
            {
                if (editor.DataContext is DocumentViewModel vm)
                {
                    bookmarkMargin.SyncSubscription();
                    RestoreEditorState(editor, vm);
                }
            };

            // The editor keeps its one-time setup, its search panel and its margin, so loading it
            // again does not add them twice.
            editor.Unloaded += (s, args) =>
            {
                // Marking the editor as detaching stops late caret and scroll events from saving;
                // the restoring flag is dropped, and the active editor is cleared if it was this
                // one.
                _detachingEditors.Add(editor);
                _restoringEditors.Remove(editor);
                if (_activeEditor == editor) _activeEditor = null;
            };

            // Tunneled on the TextArea so these keys are seen before the editor's own handling.
            // Tab is consumed only when a snippet expands; otherwise it passes through and inserts
            // a tab as usual.
            editor.TextArea.AddHandler(KeyDownEvent, (s, args) =>
            {
                if (args.Key == Key.Tab && args.KeyModifiers == KeyModifiers.None)
                {
                    if (TryExpandSnippet(editor))
                    {
                        args.Handled = true;
                    }
                }
                else if (args.Key == Key.Space && args.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    ShowCompletionWindow(editor);
                    args.Handled = true;
                }
            }, RoutingStrategies.Tunnel);

            editor.TextArea.TextEntered += (s, args) =>
            {
                // Typing a dot opens the completion list, just as Ctrl+Space does.
                if (args.Text == ".")
                {
                    ShowCompletionWindow(editor);
                }
            };

            // Only the cursor changes here; any move without Ctrl, or off a word, restores the
            // I-beam.
            editor.PointerMoved += (s, args) =>
            {
                if (args.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    var pos = editor.GetPositionFromPoint(args.GetPosition(editor));
                    if (pos.HasValue)
                    {
                        // The text position is converted to a document offset so the word can be
                        // read around it.
                        int offset = editor.Document.GetOffset(pos.Value.Line, pos.Value.Column);
                        string word = GetWordAtOffset(editor.Document, offset);
                        if (!string.IsNullOrEmpty(word))
                        {
                            editor.Cursor = HandCursor;
                            return;
                        }
                    }
                }
                editor.Cursor = IbeamCursor;
            };

            // With Ctrl held, a left press on a word starts go-to-definition and is marked
            // handled, so later handlers on the route that skip handled events do not process it.
            // Without Ctrl, the press only sets the active editor.
            editor.AddHandler(InputElement.PointerPressedEvent, (s, args) =>
            {
                _activeEditor = editor;

                if (args.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    if (args.GetCurrentPoint(editor).Properties.IsLeftButtonPressed)
                    {
                        var pos = editor.GetPositionFromPoint(args.GetPosition(editor));
                        if (pos.HasValue)
                        {
                            int offset = editor.Document.GetOffset(pos.Value.Line, pos.Value.Column);
                            string word = GetWordAtOffset(editor.Document, offset);
                            if (!string.IsNullOrEmpty(word))
                            {
                                if (DataContext is MainViewModel vm && editor.DataContext is DocumentViewModel doc)
                                {
                                    args.Handled = true;
                                    _ = HandleGoToDefinitionAsync(vm, editor, word, doc);
                                }
                            }
                        }
                    }
                }
            }, RoutingStrategies.Tunnel);
        }

        // Applied on every load, so an editor that returns to the tree gets its document's saved
        // position back.
        if (editor.DataContext is DocumentViewModel currentDoc)
        {
            if (_bookmarkMargins.TryGetValue(editor, out var bm)) bm.SyncSubscription();
            RestoreEditorState(editor, currentDoc);
        }

        // Set on each load because a theme change reaches only the editors in the tree at that
        // moment.
        bool isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        editor.SyntaxHighlighting = isDark ? _javaDark : _javaLight;
        var activeSelectionBrush = isDark
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#264F78"))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ADD6FF"));
        editor.TextArea.SelectionBrush = activeSelectionBrush;
    }

    private void Tabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Se guarda el estado usando el documento que está siendo reemplazado (RemovedItems[0]).
        if (sender is not TabControl) return;

        // Capturar el documento antiguo antes de que el binding se actualice
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is DocumentViewModel oldDoc)
        {
            // Uses the same lookup and guards as the selection handler in the constructor: the
            // editor showing the old document is saved, and a restoring or detaching one is
            // skipped.
            var suspendingEditor = _initializedEditors.FirstOrDefault(ed => ed.DataContext == oldDoc) ?? _activeEditor;
            if (suspendingEditor != null &&
                suspendingEditor.DataContext == oldDoc &&
                !_restoringEditors.Contains(suspendingEditor) &&
                !_detachingEditors.Contains(suspendingEditor))
            {
                SaveEditorState(suspendingEditor, oldDoc);
            }
        }
        else
        {
            // Fallback: guardar el estado del editor activo
            SaveActiveEditorState();
        }
    }

    /// <summary>
    /// Saves the active editor's document unless that editor is restoring or detaching.
    /// </summary>
    private void SaveActiveEditorState()
    {
        if (_activeEditor?.DataContext is DocumentViewModel docVm &&
            !_restoringEditors.Contains(_activeEditor) &&
            !_detachingEditors.Contains(_activeEditor))
        {
            SaveEditorState(_activeEditor, docVm);
        }
    }

    private void SaveEditorState(TextEditor editor, DocumentViewModel docVm)
    {
        // An editor whose DataContext has already moved on would otherwise write its position into
        // the wrong document.
        if (editor == null || docVm == null) return;

        // Si los DataContexts no coinciden, este editor ya no pertenece al documento guardado.
        if (editor.DataContext != docVm) return;

        try
        {
            if (editor.TextArea != null && editor.TextArea.Caret != null)
            {
                int line = editor.TextArea.Caret.Line;
                int column = editor.TextArea.Caret.Column;

                if (line > 1 || docVm.CurrentLine <= 1 || editor.IsKeyboardFocusWithin || editor.TextArea.IsFocused)
                {
                    docVm.CaretOffset = editor.CaretOffset;
                    docVm.CurrentLine = line;
                    docVm.CurrentColumn = column;
                }
            }

            if (editor.TextArea?.TextView != null)
            {
                double vOffset = editor.TextArea.TextView.ScrollOffset.Y;
                double hOffset = editor.TextArea.TextView.ScrollOffset.X;

                if (vOffset > 0 || docVm.VerticalOffset <= 0 || editor.IsKeyboardFocusWithin || editor.TextArea.IsFocused)
                {
                    docVm.HorizontalOffset = hOffset;
                    docVm.VerticalOffset = vOffset;
                }
            }
        }
        catch { }
    }

    private void RestoreEditorState(TextEditor editor, DocumentViewModel docVm)
    {
        if (editor == null || docVm == null) return;

        // While flagged as restoring, the caret and scroll handlers and all saves skip this
        // editor, so applying the saved state does not trigger saves. Removing the detaching flag
        // lets normal tracking resume.
        _restoringEditors.Add(editor);
        _detachingEditors.Remove(editor);

        var bounds = editor.Bounds;
        // A height of 0 means the editor has not been laid out yet, and setting scroll then would
        // not stick. Restoring waits for the first SizeChanged, and the handler removes itself so
        // it runs once. A laid-out editor is restored after the pending binding work, so a
        // document just bound has replaced the previous one first.
        if (bounds.Height > 0)
        {
            Dispatcher.UIThread.Post(() => ApplyEditorState(editor, docVm), DispatcherPriority.Loaded);
        }
        else
        {
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler<SizeChangedEventArgs>? sizeHandler = null;
            sizeHandler = (s, e) =>
            {
                editor.SizeChanged -= sizeHandler;
                ApplyEditorState(editor, docVm);
            };
            editor.SizeChanged += sizeHandler;
        }
    }

    /// <summary>
    /// Expands the identifier just before the caret into a snippet. For example, a line starting at
    /// offset 100 with the text "    sout" and the caret at 108 gives indent "    ", trigger
    /// "sout", length 4 and start 104; offsets 104 to 108 are replaced, and the caret moves to 104
    /// plus the delta the snippet service returns.
    /// </summary>
    private bool TryExpandSnippet(TextEditor editor)
    {
        if (editor == null || editor.Document == null) return false;

        if (DataContext is not MainViewModel vm) return false;

        int caretOffset = editor.CaretOffset;
        // At offset 0 there is no text before the caret that could form a trigger.
        if (caretOffset <= 0) return false;

        var line = editor.Document.GetLineByOffset(caretOffset);
        string codeBeforeCaret = editor.Document.GetText(line.Offset, caretOffset - line.Offset);
        string currentLineText = editor.Document.GetText(line.Offset, line.Length);

        // The pattern can match an empty string, so it always succeeds; a line without leading
        // whitespace gives an empty indent.
        var indentMatch = IndentRegex.Match(currentLineText);
        string indent = indentMatch.Success ? indentMatch.Value : string.Empty;

        // If the text before the caret does not end in an identifier, for example after a space,
        // the method returns false and Tab keeps its normal behaviour.
        var match = WordAtEndRegex.Match(codeBeforeCaret);
        if (!match.Success) return false;

        string trigger = match.Groups[1].Value;
        int triggerLength = trigger.Length;
        int triggerStartOffset = caretOffset - triggerLength;

        if (vm.SnippetService.TryExpandSnippet(trigger, indent, out string snippetText, out int caretOffsetDelta))
        {
            // Grouping the replace between BeginUpdate and EndUpdate lets one undo revert the
            // whole expansion, and the finally block ends the group even if the replace throws.
            editor.Document.BeginUpdate();
            try
            {
                editor.Document.Replace(triggerStartOffset, triggerLength, snippetText);
                editor.CaretOffset = triggerStartOffset + caretOffsetDelta;
            }
            finally
            {
                editor.Document.EndUpdate();
            }

            vm.StatusMessage = $"⚡ Snippet '{trigger}' expandido con éxito";
            return true;
        }

        return false;
    }

    // ── Context Menu Handlers ────────────────────────────────────────────────

    public async Task ExecuteGoToDefinitionAsync()
    {
        if (_activeEditor?.DataContext is DocumentViewModel doc &&
            DataContext is MainViewModel vm)
        {
            int offset = _activeEditor.CaretOffset;
            string word = GetWordAtOffset(_activeEditor.Document, offset);
            if (!string.IsNullOrEmpty(word))
            {
                await HandleGoToDefinitionAsync(vm, _activeEditor, word, doc);
            }
        }
    }

    private void MenuCut_Click(object sender, RoutedEventArgs e)
    {
        // The open menu holds the focus, and the editor acts only while focused.
        _activeEditor?.TextArea.Focus();
        _activeEditor?.Cut();
    }

    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        // Focus is moved back to the editor before copying, as for cut.
        _activeEditor?.TextArea.Focus();
        _activeEditor?.Copy();
    }

    private void MenuPaste_Click(object sender, RoutedEventArgs e)
    {
        _activeEditor?.TextArea.Focus();
        _activeEditor?.Paste();
    }

    private void MenuSelectAll_Click(object sender, RoutedEventArgs e)
    {
        _activeEditor?.TextArea.Focus();
        _activeEditor?.SelectAll();
    }
}
