using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace FileBunker;

public static class Konverter
{
    // Wahr macht den Text halbfett, sonst bleibt er normal.
    public static readonly IValueConverter FettWennWahr = new FuncValueConverter<bool, FontWeight>(b =>
        b ? FontWeight.SemiBold : FontWeight.Normal);
}
