/*
 * Marks a class as producing to a topic, possibly several times. Two marks are equal when their
 * topics match.
 */
namespace Melnoren.Messages.Kafka.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class KafkaProducerAttribute : Attribute, IEquatable<KafkaProducerAttribute>
{
    public string Topic { get; init; }
   
    public KafkaProducerAttribute(string topic)
    {
        Topic = topic;
    }
    
    public bool Equals(KafkaProducerAttribute other) => Topic == other?.Topic;

    public override bool Equals(object obj)
    {
        if (obj is not KafkaProducerAttribute other)
            return false;

        return Equals(other);
    }

    /// <summary>
    /// Every instance hashes to 0, so hashed lookups depend on Equals alone.
    /// </summary>
    public override int GetHashCode()
    {
        return 0;
    }
}
