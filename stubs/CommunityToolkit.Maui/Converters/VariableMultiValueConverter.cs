// Stands in for CommunityToolkit.Maui.Converters.VariableMultiValueConverter: whether none, all or any of the bound
// bool values are true (false when a value is not a bool).
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Converters;

public enum MultiBindingCondition
{
    None,
    All,
    Any
}

public class VariableMultiValueConverter : IMultiValueConverter
{
    public MultiBindingCondition ConditionType { get; set; }

    public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is null || values.Length == 0 || !values.All(v => v is bool))
        {
            return false;
        }

        var trueCount = values.Count(v => (bool)v!);
        return ConditionType switch
        {
            MultiBindingCondition.None => trueCount == 0,
            MultiBindingCondition.Any => trueCount > 0,
            _ => trueCount == values.Length
        };
    }

    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
