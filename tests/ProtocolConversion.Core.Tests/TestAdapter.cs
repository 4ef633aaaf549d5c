namespace ProtocolConversion.Core.Tests;

using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;

/// <summary>
/// A protocol adapter as a caller writes one: tests hand it what it "receives" and read what it is sent.
/// </summary>
internal sealed class TestAdapter(string name) : IProtocolAdapter
{
    private Func<ConversionMessage, CancellationToken, Task>? _onReceived;

    public string Name { get; } = name;

    public List<ConversionMessage> Sent { get; } = [];

    public Task StartAsync(Func<ConversionMessage, CancellationToken, Task> onReceived, CancellationToken cancellationToken = default)
    {
        _onReceived = onReceived;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _onReceived = null;
        return Task.CompletedTask;
    }

    public Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default)
    {
        Sent.Add(message);
        return Task.CompletedTask;
    }

    /// <summary>Hands the message to the instance as if it arrived over the protocol; nothing happens while stopped.</summary>
    public Task ReceiveAsync(ConversionMessage message) => _onReceived?.Invoke(message, CancellationToken.None) ?? Task.CompletedTask;
}
