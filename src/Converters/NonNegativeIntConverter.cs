/*
 * Converts between an int source and its invariant-culture text, showing "0" for any non-int value
 * and writing 0 back when the trimmed input is blank.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace BrireLor.Converters;

public class NonNegativeIntConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        [System.Diagnostics.CodeAnalysis.NotNull] CultureInfo culture)
    {
        if (value is not int number)
        {
            return "0";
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
            return 0;
        }

        // Negative numbers, fractions and text outside the int range, such as "3000000000", all
        // land here and leave the source value unchanged.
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
