/*
 * Drives a real instance end to end through the manager with a shared bus, a store and two test
 * adapters. The tests check delivery, the stage records for each unmatched-message behavior, and
 * that a stopped instance routes nothing. Stage order is read back from the store by message id.
 */
namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Storage;
using ProtocolConversion.Core.Bus;
using ProtocolConversion.Core.Instances;
using ProtocolConversion.Core.Routing;
using ProtocolConversion.Core.Storage;
using ProtocolConversion.Core.Translation;

public sealed class ProtocolConversionInstanceTests : IAsyncDisposable
{
    private readonly ProtocolConversionManager _manager = new();
    private readonly InMemoryMessageBus _bus = new();
    private readonly InMemoryMessageStore _store = new();
    private readonly TestAdapter _a = new("a");
    private readonly TestAdapter _b = new("b");

    public ValueTask DisposeAsync() => _manager.DisposeAsync();

    /// <summary>Route "a-to-b": modbus messages from adapter "a" become mqtt, sent to adapter "b" and topic "out".</summary>
    private async Task<IProtocolConversionInstance> StartInstanceAsync(UnmatchedMessageBehavior unmatched)
    {
        // The rule clones the message and changes only SourceProtocol, so the clone keeps the
        // MessageId that StagesAsync queries by.
        var rule = Rule.WhenSourceProtocol("modbus")
            .TranslateUsing(m =>
            {
                var target = m.Clone();
                target.SourceProtocol = "mqtt";
                return target;
            })
            .Build();
        var instance = await _manager.CreateAsync("line1", builder => builder
            .UseBus(_bus)
            .UseMessageStore(_store)
            .AddAdapter(_a)
            .AddAdapter(_b)
            .AddRoute(new MessageRoute(
                "a-to-b",
                new MessageEndpoint(MessageEndpointKind.Adapter, "a"),
                [new MessageEndpoint(MessageEndpointKind.Adapter, "b"), new MessageEndpoint(MessageEndpointKind.Topic, "out")],
                [rule],
                unmatched)));
        await instance.StartAsync();
        return instance;
    }

    private async Task<MessageStage[]> StagesAsync(ConversionMessage message)
    {
        var records = await _store.QueryAsync(new MessageQuery { MessageId = message.MessageId });
        // The store returns records newest first, so reversing them gives the stages in the order
        // they were recorded.
        return [.. records.Reverse().Select(r => r.Stage)];
    }

    [Fact]
    public async Task Matched_message_arrives_translated_at_target_adapter_and_topic()
    {
        var onTopic = new List<ConversionMessage>();
        // A subscriber to "out" on the shared bus sees what the route publishes to its topic
        // target.
        await _bus.SubscribeAsync("out", (m, _) =>
        {
            onTopic.Add(m);
            return Task.CompletedTask;
        });
        await StartInstanceAsync(UnmatchedMessageBehavior.Drop);

        var message = new ConversionMessage { SourceProtocol = "modbus" };
        await _a.ReceiveAsync(message);

        Assert.Equal("mqtt", Assert.Single(_b.Sent).SourceProtocol);
        Assert.Equal("mqtt", Assert.Single(onTopic).SourceProtocol);
        Assert.Equal([MessageStage.Received, MessageStage.Sent], await StagesAsync(message));
    }

    [Theory]
    [InlineData(UnmatchedMessageBehavior.PassThrough, MessageStage.Sent)]
    [InlineData(UnmatchedMessageBehavior.Drop, MessageStage.Dropped)]
    [InlineData(UnmatchedMessageBehavior.Error, MessageStage.Failed)]
    public async Task Unmatched_message_follows_the_route_behavior(UnmatchedMessageBehavior unmatched, MessageStage last)
    {
        await StartInstanceAsync(unmatched);
        var message = new ConversionMessage { SourceProtocol = "opcua" };

        // Under Error, the exception from the route reaches the test through the bus publish and
        // the adapter's callback.
        if (unmatched == UnmatchedMessageBehavior.Error)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => _a.ReceiveAsync(message));
        }
        else
        {
            await _a.ReceiveAsync(message);
        }

        // Only PassThrough delivers the untranslated "opcua" message to adapter b; Drop and Error
        // send nothing.
        Assert.Equal(unmatched == UnmatchedMessageBehavior.PassThrough ? ["opcua"] : [], _b.Sent.Select(m => m.SourceProtocol));
        Assert.Equal([MessageStage.Received, last], await StagesAsync(message));
    }

    [Fact]
    public async Task Stopped_instance_routes_nothing()
    {
        var instance = await StartInstanceAsync(UnmatchedMessageBehavior.PassThrough);
        // StopAsync clears the adapter's callback and disposes the route's subscription.
        await instance.StopAsync();

        var message = new ConversionMessage { SourceProtocol = "modbus" };
        await _a.ReceiveAsync(message);
        // Publishing straight to topic "a" checks that the route's subscription is gone, not just
        // the adapter's callback.
        await _bus.PublishAsync("a", message);

        Assert.Equal(ConversionInstanceStatus.Stopped, instance.Status);
        Assert.Empty(_b.Sent);
        // No record at all, not even Received, proves the route handler never ran.
        Assert.Empty(await StagesAsync(message));
    }
}
