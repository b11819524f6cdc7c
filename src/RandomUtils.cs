using System.Security.Cryptography;
using Melnoren.Enums;

namespace Melnoren;

public static class RandomUtils
{
    /// <summary>
    /// Characters drawn from the group's set, e.g. NonSymbols gives letters and digits.
    /// </summary>
    public static string RandomString(int length, StringGroup group)
    {
        return RandomNumberGenerator.GetString(group.GetString(), length);
    }
}
