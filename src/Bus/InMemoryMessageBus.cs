/*
 * Delivers each published message, in process, to every handler subscribed to the same topic;
 * topic names are matched without regard to case. SubscribeAsync, PublishAsync and the handle's
 * dispose path share one list of subscriptions per topic, and each of them locks that list while
 * touching it. Publishing copies the list under the lock and then calls each handler outside it.
 * Each handler gets its own clone of the message, carrying the topic header, and the returned task
 * completes when every handler has finished.
 */
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Messages;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolConversion.Core.Bus;

/// <summary>
/// 进程内消息总线，用适配器端点扮演通道，而 Topic 保留为真实可订阅的发布订阅主题。
/// </summary>
public sealed class InMemoryMessageBus : IMessageBus {
    /// <summary>与 MQTT / Kafka 保持一致：消息体中保留接收 Bus 的 Topic（可选能力，非必填）。</summary>
    public static class Headers {
        /// <summary>
        /// Header key under which each delivered clone records the topic it was published on.
        /// </summary>
        public const string BusTopic = "bus.topic";
    }

    /// <summary>
    /// Maps each topic to its subscriptions, ignoring case, so "Orders" and "orders" share one
    /// list. List&lt;T&gt; is not thread-safe, so every read or write locks on the list instance
    /// itself.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Subscription>> _subscriptions = new(System.StringComparer.OrdinalIgnoreCase);

    public InMemoryMessageBus(string name = "in-memory") {
        Name = name;
    }

    public string Name { get; }

    public Task PublishAsync(string topic, ConversionMessage message, CancellationToken cancellationToken = default) {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        System.ArgumentNullException.ThrowIfNull(message);

        // A topic no one has subscribed to completes at once, and no clone is made.
        if (!_subscriptions.TryGetValue(topic, out var list)) {
            return Task.CompletedTask;
        }

        // Handlers run on a copy taken under the lock, so subscribing or unsubscribing during
        // delivery does not change who receives this publish.
        Subscription[] snapshot;
        lock (list) {
            snapshot = list.ToArray();
        }

        // With two subscribers, two clones are made and both handlers start. If one handler
        // throws, the other still runs, and the combined task faults.
        return Task.WhenAll(snapshot.Select(s => InvokeAsync(s, topic, message, cancellationToken)));
    }

    public Task<System.IAsyncDisposable> SubscribeAsync(
        string topic,
        System.Func<ConversionMessage, CancellationToken, Task> handler,
        CancellationToken cancellationToken = default) {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        System.ArgumentNullException.ThrowIfNull(handler);

        // GetOrAdd makes concurrent first subscribers to a topic share one list. A handler
        // registered twice is added twice and is called twice per publish.
        var list = _subscriptions.GetOrAdd(topic, _ => []);
        var subscription = new Subscription(this, topic, handler);
        lock (list) {
            list.Add(subscription);
        }

        return Task.FromResult<System.IAsyncDisposable>(subscription);
    }

    /// <summary>
    /// The header is set on the value returned by Clone, once for each subscriber, before that
    /// subscriber's handler is awaited.
    /// </summary>
    private async Task InvokeAsync(Subscription subscription, string topic, ConversionMessage message, CancellationToken cancellationToken) {
        var clone = message.Clone();
        clone.SetHeader(Headers.BusTopic, topic);
        await subscription.Handler(clone, cancellationToken).ConfigureAwait(false);
    }

    private void Unsubscribe(Subscription subscription) {
        // List.Remove matches this exact handle, so disposing a handle twice has no further
        // effect.
        if (_subscriptions.TryGetValue(subscription.Topic, out var list)) {
            lock (list) {
                list.Remove(subscription);
            }
        }
    }

    public ValueTask DisposeAsync() {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Keeps a reference back to its bus so that disposing the handle removes it from the topic
    /// list it was added to.
    /// </summary>
    private sealed class Subscription(
        InMemoryMessageBus bus,
        string topic,
        System.Func<ConversionMessage, CancellationToken, Task> handler) : System.IAsyncDisposable {
        public string Topic { get; } = topic;

        public System.Func<ConversionMessage, CancellationToken, Task> Handler { get; } = handler;

        public ValueTask DisposeAsync() {
            bus.Unsubscribe(this);
            return ValueTask.CompletedTask;
        }
    }
}
