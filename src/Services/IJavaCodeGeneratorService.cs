/*
 * Contract for reading a Java class's fields and returning its code with accessors, toString or
 * constructors added, reporting through out values what was generated.
 */
using System.Collections.Generic;

namespace DorvoVo.Services;

public interface IJavaCodeGeneratorService
{
    List<JavaFieldInfo> AnalyzeClassFields(string code);
    string GenerateGettersAndSetters(string code, out int generatedCount);
    string GenerateToString(string code, out bool generated);
    string GenerateEmptyConstructor(string code, out bool generated);
    string GenerateConstructorWithFields(string code, List<JavaFieldInfo> selectedFields, out bool generated);
}
