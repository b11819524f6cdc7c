/*
 * Marks a producer class with a Redis queue name, and a class may carry several. Equality uses
 * Queue alone, and the constant hash code leaves dictionaries to tell keys apart only through that
 * Queue comparison.
 */
namespace Melnoren.Messages.Redis.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RedisProducerAttribute : Attribute, IEquatable<RedisProducerAttribute>
{
    public string Queue { get; init; }

    public RedisProducerAttribute(string queue)
    {
        this.Queue = queue;
    }

    public bool Equals(RedisProducerAttribute? other) => other?.Queue == this.Queue;

    public override bool Equals(object? obj)
    {
        if (obj is not RedisProducerAttribute other) return false;

        return Equals(other);
    }

    public override int GetHashCode()
    {
        return 0;
    }
}
