using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorvoVo.Converters;

public static class TabConverters
{
    /// <summary>
    /// Takes [bool, colour if true, colour if false] and gives the brush of the chosen colour.
    /// </summary>
    public static readonly IMultiValueConverter BoolToColor = new FuncMultiValueConverter<object?, IBrush?>(values =>
    {
        var list = values.ToList();
        var colour = list.Count > 2 ? (list[0] is true ? list[1] : list[2]) as string : null;
        return colour != null ? SolidColorBrush.Parse(colour) : null;
    });
}
