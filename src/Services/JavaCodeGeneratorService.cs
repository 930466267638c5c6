/*
 * Generates Java source text for a single class: it finds instance fields with regular
 * expressions, then inserts missing getters and setters, a toString method, a no-argument
 * constructor or a constructor over chosen fields. Each public Generate method returns a new
 * string with the generated block spliced in at one index, or the input unchanged when nothing
 * applies; an out value reports what was added. All of them locate the class through the first
 * "class Name" match and find its body with brace counting. Insertion points are chosen per member
 * kind, so getters land before an existing toString and constructors after the last constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorvoVo.Services;

public class JavaCodeGeneratorService : IJavaCodeGeneratorService
{
    /// <summary>
    /// Returns non-static fields declared at brace depth one, in source order, and records whether
    /// accessors for each already appear somewhere in the text. Empty or whitespace input gives an
    /// empty list.
    /// </summary>
    public List<JavaFieldInfo> AnalyzeClassFields(string code)
    {
        var fields = new List<JavaFieldInfo>();
        if (string.IsNullOrWhiteSpace(code))
        {
            return fields;
        }

        var matches = FieldRegex.Matches(code);
        foreach (Match match in matches)
        {
            var modifiers = match.Groups["modifiers"].Value;
            // A substring test on the captured modifier prefix, so "private static final" is
            // skipped as well.
            if (modifiers.Contains("static"))
            {
                continue;
            }

            // A match at a deeper brace level is a local variable inside a method or initializer,
            // not a field.
            if (!IsInClassBody(code, match.Index))
            {
                continue;
            }

            var type = match.Groups["type"].Value.Trim();
            var name = match.Groups["name"].Value.Trim();

            // Rejects lines where a statement keyword was captured as the type, such as "return
            // x;" or "import a.b;".
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type) || type == "return" || type == "package" || type == "import")
            {
                continue;
            }

            // Upper-cases only the first character, so "count" becomes "Count" and "url" becomes
            // "Url"; the name is known to be non-empty here.
            string GetPropertyName(string n)
            {
                return char.ToUpperInvariant(n[0]) + n[1..];
            }

            var propertyName = GetPropertyName(name);
            // For a boolean field "active", either isActive() or getActive() counts as an existing
            // getter; other types need getX() with empty parentheses.
            var getterPattern = string.Equals(type, "boolean", StringComparison.OrdinalIgnoreCase)
                ? $@"\b(?:is|get){propertyName}\s*\(\s*\)"
                : $@"\bget{propertyName}\s*\(\s*\)";
            var hasGetter = Regex.IsMatch(code, getterPattern);
            // A setter counts as present on "setX(" with any parameters.
            var setterPattern = $@"\bset{propertyName}\s*\(";
            var hasSetter = Regex.IsMatch(code, setterPattern);

            fields.Add(new JavaFieldInfo
            {
                Type = type,
                Name = name,
                HasGetter = hasGetter,
                // A final field takes no setter, so it counts as having one.
                HasSetter = hasSetter || modifiers.Contains("final")
            });
        }

        return fields;
    }

    /// <summary>
    /// Adds whichever accessors each field lacks; generatedCount is the number of methods written,
    /// so a field missing both adds two.
    /// </summary>
    public string GenerateGettersAndSetters(string code, out int generatedCount)
    {
        generatedCount = 0;
        if (string.IsNullOrWhiteSpace(code))
        {
            return code;
        }

        // Fields with both accessors, including final fields that have a getter, drop out here; if
        // none are left the code is returned untouched.
        var fields = AnalyzeClassFields(code)
            .Where(f => !f.HasGetter || !f.HasSetter)
            .ToList();

        if (fields.Count == 0)
        {
            return code;
        }

        var classMatch = ClassNameRegex.Match(code);
        var className = classMatch.Success ? classMatch.Groups[1].Value : "Object";

        // Lands at the start of the toString line when one exists, otherwise just before the class
        // closing brace.
        var insertionIdx = FindGetterSetterInsertionIndex(code, className);
        if (insertionIdx < 0)
        {
            return code;
        }

        var builder = new StringBuilder();
        builder.AppendLine();
        // Fields are emitted in declaration order, each getter before its setter, with a blank
        // line after every method.
        foreach (var field in fields)
        {
            var capitalized = char.ToUpperInvariant(field.Name[0]) + field.Name[1..];
            var isBoolean = string.Equals(field.Type, "boolean", StringComparison.OrdinalIgnoreCase);
            
            if (!field.HasGetter)
            {
                // Boolean getters use the "is" prefix, matching the pattern that
                // AnalyzeClassFields accepts.
                var getterPrefix = isBoolean ? "is" : "get";
                builder.AppendLine($"    public {field.Type} {getterPrefix}{capitalized}() {{");
                builder.AppendLine($"        return {field.Name};");
                builder.AppendLine("    }");
                builder.AppendLine();
                generatedCount++;
            }
            
            if (!field.HasSetter)
            {
                builder.AppendLine($"    public void set{capitalized}({field.Type} {field.Name}) {{");
                builder.AppendLine($"        this.{field.Name} = {field.Name};");
                builder.AppendLine("    }");
                builder.AppendLine();
                generatedCount++;
            }
        }

        var insertedText = builder.ToString();
        return code.Insert(insertionIdx, insertedText);
    }

    /// <summary>
    /// Writes a toString listing every instance field and sets generated to true only when text was
    /// inserted.
    /// </summary>
    public string GenerateToString(string code, out bool generated)
    {
        generated = false;
        if (string.IsNullOrWhiteSpace(code))
        {
            return code;
        }

        // Any public toString() anywhere in the text blocks generation.
        if (ToStringRegex.IsMatch(code))
        {
            return code;
        }

        // The method goes just before the class closing brace; -1 means no class body was found.
        var insertionIdx = FindToStringInsertionIndex(code);
        if (insertionIdx < 0)
        {
            return code;
        }

        var classMatch = ClassNameRegex.Match(code);
        var className = classMatch.Success ? classMatch.Groups[1].Value : "Object";

        var fields = AnalyzeClassFields(code);
        var builder = new StringBuilder();
        builder.AppendLine();
        builder.AppendLine("    @Override");
        builder.AppendLine("    public String toString() {");
        // With no fields the result is a constant such as "Person{}".
        if (fields.Count == 0)
        {
            builder.AppendLine($"        return \"{className}{{}}\";");
        }
        else
        {
            // First field
            var first = fields[0];
            // String and char values are wrapped in single quotes. For String name and int age in
            // class Person the emitted expression is "Person{name='" + name + '\'' + ", age=" +
            // age + '}', which prints Person{name='Bob', age=3}.
            if (first.Type.Equals("String", StringComparison.OrdinalIgnoreCase) || 
                first.Type.Equals("char", StringComparison.OrdinalIgnoreCase))
            {
                builder.Append($"        return \"{className}{{{first.Name}='\" + {first.Name} + '\\''");
            }
            else
            {
                builder.Append($"        return \"{className}{{{first.Name}=\" + {first.Name}");
            }

            // Remaining fields
            for (int i = 1; i < fields.Count; i++)
            {
                var f = fields[i];
                var isStringLike = f.Type.Equals("String", StringComparison.OrdinalIgnoreCase) || 
                                   f.Type.Equals("char", StringComparison.OrdinalIgnoreCase);
                // Each further field goes on its own continuation line starting with "+".
                builder.AppendLine();
                if (isStringLike)
                {
                    builder.Append($"                + \", {f.Name}='\" + {f.Name} + '\\''");
                }
                else
                {
                    builder.Append($"                + \", {f.Name}=\" + {f.Name}");
                }
            }

            // Closes the brace inside the printed text with a char literal.
            builder.AppendLine();
            builder.AppendLine("                + '}';");
        }
        builder.AppendLine("    }");
        builder.AppendLine();
        generated = true;

        return code.Insert(insertionIdx, builder.ToString());
    }

    /// <summary>
    /// Inserts "public ClassName() {}" unless a no-argument constructor is already declared.
    /// </summary>
    public string GenerateEmptyConstructor(string code, out bool generated)
    {
        generated = false;
        if (string.IsNullOrWhiteSpace(code))
        {
            return code;
        }

        var classMatch = ClassNameRegex.Match(code);
        if (!classMatch.Success)
        {
            return code;
        }

        var className = classMatch.Groups[1].Value;
        // A constructor with no parameters counts as existing whatever its access, since a second
        // one would not compile. "new X()" is a call, not a declaration.
        var constructorPattern = new Regex($@"(?<!\bnew\s+)\b{Regex.Escape(className)}\s*\(\s*\)", RegexOptions.Compiled);
        if (constructorPattern.IsMatch(code))
        {
            return code;
        }

        // Follows the constructor placement order described on FindConstructorInsertionIndex.
        var insertionIdx = FindConstructorInsertionIndex(code, className);
        if (insertionIdx < 0)
        {
            return code;
        }

        var builder = new StringBuilder();
        builder.AppendLine();
        builder.AppendLine($"    public {className}() {{");
        builder.AppendLine("    }");
        builder.AppendLine();
        generated = true;

        return code.Insert(insertionIdx, builder.ToString());
    }

    /// <summary>
    /// Writes a constructor taking the selected fields as parameters in list order, assigning each
    /// through this.
    /// </summary>
    public string GenerateConstructorWithFields(string code, List<JavaFieldInfo> selectedFields, out bool generated)
    {
        generated = false;
        if (string.IsNullOrWhiteSpace(code))
        {
            return code;
        }

        var classMatch = ClassNameRegex.Match(code);
        if (!classMatch.Success)
        {
            return code;
        }

        var className = classMatch.Groups[1].Value;
        if (selectedFields == null || selectedFields.Count == 0)
        {
            // A null or empty selection falls back to the no-argument constructor, which also sets
            // generated.
            return GenerateEmptyConstructor(code, out generated);
        }

        // For String name and int age this yields "String name, int age", used only when the
        // constructor is written.
        var parametersList = string.Join(", ", selectedFields.Select(f => $"{f.Type} {f.Name}"));
        // Detects an existing constructor, of any access, whose parameter types match the selection
        // in the same order, under any names, since Java tells constructors apart by types alone.
        // Whitespace between them may vary.
        var constructorPatternStr = $@"\b{Regex.Escape(className)}\s*\(\s*" + string.Join(@"\s*,\s*", selectedFields.Select(f => Regex.Escape(f.Type) + @"\s+[A-Za-z0-9_]+")) + @"\s*\)";
        var constructorPattern = new Regex(constructorPatternStr, RegexOptions.Compiled);
        
        // With the same selection, an existing Person(String n, int a) matches and nothing is
        // added.
        if (constructorPattern.IsMatch(code))
        {
            return code;
        }

        var insertionIdx = FindConstructorInsertionIndex(code, className);
        if (insertionIdx < 0)
        {
            return code;
        }

        var builder = new StringBuilder();
        builder.AppendLine();
        builder.AppendLine($"    public {className}({parametersList}) {{");
        foreach (var field in selectedFields)
        {
            builder.AppendLine($"        this.{field.Name} = {field.Name};");
        }
        builder.AppendLine("    }");
        builder.AppendLine();
        generated = true;

        return code.Insert(insertionIdx, builder.ToString());
    }

    /// <summary>
    /// Chooses where a new constructor goes: after the last existing constructor, else at the line
    /// of the first method, else on the line after the last field, else before the class closing
    /// brace. Without a closing brace it returns the end of the text.
    /// </summary>
    private static int FindConstructorInsertionIndex(string code, string className)
    {
        var classClosingBraceIdx = FindClassClosingBraceIndex(code);
        if (classClosingBraceIdx < 0)
        {
            return code.Length;
        }

        var classMatch = ClassNameRegex.Match(code);
        if (!classMatch.Success)
        {
            return classClosingBraceIdx;
        }

        var classOpenBrace = code.IndexOf('{', classMatch.Index);
        if (classOpenBrace < 0)
        {
            return classClosingBraceIdx;
        }

        // Needs whitespace before the class name and a "{" after the parameter list, so "new
        // Person()" calls followed by other text do not count as declarations.
        var constructorPattern = new Regex($@"\b(?:public|protected|private)?\s+{Regex.Escape(className)}\s*\([^)]*\)\s*\{{", RegexOptions.Compiled);
        var constructorMatches = constructorPattern.Matches(code);
        if (constructorMatches.Count > 0)
        {
            // The closing brace of the last declared constructor is found by matching braces from
            // its opening brace, and insertion starts on the following line.
            var lastConstructorMatch = constructorMatches[^1];
            var constructorOpenBrace = code.IndexOf('{', lastConstructorMatch.Index);
            var constructorClosingBrace = FindMatchingBrace(code, constructorOpenBrace);
            if (constructorClosingBrace > 0)
            {
                var nextLine = code.IndexOf('\n', constructorClosingBrace);
                if (nextLine < 0)
                {
                    return constructorClosingBrace + 1;
                }
                return nextLine + 1;
            }
        }

        // An index of zero is treated like "not found" here and in the following check.
        var firstMethodIdx = FindFirstMethodOrToStringIndex(code, classOpenBrace, classClosingBraceIdx);
        if (firstMethodIdx > 0)
        {
            return firstMethodIdx;
        }

        var lastFieldEndIdx = FindLastFieldEndIndex(code, classOpenBrace, classClosingBraceIdx);
        if (lastFieldEndIdx > 0)
        {
            return lastFieldEndIdx;
        }

        return classClosingBraceIdx;
    }

    /// <summary>
    /// Getters and setters go just above an existing toString so it stays last, otherwise before
    /// the class closing brace.
    /// </summary>
    private static int FindGetterSetterInsertionIndex(string code, string className)
    {
        var classClosingBraceIdx = FindClassClosingBraceIndex(code);
        if (classClosingBraceIdx < 0)
        {
            return code.Length;
        }

        var classMatch = ClassNameRegex.Match(code);
        if (!classMatch.Success)
        {
            return classClosingBraceIdx;
        }

        var classOpenBrace = code.IndexOf('{', classMatch.Index);
        if (classOpenBrace < 0)
        {
            return classClosingBraceIdx;
        }

        var toStringStartIdx = FindToStringStartIndex(code, classOpenBrace, classClosingBraceIdx);
        if (toStringStartIdx > 0)
        {
            return toStringStartIdx;
        }

        return classClosingBraceIdx;
    }

    private static int FindToStringInsertionIndex(string code)
    {
        return FindClassClosingBraceIndex(code);
    }

    /// <summary>
    /// Counts braces from the given opening brace and returns where the count returns to zero, or
    /// -1 when it never does or the index is out of range.
    /// </summary>
    private static int FindMatchingBrace(string code, int openBraceIndex)
    {
        if (openBraceIndex < 0 || openBraceIndex >= code.Length)
        {
            return -1;
        }

        int count = 0;
        for (int i = openBraceIndex; i < code.Length; i++)
        {
            if (code[i] == '{')
            {
                count++;
            }
            else if (code[i] == '}')
            {
                count--;
                if (count == 0)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Searches only between the class opening and closing braces and returns an absolute index at
    /// the start of a line, or -1.
    /// </summary>
    private static int FindToStringStartIndex(string code, int startIdx, int endIdx)
    {
        if (startIdx < 0 || endIdx <= startIdx || endIdx > code.Length)
        {
            return -1;
        }

        // The optional prefix lets the match start before an @Override annotation, possibly on
        // whitespace from earlier lines.
        var pattern = new Regex(@"(?:\s*@Override\s+)?public\s+String\s+toString\s*\(\s*\)", RegexOptions.Compiled);
        var classBody = code.Substring(startIdx, endIdx - startIdx);
        var match = pattern.Match(classBody);
        if (match.Success)
        {
            int absoluteMatchIdx = startIdx + match.Index;
            // Steps back to the newline at or before the match start, so inserted text lands at a
            // line start rather than mid-line.
            int lastLineNewline = code.LastIndexOf('\n', absoluteMatchIdx);
            if (lastLineNewline < 0)
            {
                return absoluteMatchIdx;
            }
            return lastLineNewline + 1;
        }
        return -1;
    }

    /// <summary>
    /// Finds the first method declaration in the class range and returns the start of its line, or
    /// -1.
    /// </summary>
    private static int FindFirstMethodOrToStringIndex(string code, int startIdx, int endIdx)
    {
        if (startIdx < 0 || endIdx <= startIdx || endIdx > code.Length)
        {
            return -1;
        }

        // Requires an access modifier, one or more type tokens, a name, a parameter list and "{";
        // the lookahead stops nested class, interface, enum or record declarations from matching.
        var methodPattern = new Regex(
            @"(?:\s*@\w+\s+)*(?:public|protected|private)\s+(?!class|interface|enum|record)(?:[A-Za-z0-9_<>\[\]]+\s+)+[a-zA-Z0-9_]+\s*\([^)]*\)\s*\{",
            RegexOptions.Compiled);

        var classBody = code.Substring(startIdx, endIdx - startIdx);
        var match = methodPattern.Match(classBody);
        if (match.Success)
        {
            int absoluteMatchIdx = startIdx + match.Index;
            int lastLineNewline = code.LastIndexOf('\n', absoluteMatchIdx);
            if (lastLineNewline < 0)
            {
                return absoluteMatchIdx;
            }
            return lastLineNewline + 1;
        }

        return -1;
    }

    /// <summary>
    /// Returns the start of the line after the field that ends furthest into the class range, or -1
    /// when no field lies there.
    /// </summary>
    private static int FindLastFieldEndIndex(string code, int startIdx, int endIdx)
    {
        var fieldMatches = FieldRegex.Matches(code);
        int maxFieldEnd = -1;
        foreach (Match match in fieldMatches)
        {
            // Applies the same depth-one rule as AnalyzeClassFields, but keeps static fields too.
            if (match.Index >= startIdx && match.Index < endIdx && IsInClassBody(code, match.Index))
            {
                int fieldEnd = match.Index + match.Length;
                if (fieldEnd > maxFieldEnd)
                {
                    maxFieldEnd = fieldEnd;
                }
            }
        }

        if (maxFieldEnd > 0)
        {
            int nextLine = code.IndexOf('\n', maxFieldEnd);
            if (nextLine < 0)
            {
                return maxFieldEnd;
            }
            return nextLine + 1;
        }
        return -1;
    }

    /// <summary>
    /// Walks from the class opening brace and counts braces, skipping line and block comments and
    /// string and char literals, so braces inside them are ignored. Returns the index of the brace
    /// that closes the class.
    /// </summary>
    private static int FindClassClosingBraceIndex(string code)
    {
        var classMatch = ClassNameRegex.Match(code);
        if (!classMatch.Success)
        {
            // With no class keyword the last "}" in the text is used, which is -1 when there is
            // none.
            return code.LastIndexOf('}');
        }

        var classOpenBrace = code.IndexOf('{', classMatch.Index);
        if (classOpenBrace < 0)
        {
            // A class keyword with no following "{" gives -1, which callers read as "nowhere to
            // insert".
            return -1;
        }

        int braceCount = 0;
        bool inString = false;
        bool inChar = false;
        bool inLineComment = false;
        bool inBlockComment = false;

        for (int i = classOpenBrace; i < code.Length; i++)
        {
            char c = code[i];
            char nextC = i + 1 < code.Length ? code[i + 1] : '\0';

            if (inLineComment)
            {
                if (c == '\n')
                {
                    inLineComment = false;
                }
                continue;
            }

            if (inBlockComment)
            {
                if (c == '*' && nextC == '/')
                {
                    inBlockComment = false;
                    i++;
                }
                continue;
            }

            if (inString)
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // literal.
                if (c == '\\')
                {
                    i++;
                }
                else if (c == '"')
                {
                    inString = false;
                }
                continue;
            }

            if (inChar)
            {
                if (c == '\\')
                {
                    i++;
                }
                else if (c == '\'')
                {
                    inChar = false;
                }
                continue;
            }

            // Comment starts are checked before quotes so a quote inside a comment does not open a
            // literal.
            if (c == '/' && nextC == '/')
            {
                inLineComment = true;
                i++;
                continue;
            }

            if (c == '/' && nextC == '*')
            {
                inBlockComment = true;
                i++;
                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '\'')
            {
                inChar = true;
                continue;
            }

            if (c == '{')
            {
                braceCount++;
            }
            else if (c == '}')
            {
                braceCount--;
                if (braceCount == 0)
                {
                    return i;
                }
            }
        }

        // When braces never balance, falls back to the last "}" in the text.
        return code.LastIndexOf('}');
    }

    /// <summary>
    /// Only declarations directly in a class body are fields; a local variable in a method sits a
    /// brace deeper.
    /// </summary>
    private static bool IsInClassBody(string code, int index)
    {
        // Counts every brace before the index with no regard to literals or comments; a depth of
        // exactly one means directly inside the outermost type body.
        var before = code[..index];
        return before.Count(c => c == '{') - before.Count(c => c == '}') == 1;
    }

    /// <summary>
    /// Every generator uses the first match in the text, so only the first class is handled.
    /// </summary>
    private static readonly Regex ClassNameRegex = new Regex(@"\bclass\s+([A-Za-z0-9_]+)", RegexOptions.Compiled);

    /// <summary>
    /// Matches one declaration per line start: optional modifiers, a type that may include
    /// generics, arrays and commas, a name and an optional initializer ending at ";". For "private
    /// final int count = 0;" it captures modifiers "private final ", type "int" and name "count".
    /// </summary>
    private static readonly Regex FieldRegex = new Regex(
        @"^\s*(?<modifiers>(?:(?:private|protected|public|static|final|transient|volatile)\s+)*)(?!(?:class|interface|enum|record|return|void)\b)(?<type>[A-Za-z0-9_<>\[\],\s]+?)\s+(?<name>[A-Za-z0-9_]+)\s*(?:=[^;]+)?\s*;",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Only a public toString() counts as present.
    /// </summary>
    private static readonly Regex ToStringRegex = new Regex(@"\bpublic\s+String\s+toString\s*\(\s*\)", RegexOptions.Compiled);
}
