/*
 * Converts between a decimal source and its text form, showing at most two fraction digits and
 * turning user input back into a non-negative decimal through a chain of parse attempts that
 * accepts either comma or point as the decimal separator.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace BrireLor.Converters;

public class NonNegativeDecimalConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        [System.Diagnostics.CodeAnalysis.NotNull] CultureInfo culture)
    {
        if (value is not decimal number)
        {
            return "0";
        }

        // Uses the current culture rather than the culture argument; 2.5m shows as "2.5" and 3m as
        // "3".
        return number.ToString("0.##", CultureInfo.CurrentCulture);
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
            return 0m;
        }

        // Rejecting group separators here means that in a point-decimal culture "1,5" fails rather
        // than reading as 15, and the next attempt reads it as 1.5.
        if (decimal.TryParse(
                text,
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out var localizedNumber)
            && localizedNumber >= 0)
        {
            return localizedNumber;
        }

        if (decimal.TryParse(
                text.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var invariantNumber)
            && invariantNumber >= 0)
        {
            return invariantNumber;
        }

        // Group separators are allowed only here, so "1 500" still reads as 1500 in a culture
        // that groups with spaces.
        if (decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var groupedNumber)
            && groupedNumber >= 0)
        {
            return groupedNumber;
        }

        // Negative or unparsable text leaves the bound source value unchanged.
        return Binding.DoNothing;
    }
}
