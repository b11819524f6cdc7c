/*
 * Marks a consumer class with a Redis queue name, and a class may carry several. Equality uses
 * Queue alone, and the constant hash code leaves dictionaries to tell keys apart only through that
 * Queue comparison.
 */
namespace Melnoren.Messages.Redis.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RedisConsumerAttribute : Attribute, IEquatable<RedisConsumerAttribute>
{
    public string Queue { get; init; }

    public RedisConsumerAttribute(string queue)
    {
        this.Queue = queue;
    }

    public bool Equals(RedisConsumerAttribute? other) => other?.Queue == this.Queue;

    public override bool Equals(object? obj)
    {
        if (obj is not RedisConsumerAttribute other) return false;

        return Equals(other);
    }

    public override int GetHashCode()
    {
        return 0;
    }
}
