// Stands in for CommunityToolkit.Maui.Converters.CompareConverter: compares the bound value with ComparingValue.
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Converters;

public class CompareConverter : IValueConverter
{
    public enum OperatorType
    {
        NotEqual,
        Smaller,
        SmallerOrEqual,
        Equal,
        Greater,
        GreaterOrEqual
    }

    public IComparable? ComparingValue { get; set; }

    public OperatorType ComparisonOperator { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IComparable comparable)
        {
            throw new ArgumentException("The value must implement IComparable", nameof(value));
        }

        var result = comparable.CompareTo(ComparingValue ?? throw new InvalidOperationException("ComparingValue is not set"));
        return ComparisonOperator switch
        {
            OperatorType.NotEqual => result != 0,
            OperatorType.Smaller => result < 0,
            OperatorType.SmallerOrEqual => result <= 0,
            OperatorType.Equal => result == 0,
            OperatorType.Greater => result > 0,
            _ => result >= 0
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
