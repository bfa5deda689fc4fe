using System.Globalization;

namespace BrireLor;

/// <summary>
/// Colours a registry row's dot by FileCount: green when files are uploaded, red when there are none.
/// </summary>
public class DocumentRegistryFilePresenceConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Color.FromArgb(value is int count && count > 0 ? "#53AA72" : "#DF6868");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
