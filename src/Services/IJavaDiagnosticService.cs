namespace DorvoVo.Services;

public interface IJavaDiagnosticService
{
    /// <summary>
    /// Reads a javac line of the form <c>File.java:N: error: message</c>; null for any other line.
    /// </summary>
    JavaCompilerError? ParseCompilerError(string line);

    /// <summary>
    /// Rewrites compiler error lines as <c>File.java (Línea N): message</c> and adds a suggestion
    /// for the common compiler and runtime errors; other lines come back unchanged.
    /// </summary>
    string FormatErrorOutput(string line, bool isCompilerMode);
}
