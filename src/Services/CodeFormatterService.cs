using System;
using System.Text;

namespace DorvoVo.Services
{
    /// <summary>
    /// Self-written C# auto-indenter for the CodeEditing_Format command.
    /// Algorithm:
    ///   1. Remove existing leading whitespace from each line.
    ///   2. Track brace depth and compute an indent level per line:
    ///        - A closing brace at the start of a line first dedents, so the
    ///          brace aligns with its opening line.
    ///        - A line containing an opening brace indents subsequent lines.
    ///        - Continuation statements following `if`/`for`/`while`/... without
    ///          braces receive one extra indent level until the next statement.
    ///   3. Multi-line comments are preserved; their inner lines indent to the
    ///      surrounding depth.
    ///
    /// The algorithm is intentionally simple: far more sophisticated
    /// formatters are outside the scope of this feature.
    /// </summary>
    public class CodeFormatterService : ICodeFormatterService
    {
        private const string DefaultIndent = "    ";

        public string FormatCode(string sourceCode, string indentation = DefaultIndent)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(sourceCode))
                return sourceCode;

            // If any CRLF appears, every line is rejoined with CRLF. Otherwise LF is used, so lone
            // CR separators also come out as LF.
            string nl = sourceCode.Contains("\r\n") ? "\r\n" : "\n";

            // "\r\n" is listed before "\r" so a CRLF pair splits once and does not leave an extra
            // empty line. A trailing newline yields a final empty element, which the blank-line
            // branch turns back into that newline.
            string[] lines = sourceCode.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            StringBuilder sb = new StringBuilder(sourceCode.Length + 64);

            int depth = 0;            // effective indent level for the next code line
            bool inBlockComment = false;
            int pendingExtraIndent = 0;   // 1 while a control stmt lacks braces

            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string trimmed = raw.Trim();

                // --- Blank lines ---
                if (trimmed.Length == 0)
                {
                    // The separator is written before every line except the first, so the output
                    // has exactly as many separators as the input.
                    if (i > 0) sb.Append(nl);
                    continue;
                }

                // --- Lines inside a multi-line comment ---
                if (inBlockComment)
                {
                    if (i > 0) sb.Append(nl);
                    if (trimmed.StartsWith("*") || trimmed.StartsWith("*/"))
                    {
                        sb.Append(GetIndent(depth, indentation));
                        sb.Append(' ');
                        sb.Append(trimmed);
                    }
                    else
                    {
                        sb.Append(GetIndent(depth, indentation));
                        sb.Append("   ");
                        sb.Append(trimmed);
                    }
                    if (trimmed.Contains("*/"))
                        inBlockComment = false;
                    continue;
                }

                LineAnalysis info = AnalyzeLine(trimmed);

                // Line opens a block comment - treat as code start
                if (info.StartsBlockComment && !info.EndsBlockComment)
                {
                    if (i > 0) sb.Append(nl);
                    // A line that opens a block comment never changes depth or the pending indent,
                    // and any braces on it are ignored.
                    sb.Append(GetIndent(depth + pendingExtraIndent, indentation));
                    sb.Append(trimmed);
                    inBlockComment = true;
                    continue;
                }

                // Compute the indent for this line:
                //   - A closing brace line first dedents so the brace aligns with
                //     its opening line (standard C# style).
                //   - Lines starting with `.` (fluent chain) indent one level
                //     more than a normal statement to convey continuation.
                int lineIndent = depth - info.LeadingCloseBraces;
                // A line with more leading '}' than the current depth is clamped to column zero.
                if (lineIndent < 0) lineIndent = 0;

                // The dedent comes after the brace dedent and before the continuation indent. At
                // depth 3, "case 1:" is written at level 2.
                if (info.IsCaseOrDefault)
                    lineIndent = Math.Max(0, lineIndent - 1);
                if (info.StartsWithDot)
                    lineIndent += 1;
                // Continuation is applied last, so a chained ".Foo()" under a braceless "if" at
                // depth 1 gets level 1 + 1 + 1 = 3.
                lineIndent += pendingExtraIndent;

                if (i > 0) sb.Append(nl);
                sb.Append(GetIndent(lineIndent, indentation));
                sb.Append(trimmed);

                // Update depth for subsequent lines
                int deltaDepth = info.OpenBraces - info.CloseBraces;
                depth += deltaDepth;
                // Stray closing braces cannot drive depth below zero, so later lines never receive
                // a negative level.
                if (depth < 0) depth = 0;

