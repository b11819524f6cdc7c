/*
 * Marks a class as publishing to a RabbitMQ exchange with a routing key, possibly several times.
 * Two marks are equal only when both exchange and routing match.
 */
namespace Melnoren.Messages.Rabbit.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RabbitProducerAttribute : Attribute, IEquatable<RabbitProducerAttribute>
{
    public string Exchange { get; init; }
    public string Routing { get; init; }

    public RabbitProducerAttribute(string exchange, string routing)
    {
        Exchange = exchange;
        Routing = routing;
    }

    public bool Equals(RabbitProducerAttribute other) => Exchange == other?.Exchange && Routing == other?.Routing;

    public override bool Equals(object obj)
    {
        if (obj is not RabbitProducerAttribute other)
            return false;

        return Equals(other);
    }

    public override int GetHashCode()
    {
        // Every instance hashes to 0, so hashed collections separate marks by Equals alone.
        return 0;
    }
}
