/*
 * Checks the in-memory bus: topic matching ignores case, and each subscriber gets its own copy
 * stamped with the published topic. Disposed or absent subscriptions receive nothing, and a
 * throwing handler faults the publish without stopping the other handlers.
 */
namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Core.Bus;

public sealed class InMemoryMessageBusTests
{
    private readonly InMemoryMessageBus _bus = new();

    [Fact]
    public async Task Publish_gives_each_subscriber_its_own_copy_carrying_the_topic()
    {
        var received = new List<ConversionMessage>();
        Task Handler(ConversionMessage message, CancellationToken _)
        {
            // Mutating the payload here proves the copies are separate: published.Payload is still
            // [1] afterwards.
            message.Payload[0] = 9;
            received.Add(message);
            return Task.CompletedTask;
        }

        // Two subscriptions of the same handler under differently cased names both match
        // "TELEMETRY".
        await _bus.SubscribeAsync("Telemetry", Handler);
        await _bus.SubscribeAsync("telemetry", Handler);
        var published = new ConversionMessage { Payload = [1] };
        await _bus.PublishAsync("TELEMETRY", published);

        Assert.Equal(2, received.Count);
        Assert.NotSame(received[0], received[1]);
        // The header carries the topic as the publisher spelled it, not as either subscriber did.
        Assert.All(received, m => Assert.Equal("TELEMETRY", m.Headers[InMemoryMessageBus.Headers.BusTopic]));
        Assert.Equal([1], published.Payload);
        Assert.Empty(published.Headers);
    }

    [Fact]
    public async Task Disposed_subscription_and_topic_without_subscribers_receive_nothing()
    {
        var count = 0;
        var subscription = await _bus.SubscribeAsync("t", (_, _) =>
        {
            count++;
            return Task.CompletedTask;
        });
        await subscription.DisposeAsync();

        await _bus.PublishAsync("t", new ConversionMessage());
        await _bus.PublishAsync("nobody", new ConversionMessage());

        Assert.Equal(0, count);
    }

    [Fact]
    public async Task Failing_handler_faults_the_publish_while_the_others_still_run()
    {
        var ran = false;
        // This handler throws before returning a task; the test still expects the second handler
        // to run.
        await _bus.SubscribeAsync("t", (_, _) => throw new InvalidOperationException("boom"));
        await _bus.SubscribeAsync("t", (_, _) =>
        {
            ran = true;
            return Task.CompletedTask;
        });

        await Assert.ThrowsAsync<InvalidOperationException>(() => _bus.PublishAsync("t", new ConversionMessage()));
        Assert.True(ran);
    }
}
