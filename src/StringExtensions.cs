namespace Melnoren;

/// <summary>
/// Public string helpers; each forwards to StringHelpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// The value itself unless it is null or empty, else the other value.
    /// </summary>
    public static string Or(this string? value, string other)
    {
        return StringHelpers.Or(value, other);
    }

    /// <summary>
    /// Vietnamese letters to plain ones ("Cà chua" to "Ca chua", "đ" to "d"), lower-cased when
    /// lower is true.
    /// </summary>
    public static string ViToEn(this string? value, bool lower = false)
    {
        return StringHelpers.ViToEn(value, lower);
    }

    /// <summary>
    /// Runs of white space become one space.
    /// </summary>
    public static string NormalizeString(this string? value)
    {
        return StringHelpers.NormalizeString(value);
    }

    /// <summary>
    /// PascalCase words joined by "_", case kept: "CodeGenerate" gives "Code_Generate".
    /// </summary>
    public static string ToRegular(this string? value)
    {
        return StringHelpers.ToRegular(value);
    }

    /// <summary>
    /// Lower-case ascii words joined by "-".
    /// </summary>
    public static string ToSeoUrl(this string? value)
    {
        return StringHelpers.ToSeoUrl(value);
    }

    /// <summary>
    /// The UTF-8 bytes of the string.
    /// </summary>
    public static byte[] GetBuffers(this string? value)
    {
        return StringHelpers.GetBuffers(value);
    }

    /// <summary>
    /// True when the value is not a valid ObjectId, or is ObjectId.Empty.
    /// </summary>
    public static bool IsObjectIdEmpty(this string? value)
    {
        return StringHelpers.IsObjectIdEmpty(value);
    }
}
