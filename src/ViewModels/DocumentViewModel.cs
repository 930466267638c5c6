using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorvoVo.ViewModels;

/// <summary>
/// Representa un documento abierto en el IDE
/// </summary>
public partial class DocumentViewModel : ViewModelBase
{
    private readonly Services.ICodeFormatterService _formatterService;

    public DocumentViewModel(Services.ICodeFormatterService? formatterService = null)
    {
        // Without an injected formatter, a new CodeFormatterService is created for this document.
        _formatterService = formatterService ?? new Services.CodeFormatterService();
        // Every edit, including undo, redo and FormatDocument's replace, clears the compiled state
        // and errors. The errors are stored by line number and edits can shift lines.
        Document.TextChanged += (s, e) =>
        {
            IsDirty = true;
            IsCompiled = false;
            ClearErrors();
        };
    }
    /// <summary>
    /// Documento de AvaloniaEdit
    /// </summary>
    [ObservableProperty]
    private TextDocument _document = new TextDocument();

    /// <summary>
    /// Identificador estable del documento para recuperación después de una caída.
    /// </summary>
    public string RecoveryId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Ruta completa del archivo (null si es "Sin título")
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileName))]
    private string? _filePath;

    /// <summary>
    /// Nombre del archivo (extraído de FilePath o "Sin título")
    /// </summary>
    public string FileName => !string.IsNullOrEmpty(FilePath) 
        ? Path.GetFileName(FilePath) 
        : "Sin título";

    /// <summary>
    /// Indica si el documento tiene cambios sin guardar
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// Indica si el código fue compilado exitosamente
    /// </summary>
    [ObservableProperty]
    private bool _isCompiled;

    /// <summary>
    /// Línea actual del cursor
    /// </summary>
    [ObservableProperty]
    private int _currentLine = 1;

    /// <summary>
    /// Columna actual del cursor
    /// </summary>
    [ObservableProperty]
    private int _currentColumn = 1;

    /// <summary>
    /// Posición del cursor en el documento (offset desde el inicio)
    /// </summary>
    [ObservableProperty]
    private int _caretOffset;

    /// <summary>
    /// Offset vertical del scroll del editor (para preservarlo entre vistas)
    /// </summary>
    [ObservableProperty]
    private double _verticalOffset;

    /// <summary>
    /// Offset horizontal del scroll del editor (para preservarlo entre vistas)
    /// </summary>
    [ObservableProperty]
    private double _horizontalOffset;

    /// <summary>
    /// Evento que se dispara cuando cambian los bookmarks
    /// </summary>
    public event Action? BookmarksChanged;

    /// <summary>
    /// Líneas donde hay bookmarks (números de línea 1-based)
    /// </summary>
    public IReadOnlyCollection<int> Bookmarks => _bookmarks;

    /// <summary>
    /// Verifica si una línea tiene bookmark
    /// </summary>
    public bool HasBookmark(int lineNumber) => _bookmarks.Contains(lineNumber);

    /// <summary>
    /// Alterna bookmark en una línea específica (toggle)
    /// </summary>
    /// <returns>True si se añadió, False si se eliminó</returns>
    public bool ToggleBookmark(int lineNumber)
    {
        // A non-positive line returns false with no change, the same value a removal returns.
        if (lineNumber <= 0) return false;

        bool added;
        if (_bookmarks.Contains(lineNumber))
        {
            _bookmarks.Remove(lineNumber);
            added = false;
        }
        else
        {
            _bookmarks.Add(lineNumber);
            added = true;
        }

        // BookmarksCount is computed, so it has to be raised by hand after each change.
        BookmarksChanged?.Invoke();
        OnPropertyChanged(nameof(BookmarksCount));
        
        return added;
    }

    /// <summary>
    /// Número de bookmarks actuales
    /// </summary>
    public int BookmarksCount => _bookmarks.Count;

    /// <summary>
    /// Obtiene el siguiente bookmark después de la línea actual (circular)
    /// </summary>
    /// <returns>Número de línea del siguiente bookmark, o null si no hay</returns>
    public int? GetNextBookmark(int currentLine)
    {
        if (_bookmarks.Count == 0) return null;

        var sortedBookmarks = _bookmarks.OrderBy(b => b).ToList();
        
        // Buscar el primer bookmark después de la línea actual
        var next = sortedBookmarks.FirstOrDefault(b => b > currentLine);
        
        // Si no hay ninguno después, volver al primero (circular)
        return next > 0 ? next : sortedBookmarks[0];
    }

    /// <summary>
    /// Obtiene el bookmark anterior a la línea actual (circular)
    /// </summary>
    /// <returns>Número de línea del bookmark anterior, o null si no hay</returns>
    public int? GetPreviousBookmark(int currentLine)
    {
        if (_bookmarks.Count == 0) return null;

        var sortedBookmarks = _bookmarks.OrderByDescending(b => b).ToList();
        
        // Buscar el primer bookmark antes de la línea actual
        var previous = sortedBookmarks.FirstOrDefault(b => b < currentLine);
        
        // Si no hay ninguno antes, ir al último (circular)
        return previous > 0 ? previous : sortedBookmarks[0];
    }

    /// <summary>
    /// Elimina todos los bookmarks del documento
    /// </summary>
    public void ClearBookmarks()
    {
        // Clearing an empty set raises no event and no property change.
        if (_bookmarks.Count > 0)
        {
            _bookmarks.Clear();
            BookmarksChanged?.Invoke();
            OnPropertyChanged(nameof(BookmarksCount));
        }
    }

    private readonly HashSet<int> _bookmarks = new();

    /// <summary>
    /// Evento que se dispara cuando cambian los errores
    /// </summary>
    public event Action? ErrorsChanged;

    private readonly HashSet<int> _errorLines = new();
    /// <summary>
    /// Its keys are always the same set as _errorLines, because both are added and cleared
    /// together.
    /// </summary>
    private readonly Dictionary<int, string> _errorMessages = new();

    /// <summary>
    /// Líneas con errores (números de línea 1-based)
    /// </summary>
    public IReadOnlyCollection<int> ErrorLines => _errorLines;

    /// <summary>
    /// Verifica si una línea tiene error
    /// </summary>
    public bool HasError(int lineNumber) => _errorLines.Contains(lineNumber);

    /// <summary>
    /// Obtiene el mensaje de error de una línea específica
    /// </summary>
    public string? GetErrorMessage(int lineNumber)
    {
        return _errorMessages.TryGetValue(lineNumber, out var msg) ? msg : null;
    }

    /// <summary>
    /// Añade un error en una línea específica
    /// </summary>
    public void AddError(int lineNumber, string message)
    {
        // Non-positive lines are dropped without notification.
        if (lineNumber <= 0) return;
        
        _errorLines.Add(lineNumber);
        // The indexer overwrites, so each line keeps only its last message. ErrorsCount counts
        // lines, not messages.
        _errorMessages[lineNumber] = message;
        
        ErrorsChanged?.Invoke();
        OnPropertyChanged(nameof(ErrorsCount));
        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Elimina todos los errores del documento
    /// </summary>
    public void ClearErrors()
    {
        // ClearErrors runs on every text change, so this check keeps ordinary typing from raising
        // ErrorsChanged when there are no errors.
        if (_errorLines.Count > 0)
        {
            _errorLines.Clear();
            _errorMessages.Clear();
            
            ErrorsChanged?.Invoke();
            OnPropertyChanged(nameof(ErrorsCount));
            OnPropertyChanged(nameof(HasErrors));
        }
    }

    /// <summary>
    /// Número de errores actuales
    /// </summary>
    public int ErrorsCount => _errorLines.Count;

    /// <summary>
    /// Indica si el documento tiene errores
    /// </summary>
    public bool HasErrors => _errorLines.Count > 0;

    // ========================================
    // Comandos de edición (delegan al Document)
    // ========================================

    [RelayCommand]
    private void Undo()
    {
        // When the stack is empty the command does nothing instead of calling Undo.
        if (Document.UndoStack.CanUndo)
        {
            Document.UndoStack.Undo();
        }
    }

    [RelayCommand]
    private void Redo()
    {
        if (Document.UndoStack.CanRedo)
        {
            Document.UndoStack.Redo();
        }
    }

    // ========================================
    // Comandos de formateo
    // ========================================

    /// <summary>
    /// Indenta automáticamente el código del documento.
    ///
    /// Funcionamiento:
    /// 1. Obtiene el texto completo del documento
    /// 2. Lo formatea con una indentación de cuatro espacios
    /// 3. Reemplaza el texto en el documento usando BeginUpdate/Replace/EndUpdate
    /// </summary>
    [RelayCommand]
    public void FormatDocument()
    {
        // An empty document returns before the formatter is called.
        if (Document == null || Document.TextLength == 0)
        {
            return;
        }

        string originalText = Document.Text;
        string indentedText = _formatterService.FormatCode(originalText, "    ");

        // When the text is unchanged, nothing is edited, so no undo step is recorded and IsDirty,
        // IsCompiled and the errors stay as they are.
        if (indentedText != originalText)
        {
            // The finally block keeps BeginUpdate and EndUpdate paired even if Replace throws.
            Document.BeginUpdate();
            try
            {
                Document.Replace(0, Document.TextLength, indentedText);
            }
            finally
            {
                Document.EndUpdate();
            }
        }
    }
}
