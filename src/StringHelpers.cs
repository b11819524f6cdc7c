/*
 * Implements the string extension methods. Each method treats a null value as an empty string,
 * except IsObjectIdEmpty, where null counts as an invalid id and so returns true.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace Melnoren;

/// <summary>
/// Internal implementations behind the string extension methods.
/// </summary>
internal static class StringHelpers
{
    internal static string Or(string? value, string other)
    {
        return string.IsNullOrEmpty(value) ? other : value;
    }

    internal static string ViToEn(string? value, bool lower)
    {
        // đ and Đ are stroke letters, not a base letter plus a mark, so FormD cannot split them
        // and they are replaced first; FormD then splits, for example, "à" into "a" and a
        // combining grave.
        var decomposed = (value ?? string.Empty).Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        // Dropping the NonSpacingMark characters removes the split-off accents, and FormC
        // recomposes whatever remains.
        var plain = string.Concat(decomposed.Where(x => CharUnicodeInfo.GetUnicodeCategory(x) != UnicodeCategory.NonSpacingMark))
            .Normalize(NormalizationForm.FormC);
        return lower ? plain.ToLowerInvariant() : plain;
    }

    internal static string NormalizeString(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ");
    }

    internal static string ToRegular(string? value)
    {
        // The zero-width match sits between a lower-case letter or digit and an upper-case letter:
        // "Code2Go" gives "Code2_Go", while "HTTPServer" stays unchanged.
        return Regex.Replace(value ?? string.Empty, @"(?<=[a-z0-9])(?=[A-Z])", "_");
    }

    internal static string ToSeoUrl(string? value)
    {
        // Each run of characters outside a-z and 0-9 becomes one dash, and dashes at the ends are
        // trimmed: "Cà chua!" gives "ca chua!", then "ca-chua-", then "ca-chua".
        return Regex.Replace(ViToEn(value, true), "[^a-z0-9]+", "-").Trim('-');
    }

    internal static byte[] GetBuffers(string? value)
    {
        return Encoding.UTF8.GetBytes(value ?? string.Empty);
    }

    internal static bool IsObjectIdEmpty(string? value)
    {
        // A null or malformed value fails TryParse and returns true.
        return !ObjectId.TryParse(value, out var id) || id == ObjectId.Empty;
    }
}
