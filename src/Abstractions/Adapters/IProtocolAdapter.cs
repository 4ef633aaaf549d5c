using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Adapters;

/// <summary>
/// 协议适配器：按某一协议收发消息。由库的调用方实现，每种协议一个。
/// </summary>
public interface IProtocolAdapter {
    /// <summary>
    /// Also names the adapter's own channel on the bus.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Hands each message received over the protocol to <paramref name="onReceived"/> until stopped.
    /// </summary>
    Task StartAsync(Func<ConversionMessage, CancellationToken, Task> onReceived, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the message out over the protocol.
    /// </summary>
    Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default);
}
