/*
 * Converts between an optional int source and its invariant-culture text, where a null or non-int
 * value shows as empty text.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace BrireLor.Converters;

public class NullableNonNegativeIntConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        [System.Diagnostics.CodeAnalysis.NotNull] CultureInfo culture)
    {
        if (value is not int number)
        {
            return string.Empty;
        }

        return number.ToString(CultureInfo.InvariantCulture);
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        [System.Diagnostics.CodeAnalysis.NotNull] CultureInfo culture)
    {
        var text = value?.ToString()?.Trim();

        if (string.IsNullOrEmpty(text))
        {
            // Clearing the field writes null back, not zero.
            return null;
        }

        // Negative numbers, fractions and out-of-range text such as "3000000000" leave the source
        // value unchanged instead of writing a value back.
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var result)
            || result < 0)
        {
            return Binding.DoNothing;
        }

        return result;
    }
}
