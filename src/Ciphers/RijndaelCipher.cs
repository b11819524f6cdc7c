using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Melnoren.Ciphers;

/// <summary>
/// One-way masking for logs: Rijndael with a 128-bit block (AES) and a 256-bit key. There is no
/// decryptor in the library.
/// </summary>
public static class RijndaelCipher
{
    private const int ITERATIONS = 1000;

    /// <summary>
    /// Key and IV bytes per given key: the keys are the few fixed ones of the library, and deriving
    /// them on every log line would repeat the same PBKDF2 work.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Derived = new();

    /// <summary>
    /// Key and IV are derived from the given key and RIJNDAEL_SALT, so equal inputs give equal
    /// output. An empty value stays empty; the result is Base64.
    /// </summary>
    public static string EncryptRijndael(this string value, string key)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        var keyBytes = MelnorenConstants.RIJNDAEL_KEY_SIZE / 8;
        var ivBytes = MelnorenConstants.RIJNDAEL_BLOCK_SIZE / 8;
        var derived = Derived.GetOrAdd(key, x => Rfc2898DeriveBytes.Pbkdf2(x, Encoding.UTF8.GetBytes(MelnorenConstants.RIJNDAEL_SALT),
            ITERATIONS, HashAlgorithmName.SHA256, keyBytes + ivBytes));

        using var aes = Aes.Create();
        aes.KeySize = MelnorenConstants.RIJNDAEL_KEY_SIZE;
        aes.BlockSize = MelnorenConstants.RIJNDAEL_BLOCK_SIZE;
        aes.Key = derived[..keyBytes];

        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(value), derived[keyBytes..]));
    }
}
