/*
 * Reads Kafka connection settings from one configuration section. It turns them into producer and
 * consumer configs that share the server list, credentials, security protocol and SASL mechanism.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Messages.Kafka.Options;

internal class KafkaOptions
{
    /// <summary>
    /// Missing protocol and mechanism keys default to SaslPlaintext and Plain. A missing url leaves
    /// Url null, which makes IsConfigured false.
    /// </summary>
    public KafkaOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url");
        Username = section.GetValue<string>("username");
        Password = section.GetValue<string>("password");
        Protocol = section.GetValue<string>("protocol", "SaslPlaintext");
        Mechanism = section.GetValue<string>("mechanism", "Plain");
    }

    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Protocol { get; set; }
    public string Mechanism { get; set; }
    public bool IsConfigured => !string.IsNullOrEmpty(Url);

    public SecurityProtocol GetSecurityProtocol()
    {
        // The name is matched case-sensitively, so "Ssl" yields Ssl, while "ssl" or an unknown
        // name falls back to SaslPlaintext. GetSaslMechanism falls back to Plain the same way.
        return !Enum.TryParse<SecurityProtocol>(Protocol, out var protocol) ? SecurityProtocol.SaslPlaintext : protocol;
    }
    
    public SaslMechanism GetSaslMechanism()
    {
        return !Enum.TryParse<SaslMechanism>(Mechanism, out var mechanism) ? SaslMechanism.Plain : mechanism;
    }

    public ProducerConfig GetProducerConfig()
    {
        return new()
        {
            BootstrapServers = Url,
            SaslUsername = Username,
            SaslPassword = Password,
            SecurityProtocol = GetSecurityProtocol(),
            SaslMechanism = GetSaslMechanism()
        };
    }
    
    /// <summary>
    /// A group with no committed offset starts reading at the earliest message. With auto-commit
    /// off, offsets move only through explicit commits.
    /// </summary>
    public ConsumerConfig GetConsumerConfig(string group)
    {
        return new()
        {
            GroupId = group,
            BootstrapServers = Url,
            SaslUsername = Username,
            SaslPassword = Password,
            SecurityProtocol = GetSecurityProtocol(),
            SaslMechanism = GetSaslMechanism(),
            #pragma warning disable CS0618
            AutoOffsetReset = AutoOffsetReset.Earliest,
            #pragma warning restore CS0618
            EnableAutoCommit = false
        };
    }
}
