using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Contacts.Converters;

/// <summary>
/// Binds a group of RadioButtons to one enum property: Convert is (value.ToString() == parameter),
/// ConvertBack maps a checked button back to parse(parameter). Unchecked buttons return
/// BindingOperations.DoNothing so they don't un-select the property they weren't changed in.
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter {
    public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        => value != null && String.Equals(value.ToString(), parameter as String, StringComparison.Ordinal);

    public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture) {
        // Only a button becoming checked writes back; an unchecked one leaves the bound property
        // alone.
        if (value is Boolean b && b && parameter is String name) {
            // Nullable enum properties are unwrapped so the name still parses against the enum
            // type.
            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            // An unknown name or a non-enum target also yields DoNothing instead of an error.
            if (type.IsEnum && Enum.TryParse(type, name, out Object parsed)) return parsed;
        }
        return BindingOperations.DoNothing;
    }
}
