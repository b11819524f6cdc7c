/*
 * Marks a class as a Kafka consumer of a topic within a consumer group, possibly several times.
 * Two marks are equal when both topic and group match, which KafkaConsumerBackgroundService relies
 * on to group classes that share a pair.
 */
namespace Melnoren.Messages.Kafka.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class KafkaConsumerAttribute : Attribute, IEquatable<KafkaConsumerAttribute>
{
    public string Topic { get; init; }
    public string Group { get; init; }

    public KafkaConsumerAttribute(string topic, string group)
    {
        Topic = topic;
        Group = group;
    }

    public bool Equals(KafkaConsumerAttribute other) => Topic == other?.Topic && Group == other?.Group;

    public override bool Equals(object obj)
    {
        if (obj is not KafkaConsumerAttribute other)
            return false;

        return Equals(other);
    }

    /// <summary>
    /// Every instance hashes to 0, so dictionary lookups fall through to Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return 0;
    }
}
