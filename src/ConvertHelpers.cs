/*
 * Converts any object to a string, number, date, time or enum without throwing on unparsable text.
 * The numeric, date and time converters follow one order. Null gives the caller's default. A value
 * already of the target type is used directly, and for DateOnly and TimeOnly so is a DateTime.
 * Anything else becomes trimmed text through GetString and is parsed, and the default comes back
 * when parsing fails. The Exact variants parse against a format string and return the default
 * outright when that format is null or empty. The nullable variants differ only in their default,
 * which is null unless supplied.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Melnoren;

internal static class ConvertHelpers
{
    /// <summary>
    /// Only a non-null value's text is trimmed, so "  ab " gives "ab", while the default comes back
    /// exactly as given. Other types use their ToString, which for numbers and dates follows the
    /// current culture.
    /// </summary>
    internal static string? GetString(object? value, string? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            string s => s.Trim(),
            _ => value.ToString()!.Trim()
        };
    }

    /// <summary>
    /// Only a boxed int is taken directly, and other numeric types go through text. For example, 5L
    /// becomes "5" and parses to 5, while 3.5 and the overflowing 3000000000L both fail to parse
    /// and return the default.
    /// </summary>
    internal static int GetInt32(object? value, int defaultValue = 0)
    {
        return value switch
        {
            null => defaultValue,
            int n => n,
            _ => int.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static int? GetNullableInt32(object? value, int? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            int n => n,
            _ => int.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// A boxed float is not matched as double, so it is formatted to text and reparsed with the
    /// current culture's number format.
    /// </summary>
    internal static double GetDouble(object? value, double defaultValue = 0)
    {
        return value switch
        {
            null => defaultValue,
            double n => n,
            _ => double.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// A double such as 2.5 is likewise converted through its text, so the result carries the
    /// digits ToString shows.
    /// </summary>
    internal static decimal GetDecimal(object? value, decimal defaultValue = 0)
    {
        return value switch
        {
            null => defaultValue,
            decimal n => n,
            _ => decimal.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static double? GetNullableDouble(object? value, double? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            double n => n,
            _ => double.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static decimal? GetNullableDecimal(object? value, decimal? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            decimal n => n,
            _ => decimal.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// The format check comes before the value check, so an empty format returns the default even
    /// for a DateTime value. The null provider means the current culture, and DateTimeStyles.None
    /// allows no surrounding spaces, which GetString has already trimmed off.
    /// </summary>
    internal static DateTime GetDateTimeExact(object? value, string format = MelnorenConstants.DATETIME_DEFAULT_FORMAT,
        DateTime defaultValue = default)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => n,
            _ => DateTime.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    internal static DateTime? GetNullableDateTimeExact(object? value, string format = MelnorenConstants.DATETIME_DEFAULT_FORMAT,
        DateTime? defaultValue = null)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => n,
            _ => DateTime.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    /// <summary>
    /// This is a free-form parse in the current culture, and a string with no time part gives
    /// midnight.
    /// </summary>
    internal static DateTime GetDateTime(object? value, DateTime defaultValue = default)
    {
        return value switch
        {
            null => defaultValue,
            DateTime n => n,
            _ => DateTime.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static DateTime? GetNullableDateTime(object? value, DateTime? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            DateTime n => n,
            _ => DateTime.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// A DateTime keeps only its calendar date and drops the time. The format check still runs
    /// first, so an empty format returns the default even then.
    /// </summary>
    internal static DateOnly GetDateOnlyExact(object? value, string format = MelnorenConstants.DATEONLY_DEFAULT_FORMAT,
        DateOnly defaultValue = default)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => DateOnly.FromDateTime(n),
            DateOnly n => n,
            _ => DateOnly.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    internal static DateOnly? GetNullableDateOnlyExact(object? value, string format = MelnorenConstants.DATEONLY_DEFAULT_FORMAT,
        DateOnly? defaultValue = null)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => DateOnly.FromDateTime(n),
            DateOnly n => n,
            _ => DateOnly.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    internal static DateOnly GetDateOnly(object? value, DateOnly defaultValue = default)
    {
        return value switch
        {
            null => defaultValue,
            DateTime n => DateOnly.FromDateTime(n),
            DateOnly n => n,
            _ => DateOnly.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static DateOnly? GetNullableDateOnly(object? value, DateOnly? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            DateTime n => DateOnly.FromDateTime(n),
            DateOnly n => n,
            _ => DateOnly.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// A DateTime keeps only its time of day and drops the date. The format check runs first, so an
    /// empty format returns the default.
    /// </summary>
    internal static TimeOnly GetTimeOnlyExact(object? value, string format = MelnorenConstants.TIMEONLY_DEFAULT_FORMAT,
        TimeOnly defaultValue = default)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => TimeOnly.FromDateTime(n),
            TimeOnly n => n,
            _ => TimeOnly.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    internal static TimeOnly? GetNullableTimeOnlyExact(object? value, string format = MelnorenConstants.TIMEONLY_DEFAULT_FORMAT,
        TimeOnly? defaultValue = null)
    {
        if (string.IsNullOrEmpty(format))
        {
            return defaultValue;
        }

        return value switch
        {
            null => defaultValue,
            DateTime n => TimeOnly.FromDateTime(n),
            TimeOnly n => n,
            _ => TimeOnly.TryParseExact(GetString(value), format, null, DateTimeStyles.None, out var result)
                ? result
                : defaultValue
        };
    }

    /// <summary>
    /// The free-form TimeOnly parser.
    /// </summary>
    internal static TimeOnly GetTimeOnly(object? value, TimeOnly defaultValue = default)
    {
        // Text is parsed with the current culture's time patterns, and a DateTime gives its time
        // of day.
        return value switch
        {
            null => defaultValue,
            DateTime n => TimeOnly.FromDateTime(n),
            TimeOnly n => n,
            _ => TimeOnly.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    internal static TimeOnly? GetNullableTimeOnly(object? value, TimeOnly? defaultValue = null)
    {
        return value switch
        {
            null => defaultValue,
            DateTime n => TimeOnly.FromDateTime(n),
            TimeOnly n => n,
            _ => TimeOnly.TryParse(GetString(value), out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// Unlike the other converters there is no caller default: null, a failed parse or an unmatched
    /// name all give default(T), the enum's zero value. A boxed int does not match T, so 2 becomes
    /// "2", which Enum.TryParse accepts as the value 2 whether or not a member has it. Names must
    /// match case exactly.
    /// </summary>
    internal static T GetEnum<T>(object? value) where T : struct
    {
        if (value is T t) return t;
        return Enum.TryParse<T>(GetString(value), out var result) ? result : default;
    }
}