                // Update pending extra indent for the next line.
                // Close-braces release the pending indent,
                // because the enclosing block resumes normal indentation.
                if (info.IsControlStatementWithoutBrace)
                {
                    // The extra indent is a flag, not a counter. Nested braceless headers such as
                    // "if" then "for" add only one level in total.
                    pendingExtraIndent = 1;
                }
                else if (info.EndsWithSemicolon
                         || info.OpenBraces > 0
                         || info.CloseBraces > 0)
                {
                    // Lines without ';' or braces, such as a split expression, keep the pending
                    // indent for the next line.
                    pendingExtraIndent = 0;
                }
            }

            return sb.ToString();
        }

        private static string GetIndent(int level, string indentation)
        {
            // Levels of zero or less yield no indentation.
            if (level <= 0) return string.Empty;
            if (level == 1) return indentation;

            // Capacity is the exact final length, so the builder never grows.
            var sb = new StringBuilder(level * indentation.Length);
            for (int i = 0; i < level; i++)
                sb.Append(indentation);
            return sb.ToString();
        }

        private static LineAnalysis AnalyzeLine(string trimmed)
        {
            LineAnalysis info = new LineAnalysis();
            if (string.IsNullOrEmpty(trimmed))
                return info;

            info.StartsWithDot = trimmed.StartsWith(".");
            info.EndsWithSemicolon = trimmed.EndsWith(";");

            // `case X:` lines align with `switch(...)`, which sit at the enclosing
            // brace level. Dedent one level so `case` is aligned with the switch.
            if (trimmed.StartsWith("case ", StringComparison.Ordinal)
                || trimmed.StartsWith("case\t", StringComparison.Ordinal)
                || trimmed.StartsWith("default:", StringComparison.Ordinal)
                || trimmed.StartsWith("default ", StringComparison.Ordinal))
            {
                info.IsCaseOrDefault = true;
            }

            bool inString = false;
            bool inChar = false;
            bool escaped = false;
            bool inLineComment = false;
            bool inBlockComment = false;
            bool hasCodeBeforeBrace = false;
            int openBraces = 0;

            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // '\0' stands for "no next character" on the last position, so two-character
                // tokens never index past the end.
                char next = (i + 1 < trimmed.Length) ? trimmed[i + 1] : '\0';

                // Whatever character follows a backslash inside a literal is consumed here, so an
                // escaped quote cannot end the literal.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (inString)
                {
                    if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }

                if (inChar)
                {
                    if (c == '\\') escaped = true;
                    else if (c == '\'') inChar = false;
                    continue;
                }

                if (inBlockComment)
                {
                    if (c == '*' && next == '/')
                    {
                        inBlockComment = false;
                        info.EndsBlockComment = true;
                        i++;
                    }
                    continue;
                }

                // Line comment: ignore the rest of the line
                if (c == '/' && next == '/')
                {
                    inLineComment = true;
                    break;
                }
                if (c == '/' && next == '*')
                {
                    inBlockComment = true;
                    info.StartsBlockComment = true;
                    i++;
                    continue;
                }

                // A string or char literal counts as code, so a '}' after it is not treated as
                // leading.
                if (c == '"') { inString = true; hasCodeBeforeBrace = true; continue; }
                if (c == '\'') { inChar = true; hasCodeBeforeBrace = true; continue; }

                if (c == '{') { info.OpenBraces++; openBraces++; hasCodeBeforeBrace = true; }
                else if (c == '}')
                {
                    info.CloseBraces++;
                    // Only braces that come before any code, and before any '{', count as leading.
                    // For "} else {" this gives leading 1, close 1 and open 1. The line is
                    // dedented while depth stays the same.
                    if (!hasCodeBeforeBrace && openBraces == 0)
                        info.LeadingCloseBraces++;
                }
                else if (!char.IsWhiteSpace(c) && c != ')' && c != ';' && c != ',')
                {
                    hasCodeBeforeBrace = true;
                }
            }

            // Detect control-flow statements without a following block:
            //   if (x)      -> continuation expects +1 indent
            //   else        -> same
            if (info.OpenBraces == 0 && !info.EndsWithSemicolon && !inLineComment
                && !info.StartsBlockComment
                && IsControlHeader(trimmed))
            {
                info.IsControlStatementWithoutBrace = true;
            }

            return info;
        }

        private static bool IsControlHeader(string trimmed)
        {
            // Attributes and label braces should never trigger this,
            // so screen out strings that obviously are not statements.
            if (trimmed.StartsWith("@"))
                return false;

            return StartsWithKeyword(trimmed, "if")
                || StartsWithKeyword(trimmed, "else")
                || StartsWithKeyword(trimmed, "for")
                || StartsWithKeyword(trimmed, "while")
                || StartsWithKeyword(trimmed, "do");
        }

        /// <summary>
        /// Verifies the line starts with the given keyword followed by a
        /// non-identifier character (space, paren, brace, bracket or semicolon),
        /// avoiding false positives like <c>iff</c>, <c>forEach</c>, <c>double</c>.
        /// </summary>
        private static bool StartsWithKeyword(string line, string keyword)
        {
            if (!line.StartsWith(keyword, StringComparison.Ordinal))
                return false;

            if (line.Length == keyword.Length)
                return true;

            char next = line[keyword.Length];
            // Succeeds only when the keyword is followed by a character that cannot continue an
            // identifier. "if(" matches, while "iff" and "double" do not.
            return !(char.IsLetterOrDigit(next) || next == '_');
        }

        private sealed class LineAnalysis
        {
            public int OpenBraces { get; set; }
            public int CloseBraces { get; set; }
            public int LeadingCloseBraces { get; set; }
            public bool StartsBlockComment { get; set; }
            public bool EndsBlockComment { get; set; }
            public bool IsCaseOrDefault { get; set; }
            public bool StartsWithDot { get; set; }
            public bool IsControlStatementWithoutBrace { get; set; }
            public bool EndsWithSemicolon { get; set; }
        }
    }
}
