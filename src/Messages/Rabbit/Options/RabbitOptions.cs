/*
 * Reads RabbitMQ connection settings from a configuration section and turns them into the
 * connection factory used by the producer, the consumers and the health check.
 */
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

namespace Melnoren.Messages.Rabbit.Options;

internal class RabbitOptions
{
    public RabbitOptions(IConfigurationSection section)
    {
        this.Url = section.GetValue<string>("url");
        // The port falls back to 5672 when the key is absent.
        this.Port = section.GetValue<int>("port", 5672);
        this.Username = section.GetValue<string>("username");
        this.Password = section.GetValue<string>("password");
    }

    public string Url { get; set; }

    public int Port { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Only the url decides this; missing credentials still count as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(this.Url);

    public IConnectionFactory GetConnectionFactory()
    {
        // DispatchConsumersAsync is set because the AsyncEventingBasicConsumer used in
        // RabbitConsumerHandler needs asynchronous dispatch.
        var factory = new ConnectionFactory()
        {
            HostName = this.Url,
            Port = this.Port,
            UserName = this.Username,
            Password = this.Password,
            DispatchConsumersAsync = true
        };

        return factory;
    }
}
