/*
 * Turns javac and JVM output lines into shorter messages with Spanish advice. ParseCompilerError
 * pulls the file, line and message out of a javac error line. FormatErrorOutput shortens such a
 * line to the file name and line number. It then looks up a suggestion from the first matching
 * fragment of the table, tested against the compiler message or against a JVM "Exception in
 * thread" line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorvoVo.Services;

public class JavaDiagnosticService : IJavaDiagnosticService
{
    /// <summary>
    /// The lazy file group stops at the first ".java:" that is followed by digits, so a path with
    /// colons, such as one with a drive prefix, stays whole. Only lines with the literal ": error:
    /// " match, so warnings and notes are not parsed.
    /// </summary>
    private static readonly Regex CompilerErrorRegex = new(@"^(?<file>.+?\.java):(?<line>\d+): error: (?<message>.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Message fragments of javac and of the JVM's uncaught exceptions, each with its advice.
    /// </summary>
    private static readonly (string Fragment, string Suggestion)[] Suggestions =
    {
        ("cannot find symbol", "Revisa que la variable, el método o la clase estén declarados y bien escritos (mayúsculas incluidas), y que tengas el import necesario."),
        ("';' expected", "Falta un punto y coma (;) al final de la instrucción."),
        ("')' expected", "Falta cerrar un paréntesis."),
        ("reached end of file while parsing", "Falta cerrar una llave '}' antes del final del archivo."),
        ("incompatible types", "El tipo del valor no coincide con el de la variable: revisa la conversión."),
        ("missing return statement", "El método debe devolver un valor en todos sus caminos (return)."),
        ("might not have been initialized", "Asigna un valor inicial a la variable antes de usarla."),
        ("should be declared in a file named", "Una clase pública debe estar en un archivo con su mismo nombre."),
        ("unreachable statement", "Hay código después de un return, break o continue que nunca se ejecuta."),
        ("is already defined", "Ese nombre ya está declarado en el mismo ámbito: usa otro."),
        ("ArithmeticException", "División entre cero: comprueba el divisor antes de dividir."),
        ("NullPointerException", "Se usó un objeto nulo: inicialízalo antes de llamar a sus métodos."),
        ("ArrayIndexOutOfBoundsException", "El índice está fuera del arreglo: los índices van de 0 a length - 1."),
        ("StringIndexOutOfBoundsException", "La posición está fuera de la cadena: revisa length()."),
        ("NumberFormatException", "El texto no es un número válido para convertir."),
        ("InputMismatchException", "La entrada no tiene el tipo que el Scanner esperaba."),
        ("ClassCastException", "El objeto no es del tipo al que se intenta convertir.")
    };

    public JavaCompilerError? ParseCompilerError(string line)
    {
        if (string.IsNullOrEmpty(line)) return null;
        var match = CompilerErrorRegex.Match(line);
        if (!match.Success) return null;
        return new JavaCompilerError
        {
            FilePath = match.Groups["file"].Value,
            LineNumber = int.Parse(match.Groups["line"].Value),
            Message = match.Groups["message"].Value.Trim()
        };
    }

    public string FormatErrorOutput(string line, bool isCompilerMode)
    {
        if (string.IsNullOrEmpty(line)) return line;
        var error = ParseCompilerError(line);
        string text = error != null
            ? $"{Path.GetFileName(error.FilePath)} (Línea {error.LineNumber}): {error.Message}"
            : line;
        // Compiler errors get their advice from the message, and the JVM's report from the
        // "Exception in thread" line; the stack lines under it stay as they are.
        string subject = error?.Message ?? (line.StartsWith("Exception in thread", StringComparison.Ordinal) ? line : string.Empty);
        // When nothing matches, FirstOrDefault on the tuple array gives a default tuple whose
        // Suggestion is null. Table order decides ties, so the earlier fragment wins. An empty
        // subject, as for ordinary output and stack lines, matches no fragment.
        var suggestion = Suggestions.FirstOrDefault(s => subject.Contains(s.Fragment, StringComparison.Ordinal)).Suggestion;
        // For example, "src/A.java:12: error: ';' expected" becomes "A.java (Línea 12): ';'
        // expected", followed by an indented second line with the semicolon suggestion.
        return suggestion != null ? $"{text}\n   💡 Sugerencia: {suggestion}" : text;
    }
}
