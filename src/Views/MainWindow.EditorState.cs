/*
 * Keeps each editor's caret and scroll position stored in its DocumentViewModel and puts them back
 * when the editor is shown again. It also handles editor input for snippets, completion and
 * Ctrl+click go-to-definition. The first text change of an editor wires focus tracking and starts
 * restoration. Caret, pointer-release and scroll events then copy positions into the view model,
 * except while the editor is restoring, detaching or not loaded. RestoreEditorStateWhenReady waits
 * for a laid-out editor and queues ApplyEditorState, which clamps the saved values to the current
 * document. OnEditorDetached clears the editor from the shared per-editor collections.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using AvaloniaEdit.Highlighting;
using DorvoVo.Controls;
using DorvoVo.Models;
using DorvoVo.Services;
using DorvoVo.ViewModels;

namespace DorvoVo.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Editors whose caret, pointer-release, key-up and scroll handlers are attached; the bool
    /// results of Add and Remove on this set keep each handler from being subscribed or
    /// unsubscribed twice.
    /// </summary>
    readonly HashSet<TextEditor> _stateTrackingEditors = new();

    private void OnEditorTextChanged(object? sender, EventArgs e)
    {
        if (sender is not TextEditor editor) return;
        
        // Remove from restoring set now that content has been loaded
        _restoringEditors.Remove(editor);

        // Membership in _initializedEditors limits this setup to the first text change after the
        // editor enters the set; OnEditorDetached removes it again.
        if (!_initializedEditors.Contains(editor))
        {
            _initializedEditors.Add(editor);
            
            // Track which editor has focus for menu actions
            editor.GotFocus += (s, args) => _activeEditor = editor;
            editor.PointerPressed += (s, args) => _activeEditor = editor;
            editor.ContextRequested += (s, args) => _activeEditor = editor;
            
            if (editor.DataContext is DocumentViewModel docVm)
            {
                // Only an editor bound to a DocumentViewModel becomes active here and gets its
                // saved position restored.
                _activeEditor = editor;
                RestoreEditorState(editor, docVm);
            }
        }
    }

    private void CancelEditorStateTracking(TextEditor editor)
    {
        // Remove returns false for an editor that is not tracked, so the unsubscriptions below run
        // at most once per StartEditorStateTracking.
        if (!_stateTrackingEditors.Remove(editor))
        {
            return;
        }

        editor.TextArea.Caret.PositionChanged -= OnEditorCaretPositionChanged;
        editor.PointerReleased -= OnEditorPointerReleased;
        editor.KeyUp -= OnEditorKeyUp;
        editor.TextArea.TextView.ScrollOffsetChanged -= OnEditorScrollOffsetChanged;
    }

    private void StartEditorStateTracking(TextEditor editor)
    {
        // The detaching flag is cleared before the duplicate check, so a reattached editor that is
        // still tracked can capture positions again.
        _detachingEditors.Remove(editor);
        if (!_stateTrackingEditors.Add(editor))
        {
            return;
        }

        editor.TextArea.Caret.PositionChanged += OnEditorCaretPositionChanged;
        editor.PointerReleased += OnEditorPointerReleased;
        editor.KeyUp += OnEditorKeyUp;
        editor.TextArea.TextView.ScrollOffsetChanged += OnEditorScrollOffsetChanged;
    }

    private void CaptureEditorState(TextEditor editor, DocumentViewModel docVm)
    {
        if (_restoringEditors.Contains(editor))
        {
            return;
        }

        if (_detachingEditors.Contains(editor))
        {
            return;
        }

        if (!editor.IsLoaded)
        {
            return;
        }

        var newLine = editor.TextArea.Caret.Line;
        var newColumn = editor.TextArea.Caret.Column;
        var newCaretOffset = editor.CaretOffset;

        if (newLine <= 1 && docVm.CurrentLine > 1 && 
            !editor.IsKeyboardFocusWithin && !editor.TextArea.IsFocused)
        {
            return;
        }

        docVm.CurrentLine = newLine;
        docVm.CurrentColumn = newColumn;
        docVm.CaretOffset = newCaretOffset;
    }

    private void CaptureEditorScroll(TextEditor editor, DocumentViewModel docVm)
    {
        if (_restoringEditors.Contains(editor))
        {
            return;
        }

        if (_detachingEditors.Contains(editor))
        {
            return;
        }

        if (!editor.IsLoaded)
        {
            return;
        }

        var newVerticalScroll = editor.TextArea.TextView.ScrollOffset.Y;
        var newHorizontalScroll = editor.TextArea.TextView.ScrollOffset.X;

        // Same rule for scrolling: a vertical offset of 0 reported while unfocused does not
        // overwrite a saved positive offset.
        if (newVerticalScroll <= 0 && docVm.VerticalOffset > 0 && 
            !editor.IsKeyboardFocusWithin && !editor.TextArea.IsFocused)
        {
            return;
        }

        docVm.HorizontalOffset = newHorizontalScroll;
        docVm.VerticalOffset = newVerticalScroll;
    }

    private void ApplyEditorState(TextEditor editor, DocumentViewModel docVm)
    {
        try
        {
            if (editor.Document is not null && docVm.CurrentLine > 0)
            {
                var lineCount = editor.Document.LineCount;
                var line = Math.Clamp(docVm.CurrentLine, 1, Math.Max(1, lineCount));
                var documentLine = editor.Document.GetLineByNumber(line);
                // Columns are 1-based and may sit one past the last character. On a 10-character
                // line, a stored column 25 becomes 11, the end of the line.
                var column = Math.Clamp(docVm.CurrentColumn, 1, Math.Max(1, documentLine.Length + 1));

                editor.TextArea.Caret.Line = line;
                editor.TextArea.Caret.Column = column;
                // Converts line and column to an absolute offset. Column 11 on a 10-character line
                // gives Offset + 10, which equals EndOffset.
                editor.CaretOffset = Math.Min(documentLine.EndOffset, documentLine.Offset + column - 1);
                // ScrollToLine gives a rough position first; the saved pixel offsets below
                // override it only when they are positive.
                editor.ScrollToLine(line);
                
                if (docVm.VerticalOffset > 0)
                {
                    editor.ScrollToVerticalOffset(docVm.VerticalOffset);
                }
                if (docVm.HorizontalOffset > 0)
                {
                    editor.ScrollToHorizontalOffset(docVm.HorizontalOffset);
                }

                editor.TextArea.Caret.BringCaretToView();
            }
        }
        catch
        {
            // Ignore state restoration errors
        }
        finally
        {
            // Re-enable tracking after restoration completes
            Dispatcher.UIThread.Post(() =>
            {
                // Clearing the restoring flag at Background priority lets caret and scroll events
                // raised by this restoration pass while capture is still suppressed.
                _restoringEditors.Remove(editor);
            }, DispatcherPriority.Background);
        }
    }

    private void RestoreEditorStateWhenReady(TextEditor editor, DocumentViewModel docVm)
    {
        void RestoreNow()
        {
            // The state is applied at Render priority and applied again at Loaded priority, so it
            // is reapplied after work queued at that later priority has run.
            Dispatcher.UIThread.Post(() => ApplyEditorState(editor, docVm), DispatcherPriority.Render);
            Dispatcher.UIThread.Post(() => ApplyEditorState(editor, docVm), DispatcherPriority.Loaded);
        }

        // A zero height means the editor has not been laid out yet, so restoration waits for
        // SizeChanged.
        if (editor.Bounds.Height > 0)
        {
            RestoreNow();
            return;
        }

        EventHandler<SizeChangedEventArgs>? sizeHandler = null;
        // The handler removes itself at the first positive height, so RestoreNow runs once per
        // call.
        sizeHandler = (s, e) =>
        {
            if (e.NewSize.Height > 0)
            {
                editor.SizeChanged -= sizeHandler;
                RestoreNow();
            }
        };

        editor.SizeChanged += sizeHandler;
    }

    private void OnEditorDetached(object? sender, RoutedEventArgs args)
    {
        if (sender is TextEditor editor)
        {
            // Marking the editor as detaching makes the capture methods ignore events raised while
            // it is torn down, so the saved position survives.
            _detachingEditors.Add(editor);
            _initializedEditors.Remove(editor);
            _restoringEditors.Remove(editor);
            _searchPanels.Remove(editor);
            _bookmarkMargins.Remove(editor);
            if (_activeEditor == editor)
            {
                _activeEditor = null;
            }
        }
    }

    private void OnEditorKeyUp(object? sender, KeyEventArgs args)
    {
        if (sender is TextEditor editor)
        {
            // Trigger snippet expansion on Tab key
            if (args.Key == Key.Tab && args.KeyModifiers == KeyModifiers.None)
            {
                // Tab is marked handled only when a snippet was actually expanded.
                if (TryExpandSnippet(editor))
                {
                    args.Handled = true;
                }
            }
            // Trigger completion manually with Ctrl+Space
            else if (args.Key == Key.Space && args.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                ShowCompletionWindow(editor);
                args.Handled = true;
            }
        }
    }

    private void OnEditorTextInput(object? sender, TextInputEventArgs args)
    {
        if (sender is not TextEditor editor) return;

        // Show completion window when typing '.'
        if (args.Text == ".")
        {
            ShowCompletionWindow(editor);
        }
    }

    private void OnEditorPointerMoved(object? sender, PointerEventArgs args)
    {
        if (sender is not TextEditor editor) return;

        // Check if Control is pressed, in which case show hand cursor when hovering a definable symbol
        if (args.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // GetPositionFromPoint returns null when the pointer is not over text; the I-beam
            // cursor is then kept.
            var pos = editor.GetPositionFromPoint(args.GetPosition(editor));
            if (pos.HasValue)
            {
                var offset = editor.Document.GetOffset(pos.Value.Line, pos.Value.Column);
                var word = GetWordAtOffset(editor.Document, offset);
                if (!string.IsNullOrEmpty(word))
                {
                    editor.Cursor = HandCursor;
                    return;
                }
            }
        }
        // Reached whenever Control is up, no position is found or no word is under the pointer.
        editor.Cursor = IbeamCursor;
    }

    private void OnEditorPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (sender is not TextEditor editor) return;

        _activeEditor = editor;

        // Check if Control is pressed for "Go to Definition" using custom behavior
        if (args.KeyModifiers.HasFlag(KeyModifiers.Control) && args.GetCurrentPoint(editor).Properties.IsLeftButtonPressed)
        {
            var pos = editor.GetPositionFromPoint(args.GetPosition(editor));
            if (pos.HasValue)
            {
                var offset = editor.Document.GetOffset(pos.Value.Line, pos.Value.Column);
                var word = GetWordAtOffset(editor.Document, offset);
                if (!string.IsNullOrEmpty(word))
                {
                    // The click is consumed only when both the window and the editor have the
                    // expected view models; the async lookup is started without being awaited.
                    if (DataContext is MainViewModel vm && editor.DataContext is DocumentViewModel docVm)
                    {
                        args.Handled = true;
                        HandleGoToDefinitionAsync(vm, editor, word, docVm);
                    }
                }
            }
        }
    }

    private void OnEditorCaretPositionChanged(object? sender, EventArgs e)
    {
        // The caret event's sender is the Caret, not the editor, so the owning editor is found by
        // scanning the tracked set. An untracked caret yields null and nothing is captured.
        var editor = _stateTrackingEditors.FirstOrDefault(ed => ed.TextArea.Caret == sender);
        if (editor?.DataContext is DocumentViewModel docVm) CaptureEditorState(editor, docVm);
    }

    private void OnEditorPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is TextEditor editor && editor.DataContext is DocumentViewModel docVm) CaptureEditorState(editor, docVm);
    }

    private void OnEditorScrollOffsetChanged(object? sender, EventArgs e)
    {
        // Same lookup for scroll events, whose sender is the TextView.
        var editor = _stateTrackingEditors.FirstOrDefault(ed => ed.TextArea.TextView == sender);
        if (editor?.DataContext is DocumentViewModel docVm) CaptureEditorScroll(editor, docVm);
    }
}
