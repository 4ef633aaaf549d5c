using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Bus;

/// <summary>
/// 按主题发布与订阅消息的总线。
/// </summary>
public interface IMessageBus : IAsyncDisposable {
    string Name { get; }

    /// <summary>
    /// Delivers the message to every subscriber of the topic.
    /// </summary>
    Task PublishAsync(string topic, ConversionMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a handler for the topic; disposing the result ends the subscription.
    /// </summary>
    Task<IAsyncDisposable> SubscribeAsync(
        string topic,
        Func<ConversionMessage, CancellationToken, Task> handler,
        CancellationToken cancellationToken = default);
}
