/*
 * Defines two exception types that carry a settable string Code alongside the message.
 */
using System;
using System.Runtime.Serialization;

namespace Melnoren;

[Serializable]
public class CaughtableException : Exception
{
    public string Code { get; set; }

    /// <summary>
    /// Code is empty when only a message is given.
    /// </summary>
    public CaughtableException(string message)
        : this(string.Empty, message)
    {
    }

    public CaughtableException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    protected CaughtableException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}

[Serializable]
public class UncaughtableException : Exception
{
    public string Code { get; set; }

    /// <summary>
    /// Without arguments, Code is "500.00" and the message is empty; with only a message, Code is
    /// empty.
    /// </summary>
    public UncaughtableException()
        : this("500.00", string.Empty)
    {
    }

    public UncaughtableException(string message)
        : this(string.Empty, message)
    {
    }

    public UncaughtableException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    protected UncaughtableException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
