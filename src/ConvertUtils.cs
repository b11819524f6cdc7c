/*
 * Exposes the converters publicly, passing every argument unchanged to the internal ConvertHelpers
 * method of the same name, so behavior, defaults and failure handling are all defined there.
 */
namespace Melnoren;

public static class ConvertUtils
{
    /// <summary>
    /// Returns trimmed text for any non-null value and the untrimmed default for null.
    /// </summary>
    public static string? GetString(object? value, string? defaultValue = null)
    {
        return ConvertHelpers.GetString(value, defaultValue);
    }

    /// <summary>
    /// Unparsable text, an overflowing number or a non-integral value such as 3.5 returns
    /// defaultValue.
    /// </summary>
    public static int GetInt32(object? value, int defaultValue = 0)
    {
        return ConvertHelpers.GetInt32(value, defaultValue);
    }

    public static int? GetNullableInt32(object? value, int? defaultValue = null)
    {
        return ConvertHelpers.GetNullableInt32(value, defaultValue);
    }

    /// <summary>
    /// Values other than a boxed double, including floats and decimals, are formatted and reparsed
    /// in the current culture.
    /// </summary>
    public static double GetDouble(object? value, double defaultValue = 0)
    {
        return ConvertHelpers.GetDouble(value, defaultValue);
    }

    /// <summary>
    /// Returns defaultValue for null or for text that decimal.TryParse rejects.
    /// </summary>
    public static decimal GetDecimal(object? value, decimal defaultValue = 0)
    {
        return ConvertHelpers.GetDecimal(value, defaultValue);
    }

    public static double? GetNullableDouble(object? value, double? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDouble(value, defaultValue);
    }

    public static decimal? GetNullableDecimal(object? value, decimal? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDecimal(value, defaultValue);
    }

    /// <summary>
    /// Callers passing an empty format get defaultValue back, whatever the value.
    /// </summary>
    public static DateTime GetDateTimeExact(object? value, string format = MelnorenConstants.DATETIME_DEFAULT_FORMAT,
        DateTime defaultValue = default)
    {
        return ConvertHelpers.GetDateTimeExact(value, format, defaultValue);
    }

    public static DateTime? GetNullableDateTimeExact(object? value, string format = MelnorenConstants.DATETIME_DEFAULT_FORMAT,
        DateTime? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDateTimeExact(value, format, defaultValue);
    }

    /// <summary>
    /// Accepts any text the current culture's DateTime parsing accepts; for a strict layout use
    /// GetDateTimeExact.
    /// </summary>
    public static DateTime GetDateTime(object? value, DateTime defaultValue = default)
    {
        return ConvertHelpers.GetDateTime(value, defaultValue);
    }

    public static DateTime? GetNullableDateTime(object? value, DateTime? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDateTime(value, defaultValue);
    }

    /// <summary>
    /// A DateTime argument is reduced to its date, and text must match the format exactly after
    /// trimming.
    /// </summary>
    public static DateOnly GetDateOnlyExact(object? value, string format = MelnorenConstants.DATEONLY_DEFAULT_FORMAT,
        DateOnly defaultValue = default)
    {
        return ConvertHelpers.GetDateOnlyExact(value, format, defaultValue);
    }

    public static DateOnly? GetNullableDateOnlyExact(object? value, string format = MelnorenConstants.DATEONLY_DEFAULT_FORMAT,
        DateOnly? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDateOnlyExact(value, format, defaultValue);
    }

    public static DateOnly GetDateOnly(object? value, DateOnly defaultValue = default)
    {
        return ConvertHelpers.GetDateOnly(value, defaultValue);
    }

    public static DateOnly? GetNullableDateOnly(object? value, DateOnly? defaultValue = null)
    {
        return ConvertHelpers.GetNullableDateOnly(value, defaultValue);
    }

    /// <summary>
    /// A DateTime argument is reduced to its time of day, and an empty format returns defaultValue.
    /// </summary>
    public static TimeOnly GetTimeOnlyExact(object? value, string format = MelnorenConstants.TIMEONLY_DEFAULT_FORMAT, TimeOnly defaultValue = default)
    {
        return ConvertHelpers.GetTimeOnlyExact(value, format, defaultValue);
    }

    public static TimeOnly? GetNullableTimeOnlyExact(object? value, string format = MelnorenConstants.TIMEONLY_DEFAULT_FORMAT,
        TimeOnly? defaultValue = null)
    {
        return ConvertHelpers.GetNullableTimeOnlyExact(value, format, defaultValue);
    }

    public static TimeOnly GetTimeOnly(object? value, TimeOnly defaultValue = default)
    {
        return ConvertHelpers.GetTimeOnly(value, defaultValue);
    }

    public static TimeOnly? GetNullableTimeOnly(object? value, TimeOnly? defaultValue = null)
    {
        return ConvertHelpers.GetNullableTimeOnly(value, defaultValue);
    }

    /// <summary>
    /// There is no default parameter, so null or anything that fails to parse yields default(T).
    /// </summary>
    public static T GetEnum<T>(object? value) where T : struct
    {
        return ConvertHelpers.GetEnum<T>(value);
    }
}
