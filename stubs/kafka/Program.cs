// Stand-in for a Kafka broker: no Kafka server can be had on this machine, so this program starts the
// mock cluster built into librdkafka (test.mock.num.brokers) and keeps it up. Other processes reach it
// through the bootstrap address it prints, and writes to the file named by its first argument.
using Confluent.Kafka;

var config = new AdminClientConfig { BootstrapServers = "127.0.0.1:1" };
config.Set("test.mock.num.brokers", "1");

using var admin = new AdminClientBuilder(config).Build();
var broker = admin.GetMetadata(TimeSpan.FromSeconds(10)).Brokers[0];
var bootstrap = $"{broker.Host}:{broker.Port}";

if (args.Length > 0) File.WriteAllText(args[0], bootstrap);
Console.WriteLine(bootstrap);

await Task.Delay(Timeout.Infinite);
