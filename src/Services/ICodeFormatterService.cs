/*
 * Contract for reformatting source text with a given indentation string.
 */
namespace DorvoVo.Services;

public interface ICodeFormatterService
{
    string FormatCode(string sourceCode, string indentation = "    ");
}
