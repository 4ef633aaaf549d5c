using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;
using System.Text;

namespace ProtocolConversion.Example;

/// <summary>
/// 示例适配器：打印发给它的消息；它"收到"的消息由 Program 通过 <see cref="ReceiveAsync"/> 交给它。
/// </summary>
internal sealed class ConsoleAdapter(string name) : IProtocolAdapter {
    private Func<ConversionMessage, CancellationToken, Task>? _onReceived;

    public string Name { get; } = name;

    public Task StartAsync(Func<ConversionMessage, CancellationToken, Task> onReceived, CancellationToken cancellationToken = default) {
        _onReceived = onReceived;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default) {
        _onReceived = null;
        return Task.CompletedTask;
    }

    public Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default) {
        Console.WriteLine($"{Name} <- {Encoding.UTF8.GetString(message.Payload)}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hands on a message as if it arrived over the adapter's protocol.
    /// </summary>
    public Task ReceiveAsync(ConversionMessage message) {
        // With no callback stored, the null-conditional yields null and a completed task is
        // returned instead.
        return _onReceived?.Invoke(message, CancellationToken.None) ?? Task.CompletedTask;
    }
}
