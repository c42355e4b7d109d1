/*
 * Lets each RadioButton bind to one enum value named by its string parameter: Convert compares the
 * value's name ordinally, and ConvertBack returns the parsed value only when the button becomes
 * checked, otherwise leaving the source untouched.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Mail.Converters;

/// Binds a property of enum type to one RadioButton per value.
public sealed class EnumEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b && b && parameter is string name)
        {
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (enumType.IsEnum && Enum.TryParse(enumType, name, out var parsed))
                return parsed;
        }
        return BindingOperations.DoNothing;
    }
}
