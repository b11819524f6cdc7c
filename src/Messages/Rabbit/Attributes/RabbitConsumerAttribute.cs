/*
 * Marks a class as a RabbitMQ consumer of a queue, possibly several times. Two marks are equal
 * when their queue names match.
 */
namespace Melnoren.Messages.Rabbit.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RabbitConsumerAttribute : Attribute, IEquatable<RabbitConsumerAttribute>
{
    public string Queue { get; init; }

    public RabbitConsumerAttribute(string queue)
    {
        Queue = queue;
    }

    public bool Equals(RabbitConsumerAttribute other) => Queue == other?.Queue;

    public override bool Equals(object obj)
    {
        if (obj is not RabbitConsumerAttribute other)
            return false;

        return Equals(other);
    }

    public override int GetHashCode()
    {
        // Every instance hashes to 0, so hashed lookups depend on Equals alone.
        return 0;
    }
}
