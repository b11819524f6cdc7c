namespace Melnoren.Enums;

/// <summary>
/// Enum representing the types of hash algorithms.
/// </summary>
public enum HashType
{
    /// <summary>
    /// MD5 hash type.
    /// </summary>
    Md5,

    /// <summary>
    /// SHA-1 hash type.
    /// </summary>
    Sha1,

    /// <summary>
    /// SHA-256 hash type.
    /// </summary>
    Sha256,

    /// <summary>
    /// SHA-384 hash type.
    /// </summary>
    Sha384,

    /// <summary>
    /// SHA-512 hash type.
    /// </summary>
    Sha512
}
