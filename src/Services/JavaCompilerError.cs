namespace DorvoVo.Services;

/// <summary>
/// One javac error line: the file as javac printed it, its 1-based line and the message.
/// </summary>
public class JavaCompilerError
{
    public string FilePath { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public string Message { get; set; } = string.Empty;
}
