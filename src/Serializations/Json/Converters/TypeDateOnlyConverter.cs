/*
 * Lets TypeDescriptor-based code, such as ASP.NET Core model binding once JsonExtensions registers
 * it, convert between strings and DateOnly using DATEONLY_DEFAULT_FORMAT in both directions.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Melnoren.Serializations.Json.Converters;

internal class TypeDateOnlyConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
    {
        if (sourceType == typeof(string))
        {
            return true;
        }
        // Other source types fall back to the base TypeConverter answer.
        return base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string strValue)
        {
            // The culture argument is ignored, so ParseExact uses the current culture and throws
            // FormatException for text that does not match the format.
            return DateOnly.ParseExact(strValue, MelnorenConstants.DATEONLY_DEFAULT_FORMAT);
        }
        return base.ConvertFrom(context, culture, value);
    }

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
    {
        if (destinationType == typeof(string))
        {
            return true;
        }
        return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type? destinationType)
    {
        // Only a DateOnly value going to string is formatted here; every other pairing goes to the
        // base converter.
        if (destinationType == typeof(string) && value is DateOnly dateOnlyValue)
        {
            return dateOnlyValue.ToString(MelnorenConstants.DATEONLY_DEFAULT_FORMAT);
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
