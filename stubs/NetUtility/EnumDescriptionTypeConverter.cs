/*
 * Stand-in for NetUtility.EnumDescriptionTypeConverter (NetUtility library, not served here):
 * converts an enum value to its [Description] text, falling back to the value's name.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace NetUtility;

public class EnumDescriptionTypeConverter : EnumConverter
{
    public EnumDescriptionTypeConverter(Type type) : base(type)
    {
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is Enum enumValue)
        {
            return enumValue.GetEnumDescription();
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
