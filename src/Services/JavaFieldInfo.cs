namespace DorvoVo.Services;

/// <summary>
/// An instance field of a Java class, with whether its accessors already exist.
/// </summary>
public class JavaFieldInfo
{
    public string Type { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool HasGetter { get; set; }
    public bool HasSetter { get; set; }
}
