/*
 * Turns a raw queue message into a typed value and hands it to a subclass. ReceiveAsync uses the
 * text unchanged when T is string, and otherwise deserializes it as JSON. The value then passes
 * through Validate, and ExecuteAsync runs only if that returns true. The queue, text and elapsed
 * time are logged in the finally block, so they are also logged after a failure, whose exception
 * still propagates.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace Melnoren.Messages;

public abstract class MelnorenConsumer
{
    internal abstract Task ReceiveAsync(string queue, string text, CancellationToken token);
}

public abstract class MelnorenConsumer<T> : MelnorenConsumer where T : class
{
    private readonly ILogger<MelnorenConsumer<T>> _logger;

    protected MelnorenConsumer(IServiceProvider provider, ILogger<MelnorenConsumer<T>> logger)
    {
        _logger = logger;
    }

    internal override async Task ReceiveAsync(string queue, string text, CancellationToken token)
    {
        var sw = new Stopwatch();
        sw.Start();

        try
        {
            // This matches only when T is string, so string consumers skip JSON parsing.
            if (text is T element)
            {
                if (await this.Validate(element))
                {
                    await this.ExecuteAsync(queue, element, token);
                }

                return;
            }

            var value = JsonConvert.DeserializeObject<T>(text);
            if (value is not null)
            {
                if (await this.Validate(value))
                {
                    await ExecuteAsync(queue, value, token);
                }
            }
        }
        finally
        {
            sw.Stop();
            await _logger.LogConsumerMessage(queue, text, sw.ElapsedMilliseconds);
        }
    }

    public abstract Task ExecuteAsync(string queue, T value, CancellationToken token);

    public virtual ValueTask<bool> Validate(T value) => ValueTask.FromResult(value is not null);
}
